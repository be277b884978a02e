/*
 * Generates the Lord X effect sprites at runtime and caches each one after its first request; it
 * also maps each guardian type to an accent color and a title string. Each getter loops over a
 * small RGBA32 texture, maps pixels to normalized coordinates around the center, and picks a color
 * per pixel from distance and angle tests. In the face and mask builders, later tests overwrite
 * earlier ones. MakeSprite then uploads the pixels and wraps the texture in a center-pivoted
 * sprite; most getters use the texture width as pixels-per-unit, which makes those sprites one
 * world unit wide.
 */
using System;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    internal static class LordXVisualAssets
    {
        private static Sprite _riftSprite;
        private static Sprite _xScarSprite;
        private static Sprite _bgShadowFaceSprite;
        private static Sprite _lanternSprite;
        private static Sprite _vignetteSprite;
        private static Sprite _scanlineSprite;
        private static Sprite _vhsBarsSprite;
        private static Sprite _hudEyesSprite;
        private static Sprite _glitchStripSprite;
        private static Sprite _emberSprite;
        private static Sprite[] _guardianMasks;

        /// <summary>
        /// Apply must run after all SetPixel calls, or the GPU copy keeps its old contents.
        /// HideAndDontSave on both objects keeps them out of the hierarchy and saved scenes, and
        /// stops them being unloaded as unused assets.
        /// </summary>
        private static Sprite MakeSprite(Texture2D tex, float ppu)
        {
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            var s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu);
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }

        /// <summary>
        /// The default arm covers Yokubo and any other value.
        /// </summary>
        public static Color GetGuardianColor(LordXGuardianType g) => g switch
        {
            LordXGuardianType.Gekido => new Color(1f, 0.2f, 0.08f, 1f),
            LordXGuardianType.Zetsubo => new Color(0.28f, 0.52f, 1f, 1f),
            LordXGuardianType.Kyofu => new Color(0.86f, 0.08f, 0.26f, 1f),
            _ => new Color(1f, 0.84f, 0.16f, 1f)
        };

        public static string GetGuardianTitle(LordXGuardianType g) => g switch
        {
            LordXGuardianType.Gekido => "GEKIDO  •  RAGE",
            LordXGuardianType.Zetsubo => "ZETSUBO  •  DESPAIR",
            LordXGuardianType.Kyofu => "KYOFU  •  FEAR",
            _ => "YOKUBO  •  DESIRE"
        };

        public static Sprite GetRiftSprite()
        {
            if (_riftSprite != null) return _riftSprite;
            const int sz = 128;
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = (sz - 1) * 0.5f;
            for (int y = 0; y < sz; y++)
            {
                float dy = (y - c) / c;
                for (int x = 0; x < sz; x++)
                {
                    float dx = (x - c) / c;
                    float a = Mathf.Atan2(dy, dx);
                    // Weighting dx by 1.9 and dy by 0.85 makes the radius grow faster
                    // horizontally, giving a tall, narrow shape. The sin(5a) and cos(9a) terms
                    // wobble its edge into lobes.
                    float r = Mathf.Sqrt(dx * dx * 1.9f + dy * dy * 0.85f) + 0.14f * Mathf.Sin(a * 5f + 0.5f) + 0.08f * Mathf.Cos(a * 9f);
                    // The distorted radius sets the bands: a dark core below 0.52, a red-to-orange
                    // gradient up to 0.72, then a red rim whose alpha drops from 0.72 at r = 0.72
                    // to 0 at r = 0.94.
                    if (r > 0.94f) tex.SetPixel(x, y, Color.clear);
                    else if (r < 0.52f) tex.SetPixel(x, y, new Color(0.02f, 0.01f, 0.04f, 0.98f));
                    else if (r < 0.72f) tex.SetPixel(x, y, Color.Lerp(new Color(1f, 0.08f, 0.14f, 1f), new Color(1f, 0.48f, 0.22f, 0.95f), (r - 0.52f) / 0.2f));
                    else tex.SetPixel(x, y, new Color(0.75f, 0.04f, 0.14f, Mathf.Clamp01((0.94f - r) / 0.22f) * 0.72f));
                }
            }
            return _riftSprite = MakeSprite(tex, sz * 1f);
        }

        public static Sprite GetXScarSprite()
        {
            if (_xScarSprite != null) return _xScarSprite;
            const int sz = 128;
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = (sz - 1) * 0.5f;
            for (int y = 0; y < sz; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < sz; x++)
                {
                    float nx = (x - c) / c;
                    float rad = Mathf.Sqrt(nx * nx + ny * ny);
                    // d and d2 are the perpendicular distances to the two diagonals (0.707 ≈
                    // 1/√2); whichever is nearer defines the X stroke.
                    float d = Mathf.Abs(nx - ny) * 0.707f;
                    float d2 = Mathf.Abs(nx + ny) * 0.707f;
                    float stroke = Mathf.Min(d, d2);
                    float fade = Mathf.Clamp01(1f - rad * 0.95f);
                    // The stroke width tapers from 0.21 at the center to about 0.066 at the cutoff
                    // radius of 0.95.
                    float thick = 0.05f + 0.16f * fade;
                    if (rad > 0.95f || stroke > thick) { tex.SetPixel(x, y, Color.clear); continue; }
                    float core = 1f - stroke / thick;
                    Color col = Color.Lerp(new Color(0.95f, 0.04f, 0.1f, 1f), new Color(1f, 0.94f, 0.88f, 1f), core * core);
                    // Alpha peaks along the stroke core and also ramps to zero over the last 0.2
                    // of radius, so the arm tips fade out instead of ending abruptly.
                    col.a = Mathf.Clamp01(core * 1.4f) * Mathf.Clamp01((0.95f - rad) * 5f);
                    tex.SetPixel(x, y, col);
                }
            }
            return _xScarSprite = MakeSprite(tex, sz * 1f);
        }

        public static Sprite GetBgShadowFaceSprite()
        {
            if (_bgShadowFaceSprite != null) return _bgShadowFaceSprite;
            const int sz = 256;
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = (sz - 1) * 0.5f;
            for (int y = 0; y < sz; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < sz; x++)
                {
                    float nx = (x - c) / c;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float a = Mathf.Atan2(ny, nx);
                    // The outline radius is 0.76, bulging to at most 0.90 where sin(5a - 0.5) is
                    // positive, which gives five bumps around the head.
                    float head = 0.76f + 0.14f * Mathf.Pow(Mathf.Max(0, Mathf.Sin(a * 5f - 0.5f)), 2f);
                    if (r > head) { tex.SetPixel(x, y, Color.clear); continue; }
                    // This softens the fill over the 0.24 nearest the outline; the eye, strip and
                    // mouth colors set later ignore this fade.
                    float edge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((head - r) / 0.24f));
                    var col = new Color(0.03f, 0.01f, 0.05f, 0.88f * edge);
                    // Eye distances are elliptical around (±0.28, 0.22). The pupils are plain
                    // circles at (±0.26, 0.2), slightly offset from the eye centers, with a white
                    // core under 0.035 and a red ring out to 0.095.
                    float eyeL = Mathf.Sqrt((nx + 0.28f) * (nx + 0.28f) * 1.4f + (ny - 0.22f) * (ny - 0.22f) * 0.85f);
                    float eyeR = Mathf.Sqrt((nx - 0.28f) * (nx - 0.28f) * 1.4f + (ny - 0.22f) * (ny - 0.22f) * 0.85f);
                    float eye = Mathf.Min(eyeL, eyeR);
                    if (eye < 0.22f)
                    {
                        col = new Color(0.01f, 0f, 0.02f, 0.98f);
                        float pupil = Mathf.Min(Vector2.Distance(new Vector2(nx, ny), new Vector2(-0.26f, 0.2f)), Vector2.Distance(new Vector2(nx, ny), new Vector2(0.26f, 0.2f)));
                        if (pupil < 0.095f) col = pupil < 0.035f ? Color.white : new Color(1f, 0.08f, 0.12f, 1f);
                    }
                    // These are two narrow vertical strips below the eyes; the eye >= 0.2 test
                    // keeps them off the inner eye area.
                    bool brow1 = Mathf.Abs(nx + 0.28f) < 0.045f && ny < 0.1f && ny > -0.22f;
                    bool brow2 = Mathf.Abs(nx - 0.28f) < 0.045f && ny < 0.1f && ny > -0.26f;
                    if ((brow1 || brow2) && eye >= 0.2f)
                        col = new Color(0.75f, 0.04f, 0.08f, 0.9f);
                    // The mouth centerline is the parabola ny = -0.34 + 0.62·nx². Its half-width
                    // hw shrinks to zero at |nx| = 0.58, so the band tapers toward the corners,
                    // and tooth gaps appear where |sin(24·nx)| < 0.22.
                    float mouth = -0.34f + (nx * nx) * 0.62f;
                    float hw = Mathf.Max(0f, (0.58f - Mathf.Abs(nx)) * 0.28f);
                    if (Mathf.Abs(nx) < 0.56f && Mathf.Abs(ny - mouth) < hw)
                    {
                        bool tooth = Mathf.Abs(Mathf.Sin(nx * 24f)) < 0.22f;
                        bool lip = Mathf.Abs(ny - mouth) < 0.016f;
                        col = tooth || lip ? new Color(0.05f, 0f, 0.02f, 0.98f) : new Color(0.95f, 0.9f, 0.82f, 0.95f);
                    }
                    tex.SetPixel(x, y, col);
                }
            }
            return _bgShadowFaceSprite = MakeSprite(tex, sz * 1f);
        }

        public static Sprite GetZetsuboLanternSprite()
        {
            if (_lanternSprite != null) return _lanternSprite;
            const int sz = 96;
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = (sz - 1) * 0.5f;
            for (int y = 0; y < sz; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < sz; x++)
                {
                    float nx = (x - c) / c;
                    // The bell is a circle of radius 0.44 centered at (0, -0.18) in normalized
                    // coordinates.
                    float bell = Mathf.Sqrt(nx * nx + (ny + 0.18f) * (ny + 0.18f));
                    // The handle is a band 0.06 wide around a sine-bent centerline, limited to
                    // 0.15 < ny < 0.88.
                    bool handle = (ny > 0.15f && ny < 0.88f) && Mathf.Abs(nx - Mathf.Sin(ny * 3.2f) * 0.18f) < 0.06f;
                    // Inside 0.44 the color brightens toward the center. Between 0.44 and 0.68, a
                    // glow ring's alpha falls off quadratically from 0.55 (at 0.56 it is about
                    // 0.14). The handle only shows outside the glow.
                    if (bell < 0.44f)
                    {
                        float g = 1f - bell / 0.44f;
                        tex.SetPixel(x, y, Color.Lerp(new Color(0.18f, 0.42f, 1f, 0.95f), new Color(0.88f, 0.98f, 1f, 1f), g * g));
                    }
                    else if (bell < 0.68f) tex.SetPixel(x, y, new Color(0.24f, 0.55f, 1f, (1f - (bell - 0.44f) / 0.24f) * (1f - (bell - 0.44f) / 0.24f) * 0.55f));
                    else if (handle) tex.SetPixel(x, y, new Color(0.08f, 0.06f, 0.16f, 0.92f));
                    else tex.SetPixel(x, y, Color.clear);
                }
            }
            return _lanternSprite = MakeSprite(tex, sz * 1f);
        }

        public static Sprite GetGuardianMask(LordXGuardianType g)
        {
            // All four masks are built together on the first call and kept. The array order
            // Gekido, Zetsubo, Kyofu, Yokubo must match (int)g, and any value outside 0–3 throws
            // IndexOutOfRangeException.
            _guardianMasks ??= new[]
            {
                BuildGuardianMask(LordXGuardianType.Gekido),
                BuildGuardianMask(LordXGuardianType.Zetsubo),
                BuildGuardianMask(LordXGuardianType.Kyofu),
                BuildGuardianMask(LordXGuardianType.Yokubo)
            };
            return _guardianMasks[(int)g];
        }

        /// <summary>
        /// This method is not cached itself; only GetGuardianMask stores its result.
        /// </summary>
        private static Sprite BuildGuardianMask(LordXGuardianType g)
        {
            const int sz = 128;
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = (sz - 1) * 0.5f;
            Color accent = GetGuardianColor(g);
            for (int y = 0; y < sz; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < sz; x++)
                {
                    float nx = (x - c) / c;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float a = Mathf.Atan2(ny, nx);
                    // Yokubo gets a spikier rim, with seven points reaching 0.92; the others get a
                    // gentle six-lobed wobble between 0.70 and 0.86.
                    float edge = g == LordXGuardianType.Yokubo
                        ? 0.72f + 0.2f * Mathf.Max(0, Mathf.Sin(a * 7f))
                        : 0.78f + 0.08f * Mathf.Sin(a * 6f);
                    if (r > edge) { tex.SetPixel(x, y, Color.clear); continue; }
                    Color col = new Color(0.05f, 0.02f, 0.06f, 0.94f);
                    // The outermost 0.1 inside the rim is painted in the guardian's accent color.
                    if (r > edge - 0.1f) col = accent;
                    float eyeD = Vector2.Distance(new Vector2(nx, ny), new Vector2(-0.28f, 0.16f));
                    float eyeD2 = Vector2.Distance(new Vector2(nx, ny), new Vector2(0.28f, 0.16f));
                    if (g == LordXGuardianType.Gekido)
                    {
                        // Only the part of each eye below a threshold that drops as |nx| grows is
                        // lightened, which leaves a slanted eye; the rest keeps the base color.
                        if (eyeD < 0.18f || eyeD2 < 0.18f) col = ny < 0.24f - Mathf.Abs(nx) * 0.25f ? Color.Lerp(accent, Color.white, 0.5f) : col;
                        if (Mathf.Abs(nx) < 0.34f && Mathf.Abs(ny + 0.3f) < 0.07f) col = accent;
                    }
                    else if (g == LordXGuardianType.Zetsubo)
                    {
                        if (eyeD < 0.16f || eyeD2 < 0.16f) col = new Color(0.65f, 0.92f, 1f, 1f);
                        if (Vector2.Distance(new Vector2(nx, ny), new Vector2(0f, 0.54f)) < 0.14f) col = Color.white;
                        // This mouth curve, ny = -0.32 - 0.8·nx², dips toward the corners, whereas
                        // Yokubo's curve in the final branch rises toward them.
                        if (Mathf.Abs(nx) < 0.28f && Mathf.Abs(ny + 0.32f + nx * nx * 0.8f) < 0.05f) col = accent;
                    }
                    else if (g == LordXGuardianType.Kyofu)
                    {
                        // Kyofu has four red eyes: the usual pair plus two smaller ones at (±0.18,
                        // 0.42). Its mouth below is a zigzag driven by sin(24·nx).
                        if (eyeD < 0.14f || eyeD2 < 0.14f || Vector2.Distance(new Vector2(nx, ny), new Vector2(-0.18f, 0.42f)) < 0.09f || Vector2.Distance(new Vector2(nx, ny), new Vector2(0.18f, 0.42f)) < 0.09f)
                            col = new Color(1f, 0.15f, 0.22f, 1f);
                        if (Mathf.Abs(nx) < 0.4f && Mathf.Abs(ny + 0.25f + Mathf.Sin(nx * 24f) * 0.06f) < 0.06f) col = Color.white;
                    }
                    else
                    {
                        if (eyeD < 0.15f || eyeD2 < 0.15f) col = Color.white;
                        if (Mathf.Abs(nx) < 0.38f && Mathf.Abs(ny + 0.32f - nx * nx * 0.65f) < 0.055f) col = Color.white;
                    }
                    tex.SetPixel(x, y, col);
                }
            }
            return MakeSprite(tex, sz * 1f);
        }

        public static Sprite GetVignetteSprite()
        {
            if (_vignetteSprite != null) return _vignetteSprite;
            const int sz = 256;
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = (sz - 1) * 0.5f;
            for (int y = 0; y < sz; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < sz; x++)
                {
                    float nx = (x - c) / c;
                    float d = Mathf.Sqrt(nx * nx + ny * ny);
                    // Alpha is 0 inside radius 0.3, rises smoothly to 1 at 0.92 and stays at 1 in
                    // the corners. The RGB is white, so only alpha carries the shape.
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.92f, d));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            return _vignetteSprite = MakeSprite(tex, sz * 1f);
        }

        public static Sprite GetScanlineSprite()
        {
            if (_scanlineSprite != null) return _scanlineSprite;
            const int w = 64, h = 128;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var rnd = new System.Random(2026);
            for (int y = 0; y < h; y++)
            {
                // Every third row is a bar with alpha 0.34–0.78. Other rows are clear except for
                // about 6% of pixels set to 0.55. The fixed seed and point filtering make the
                // pattern identical and sharp every time.
                bool bar = (y % 3) == 0;
                for (int x = 0; x < w; x++)
                {
                    float grain = (float)rnd.NextDouble();
                    float dense = bar ? 0.34f + grain * 0.44f : (grain > 0.94f ? 0.55f : 0f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, dense));
                }
            }
            return _scanlineSprite = MakeSprite(tex, w * 1f);
        }

        public static Sprite GetVhsColorBarsSprite()
        {
            if (_vhsBarsSprite != null) return _vhsBarsSprite;
            const int w = 64, h = 128;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            var rnd = new System.Random(7771);
            Color[] pal =
            {
                new Color(1f, 0.08f, 0.14f, 0.85f),
                new Color(0.08f, 0.86f, 1f, 0.78f),
                new Color(0.1f, 0.16f, 0.95f, 0.8f),
                new Color(1f, 0.94f, 0.86f, 0.9f),
                new Color(0.04f, 0.01f, 0.06f, 0.92f)
            };
            for (int y = 0; y < h; y++)
            {
                // Only rows with y % 11 in 0–2 can be marked, each with a 72% chance and a random
                // palette color. Short-circuiting draws from the RNG only for those rows, which
                // fixes the sequence the seed produces.
                bool mark = (y % 11) <= 2 && rnd.NextDouble() < 0.72;
                Color band = mark ? pal[rnd.Next(pal.Length)] : Color.clear;
                for (int x = 0; x < w; x++)
                {
                    Color px = band;
                    // About 18% of pixels in a marked row drop to a quarter of the band's alpha.
                    if (mark && rnd.NextDouble() < 0.18) px.a *= 0.25f;
                    tex.SetPixel(x, y, px);
                }
            }
            return _vhsBarsSprite = MakeSprite(tex, w * 1f);
        }

        public static Sprite GetHudEyesSprite()
        {
            if (_hudEyesSprite != null) return _hudEyesSprite;
            const int w = 256, h = 100;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            for (int y = 0; y < h; y++)
            {
                float ny = (y - h * 0.5f) / (h * 0.5f);
                for (int x = 0; x < w; x++)
                {
                    float nx = (x - w * 0.5f) / (w * 0.5f);
                    // Scaling ny by 1.45 squashes each eye vertically. For eyes centered at nx =
                    // ±0.45, the white core ends at distance 0.08 and the red fades out at 0.25.
                    float eyeL = Vector2.Distance(new Vector2(nx, ny * 1.45f), new Vector2(-0.45f, 0f));
                    float eyeR = Vector2.Distance(new Vector2(nx, ny * 1.45f), new Vector2(0.45f, 0f));
                    float d = Mathf.Min(eyeL, eyeR);
                    if (d < 0.25f)
                        tex.SetPixel(x, y, d < 0.08f ? Color.white : new Color(1f, 0.1f, 0.14f, Mathf.Clamp01(1f - d / 0.25f)));
                    else tex.SetPixel(x, y, Color.clear);
                }
            }
            // Pixels-per-unit equals the height here, so the sprite is one unit tall and 2.56
            // units wide.
            return _hudEyesSprite = MakeSprite(tex, h * 1f);
        }

        public static Sprite GetGlitchStripSprite()
        {
            if (_glitchStripSprite != null) return _glitchStripSprite;
            const int w = 64, h = 16;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // d is a tent that is 0 at both edges and 1 in the middle. With w = 64,
                    // columns 4–59 are opaque and four columns on each side are clear.
                    float d = 1f - Mathf.Abs(x / (float)(w - 1) * 2f - 1f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, d > 0.1f ? 1f : 0f));
                }
            // At 32 pixels per unit, the strip is 2 units wide and 0.5 units tall.
            return _glitchStripSprite = MakeSprite(tex, w * 0.5f);
        }

        public static Sprite GetEmberSprite()
        {
            if (_emberSprite != null) return _emberSprite;
            const int sz = 32;
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = (sz - 1) * 0.5f;
            for (int y = 0; y < sz; y++)
                for (int x = 0; x < sz; x++)
                {
                    // The L1 distance gives a diamond whose alpha falls linearly from 1 at the
                    // center to 0 at the midpoints of the texture's edges.
                    float d = Mathf.Abs((x - c) / c) + Mathf.Abs((y - c) / c);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(1f - d)));
                }
            return _emberSprite = MakeSprite(tex, sz * 1f);
        }
    }
}
