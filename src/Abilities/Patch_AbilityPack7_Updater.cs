/*
 * Harmony patches on the game's Updater and PlayerCollision drive the AbilityPack7 manager. Before
 * each level load the manager is created if needed and reset. After each simulation tick it is
 * advanced by that tick's delta, and before killPlayer it may veto the kill.
 */
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;
using BoplAnimePack.Abilities;

namespace BoplAnimePack.Abilities
{
    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_AbilityPack7_Updater
    {
        [HarmonyPatch("PreLevelLoad")]
        [HarmonyPrefix]
        private static void PreLevelLoad()
        {
            AbilityPack7Manager mgr = AbilityPack7Manager.EnsureInstance();
            mgr.ResetRound();
        }

        [HarmonyPatch("TickSimulation")]
        [HarmonyPostfix]
        private static void PostTick(Fix deltaTime)
        {
            // Unlike PreLevelLoad, this does not create the manager; with no instance the update
            // is skipped.
            AbilityPack7Manager.Instance?.UpdateSim(deltaTime);
        }
    }

    [HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
    internal static class Patch_AbilityPack7_ParryIntercept
    {
        /// <summary>
        /// High priority makes this prefix run before normal-priority prefixes on killPlayer.
        /// </summary>
        [HarmonyPriority(HarmonyLib.Priority.High)]
        [HarmonyPrefix]
        private static bool PreKill(PlayerCollision __instance, int killerId, CauseOfDeath causeOfDeath, ref bool __result)
        {
            if (AbilityPack7Manager.Instance == null)
            {
                return true;
            }

            if (!AbilityPack7Manager.Instance.TryInterceptDeathForParry(__instance, killerId, causeOfDeath))
            {
                return true;
            }

            // Returning false skips the original killPlayer and reports false to the caller; the
            // earlier returns of true let it run normally.
            __result = false;
            return false;
        }
    }

}
