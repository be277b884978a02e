using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack
{
    /// <summary>
    /// Начисление прогресса «Пока всех досыта не осчастливите...» за кастомки.
    /// УЛЬТРА-anti-spam: защита на самом уровне EnterAbility.
    /// Прогресс идет ТОЛЬКО если выполнены все условия:
    /// 1. Способность из нашего мода.
    /// 2. Прошло >= 3 сек с ЛЮБОЙ нашей кастомки.
    /// 3. Прошло >= 8 сек с конкретно ЭТОЙ способности.
    /// 4. Для Meteorite: персонаж стоит на земле.
    /// Спам-нажатия в воздухе, на кулдауне или просто запуск кода не дают очков.
    /// </summary>
    [HarmonyPatch(typeof(Abilities.CustomInstantAbility), "EnterAbility")]
    internal static class Patch_Achievements_CustomCast
    {
        private const float GlobalIntervalSec = 3f;
        private const float SameAbilityIntervalSec = 8f;

        /// <summary>
        /// Starting at -999 lets the first cast pass the 3-second check, since now minus -999 is
        /// always at least 3.
        /// </summary>
        private static float _lastGlobalCastTime = -999f;
        /// <summary>
        /// Keyed by runtime type, so every instance of one ability class shares a timer. Nothing
        /// clears it, so the 8-second window carries across rounds and lobbies.
        /// </summary>
        private static readonly Dictionary<System.Type, float> LastCastByAbility = new Dictionary<System.Type, float>();

        private static void Postfix(Abilities.CustomInstantAbility __instance, PlayerInfo info)
        {
            // Only casts by the local player count. A cast with no instance is ignored.
            if (__instance == null || !Abilities.DimensionIsolation.IsPlayerLocalReliable(info.playerId)) return;

            // 1. ЛОГИКА ДЛЯ METEORITE: прогресс только если ГГ на земле
            if (__instance is Abilities.MeteoriteAbility)
            {
                SlimeController gg = Abilities.VfxHelper.FindSlimeByPlayerId(info.playerId);
                PlayerPhysics physics = gg != null ? gg.GetComponent<PlayerPhysics>() : null;
                // Missing physics counts as airborne, so a Meteorite cast with no readable ground
                // state earns nothing.
                if (physics == null || !physics.IsGrounded())
                {
                    return;
                }
            }

            // Every cast counts for the profile; the spam guard below is the achievement's alone.
            ModStats.NotifyLocalCast(__instance.name.Replace("(Clone)", string.Empty));

            // 2. УЛЬТРА-ЗАЩИТА (СТОП СПАМ SECRET)
            float now = Time.unscaledTime;

            // Глобальный кулдаун: не даем дать прогресс, если за последние 3 секунды была ЛЮБАЯ кастомка
            if (now - _lastGlobalCastTime < GlobalIntervalSec) return;

            // Кулдаун на конкретную способность: не даем давать прогресс, если эта же способность была использована < 8 сек назад
            System.Type abilType = __instance.GetType();
            if (LastCastByAbility.TryGetValue(abilType, out float lastAbilTime))
            {
                // The timers are written only after every check passes, so rejected presses never
                // push the window forward. Example: last cast of this type at 20.0 s and now 26.0
                // s gives 6 < 8, so no point and no timer change.
                if (now - lastAbilTime < SameAbilityIntervalSec) return;
            }

            // Всё проверки пройдены — обновляем таймеры и даем ОДНО очко
            _lastGlobalCastTime = now;
            LastCastByAbility[abilType] = now;

            ModAchievements.AddProgressForPlayer(info.playerId, "anime_veteran", 1);
        }
    }

    /// <summary>
    /// Хуки раунда: старт и тики симуляции.
    /// </summary>
    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_Achievements_RoundLifecycle
    {
        [HarmonyPatch("PreLevelLoad")]
        [HarmonyPrefix]
        private static void PreLevelLoad()
        {
            ModAchievements.OnRoundStart();
        }

        [HarmonyPatch("TickSimulation")]
        [HarmonyPostfix]
        private static void PostTick()
        {
            ModAchievements.TickSimMonitoring();
        }
    }

    /// <summary>
    /// Патчи SteamManager: прием сетевых сообщений и сброс данных при смене лобби.
    /// </summary>
    [HarmonyPatch(typeof(SteamManager))]
    internal static class Patch_Achievements_SteamLobby
    {
        [HarmonyPatch("OnChatMessageCallback")]
        [HarmonyPrefix]
        private static bool PreChatMessage(object sender, string msg)
        {
            if (ModAchievements.HandleSteamChatMessage(sender, msg))
            {
                // A Harmony prefix returning false skips the original handler, so mod packets
                // never reach the game's own chat handling.
                return false; // Пакет мода — оригинал игры пропускаем
            }
            return true;
        }

        [HarmonyPatch("OnLobbyEnteredCallback")]
        [HarmonyPostfix]
        private static void PostLobbyEntered()
        {
            // Clear first so badges from the previous lobby cannot stay attached to members of the
            // new one.
            ModAchievements.ClearRemoteBadges();
            ModAchievements.RequestAndShareBadges();
        }

        [HarmonyPatch("OnLobbyCreatedCallback")]
        [HarmonyPostfix]
        private static void PostLobbyCreated()
        {
            ModAchievements.ClearRemoteBadges();
            // A freshly created lobby has no other members yet, so this only announces our own
            // badge.
            ModAchievements.BroadcastMyBadge();
        }

        [HarmonyPatch("OnLobbyMemberJoinedCallback")]
        [HarmonyPostfix]
        private static void PostMemberJoined()
        {
            ModAchievements.RequestAndShareBadges();
        }

        [HarmonyPatch("LeaveLobby")]
        [HarmonyPostfix]
        private static void PostLeaveLobby()
        {
            ModAchievements.ClearRemoteBadges();
        }
    }

    /// <summary>
    /// Отрисовка бейджиков над головами других игроков в лобби.
    /// </summary>
    [HarmonyPatch(typeof(SteamFrame), "Update")]
    internal static class Patch_Achievements_SteamFrameBadges
    {
        private static void Postfix(SteamFrame __instance)
        {
            // Runs on every SteamFrame update, so the refresh repeats each frame for each frame
            // object.
            LobbyBadgeRenderer.RefreshSteamFrame(__instance);
        }
    }
}
