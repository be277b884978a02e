/*
 * Synthesizes five short mono sound effects in code, to stand in when ModAssets has no clip. Each
 * public property returns the ModAssets clip when it is non-null. Otherwise it builds its
 * synthetic clip once and caches it in the matching private field. Every builder hands a
 * per-sample lambda to MakeClip, which renders it, clamps it and passes the clip through
 * ResourceLoader.NormalizeAudioClip. The lambdas that keep phase or random state rely on MakeClip
 * calling them once per sample, in order.
 */
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    public static class AbilityPack6Audio
    {
        /// <summary>
        /// These stay null until the first access of the matching property that finds no ModAssets
        /// clip.
        /// </summary>
        private static AudioClip _fbRoyalCast, _fbRoyalBetray, _fbLordXLaugh, _fbLordXLunge, _fbGodFail;

        public static AudioClip RoyalCast => ModAssets.SfxRoyalCast ?? (_fbRoyalCast ?? (_fbRoyalCast = BuildRoyalCast()));
        public static AudioClip RoyalBetray => ModAssets.SfxRoyalBetray ?? (_fbRoyalBetray ?? (_fbRoyalBetray = BuildRoyalBetray()));
        public static AudioClip LordXLaugh => ModAssets.SfxLordXLaugh ?? (_fbLordXLaugh ?? (_fbLordXLaugh = BuildLordXLaugh()));
        public static AudioClip LordXLunge => ModAssets.SfxLordXLunge ?? (_fbLordXLunge ?? (_fbLordXLunge = BuildLordXLunge()));
        public static AudioClip GodFail => ModAssets.SfxGodFail ?? (_fbGodFail ?? (_fbGodFail = BuildGodFail()));

        /// <summary>
        /// Calls fn(t, u) for each sample, where t is time in seconds and u is progress from 0 up
        /// to just under 1. For dur 0.65 that gives round(44100 × 0.65) = 28665 samples. Max(1, …)
        /// keeps a zero or negative duration from giving an empty buffer.
        /// </summary>
        private static AudioClip MakeClip(string name, float dur, System.Func<float, float, float> fn)
        {
            const int sr = 44100;
            int n = Mathf.Max(1, Mathf.RoundToInt(sr * dur));
            float[] f = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / sr;
                float u = (float)i / n;
                f[i] = Mathf.Clamp(fn(t, u), -0.95f, 0.95f);
            }
            AudioClip c = AudioClip.Create(name, n, 1, sr, false);
            c.SetData(f, 0);
            return ResourceLoader.NormalizeAudioClip(c, 0.11f, 2.6f);
        }

        private static AudioClip BuildRoyalCast()
        {
            float omegaD4 = 2f * Mathf.PI * 293.66f;
            float omegaA4 = 2f * Mathf.PI * 440f;
            float omegaD5 = 2f * Mathf.PI * 587.33f;
            // Three sine partials with falling weights. The envelope ramps up over the first 5% of
            // the clip, then decays as (1 − u)^1.4, so at u = 0.5 the gain is about 0.38.
            return MakeClip("Royal_Cast_Synth", 0.65f, (t, u) =>
            {
                float tone = Mathf.Sin(omegaD4 * t) * 0.45f
                             + Mathf.Sin(omegaA4 * t) * 0.35f
                             + Mathf.Sin(omegaD5 * t) * 0.25f;
                float a = Mathf.Clamp01(u / 0.05f) * Mathf.Pow(1f - u, 1.4f);
                return tone * a;
            });
        }

        private static AudioClip BuildRoyalBetray()
        {
            // Phase is added up sample by sample so the pitch sweep stays continuous. The step
            // uses 44100, which must match the rate in MakeClip.
            double ph = 0;
            return MakeClip("Royal_Betray_Synth", 0.55f, (t, u) =>
            {
                // Pow(u, 0.45) puts most of the drop from 780 Hz toward 90 Hz early, and Tanh with
                // a drive of 3.4 squares the sine off.
                float f0 = Mathf.Lerp(780f, 90f, Mathf.Pow(u, 0.45f));
                ph += 2.0 * System.Math.PI * f0 / 44100.0;
                float v = (float)System.Math.Tanh(Mathf.Sin((float)ph) * 3.4f);
                float a = Mathf.Clamp01(u / 0.02f) * Mathf.Pow(1f - u, 1.3f);
                return v * a;
            });
        }

         private static AudioClip BuildLordXLaugh()
         {
             // The fixed seed makes the noise identical on every build.
             System.Random rng = new System.Random(6667);
             double ph = 0;
             return MakeClip("LordX_Laugh_Synth", 1.35f, (t, u) =>
             {
                // |sin(4.2πt)| repeats every 1/4.2 s, giving about 5.7 bursts over the 1.35 s
                // clip.
                float stutter = Mathf.Pow(Mathf.Abs(Mathf.Sin(t * Mathf.PI * 4.2f)), 1.8f);
                float pitch = Mathf.Lerp(210f, 115f, u) * (1f + 0.22f * Mathf.Sin(t * 26f));
                ph += 2.0 * System.Math.PI * pitch / 44100.0;
                float tone = (float)System.Math.Tanh((Mathf.Sin((float)ph) + 0.5f * Mathf.Sin((float)ph * 2.01f)) * 3.2f);
                float noise = ((float)rng.NextDouble() * 2f - 1f) * 0.14f;
                float env = Mathf.Clamp01(u / 0.04f) * Mathf.Pow(1f - u, 0.85f);
                 return (tone * 0.78f + noise) * stutter * env;
             });
         }

        private static AudioClip BuildLordXLunge()
        {
            System.Random rng = new System.Random(9911);
            double ph = 0;
            return MakeClip("LordX_Lunge_Synth", 0.46f, (t, u) =>
            {
                // With exponent 0.35 the fall is steep: at u = 0.1 the frequency is already about
                // 307 Hz.
                float f0 = Mathf.Lerp(520f, 44f, Mathf.Pow(u, 0.35f));
                ph += 2.0 * System.Math.PI * f0 / 44100.0;
                float tone = (float)System.Math.Tanh(Mathf.Sin((float)ph) * 3.8f);
                float n = ((float)rng.NextDouble() * 2f - 1f) * 0.45f * (1f - u);
                float a = Mathf.Clamp01(u / 0.02f) * Mathf.Pow(1f - u, 1.5f);
                return (tone * 0.7f + n) * a;
            });
        }

        private static AudioClip BuildGodFail()
        {
            double ph1 = 0, ph2 = 0;
            return MakeClip("BlackSun_GodFail_Synth", 1.4f, (t, u) =>
            {
                // Two oscillators a factor of 1.414 apart sweep down together, each with its own
                // phase accumulator.
                float f0 = Mathf.Lerp(110f, 34f, Mathf.Pow(u, 0.55f));
                float f1 = f0 * 1.414f;
                ph1 += 2.0 * System.Math.PI * f0 / 44100.0;
                ph2 += 2.0 * System.Math.PI * f1 / 44100.0;
                float s = Mathf.Sin((float)ph1) + Mathf.Sin((float)ph2) * 0.7f;
                float tone = (float)System.Math.Tanh(s * 3f);
                float a = Mathf.Clamp01(u / 0.03f) * Mathf.Pow(1f - u, 1.1f);
                return tone * a;
            });
        }
    }
}
