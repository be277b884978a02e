using System.Collections.Generic;
using System.Linq;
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
        private static int _killsThisRound;
        private static readonly Dictionary<string, int> CastsByAbility = new Dictionary<string, int>();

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

        internal static void OnRoundStart()
        {
            _roundResultCounted = false;
            _killsThisRound = 0;
        }

        /// <summary>
        /// A death from the kill hook: the local victim's death (a suicide when no other player
        /// killed, as ModAchievements.OnPlayerKilled reads the killer) and the local killer's kill.
        /// </summary>
        public static void OnPlayerKilled(PlayerCollision victim, int killerId, CauseOfDeath cause)
        {
            int victimId = victim.GetPlayerId();
            bool byOther = killerId > 0 && killerId < 100 && killerId != victimId;
            if (DimensionIsolation.IsPlayerLocalReliable(victimId))
            {
                Local.Deaths++;
                if (!byOther) Local.Suicides++;
                if (IsDeathInWater(victim, cause)) Local.WaterDeaths++;
            }
            if (!byOther || !DimensionIsolation.IsPlayerLocalReliable(killerId)) return;
            Local.Kills++;
            if (++_killsThisRound > Local.MaxKillsInRound) Local.MaxKillsInRound = _killsThisRound;
        }

        /// <summary>A cast of a mod ability by the local player; keeps the three most cast.</summary>
        public static void NotifyLocalCast(string ability)
        {
            CastsByAbility.TryGetValue(ability, out int n);
            CastsByAbility[ability] = n + 1;
            Local.Top3Abilities.Clear();
            Local.Top3Abilities.AddRange(CastsByAbility.OrderByDescending(kv => kv.Value).Take(3));
        }

        public static void NotifyTimeStop(int casterId)
        {
            if (DimensionIsolation.IsPlayerLocalReliable(casterId)) Local.TimeStops++;
        }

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
