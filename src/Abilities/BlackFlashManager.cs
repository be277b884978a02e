/*
 * Runs a staged knock-out effect driven by two entry points: Notify calls record a recent dash
 * window or a strong-hit start position per player, and TryTriggerBlackFlash uses them to decide
 * whether a contact counts, pick nearby victims and queue a short freeze for each. UpdateSim then
 * advances all shared state every simulation step: it expires dash windows, holds caster and
 * victims still until each freeze ends, launches the victim, and tracks the flight until a wall or
 * ground impact kills it. A triggering caster also gets a timed buff that raises max speed and
 * speeds up ability cooldowns. ResetRound undoes the speed change and empties every collection;
 * one shared instance is reached through EnsureInstance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// 黑闪：由原冲刺后段冲撞触发（或强击直接冲撞且位移足够），双向顿帧后击飞被击者，撞墙/落地即死，并授予施放者增益。
    /// </summary>
    public sealed class BlackFlashManager
    {
        /// <summary>
        /// One pending freeze for one victim; when Remaining reaches zero, LaunchVel goes to the
        /// victim and CasterPostVel to the caster.
        /// </summary>
        private sealed class HitstopEntry
        {
            public int CasterId;
            public int VictimId;
            public BoplFixedMath.Fix Remaining;
            public Vec2 LaunchVel;
            public Vec2 CasterPostVel;
        }

        /// <summary>
        /// Follows a launched victim for a limited time; LastVel holds the velocity seen on the
        /// previous step so a sudden drop can be read as an impact.
        /// </summary>
        private sealed class SlamTrackEntry
        {
            public int VictimId;
            public int CasterId;

            public BoplFixedMath.Fix Remaining;
            public Vec2 LastVel;
        }

        /// <summary>
        /// Buff state per caster; OrigMaxSpeed and SpeedApplied let the speed boost be undone
        /// exactly once.
        /// </summary>
        private sealed class ZoneBuffState
        {
            public BoplFixedMath.Fix Remaining;
            public PlayerPhysics Phys;
            public BoplFixedMath.Fix OrigMaxSpeed;
            public bool SpeedApplied;
            public int SparkTick;
        }

        /// <summary>
        /// Reflection handles for private fields; each may be null if the field is missing, and
        /// every use checks for that.
        /// </summary>
        private static readonly FieldInfo PhysicsMaxSpeedField =
            AccessTools.Field(typeof(PlayerPhysics), "maxSpeed");

        private static readonly FieldInfo SlimeAbilitiesField =
            AccessTools.Field(typeof(SlimeController), "abilities");

        private static readonly FieldInfo SlimeCooldownTimersField =
            AccessTools.Field(typeof(SlimeController), "abilityCooldownTimers");

        /// <summary>
        /// Player id to remaining dash window, counted down by dt in UpdateSim.
        /// </summary>
        private readonly Dictionary<int, BoplFixedMath.Fix> _recentVanillaDash = new Dictionary<int, BoplFixedMath.Fix>();
        /// <summary>强击冲撞起点 sim 位置（直接冲撞时位移 ≥2 才触发）。</summary>
        private readonly Dictionary<int, Vec2> _strongHitDashStart = new Dictionary<int, Vec2>();
        /// <summary>
        /// Freezes and flight tracks can hold several entries for the same caster, one per victim
        /// hit.
        /// </summary>
        private readonly List<HitstopEntry> _hitstops = new List<HitstopEntry>(4);
        private readonly List<SlamTrackEntry> _slamTracks = new List<SlamTrackEntry>(4);
        private readonly Dictionary<int, ZoneBuffState> _zoneBuffs = new Dictionary<int, ZoneBuffState>();

        public static BlackFlashManager Instance { get; private set; }

        /// <summary>
        /// Lazily creates the single shared instance; later calls return the same object.
        /// </summary>
        public static BlackFlashManager EnsureInstance()
        {
            if (Instance == null)
                Instance = new BlackFlashManager();

            return Instance;
        }

        public void ResetRound()
        {
            // Speed must be restored before Clear, or a boosted max speed would outlive the round
            // with nothing left to undo it.
            foreach (KeyValuePair<int, ZoneBuffState> kv in _zoneBuffs)
                RestoreZoneSpeed(kv.Value);

            _zoneBuffs.Clear();
            _recentVanillaDash.Clear();
            _strongHitDashStart.Clear();
            _hitstops.Clear();
            _slamTracks.Clear();
            BlackFlashVfx.ForceClearAll();
        }

        /// <summary>原版 dash 时记录，用于约 1.25s 内冲撞判定。</summary>
        public void NotifyVanillaDash(int playerId)
        {
            if (playerId < 0)
                return;

            // Re-dashing overwrites rather than adds, so the window is always reset to 1.25, never
            // extended past it.
            _recentVanillaDash[playerId] = BoplFixedMath.Fix.One * (BoplFixedMath.Fix)1.25;
        }

        /// <summary>强击本体触发时记录冲刺起点（由 <see cref="TryTriggerBlackFlash"/> 消费）。</summary>
        public void NotifyStrongHitDashStart(int casterId, Vec2 startPos)
        {
            _strongHitDashStart[casterId] = startPos;
        }

        /// <summary>近期有原版冲刺记录即判闪；强击直接冲撞须起点→受击距 ≥2。</summary>
        public void TryTriggerBlackFlash(
            SlimeController caster,
            int casterId,
            Vec2 aimDir,
            BoplFixedMath.Fix chargeRatio,
            bool directDashContact)
        {
            if (!VfxHelper.IsSlimeValidAndAlive(caster))
                return;

            Vec2 casterPos = VfxHelper.GetSlimePosition(caster);

            // A window counts only while it has time left; UpdateSim removes expired ones, so this
            // check normally just confirms presence.
            bool vanillaDashRecent = _recentVanillaDash.TryGetValue(casterId, out BoplFixedMath.Fix vanillaLeft)
                                    && vanillaLeft > BoplFixedMath.Fix.Zero;

            BoplFixedMath.Fix strongDashTravel = BoplFixedMath.Fix.Zero;
            // The start position is consumed on every attempt, hit or miss, so a stale start
            // cannot qualify a later contact.
            if (_strongHitDashStart.TryGetValue(casterId, out Vec2 strongStart))
            {
                strongDashTravel = Vec2.Distance(strongStart, casterPos);
                _strongHitDashStart.Remove(casterId);
            }

            // A strong-hit contact needs both the direct-contact flag and at least 2 units
            // travelled; e.g. starting at (0,0) and touching at (1.5,1) is about 1.8 and does not
            // qualify.
            bool strongDashContact =
                directDashContact
                && strongDashTravel >= (BoplFixedMath.Fix)2.0;

            if (!vanillaDashRecent && !strongDashContact)
                return;

            float t = (float)chargeRatio;

            // Mathf.Lerp clamps t to 0..1, so the front radius runs from 4.8 at no charge to 6.6
            // at full charge, e.g. 5.7 at half charge.
            BoplFixedMath.Fix hitRadius = (BoplFixedMath.Fix)Mathf.Lerp(4.8f, 6.6f, t);
            // Victims qualify if inside the circle around this point 2.35 along aimDir, or within
            // 3.6 of the caster itself.
            Vec2 legacyHitbox = casterPos + (aimDir * (BoplFixedMath.Fix)2.35);

            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            var victims = new List<SlimeController>(3);
            for (int i = 0; i < slimes.Count; i++)
            {
                SlimeController s = slimes[i];
                if (!VfxHelper.IsSlimeValidAndAlive(s))
                    continue;

                int pidOther = s.GetPlayerId();
                if (pidOther == casterId
                    || !DimensionIsolation.AreInSameDimension(casterId, pidOther))
                    continue;

                Vec2 p = VfxHelper.GetSlimePosition(s);

                bool inFrontBox = Vec2.Distance(legacyHitbox, p) <= hitRadius;
                bool nearCaster = Vec2.Distance(casterPos, p) <= (BoplFixedMath.Fix)3.6;

                if (inFrontBox || nearCaster)
                    victims.Add(s);
            }

            // With nobody in range the dash window is kept, so a later contact within the same
            // window can still trigger.
            if (victims.Count == 0)
                return;

            if (vanillaDashRecent)
                _recentVanillaDash.Remove(casterId);

            // Launch speed rises with charge: 74 at zero, 106 at half, 138 at full.
            BoplFixedMath.Fix launchSpeed =
                BoplFixedMath.Fix.Lerp((BoplFixedMath.Fix)74.0, (BoplFixedMath.Fix)138.0, chargeRatio);

            // Adding 0.24 upward tilts the launch; e.g. aimDir (1,0) at half charge gives roughly
            // (0.972,0.233)×106 ≈ (103,25).
            Vec2 launchVel = Vec2.NormalizedSafe(
                                 aimDir + new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)0.24))
                             * launchSpeed;
            Vec2 casterPostVel = aimDir * (BoplFixedMath.Fix)6.5;

            Vec2 firstVictimPos = VfxHelper.GetSlimePosition(victims[0]);

            // Each victim is stopped at once and gets its own 0.09 freeze entry; all entries share
            // the same launch and caster velocities.
            for (int k = 0; k < victims.Count; k++)
            {
                SlimeController victim = victims[k];
                int vpid = victim.GetPlayerId();
                PlayerBody tb = VfxHelper.GetActivePlayerBody(victim);
                if (tb != null)
                {
                    tb.selfImposedVelocity = Vec2.zero;
                    tb.externalVelocity = Vec2.zero;
                }

                _hitstops.Add(new HitstopEntry
                {
                    CasterId = casterId,
                    VictimId = vpid,
                    Remaining = (BoplFixedMath.Fix)0.09,
                    LaunchVel = launchVel,
                    CasterPostVel = casterPostVel
                });
            }

            // The caster is stopped too, so both sides visibly pause during the freeze.
            PlayerBody caBody = VfxHelper.GetActivePlayerBody(caster);
            if (caBody != null)
            {
                caBody.selfImposedVelocity = Vec2.zero;
                caBody.externalVelocity = Vec2.zero;
            }

            // A 5-unit buff; a caster who already has one only gets its timer reset.
            GrantInTheZoneBuff(caster, casterId, (BoplFixedMath.Fix)5.0);
            ModAchievements.TryUnlockForPlayer(casterId, "od_black_flash");

            // The effect and sound play at the midpoint between the caster and the first victim
            // found, even when several are hit.
            Vec2 impactMid = (casterPos + firstVictimPos) * (BoplFixedMath.Fix)0.5;
            BlackFlashVfx.EnsureInstance().PlayBlackFlashImpact(casterId, impactMid, aimDir, t);

            ModAssets.PlaySound(
                BlackFlashAudio.Clip,
                new Vector3((float)impactMid.x, (float)impactMid.y, 0f),
                1f);
        }

        private void GrantInTheZoneBuff(SlimeController caster, int casterId, BoplFixedMath.Fix duration)
        {
            // Refreshing only resets the timer, so repeated triggers never multiply max speed
            // again on top of the boost.
            if (_zoneBuffs.TryGetValue(casterId, out ZoneBuffState existing))
            {
                existing.Remaining = duration;
                return;
            }

            var st = new ZoneBuffState { Remaining = duration };

            var phys = caster.GetComponent<PlayerPhysics>();
            if (phys != null && PhysicsMaxSpeedField != null)
            {
                // The unboosted value is saved before the 1.2 multiplier is written, e.g. 20
                // becomes 24 and later returns to 20.
                var orig = (BoplFixedMath.Fix)(object)PhysicsMaxSpeedField.GetValue(phys);
                st.Phys = phys;
                st.OrigMaxSpeed = orig;
                st.SpeedApplied = true;

                PhysicsMaxSpeedField.SetValue(phys, orig * (BoplFixedMath.Fix)1.2);
            }

            _zoneBuffs[casterId] = st;
        }

        /// <summary>
        /// Safe to call more than once: after the first restore SpeedApplied is false and later
        /// calls return early.
        /// </summary>
        private static void RestoreZoneSpeed(ZoneBuffState st)
        {
            if (st == null || !st.SpeedApplied || st.Phys == null || PhysicsMaxSpeedField == null)
                return;

            // Any exception from writing the field is swallowed, and the state is still marked as
            // restored.
            try
            {
                PhysicsMaxSpeedField.SetValue(st.Phys, st.OrigMaxSpeed);
            }
            catch
            {
            }
            st.SpeedApplied = false;
        }

        /// <summary>
        /// Order matters: freezes that end on this step create flight tracks, and those tracks are
        /// checked later in this same step.
        /// </summary>
        public void UpdateSim(BoplFixedMath.Fix dt)
        {
            if (GameSessionHandler.HasGameEnded())
                return;

            if (dt <= BoplFixedMath.Fix.Zero)
                return;

            if (_recentVanillaDash.Count > 0)
            {
                // Keys are copied first because the dictionary is changed while iterating, which a
                // direct foreach would not allow.
                List<int> keys = new List<int>(_recentVanillaDash.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    int id = keys[i];
                    BoplFixedMath.Fix left = _recentVanillaDash[id] - dt;
                    if (left <= BoplFixedMath.Fix.Zero)
                        _recentVanillaDash.Remove(id);
                    else
                        _recentVanillaDash[id] = left;
                }
            }

            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int hi = _hitstops.Count - 1; hi >= 0; hi--)
            {
                HitstopEntry h = _hitstops[hi];
                h.Remaining -= dt;

                SlimeController victim = VfxHelper.FindSlimeByPlayerId(h.VictimId);
                SlimeController caster = VfxHelper.FindSlimeByPlayerId(h.CasterId);

                // While frozen, both velocities are re-zeroed every step so nothing else in the
                // game can move either body.
                if (h.Remaining > BoplFixedMath.Fix.Zero)
                {
                    PlayerBody vb = VfxHelper.GetActivePlayerBody(victim);
                    if (vb != null)
                    {
                        vb.selfImposedVelocity = Vec2.zero;
                        vb.externalVelocity = Vec2.zero;
                    }

                    PlayerBody cb = VfxHelper.GetActivePlayerBody(caster);
                    if (cb != null)
                    {
                        cb.selfImposedVelocity = Vec2.zero;
                        cb.externalVelocity = Vec2.zero;
                    }
                }
                else
                {
                    if (VfxHelper.IsSlimeValidAndAlive(victim))
                    {
                        PlayerBody vb = VfxHelper.GetActivePlayerBody(victim);
                        if (vb != null)
                        {
                            PlayerPhysics pp = vb.GetComponent<PlayerPhysics>();
                            // A grounded victim is ungrounded first so the launch velocity is not
                            // held back by ground contact.
                            if (pp != null && pp.IsGrounded())
                                pp.UnGround(true, false);

                            vb.selfImposedVelocity = Vec2.zero;
                            vb.externalVelocity = h.LaunchVel;
                        }

                        // Tracking starts only for a victim still alive when the freeze ends, with
                        // the launch velocity as its first reference.
                        _slamTracks.Add(new SlamTrackEntry
                        {
                            VictimId = h.VictimId,
                            CasterId = h.CasterId,
                            Remaining = (BoplFixedMath.Fix)0.68,
                            LastVel = h.LaunchVel
                        });
                    }

                    // The caster gets its post-hit drift along aimDir (6.5 units) independently of
                    // whether the victim survived.
                    if (VfxHelper.IsSlimeValidAndAlive(caster))
                    {
                        PlayerBody cb = VfxHelper.GetActivePlayerBody(caster);
                        if (cb != null)
                            cb.externalVelocity = h.CasterPostVel;
                    }

                    _hitstops.RemoveAt(hi);
                }
            }

            DetPhysics physics = DetPhysics.Get();

            // Tracks end when the victim dies, the 0.68 window runs out, or no active body is
            // found.
            for (int si = _slamTracks.Count - 1; si >= 0; si--)
            {
                SlamTrackEntry s = _slamTracks[si];
                s.Remaining -= dt;

                SlimeController victim = VfxHelper.FindSlimeByPlayerId(s.VictimId);
                if (!VfxHelper.IsSlimeValidAndAlive(victim) || s.Remaining <= BoplFixedMath.Fix.Zero)
                {
                    _slamTracks.RemoveAt(si);
                    continue;
                }

                PlayerBody bod = VfxHelper.GetActivePlayerBody(victim);
                if (bod == null)
                {
                    _slamTracks.RemoveAt(si);
                    continue;
                }

                Vec2 combined = bod.externalVelocity + bod.selfImposedVelocity;
                BoplFixedMath.Fix comb = Vec2.Magnitude(combined);
                BoplFixedMath.Fix last = Vec2.Magnitude(s.LastVel);

                Vec2 pos = VfxHelper.GetSlimePosition(victim);
                bool wallHit = false;

                // Fast flights, 42 or more on the previous step, probe 1.85 ahead along the last
                // direction; any hit counts as striking a wall.
                if (last >= (BoplFixedMath.Fix)42.0 && physics != null)
                {
                    Vec2 dir = Vec2.NormalizedSafe(s.LastVel);
                    if (physics.RaycastToClosestRoundedRect(pos, dir, (BoplFixedMath.Fix)1.85).HitSomething())
                        wallHit = true;
                }

                // Otherwise a sharp slowdown counts as landing: e.g. last speed 100 and current 40
                // is under the 45 limit, and then the victim must be grounded.
                if (!wallHit && last >= (BoplFixedMath.Fix)46.0 && comb < last * (BoplFixedMath.Fix)0.45)
                {
                    PlayerPhysics pp = bod.GetComponent<PlayerPhysics>();
                    if (pp != null && pp.IsGrounded())
                        wallHit = true;
                }

                // On impact the track ends and the victim is killed with the caster credited;
                // without impact the current velocity becomes the reference for the next step.
                if (wallHit)
                {
                    _slamTracks.RemoveAt(si);
                    BlackFlashVfx.EnsureInstance().PlayWallSlamBurst(s.CasterId, pos);

                    PlayerCollision pc = victim.GetActivePlayerCollision() ?? victim.GetPlayerCollision();
                    if (pc != null)
                        pc.killPlayer(s.CasterId, suicide: true, instaKill: true, causeOfDeath: CauseOfDeath.Stomped);
                }
                else
                    s.LastVel = combined;
            }

            if (_zoneBuffs.Count > 0)
            {
                List<int> zk = new List<int>(_zoneBuffs.Keys);
                // The extra cooldown step is 0.45 of dt, so with dt 1/60 each eligible timer gains
                // 0.0075 per step on top of normal progress.
                BoplFixedMath.Fix zoneStep = dt * (BoplFixedMath.Fix)0.45;
                for (int zi = 0; zi < zk.Count; zi++)
                {
                    int pid = zk[zi];
                    ZoneBuffState st = _zoneBuffs[pid];
                    st.Remaining -= dt;

                    SlimeController sc = VfxHelper.FindSlimeByPlayerId(pid);
                    // The buff ends early if its owner dies or is missing, and the speed is
                    // restored either way.
                    if (!VfxHelper.IsSlimeValidAndAlive(sc) || st.Remaining <= BoplFixedMath.Fix.Zero)
                    {
                        RestoreZoneSpeed(st);
                        _zoneBuffs.Remove(pid);
                        continue;
                    }

                    // 非蓄力时每帧额外推进未锁定槽位的冷却计时。
                    if (!AbilityHoldController.IsPlayerHolding(pid))
                    {
                        BoplFixedMath.Fix[] cd = SlimeCooldownTimersField?.GetValue(sc) as BoplFixedMath.Fix[];
                        var abilities = SlimeAbilitiesField?.GetValue(sc) as List<AbilityMonoBehaviour>;
                        if (cd != null)
                        {
                            // When the ability list is readable, only slots present in both arrays
                            // are touched, guarding against a length mismatch.
                            int maxI = abilities != null ? Math.Min(cd.Length, abilities.Count) : cd.Length;
                            for (int s = 0; s < maxI; s++)
                            {
                                if (AbilityHoldController.IsSlotLatched(pid, s))
                                    continue;

                                BoplFixedMath.Fix c = cd[s];
                                // Only timers strictly between 0 and 90 are advanced; slots
                                // latched by the hold controller are skipped.
                                if (c > (BoplFixedMath.Fix)0.0 && c < (BoplFixedMath.Fix)90.0)
                                    cd[s] = c + zoneStep;
                            }
                        }
                    }

                    // A spark spawns on every third step the buff is active, not every step.
                    st.SparkTick++;
                    if (st.SparkTick % 3 == 0)
                        BlackFlashVfx.EnsureInstance().SpawnZoneSpark(pid, VfxHelper.GetSlimePosition(sc));
                }
            }
        }
    }
}
