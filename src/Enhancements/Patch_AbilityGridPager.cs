using HarmonyLib;

namespace BoplAnimePack.Enhancements
{
    /// <summary>
    /// Puts the pager on every ability grid once the grid has built its entries, and drives it
    /// from the grid's own frame.
    /// </summary>
    [HarmonyPatch(typeof(AbilityGrid))]
    internal static class Patch_AbilityGridPager
    {
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void PostStart(AbilityGrid __instance)
        {
            AbilityGridPager pager = __instance.gameObject.AddComponent<AbilityGridPager>();
            pager.Initialize(__instance);
            pager.OnGridOpened();
        }

        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void PostUpdate(AbilityGrid __instance)
        {
            AbilityGridPager pager = __instance.GetComponent<AbilityGridPager>();
            if (pager != null) pager.OnGridUpdate();
        }
    }
}
