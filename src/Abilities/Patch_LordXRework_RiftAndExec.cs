/*
 * Harmony patches on PlayerCollision cancel deaths for players that LordXReworkManager reports as
 * in a rift, except while the overtime lethal kill is active. Outside a Lord X strike, every
 * successful killPlayer is also reported to the manager with the killer, the victim and the
 * victim's position.
 */
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    [HarmonyPatch(typeof(PlayerCollision))]
    internal static class Patch_LordXRework_RiftAndExec
    {
        /// <summary>
        /// Returning false skips the original method and reports no kill through __result. High
        /// priority runs this ahead of normal-priority prefixes.
        /// </summary>
        [HarmonyPatch("killPlayer")]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static bool PreKill(PlayerCollision __instance, ref bool __result)
        {
            if (SpecialRounds.OvertimeManager.IsOvertimeLethalKillActive) return true;
            if (__instance != null && LordXReworkManager.IsPlayerInRift(__instance.GetPlayerId()))
            {
                __result = false;
                return false;
            }
            return true;
        }

        [HarmonyPatch("KillPlayerOnCollision")]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static bool PreKillCollision(PlayerCollision __instance, ref bool __result)
        {
            if (SpecialRounds.OvertimeManager.IsOvertimeLethalKillActive) return true;
            if (__instance != null && LordXReworkManager.IsPlayerInRift(__instance.GetPlayerId()))
            {
                __result = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Harmony runs postfixes even when a prefix has skipped the original, so the __result
        /// check filters out those cancelled deaths.
        /// </summary>
        [HarmonyPatch("killPlayer")]
        [HarmonyPostfix]
        private static void PostKill(PlayerCollision __instance, int killerId, bool __result)
        {
            if (!__result || __instance == null || LordXReworkManager.Instance == null) return;
            if (LordXReworkManager.IsLordXStrikeActive) return;

            // This converts the float transform position to fixed-point; if the transform is
            // missing, the origin is reported instead.
            Vec2 pos = __instance.transform != null
                ? new Vec2((Fix)__instance.transform.position.x, (Fix)__instance.transform.position.y)
                : Vec2.zero;
            LordXReworkManager.Instance.NotifyPlayerKilledBy(killerId, __instance.GetPlayerId(), pos);
        }
    }
}
