/*
 * Builds mod UI in a shared look: a fixed color palette, one cached font, and two procedurally
 * drawn rounded sprites that are generated on first use and reused. CreateRoundedBox stacks a
 * bordered outer image over an inset fill, and CreateText adds a configured Text. CreateBoplButton
 * combines both into a clickable button and attaches BoplPillButton. That component owns all of
 * the button's visual feedback: it recolors the fill and label for hover, selection and disabled
 * state, and it eases the scale each frame for hover and press. Button's own transition is turned
 * off so the two never fight over colors.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BoplAnimePack
{
    /// <summary>
    /// Shared visual language matching the official Bopl Battle home UI (fonts, blue pill / badge colors).
    /// </summary>
    internal static class ModUiStyle
    {
        // --- Bopl Battle palette ---
        public static readonly Color BoplBlue = new Color(0.21f, 0.66f, 0.97f, 1f);
        public static readonly Color BoplBlueLight = new Color(0.42f, 0.79f, 1f, 1f);
        public static readonly Color BoplSkyBg = new Color(0.84f, 0.95f, 1f, 1f);
        public static readonly Color BoplCardBg = new Color(0.95f, 0.99f, 1f, 1f);
        public static readonly Color BoplCardLockedBg = new Color(0.75f, 0.87f, 0.96f, 0.96f);
        public static readonly Color BoplSecretLockedBg = new Color(0.14f, 0.13f, 0.24f, 0.96f);
        public static readonly Color BoplNavy = new Color(0.06f, 0.21f, 0.43f, 1f);
        public static readonly Color BoplMutedNavy = new Color(0.24f, 0.4f, 0.58f, 1f);
        public static readonly Color BoplOrange = new Color(1f, 0.57f, 0.11f, 1f);
        public static readonly Color BoplGreen = new Color(0.22f, 0.82f, 0.36f, 1f);
        public static readonly Color BoplRed = new Color(0.95f, 0.3f, 0.32f, 1f);
        public static readonly Color BoplDisabledBg = new Color(0.62f, 0.7f, 0.78f, 1f);

        private static Font _cachedFont;

        /// <summary>
        /// The first call decides the font and caches it. It tries an OS font from the listed names
        /// at size 24; if that throws or returns null, it falls back to the builtin Arial.ttf, then
        /// LegacyRuntime.ttf, whichever the running Unity provides. The null check uses Unity
        /// equality, so a destroyed font is rebuilt.
        /// </summary>
        public static Font GetFont()
        {
            if (_cachedFont != null)
            {
                return _cachedFont;
            }

            try
            {
                _cachedFont = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial", "Tahoma", "Verdana" }, 24);
                if (_cachedFont != null)
                {
                    return _cachedFont;
                }
            }
            catch
            {
                // fall through to builtin
            }

            _cachedFont = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (_cachedFont == null)
            {
                _cachedFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }

            return _cachedFont;
        }

        private static Sprite _pillSprite;
        private static Sprite _panelSprite;

        /// <summary>Smooth rounded rectangle (full pill when radius is half height).</summary>
        public static Sprite GetPillSprite()
        {
            if (_pillSprite != null)
            {
                return _pillSprite;
            }

            // With size 128 the center is 63.5, so radius 58 leaves a straight half-width of
            // max(1, 63.5 − 58 − 1.2) = 4.3. The rounded shape then ends 62.3 px from the center,
            // about 1.2 px inside the texture edge.
            _pillSprite = BuildRoundedSprite(128, radiusPx: 58f, ppu: 260f);
            return _pillSprite;
        }

        public static Sprite GetPanelSprite()
        {
            if (_panelSprite != null)
            {
                return _panelSprite;
            }

            // Radius 42 gives a straight half-width of 63.5 − 42 − 1.2 = 20.3, so the shape is a
            // rounded square, not a pill. The lower pixels-per-unit draws its sliced corners
            // larger than the pill's.
            _panelSprite = BuildRoundedSprite(128, radiusPx: 42f, ppu: 220f);
            return _panelSprite;
        }

        /// <summary>
        /// Draws a white rounded rectangle into an RGBA texture, using alpha only, so Image.color
        /// alone tints it. The result is a 9-slice sprite whose corners stay fixed while the middle
        /// stretches.
        /// </summary>
        private static Sprite BuildRoundedSprite(int size, float radiusPx, float ppu)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            var pixels = new Color32[size * size];
            var center = (size - 1) * 0.5f;
            // Half-extent of the straight section. The 1.2 px margin keeps the anti-aliased edge
            // off the texture border, and the floor of 1 stops the straight section collapsing
            // when the radius nearly reaches the center.
            var halfW = Mathf.Max(1f, center - radiusPx - 1.2f);

            for (var y = 0; y < size; y++)
            {
                var dy = Mathf.Abs(y - center) - halfW;
                var rowBase = y * size;
                for (var x = 0; x < size; x++)
                {
                    var dx = Mathf.Abs(x - center) - halfW;
                    // This is the signed distance to a rounded box: negative inside, zero on the
                    // edge, positive outside. Outside the straight section it is the corner
                    // distance minus the radius; inside, the Min term gives the negative depth.
                    float distOutside = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f))
                                        + Mathf.Min(Mathf.Max(dx, dy), 0f)
                                        - radiusPx;

                    // Anti-aliased edge (opaque inside, transparent outside).
                    var a = Mathf.Clamp01(0.5f - distOutside);
                    // Alpha 1 at distance −0.5 or less and 0 at +0.5 or more gives a one-pixel
                    // linear ramp, which is the anti-aliasing; for example, distance 0 gives alpha
                    // 0.5, or 127 after the byte cast.
                    pixels[rowBase + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }

            tex.SetPixels32(pixels);
            // No mipmaps, and the texture stays readable.
            tex.Apply(false, false);

            // The slice border covers the whole rounded corner: 60 for the pill and 44 for the
            // panel. It is capped at 48% of the size, 61.44 px, so the opposite borders can't
            // overlap.
            var border = Mathf.Min(size * 0.48f, radiusPx + 2f);
            return Sprite.Create(
                tex,
                new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f),
                ppu,
                0,
                SpriteMeshType.FullRect,
                new Vector4(border, border, border, border));
        }

        /// <summary>
        /// Outer rounded box + inner fill (border look like the game pill buttons).
        /// </summary>
        public static Image CreateRoundedBox(
            Transform parent,
            string name,
            Vector2 anchoredPos,
            Vector2 size,
            Vector2 aMin,
            Vector2 aMax,
            Vector2 pivot,
            Color fillColor,
            Color borderColor,
            float borderPx,
            bool pill,
            out RectTransform innerRt)
        {
            // The outer and inner images share one sprite. Because the fill is inset by borderPx
            // on every side, the outer image's color shows only as a ring of that width.
            var spr = pill ? GetPillSprite() : GetPanelSprite();

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.pivot = pivot;
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = size;

            var img = go.AddComponent<Image>();
            img.sprite = spr;
            img.type = Image.Type.Sliced;
            img.color = borderColor;

            var innerGo = new GameObject("Fill");
            innerGo.transform.SetParent(go.transform, false);
            innerRt = innerGo.AddComponent<RectTransform>();
            innerRt.anchorMin = Vector2.zero;
            innerRt.anchorMax = Vector2.one;
            // The fill stretches to the outer rect, and these offsets pull each edge in by
            // borderPx.
            innerRt.offsetMin = new Vector2(borderPx, borderPx);
            innerRt.offsetMax = new Vector2(-borderPx, -borderPx);

            var innerImg = innerGo.AddComponent<Image>();
            innerImg.sprite = spr;
            innerImg.type = Image.Type.Sliced;
            innerImg.color = fillColor;

            // Returns the fill image, not the outer one. Callers reach the outer object through
            // the fill's parent, and innerRt is where content such as a label goes.
            return innerImg;
        }

        public static Text CreateText(
            Transform parent,
            string name,
            string content,
            Font font,
            int size,
            FontStyle style,
            Color color,
            TextAnchor align,
            Vector2 anchoredPos,
            Vector2 sizeDelta,
            Vector2 aMin,
            Vector2 aMax,
            Vector2 pivot)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.pivot = pivot;
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = sizeDelta;

            var t = go.AddComponent<Text>();
            t.text = content;
            t.font = font;
            t.fontSize = size;
            t.fontStyle = style;
            t.color = color;
            t.alignment = align;
            // Turning off raycast keeps labels from intercepting pointer events meant for the
            // button or panel underneath.
            t.raycastTarget = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;

            return t;
        }

        public static BoplPillButton CreateBoplButton(
            Transform parent,
            string name,
            string label,
            Vector2 anchoredPos,
            Vector2 size,
            Vector2 aMin,
            Vector2 aMax,
            Vector2 pivot,
            int fontSize,
            Action onClick,
            out Text labelOut,
            Color? normalBg = null,
            Color? hoverBg = null,
            Color? normalText = null,
            Color? hoverText = null,
            bool pill = true,
            float borderPx = 3.5f)
        {
            // Defaults: blue fill, orange hover, navy text and white hover text. The border is
            // always navy.
            var bg = normalBg ?? BoplBlue;
            var hover = hoverBg ?? BoplOrange;
            var txt = normalText ?? BoplNavy;
            var txtHover = hoverText ?? Color.white;

            var inner = CreateRoundedBox(parent, name, anchoredPos, size, aMin, aMax, pivot, bg, BoplNavy, borderPx, pill, out var rt);
            var btnGo = inner.transform.parent.gameObject;
            var btn = btnGo.AddComponent<Button>();
            // Transition is None because BoplPillButton drives every color change. The fill is the
            // target graphic, so it is what receives the pointer.
            btn.transition = Selectable.Transition.None;
            btn.targetGraphic = inner;
            if (onClick != null)
            {
                btn.onClick.AddListener(() => onClick());
            }

            // The label fills the inner rect: anchors 0 to 1 with zero sizeDelta. Horizontal
            // overflow is set after creation so the label stays on one line.
            labelOut = CreateText(rt, "Label", label, GetFont(), fontSize, FontStyle.Bold, txt,
                TextAnchor.MiddleCenter, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f));
            labelOut.horizontalOverflow = HorizontalWrapMode.Overflow;

            var pillBtn = btnGo.AddComponent<BoplPillButton>();
            // Init applies the resting colors at once, so the button is drawn correctly before any
            // pointer event arrives.
            pillBtn.Init(btn, inner, labelOut, bg, hover, txt, txtHover);
            return pillBtn;
        }
    }

    /// <summary>
    /// Pointer hover/press feedback for Bopl blue pill buttons (colors and scale).
    /// </summary>
    public sealed class BoplPillButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        private Button _button;
        private Image _fill;
        private Text _label;
        private Color _normalBg;
        private Color _hoverBg;
        private Color _normalText;
        private Color _hoverText;
        private bool _hovered;
        private bool _pressed;
        private bool _selected;
        private float _scale = 1f;
        private bool _interactable = true;

        public void Init(
            Button button,
            Image fill,
            Text label,
            Color normBg,
            Color hovBg,
            Color normTxt,
            Color hovTxt)
        {
            _button = button;
            _fill = fill;
            _label = label;
            _normalBg = normBg;
            _hoverBg = hovBg;
            _normalText = normTxt;
            _hoverText = hovTxt;
            ApplyVisual();
        }

        public void SetSelected(bool selected)
        {
            _selected = selected;
            ApplyVisual();
        }

        public void SetInteractable(bool interactable)
        {
            _interactable = interactable;
            if (_button != null)
            {
                _button.interactable = interactable;
            }

            // Hover and press are cleared so that re-enabling doesn't show a stale highlight or a
            // shrunken scale.
            if (!interactable)
            {
                _hovered = false;
                _pressed = false;
            }

            ApplyVisual();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!_interactable)
            {
                return;
            }

            _hovered = true;
            ApplyVisual();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
            // Press is cleared on exit too, so releasing outside the button doesn't leave it
            // shrunk.
            _pressed = false;
            ApplyVisual();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!_interactable)
            {
                return;
            }

            _pressed = true;
            ApplyVisual();
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            _pressed = false;
            ApplyVisual();
        }

        private void OnDisable()
        {
            _hovered = false;
            _pressed = false;
            _scale = 1f;
            // The scale snaps back instead of easing, because Update doesn't run while disabled.
            transform.localScale = Vector3.one;
            ApplyVisual();
        }

        private void ApplyVisual()
        {
            // The disabled look wins over hover and selection.
            if (!_interactable)
            {
                if (_fill != null)
                {
                    _fill.color = ModUiStyle.BoplDisabledBg;
                }

                if (_label != null)
                {
                    _label.color = ModUiStyle.BoplMutedNavy;
                }

                return;
            }

            // Selection and hover share the hover colors. Press changes only the scale, in Update.
            bool active = _hovered || _selected;
            if (_fill != null)
            {
                _fill.color = active ? _hoverBg : _normalBg;
            }

            if (_label != null)
            {
                _label.color = active ? _hoverText : _normalText;
            }
        }

        private void Update()
        {
            // Target scale is 0.95 while pressed, 1.06 while hovered, and 1 otherwise or when
            // disabled. Press takes priority over hover.
            var target = !_interactable ? 1f : _pressed ? 0.95f : _hovered ? 1.06f : 1f;
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // Frame-rate-independent easing: at 60 fps, 1 − e^(−18/60) ≈ 0.26 of the remaining gap
            // closes each frame. Capping dt at 0.05 limits a hitch to about 0.59, so the scale
            // doesn't snap. Unscaled time keeps the animation running while the game is paused.
            _scale = Mathf.Lerp(_scale, target, 1f - Mathf.Exp(-18f * dt));
            transform.localScale = new Vector3(_scale, _scale, 1f);
        }
    }
}
