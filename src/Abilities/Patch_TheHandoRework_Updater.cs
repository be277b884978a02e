/*
 * Harmony hooks that forward each Updater simulation tick's deltaTime to TheHandoReworkManager and
 * reset its round before PreLevelLoad runs.
 */
using BoplFixedMath;
using HarmonyLib;

namespace BoplAnimePack.Abilities;

[HarmonyPatch(typeof(Updater))]
internal static class Patch_TheHandoRework_Updater
{
    [HarmonyPatch("TickSimulation")]
    [HarmonyPostfix]
    private static void PostTick(Fix deltaTime)
    {
        // Runs after the original tick and does nothing while no manager instance exists.
        TheHandoReworkManager.Instance?.UpdateSim(deltaTime);
    }

    [HarmonyPatch("PreLevelLoad")]
    [HarmonyPrefix]
    private static void PreLevelLoad()
    {
        TheHandoReworkManager.Instance?.ResetRound();
    }
}
