/*
 * Plain data holders: one kill-feed line with both names and colours, a reason tag, a self-kill
 * flag and its unscaled creation time, plus one player's session totals.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using BoplAnimePack;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.Enhancements
{
    public sealed class KillFeedEntry
    {
        public string KillerName;
        public Color KillerColor;
        public string VictimName;
        public Color VictimColor;
        public string ReasonTag;
        public bool IsSelfKill;
        public float CreatedUnscaledTime;
    }

    public sealed class PlayerSessionRecord
    {
        public int PlayerId;
        public string SteamId;
        public string Name;
        public int Kills;
        public int Deaths;
        public int Drowns;
        public int Wins;
        public int CurrentStreak;
        public int BestStreak;
        /// <summary>
        /// Maps an int key to a count. It starts empty and cannot be replaced because the field is
        /// readonly.
        /// </summary>
        public readonly Dictionary<int, int> KillsAgainst = new Dictionary<int, int>();
    }
}
