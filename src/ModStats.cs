using System.Collections.Generic;
using BoplAnimePack.Abilities;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack
{
    /// <summary>
    /// The local player's profile figures and the match facts they rest on. Like the
    /// achievements, only the local player's events are recorded.
    /// </summary>
    public static class ModStats
    {
        private static readonly PlayerStatProfile Local = new PlayerStatProfile();
        private static float _otherDimSeconds;
        private static bool _roundResultCounted;

        public static PlayerStatProfile GetLocalProfile()
        {
            Local.PlayTimeSeconds = (int)Time.realtimeSinceStartup;
            return Local;
        }

        /// <summary>The lethal water height of the current level (the same lookup as Black Sun's).</summary>
        public static Fix GetCurrentWaterLevel() => AbilityPack4Manager.EnsureInstance().GetCurrentWaterLevel();

        /// <summary>
        /// In the form ModAchievements.ExtractSteamIdString gives lobby members, so our own id
        /// compares equal to our own connection. Null when Steam gives none.
        /// </summary>
        public static string GetLocalSteamId()
        {
            try { return ModAchievements.ExtractSteamIdString(Steamworks.SteamClient.SteamId); }
            catch { return null; }
        }

        /// <summary>A drowning, or a death at or below the water line.</summary>
        public static bool IsDeathInWater(PlayerCollision victim, CauseOfDeath cause)
        {
            if (cause == CauseOfDeath.Drowned) return true;
            SlimeController sc = victim != null ? VfxHelper.FindSlimeByPlayerId(victim.GetPlayerId()) : null;
            return sc != null && VfxHelper.GetSlimePosition(sc).y <= GetCurrentWaterLevel();
        }

        /// <summary>
        /// Polled while the game reports ended; counts the local win or loss once per round
        /// (PreLevelLoad re-arms it). Solo sessions are not counted.
        /// </summary>
        public static void CheckRoundResultBackup()
        {
            if (_roundResultCounted || !GameSessionHandler.HasGameEnded()) return;
            List<Player> players = PlayerHandler.Get()?.PlayerList();
            if (players == null || players.Count < 2) return;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null || !DimensionIsolation.IsPlayerLocalReliable(p.Id)) continue;
                _roundResultCounted = true;
                if (p.WonThisRound || p.IsAlive)
                {
                    Local.Wins++;
                    Local.CurrentStreak++;
                    if (Local.CurrentStreak > Local.BestStreak) Local.BestStreak = Local.CurrentStreak;
                }
                else
                {
                    Local.Losses++;
                    Local.CurrentStreak = 0;
                }
                return;
            }
        }

        internal static void OnRoundStart() => _roundResultCounted = false;

        public static void AddOtherDimTime(int playerId, float seconds)
        {
            if (seconds <= 0f || !DimensionIsolation.IsPlayerLocalReliable(playerId)) return;
            _otherDimSeconds += seconds;
            Local.OtherDimSeconds = (int)_otherDimSeconds;
        }

        public static void NotifyBlackSunSurvived(int playerId)
        {
            if (DimensionIsolation.IsPlayerLocalReliable(playerId)) Local.BlackSunSurvived++;
        }

        public static void NotifyRbdRewind(int playerId)
        {
            if (DimensionIsolation.IsPlayerLocalReliable(playerId)) Local.Rewinds++;
        }
    }

    [HarmonyPatch(typeof(Updater), "PreLevelLoad")]
    internal static class Patch_ModStats_RoundStart
    {
        private static void Prefix() => ModStats.OnRoundStart();
    }
}
