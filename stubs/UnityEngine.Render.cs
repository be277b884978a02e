// Stand-in for the Unity engine's rendering classes (UnityEngine: textures, sprites, materials, renderers, camera, screen), plain holders written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum ForceMode2D { Force, Impulse }

    public class Texture2D : Object
    {
        private Color32[] _pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        public Texture2D(int width, int height) { Reinit(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }

        internal void Reinit(int w, int h) { width = w; height = h; _pixels = new Color32[w * h]; }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y) =>
            _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < colors.Length && i < _pixels.Length; i++) _pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Reads the size from a PNG header; the pixels stay blank (no decoder in the stand-in).
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            // Only a PNG signature is accepted, so JPG data, which Unity's LoadImage also decodes,
            // returns false here and leaves the texture as it was.
            for (int i = 0; i < 8; i++) if (data[i] != PngSignature[i]) return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Reinit(w, h);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class Shader : Object
    {
        // The colour properties set on the materials of this shader: the only kind of property the stand-in holds.
        internal readonly List<string> colorProperties = new List<string>();

        /// <summary>
        /// Any name gives a new Shader, never null, and two calls with the same name give different
        /// objects; Unity's Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static void SetGlobalFloat(string name, float value) { }

        public int GetPropertyCount() => colorProperties.Count;
        public string GetPropertyName(int index) => colorProperties[index];
        public Rendering.ShaderPropertyType GetPropertyType(int index) => Rendering.ShaderPropertyType.Color;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; SetColor("_Color", Color.white); }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
        }

        public bool HasProperty(string name) => _colors.ContainsKey(name);
        public Color GetColor(string name) => _colors.TryGetValue(name, out var c) ? c : default;
        public void SetColor(string name, Color value)
        {
            _colors[name] = value;
            if (shader != null && !shader.colorProperties.Contains(name)) shader.colorProperties.Add(name);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Material sharedMaterial { get; set; }
        public Material material
        {
            // The getter hands back the shared material itself, so a colour set through it reaches
            // every renderer sharing it; Unity's material getter instead gives this renderer its
            // own copy.
            get { if (sharedMaterial == null) sharedMaterial = new Material(Shader.Find("Sprites/Default")); return sharedMaterial; }
            set => sharedMaterial = value;
        }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sprite == null || sprite.pixelsPerUnit <= 0f) return base.bounds;
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(sprite.rect.width / sprite.pixelsPerUnit * Mathf.Abs(s.x), sprite.rect.height / sprite.pixelsPerUnit * Mathf.Abs(s.y), 0f));
            }
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float aspect => (float)Screen.width / Math.Max(1, Screen.height);

        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c != null && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        /// <summary>
        /// Every camera is mapped as orthographic and unrotated, whatever orthographic holds; Unity
        /// uses the camera's real projection and rotation.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            return new Vector3(c.x + (p.x / Math.Max(1, Screen.width) - 0.5f) * 2f * orthographicSize * aspect,
                c.y + (p.y / Math.Max(1, Screen.height) - 0.5f) * 2f * orthographicSize, c.z + p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            return new Vector3(((p.x - c.x) / (2f * orthographicSize * aspect) + 0.5f) * Screen.width,
                ((p.y - c.y) / (2f * orthographicSize) + 0.5f) * Screen.height, p.z - c.z);
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color }
}
