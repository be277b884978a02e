/*
 * Harmony patches connect the game's player-kill checks, simulation tick, level preload and Steam
 * chat callback to the shared SecretModesManager singleton, and SecretModesAudio supplies the
 * sound effects. The kill prefixes run at priority 700 and cancel the original kill, forcing a
 * false result, when the manager reports that a mode protects the player. The tick postfix creates
 * the manager if needed and advances it, and the preload prefix resets its round state. Chat
 * messages tagged "[BAP_SEC]:" go to the manager and are hidden from the game. Each sound prefers
 * a loaded asset and otherwise falls back to a synthesized clip that is cached after its first
 * build.
 */
using System;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    [HarmonyPatch(typeof(PlayerCollision))]
    internal static class Patch_SecretModes_Protection
    {
        [HarmonyPatch("killPlayer")]
        [HarmonyPriority(700)]
        [HarmonyPrefix]
        private static bool PreKillPlayer(PlayerCollision __instance, int killerId, ref bool __result)
        {
            var mgr = SecretModesManager.Instance;
            // If no manager exists yet, the patch does nothing and the original kill logic runs.
            if (mgr == null || __instance == null)
                return true;

            // The GER check runs only when this check did not block, so a kill stopped here never
            // reaches it.
            if (mgr.ShouldBlockKillForWonderOfU(__instance, killerId))
            {
                // Returning false skips the original killPlayer, and the caller receives false as
                // its result.
                __result = false;
                return false;
            }

            if (mgr.TryTriggerGerRtzOnDeath(__instance, killerId))
            {
                __result = false;
                return false;
            }

            return true;
        }

        [HarmonyPatch("KillPlayerOnCollision")]
        [HarmonyPriority(700)]
        [HarmonyPrefix]
        private static bool PreKillOnCollision(PlayerCollision __instance, ref bool __result)
        {
            var mgr = SecretModesManager.Instance;
            if (mgr == null || __instance == null)
                return true;

            // A collision kill is blocked either by the collision-specific check or by an active
            // grace period for this player's id. This path never calls the GER death trigger.
            if (mgr.ShouldBlockCollisionKillForWonderOfU(__instance) || mgr.IsGerGraceActive(__instance.GetPlayerId()))
            {
                __result = false;
                return false;
            }

            return true;
        }
    }

    internal static class SecretModesAudio
    {
        /// <summary>
        /// These fields cache the synthesized fallbacks so that each one is built at most once.
        /// </summary>
        private static AudioClip _fbGerUnlock;
        private static AudioClip _fbGerActivate;
        private static AudioClip _fbGerRtz;
        private static AudioClip _fbWouUnlock;
        private static AudioClip _fbWouActivate;
        private static AudioClip _fbWouCalamity;
        private static AudioClip _fbModeOff;

        /// <summary>
        /// ModeOff has no asset override and is always the synthesized clip.
        /// </summary>
        public static AudioClip ModeOff => _fbModeOff ?? (_fbModeOff = BuildModeOff());
        /// <summary>
        /// A non-null asset always wins, even after a fallback has been cached. Otherwise the
        /// fallback is built on first access.
        /// </summary>
        public static AudioClip GerUnlock => ModAssets.SfxGerUnlock != null ? ModAssets.SfxGerUnlock : _fbGerUnlock ?? (_fbGerUnlock = BuildGerUnlock());
        public static AudioClip GerActivate => ModAssets.SfxGerActivate != null ? ModAssets.SfxGerActivate : _fbGerActivate ?? (_fbGerActivate = BuildGerActivate());
        public static AudioClip GerRtz => ModAssets.SfxGerRtz != null ? ModAssets.SfxGerRtz : _fbGerRtz ?? (_fbGerRtz = BuildGerRtz());
        public static AudioClip WouUnlock => ModAssets.SfxWouUnlock != null ? ModAssets.SfxWouUnlock : _fbWouUnlock ?? (_fbWouUnlock = BuildWouUnlock());
        public static AudioClip WouActivate => ModAssets.SfxWouActivate != null ? ModAssets.SfxWouActivate : _fbWouActivate ?? (_fbWouActivate = BuildWouActivate());
        public static AudioClip WouCalamity => ModAssets.SfxWouCalamity != null ? ModAssets.SfxWouCalamity : _fbWouCalamity ?? (_fbWouCalamity = BuildWouCalamity());

        /// <summary>
        /// fn receives t, the time in seconds, and u, the progress from 0 up to just below 1. For
        /// dur 0.65, n = round(44100 × 0.65) = 28665 samples. Max(1, …) keeps n at least 1 even
        /// when dur is 0.
        /// </summary>
        private static AudioClip MakeClip(string name, float dur, Func<float, float, float> fn)
        {
            const int sr = 44100;
            int n = Mathf.Max(1, Mathf.RoundToInt(sr * dur));
            var samples = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)sr;
                float u = i / (float)n;
                // The clamp to ±0.95 keeps summed partials from clipping at full scale.
                samples[i] = Mathf.Clamp(fn(t, u), -0.95f, 0.95f);
            }
            // The clip is mono, at 44100 Hz, and not streamed.
            var clip = AudioClip.Create(name, n, 1, sr, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static AudioClip BuildGerUnlock() => MakeClip("GER_Unlock_Synth", 0.65f, (t, u) =>
        {
            float f1 = Mathf.Sin(2f * Mathf.PI * 523.25f * t) * 0.4f;
            float f2 = Mathf.Sin(2f * Mathf.PI * 659.25f * t) * 0.35f;
            float f3 = Mathf.Sin(2f * Mathf.PI * 1046.5f * t) * 0.25f;
            // A linear attack over the first 6% is followed by a (1−u)^1.45 decay. At u = 0.03 the
            // envelope is 0.5 × 0.97^1.45 ≈ 0.48.
            float env = Mathf.Clamp01(u / 0.06f) * Mathf.Pow(1f - u, 1.45f);
            return (f1 + f2 + f3) * env;
        });

        private static AudioClip BuildGerActivate()
        {
            // Phase is accumulated per sample because the frequency sweeps. This relies on
            // MakeClip calling the lambda once per sample, in order, and the 44100.0 here must
            // match its sample rate.
            double p1 = 0, p2 = 0;
            return MakeClip("GER_Activate_Synth", 1.05f, (t, u) =>
            {
                float f1 = Mathf.Lerp(220f, 660f, Mathf.Pow(u, 0.55f));
                float f2 = f1 * 1.5f;
                p1 += 2 * Math.PI * f1 / 44100.0;
                p2 += 2 * Math.PI * f2 / 44100.0;
                float tone = Mathf.Sin((float)p1) * 0.52f + Mathf.Sin((float)p2) * 0.38f;
                float spark = Mathf.Sin(2f * Mathf.PI * 1320f * t) * 0.2f
                    * (0.5f + 0.5f * Mathf.Sin(t * 24f));
                float env = Mathf.Clamp01(u / 0.05f) * Mathf.Pow(1f - u, 1.25f);
                // Tanh soft-saturates the mix before the envelope is applied.
                return (float)Math.Tanh((tone + spark) * 1.6f) * env;
            });
        }

        private static AudioClip BuildGerRtz()
        {
            double p1 = 0, p2 = 0;
            return MakeClip("GER_RTZ_Synth", 0.95f, (t, u) =>
            {
                // The gain alternates between 1 and 0.45 every 1/28 s, which gives a stuttering
                // tone.
                float step = (int)(t * 28f) % 2 == 0 ? 1f : 0.45f;
                float f1 = Mathf.Lerp(1180f, 165f, Mathf.Pow(u, 0.45f));
                float f2 = f1 * 1.25f;
                p1 += 2 * Math.PI * f1 / 44100.0;
                p2 += 2 * Math.PI * f2 / 44100.0;
                float tone = (Mathf.Sin((float)p1) * 0.6f + Mathf.Sin((float)p2) * 0.45f) * step;
                // This layer uses t directly rather than an accumulated phase.
                float hiss = Mathf.Sin(2 * Mathf.PI * Mathf.Lerp(140f, 46f, u) * t) * 0.55f;
                float env = Mathf.Clamp01(u / 0.02f) * Mathf.Pow(1f - u, 1.15f);
                return (float)Math.Tanh((tone + hiss) * 2.4f) * env;
            });
        }

        private static AudioClip BuildWouUnlock() => MakeClip("WoU_Unlock_Synth", 0.72f, (t, u) =>
        {
            float f = Mathf.Lerp(130f, 73.4f, u);
            float sub = Mathf.Sin(2 * Mathf.PI * f * t) * 0.55f + Mathf.Sin(2 * Mathf.PI * (f * 1.414f) * t) * 0.35f;
            float env = Mathf.Clamp01(u / 0.08f) * Mathf.Pow(1f - u, 1.4f);
            return (float)Math.Tanh(sub * 2.2f) * env;
        });

        private static AudioClip BuildWouActivate()
        {
            double p1 = 0, p2 = 0;
            return MakeClip("WoU_Activate_Synth", 1.2f, (t, u) =>
            {
                float f1 = Mathf.Lerp(110f, 55f, u);
                float f2 = f1 * 1.4142f;
                p1 += 2 * Math.PI * f1 / 44100.0;
                p2 += 2 * Math.PI * f2 / 44100.0;
                float tone = Mathf.Sin((float)p1) * 0.65f + Mathf.Sin((float)p2) * 0.42f;
                // The clank sounds only in the first 35% of the clip, during alternating 0.1 s
                // windows, and fades linearly to zero at u = 0.35.
                float clank = u < 0.35f && (int)(t * 10f) % 2 == 0 ? Mathf.Sin(2 * Mathf.PI * 880f * t) * 0.25f * (1f - u / 0.35f) : 0f;
                float env = Mathf.Clamp01(u / 0.04f) * Mathf.Pow(1f - u, 1.15f);
                return (float)Math.Tanh((tone + clank) * 2.5f) * env;
            });
        }

        private static AudioClip BuildWouCalamity()
        {
            // The fixed seed makes the noise burst identical on every build.
            var rng = new System.Random(8989);
            double p = 0;
            return MakeClip("WoU_Calamity_Synth", 0.62f, (t, u) =>
            {
                float f = Mathf.Lerp(320f, 42f, Mathf.Pow(u, 0.42f));
                p += 2 * Math.PI * f / 44100.0;
                float raw = Mathf.Sin((float)p);
                // The noise burst covers only the first 14% of the clip and ramps down to silence
                // at u = 0.14.
                float grit = u < 0.14f ? ((float)rng.NextDouble() * 2f - 1f) * (1f - u / 0.14f) * 0.8f : 0f;
                float env = Mathf.Clamp01(u / 0.015f) * Mathf.Pow(1f - u, 1.35f);
                return ((float)Math.Tanh(raw * 3.6f) * 0.78f + grit) * env;
            });
        }

        private static AudioClip BuildModeOff() => MakeClip("SecretMode_Off_Synth", 0.34f, (t, u) =>
        {
            // The pitch falls linearly from 520 Hz to 175 Hz, with a sub-octave layer underneath.
            float f = Mathf.Lerp(520f, 175f, u);
            float tone = Mathf.Sin(2 * Mathf.PI * f * t) * 0.55f + Mathf.Sin(2 * Mathf.PI * f * 0.5f * t) * 0.3f;
            float env = Mathf.Clamp01(u / 0.04f) * Mathf.Pow(1f - u, 1.8f);
            return tone * env;
        });
    }

    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_SecretModes_Updater
    {
        [HarmonyPatch("TickSimulation")]
        [HarmonyPostfix]
        private static void PostTick(Fix deltaTime)
        {
            // EnsureInstance guarantees that the manager exists, so it receives every simulation
            // step after the original tick.
            var mgr = SecretModesManager.EnsureInstance();
            mgr.UpdateSim(deltaTime);
        }

        [HarmonyPatch("PreLevelLoad")]
        [HarmonyPrefix]
        private static void PreLevelLoad()
        {
            // Nothing is created here; the reset happens only if a manager already exists.
            SecretModesManager.Instance?.ResetRound();
        }
    }

    [HarmonyPatch(typeof(SteamManager), "OnChatMessageCallback")]
    internal static class Patch_SecretModes_SteamChatSync
    {
        /// <summary>
        /// Harmony binds this method by its name. The tag is matched ordinally, and returning false
        /// keeps the game's chat handler from processing the message.
        /// </summary>
        private static bool Prefix(string msg)
        {
            if (!string.IsNullOrEmpty(msg) && msg.StartsWith("[BAP_SEC]:", StringComparison.Ordinal))
            {
                SecretModesManager.EnsureInstance().HandleNetworkMessage(msg);
                return false;
            }
            return true;
        }
    }
}
