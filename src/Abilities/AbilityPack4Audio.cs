/*
 * Supplies the ability pack's sound clips: each public property returns the clip from ModAssets
 * when that field is set, and otherwise synthesizes a procedural substitute once and caches it in
 * the matching private field. Every Build method hands MakeClip a per-sample lambda whose captured
 * state (random generators, filter memory, oscillator phases) advances as MakeClip walks the
 * samples in ascending order. That makes each synthesized clip a fixed function of its seed and
 * constants.
 */
using System;
using UnityEngine;

namespace BoplAnimePack.Abilities {
    internal static class AbilityPack4Audio {
        /// <summary>
        /// Cached synthesized clips; each stays null until its property is first read while the
        /// ModAssets clip is missing, and is then reused on later reads.
        /// </summary>
        private static AudioClip _fbFlameLoop;
        private static AudioClip _fbHitCharge;
        private static AudioClip _fbHitImpact;
        private static AudioClip _fbBsSelect;
        private static AudioClip _fbBsEnter;
        private static AudioClip _fbBsExit;
        private static AudioClip _fbBsMusic;

        /// <summary>
        /// The ModAssets check runs on every read, so a clip that appears in ModAssets later wins
        /// over an already cached fallback.
        /// </summary>
        public static AudioClip FlamethrowerLoop =>
            ModAssets.SfxFlamethrowerLoop != null ? ModAssets.SfxFlamethrowerLoop : (_fbFlameLoop ?? (_fbFlameLoop = BuildFlameLoop()));
        public static AudioClip StrongHitCharge =>
            ModAssets.SfxStrongHitCharge != null ? ModAssets.SfxStrongHitCharge : (_fbHitCharge ?? (_fbHitCharge = BuildHitCharge()));
        public static AudioClip StrongHitImpact =>
            ModAssets.SfxStrongHitImpact != null ? ModAssets.SfxStrongHitImpact : (_fbHitImpact ?? (_fbHitImpact = BuildHitImpact()));
        public static AudioClip BlackSunSelect =>
            ModAssets.SfxBlackSunSelect != null ? ModAssets.SfxBlackSunSelect : (_fbBsSelect ?? (_fbBsSelect = BuildBsSelect()));
        public static AudioClip BlackSunEnter  =>
            ModAssets.SfxBlackSunEnter != null ? ModAssets.SfxBlackSunEnter : (_fbBsEnter ?? (_fbBsEnter = BuildBsEnter()));
        public static AudioClip BlackSunExit  =>
            ModAssets.SfxBlackSunExit != null ? ModAssets.SfxBlackSunExit : (_fbBsExit ?? (_fbBsExit = BuildBsExit()));
        public static AudioClip BlackSunMusic =>
            ModAssets.SfxBlackSunMusic != null ? ModAssets.SfxBlackSunMusic : (_fbBsMusic ?? (_fbBsMusic = BuildBsMusic()));

        /// <summary>
        /// Renders fn into a mono 44.1 kHz clip. fn receives the time in seconds and the fraction
        /// of the clip elapsed, which runs from 0 to just under 1.
        /// </summary>
        private static AudioClip MakeClip(string name, float durationSec, Func<float, float, float> fn) {
            const int sampleRate = 44100;
            // For example, 1.2 s gives 52920 samples; the floor of one keeps a zero or negative
            // duration from producing an empty buffer.
            int count = Mathf.Max(1, Mathf.RoundToInt(sampleRate * durationSec));
            var data = new float[count];
            for (int i = 0; i < count; i++) {
                float t = i / (float)sampleRate, nt = i / (float)count;
                // Clamping to ±0.95 bounds every sample regardless of what the lambda returns.
                data[i] = Mathf.Clamp(fn(t, nt), -0.95f, 0.95f);
            }
            var clip = AudioClip.Create(name, count, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static AudioClip BuildFlameLoop() {
            // The fixed seed gives the same noise each time the clip is built; lp is one-pole
            // low-pass memory that smooths the white noise sample by sample.
            var rng = new System.Random(5151); float lp = 0f;
            return MakeClip("Flame_Loop_Synth", 1.2f, (t, u) => {
                float n = (float)rng.NextDouble() * 2f - 1f; lp = lp * 0.84f + n * 0.16f;
                float rumble = Mathf.Sin(427.25662f * t) * 0.25f + Mathf.Sin(703.7168f * t) * 0.14f;
                // Roughly one sample in 250 gets a random crackle spike.
                float crackle = rng.NextDouble() > 0.996 ? ((float)rng.NextDouble() * 2f - 1f) * 0.65f : 0f;
                // Linear fade-in over the first 5% and fade-out over the last 5%, which is 60 ms
                // each for this 1.2 s clip.
                float env = Mathf.Clamp01(u / 0.05f) * Mathf.Clamp01((1f - u) / 0.05f);
                return (float)Math.Tanh((lp * 2.4f + rumble + crackle) * 1.4f) * 0.68f * env;
            });
        }

        private static AudioClip BuildHitCharge() {
            double ph = 0;
            return MakeClip("StrongHit_Charge_Synth", 2.4f, (t, u) => {
                // Pitch rises quadratically, e.g. 141.25 Hz at mid-clip; accumulating phase per
                // sample instead of computing it from t keeps the waveform continuous while the
                // frequency sweeps.
                float freq = Mathf.Lerp(75f, 340f, u * u); ph += 2 * Math.PI * freq / 44100;
                // The tremolo rate speeds up from 10 to 38 rad/s across the clip.
                float trem = 0.65f + 0.35f * Mathf.Sin(t * (10f + u * 28f));
                float s = (float)Math.Tanh(Mathf.Sin((float)ph) * 2.2f);
                float env = Mathf.Clamp01(u / 0.08f) * Mathf.Clamp01((1f - u) / 0.06f);
                return s * trem * 0.55f * env;
            });
        }

        private static AudioClip BuildHitImpact() {
            var rng = new System.Random(7741); double ph = 0;
            return MakeClip("StrongHit_Impact_Synth", 0.55f, (t, u) => {
                // Pitch falls fast early: at u = 0.5 the Pow gives about 0.785, so freq is about
                // 70 Hz.
                float freq = Mathf.Lerp(210f, 32f, Mathf.Pow(u, 0.35f)); ph += 2 * Math.PI * freq / 44100;
                float body = (float)Math.Tanh(Mathf.Sin((float)ph) * 4.2f);
                // The noise click decays exponentially, to about e^-7 of its level by mid-clip.
                float click = ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-u * 14f) * 0.85f;
                // Attack lasts the first 1% of the clip (about 5.5 ms), then a power curve decays
                // to zero at the end.
                float env = Mathf.Clamp01(u / 0.01f) * Mathf.Pow(1f - u, 1.45f);
                return (body * 0.85f + click) * env;
            });
        }

        private static AudioClip BuildBsSelect() {
            return MakeClip("BlackSun_Select_Synth", 0.32f, (t, u) => {
                float freq = Mathf.Lerp(320f, 190f, u);
                float tone = Mathf.Sin(6.2831855f * freq * t) * 0.55f + Mathf.Sin(6.2831855f * (freq * 1.498f) * t) * 0.35f;
                float env = Mathf.Clamp01(u / 0.03f) * Mathf.Pow(1f - u, 1.8f);
                return (float)Math.Tanh(tone * 2.2f) * env;
            });
        }

        private static AudioClip BuildBsEnter() {
            var rng = new System.Random(6660);
            double p1 = 0; double p2 = 0;
            return MakeClip("BlackSun_Enter_Synth", 1.25f, (t, u) => {
                // Both oscillators sweep downward with their own curves, and their phases are
                // accumulated so the sweep stays continuous.
                float f1 = Mathf.Lerp(115f, 29f, Mathf.Pow(u, 0.55f));
                float f2 = Mathf.Lerp(172f, 43.5f, Mathf.Pow(u, 0.60f));
                p1 += 2 * Math.PI * f1 / 44100; p2 += 2 * Math.PI * f2 / 44100;
                float sub = (float)Math.Tanh((Mathf.Sin((float)p1) * 0.7f + Mathf.Sin((float)p2) * 0.55f) * 3.1f);
                float crush = ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-u * 4.5f) * 0.45f;
                float env = Mathf.Clamp01(u / 0.03f) * Mathf.Pow(1f - u, 1.15f);
                return (sub * 0.82f + crush) * env;
            });
        }

        private static AudioClip BuildBsExit() {
            double ph = 0;
            return MakeClip("BlackSun_Exit_Synth", 0.6f, (t, u) => {
                // Rising sweep from 42 to 240 Hz; with no fade-in the clip starts at full level
                // and decays to silence.
                float f = Mathf.Lerp(42f, 240f, u * u);
                ph += 2 * Math.PI * f / 44100;
                float tone = (float)Math.Tanh(Mathf.Sin((float)ph) * 2.6f);
                float env = Mathf.Pow(1f - u, 1.35f);
                return tone * 0.72f * env;
            });
        }

        private static AudioClip BuildBsMusic() {
            // Eight steps at two per second fill the 4 s clip.
            float[] notes = { 55f, 55f, 51.91f, 49f, 55f, 55f, 61.74f, 46.25f };
            double p1 = 0; double p2 = 0;
            return MakeClip("BlackSun_Music_Synth", 4.0f, (t, u) => {
                // t stays below 4 s, so idx tops out at 7; the clamp still guards the index.
                int idx = Mathf.Clamp((int)(t * 2.0f), 0, notes.Length - 1);
                float f = notes[idx];
                float step = (t * 2.0f) % 1f;
                // Each step starts at level 1.0 and decays to about 0.27 by its end.
                float note = Mathf.Exp(-step * 3.8f) * 0.75f + 0.25f;
                p1 += 2 * Math.PI * f / 44100; p2 += 2 * Math.PI * (f * 1.4142f) / 44100;
                float tone = (float)Math.Tanh(Mathf.Sin((float)p1) * 2.8f) * note;
                // The pad swells and dips with a 2 s sine period.
                float pad = Mathf.Sin((float)p2) * 0.28f * (0.65f + 0.35f * Mathf.Sin(Mathf.PI * t));
                // 2% fades, 80 ms each, at both ends.
                float env = Mathf.Clamp01(u / 0.02f) * Mathf.Clamp01((1f - u) / 0.02f);
                return (tone * 0.65f + pad) * 0.75f * env;
            });
        }
    }
}
