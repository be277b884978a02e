/*
 * Harmony patches that apply ModeChaos effects to game methods. They block ability use while
 * silenced or for a stripped slot, report ability pickups back to the mode, negate horizontal
 * input, scale the simulation step and cancel kills of protected players. Every patch reads static
 * or instance state on ModeChaos, and the ability and kill patches let the original run when no
 * mode instance exists.
 */
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;
using BoplAnimePack.Abilities;

namespace BoplAnimePack.SpecialRounds
{
    [HarmonyPatch(typeof(SlimeController))]
    internal static class Patch_Chaos_Slime
    {
        [HarmonyPatch("EnterAbility")]
        [HarmonyPrefix]
        static bool PreEnter(SlimeController __instance, int abilityIndex)
        {
            // Without an active Chaos round the original EnterAbility runs unchanged.
            if (ModeChaos.Instance == null || !ModeChaos.Instance.IsActive) return true;

            if (ModeChaos.IsSilenced)
            {
                // Returning false from a prefix skips EnterAbility, so no ability can be entered
                // at all while silenced.
                return false;
            }

            if (__instance != null && ModeChaos.Instance.IsSlotStripped(__instance.GetPlayerId(), abilityIndex))
            {
                return false;
            }

            return true;
        }

        [HarmonyPatch("AddAbility")]
        [HarmonyPostfix]
        static void PostAdd(SlimeController __instance)
        {
            // Both ways of gaining an ability report to the mode, so any per-player bookkeeping
            // sees every pickup.
            ModeChaos.Instance?.OnPlayerPickedUpAbility(__instance);
        }

        [HarmonyPatch("AddAdditionalAbility")]
        [HarmonyPostfix]
        static void PostAddExtra(SlimeController __instance)
        {
            ModeChaos.Instance?.OnPlayerPickedUpAbility(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "HorizontalAxis")]
    internal static class Patch_Chaos_InvertControls
    {
        static void Postfix(ref Fix __result)
        {
            if (ModeChaos.IsControlsInverted)
            {
                // Negating the fixed-point axis swaps left and right, for example 1 becomes -1.
                __result = -__result;
            }
        }
    }

    [HarmonyPatch(typeof(Updater), "TickSimulation")]
    internal static class Patch_Chaos_TimeScale
    {
        static void Prefix(ref Fix deltaTime)
        {
            Fix scale = ModeChaos.ActiveTimeScale;
            if (scale != Fix.One)
            {
                // A scale of 0.5 halves every tick's step, slowing the whole simulation, and the
                // multiply is skipped when the scale is exactly One.
                deltaTime = deltaTime * scale;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerCollision))]
    internal static class Patch_Chaos_Protection
    {
        [HarmonyPatch("killPlayer")]
        [HarmonyPriority(600)]
        [HarmonyPrefix]
        static bool PreKill(PlayerCollision __instance, ref bool __result)
        {
            if (__instance != null && ModeChaos.Instance != null && ModeChaos.Instance.ShouldProtectPlayer(__instance.GetPlayerId()))
            {
                // Reporting false tells callers no kill happened, and returning false skips the
                // original so the player survives; priority 600 runs this before default-priority
                // prefixes.
                __result = false;
                return false;
            }
            return true;
        }

        [HarmonyPatch("KillPlayerOnCollision")]
        [HarmonyPriority(600)]
        [HarmonyPrefix]
        static bool PreKillCol(PlayerCollision __instance, ref bool __result)
        {
            // Same protection for collision deaths, which go through a separate method from
            // killPlayer.
            if (__instance != null && ModeChaos.Instance != null && ModeChaos.Instance.ShouldProtectPlayer(__instance.GetPlayerId()))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }
}
