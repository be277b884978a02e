/*
 * Runs a timed overtime for classic battle rounds and replaces the vanilla sudden death while it
 * is enabled. The Updater patches call OnPreLevelLoad to reset all state and call OnTickSimulation
 * after every simulation tick. OnTickSimulation moves Phase through these steps: Intro at 85
 * seconds of round time, once no time stop is active; Active at 90 seconds, with a 60 second
 * countdown; FinalDrop at 3.6 seconds left; and Detonated at zero, which kills every player. The
 * static state shared across ticks is the barrier rectangle, the saved player speeds and the
 * delayed winner menu. The SlimeController and GameSessionHandler patches read this state to block
 * some abilities, suppress sudden death and hold back the winner menu.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.SpecialRounds
{
    public static class OvertimeManager
    {
        /// <summary>
        /// OnTickSimulation, StartOvertimeNow, ExecuteFinalApocalypseDetonation and OnPreLevelLoad
        /// are the only places that assign Phase.
        /// </summary>
        public static OvertimePhase Phase { get; private set; } = OvertimePhase.Inactive;
        /// <summary>
        /// Intro and Detonated are not counted, so ability blocking and the overtime rules apply
        /// only while the countdown is running.
        /// </summary>
        public static bool IsOvertimeActive => Phase == OvertimePhase.Active || Phase == OvertimePhase.FinalDrop;
        /// <summary>
        /// Set to true only for the duration of the kill calls made by this class, and cleared in
        /// finally blocks so an exception cannot leave it set.
        /// </summary>
        public static bool IsOvertimeLethalKillActive { get; private set; }
        public static bool IsSpaceMap { get; private set; }
        /// <summary>
        /// Counts down from OvertimeDuration while Active or FinalDrop and is clamped at zero.
        /// </summary>
        public static Fix OvertimeRemaining { get; private set; }

        /// <summary>
        /// All four values are seconds: the intro starts at 90 - 5 = 85 seconds, overtime at 90,
        /// and the final drop when 3.6 seconds remain.
        /// </summary>
        public const double ClassicDurationBeforeOvertime = 90.0;
        public const double IntroLeadSeconds = 5.0;
        public const double OvertimeDuration = 60.0;
        public const double FinalDropLeadSeconds = 3.6;

        /// <summary>
        /// Barrier rectangle set once by ComputeArenaBarrierBounds when overtime starts, then read
        /// every tick by CheckBarrierKills and OvertimeDrops.
        /// </summary>
        private static Fix _minX, _maxX, _minY, _maxY;
        /// <summary>
        /// When false, CheckBarrierKills ignores _minY and only the left, right and top edges are
        /// lethal.
        /// </summary>
        private static bool _hasBottomBarrier;
        /// <summary>
        /// Holds each player's maxSpeed from before the boost, so the boost is applied only once
        /// per PlayerPhysics and RestoreAllSpeeds can undo it.
        /// </summary>
        private static readonly Dictionary<PlayerPhysics, Fix> _origSpeeds = new Dictionary<PlayerPhysics, Fix>();
        /// <summary>
        /// Reflection handles to private members; any of them can be null, and every use checks for
        /// that or is wrapped in try/catch.
        /// </summary>
        private static readonly FieldInfo SessionLevelTypeField = AccessTools.Field(typeof(GameSessionHandler), "levelType");
        private static readonly MethodInfo SessionActivateWinnerTriangleMethod = AccessTools.Method(typeof(GameSessionHandler), "ActivateWinnerTriangle");
        /// <summary>
        /// Handler captured by the ActivateWinnerTriangle prefix while the menu is held back;
        /// consumed and cleared when the menu is released.
        /// </summary>
        private static GameSessionHandler _delayedWinnerGsh;
        /// <summary>
        /// _delayingWinnerMenu is set at detonation. _allowWinnerMenuNow is set once the theme has
        /// finished, so the re-invoked ActivateWinnerTriangle is let through by the prefix.
        /// </summary>
        private static bool _delayingWinnerMenu;
        private static bool _allowWinnerMenuNow;

        private static readonly FieldInfo SlimeAbilitiesField = AccessTools.Field(typeof(SlimeController), "abilities");
        private static readonly FieldInfo SlimeCooldownTimersField = AccessTools.Field(typeof(SlimeController), "abilityCooldownTimers");
        private static readonly FieldInfo PhysicsMaxSpeedField = AccessTools.Field(typeof(PlayerPhysics), "maxSpeed");
        private static readonly FieldInfo KillZoneWaterHeightCapitalField = AccessTools.Field(typeof(KillZone), "WaterHeight");
        private static readonly PropertyInfo PlayerExtraLifeProp = AccessTools.Property(typeof(Player), "ExtraLife");
        private static readonly MethodInfo ColSetInvulnMethod = AccessTools.Method(typeof(PlayerCollision), "SetInvulnerable");

        public static bool IsClassicOvertimeEligible()
        {
            // Overtime is skipped whenever a special round is active, even when the config enables
            // it.
            return BoplAnimePack.Enhancements.EnhancementsConfig.ClassicOvertimeEnabled && !SpecialRoundManager.IsSpecialActive;
        }

        public static bool ShouldBlockVanillaSuddenDeath()
        {
            // Used by the ActivateSuddenDeath prefix, so vanilla sudden death stays available
            // outside an active battle arena.
            return IsClassicOvertimeEligible() && SpecialRoundHelpers.IsInActiveBattleArena(out _);
        }

        public static bool ShouldDelayWinnerMenu()
        {
            // True only between detonation and the end of the theme; during that time every
            // ActivateWinnerTriangle call is swallowed and its handler recorded.
            return _delayingWinnerMenu && !_allowWinnerMenuNow && Phase == OvertimePhase.Detonated;
        }

        /// <summary>
        /// Resets everything to Inactive. Speeds are restored first because RestoreAllSpeeds reads
        /// _origSpeeds before it clears it.
        /// </summary>
        public static void OnPreLevelLoad()
        {
            RestoreAllSpeeds();
            Phase = OvertimePhase.Inactive;
            IsOvertimeLethalKillActive = false;
            IsSpaceMap = false;
            OvertimeRemaining = Fix.Zero;
            _delayedWinnerGsh = null;
            _delayingWinnerMenu = false;
            _allowWinnerMenuNow = false;

            OvertimeVfx.EnsureInstance().ResetAll();
            OvertimeDrops.ResetAll();
        }

        /// <summary>
        /// The order of checks matters: the winner menu release comes before the arena check, and
        /// the game-ended check comes before the phase logic, so that a finished round never
        /// advances the countdown.
        /// </summary>
        public static void OnTickSimulation(Fix dt)
        {
            // While the menu is held back, the rest of the tick is skipped every time until the
            // VFX reports that the theme has finished.
            if (_delayingWinnerMenu && Phase == OvertimePhase.Detonated)
            {
                if (OvertimeVfx.EnsureInstance().IsThemeFinishedForMenu(3.4f))
                {
                    _delayingWinnerMenu = false;
                    _allowWinnerMenuNow = true;
                    // Falls back to the current session handler if the prefix never captured one.
                    GameSessionHandler gsh = _delayedWinnerGsh ?? SpecialRoundHelpers.GetSessionHandler();
                    _delayedWinnerGsh = null;
                    if (gsh != null && gsh.gameObject != null && gsh.gameObject.activeInHierarchy)
                    {
                        // Because _allowWinnerMenuNow is now true, ShouldDelayWinnerMenu returns
                        // false and the prefix lets this call through to the original method; any
                        // exception is swallowed.
                        try { SessionActivateWinnerTriangleMethod?.Invoke(gsh, null); } catch { }
                    }
                }
                return;
            }

            // Leaving the arena at any phase resets all state, including a pending detonation
            // countdown.
            if (!SpecialRoundHelpers.IsInActiveBattleArena(out GameSessionHandler session) || session == null)
            {
                if (Phase != OvertimePhase.Inactive) OnPreLevelLoad();
                return;
            }

            if (!IsClassicOvertimeEligible())
            {
                return;
            }

            // Each tick, a sudden-death value below 9000 is raised to 9999, in addition to the
            // ActivateSuddenDeath prefix that blocks activation.
            if (SpecialRoundHelpers.SessionSuddenDeathField != null)
            {
                try
                {
                    Fix currentSd = (Fix)SpecialRoundHelpers.SessionSuddenDeathField.GetValue(session);
                    if (currentSd < (Fix)9000) SpecialRoundHelpers.SessionSuddenDeathField.SetValue(session, (Fix)9999);
                }
                catch { }
            }

            // A round that ends before detonation stops overtime and its VFX. Detonated is left
            // unchanged here, so after the menu is released it stays Detonated until the next
            // level load.
            if (GameSessionHandler.HasGameEnded())
            {
                if (Phase == OvertimePhase.Intro || Phase == OvertimePhase.Active || Phase == OvertimePhase.FinalDrop)
                {
                    RestoreAllSpeeds();
                    OvertimeVfx.EnsureInstance().StopForEarlyWin();
                    Phase = OvertimePhase.Inactive;
                }
                return;
            }

            // Zero or negative steps are skipped, so the countdown never runs backward.
            if (dt <= Fix.Zero) return;

            Fix elapsed = BoplAnimePack.Enhancements.BattleHudTracker.RoundElapsedSim;
            Fix introStart = (Fix)(ClassicDurationBeforeOvertime - IntroLeadSeconds); // 85.0f
            Fix breakTime = (Fix)ClassicDurationBeforeOvertime; // 90.0f

            if (Phase == OvertimePhase.Inactive)
            {
                // If a time stop is active at 85 seconds, the intro waits and starts on the first
                // tick after it ends.
                if (elapsed >= introStart && !BoplAnimePack.Enhancements.BattleHudTracker.IsAnyTimeStopActive())
                {
                    IsSpaceMap = DetectSpaceArena(session);
                    Phase = OvertimePhase.Intro;
                    OvertimeVfx.EnsureInstance().BeginIntro(IsSpaceMap);
                }
            }
            else if (Phase == OvertimePhase.Intro)
            {
                // Only round time is checked here, so a late intro can be followed almost at once
                // by the start of overtime.
                if (elapsed >= breakTime)
                {
                    StartOvertimeNow(session);
                }
            }
            else if (Phase == OvertimePhase.Active || Phase == OvertimePhase.FinalDrop)
            {
                // Example: with 45 seconds remaining, OvertimeDrops receives 60 - 45 = 15 seconds
                // of overtime elapsed.
                OvertimeRemaining -= dt;
                if (OvertimeRemaining < Fix.Zero) OvertimeRemaining = Fix.Zero;
                OvertimeVfx.EnsureInstance().SyncRemaining((float)OvertimeRemaining);

                EnforceActiveOvertimeBuffsAndRules(dt);
                CheckBarrierKills();
                OvertimeDrops.OnOvertimeTick((Fix)OvertimeDuration - OvertimeRemaining, _minX, _maxX, _minY, _maxY, IsSpaceMap);

                // This fires once: after the switch to FinalDrop, the Phase == Active check fails
                // on later ticks.
                if (Phase == OvertimePhase.Active && OvertimeRemaining <= (Fix)FinalDropLeadSeconds)
                {
                    Phase = OvertimePhase.FinalDrop;
                    OvertimeVfx.EnsureInstance().BeginFinalDrop();
                }

                // Detonation sets Phase to Detonated, so this branch is not entered again.
                if (OvertimeRemaining <= Fix.Zero)
                {
                    ExecuteFinalApocalypseDetonation();
                }
            }
        }

        private static void StartOvertimeNow(GameSessionHandler session)
        {
            // Space detection runs again here, and the bounds are computed before BeginOvertime,
            // which receives them as floats.
            IsSpaceMap = DetectSpaceArena(session);
            ComputeArenaBarrierBounds(IsSpaceMap);

            Phase = OvertimePhase.Active;
            OvertimeRemaining = (Fix)OvertimeDuration; // 60.0f
            // Effects that alter time or dimensions are ended before the first Active tick, so
            // overtime always starts at normal time scale.
            ForceBreakDimensionsAndTimeStops();

            OvertimeVfx.EnsureInstance().BeginOvertime(IsSpaceMap, (float)_minX, (float)_maxX, (float)_minY, (float)_maxY, _hasBottomBarrier);
        }

        /// <summary>
        /// Ends the pack's time and dimension abilities through their managers, then ends and
        /// destroys every TimeStop in the scene, and finally resets the player time scale and the
        /// global _Timestop01 shader value to 1.
        /// </summary>
        private static void ForceBreakDimensionsAndTimeStops()
        {
            BoplAnimePack.Abilities.MadeInHeavenManager.Instance?.ForceEndAll();
            BoplAnimePack.Abilities.AnimePackManager.Instance?.ForceEndZaWarudo();
            BoplAnimePack.Abilities.JoJoPack2Manager.Instance?.ForceEndAllKingCrimson();
            BoplAnimePack.Abilities.JoJoPack3Manager.Instance?.ForceEndAllD4C();
            BoplAnimePack.Abilities.AbilityPack4Manager.Instance?.ForceEndAllBlackSun();

            TimeStop[] activeTimeStops = UnityEngine.Object.FindObjectsOfType<TimeStop>();
            for (int i = 0; i < activeTimeStops.Length; i++)
            {
                if (activeTimeStops[i] == null || activeTimeStops[i].IsDestroyed) continue;
                // End and destroy each sit in their own try, so a failing End still lets the
                // object be destroyed.
                try { activeTimeStops[i].End(); } catch { }
                try { Updater.DestroyFix(activeTimeStops[i].gameObject); } catch { }
            }

            GameTime.PlayerTimeScale = Fix.One;
            Shader.SetGlobalFloat("_Timestop01", 1.0f);
        }

        /// <summary>
        /// Runs every overtime tick. Each live slime's maxSpeed is raised once to 1.2 times its
        /// saved value, and eligible cooldown timers get 0.55 × dt added. Example: at dt = 1/60
        /// that is about 0.0092 per tick, or 0.55 per second.
        /// </summary>
        private static void EnforceActiveOvertimeBuffsAndRules(Fix dt)
        {
            List<SlimeController> activeSlimes = BoplAnimePack.Abilities.VfxHelper.GetAliveSlimes();
            Fix timerBoostPerTick = dt * (Fix)0.55;

            for (int i = 0; i < activeSlimes.Count; i++)
            {
                SlimeController sc = activeSlimes[i];
                if (sc == null || sc.IsDestroyed) continue;

                int pid = sc.GetPlayerId();
                PlayerPhysics physics = sc.GetComponent<PlayerPhysics>();
                // The ContainsKey check keeps the boost from compounding; a slime with a new
                // PlayerPhysics is boosted again.
                if (physics != null && PhysicsMaxSpeedField != null && !_origSpeeds.ContainsKey(physics))
                {
                    Fix baseSpeed = (Fix)PhysicsMaxSpeedField.GetValue(physics);
                    _origSpeeds[physics] = baseSpeed;
                    PhysicsMaxSpeedField.SetValue(physics, baseSpeed * (Fix)1.2);
                }

                // The timer boost is skipped entirely for a player holding an ability, and skipped
                // per slot for latched slots.
                if (!BoplAnimePack.Abilities.AbilityHoldController.IsPlayerHolding(pid))
                {
                    Fix[] cds = SlimeCooldownTimersField?.GetValue(sc) as Fix[];
                    List<AbilityMonoBehaviour> abList = SlimeAbilitiesField?.GetValue(sc) as List<AbilityMonoBehaviour>;

                    if (cds != null)
                    {
                        // Iterates up to the shorter of the two lists. If the abilities list
                        // cannot be read, every timer is considered and no blocking check is made.
                        int limit = abList != null ? Math.Min(cds.Length, abList.Count) : cds.Length;
                        for (int slotIdx = 0; slotIdx < limit; slotIdx++)
                        {
                            if (abList != null && IsAbilityBlockedInOvertime(abList[slotIdx])) continue;

                            if (!BoplAnimePack.Abilities.AbilityHoldController.IsSlotLatched(pid, slotIdx))
                            {
                                // Only timers strictly between 0 and 90 are changed, so values at
                                // or below zero, or at or above 90, stay as they are.
                                if (cds[slotIdx] > Fix.Zero && cds[slotIdx] < (Fix)ClassicDurationBeforeOvertime)
                                {
                                    cds[slotIdx] += timerBoostPerTick;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A slime dies as soon as it touches or crosses the left, right or top edge. The bottom
        /// edge counts only when _hasBottomBarrier is true, since all comparisons are inclusive.
        /// </summary>
        private static void CheckBarrierKills()
        {
            List<SlimeController> slimes = BoplAnimePack.Abilities.VfxHelper.GetAliveSlimes();
            for (int i = 0; i < slimes.Count; i++)
            {
                SlimeController sc = slimes[i];
                if (!BoplAnimePack.Abilities.VfxHelper.IsSlimeValidAndAlive(sc)) continue;

                Vec2 pos = BoplAnimePack.Abilities.VfxHelper.GetSlimePosition(sc);
                bool outOfBounds = pos.x <= _minX || pos.x >= _maxX || pos.y >= _maxY || (_hasBottomBarrier && pos.y <= _minY);

                if (outOfBounds)
                {
                    // Prefers the active collision and falls back to the slime's base collision.
                    PlayerCollision col = sc.GetActivePlayerCollision() ?? sc.GetPlayerCollision();
                    if (col != null && !col.IsDestroyed)
                    {
                        OvertimeVfx.EnsureInstance().PlayBarrierKillBurst(pos);
                        IsOvertimeLethalKillActive = true;
                        try { col.killPlayer(sc.GetPlayerId(), true, true); }
                        finally { IsOvertimeLethalKillActive = false; }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the player's respawn positions, then writes an ExtraLife enum value chosen by
        /// name. Each step is guarded, so a failure leaves the rest of the player untouched.
        /// </summary>
        private static void ClearPlayerExtraLifeAndRevives(Player p)
        {
            if (p == null) return;
            try { p.RespawnPositions?.Clear(); } catch { }

            if (PlayerExtraLifeProp != null && PlayerExtraLifeProp.CanWrite)
            {
                try
                {
                    Type propType = PlayerExtraLifeProp.PropertyType;
                    // Defaults to the value with numeric 0. The first name that contains "Not" or
                    // "None", or that starts with "No" (ignoring case), replaces it.
                    object noLifeVal = Enum.ToObject(propType, 0);
                    string[] names = Enum.GetNames(propType);
                    for (int i = 0; i < names.Length; i++)
                    {
                        if (names[i].IndexOf("Not", StringComparison.OrdinalIgnoreCase) >= 0 || names[i].IndexOf("None", StringComparison.OrdinalIgnoreCase) >= 0 || names[i].IndexOf("No", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            noLifeVal = Enum.Parse(propType, names[i]);
                            break;
                        }
                    }
                    PlayerExtraLifeProp.SetValue(p, noLifeVal);
                }
                catch { }
            }
        }

        /// <summary>
        /// Phase becomes Detonated first, so the winner menu is held back from the first kill on.
        /// Revive indicators and extra lives are then removed so that no one can come back.
        /// </summary>
        private static void ExecuteFinalApocalypseDetonation()
        {
            Phase = OvertimePhase.Detonated;
            _delayingWinnerMenu = true;
            _allowWinnerMenuNow = false;
            RestoreAllSpeeds();
            OvertimeVfx.EnsureInstance().TriggerDetonationFlash();

            RevivePositionIndicator[] reviveIndicators = UnityEngine.Object.FindObjectsOfType<RevivePositionIndicator>();
            for (int i = 0; i < reviveIndicators.Length; i++)
            {
                if (reviveIndicators[i] != null)
                {
                    try { Updater.DestroyFix(reviveIndicators[i].gameObject); } catch { }
                }
            }

            List<Player> allPlayers = PlayerHandler.Get()?.PlayerList();
            if (allPlayers != null)
            {
                for (int i = 0; i < allPlayers.Count; i++)
                {
                    ClearPlayerExtraLifeAndRevives(allPlayers[i]);
                }
            }

            // A HashSet merges slimes from the alive list and from the scene search without
            // duplicates, so each slime is killed only once.
            HashSet<SlimeController> targetSlimes = new HashSet<SlimeController>();
            List<SlimeController> aliveSlimesList = BoplAnimePack.Abilities.VfxHelper.GetAliveSlimes();
            for (int i = 0; i < aliveSlimesList.Count; i++)
            {
                if (aliveSlimesList[i] != null && !aliveSlimesList[i].IsDestroyed) targetSlimes.Add(aliveSlimesList[i]);
            }
            SlimeController[] allSlimeObjs = UnityEngine.Object.FindObjectsOfType<SlimeController>();
            for (int i = 0; i < allSlimeObjs.Length; i++)
            {
                if (allSlimeObjs[i] != null && !allSlimeObjs[i].IsDestroyed) targetSlimes.Add(allSlimeObjs[i]);
            }

            IsOvertimeLethalKillActive = true;
            try
            {
                foreach (SlimeController sc in targetSlimes)
                {
                    // Extra lives are cleared again right before each kill, in case they were
                    // restored after the earlier pass.
                    ClearPlayerExtraLifeAndRevives(PlayerHandler.Get()?.GetPlayer(sc.GetPlayerId()));

                    PlayerCollision col = sc.GetActivePlayerCollision() ?? sc.GetPlayerCollision();
                    if (col != null && !col.IsDestroyed)
                    {
                        // Invulnerability is switched off by calling SetInvulnerable with false
                        // before the kill; a failure here is ignored and the kill still runs.
                        try { ColSetInvulnMethod?.Invoke(col, new object[] { false, uint.MaxValue }); } catch { }
                        col.killPlayer(sc.GetPlayerId(), false, true);
                    }
                }

                // A second pass kills any Player still alive whose slime was not reached through a
                // collision.
                if (allPlayers != null)
                {
                    for (int i = 0; i < allPlayers.Count; i++)
                    {
                        Player p = allPlayers[i];
                        if (p != null && p.IsAlive)
                        {
                            ClearPlayerExtraLifeAndRevives(p);
                            try { p.Kill(p.Id, Updater.SimulationTicks); } catch { }
                        }
                    }
                }
            }
            finally
            {
                IsOvertimeLethalKillActive = false;
            }
        }

        /// <summary>
        /// Returns true only during Active or FinalDrop, for the listed pack ability types, for
        /// objects that carry a TimeStop or Revive component, or for types or objects whose names
        /// contain "TimeStop" or "Revive".
        /// </summary>
        public static bool IsAbilityBlockedInOvertime(AbilityMonoBehaviour ability)
        {
            if (!IsOvertimeActive || ability == null) return false;

            if (ability is BoplAnimePack.Abilities.KingCrimsonAbility ||
                ability is BoplAnimePack.Abilities.MadeInHeavenAbility ||
                ability is BoplAnimePack.Abilities.BlackSunAbility ||
                ability is BoplAnimePack.Abilities.D4CAbility ||
                ability is BoplAnimePack.Abilities.ZaWarudoAbility ||
                ability is BoplAnimePack.Abilities.MandomAbility ||
                ability is BoplAnimePack.Abilities.ReturnByDeathAbility)
            {
                return true;
            }

            if (ability.gameObject.GetComponent<TimeStop>() != null || ability.gameObject.GetComponent<Revive>() != null)
                return true;

            string abName = ability.GetType().Name;
            string goName = ability.gameObject != null ? ability.gameObject.name : string.Empty;
            if (abName.IndexOf("TimeStop", StringComparison.OrdinalIgnoreCase) >= 0 ||
                abName.IndexOf("Revive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                goName.IndexOf("TimeStop", StringComparison.OrdinalIgnoreCase) >= 0 ||
                goName.IndexOf("Revive", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called only from the ActivateWinnerTriangle prefix; a later call overwrites the earlier
        /// handler.
        /// </summary>
        public static void RegisterDelayedWinnerMenu(GameSessionHandler gsh)
        {
            _delayedWinnerGsh = gsh;
        }

        /// <summary>
        /// Checks the level type name first: "Space" means true, and the listed names mean false.
        /// Otherwise it falls back to the KillZone: a missing or inactive KillZone means space, and
        /// so does a water height at or below -18.5. Any other case returns false.
        /// </summary>
        private static bool DetectSpaceArena(GameSessionHandler session)
        {
            if (session != null && SessionLevelTypeField != null)
            {
                try
                {
                    object levelTypeVal = SessionLevelTypeField.GetValue(session);
                    if (levelTypeVal != null)
                    {
                        string levelTypeName = levelTypeVal.ToString();
                        if (levelTypeName.IndexOf("Space", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                        if (levelTypeName.IndexOf("Grass", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            levelTypeName.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            levelTypeName.IndexOf("Normal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            levelTypeName.IndexOf("Default", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            levelTypeName.IndexOf("Ice", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return false;
                        }
                    }
                }
                catch { }
            }

            KillZone kz = UnityEngine.Object.FindObjectOfType<KillZone>();
            if (kz == null || !kz.gameObject.activeInHierarchy)
            {
                return true;
            }

            if (KillZoneWaterHeightCapitalField != null)
            {
                try
                {
                    float waterH = (float)KillZoneWaterHeightCapitalField.GetValue(kz);
                    return waterH <= -18.5f;
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// Builds the barrier from the union of the active wall bounds, padded and clamped.
        /// Example: walls spanning x from -20 to 20 give -26.5, which is then widened to the
        /// fallback of -30.5. A left edge at -40 gives -46.5, which is clamped to -42.
        /// </summary>
        private static void ComputeArenaBarrierBounds(bool isSpace)
        {
            float waterLevel = (float)ModStats.GetCurrentWaterLevel();
            KillZone killZone = UnityEngine.Object.FindObjectOfType<KillZone>();
            if (killZone != null && KillZoneWaterHeightCapitalField != null)
            {
                // The KillZone water height overrides ModStats' value when it can be read.
                try { waterLevel = (float)KillZoneWaterHeightCapitalField.GetValue(killZone); } catch { }
            }

            float left = float.MaxValue;
            float right = float.MinValue;
            float low = float.MaxValue;
            float high = float.MinValue;
            bool foundWall = false;

            StickyRoundedRectangle[] walls = UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>();
            for (int i = 0; i < walls.Length; i++)
            {
                StickyRoundedRectangle w = walls[i];
                if (w == null || w.IsDestroyed || !w.gameObject.activeInHierarchy) continue;
                SpriteRenderer sr = w.GetComponent<SpriteRenderer>();
                Vector3 center = sr != null ? sr.bounds.center : w.transform.position;
                // A wall with no SpriteRenderer is treated as a box of half-size 3 by 2 around its
                // transform.
                Vector3 extents = sr != null ? sr.bounds.extents : new Vector3(3f, 2f, 0f);

                // On normal maps, walls more than 3 units below the water are ignored. On space
                // maps, walls beyond |x| 48 or |y| 36 are ignored.
                if (!isSpace && center.y < waterLevel - 3.0f) continue;
                if (isSpace && (Mathf.Abs(center.x) > 48f || Mathf.Abs(center.y) > 36f)) continue;

                left = Mathf.Min(left, center.x - extents.x);
                right = Mathf.Max(right, center.x + extents.x);
                low = Mathf.Min(low, center.y - extents.y);
                high = Mathf.Max(high, center.y + extents.y);
                foundWall = true;
            }

            float fallbackLeft = isSpace ? -32.0f : -30.5f;
            float fallbackRight = isSpace ? 32.0f : 30.5f;

            _minX = (Fix)(foundWall ? Mathf.Min(fallbackLeft, Mathf.Max(-42.0f, left - 6.5f)) : fallbackLeft);
            _maxX = (Fix)(foundWall ? Mathf.Max(fallbackRight, Mathf.Min(42.0f, right + 6.5f)) : fallbackRight);
            // The top edge is at least 30. Example: a highest wall edge at 10 gives max(30, 28) =
            // 30.
            _maxY = (Fix)(foundWall ? Mathf.Max(30.0f, high + 18.0f) : 32.0f);

            if (isSpace)
            {
                // Example: a lowest wall edge at -15 gives -22.5, which falls inside the range -26
                // to -17.5 and is used as is.
                _minY = (Fix)(foundWall ? Mathf.Min(-17.5f, Mathf.Max(-26.0f, low - 7.5f)) : -18.5f);
                _hasBottomBarrier = true;
            }
            else
            {
                // On non-space maps _minY sits half a unit below the water line; it is passed to
                // the VFX and drops but never kills.
                _minY = (Fix)(waterLevel - 0.5f);
                _hasBottomBarrier = false;
            }
        }

        /// <summary>
        /// Writes back every saved speed whose PhysicsMaxSpeed key is still non-null, then clears
        /// the map so the next overtime saves fresh values.
        /// </summary>
        private static void RestoreAllSpeeds()
        {
            if (PhysicsMaxSpeedField != null)
            {
                foreach (KeyValuePair<PlayerPhysics, Fix> kvp in _origSpeeds)
                {
                    if (kvp.Key != null)
                    {
                        try { PhysicsMaxSpeedField.SetValue(kvp.Key, kvp.Value); }
                        catch { }
                    }
                }
            }
            _origSpeeds.Clear();
        }
    }

    /// <summary>
    /// Connects OvertimeManager to the simulation loop: reset before each level load, and advance
    /// after every simulation tick with the same deltaTime.
    /// </summary>
    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_Overtime_Updater
    {
        [HarmonyPatch(nameof(Updater.PreLevelLoad))]
        [HarmonyPrefix]
        private static void PreLevelLoad()
        {
            OvertimeManager.OnPreLevelLoad();
        }

        [HarmonyPatch(nameof(Updater.TickSimulation))]
        [HarmonyPostfix]
        private static void PostTick(Fix deltaTime)
        {
            OvertimeManager.OnTickSimulation(deltaTime);
        }
    }

    [HarmonyPatch(typeof(GameSessionHandler))]
    internal static class Patch_Overtime_Session
    {
        [HarmonyPatch(nameof(GameSessionHandler.ActivateSuddenDeath))]
        [HarmonyPrefix]
        private static bool PreActivateSuddenDeath(bool activate)
        {
            if (activate && OvertimeManager.ShouldBlockVanillaSuddenDeath())
            {
                return false;
            }
            return true;
        }

        [HarmonyPatch("ActivateWinnerTriangle")]
        [HarmonyPrefix]
        private static bool PreActivateWinnerTriangle(GameSessionHandler __instance)
        {
            if (OvertimeManager.ShouldDelayWinnerMenu())
            {
                OvertimeManager.RegisterDelayedWinnerMenu(__instance);
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Stops blocked abilities both from being entered and from being reported as castable, but
    /// only during Active or FinalDrop.
    /// </summary>
    [HarmonyPatch(typeof(SlimeController))]
    internal static class Patch_Overtime_BlockAbilities
    {
        private static readonly FieldInfo AbilitiesField = AccessTools.Field(typeof(SlimeController), "abilities");

        private static bool IsSlotBlocked(SlimeController sc, int abilityIndex)
        {
            if (!OvertimeManager.IsOvertimeActive || sc == null || AbilitiesField == null) return false;
            List<AbilityMonoBehaviour> list = AbilitiesField.GetValue(sc) as List<AbilityMonoBehaviour>;
            // A missing list or an out-of-range index counts as not blocked, so the original
            // method handles it.
            if (list == null || abilityIndex < 0 || abilityIndex >= list.Count) return false;
            return OvertimeManager.IsAbilityBlockedInOvertime(list[abilityIndex]);
        }

        [HarmonyPatch(nameof(SlimeController.EnterAbility))]
        [HarmonyPrefix]
        private static bool PreEnterAbility(SlimeController __instance, int abilityIndex)
        {
            return !IsSlotBlocked(__instance, abilityIndex);
        }

        [HarmonyPatch(nameof(SlimeController.isAbilityCastable))]
        [HarmonyPrefix]
        private static bool PreIsCastable(SlimeController __instance, int abilityIndex, ref bool __result)
        {
            // __result is forced to false and the original is skipped; otherwise the original
            // decides.
            if (IsSlotBlocked(__instance, abilityIndex))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }
}
