/*
 * Runs the per-step simulation for three abilities: a Tusk nail that winds up, homes in and leaves
 * its victim spinning and silenced; a Soft & Wet bubble that steals friction, vision or sound, or
 * ices a platform; and a Return by Death checkpoint that rewinds the world when its owner would
 * die. One shared instance from EnsureInstance keeps all state in lists and dictionaries keyed by
 * player id. The Cast methods only queue state, and UpdateSim moves it forward in the order RBD
 * timers, Tusk, Soft & Wet. ResetRound clears state between rounds. ClearTransientsForRewind drops
 * projectiles, debuffs and iced platforms before a world snapshot is applied, and puts back any
 * physics stats and platform colours it changed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoplAnimePack;
using BoplAnimePack.SpecialRounds;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// A plain object, not a Unity component, so nothing advances it unless UpdateSim is called
    /// with the simulation step.
    /// </summary>
    public class AbilityPack5Manager
    {
        /// <summary>
        /// Set only by EnsureInstance and null until the first call to it.
        /// </summary>
        public static AbilityPack5Manager Instance { get; private set; }

        /// <summary>
        /// One nail in flight. Pos and Dir change every step, and Dir is kept at unit length
        /// through NormalizedSafe. ProjId keys the nail's visual in AbilityPack5Vfx.
        /// </summary>
        private class TuskNailProjectile
        {
            public int ProjId;
            public int CasterId;
            public Vec2 Pos;
            public Vec2 Dir;
            public Fix LifeTime;
            /// <summary>
            /// Set the first time the nail's next position falls inside an Infinity zone, so the
            /// achievement and the flash fire once per nail. Being inside the zone does not stop or
            /// slow the nail.
            /// </summary>
            public bool PiercedInfinity;
            /// <summary>
            /// Counts movement steps. A trail puff is spawned on even counts, so on every second
            /// step.
            /// </summary>
            public int TrailTick;
        }

        /// <summary>
        /// The spin applied to one victim, stored in _tuskDebuffs under VictimId. Remaining counts
        /// down to expiry, and Elapsed counts up to drive the sideways cosine push.
        /// </summary>
        private class TuskSpinDebuff
        {
            public int VictimId;
            public int CasterId;
            public Fix Remaining;
            public Fix Elapsed;
            public PlayerPhysics Phys;
            /// <summary>
            /// OrigJump and OrigMaxSpeed hold the values read before they were scaled down.
            /// StatsModified makes RestoreTuskStats write them back only once.
            /// </summary>
            public Fix OrigJump;
            public Fix OrigMaxSpeed;
            public bool StatsModified;
        }

        private readonly List<TuskNailProjectile> _tuskProjectiles = new List<TuskNailProjectile>();
        private readonly Dictionary<int, TuskSpinDebuff> _tuskDebuffs = new Dictionary<int, TuskSpinDebuff>();
        /// <summary>
        /// Seconds of silence left per player, read through IsPlayerSilencedByTusk. A hit sets 3 s,
        /// which outlasts the 2.5 s spin.
        /// </summary>
        private readonly Dictionary<int, Fix> _tuskSilences = new Dictionary<int, Fix>();
        /// <summary>
        /// Windups in progress. CastTuskAct4 allows at most one per caster.
        /// </summary>
        private readonly List<TuskWindupState> _tuskWindups = new List<TuskWindupState>();
        /// <summary>
        /// Starts at 1 and only grows. ResetRound does not reset it, so nail ids keep rising across
        /// rounds.
        /// </summary>
        private int _nextTuskId = 1;

        /// <summary>
        /// Reflects the state after the last UpdateSim. Entries are dropped once their timer runs
        /// out or the player's slime is no longer valid and alive.
        /// </summary>
        public bool IsPlayerSilencedByTusk(int playerId)
        {
            return _tuskSilences.ContainsKey(playerId);
        }

        /// <summary>
        /// The half-second charge before a nail fires. It owns the GameObjects behind its
        /// renderers, and they must be destroyed through DestroyTuskWindupVisuals whenever the
        /// state is removed.
        /// </summary>
        private class TuskWindupState
        {
            public int CasterId;
            public Fix Elapsed;
            public Fix Duration;
            public Vec2 AimDir;
            /// <summary>
            /// In radians, since it is fed to Cos and Sin. It grows by dt times a rate that rises
            /// from 10 to 34 as the charge fills.
            /// </summary>
            public float SpinAngle;
            public SpriteRenderer SpinGlow;
            public SpriteRenderer SpinRing;
            public SpriteRenderer[] Nails;
            public LineRenderer AimLine;
        }

        /// <summary>
        /// These reflection handles reach private PlayerPhysics fields. AccessTools.Field yields
        /// null when a field is missing, and each use checks for that. The values are cast to Fix,
        /// so the fields must hold Fix.
        /// </summary>
        private static readonly FieldInfo PhysicsJumpStrengthField =
            AccessTools.Field(typeof(PlayerPhysics), "jumpStrength");
        private static readonly FieldInfo PhysicsMaxSpeedField =
            AccessTools.Field(typeof(PlayerPhysics), "maxSpeed");

        /// <summary>
        /// Vel is in units per second. Mode is fixed when the bubble is fired and decides what a
        /// hit or a wall impact does.
        /// </summary>
        private class SoftWetBubble
        {
            public int BubbleId;
            public int CasterId;
            public Vec2 Pos;
            public Vec2 Vel;
            public Fix LifeTime;
            public SoftWetStealMode Mode;
        }

        /// <summary>
        /// Read by reflection in HasReturnByDeathAbility, which expects a
        /// List&lt;AbilityMonoBehaviour&gt;.
        /// </summary>
        private static readonly FieldInfo SlimeAbilitiesField =
            AccessTools.Field(typeof(SlimeController), "abilities");

        /// <summary>
        /// The order of these options matters: a wheel index is cast straight to SoftWetStealMode,
        /// so option positions must match the enum's values.
        /// </summary>
        private static readonly RadialOption[] SoftWetWheelOptions =
        {
            new RadialOption("ТРЕНИЕ", new Color(0.18f, 0.78f, 1f, 1f)),
            new RadialOption("ЗРЕНИЕ", new Color(0.64f, 0.24f, 1f, 1f)),
            new RadialOption("ЗВУК", new Color(1f, 0.72f, 0.14f, 1f))
        };

        /// <summary>
        /// Per-hold data. EnteredWheel becomes true after 0.24 s of holding, and it decides whether
        /// release fires a bubble or only saves the mode.
        /// </summary>
        private sealed class SoftWetHoldData
        {
            public bool EnteredWheel;
            public int SelectedMode;
        }

        /// <summary>
        /// OrigColor is captured when the platform is first iced so it can be put back later.
        /// ColorSaved is false when the platform had no renderer, which makes RestoreIcedPlatform
        /// do nothing.
        /// </summary>
        private class IcedPlatform
        {
            public StickyRoundedRectangle Plat;
            public Fix Remaining;
            public Color OrigColor;
            public bool ColorSaved;
        }

        /// <summary>
        /// Snapshot is the whole world state that TryInterceptDeathForRbd reapplies. SavedPos is
        /// used only for the trigger effect and sound.
        /// </summary>
        private class RbdCheckpoint
        {
            public int OwnerId;
            public Fix Remaining;
            public Vec2 SavedPos;
            public MandomReworkManager.WorldSnapshot Snapshot;
        }

        private readonly List<SoftWetBubble> _swBubbles = new List<SoftWetBubble>();
        /// <summary>
        /// Seconds of stolen friction left per victim. While an entry exists, the victim's
        /// horizontal movement goes through the slip code.
        /// </summary>
        private readonly Dictionary<int, Fix> _frictionStolenPlayers = new Dictionary<int, Fix>();
        private readonly List<IcedPlatform> _icedPlatforms = new List<IcedPlatform>();
        /// <summary>
        /// The horizontal velocity the slip code last wrote per player, with the vertical velocity
        /// seen that step. It is empty on a player's first slipping step, and that step only
        /// records a value.
        /// </summary>
        private readonly Dictionary<int, Vec2> _prevSlipVel = new Dictionary<int, Vec2>();
        /// <summary>
        /// The last mode each caster chose. ResetRound does not clear it, so a choice carries over
        /// into later rounds.
        /// </summary>
        private readonly Dictionary<int, SoftWetStealMode> _swSelectedModes = new Dictionary<int, SoftWetStealMode>();
        private readonly Dictionary<int, Fix> _visionStolenPlayers = new Dictionary<int, Fix>();
        private readonly Dictionary<int, Fix> _soundStolenPlayers = new Dictionary<int, Fix>();
        private int _nextBubbleId = 1;

        /// <summary>
        /// The latest checkpoint per player, overwritten at each auto-save.
        /// </summary>
        private readonly Dictionary<int, RbdCheckpoint> _rbdActive = new Dictionary<int, RbdCheckpoint>();
        /// <summary>
        /// Once a player's rewind fires, UpdateRbdTimers takes no more checkpoints for them until
        /// ResetRound.
        /// </summary>
        private readonly HashSet<int> _rbdUsedThisRound = new HashSet<int>();
        /// <summary>
        /// After a rewind, a 0.45 s window during which further deaths of that player are reported
        /// as intercepted.
        /// </summary>
        private readonly Dictionary<int, Fix> _rbdGraceTimers = new Dictionary<int, Fix>();
        /// <summary>
        /// Countdown per player to the next checkpoint attempt.
        /// </summary>
        private readonly Dictionary<int, Fix> _rbdAutoSaveTimers = new Dictionary<int, Fix>();

        public static AbilityPack5Manager EnsureInstance()
        {
            if (Instance == null)
                Instance = new AbilityPack5Manager();
            return Instance;
        }

        /// <summary>
        /// Debuffed stats are restored before the debuff map is cleared, so victims do not keep
        /// their reduced jump and speed into the next round. All RBD state is wiped here, including
        /// the once-per-round flag.
        /// </summary>
        public void ResetRound()
        {
            ClearTuskWindups();
            _tuskProjectiles.Clear();
            foreach (var kv in _tuskDebuffs)
                RestoreTuskStats(kv.Value);
            _tuskDebuffs.Clear();
            _tuskSilences.Clear();
            _swBubbles.Clear();
            _frictionStolenPlayers.Clear();
            RestoreAllIcedPlatforms();
            _prevSlipVel.Clear();
            _rbdActive.Clear();
            _rbdUsedThisRound.Clear();
            _rbdGraceTimers.Clear();
            _rbdAutoSaveTimers.Clear();
            _visionStolenPlayers.Clear();
            _soundStolenPlayers.Clear();
            SoftWetSensoryUi.ResetAll();
            AbilityPack5Vfx.ForceClearAll();
        }

        /// <summary>
        /// Called during an RBD rewind just before the snapshot is applied. It removes each visual
        /// explicitly so none is left orphaned. Nails are removed with false, as on expiry, not
        /// true as on a hit. RBD state, vision and sound steals, and selected modes are left as
        /// they are.
        /// </summary>
        public void ClearTransientsForRewind()
        {
            ClearTuskWindups();
            for (int i = 0; i < _tuskProjectiles.Count; i++)
                AbilityPack5Vfx.EnsureInstance().RemoveTuskProjectile(
                    _tuskProjectiles[i].ProjId, _tuskProjectiles[i].Pos, false);
            _tuskProjectiles.Clear();

            _tuskSilences.Clear();
            foreach (var kv in _tuskDebuffs)
            {
                RestoreTuskStats(kv.Value);
                AbilityPack5Vfx.EnsureInstance().SyncTuskVictimSpiral(kv.Key, Vec2.zero, false);
            }
            _tuskDebuffs.Clear();

            for (int i = 0; i < _swBubbles.Count; i++)
                AbilityPack5Vfx.EnsureInstance().RemoveSoftWetBubble(
                    _swBubbles[i].BubbleId, _swBubbles[i].Pos);
            _swBubbles.Clear();

            foreach (var kv in _frictionStolenPlayers)
                AbilityPack5Vfx.EnsureInstance().SyncFrictionStolenAura(kv.Key, Vec2.zero, false);
            _frictionStolenPlayers.Clear();

            RestoreAllIcedPlatforms();
            _prevSlipVel.Clear();
        }

        /// <summary>
        /// Does nothing after the game ends, for a dt of zero or less, or while a Mandom rewind is
        /// running. Otherwise it advances RBD timers, then Tusk, then Soft &amp; Wet.
        /// </summary>
        public void UpdateSim(Fix dt)
        {
            if (GameSessionHandler.HasGameEnded())
                return;
            if (dt <= Fix.Zero)
                return;
            if (MandomReworkManager.Instance != null && MandomReworkManager.Instance.IsRewinding)
                return;

            UpdateRbdTimers(dt);
            UpdateTuskAct4(dt);
            UpdateSoftAndWet(dt);
        }

        #region ACT 4 — TUSK

        private void ClearTuskWindups()
        {
            for (int i = 0; i < _tuskWindups.Count; i++)
                DestroyTuskWindupVisuals(_tuskWindups[i]);
            _tuskWindups.Clear();
        }

        /// <summary>
        /// Destroys the GameObject behind each renderer, with a null check on each one. Unity's
        /// Object.Destroy takes effect at the end of the frame, not at once.
        /// </summary>
        private static void DestroyTuskWindupVisuals(TuskWindupState w)
        {
            if (w == null)
                return;
            if (w.SpinGlow != null) UnityEngine.Object.Destroy(w.SpinGlow.gameObject);
            if (w.SpinRing != null) UnityEngine.Object.Destroy(w.SpinRing.gameObject);
            if (w.AimLine != null) UnityEngine.Object.Destroy(w.AimLine.gameObject);
            if (w.Nails != null)
            {
                for (int i = 0; i < w.Nails.Length; i++)
                    if (w.Nails[i] != null) UnityEngine.Object.Destroy(w.Nails[i].gameObject);
            }
        }

        /// <summary>
        /// Returns early if this caster already has a windup, so spamming the cast does not stack
        /// charges. No nail exists until UpdateTuskAct4 has counted 0.5 s.
        /// </summary>
        public void CastTuskAct4(PlayerInfo info)
        {
            for (int i = 0; i < _tuskWindups.Count; i++)
            {
                if (_tuskWindups[i].CasterId == info.playerId)
                    return;
            }

            SlimeController sc = VfxHelper.FindSlimeByPlayerId(info.playerId);
            Player player = PlayerHandler.Get()?.GetPlayer(info.playerId);
            if (!VfxHelper.IsSlimeValidAndAlive(sc) || player == null)
                return;

            // Only the starting aim. While charging, UpdateTuskAct4 replaces it with the live aim
            // whenever the stick is pushed far enough.
            Vec2 aim = VfxHelper.GetSafeAimVector(player, info);
            Vec2 center = VfxHelper.GetSlimePosition(sc);

            // Three nails that UpdateTuskAct4 places 120 degrees apart on a shrinking orbit.
            SpriteRenderer[] nails = new SpriteRenderer[3];
            for (int i = 0; i < 3; i++)
                nails[i] = VfxHelper.CreateCircleVisual(
                    "TuskWindupNail_" + i, center, 0.52f,
                    new Color(1f, 0.9f, 0.24f, 0.98f), 32, false, false);

            LineRenderer aimLine = VfxHelper.CreateLineVisual(
                "TuskWindupAim", 0.16f,
                new Color(1f, 0.84f, 0.18f, 0.75f), 30, 2);
            // Tapers the line from 0.16 wide at the caster end to 0.04 at the tip.
            aimLine.endWidth = 0.04f;

            var state = new TuskWindupState
            {
                CasterId = info.playerId,
                Elapsed = Fix.Zero,
                Duration = (Fix)0.5,
                AimDir = aim,
                SpinGlow = VfxHelper.CreateCircleVisual(
                    "TuskWindupGlow", center, 2.4f,
                    new Color(1f, 0.36f, 0.72f, 0.55f), 29, false, true),
                SpinRing = VfxHelper.CreateCircleVisual(
                    "TuskWindupRing", center, 3.6f,
                    new Color(1f, 0.88f, 0.22f, 0.94f), 31, true, false),
                Nails = nails,
                AimLine = aimLine
            };

            _tuskWindups.Add(state);

            AudioManager.Get()?.Play("abilityPickup");
        }

        /// <summary>
        /// Works in three phases: advance windups and fire finished ones, move and resolve nails,
        /// then tick spin debuffs and silences. Lists are walked backwards so RemoveAt does not
        /// skip entries.
        /// </summary>
        private void UpdateTuskAct4(Fix dt)
        {
            for (int i = _tuskWindups.Count - 1; i >= 0; i--)
            {
                TuskWindupState w = _tuskWindups[i];
                // While the time stop is active, the windup of a caster who cannot move is paused.
                // Its elapsed time, spin and visuals all freeze.
                if (AnimePackManager.Instance != null &&
                    AnimePackManager.Instance.IsZaWarudoActive &&
                    !AnimePackManager.Instance.CanMoveDuringZaWarudo(w.CasterId))
                    continue;
                SlimeController sc = VfxHelper.FindSlimeByPlayerId(w.CasterId);
                Player player = PlayerHandler.Get()?.GetPlayer(w.CasterId);
                // A caster who died or vanished loses the windup and no nail is fired.
                if (!VfxHelper.IsSlimeValidAndAlive(sc) || player == null)
                {
                    DestroyTuskWindupVisuals(w);
                    _tuskWindups.RemoveAt(i);
                    continue;
                }

                w.Elapsed += dt;
                Vec2 liveAim = player.AimVector();
                // A squared length of 0.01 means a stick length of 0.1. Below that, the previous
                // aim is kept, so letting go of the stick does not reset the direction.
                if (Vec2.SqrMagnitude(liveAim) > (Fix)0.01)
                    w.AimDir = Vec2.NormalizedSafe(liveAim);

                // p runs from 0 to 1 over the charge. For example, at 0.25 s of 0.5 s, p = 0.5:
                // spin rate 22 rad/s, glow scale 2.5, ring scale 2.475, nail orbit 1.1.
                float p = Mathf.Clamp01((float)(w.Elapsed / w.Duration));
                w.SpinAngle += (float)dt * Mathf.Lerp(10f, 34f, p);

                Vec2 center = VfxHelper.GetSlimePosition(sc);
                // The charge visuals sit 1.35 units ahead of the slime along the aim, at a fixed
                // depth of -1.15.
                Vec2 nailCenter = center + w.AimDir * (Fix)1.35;
                Vector3 centerV = new Vector3((float)nailCenter.x, (float)nailCenter.y, -1.15f);

                // When the caster is hidden from the local view, the renderers are disabled but
                // still moved, so they are in place if the caster becomes visible.
                bool hidden = VisualIsolationGuard.IsPlayerHiddenFromLocal(w.CasterId);

                if (w.SpinGlow != null)
                {
                    w.SpinGlow.enabled = !hidden;
                    w.SpinGlow.transform.position = centerV;
                    float glowSize = Mathf.Lerp(1.6f, 3.4f, p);
                    w.SpinGlow.transform.localScale = new Vector3(glowSize, glowSize, 1f);
                }
                if (w.SpinRing != null)
                {
                    w.SpinRing.enabled = !hidden;
                    w.SpinRing.transform.position = centerV;
                    float ringSize = Mathf.Lerp(3.8f, 1.15f, p);
                    w.SpinRing.transform.localScale = new Vector3(ringSize, ringSize, 1f);
                }

                if (w.Nails != null)
                {
                    float orbitR = Mathf.Lerp(1.85f, 0.35f, p);
                    for (int n = 0; n < w.Nails.Length; n++)
                    {
                        if (w.Nails[n] == null)
                            continue;
                        w.Nails[n].enabled = !hidden;
                        float a = w.SpinAngle + n * (Mathf.PI * 2f / 3f);
                        w.Nails[n].transform.position = centerV + new Vector3(
                            Mathf.Cos(a) * orbitR, Mathf.Sin(a) * orbitR, -0.02f);
                    }
                }

                if (w.AimLine != null)
                {
                    // The aim line also needs the caster to be reliably local, so only the
                    // caster's own screen shows it.
                    w.AimLine.enabled = !hidden && DimensionIsolation.IsPlayerLocalReliable(w.CasterId);
                    Vector3 lineStart = centerV;
                    Vector3 lineEnd = centerV + new Vector3(
                        (float)w.AimDir.x * 5.2f, (float)w.AimDir.y * 5.2f, 0f);
                    w.AimLine.SetPosition(0, lineStart);
                    w.AimLine.SetPosition(1, lineEnd);
                }

                if (w.Elapsed >= w.Duration)
                {
                    // The nail spawns 1.6 units from the slime's centre, not from the charge
                    // visuals. Everything needed from the state is copied before the state is
                    // destroyed.
                    Vec2 spawnPos = center + w.AimDir * (Fix)1.6;
                    Vec2 launchDir = w.AimDir;
                    int casterId = w.CasterId;
                    DestroyTuskWindupVisuals(w);
                    _tuskWindups.RemoveAt(i);

                    int projId = _nextTuskId++;
                    _tuskProjectiles.Add(new TuskNailProjectile
                    {
                        ProjId = projId,
                        CasterId = casterId,
                        Pos = spawnPos,
                        Dir = launchDir,
                        LifeTime = Fix.Zero
                    });

                    AbilityPack5Vfx.EnsureInstance().SyncTuskProjectile(projId, spawnPos, launchDir);
                    ModAssets.PlaySound(AbilityPack5Audio.TuskCast,
                        new Vector3((float)spawnPos.x, (float)spawnPos.y, 0f), 1f);
                }
            }

            // At 30 units/s for up to 2.6 s, a nail covers at most about 78 units.
            Fix nailSpeed = (Fix)30.0;
            Fix maxLife = (Fix)2.6;
            DetPhysics world = DetPhysics.Get();
            List<SlimeController> alives = VfxHelper.GetAliveSlimes();

            for (int i = _tuskProjectiles.Count - 1; i >= 0; i--)
            {
                TuskNailProjectile n = _tuskProjectiles[i];
                n.LifeTime += dt;

                // Homing picks the nearest other slime in the same dimension that is under 26
                // units away and at least 0.25 away. Targets behind terrain are skipped.
                SlimeController homingTarget = null;
                float bestDist = 26f;
                for (int j = 0; j < alives.Count; j++)
                {
                    SlimeController sc = alives[j];
                    if (sc == null) continue;
                    int pid = sc.GetPlayerId();
                    if (pid == n.CasterId || !DimensionIsolation.AreInSameDimension(n.CasterId, pid)) continue;
                    Vec2 targetPos = VfxHelper.GetSlimePosition(sc);
                    float d = SafeDist(n.Pos, targetPos);
                    if (d >= bestDist) continue;
                    if (d < 0.25f) continue;
                    if (world != null)
                    {
                        Vec2 toward = SafeDir(n.Pos, targetPos);
                        RaycastInformation los = world.RaycastToClosestRoundedRect(
                            n.Pos, toward, (Fix)d);
                        // A wall blocks sight only if it lies more than 0.85 short of the target.
                        // With d = 10, a hit at 9.0 (< 9.15) blocks, but a hit at 9.5 does not.
                        if (los.HitSomething() && SafeDist(n.Pos, los.nearPos) < d - 0.85f)
                            continue;
                    }
                    bestDist = d;
                    homingTarget = sc;
                }

                if (homingTarget != null)
                {
                    Vec2 toTarget = SafeDir(n.Pos, VfxHelper.GetSlimePosition(homingTarget));
                    // Blends the direction toward the target by dt × 6.2. At dt = 1/60 that is
                    // about 10% of the way per step, so the nail curves instead of snapping.
                    Vec2 steer = Vec2.Lerp(n.Dir, toTarget, dt * (Fix)6.2);
                    if (Vec2.SqrMagnitude(steer) > (Fix)0.001)
                        n.Dir = Vec2.NormalizedSafe(steer);
                }

                Vec2 nextDelta = n.Dir * (nailSpeed * dt);
                Fix moveDist = Vec2.Magnitude(nextDelta);
                Vec2 candidate = n.Pos + nextDelta;

                // The zone is tested on the next position, before any hit or terrain check.
                if (!n.PiercedInfinity && JoJoPack3Manager.Instance != null &&
                    JoJoPack3Manager.Instance.IsInsideInfinity(candidate, n.CasterId))
                {
                    n.PiercedInfinity = true;
                    ModAchievements.TryUnlockForPlayer(n.CasterId, "infinite_spin");
                    AbilityPack5Vfx.EnsureInstance().PlayInfinityPierceFlash(candidate);
                }

                // The hit test uses the unclamped next position and runs before the terrain
                // raycast. A slime within 1.85 of that point is hit even if terrain lies in
                // between. The first match in list order wins.
                SlimeController hitSc = null;
                for (int j = 0; j < alives.Count; j++)
                {
                    SlimeController sc = alives[j];
                    if (sc == null) continue;
                    int pid = sc.GetPlayerId();
                    if (pid == n.CasterId || !DimensionIsolation.AreInSameDimension(n.CasterId, pid)) continue;
                    Vec2 targetPos = VfxHelper.GetSlimePosition(sc);
                    if (SafeDist(candidate, targetPos) <= 1.85f)
                    {
                        hitSc = sc;
                        break;
                    }
                }

                if (hitSc != null)
                {
                    ApplyTuskInfiniteRotation(hitSc, n.CasterId, n.Dir);
                    AbilityPack5Vfx.EnsureInstance().RemoveTuskProjectile(n.ProjId, candidate, true);
                    ModAssets.PlaySound(AbilityPack5Audio.TuskHit, new Vector3((float)candidate.x, (float)candidate.y, 0f), 1f);
                    _tuskProjectiles.RemoveAt(i);
                    continue;
                }

                // Casts 0.45 beyond this step's travel. On a hit, the nail is placed at the impact
                // point, synced there once, then removed below.
                bool terrain = false;
                if (world != null && moveDist > Fix.Zero)
                {
                    RaycastInformation info = world.RaycastToClosestRoundedRect(
                        n.Pos, n.Dir, moveDist + (Fix)0.45);
                    if (info.HitSomething())
                    {
                        candidate = info.nearPos;
                        terrain = true;
                    }
                }

                n.Pos = candidate;
                AbilityPack5Vfx.EnsureInstance().SyncTuskProjectile(n.ProjId, n.Pos, n.Dir);

                n.TrailTick++;
                // With the increment first, trails appear on steps 2, 4, 6 and so on.
                if ((n.TrailTick % 2) == 0)
                    AbilityPack5Vfx.EnsureInstance().SpawnTuskTrail(n.Pos);

                if (terrain || n.LifeTime >= maxLife)
                {
                    AbilityPack5Vfx.EnsureInstance().RemoveTuskProjectile(n.ProjId, n.Pos, false);
                    _tuskProjectiles.RemoveAt(i);
                }
            }

            // Nothing left to tick. Both maps are checked because silence outlasts the debuff.
            if (_tuskDebuffs.Count == 0 && _tuskSilences.Count == 0)
                return;

            // The keys are copied because entries are removed inside the loop.
            List<int> debuffKeys = new List<int>(_tuskDebuffs.Keys);
            for (int i = 0; i < debuffKeys.Count; i++)
            {
                int victimId = debuffKeys[i];
                TuskSpinDebuff d = _tuskDebuffs[victimId];
                SlimeController vs = VfxHelper.FindSlimeByPlayerId(victimId);
                d.Elapsed += dt;
                d.Remaining -= dt;

                // The debuff ends when time runs out or the victim is no longer valid and alive.
                // Stats and the spiral visual are restored either way.
                if (!VfxHelper.IsSlimeValidAndAlive(vs) || d.Remaining <= Fix.Zero)
                {
                    RestoreTuskStats(d);
                    AbilityPack5Vfx.EnsureInstance().SyncTuskVictimSpiral(victimId, Vec2.zero, false);
                    _tuskDebuffs.Remove(victimId);
                    continue;
                }

                PlayerBody body = VfxHelper.GetActivePlayerBody(vs);
                if (body != null)
                {
                    PlayerPhysics phys = body.GetComponent<PlayerPhysics>();
                    // The victim is forced off the ground every step, so it cannot stand and jump
                    // normally while spinning.
                    if (phys != null && phys.IsGrounded())
                        phys.UnGround(true, false);

                    // Adds a sideways push that follows cos(Elapsed × 17) × 14.5 per second, plus
                    // a steady -26 per second vertically. At Elapsed 0 and dt 1/60, x gains about
                    // 0.24 and y about -0.43.
                    Fix spin = (Fix)(Mathf.Cos((float)d.Elapsed * 17f) * 14.5f);
                    Fix lift = (Fix)(-26.0);
                    Vec2 warp = body.externalVelocity;
                    warp += new Vec2(spin * dt, lift * dt);
                    // These clamps keep external velocity at -26 or more on y and within ±18 on x,
                    // so the pushes cannot build up without limit.
                    if (warp.y < (Fix)(-26.0)) warp.y = (Fix)(-26.0);
                    if (warp.x > (Fix)18.0) warp.x = (Fix)18.0;
                    if (warp.x < (Fix)(-18.0)) warp.x = (Fix)(-18.0);
                    body.externalVelocity = warp;

                    // Caps the victim's own vertical velocity at 5.5.
                    if (body.selfImposedVelocity.y > (Fix)5.5)
                        body.selfImposedVelocity = new Vec2(body.selfImposedVelocity.x, (Fix)5.5);
                }

                AbilityPack5Vfx.EnsureInstance().SyncTuskVictimSpiral(
                    victimId, VfxHelper.GetSlimePosition(vs), true);
            }

            // Silence counts down on its own timer, so it can outlast the debuff by half a second.
            if (_tuskSilences.Count > 0)
            {
                List<int> silKeys = new List<int>(_tuskSilences.Keys);
                for (int i = 0; i < silKeys.Count; i++)
                {
                    int pid = silKeys[i];
                    Fix rem = _tuskSilences[pid] - dt;
                    SlimeController sc = VfxHelper.FindSlimeByPlayerId(pid);
                    if (rem <= Fix.Zero || !VfxHelper.IsSlimeValidAndAlive(sc))
                        _tuskSilences.Remove(pid);
                    else
                        _tuskSilences[pid] = rem;
                }
            }
        }

        /// <summary>
        /// A repeat hit first restores the old stats, so the new debuff records the true base
        /// values. Without this step, two hits would leave jump at 0.35 × 0.35 of normal, and that
        /// value would later be restored as if it were the base.
        /// </summary>
        private void ApplyTuskInfiniteRotation(SlimeController victim, int casterId, Vec2 hitDir)
        {
            int victimId = victim.GetPlayerId();
            if (_tuskDebuffs.TryGetValue(victimId, out TuskSpinDebuff old))
                RestoreTuskStats(old);

            var d = new TuskSpinDebuff
            {
                VictimId = victimId,
                CasterId = casterId,
                Remaining = (Fix)2.5,
                Elapsed = Fix.Zero
            };

            // Jump becomes 35% and max speed 60%. For example, jump 20 becomes 7 and max speed 10
            // becomes 6. This happens only when both reflected fields were found.
            PlayerPhysics phys = victim.GetComponent<PlayerPhysics>();
            if (phys != null && PhysicsJumpStrengthField != null && PhysicsMaxSpeedField != null)
            {
                d.Phys = phys;
                d.OrigJump = (Fix)PhysicsJumpStrengthField.GetValue(phys);
                d.OrigMaxSpeed = (Fix)PhysicsMaxSpeedField.GetValue(phys);
                d.StatsModified = true;

                PhysicsJumpStrengthField.SetValue(phys, d.OrigJump * (Fix)0.35);
                PhysicsMaxSpeedField.SetValue(phys, d.OrigMaxSpeed * (Fix)0.60);
            }

            // The knock scales only the horizontal part of the hit direction by 16 and adds a
            // fixed -14 vertical.
            VfxHelper.AddForceToSlime(
                victim,
                new Vec2(hitDir.x * (Fix)16.0, (Fix)(-14.0)));

            _tuskDebuffs[victimId] = d;
            _tuskSilences[victimId] = (Fix)3.0;

            // Cancels any ability hold the victim is in the middle of.
            AbilityHoldController.Instance?.CancelHoldForPlayer(victimId, true);
        }

        /// <summary>
        /// Clearing StatsModified makes a second call do nothing, so ResetRound and the expiry path
        /// can both call it safely.
        /// </summary>
        private static void RestoreTuskStats(TuskSpinDebuff d)
        {
            if (d == null || !d.StatsModified || d.Phys == null)
                return;
            if (PhysicsJumpStrengthField != null)
                PhysicsJumpStrengthField.SetValue(d.Phys, d.OrigJump);
            if (PhysicsMaxSpeedField != null)
                PhysicsMaxSpeedField.SetValue(d.Phys, d.OrigMaxSpeed);
            d.StatsModified = false;
        }

        #endregion

        #region ACT 4 — SOFT ON

        /// <summary>
        /// IceDuration is refreshed, not added to, when an already iced platform is hit again. The
        /// real bubble speed is IceBubbleSpeed × 1.55.
        /// </summary>
        private static readonly Fix IceDuration = (Fix)6.0;
        private static readonly Fix IceBubbleMaxTime = (Fix)5.5;
        private static readonly Fix IceBubbleSpeed = (Fix)11.5;

        /// <summary>
        /// A player who has never chosen a mode gets Friction.
        /// </summary>
        private SoftWetStealMode GetSoftWetMode(int playerId)
        {
            if (!_swSelectedModes.TryGetValue(playerId, out SoftWetStealMode mode))
                return SoftWetStealMode.Friction;
            return mode;
        }

        /// <summary>
        /// Without an ability object, it fires at once with the saved mode. With one, it starts a
        /// hold. A tap released before 0.24 s fires a bubble, while holding longer opens the mode
        /// wheel and release then only saves the choice.
        /// </summary>
        public void CastSoftAndWet(PlayerInfo info, SoftAndWetAbility ability = null)
        {
            SlimeController sc = VfxHelper.FindSlimeByPlayerId(info.playerId);
            Player player = PlayerHandler.Get()?.GetPlayer(info.playerId);
            if (!VfxHelper.IsSlimeValidAndAlive(sc) || player == null)
                return;

            if (ability == null)
            {
                FireSoftWetBubble(sc, player, info, GetSoftWetMode(info.playerId));
                return;
            }

            var holdData = new SoftWetHoldData
            {
                EnteredWheel = false,
                SelectedMode = (int)GetSoftWetMode(info.playerId)
            };

            AbilityHoldController.EnsureInstance().BeginHold(
                info, ability,
                (Fix)10.0, (Fix)4.5,
                holdData,
                onTick: (s, sc, pl, dt) =>
                {
                    var d = (SoftWetHoldData)s.UserData;
                    Vec2 origin = VfxHelper.GetSlimePosition(sc);

                    // Entering the wheel re-reads the saved mode so the wheel opens on the last
                    // choice.
                    if (!d.EnteredWheel && s.Elapsed >= (Fix)0.24)
                    {
                        d.EnteredWheel = true;
                        d.SelectedMode = (int)GetSoftWetMode(s.CasterId);
                        if (s.IsLocalCaster)
                            ModAssets.PlaySound(AbilityPack5Audio.SoftWetPop,
                                new Vector3((float)origin.x, (float)origin.y, 0f), 0.45f);
                    }

                    if (d.EnteredWheel)
                    {
                        // The choice is saved as soon as the selection changes, so it sticks even
                        // if the hold is aborted.
                        int selection = RadialVariationWheel.SelectOptionByAim(
                            s.AimDir, SoftWetWheelOptions.Length, d.SelectedMode);
                        if (selection != d.SelectedMode)
                        {
                            d.SelectedMode = selection;
                            _swSelectedModes[s.CasterId] = (SoftWetStealMode)selection;
                            if (s.IsLocalCaster)
                                ModAssets.PlaySound(AbilityPack5Audio.SoftWetPop,
                                    new Vector3((float)origin.x, (float)origin.y, 0f), 0.55f);
                        }

                        RadialVariationWheel.SyncWheel(
                            s.CasterId, origin, SoftWetWheelOptions, d.SelectedMode, s.AimDir);
                        SoftWetSensoryUi.EnsureInstance().SyncModePreview(
                            s.CasterId, origin, (SoftWetStealMode)d.SelectedMode);
                    }
                },
                onRelease: (s, sc, pl, releasedByPlayer) =>
                {
                    RadialVariationWheel.Hide(s.CasterId);
                    SoftWetSensoryUi.EnsureInstance().HideModePreview(s.CasterId);
                    var d = (SoftWetHoldData)s.UserData;
                    // Releasing from the wheel fires nothing and returns Cancel. A tap fires along
                    // the hold's aim and returns Consume.
                    if (d.EnteredWheel)
                    {
                        _swSelectedModes[s.CasterId] = (SoftWetStealMode)d.SelectedMode;
                        return HoldReleaseDecision.Cancel((Fix)10.0);
                    }
                    FireSoftWetBubble(sc, pl, info, GetSoftWetMode(s.CasterId), s.AimDir);
                    return HoldReleaseDecision.Consume((Fix)10.0);
                },
                onAbort: (s) =>
                {
                    RadialVariationWheel.Hide(s.CasterId);
                    SoftWetSensoryUi.EnsureInstance().HideModePreview(s.CasterId);
                });
        }

        private void FireSoftWetBubble(SlimeController caster, Player p, PlayerInfo info, SoftWetStealMode mode, Vec2? aimOverride = null)
        {
            // The hold's aim is used only if its length is above 0.1. Otherwise the player's safe
            // aim vector is used.
            Vec2 aim = aimOverride.HasValue && Vec2.SqrMagnitude(aimOverride.Value) > (Fix)0.01
                ? Vec2.NormalizedSafe(aimOverride.Value)
                : VfxHelper.GetSafeAimVector(p, info);
            // Spawns 1.65 ahead at 17.825 units/s (11.5 × 1.55).
            Vec2 spawn = VfxHelper.GetSlimePosition(caster) + aim * (Fix)1.65;
            Fix speed = IceBubbleSpeed * (Fix)1.55;
            int bid = _nextBubbleId++;

            _swBubbles.Add(new SoftWetBubble
            {
                BubbleId = bid,
                CasterId = info.playerId,
                Pos = spawn,
                Vel = aim * speed,
                LifeTime = Fix.Zero,
                Mode = mode
            });

            AbilityPack5Vfx.EnsureInstance().SyncSoftWetBubble(bid, spawn);
            ModAssets.PlaySound(AbilityPack5Audio.SoftWetCast,
                new Vector3((float)spawn.x, (float)spawn.y, 0f), 0.9f);
        }

        /// <summary>
        /// Each mode sets a duration, not adds to it, so a new hit refreshes the timer instead of
        /// stacking. With a scale of 0.65, a splash gives 2.6 s of vision loss or 3.12 s of sound
        /// loss. Only friction triggers the achievement hook.
        /// </summary>
        private void ApplySoftWetEffectToPlayer(int victimId, int casterId, SoftWetStealMode mode, Fix durationScale)
        {
            switch (mode)
            {
                case SoftWetStealMode.Vision:
                    _visionStolenPlayers[victimId] = (Fix)4.0 * durationScale;
                    break;
                case SoftWetStealMode.Sound:
                    _soundStolenPlayers[victimId] = (Fix)4.8 * durationScale;
                    break;
                default:
                    _frictionStolenPlayers[victimId] = (Fix)5.0 * durationScale;
                    ModAchievements.NotifySoftWetApplied(victimId, casterId);
                    break;
            }
        }

        /// <summary>
        /// Slimes are sorted by player id, so hits and splash effects resolve in a fixed order
        /// whatever order GetAliveSlimes returns.
        /// </summary>
        private void UpdateSoftAndWet(Fix dt)
        {
            DetPhysics world = DetPhysics.Get();
            List<SlimeController> alives = VfxHelper.GetAliveSlimes();
            alives.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));

            for (int i = _swBubbles.Count - 1; i >= 0; i--)
            {
                SoftWetBubble b = _swBubbles[i];
                Fix stepDt = dt;
                // Inside the caster-relative Infinity zone, the bubble runs at 4% speed. Its
                // lifetime and movement both use the reduced step.
                if (JoJoPack3Manager.Instance != null &&
                    JoJoPack3Manager.Instance.IsInsideInfinity(b.Pos, b.CasterId))
                    stepDt *= (Fix)0.04;
                b.LifeTime += stepDt;

                SlimeController caster = VfxHelper.FindSlimeByPlayerId(b.CasterId);
                Player player = PlayerHandler.Get()?.GetPlayer(b.CasterId);
                // The live aim steers only the vertical velocity. Horizontal speed is set at
                // launch and never changes.
                if (VfxHelper.IsSlimeValidAndAlive(caster) && player != null)
                {
                    Vec2 liveAim = player.AimVector();
                    if (Vec2.SqrMagnitude(liveAim) > (Fix)0.01)
                    {
                        Vec2 steerAim = Vec2.NormalizedSafe(liveAim);
                        Vec2 casterPos = VfxHelper.GetSlimePosition(caster);
                        Fix desireVY;
                        // When the aim points the same way the bubble travels (|x| over 0.12), the
                        // bubble chases a line from the caster along the aim's slope. Example: aim
                        // (0.8, 0.6) and 5 units out gives a target of caster.y + 3.75. If the
                        // bubble sits at caster.y + 1, desired vy = 2.75 × 5.5 = 15.125.
                        bool mostlyHorizontalShot =
                            (b.Vel.x >= Fix.Zero && steerAim.x > (Fix)0.12) ||
                            (b.Vel.x < Fix.Zero && steerAim.x < (Fix)(-0.12));

                        if (mostlyHorizontalShot)
                        {
                            Fix dx = Fix.Abs(b.Pos.x - casterPos.x);
                            Fix launchArcY = casterPos.y +
                                (steerAim.y / Fix.Max((Fix)0.22, Fix.Abs(steerAim.x))) * dx;
                            desireVY = Fix.Clamp((launchArcY - b.Pos.y) * (Fix)5.5, (Fix)(-18.5), (Fix)18.5);
                        }
                        else
                        {
                            // When aiming against travel or almost straight up or down, vertical
                            // speed follows the aim directly, up to 16.5.
                            desireVY = steerAim.y * (Fix)16.5;
                        }

                        // Eases toward the desired speed by stepDt × 12, which is 20% per step at
                        // dt = 1/60.
                        Fix smoothVY = Fix.Lerp(b.Vel.y, desireVY, Fix.Clamp01(stepDt * (Fix)12.0));
                        b.Vel = new Vec2(b.Vel.x, smoothVY);
                    }
                }

                // The bob adds a wobble of up to 0.45 units/s to this step's movement only. It is
                // not stored into Vel.
                Vec2 bob = new Vec2(
                    Fix.Zero,
                    (Fix)(Mathf.Sin((float)b.LifeTime * 7.5f) * 0.45f));
                Vec2 nextDelta = (b.Vel + bob) * stepDt;
                Fix moveDist = Vec2.Magnitude(nextDelta);
                Vec2 candidate = b.Pos + nextDelta;

                SlimeController hit = null;
                for (int j = 0; j < alives.Count; j++)
                {
                    SlimeController sc = alives[j];
                    if (sc == null) continue;
                    int pid = sc.GetPlayerId();
                    // The bubble spawns 1.65 from its caster, inside the 1.95 hit radius, so the
                    // caster is ignored for the first 0.35 s or it would pop at once.
                    if (pid == b.CasterId && b.LifeTime < (Fix)0.35)
                        continue;
                    if (!DimensionIsolation.AreInSameDimension(b.CasterId, pid))
                        continue;
                    float d = SafeDist(candidate, VfxHelper.GetSlimePosition(sc));
                    if (d <= 1.95f)
                    {
                        hit = sc;
                        break;
                    }
                }

                if (hit != null)
                {
                    ApplySoftWetEffectToPlayer(hit.GetPlayerId(), b.CasterId, b.Mode, Fix.One);
                    AbilityPack5Vfx.EnsureInstance().RemoveSoftWetBubble(b.BubbleId, candidate);
                    ModAssets.PlaySound(AbilityPack5Audio.SoftWetPop, new Vector3((float)candidate.x, (float)candidate.y, 0f), 0.9f);
                    _swBubbles.RemoveAt(i);
                    continue;
                }

                // Casts 0.75 beyond this step's travel. A friction bubble ices the nearest
                // platform. Any other mode splashes every other slime within 3.2 of the impact at
                // 0.65 strength.
                bool ended = false;
                if (world != null && moveDist > (Fix)0.001)
                {
                    RaycastInformation info = world.RaycastToClosestRoundedRect(
                        b.Pos, nextDelta / moveDist, moveDist + (Fix)0.75);
                    if (info.HitSomething())
                    {
                        candidate = info.nearPos;
                        ended = true;
                        if (b.Mode == SoftWetStealMode.Friction)
                        {
                            IceNearestPlatform(candidate);
                        }
                        else
                        {
                            for (int k = 0; k < alives.Count; k++)
                            {
                                SlimeController sc = alives[k];
                                if (sc == null) continue;
                                int pid = sc.GetPlayerId();
                                if (pid == b.CasterId || !DimensionIsolation.AreInSameDimension(b.CasterId, pid)) continue;
                                if (SafeDist(candidate, VfxHelper.GetSlimePosition(sc)) > 3.2f)
                                    continue;
                                ApplySoftWetEffectToPlayer(pid, b.CasterId, b.Mode, (Fix)0.65);
                            }
                        }
                    }
                }

                // A bubble ends on terrain or after 5.5 s of its own slowed lifetime. It is
                // removed at the clamped position.
                if (ended || b.LifeTime >= IceBubbleMaxTime)
                {
                    AbilityPack5Vfx.EnsureInstance().RemoveSoftWetBubble(b.BubbleId, candidate);
                    ModAssets.PlaySound(AbilityPack5Audio.SoftWetPop, new Vector3((float)candidate.x, (float)candidate.y, 0f), 0.85f);
                    _swBubbles.RemoveAt(i);
                    continue;
                }

                b.Pos = candidate;
                AbilityPack5Vfx.EnsureInstance().SyncSoftWetBubble(b.BubbleId, b.Pos);
            }

            // An iced platform's colour pulses between its original colour and cyan, at a blend of
            // 0.4 to 0.7. This uses Time.time, so it is visual only and does not affect the
            // simulation.
            for (int i = _icedPlatforms.Count - 1; i >= 0; i--)
            {
                IcedPlatform ip = _icedPlatforms[i];
                ip.Remaining -= dt;
                if (ip.Plat == null || ip.Plat.IsDestroyed || ip.Remaining <= Fix.Zero)
                {
                    RestoreIcedPlatform(ip);
                    _icedPlatforms.RemoveAt(i);
                    continue;
                }
                SpriteRenderer renderer = ip.Plat.GetSpriteRenderer();
                if (renderer != null)
                {
                    float pulse = 0.55f + 0.15f * Mathf.Sin(Time.time * 6f);
                    renderer.color = Color.Lerp(ip.OrigColor, new Color(0.55f, 0.95f, 1f, 1f), pulse);
                }
            }

            // Vision entries are ticked in sorted key order. The local blur turns on if any
            // remaining victim is the reliably local player.
            bool anyVisionPlayerLocal = false;
            if (_visionStolenPlayers.Count > 0)
            {
                List<int> vkeys = new List<int>(_visionStolenPlayers.Keys);
                vkeys.Sort();
                for (int i = 0; i < vkeys.Count; i++)
                {
                    int pid = vkeys[i];
                    Fix rem = _visionStolenPlayers[pid] - dt;
                    SlimeController vs = VfxHelper.FindSlimeByPlayerId(pid);
                    if (rem <= Fix.Zero || !VfxHelper.IsSlimeValidAndAlive(vs))
                        _visionStolenPlayers.Remove(pid);
                    else
                    {
                        _visionStolenPlayers[pid] = rem;
                        if (DimensionIsolation.IsPlayerLocalReliable(pid))
                            anyVisionPlayerLocal = true;
                    }
                }
            }
            SoftWetSensoryUi.SetLocalVisionStolen(anyVisionPlayerLocal);

            bool anySoundPlayerLocal = false;
            if (_soundStolenPlayers.Count > 0)
            {
                List<int> skeys = new List<int>(_soundStolenPlayers.Keys);
                skeys.Sort();
                for (int i = 0; i < skeys.Count; i++)
                {
                    int pid = skeys[i];
                    Fix rem = _soundStolenPlayers[pid] - dt;
                    SlimeController ss = VfxHelper.FindSlimeByPlayerId(pid);
                    if (rem <= Fix.Zero || !VfxHelper.IsSlimeValidAndAlive(ss))
                        _soundStolenPlayers.Remove(pid);
                    else
                    {
                        _soundStolenPlayers[pid] = rem;
                        if (DimensionIsolation.IsPlayerLocalReliable(pid))
                            anySoundPlayerLocal = true;
                    }
                }
            }
            SoftWetSensoryUi.SetLocalSoundStolen(anySoundPlayerLocal);

            // Unlike vision and sound, friction entries are not dropped when the victim dies. Only
            // their timer ends them, and the aura is hidden then.
            if (_frictionStolenPlayers.Count > 0)
            {
                List<int> fkeys = new List<int>(_frictionStolenPlayers.Keys);
                fkeys.Sort();
                for (int i = 0; i < fkeys.Count; i++)
                {
                    int pid = fkeys[i];
                    Fix rem = _frictionStolenPlayers[pid] - dt;
                    if (rem <= Fix.Zero)
                    {
                        _frictionStolenPlayers.Remove(pid);
                        AbilityPack5Vfx.EnsureInstance().SyncFrictionStolenAura(pid, Vec2.zero, false);
                    }
                    else
                        _frictionStolenPlayers[pid] = rem;
                }
            }

            // With no stolen friction and no ice, recorded velocities are cleared, so the next
            // slip starts from fresh values.
            if (_frictionStolenPlayers.Count == 0 && _icedPlatforms.Count == 0)
            {
                _prevSlipVel.Clear();
                return;
            }

            // Each alive slime slips if its friction is stolen or it is within 1.65 of an iced
            // platform. Ice does not affect players in the alternate dimension. The aura is synced
            // for every slime, on or off.
            for (int i = 0; i < alives.Count; i++)
            {
                SlimeController sc = alives[i];
                if (sc == null) continue;
                int pid = sc.GetPlayerId();
                Vec2 pos = VfxHelper.GetSlimePosition(sc);
                bool stolen = _frictionStolenPlayers.ContainsKey(pid);
                bool nearIce = !DimensionIsolation.IsInAlternateDimension(pid) && IsNearIcedPlatform(pos);
                AbilityPack5Vfx.EnsureInstance().SyncFrictionStolenAura(pid, pos, stolen);
                if (!stolen && !nearIce)
                {
                    _prevSlipVel.Remove(pid);
                    continue;
                }

                PlayerBody body = VfxHelper.GetActivePlayerBody(sc);
                if (body == null) continue;

                Vec2 totalVel = body.selfImposedVelocity + body.externalVelocity;

                if (_prevSlipVel.TryGetValue(pid, out Vec2 prev))
                {
                    // Keeps 98.8% of last step's slide and adds 0.42 times the horizontal input.
                    // From 10 with full input: 9.88 + 0.42 = 10.30. With no input, speed falls to
                    // about 48% after 60 steps.
                    Fix retained = prev.x * (Fix)0.988;
                    Player player = PlayerHandler.Get()?.GetPlayer(pid);
                    Fix slideDir = player != null ? player.HorizontalAxis() : Fix.Zero;
                    Fix desired = retained + slideDir * (Fix)0.42;

                    // A change in external x of more than 6 since last step is treated as a knock,
                    // and 35% of it joins the slide. The result is then capped at ±26.
                    Fix externalKick = body.externalVelocity.x - prev.x;
                    if (Fix.Abs(externalKick) > (Fix)6.0)
                        desired += externalKick * (Fix)0.35;

                    if (desired > (Fix)26.0)
                        desired = (Fix)26.0;
                    if (desired < (Fix)(-26.0))
                        desired = (Fix)(-26.0);

                    // All horizontal motion moves into external velocity and the player's own x is
                    // zeroed, so walking can only nudge the slide through the input term.
                    body.selfImposedVelocity = new Vec2(Fix.Zero, body.selfImposedVelocity.y);
                    body.externalVelocity = new Vec2(desired, body.externalVelocity.y);
                    _prevSlipVel[pid] = new Vec2(desired, totalVel.y);
                }
                else
                {
                    // The first slipping step only records the current velocity, so nothing snaps
                    // on entry.
                    _prevSlipVel[pid] = totalVel;
                }
            }
        }

        /// <summary>
        /// Searches every StickyRoundedRectangle in the scene and picks the active one whose
        /// closest point is nearest, under 3.2. A platform that is already iced only gets its timer
        /// refreshed, so its saved colour stays the original and not the cyan tint.
        /// </summary>
        private void IceNearestPlatform(Vec2 hitPos)
        {
            StickyRoundedRectangle[] all = UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>();

            StickyRoundedRectangle best = null;
            float bestDist = 3.2f;
            for (int i = 0; i < all.Length; i++)
            {
                StickyRoundedRectangle p = all[i];
                if (p == null || p.IsDestroyed || !p.gameObject.activeInHierarchy)
                    continue;
                float d = SafeDist(hitPos, p.GetClosestPoint(hitPos));
                if (d < bestDist)
                {
                    bestDist = d;
                    best = p;
                }
            }
            if (best == null)
                return;

            for (int i = 0; i < _icedPlatforms.Count; i++)
            {
                if (_icedPlatforms[i].Plat == best)
                {
                    _icedPlatforms[i].Remaining = IceDuration;
                    return;
                }
            }

            SpriteRenderer rend = best.GetSpriteRenderer();
            _icedPlatforms.Add(new IcedPlatform
            {
                Plat = best,
                Remaining = IceDuration,
                OrigColor = rend != null ? rend.color : Color.white,
                ColorSaved = rend != null
            });
        }

        /// <summary>
        /// True if the position is within 1.65 of any iced platform that still exists.
        /// </summary>
        private bool IsNearIcedPlatform(Vec2 pos)
        {
            for (int i = 0; i < _icedPlatforms.Count; i++)
            {
                StickyRoundedRectangle plat = _icedPlatforms[i].Plat;
                if (plat == null || plat.IsDestroyed)
                    continue;
                if (SafeDist(pos, plat.GetClosestPoint(pos)) <= 1.65f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Skips platforms destroyed since icing and those that never had a renderer.
        /// </summary>
        private void RestoreIcedPlatform(IcedPlatform ip)
        {
            if (ip == null || !ip.ColorSaved || ip.Plat == null || ip.Plat.IsDestroyed)
                return;
            SpriteRenderer r = ip.Plat.GetSpriteRenderer();
            if (r != null)
                r.color = ip.OrigColor;
        }

        private void RestoreAllIcedPlatforms()
        {
            for (int i = 0; i < _icedPlatforms.Count; i++)
                RestoreIcedPlatform(_icedPlatforms[i]);
            _icedPlatforms.Clear();
        }

        #endregion

        #region RBD - RETURN BY DEATH

        /// <summary>
        /// Reads the slime's private abilities list by reflection and checks for a
        /// ReturnByDeathAbility in any slot.
        /// </summary>
        private static bool HasReturnByDeathAbility(SlimeController sc)
        {
            if (sc == null || SlimeAbilitiesField == null)
                return false;
            var abilities = SlimeAbilitiesField.GetValue(sc) as List<AbilityMonoBehaviour>;
            if (abilities == null)
                return false;
            for (int i = 0; i < abilities.Count; i++)
            {
                if (abilities[i] is ReturnByDeathAbility)
                    return true;
            }
            return false;
        }

        public bool CanCastReturnByDeath(int playerId)
        {
            return false;
        }

        public void CastReturnByDeath(PlayerInfo info)
        {
        }

        /// <summary>
        /// Grace timers tick even during overtime. Overtime wipes all checkpoints and stops
        /// auto-saving. Checkpoints wait until players are spawned.
        /// </summary>
        private void UpdateRbdTimers(Fix dt)
        {
            if (_rbdGraceTimers.Count > 0)
            {
                List<int> rbdKeys = new List<int>(_rbdGraceTimers.Keys);
                for (int ri = 0; ri < rbdKeys.Count; ri++)
                {
                    int pid = rbdKeys[ri];
                    Fix t = _rbdGraceTimers[pid] - dt;
                    if (t <= Fix.Zero)
                        _rbdGraceTimers.Remove(pid);
                    else
                        _rbdGraceTimers[pid] = t;
                }
            }

            if (OvertimeManager.IsOvertimeActive)
            {
                _rbdActive.Clear();
                return;
            }

            if (!MandomReworkManager.ArePlayersSpawned())
                return;

            List<SlimeController> alives = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < alives.Count; i++)
            {
                SlimeController sc = alives[i];
                if (!VfxHelper.IsSlimeValidAndAlive(sc))
                    continue;
                int pid = sc.GetPlayerId();
                if (_rbdUsedThisRound.Contains(pid))
                    continue;
                if (!HasReturnByDeathAbility(sc))
                    continue;
                if (DimensionIsolation.IsInAlternateDimension(pid))
                    continue;

                // A newly eligible player gets a 0.45 s delay before the first checkpoint.
                if (!_rbdAutoSaveTimers.TryGetValue(pid, out Fix autoLeft))
                    autoLeft = (Fix)0.45;

                autoLeft -= dt;
                if (autoLeft <= Fix.Zero)
                {
                    PlayerPhysics phys = sc.GetComponent<PlayerPhysics>();
                    if (phys != null && phys.IsGrounded())
                    {
                        Vec2 checkpoint = VfxHelper.GetSlimePosition(sc);
                        // A checkpoint is taken only while grounded. It replaces any earlier one
                        // and holds a full world snapshot. The next save waits 9 s.
                        _rbdActive[pid] = new RbdCheckpoint
                        {
                            OwnerId = pid,
                            Remaining = (Fix)9999.0,
                            SavedPos = checkpoint,
                            Snapshot = MandomReworkManager.CaptureWorldSnapshot()
                        };
                        _rbdAutoSaveTimers[pid] = (Fix)9.0;

                        // The set effect and sound play only for the reliably local player.
                        if (DimensionIsolation.IsPlayerLocalReliable(pid))
                        {
                            AbilityPack5Vfx.EnsureInstance().PlayRbdCheckpointSet(checkpoint);
                            ModAssets.PlaySound(AbilityPack5Audio.RbdSet,
                                new Vector3((float)checkpoint.x, (float)checkpoint.y, 0f), 0.55f);
                        }
                    }
                    else
                    {
                        // While airborne, the timer is held at zero, so the save is retried every
                        // step until the player lands.
                        _rbdAutoSaveTimers[pid] = Fix.Zero;
                    }
                }
                else
                {
                    _rbdAutoSaveTimers[pid] = autoLeft;
                }
            }
        }

        /// <summary>
        /// Returning true tells the caller the death was handled. Overtime disables this. During
        /// the grace window every death of this player is swallowed, even without a checkpoint.
        /// Otherwise a live player with a stored snapshot is needed.
        /// </summary>
        public bool TryInterceptDeathForRbd(PlayerCollision targetCol)
        {
            if (OvertimeManager.IsOvertimeActive || OvertimeManager.IsOvertimeLethalKillActive)
                return false;

            if (targetCol == null || targetCol.IsDestroyed || GameSessionHandler.HasGameEnded())
                return false;
            int pid = targetCol.GetPlayerId();
            if (_rbdGraceTimers.ContainsKey(pid))
                return true;

            Player player = PlayerHandler.Get()?.GetPlayer(pid);
            if (player == null || !player.IsAlive)
                return false;

            if (!_rbdActive.TryGetValue(pid, out RbdCheckpoint ck) || ck == null || ck.Snapshot == null)
                return false;

            // The checkpoint is used up and the player marked as done for the round before
            // anything is rewound, so the same checkpoint cannot fire again.
            _rbdActive.Remove(pid);
            _rbdUsedThisRound.Add(pid);
            _rbdGraceTimers[pid] = (Fix)0.45;

            SlimeController deathSc = VfxHelper.FindSlimeByPlayerId(pid);
            // The death position is read before the snapshot moves the slime, falling back to the
            // saved position if the slime is not found.
            Vec2 deathVisual = deathSc != null ? VfxHelper.GetSlimePosition(deathSc) : ck.SavedPos;

            // Hazards, Pack 4 state and this manager's transients are cleared before the snapshot
            // is applied, so nothing from the dying timeline survives the rewind.
            AnimePackManager.Instance?.ClearTransientHazardsForRewind();
            AbilityPack4Manager.Instance?.ResetRound();
            ClearTransientsForRewind();
            MandomReworkManager.ApplyWorldSnapshot(ck.Snapshot, false, pid, -1);

            AbilityPack5Vfx.EnsureInstance().PlayRbdTrigger(deathVisual, ck.SavedPos);
            ModAssets.PlaySound(AbilityPack5Audio.RbdTrigger,
                new Vector3((float)ck.SavedPos.x, (float)ck.SavedPos.y, 0f), 1f);
            ModAchievements.TryUnlockForPlayer(pid, "return_from_death");
            ModAchievements.NotifyRbdUsed(pid);
            ModStats.NotifyRbdRewind(pid);
            return true;
        }

        #endregion

        /// <summary>
        /// Euclidean distance in float, so it can be compared with the float thresholds used
        /// throughout.
        /// </summary>
        private static float SafeDist(Vec2 a, Vec2 b)
        {
            float dx = (float)b.x - (float)a.x;
            float dy = (float)b.y - (float)a.y;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Unit direction from one point to another. For points closer than 0.01 it returns
        /// Vec2.right instead of dividing by a near-zero length.
        /// </summary>
        private static Vec2 SafeDir(Vec2 from, Vec2 to)
        {
            float dx = (float)to.x - (float)from.x;
            float dy = (float)to.y - (float)from.y;
            float m = Mathf.Sqrt(dx * dx + dy * dy);
            if (m < 0.01f)
                return Vec2.right;
            return new Vec2((Fix)(dx / m), (Fix)(dy / m));
        }
    }
}
