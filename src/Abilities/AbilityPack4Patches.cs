/*
 * Hooks the game's simulation tick, level loading, ability casting, player killing and biting into
 * AbilityPack4Manager through Harmony prefixes and a postfix. Every hook does nothing when
 * AbilityPack4Manager.Instance is null. Otherwise the manager's answers decide whether the
 * original game method runs, and the kill methods it skips report false through __result. The
 * manager is ticked after every simulation step and reset before each level load.
 */
using BoplAnimePack.SpecialRounds;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities {
    // --- Harmony: Updater tick -------------------------------------------------
    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_AbilityPack4_Updater {
        [HarmonyPatch(nameof(Updater.TickSimulation))]
        [HarmonyPostfix]
        private static void PostTick(Fix deltaTime) {
            // Runs after the game's own tick with the same deltaTime, so the manager works on
            // state already advanced for that step.
            AbilityPack4Manager.Instance?.UpdateSim(deltaTime);
        }

        [HarmonyPatch(nameof(Updater.PreLevelLoad))]
        [HarmonyPrefix]
        private static void PreLevelLoad() {
            // As a prefix, the reset happens before the original PreLevelLoad runs.
            AbilityPack4Manager.Instance?.ResetRound();
        }
    }

    // --- Harmony: block ability activation ----------------------------------------
    [HarmonyPatch(typeof(SlimeController), nameof(SlimeController.EnterAbility))]
    internal static class Patch_AbilityPack4_BlockCast {
        /// <summary>
        /// Returning false skips EnterAbility entirely, so a blocked player's cast does nothing.
        /// </summary>
        private static bool Prefix(SlimeController __instance) {
            if (AbilityPack4Manager.Instance != null && __instance != null &&
                AbilityPack4Manager.Instance.ShouldBlockAbilityCast(__instance.GetPlayerId()))
                return false;
            return true;
        }
    }

    // --- Harmony: Black Sun victory protection ----------------------------------
    [HarmonyPatch(typeof(PlayerCollision))]
    internal static class Patch_AbilityPack4_Protection {
        [HarmonyPatch("killPlayer")]
        [HarmonyPrefix]
        private static bool PreKillPlayer(PlayerCollision __instance, int killerId, CauseOfDeath causeOfDeath, ref bool __result) {
            if (AbilityPack4Manager.Instance != null &&
                AbilityPack4Manager.Instance.ShouldBlockKillInBlackSun(__instance, killerId, causeOfDeath)) {
                __result = false;
                return false;
            }
            return true;
        }

        [HarmonyPatch(nameof(PlayerCollision.KillPlayerOnCollision))]
        [HarmonyPrefix]
        private static bool PreKillOnCollision(PlayerCollision __instance, ref bool __result) {
            if (AbilityPack4Manager.Instance != null &&
                AbilityPack4Manager.Instance.ShouldBlockCollisionKillInBlackSun(__instance)) {
                __result = false;
                return false;
            }
            return true;
        }
    }

    // --- Harmony: no vanilla eat/swallow growth for Black Sun caster -----------
    [HarmonyPatch(typeof(SlimeController))]
    internal static class Patch_AbilityPack4_NoVanillaEatGrowth {
        [HarmonyPatch(nameof(SlimeController.Bite))]
        [HarmonyPrefix]
        private static bool PreBite(SlimeController __instance) {
            if (AbilityPack4Manager.Instance != null && __instance != null &&
                AbilityPack4Manager.Instance.IsBlackSunCaster(__instance.GetPlayerId()))
                return false;
            return true;
        }

        [HarmonyPatch(nameof(SlimeController.Swallow))]
        [HarmonyPrefix]
        private static bool PreSwallow(SlimeController __instance) {
            if (AbilityPack4Manager.Instance != null && __instance != null &&
                AbilityPack4Manager.Instance.IsBlackSunCaster(__instance.GetPlayerId()))
                return false;
            return true;
        }
    }

    // --- Harmony: grace for Black Sun victims -----------------------------------
    [HarmonyPatch(typeof(PlayerCollision))]
    internal static class Patch_AbilityPack4_BlackSunGrace {
        /// <summary>
        /// High priority makes this run before normal-priority prefixes on killPlayer, including
        /// the victory-protection prefix above.
        /// </summary>
        [HarmonyPatch("killPlayer")]
        [HarmonyPriority(HarmonyLib.Priority.High)]
        [HarmonyPrefix]
        private static bool PreKill(PlayerCollision __instance, ref bool __result) {
            // Overtime's lethal kill must never be eaten by our Black Sun grace.
            if (OvertimeManager.IsOvertimeLethalKillActive) return true;

            // A victim whose grace is active survives the call, and __result reports no kill.
            if (__instance != null && AbilityPack4Manager.Instance != null &&
                AbilityPack4Manager.Instance.IsBlackSunVictimGraceActive(__instance.GetPlayerId())) {
                __result = false;
                return false;
            }
            return true;
        }

        [HarmonyPatch(nameof(PlayerCollision.KillPlayerOnCollision))]
        [HarmonyPriority(HarmonyLib.Priority.High)]
        [HarmonyPrefix]
        private static bool PreKillCol(PlayerCollision __instance, ref bool __result) {
            // Collision kills are blocked the same way during the victim's grace.
            if (__instance != null && AbilityPack4Manager.Instance != null &&
                AbilityPack4Manager.Instance.IsBlackSunVictimGraceActive(__instance.GetPlayerId())) {
                __result = false;
                return false;
            }
            return true;
        }
    }
}
