// Stand-in for the Unity engine's UI classes (UnityEngine.UI, RectTransform, Canvas, fonts), plain holders written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        /// <summary>
        /// Loads no operating-system font: the stub only names the font after the first requested
        /// name, or "Font" when none are given, and ignores size, whereas Unity builds a dynamic
        /// font of that size from the named OS fonts.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font(fontnames != null && fontnames.Length > 0 ? fontnames[0] : "Font");
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = parent is RectTransform p ? sizeDelta + Vector2.Scale(p.rect.size, anchorMax - anchorMin)
                    : GetComponent<Canvas>() != null ? new Vector2(Screen.width, Screen.height) : sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        internal static RectTransform Ensure(GameObject go) => go.transform as RectTransform ?? go.AddComponent<RectTransform>();
    }

    public static class RectTransformUtility
    {
        // Screen-space overlay only: a root rect spans the screen; rotation is ignored.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 pivot = PivotOnScreen(rect, out float scale);
            return scale != 0f && rect.rect.Contains((screenPoint - pivot) / scale);
        }

        private static Vector2 PivotOnScreen(RectTransform rt, out float scale)
        {
            if (!(rt.parent is RectTransform p))
            {
                scale = rt.localScale.x;
                return Vector2.Scale(new Vector2(Screen.width, Screen.height), rt.pivot);
            }
            Vector2 parentPivot = PivotOnScreen(p, out float parentScale);
            Rect pr = p.rect;
            Vector2 local = pr.min + Vector2.Scale(pr.size, Vector2.Scale(rt.anchorMin, Vector2.one - rt.pivot) + Vector2.Scale(rt.anchorMax, rt.pivot)) + rt.anchoredPosition;
            scale = parentScale * rt.localScale.x;
            return parentPivot + local * parentScale;
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        private void Awake() => RectTransform.Ensure(gameObject);
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => RectTransform.Ensure(gameObject);
        private void Awake() => RectTransform.Ensure(gameObject);

        // Runs the mesh effects on this object over one quad covering the rect, as a canvas rebuild would.
        public void SetVerticesDirty()
        {
            // Unity only marks the graphic dirty and rebuilds later in the canvas update; this
            // stub builds the quad and runs the effects at once.
            Rect r = rectTransform.rect;
            var vh = new VertexHelper();
            Vector3[] corners = { new Vector3(r.xMin, r.yMin), new Vector3(r.xMin, r.yMax), new Vector3(r.xMax, r.yMax), new Vector3(r.xMax, r.yMin) };
            foreach (int i in new[] { 0, 1, 2, 2, 3, 0 }) vh.Stream.Add(new UIVertex { position = corners[i], color = color });
            foreach (var effect in GetComponents<BaseMeshEffect>())
                if (effect.IsActive()) effect.ModifyMesh(vh);
        }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        private float _fillAmount = 1f;
        public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        private string _text = "";
        public string text { get => _text; [MethodImpl(MethodImplOptions.NoInlining)] set => _text = value; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; set; } = new UnityEvent();
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : MonoBehaviour { }

    public class VertexHelper
    {
        internal readonly List<UIVertex> Stream = new List<UIVertex>();
        public void Clear() => Stream.Clear();
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); stream.AddRange(Stream); }
        public void AddUIVertexTriangleStream(List<UIVertex> verts) => Stream.AddRange(verts);
    }

    public abstract class BaseMeshEffect : MonoBehaviour
    {
        protected Graphic graphic => GetComponent<Graphic>();
        public bool IsActive() => enabled && gameObject.activeInHierarchy;
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        /// <summary>
        /// Leaves the vertex stream untouched, whereas Unity's Shadow adds an offset, tinted copy
        /// of the vertices.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    /// <summary>
    /// Inherits the empty ModifyMesh, whereas Unity's Outline adds several offset copies of the
    /// vertices around the graphic.
    /// </summary>
    public class Outline : Shadow { }
}
