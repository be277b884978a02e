using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx;

namespace BoplAnimePack
{
    /// <summary>
    /// Safe asset loader for BoplAnimePack.
    ///
    /// - PNG image assets are loaded and turned into clean circular icons.
    /// - Audio that is actually a RIFF/WAV file is parsed directly, without Unity's
    ///   ProcessWav. Other audio (MP3/OGG, also under a .wav name) is decoded through
    ///   a temporary file.
    /// - Loading needs no plugin Assets folder: assets can be embedded inside
    ///   BoplAnimePack.dll as embedded resources with same filenames.
    /// </summary>
    public static class ResourceLoader
    {
        /// <summary>
        /// Lists embedded BoplAnimePack assets found inside the assembly. This lets
        /// BoplAnimePack.dll work without an external Assets folder.
        /// </summary>
        public static string[] ListEmbeddedResources()
        {
            // Returns every manifest resource name in the assembly, not only assets.
            // ReadAssetBytes matches these names by suffix.
            return Assembly.GetExecutingAssembly().GetManifestResourceNames();
        }

        /// <summary>
        /// Reads an asset from embedded resources first, then falls back to disk.
        /// disk lookup supports both the old flat layout and the new Assets folder.
        /// </summary>
        private static byte[] ReadAssetBytes(string fileName, out string source)
        {
            var asm = Assembly.GetExecutingAssembly();

            // 1) Embedded resource wins. This path keeps icon.png working
            // when Assets were not copied separately.
            string suffix = "." + fileName;
            // Matches by suffix because manifest names carry a prefix. The first matching name in
            // enumeration order wins, ignoring case. "x.y.icon.png" matches "icon.png", but
            // "x.big_icon.png" does not.
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    using (var stream = asm.GetManifestResourceStream(name))
                    {
                        // A null stream moves on to the next name instead of ending the search.
                        if (stream != null)
                        {
                            using (var ms = new MemoryStream())
                            {
                                stream.CopyTo(ms);
                                source = "embedded:" + name;
                                return ms.ToArray();
                            }
                        }
                    }
                }
            }

            // 2) External disk fallback: same folder as the DLL, then Assets folder.
            string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                            ?? Paths.PluginPath;
            // Paths are tried in this order and the first existing file wins: the DLL's folder
            // with its two asset subfolders and then flat, followed by the same three under the
            // BepInEx plugins path.
            string[] candidates =
            {
                Path.Combine(dllDir, "Assets", fileName),
                Path.Combine(dllDir, "BoplAnimePack_Assets", fileName),
                Path.Combine(dllDir, fileName),
                Path.Combine(Paths.PluginPath, "Assets", fileName),
                Path.Combine(Paths.PluginPath, "BoplAnimePack_Assets", fileName),
                Path.Combine(Paths.PluginPath, fileName)
            };
            for (int i = 0; i < candidates.Length; i++)
            {
                if (File.Exists(candidates[i]))
                {
                    source = "disk:" + candidates[i];
                    return File.ReadAllBytes(candidates[i]);
                }
            }

            // When nothing is found, both bytes and source are null. Callers test bytes for null.
            source = null;
            return null;
        }

        /// <summary>
        /// Both caches last for the whole process and ignore case in their keys.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, AudioClip> AudioCache = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        public static Sprite LoadSprite(string fileName, int targetSize = 256, float pixelsPerUnit = 100f)
        {
            // Size and pixels-per-unit are part of the key, so "icon.png|256|100.00" and
            // "icon.png|128|100.00" are separate sprites.
            string key = fileName + "|" + targetSize + "|" + pixelsPerUnit.ToString("F2");
            // A cached sprite that Unity has destroyed compares equal to null, so it is rebuilt
            // instead of returned.
            if (SpriteCache.TryGetValue(key, out var cached) && cached != null) return cached;

            string baseName = Path.GetFileNameWithoutExtension(fileName);
            byte[] bytes = ReadAssetBytes(fileName, out _);
            if (bytes == null)
            {
                var fallback = CreateFallbackSprite(targetSize, pixelsPerUnit, baseName);
                // The fallback is cached as well, so a missing file is not searched for again on
                // later calls with the same key.
                SpriteCache[key] = fallback;
                return fallback;
            }

            // LoadImage resizes this 2x2 placeholder to the image's real dimensions.
            var raw = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!raw.LoadImage(bytes))
            {
                UnityEngine.Object.Destroy(raw);
                var fallback = CreateFallbackSprite(targetSize, pixelsPerUnit, baseName);
                SpriteCache[key] = fallback;
                return fallback;
            }

            int rawW = raw.width;
            int rawH = raw.height;
            Color32[] pixels = raw.GetPixels32();
            // The pixels are already copied into the array, so the temporary texture can be freed
            // here.
            UnityEngine.Object.Destroy(raw);

            // Important: the generated/robot cover is square, but its navy/dark starfield
            // background can still be opaque. Keeping that square background makes the
            // menu show an annoying blue/black box even though the actual circular graphic
            // is intact. Convert only dark square margins to transparent, then let the
            // normal visible-square crop remove quarter-size cases without touching
            // the colorful inner robot/title/star art.
            RemoveOuterDarkBackground(pixels, rawW, rawH, threshold: 42);
            // The dark fill has to run first. It sets the outer margins to alpha 0, and only
            // pixels above alpha 20 count as opaque, so the bounds shrink to the artwork. If no
            // pixel is opaque, the image is kept uncropped.
            if (TryGetOpaqueBounds(pixels, rawW, rawH, out int minX, out int minY, out int maxX, out int maxY))
            {
                int cropW = maxX - minX + 1;
                int cropH = maxY - minY + 1;
                pixels = CropPixels(pixels, rawW, minX, minY, cropW, cropH);
                rawW = cropW;
                rawH = cropH;
            }

            // Additional thumb-border removal: generated/finished covers often
            // contain a light-gray ~10% safe border. If detected, crop it.
            if (DetectWhiteBorder(pixels, rawW, rawH))
            {
                // The border crop removes 11% from each side, at least 2 px. A 512 px wide image
                // loses 56 px per side and keeps 400. The crop is skipped unless more than 8 px
                // would remain.
                int cx = Mathf.Max(2, Mathf.RoundToInt(rawW * 0.11f));
                int cy = Mathf.Max(2, Mathf.RoundToInt(rawH * 0.11f));
                if (rawW > cx * 2 + 8 && rawH > cy * 2 + 8)
                {
                    int cropW = rawW - cx * 2;
                    int cropH = rawH - cy * 2;
                    pixels = CropPixels(pixels, rawW, cx, cy, cropW, cropH);
                    rawW = cropW;
                    rawH = cropH;
                }
            }

            // Compose the final circular icon manually at the requested final size.
            // This avoids the dark/black Unity mipmap edge that made the menu show
            // a weird ring, while keeping the artwork inside a clean circular frame.
            Color32[] composed = ComposeCircularIcon(pixels, rawW, rawH, targetSize);
            Texture2D tex = new Texture2D(targetSize, targetSize, TextureFormat.RGBA32, false);
            tex.name = baseName + "_tex";
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(composed);
            tex.Apply(false, false);

            var sprite = Sprite.Create(
                tex,
                new Rect(0, 0, targetSize, targetSize),
                new Vector2(0.5f, 0.5f),
                pixelsPerUnit
            );
            sprite.name = baseName;
            SpriteCache[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// Generated PNG assets often have a square near-black background behind the
        /// circular cover. Remove only the dark area that touches the image border.
        /// This intentionally does not touch the colored robot/title graphic.
        /// </summary>
        private static void RemoveOuterDarkBackground(Color32[] pixels, int w, int h, byte threshold)
        {
            // Flood fill from the four edges over 4-connected near-dark pixels. Dark regions
            // enclosed by brighter art stay opaque; only dark areas that reach the border turn
            // transparent.
            bool[] visited = new bool[w * h];
            Queue<int> queue = new Queue<int>(w * 2 + h * 2);

            bool IsNearDark(Color32 c)
            {
                // Pixels that are already transparent count as dark, so the fill can pass through
                // them. Every colour channel must be at or below the threshold.
                return c.a == 0 || (c.r <= threshold && c.g <= threshold && c.b <= threshold);
            }

            void TryEnqueue(int x, int y)
            {
                int idx = y * w + x;
                if (visited[idx]) return;
                if (!IsNearDark(pixels[idx])) return;
                // Marking a pixel when it is enqueued puts it in the queue at most once, so the
                // fill is linear in w * h.
                visited[idx] = true;
                queue.Enqueue(idx);
            }

            for (int x = 0; x < w; x++)
            {
                TryEnqueue(x, 0);
                TryEnqueue(x, h - 1);
            }
            for (int y = 0; y < h; y++)
            {
                TryEnqueue(0, y);
                TryEnqueue(w - 1, y);
            }

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                // Only alpha changes. The dark RGB values remain but add nothing later, because
                // resampling weights colour by alpha.
                pixels[idx].a = 0;

                int x = idx % w;
                int y = idx / w;
                if (x > 0) TryEnqueue(x - 1, y);
                if (x + 1 < w) TryEnqueue(x + 1, y);
                if (y > 0) TryEnqueue(x, y - 1);
                if (y + 1 < h) TryEnqueue(x, y + 1);
            }
        }

        private static bool TryGetOpaqueBounds(Color32[] pixels, int w, int h, out int minX, out int minY, out int maxX, out int maxY)
        {
            minX = w; minY = h; maxX = -1; maxY = -1;
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                for (int x = 0; x < w; x++)
                {
                    if (pixels[row + x].a <= 20) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
            return maxX >= minX && maxY >= minY;
        }

        private static Color32[] CropPixels(Color32[] src, int srcW, int minX, int minY, int cropW, int cropH)
        {
            Color32[] dst = new Color32[cropW * cropH];
            for (int y = 0; y < cropH; y++)
            {
                int srcIndex = (minY + y) * srcW + minX;
                int dstIndex = y * cropW;
                Array.Copy(src, srcIndex, dst, dstIndex, cropW);
            }
            return dst;
        }

        private static bool DetectWhiteBorder(Color32[] pixels, int w, int h)
        {
            if (w < 8 || h < 8) return false;
            int total = 0, white = 0;

            void Check(int x, int y)
            {
                Color32 c = pixels[y * w + x];
                total++;
                if (c.a > 200 && c.r > 200 && c.g > 200 && c.b > 200) white++;
            }

            // Samples a ring inset by 1/36 of the shorter side, at steps of 1/32 of the width or
            // height. A 512x512 image is checked 14 px in, every 16 px.
            int marginX = Math.Max(1, Math.Min(w, h) / 36);
            int marginY = marginX;
            for (int x = marginX; x < w - marginX; x += Math.Max(1, w / 32))
            {
                Check(x, marginY);
                Check(x, h - 1 - marginY);
            }
            for (int y = marginY; y < h - marginY; y += Math.Max(1, h / 32))
            {
                Check(marginX, y);
                Check(w - 1 - marginX, y);
            }
            // The image counts as bordered when more than 45% of the samples are opaque and above
            // 200 in every channel.
            return total > 0 && ((float)white / total) > 0.45f;
        }

        private static Color32[] ComposeCircularIcon(Color32[] src, int srcW, int srcH, int size)
        {
            // Circular framed app icon:
            // - internal picture panel, not full-bleed Unity texture space
            // - small light safe border inside a thin dark outer ring
            // - thin outer edge ring to remove the old dark/gray outer artifact
            // - anti-aliased alpha so Unity downsampling does not create dark bubbles
            Color32[] dst = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            // For size 256: center is 127.5, outerR about 103.7, shadowW about 5.6 and graySafeW
            // about 8.2. That makes innerR about 89.9, panelR = round(181.5) = 182 and panelLeft
            // 37.
            float outerR = size * 0.405f;
            float shadowW = Mathf.Max(2.5f, size * 0.022f);
            float graySafeW = Mathf.Max(4.0f, size * 0.032f);
            float innerR = outerR - shadowW - graySafeW;

            // Resample the cropped source artwork first, then center it inside
            // a circular panel. The unmasked source image keeps full artwork while
            // the circular panel avoids dark/black bars.
            int panelR = Mathf.Max(16, Mathf.RoundToInt(innerR * 2.02f));
            // The panel is square and slightly wider than the inner circle, so its corners fall
            // under the rings or outside the circle. A non-square crop is stretched to fill it.
            Color32[] panelPixels = ResampleBilinear(src, srcW, srcH, panelR, panelR);
            int panelLeft = (size - panelR) / 2;

            for (int y = 0; y < size; y++)
            {
                float dy = y - center;
                int row = y * size;
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);

                    if (r > outerR + 0.75f)
                    {
                        dst[row + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // Alpha stays 255 up to 0.75 px inside outerR and falls linearly to 0 at 0.75
                    // px outside it, giving a 1.5 px anti-aliased edge.
                    byte edgeAlpha = (byte)(255f * Mathf.Clamp01((outerR + 0.75f - r) / 1.5f));

                    // Rings are tested from the outside in, so the order of these checks sets the
                    // width of each band.
                    if (r >= outerR - shadowW)
                    {
                        // Outer frame. Keeping this border thin and dark avoids a
                        // bulky white outer ring.
                        dst[row + x] = new Color32(14, 14, 20, edgeAlpha);
                        continue;
                    }

                    if (r >= innerR)
                    {
                        // Light inner border ring.
                        dst[row + x] = new Color32(252, 252, 255, edgeAlpha);
                        continue;
                    }

                    // Where the source is transparent, this dark backing shows through. Source
                    // pixels are blended over it by their own alpha, and the ring edge alpha is
                    // kept.
                    Color32 paper = new Color32((byte)16, (byte)16, (byte)24, edgeAlpha);

                    int px = x - panelLeft;
                    int py = y - panelLeft;
                    if (px >= 0 && px < panelR && py >= 0 && py < panelR)
                    {
                        Color32 s = panelPixels[py * panelR + px];
                        if (s.a > 0)
                        {
                            float a = s.a / 255f;
                            paper = new Color32(
                                (byte)Mathf.Clamp(s.r * a + paper.r * (1f - a), 0f, 255f),
                                (byte)Mathf.Clamp(s.g * a + paper.g * (1f - a), 0f, 255f),
                                (byte)Mathf.Clamp(s.b * a + paper.b * (1f - a), 0f, 255f),
                                edgeAlpha
                            );
                        }
                    }

                    dst[row + x] = paper;
                }
            }
            return dst;
        }

        private static Color32[] ResampleBilinear(Color32[] src, int srcW, int srcH, int dstW, int dstH)
        {
            Color32[] dst = new Color32[dstW * dstH];
            for (int y = 0; y < dstH; y++)
            {
                // Maps pixel centres rather than corners. Scaling 4 px down to 2 px samples source
                // positions 0.5 and 2.5.
                float srcYf = (y + 0.5f) * srcH / dstH - 0.5f;
                int y0 = Mathf.Clamp(Mathf.FloorToInt(srcYf), 0, srcH - 1);
                // At the last row or column the neighbour is clamped onto itself, so the edges are
                // never read out of range.
                int y1 = Mathf.Clamp(y0 + 1, 0, srcH - 1);
                float wy = Mathf.Clamp01(srcYf - y0);

                for (int x = 0; x < dstW; x++)
                {
                    float srcXf = (x + 0.5f) * srcW / dstW - 0.5f;
                    int x0 = Mathf.Clamp(Mathf.FloorToInt(srcXf), 0, srcW - 1);
                    int x1 = Mathf.Clamp(x0 + 1, 0, srcW - 1);
                    float wx = Mathf.Clamp01(srcXf - x0);

                    Color32 c00 = src[y0 * srcW + x0];
                    Color32 c10 = src[y0 * srcW + x1];
                    Color32 c01 = src[y1 * srcW + x0];
                    Color32 c11 = src[y1 * srcW + x1];

                    float w00 = (1f - wx) * (1f - wy);
                    float w10 = wx * (1f - wy);
                    float w01 = (1f - wx) * wy;
                    float w11 = wx * wy;

                    // Colour is weighted by alpha, so fully transparent neighbours add nothing and
                    // cannot darken edges. The output alpha is the plain bilinear average, since
                    // the four weights sum to 1.
                    float a00 = c00.a * w00;
                    float a10 = c10.a * w10;
                    float a01 = c01.a * w01;
                    float a11 = c11.a * w11;
                    float totalA = a00 + a10 + a01 + a11;

                    if (totalA > 0.001f)
                    {
                        byte rr = (byte)Mathf.Clamp((c00.r * a00 + c10.r * a10 + c01.r * a01 + c11.r * a11) / totalA, 0f, 255f);
                        byte gg = (byte)Mathf.Clamp((c00.g * a00 + c10.g * a10 + c01.g * a01 + c11.g * a11) / totalA, 0f, 255f);
                        byte bb = (byte)Mathf.Clamp((c00.b * a00 + c10.b * a10 + c01.b * a01 + c11.b * a11) / totalA, 0f, 255f);
                        byte aa = (byte)Mathf.Clamp(totalA, 0f, 255f);
                        dst[y * dstW + x] = new Color32(rr, gg, bb, aa);
                    }
                    else
                    {
                        dst[y * dstW + x] = new Color32(0, 0, 0, 0);
                    }
                }
            }

            return dst;
        }

        private static Sprite CreateFallbackSprite(int size, float pixelsPerUnit, string baseName)
        {
            // Placeholder solid-colour icon. Only used if a PNG file is missing.
            Color32[] src = new Color32[16 * 16];
            for (int i = 0; i < src.Length; i++) src[i] = new Color32(180, 50, 220, 255);
            // The solid square goes through the same circular compositor, so a missing picture
            // still gives a framed icon of the requested size.
            var px = ComposeCircularIcon(src, 16, 16, size);
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = baseName + "_tex";
            tex.SetPixels32(px);
            tex.Apply(false, false);
            var s = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), pixelsPerUnit);
            s.name = baseName;
            return s;
        }

        /// <summary>
        /// Normalizes loaded audio clips so low-volume source files are not barely audible
        /// in BOPL. Called right after PCM samples are in memory, before AudioCache stores the clip.
        /// </summary>
        public static AudioClip NormalizeAudioClip(AudioClip clip, float targetRms = 0.110f, float maxGain = 2.60f)
        {
            if (clip == null || clip.samples <= 0 || clip.channels <= 0) return clip;

            try
            {
                int total = clip.samples * clip.channels;
                float[] s = new float[total];
                if (!clip.GetData(s, 0)) return clip;

                double sumSq = 0.0;
                int active = 0;
                float peakBefore = 0f;
                for (int i = 0; i < total; i++)
                {
                    float v = Mathf.Abs(s[i]);
                    if (v > peakBefore) peakBefore = v;
                    // Only samples above 0.004 count toward the RMS, so silence and quiet tails do
                    // not drag the average down and inflate the gain.
                    if (v > 0.004f) { sumSq += s[i] * s[i]; active++; }
                }

                // Near-silent clips are returned unchanged rather than boosted up to maxGain.
                if (peakBefore < 0.0005f || active == 0) return clip;
                float rms = (float)Math.Sqrt(sumSq / active);
                // For example, an active RMS of 0.05 gives a gain of 0.110 / 0.05 = 2.2. A peak of
                // 0.5 would then reach 1.1, so the ceiling below cuts the gain to 0.78 / 0.5 =
                // 1.56.
                float gain = rms > 0.0005f ? targetRms / rms : 1f;
                // The 0.15 lower bound means loud clips are turned down as well as quiet ones
                // turned up, but never below 15%.
                gain = Mathf.Clamp(gain, 0.15f, maxGain);

                // Prevent clipping/pops when quiet metallic/low-pass clips are raised.
                if (peakBefore * gain > 0.78f) gain = 0.78f / peakBefore;

                for (int i = 0; i < total; i++)
                    s[i] = Mathf.Clamp(s[i] * gain, -0.78f, 0.78f);

                // On success the input clip is destroyed and a new clip is returned, so callers
                // must keep only the returned reference. Every caller here reassigns it.
                var normalized = AudioClip.Create(clip.name + "_norm", clip.samples, clip.channels, clip.frequency, false);
                normalized.SetData(s, 0);
                normalized.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.Destroy(clip);
                return normalized;
            }
            catch
            {
                // Any exception leaves the original clip in use rather than losing the sound.
                return clip;
            }
        }

        /// <summary>
        /// Synchronously loads only real PCM WAV assets. This is needed for gameplay
        /// one-shots such as dash/hook because the async coroutine can still be pending
        /// on the first ability use and produce a silent cast.
        /// </summary>
        public static AudioClip LoadAudioSync(string fileName, out string status)
        {
            // This cache is shared with the coroutine and keyed by the requested file name,
            // ignoring case, so a clip loaded by either path is reused here.
            if (AudioCache.TryGetValue(fileName, out var cached) && cached != null)
            {
                status = "cached";
                return cached;
            }

            var bytes = ReadAssetBytes(fileName, out string source);
            // Twelve bytes is the RIFF header size. Anything shorter cannot hold a chunk.
            if (bytes == null || bytes.Length < 12)
            {
                status = "NOT FOUND";
                return null;
            }

            string head4 = Encoding.ASCII.GetString(bytes, 0, 4);
            // Only RIFF data is handled synchronously. A failed or non-RIFF load is not cached, so
            // the next call reads the asset again.
            if (head4 != "RIFF")
            {
                // Non-RIFF assets are not parsed here. The async loader may still
                // decode them; gameplay stays silent until a real clip is available.
                status = "NON_WAV_FALLBACK_ASYNC";
                return null;
            }

            var clip = ParseWavBytes(fileName, bytes, source, out status);
            if (clip != null)
            {
                clip = NormalizeAudioClip(clip);
                AudioCache[fileName] = clip;
                status += " [sync-norm]";
                return clip;
            }
            return null;
        }

        public static IEnumerator LoadAudioCoroutine(string fileName, Action<AudioClip, string> onComplete)
        {
            // onComplete runs exactly once on every path, with a null clip and a status text when
            // loading fails.
            if (AudioCache.TryGetValue(fileName, out var cached) && cached != null)
            {
                onComplete?.Invoke(cached, "cached");
                yield break;
            }

            string source;
            var bytes = ReadAssetBytes(fileName, out source);
            if (bytes == null)
            {
                // A missing name falls back to the same base name with .mp3, then .ogg. source
                // records whichever read succeeded.
                string alt = Path.GetFileNameWithoutExtension(fileName);
                bytes = ReadAssetBytes(alt + ".mp3", out source)
                     ?? ReadAssetBytes(alt + ".ogg", out source);
            }

            if (bytes == null || bytes.Length < 12)
            {
                onComplete?.Invoke(null, "NOT FOUND");
                yield break;
            }

            // IMPORTANT: some user Assets are saved as .wav but contain MP3 or Ogg bytes.
            // Only real RIFF data is parsed here; everything else is handed to Unity's
            // decoder with an extension that matches the detected content.
            string head4 = Encoding.ASCII.GetString(bytes, 0, 4);
            if (head4 == "RIFF")
            {
                // A RIFF file that fails to parse is not rejected here; it falls through to
                // Unity's decoders below.
                var wav = ParseWavBytes(fileName, bytes, source, out string wavStatus);
                if (wav != null)
                {
                    wav = NormalizeAudioClip(wav);
                    AudioCache[fileName] = wav;
                    onComplete?.Invoke(wav, wavStatus + " [norm]");
                    yield break;
                }
            }

            var candidates = new List<(AudioType type, string ext)>();
            // The detected format is tried first and the other one as backup. Unrecognised content
            // also gets Unity's WAV decoder as a last try.
            if (head4 == "OggS")
            {
                candidates.Add((AudioType.OGGVORBIS, ".ogg"));
                candidates.Add((AudioType.MPEG, ".mp3"));
            }
            else if (LooksLikeMp3(bytes))
            {
                candidates.Add((AudioType.MPEG, ".mp3"));
                candidates.Add((AudioType.OGGVORBIS, ".ogg"));
            }
            else
            {
                candidates.Add((AudioType.MPEG, ".mp3"));
                candidates.Add((AudioType.OGGVORBIS, ".ogg"));
                candidates.Add((AudioType.WAV, ".wav"));
            }

            // Temp path must be ASCII for every Unity/macOS decoder. Path.GetTempPath()
            // can contain accented user folder names on many macOS systems.
            // UnityWebRequest can then fail silently and the game keeps the procedural
            // fallback SFX instead of using the user's MP3/OGG voice lines.
            string tempDir = Path.Combine(Path.GetTempPath(), "BoplAnimePack_Audio");
            bool tempDirLooksSafe = true;
            foreach (char ch in tempDir)
            {
                // Any non-ASCII character in the path moves the folder to the shared application
                // data path.
                if (ch > 127) { tempDirLooksSafe = false; break; }
            }
            if (!tempDirLooksSafe)
                tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BoplAnimePack_Audio");
            try { Directory.CreateDirectory(tempDir); }
            catch (Exception dirEx)
            {
                onComplete?.Invoke(null, "FAILED (" + source + ", tempDir err=" + dirEx.Message + ")");
                yield break;
            }

            string lastError = string.Empty;
            for (int i = 0; i < candidates.Count; i++)
            {
                var tryType = candidates[i].type;
                var ext = candidates[i].ext;
                // The attempt index in the name gives each try its own file, with the extension
                // the decoder expects.
                string tempPath = Path.Combine(tempDir, Path.GetFileNameWithoutExtension(fileName) + "_" + i + ext);
                try
                {
                    File.WriteAllBytes(tempPath, bytes);
                }
                catch (Exception wex)
                {
                    lastError = wex.Message;
                    continue;
                }

                var uri = new Uri(tempPath).AbsoluteUri;
                using (var req = UnityWebRequestMultimedia.GetAudioClip(uri, tryType))
                {
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        var clip = DownloadHandlerAudioClip.GetContent(req);
                        // A decode that yields 10 ms of audio or less counts as a failure, and the
                        // next candidate is tried.
                        if (clip != null && clip.length > 0.01f)
                        {
                            clip.name = fileName;
                            clip = NormalizeAudioClip(clip);
                            AudioCache[fileName] = clip;
                            onComplete?.Invoke(clip, string.Format("OK ({0}, {1}, {2:F2}s) [norm]", tryType, source, clip.length));
                            yield break;
                        }
                        lastError = string.Format("empty clip ({0})", tryType);
                    }
                    else
                    {
                        lastError = string.Format("{0}: {1}", tryType, req.error);
                    }
                }
            }

            // Reports up to the first 12 bytes as dash-separated hex, showing what the file
            // actually starts with.
            string headHex = BitConverter.ToString(bytes, 0, Math.Min(12, bytes.Length));
            onComplete?.Invoke(null, "FAILED (" + source + ", bytes=" + headHex + ", err=" + lastError + ")");
        }

        private static bool LooksLikeMp3(byte[] data)
        {
            // Looks for an ID3 tag or an MPEG frame sync (0xFF followed by the top
            // three bits set) within the first 4 KB.
            int limit = Math.Min(data.Length - 2, 4096);
            for (int i = 0; i < limit; i++)
            {
                if (data[i] == (byte)'I' && data[i + 1] == (byte)'D' && data[i + 2] == (byte)'3') return true;
                if (data[i] == 0xFF && (data[i + 1] & 0xE0) == 0xE0) return true;
            }
            return false;
        }

        /// <summary>
        /// Parser for true PCM WAV assets. It reports the failure reason in the status
        /// when a .wav cannot be read, so unknown files do not silently masquerade as audio.
        /// </summary>
        private static AudioClip ParseWavBytes(string fileName, byte[] wav, string source, out string status)
        {
            ushort audioFormat = 0;
            int channels = 0;
            int sampleRate = 0;
            ushort bits = 0;
            int dataStart = -1;
            int dataLen = 0;

            // Skips the 12-byte RIFF header (tag, size, form type). The form type is not checked,
            // so any RIFF file has its chunks walked here.
            int p = 12;
            while (p + 8 <= wav.Length)
            {
                string cid = Encoding.ASCII.GetString(wav, p, 4);
                int declaredLen = BitConverter.ToInt32(wav, p + 4);
                // A length with the top bit set reads as negative and ends the walk. Whatever fmt
                // and data values were found so far are still checked below.
                if (declaredLen < 0) break;
                // A truncated file can declare more bytes than it holds. Clamping to the bytes
                // actually present keeps the sample reads inside the array, so a cut-off WAV plays
                // the part that exists.
                int available = Math.Min(declaredLen, wav.Length - (p + 8));

                if (cid == "fmt " && available >= 16)
                {
                    // Offsets count from the chunk id: the format code is at +8, channels at +10,
                    // the sample rate at +12 and bits per sample at +22. The extensible SubFormat
                    // starts 24 bytes into the chunk body, hence p + 32 and the 40-byte minimum.
                    audioFormat = BitConverter.ToUInt16(wav, p + 8);
                    channels = BitConverter.ToInt16(wav, p + 10);
                    sampleRate = BitConverter.ToInt32(wav, p + 12);
                    bits = BitConverter.ToUInt16(wav, p + 22);

                    // WAVE_FORMAT_EXTENSIBLE: popular on macOS exports. The real format
                    // code is the first field of the SubFormat GUID.
                    if (audioFormat == 0xFFFE && available >= 40)
                        audioFormat = BitConverter.ToUInt16(wav, p + 32);
                }
                else if (cid == "data")
                {
                    dataStart = p + 8;
                    dataLen = available;
                    // Stopping at data means an fmt chunk placed after it is never read, and such
                    // a file reports broken chunks.
                    break;
                }
                // Chunks are word-aligned, so an odd declared length is followed by one pad byte.
                // A 17-byte chunk moves p by 8 + 17 + 1 = 26. The step uses the declared length,
                // not the clamped one.
                p += 8 + declaredLen + (declaredLen & 1);
            }

            if (channels <= 0 || sampleRate <= 0 || dataStart < 0 || dataLen <= 0)
            {
                status = "BROKEN WAV CHUNKS (" + source + ")";
                return null;
            }

            // Widths below 8 bits give zero bytes per sample and are rejected here. Any other
            // width fails below unless it is 8, 16, 24 or 32.
            int bytesPerSample = bits / 8;
            if (bytesPerSample <= 0)
            {
                status = string.Format("UNSUPPORTED BITS={0} ({1})", bits, source);
                return null;
            }

            // Integer division drops a trailing partial frame. For example, 1001 bytes of 16-bit
            // stereo give 1001 / 2 / 2 = 250 frames.
            int frames = dataLen / bytesPerSample / channels;
            if (frames <= 0)
            {
                status = "EMPTY WAV (" + source + ")";
                return null;
            }

            var data = new float[frames * channels];
            if (audioFormat == 1 && bits == 8)
            {
                // 8-bit PCM is unsigned with silence at 128, so 0 maps to -1 and 255 maps to about
                // 0.99.
                for (int i = 0; i < data.Length; i++) data[i] = (wav[dataStart + i] - 128) / 128f;
            }
            else if (audioFormat == 1 && bits == 16)
            {
                for (int i = 0; i < data.Length; i++)
                    data[i] = BitConverter.ToInt16(wav, dataStart + i * 2) / 32768f;
            }
            else if (audioFormat == 1 && bits == 24)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    int o = dataStart + i * 3;
                    // The sample is three little-endian bytes. Casting the top byte to sbyte
                    // sign-extends it, so bytes FF FF FF become -1, and dividing by 2^23 scales
                    // the result to [-1, 1).
                    int v = wav[o] | (wav[o + 1] << 8) | ((sbyte)wav[o + 2] << 16);
                    data[i] = v / 8388608.0f;
                }
            }
            else if (audioFormat == 1 && bits == 32)
            {
                for (int i = 0; i < data.Length; i++)
                    data[i] = BitConverter.ToInt32(wav, dataStart + i * 4) / 2147483648f;
            }
            else if (audioFormat == 3 && bits == 32)
            {
                for (int i = 0; i < data.Length; i++)
                    data[i] = BitConverter.ToSingle(wav, dataStart + i * 4);
            }
            else
            {
                status = string.Format("UNSUPPORTED WAV FORMAT={0}, BITS={1} ({2})", audioFormat, bits, source);
                return null;
            }

            var clip = AudioClip.Create(fileName, frames, channels, sampleRate, false);
            clip.SetData(data, 0);
            // HideAndDontSave also stops Unity's unused-asset sweep from unloading the clip while
            // AudioCache still holds it.
            clip.hideFlags = HideFlags.HideAndDontSave;

            status = string.Format("OK (WAV, {0}, {1:F2}s, {2}Hz, {3}bit)", source, clip.length, sampleRate, bits);
            return clip;
        }
        /// <summary>Fallback: synthesized "ZA WARUDO" slam if user audio is absent.</summary>
        public static AudioClip SynthesizeZaWarudoCast()
        {
            int rate = 44100;
            float duration = 1.6f;
            int samples = Mathf.RoundToInt(rate * duration);
            float[] data = new float[samples];
            double phase = 0.0;
            for (int i = 0; i < samples; i++)
            {
                // t runs from 0 to 1 over the clip. Pitch rises from 90 to 380 Hz along t squared,
                // slowly at first.
                float t = i / (float)rate / duration;
                // quick pitch upward + low-frequency vowel-ish body
                float f0 = Mathf.Lerp(90f, 380f, t * t);
                // Accumulating phase, instead of computing sin(2*pi*f*t), keeps the wave
                // continuous while f changes.
                phase += 2.0 * Math.PI * f0 / rate;
                // The envelope fades in over the first 8% (about 0.13 s) and out over the last 12%
                // (about 0.19 s).
                float env = Mathf.Clamp01(t / 0.08f) * Mathf.Clamp01((1f - t) / 0.12f);
                // Tanh soft-clips the overdriven sine mix into a buzzier tone that stays within
                // [-1, 1].
                float voice = (float)Math.Tanh(Math.Sin(phase) * 2.2 + Math.Sin(phase * 1.5) * 0.8);
                data[i] = Mathf.Clamp(voice * 0.75f * env, -0.95f, 0.95f);
            }
            var clip = AudioClip.Create("synth_zawarudo_cast", samples, 1, rate, false);
            clip.SetData(data, 0);
            // Normalization sets the final loudness whatever the synthesis level, with the peak
            // held at 0.78 or below.
            return NormalizeAudioClip(clip);
        }

        public static AudioClip SynthesizeZaWarudoStop()
        {
            int rate = 44100; float duration = 0.75f; int samples = Mathf.RoundToInt(rate * duration);
            float[] data = new float[samples]; double phase = 0.0;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)samples, f = Mathf.Lerp(40f, 320f, t * t);
                phase += 2.0 * Math.PI * f / rate;
                // sin(t * pi) makes the body swell up from silence and return to it over the clip.
                float onset = ((float)Math.Tanh(Math.Sin(phase) * 2.4)) * Mathf.Sin(t * Mathf.PI);
                // The click begins once t passes 0.82, about 0.615 s in, and fades linearly to
                // zero at the end. Here t is normalized, while the 0.61 offset is in seconds.
                float click = t > 0.82f ? Mathf.Sin((i / (float)rate - 0.61f) * 3600f) * (1f - (t - 0.82f) / 0.18f) : 0f;
                data[i] = Mathf.Clamp(onset * 0.75f + click * 0.85f, -0.95f, 0.95f);
            }
            var clip = AudioClip.Create("synth_zawarudo_resume", samples, 1, rate, false);
            clip.SetData(data, 0);
            return NormalizeAudioClip(clip);
        }

        /// <summary>
        /// Fallback "ZA WARUDO" time-resume sound: an upward synth slam with tiny click.
        /// Used if user audio is not present.
        /// </summary>
        public static AudioClip SynthesizeZaWarudoResume()
        {
            int rate = 44100;
            float duration = 0.75f;
            int samples = Mathf.RoundToInt(rate * duration);
            float[] data = new float[samples];
            double phase = 0.0;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)samples;
                float f = Mathf.Lerp(40f, 320f, t * t);
                phase += 2.0 * Math.PI * f / rate;
                float onset = ((float)Math.Tanh(Math.Sin(phase) * 2.4)) * Mathf.Sin(t * Mathf.PI);
                // Tiny percussive resume click near the end.
                float click = t > 0.82f ? Mathf.Sin((i / (float)rate - 0.61f) * 3600f) * (1f - (t - 0.82f) / 0.18f) : 0f;
                data[i] = Mathf.Clamp(onset * 0.75f + click * 0.85f, -0.95f, 0.95f);
            }
            var clip = AudioClip.Create("synth_zawarudo_resume", samples, 1, rate, false);
            clip.SetData(data, 0);
            return NormalizeAudioClip(clip);
        }

        public static AudioClip SynthesizeMandomRewind()
        {
            int rate = 44100; float duration = 0.95f; int samples = Mathf.RoundToInt(rate * duration);
            float[] data = new float[samples]; double phase = 0.0;
            for (int i = 0; i < samples; i++)
            {
                // t is in seconds here, and st is normalized to 0..1.
                float t = i / (float)rate, st = t / duration;
                float ticks = 0f;
                float[] starts = { 0.02f, 0.14f, 0.24f, 0.33f, 0.41f, 0.48f, 0.54f };
                for (int s = 0; s < starts.Length; s++)
                {
                    // Each tick is a 30 ms burst starting at its listed second. exp(-120 dt) has
                    // fallen to about 3% by the end of the burst.
                    float dt = t - starts[s]; if (dt >= 0f && dt < 0.03f) ticks += Mathf.Exp(-dt * 120f) * Mathf.Sin(dt * 4200f);
                }
                // Pitch climbs linearly from 110 to 520 Hz, with a wobble of ±45 Hz at about 6.4
                // Hz.
                float f = Mathf.Lerp(110f, 520f, st) + Mathf.Sin(t * 40f) * 45f;
                phase += 2.0 * Math.PI * f / rate;
                float body = (float)Math.Sin(phase) * Mathf.Sin(st * Mathf.PI) * 0.55f;
                // From 0.55 s a decaying tone takes over as the last tick ends.
                float tone = t > 0.55f ? Mathf.Sin((t - 0.55f) * 340f) * Mathf.Exp(-(t - 0.55f) * 8f) * 0.9f : 0f;
                data[i] = Mathf.Clamp(ticks * 0.85f + body + tone, -0.95f, 0.95f);
            }
            var clip = AudioClip.Create("synth_mandom_rewind", samples, 1, rate, false);
            clip.SetData(data, 0);
            return NormalizeAudioClip(clip);
        }

    }
}
