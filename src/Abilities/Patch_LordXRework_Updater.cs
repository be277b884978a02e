/*
 * Creates and resets LordXReworkManager before each level loads, then advances it once after every
 * simulation tick using that tick's Fix delta.
 */
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_LordXRework_Updater
    {
        [HarmonyPatch("PreLevelLoad")]
        [HarmonyPrefix]
        private static void PreLevelLoad()
        {
            LordXReworkManager.EnsureInstance().ResetRound();
        }

        [HarmonyPatch("TickSimulation")]
        [HarmonyPostfix]
        private static void PostTick(Fix deltaTime)
        {
            LordXReworkManager.Instance?.UpdateSim(deltaTime);
        }
    }
}
