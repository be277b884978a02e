/*
 * Connects the game's simulation tick, level load, ability entry and player-kill paths to
 * JoJoPack3Manager through Harmony patches, and supplies synthesized fallback sound effects. A
 * postfix on TickSimulation forwards each tick's delta time to the manager, and a prefix on
 * PreLevelLoad resets it. The remaining prefixes ask the manager whether to block a cast or a
 * death. When they block, they return false so the original method is skipped, and kill prefixes
 * also set __result to false. Every audio property returns a bundled clip when ModAssets has one,
 * otherwise a generated clip that is built once and cached.
 */
using System;
using BepInEx;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Per-round ticking for both JoJo abilities.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Updater))]
    internal static class Patch_JoJoPack3_Updater
    {
        [HarmonyLib.HarmonyPatch("TickSimulation")]
        [HarmonyLib.HarmonyPostfix]
        private static void PostTick(BoplFixedMath.Fix deltaTime)
        {
            // As a postfix, this runs after the game's own TickSimulation has finished. If there
            // is no manager instance, the tick is simply ignored.
            JoJoPack3Manager.Instance?.UpdateSim(deltaTime);
        }

        /// <summary>
        /// Clear leftover JoJo state before a level loads.
        /// </summary>
        [HarmonyLib.HarmonyPatch("PreLevelLoad")]
        [HarmonyLib.HarmonyPrefix]
        private static void PreLevelLoad()
        {
            // As a prefix, the reset happens before the game's level-load work begins.
            JoJoPack3Manager.Instance?.ResetRound();
        }
    }

    /// <summary>
    /// Blocks ability activation while casting is disabled.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SlimeController), "EnterAbility")]
    internal static class Patch_JoJoPack3_BlockCast
    {
        /// <summary>
        /// Harmony binds this by its name "Prefix" to SlimeController.EnterAbility. Returning false
        /// skips the ability entry entirely.
        /// </summary>
        private static bool Prefix(SlimeController __instance)
        {
            // Both null checks come first because GetPlayerId is called on the instance.
            if (JoJoPack3Manager.Instance != null && __instance != null && JoJoPack3Manager.Instance.ShouldBlockAbilityCast(__instance.GetPlayerId()))
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Invulnerability + extra-life interception via PlayerCollision kill gateways.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PlayerCollision))]
    internal static class Patch_JoJoPack3_Protection
    {
        [HarmonyLib.HarmonyPatch("killPlayer")]
        [HarmonyLib.HarmonyPrefix]
        private static bool PreKillPlayer(PlayerCollision __instance, int killerId, CauseOfDeath causeOfDeath, ref bool __result)
        {
            // Life-control and overtime kills skip every check below, so D4C, Infinity and extra
            // lives cannot stop them.
            if (AnimePackManager.IsLifeControlKillActive || BoplAnimePack.SpecialRounds.OvertimeManager.IsOvertimeLethalKillActive)
            {
                return true;
            }

            JoJoPack3Manager manager = JoJoPack3Manager.Instance;
            if (manager == null)
            {
                return true;
            }

            // The protection checks come before the extra-life check, so a protected player keeps
            // their life. Infinity is only checked when D4C protection did not apply.
            if (manager.IsD4CProtected(__instance, killerId) || manager.IsInfinityProtected(__instance, killerId, causeOfDeath))
            {
                // Setting __result to false makes the caller see that no kill happened, even
                // though the original body never ran.
                __result = false;
                return false;
            }

            // An extra life is spent only on a kill that has already passed the bypass and
            // protection checks.
            if (manager.TryConsumeExtraLife(__instance))
            {
                __result = false;
                return false;
            }

            return true;
        }

        [HarmonyLib.HarmonyPatch("KillPlayerOnCollision")]
        [HarmonyLib.HarmonyPrefix]
        private static bool PreKillOnCollision(PlayerCollision __instance, ref bool __result)
        {
            JoJoPack3Manager manager = JoJoPack3Manager.Instance;
            if (manager == null || __instance == null)
            {
                return true;
            }

            // This gateway only honours D4C solo protection. It has no life-control or overtime
            // bypass, and it never spends an extra life.
            if (manager.IsD4CSoloProtected(__instance))
            {
                __result = false;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Absolute invincibility during a JACKPOT ROLL spin.
    /// Runs with raised priority.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PlayerCollision))]
    internal static class Patch_JoJoPack3_JackpotImmortal
    {
        /// <summary>
        /// This prefix targets the same killPlayer as Patch_JoJoPack3_Protection. Harmony runs the
        /// original only when every prefix returns true. Returning false here therefore prevents
        /// the kill even when the other prefix's life-control or overtime bypass returns true.
        /// VeryHigh priority orders it ahead of normal-priority prefixes.
        /// </summary>
        [HarmonyLib.HarmonyPatch("killPlayer")]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.VeryHigh)]
        [HarmonyLib.HarmonyPrefix]
        private static bool PreKillPlayer(PlayerCollision __instance, ref bool __result)
        {
            if (__instance != null && JoJoPack3Manager.Instance != null
                && JoJoPack3Manager.Instance.IsJackpotImmortal(__instance.GetPlayerId()))
            {
                __result = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// This mirrors the killPlayer guard for collision kills, so a jackpot-immortal player
        /// survives both kill paths.
        /// </summary>
        [HarmonyLib.HarmonyPatch("KillPlayerOnCollision")]
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.VeryHigh)]
        [HarmonyLib.HarmonyPrefix]
        private static bool PreKillCollision(PlayerCollision __instance, ref bool __result)
        {
            if (__instance != null && JoJoPack3Manager.Instance != null
                && JoJoPack3Manager.Instance.IsJackpotImmortal(__instance.GetPlayerId()))
            {
                __result = false;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Synthesized fallback SFX for the two JoJo abilities, used when no bundled clip is loaded.
    /// </summary>
    internal static class JoJoPack3Audio
    {
        /// <summary>
        /// These cached fallback clips stay null until their property is first read.
        /// </summary>
        private static AudioClip _fbD4CEnter;
        private static AudioClip _fbD4CExit;
        private static AudioClip _fbD4CAnnihilate;
        private static AudioClip _fbInfinityCast;
        private static AudioClip _fbRollSpin;
        private static AudioClip _fbRollGood;
        private static AudioClip _fbRollBad;
        private static AudioClip _fbRollDeath;

        /// <summary>
        /// The ModAssets clip is checked on every read, so a bundled clip loaded later takes over.
        /// Otherwise the fallback is synthesized on first access and reused after that.
        /// </summary>
        public static AudioClip D4CEnter { get { return ModAssets.SfxD4CEnter != null ? ModAssets.SfxD4CEnter : (_fbD4CEnter ?? (_fbD4CEnter = BuildD4CEnter())); } }
        public static AudioClip D4CExit { get { return ModAssets.SfxD4CExit != null ? ModAssets.SfxD4CExit : (_fbD4CExit ?? (_fbD4CExit = BuildD4CExit())); } }
        public static AudioClip D4CAnnihilate { get { return ModAssets.SfxD4CAnnihilate != null ? ModAssets.SfxD4CAnnihilate : (_fbD4CAnnihilate ?? (_fbD4CAnnihilate = BuildD4CAnnihilate())); } }
        public static AudioClip InfinityCast { get { return ModAssets.SfxInfinityCast != null ? ModAssets.SfxInfinityCast : (_fbInfinityCast ?? (_fbInfinityCast = BuildInfinityCast())); } }
        public static AudioClip RollSpin { get { return ModAssets.SfxRollSpin != null ? ModAssets.SfxRollSpin : (_fbRollSpin ?? (_fbRollSpin = BuildRollSpin())); } }
        public static AudioClip RollGood { get { return ModAssets.SfxRollGood != null ? ModAssets.SfxRollGood : (_fbRollGood ?? (_fbRollGood = BuildRollGood())); } }
        public static AudioClip RollBad { get { return ModAssets.SfxRollBad != null ? ModAssets.SfxRollBad : (_fbRollBad ?? (_fbRollBad = BuildRollBad())); } }
        public static AudioClip RollDeath { get { return ModAssets.SfxRollDeath != null ? ModAssets.SfxRollDeath : (_fbRollDeath ?? (_fbRollDeath = BuildRollDeath())); } }

        /// <summary>
        /// The callback fn receives t, the time in seconds, and u, the progress from 0 up to just
        /// below 1. For example, 0.65 s gives 28665 samples, and sample 14332 gets t ≈ 0.325 and u
        /// ≈ 0.5.
        /// </summary>
        private static AudioClip MakeClip(string name, float durationSec, Func<float, float, float> fn)
        {
            // Forcing at least one sample keeps the division for u and the AudioClip length
            // nonzero when the duration is tiny or zero.
            int sampleCount = Mathf.Max(1, Mathf.RoundToInt(44100f * durationSec));
            float[] data = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                float t = i / 44100f;
                float u = (float)i / sampleCount;
                // Clamping to ±0.95 leaves headroom after the tanh drive and added noise.
                data[i] = Mathf.Clamp(fn(t, u), -0.95f, 0.95f);
            }

            // The clip is mono at 44100 Hz and not streamed, so SetData fills the whole buffer at
            // once.
            AudioClip clip = AudioClip.Create(name, sampleCount, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static AudioClip BuildD4CEnter()
        {
            // Two descending tones: 0.65s
            double p1 = 0.0, p2 = 0.0;
            // The captured phases p1 and p2 depend on MakeClip calling the delegate once per
            // sample in order from index 0. That is how its loop calls it.
            return MakeClip("D4C_Enter_Synth", 0.65f, delegate (float t, float u)
            {
                float f1 = Mathf.Lerp(540f, 110f, Mathf.Pow(u, 0.65f));
                float f2 = Mathf.Lerp(820f, 165f, u);
                // Phase is accumulated sample by sample because the frequency changes over time.
                // Computing sin(2πft) directly would jump in pitch as f moves.
                p1 += 2.0 * System.Math.PI * f1 / 44100.0;
                p2 += 2.0 * System.Math.PI * f2 / 44100.0;
                float tone = Mathf.Sin((float)p1) * 0.6f + Mathf.Sin((float)p2) * 0.35f;
                // The envelope attacks linearly over the first 4% of the clip and then decays. At
                // u = 0.02 the attack factor is 0.5.
                float env = Mathf.Clamp01(u / 0.04f) * Mathf.Pow(1f - u, 1.3f);
                // tanh soft-clips the driven tone so that peaks round off instead of hard
                // clipping.
                return (float)System.Math.Tanh(tone * 2.2f) * env;
            });
        }

        private static AudioClip BuildD4CExit()
        {
            // Rising pitch with a short thud at the start: 0.55s
            double p1 = 0.0;
            return MakeClip("D4C_Exit_Synth", 0.55f, delegate (float t, float u)
            {
                float f = Mathf.Lerp(120f, 680f, Mathf.Pow(u, 0.55f));
                p1 += 2.0 * System.Math.PI * f / 44100.0;
                float tone = (float)System.Math.Tanh(Mathf.Sin((float)p1) * 2.4f);
                // For the first 12% of the clip, a fixed-rate sine is added whose level fades
                // linearly to zero.
                float thud = u < 0.12f ? Mathf.Sin(t * 2400f) * (1f - u / 0.12f) * 0.5f : 0f;
                float env = Mathf.Pow(1f - u, 1.35f);
                return (tone * 0.75f + thud) * env;
            });
        }

        private static AudioClip BuildD4CAnnihilate()
        {
            // High-pitched crash: 0.85s
            System.Random rng = new System.Random(9001);
            double p1 = 0.0, p2 = 0.0;
            return MakeClip("D4C_Annihilate_Synth", 0.85f, delegate (float t, float u)
            {
                float f1 = Mathf.Lerp(920f, 36f, Mathf.Pow(u, 0.42f));
                float f2 = Mathf.Lerp(180f, 1400f, u) * (1f + 0.15f * Mathf.Sin(t * 95f));
                p1 += 2.0 * System.Math.PI * f1 / 44100.0;
                p2 += 2.0 * System.Math.PI * f2 / 44100.0;
                float driven = (float)System.Math.Tanh((Mathf.Sin((float)p1) * 0.75f + Mathf.Sin((float)p2) * 0.35f) * 3.2f);
                // The noise fades with exp(-6.5u). At u = 0.5 that factor is about 0.039, so noise
                // mostly colours the start.
                float noise = ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-u * 6.5f) * 0.65f;
                float env = Mathf.Clamp01(u / 0.015f) * Mathf.Pow(1f - u, 1.35f);
                return (driven * 0.8f + noise) * env;
            });
        }

        private static AudioClip BuildInfinityCast()
        {
            // Rising swell with shimmer: 0.95s
            double p1 = 0.0, p2 = 0.0;
            return MakeClip("Infinity_Synth", 0.95f, delegate (float t, float u)
            {
                float f = Mathf.Lerp(220f, 880f, Mathf.Pow(u, 0.4f));
                float f2 = Mathf.Lerp(110f, 220f, u);
                p1 += 2.0 * System.Math.PI * f / 44100.0;
                p2 += 2.0 * System.Math.PI * f2 / 44100.0;
                float tone = Mathf.Sin((float)p1) * 0.42f + Mathf.Sin((float)p2) * 0.52f;
                // Amplitude modulation between 0.56 and 1.0 produces the shimmer.
                float shimmer = 0.78f + 0.22f * Mathf.Sin(t * 42f);
                float env = Mathf.Clamp01(u / 0.06f) * Mathf.Pow(1f - u, 1.2f);
                return (float)System.Math.Tanh(tone * 1.9f) * shimmer * env;
            });
        }

        private static AudioClip BuildRollSpin()
        {
            return MakeClip("Roll_Spin_Synth", 0.58f, delegate (float t, float u)
            {
                // There are 14 pulses per second, and each decays exponentially within its own
                // 1/14 s slot.
                float arp = Mathf.Exp(-((t * 14f) % 1f) * 18f);
                // The low two bits of the slot index cycle the pitch through 520, 660, 800 and 940
                // Hz. For example, at t = 0.2 the value t·14 = 2.8 gives slot 2, which is 800 Hz.
                float note = 520f + (((int)(t * 14f)) & 3) * 140f;
                return Mathf.Sin(2f * Mathf.PI * note * t) * arp * 0.65f;
            });
        }

        private static AudioClip BuildRollGood()
        {
            return MakeClip("Roll_Good_Synth", 0.55f, delegate (float t, float u)
            {
                // The pitch steps up at 0.14 s and 0.28 s, giving three rising notes.
                float freq = t < 0.14f ? 523.25f : (t < 0.28f ? 659.25f : 783.99f);
                // The second sine uses 4π, so it adds the note's octave harmonic at lower weight.
                float tone = Mathf.Sin(2f * Mathf.PI * freq * t) * 0.6f + Mathf.Sin(4f * Mathf.PI * freq * t) * 0.22f;
                float env = Mathf.Clamp01(u / 0.03f) * Mathf.Pow(1f - u, 1.15f);
                return tone * env;
            });
        }

        private static AudioClip BuildRollBad()
        {
            // The phase is accumulated for the same reason as in BuildD4CEnter, because f slides
            // from 320 Hz down to 125 Hz.
            double p = 0.0;
            return MakeClip("Roll_Bad_Synth", 0.55f, delegate (float t, float u)
            {
                float f = Mathf.Lerp(320f, 125f, u);
                p += 2.0 * System.Math.PI * f / 44100.0;
                float tone = (float)System.Math.Tanh(Mathf.Sin((float)p) * 2.5f);
                float env = Mathf.Clamp01(u / 0.03f) * Mathf.Pow(1f - u, 1.2f);
                return tone * 0.72f * env;
            });
        }

        private static AudioClip BuildRollDeath()
        {
            // A fixed seed keeps the noise identical across builds, as in BuildD4CAnnihilate.
            System.Random rng = new System.Random(6661);
            double p = 0.0;
            return MakeClip("Roll_Death_Synth", 0.85f, delegate (float t, float u)
            {
                // The square-root curve drops the pitch fast early on and then slowly toward 38
                // Hz.
                float f = Mathf.Lerp(180f, 38f, Mathf.Pow(u, 0.5f));
                p += 2.0 * System.Math.PI * f / 44100.0;
                float driven = (float)System.Math.Tanh(Mathf.Sin((float)p) * 3.6f);
                float noise = ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-u * 6f) * 0.45f;
                float env = Mathf.Clamp01(u / 0.02f) * Mathf.Pow(1f - u, 1.3f);
                return (driven * 0.82f + noise) * env;
            });
        }
    }
}
