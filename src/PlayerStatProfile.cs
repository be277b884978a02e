/*
 * Plain data holder for one player's statistics, covering identity, fight counts, ability usage,
 * dimension events, achievements, badge and play time, with no behavior of its own.
 */
using System.Collections.Generic;

namespace BoplAnimePack {
    public sealed class PlayerStatProfile {
        public string SteamId = string.Empty;
        public string Name = "Игрок";

        // Fight history
        public int Wins;
        public int Losses;
        public int Kills;
        public int Deaths;
        public int CurrentStreak;
        public int BestStreak;
        public int MaxKillsInRound;
        public int Suicides;
        public int WaterDeaths;

        /// <summary>
        /// The capacity of 3 only presizes the list and does not cap its length.
        /// </summary>
        public readonly List<KeyValuePair<string, int>> Top3Abilities = new List<KeyValuePair<string, int>>(3);

        // Other dimensions
        public int TimeStops;
        public int Rewinds;
        public int BlackSunSurvived;
        public int OtherDimSeconds;

        // Achievements
        public int UnlockedAch;
        public int TotalAch;

        public string BadgeId = string.Empty;

        public int PlayTimeSeconds;
    }
}
