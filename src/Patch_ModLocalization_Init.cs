using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack
{
    /// <summary>
    /// Поднимает слой локализации при старте SteamManager.
    /// </summary>
    [HarmonyPatch(typeof(SteamManager), "Awake")]
    internal static class Patch_ModLocalization_Init
    {
        /// <summary>
        /// Runs after SteamManager's Awake. EnsureInstance returns early while a host exists, so
        /// repeated Awake calls don't create duplicates.
        /// </summary>
        private static void Postfix()
        {
            ModLocalizationHost.EnsureInstance();
        }
    }

    /// <summary>
    /// Глобально перехватывает установку текста на Unity UI Text и TMP_Text.
    /// Если в текст пришла кириллица (то есть ванилла ставит русский) — запоминаем
    /// оригинал и, если мод в режиме English, сразу подменяем на английский.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_ModLocalization_TextSetter
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var uiSetter = AccessTools.PropertySetter(typeof(UnityEngine.UI.Text), "text");
            if (uiSetter != null)
            {
                yield return uiSetter;
            }

            // TMP_Text is looked up by name, so without TextMeshPro loaded only the UI.Text setter
            // is patched.
            var tmpType = AccessTools.TypeByName("TMPro.TMP_Text");
            if (tmpType != null)
            {
                var tmpSetter = AccessTools.PropertySetter(tmpType, "text");
                if (tmpSetter != null)
                {
                    yield return tmpSetter;
                }
            }
        }

        /// <summary>
        /// The value is passed by ref, so a translation replaces the string before the setter
        /// stores it.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(UnityEngine.Object __instance, ref string value)
        {
            ModLocalizationHost.OnTextSet(__instance, ref value);
        }
    }
}
