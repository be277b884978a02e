using HarmonyLib;

namespace BoplAnimePack.SpecialRounds
{
    /// <summary>
    /// Hands casts to Shadows, so a cast reveals its caster for 2 s.
    /// </summary>
    [HarmonyPatch(typeof(SlimeController), "EnterAbility")]
    internal static class Patch_Shadows_Cast
    {
        static void Postfix(SlimeController __instance)
        {
            if (__instance != null) ModeShadows.Instance?.NotifyAbilityCast(__instance.GetPlayerId());
        }
    }

    /// <summary>
    /// Hands applied kills to Shadows for the hunter award.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
    internal static class Patch_Shadows_Kill
    {
        static void Postfix(PlayerCollision __instance, int killerId, bool __result)
        {
            if (__result && __instance != null) ModeShadows.Instance?.NotifyKill(__instance.GetPlayerId(), killerId);
        }
    }
}
