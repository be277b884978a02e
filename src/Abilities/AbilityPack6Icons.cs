/*
 * Draws two 128×128 round badge sprites pixel by pixel, to use when no icon asset is available,
 * and caches each on first request. Both map pixels to u, v in [−1, 1] around centre 63.5. They
 * clear everything past radius 0.98, paint a coloured rim from 0.86 to 0.98, then draw a shape
 * over a dark core. A later colour assignment in the loop overrides an earlier one.
 */
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>Procedural fallback icons: a crown for The Royal and a grinning face for Hide and Seek.</summary>
    public static class AbilityPack6Icons
    {
        private static Sprite _royalFallback;
        private static Sprite _lordXFallback;

        public static Sprite GetRoyalPowerFallback()
        {
            // Unity's null check also treats a destroyed sprite as null, so that case rebuilds it.
            if (_royalFallback != null) return _royalFallback;

            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = 63.5f;
            for (int y = 0; y < 128; y++)
            {
                float v = (y - c) / c;
                for (int x = 0; x < 128; x++)
                {
                    float u = (x - c) / c;
                    float r = Mathf.Sqrt(u * u + v * v);
                    if (r > 0.98f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    Color core = new Color(0.16f, 0.05f, 0.24f, 1f);
                    if (r > 0.86f) core = new Color(0.98f, 0.80f, 0.16f, 1f);

                    // The crown is a band from v −0.36 to −0.1, plus tent-shaped spikes above it
                    // within |u| < 0.52. SetPixel's y grows upward, so positive v is up.
                    bool band = Mathf.Abs(u) < 0.52f && v > -0.36f && v < -0.1f;
                    float ySpikeC = -0.1f + Mathf.Max(0f, 0.44f - Mathf.Abs(u) * 0.95f);
                    float ySpikeL = -0.1f + Mathf.Max(0f, 0.36f - Mathf.Abs(u + 0.34f) * 1.6f);
                    float ySpikeR = -0.1f + Mathf.Max(0f, 0.36f - Mathf.Abs(u - 0.34f) * 1.6f);
                    // The outline is the highest of three tents. At u = 0 the centre tent reaches
                    // 0.34 while the side tents sit at −0.1, and the side tents peak at 0.26 over
                    // u = ±0.34.
                    float ySummit = Mathf.Max(ySpikeC, Mathf.Max(ySpikeL, ySpikeR));
                    if (band || (Mathf.Abs(u) < 0.52f && v >= -0.1f && v <= ySummit))
                        core = new Color(1f, 0.84f, 0.18f, 1f);
                    tex.SetPixel(x, y, core);
                }
            }
            // HideAndDontSave keeps the texture and sprite out of the hierarchy and from being
            // unloaded as unused assets, so the cached reference stays usable.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _royalFallback = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 128f);
            _royalFallback.hideFlags = HideFlags.HideAndDontSave;
            return _royalFallback;
        }

        public static Sprite GetHideAndSeekFallback()
        {
            if (_lordXFallback != null) return _lordXFallback;

            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = 63.5f;
            for (int y = 0; y < 128; y++)
            {
                float v = (y - c) / c;
                for (int x = 0; x < 128; x++)
                {
                    float u = (x - c) / c;
                    float r = Mathf.Sqrt(u * u + v * v);
                    if (r > 0.98f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    Color core = new Color(0.05f, 0.03f, 0.06f, 1f);
                    if (r > 0.86f) core = new Color(0.86f, 0.08f, 0.14f, 1f);
                    // v is scaled by 1.35 before measuring, which flattens each eye into an
                    // ellipse around u = ±0.30. The pupil test comes after the iris test, so white
                    // wins inside 0.09.
                    float le = Vector2.Distance(new Vector2(u, v * 1.35f), new Vector2(-0.30f, 0.10f));
                    float re = Vector2.Distance(new Vector2(u, v * 1.35f), new Vector2(0.30f, 0.10f));
                    if (le < 0.22f || re < 0.22f) core = new Color(0.95f, 0.10f, 0.14f, 1f);
                    if (le < 0.09f || re < 0.09f) core = new Color(1f, 0.96f, 0.92f, 1f);
                    // The mouth is a 0.05-thick band along an upward parabola, at v = −0.34 in the
                    // middle and about −0.25 at u = ±0.46.
                    float mouthY = -0.34f + u * u * 0.42f;
                    if (Mathf.Abs(u) < 0.46f && Mathf.Abs(v - mouthY) < 0.05f)
                        core = new Color(0.96f, 0.92f, 0.94f, 1f);
                    tex.SetPixel(x, y, core);
                }
            }
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _lordXFallback = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 128f);
            _lordXFallback.hideFlags = HideFlags.HideAndDontSave;
            return _lordXFallback;
        }
    }
}
