/*
 * Runs the special-round system: it picks which mode (Classic or a special mode) each battle round
 * uses, keeps that choice in step across a Steam lobby, and saves the host's settings to disk.
 * Harmony patches on SteamManager, AudioManager and Updater call into SpecialRoundManager, and
 * every patch is gated by FeatureEnabled. On each simulation tick inside an active arena, the
 * first tick starts a round through BeginNextRound. That round comes from pending host state, a
 * forced mode, or the local rotation, and ActivateModeContext then builds the context and drives
 * the mode's OnRoundStart, OnSimTick, OnRoundEnd and OnCleanup hooks. The host broadcasts config
 * and per-round state over lobby chat, and other members apply these only when the sender is the
 * lobby owner. All of this state is static, and menus, level loads and lobby changes tear it down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using BoplFixedMath;
using BoplAnimePack;
using BoplAnimePack.SpecialRounds.Mercenaries;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.SpecialRounds
{
    /// <summary>
    /// Special Rounds v1（內建緊急開關 — 須在隊伍大廳 / 房主 UI 手動啟用）。
    /// 流程：隊伍大廳內於「特殊局設定」開啟開關、調經典比例/類型，再「開始比賽」進入實戰計入特殊輪。
    /// 設定 Steam 同步 [BAP_SR_CFG]:，輪態 [BAP_SR_STATE]: 快照。
    /// </summary>
    public static class SpecialRoundManager
    {
        /// <summary>
        /// Config payload is "enabled|gap|mask|seed" and state payload is
        /// "mode|roundInBlock|total|seed|seq". The request marker must match a whole chat message
        /// exactly; a non-host sends it on entering a lobby so the host re-sends its config.
        /// </summary>
        public const string CfgPrefix = "[BAP_SR_CFG]:";
        public const string StatePrefix = "[BAP_SR_STATE]:";
        public const string ReqPrefix = "[BAP_SR_REQ]";

        /// <summary>硬編碼總開關。預設關；關閉時不啟動 Special Rounds。</summary>
        public static bool FeatureEnabled;

        /// <summary>
        /// Null outside a running round, so ActiveMode then reports Classic and IsSpecialActive is
        /// false.
        /// </summary>
        public static SpecialRoundContext CurrentContext { get; private set; }
        public static SpecialRoundType ActiveMode => CurrentContext?.ActiveMode ?? SpecialRoundType.Classic;
        public static bool IsSpecialActive => ActiveMode != SpecialRoundType.Classic;

        /// <summary>
        /// One shared instance that is changed in place by the disk load, remote config messages
        /// and the config UI; only the reference is readonly.
        /// </summary>
        public static readonly SpecialRoundConfig Config = new SpecialRoundConfig();
        /// <summary>
        /// One implementation per mode type; registering the same ModeType again replaces the
        /// earlier instance, and that single instance is reused for every round of its type.
        /// </summary>
        private static readonly Dictionary<SpecialRoundType, ISpecialRoundMode> RegisteredModes = new Dictionary<SpecialRoundType, ISpecialRoundMode>();
        /// <summary>
        /// Reflected private lobby field; it may be null, and every user treats null as having no
        /// lobby.
        /// </summary>
        private static readonly FieldInfo SteamLobbyField = AccessTools.Field(typeof(SteamManager), "currentLobby");

        private static bool _initialized;
        private static string _configPath;

        #region Rotation Variables
        /// <summary>
        /// Special modes still to be drawn in the current cycle, taken from the front.
        /// </summary>
        private static readonly List<SpecialRoundType> _shuffleBag = new List<SpecialRoundType>(12);
        /// <summary>
        /// Last special mode picked by the rotation, used to avoid repeating it first in a freshly
        /// shuffled bag.
        /// </summary>
        private static SpecialRoundType _lastSpecialMode = SpecialRoundType.Classic;
        /// <summary>
        /// True while consecutive rounds play the same special mode in a block.
        /// </summary>
        private static bool _inSpecialBlock;
        private static SpecialRoundType _blockMode = SpecialRoundType.Classic;
        /// <summary>
        /// 1-based position within the current block or classic run.
        /// </summary>
        private static int _roundInBlock;
        private static int _totalRoundsInBlock;
        /// <summary>
        /// Classic rounds left before the next special pick.
        /// </summary>
        private static int _classicRemaining;
        /// <summary>
        /// Per-round counter mixed into the round seed and sent with state broadcasts; clients
        /// adopt the host's value.
        /// </summary>
        private static int _roundSeq;
        /// <summary>
        /// -1 means nothing is forced; BeginNextRound consumes the value for one round.
        /// </summary>
        private static int _forcedNextMode = -1;
        #endregion

        /// <summary>
        /// Set when a round begins in an arena and cleared on leaving the arena, menus, level load,
        /// lobby change or a new session handler.
        /// </summary>
        private static bool _roundStarted;
        /// <summary>
        /// Ensures OnRoundEnd fires only once per round even though the ended check repeats every
        /// tick.
        /// </summary>
        private static bool _roundEndedNotified;
        private static ISpecialRoundMode _activeModeInstance;

        // Sync state
        private static bool _hasPendingState;
        /// <summary>
        /// Host state received while not in battle; BeginNextRound uses it in place of the local
        /// rotation, and a newer message overwrites an older one.
        /// </summary>
        private static SpecialRoundType _pendingMode;
        private static int _pendingRound;
        private static int _pendingTotal;
        private static int _pendingSeed;
        private static int _pendingSeq;

        // Re-entry key for Classic→Menu→Classic (fresh GameSessionHandler per match)
        private static int _lastSessionHandlerId;
        /// <summary>
        /// Ticks since the round began, used to pace corner-pill refreshes.
        /// </summary>
        private static int _pillKeepAliveTick;

        /// <summary>
        /// Runs once. It loads the disk config, then forces the feature off, picks a seed,
        /// registers every mode and prepares the rotation and UI singletons.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (_initialized)
                return;

            // Set before the work, so a nested call during initialisation returns at once.
            _initialized = true;
            LoadConfigFromDisk();

            // v1 內建紅線：此 build 不使用外部後台開關，永遠關等房主點開
            Config.Enabled = false;
            Config.EnabledMask = 0;

            Config.MasterSeed = Environment.TickCount ^ Guid.NewGuid().GetHashCode();

            // Register all implemented modes (stubs can be empty)
            RegisterMode(new ModeKingOfBopls());
            RegisterMode(new ModeOnePocket());
            RegisterMode(new ModeChaos());
            RegisterMode(new ModeMercenaries());
            RegisterMode(new ModeConspiracy());
            RegisterMode(new ModeTickTockKQ());
            RegisterMode(new ModeTimeGlitch());
            RegisterMode(new ModeShadows());
            RegisterMode(new ModeAnimeMirror());
            RegisterMode(new ModeHunger());
            RegisterMode(new ModeOverdrive());
            RegisterMode(new ModeKingOfTheHill());

            // Done after loading so the first classic run uses the loaded ClassicGap.
            ResetRotation();
            SpecialRoundBannerUi.EnsureInstance();
            SpecialRoundConfigUi.EnsureInstance();
        }

        public static void RegisterMode(ISpecialRoundMode mode)
        {
            // Null is ignored.
            if (mode == null)
                return;
            RegisteredModes[mode.ModeType] = mode;
        }

        public static void ForceNextMode(SpecialRoundType mode)
        {
            // Stored as an int so -1 can mean unset; it takes precedence over the rotation and
            // applies even when Config.Enabled is false.
            _forcedNextMode = (int)mode;
        }

        /// <summary>誰能在本機渲染「可編輯」調整 UI（房主身份辨識，v1 先出本機視覺）。</summary>
        public static bool CanLocalEditConfig()
        {
            // Reuses the host check, so whenever the lobby or its owner cannot be identified,
            // editing is allowed.
            return IsLocalLobbyHost();
        }

        /// <summary>
        /// 目前是否有 Steam 大廳且本機玩家為 Owner（無大廳視為離線獨立，允許編輯）。
        /// </summary>
        public static bool IsLocalLobbyHost()
        {
            // Resolves the lobby by reflection. It returns true when there is no SteamManager or
            // lobby, the lobby Id is "0" or empty, the Owner is missing, or any step throws.
            // Otherwise it uses Owner.IsMe if that is a bool, and falls back to comparing the
            // Owner Id with the local Steam id.
            try
            {
                SteamManager sm = SteamManager.instance;
                if (sm == null || SteamLobbyField == null)
                    return true;
                object lobby = SteamLobbyField.GetValue(sm);
                if (lobby == null)
                    return true;

                PropertyInfo idProp = lobby.GetType().GetProperty("Id");
                if (idProp != null)
                {
                    object idVal = idProp.GetValue(lobby);
                    if (idVal != null && (idVal.ToString() == "0" || string.IsNullOrEmpty(idVal.ToString())))
                        return true;
                }

                PropertyInfo ownerProp = lobby.GetType().GetProperty("Owner");
                if (ownerProp == null)
                    return true; // 無法辨識 → 不鎖死體驗
                object owner = ownerProp.GetValue(lobby);
                if (owner == null)
                    return true;

                PropertyInfo isMe = owner.GetType().GetProperty("IsMe");
                if (isMe != null && isMe.PropertyType == typeof(bool))
                    return (bool)isMe.GetValue(owner);

                // fallback：比對自己的 SteamId 是否與 Owner.Id 相符（較舊 API 形態）
                string ownerId = owner.GetType().GetProperty("Id")?.GetValue(owner)?.ToString();
                string selfId = ModStats.GetLocalSteamId();
                // If either id is missing, control falls through to the final true.
                if (!string.IsNullOrEmpty(ownerId) && !string.IsNullOrEmpty(selfId))
                    return string.Equals(ownerId, selfId, StringComparison.Ordinal);
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Starts the rotation on a classic run. With ClassicGap 2, two Classic rounds (1/2, 2/2)
        /// come before the first special pick; with gap 0 a special is picked at once. Any pending
        /// host state is also dropped.
        /// </summary>
        public static void ResetRotation()
        {
            _shuffleBag.Clear();
            _lastSpecialMode = SpecialRoundType.Classic;
            _inSpecialBlock = false;
            _blockMode = SpecialRoundType.Classic;
            _roundInBlock = 0;
            // Kept at least 1 so a gap of 0 never shows a total of 0.
            _totalRoundsInBlock = Mathf.Max(1, Config.ClassicGap);
            _classicRemaining = Config.ClassicGap;
            _roundSeq = 0;
            _hasPendingState = false;
        }

        /// <summary>
        /// Ends any running mode and clears round flags. Only the host reseeds and restarts the
        /// rotation, so the next match begins a new cycle; other members keep their rotation and
        /// follow host state messages when these arrive.
        /// </summary>
        public static void OnEnteredMenus()
        {
            EnsureInitialized();
            CleanupCurrentMode();
            _roundStarted = false;
            _roundEndedNotified = false;
            CurrentContext = null;
            SpecialRoundBannerUi.HideCornerPill();

            if (IsLocalLobbyHost())
            {
                Config.MasterSeed = Environment.TickCount ^ Guid.NewGuid().GetHashCode();
                ResetRotation();
            }
        }

        /// <summary>
        /// Called for lobby create and enter (true) and for leave (false). It always tears down the
        /// round and resets the rotation. On entry the host picks a new seed and broadcasts, and a
        /// non-host asks the host for its config.
        /// </summary>
        public static void OnLobbyChanged(bool entered)
        {
            EnsureInitialized();
            CleanupCurrentMode();
            _roundStarted = false;
            _roundEndedNotified = false;
            CurrentContext = null;
            SpecialRoundBannerUi.HideCornerPill();
            ResetRotation();
            SpecialRoundConfigUi.MarkDirty();

            if (!entered)
                return;

            if (IsLocalLobbyHost())
            {
                Config.MasterSeed = Environment.TickCount ^ 0x5a17f3;
                BroadcastConfig();
            }
            else
            {
                SendLobbyChat(ReqPrefix);
            }
        }

        public static void OnLobbyMemberJoined()
        {
            // Only the host answers. The broadcast reaches every member, and each receiver
            // restarts its rotation through ApplyRemoteConfig.
            EnsureInitialized();
            if (IsLocalLobbyHost())
                BroadcastConfig();
        }

        /// <summary>
        /// Saves to disk whatever the role. Only the host then derives a seed from the tick count,
        /// mask and gap, resets the rotation and broadcasts; MasterSeed itself is never written to
        /// the file.
        /// </summary>
        public static void SaveAndBroadcastConfig()
        {
            SaveConfigToDisk();
            if (IsLocalLobbyHost())
            {
                Config.MasterSeed = Environment.TickCount ^ (Config.EnabledMask << 7) ^ (Config.ClassicGap << 15);
                ResetRotation();
                BroadcastConfig();
            }

            SpecialRoundConfigUi.MarkDirty();
        }

        private static void BroadcastConfig()
        {
            // Example: enabled, gap 3, mask 5 and seed 42 give "[BAP_SR_CFG]:1|3|5|42".
            SendLobbyChat($"{CfgPrefix}{(Config.Enabled ? 1 : 0)}|{Config.ClassicGap}|" +
                        $"{Config.EnabledMask}|{Config.MasterSeed}");
        }

        private static void BroadcastRoundState(SpecialRoundContext ctx, int seq)
        {
            // Example: mode 4 on round 2 of 3 with sequence 7 gives
            // "[BAP_SR_STATE]:4|2|3|<seed>|7".
            SendLobbyChat($"{StatePrefix}{(int)ctx.ActiveMode}|{ctx.RoundInBlock}|" +
                        $"{ctx.TotalRoundsInBlock}|{ctx.Seed}|{seq}");
        }

        /// <summary>設定/狀態同步：僅走遊戲自有 Steam 大廳聊天。</summary>
        public static bool HandleSteamChatMessage(object senderObj, string msg)
        {
            // Returns true for every message it recognises, and the chat prefix patch then skips
            // the game's own handler. Config and state messages are swallowed even when they are
            // ignored because the local player is host or the sender is not the owner. The exact
            // request check runs before the prefix checks, and anything else goes to the
            // Mercenaries mode's own channel.
            if (string.IsNullOrEmpty(msg))
                return false;

            if (string.Equals(msg, ReqPrefix, StringComparison.Ordinal))
            {
                if (IsLocalLobbyHost()) BroadcastConfig();
                return true;
            }
            if (msg.StartsWith(CfgPrefix, StringComparison.Ordinal))
            {
                if (!IsLocalLobbyHost() && IsFromLobbyHost(senderObj))
                    ApplyRemoteConfig(msg.Substring(CfgPrefix.Length));
                return true;
            }
            if (msg.StartsWith(StatePrefix, StringComparison.Ordinal))
            {
                if (!IsLocalLobbyHost() && IsFromLobbyHost(senderObj))
                    ApplyRemoteRoundState(msg.Substring(StatePrefix.Length));
                return true;
            }
            // 模式自家同步頻道
            if (ModeMercenaries.HandleSteamChatMessage(msg))
                return true;
            return false;
        }

        /// <summary>訊息發送者是否為目前大廳 Owner（無法辨識 Owner 時不鎖死）。</summary>
        private static bool IsFromLobbyHost(object senderObj)
        {
            // Compares the sender's reflected Id with the owner's. It returns true when the lobby
            // or owner id cannot be found or on any exception, but false when the owner is known
            // and the sender has no Id.
            try
            {
                SteamManager sm = SteamManager.instance;
                if (sm == null || SteamLobbyField == null)
                    return true;
                object lobby = SteamLobbyField.GetValue(sm);
                if (lobby == null)
                    return true;
                object owner = lobby.GetType().GetProperty("Owner")?.GetValue(lobby);
                string ownerId = owner?.GetType().GetProperty("Id")?.GetValue(owner)?.ToString();
                if (string.IsNullOrEmpty(ownerId))
                    return true;
                string senderId = senderObj?.GetType().GetProperty("Id")?.GetValue(senderObj)?.ToString();
                return string.Equals(ownerId, senderId, StringComparison.Ordinal);
            }
            catch
            {
                return true;
            }
        }

        private static void ApplyRemoteConfig(string data)
        {
            // Needs at least four fields, and extra fields are ignored. Each field is parsed on
            // its own, so a bad number keeps the old value. The gap is clamped to 0..30 (45
            // becomes 30), and the mask keeps only known mode bits.
            string[] p = data.Split('|');
            if (p.Length < 4)
                return;
            Config.Enabled = p[0] == "1";
            if (int.TryParse(p[1], out int gap))
                Config.ClassicGap = Mathf.Clamp(gap, 0, 30);
            if (int.TryParse(p[2], out int mask))
                Config.EnabledMask = mask & SpecialRoundCatalog.AllSpecialModesMask;
            if (int.TryParse(p[3], out int seed))
                Config.MasterSeed = seed;

            // Restarts the rotation and discards any pending round state so it matches the new
            // settings.
            ResetRotation();
            SpecialRoundConfigUi.MarkDirty();
        }

        private static void ApplyRemoteRoundState(string data)
        {
            // All five fields must parse or the whole message is dropped; an undefined mode number
            // becomes Classic.
            string[] p = data.Split('|');
            if (p.Length < 5)
                return;
            if (!int.TryParse(p[0], out int modeInt))
                return;
            if (!int.TryParse(p[1], out int rIdx))
                return;
            if (!int.TryParse(p[2], out int rTot))
                return;
            if (!int.TryParse(p[3], out int seed))
                return;
            if (!int.TryParse(p[4], out int seq))
                return;

            SpecialRoundType mode = Enum.IsDefined(typeof(SpecialRoundType), modeInt)
                ? (SpecialRoundType)modeInt : SpecialRoundType.Classic;

            // 已在打：同步即時套用（內容相同則略過）；否則留待下一局開場
            if (_roundStarted && CurrentContext != null && IsInBattleArena())
            {
                _roundSeq = seq;
                if (CurrentContext.ActiveMode == mode && CurrentContext.Seed == seed
                    && CurrentContext.RoundInBlock == rIdx && CurrentContext.TotalRoundsInBlock == rTot)
                    return;
                ActivateModeContext(mode, rIdx, rTot, seed, GetArenaPlayerCount());
                return;
            }

            // Otherwise the state waits for the next round start, and only the latest message is
            // kept.
            _hasPendingState = true;
            _pendingMode = mode;
            _pendingRound = rIdx;
            _pendingTotal = rTot;
            _pendingSeed = seed;
            _pendingSeq = seq;
        }

        /// <summary>
        /// An active arena with at least one player.
        /// </summary>
        private static bool IsInBattleArena()
        {
            if (!SpecialRoundHelpers.IsInActiveBattleArena(out GameSessionHandler _))
                return false;
            List<Player> list = PlayerHandler.Get()?.PlayerList();
            return list != null && list.Count > 0;
        }

        /// <summary>
        /// Runs before each level load. It clears the arena probe, ends the mode and resets the
        /// round flags and session id so the first arena tick starts a fresh round; pending host
        /// state survives.
        /// </summary>
        public static void OnPreLevelLoad()
        {
            SpecialRoundHelpers.InvalidateArenaProbe();
            EnsureInitialized();
            CleanupCurrentMode();
            _roundStarted = false;
            _roundEndedNotified = false;
            _lastSessionHandlerId = 0;
            _pillKeepAliveTick = 0;
            CurrentContext = null;
            SpecialRoundBannerUi.HideCornerPill();
        }

        /// <summary>
        /// Runs after each game simulation tick. Each step depends on the one before it: it tears
        /// down when out of the arena, resets on a new session handler, reports the end of the game
        /// once, starts a round, refreshes the pill, and then ticks the mode.
        /// </summary>
        public static void OnTickSimulation(Fix dt)
        {
            if (!FeatureEnabled)
                return;

            if (!SpecialRoundHelpers.IsInActiveBattleArena(out GameSessionHandler sess) || sess == null)
            {
                // Teardown happens only once on leaving the arena; later ticks just return.
                if (_roundStarted || CurrentContext != null)
                {
                    CleanupCurrentMode();
                    _roundStarted = false;
                    _roundEndedNotified = false;
                    _lastSessionHandlerId = 0;
                    CurrentContext = null;
                    SpecialRoundBannerUi.HideCornerPill();
                }
                return;
            }

            List<Player> list = PlayerHandler.Get()?.PlayerList();
            // Waits without starting a round until players exist.
            if (list == null || list.Count == 0)
                return;

            int currentId = sess.GetInstanceID();

            // Detect new game session (Steam room refreshed + proper session)
            if (_roundStarted && _lastSessionHandlerId != 0 && _lastSessionHandlerId != currentId)
            {
                CleanupCurrentMode();
                _roundStarted = false;
                _roundEndedNotified = false;
                CurrentContext = null;
            }

            if (GameSessionHandler.HasGameEnded())
            {
                // OnRoundEnd fires once, and later ticks return here, so the mode stops ticking
                // while its context stays until teardown.
                if (_roundStarted && !_roundEndedNotified)
                {
                    _roundEndedNotified = true;
                    try { _activeModeInstance?.OnRoundEnd(CurrentContext); }
                    catch (Exception e) { Plugin.Log?.LogError("[SpecialRounds] OnRoundEnd: " + e); }
                }
                return;
            }

            if (!_roundStarted)
            {
                _roundStarted = true;
                _roundEndedNotified = false;
                _lastSessionHandlerId = currentId;
                _pillKeepAliveTick = 0;
                BeginNextRound();
            }

            // 圓角標籤：模擬 tick 裡低頻刷新（每 30 tick）才補回被洗掉的顯示。
            if (CurrentContext != null)
            {
                _pillKeepAliveTick++;
                // Refreshes on ticks 1, 30, 60 and so on.
                if (_pillKeepAliveTick == 1 || _pillKeepAliveTick % 30 == 0)
                    SpecialRoundBannerUi.UpdateCornerPill(CurrentContext.ActiveMode, CurrentContext.RoundInBlock, CurrentContext.TotalRoundsInBlock, true);
            }

            // A zero or negative step does not tick the mode.
            if (_activeModeInstance != null && CurrentContext != null && dt > Fix.Zero)
            {
                try { _activeModeInstance.OnSimTick(CurrentContext, dt); }
                catch (Exception e) { Plugin.Log?.LogError("[SpecialRounds] OnSimTick: " + e); }
            }
        }

        private static void BeginNextRound()
        {
            int playerCount = GetArenaPlayerCount();

            // Pending host state wins and is consumed. It adopts the host's sequence and returns
            // before the broadcast, so only the host announces rounds.
            if (_hasPendingState)
            {
                _hasPendingState = false;
                _roundSeq = _pendingSeq;
                ActivateModeContext(_pendingMode, _pendingRound, _pendingTotal, _pendingSeed, playerCount);
                return;
            }

            // Incremented before seeding, so the first round after a reset uses sequence 1.
            _roundSeq++;
            int seed = ComputeRoundSeed(Config.MasterSeed, _roundSeq);

            SpecialRoundType mode;
            int rIdx, rTot;

            if (_forcedNextMode >= 0)
            {
                mode = (SpecialRoundType)_forcedNextMode;
                _forcedNextMode = -1;
                // A forced Classic opens a classic run at round 1; with gap 3 this round shows 1/3
                // and two classic rounds remain. A forced special opens a block at round 1 but
                // leaves _lastSpecialMode unchanged.
                if (mode == SpecialRoundType.Classic)
                {
                    _inSpecialBlock = false;
                    _blockMode = SpecialRoundType.Classic;
                    _roundInBlock = 1;
                    _totalRoundsInBlock = Mathf.Max(1, Config.ClassicGap);
                    _classicRemaining = Mathf.Max(0, Config.ClassicGap - 1);
                }
                else
                {
                    _inSpecialBlock = true;
                    _blockMode = mode;
                    _roundInBlock = 1;
                    _totalRoundsInBlock = GetBlockLength(mode, playerCount);
                }
                rIdx = _roundInBlock;
                rTot = _totalRoundsInBlock;
            }
            else
            {
                AdvanceRotationDeterministic(playerCount, seed, out mode, out rIdx, out rTot);
            }

            ActivateModeContext(mode, rIdx, rTot, seed, playerCount);

            if (IsLocalLobbyHost() && CurrentContext != null)
                BroadcastRoundState(CurrentContext, _roundSeq);
        }

        /// <summary>
        /// When disabled it returns Classic 1/1 without touching the rotation state. Otherwise it
        /// continues a block, then runs the classic gap, then picks a new mode, using only its
        /// state, the config, the player count and the seed. With gap 2 and a 3-round block of mode
        /// X the order is X 1/3, X 2/3, X 3/3, Classic 1/2, Classic 2/2, then the next pick.
        /// </summary>
        private static void AdvanceRotationDeterministic(int playerCount, int seed, out SpecialRoundType mode, out int rIdx, out int rTot)
        {
            if (!Config.Enabled)
            {
                mode = SpecialRoundType.Classic;
                rIdx = 1;
                rTot = 1;
                return;
            }

            if (_inSpecialBlock && _roundInBlock < _totalRoundsInBlock)
            {
                _roundInBlock++;
                mode = _blockMode;
                rIdx = _roundInBlock;
                rTot = _totalRoundsInBlock;
                return;
            }

            // The block has just finished, so the classic gap is reloaded.
            if (_inSpecialBlock)
            {
                _inSpecialBlock = false;
                _classicRemaining = Config.ClassicGap;
            }

            if (_classicRemaining > 0)
            {
                int total = Mathf.Max(1, Config.ClassicGap);
                // With total 3 this yields 1, 2 and 3 as the remaining count falls from 3 to 1.
                int idx = total - _classicRemaining + 1;
                _classicRemaining--;
                mode = SpecialRoundType.Classic;
                rIdx = idx;
                rTot = total;
                return;
            }

            var next = PickNextEligibleMode(playerCount, seed);
            // With no eligible mode this gives Classic 1/1 without a block, and the next round
            // tries to pick again because the classic count stays at 0.
            if (next == SpecialRoundType.Classic)
            {
                mode = SpecialRoundType.Classic;
                rIdx = 1;
                rTot = 1;
                return;
            }

            _inSpecialBlock = true;
            _blockMode = next;
            _lastSpecialMode = next;
            _roundInBlock = 1;
            _totalRoundsInBlock = GetBlockLength(next, playerCount);

            mode = next;
            rIdx = _roundInBlock;
            rTot = _totalRoundsInBlock;
        }

        /// <summary>
        /// Eligible modes are those enabled in the config whose MinPlayers is met, in catalog
        /// order. The bag drops modes that are no longer eligible, but newly eligible ones join
        /// only when it refills. Each refill holds every eligible mode once, in a seed-driven
        /// shuffle.
        /// </summary>
        private static SpecialRoundType PickNextEligibleMode(int playerCount, int seed)
        {
            List<SpecialRoundType> eligible = new List<SpecialRoundType>(12);
            for (int i = 0; i < SpecialRoundCatalog.SpecialModes.Length; i++)
            {
                var m = SpecialRoundCatalog.SpecialModes[i];
                if (!Config.IsModeEnabled(m))
                    continue;
                var meta = SpecialRoundCatalog.GetMeta(m);
                if (playerCount >= meta.MinPlayers)
                    eligible.Add(m);
            }

            if (eligible.Count == 0)
                return SpecialRoundType.Classic;

            for (int i = _shuffleBag.Count - 1; i >= 0; i--)
            {
                if (!eligible.Contains(_shuffleBag[i]))
                    _shuffleBag.RemoveAt(i);
            }

            if (_shuffleBag.Count == 0)
            {
                _shuffleBag.AddRange(eligible);

                DeterministicRng bagRng = new DeterministicRng(seed ^ 0x2f6e2b1);
                bagRng.Shuffle(_shuffleBag);

                // Swaps the first entry with the last so a new bag does not repeat the previous
                // special mode when it has at least two entries.
                if (_shuffleBag.Count > 1 && _shuffleBag[0] == _lastSpecialMode)
                {
                    var tmp = _shuffleBag[0];
                    _shuffleBag[0] = _shuffleBag[_shuffleBag.Count - 1];
                    _shuffleBag[_shuffleBag.Count - 1] = tmp;
                }
            }

            var mode = _shuffleBag[0];
            _shuffleBag.RemoveAt(0);
            return mode;
        }
/// <summary>
/// King of Bopls runs one round per player within 3..4, so 2 players give 3 rounds and 5 give 4;
/// every other mode uses the catalog default.
/// </summary>
private static int GetBlockLength(SpecialRoundType mode, int playerCount)
        {
            switch (mode)
            {
                case SpecialRoundType.KingOfBopls:
                    return Mathf.Clamp(playerCount, 3, 4);
                default:
                    return SpecialRoundCatalog.GetMeta(mode).DefaultRounds;
            }
        }

        private static void ActivateModeContext(SpecialRoundType mode, int rIdx, int rTot, int seed, int playerCount)
        {
            // Ends the previous mode first so only one implementation is active.
            CleanupCurrentMode();

            CurrentContext = new SpecialRoundContext
            {
                ActiveMode = mode,
                RoundInBlock = rIdx,
                TotalRoundsInBlock = rTot,
                Seed = seed,
                PlayerCount = playerCount,
                Rng = new DeterministicRng(seed)
            };

            // Applied for every mode, Classic included.
            SpecialRoundHelpers.ApplySuddenDeathSeconds(SpecialRoundCatalog.GetMeta(mode).SuddenDeathSeconds);
            // False only for Classic with the feature disabled; the banner shows only on the first
            // round of an active block or run, while the pill is updated every time.
            bool active = Config.Enabled || mode != SpecialRoundType.Classic;
            if (active && rIdx == 1)
                SpecialRoundBannerUi.ShowRoundBanner(mode, rIdx, rTot, false);
            SpecialRoundBannerUi.UpdateCornerPill(mode, rIdx, rTot, active);

            // An unregistered mode still gets a context but no implementation. If OnRoundStart
            // throws, the error is logged and the instance stays set, so it keeps receiving ticks.
            if (RegisteredModes.TryGetValue(mode, out ISpecialRoundMode impl))
            {
                _activeModeInstance = impl;
                try
                {
                    _activeModeInstance.OnRoundStart(CurrentContext);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogError("[SpecialRounds] OnRoundStart: " + e);
                }
            }
        }

        private static void CleanupCurrentMode()
        {
            if (_activeModeInstance != null)
            {
                // Failures are ignored and the instance is cleared either way.
                try { _activeModeInstance.OnCleanup(); } catch { }
                _activeModeInstance = null;
            }
        }

        private static int GetArenaPlayerCount()
        {
            List<Player> list = PlayerHandler.Get()?.PlayerList();
            // Falls back to 2 when no players are listed.
            return list != null && list.Count > 0 ? list.Count : 2;
        }

        private static int ComputeRoundSeed(int masterSeed, int seq)
        {
            // Multiplication binds tighter than xor, so this is (masterSeed*397) ^ (seq*7919), and
            // overflow wraps in the default unchecked context. A zero result is replaced so the
            // seed is never 0.
            int v = masterSeed * 397 ^ seq * 7919;
            v = v ^ (v >> 16);
            v *= 0x45d9f3b;
            v = v ^ (v >> 16);
            return v == 0 ? 1337 : v;
        }

        internal static void SendLobbyChat(string payload)
        {
            // Calls SendChatString on the lobby by reflection and does nothing when there is no
            // lobby or the call fails.
            try
            {
                SteamManager sm = SteamManager.instance;
                if (sm == null || SteamLobbyField == null)
                    return;
                object lobby = SteamLobbyField.GetValue(sm);
                if (lobby == null)
                    return;
                var sendMethod = AccessTools.Method(lobby.GetType(), "SendChatString", new[] { typeof(string) });
                sendMethod?.Invoke(lobby, new object[] { payload });
            }
            catch { }
        }

        #region Config persistence
        private static void EnsureConfigPath()
        {
            // Cached after the first call; the path is a "save" folder next to the plugin
            // assembly, created when missing.
            if (!string.IsNullOrEmpty(_configPath))
                return;
            string saveDir = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".",
                "save");
            if (!Directory.Exists(saveDir))
                Directory.CreateDirectory(saveDir);
            _configPath = Path.Combine(saveDir, "special_rounds.cfg");
        }

        /// <summary>
        /// Reads key=value lines and skips blanks and "#" lines. It splits at the first "=", skips
        /// lines beginning with "=", and ignores unknown keys. An exception abandons the remaining
        /// lines but keeps values already applied.
        /// </summary>
        private static void LoadConfigFromDisk()
        {
            try
            {
                EnsureConfigPath();
                if (!File.Exists(_configPath))
                    return;
                string[] lines = File.ReadAllLines(_configPath, Encoding.UTF8);

                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i]?.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal))
                        continue;
                    int eq = line.IndexOf('=');
                    if (eq <= 0)
                        continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "enabled":
                        // Only "1" enables; any other text disables.
                        Config.Enabled = val == "1";
                        break;
                    case "classic_gap":
                        if (int.TryParse(val, out int gap))
                            Config.ClassicGap = Mathf.Clamp(gap, 0, 30);
                        break;
                    case "enabled_mask":
                        if (int.TryParse(val, out int mask))
                            Config.EnabledMask = mask & SpecialRoundCatalog.AllSpecialModesMask;
                        break;
                }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites the whole file with three keys; write errors are ignored.
        /// </summary>
        private static void SaveConfigToDisk()
        {
            try
            {
                EnsureConfigPath();

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# BoplAnimePack Special Rounds Config");
                sb.AppendLine("enabled=" + (Config.Enabled ? "1" : "0"));
                sb.AppendLine("classic_gap=" + Config.ClassicGap);
                sb.AppendLine("enabled_mask=" + Config.EnabledMask);
                File.WriteAllText(_configPath, sb.ToString(), Encoding.UTF8);
            }
            catch
            {
            }
        }
        #endregion
    }

    /// <summary>
    /// Every hook checks FeatureEnabled, so with it off the lobby flow is left unchanged.
    /// </summary>
    [HarmonyPatch(typeof(SteamManager))]
    static class Patch_SpecialRounds_Steam
    {
        [HarmonyPatch(nameof(SteamManager.Awake))]
        [HarmonyPostfix]
        static void PostAwake()
        {
            if (SpecialRoundManager.FeatureEnabled)
                SpecialRoundManager.EnsureInitialized();
        }

        [HarmonyPatch(nameof(SteamManager.OnChatMessageCallback))]
        [HarmonyPrefix]
        static bool PreChat(object sender, string msg)
        {
            if (!SpecialRoundManager.FeatureEnabled)
                return true;

            // Returning false skips the game's chat handler, so messages recognised by the manager
            // never reach it.
            return !SpecialRoundManager.HandleSteamChatMessage(sender, msg);
        }

        [HarmonyPatch(nameof(SteamManager.OnLobbyCreatedCallback))]
        [HarmonyPostfix]
        static void PostCreated()
        {
            // Creating a lobby and entering one are handled alike, so a host creating a lobby
            // broadcasts its config right away.
            if (SpecialRoundManager.FeatureEnabled)
                SpecialRoundManager.OnLobbyChanged(true);
        }

        [HarmonyPatch(nameof(SteamManager.OnLobbyEnteredCallback))]
        [HarmonyPostfix]
        static void PostEntered()
        {
            if (SpecialRoundManager.FeatureEnabled)
                SpecialRoundManager.OnLobbyChanged(true);
        }

        [HarmonyPatch(nameof(SteamManager.OnLobbyMemberJoinedCallback))]
        [HarmonyPostfix]
        static void PostJoined()
        {
            if (SpecialRoundManager.FeatureEnabled)
                SpecialRoundManager.OnLobbyMemberJoined();
        }

        [HarmonyPatch(nameof(SteamManager.LeaveLobby))]
        [HarmonyPostfix]
        static void PostLeave()
        {
            if (SpecialRoundManager.FeatureEnabled)
                SpecialRoundManager.OnLobbyChanged(false);
        }
    }

    [HarmonyPatch(typeof(AudioManager), nameof(AudioManager.OnEnteredMenus))]
    static class Patch_SpecialRounds_Menus
    {
        static void Postfix()
        {
            if (SpecialRoundManager.FeatureEnabled)
            {
                SpecialRoundManager.OnEnteredMenus();
                return;
            }
            // Even with the feature off, the pill is hidden on returning to menus.
            SpecialRoundBannerUi.HideCornerPill();
        }
    }

    [HarmonyPatch(typeof(Updater))]
    static class Patch_SpecialRounds_Updater
    {
        [HarmonyPatch("PreLevelLoad")]
        [HarmonyPrefix]
        static void PreLevelLoad()
        {
            // Runs as a prefix so round state is cleared before the new level starts loading.
            if (SpecialRoundManager.FeatureEnabled)
                SpecialRoundManager.OnPreLevelLoad();
            else
                SpecialRoundBannerUi.HideCornerPill();
        }

        [HarmonyPatch(nameof(Updater.TickSimulation))]
        [HarmonyPostfix]
        static void PostTick(Fix deltaTime)
        {
            // Postfix, so modes tick after the game's own simulation step.
            if (SpecialRoundManager.FeatureEnabled)
                SpecialRoundManager.OnTickSimulation(deltaTime);
        }
    }
}
