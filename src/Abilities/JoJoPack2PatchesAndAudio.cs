/*
 * Hooks the game's simulation tick, level load, ability casting, player death and collision,
 * pickup collision and slime LateUpdate into the JoJoPack2Manager singleton. It also supplies
 * synthesized fallback sound clips. Each prefix asks the manager whether to act, and returning
 * false makes Harmony skip the game's original method. Audio properties prefer a loaded ModAssets
 * clip when it is non-null; otherwise they build a procedural clip through MakeClip once and cache
 * it in a static field.
 */
using System;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_JoJoPack2_Updater
    {
        [HarmonyPatch("TickSimulation")]
        [HarmonyPostfix]
        private static void PostTick(Fix deltaTime)
        {
            // Runs after every simulation tick with the same deltaTime, so the manager advances in
            // step with the game simulation. Nothing happens while no manager instance exists.
            JoJoPack2Manager.Instance?.UpdateSim(deltaTime);
        }

        [HarmonyPatch("PreLevelLoad")]
        [HarmonyPrefix]
        private static void PreLevelLoad()
        {
            // Runs before the level loads, so per-round manager state is cleared before the next
            // level starts.
            JoJoPack2Manager.Instance?.ResetRound();
        }
    }

    [HarmonyPatch(typeof(SlimeController), "EnterAbility")]
    internal static class Patch_JoJoPack2_BlockCastInKc
    {
        /// <summary>
        /// Returning false skips EnterAbility entirely for that player, so the cast never begins
        /// while the manager blocks it.
        /// </summary>
        private static bool Prefix(SlimeController __instance)
        {
            if (JoJoPack2Manager.Instance != null &&
                __instance != null &&
                JoJoPack2Manager.Instance.ShouldBlockAbilityCast(__instance.GetPlayerId()))
            {
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(PlayerCollision))]
    internal static class Patch_JoJoPack2_KingCrimsonInvuln
    {
        [HarmonyPatch("killPlayer")]
        [HarmonyPrefix]
        private static bool PreKillPlayer(PlayerCollision __instance, ref bool __result)
        {
            if (JoJoPack2Manager.Instance != null &&
                JoJoPack2Manager.Instance.IsKingCrimsonProtected(__instance))
            {
                // The phase ring is only a visual effect and is spawned just for the local caster.
                // Protection itself applies to every protected player regardless.
                if (JoJoPack2Manager.Instance.IsLocalKingCrimsonCaster(__instance.GetPlayerId()))
                {
                    var slime = VfxHelper.FindSlimeByPlayerId(__instance.GetPlayerId());
                    if (slime != null)
                    {
                        JoJoPack2Vfx
                            .EnsureInstance()
                            .SpawnKcPhaseRing(VfxHelper.GetSlimePosition(slime));
                    }
                }

                // Setting __result and returning false makes killPlayer report false without its
                // body running, so the protected player survives.
                __result = false;
                return false;
            }

            return true;
        }

        [HarmonyPatch("KillPlayerOnCollision")]
        [HarmonyPrefix]
        private static bool PreKillOnCollision(PlayerCollision __instance, ref bool __result)
        {
            if (JoJoPack2Manager.Instance != null &&
                JoJoPack2Manager.Instance.IsKingCrimsonProtected(__instance))
            {
                if (JoJoPack2Manager.Instance.IsLocalKingCrimsonCaster(__instance.GetPlayerId()))
                {
                    var slime = VfxHelper.FindSlimeByPlayerId(__instance.GetPlayerId());
                    if (slime != null)
                    {
                        JoJoPack2Vfx
                            .EnsureInstance()
                            .SpawnKcPhaseRing(VfxHelper.GetSlimePosition(slime));
                    }
                }

                // Same handling as killPlayer: the collision kill is suppressed and reported as
                // false.
                __result = false;
                return false;
            }

            return true;
        }

        [HarmonyPatch("OnCollide")]
        [HarmonyPrefix]
        private static bool PreOnCollide(PlayerCollision __instance)
        {
            if (JoJoPack2Manager.Instance != null &&
                JoJoPack2Manager.Instance.IsKingCrimsonProtected(__instance))
            {
                // OnCollide returns nothing to override, so skipping it is enough to ignore every
                // collision for a protected player.
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(DynamicAbilityPickup), "OnCollide")]
    internal static class Patch_JoJoPack2_FakePickupNoCollect
    {
        private static bool Prefix(DynamicAbilityPickup __instance)
        {
            if (JoJoPack2Manager.Instance != null &&
                JoJoPack2Manager.Instance.IsFakeBomb(__instance))
            {
                // Skipping the pickup's OnCollide means a fake bomb can be touched but never
                // collected.
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(SlimeController), "LateUpdate")]
    internal static class Patch_JoJoPack2_KqDisguise
    {
        private static void Postfix(SlimeController __instance)
        {
            // Runs after each slime's LateUpdate every frame, so the disguise is reapplied after
            // the game's own per-frame updates. It goes through EnsureInstance rather than the
            // null-checked Instance used by the other patches.
            JoJoPack2Manager
                .EnsureInstance()
                .EnforceKillerQueenDisguiseFor(__instance);
        }
    }

    internal static class JoJoPack2Audio
    {
        /// <summary>
        /// Cached synthesized clips, each built on first access by the ??= in the matching property
        /// and reused afterwards.
        /// </summary>
        private static AudioClip _fallbackKcErase;
        private static AudioClip _fallbackKcResume;
        private static AudioClip _fallbackCMoonCast;
        private static AudioClip _fallbackCMoonShift;
        private static AudioClip _fallbackKqPlant;
        private static AudioClip _fallbackKqDetonate;

        public static AudioClip KcErase   => ModAssets.SfxKingCrimsonErase  != null ? ModAssets.SfxKingCrimsonErase  : (_fallbackKcErase   ??= BuildKcEraseClip());
        public static AudioClip KcResume  => ModAssets.SfxKingCrimsonResume != null ? ModAssets.SfxKingCrimsonResume : (_fallbackKcResume  ??= BuildKcResumeClip());
        public static AudioClip CMoonCast    => ModAssets.SfxCMoonCast      != null ? ModAssets.SfxCMoonCast      : (_fallbackCMoonCast    ??= BuildCMoonClip());
        /// <summary>
        /// CMoonShift has no ModAssets clip to prefer, so it always returns the synthesized clip.
        /// </summary>
        public static AudioClip CMoonShift   => _fallbackCMoonShift  ??= BuildCMoonShiftClip();
        public static AudioClip KqPlant   => ModAssets.SfxKillerQueenPlant  != null ? ModAssets.SfxKillerQueenPlant  : (_fallbackKqPlant   ??= BuildKqPlantClip());
        public static AudioClip KqDetonate => ModAssets.SfxKillerQueenDetonate != null ? ModAssets.SfxKillerQueenDetonate : (_fallbackKqDetonate ??= BuildKqDetonateClip());

        /// <summary>
        /// Produces a mono 44100 Hz clip. sampleFn gets t in seconds and u as progress from 0 up to
        /// just below 1, and its output is clamped to ±0.95. For example, 0.22 s gives
        /// round(9702.0) = 9702 samples.
        /// </summary>
        private static AudioClip MakeClip(string name, float durationSec, Func<float, float, float> sampleFn)
        {
            int n = Mathf.Max(1, Mathf.RoundToInt(44100f * durationSec));
            float[] data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float u = (float)i / n;
                data[i] = Mathf.Clamp(sampleFn(t, u), -0.95f, 0.95f);
            }
            var clip = AudioClip.Create(name, n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static AudioClip BuildKcEraseClip()
        {
            // A fixed seed makes the noise identical every time the clip is built.
            var rng    = new System.Random(1337);
            // Phase is accumulated from the current frequency instead of computed as sin(2πft),
            // which keeps the waveform continuous while the pitch sweeps. This relies on MakeClip
            // calling the lambda once per sample, in order.
            double phase = 0.0;
            return MakeClip("KC_Erase_Synth", 1.15f, (t, u) =>
            {
                // The 0.55 exponent front-loads the pitch drop. At u = 0.25, 0.25^0.55 ≈ 0.466,
                // giving about 170 − 136·0.466 ≈ 106.6 Hz.
                float freq = Mathf.Lerp(170f, 34f, Mathf.Pow(u, 0.55f));
                phase += 2.0 * Math.PI * freq / 44100.0;
                // Tanh with gain 3.4 soft-clips the sine toward a square-like buzz.
                float body  = (float)Math.Tanh(Mathf.Sin((float)phase) * 3.4f);
                // A noise burst covers the first 16% of the clip and fades linearly to zero.
                float noise = (u < 0.16f)
                    ? ((float)rng.NextDouble() * 2f - 1f) * (1f - u / 0.16f) * 0.65f
                    : 0f;
                // Between 8% and 28% of the clip, the gain drops to 0.35 during alternate 1/38 s
                // slots, giving a stutter.
                float warble = (u > 0.08f && u < 0.28f && ((int)(t * 38f) % 2 == 0)) ? 0.35f : 1f;
                // Ramps in over the first 2% of the clip, about 23 ms here, then decays to zero at
                // the end.
                float env   = Mathf.Clamp01(u / 0.02f) * Mathf.Pow(1f - u, 1.25f);
                return (body * 0.85f + noise) * warble * env;
            });
        }

        private static AudioClip BuildKcResumeClip()
        {
            double phase = 0.0;
            return MakeClip("KC_Resume_Synth", 0.55f, (t, u) =>
            {
                float freq  = Mathf.Lerp(48f, 220f, Mathf.Pow(u, 0.6f));
                phase += 2.0 * Math.PI * freq / 44100.0;
                float body   = (float)Math.Tanh(Mathf.Sin((float)phase) * 3f);
                // t·2600 is in radians per second, about 414 Hz, added as a click over the first
                // 8% that fades out.
                float attack = (u < 0.08f) ? Mathf.Sin(t * 2600f) * (1f - u / 0.08f) * 0.7f : 0f;
                float env    = Mathf.Pow(1f - u, 1.5f);
                return (body * 0.7f + attack) * env;
            });
        }

        private static AudioClip BuildCMoonClip()
        {
            double p1 = 0.0, p2 = 0.0;
            return MakeClip("CMoon_Synth", 1.35f, (t, u) =>
            {
                // f1 rises quadratically from 65 to 340 Hz while f2 falls linearly from 210 to 52
                // Hz, so the two tones cross.
                float f1 = Mathf.Lerp(65f,  340f, u * u);
                float f2 = Mathf.Lerp(210f,  52f, u);
                p1 += 2.0 * Math.PI * f1 / 44100.0;
                p2 += 2.0 * Math.PI * f2 / 44100.0;
                float tone  = Mathf.Sin((float)p1) * 0.45f + Mathf.Sin((float)p2) * 0.55f;
                // Tremolo between 0.4 and 1.0 gain, driven at 28 radians per second.
                float wob   = 0.7f + 0.3f * Mathf.Sin(t * 28f);
                float env   = Mathf.Clamp01(u / 0.05f) * Mathf.Pow(1f - u, 1.15f);
                return (float)Math.Tanh(tone * 2.1f) * wob * env;
            });
        }

        private static AudioClip BuildCMoonShiftClip()
        {
            return MakeClip("CMoon_Shift_Synth", 0.22f, (t, u) =>
            {
                float f   = Mathf.Lerp(420f, 880f, u);
                // A second partial at 1.5× the base frequency adds a fifth above the rising tone.
                float raw = Mathf.Sin(2f * Mathf.PI * f * t) * 0.55f
                          + Mathf.Sin(2f * Mathf.PI * f * 1.5f * t) * 0.30f;
                float env = Mathf.Clamp01(u / 0.04f) * Mathf.Pow(1f - u, 1.7f);
                return raw * env;
            });
        }

        private static AudioClip BuildKqPlantClip()
        {
            return MakeClip("KQ_Plant_Synth", 0.30f, (t, u) =>
            {
                float freq = Mathf.Lerp(950f, 420f, u);
                float tone = Mathf.Sin(2f * Mathf.PI * freq * t);
                // A fixed 1480 Hz ring is layered over the falling tone.
                float ring = Mathf.Sin(2f * Mathf.PI * 1480f * t) * 0.35f;
                float env  = Mathf.Clamp01(u / 0.03f) * Mathf.Pow(1f - u, 2.2f);
                return (tone * 0.65f + ring) * env;
            });
        }

        private static AudioClip BuildKqDetonateClip()
        {
            var rng    = new System.Random(4242);
            double phase = 0.0;
            return MakeClip("KQ_Detonate_Synth", 1.10f, (t, u) =>
            {
                // The first 0.11 s is a click of noise plus an 1850 Hz tone, both decaying
                // exponentially as e goes from 0 to 1.
                if (t < 0.11f)
                {
                    float e = t / 0.11f;
                    float c = ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-e * 14f);
                    float k = Mathf.Sin(2f * Mathf.PI * 1850f * t) * Mathf.Exp(-e * 18f);
                    return c * 0.8f + k * 0.6f;
                }
                // Maps the remaining 0.99 s onto s from 0 to 1. Because 0.11 + 0.99 equals the
                // 1.10 s length, the envelope reaches zero at the clip's end. Phase only starts
                // advancing here, so the boom begins at phase zero.
                float s    = Mathf.Clamp01((t - 0.11f) / 0.99f);
                float freq = Mathf.Lerp(145f, 28f, Mathf.Pow(s, 0.45f));
                phase += 2.0 * Math.PI * freq / 44100.0;
                float body  = (float)Math.Tanh(Mathf.Sin((float)phase) * 3.8f);
                float crack = ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-s * 5.5f) * 0.55f;
                float env   = Mathf.Clamp01(s / 0.015f) * Mathf.Pow(1f - s, 1.35f);
                return (body * 0.85f + crack) * env;
            });
        }
    }
}
