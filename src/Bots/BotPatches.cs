/*
 * Harmony patches that let local games run with bots. Character-select patches create the bot UI,
 * keep the start button looking enabled and, when BotManager allows a local start with bots, route
 * TryStartGame to BotManager's own start path. Session init, menu entry and level load are
 * forwarded to BotManager, and bot logic runs in a prefix before each simulation tick. The Player
 * patches answer input queries from the bot's virtual input whenever BotManager has one for that
 * Player. Players without one run the original input code unchanged.
 */
using BepInEx;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.Bots
{
    /// <summary>
    /// Local bot hooks: character select start with bots, session init,
    /// menu entry, level load, sim tick and virtual input injection on Player.
    /// </summary>
    [HarmonyPatch(typeof(CharacterSelectHandler))]
    internal static class Patch_Bots_LocalCharSelect
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void PostAwake()
        {
            BotDirectorUi.EnsureInstance();
        }
        /// <summary>
        /// Runs every frame, so the start button visual is re-applied for as long as a bot start is
        /// allowed.
        /// </summary>
        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void PostUpdate(CharacterSelectHandler __instance)
        {
            if (BotManager.CanStartLocalWithBots(__instance)) BotManager.ForceEnableStartButtonVisual(__instance);
        }

        /// <summary>
        /// Returning false skips the game's TryStartGame in favour of BotManager's start path;
        /// returning true leaves normal starts unchanged.
        /// </summary>
        [HarmonyPatch("TryStartGame")]
        [HarmonyPrefix]
        private static bool PreTryStartGame(CharacterSelectHandler __instance)
        {
            if (!BotManager.CanStartLocalWithBots(__instance)) return true;
            BotManager.InvokeStartGameInner(__instance);
            return false;
        }
    }

    /// <summary>
    /// Runs before GameSession.Init, so BotManager sees each local session before it is
    /// initialised.
    /// </summary>
    [HarmonyPatch(typeof(GameSession), "Init")]
    internal static class Patch_Bots_GameSessionInit
    {
        [HarmonyPrefix]
        private static void Prefix()
        {
            BotManager.OnLocalGameSessionInit();
        }
    }

    [HarmonyPatch(typeof(AudioManager), "OnEnteredMenus")]
    internal static class Patch_Bots_EnteredMenus
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            BotManager.OnEnteredMenus();
        }
    }

    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_Bots_Updater
    {
        [HarmonyPatch("PreLevelLoad")]
        [HarmonyPrefix]
        private static void PreLevelLoad()
        {
            BotDirectorUi.EnsureInstance();
            BotManager.OnPreLevelLoad();
        }

        /// <summary>
        /// Bot inputs land at the start of the simulation tick.
        /// </summary>
        [HarmonyPatch("TickSimulation")]
        [HarmonyPrefix]
        private static void PreTick(Fix deltaTime)
        {
            // Because this is a prefix, bot input is set before the game reads input in the same
            // tick, and before the hold controller's postfix runs.
            BotManager.OnTickSimulation(deltaTime);
        }
    }

    /// <summary>
    /// Each prefix below returns true to run the original method when the Player has no virtual
    /// input. Otherwise it writes __result and returns false, so the real input is never read.
    /// </summary>
    [HarmonyPatch(typeof(Player))]
    internal static class Patch_Bots_PlayerInputs
    {
        // Any Player with bot virtual input skips UpdateFRAMEDependentInputs entirely.
        [HarmonyPatch("UpdateFRAMEDependentInputs")]
        [HarmonyPrefix]
        private static bool PreFrameInputs(Player __instance)
        {
            BotManager.BotVirtualInput vi;
            // Returns false, skipping the frame-dependent input update, only for Players driven by
            // a bot.
            return !BotManager.TryGetVirtualInput(__instance, out vi);
        }

        [HarmonyPatch("HorizontalAxis")]
        [HarmonyPrefix]
        private static bool PreHoriz(Player __instance, ref Fix __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            __result = vi.MoveX;
            return false;
        }

        [HarmonyPatch("VerticalAxis")]
        [HarmonyPrefix]
        private static bool PreVert(Player __instance, ref Fix __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            __result = vi.MoveY;
            return false;
        }

        [HarmonyPatch("InputVector")]
        [HarmonyPrefix]
        private static bool PreInputVec(Player __instance, ref Vec2 __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            // Built from the same MoveX and MoveY as the axis patches, so the vector and the
            // separate axes always agree.
            __result = new Vec2(vi.MoveX, vi.MoveY);
            return false;
        }

        [HarmonyPatch("AimVector")]
        [HarmonyPrefix]
        private static bool PreAimVec(Player __instance, ref Vec2 __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            // The hold controller reads AimVector each tick, so a bot's AimDir also steers its
            // held abilities.
            __result = vi.AimDir;
            return false;
        }

        [HarmonyPatch("HasMouse")]
        [HarmonyPrefix]
        private static bool PreHasMouse(Player __instance, ref bool __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            // Reports a mouse when the bot wants its aim treated as a world position.
            __result = vi.UseMouseWorld;
            return false;
        }

        [HarmonyPatch("StartButton_isDown")]
        [HarmonyPrefix]
        private static bool PreStart(Player __instance, ref bool __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            // Start is always reported as not pressed for a bot, so a bot cannot trigger the start
            // action.
            __result = false;
            return false;
        }

        [HarmonyPatch("SelectButton_isDown")]
        [HarmonyPrefix]
        private static bool PreSelect(Player __instance, ref bool __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            // Select is likewise always reported as not pressed for a bot.
            __result = false;
            return false;
        }

        [HarmonyPatch("JumpButton_isDown")]
        [HarmonyPrefix]
        private static bool PreJump(Player __instance, ref bool __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            __result = vi.Jump;
            return false;
        }

        [HarmonyPatch("JumpButton_isDown_RAW")]
        [HarmonyPrefix]
        private static bool PreJumpRaw(Player __instance, ref bool __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            // The raw and normal jump queries both come from Jump, so they cannot disagree.
            __result = vi.Jump;
            return false;
        }

        [HarmonyPatch("jumpButton_PressedThisFrame")]
        [HarmonyPrefix]
        private static bool PreJumpPressed(Player __instance, ref bool __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            // The press edge comes from its own JumpPressedThisTick flag instead of being derived
            // from Jump.
            __result = vi.JumpPressedThisTick;
            return false;
        }

        [HarmonyPatch("AbilityButton_1_IsDown")]
        [HarmonyPrefix]
        private static bool PreAb1(Player __instance, ref bool __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            __result = vi.Ab1;
            return false;
        }

        [HarmonyPatch("AbilityButton_1_IsDown_RAW")]
        [HarmonyPrefix]
        private static bool PreAb1Raw(Player __instance, ref bool __result)
        {
            // Raw and normal must match while a bot drives this Player.
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            __result = vi.Ab1;
            return false;
        }

        [HarmonyPatch("AbilityButton_2_IsDown")]
        [HarmonyPrefix]
        private static bool PreAb2(Player __instance, ref bool __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            // Same pattern as button 1: the normal and raw queries both return Ab2.
            __result = vi.Ab2;
            return false;
        }

        [HarmonyPatch("AbilityButton_2_IsDown_RAW")]
        [HarmonyPrefix]
        private static bool PreAb2Raw(Player __instance, ref bool __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            __result = vi.Ab2;
            return false;
        }

        [HarmonyPatch("AbilityButton_3_IsDown")]
        [HarmonyPrefix]
        private static bool PreAb3(Player __instance, ref bool __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            // Button 3 likewise returns Ab3 for both the normal and raw queries.
            __result = vi.Ab3;
            return false;
        }

        [HarmonyPatch("AbilityButton_3_IsDown_RAW")]
        [HarmonyPrefix]
        private static bool PreAb3Raw(Player __instance, ref bool __result)
        {
            BotManager.BotVirtualInput vi;
            if (!BotManager.TryGetVirtualInput(__instance, out vi)) return true;
            __result = vi.Ab3;
            return false;
        }
    }
}
