/*
 * Runs three timed player abilities on the game's fixed-point simulation: a temporary hidden and
 * invulnerable state, a directional gravity field that pushes other players and loose bodies, and
 * a disguised pickup or an attached mine that the owner blows up with a second cast. Cast methods
 * create per-player state in dictionaries keyed by player id. UpdateSim advances all of that state
 * once per simulation step in a fixed order. ResetRound undoes anything still changed and clears
 * the round's state, but keeps each player's remembered mode choice. Private game members are
 * reached through reflection handles resolved once, and the loops that apply C-Moon and mine
 * effects sort players by id before touching them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Менеджер JoJo Pack 2:
    /// - King Crimson (временное скрытие + erase).
    /// - C-Moon (гравитационное поле с выбором стороны тапом).
    /// - Killer Queen (фейк-босбокс/мина, условные детонации, поиск взрывных префабов).
    /// </summary>
    public class JoJoPack2Manager
    {
        /// <summary>
        /// Created on the first EnsureInstance call and then reused for the whole process, so
        /// per-round data lives only as long as ResetRound allows.
        /// </summary>
        public static JoJoPack2Manager Instance { get; private set; }
        /// <summary>
        /// Static and not cleared by ResetRound, so the prefab chosen by FindVanillaExplosionPrefab
        /// is reused across rounds while it still exists.
        /// </summary>
        private static Explosion _cachedVanillaExplosionPrefab;

        /// <summary>
        /// Callers go through this rather than reading Instance directly, so the manager exists
        /// before its first cast or update.
        /// </summary>
        public static JoJoPack2Manager EnsureInstance()
        {
            if (Instance == null) Instance = new JoJoPack2Manager();
            return Instance;
        }

        /// <summary>
        /// Reflection handles for non-public game members, resolved once when the type loads; any
        /// of them is null if the member is not found, and most uses check for that before calling.
        /// </summary>
        private static readonly FieldInfo SlimePickupPrefabField = AccessTools.Field(typeof(SlimeController), "abilityPickupPrefab");
        private static readonly FieldInfo SlimeAbilitiesField = AccessTools.Field(typeof(SlimeController), "abilities");
        private static readonly FieldInfo SlimeIndicatorsField = AccessTools.Field(typeof(SlimeController), "AbilityReadyIndicators");
        private static readonly FieldInfo CooldownTimersField = AccessTools.Field(typeof(SlimeController), "abilityCooldownTimers");
        private static readonly FieldInfo PhysicsMaxSpeedField = AccessTools.Field(typeof(PlayerPhysics), "maxSpeed");
        private static readonly FieldInfo PhysicsApplyGravityField = AccessTools.Field(typeof(PlayerPhysics), "ApplyGravity");
        private static readonly FieldInfo BodyGravityScaleField = AccessTools.Field(typeof(BoplBody), "gravityScale");
        private static readonly MethodInfo PickupInitMethod = AccessTools.Method(typeof(DynamicAbilityPickup), "InitPickup");
        private static readonly MethodInfo PlayerColSetInvulnMethod = AccessTools.Method(typeof(PlayerCollision), "SetInvulnerable");
        private static readonly FieldInfo ExpCanHurtOwnerField = AccessTools.Field(typeof(Explosion), "canHurtOwner");
        /// <summary>
        /// Written with the owner id when a spawned explosion is configured in
        /// TriggerKillerQueenExplosionAt.
        /// </summary>
        private static readonly FieldInfo ExpOwnerIdField = AccessTools.Field(typeof(Explosion), "<PlayerOwnerId>k__BackingField");
        private static readonly FieldInfo ExpIgniteField = AccessTools.Field(typeof(Explosion), "igniteFlammables");

        /// <summary>
        /// The same mask is passed with true in CastKingCrimson and with false in
        /// RestoreKingCrimsonPlayer; the two calls must keep using the same value so the flag set
        /// on entry is the one cleared on exit.
        /// </summary>
        private const uint KingCrimsonInvulnMask = 0x8000u;

        /// <summary>
        /// Active King Crimson states by caster id; a key here makes the player invulnerable,
        /// blocks their ability casts and excludes them from C-Moon effects.
        /// </summary>
        private readonly Dictionary<int, KingCrimsonState> _kcActive = new Dictionary<int, KingCrimsonState>();
        /// <summary>
        /// Seconds left before a player who just left King Crimson may cast again; ticked down and
        /// removed in UpdateKingCrimson.
        /// </summary>
        private readonly Dictionary<int, Fix> _kcExitLockout = new Dictionary<int, Fix>();

        /// <summary>
        /// Last C-Moon direction each player picked; ResetRound does not clear it, so the choice
        /// carries into later rounds.
        /// </summary>
        private readonly Dictionary<int, int> _cmoonSelectedModes = new Dictionary<int, int>();
        private readonly Dictionary<int, CMoonState> _cmoonActive = new Dictionary<int, CMoonState>();
        /// <summary>
        /// Original gravity flag for each player pushed by C-Moon, recorded only the first time
        /// that player is touched so later ticks, which set it to false, cannot overwrite the real
        /// value.
        /// </summary>
        private readonly Dictionary<PlayerPhysics, bool> _cmoonSavedPlayerGravity = new Dictionary<PlayerPhysics, bool>();
        /// <summary>
        /// Original gravityScale for each loose body C-Moon has zeroed, recorded once per body in
        /// the same way as the player flags.
        /// </summary>
        private readonly Dictionary<BoplBody, Fix> _cmoonSavedBodyGravity = new Dictionary<BoplBody, Fix>();

        /// <summary>
        /// At most one fake pickup per owner; a new spawn replaces the owner's entry.
        /// </summary>
        private readonly Dictionary<int, KillerQueenBomb> _kqBombs = new Dictionary<int, KillerQueenBomb>();
        /// <summary>
        /// Every live fake pickup, so IsFakeBomb can answer for any pickup without knowing the
        /// owner.
        /// </summary>
        private readonly HashSet<DynamicAbilityPickup> _kqFakePickups = new HashSet<DynamicAbilityPickup>();
        /// <summary>
        /// At most one planted mine per owner; a mine checked before the owner's fake pickup when
        /// detonating.
        /// </summary>
        private readonly Dictionary<int, KillerQueenMine> _kqPlantedMines = new Dictionary<int, KillerQueenMine>();
        private readonly Dictionary<int, int> _kqSelectedModes = new Dictionary<int, int>();
        private readonly Dictionary<int, Sprite> _kqDisguiseIcons = new Dictionary<int, Sprite>();
        /// <summary>
        /// Disguise chosen for each owner this round; cleared by ResetRound so
        /// GetOrPickKillerQueenDisguise picks again with the new round counter.
        /// </summary>
        private readonly Dictionary<int, NamedSprite> _kqDisguiseCache = new Dictionary<int, NamedSprite>();
        /// <summary>
        /// Increased by one in every ResetRound and mixed into the disguise seed, so the same owner
        /// can get a different disguise each round.
        /// </summary>
        private int _roundCounter;

        private class KingCrimsonState
        {
            public int CasterId;
            public int SlotIndex;
            public Fix Remaining;
            public Fix Elapsed;
            /// <summary>
            /// Counts down after a water bounce; while above zero no new bounce is checked, so one
            /// contact with the water gives one bounce.
            /// </summary>
            public Fix BounceCooldown;
            public Fix OriginalMaxSpeed;
            public bool SpeedModified;
            /// <summary>
            /// Starts true at cast time so the button still held from the cast is not read as a new
            /// press; the player must release and press again to exit early.
            /// </summary>
            public bool PrevButtonDown;
            public Color OriginalSpriteColor;
            public bool ColorSaved;
            public bool IsLocalCaster;
            /// <summary>
            /// Only renderers this state switched off are recorded, so restoring never turns on a
            /// renderer that was already hidden before the cast.
            /// </summary>
            public readonly HashSet<Renderer> HiddenRenderers = new HashSet<Renderer>();
        }

        private KillZone _cachedKillZone;
        /// <summary>
        /// Makes the kill zone search run at most once per round even when no kill zone exists and
        /// the cached value stays null.
        /// </summary>
        private bool _killZoneSearched;

        /// <summary>
        /// Finds the water height by checking the kill zone's own field first, then a static
        /// scene-bounds field, then a fixed -12. A kill zone value is used only when strictly
        /// between -60 and -1; for example -0.5 or -70 is skipped and the scene-bounds value is
        /// tried. The scene-bounds field is read as either Fix or float because either type is
        /// accepted.
        /// </summary>
        private Fix GetCurrentWaterLevel(out KillZone kz)
        {
            if (!_killZoneSearched)
            {
                _killZoneSearched = true;
                _cachedKillZone = UnityEngine.Object.FindObjectOfType<KillZone>();
            }

            kz = _cachedKillZone;

            if (kz != null && KillZoneWaterHeightField != null)
            {
                float wh = (float)KillZoneWaterHeightField.GetValue(kz);
                if (wh < -1.0f && wh > -60f) return (Fix)wh;
            }

            if (SceneBoundsWaterHeightField != null)
            {
                object sbValue = SceneBoundsWaterHeightField.GetValue(null);
                if (sbValue is Fix sbFix) return sbFix;
                if (sbValue is float sbF) return (Fix)sbF;
            }

            return (Fix)(-12.0);
        }

        /// <summary>
        /// Stops a King Crimson caster from falling into the water by throwing them upward once
        /// they come within 0.7 of the water level.
        /// </summary>
        private void CheckKingCrimsonWaterBounce(SlimeController sc, KingCrimsonState st)
        {
            if (sc == null || sc.body == null || st.BounceCooldown > Fix.Zero) return;

            Fix waterLevel = GetCurrentWaterLevel(out KillZone kz);

            // Example: with water at -12 the bounce starts once the body's y is -11.3 or lower.
            if (sc.body.position.y > waterLevel + (Fix)0.7) return;

            // Cooldown of 0.14 seconds, reduced each tick in UpdateKingCrimson before this check
            // runs.
            st.BounceCooldown = (Fix)0.14;

            PlayerPhysics phys = sc.GetComponent<PlayerPhysics>();
            // A grounded player is ungrounded first so the upward velocity set below is not
            // cancelled by ground handling.
            if (phys != null && phys.IsGrounded())
                phys.UnGround(true, false);

            Vec2 bouncePos = sc.body.position;
            // The slime is moved to at least 0.85 above the water, 0.15 above the trigger height,
            // so the next check after the cooldown does not fire again at once.
            if (bouncePos.y < waterLevel + (Fix)0.85)
                bouncePos.y = waterLevel + (Fix)0.85;

            // Horizontal speed is kept while both vertical components are replaced by fixed upward
            // values, 22 for self-imposed and 13 for external velocity.
            Vec2 selfV = new Vec2(sc.body.selfImposedVelocity.x, (Fix)22.0);
            Vec2 extV = new Vec2(sc.body.externalVelocity.x, (Fix)13.0);
            VfxHelper.TeleportSlime(sc, bouncePos, selfV, extV);

            // The ring and splash are shown only on the caster's own machine, matching the hidden
            // state other players see.
            if (st.IsLocalCaster)
            {
                JoJoPack2Vfx.EnsureInstance().SpawnKcPhaseRing(bouncePos);
                if (kz != null && KillZoneSplashMethod != null)
                {
                    // Exceptions from the splash call are ignored so a missing or changed game
                    // method cannot break the simulation step.
                    try { KillZoneSplashMethod.Invoke(kz, new object[] { new Vector2((float)bouncePos.x, (float)waterLevel) }); } catch { }
                }
            }
        }

        private static readonly MethodInfo KillZoneSplashMethod = AccessTools.Method(typeof(KillZone), "SpawnWaterSplash");
        private static readonly FieldInfo KillZoneWaterHeightField = AccessTools.Field(typeof(KillZone), "WaterHeight");
        private static readonly FieldInfo SceneBoundsWaterHeightField = AccessTools.Field(typeof(SceneBounds), "waterHeight");

        /// <summary>
        /// Casting stays blocked while King Crimson is active and for the short lockout after it
        /// ends.
        /// </summary>
        public bool ShouldBlockAbilityCast(int playerId)
        {
            return _kcActive.ContainsKey(playerId) || _kcExitLockout.ContainsKey(playerId);
        }

        public bool IsCMoonActive
        {
            // True while any player's C-Moon field is running.
            get { return _cmoonActive.Count > 0; }
        }

        /// <summary>
        /// Restores King Crimson players before clearing their states, because restoring needs the
        /// saved speed, colour and hidden renderers.
        /// </summary>
        public void ResetRound()
        {
            List<int> keys = new List<int>(_kcActive.Keys);
            for (int i = 0; i < keys.Count; i++)
                RestoreKingCrimsonPlayer(keys[i], _kcActive[keys[i]]);

            _kcActive.Clear();
            _kcExitLockout.Clear();
            // Saved gravity values are written back before the C-Moon states are dropped so no
            // player or body keeps zero gravity into the next round.
            RestoreAllCMoonGravity();
            _cmoonActive.Clear();
            _kqBombs.Clear();
            _kqFakePickups.Clear();
            _kqDisguiseIcons.Clear();
            _kqPlantedMines.Clear();
            _kqDisguiseCache.Clear();
            // Forces GetCurrentWaterLevel to search for the kill zone again in the new scene.
            _cachedKillZone = null;
            _killZoneSearched = false;
            _roundCounter++;
            JoJoPack2Vfx.ForceClearAll();
        }

        /// <summary>
        /// Advances all ability state by one simulation step.
        /// </summary>
        public void UpdateSim(Fix simDeltaTime)
        {
            if (GameSessionHandler.HasGameEnded()) return;
            // Zero or negative steps are ignored, so timers never run backward and forces are
            // never scaled by zero.
            if (simDeltaTime <= Fix.Zero) return;

            // King Crimson runs before C-Moon so C-Moon sees the current set of hidden players
            // when deciding whom to skip.
            UpdateKingCrimson(simDeltaTime);
            UpdateKqPlantedMines();
            UpdateCMoon(simDeltaTime);
            UpdateKillerQueen();
        }

        // ==================== KING CRIMSON ====================

        public void CastKingCrimson(PlayerInfo info)
        {
            // A second cast while King Crimson is already active ends it instead of starting
            // again.
            int casterId = info.playerId;
            if (_kcActive.ContainsKey(casterId))
            {
                EndKingCrimson(casterId);
                return;
            }

            SlimeController sc = VfxHelper.FindSlimeByPlayerId(casterId);
            if (!VfxHelper.IsSlimeValidAndAlive(sc)) return;

            // Slot of the King Crimson ability in the caster's list; -1 when not found, which
            // turns off early exit by button and leaves only the 2.5 second timer.
            int kcSlot = FindAbilitySlot<KingCrimsonAbility>(sc);

            KingCrimsonState st = new KingCrimsonState
            {
                CasterId = casterId,
                SlotIndex = kcSlot,
                Remaining = (Fix)2.5,
                Elapsed = Fix.Zero,
                PrevButtonDown = true,
                IsLocalCaster = DimensionIsolation.IsPlayerLocalReliable(casterId)
            };

            // Max speed is raised by a quarter for the duration, e.g. 20 becomes 25, and the
            // original is kept for RestoreKingCrimsonPlayer.
            PlayerPhysics phys = sc.GetComponent<PlayerPhysics>();
            if (phys != null && PhysicsMaxSpeedField != null)
            {
                Fix orig = (Fix)PhysicsMaxSpeedField.GetValue(phys);
                st.OriginalMaxSpeed = orig;
                st.SpeedModified = true;
                PhysicsMaxSpeedField.SetValue(phys, orig * (Fix)1.25);
            }

            PlayerCollision col = sc.GetComponent<PlayerCollision>();
            if (col != null && PlayerColSetInvulnMethod != null)
                PlayerColSetInvulnMethod.Invoke(col, new object[] { true, KingCrimsonInvulnMask });

            Vec2 pos = VfxHelper.GetSlimePosition(sc);
            JoJoPack2Vfx.EnsureInstance().StartKingCrimson(casterId, pos);

            // The colour is saved before ApplyKingCrimsonVisibility tints the sprite, so the
            // restore puts back the real colour.
            SpriteRenderer sr = sc.GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                st.OriginalSpriteColor = sr.color;
                st.ColorSaved = true;
            }

            ApplyKingCrimsonVisibility(sc, st);
            // Stored after the visual setup; from here on the player counts as protected and
            // blocked from casting.
            _kcActive[casterId] = st;
            ModAchievements.NotifyKingCrimsonCast(casterId);

            // The erase sound plays only for the caster's machine, unlike the resume sound in
            // EndKingCrimson.
            if (st.IsLocalCaster)
                ModAssets.PlaySound(JoJoPack2Audio.KcErase, new Vector3((float)pos.x, (float)pos.y, 0f), 1f);
        }

        /// <summary>
        /// True only for an active caster who is the local player.
        /// </summary>
        public bool IsLocalKingCrimsonCaster(int playerId)
        {
            return _kcActive.TryGetValue(playerId, out KingCrimsonState st) && st.IsLocalCaster;
        }

        public bool IsInKingCrimson(int playerId)
        {
            return _kcActive.ContainsKey(playerId);
        }

        /// <summary>
        /// The caster's own machine shows the slime tinted and half transparent; every other
        /// machine switches off all of the slime's child renderers and the renderers under its
        /// ability ready indicators, including inactive children. Called every step and from the
        /// late-update pass so renderers switched back on by other code, or created after the cast,
        /// are hidden again.
        /// </summary>
        private void ApplyKingCrimsonVisibility(SlimeController sc, KingCrimsonState st)
        {
            if (sc == null) return;

            if (st.IsLocalCaster)
            {
                SpriteRenderer sr = sc.GetComponent<SpriteRenderer>();
                if (sr != null)
                    sr.color = new Color(1f, 0.35f, 0.45f, 0.48f);
                return;
            }

            Renderer[] childRenderers = sc.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < childRenderers.Length; i++)
            {
                Renderer r = childRenderers[i];
                if (r != null && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    st.HiddenRenderers.Add(r);
                }
            }

            // The indicators are read from a private field; if the field is missing or holds
            // something else, only the slime's own renderers are hidden.
            AbilityReadyIndicator[] indicators =
                SlimeIndicatorsField?.GetValue(sc) as AbilityReadyIndicator[];
            if (indicators != null)
            {
                for (int i = 0; i < indicators.Length; i++)
                {
                    AbilityReadyIndicator ind = indicators[i];
                    if (ind == null) continue;

                    Renderer[] indRenderers = ind.GetComponentsInChildren<Renderer>(true);
                    for (int j = 0; j < indRenderers.Length; j++)
                    {
                        Renderer r = indRenderers[j];
                        if (r != null && !r.forceRenderingOff)
                        {
                            r.forceRenderingOff = true;
                            st.HiddenRenderers.Add(r);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reapplies the hidden state after other late-update code may have changed renderers this
        /// frame.
        /// </summary>
        public void EnforceKingCrimsonLateUpdate()
        {
            if (_kcActive.Count == 0) return;

            foreach (KeyValuePair<int, KingCrimsonState> kv in _kcActive)
            {
                SlimeController sc = VfxHelper.FindSlimeByPlayerId(kv.Key);
                if (sc != null)
                    ApplyKingCrimsonVisibility(sc, kv.Value);
            }
        }

        /// <summary>
        /// A life-control kill ignores King Crimson protection; otherwise any player with an active
        /// state is protected.
        /// </summary>
        public bool IsKingCrimsonProtected(PlayerCollision col)
        {
            if (AnimePackManager.IsLifeControlKillActive) return false;
            if (col == null || _kcActive.Count == 0) return false;
            int pid = col.GetPlayerId();
            return _kcActive.ContainsKey(pid);
        }

        /// <summary>
        /// Ticks the exit lockouts, then each active state: time, bounce cooldown, water bounce,
        /// visibility, and the end conditions.
        /// </summary>
        private void UpdateKingCrimson(Fix dt)
        {
            if (_kcExitLockout.Count > 0)
            {
                // Keys are copied first because entries are removed while looping; the same
                // pattern is used for the active states below, where EndKingCrimson removes
                // entries.
                List<int> lockKeys = new List<int>(_kcExitLockout.Keys);
                for (int i = 0; i < lockKeys.Count; i++)
                {
                    int pid = lockKeys[i];
                    Fix t = _kcExitLockout[pid] - dt;
                    // A lockout of 0.15 lasts until the running total reaches zero, e.g. three
                    // steps of 0.05.
                    if (t <= Fix.Zero) _kcExitLockout.Remove(pid);
                    else _kcExitLockout[pid] = t;
                }
            }

            if (_kcActive.Count == 0) return;

            List<int> keys = new List<int>(_kcActive.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                int casterId = keys[i];
                KingCrimsonState st = _kcActive[casterId];

                SlimeController sc = VfxHelper.FindSlimeByPlayerId(casterId);
                // A caster whose slime is gone or dead is ended right away so their changes are
                // undone.
                if (!VfxHelper.IsSlimeValidAndAlive(sc))
                {
                    EndKingCrimson(casterId);
                    continue;
                }

                st.Elapsed += dt;
                st.Remaining -= dt;

                if (st.BounceCooldown > Fix.Zero)
                    st.BounceCooldown -= dt;

                CheckKingCrimsonWaterBounce(sc, st);

                ApplyKingCrimsonVisibility(sc, st);

                bool shouldEnd = false;
                // Button exit is checked only after 0.35 seconds and only when the ability slot
                // was found.
                if (st.SlotIndex >= 0 && st.Elapsed >= (Fix)0.35)
                {
                    Player pl = PlayerHandler.Get()?.GetPlayer(casterId);
                    if (pl != null)
                    {
                        bool btn = pl.AbilityButtonIsDown(st.SlotIndex);
                        // Ends only on a press edge, a step where the button is down and was up on
                        // the step before.
                        if (btn && !st.PrevButtonDown) shouldEnd = true;
                        st.PrevButtonDown = btn;
                    }
                }

                if (shouldEnd || st.Remaining <= Fix.Zero)
                    EndKingCrimson(casterId);
            }
        }

        /// <summary>
        /// Removes the state before restoring, so checks made during the restore already see the
        /// player as out of King Crimson.
        /// </summary>
        private void EndKingCrimson(int casterId)
        {
            if (!_kcActive.TryGetValue(casterId, out KingCrimsonState st)) return;

            _kcActive.Remove(casterId);
            ModAchievements.NotifyKingCrimsonExit(casterId);
            Vec2 exitPos = RestoreKingCrimsonPlayer(casterId, st);

            // Starts the short lockout during which ShouldBlockAbilityCast stays true.
            _kcExitLockout[casterId] = (Fix)0.15;
            JoJoPack2Vfx.EnsureInstance().EndKingCrimson(casterId, exitPos);
            // The resume sound plays on every machine; exitPos is zero when the slime could not be
            // found.
            ModAssets.PlaySound(JoJoPack2Audio.KcResume, new Vector3((float)exitPos.x, (float)exitPos.y, 0f), 1f);
        }

        /// <summary>
        /// Ends every active state through the normal exit path, including lockouts and exit
        /// effects.
        /// </summary>
        public void ForceEndAllKingCrimson()
        {
            List<int> keys = new List<int>(_kcActive.Keys);
            for (int i = 0; i < keys.Count; i++)
                EndKingCrimson(keys[i]);
        }

        /// <summary>
        /// Returns the first active caster whose id differs from the given one, in dictionary
        /// order, or -1 when no other caster is active.
        /// </summary>
        public int FindEnemyKingCrimsonCaster(int gerId)
        {
            foreach (KeyValuePair<int, KingCrimsonState> kv in _kcActive)
            {
                if (kv.Key != gerId) return kv.Key;
            }
            return -1;
        }

        public void ForceCancelKingCrimsonByGer(int enemyId)
        {
            if (_kcActive.ContainsKey(enemyId))
                EndKingCrimson(enemyId);
        }

        /// <summary>
        /// Undoes every change made at cast: renderers first, even if the slime is gone, then
        /// speed, invulnerability and sprite colour. Returns the slime's position as the exit
        /// point, or zero when the slime is missing.
        /// </summary>
        private Vec2 RestoreKingCrimsonPlayer(int casterId, KingCrimsonState st)
        {
            foreach (Renderer r in st.HiddenRenderers)
            {
                if (r != null) r.forceRenderingOff = false;
            }
            st.HiddenRenderers.Clear();

            Vec2 exitPos = Vec2.zero;
            SlimeController sc = VfxHelper.FindSlimeByPlayerId(casterId);
            if (sc == null) return exitPos;

            exitPos = VfxHelper.GetSlimePosition(sc);

            // The speed is written back only if it was changed at cast, so a missing physics
            // component at cast time leaves the current value alone.
            if (st.SpeedModified && PhysicsMaxSpeedField != null)
            {
                PlayerPhysics phys = sc.GetComponent<PlayerPhysics>();
                if (phys != null) PhysicsMaxSpeedField.SetValue(phys, st.OriginalMaxSpeed);
            }

            PlayerCollision col = sc.GetComponent<PlayerCollision>();
            if (col != null && PlayerColSetInvulnMethod != null)
                PlayerColSetInvulnMethod.Invoke(col, new object[] { false, KingCrimsonInvulnMask });

            if (st.ColorSaved)
            {
                SpriteRenderer sr = sc.GetComponent<SpriteRenderer>();
                if (sr != null) sr.color = st.OriginalSpriteColor;
            }

            return exitPos;
        }

        // ==================== C-MOON ====================

        private static readonly Vec2[] CMoonModeDirs =
        {
            new Vec2(Fix.One, Fix.Zero),
            new Vec2(Fix.Zero, Fix.One),
            new Vec2(-Fix.One, Fix.Zero)
        };

        /// <summary>
        /// Camera angles paired by index with CMoonModeDirs: right uses 90, up uses 180, left uses
        /// -90.
        /// </summary>
        private static readonly float[] CMoonModeCamAngles =
        {
            90f, 180f, -90f
        };

        /// <summary>
        /// Returns the remembered mode in 0..2, or 0 when the player has none yet.
        /// </summary>
        private int GetCMoonMode(int playerId)
        {
            if (!_cmoonSelectedModes.TryGetValue(playerId, out int v)) return 0;
            return v % CMoonModeDirs.Length;
        }

        /// <summary>
        /// Per-hold selection; -1 here means the aim points steeply down, which cancels on release.
        /// </summary>
        private sealed class CMoonHoldData
        {
            public int SelectedMode;
        }

        /// <summary>
        /// Without an ability object the field starts at once with the remembered mode. With one, a
        /// hold begins: the aim chooses a direction shown by an arrow, and releasing starts the
        /// field in that direction.
        /// </summary>
        public void CastCMoon(PlayerInfo info, CMoonAbility ability = null)
        {
            int casterId = info.playerId;
            SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
            if (!VfxHelper.IsSlimeValidAndAlive(caster)) return;

            if (ability == null)
            {
                ActivateCMoonGravity(caster, casterId, GetCMoonMode(casterId));
                return;
            }

            // Stores mode 0 for a first-time caster so later reads find an entry.
            if (!_cmoonSelectedModes.ContainsKey(casterId))
                _cmoonSelectedModes[casterId] = 0;

            CMoonHoldData data = new CMoonHoldData { SelectedMode = GetCMoonMode(casterId) };

            Vec2 initPos = VfxHelper.GetSlimePosition(caster);
            JoJoPack2Vfx.EnsureInstance().SyncCMoonArrow(
                casterId, initPos, CMoonModeDirs[data.SelectedMode], data.SelectedMode, false);

            AbilityHoldController.EnsureInstance().BeginHold(
                info, ability, (Fix)15.0, (Fix)4.5, data,
                onTick: (s, sc, pl, dt) =>
                {
                    CMoonHoldData d = (CMoonHoldData)s.UserData;
                    Vec2 slimePos = VfxHelper.GetSlimePosition(sc);

                    Vec2 aim = pl.AimVector();
                    bool tickChanged = false;
                    // The aim must be longer than 0.3 (squared 0.09) to change the choice, so a
                    // centred stick keeps the current mode.
                    if (Vec2.SqrMagnitude(aim) > (Fix)0.09)
                    {
                        Vec2 dir = Vec2.NormalizedSafe(aim);
                        int prev = d.SelectedMode;
                        int newMode;
                        // Choice example: aim (0.6, 0.8) has y above 0.68 times 0.6, so mode 1
                        // (up); (0.1, -0.99) is steeply down with small x, so -1; (0.95, -0.3)
                        // passes neither test and x is positive, so mode 0.
                        if (dir.y < (Fix)(-0.72) && Fix.Abs(dir.x) < (Fix)0.55)
                            newMode = -1;
                        else if (dir.y > Fix.Abs(dir.x) * (Fix)0.68)
                            newMode = 1;
                        else if (dir.x >= Fix.Zero)
                            newMode = 0;
                        else
                            newMode = 2;

                        if (newMode != prev)
                        {
                            d.SelectedMode = newMode;
                            // The cancel choice -1 is never remembered, so the next cast starts
                            // from the last real direction.
                            if (newMode >= 0)
                                _cmoonSelectedModes[s.CasterId] = newMode;
                            tickChanged = true;

                            if (s.IsLocalCaster)
                                ModAssets.PlaySound(JoJoPack2Audio.CMoonShift, new Vector3((float)slimePos.x, (float)slimePos.y, 0f), 0.72f);
                        }
                    }

                    if (d.SelectedMode >= 0)
                    {
                        JoJoPack2Vfx.EnsureInstance().SyncCMoonArrow(
                            s.CasterId, slimePos, CMoonModeDirs[d.SelectedMode], d.SelectedMode, tickChanged);
                    }
                    else
                    {
                        JoJoPack2Vfx.EnsureInstance().HideCMoonArrow(s.CasterId);
                    }
                },
                onRelease: (s, sc, pl, releasedByPlayer) =>
                {
                    JoJoPack2Vfx.EnsureInstance().HideCMoonArrow(s.CasterId);
                    CMoonHoldData d = (CMoonHoldData)s.UserData;
                    // Releases not made by the player, or made while pointing down, cancel the
                    // hold; both cancel and consume are passed 15.
                    if (!releasedByPlayer || d.SelectedMode < 0)
                        return HoldReleaseDecision.Cancel((Fix)15.0);

                    ActivateCMoonGravity(sc, s.CasterId, d.SelectedMode);
                    return HoldReleaseDecision.Consume((Fix)15.0);
                },
                onAbort: (s) =>
                {
                    JoJoPack2Vfx.EnsureInstance().HideCMoonArrow(s.CasterId);
                }
            );
        }

        /// <summary>
        /// Starts a 3.5 second field for the caster, replacing any field they already had, and
        /// gives every other eligible player an immediate push of 7.5 in the field direction.
        /// </summary>
        private void ActivateCMoonGravity(SlimeController caster, int casterId, int modeIdx)
        {
            // Double modulo maps any index into 0..2, e.g. -1 gives ((-1 % 3) + 3) % 3 = 2.
            modeIdx = ((modeIdx % CMoonModeDirs.Length) + CMoonModeDirs.Length) % CMoonModeDirs.Length;
            Vec2 dir = CMoonModeDirs[modeIdx];
            float targetAngle = CMoonModeCamAngles[modeIdx];

            CMoonState st = new CMoonState
            {
                CasterId = casterId,
                ModeIndex = modeIdx,
                GravityDir = dir,
                TargetCamAngle = targetAngle,
                Remaining = (Fix)3.5,
                Elapsed = Fix.Zero,
                BodyRefreshTicks = 0,
                CachedBodies = UnityEngine.Object.
                    FindObjectsOfType<BoplBody>()
            };
            _cmoonActive[casterId] = st;

            // Сортируем жертв по ID перед применением силового поля - иначе нерест эффекта "эпицентра"
            // будет разным на каждом клиенте (Lockstep Desync).
            List<SlimeController> allSlimes = VfxHelper.GetAliveSlimes();
            allSlimes.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));

            for (int i = 0; i < allSlimes.Count; i++)
            {
                SlimeController sc = allSlimes[i];
                if (sc == null) continue;
                int targetId = sc.GetPlayerId();
                // The caster and anyone inside King Crimson are never pushed.
                if (targetId == casterId || _kcActive.ContainsKey(targetId)) continue;
                if (!DimensionIsolation.AreInSameDimension(casterId, targetId)) continue;

                PlayerBody body = VfxHelper.GetActivePlayerBody(sc);
                if (body == null) continue;

                PlayerPhysics pp = body.GetComponent<PlayerPhysics>();
                if (pp != null && pp.IsGrounded())
                    pp.UnGround(true, false);

                // Self-imposed velocity is cleared so the push replaces the player's own movement
                // rather than adding to it.
                body.selfImposedVelocity = Vec2.zero;
                body.externalVelocity = dir * (Fix)7.5;
            }

            Vec2 pos = VfxHelper.GetSlimePosition(caster);
            JoJoPack2Vfx.EnsureInstance().StartCMoon(casterId, pos, 3.5f, dir, targetAngle);
            ModAssets.PlaySound(JoJoPack2Audio.CMoonCast, new Vector3((float)pos.x, (float)pos.y, 0f), 0.95f);
        }

        /// <summary>
        /// Writes back every saved gravity flag and body gravityScale, skipping objects destroyed
        /// since, then empties both saves and resets victim orientation.
        /// </summary>
        private void RestoreAllCMoonGravity()
        {
            if (PhysicsApplyGravityField != null)
            {
                foreach (KeyValuePair<PlayerPhysics, bool> kv in _cmoonSavedPlayerGravity)
                {
                    if (kv.Key != null) PhysicsApplyGravityField.SetValue(kv.Key, kv.Value);
                }
            }
            _cmoonSavedPlayerGravity.Clear();

            if (BodyGravityScaleField != null)
            {
                foreach (KeyValuePair<BoplBody, Fix> kv in _cmoonSavedBodyGravity)
                {
                    if (kv.Key != null && !kv.Key.IsDestroyed)
                        BodyGravityScaleField.SetValue(kv.Key, kv.Value);
                }
            }
            _cmoonSavedBodyGravity.Clear();

            JoJoPack2Vfx.EnsureInstance().RestoreAllCMoonOrientations();
        }

        /// <summary>
        /// Each step, for each field in caster id order, takes over the movement of every other
        /// eligible player and pushes loose bodies along the field direction.
        /// </summary>
        private void UpdateCMoon(Fix dt)
        {
            if (_cmoonActive.Count == 0) return;

            DetPhysics dp = DetPhysics.Get();

            List<int> keys = new List<int>(_cmoonActive.Keys);
            keys.Sort();

            for (int i = 0; i < keys.Count; i++)
            {
                int casterId = keys[i];
                CMoonState st = _cmoonActive[casterId];

                SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
                if (!VfxHelper.IsSlimeValidAndAlive(caster))
                {
                    _cmoonActive.Remove(casterId);
                    // Gravity is restored only when the last field ends, so overlapping fields
                    // keep gravity off until all of them are over.
                    if (_cmoonActive.Count == 0)
                    {
                        RestoreAllCMoonGravity();
                        JoJoPack2Vfx.EnsureInstance().EndCMoon();
                    }
                    continue;
                }

                st.Elapsed += dt;
                st.Remaining -= dt;
                if (st.Remaining <= Fix.Zero)
                {
                    _cmoonActive.Remove(casterId);
                    if (_cmoonActive.Count == 0)
                    {
                        RestoreAllCMoonGravity();
                        JoJoPack2Vfx.EnsureInstance().EndCMoon();
                    }
                    continue;
                }

                // Values per step: acceleration 28 x 1.35 = 37.8 along the field and force 24 x
                // 1.25 = 30 on loose bodies.
                Fix targetAccel = (Fix)28.0 * (Fix)1.35;
                Fix jumpBoost = (Fix)24.0 * (Fix)1.25;

                Vec2 g = st.GravityDir;
                // axis is the field direction rotated by 90 degrees: for the right field (1,0) it
                // is (0,1); for the up field (0,1) it is (-1,0).
                Vec2 axis = new Vec2(-g.y, g.x);

                List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
                slimes.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));

                for (int si = 0; si < slimes.Count; si++)
                {
                    SlimeController sc = slimes[si];
                    if (sc == null) continue;
                    int targetId = sc.GetPlayerId();
                    if (targetId == casterId) continue;

                    if (!DimensionIsolation.AreInSameDimension(casterId, targetId)) continue;

                    PlayerBody targetBody = VfxHelper.GetActivePlayerBody(sc);
                    if (targetBody == null) continue;

                    PlayerPhysics pp = targetBody.GetComponent<PlayerPhysics>();
                    // A player who entered King Crimson while in the field gets their saved
                    // gravity flag back and is left alone while hidden.
                    if (_kcActive.ContainsKey(targetId))
                    {
                        if (pp != null && PhysicsApplyGravityField != null &&
                            _cmoonSavedPlayerGravity.TryGetValue(pp, out bool savedGravity))
                        {
                            PhysicsApplyGravityField.SetValue(pp, savedGravity);
                            _cmoonSavedPlayerGravity.Remove(pp);
                        }
                        continue;
                    }

                    if (pp != null && PhysicsApplyGravityField != null)
                    {
                        // Original flag recorded the first time this player is touched; normal
                        // gravity is then turned off so only the field moves them.
                        if (!_cmoonSavedPlayerGravity.ContainsKey(pp))
                            _cmoonSavedPlayerGravity[pp] = (bool)PhysicsApplyGravityField.GetValue(pp);
                        PhysicsApplyGravityField.SetValue(pp, false);
                    }
                    if (pp != null && pp.IsGrounded())
                        pp.UnGround(true, false);

                    Vec2 targetPos = VfxHelper.GetSlimePosition(sc);
                    // The player counts as on a surface when a cast along the field direction hits
                    // a rounded rect within 1.75.
                    bool touchingSurface = dp != null &&
                        dp.RaycastToClosestRoundedRect(targetPos, g, (Fix)1.75).HitSomething();

                    Player pl = PlayerHandler.Get()?.GetPlayer(targetId);
                    Fix hAxis = pl != null ? pl.HorizontalAxis() : Fix.Zero;

                    targetBody.selfImposedVelocity = Vec2.zero;

                    Vec2 ext = targetBody.externalVelocity;
                    // External velocity is split into n along the field and t along the
                    // perpendicular axis, changed separately and recombined below.
                    Fix n = Vec2.Dot(ext, g);
                    Fix t = Vec2.Dot(ext, axis);

                    // On a surface, motion into it is stopped; otherwise n gains 37.8 x dt, e.g.
                    // 0.756 for a 0.02 step.
                    if (touchingSurface && n > Fix.Zero) n = Fix.Zero;
                    else n = n + targetAccel * dt;

                    // A jump on a surface sets motion to 17.5 away from the surface, against the
                    // field.
                    if (touchingSurface && pl != null && pl.jumpButton_PressedThisFrame())
                        n = (Fix)(-17.5);

                    // Sideways input steers toward 11.5 times the horizontal axis, changing by at
                    // most 45 x dt on a surface or 22 x dt in the air; with dt 0.02 and full input
                    // from rest, t becomes 0.44 in the air.
                    Fix desiredAxis = hAxis * (Fix)11.5;
                    Fix maxAxisChange = ((Fix)(touchingSurface ? 45.0 : 22.0)) * dt;
                    Fix delta = desiredAxis - t;
                    if (delta > maxAxisChange) delta = maxAxisChange;
                    else if (delta < -maxAxisChange) delta = -maxAxisChange;
                    t = t + delta;

                    Vec2 finalExt = g * n + axis * t;
                    // The result is capped at length 27 by ClampVelocity.
                    targetBody.externalVelocity = ClampVelocity(finalExt, (Fix)27.0);
                    JoJoPack2Vfx.EnsureInstance().SyncCMoonVictimOrientation(sc, st.TargetCamAngle);

                    ModAchievementsPack2.NotifyCMoonAffected(targetId, casterId);
                }

                st.BodyRefreshTicks++;
                // Refresh of the cached body list every 15 ticks, or when it is null, to catch
                // bodies made or destroyed since.
                if (st.CachedBodies == null || st.BodyRefreshTicks >= 15)
                {
                    st.BodyRefreshTicks = 0;
                    st.CachedBodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
                }

                BoplBody[] bodies = st.CachedBodies;
                for (int bi = 0; bi < bodies.Length; bi++)
                {
                    BoplBody bb = bodies[bi];
                    if (bb == null || bb.IsDestroyed) continue;
                    // Bodies with sticky or rounded rect components are skipped, so only other
                    // physics objects are pushed.
                    if (bb.GetComponent<StickyRoundedRectangle>() != null) continue;
                    if (bb.GetComponent<DPhysicsRoundedRect>() != null) continue;

                    FixTransform fixTrans = bb.GetFixTransform();
                    if (fixTrans == null || fixTrans.IsDestroyed) continue;

                    try
                    {
                        DPhysicsCircle dpc = bb.GetComponent<DPhysicsCircle>();
                        // Circle bodies not yet initialised, disabled or destroyed are skipped
                        // before gravity is changed.
                        if (dpc != null && (!dpc.initHasBeenCalled || !dpc.enabled || dpc.IsDestroyed))
                            continue;

                        if (BodyGravityScaleField != null)
                        {
                            // gravityScale is saved on first contact and set to zero every step,
                            // so the force below is the only pull on the body.
                            if (!_cmoonSavedBodyGravity.ContainsKey(bb))
                                _cmoonSavedBodyGravity[bb] = (Fix)BodyGravityScaleField.GetValue(bb);
                            BodyGravityScaleField.SetValue(bb, Fix.Zero);
                        }
                        bb.AddForce(g * jumpBoost, ForceMode2D.Force);
                    }
                    catch { }
                }
            }
        }

        // ==================== KILLER QUEEN ====================

        private static readonly RadialOption[] KqWheelOptions = new[]
        {
            new RadialOption("ФЕЙК-ДРОП", new Color(0.94f, 0.32f, 0.72f, 1f), null),
            new RadialOption("МИНА", new Color(1.00f, 0.56f, 0.14f, 1f), null)
        };

        /// <summary>
        /// Remembered Killer Queen mode, 0 or 1, defaulting to 0.
        /// </summary>
        private int GetKqMode(int ownerId)
        {
            if (!_kqSelectedModes.TryGetValue(ownerId, out int v)) return 0;
            return v % 2;
        }

        /// <summary>
        /// Checks for a live mine first, then a live fake pickup. A mine on a player counts only
        /// while that player is alive; a mine on an object counts while the object is active and
        /// its fixed transform, if any, is not destroyed. Any stale mine or pickup entry found here
        /// is removed.
        /// </summary>
        public bool HasActiveBomb(int playerId)
        {
            if (_kqPlantedMines.TryGetValue(playerId, out KillerQueenMine mine) && mine != null)
            {
                if (mine.MinedPlayerId >= 0)
                {
                    SlimeController minedSc = VfxHelper.FindSlimeByPlayerId(mine.MinedPlayerId);
                    if (VfxHelper.IsSlimeValidAndAlive(minedSc))
                        return true;
                }
                else if (mine.MinedObject != null && mine.MinedObject.activeInHierarchy)
                {
                    if (mine.FixTrans == null || !mine.FixTrans.IsDestroyed)
                        return true;
                }
                CleanupPlantedMine(playerId);
            }

            if (!_kqBombs.TryGetValue(playerId, out KillerQueenBomb bomb)) return false;
            if (bomb == null || bomb.Pickup == null || bomb.FixTrans == null || bomb.FixTrans.IsDestroyed)
            {
                CleanupBombEntry(playerId);
                return false;
            }
            return true;
        }

        /// <summary>
        /// True for a pickup spawned by SpawnFakeKillerQueenPickup and not yet cleaned up.
        /// </summary>
        public bool IsFakeBomb(DynamicAbilityPickup pickup)
        {
            return pickup != null && _kqFakePickups.Contains(pickup);
        }

        /// <summary>
        /// A cast while a mine or fake pickup is live blows it up and resets the slot timer with an
        /// 11 second runtime cooldown. Otherwise, without an ability object, a fake pickup is
        /// thrown at once; with one, a hold begins where a quick tap uses the remembered mode and a
        /// longer hold opens a wheel to change it.
        /// </summary>
        public void CastKillerQueen(PlayerInfo info, KillerQueenAbility ability = null)
        {
            int ownerId = info.playerId;

            SlimeController caster = VfxHelper.FindSlimeByPlayerId(ownerId);
            if (!VfxHelper.IsSlimeValidAndAlive(caster)) return;

            if (HasActiveBomb(ownerId))
            {
                DetonateKillerQueen(ownerId);

                if (ability != null)
                {
                    int slot = AbilityHoldController.FindSlotIndex(caster, ability, info.AbilityButtonUsedIndex012);
                    // The runtime cooldown is set before the slot timer is zeroed.
                    ability.SetRuntimeCooldown((Fix)11.0);
                    AbilityHoldController.SetSlotTimer(caster, slot, Fix.Zero);
                }
                return;
            }

            if (ability == null)
            {
                Player pl = PlayerHandler.Get()?.GetPlayer(ownerId);
                Vec2 spawnAim = VfxHelper.GetSafeAimVector(pl, info);
                SpawnFakeKillerQueenPickup(caster, ownerId, info, spawnAim);
                return;
            }

            KqHoldData data = new KqHoldData
            {
                EnteredWheel = false,
                SelectedMode = GetKqMode(ownerId)
            };

            AbilityHoldController.EnsureInstance().BeginHold(
                info, ability, (Fix)0.45, (Fix)4.5, data,
                onTick: (s, sc, pl, dt) =>
                {
                    KqHoldData d = (KqHoldData)s.UserData;
                    Vec2 slimePos = VfxHelper.GetSlimePosition(sc);

                    // The wheel opens only after 0.24 seconds of holding.
                    if (!d.EnteredWheel && s.Elapsed >= (Fix)0.24)
                    {
                        d.EnteredWheel = true;
                        d.SelectedMode = GetKqMode(s.CasterId);
                        if (s.IsLocalCaster)
                            ModAssets.PlaySound(JoJoPack2Audio.KqPlant, new Vector3((float)slimePos.x, (float)slimePos.y, 0f), 0.40f);
                    }

                    if (d.EnteredWheel)
                    {
                        int newMode = RadialVariationWheel.SelectOptionByAim(s.AimDir, KqWheelOptions.Length, d.SelectedMode);
                        if (newMode != d.SelectedMode)
                        {
                            d.SelectedMode = newMode;
                            _kqSelectedModes[s.CasterId] = d.SelectedMode;
                            if (s.IsLocalCaster)
                                ModAssets.PlaySound(JoJoPack2Audio.KqPlant, new Vector3((float)slimePos.x, (float)slimePos.y, 0f), 0.50f);
                        }

                        RadialVariationWheel.SyncWheel(s.CasterId, slimePos, KqWheelOptions, d.SelectedMode, s.AimDir);

                        // In mine mode the preview points at the target TryFindMineTarget would
                        // pick now, or shows no target when nothing is in range.
                        if (d.SelectedMode == 1)
                        {
                            Transform tgt = null;
                            if (TryFindMineTarget(s.CasterId, slimePos, out SlimeController p, out GameObject obj))
                            {
                                tgt = p != null ? p.transform : obj?.transform;
                            }
                            JoJoPack2Vfx.EnsureInstance().SyncKqModePreview(s.CasterId, slimePos, 1, tgt);
                        }
                        else
                        {
                            JoJoPack2Vfx.EnsureInstance().HideKqModePreview(s.CasterId);
                        }
                    }
                },
                onRelease: (s, sc, pl, releasedByPlayer) =>
                {
                    RadialVariationWheel.Hide(s.CasterId);
                    JoJoPack2Vfx.EnsureInstance().HideKqModePreview(s.CasterId);
                    KqHoldData d = (KqHoldData)s.UserData;

                    // A hold that opened the wheel only saves the chosen mode and cancels, so
                    // nothing is placed; the next tap uses that mode.
                    if (d.EnteredWheel)
                    {
                        _kqSelectedModes[s.CasterId] = d.SelectedMode;
                        return HoldReleaseDecision.Cancel((Fix)0.45);
                    }

                    // A tap in mode 0 throws a fake pickup; in mode 1 it plants a mine, and
                    // cancels if no target is within range.
                    if (GetKqMode(s.CasterId) == 0)
                    {
                        SpawnFakeKillerQueenPickup(sc, s.CasterId, info, s.AimDir);
                        return HoldReleaseDecision.Consume((Fix)0.45);
                    }

                    if (TryPlantKillerQueenMine(sc, s.CasterId))
                        return HoldReleaseDecision.Consume((Fix)0.45);

                    return HoldReleaseDecision.Cancel((Fix)0.45);
                },
                onAbort: (s) =>
                {
                    RadialVariationWheel.Hide(s.CasterId);
                    JoJoPack2Vfx.EnsureInstance().HideKqModePreview(s.CasterId);
                }
            );
        }

        /// <summary>
        /// Spawns a pickup that looks like another ability, 2 units along the aim and 0.4 up from
        /// the caster; e.g. caster at (3,1) aiming (1,0) spawns at (5,1.4). The pickup is
        /// registered as the owner's bomb and marked for the owner.
        /// </summary>
        private void SpawnFakeKillerQueenPickup(SlimeController caster, int ownerId, PlayerInfo info, Vec2 aim)
        {
            // The caster's own pickup prefab is preferred; otherwise the first pickup found in
            // loaded resources is used.
            DynamicAbilityPickup prefab = SlimePickupPrefabField?.GetValue(caster) as DynamicAbilityPickup;
            if (prefab == null)
            {
                DynamicAbilityPickup[] pickupAll = Resources.FindObjectsOfTypeAll<DynamicAbilityPickup>();
                if (pickupAll != null && pickupAll.Length > 0) prefab = pickupAll[0];
            }
            if (prefab == null) return;

            // An aim of length 0.1 or less is replaced by the safe aim for that player.
            if (Vec2.SqrMagnitude(aim) <= (Fix)0.01)
            {
                Player p = PlayerHandler.Get()?.GetPlayer(ownerId);
                aim = VfxHelper.GetSafeAimVector(p, info);
            }

            Vec2 sp = VfxHelper.GetSlimePosition(caster) + aim * (Fix)2.0 + new Vec2(Fix.Zero, (Fix)0.4);
            NamedSprite disguise = GetOrPickKillerQueenDisguise(caster, ownerId);

            DynamicAbilityPickup pickup = FixTransform.InstantiateFixed(prefab, sp);
            if (pickup == null) return;

            // InitPickup runs only with a full disguise; without one the pickup keeps the prefab's
            // own setup.
            if (PickupInitMethod != null &&
                disguise.associatedGameObject != null && disguise.sprite != null)
            {
                PickupInitMethod.Invoke(pickup, new object[] { disguise.associatedGameObject, disguise.sprite, aim });
            }

            SpriteRenderer sr = pickup.GetComponent<SpriteRenderer>();
            if (sr != null && disguise.sprite != null) sr.sprite = disguise.sprite;

            FixTransform ft = pickup.GetComponent<FixTransform>();
            _kqFakePickups.Add(pickup);
            _kqBombs[ownerId] = new KillerQueenBomb { OwnerId = ownerId, Pickup = pickup, FixTrans = ft };
            JoJoPack2Vfx.EnsureInstance().AttachKqOwnerMarker(ownerId, pickup.transform);

            if (DimensionIsolation.IsPlayerLocalReliable(ownerId))
                ModAssets.PlaySound(JoJoPack2Audio.KqPlant, new Vector3((float)sp.x, (float)sp.y, 0f), 0.90f);
        }

        /// <summary>
        /// Looks for a target within 6 units: other players in the same dimension first, and loose
        /// bodies only when no player is in range. The strict less-than test means ties go to the
        /// first checked, so the lowest player id wins among equal players.
        /// </summary>
        private bool TryFindMineTarget(int ownerId, Vec2 origin, out SlimeController bestPlayer, out GameObject bestObject)
        {
            bestPlayer = null;
            bestObject = null;
            float bestDist = 6.0f;

            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            slimes.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));

            for (int i = 0; i < slimes.Count; i++)
            {
                SlimeController sc = slimes[i];
                if (sc == null || sc.body == null) continue;
                int pId = sc.GetPlayerId();
                if (pId == ownerId) continue;
                if (!DimensionIsolation.AreInSameDimension(ownerId, pId)) continue;

                float dist = (float)Vec2.Distance(origin, VfxHelper.GetSlimePosition(sc));
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestPlayer = sc;
                }
            }

            if (bestPlayer != null) return true;

            BoplBody[] allBodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
            for (int i = 0; i < allBodies.Length; i++)
            {
                BoplBody bb = allBodies[i];
                // Inactive or destroyed bodies, sticky and rounded rect bodies, and slime bodies
                // are not mine targets.
                if (bb == null || bb.IsDestroyed || !bb.gameObject.activeInHierarchy) continue;
                if (bb.GetComponent<StickyRoundedRectangle>() != null) continue;
                if (bb.GetComponent<DPhysicsRoundedRect>() != null) continue;
                if (bb.GetComponent<SlimeController>() != null) continue;

                FixTransform ft = bb.GetFixTransform();
                if (ft == null || ft.IsDestroyed) continue;

                float dist = (float)Vec2.Distance(origin, ft.position);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestObject = bb.gameObject;
                }
            }

            return bestObject != null;
        }

        /// <summary>
        /// Plants the owner's mine on the target found, replacing any mine they already had;
        /// returns false when nothing is in range.
        /// </summary>
        private bool TryPlantKillerQueenMine(SlimeController caster, int ownerId)
        {
            Vec2 origin = VfxHelper.GetSlimePosition(caster);

            if (!TryFindMineTarget(ownerId, origin, out SlimeController bestPlayer, out GameObject bestObject))
                return false;

            KillerQueenMine mine = new KillerQueenMine { OwnerId = ownerId };

            Transform targetTransform;
            Vec2 visualPos;

            if (bestPlayer != null)
            {
                // A player target is tracked by id alone; object fields stay unset, and
                // MinedPlayerId stays -1 for an object target.
                mine.MinedPlayerId = bestPlayer.GetPlayerId();
                targetTransform = bestPlayer.transform;
                visualPos = VfxHelper.GetSlimePosition(bestPlayer);
            }
            else
            {
                mine.MinedObject = bestObject;
                mine.FixTrans = bestObject.GetComponent<FixTransform>();
                targetTransform = bestObject.transform;
                // Without a fixed transform the effect position falls back to the caster's
                // position.
                visualPos = mine.FixTrans != null ? mine.FixTrans.position : origin;
            }

            _kqPlantedMines[ownerId] = mine;
            JoJoPack2Vfx.EnsureInstance().AttachKqPurpleMineVfx(ownerId, targetTransform, mine.MinedPlayerId >= 0);
            ModAssets.PlaySound(JoJoPack2Audio.KqPlant, new Vector3((float)visualPos.x, (float)visualPos.y, 0f), 1f);

            return true;
        }

        /// <summary>
        /// Drops mines whose target is gone and moves an object mine onto the first player, by id,
        /// who comes within 1.85 of the object.
        /// </summary>
        private void UpdateKqPlantedMines()
        {
            if (_kqPlantedMines.Count == 0) return;

            List<int> keys = new List<int>(_kqPlantedMines.Keys);
            keys.Sort();

            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            slimes.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));

            for (int i = 0; i < keys.Count; i++)
            {
                int ownerId = keys[i];
                KillerQueenMine mine = _kqPlantedMines[ownerId];

                if (mine == null)
                {
                    _kqPlantedMines.Remove(ownerId);
                    continue;
                }

                // A mine already on a player never moves; it is only dropped when that player is
                // gone or dead.
                if (mine.MinedPlayerId >= 0)
                {
                    SlimeController minedSc = VfxHelper.FindSlimeByPlayerId(mine.MinedPlayerId);
                    if (!VfxHelper.IsSlimeValidAndAlive(minedSc))
                    {
                        CleanupPlantedMine(ownerId);
                    }
                    continue;
                }

                if (mine.MinedObject == null || !mine.MinedObject.activeInHierarchy ||
                   (mine.FixTrans != null && mine.FixTrans.IsDestroyed))
                {
                    CleanupPlantedMine(ownerId);
                    continue;
                }

                // Object position comes from the fixed transform when it exists, otherwise from
                // the Unity transform.
                Vec2 currentObjPos = mine.FixTrans != null && !mine.FixTrans.IsDestroyed
                    ? mine.FixTrans.position
                    : new Vec2((Fix)mine.MinedObject.transform.position.x, (Fix)mine.MinedObject.transform.position.y);

                // Вычисляем близлежащего нового носителя метки по порядку ID
                for (int playerIdx = 0; playerIdx < slimes.Count; playerIdx++)
                {
                    SlimeController sc = slimes[playerIdx];
                    if (sc == null || sc.body == null) continue;
                    int pid = sc.GetPlayerId();
                    if (pid == ownerId) continue;
                    if (!DimensionIsolation.AreInSameDimension(ownerId, pid)) continue;

                    Vec2 slimePos = VfxHelper.GetSlimePosition(sc);
                    if (Vec2.Distance(currentObjPos, slimePos) <= (Fix)1.85)
                    {
                        // After the move the mine is a player mine, and the object is no longer
                        // tracked.
                        mine.MinedPlayerId = pid;
                        mine.MinedObject = null;
                        mine.FixTrans = null;

                        JoJoPack2Vfx.EnsureInstance().AttachKqPurpleMineVfx(ownerId, sc.transform, true);
                        JoJoPack2Vfx.EnsureInstance().PlayKqTransferBurst(slimePos);
                        ModAssets.PlaySound(JoJoPack2Audio.KqPlant, new Vector3((float)slimePos.x, (float)slimePos.y, 0f), 1f);
                        // Only one player takes the mine per step.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the mine entry and its effect together; both paths that drop a mine go through
        /// here.
        /// </summary>
        private void CleanupPlantedMine(int ownerId)
        {
            _kqPlantedMines.Remove(ownerId);
            JoJoPack2Vfx.EnsureInstance().RemoveKqPurpleMineVfx(ownerId);
        }

        public void EnforceKillerQueenDisguise()
        {
        }

        /// <summary>
        /// On every machine except the owner's, replaces the icon of each ability slot holding
        /// Killer Queen with the owner's disguise icon. Slots are matched by index across the
        /// ability list and the indicator array, up to the shorter of the two.
        /// </summary>
        public void EnforceKillerQueenDisguiseFor(SlimeController sc)
        {
            if (sc == null || sc.IsDestroyed) return;
            int ownerId = sc.GetPlayerId();

            // The owner's own machine keeps the real icon.
            if (DimensionIsolation.IsPlayerLocalReliable(ownerId)) return;

            List<AbilityMonoBehaviour> abilities = SlimeAbilitiesField?.GetValue(sc) as List<AbilityMonoBehaviour>;
            AbilityReadyIndicator[] indicators = SlimeIndicatorsField?.GetValue(sc) as AbilityReadyIndicator[];
            if (abilities == null || indicators == null) return;

            int count = Math.Min(abilities.Count, indicators.Length);
            for (int i = 0; i < count; i++)
            {
                KillerQueenAbility kq = abilities[i] as KillerQueenAbility;
                if (kq == null) continue;

                AbilityReadyIndicator ind = indicators[i];
                if (ind == null) continue;

                NamedSprite disguise = GetOrPickKillerQueenDisguise(sc, ownerId);
                if (disguise.sprite == null) continue;

                // Sprites are written only when they differ, so repeated calls leave matching
                // indicators unchanged.
                if (ind.GetPrimarySprite() != disguise.sprite)
                    ind.SetSprite(disguise.sprite, true);

                SpriteRenderer rendSR = ind.GetSpriteRen();
                if (rendSR != null && rendSR.sprite != disguise.sprite)
                    rendSR.sprite = disguise.sprite;
            }
        }

        /// <summary>
        /// A disguise must have a sprite, an object and a non-empty name, and must not be the
        /// Killer Queen icon, a RandomAbility, or an entry whose name or sprite name matches the
        /// excluded words.
        /// </summary>
        private static bool IsValidKqDisguise(NamedSprite ns)
        {
            if (ns.sprite == null || ns.associatedGameObject == null) return false;

            if (ns.sprite == ModAssets.IconKillerQueen) return false;
            if (ns.associatedGameObject.GetComponent<RandomAbility>() != null) return false;

            string goName = ns.name ?? string.Empty;
            if (string.IsNullOrEmpty(goName)) return false;
            if (goName.IndexOf("Killer Queen", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (goName.IndexOf("Random", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (goName.IndexOf("?", StringComparison.Ordinal) >= 0) return false;
            if (goName.IndexOf("None", StringComparison.OrdinalIgnoreCase) >= 0) return false;

            string sprName = ns.sprite.name ?? string.Empty;
            if (sprName.IndexOf("random", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (sprName.IndexOf("question", StringComparison.OrdinalIgnoreCase) >= 0) return false;

            return true;
        }

        /// <summary>
        /// Returns the owner's disguise for this round, picking it on the first call from the
        /// filtered icon list. Returns a default value with a null sprite when no icon qualifies,
        /// which callers check before use.
        /// </summary>
        private NamedSprite GetOrPickKillerQueenDisguise(SlimeController sc, int ownerId)
        {
            if (_kqDisguiseCache.TryGetValue(ownerId, out NamedSprite cached) &&
                cached.sprite != null)
            {
                return cached;
            }

            NamedSpriteList abilityIcons =
                sc.abilityIconsFull != null ? sc.abilityIconsFull : sc.abilityIconsDemo;
            if (abilityIcons == null || abilityIcons.sprites == null ||
                abilityIcons.sprites.Count == 0)
            {
                return default(NamedSprite);
            }

            // Строим отсортированный пул ВСЕГДА одинаковым (независимо от присутствия в нём свойства
            // KillerQueen). Профиль NamedSpriteList одинаков у всех клиентов.
            List<NamedSprite> pool = new List<NamedSprite>(abilityIcons.sprites.Count);
            for (int i = 0; i < abilityIcons.sprites.Count; i++)
            {
                NamedSprite ns = abilityIcons.sprites[i];
                if (!IsValidKqDisguise(ns)) continue;
                pool.Add(ns);
            }

            if (pool.Count == 0)
            {
                return default(NamedSprite);
            }

            // Канонический порядок — без фолбека на StringComparison.CurrentCulture (зависит от ICU).
            pool.Sort((a, b) => string.CompareOrdinal(a.name ?? string.Empty, b.name ?? string.Empty));

            // Детерминированный хэш: смешиваем ownerId с roundCounter (синхронизирован между
            // клиентами, так как всегда инкрементируется во сброс раунда).
            int seed = Math.Abs(ownerId * 73 + _roundCounter * 31 + 17);
            int idx = seed % pool.Count;
            NamedSprite picked = pool[idx];
            _kqDisguiseCache[ownerId] = picked;
            _kqDisguiseIcons[ownerId] = picked.sprite;
            return picked;
        }

        /// <summary>
        /// A planted mine takes priority over a fake pickup. Either entry is removed before its
        /// target is checked, so a stale target just clears the entry and nothing explodes.
        /// </summary>
        private void DetonateKillerQueen(int ownerId)
        {
            if (_kqPlantedMines.TryGetValue(ownerId, out KillerQueenMine mine))
            {
                CleanupPlantedMine(ownerId);
                if (mine == null) return;

                Vec2 explosionPos;
                if (mine.MinedPlayerId >= 0)
                {
                    SlimeController minedSc = VfxHelper.FindSlimeByPlayerId(mine.MinedPlayerId);
                    if (!VfxHelper.IsSlimeValidAndAlive(minedSc)) return;

                    explosionPos = VfxHelper.GetSlimePosition(minedSc);

                    ModAchievements.NotifyKillerQueenDetonate(ownerId);
                    ModAchievementsPack2.NotifyKqDetonate(ownerId);

                    PlayerCollision col = minedSc.GetActivePlayerCollision() ?? minedSc.GetPlayerCollision();
                    if (col != null)
                    {
                        // The victim is killed with the owner credited and blast as cause, then
                        // the explosion is made at their last position.
                        col.killPlayer(ownerId, true, false, CauseOfDeath.Blast);
                    }

                    TriggerKillerQueenExplosionAt(ownerId, explosionPos);
                }
                else
                {
                    if (mine.MinedObject == null) return;

                    explosionPos = mine.FixTrans != null && !mine.FixTrans.IsDestroyed
                        ? mine.FixTrans.position
                        : new Vec2((Fix)mine.MinedObject.transform.position.x, (Fix)mine.MinedObject.transform.position.y);

                    // The mined object is destroyed before the explosion is made at its last
                    // position.
                    Updater.DestroyFix(mine.MinedObject);

                    ModAchievements.NotifyKillerQueenDetonate(ownerId);
                    ModAchievementsPack2.NotifyKqDetonate(ownerId);

                    TriggerKillerQueenExplosionAt(ownerId, explosionPos);
                }
            }
            else if (_kqBombs.TryGetValue(ownerId, out KillerQueenBomb bomb))
            {
                CleanupBombEntry(ownerId);
                if (bomb == null || bomb.Pickup == null) return;

                Vec2 pos = bomb.FixTrans != null && !bomb.FixTrans.IsDestroyed
                    ? bomb.FixTrans.position
                    : new Vec2(
                        (Fix)bomb.Pickup.transform.position.x,
                        (Fix)bomb.Pickup.transform.position.y);

                // The fake pickup is removed and the explosion takes its place.
                Updater.DestroyFix(bomb.Pickup.gameObject);

                ModAchievements.NotifyKillerQueenDetonate(ownerId);
                ModAchievementsPack2.NotifyKqDetonate(ownerId);

                TriggerKillerQueenExplosionAt(ownerId, pos);
            }
        }

        /// <summary>
        /// Makes a game explosion at the position, owned by ownerId, able to hurt the owner and set
        /// fire to flammables. If no prefab is found or instancing fails, a radial blast of radius
        /// 7 and strength 38 with its own effect is applied instead. The sound plays in both cases.
        /// </summary>
        private void TriggerKillerQueenExplosionAt(int ownerId, Vec2 pos)
        {
            bool spawned = false;
            Explosion prefab = FindVanillaExplosionPrefab();
            if (prefab != null)
            {
                Explosion ex = FixTransform.InstantiateFixed(prefab, pos);
                if (ex != null)
                {
                    // The prefab found may be inactive, so the copy is switched on before use.
                    if (!ex.gameObject.activeSelf) ex.gameObject.SetActive(true);

                    ExpOwnerIdField?.SetValue(ex, ownerId);
                    ExpCanHurtOwnerField?.SetValue(ex, true);
                    ExpIgniteField?.SetValue(ex, true);
                    spawned = true;
                }
            }

            if (!spawned)
            {
                Fix radius = (Fix)7.0;
                VfxHelper.ApplyRadialBlast(pos, radius, (Fix)38.0, ownerId, true, true, true, CauseOfDeath.Blast);

                JoJoPack2Vfx.EnsureInstance().PlayKqDetonation(pos, (float)radius);
            }

            ModAssets.PlaySound(JoJoPack2Audio.KqDetonate, new Vector3((float)pos.x, (float)pos.y, 0f), 1f);
        }

        /// <summary>
        /// Picks the best-scoring explosion asset not part of a loaded scene and having a fixed
        /// transform; the choice is cached until it is destroyed.
        /// </summary>
        private static Explosion FindVanillaExplosionPrefab()
        {
            if (_cachedVanillaExplosionPrefab != null &&
                _cachedVanillaExplosionPrefab.gameObject != null)
            {
                return _cachedVanillaExplosionPrefab;
            }

            Explosion[] all = Resources.FindObjectsOfTypeAll<Explosion>();
            if (all == null || all.Length == 0) return null;

            Explosion best = null;
            int bestScore = int.MinValue;

            for (int i = 0; i < all.Length; i++)
            {
                Explosion cand = all[i];
                if (cand == null || cand.gameObject == null) continue;

                // Objects in a loaded scene are live instances, so only assets outside loaded
                // scenes are candidates.
                if (cand.gameObject.scene.IsValid() && cand.gameObject.scene.isLoaded) continue;

                if (cand.GetComponent<FixTransform>() == null) continue;

                string goName = cand.gameObject.name ?? string.Empty;
                int score = 0;

                // Score examples: "Explosion" gets 100, "GrenadeExplosion" 50 + 40 = 90,
                // "SmallExplosion" 50 - 80 = -30. Ties keep the earlier candidate.
                if (string.Equals(goName, "Explosion", StringComparison.OrdinalIgnoreCase)) score += 100;
                else if (goName.IndexOf("Explosion", StringComparison.OrdinalIgnoreCase) >= 0) score += 50;

                if (goName.IndexOf("Grenade", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    goName.IndexOf("Mine", StringComparison.OrdinalIgnoreCase) >= 0) score += 40;

                if (goName.IndexOf("Smoke", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    goName.IndexOf("Small", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    goName.IndexOf("Mini", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    goName.IndexOf("Spark", StringComparison.OrdinalIgnoreCase) >= 0) score -= 80;

                if (score > bestScore)
                {
                    bestScore = score;
                    best = cand;
                }
            }

            // A null result is stored too, so the check above fails and the search runs again on
            // the next call.
            _cachedVanillaExplosionPrefab = best;
            return best;
        }

        /// <summary>
        /// Drops fake pickups that are gone or have fallen below y = -32; a fallen pickup that
        /// still exists is destroyed first.
        /// </summary>
        private void UpdateKillerQueen()
        {
            if (_kqBombs.Count == 0) return;

            List<int> keys = new List<int>(_kqBombs.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                int ownerId = keys[i];
                KillerQueenBomb bomb = _kqBombs[ownerId];
                if (bomb == null || bomb.Pickup == null || bomb.FixTrans == null ||
                    bomb.FixTrans.IsDestroyed || bomb.FixTrans.position.y < (Fix)(-32.0))
                {
                    if (bomb != null && bomb.Pickup != null && bomb.FixTrans != null &&
                        !bomb.FixTrans.IsDestroyed)
                    {
                        Updater.DestroyFix(bomb.Pickup.gameObject);
                    }
                    CleanupBombEntry(ownerId);
                }
            }
        }

        /// <summary>
        /// Removes the bomb entry and its pickup from the fake set when present, and always removes
        /// the owner marker.
        /// </summary>
        private void CleanupBombEntry(int ownerId)
        {
            if (_kqBombs.TryGetValue(ownerId, out KillerQueenBomb bomb))
            {
                if (bomb != null && bomb.Pickup != null) _kqFakePickups.Remove(bomb.Pickup);
                _kqBombs.Remove(ownerId);
            }
            JoJoPack2Vfx.EnsureInstance().RemoveKqOwnerMarker(ownerId);
        }

        private static NamedSprite PickDisguiseAbility(SlimeController caster)
        {
            NamedSpriteList abilityIcons =
                caster.abilityIconsFull != null ? caster.abilityIconsFull : caster.abilityIconsDemo;
            if (abilityIcons == null || abilityIcons.sprites == null || abilityIcons.sprites.Count == 0)
                return default(NamedSprite);

            List<NamedSprite> candidates = new List<NamedSprite>(abilityIcons.sprites.Count);
            for (int i = 0; i < abilityIcons.sprites.Count; i++)
            {
                NamedSprite ns = abilityIcons.sprites[i];
                if (ns.associatedGameObject == null || ns.sprite == null) continue;
                if (string.Equals(ns.name, "Killer Queen", StringComparison.OrdinalIgnoreCase)) continue;
                candidates.Add(ns);
            }

            if (candidates.Count == 0) return abilityIcons.sprites[0];

            int pick = Updater.RandomInt(0, candidates.Count);
            if (pick < 0 || pick >= candidates.Count) pick = 0;
            return candidates[pick];
        }

        /// <summary>
        /// Index of the first ability of type T in the slime's private list, or -1 when the list or
        /// the type is missing.
        /// </summary>
        private static int FindAbilitySlot<T>(SlimeController sc) where T : class
        {
            if (sc == null || SlimeAbilitiesField == null) return -1;
            var list = SlimeAbilitiesField.GetValue(sc) as System.Collections.IList;
            if (list == null) return -1;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] is T) return i;
            }
            return -1;
        }

        /// <summary>
        /// Scales a vector down to maxSpeed while keeping its direction, computed in float; e.g.
        /// (30,40) has length 50, limit 27 gives k = 0.54 and (16.2,21.6). Vectors at or under the
        /// limit, or nearly zero, are returned unchanged.
        /// </summary>
        private static Vec2 ClampVelocity(Vec2 v, Fix maxSpeed)
        {
            float x = (float)v.x, y = (float)v.y;
            float length = Mathf.Sqrt(x * x + y * y);
            float limit = (float)maxSpeed;
            if (length > limit && length > 0.001f)
            {
                float k = limit / length;
                return new Vec2((Fix)(x * k), (Fix)(y * k));
            }
            return v;
        }

        /// <summary>
        /// State of one running field; GravityDir and TargetCamAngle come from the same mode index.
        /// </summary>
        private sealed class CMoonState
        {
            public int CasterId;
            public int ModeIndex;
            public Vec2 GravityDir;
            public float TargetCamAngle;
            public Fix Remaining;
            public Fix Elapsed;
            /// <summary>
            /// Steps since CachedBodies was last refreshed; reset to 0 at 15.
            /// </summary>
            public int BodyRefreshTicks;
            public BoplBody[] CachedBodies;
        }

        private class KillerQueenBomb
        {
            public int OwnerId;
            public DynamicAbilityPickup Pickup;
            public FixTransform FixTrans;
        }

        /// <summary>
        /// A mine sits either on a player, when MinedPlayerId is 0 or more, or on an object given
        /// by MinedObject and FixTrans.
        /// </summary>
        private sealed class KillerQueenMine
        {
            public int OwnerId;
            public GameObject MinedObject;
            public FixTransform FixTrans;
            public int MinedPlayerId = -1;
        }

        /// <summary>
        /// Per-hold data for Killer Queen; EnteredWheel decides on release whether the hold only
        /// picks a mode or places something.
        /// </summary>
        private sealed class KqHoldData
        {
            public bool EnteredWheel;
            public int SelectedMode;
        }
    }
}
