/*
 * Provides the Black Flash sound: the loaded asset when there is one, otherwise a clip synthesized
 * in code and cached. The synth sums a short sweeping crack, a decaying low body tone and gated
 * noise distortion, then fades and clamps each sample.
 */
using System;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    internal static class BlackFlashAudio
    {
        private static AudioClip _fallback;

        public static AudioClip Clip
        {
            get
            {
                // The asset is checked on every read, so it takes over once loaded; the synth is
                // built at most once.
                return ModAssets.SfxBlackFlash != null ? ModAssets.SfxBlackFlash : (_fallback ?? (_fallback = BuildSynth()));
            }
        }

        private static AudioClip BuildSynth()
        {
            const int sampleRate = 44100;
            const float duration = 0.72f;
            // 44100 × 0.72 gives 31752 mono samples.
            int length = Mathf.RoundToInt(sampleRate * duration);
            float[] data = new float[length];
            // A fixed seed makes the noise, and so the clip, identical on every build.
            System.Random rng = new System.Random(20261206);
            float smoothNoise = 0f;

            for (int i = 0; i < length; i++)
            {
                float time = i / (float)sampleRate;
                float normalized = time / duration;
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Keeps 86% of the previous value, smoothing the noise.
                smoothNoise = smoothNoise * 0.86f + noise * 0.14f;

                float crackEnv = time < 0.045f ? (1f - time / 0.045f) : 0f;
                float crackFreq = Mathf.Lerp(1900f, 180f, time / 0.045f);
                float crack = Mathf.Sin(time * Mathf.PI * 2f * crackFreq) * crackEnv * 0.95f;

                float env = Mathf.Exp(-time * 5.2f);
                float bodyFreq = Mathf.Lerp(115f, 34f, Mathf.Clamp01(time * 3.5f));
                float body = Mathf.Sin(time * Mathf.PI * 2f * bodyFreq) * env * 0.92f;

                float grit = (Mathf.Sin(time * 210f) * Mathf.Sin(time * 53f) > 0.25f) ? 1f : 0.18f;
                float distortion = (noise * 0.42f + smoothNoise * 1.4f) * grit * Mathf.Exp(-time * 4.4f);
                // Fades out over the last 15%; at normalized 0.925 the gain is 0.5.
                float outEnv = normalized > 0.85f ? (1f - normalized) / 0.15f : 1f;
                float sample = (crack + body + distortion) * outEnv;
                data[i] = Mathf.Clamp(sample, -0.98f, 0.98f);
            }

            AudioClip clip = AudioClip.Create("BoplAnimePack_BlackFlash_Synth", length, 1, sampleRate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }
    }
}
