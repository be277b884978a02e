/*
 * Supplies six sound-effect clips for three abilities. Each property returns the matching
 * ModAssets clip when it is non-null; otherwise it builds a synthetic fallback on first use and
 * keeps it in a static field. MakeClip renders a mono 44.1 kHz clip by calling a generator once
 * per sample with elapsed seconds and 0–1 progress. Most builders add to a phase value inside the
 * generator, which depends on MakeClip calling it in sample order.
 */
using System;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Ability Pack 5 SFX. Uses loaded clips when present (SfxTusk4Cast/Hit, SfxSoftWetCast/Pop,
    /// SfxRbdSet/Trigger), otherwise synthesises them procedurally at runtime so nothing
    /// needs to be shipped as binary assets.
    /// </summary>
    internal static class AbilityPack5Audio
    {
        /// <summary>
        /// Cached fallbacks, null until their property is first read. A loaded asset that appears
        /// later still takes precedence, since ModAssets is checked on every read.
        /// </summary>
        private static AudioClip _fbTuskCast, _fbTuskHit, _fbSwCast, _fbSwPop, _fbRbdSet, _fbRbdTrigger;

        public static AudioClip TuskCast => ModAssets.SfxTusk4Cast != null ? ModAssets.SfxTusk4Cast : (_fbTuskCast ?? (_fbTuskCast = BuildTuskCast()));
        public static AudioClip TuskHit => ModAssets.SfxTusk4Hit != null ? ModAssets.SfxTusk4Hit : (_fbTuskHit ?? (_fbTuskHit = BuildTuskHit()));
        public static AudioClip SoftWetCast => ModAssets.SfxSoftWetCast != null ? ModAssets.SfxSoftWetCast : (_fbSwCast ?? (_fbSwCast = BuildSwCast()));
        public static AudioClip SoftWetPop => ModAssets.SfxSoftWetPop != null ? ModAssets.SfxSoftWetPop : (_fbSwPop ?? (_fbSwPop = BuildSwPop()));
        public static AudioClip RbdSet => ModAssets.SfxRbdSet != null ? ModAssets.SfxRbdSet : (_fbRbdSet ?? (_fbRbdSet = BuildRbdSet()));
        public static AudioClip RbdTrigger => ModAssets.SfxRbdTrigger != null ? ModAssets.SfxRbdTrigger : (_fbRbdTrigger ?? (_fbRbdTrigger = BuildRbdTrigger()));

        private static AudioClip MakeClip(string name, float dur, Func<float, float, float> fn)
        {
            // Sample count at 44100 Hz, for example 0.42 s gives 18522. The minimum of 1 keeps a
            // zero or negative duration from creating an empty clip.
            int n = Mathf.Max(1, Mathf.RoundToInt(44100f * dur));
            float[] data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // Progress runs from 0 up to (n-1)/n, so (1-u) envelope terms stay just above zero
                // at the last sample.
                float u = (float)i / n;
                // Clamping to ±0.95 keeps a little headroom below full scale after saturation and
                // noise are summed.
                data[i] = Mathf.Clamp(fn(t, u), -0.95f, 0.95f);
            }
            // One channel, 44100 Hz, not streamed, so the whole buffer is set at once below.
            var clip = AudioClip.Create(name, n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        // Cast tell: rising, saturated chirp with vibrato.
        private static AudioClip BuildTuskCast()
        {
            // Running phase captured by the generator. Adding 2π·freq/44100 each sample keeps the
            // waveform continuous while freq changes.
            double p = 0;
            return MakeClip("Tusk4_Cast_Synth", 0.42f, (t, u) =>
            {
                float freq = Mathf.Lerp(320f, 1380f, u) * (1f + 0.14f * Mathf.Sin(t * 140f));
                p += 2 * Math.PI * freq / 44100.0;
                // Tanh with gain 2.4 pushes the sine toward a square-like, brighter tone.
                float car = (float)Math.Tanh(Mathf.Sin((float)p) * 2.4f);
                // Linear attack over the first 4% of the clip (about 17 ms here), then a
                // power-curve decay to the end.
                float env = Mathf.Clamp01(u / 0.04f) * Mathf.Pow(1f - u, 1.4f);
                return car * 0.72f * env;
            });
        }

        // Impact: two pitch-falling oscillators, saturated together.
        private static AudioClip BuildTuskHit()
        {
            double p1 = 0, p2 = 0;
            return MakeClip("Tusk4_Hit_Synth", 0.75f, (t, u) =>
            {
                float f1 = Mathf.Lerp(950f, 140f, u) * (1f + 0.22f * Mathf.Sin(t * 110f));
                float f2 = Mathf.Lerp(260f, 65f, u);
                p1 += 2 * Math.PI * f1 / 44100.0;
                p2 += 2 * Math.PI * f2 / 44100.0;
                // Both oscillators are summed before tanh, so they saturate together and
                // intermodulate.
                float osc = (float)Math.Tanh((Mathf.Sin((float)p1) * 0.55f + Mathf.Sin((float)p2) * 0.7f) * 3f);
                float env = Mathf.Clamp01(u / 0.02f) * Mathf.Pow(1f - u, 1.25f);
                return osc * env;
            });
        }

        private static AudioClip BuildSwCast()
        {
            double p = 0;
            return MakeClip("SoftWet_Cast_Synth", 0.34f, (t, u) =>
            {
                // The 0.55 exponent makes the pitch rise quickly at the start and then level off
                // toward 760 Hz.
                float freq = Mathf.Lerp(340f, 760f, Mathf.Pow(u, 0.55f));
                p += 2 * Math.PI * freq / 44100.0;
                float env = Mathf.Clamp01(u / 0.06f) * Mathf.Pow(1f - u, 1.6f);
                return Mathf.Sin((float)p) * 0.65f * env;
            });
        }

        private static AudioClip BuildSwPop()
        {
            return MakeClip("SoftWet_Pop_Synth", 0.24f, (t, u) =>
            {
                float freq = Mathf.Lerp(520f, 1650f, u);
                float env = Mathf.Clamp01(u / 0.03f) * Mathf.Pow(1f - u, 2.4f);
                // Frequency is used directly against t here, not through an accumulated phase.
                return Mathf.Sin(2 * Mathf.PI * freq * t) * 0.85f * env;
            });
        }

        private static AudioClip BuildRbdSet()
        {
            return MakeClip("RBD_Set_Synth", 0.45f, (t, u) =>
            {
                float freq = Mathf.Lerp(150f, 92f, u);
                // Adds a second partial at 1.414 times the base frequency at half the level.
                float tone = Mathf.Sin(2 * Mathf.PI * freq * t) * 0.6f + Mathf.Sin(2 * Mathf.PI * freq * 1.414f * t) * 0.3f;
                float env = Mathf.Clamp01(u / 0.05f) * Mathf.Pow(1f - u, 1.7f);
                return (float)Math.Tanh(tone * 2f) * 0.65f * env;
            });
        }

        // Long falling two-tone sweep with a noise burst at the start.
        private static AudioClip BuildRbdTrigger()
        {
            // Fixed seed, so every rebuild produces the same noise burst.
            var rng = new System.Random(2026);
            double p1 = 0, p2 = 0;
            return MakeClip("RBD_Trigger_Synth", 1.15f, (t, u) =>
            {
                // The 0.4 exponent front-loads the fall: at u = 0.1, 0.1^0.4 ≈ 0.398, giving f1 ≈
                // 460 − 422·0.398 ≈ 292 Hz.
                float f1 = Mathf.Lerp(460f, 38f, Mathf.Pow(u, 0.4f));
                float f2 = Mathf.Lerp(690f, 54f, Mathf.Pow(u, 0.45f));
                p1 += 2 * Math.PI * f1 / 44100.0;
                p2 += 2 * Math.PI * f2 / 44100.0;
                float tone = (float)Math.Tanh((Mathf.Sin((float)p1) * 0.65f + Mathf.Sin((float)p2) * 0.55f) * 3.4f);
                // Noise during the first part of the sound, fading out.
                float noise = u < 0.22f ? ((float)rng.NextDouble() * 2f - 1f) * (1f - u / 0.22f) * 0.6f : 0f;
                // Attack is 1.5% of 1.15 s, about 17 ms, followed by a slow decay.
                float env = Mathf.Clamp01(u / 0.015f) * Mathf.Pow(1f - u, 1.15f);
                return ((tone * 0.82f) + noise) * env;
            });
        }
    }
}
