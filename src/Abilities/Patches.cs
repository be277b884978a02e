using BepInEx;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplAnimePack.Abilities
{
    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_AbilityPack5_Updater
    {
        /// <summary>
        /// Runs after each game tick, with the same fixed-point deltaTime.
        /// </summary>
        [HarmonyPatch("TickSimulation"), HarmonyPostfix]
        private static void PostTick(Fix deltaTime)
        {
            // Does nothing while no manager exists.
            AbilityPack5Manager.Instance?.UpdateSim(deltaTime);
        }

        /// <summary>
        /// A prefix, so round state is cleared before the level starts loading.
        /// </summary>
        [HarmonyPatch("PreLevelLoad"), HarmonyPrefix]
        private static void PreLevelLoad()
        {
            AbilityPack5Manager.Instance?.ResetRound();
        }
    }

    /// <summary>
    /// While Mandom is rewinding, no player can be killed: both killPlayer and
    /// KillPlayerOnCollision are skipped and report false. HarmonyPriority(600) runs this
    /// before lower-priority prefixes.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCollision))]
    internal static class Patch_AbilityPack5_MandomProtection
    {
        /// <summary>
        /// Priority 600 runs ahead of the Real-Body Delivery prefix at 200, so a rewind blocks the
        /// kill before any interception is tried.
        /// </summary>
        [HarmonyPatch("killPlayer"), HarmonyPriority(600), HarmonyPrefix]
        private static bool PreKillPlayer(ref bool __result)
        {
            if (MandomReworkManager.Instance != null && MandomReworkManager.Instance.IsRewinding)
            {
                // A false return skips the original; __result is what the caller receives instead.
                __result = false; // return to the caller without actually killing
                return false;
            }
            return true;
        }

        [HarmonyPatch("KillPlayerOnCollision"), HarmonyPriority(600), HarmonyPrefix]
        private static bool PreKillOnCollision(ref bool __result)
        {
            if (MandomReworkManager.Instance != null && MandomReworkManager.Instance.IsRewinding)
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Lets Real-Body Delivery intercept a player's death; when it does, the kill is skipped
    /// and reported as not having happened.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
    internal static class Patch_AbilityPack5_RbdIntercept
    {
        /// <summary>
        /// Priority 200 runs after the Mandom rewind check.
        /// </summary>
        [HarmonyPriority(200), HarmonyPrefix]
        private static bool Prefix(PlayerCollision __instance, ref bool __result)
        {
            if (AbilityPack5Manager.Instance != null &&
                AbilityPack5Manager.Instance.TryInterceptDeathForRbd(__instance))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    /// <summary>A player silenced by Tusk cannot enter an ability, and isAbilityCastable
    /// reports false for them.</summary>
    [HarmonyPatch(typeof(SlimeController))]
    internal static class Patch_AbilityPack5_TuskSilence
    {
        /// <summary>
        /// Blocks entering an ability even if the caller skipped the castability check.
        /// </summary>
        [HarmonyPatch("EnterAbility"), HarmonyPrefix]
        private static bool PreEnterAbility(SlimeController __instance)
        {
            if (__instance != null && AbilityPack5Manager.Instance != null &&
                AbilityPack5Manager.Instance.IsPlayerSilencedByTusk(__instance.GetPlayerId()))
                return false;
            return true;
        }

        /// <summary>
        /// Also patched so that anything asking about castability agrees with the block on
        /// entering.
        /// </summary>
        [HarmonyPatch("isAbilityCastable"), HarmonyPrefix]
        private static bool PreIsCastable(SlimeController __instance, ref bool __result)
        {
            if (__instance != null && AbilityPack5Manager.Instance != null &&
                AbilityPack5Manager.Instance.IsPlayerSilencedByTusk(__instance.GetPlayerId()))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }
}
