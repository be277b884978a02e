/*
 * Supplies three Lord X sound clips. Two of them prefer a clip loaded through ModAssets and
 * otherwise fall back to a mono 44.1 kHz clip that is synthesized on first access and cached in a
 * static field. Each builder fills a float PCM buffer sample by sample, mixing oscillators with
 * seeded noise and clamping below full scale. It then wraps the buffer in an AudioClip flagged
 * HideAndDontSave, so the clip is neither saved nor unloaded with unused assets. Every builder
 * seeds System.Random with a constant, so the synthesized audio is identical each time it is
 * built.
 */
using System;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    internal static class LordXReworkAudio
    {
        private static AudioClip _fbHunt;
        private static AudioClip _fbExecute;
        private static AudioClip _fbTelegraph;

        /// <summary>
        /// The asset clip wins whenever it is present. The synth is generated at most once, and the
        /// first call costs 361,620 samples (8.2 s at 44100 Hz).
        /// </summary>
        public static AudioClip HuntLoop => ModAssets.SfxLordXHunt != null ? ModAssets.SfxLordXHunt : _fbHunt ?? (_fbHunt = BuildHuntSynth());
        public static AudioClip ExecuteClip => ModAssets.SfxLordXExecute != null ? ModAssets.SfxLordXExecute : _fbExecute ?? (_fbExecute = BuildExecuteSynth());
        /// <summary>
        /// Unlike the other two, this clip has no asset override and is always synthesized.
        /// </summary>
        public static AudioClip TelegraphClip => _fbTelegraph ?? (_fbTelegraph = BuildTelegraphSynth());

        static AudioClip BuildHuntSynth()
        {
            int rate = 44100;
            int total = Mathf.RoundToInt(rate * 8.2f);
            float[] pcm = new float[total];
            var rnd = new System.Random(20112026);
            double growl = 0.0;
            double beatPhase = 0.0;
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)rate;
                float intensity = Mathf.Clamp01(t / 8.2f);
                // The beat rate accelerates quadratically with progress: 2.2 Hz at the start, 3.0
                // Hz at 4.1 s (intensity 0.5) and 5.4 Hz at the end.
                double noteHz = 2.2 + 3.2 * (intensity * intensity);
                // beatPhase is accumulated so the changing rate causes no phase jumps; its
                // fractional part is the position within the current beat.
                beatPhase += noteHz / rate;
                float pos = (float)(beatPhase - System.Math.Floor(beatPhase));
                float kick = Mathf.Exp(-pos * 16f) * Mathf.Sin(pos * Mathf.PI * 2f * Mathf.Lerp(95f, 38f, pos));
                // The whole beat count mod 4 cycles the drone through four pitches, one per beat.
                float baseFreq =
                    (int)(System.Math.Floor(beatPhase) % 4) == 0 ? 55f :
                    (int)(System.Math.Floor(beatPhase) % 4) == 1 ? 58.27f :
                    (int)(System.Math.Floor(beatPhase) % 4) == 2 ? 51.91f : 65.41f;
                growl += 2.0 * Math.PI * baseFreq / rate;
                float saw = (float)Math.Tanh((System.Math.Sin(growl) + 0.65 * System.Math.Sin(growl * 2.01 + System.Math.Sin(growl * 3.0) * 1.4)) * 2.4);
                float hiss = (float)(rnd.NextDouble() * 2.0 - 1.0) * (0.04f + 0.06f * intensity);
                // The level ramps in over the first 0.15 s. Once intensity passes 0.94 (about 7.7
                // s), it fades linearly to zero at the end; for example, intensity 0.97 gives 0.5.
                float fade = Mathf.Clamp01(t / 0.15f) * (intensity > 0.94f ? (1f - intensity) / 0.06f : 1f);
                pcm[i] = Mathf.Clamp((kick * 0.55f + saw * 0.34f + hiss) * fade * 0.78f, -0.95f, 0.95f);
            }
            var clip = AudioClip.Create("BoplAnimePack_LordX_HuntSynth", total, 1, rate, false);
            clip.SetData(pcm, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        static AudioClip BuildExecuteSynth()
        {
            int rate = 44100;
            float dur = 1.05f;
            int total = Mathf.RoundToInt(rate * dur);
            float[] pcm = new float[total];
            var rnd = new System.Random(66601);
            double phase = 0.0;
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)rate;
                float p = t / dur;
                // The exponent 0.32 makes the pitch fall fastest early: at p = 0.1 the sweep is
                // already about 338 Hz, down from 620.
                float sweep = Mathf.Lerp(620f, 32f, Mathf.Pow(p, 0.32f));
                phase += 2.0 * Math.PI * sweep / rate;
                float velvet = (float)Math.Tanh(Math.Sin(phase) * 4.2) * Mathf.Exp(-t * 3.4f);
                float noise = (float)(rnd.NextDouble() * 2.0 - 1.0) * (t < 0.28f ? 0.65f : 0.18f * (1f - p));
                // For the first 0.25 s the signal is chopped, dropping to 20% volume on each
                // negative half-cycle of sin(95t); after that it passes through unchanged.
                float stutter = Mathf.Sin(t * 95f) > 0f || t > 0.25f ? 1f : 0.2f;
                pcm[i] = Mathf.Clamp((velvet * 0.75f + noise * 0.45f) * stutter * (1f - p * 0.85f), -0.98f, 0.98f);
            }
            var clip = AudioClip.Create("BoplAnimePack_LordX_ExecSynth", total, 1, rate, false);
            clip.SetData(pcm, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        static AudioClip BuildTelegraphSynth()
        {
            int rate = 44100;
            int total = Mathf.RoundToInt(rate * 0.38f);
            float[] pcm = new float[total];
            var rnd = new System.Random(13379);
            double phase = 0.0;
            for (int i = 0; i < total; i++)
            {
                float t = i / (float)rate;
                float p = t / 0.38f;
                float freq = Mathf.Lerp(260f, 1180f, p * p);
                phase += 2.0 * Math.PI * freq / rate;
                float saw = (float)Math.Tanh(Math.Sin(phase) * 3.0) * (0.35f + 0.65f * p);
                float noise = (float)(rnd.NextDouble() * 2.0 - 1.0) * 0.28f * (1f - p * 0.5f);
                // The envelope stays at 1 until p ≈ 0.904, then falls linearly to 0.2 at the end,
                // so the clip stops at a fifth of full level rather than at silence.
                float env = Mathf.Clamp01((1f - p) / 0.12f + 0.2f);
                pcm[i] = Mathf.Clamp((saw * 0.65f + noise) * env, -0.95f, 0.95f);
            }
            var clip = AudioClip.Create("BoplAnimePack_LordX_TeleSynth", total, 1, rate, false);
            clip.SetData(pcm, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }
    }
}
