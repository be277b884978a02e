/*
 * Keeps per-round and per-session battle statistics for an on-screen HUD, driven by Harmony
 * patches on the game's Steam manager, updater and player collision. A level load resets round
 * state. Each simulation tick then decides whether the round clock runs, pauses it during any time
 * stop, and records winners once when the game ends. Kill notifications update death, drown and
 * kill counts and feed a short rolling kill list. Colours, ping and shortened names are worked out
 * on demand for display, with fallbacks whenever a source value is missing or unusable.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoplAnimePack.Abilities;
using BoplAnimePack.SpecialRounds;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Enhancements
{
    public static class BattleHudTracker
    {
        /// <summary>
        /// Simulated seconds counted since all players spawned or the session reported a game in
        /// progress; frames under a time stop are left out.
        /// </summary>
        public static Fix RoundElapsedSim { get; private set; }
        public static bool InActiveArena { get; private set; }

        /// <summary>
        /// Newest entries go at the end; the list is trimmed to at most five after each kill, so
        /// the initial capacity of 8 is never outgrown.
        /// </summary>
        public static readonly List<KillFeedEntry> KillFeed = new List<KillFeedEntry>(8);
        /// <summary>
        /// Keyed by player id and kept across rounds until the lobby is left; entries are added
        /// only through GetOrCreateRecord.
        /// </summary>
        public static readonly Dictionary<int, PlayerSessionRecord> SessionRecords =
            new Dictionary<int, PlayerSessionRecord>();

        /// <summary>
        /// Ensures RecordRoundWinners runs once per round even though the ended state is seen on
        /// many ticks.
        /// </summary>
        private static bool _roundEndedRecorded;
        private static bool _spawnTimerStarted;
        private static bool _sceneHooked;
        /// <summary>
        /// Total simulated time the session's sudden-death threshold has been pushed forward during
        /// time stops; TryGetSuddenDeathState adds it back so the countdown stays on the original
        /// deadline.
        /// </summary>
        private static Fix _suddenDeathShiftSim;

        /// <summary>
        /// Read by reflection because the session does not expose this flag; it may be null, and
        /// callers check for that before using it.
        /// </summary>
        private static readonly FieldInfo SessionGameInProgressField =
            AccessTools.Field(typeof(GameSessionHandler), "gameInProgress");

        /// <summary>
        /// Used only when neither the player's material nor the slime sprite gives a usable colour.
        /// </summary>
        private static readonly Color[] FallbackPalette = new Color[]
        {
            new Color(0.28f, 0.72f, 1f, 1f),
            new Color(1f, 0.36f, 0.34f, 1f),
            new Color(0.36f, 0.94f, 0.44f, 1f),
            new Color(1f, 0.8f, 0.22f, 1f)
        };

        public static void EnsureInitialized()
        {
            BattleHudUi.EnsureInstance();
        }

        public static void ResetSession()
        {
            SessionRecords.Clear();
            KillFeed.Clear();
        }

        private static bool _vanillaTimeStopActive;
        private static float _tsProbeTime = -10f;

        /// <summary>True when Za Warudo or a vanilla TimeStop effect is running.</summary>
        public static bool IsAnyTimeStopActive()
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsZaWarudoActive)
                return true;

            // Throttled probe on unscaled time instead of a per-frame scene search.
            float now = Time.unscaledTime;
            // Probes at most every 0.08 s. If unscaled time is ever lower than the stored probe
            // time, the probe also runs, so the throttle cannot stall. The initial -10 makes the
            // first call always probe.
            if (now - _tsProbeTime >= 0.08f || now < _tsProbeTime)
            {
                _tsProbeTime = now;
                // Cleared before the scan so a time stop that has ended or been destroyed stops
                // counting at the next probe.
                _vanillaTimeStopActive = false;
                var stops = UnityEngine.Object.FindObjectsOfType<TimeStop>();
                for (int i = 0; i < stops.Length; i++)
                {
                    if (stops[i] != null && !stops[i].IsDestroyed && stops[i].gameObject.activeInHierarchy)
                    {
                        _vanillaTimeStopActive = true;
                        break;
                    }
                }
            }
            return _vanillaTimeStopActive;
        }

        public static void OnPreLevelLoad()
        {
            // The sceneLoaded handler is an anonymous lambda and cannot be unsubscribed, so the
            // flag keeps it from being added again on later level loads.
            if (!_sceneHooked)
            {
                _sceneHooked = true;
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, __) =>
                {
                    SpecialRoundHelpers.InvalidateArenaProbe();
                    EnsureInitialized();
                };
            }
            // Also done directly here because this runs before the new scene has loaded, so the
            // arena probe is already invalid for the first ticks.
            SpecialRoundHelpers.InvalidateArenaProbe();
            EnsureInitialized();
            RoundElapsedSim = Fix.Zero;
            _suddenDeathShiftSim = Fix.Zero;
            _roundEndedRecorded = false;
            _spawnTimerStarted = false;
            // Only the round-level state is reset; SessionRecords stay so wins and streaks carry
            // over between rounds.
            KillFeed.Clear();
        }

        public static void OnTickSimulation(Fix dt)
        {
            // Updated every tick, before any early return, so HUD code reading InActiveArena sees
            // the current value even outside battles.
            InActiveArena = SpecialRoundHelpers.IsInActiveBattleArena(out GameSessionHandler session);
            if (!InActiveArena || session == null)
                return;

            // The game-ended check comes before timing, so the clock stops as soon as the round is
            // decided.
            if (GameSessionHandler.HasGameEnded())
            {
                if (!_roundEndedRecorded)
                {
                    _roundEndedRecorded = true;
                    RecordRoundWinners();
                }
                return;
            }

            if (!_spawnTimerStarted)
            {
                bool inProgress = false;
                if (SessionGameInProgressField != null)
                {
                    // Reflection failures are swallowed and treated as not in progress; the
                    // spawned-players check can still start the timer.
                    try { inProgress = (bool)SessionGameInProgressField.GetValue(session); } catch { }
                }
                if (inProgress || SpecialRoundHelpers.AreAllPlayersSpawned())
                    _spawnTimerStarted = true;
            }

            // Once started, the timer stays on for the rest of the round; only OnPreLevelLoad
            // clears the flag.
            if (_spawnTimerStarted && dt > Fix.Zero)
            {
                if (IsAnyTimeStopActive())
                {
                    // Time stop: don't count this frame, and keep vanilla sudden-death
                    // from advancing so players can still win during Za Warudo.
                    if (!GameSessionHandler.SuddenDeathInProgress
                        && SpecialRoundHelpers.SessionSuddenDeathField != null)
                    {
                        try
                        {
                            Fix sd = (Fix)SpecialRoundHelpers.SessionSuddenDeathField.GetValue(session);
                            // Raising the session's sudden-death threshold by dt offsets the frame
                            // the game itself still counts, so the threshold is reached no sooner
                            // than without the time stop.
                            SpecialRoundHelpers.SessionSuddenDeathField.SetValue(session, sd + dt);
                            _suddenDeathShiftSim += dt;
                        }
                        catch { }
                    }
                    // Returns before adding dt, so a time-stopped frame adds nothing to
                    // RoundElapsedSim.
                    return;
                }
                RoundElapsedSim += dt;
            }
        }

        public static bool TryGetSuddenDeathState(out bool inProgress, out float remainingSeconds, out float totalSeconds)
        {
            inProgress = false;
            remainingSeconds = 0f;
            // 120 s is reported when the session value cannot be read or is not positive.
            totalSeconds = 120f;
            if (!SpecialRoundHelpers.IsInActiveBattleArena(out GameSessionHandler session) || session == null)
                return false;

            inProgress = GameSessionHandler.SuddenDeathInProgress;
            if (SpecialRoundHelpers.SessionSuddenDeathField != null)
            {
                try
                {
                    Fix sd = (Fix)SpecialRoundHelpers.SessionSuddenDeathField.GetValue(session);
                    if (sd > Fix.Zero)
                        totalSeconds = (float)sd;
                }
                catch { }
            }

            // Example: threshold starts at 120, 2 s of time stop raise it to 122 and the shift to
            // 2, and 10 s are counted, so remaining is 122 - (10 + 2) = 110, the same as 120 - 10.
            // Once sudden death is running, remaining is reported as zero.
            remainingSeconds = inProgress ? 0f : Mathf.Max(0f, totalSeconds - (float)(RoundElapsedSim + _suddenDeathShiftSim));
            return true;
        }

        public static void NotifyPlayerKilled(PlayerCollision victimCol, int killerId, CauseOfDeath cause)
        {
            if (victimCol == null)
                return;

            int victimId = victimCol.GetPlayerId();
            bool byWater = false;

            var victimSlime = VfxHelper.FindSlimeByPlayerId(victimId);
            if (victimSlime != null)
            {
                Fix slimeY = VfxHelper.GetSlimePosition(victimSlime).y;
                Fix waterY = ModStats.GetCurrentWaterLevel();
                // A victim whose slime is at most 2.6 units above the current water level counts
                // as drowned, whatever the reported cause.
                if (slimeY <= waterY + (Fix)2.6)
                    byWater = true;
            }

            var victimRec = GetOrCreateRecord(victimId);
            victimRec.Deaths++;
            if (byWater)
                victimRec.Drowns++;

            // A negative killer id or the victim's own id counts as a self-kill: no kill is
            // credited and the feed leaves the killer blank.
            bool isSelf = killerId < 0 || killerId == victimId;
            if (!isSelf)
            {
                var killerRec = GetOrCreateRecord(killerId);
                killerRec.Kills++;
                // TryGetValue leaves c at 0 for a first kill against this victim, so the count
                // starts at 1.
                killerRec.KillsAgainst.TryGetValue(victimId, out int c);
                killerRec.KillsAgainst[victimId] = c + 1;
            }

            string tag = FormatCauseTag(cause, byWater, isSelf);
            KillFeed.Add(new KillFeedEntry
            {
                KillerName = isSelf ? string.Empty : ShortName(SpecialRoundHelpers.GetPlayerLabel(killerId)),
                KillerColor = isSelf ? Color.white : GetPlayerDisplayColor(killerId),
                VictimName = ShortName(SpecialRoundHelpers.GetPlayerLabel(victimId)),
                VictimColor = GetPlayerDisplayColor(victimId),
                ReasonTag = tag,
                IsSelfKill = isSelf,
                CreatedUnscaledTime = Time.unscaledTime
            });
            // Drops the oldest entries first, keeping the five most recent kills in order.
            while (KillFeed.Count > 5)
                KillFeed.RemoveAt(0);
        }

        private static void RecordRoundWinners()
        {
            var list = SpecialRoundHelpers.GetSortedPlayers();
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                var rec = GetOrCreateRecord(p.Id);
                // A player still alive when the game ends counts as a winner too, so in a
                // draw-like finish several players can gain a win and extend their streak.
                if (p.WonThisRound || p.IsAlive)
                {
                    rec.Wins++;
                    // BestStreak only ever rises; a loss resets CurrentStreak but keeps the best
                    // value.
                    rec.CurrentStreak++;
                    if (rec.CurrentStreak > rec.BestStreak)
                        rec.BestStreak = rec.CurrentStreak;
                }
                else
                {
                    rec.CurrentStreak = 0;
                }
            }
        }

        public static PlayerSessionRecord GetOrCreateRecord(int playerId)
        {
            if (!SessionRecords.TryGetValue(playerId, out var rec))
            {
                // The Steam id is captured once, when the record is created; later calls only
                // refresh the name.
                var p = PlayerHandler.Get()?.GetPlayer(playerId);
                rec = new PlayerSessionRecord
                {
                    PlayerId = playerId,
                    SteamId = p != null ? p.steamId.ToString() : string.Empty,
                    Name = SpecialRoundHelpers.GetPlayerLabel(playerId)
                };
                SessionRecords[playerId] = rec;
            }
            else
            {
                // The label is refreshed on every lookup so renames during the session show up in
                // the HUD.
                rec.Name = SpecialRoundHelpers.GetPlayerLabel(playerId);
            }
            return rec;
        }

        public static Color GetPlayerDisplayColor(int playerId)
        {
            var player = PlayerHandler.Get()?.GetPlayer(playerId);
            if (player != null && player.Color != null)
            {
                var mat = player.Color;
                // Shader colour properties are tried in this order, and the first usable one wins.
                string[] props = { "_Color", "_FillColor", "_MainColor", "_Tint", "_BaseColor" };
                for (int i = 0; i < props.Length; i++)
                {
                    if (!mat.HasProperty(props[i])) continue;
                    Color c = mat.GetColor(props[i]);
                    // A colour is usable when it is not nearly transparent (alpha above 0.1), not
                    // nearly black (r+g+b above 0.15) and not near white (all channels above
                    // 0.96). Alpha is then forced to 1.
                    if (c.a > 0.1f && (c.r + c.g + c.b) > 0.15f && !(c.r > 0.96f && c.g > 0.96f && c.b > 0.96f))
                        return new Color(c.r, c.g, c.b, 1f);
                }
            }

            var slime = VfxHelper.FindSlimeByPlayerId(playerId);
            if (slime != null)
            {
                var sr = slime.GetPlayerSprite();
                if (sr != null)
                {
                    Color c = sr.color;
                    if (c.a > 0.1f && (c.r + c.g + c.b) > 0.15f && !(c.r > 0.96f && c.g > 0.96f && c.b > 0.96f))
                        return new Color(c.r, c.g, c.b, 1f);
                }
            }

            // Example: player id 5 gives 5 % 4 = 1, the second entry; Abs keeps a negative id from
            // producing a negative index.
            return FallbackPalette[Mathf.Abs(playerId) % FallbackPalette.Length];
        }

        /// <summary>
        /// Best-effort RTT in ms for the HUD. Returns -1 when unknown.
        /// Display-only; never used for netcode timing or ability sync.
        /// </summary>
        public static int GetPlayerPingMs(Player player)
        {
            if (player == null)
                return -1;

            // Local players report 0 ms.
            if (DimensionIsolation.IsPlayerLocalReliable(player.Id))
                return 0;

            try
            {
                string steamIdStr = player.steamId.ToString();
                // A missing Steam id or one of "0" cannot match a lobby connection, so the ping is
                // reported as unknown.
                if (string.IsNullOrEmpty(steamIdStr) || steamIdStr == "0")
                    return -1;

                var connections = ModAchievements.GetConnectedLobbyPlayers();
                if (connections == null)
                    return -1;

                for (int i = 0; i < connections.Count; i++)
                {
                    SteamConnection conn = connections[i];
                    if (conn == null)
                        continue;
                    // The ids are compared as strings with ordinal comparison, so the first
                    // connection whose id string matches exactly supplies the ping.
                    if (!string.Equals(
                            ModAchievements.GetConnectionSteamId(conn),
                            steamIdStr,
                            StringComparison.Ordinal))
                        continue;

                    float p = conn.Ping;
                    if (p <= 0f || float.IsNaN(p) || float.IsInfinity(p))
                        return -1;

                    // Values below 3 are treated as seconds, otherwise as milliseconds.
                    if (p < 3f)
                        return Mathf.RoundToInt(p * 1000f);
                    return Mathf.RoundToInt(p);
                }
            }
            catch { }

            // Also reached when no connection matches or the lookup throws.
            return -1;
        }

        private static string FormatCauseTag(CauseOfDeath cause, bool byWater, bool isSelf)
        {
            // The drowning check overrides the game's cause, so a drown shows the water label even
            // when the cause was, for example, Squashed.
            if (byWater)
                return isSelf ? "УТОНУЛ" : "СБРОСИЛ В ВОДУ";
            switch (cause)
            {
                case CauseOfDeath.Squashed:
                    return isSelf ? "РАЗДАВЛЕН" : "РАЗДАВИЛ";
                case CauseOfDeath.Eaten:
                    // Eaten and Evaporated have one label each, used for self-kills as well.
                    return "ПРОГЛОТИЛ";
                case CauseOfDeath.Evaporated:
                    return "ИСПАРИЛ ЛУЧОМ";
                case CauseOfDeath.Boom:
                    return isSelf ? "САМОЛИКВИДАЦИЯ" : "ПОДСТРОИЛ";
                default:
                    return isSelf ? "ПОГИБ" : "УБИЛ";
            }
        }

        public static string ShortName(string name, int maxLen = 14)
        {
            // Null or empty names are replaced by a fixed placeholder, so the kill feed never
            // shows a blank victim.
            if (string.IsNullOrEmpty(name)) return "Игрок";
            if (name.Length <= maxLen) return name;
            // Example with maxLen 14: a 20-character name keeps 13 characters plus the ellipsis,
            // 14 in all. A maxLen below 1 would make Substring throw.
            return name.Substring(0, maxLen - 1) + "…";
        }
    }

    [HarmonyPatch(typeof(SteamManager))]
    static class Patch_BattleHud_Steam
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        static void PostAwake()
        {
            BattleHudTracker.EnsureInitialized();
        }

        [HarmonyPatch("LeaveLobby")]
        [HarmonyPostfix]
        static void PostLeave()
        {
            // Leaving a lobby wipes all session statistics and the kill feed.
            BattleHudTracker.ResetSession();
        }
    }

    [HarmonyPatch(typeof(Updater))]
    static class Patch_BattleHud_Updater
    {
        [HarmonyPatch("PreLevelLoad")]
        [HarmonyPrefix]
        static void PreLevelLoad()
        {
            // A prefix, so round state is reset before the game's own level loading runs.
            BattleHudTracker.OnPreLevelLoad();
        }

        [HarmonyPatch("TickSimulation")]
        [HarmonyPostfix]
        static void PostTick(Fix deltaTime)
        {
            // A postfix that receives the same fixed-point delta the game used for this tick.
            BattleHudTracker.OnTickSimulation(deltaTime);
        }
    }

    [HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
    static class Patch_BattleHud_KillFeed
    {
        [HarmonyPostfix]
        static void PostKill(PlayerCollision __instance, int killerId, CauseOfDeath causeOfDeath, bool __result)
        {
            // Runs only when the original killPlayer returned true, so calls that did not kill add
            // no stats or feed entries.
            if (__result && __instance != null)
                BattleHudTracker.NotifyPlayerKilled(__instance, killerId, causeOfDeath);
        }
    }
}
