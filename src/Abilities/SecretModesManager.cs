/*
 * Tracks a hidden mode per player id (none, GER or WonderOfU), lets the local player toggle
 * unlocked modes, and mirrors each change to other clients as a prefixed lobby chat string that
 * HandleNetworkMessage parses back. UpdateSim runs once per simulation tick: it counts down
 * cooldowns, records each slime's position history and safe ground, runs GER deflection and
 * time-stop cancellation, detects WonderOfU pursuers, and steps the calamity arrows and sky waves
 * those pursuers trigger. Kill hooks outside this class call TryTriggerGerRtzOnDeath and the
 * ShouldBlock methods to decide whether a death goes through. Almost every step reads the shared
 * _activeModes map. ResetRound clears per-round state but keeps the unlock flags and the local
 * player's desired mode, which UpdateSim re-applies and re-broadcasts a few ticks into the next
 * round.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    // Hidden toggles:
    //   GER  – '/'  : deflects fast bodies heading at the player, cancels enemy time stops and rewinds the attacker.
    //   Wonder of U – 'C' : blocks the player's deaths (except water / black hole) and strikes pursuers with calamities.
    // Backspace immediately turns every hidden move off and relocks both toggles.
    public class SecretModesManager
    {
        /// <summary>
        /// Start of every mode message. The full string is this prefix, the player id, a colon and
        /// the mode's integer value, so player 3 is announced as the prefix followed by "3:" and
        /// that integer.
        /// </summary>
        public const string NetMsgPrefix = "[BAP_SEC]:";

        /// <summary>
        /// Null until EnsureInstance is first called; callers that need the manager should go
        /// through EnsureInstance.
        /// </summary>
        public static SecretModesManager Instance { get; private set; }

        public static SecretModesManager EnsureInstance()
        {
            if (Instance == null)
                Instance = new SecretModesManager();
            return Instance;
        }

        /// <summary>
        /// A missing key means None. Entries are removed rather than stored as None, so a non-zero
        /// Count means at least one player has a mode on, which is the gate UpdateSim uses.
        /// </summary>
        private readonly Dictionary<int, SecretModeType> _activeModes = new Dictionary<int, SecretModeType>();
        /// <summary>
        /// Rolling history of at most 75 positions per player, one added each UpdateSim tick.
        /// Rewinds use it to jump a player back by a number of ticks.
        /// </summary>
        private readonly Dictionary<int, List<Vec2>> _recentPositions = new Dictionary<int, List<Vec2>>();
        /// <summary>
        /// Last position where the player stood grounded more than 2.2 units above the water. A GER
        /// player is lifted back here after a water or black-hole death.
        /// </summary>
        private readonly Dictionary<int, Vec2> _lastSafeGroundPos = new Dictionary<int, Vec2>();
        /// <summary>
        /// Seconds of death immunity left per GER player. TickDict removes the entry when it
        /// reaches zero, so key presence alone means the grace is running.
        /// </summary>
        private readonly Dictionary<int, BoplFixedMath.Fix> _gerGraceTimers = new Dictionary<int, BoplFixedMath.Fix>();
        /// <summary>
        /// Per-GER-player throttle on the rewind sound, set to 0.45 seconds by
        /// PlayGerRtzSoundThrottled.
        /// </summary>
        private readonly Dictionary<int, BoplFixedMath.Fix> _gerSfxCooldowns = new Dictionary<int, BoplFixedMath.Fix>();
        /// <summary>
        /// Instance ids of bodies that have already been pushed back. Only ResetRound clears the
        /// set, so any body is deflected at most once per round.
        /// </summary>
        private readonly HashSet<int> _gerRevertedBodyIds = new HashSet<int>();
        /// <summary>
        /// Keyed by the pursuer, not the WonderOfU owner. While an entry exists that pursuer can't
        /// trigger another calamity, either from pursuit (2.45 s) or from a blocked kill (1.25 s).
        /// </summary>
        private readonly Dictionary<int, BoplFixedMath.Fix> _wouPursuerCooldowns = new Dictionary<int, BoplFixedMath.Fix>();
        /// <summary>
        /// Live projectiles owned by this manager. UpdateSim steps them every tick even when no
        /// mode is on, and ResetRound drops them.
        /// </summary>
        private readonly List<CalamitySkyWave> _skyWaves = new List<CalamitySkyWave>();
        private readonly List<CalamityCustomArrow> _customArrows = new List<CalamityCustomArrow>();
        private readonly List<DelayedBlackSunCalamity> _delayedBsCalamities = new List<DelayedBlackSunCalamity>();
        /// <summary>
        /// Ids that pair each projectile with its visual in SecretModesVfx. ResetRound does not
        /// reset the counters, so ids keep growing across rounds.
        /// </summary>
        private int _nextWaveId = 1;
        private int _nextArrowId = 1;

        /// <summary>
        /// Reflection handles to non-public game members. Each can be null if the member isn't
        /// found, and every use checks for that or catches the failure.
        /// </summary>
        private static readonly FieldInfo HostStaticField = AccessTools.Field(typeof(Host), "host");
        private static readonly FieldInfo HostLocalIdField = AccessTools.Field(typeof(Host), "localPlayerId");
        private static readonly FieldInfo SteamLobbyField = AccessTools.Field(typeof(SteamManager), "currentLobby");
        private static readonly FieldInfo TimeStopCasterIdField = AccessTools.Field(typeof(TimeStop), "casterId");
        private static readonly MethodInfo TimeStopEndMethod = AccessTools.Method(typeof(TimeStop), "End");

        /// <summary>
        /// Used to find the water line and black-hole sizes for deciding whether a death is a
        /// water, out-of-bounds or black-hole death.
        /// </summary>
        private static readonly FieldInfo KillZoneWaterHeightField = AccessTools.Field(typeof(KillZone), "WaterHeight");
        private static readonly FieldInfo SceneBoundsWaterHeightField = AccessTools.Field(typeof(SceneBounds), "waterHeight");
        private static readonly MethodInfo SceneBoundsInBoundsMethod = AccessTools.Method(typeof(SceneBounds), "IsInSceneBounds", new Type[] { typeof(Vec2) });
        private static readonly FieldInfo BlackHoleTargetSizeField = AccessTools.Field(typeof(BlackHole), "targetSize");

        // Whether the GER ('/') and Wonder of U ('C') toggles are unlocked.
        private bool _gerUnlocked;
        /// <summary>
        /// The unlock flags survive ResetRound. Only ResetAndLockAllLocalModes clears them.
        /// </summary>
        private bool _wouUnlocked;
        /// <summary>
        /// The mode the local player asked for. It outlives rounds so it can be re-applied after
        /// ResetRound clears _activeModes.
        /// </summary>
        private SecretModeType _desiredLocalMode = SecretModeType.None;
        /// <summary>
        /// Set by ResetRound when a mode is desired, and consumed by UpdateSim once _roundTick
        /// reaches 4.
        /// </summary>
        private bool _needsRoundSync;
        /// <summary>
        /// Count of UpdateSim ticks with a positive dt since the last ResetRound.
        /// </summary>
        private int _roundTick;

        /// <summary>
        /// The KillZone is searched for once per round. _killZoneSearched stops repeated scene
        /// searches even when none exists.
        /// </summary>
        private KillZone _cachedKillZone;
        private bool _killZoneSearched;

        /// <summary>
        /// Returns None for any player without an entry, including unknown ids.
        /// </summary>
        public SecretModeType GetMode(int playerId)
        {
            SecretModeType m;
            return _activeModes.TryGetValue(playerId, out m) ? m : SecretModeType.None;
        }

        public bool IsGerActive(int playerId)
        {
            return GetMode(playerId) == SecretModeType.GER;
        }

        public bool IsWonderOfUActive(int playerId)
        {
            return GetMode(playerId) == SecretModeType.WonderOfU;
        }

        // Called when a match ends/restarts. Clears all per-round state and
        // schedules a re-sync of the desired local mode once the new round starts,
        // so that the toggle carries over.
        public void ResetRound()
        {
            _activeModes.Clear();
            _recentPositions.Clear();
            _lastSafeGroundPos.Clear();
            _gerGraceTimers.Clear();
            _gerSfxCooldowns.Clear();
            _gerRevertedBodyIds.Clear();
            _wouPursuerCooldowns.Clear();
            _skyWaves.Clear();
            _customArrows.Clear();
            _delayedBsCalamities.Clear();
            _cachedKillZone = null;
            _killZoneSearched = false;
            _roundTick = 0;
            // The unlock flags and _desiredLocalMode are left untouched, so a mode that was on
            // carries into the next round.
            _needsRoundSync = _desiredLocalMode != SecretModeType.None;
            // Auras are cleared directly because the cleared entries never pass through
            // ApplyModeChange.
            SecretModesVfx.ForceClearAll();
        }

        // Unlocks a hidden mode's toggle for this session.
        public void UnlockLocalMode(SecretModeType mode)
        {
            // Only opens the toggle without switching the mode on. Any other value does nothing.
            if (mode == SecretModeType.GER)
            {
                _gerUnlocked = true;
                ModAssets.PlaySound(SecretModesAudio.GerUnlock, Vector3.zero, 0.95f);
                Plugin.Log?.LogInfo("[Secret] Gold Experience Requiem unlocked! '/' toggle, Backspace off, 'reset' in menu to lock.");
            }
            else if (mode == SecretModeType.WonderOfU)
            {
                _wouUnlocked = true;
                ModAssets.PlaySound(SecretModesAudio.WouUnlock, Vector3.zero, 0.95f);
                Plugin.Log?.LogInfo("[Secret] Wonder of U unlocked! 'C' toggle, Backspace off, 'reset' in menu to lock.");
            }
        }

        /// <summary>
        /// Turns the local mode off but keeps the toggles unlocked, unlike
        /// ResetAndLockAllLocalModes.
        /// </summary>
        public void DisableLocalMode()
        {
            int localId = GetLocalPlayerId();
            // Counts as active if either the wish or the live entry is set. When neither is, the
            // method returns silently with no sound or message.
            bool wasActive = _desiredLocalMode != SecretModeType.None || (localId >= 0 && GetMode(localId) != SecretModeType.None);
            _desiredLocalMode = SecretModeType.None;
            _needsRoundSync = false;
            if (!wasActive)
                return;

            if (localId >= 0)
            {
                // Immediate local release so there is zero perceptible delay before the hidden move ends.
                ApplyModeChange(localId, SecretModeType.None, true);
                BroadcastModeNetwork(localId, SecretModeType.None);
            }
            else
            {
                // Without a known local player there is nothing to release, so only the off sound
                // is played. The cleared wish still stops the next round's re-sync.
                ModAssets.PlaySound(SecretModesAudio.ModeOff, Vector3.zero, 0.85f);
            }
        }

        // Backspace is the hard kill-switch: instantly releases both modes and
        // locks both toggles off.
        public void ResetAndLockAllLocalModes()
        {
            // Captured before the flags are cleared, so the sound and log below only happen when
            // something was unlocked or wanted.
            bool wasActiveOrLocked = _gerUnlocked || _wouUnlocked || _desiredLocalMode != SecretModeType.None;
            _gerUnlocked = false;
            _wouUnlocked = false;
            _desiredLocalMode = SecretModeType.None;
            _needsRoundSync = false;

            int localId = GetLocalPlayerId();
            if (localId >= 0)
            {
                // Runs even if no mode was on. Feedback is off, so the aura is synced without the
                // per-player flash. The single sound below is played at the origin instead.
                ApplyModeChange(localId, SecretModeType.None, false);
                BroadcastModeNetwork(localId, SecretModeType.None);
            }
            if (wasActiveOrLocked)
            {
                ModAssets.PlaySound(SecretModesAudio.ModeOff, Vector3.zero, 0.95f);
                Plugin.Log?.LogInfo("[Secret] All secret modes disabled and locked.");
            }
        }

        /// <summary>
        /// The same key toggles its mode off, and the other key switches modes directly, because
        /// ApplyModeChange replaces the entry.
        /// </summary>
        public void RequestLocalToggle(SecretModeType requested)
        {
            int localId = GetLocalPlayerId();
            if (localId < 0)
                return;

            // This check comes before the lock checks, so a player can always turn off a mode that
            // is on, even after relocking.
            if (GetMode(localId) == requested)
            {
                // Same key again = off.
                _desiredLocalMode = SecretModeType.None;
                ApplyModeChange(localId, SecretModeType.None, true);
                BroadcastModeNetwork(localId, SecretModeType.None);
                return;
            }

            // Locked modes can't be turned on.
            if (requested == SecretModeType.GER && !_gerUnlocked)
                return;
            if (requested == SecretModeType.WonderOfU && !_wouUnlocked)
                return;

            _desiredLocalMode = requested;
            ApplyModeChange(localId, requested, true);
            BroadcastModeNetwork(localId, requested);
        }

        /// <summary>
        /// Parses the chat string back into a player id and mode and applies it to any player id,
        /// including the local one. Extra colon-separated parts are ignored, and strings that don't
        /// parse are dropped.
        /// </summary>
        public void HandleNetworkMessage(string msg)
        {
            if (string.IsNullOrEmpty(msg) || !msg.StartsWith(NetMsgPrefix, StringComparison.Ordinal))
                return;
            string payload = msg.Substring(NetMsgPrefix.Length);
            string[] parts = payload.Split(':');
            if (parts.Length < 2)
                return;
            int playerId;
            if (!int.TryParse(parts[0], out playerId))
                return;
            int modeInt;
            if (!int.TryParse(parts[1], out modeInt))
                return;
            // Any integer that isn't GER's or WonderOfU's value becomes None, so an unknown mode
            // switches the player off.
            SecretModeType mode = modeInt == (int)SecretModeType.GER
                ? SecretModeType.GER
                : (modeInt == (int)SecretModeType.WonderOfU ? SecretModeType.WonderOfU : SecretModeType.None);
            // Feedback plays only on a real change, so an echo of a state this client already
            // applied stays silent.
            bool playFeedback = GetMode(playerId) != mode;
            ApplyModeChange(playerId, mode, playFeedback);
        }

        /// <summary>
        /// Updates the map and always resyncs the aura, using (0,0) when the slime isn't found.
        /// Flash and sound follow only when feedback is requested and the mode changed. Sounds play
        /// even without a slime, at the origin.
        /// </summary>
        private void ApplyModeChange(int playerId, SecretModeType next, bool playFeedback)
        {
            SecretModeType previous = GetMode(playerId);
            if (next == SecretModeType.None)
                _activeModes.Remove(playerId);
            else
                _activeModes[playerId] = next;

            SlimeController slime = VfxHelper.FindSlimeByPlayerId(playerId);
            Vec2 pos = slime != null ? VfxHelper.GetSlimePosition(slime) : Vec2.zero;
            SecretModesVfx.EnsureInstance().SyncPlayerAura(playerId, pos, (int)next);

            if (!playFeedback || next == previous)
                return;
            if (next == SecretModeType.None)
            {
                if (slime != null)
                    SecretModesVfx.EnsureInstance().PlayModeOffFlash(pos);
                ModAssets.PlaySound(SecretModesAudio.ModeOff, new Vector3((float)pos.x, (float)pos.y, 0f), 0.9f);
            }
            else
            {
                bool ger = next == SecretModeType.GER;
                if (slime != null)
                    SecretModesVfx.EnsureInstance().PlayModeToggleFlash(pos, ger);
                ModAssets.PlaySound(ger ? SecretModesAudio.GerActivate : SecretModesAudio.WouActivate, new Vector3((float)pos.x, (float)pos.y, 0f), 1f);
            }
        }

        /// <summary>
        /// Online games only. The lobby is read by reflection, and SendChatString(string) is looked
        /// up on the lobby's runtime type on every call.
        /// </summary>
        private static void BroadcastModeNetwork(int playerId, SecretModeType mode)
        {
            if (!GameLobby.isOnlineGame)
                return;
            try
            {
                SteamManager sm = SteamManager.instance;
                if (sm == null || SteamLobbyField == null)
                    return;
                object lobby = SteamLobbyField.GetValue(sm);
                if (lobby == null)
                    return;
                MethodInfo sendMethod = AccessTools.Method(lobby.GetType(), "SendChatString", new Type[] { typeof(string) });
                if (sendMethod != null)
                {
                    string payload = NetMsgPrefix + playerId.ToString() + ":" + ((int)mode).ToString();
                    sendMethod.Invoke(lobby, new object[] { payload });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first player flagged IsLocalPlayer. If there is none, online games fall back
        /// to the Host's localPlayerId field. The result is -1 when neither works, and callers
        /// treat any negative value as no local player.
        /// </summary>
        private static int GetLocalPlayerId()
        {
            PlayerHandler handler = PlayerHandler.Get();
            if (handler != null)
            {
                List<Player> players = handler.PlayerList();
                if (players != null)
                {
                    for (int i = 0; i < players.Count; i++)
                    {
                        if (players[i] != null && players[i].IsLocalPlayer)
                            return players[i].Id;
                    }
                }
            }
            try
            {
                if (GameLobby.isOnlineGame && HostStaticField != null && HostLocalIdField != null)
                {
                    object host = HostStaticField.GetValue(null);
                    if (host != null)
                    {
                        int localId = (int)HostLocalIdField.GetValue(host);
                        if (localId >= 0)
                            return localId;
                    }
                }
            }
            catch
            {
            }
            return -1;
        }

        /// <summary>
        /// Order matters: the round re-sync runs first, then timers and position history, then mode
        /// effects, then calamity projectiles. The effects rely on history recorded this tick.
        /// </summary>
        public void UpdateSim(BoplFixedMath.Fix dt)
        {
            if (GameSessionHandler.HasGameEnded())
                return;
            // A zero or negative dt skips the whole tick, including _roundTick, so paused ticks
            // don't count toward the re-sync delay.
            if (dt <= BoplFixedMath.Fix.Zero)
                return;

            _roundTick++;
            // Give a few ticks after a round restart before re-announcing the desired toggle, so
            // the new round's player list is fully registered on every client.
            if (_needsRoundSync && _roundTick >= 4)
            {
                _needsRoundSync = false;
                int localId = GetLocalPlayerId();
                if (localId >= 0)
                {
                    // Feedback is off here, so re-entering a round restores the aura without a
                    // flash or activation sound.
                    ApplyModeChange(localId, _desiredLocalMode, false);
                    BroadcastModeNetwork(localId, _desiredLocalMode);
                }
            }

            // Timers drop before the effects run, so a cooldown set during this tick is first
            // reduced on the next one.
            TickTimers(dt);
            RecordPositionsAndAuras();

            // Effects themselves: GER passive canceller, Wonder of U pursuit.
            if (_activeModes.Count > 0)
            {
                UpdateGerPassive(dt);
                UpdateWonderOfUPursuit(dt);
            }

            // Calamities keep flying even if every mode toggle is off (they resolve themselves).
            UpdateCalamitySkyWaves(dt);
            UpdateCalamityCustomArrows(dt);
            UpdateDelayedBlackSunCalamities(dt);
        }

        private void TickTimers(BoplFixedMath.Fix dt)
        {
            TickDict(_gerGraceTimers, dt);
            TickDict(_gerSfxCooldowns, dt);
            TickDict(_wouPursuerCooldowns, dt);
        }

        /// <summary>
        /// Subtracts dt from every value and removes entries that reach zero. For example, 0.45
        /// with dt = 1/60 lasts about 27 ticks.
        /// </summary>
        private static void TickDict(Dictionary<int, BoplFixedMath.Fix> dict, BoplFixedMath.Fix dt)
        {
            if (dict.Count == 0)
                return;
            // The keys are copied first because the dictionary can't be changed while it is being
            // enumerated.
            List<int> keys = new List<int>(dict.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                int k = keys[i];
                BoplFixedMath.Fix v = dict[k] - dt;
                if (v <= BoplFixedMath.Fix.Zero) dict.Remove(k);
                else dict[k] = v;
            }
        }

        // Keeps the last 75 positions of every living slime and its last grounded
        // position safely above the water, and refreshes the mode auras.
        private void RecordPositionsAndAuras()
        {
            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            HashSet<int> presentIds = new HashSet<int>();
            BoplFixedMath.Fix waterY = GetCurrentWaterLevel();
            for (int i = 0; i < slimes.Count; i++)
            {
                SlimeController slime = slimes[i];
                if (slime == null) continue;
                int pid = slime.GetPlayerId();
                presentIds.Add(pid);
                Vec2 pos = VfxHelper.GetSlimePosition(slime);

                List<Vec2> buf;
                if (!_recentPositions.TryGetValue(pid, out buf))
                {
                    // The capacity of 80 sits just above the 75-sample cap, so the list never has
                    // to grow.
                    buf = new List<Vec2>(80);
                    _recentPositions[pid] = buf;
                }
                buf.Add(pos);
                // Drops the oldest sample. Index 0 is always the oldest and the last index is this
                // tick's position.
                if (buf.Count > 75)
                    buf.RemoveAt(0);

                PlayerPhysics phys = slime.GetComponent<PlayerPhysics>();
                // Safe ground needs a 2.2-unit margin above the water, and it counts if the slime
                // is grounded or has no PlayerPhysics component.
                if (pos.y > waterY + (BoplFixedMath.Fix)2.2)
                {
                    if (phys == null || phys.IsGrounded())
                        _lastSafeGroundPos[pid] = pos;
                }

                // 0 is the value passed to switch an aura off, so only non-zero modes are
                // refreshed at the slime's position.
                int mode = (int)GetMode(pid);
                if (mode != 0)
                    SecretModesVfx.EnsureInstance().SyncPlayerAura(pid, pos, mode);
            }
            // Players with a mode but no living slime this tick get their aura hidden. Their map
            // entry is kept.
            foreach (KeyValuePair<int, SecretModeType> kv in _activeModes)
            {
                if (!presentIds.Contains(kv.Key))
                    SecretModesVfx.EnsureInstance().SyncPlayerAura(kv.Key, Vec2.zero, 0);
            }
        }

        // Position the player had the given number of recorded sim frames ago. Returns the
        // oldest recorded position if the request is longer than the buffer.
        private Vec2 GetPositionAgo(int playerId, int framesAgo, Vec2 fallback)
        {
            List<Vec2> buf;
            if (_recentPositions.TryGetValue(playerId, out buf) && buf.Count > 0)
            {
                int idx = Math.Max(0, buf.Count - 1 - framesAgo);
                return buf[idx];
            }
            return fallback;
        }

        // GER: cancels enemy time stops (Za Warudo, TimeStop objects, King Crimson) and rewinds their casters.
        // Fast bodies within 6.2 units moving toward a GER player are pushed back with reversed velocity.
        // Platforms, smoke and bodies owned by the GER player are exempt.
        // A 'reverted' set prevents the same body from being pushed back twice.
        private void UpdateGerPassive(BoplFixedMath.Fix dt)
        {
            // GER ids are collected first, and the later steps call methods that can change mode
            // state.
            List<int> gerIds = null;
            foreach (KeyValuePair<int, SecretModeType> kv in _activeModes)
            {
                if (kv.Value == SecretModeType.GER)
                {
                    if (gerIds == null) gerIds = new List<int>(2);
                    gerIds.Add(kv.Key);
                }
            }
            if (gerIds == null)
                return;

            for (int gi = 0; gi < gerIds.Count; gi++)
            {
                int gerId = gerIds[gi];
                SlimeController gerSlime = VfxHelper.FindSlimeByPlayerId(gerId);
                if (!VfxHelper.IsSlimeValidAndAlive(gerSlime))
                    continue;

                Vec2 gerPos = VfxHelper.GetSlimePosition(gerSlime);

                // --- DIRECT ABILITY CANCELLATION (time stop, King Crimson) ---
                if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsZaWarudoActive &&
                    AnimePackManager.Instance.ZaWarudoCasterId >= 0 && AnimePackManager.Instance.ZaWarudoCasterId != gerId)
                {
                    int theWorldCasterId = AnimePackManager.Instance.ZaWarudoCasterId;
                    AnimePackManager.Instance.ForceCancelZaWarudoByGer();
                    RevertEnemyWithStaircase(theWorldCasterId, gerId);
                }

                // Searches the scene once per GER player per tick. A caster id of -1, when the
                // field is missing, is skipped.
                UnityEngine.Object[] timeStops = UnityEngine.Object.FindObjectsOfType(typeof(TimeStop));
                for (int i = 0; i < timeStops.Length; i++)
                {
                    TimeStop ts = timeStops[i] as TimeStop;
                    if (ts == null || ts.IsDestroyed) continue;
                    int casterId = TimeStopCasterIdField != null ? (int)TimeStopCasterIdField.GetValue(ts) : -1;
                    if (casterId < 0 || casterId == gerId)
                        continue;

                    // Found an active time-stop belonging to an enemy while GER is present! Cancel immediately.
                    try
                    {
                        // End runs before the object is destroyed. Exceptions are ignored so the
                        // rewind below still happens.
                        TimeStopEndMethod?.Invoke(ts, null);
                        Updater.DestroyFix(ts.gameObject);
                    }
                    catch {}
                    RevertEnemyWithStaircase(casterId, gerId);
                }

                if (JoJoPack2Manager.Instance != null)
                {
                    int kcCasterId = JoJoPack2Manager.Instance.FindEnemyKingCrimsonCaster(gerId);
                    if (kcCasterId >= 0)
                    {
                        JoJoPack2Manager.Instance.ForceCancelKingCrimsonByGer(kcCasterId);
                        RevertEnemyWithStaircase(kcCasterId, gerId);
                    }
                }

                // --- LIVE ARENA SWEEP: moving bodies ---
                BoplBody[] bodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();

                for (int i = 0; i < bodies.Length; i++)
                {
                    BoplBody body = bodies[i];
                    if (body == null || body.IsDestroyed) continue;
                    GameObject go = body.gameObject;
                    if (go == null || !go.activeInHierarchy) continue;

                    // ALL platforms are exempt
                    if (go.GetComponent<StickyRoundedRectangle>() != null) continue;
                    if (go.GetComponent<DPhysicsRoundedRect>() != null) continue;
                    if (go.GetComponent<FlammableSmoke>() != null) continue;

                    // This is the component's instance id, not the GameObject's, and it is the key
                    // stored in _gerRevertedBodyIds.
                    int goId = body.GetInstanceID();
                    if (_gerRevertedBodyIds.Contains(goId)) continue;

                    IPlayerIdHolder ownerHolder = go.GetComponent<IPlayerIdHolder>();
                    if (ownerHolder != null && ownerHolder.GetPlayerId() == gerId)
                        continue;

                    FixTransform ft = body.GetFixTransform();
                    if (ft == null || ft.IsDestroyed) continue;

                    // 6.2 unit trigger
                    if (SafeDist(gerPos, ft.position) > 6.2f) continue;

                    Vec2 velocity = VfxHelper.GetObjectVelocity(go);
                    // The speed is computed in float from the fixed-point velocity. Bodies slower
                    // than 4.5 units per second pass.
                    float speed = Mathf.Sqrt((float)velocity.x * (float)velocity.x + (float)velocity.y * (float)velocity.y);
                    if (speed < 4.5f) continue;

                    Vec2 dirToBody = SafeDir(ft.position, gerPos);
                    // The dot product of the unit velocity with the unit direction from body to
                    // player. It must be at least 0.3, which means heading toward the player
                    // within roughly 72 degrees.
                    float dotVel = ((float)velocity.x / speed) * (float)dirToBody.x + ((float)velocity.y / speed) * (float)dirToBody.y;
                    if (dotVel < 0.3f) continue;

                    // The body is marked before it is moved, so it can't be deflected again this
                    // round even if it turns back.
                    _gerRevertedBodyIds.Add(goId);
                    // The body moves 2.4 units back along the line away from the player, and its
                    // velocity is reversed at 85%. For example, (10,0) becomes (-8.5,0).
                    Vec2 backPos = ft.position - dirToBody * (BoplFixedMath.Fix)2.4;
                    Vec2 reversedVel = -velocity * (BoplFixedMath.Fix)0.85;
                    VfxHelper.SetObjectPositionAndVelocity(go, backPos, reversedVel);
                    SecretModesVfx.EnsureInstance().PlayGerRtzBurst(ft.position);
                    PlayGerRtzSoundThrottled(gerId, ft.position);
                }
            }
        }

        /// <summary>
        /// Sends the enemy back 52 recorded ticks, or to its oldest sample if the history is
        /// shorter, with zero velocity. The GER player earns the achievement each time.
        /// </summary>
        private void RevertEnemyWithStaircase(int enemyId, int gerId)
        {
            SlimeController victim = VfxHelper.FindSlimeByPlayerId(enemyId);
            if (!VfxHelper.IsSlimeValidAndAlive(victim))
                return;
            Vec2 cur = VfxHelper.GetSlimePosition(victim);
            Vec2 past = GetPositionAgo(enemyId, 52, cur);
            VfxHelper.TeleportSlime(victim, past, Vec2.zero, Vec2.zero);
            SecretModesVfx.EnsureInstance().PlayGerRtzStaircase(victim, cur, past);
            PlayGerRtzSoundThrottled(gerId, past);
            ModAchievements.TryUnlockForPlayer(gerId, "secret_requiem");
        }

        /// <summary>
        /// The first call starts a 0.45-second window. Later calls for the same GER player inside
        /// that window play nothing.
        /// </summary>
        private void PlayGerRtzSoundThrottled(int gerId, Vec2 pos)
        {
            if (_gerSfxCooldowns.ContainsKey(gerId)) return;
            _gerSfxCooldowns[gerId] = (BoplFixedMath.Fix)0.45;
            ModAssets.PlaySound(SecretModesAudio.GerRtz, new Vector3((float)pos.x, (float)pos.y, 0f), 1f);
        }

        // GER: returns true when the player's death is cancelled. Starts a 0.7 s grace period,
        // lifts the player back to safe ground after a water or black-hole death and rewinds the killer.
        public bool TryTriggerGerRtzOnDeath(PlayerCollision targetCol, int killerId)
        {
            if (targetCol == null || GameSessionHandler.HasGameEnded())
                return false;
            int targetId = targetCol.GetPlayerId();
            if (!IsGerActive(targetId))
                return false;

            if (_gerGraceTimers.ContainsKey(targetId))
                return true;

            ModAchievements.TryUnlockForPlayer(targetId, "secret_requiem");
            _gerGraceTimers[targetId] = (BoplFixedMath.Fix)0.7;

            SlimeController slimeGer = VfxHelper.FindSlimeByPlayerId(targetId);
            Vec2 gerPos = slimeGer != null ? VfxHelper.GetSlimePosition(slimeGer) : Vec2.zero;
            // The lift only happens when the slime exists and its current position counts as
            // water, out of bounds or inside a black hole. Other deaths just show a burst in
            // place.
            if (slimeGer != null && IsWaterOrBlackHoleDeath(targetId))
            {
                Vec2 waterSafe;
                Vec2 tele;
                // Prefers 1.8 units above the last safe ground. Without one, it uses the position
                // 45 ticks ago, or (0,8) if there is no history at all.
                if (_lastSafeGroundPos.TryGetValue(targetId, out waterSafe))
                    tele = waterSafe + new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)1.8);
                else
                    tele = GetPositionAgo(targetId, 45, new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)8d));

                VfxHelper.TeleportSlime(slimeGer, tele, Vec2.zero, new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)8d));
                SecretModesVfx.EnsureInstance().PlayGerRtzStaircase(slimeGer, gerPos, tele);
            }
            else
            {
                SecretModesVfx.EnsureInstance().PlayGerRtzBurst(gerPos);
            }

            // A real killer gets rewound, which plays the throttled sound itself. Self-kills and
            // unknown killers only play the sound.
            if (killerId >= 0 && killerId != targetId)
                RevertEnemyWithStaircase(killerId, targetId);
            else
                PlayGerRtzSoundThrottled(targetId, gerPos);

            return true;
        }

        /// <summary>
        /// True only while the player still has GER and the 0.7-second timer hasn't run out.
        /// </summary>
        public bool IsGerGraceActive(int playerId)
        {
            return IsGerActive(playerId) && _gerGraceTimers.ContainsKey(playerId);
        }

        /// <summary>
        /// Blocks every death of a WonderOfU player except water, out-of-bounds and black-hole
        /// deaths. A valid killer outside its cooldown is also struck with a calamity and given a
        /// 1.25-second cooldown.
        /// </summary>
        public bool ShouldBlockKillForWonderOfU(PlayerCollision targetCol, int killerId)
        {
            if (targetCol == null || GameSessionHandler.HasGameEnded())
                return false;
            int targetId = targetCol.GetPlayerId();
            if (!IsWonderOfUActive(targetId))
                return false;

            // Water and black-hole deaths are never blocked.
            if (IsWaterOrBlackHoleDeath(targetId))
                return false;

            if (killerId >= 0 && killerId != targetId && !_wouPursuerCooldowns.ContainsKey(killerId))
            {
                TriggerRandomCalamity(targetId, killerId, false);
                _wouPursuerCooldowns[killerId] = (BoplFixedMath.Fix)1.25;
            }
            return true;
        }

        /// <summary>
        /// Decides blocking only, with no calamity and no cooldown. Unlike
        /// ShouldBlockKillForWonderOfU, it doesn't check whether the game has ended.
        /// </summary>
        public bool ShouldBlockCollisionKillForWonderOfU(PlayerCollision targetCol)
        {
            if (targetCol == null)
                return false;
            int targetId = targetCol.GetPlayerId();
            if (!IsWonderOfUActive(targetId))
                return false;
            return !IsWaterOrBlackHoleDeath(targetId);
        }

        // Schedules an escalated calamity on a Black Sun caster shortly after it is requested,
        // if the caster is still alive by then.
        public void ScheduleBlackSunExitCalamity(int wouOwnerId, int blackSunCasterId)
        {
            // Ignored unless the owner has WonderOfU active when called and the caster is a valid,
            // different player.
            if (!IsWonderOfUActive(wouOwnerId) || blackSunCasterId < 0 || blackSunCasterId == wouOwnerId)
                return;

            _delayedBsCalamities.Add(new DelayedBlackSunCalamity
            {
                WouOwnerId = wouOwnerId,
                BlackSunCasterId = blackSunCasterId,
                Delay = (BoplFixedMath.Fix)0.22
            });
        }

        /// <summary>
        /// Walks backward so RemoveAt doesn't skip entries. Entries are class instances, so the
        /// Delay decrement is kept in the list.
        /// </summary>
        private void UpdateDelayedBlackSunCalamities(BoplFixedMath.Fix dt)
        {
            for (int i = _delayedBsCalamities.Count - 1; i >= 0; i--)
            {
                DelayedBlackSunCalamity d = _delayedBsCalamities[i];
                d.Delay -= dt;
                if (d.Delay <= BoplFixedMath.Fix.Zero)
                {
                    _delayedBsCalamities.RemoveAt(i);
                    SlimeController caster = VfxHelper.FindSlimeByPlayerId(d.BlackSunCasterId);
                    // Only the caster's survival is checked when the delay runs out. The owner's
                    // mode isn't checked again.
                    if (VfxHelper.IsSlimeValidAndAlive(caster))
                        TriggerRandomCalamity(d.WouOwnerId, d.BlackSunCasterId, true);
                }
            }
        }

        /// <summary>
        /// A pursuer triggers a calamity when it is within 7.2 units, when it is closing faster
        /// than 2.4 units per second within 13.5 units, or when it holds an ability button aimed at
        /// the owner within 25 units.
        /// </summary>
        private void UpdateWonderOfUPursuit(BoplFixedMath.Fix dt)
        {
            List<int> wouIds = null;
            foreach (KeyValuePair<int, SecretModeType> kv in _activeModes)
            {
                if (kv.Value == SecretModeType.WonderOfU)
                {
                    if (wouIds == null) wouIds = new List<int>(2);
                    wouIds.Add(kv.Key);
                }
            }
            if (wouIds == null)
                return;

            // Fetched once and shared by all WonderOfU owners this tick.
            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            PlayerHandler handler = PlayerHandler.Get();

            for (int wi = 0; wi < wouIds.Count; wi++)
            {
                int wouOwnerId = wouIds[wi];
                SlimeController wouSlime = VfxHelper.FindSlimeByPlayerId(wouOwnerId);
                if (!VfxHelper.IsSlimeValidAndAlive(wouSlime))
                    continue;
                Vec2 wouPos = VfxHelper.GetSlimePosition(wouSlime);

                for (int i = 0; i < slimes.Count; i++)
                {
                    SlimeController other = slimes[i];
                    if (other == null) continue;
                    int otherId = other.GetPlayerId();
                    // The cooldown is per pursuer and shared across owners, so with two owners a
                    // pursuer who triggers one is skipped for the other.
                    if (otherId == wouOwnerId || _wouPursuerCooldowns.ContainsKey(otherId)) continue;
                    if (!DimensionIsolation.AreInSameDimension(wouOwnerId, otherId)) continue;
                    // Ignore Black Sun casters.
                    if (AbilityPack4Manager.Instance != null && AbilityPack4Manager.Instance.IsBlackSunCaster(otherId))
                        continue;

                    Vec2 oPos = VfxHelper.GetSlimePosition(other);
                    float d = SafeDist(wouPos, oPos);
                    if (d > 25f) continue;

                    bool trigger = false;

                    if (d < 7.2f)
                    {
                        trigger = true;
                    }
                    else if (d < 13.5f)
                    {
                        PlayerBody body = VfxHelper.GetActivePlayerBody(other);
                        if (body != null)
                        {
                            Vec2 vel = body.selfImposedVelocity + body.externalVelocity;
                            Vec2 toW = SafeDir(oPos, wouPos);
                            // Closing speed is the sum of self-imposed and external velocity
                            // projected on the direction to the owner. For example, 3 units per
                            // second straight toward the owner triggers it.
                            if ((float)vel.x * (float)toW.x + (float)vel.y * (float)toW.y > 2.4f)
                                trigger = true;
                        }
                    }

                    if (!trigger && handler != null)
                    {
                        Player p = handler.GetPlayer(otherId);
                        if (p != null && (p.AbilityButtonIsDown(0) || p.AbilityButtonIsDown(1) || p.AbilityButtonIsDown(2)))
                        {
                            Vec2 aim = p.AimVector();
                            if (Vec2.SqrMagnitude(aim) > (BoplFixedMath.Fix)0.01)
                            {
                                Vec2 aimN = Vec2.NormalizedSafe(aim);
                                Vec2 toWN = SafeDir(oPos, wouPos);
                                // Needs any of ability buttons 0 to 2 held and the aim within
                                // about 28 degrees of the owner. Near-zero aims below 0.01 squared
                                // length are ignored.
                                if ((float)aimN.x * (float)toWN.x + (float)aimN.y * (float)toWN.y > 0.88f)
                                    trigger = true;
                            }
                        }
                    }

                    if (trigger)
                    {
                        // The cooldown is set before the calamity fires, so a failed calamity
                        // still uses up the 2.45 seconds.
                        _wouPursuerCooldowns[otherId] = (BoplFixedMath.Fix)2.45;
                        TriggerRandomCalamity(wouOwnerId, otherId, false);
                    }
                }
            }
        }

        /// <summary>
        /// A no-op if the pursuer isn't alive, otherwise the calamity sound always plays first.
        /// Escalated calls fire two arrows from opposite sides plus a sky wave. Other calls pick
        /// one effect at random.
        /// </summary>
        public void TriggerRandomCalamity(int wouOwnerId, int pursuerId, bool escalated)
        {
            SlimeController target = VfxHelper.FindSlimeByPlayerId(pursuerId);
            if (!VfxHelper.IsSlimeValidAndAlive(target))
                return;
            Vec2 tPos = VfxHelper.GetSlimePosition(target);
            ModAssets.PlaySound(SecretModesAudio.WouCalamity, new Vector3((float)tPos.x, (float)tPos.y, 0f), 1f);

            if (escalated)
            {
                SpawnCalamityArrow(wouOwnerId, target, new Vec2((BoplFixedMath.Fix)(-9.5), (BoplFixedMath.Fix)4.5));
                SpawnCalamityArrow(wouOwnerId, target, new Vec2((BoplFixedMath.Fix)9.5, (BoplFixedMath.Fix)4.5));
                SpawnCalamitySkyWave(wouOwnerId, pursuerId, tPos);
                return;
            }

            int which = Updater.RandomInt(0, 3);
            // A roll of 2 first tries to drop the platform under the pursuer. If that fails it
            // re-rolls between the other two choices, so an effect always fires.
            if (which == 2 && TryVanishPlatformUnder(wouOwnerId, tPos))
                return;
            if (which == 2) which = Updater.RandomInt(0, 2);

            if (which == 0)
            {
                // The arrow comes from 9.5 units left or right, at a height taken from
                // RandomInt(2, 8).
                int side = Updater.RandomInt(0, 2) == 0 ? -1 : 1;
                int dy = Updater.RandomInt(2, 8);
                SpawnCalamityArrow(wouOwnerId, target, new Vec2((BoplFixedMath.Fix)(side * 9.5), (BoplFixedMath.Fix)dy));
            }
            else
            {
                SpawnCalamitySkyWave(wouOwnerId, pursuerId, tPos);
            }
        }

        // Picks an arrow spawn offset whose line to the target is clear of platforms; otherwise
        // the one with the most clearance, pulled in before the first platform hit.
        private static Vec2 PickClearArrowSpawn(Vec2 targetPos, Vec2 preferredOffset)
        {
            DetPhysics phys = DetPhysics.Get();
            Vec2[] cands = new Vec2[]
            {
                preferredOffset,
                new Vec2(-preferredOffset.x, preferredOffset.y),
                new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)9.5),
                new Vec2((BoplFixedMath.Fix)(-8.5), (BoplFixedMath.Fix)6.5),
                new Vec2((BoplFixedMath.Fix)8.5, (BoplFixedMath.Fix)6.5),
                new Vec2((BoplFixedMath.Fix)(-8.5), BoplFixedMath.Fix.Zero),
                new Vec2((BoplFixedMath.Fix)8.5, BoplFixedMath.Fix.Zero)
            };
            // Without a physics instance the preferred offset is used unchecked.
            if (phys == null)
                return targetPos + preferredOffset;

            Vec2 best = targetPos + preferredOffset;
            // Starting below zero means the first candidate that hits is always recorded as the
            // best so far.
            float bestClearance = -1f;
            for (int i = 0; i < cands.Length; i++)
            {
                Vec2 off = cands[i];
                float dist = Mathf.Sqrt((float)off.x * (float)off.x + (float)off.y * (float)off.y);
                // Only an offset shorter than 1 unit is skipped, which can only be the preferred
                // one or its mirror.
                if (dist < 1f)
                    continue;
                Vec2 dir = new Vec2((BoplFixedMath.Fix)((float)off.x / dist), (BoplFixedMath.Fix)((float)off.y / dist));
                RaycastInformation hit = phys.RaycastToClosestRoundedRect(targetPos, dir, (BoplFixedMath.Fix)dist);
                if (!hit.HitSomething())
                    return targetPos + off;
                float stopAt = SafeDist(targetPos, hit.nearPos);
                if (stopAt > bestClearance)
                {
                    bestClearance = stopAt;
                    float safeDist = Mathf.Max(3.2f, stopAt - 1.2f);
                    best = targetPos + dir * (BoplFixedMath.Fix)safeDist;
                }
            }
            return best;
        }

        /// <summary>
        /// Aims at where the target will be 0.14 seconds ahead. For example, a target moving at
        /// (10,0) is led by 1.4 units. The arrow flies at 48 units per second.
        /// </summary>
        private void SpawnCalamityArrow(int wouOwnerId, SlimeController target, Vec2 preferredOffset)
        {
            Vec2 tgt = VfxHelper.GetSlimePosition(target);
            Vec2 vel = Vec2.zero;
            PlayerBody body = VfxHelper.GetActivePlayerBody(target);
            if (body != null)
                vel = body.selfImposedVelocity + body.externalVelocity;

            Vec2 spawn = PickClearArrowSpawn(tgt, preferredOffset);

            // Aims at the target's predicted position.
            Vec2 predicted = tgt + vel * (BoplFixedMath.Fix)0.14;
            Vec2 dir = SafeDir(spawn, predicted);

            SecretModesVfx.EnsureInstance().PlayCalamityPortal(spawn);

            int id = _nextArrowId++;
            _customArrows.Add(new CalamityCustomArrow
            {
                ArrowId = id,
                WouOwnerId = wouOwnerId,
                TargetId = target.GetPlayerId(),
                Pos = spawn,
                Dir = dir,
                Speed = (BoplFixedMath.Fix)48d,
                Life = BoplFixedMath.Fix.Zero,
                TrailTick = 0
            });
            SecretModesVfx.EnsureInstance().SyncCustomArrow(id, spawn, dir);
        }

        private void SpawnCalamitySkyWave(int wouOwnerId, int targetId, Vec2 targetPos)
        {
            // Starts 18 units above the target and falls at 44 units per second, so it reaches the
            // target's height in about 0.41 seconds if nothing stops it.
            Vec2 c = targetPos + new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)18d);
            SecretModesVfx.EnsureInstance().PlayCalamityPortal(c);

            int id = _nextWaveId++;
            _skyWaves.Add(new CalamitySkyWave
            {
                WaveId = id,
                WouOwnerId = wouOwnerId,
                TargetId = targetId,
                Pos = c,
                Vel = new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)(-44d)),
                Radius = (BoplFixedMath.Fix)3.3,
                Life = BoplFixedMath.Fix.Zero
            });
            SecretModesVfx.EnsureInstance().SyncSkyWave(id, c, 3.3f);
        }

        /// <summary>
        /// Never removes the last live platform, skips any platform within 2.4 units of the owner,
        /// and picks the one closest to the pursuer under 2.6 units. If nothing qualifies it
        /// returns false so the caller can pick another calamity.
        /// </summary>
        private bool TryVanishPlatformUnder(int wouOwnerId, Vec2 pursuerPos)
        {
            StickyRoundedRectangle[] rects = UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>();
            int alive = 0;
            for (int i = 0; i < rects.Length; i++)
            {
                StickyRoundedRectangle r = rects[i];
                if (r != null && !r.IsDestroyed && r.gameObject != null && r.gameObject.activeInHierarchy) alive++;
            }
            if (alive <= 1) return false;

            SlimeController ownerSlime = VfxHelper.FindSlimeByPlayerId(wouOwnerId);
            Vec2 ownerPos = ownerSlime != null ? VfxHelper.GetSlimePosition(ownerSlime) : new Vec2((BoplFixedMath.Fix)9999d, (BoplFixedMath.Fix)9999d);
            StickyRoundedRectangle best = null;
            float bestD = 2.6f;
            for (int i = 0; i < rects.Length; i++)
            {
                StickyRoundedRectangle r = rects[i];
                if (r == null || r.IsDestroyed) continue;
                GameObject go = r.gameObject;
                if (go == null || !go.activeInHierarchy) continue;
                // When the owner has no slime, this check is skipped and the 9999 placeholder
                // position is never used.
                if (ownerSlime != null && SafeDist(ownerPos, r.GetClosestPoint(ownerPos)) <= 2.4f) continue;
                float dist = SafeDist(pursuerPos, r.GetClosestPoint(pursuerPos));
                if (dist < bestD)
                {
                    bestD = dist;
                    best = r;
                }
            }
            if (best == null) return false;

            Vec2 platPos = new Vec2((BoplFixedMath.Fix)best.transform.position.x, (BoplFixedMath.Fix)best.transform.position.y);
            SpriteRenderer sr = best.GetSpriteRenderer();
            // The vanish effect is sized by the sprite's larger side, or 8 if there is no sprite
            // renderer.
            float sz = sr != null ? Mathf.Max(sr.bounds.size.x, sr.bounds.size.y) : 8f;

            // Attached players are dropped before the platform is destroyed. Exceptions are
            // ignored so destruction still goes ahead.
            try { best.DropAllAttachedPlayers(wouOwnerId, (BoplFixedMath.Fix)15d); } catch { }
            SecretModesVfx.EnsureInstance().PlayPlatformVanish(platPos, sz);

            List<SlimeController> all = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] == null || all[i].GetPlayerId() == wouOwnerId) continue;
                Vec2 victimPos = VfxHelper.GetSlimePosition(all[i]);
                Vec2 platClosest = best.GetClosestPoint(victimPos);
                // Non-owners within 3 units of the platform are reported to the achievement
                // tracker before it disappears.
                if (SafeDist(victimPos, platClosest) <= 3.0f)
                {
                    ModAchievements.NotifyWouPlatformTarget(wouOwnerId, all[i].GetPlayerId());
                }
            }

            Updater.DestroyFix(best.gameObject);
            return true;
        }

        /// <summary>
        /// Each wave steers sideways toward its target and moves down. It stops at the first
        /// non-owner slime in range or the first platform below it, or after 2 seconds, or once it
        /// falls below y = -30.
        /// </summary>
        private void UpdateCalamitySkyWaves(BoplFixedMath.Fix dt)
        {
            if (_skyWaves.Count == 0)
                return;
            DetPhysics phys = DetPhysics.Get();
            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();

            for (int i = _skyWaves.Count - 1; i >= 0; i--)
            {
                CalamitySkyWave w = _skyWaves[i];
                w.Life += dt;

                SlimeController tgt = VfxHelper.FindSlimeByPlayerId(w.TargetId);
                if (VfxHelper.IsSlimeValidAndAlive(tgt) && DimensionIsolation.AreInSameDimension(w.WouOwnerId, w.TargetId))
                {
                    float dx = (float)VfxHelper.GetSlimePosition(tgt).x - (float)w.Pos.x;
                    // Sideways speed is 2.2 times the horizontal gap, clamped to 12. For example,
                    // a gap of 3 gives 6.6, and a gap of 10 gives 22, clamped to 12. Once the
                    // target is gone, the last velocity is kept.
                    w.Vel = new Vec2((BoplFixedMath.Fix)Mathf.Clamp(dx * 2.2f, -12f, 12f), (BoplFixedMath.Fix)(-44d));
                }

                Vec2 step = w.Vel * dt;
                BoplFixedMath.Fix stepLen = Vec2.Magnitude(step);
                Vec2 wantTo = w.Pos + step;

                bool hit = false;
                // Any non-owner slime in the same dimension counts as a hit, not only the target,
                // when it lies within Radius of the next position.
                for (int s = 0; s < slimes.Count; s++)
                {
                    SlimeController other = slimes[s];
                    if (other == null) continue;
                    int oid = other.GetPlayerId();
                    if (oid == w.WouOwnerId || !DimensionIsolation.AreInSameDimension(w.WouOwnerId, oid)) continue;
                    if (SafeDist(wantTo, VfxHelper.GetSlimePosition(other)) <= (float)w.Radius)
                    {
                        hit = true;
                        break;
                    }
                }

                if (!hit && phys != null && stepLen > BoplFixedMath.Fix.Zero)
                {
                    // Rays straight down by the step length plus 0.8. A platform hit snaps the
                    // wave to the contact point and ends it there.
                    RaycastInformation r2 = phys.RaycastToClosestRoundedRect(w.Pos, new Vec2(BoplFixedMath.Fix.Zero, -BoplFixedMath.Fix.One), stepLen + (BoplFixedMath.Fix)0.8);
                    if (r2.HitSomething())
                    {
                        wantTo = r2.nearPos;
                        hit = true;
                    }
                }

                w.Pos = wantTo;
                SecretModesVfx.EnsureInstance().SyncSkyWave(w.WaveId, w.Pos, (float)w.Radius);

                if (hit || w.Life >= (BoplFixedMath.Fix)2d || w.Pos.y < (BoplFixedMath.Fix)(-30d))
                {
                    if (hit)
                    {
                        // Area blast at contact point: kill every non-owner slime close to the impact.
                        for (int s = 0; s < slimes.Count; s++)
                        {
                            SlimeController other = slimes[s];
                            if (other == null) continue;
                            int oid = other.GetPlayerId();
                            if (oid == w.WouOwnerId || !DimensionIsolation.AreInSameDimension(w.WouOwnerId, oid)) continue;
                            // The blast reaches Radius + 1.25, which is 4.55 units for the 3.3
                            // radius, and hits every qualifying slime, not just the one that was
                            // touched.
                            if (SafeDist(w.Pos, VfxHelper.GetSlimePosition(other)) <= (float)w.Radius + 1.25f)
                            {
                                PlayerCollision pc = other.GetActivePlayerCollision() ?? other.GetPlayerCollision();
                                if (pc != null && pc.killPlayer(w.WouOwnerId, true, false, default(CauseOfDeath)))
                                    ModAchievements.TryUnlockForPlayer(w.WouOwnerId, "secret_calamity");
                            }
                        }
                        // The explosion sound plays only on impact. A timeout or fall-out removes
                        // the wave silently.
                        AudioManager.Get()?.Play("explosion");
                    }
                    SecretModesVfx.EnsureInstance().RemoveSkyWave(w.WaveId, w.Pos, hit);
                    _skyWaves.RemoveAt(i);
                }
            }
        }

        private void UpdateCalamityCustomArrows(BoplFixedMath.Fix dt)
        {
            if (_customArrows.Count == 0)
                return;
            DetPhysics phys = DetPhysics.Get();
            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();

            for (int i = _customArrows.Count - 1; i >= 0; i--)
            {
                CalamityCustomArrow a = _customArrows[i];
                a.Life += dt;

                SlimeController tgt = VfxHelper.FindSlimeByPlayerId(a.TargetId);
                if (VfxHelper.IsSlimeValidAndAlive(tgt) && DimensionIsolation.AreInSameDimension(a.WouOwnerId, a.TargetId))
                {
                    Vec2 toTarget = SafeDir(a.Pos, VfxHelper.GetSlimePosition(tgt));
                    // Turns the heading toward the target by a factor of dt * 5.5. For example,
                    // with dt = 1/60 that is about 9% per tick, so the arrow curves rather than
                    // snapping.
                    Vec2 lerped = Vec2.Lerp(a.Dir, toTarget, dt * (BoplFixedMath.Fix)5.5);
                    if (Vec2.SqrMagnitude(lerped) > (BoplFixedMath.Fix)0.001)
                        a.Dir = Vec2.NormalizedSafe(lerped);
                }

                // At 48 units per second and dt = 1/60, each step is 0.8 units.
                Vec2 step = a.Dir * (a.Speed * dt);
                BoplFixedMath.Fix stepLen = Vec2.Magnitude(step);
                Vec2 wantTo = a.Pos + step;
                Vec2 mid = (a.Pos + wantTo) * (BoplFixedMath.Fix)0.5;

                bool destroy = false;
                for (int s = 0; s < slimes.Count; s++)
                {
                    SlimeController other = slimes[s];
                    if (other == null) continue;
                    int oid = other.GetPlayerId();
                    if (oid == a.WouOwnerId || !DimensionIsolation.AreInSameDimension(a.WouOwnerId, oid)) continue;
                    Vec2 o = VfxHelper.GetSlimePosition(other);
                    // Both the end point and the midpoint are tested against a 1.95-unit radius,
                    // so a fast step can't pass over a slime.
                    if (SafeDist(wantTo, o) <= 1.95f || SafeDist(mid, o) <= 1.95f)
                    {
                        PlayerCollision pc = other.GetActivePlayerCollision() ?? other.GetPlayerCollision();
                        if (pc != null && pc.killPlayer(a.WouOwnerId, true, false, default(CauseOfDeath)))
                            ModAchievements.TryUnlockForPlayer(a.WouOwnerId, "secret_calamity");
                        destroy = true;
                        break;
                    }
                }

                // Platform checks start after 0.08 seconds, so an arrow spawned near a platform
                // isn't destroyed as soon as it appears.
                if (!destroy && a.Life >= (BoplFixedMath.Fix)0.08 && phys != null && stepLen > BoplFixedMath.Fix.Zero)
                {
                    RaycastInformation r2 = phys.RaycastToClosestRoundedRect(a.Pos, a.Dir, stepLen + (BoplFixedMath.Fix)0.35);
                    if (r2.HitSomething())
                    {
                        wantTo = r2.nearPos;
                        destroy = true;
                    }
                }

                a.Pos = wantTo;
                SecretModesVfx.EnsureInstance().SyncCustomArrow(a.ArrowId, a.Pos, a.Dir);

                a.TrailTick++;
                // Trail particles spawn on every second tick.
                if (a.TrailTick % 2 == 0)
                    SecretModesVfx.EnsureInstance().SpawnArrowTrail(a.Pos);

                // An arrow lasts at most 1.8 seconds, about 86 units of travel at 48 units per
                // second.
                if (destroy || a.Life >= (BoplFixedMath.Fix)1.8)
                {
                    SecretModesVfx.EnsureInstance().RemoveCustomArrow(a.ArrowId, a.Pos);
                    _customArrows.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Treats a position as lethal terrain if it is within 0.85 units above the water line,
        /// outside the scene bounds, or inside any active black hole's reach.
        /// </summary>
        private bool IsWaterOrBlackHoleDeath(int playerId)
        {
            SlimeController slime = VfxHelper.FindSlimeByPlayerId(playerId);
            if (slime == null)
                return false;
            Vec2 pos = VfxHelper.GetSlimePosition(slime);

            BoplFixedMath.Fix waterLevel = GetCurrentWaterLevel();
            if (pos.y <= waterLevel + (BoplFixedMath.Fix)0.85)
                return true;

            if (SceneBoundsInBoundsMethod != null)
            {
                try
                {
                    bool inBounds = (bool)SceneBoundsInBoundsMethod.Invoke(null, new object[] { pos });
                    if (!inBounds) return true;
                }
                catch {}
            }

            UnityEngine.Object[] holes = UnityEngine.Object.FindObjectsOfType(typeof(BlackHole));
            for (int i = 0; i < holes.Length; i++)
            {
                BlackHole bh = holes[i] as BlackHole;
                if (bh == null || bh.IsDestroyed || bh.gameObject == null || !bh.gameObject.activeInHierarchy)
                    continue;

                FixTransform ft = bh.GetComponent<FixTransform>();
                if (ft == null || ft.IsDestroyed)
                    continue;

                // The reach is the larger of 3.8 and size * 1.55 + 2. For example, size 2 gives
                // 5.1 and size 1 gives 3.8. It defaults to 4.5 when the size can't be read as a
                // Fix.
                float holeRadius = 4.5f;
                if (BlackHoleTargetSizeField != null)
                {
                    object sizeVal = BlackHoleTargetSizeField.GetValue(bh);
                    if (sizeVal is BoplFixedMath.Fix bhSize)
                        holeRadius = Mathf.Max(3.8f, (float)bhSize * 1.55f + 2.0f);
                }

                if (SafeDist(pos, ft.position) <= holeRadius)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the cached KillZone height only inside the open range from -60 to -1. Otherwise it
        /// uses SceneBounds' static waterHeight, and -12 when neither is available.
        /// </summary>
        private BoplFixedMath.Fix GetCurrentWaterLevel()
        {
            if (!_killZoneSearched)
            {
                _killZoneSearched = true;
                _cachedKillZone = UnityEngine.Object.FindObjectOfType(typeof(KillZone)) as KillZone;
            }

            if (_cachedKillZone != null && KillZoneWaterHeightField != null)
            {
                float kzLevel = (float)KillZoneWaterHeightField.GetValue(_cachedKillZone);
                if (kzLevel < -1.0f && kzLevel > -60.0f)
                    return (BoplFixedMath.Fix)kzLevel;
            }

            if (SceneBoundsWaterHeightField != null)
            {
                object sbLevel = SceneBoundsWaterHeightField.GetValue(null);
                if (sbLevel is BoplFixedMath.Fix f) return f;
                if (sbLevel is float fl) return (BoplFixedMath.Fix)fl;
            }
            return (BoplFixedMath.Fix)(-12d);
        }

        /// <summary>
        /// Works in float, so distances are approximate and never affect the fixed-point simulation
        /// directly.
        /// </summary>
        private static float SafeDist(Vec2 a, Vec2 b)
        {
            float dx = (float)b.x - (float)a.x;
            float dy = (float)b.y - (float)a.y;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        private static Vec2 SafeDir(Vec2 from, Vec2 to)
        {
            float dx = (float)to.x - (float)from.x;
            float dy = (float)to.y - (float)from.y;
            float l = Mathf.Sqrt(dx * dx + dy * dy);
            // Returns Vec2.right for points less than 0.01 apart, so callers never get a zero
            // direction.
            if (l < 0.01f) return Vec2.right;
            return new Vec2((BoplFixedMath.Fix)(dx / l), (BoplFixedMath.Fix)(dy / l));
        }

        /// <summary>
        /// A mutable class rather than a struct, so updates made through the loop variable in
        /// UpdateCalamitySkyWaves are kept in _skyWaves.
        /// </summary>
        private class CalamitySkyWave
        {
            public int WaveId;
            public int WouOwnerId;
            public int TargetId;
            public Vec2 Pos;
            public Vec2 Vel;
            /// <summary>
            /// Hit distance for the next position, with 1.25 more added for the blast.
            /// </summary>
            public BoplFixedMath.Fix Radius;
            /// <summary>
            /// Seconds since spawn. The wave is removed at 2.
            /// </summary>
            public BoplFixedMath.Fix Life;
        }

        /// <summary>
        /// A mutable class, so UpdateCalamityCustomArrows changes Pos, Dir and Life in place.
        /// </summary>
        private class CalamityCustomArrow
        {
            public int ArrowId;
            public int WouOwnerId;
            public int TargetId;
            public Vec2 Pos;
            /// <summary>
            /// Unit heading, turned toward the target each tick and renormalised.
            /// </summary>
            public Vec2 Dir;
            public BoplFixedMath.Fix Speed;
            public BoplFixedMath.Fix Life;
            /// <summary>
            /// Counts ticks so trail particles spawn only on even counts.
            /// </summary>
            public int TrailTick;
        }

        private class DelayedBlackSunCalamity
        {
            public int WouOwnerId;
            public int BlackSunCasterId;
            /// <summary>
            /// Seconds left before the escalated calamity fires. It starts at 0.22.
            /// </summary>
            public BoplFixedMath.Fix Delay;
        }
    }
}
