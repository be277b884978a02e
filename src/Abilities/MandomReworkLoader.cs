/*
 * Harmony patches tie the rework manager to the game's simulation loop. After every simulation
 * tick, it creates the manager if needed and advances it by that tick's delta. Before each level
 * load, it resets an existing manager's round state.
 */
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_MandomRework_Updater
    {
        [HarmonyPatch("TickSimulation")]
        [HarmonyPostfix]
        private static void PostTick(Fix deltaTime)
        {
            MandomReworkManager.EnsureInstance().UpdateSim(deltaTime);
        }

        [HarmonyPatch("PreLevelLoad")]
        [HarmonyPrefix]
        private static void PreLevelLoad()
        {
            MandomReworkManager.Instance?.ResetRound();
        }
    }

    [HarmonyPatch(typeof(SlimeController), "EnterAbility")]
    internal static class Patch_MandomRework_BlockCastDuringRewind
    {
        /// <summary>
        /// Returning false skips the original EnterAbility, so no ability starts while a rewind
        /// runs.
        /// </summary>
        private static bool Prefix()
        {
            if (MandomReworkManager.Instance != null && MandomReworkManager.Instance.IsRewinding)
                return false;
            return true;
        }
    }
}
