/*
 * Adds computer-controlled players to a local match and drives their input on every simulation
 * tick. Per-slot settings live in Configs, and they persist between matches.
 * OnLocalGameSessionInit turns each enabled slot into a new Player appended to the player list,
 * and records a BotRuntime keyed by that player's id. OnTickSimulation then fills each runtime's
 * BotVirtualInput, from the keyboard and mouse during takeover or from UpdateBotBrain otherwise,
 * and pushes it into the Player through ForceSetInputProfile. OnPreLevelLoad resets per-round
 * timers, OnEnteredMenus discards every runtime and cache, and game internals are reached through
 * reflection handles resolved once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using BoplAnimePack.Abilities;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BoplAnimePack.Bots
{
    public static class BotManager
    {
        /// <summary>
        /// Upper bound on bot slots. Configs has exactly this many entries, and every slot loop
        /// runs from 0 to MaxBots - 1.
        /// </summary>
        public const int MaxBots = 3;

        /// <summary>
        /// Slot index 0..2 here is what BotRuntime.SlotIndex and SelectedBotSlot refer to. These
        /// objects are shared with the match, so ToggleFreezeAllBots writes its mode changes
        /// straight into them.
        /// </summary>
        public static readonly BotSlotConfig[] Configs =
        {
            new BotSlotConfig { Enabled = false, ColorIndex = 1, Mode = BotBehaviorMode.CombatAI },
            new BotSlotConfig { Enabled = false, ColorIndex = 2, Mode = BotBehaviorMode.CombatAI },
            new BotSlotConfig { Enabled = false, ColorIndex = 3, Mode = BotBehaviorMode.CombatAI }
        };

        /// <summary>
        /// Holds a slot index, not a player id. GetSelectedBotPlayerId maps it to the bot currently
        /// in the match.
        /// </summary>
        public static int SelectedBotSlot { get; set; } = 0;
        /// <summary>
        /// -1 means no takeover. While it holds a bot's player id, that bot reads the keyboard and
        /// mouse, and the human player is given the cleared _frozenHumanInput instead.
        /// </summary>
        public static int ControlledBotPlayerId { get; private set; } = -1;
        /// <summary>
        /// True while ToggleFreezeAllBots has forced every bot to Dummy. The reset paths call the
        /// toggle once more before clearing, so the saved modes are written back into Configs.
        /// </summary>
        public static bool FreezeAllDummyToggle { get; private set; } = false;

        /// <summary>
        /// Counts enabled slot configurations, not bots actually present in the match.
        /// </summary>
        public static int EnabledBotCount
        {
            get
            {
                int c = 0;
                for (int i = 0; i < MaxBots; i++) if (Configs[i].Enabled) c++;
                return c;
            }
        }

        // =============================================================
        // REFLECTION HANDLES
        // =============================================================
        private static readonly FieldInfo CshSelfRefField = AccessTools.Field(typeof(CharacterSelectHandler), "selfRef");
        /// <summary>
        /// The online handler's static selfRef being non-null is what separates an online lobby
        /// from a local one in IsInLocalLobby and IsOnlineSession.
        /// </summary>
        private static readonly FieldInfo CshOnlineSelfRefField = AccessTools.Field(typeof(CharacterSelectHandler_online), "selfRef");
        private static readonly FieldInfo CshBoxesField = AccessTools.Field(typeof(CharacterSelectHandler), "characterSelectBoxes");
        private static readonly FieldInfo CshStartAvailField = AccessTools.Field(typeof(CharacterSelectHandler), "startButtonAvailable");
        private static readonly FieldInfo CshPlayerColorsField = AccessTools.Field(typeof(CharacterSelectHandler), "playerColors");
        private static readonly FieldInfo CshStartBorderField = AccessTools.Field(typeof(CharacterSelectHandler), "startBorder");
        private static readonly FieldInfo CshOrangeField = AccessTools.Field(typeof(CharacterSelectHandler), "orange");
        /// <summary>
        /// Every handle below is used through ?. or a null check, so a member that cannot be
        /// resolved makes the dependent feature do nothing instead of throwing.
        /// </summary>
        private static readonly MethodInfo CshTryStartInnerMethod = AccessTools.Method(typeof(CharacterSelectHandler), "TryStartGame_inner");

        private static readonly FieldInfo CsbMenuStateField = AccessTools.Field(typeof(CharacterSelectBox), "menuState");
        private static readonly FieldInfo CsbPlayerInitField = AccessTools.Field(typeof(CharacterSelectBox), "playerInit");

        private static readonly PropertyInfo SteamAbilityIconsProp = AccessTools.Property(typeof(SteamManager), "abilityIcons");
        /// <summary>
        /// The PlayerColors indexer is fetched as its get_Item(int) accessor so
        /// ResolvePlayerColorMaterial can call it through reflection.
        /// </summary>
        private static readonly MethodInfo PlayerColorsGetItemMethod = AccessTools.Method(typeof(PlayerColors), "get_Item", new Type[] { typeof(int) });

        private static readonly FieldInfo SlimeAbilitiesField = AccessTools.Field(typeof(SlimeController), "abilities");
        /// <summary>
        /// Backs IsSlotReady. Every casting decision asks it whether a slot can fire right now.
        /// </summary>
        private static readonly MethodInfo SlimeIsCastableMethod = AccessTools.Method(typeof(SlimeController), "isAbilityCastable", new Type[] { typeof(int) });

        /// <summary>
        /// Membership in this map is what makes a player a bot. Keys are player ids, and it is
        /// rebuilt by OnLocalGameSessionInit and emptied by OnEnteredMenus.
        /// </summary>
        private static readonly Dictionary<int, BotRuntime> _botsByPlayerId = new Dictionary<int, BotRuntime>();
        /// <summary>
        /// Handed out for the human player during takeover. Its buttons are cleared every tick, so
        /// the human's slime stands idle while the keyboard drives the bot.
        /// </summary>
        private static readonly BotVirtualInput _frozenHumanInput = new BotVirtualInput();
        /// <summary>
        /// Id of the first entry in the player list at session init, or -1 when no bots were
        /// injected.
        /// </summary>
        private static int _humanPlayerId = -1;

        /// <summary>
        /// Makes EnsureDefaultAbilitiesValid write the default ability layout only once for the
        /// lifetime of the process.
        /// </summary>
        private static bool _defaultAbilitiesSeeded = false;

        /// <summary>
        /// Jump state from the previous takeover tick, used for press-edge detection. One field is
        /// enough because only one bot can be controlled at a time.
        /// </summary>
        private static bool _takeoverPrevJump = false;

        // Performance: per-tick platform/hole/body scan cache
        private static StickyRoundedRectangle[] _cachedPlatforms;
        /// <summary>
        /// Holes are rescanned every 6 ticks and bodies every 3 ticks. Platforms are scanned once
        /// and stay cached until OnPreLevelLoad or OnEnteredMenus clears them.
        /// </summary>
        private static BlackHole[] _cachedHoles;
        private static BoplBody[] _cachedBodies;
        /// <summary>
        /// Tick counter driving the rescan cadence. It is reset to 0 with the caches, so the first
        /// tick after a reset (value 1) refreshes everything.
        /// </summary>
        private static int _scanTick;

        /// <summary>Környezet: van egy lokális szobában inicializált CharacterSelectHandler instance, de nincs online session?</summary>
        public static bool IsInLocalLobby()
        {
            // Both selfRef fields are static, hence GetValue(null).
            var cshCore = CshSelfRefField?.GetValue(null) as CharacterSelectHandler;
            var cshOnline = CshOnlineSelfRefField?.GetValue(null) as CharacterSelectHandler_online;
            // Requires the core handler to exist and be active in the hierarchy, with no online
            // handler at all.
            return cshCore != null && cshCore.gameObject != null && cshCore.gameObject.activeInHierarchy && cshOnline == null;
        }

        /// <summary>Van-e aktív online session?</summary>
        public static bool IsOnlineSession()
        {
            var cshOnline = CshOnlineSelfRefField?.GetValue(null) as CharacterSelectHandler_online;
            if (cshOnline != null && cshOnline.gameObject != null && cshOnline.gameObject.activeInHierarchy) return true;
            // A throw from the lobby flag is swallowed, so a failure there counts as not online.
            try { if (GameLobby.isOnlineGame) return true; } catch { }
            return false;
        }

        public static bool IsBotPlayer(int playerId) => _botsByPlayerId.ContainsKey(playerId);
        /// <summary>
        /// During takeover the human's id also counts, because that player's input comes from
        /// _frozenHumanInput.
        /// </summary>
        public static bool IsBotOrOverriddenHuman(int playerId)
        {
            if (_botsByPlayerId.ContainsKey(playerId)) return true;
            return ControlledBotPlayerId >= 0 && playerId == _humanPlayerId;
        }
        public static int GetActiveBotCountInMatch() => _botsByPlayerId.Count;
        /// <summary>
        /// Looks for the bot in the selected slot first. Failing that, it takes whichever bot the
        /// dictionary yields first, and returns -1 when there are no bots.
        /// </summary>
        public static int GetSelectedBotPlayerId()
        {
            foreach (var kvp in _botsByPlayerId) if (kvp.Value.SlotIndex == SelectedBotSlot) return kvp.Key;
            foreach (var kvp in _botsByPlayerId) return kvp.Key;
            return -1;
        }

        // =============================================================
        // ABILITY CATALOG & DEFAULT AIRBORNE LAYOUT GUARDS
        // =============================================================
        public static NamedSpriteList GetAbilityCatalog()
        {
            // Prefers the SteamManager abilityIcons list. If that is unavailable, it takes the
            // loaded NamedSpriteList with the most sprites.
            NamedSpriteList list = null;
            try
            {
                if (SteamManager.instance != null && SteamAbilityIconsProp != null)
                    list = SteamAbilityIconsProp.GetValue(SteamManager.instance) as NamedSpriteList;
            }
            catch { }

            if (list == null)
            {
                var all = Resources.FindObjectsOfTypeAll<NamedSpriteList>();
                int bestCount = 0;
                for (int i = 0; i < all.Length; i++) if (all[i] != null && all[i].sprites != null && all[i].sprites.Count > bestCount) { bestCount = all[i].sprites.Count; list = all[i]; }
            }
            // Every successful lookup passes the list to AbilityRegistry.InjectInto before the
            // one-time default seeding runs.
            if (list != null)
            {
                AbilityRegistry.InjectInto(list);
                EnsureDefaultAbilitiesValid(list);
            }
            return list;
        }

        private static void EnsureDefaultAbilitiesValid(NamedSpriteList list)
        {
            // Needs at least 4 entries. The clamp's lower bound of 1 keeps index 0 out of the
            // defaults.
            if (_defaultAbilitiesSeeded || list == null || list.sprites == null || list.sprites.Count < 4) return;
            _defaultAbilitiesSeeded = true;
            int count = list.sprites.Count;
            // Slot s starts with indices 3s+1..3s+3, clamped to the catalog. With 6 entries, slot
            // 1 gets 4,5,5 and slot 2 gets 5,5,5.
            int[][] defaults = { new[] { 1, 2, 3 }, new[] { 4, 5, 6 }, new[] { 7, 8, 9 } };
            for (int s = 0; s < MaxBots; s++)
                for (int a = 0; a < 3; a++)
                    Configs[s].AbilityIndices[a] = Mathf.Clamp(defaults[s][a], 1, count - 1);
        }

        public static void RandomizeBotAbilities(int slotIdx)
        {
            if (slotIdx < 0 || slotIdx >= MaxBots) return;
            var catalog = GetAbilityCatalog();
            if (catalog == null || catalog.sprites == null || catalog.sprites.Count < 4) return;

            // The pool skips index 0 and any entry lacking a game object or a sprite, so only
            // castable abilities can be drawn.
            var pool = new List<int>(catalog.sprites.Count);
            for (int i = 1; i < catalog.sprites.Count; i++)
                if (catalog.sprites[i].associatedGameObject != null && catalog.sprites[i].sprite != null) pool.Add(i);
            // Three distinct abilities are required. With fewer candidates the slot keeps its
            // current indices.
            if (pool.Count < 3) return;

            for (int a = 0; a < 3; a++)
            {
                // Removing each pick from the pool guarantees the three slots never share an
                // ability.
                int pickIdx = UnityEngine.Random.Range(0, pool.Count);
                Configs[slotIdx].AbilityIndices[a] = pool[pickIdx];
                pool.RemoveAt(pickIdx);
            }
        }

        public static void CopyHumanAbilitiesToBot(int slotIdx)
        {
            if (slotIdx < 0 || slotIdx >= MaxBots) return;
            var cshCore = CshSelfRefField?.GetValue(null) as CharacterSelectHandler;
            if (cshCore == null) return;

            var boxes = CshBoxesField?.GetValue(cshCore) as CharacterSelectBox[];
            if (boxes == null) return;

            // Copies from the first box that is not in the "join" state and holds a PlayerInit.
            // The menu state is compared by its ToString name.
            for (int i = 0; i < boxes.Length; i++)
            {
                if (boxes[i] == null) continue;
                string menu = CsbMenuStateField?.GetValue(boxes[i])?.ToString() ?? "";
                if (menu.Equals("join", StringComparison.OrdinalIgnoreCase)) continue;

                var pObj = CsbPlayerInitField?.GetValue(boxes[i]);
                if (pObj is PlayerInit pi)
                {
                    // Negative ability indices from the PlayerInit become 0.
                    Configs[slotIdx].AbilityIndices[0] = Mathf.Max(0, pi.ability0);
                    Configs[slotIdx].AbilityIndices[1] = Mathf.Max(0, pi.ability1);
                    Configs[slotIdx].AbilityIndices[2] = Mathf.Max(0, pi.ability2);
                    return;
                }
            }
        }
        // =============================================================
        // CORE INJECTION & MATCH LOCAL RUNTIME LIFECYCLE
        // =============================================================
        public static void OnLocalGameSessionInit()
        {
            // Un-freezing before the clear restores saved modes into Configs. Once the runtimes
            // are gone, that restore would be impossible.
            if (FreezeAllDummyToggle) ToggleFreezeAllBots();
            ControlledBotPlayerId = -1;
            FreezeAllDummyToggle = false;
            _botsByPlayerId.Clear();
            _humanPlayerId = -1;

            // Online sessions and zero enabled slots stop here, after the reset, so no stale bots
            // survive.
            if (IsOnlineSession() || EnabledBotCount <= 0) return;
            var pList = PlayerHandler.Get()?.PlayerList();
            if (pList == null || pList.Count == 0) return;

            var cshCore = CshSelfRefField?.GetValue(null) as CharacterSelectHandler;
            if (cshCore == null) return;

            var catalog = GetAbilityCatalog();
            if (catalog == null || catalog.sprites == null || catalog.sprites.Count == 0) return;

            var colorPalette = CshPlayerColorsField?.GetValue(cshCore) as PlayerColors;

            // The first player in the list is treated as the human for mimic, follow, takeover and
            // same-team choices.
            _humanPlayerId = pList[0].Id;
            int humanTeam = pList[0].Team;

            var existingIds = new HashSet<int>();
            // New ids start at 0 if any existing player uses id 0, otherwise at 1. Existing ids
            // {1} give the first bot id 2, and {0} give it 1.
            bool hasZero = false;
            for (int i = 0; i < pList.Count; i++)
            {
                existingIds.Add(pList[i].Id);
                if (pList[i].Id == 0) hasZero = true;
            }

            // Falls back to 3 abilities if the settings cannot be read, and clamps the count to
            // the range 1..3.
            int activeNum = 3;
            try { activeNum = Mathf.Clamp(Settings.Get().NumberOfAbilities, 1, 3); } catch { }

            // Stops adding once the player list reaches 4, so enabled slots beyond that are
            // skipped.
            for (int slot = 0; slot < MaxBots && pList.Count < 4; slot++)
            {
                var cfg = Configs[slot];
                if (!cfg.Enabled) continue;

                int newId = FindNextFreeId(existingIds, hasZero ? 0 : 1);
                existingIds.Add(newId);
                // An opposing bot uses its id as its team, shifted by 10 when that equals the
                // human's team. A human on team 2 facing bot id 2 gives the bot team 12.
                int botTeam = cfg.SameTeamAsHuman ? humanTeam : (newId == humanTeam ? (newId + 10) : newId);

                var bot = new Player(newId, botTeam);
                bot.UsesKeyboardAndMouse = false;
                bot.CanUseAbilities = true;

                // With no device and not local, the bot's input arrives only through
                // ForceSetInputProfile in SyncForceInputProfile.
                bot.inputDevice = null;
                bot.IsLocalPlayer = false;

                // Uses the slot's palette material if it resolves, otherwise copies the human's
                // color.
                Material mat = ResolvePlayerColorMaterial(colorPalette, cfg.ColorIndex);
                if (mat != null) bot.Color = mat;
                else if (pList[0].Color != null) bot.Color = pList[0].Color;

                var abs = new List<GameObject>(activeNum);
                var icons = new List<Sprite>(activeNum);
                for (int a = 0; a < activeNum; a++)
                {
                    // Clamps the configured index into the catalog. An entry without a game object
                    // is replaced by entry 1 when the catalog has more than one entry.
                    int abIdx = Mathf.Clamp(cfg.AbilityIndices[a], 0, catalog.sprites.Count - 1);
                    var entry = catalog.sprites[abIdx];
                    if (entry.associatedGameObject == null && catalog.sprites.Count > 1) entry = catalog.sprites[1];
                    abs.Add(entry.associatedGameObject);
                    icons.Add(entry.sprite);
                }
                bot.Abilities = abs;
                bot.AbilityIcons = icons;

                pList.Add(bot);
                // Registering the runtime is what makes IsBotPlayer, TryGetVirtualInput and
                // OnTickSimulation treat this id as a bot.
                _botsByPlayerId[newId] = new BotRuntime { SlotIndex = slot, PlayerId = newId };
            }
            Plugin.Log?.LogInfo($"[Bots] Injected {_botsByPlayerId.Count} local bot(s). Total players: {pList.Count}");
        }

        private static int FindNextFreeId(HashSet<int> used, int startFrom)
        {
            // Tries 8 consecutive candidates. If all are taken, it returns startFrom + 10 without
            // checking whether that id is in use.
            for (int c = startFrom; c < startFrom + 8; c++) if (!used.Contains(c)) return c;
            return startFrom + 10;
        }

        private static Material ResolvePlayerColorMaterial(PlayerColors colors, int colorIdx)
        {
            if (colors == null || PlayerColorsGetItemMethod == null) return null;
            try
            {
                // A negative color index becomes 0. If the indexer throws, the call is retried
                // with index 0.
                int idx = Mathf.Max(0, colorIdx);
                object obj = null;
                try { obj = PlayerColorsGetItemMethod.Invoke(colors, new object[] { idx }); } catch { obj = PlayerColorsGetItemMethod.Invoke(colors, new object[] { 0 }); }
                if (obj == null) return null;
                // The material is read from the returned entry's playerMaterial field. Any failure
                // yields null, and the caller then falls back to the human's color.
                var matField = AccessTools.Field(obj.GetType(), "playerMaterial");
                return matField?.GetValue(obj) as Material;
            }
            catch { return null; }
        }

        /// <summary>
        /// Full teardown for leaving a match: takeover, freeze, runtimes and every scan cache are
        /// reset.
        /// </summary>
        public static void OnEnteredMenus()
        {
            if (FreezeAllDummyToggle) ToggleFreezeAllBots();
            ControlledBotPlayerId = -1;
            FreezeAllDummyToggle = false;
            _botsByPlayerId.Clear();
            _humanPlayerId = -1;
            _cachedPlatforms = null;
            _cachedHoles = null;
            _cachedBodies = null;
            _scanTick = 0;
        }

        /// <summary>
        /// Bots stay registered across levels. Only cached scene objects and per-round timers are
        /// reset here.
        /// </summary>
        public static void OnPreLevelLoad()
        {
            _cachedPlatforms = null;
            _cachedHoles = null;
            _cachedBodies = null;
            _scanTick = 0;
            foreach (var kvp in _botsByPlayerId)
            {
                var st = kvp.Value;
                st.Input.ClearButtons();
                st.ActiveCastSlot = -1;
                st.CastHoldRem = Fix.Zero;
                // Starts the round with the normal 0.45 s gap, so a spam slot does not fire on the
                // first tick.
                st.CastCooldownGap = (Fix)0.45;
                st.PendingCommandSlot = -1;
                st.ComeToHumanTimer = Fix.Zero;
                st.JumpCooldown = Fix.Zero;
                st.StuckTimer = Fix.Zero;
            }
        }

        /// <summary>
        /// A negative botSlotIdx orders every bot. UpdateBotBrain consumes the order once, when the
        /// bot is not mid-cast, ignoring cooldown and readiness.
        /// </summary>
        public static void OrderCastSlot(int botSlotIdx, int abilitySlot012)
        {
            if (abilitySlot012 < 0 || abilitySlot012 > 2) return;
            foreach (var kvp in _botsByPlayerId) if (botSlotIdx < 0 || kvp.Value.SlotIndex == botSlotIdx) kvp.Value.PendingCommandSlot = abilitySlot012;
        }

        public static void OrderComeToHuman(int botSlotIdx)
        {
            // Gives 3 seconds of following, counted down by dt in UpdateBotBrain.
            foreach (var kvp in _botsByPlayerId) if (botSlotIdx < 0 || kvp.Value.SlotIndex == botSlotIdx) kvp.Value.ComeToHumanTimer = (Fix)3.0;
        }

        public static void TeleportBotToMouseCursor(int botSlotIdx)
        {
            var cam = Camera.main;
            if (cam == null || Mouse.current == null) return;
            var sp = Mouse.current.position.ReadValue();
            // The z value is the camera's distance to the z = 0 plane, so the cursor maps onto the
            // gameplay plane.
            var wp = cam.ScreenToWorldPoint(new Vector3(sp.x, sp.y, -cam.transform.position.z));
            Vec2 pos = new Vec2((Fix)wp.x, (Fix)wp.y);

            // Acts only on the first bot in the slot. A dead slime is left alone, but the search
            // still stops there.
            foreach (var kvp in _botsByPlayerId)
            {
                if (kvp.Value.SlotIndex == botSlotIdx)
                {
                    var sc = VfxHelper.FindSlimeByPlayerId(kvp.Key);
                    if (VfxHelper.IsSlimeValidAndAlive(sc)) VfxHelper.TeleportSlime(sc, pos, Vec2.zero, Vec2.zero);
                    return;
                }
            }
        }

        public static void ToggleTakeoverForSlot(int botSlotIdx)
        {
            int targetId = -1;
            // Selecting the slot that is already controlled releases takeover, and a slot with no
            // bot clears it.
            foreach (var kvp in _botsByPlayerId) { if (kvp.Value.SlotIndex == botSlotIdx) { targetId = kvp.Key; break; } }
            if (targetId < 0) { ControlledBotPlayerId = -1; return; }
            ControlledBotPlayerId = (ControlledBotPlayerId == targetId) ? -1 : targetId;
            // Resets jump edge detection so a held Space does not register as a fresh press on the
            // newly controlled bot.
            _takeoverPrevJump = false;
        }

        public static void ToggleFreezeAllBots()
        {
            FreezeAllDummyToggle = !FreezeAllDummyToggle;
            foreach (var kvp in _botsByPlayerId)
            {
                var cfg = Configs[kvp.Value.SlotIndex];
                // Only bots in the match are affected. Unfreezing maps a saved Dummy to CombatAI,
                // so the toggle never leaves a bot in Dummy.
                if (FreezeAllDummyToggle) { kvp.Value.SavedModeBeforeFreeze = cfg.Mode; cfg.Mode = BotBehaviorMode.Dummy; }
                else { cfg.Mode = (kvp.Value.SavedModeBeforeFreeze == BotBehaviorMode.Dummy) ? BotBehaviorMode.CombatAI : kvp.Value.SavedModeBeforeFreeze; }
            }
        }

        public static void CycleSelectedBotInMatch()
        {
            var list = new List<int>(MaxBots);
            for (int i = 0; i < MaxBots; i++) if (Configs[i].Enabled) list.Add(i);
            if (list.Count == 0) return;
            // When the current slot is not enabled, IndexOf yields -1 and the first enabled slot
            // is chosen. With enabled {0,2} and 2 selected, (1+1)%2 = 0 wraps to slot 0.
            int cur = list.IndexOf(SelectedBotSlot);
            SelectedBotSlot = list[(cur + 1) % list.Count];
        }
        // =============================================================
        // PHYSICS-TICK ENGINE BRAIN
        // =============================================================
        public static void OnTickSimulation(Fix dt)
        {
            // Nothing runs outside an active battle arena, after the game has ended, with no bots,
            // or for a non-positive dt.
            if (_botsByPlayerId.Count == 0 || dt <= Fix.Zero) return;
            if (!SpecialRounds.SpecialRoundHelpers.IsInActiveBattleArena(out _) || GameSessionHandler.HasGameEnded()) return;

            // Takeover ends automatically once the controlled bot's slime is gone.
            if (ControlledBotPlayerId >= 0)
            {
                var hSlime = VfxHelper.FindSlimeByPlayerId(ControlledBotPlayerId);
                if (!VfxHelper.IsSlimeValidAndAlive(hSlime)) ControlledBotPlayerId = -1;
            }
            // The human stays idle for every tick of a takeover because this input is cleared
            // before anything reads it.
            if (ControlledBotPlayerId >= 0) { _frozenHumanInput.ClearButtons(); _frozenHumanInput.JumpPressedThisTick = false; }

            var alive = VfxHelper.GetAliveSlimes();
            var ph = PlayerHandler.Get();
            Player humanPlayer = _humanPlayerId >= 0 ? ph?.GetPlayer(_humanPlayerId) : null;
            SlimeController humanSlime = _humanPlayerId >= 0 ? VfxHelper.FindSlimeByPlayerId(_humanPlayerId) : null;
            // Refreshes happen on ticks 1, 7, 13 and so on for holes, and 1, 4, 7 and so on for
            // bodies.
            if (_cachedPlatforms == null) _cachedPlatforms = UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>();
            _scanTick++;
            if (_cachedHoles == null || _scanTick % 6 == 1) _cachedHoles = UnityEngine.Object.FindObjectsOfType<BlackHole>();
            if (_cachedBodies == null || _scanTick % 3 == 1) _cachedBodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();

            foreach (var kvp in _botsByPlayerId)
            {
                int pid = kvp.Key;
                var st = kvp.Value;
                var cfg = Configs[st.SlotIndex];
                var sc = VfxHelper.FindSlimeByPlayerId(pid);
                var p = ph?.GetPlayer(pid);

                // The previous jump state is saved before the clear, so the press-edge check after
                // UpdateBotBrain can compare against it.
                st.Input.PrevJump = st.Input.Jump;
                st.Input.ClearButtons();

                // A dead or missing bot gets cleared input, and nothing is pushed to its Player
                // this tick.
                if (!VfxHelper.IsSlimeValidAndAlive(sc) || p == null) { st.Input.JumpPressedThisTick = false; continue; }

                if (pid == ControlledBotPlayerId)
                {
                    // The controlled bot computes its own jump edge, so the brain-side edge check
                    // is skipped here.
                    UpdateManualTakeoverInput(st, sc, p);
                    SyncForceInputProfile(p, st.Input);
                }
                else
                {
                    UpdateBotBrain(st, cfg, sc, p, alive, humanPlayer, humanSlime, dt);
                    st.Input.JumpPressedThisTick = st.Input.Jump && !st.Input.PrevJump;
                    SyncForceInputProfile(p, st.Input);
                }
            }
        }

        private static void UpdateManualTakeoverInput(BotRuntime bot, SlimeController sc, Player p)
        {
            var kb = Keyboard.current;
            var mouse = Mouse.current;
            var slimePos = VfxHelper.GetSlimePosition(sc);
            float mx = 0f, my = 0f;
            bool j = false, a1 = false, a2 = false, a3 = false;

            if (kb != null)
            {
                // WASD or the arrow keys set the movement axes, and Space jumps. Ability 1 is Q, 1
                // or the left mouse button; ability 2 is 2 or the right button; ability 3 is E,
                // Left Shift, 3 or the middle button.
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) mx -= 1f;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) mx += 1f;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) my -= 1f;
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) my += 1f;
                j = kb.spaceKey.isPressed;
                if (kb.eKey.isPressed || kb.leftShiftKey.isPressed || kb.digit3Key.isPressed) a3 = true;
                if (kb.qKey.isPressed || kb.digit1Key.isPressed) a1 = true;
                if (kb.digit2Key.isPressed) a2 = true;
            }
            if (mouse != null)
            {
                if (mouse.leftButton.isPressed) a1 = true;
                if (mouse.rightButton.isPressed) a2 = true;
                if (mouse.middleButton.isPressed) a3 = true;
                var cam = Camera.main;
                if (cam != null)
                {
                    var sp = mouse.position.ReadValue();
                    var wp = cam.ScreenToWorldPoint(new Vector3(sp.x, sp.y, -cam.transform.position.z));
                    bot.Input.MouseWorld = new Vector2(wp.x, wp.y);
                    bot.Input.UseMouseWorld = true;
                    // Sets the Player's mouse world position directly, in addition to the virtual
                    // input.
                    p.mouseWorldPos = bot.Input.MouseWorld;
                    var toM = new Vec2((Fix)wp.x, (Fix)wp.y) - slimePos;
                    // Aim changes only when the cursor is more than 0.2 units from the slime
                    // (squared 0.04). Closer than that, the previous AimDir is kept.
                    if (Vec2.SqrMagnitude(toM) > (Fix)0.04) bot.Input.AimDir = Vec2.NormalizedSafe(toM);
                }
            }

            bot.Input.MoveX = (Fix)mx; bot.Input.MoveY = (Fix)my; bot.Input.Jump = j;
            bot.Input.JumpPressedThisTick = j && !_takeoverPrevJump;
            _takeoverPrevJump = j;
            bot.Input.Ab1 = a1; bot.Input.Ab2 = a2; bot.Input.Ab3 = a3;
        }

        private static void UpdateBotBrain(BotRuntime bot, BotSlotConfig cfg, SlimeController sc, Player p, List<SlimeController> alive, Player humanPlayer, SlimeController humanSlime, Fix dt)
        {
            // All timers are in seconds and count down by dt. The order below matters: aim, then
            // continuing a cast, then starting one, then the mode-specific movement.
            if (bot.CastCooldownGap > Fix.Zero) bot.CastCooldownGap -= dt;
            if (bot.JumpCooldown > Fix.Zero) bot.JumpCooldown -= dt;

            if (bot.ComeToHumanTimer > Fix.Zero) bot.ComeToHumanTimer -= dt;

            var pos = VfxHelper.GetSlimePosition(sc);
            Fix waterY = ModStats.GetCurrentWaterLevel();
            // Water below -18.5 is treated like a space map: vertical steering is enabled and
            // water avoidance is skipped.
            bool isSpace = SpecialRounds.OvertimeManager.IsSpaceMap || waterY <= (Fix)(-18.5);
            var det = DetPhysics.Get();

            SlimeController enemyTarget;
            Fix distToTarget;
            Vec2 aimPoint = ResolveAimPoint(bot, cfg, sc, p, alive, humanSlime, out enemyTarget, out distToTarget);
            var toA = aimPoint - pos;
            // Aim updates only when the aim point is more than about 0.14 units away.
            if (Vec2.SqrMagnitude(toA) > (Fix)0.02) bot.Input.AimDir = Vec2.NormalizedSafe(toA);

            // Keeps the ability button held until CastHoldRem runs out, then releases it and
            // imposes the 0.45 s gap before the next spam cast.
            if (bot.ActiveCastSlot >= 0)
            {
                bot.CastHoldRem -= dt;
                if (bot.CastHoldRem > Fix.Zero) SetSlotButton(bot.Input, bot.ActiveCastSlot, true);
                else { bot.ActiveCastSlot = -1; bot.CastCooldownGap = (Fix)0.45; }
            }

            if (bot.ActiveCastSlot < 0)
            {
                int toFire = -1;
                // An ordered slot takes priority over the spam slot and fires without checking
                // cooldown or readiness.
                if (bot.PendingCommandSlot >= 0) { toFire = bot.PendingCommandSlot; bot.PendingCommandSlot = -1; }
                else if (cfg.SpamSlot >= 0 && bot.CastCooldownGap <= Fix.Zero && IsSlotReady(sc, cfg.SpamSlot)) toFire = cfg.SpamSlot;

                // The button goes down on the same tick the cast starts.
                if (toFire >= 0) { StartBotAbilityCast(bot, sc, toFire, distToTarget); SetSlotButton(bot.Input, toFire, true); }
            }

            // Mimic modes copy the human's axes, aim and jump, and then return before any survival
            // or combat logic. MirrorMimic negates the horizontal axis and aim.
            if (cfg.Mode == BotBehaviorMode.Mimic || cfg.Mode == BotBehaviorMode.MirrorMimic)
            {
                if (humanPlayer != null)
                {
                    bool mirrorX = cfg.Mode == BotBehaviorMode.MirrorMimic;
                    Fix mX = humanPlayer.HorizontalAxis();
                    Fix mY = humanPlayer.VerticalAxis();
                    Vec2 aim = humanPlayer.AimVector();
                    bot.Input.MoveX = mirrorX ? -mX : mX;
                    bot.Input.MoveY = mY;
                    if (Vec2.SqrMagnitude(aim) > (Fix)0.01) bot.Input.AimDir = mirrorX ? new Vec2(-aim.x, aim.y) : aim;
                    bot.Input.Jump = humanPlayer.JumpButton_isDown();
                    // The human's ability buttons are copied only when no scripted cast is holding
                    // a button.
                    if (bot.ActiveCastSlot < 0)
                    {
                        bot.Input.Ab1 = humanPlayer.AbilityButton_1_IsDown();
                        bot.Input.Ab2 = humanPlayer.AbilityButton_2_IsDown();
                        bot.Input.Ab3 = humanPlayer.AbilityButton_3_IsDown();
                    }
                    return;
                }
            }

            // Following the human overrides every mode, Dummy included, and steering stops within
            // 3.2 units.
            if (bot.ComeToHumanTimer > Fix.Zero && VfxHelper.IsSlimeValidAndAlive(humanSlime))
            {
                var hPos = VfxHelper.GetSlimePosition(humanSlime);
                if (Vec2.Distance(pos, hPos) > (Fix)3.2) SteerTowardsPoint(bot, sc, det, pos, hPos, waterY, isSpace);
                return;
            }
            // Dummy bots still aim and still fire ordered or spam casts above. They simply never
            // move.
            if (cfg.Mode == BotBehaviorMode.Dummy) return;

            bool grounded = sc.playerPhysics != null && sc.playerPhysics.IsGrounded();
            // Survival moves preempt combat. When the bot is airborne and within 4.2 units above
            // the water, it also tries a mobility ability to recover.
            if (TryEmergencySurvivalMove(bot, sc, det, pos, waterY, isSpace, grounded))
            {
                if (bot.ActiveCastSlot < 0 && !grounded && pos.y < waterY + (Fix)4.2) TryCastRecoveryMobility(bot, sc);
                return;
            }

            if (cfg.Mode == BotBehaviorMode.Evader)
            {
                var targetC = enemyTarget ?? humanSlime;
                if (VfxHelper.IsSlimeValidAndAlive(targetC))
                {
                    var threatPos = VfxHelper.GetSlimePosition(targetC);
                    Fix runDir = (pos.x >= threatPos.x) ? Fix.One : -Fix.One;
                    // Evader heads for a point 9 units further away horizontally and 2.5 units up,
                    // then only parries.
                    var safePt = pos + new Vec2(runDir * (Fix)9.0, (Fix)2.5);
                    SteerTowardsPoint(bot, sc, det, pos, safePt, waterY, isSpace);
                }
                TryReactiveParryOrDodge(bot, sc, pos, bot.PlayerId);
                return;
            }

            TryReactiveParryOrDodge(bot, sc, pos, bot.PlayerId);

            if (enemyTarget != null && VfxHelper.IsSlimeValidAndAlive(enemyTarget))
            {
                var tPos = VfxHelper.GetSlimePosition(enemyTarget);
                bot.StrafeTimer -= dt;
                // Each strafe phase lasts 0.65 + 0.9 × RandomInt(0,100)/100 seconds in a random
                // direction.
                if (bot.StrafeTimer <= Fix.Zero) { bot.StrafeTimer = (Fix)(0.65 + (Updater.RandomInt(0, 100) / 100.0) * 0.9); bot.StrafeDir = Updater.RandomInt(0, 2) == 0 ? Fix.One : -Fix.One; }

                // Preferred spacing: 4.2 units with a close-range ability, 10.5 otherwise. With
                // 10.5, distances above 13 approach the target, distances below 8.5 retreat 6
                // units and rise 1.5, and anything in between strafes 5 units, rising 4 if the
                // target is over 2.5 units higher.
                Fix fightDist = HasCloseRangeAbility(sc) ? (Fix)4.2 : (Fix)10.5;
                Vec2 moveGoal;
                if (distToTarget > fightDist + (Fix)2.5) moveGoal = tPos;
                else if (distToTarget < fightDist - (Fix)2.0) moveGoal = pos + new Vec2(pos.x >= tPos.x ? (Fix)6.0 : (Fix)(-6.0), (Fix)1.5);
                else moveGoal = pos + new Vec2(bot.StrafeDir * (Fix)5.0, (tPos.y > pos.y + (Fix)2.5) ? (Fix)4.0 : Fix.Zero);

                SteerTowardsPoint(bot, sc, det, pos, moveGoal, waterY, isSpace);
                if (bot.ActiveCastSlot < 0 && bot.CastCooldownGap <= Fix.Zero) TryCombatAbilityDecision(bot, sc, pos, tPos, distToTarget);
            }
            else
            {
                // Without a target, the bot drifts toward the nearest safe platform point, moving
                // only when more than 3 units from it.
                var platPt = FindNearestSafePlatformPoint(pos, waterY, isSpace);
                if (Vec2.Distance(pos, platPt) > (Fix)3.0) SteerTowardsPoint(bot, sc, det, pos, platPt, waterY, isSpace);
            }

            // Every 0.85 s, a grounded bot that moved less than 0.45 units since the last check
            // jumps. Evader and survival paths return before reaching this.
            bot.StuckTimer += dt;
            if (bot.StuckTimer >= (Fix)0.85)
            {
                if (grounded && Vec2.Distance(pos, bot.LastCheckPos) < (Fix)0.45 && bot.JumpCooldown <= Fix.Zero)
                { bot.Input.Jump = true; bot.JumpCooldown = (Fix)0.55; }
                bot.LastCheckPos = pos; bot.StuckTimer = Fix.Zero;
            }
        }

        private static Vec2 ResolveAimPoint(BotRuntime bot, BotSlotConfig cfg, SlimeController sc, Player botPlayer, List<SlimeController> alive, SlimeController humanSlime, out SlimeController enemyTarget, out Fix distToTarget)
        {
            var pos = VfxHelper.GetSlimePosition(sc);
            enemyTarget = null; distToTarget = (Fix)999.0;
            // Teammates are excluded only in CombatAI mode with NearestEnemy aim. In other modes
            // any other slime in the same dimension, teammates and the human included, can become
            // the target.
            for (int i = 0; i < alive.Count; i++)
            {
                var o = alive[i];
                if (!VfxHelper.IsSlimeValidAndAlive(o)) continue;
                int oPlayerId = o.GetPlayerId();
                if (oPlayerId == bot.PlayerId) continue;
                if (!DimensionIsolation.AreInSameDimension(bot.PlayerId, oPlayerId)) continue;
                var oPlayer = PlayerHandler.Get()?.GetPlayer(oPlayerId);
                if (oPlayer == null || oPlayer.Team != botPlayer.Team || cfg.Mode != BotBehaviorMode.CombatAI || cfg.AimMode != BotAimTargetMode.NearestEnemy)
                {
                    Fix d = Vec2.Distance(pos, VfxHelper.GetSlimePosition(o));
                    if (d < distToTarget) { distToTarget = d; enemyTarget = o; }
                }
            }
            // Cursor aim returns the cursor and its distance, though enemyTarget is still the
            // nearest candidate found above.
            if (cfg.AimMode == BotAimTargetMode.MouseCursor && Mouse.current != null && Camera.main != null)
            {
                var sp = Mouse.current.position.ReadValue();
                var wp = Camera.main.ScreenToWorldPoint(new Vector3(sp.x, sp.y, -Camera.main.transform.position.z));
                Vec2 mPos = new Vec2((Fix)wp.x, (Fix)wp.y);
                distToTarget = Vec2.Distance(pos, mPos);
                return mPos;
            }
            var anchor = (cfg.AimMode == BotAimTargetMode.HumanPlayer && VfxHelper.IsSlimeValidAndAlive(humanSlime)) ? humanSlime : enemyTarget;
            // With no anchor, the bot aims 5 units to the right and distToTarget stays 999.
            if (anchor == null) return pos + (Vec2.right * (Fix)5.0);
            var anPos = VfxHelper.GetSlimePosition(anchor);
            distToTarget = Vec2.Distance(pos, anPos);
            var ab = VfxHelper.GetActivePlayerBody(anchor);
            // Leads moving targets beyond 3.5 units by min(0.32, 0.018·dist) seconds of velocity.
            // At 10 units the lead is 0.18 s; at 20 units it is capped at 0.32 s.
            if (ab != null && distToTarget > (Fix)3.5)
            {
                Vec2 vel = ab.selfImposedVelocity + ab.externalVelocity;
                Fix lead = Fix.Min((Fix)0.32, distToTarget * (Fix)0.018);
                anPos = anPos + vel * lead;
            }
            return anPos;
        }

        private static bool TryEmergencySurvivalMove(BotRuntime bot, SlimeController sc, DetPhysics det, Vec2 pos, Fix waterY, bool isSpace, bool grounded)
        {
            // In overtime, a bot past x = ±24 is pushed back toward the center, and on space maps
            // a bot below y = -13 climbs.
            if (SpecialRounds.OvertimeManager.IsOvertimeActive)
            {
                if (pos.x < (Fix)(-24.0)) { bot.Input.MoveX = Fix.One; bot.Input.MoveY = (Fix)0.5; return true; }
                if (pos.x > (Fix)(24.0)) { bot.Input.MoveX = -Fix.One; bot.Input.MoveY = (Fix)0.5; return true; }
                if (isSpace && pos.y < (Fix)(-13.0)) { bot.Input.MoveY = Fix.One; bot.Input.Jump = true; return true; }
            }
            if (!isSpace)
            {
                // Looks for a platform within 8.5 units straight down. When the bot is airborne
                // with none, or within 4.2 units above the water, it heads for a platform, aiming
                // 3 units above it and jumping every 0.28 s.
                bool groundRay = det != null && det.RaycastToClosestRoundedRect(pos, -Vec2.up, (Fix)8.5).HitSomething();
                if ((!grounded && !groundRay) || pos.y < waterY + (Fix)4.2)
                {
                    var safePt = FindNearestSafePlatformPoint(pos, waterY, false);
                    bot.Input.MoveX = (safePt.x >= pos.x) ? Fix.One : -Fix.One;
                    bot.Input.MoveY = Fix.One;
                    bot.Input.AimDir = Vec2.NormalizedSafe(safePt + new Vec2(Fix.Zero, (Fix)3.0) - pos);
                    if (bot.JumpCooldown <= Fix.Zero) { bot.Input.Jump = true; bot.JumpCooldown = (Fix)0.28; }
                    return true;
                }
            }
            if (_cachedHoles != null)
            {
                for (int i = 0; i < _cachedHoles.Length; i++)
                {
                    if (_cachedHoles[i] == null || _cachedHoles[i].IsDestroyed || !_cachedHoles[i].gameObject.activeInHierarchy) continue;
                    var hPos = new Vec2((Fix)_cachedHoles[i].transform.position.x, (Fix)_cachedHoles[i].transform.position.y);
                    // Any active black hole within 9.5 units sends the bot away horizontally. This
                    // jump does not start JumpCooldown.
                    if (Vec2.Distance(pos, hPos) < (Fix)9.5)
                    {
                        bot.Input.MoveX = (pos.x >= hPos.x) ? Fix.One : -Fix.One;
                        bot.Input.Jump = grounded && bot.JumpCooldown <= Fix.Zero;
                        return true;
                    }
                }
            }
            return false;
        }

        private static void SteerTowardsPoint(BotRuntime bot, SlimeController sc, DetPhysics det, Vec2 pos, Vec2 target, Fix waterY, bool isSpace)
        {
            // Horizontal movement has a 0.9-unit dead zone. Vertical input is set only on space
            // maps, with a 1.0-unit dead zone, and otherwise keeps its cleared value.
            Fix dX = target.x - pos.x; Fix dY = target.y - pos.y;
            Fix mx = Fix.Zero;
            if (dX > (Fix)0.9) mx = Fix.One; else if (dX < (Fix)(-0.9)) mx = -Fix.One;
            bot.Input.MoveX = mx;
            if (isSpace) bot.Input.MoveY = dY > (Fix)1.0 ? Fix.One : (dY < (Fix)(-1.0) ? -Fix.One : Fix.Zero);

            bool grounded = sc.playerPhysics != null && sc.playerPhysics.IsGrounded();
            if (grounded && det != null && bot.JumpCooldown <= Fix.Zero)
            {
                bool wantsJump = false;
                // The bot jumps when the goal is over 2.6 units up and within 12 horizontally,
                // when a platform is within 2 units ahead, or, off space maps, when there is no
                // ground within 5.5 units below a point 2.3 units ahead.
                if (dY > (Fix)2.6 && Fix.Abs(dX) < (Fix)12.0) wantsJump = true;
                else if (mx != Fix.Zero)
                {
                    Vec2 rayDir = new Vec2(mx, Fix.Zero);
                    if (det.RaycastToClosestRoundedRect(pos, rayDir, (Fix)2.0).HitSomething()) wantsJump = true;
                    else if (!isSpace && !det.RaycastToClosestRoundedRect(pos + rayDir * (Fix)2.3, -Vec2.up, (Fix)5.5).HitSomething()) wantsJump = true;
                }
                if (wantsJump) { bot.Input.Jump = true; bot.JumpCooldown = (Fix)0.45; }
            }
        }

        private static Vec2 FindNearestSafePlatformPoint(Vec2 pos, Fix waterY, bool isSpace)
        {
            // Candidates are points 2.5 units above each platform's center. Off space maps, points
            // less than 2.5 units above the water are skipped, and the default (0, water + 8) is
            // used when none qualify.
            Vec2 best = new Vec2(Fix.Zero, waterY + (Fix)8.0);
            Fix minDist = (Fix)9999.0;
            if (_cachedPlatforms == null) return best;
            for (int i = 0; i < _cachedPlatforms.Length; i++)
            {
                StickyRoundedRectangle rect = _cachedPlatforms[i];
                if (rect == null || rect.IsDestroyed || !rect.gameObject.activeInHierarchy) continue;
                Vec2 tp = new Vec2((Fix)rect.transform.position.x, (Fix)rect.transform.position.y + (Fix)2.5);
                if (!isSpace && tp.y < waterY + (Fix)2.5) continue;
                Fix dist = Vec2.Distance(pos, tp);
                if (dist < minDist) { minDist = dist; best = tp; }
            }
            return best;
        }

        private static void TryReactiveParryOrDodge(BotRuntime bot, SlimeController sc, Vec2 pos, int botId)
        {
            if (bot.ActiveCastSlot >= 0) return;
            // Needs a ready slot whose key contains "parry". Otherwise this does nothing.
            int parrySlot = FindSlotByKeyword(sc, "parry"); if (parrySlot < 0 || !IsSlotReady(sc, parrySlot)) return;
            if (_cachedBodies == null) return;
            for (int i = 0; i < _cachedBodies.Length; i++)
            {
                BoplBody body = _cachedBodies[i]; if (body == null || body.IsDestroyed || !body.gameObject.activeInHierarchy) continue;
                // Platforms and player bodies are ignored. Any other body within 5.2 units moving
                // at 6.5 or faster triggers a parry aimed against its velocity.
                if (body.GetComponent<StickyRoundedRectangle>() != null || body.GetComponent<PlayerBody>() != null) continue;
                FixTransform ft = body.GetFixTransform(); if (ft == null) continue;
                if (Vec2.Distance(pos, ft.position) > (Fix)5.2) continue;
                Vec2 vel = VfxHelper.GetObjectVelocity(body.gameObject);
                if (Vec2.Magnitude(vel) >= (Fix)6.5) { bot.Input.AimDir = Vec2.NormalizedSafe(-vel); StartBotAbilityCast(bot, sc, parrySlot, (Fix)4.0); SetSlotButton(bot.Input, parrySlot, true); return; }
            }
        }

        private static void TryCastRecoveryMobility(BotRuntime bot, SlimeController sc)
        {
            var abls = SlimeAbilitiesField?.GetValue(sc) as List<AbilityMonoBehaviour>; if (abls == null) return;
            // Fires the first ready one of the first three slots whose key names a mobility
            // ability.
            for (int i = 0; i < abls.Count && i < 3; i++)
            {
                if (abls[i] == null || !IsSlotReady(sc, i)) continue;
                string key = GetAbilityKey(abls[i]);
                if (key.Contains("dash") || key.Contains("blink") || key.Contains("teleport") || key.Contains("platform") || key.Contains("grapple")) { StartBotAbilityCast(bot, sc, i, (Fix)6.0); SetSlotButton(bot.Input, i, true); return; }
            }
        }

        private static void TryCombatAbilityDecision(BotRuntime bot, SlimeController sc, Vec2 pos, Vec2 enemyPos, Fix dist)
        {
            var abls = SlimeAbilitiesField?.GetValue(sc) as List<AbilityMonoBehaviour>; if (abls == null || abls.Count == 0) return;
            int bestSlot = -1, bestScore = -1;
            // Skips abilities blocked in overtime and defensive keys. Ties keep the lower slot
            // because the comparison is strict.
            for (int i = 0; i < abls.Count && i < 3; i++)
            {
                var ability = abls[i]; if (ability == null || !IsSlotReady(sc, i)) continue;
                if (SpecialRounds.OvertimeManager.IsOvertimeActive && SpecialRounds.OvertimeManager.IsAbilityBlockedInOvertime(ability)) continue;
                string key = GetAbilityKey(ability); if (key.Contains("parry") || key.Contains("revive") || key.Contains("rbd") || key.Contains("return")) continue;
                int score = ScoreAbilityForDistance(key, dist);
                if (score > bestScore) { bestScore = score; bestSlot = i; }
            }
            // A best score of 0 means nothing suits the distance, so no cast starts.
            if (bestSlot >= 0 && bestScore > 0) { StartBotAbilityCast(bot, sc, bestSlot, dist); SetSlotButton(bot.Input, bestSlot, true); }
        }

        private static int ScoreAbilityForDistance(string key, Fix dist)
        {
            // The first matching keyword group wins, so a key containing both "sword" and "dash"
            // scores as close range. Unrecognised keys score 50 within 17 units and 25 beyond, so
            // they are cast when nothing else is ready.
            bool isCloseRange = dist <= (Fix)6.5; bool isMidRange = dist <= (Fix)17.0;
            if (key.Contains("hando") || key.Contains("stronghit") || key.Contains("sword") || key.Contains("spike") || key.Contains("macho") || key.Contains("blacksun")) return isCloseRange ? 95 : 0;
            if (key.Contains("hideandseek") || key.Contains("lordx")) return isMidRange ? 90 : 0;
            if (key.Contains("fuga") || key.Contains("bow") || key.Contains("beam") || key.Contains("grenade") || key.Contains("missile") || key.Contains("gun") || key.Contains("tusk") || key.Contains("hierophant")) return (dist <= (Fix)34.0) ? 80 : 0;
            if (key.Contains("meteor") || key.Contains("warudo") || key.Contains("timestop") || key.Contains("heaven") || key.Contains("rolling") || key.Contains("wou") || key.Contains("cmoon")) return (dist <= (Fix)38.0) ? 75 : 0;
            if (key.Contains("flamethrower")) return (dist <= (Fix)11.5) ? 85 : 0;
            if (key.Contains("dash")) return (dist >= (Fix)7.0 && dist <= (Fix)18.0) ? 60 : 0;
            return isMidRange ? 50 : 25;
        }

        private static void StartBotAbilityCast(BotRuntime bot, SlimeController sc, int slot012, Fix dist)
        {
            var abls = SlimeAbilitiesField?.GetValue(sc) as List<AbilityMonoBehaviour>;
            string key = (abls != null && slot012 >= 0 && slot012 < abls.Count && abls[slot012] != null) ? GetAbilityKey(abls[slot012]) : "";
            // The hold time comes from the first matching keyword, defaulting to 0.08 s. A "fuga"
            // key held at 20 units of distance gets 1.15 s, at 10 units 0.65 s.
            double hold = 0.08; if (key.Contains("fuga")) hold = (dist > (Fix)14.0) ? 1.15 : 0.65;
            else if (key.Contains("stronghit")) hold = 0.65; else if (key.Contains("hando")) hold = 0.32;
            else if (key.Contains("bow") || key.Contains("beam")) hold = 0.55; else if (key.Contains("flamethrower")) hold = 1.25;
            else if (key.Contains("meteor") || key.Contains("boogie") || key.Contains("lifecontrol") || key.Contains("royal")) hold = 0.35;
            // Only records the cast. Callers press the matching button themselves on the same
            // tick.
            bot.ActiveCastSlot = slot012; bot.CastHoldRem = (Fix)hold;
        }

        private static bool HasCloseRangeAbility(SlimeController sc)
        {
            var abls = SlimeAbilitiesField?.GetValue(sc) as List<AbilityMonoBehaviour>; if (abls == null) return false;
            // Unlike the casting checks, this scans every ability, not just the first three.
            for (int i = 0; i < abls.Count; i++) { string key = GetAbilityKey(abls[i]); if (key.Contains("hando") || key.Contains("stronghit") || key.Contains("sword") || key.Contains("blacksun") || key.Contains("flamethrower")) return true; }
            return false;
        }

        private static int FindSlotByKeyword(SlimeController sc, string kw)
        {
            var abls = SlimeAbilitiesField?.GetValue(sc) as List<AbilityMonoBehaviour>; if (abls == null) return -1;
            for (int i = 0; i < abls.Count && i < 3; i++) if (GetAbilityKey(abls[i]).Contains(kw)) return i; return -1;
        }

        /// <summary>
        /// Lowercased type name plus game object name, so keyword checks match either part.
        /// </summary>
        private static string GetAbilityKey(AbilityMonoBehaviour ab) => ab == null ? string.Empty : (ab.GetType().Name + "_" + (ab.gameObject != null ? ab.gameObject.name : "")).ToLowerInvariant();
        private static bool IsSlotReady(SlimeController sc, int slot012)
        {
            if (sc == null || SlimeIsCastableMethod == null) return false;
            // Reflection failures count as not ready.
            try { return (bool)SlimeIsCastableMethod.Invoke(sc, new object[] { slot012 }); } catch { return false; }
        }
        /// <summary>
        /// Slot numbers outside 0..2 are ignored.
        /// </summary>
        private static void SetSlotButton(BotVirtualInput inp, int slot012, bool down) { if (slot012 == 0) inp.Ab1 = down; else if (slot012 == 1) inp.Ab2 = down; else if (slot012 == 2) inp.Ab3 = down; }

        private static void SyncForceInputProfile(Player p, BotVirtualInput inp)
        {
            try
            {
                // The aim angle is mapped to 0..2π and then to a byte in 1..255. Right gives 1,
                // and left (π) gives 127 + 1 = 128.
                float ang = Mathf.Atan2((float)inp.AimDir.y, (float)inp.AimDir.x);
                if (ang < 0f) ang += 6.2831855f;
                byte packedAim = (byte)Mathf.Clamp(Mathf.RoundToInt((ang / 6.2831855f) * 254.0f) + 1, 1, 255);
                // Movement counts as a direction only beyond ±0.25 on each axis. Exceptions from
                // the forced profile are swallowed.
                bool up = inp.MoveY > (Fix)0.25; bool down = inp.MoveY < (Fix)(-0.25); bool rt = inp.MoveX > (Fix)0.25; bool lt = inp.MoveX < (Fix)(-0.25);
                p.ForceSetInputProfile(false, false, inp.Jump, inp.Ab1, inp.Ab2, inp.Ab3, packedAim, up, lt, down, rt);
            }
            catch { }
        }

        /// <summary>
        /// Bots get their own input, and the human gets the frozen input during takeover. For
        /// anyone else the call returns false.
        /// </summary>
        internal static bool TryGetVirtualInput(Player p, out BotVirtualInput inp)
        { inp = null; if (p == null) return false; if (_botsByPlayerId.TryGetValue(p.Id, out BotRuntime st)) { inp = st.Input; return true; } if (ControlledBotPlayerId >= 0 && p.Id == _humanPlayerId) { inp = _frozenHumanInput; return true; } return false; }

        /// <summary>
        /// Boxes in states other than ready or select, such as join, are ignored. At least one must
        /// be ready and none may still be selecting.
        /// </summary>
        internal static bool CanStartLocalWithBots(CharacterSelectHandler csh)
        {
            if (csh == null || EnabledBotCount <= 0) return false;
            var boxes = CshBoxesField?.GetValue(csh) as CharacterSelectBox[]; if (boxes == null) return false;
            int readyCount = 0, selectingCount = 0;
            for (int i = 0; i < boxes.Length; i++) if (boxes[i] != null) { string state = CsbMenuStateField?.GetValue(boxes[i])?.ToString() ?? ""; if (state.Equals("ready", StringComparison.OrdinalIgnoreCase)) readyCount++; else if (state.Equals("select", StringComparison.OrdinalIgnoreCase)) selectingCount++; }
            return readyCount >= 1 && selectingCount == 0;
        }

        /// <summary>
        /// Marks the start button available and recolors its border with the handler's orange
        /// color.
        /// </summary>
        internal static void ForceEnableStartButtonVisual(CharacterSelectHandler csh)
        { if (csh == null) return; try { CshStartAvailField?.SetValue(csh, true); var border = CshStartBorderField?.GetValue(csh) as Image; if (border != null && CshOrangeField != null) border.color = (Color)CshOrangeField.GetValue(csh); } catch { } }
        /// <summary>
        /// Errors from the start routine are logged, not rethrown.
        /// </summary>
        internal static void InvokeStartGameInner(CharacterSelectHandler csh)
        { try { CshTryStartInnerMethod?.Invoke(csh, null); } catch (Exception e) { Plugin.Log?.LogError("[Bots] TryStartGame_inner error: " + e); } }

        /// <summary>
        /// Per-bot state for one match. Timers are in seconds and count down by dt in
        /// UpdateBotBrain.
        /// </summary>
        private sealed class BotRuntime
        {
            public int SlotIndex;
            public int PlayerId;
            public Fix CastHoldRem;
            public Fix CastCooldownGap;
            public Fix ComeToHumanTimer;
            public Fix StrafeTimer;
            public Fix JumpCooldown;
            public Fix StuckTimer;
            public Vec2 LastCheckPos;
            public Fix StrafeDir = Fix.One;
            public BotVirtualInput Input = new BotVirtualInput();
            public int ActiveCastSlot = -1;
            public Fix ForcedCastSlot = (Fix)(-1L);
            public int PendingCommandSlot = -1;
            public BotBehaviorMode SavedModeBeforeFreeze;
        }

        /// <summary>
        /// ClearButtons resets movement, buttons and the mouse flag each tick, but keeps AimDir,
        /// PrevJump, JumpPressedThisTick and MouseWorld. This lets aim persist between ticks.
        /// </summary>
        internal sealed class BotVirtualInput
        {
            public Fix MoveX, MoveY;
            public bool Jump, PrevJump;
            public bool JumpPressedThisTick;
            public bool Ab1, Ab2, Ab3;
            public Vec2 AimDir = Vec2.right;
            public Vector2 MouseWorld;
            public bool UseMouseWorld;
            public void ClearButtons() { MoveX = Fix.Zero; MoveY = Fix.Zero; Jump = false; Ab1 = false; Ab2 = false; Ab3 = false; UseMouseWorld = false; }
        }
    }
}
