/*
 * Hooks the game's main menu with Harmony so the mod's menu UI follows its lifecycle and owns
 * input while a modal is open. Postfixes on Start, EnableAll and DisableAll pass the menu instance
 * to ModMenuUiBehavior after the game's own code has run. Prefixes on the navigation and select
 * methods return false while IsModalOpen is set.
 */
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Networking;

namespace BoplAnimePack {
    [HarmonyPatch(typeof(MainMenu))]
    internal static class Patch_ModMenuUi_MainMenu {
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void PostStart(MainMenu __instance)
        {
            ModMenuUiBehavior.AttachToMainMenu(__instance);
        }

        [HarmonyPatch("EnableAll")]
        [HarmonyPostfix]
        private static void PostEnable(MainMenu __instance)
        {
            ModMenuUiBehavior.OnMainMenuStateChanged(__instance, true);
        }

        [HarmonyPatch("DisableAll")]
        [HarmonyPostfix]
        private static void PostDisable(MainMenu __instance)
        {
            ModMenuUiBehavior.OnMainMenuStateChanged(__instance, false);
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so menu movement and
        /// selection are dropped only while a modal is open and run normally otherwise.
        /// </summary>
        [HarmonyPatch("OnMove")]
        [HarmonyPrefix]
        private static bool PreOnMove()
        {
            return !ModMenuUiBehavior.IsModalOpen;
        }

        [HarmonyPatch("Up")]
        [HarmonyPrefix]
        private static bool PreUp()
        {
            return !ModMenuUiBehavior.IsModalOpen;
        }

        [HarmonyPatch("Down")]
        [HarmonyPrefix]
        private static bool PreDown()
        {
            return !ModMenuUiBehavior.IsModalOpen;
        }

        [HarmonyPatch("Select")]
        [HarmonyPrefix]
        private static bool PreSelect()
        {
            return !ModMenuUiBehavior.IsModalOpen;
        }
    }
}
