/*
 * Harmony patches that connect AbilityPack6Manager to the game loop: before each level load the
 * manager is created if needed and reset, after each simulation tick it advances by the same
 * deltaTime, and a high-priority prefix can cancel a kill.
 */
using BoplFixedMath;
using HarmonyLib;

namespace BoplAnimePack.Abilities
{
    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_AbilityPack6_Updater
    {
        [HarmonyPatch("PreLevelLoad")]
        [HarmonyPrefix]
        static void PreLevelLoad()
        {
            AbilityPack6Manager.EnsureInstance().ResetRound();
        }

        [HarmonyPatch("TickSimulation")]
        [HarmonyPostfix]
        static void PostTick(Fix deltaTime)
        {
            // The manager may not exist yet when ticks run before any level load.
            AbilityPack6Manager.Instance?.UpdateSim(deltaTime);
        }
    }

    [HarmonyPatch(typeof(PlayerCollision))]
    internal static class Patch_AbilityPack6_RoyalProtection
    {
        [HarmonyPatch("killPlayer")]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        static bool PreKillPlayer(PlayerCollision __instance, int killerId, ref bool __result)
        {
            if (AbilityPack6Manager.Instance != null
                && AbilityPack6Manager.Instance.TryInterceptRoyalBetrayal(__instance, killerId))
            {
                // Skipping the original method reports that no kill happened.
                __result = false;
                return false;
            }

            return true;
        }
    }
}
