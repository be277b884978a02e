/*
 * Publishes the logger, then applies every Harmony patch in the assembly and starts achievements
 * and the secret-modes input host when the plugin loads. Each frame it advances achievement timers
 * and flushes any pending save.
 */
using BepInEx;
using BepInEx.Logging;
using BoplAnimePack.Abilities;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.boplanimepack.mod";
        public const string PluginName = "BoplAnimePack";
        public const string PluginVersion = "1.0.0";

        public static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
            ModAchievements.Init();
            SecretModesInputHost.EnsureInstance();
            Log.LogInfo($"[Plugin] {PluginName} {PluginVersion} loaded, patches applied");
        }

        private void Update()
        {
            // Unscaled delta time keeps these timers at real speed whatever Time.timeScale is.
            ModAchievements.TickRealtimeTimers(Time.unscaledDeltaTime);
            ModAchievements.FlushPendingSave();
        }
    }
}
