/*
 * Hooks the game's Updater so the meteorite manager follows the round: before each level load it
 * is created if needed and reset, and after every simulation tick it advances by that tick's
 * fixed-point deltaTime if it exists.
 */
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_MeteoriteRework_Updater
    {
        [HarmonyPatch("PreLevelLoad")]
        [HarmonyPrefix]
        private static void PreLevelLoad()
        {
            MeteoriteReworkManager.EnsureInstance().ResetRound();
        }

        [HarmonyPatch("TickSimulation")]
        [HarmonyPostfix]
        private static void PostTick(Fix deltaTime)
        {
            MeteoriteReworkManager.Instance?.UpdateSim(deltaTime);
        }
    }
}
