/*
 * Runs a charged meteor ability that can only be cast from the ground. CastMeteorite checks that
 * the caster is grounded, builds the aiming visuals and hands a MeteorCastData to
 * AbilityHoldController. The hold's tick callback pins the caster to the anchor, cancels the hold
 * if no surface lies within reach, and steers the target toward an auto-aimed point. If the hold
 * lasted at least one second, release spawns a boulder above and to the side of the target, flying
 * toward it. UpdateSim moves each boulder with gravity and ray-based surface contact, kills or
 * pushes slimes, shoves loose bodies, and removes the boulder when it sinks below the water line
 * or outlives its lifetime. The same UpdateSim also ages the shared list of short-lived ring and
 * dot effects.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>Météorite : hold interdit en l'air. Sol / surface = OK.</summary>
    public sealed class MeteoriteReworkManager
    {
        /// <summary>
        /// Set only inside EnsureInstance, because the setter is private.
        /// </summary>
        public static MeteoriteReworkManager Instance { get; private set; }
        /// <summary>
        /// Procedural sprite built on first use by GetBoulderSprite, then shared by every boulder
        /// for the rest of the process.
        /// </summary>
        private static Sprite _boulderSprite;

        /// <summary>Rayons autour du rocher pour accrocher murs / sol.</summary>
        private static readonly Vec2[] CollisionRayDirs = BuildRayDirs();

        /// <summary>
        /// Creates the manager on the first call; every later call returns that same object.
        /// </summary>
        public static MeteoriteReworkManager EnsureInstance()
        {
            return Instance ?? (Instance = new MeteoriteReworkManager());
        }

        /// <summary>
        /// Twelve unit vectors spaced 30 degrees apart. They are used for the grounded test during
        /// the hold and for boulder surface contact in UpdateSim.
        /// </summary>
        private static Vec2[] BuildRayDirs()
        {
            var dirs = new Vec2[12];
            for (int i = 0; i < 12; i++)
            {
                // Angles start at +x and turn counterclockwise. For example, i = 3 gives pi/2, so
                // the vector is (0, 1), and i = 6 gives (-1, 0).
                double a = Math.PI * 2.0 * i / 12.0;
                dirs[i] = new Vec2((Fix)Math.Cos(a), (Fix)Math.Sin(a));
            }
            return dirs;
        }

        /// <summary>
        /// Per-cast state stored as the hold session's UserData. It holds the fixed anchor, the
        /// current target and its sky spawn point, the ready flag, a throttle counter and the five
        /// aiming visuals that CleanupCastVisuals destroys.
        /// </summary>
        private sealed class MeteorCastData
        {
            public Vec2 AnchorPos;
            public Vec2 TargetPos;
            /// <summary>
            /// Recomputed from TargetPos whenever the target moves, so the release callback spawns
            /// the boulder from whatever this holds at that moment.
            /// </summary>
            public Vec2 SkySpawnPos;
            /// <summary>
            /// Ensures the ready burst fires exactly once when the hold first reaches one second.
            /// </summary>
            public bool ReadyTriggered;
            /// <summary>
            /// Counts hold ticks, so charge sparks spawn on every second tick.
            /// </summary>
            public int ParticleTick;
            public SpriteRenderer GroundRing;
            public SpriteRenderer CasterAura;
            public LineRenderer ArrowShaft;
            public LineRenderer ArrowHead;
            public LineRenderer RollHint;
        }

        /// <summary>
        /// A live meteor. Position and velocity use fixed-point values; rotation is float degrees
        /// and only feeds rendering.
        /// </summary>
        private sealed class MeteorBoulder
        {
            public int CasterId;
            public Vec2 Pos;
            public Vec2 Vel;
            public Fix Radius;
            /// <summary>
            /// Accumulates the boulder's own scaled dt. It gates the caster's immunity window, the
            /// fade-out pulse and the 8.5 second expiry.
            /// </summary>
            public Fix LifeTime;
            public float RotationDeg;
            public float AngularVelDeg;
            /// <summary>
            /// Counted down once per UpdateSim frame in which the boulder moves, not per second.
            /// After a hard slam it is set to 20, so slam effects cannot repeat on back-to-back
            /// contacts.
            /// </summary>
            public int SlamCooldownTicks;
            /// <summary>
            /// Marks whether the first hard slam has happened; only that first slam stops the cast
            /// sound and gets the larger effects.
            /// </summary>
            public bool FirstSlamDone;
            public int TrailTick;
            public SpriteRenderer RockSr;
            public SpriteRenderer GlowSr;
            public SpriteRenderer HeatRingSr;
            /// <summary>
            /// Distinct player ids killed by this boulder. The achievement check relies on
            /// HashSet.Add returning false for repeats.
            /// </summary>
            public readonly HashSet<int> KilledVictims = new HashSet<int>();
        }

        /// <summary>
        /// Purely visual effect advanced in float time by UpdateParticles.
        /// </summary>
        private sealed class MeteorParticle
        {
            public GameObject Go;
            public SpriteRenderer Sr;
            public Vector3 Vel;
            public float StartScale;
            public float EndScale;
            public Color StartCol;
            public Color EndCol;
            public float Age;
            public float Life;
            /// <summary>
            /// Multiplied into Vel on every update, so 1 keeps the speed and 0.92 shrinks it per
            /// frame rather than per second.
            /// </summary>
            public float Drag;
            public float Spin;
        }

        /// <summary>
        /// Both lists are walked backward wherever entries are removed during the walk, so RemoveAt
        /// never skips an element.
        /// </summary>
        private readonly List<MeteorBoulder> _boulders = new List<MeteorBoulder>(4);
        private readonly List<MeteorParticle> _particles = new List<MeteorParticle>(64);

        /// <summary>
        /// Stops each boulder's sound, destroys its three sprites and every particle object, then
        /// empties both lists. Aiming visuals of a hold in progress are not touched here; they are
        /// owned by the hold session's callbacks.
        /// </summary>
        public void ResetRound()
        {
            for (int i = 0; i < _boulders.Count; i++)
            {
                // The sound key depends only on the caster id, so two boulders from one caster
                // share one key.
                ModAssets.StopManagedSound(string.Format("meteor_{0}", _boulders[i].CasterId));
                DestroySafe(_boulders[i].RockSr?.gameObject);
                DestroySafe(_boulders[i].GlowSr?.gameObject);
                DestroySafe(_boulders[i].HeatRingSr?.gameObject);
            }
            _boulders.Clear();
            for (int p = 0; p < _particles.Count; p++) DestroySafe(_particles[p].Go);
            _particles.Clear();
        }

        /// <summary>Efface les boulets de météorite présents dans une zone.</summary>
        public bool TryEraseMeteorInZone(Vec2 center, Fix eraseRadius)
        {
            // Becomes true if at least one boulder was removed, so the caller can tell whether the
            // erase hit anything.
            bool any = false;
            for (int i = _boulders.Count - 1; i >= 0; i--)
            {
                MeteorBoulder mb = _boulders[i];
                // The circles only need to touch. For example, with eraseRadius 3 and boulder
                // radius 2.35, a boulder 5 units away is erased because 5 <= 5.35.
                if (Vec2.Distance(center, mb.Pos) > eraseRadius + mb.Radius) continue;
                ModAssets.StopManagedSound(string.Format("meteor_{0}", mb.CasterId));
                // A cyan shatter, set apart from the orange shatter used when a boulder expires in
                // UpdateSim.
                SpawnShatterVfx(mb.Pos, new Color(0.25f, 0.85f, 1f, 1f));
                DestroySafe(mb.RockSr?.gameObject);
                DestroySafe(mb.GlowSr?.gameObject);
                DestroySafe(mb.HeatRingSr?.gameObject);
                _boulders.RemoveAt(i);
                any = true;
            }
            return any;
        }

        public void CastMeteorite(PlayerInfo info, MeteoriteAbility ability)
        {
            // Without an ability object there is nothing to hold, so nothing else is touched.
            if (ability == null)
                return;
            SlimeController sc = VfxHelper.FindSlimeByPlayerId(info.playerId);
            Player owner = PlayerHandler.Get()?.GetPlayer(info.playerId);
            // A missing or dead slime, body or player ends the cast silently, without any call to
            // the hold controller.
            if (!VfxHelper.IsSlimeValidAndAlive(sc) || owner == null || sc.body == null)
                return;
            PlayerPhysics physics = sc.GetComponent<PlayerPhysics>();
            // Casting while airborne cancels through the hold controller without a cooldown, with
            // the same 14.0 value that BeginHold receives.
            if (physics == null || !physics.IsGrounded())
            {
                AbilityHoldController.EnsureInstance().CancelWithoutCooldown(info, ability, (Fix)14.0);
                return;
            }
            // Captured once. Every hold tick teleports the caster back here and runs the grounded
            // test from this point.
            Vec2 anchor = sc.body.position;
            Vec2 baseAim = VfxHelper.GetSafeAimVector(owner, info);
            // Initial target from the aim at cast time; the tick re-resolves it whenever there is
            // aim input.
            Vec2 targetPos = ResolveSmoothTarget(info.playerId, anchor, baseAim);
            Vec2 skySpawn = ComputeSkySpawn(anchor, targetPos);
            var cast = new MeteorCastData
            {
                AnchorPos = anchor,
                TargetPos = targetPos,
                SkySpawnPos = skySpawn,
                ReadyTriggered = false,
                ParticleTick = 0,
                GroundRing = VfxHelper.CreateCircleVisual("MeteorGroundMark", targetPos, 3.8f, new Color(1f, 0.22f, 0.08f, 0.88f), 26, true, false),
                CasterAura = VfxHelper.CreateCircleVisual("MeteorCasterAura", anchor, 2.2f, new Color(1f, 0.1f, 0.06f, 0.45f), 25, false, true),
                ArrowShaft = VfxHelper.CreateLineVisual("MeteorDirShaft", 0.34f, new Color(1f, 0.28f, 0.08f, 0.92f), 27, 2),
                ArrowHead = VfxHelper.CreateLineVisual("MeteorDirHead", 0.34f, new Color(1f, 0.42f, 0.1f, 0.96f), 28, 3),
                RollHint = VfxHelper.CreateLineVisual("MeteorRollHint", 0.22f, new Color(1f, 0.62f, 0.16f, 0.78f), 27, 2)
            };
            // The tick callback drives charging and aiming and the release callback decides the
            // outcome. The last lambda casts UserData back to MeteorCastData and destroys the
            // aiming visuals.
            AbilityHoldController.EnsureInstance().BeginHold(
                info,
                ability,
                (Fix)14.0,
                (Fix)4.5,
                cast,
                OnMeteorHoldTick,
                OnMeteorHoldRelease,
                s => CleanupCastVisuals((MeteorCastData)s.UserData));
        }

        private void OnMeteorHoldTick(HoldSession s, SlimeController caster, Player p, Fix dt)
        {
            // The session's UserData is the MeteorCastData built in CastMeteorite; the cast relies
            // on that.
            var m = (MeteorCastData)s.UserData;
            Fix chargeToReady = (Fix)1.0;
            // Teleporting to the anchor and zeroing both velocity components every tick keeps the
            // caster from drifting while charging.
            VfxHelper.TeleportSlime(caster, m.AnchorPos, Vec2.zero, Vec2.zero);
            caster.body.selfImposedVelocity = Vec2.zero;
            caster.body.externalVelocity = Vec2.zero;

            // Casts all twelve rays from the anchor out to 2.8 units. If none hits a rounded rect,
            // the hold is cancelled and the tick stops. Without DetPhysics the check is skipped
            // and charging continues.
            DetPhysics dp = DetPhysics.Get();
            if (dp != null)
            {
                bool grounded = false;
                for (int r = 0; r < CollisionRayDirs.Length; r++)
                {
                    RaycastInformation ri = dp.RaycastToClosestRoundedRect(m.AnchorPos, CollisionRayDirs[r], (Fix)2.8);
                    if (ri.HitSomething())
                    {
                        grounded = true;
                        break;
                    }
                }
                if (!grounded)
                {
                    AbilityHoldController.EnsureInstance().CancelHoldForPlayer(s.CasterId, true);
                    return;
                }
            }

            // Ready after one second of hold. charge01 maps elapsed time into 0..1: 0.5 s gives
            // 0.5, and 2 s clamps to 1.
            bool ready = s.Elapsed >= chargeToReady;
            float charge01 = Mathf.Clamp01((float)(s.Elapsed / chargeToReady));

            if (ready && !m.ReadyTriggered)
            {
                m.ReadyTriggered = true;
                SpawnRing(m.AnchorPos, 1f, 4.4f, new Color(1f, 0.34f, 0.08f, 0.95f), 0.26f, 30);
                SpawnSparks(m.AnchorPos, 10, 3.5f, 8.5f, 0.55f, new Color(1f, 0.25f, 0.06f, 1f), new Color(1f, 0.8f, 0.2f, 1f), 0.28f);
            }

            m.ParticleTick++;
            // Each spark sits on a flattened ellipse around the anchor, with y scaled by 0.72. Its
            // velocity points inward horizontally and upward, and its colour turns orange once
            // ready.
            if (m.ParticleTick % 2 == 0)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = UnityEngine.Random.Range(0.75f, 2.25f);
                Vec2 sparkPos = m.AnchorPos + new Vec2(
                    (Fix)(Mathf.Cos(angle) * dist),
                    (Fix)(Mathf.Sin(angle) * dist * 0.72f));
                Vector3 sparkVel = new Vector3(-Mathf.Cos(angle) * 1.3f, UnityEngine.Random.Range(2.8f, 5.8f), 0f);
                Color sparkCol = ready ? new Color(1f, 0.36f, 0.08f, 0.96f) : new Color(1f, 0.08f, 0.06f, 0.92f);
                SpawnDot(sparkPos, sparkVel, UnityEngine.Random.Range(0.55f, 1f), 0.12f, sparkCol,
                    new Color(0.45f, 0.02f, 0.02f, 0f), 0.34f, 0.95f, 31);
            }

            Vec2 aim = p.AimVector();
            // Retargets only when the aim's squared length exceeds 0.01, which is a length above
            // 0.1. With no aim input the previous target stays.
            if (Vec2.SqrMagnitude(aim) > (Fix)0.01)
            {
                Vec2 desired = ResolveSmoothTarget(s.CasterId, m.AnchorPos, Vec2.NormalizedSafe(aim));
                Vec2 diff = desired - m.TargetPos;
                Fix dist = Vec2.Magnitude(diff);
                // Limits how fast the target moves, at 115 units per second. At dt = 1/60 that is
                // about 1.92 units per tick; a closer desired point is snapped to directly. The
                // 0.001 check keeps the division away from zero.
                Fix slew = (Fix)115.0 * dt;
                if (dist > slew && dist > (Fix)0.001)
                    m.TargetPos += diff / dist * slew;
                else
                    m.TargetPos = desired;
                // Keeps the launch point consistent with the moved target, so the preview arrow
                // matches the real flight line.
                m.SkySpawnPos = ComputeSkySpawn(m.AnchorPos, m.TargetPos);
            }

            Vector3 targetV = new Vector3((float)m.TargetPos.x, (float)m.TargetPos.y, -1f);
            Vector3 anchorV = new Vector3((float)m.AnchorPos.x, (float)m.AnchorPos.y, -1f);
            // Uses the meteor's flight line from sky spawn to target, not the caster's aim, so the
            // arrow shows where the rock comes from.
            Vec2 launchDir = Vec2.NormalizedSafe(m.TargetPos - m.SkySpawnPos);
            Vector3 dir = new Vector3((float)launchDir.x, (float)launchDir.y, 0f);
            Vector3 perp = new Vector3(-dir.y, dir.x, 0f);
            Color aimCol = ready
                ? new Color(1f, 0.58f, 0.12f, 0.96f)
                : Color.Lerp(new Color(0.88f, 0.1f, 0.08f, 0.65f), new Color(1f, 0.32f, 0.08f, 0.92f), charge01);

            if (m.GroundRing != null)
            {
                m.GroundRing.transform.position = targetV;
                // The ring grows from 2.8 to 5 as charge rises, with a sine wobble of up to 0.22.
                float ringS = Mathf.Lerp(2.8f, 5f, charge01) + Mathf.Sin((float)s.Elapsed * 12f) * 0.22f;
                m.GroundRing.transform.localScale = new Vector3(ringS, ringS, 1f);
                m.GroundRing.color = aimCol;
            }

            if (m.CasterAura != null)
            {
                m.CasterAura.transform.position = anchorV;
                // The aura behaves the same way, growing from 1.6 to 3.5 with a faster wobble, and
                // its alpha rises with charge until ready.
                float auraS = Mathf.Lerp(1.6f, 3.5f, charge01) + Mathf.Sin((float)s.Elapsed * 18f) * 0.18f;
                m.CasterAura.transform.localScale = new Vector3(auraS, auraS, 1f);
                m.CasterAura.color = ready
                    ? new Color(1f, 0.34f, 0.08f, 0.65f)
                    : new Color(1f, 0.08f, 0.06f, 0.35f + 0.25f * charge01);
            }

            // The shaft ends 0.5 short of the target and reaches 5.5 to 11.5 units back up the
            // flight line as charge rises.
            float shaftLen = Mathf.Lerp(5.5f, 11.5f, charge01);
            Vector3 shaftStart = targetV - dir * shaftLen;
            Vector3 shaftEnd = targetV - dir * 0.5f;
            if (m.ArrowShaft != null)
            {
                m.ArrowShaft.startColor = new Color(aimCol.r, aimCol.g, aimCol.b, 0.15f);
                m.ArrowShaft.endColor = aimCol;
                m.ArrowShaft.SetPosition(0, shaftStart);
                m.ArrowShaft.SetPosition(1, shaftEnd);
            }
            if (m.ArrowHead != null)
            {
                m.ArrowHead.startColor = aimCol;
                m.ArrowHead.endColor = aimCol;
                // Three points make the arrowhead: two barbs 1.55 back and 1.15 to either side,
                // with the apex at the shaft's end.
                m.ArrowHead.SetPosition(0, shaftEnd - dir * 1.55f + perp * 1.15f);
                m.ArrowHead.SetPosition(1, shaftEnd);
                m.ArrowHead.SetPosition(2, shaftEnd - dir * 1.55f - perp * 1.15f);
            }
            if (m.RollHint != null)
            {
                // A horizontal hint at the target, on the side the meteor travels horizontally.
                // Its length grows from 3.2 to 5.6 with charge.
                float side = dir.x >= 0f ? 1f : -1f;
                m.RollHint.startColor = aimCol;
                m.RollHint.endColor = new Color(aimCol.r, aimCol.g, aimCol.b, 0.06f);
                m.RollHint.SetPosition(0, targetV + new Vector3(0f, 0.35f, 0f));
                m.RollHint.SetPosition(1, targetV + new Vector3(side * (3.2f + 2.4f * charge01), 0.35f, 0f));
            }
        }

        private HoldReleaseDecision OnMeteorHoldRelease(HoldSession s, SlimeController caster, Player p, bool releasedByPlayer)
        {
            var m = (MeteorCastData)s.UserData;
            // Visuals are destroyed first, whichever branch follows.
            CleanupCastVisuals(m);
            // Less than one second of hold cancels; otherwise the boulder spawns from the current
            // sky point and the ability is consumed. Both decisions carry 14.0.
            if (s.Elapsed < (Fix)1.0)
                return HoldReleaseDecision.Cancel((Fix)14.0);
            SpawnMeteorBoulder(s.CasterId, m.SkySpawnPos, m.TargetPos);
            return HoldReleaseDecision.Consume((Fix)14.0);
        }

        private void CleanupCastVisuals(MeteorCastData m)
        {
            // Null UserData is tolerated, so cleanup can run without a cast payload.
            if (m == null)
                return;
            DestroySafe(m.GroundRing?.gameObject);
            DestroySafe(m.CasterAura?.gameObject);
            DestroySafe(m.ArrowShaft?.gameObject);
            DestroySafe(m.ArrowHead?.gameObject);
            DestroySafe(m.RollHint?.gameObject);
        }

        /// <summary>
        /// A preview ring shrinking from 5 to 1.2 marks the impact point. The boulder starts at the
        /// sky spawn with speed 37 along the sky-to-target line.
        /// </summary>
        private void SpawnMeteorBoulder(int casterId, Vec2 skySpawn, Vec2 targetPos)
        {
            SpawnRing(targetPos, 5.0f, 1.2f, new Color(1f, 0.48f, 0.08f, 0.95f), 0.32f, 29);
            Fix meteorRadius = (Fix)2.35;
            Vec2 meteorVel = Vec2.NormalizedSafe(targetPos - skySpawn) * (Fix)37.0;
            // Visual sizes scale from the radius: glow 3.1x, heat ring 2.45x and rock 2.25x. With
            // radius 2.35 the rock is about 5.29 units wide, because the sprite is one unit
            // across.
            SpriteRenderer glowSr = VfxHelper.CreateCircleVisual("MeteorGlow", skySpawn, (float)meteorRadius * 3.1f,
                new Color(1f, 0.38f, 0.04f, 0.78f), 28, false, true);
            SpriteRenderer ringSr = VfxHelper.CreateCircleVisual("MeteorHeatRing", skySpawn, (float)meteorRadius * 2.45f,
                new Color(1f, 0.62f, 0.14f, 0.48f), 30, true, false);
            GameObject rockObj = new GameObject("MeteorBoulderCore");
            rockObj.transform.position = new Vector3((float)skySpawn.x, (float)skySpawn.y, -1f);
            float rockScale = (float)meteorRadius * 2.25f;
            rockObj.transform.localScale = new Vector3(rockScale, rockScale, 1f);
            SpriteRenderer rockSr = rockObj.AddComponent<SpriteRenderer>();
            rockSr.sprite = GetBoulderSprite();
            rockSr.sortingOrder = 29;
            // Keyed by caster so that the first hard slam, an erase, an expiry or ResetRound can
            // stop it.
            ModAssets.PlayManagedSound(string.Format("meteor_{0}", casterId), ModAssets.SfxMeteorCast, 0.95f, false);
            _boulders.Add(new MeteorBoulder
            {
                CasterId = casterId,
                Pos = skySpawn,
                Vel = meteorVel,
                Radius = meteorRadius,
                LifeTime = Fix.Zero,
                RotationDeg = 0f,
                AngularVelDeg = meteorVel.x >= Fix.Zero ? -340f : 340f,
                SlamCooldownTicks = 0,
                FirstSlamDone = false,
                TrailTick = 0,
                RockSr = rockSr,
                GlowSr = glowSr,
                HeatRingSr = ringSr
            });
        }

        /// <summary>
        /// First looks for another living slime in the caster's dimension, 3.2 to 46 units away,
        /// whose direction has a cosine with dir above 0.955 (about 17 degrees); the best match
        /// wins. That threshold is only a true cosine when dir has unit length. Without a match it
        /// falls back to surface raycasts along the aim.
        /// </summary>
        private static Vec2 ResolveSmoothTarget(int casterId, Vec2 origin, Vec2 dir)
        {
            DetPhysics dp = DetPhysics.Get();
            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            SlimeController bestSlime = null;
            Fix bestDot = (Fix)0.955;
            Vec2 bestSlimePos = Vec2.zero;
            for (int i = 0; i < slimes.Count; i++)
            {
                SlimeController sc = slimes[i];
                if (sc == null)
                    continue;
                int pid = sc.GetPlayerId();
                if (pid == casterId || !DimensionIsolation.AreInSameDimension(casterId, pid))
                    continue;
                Vec2 sp = VfxHelper.GetSlimePosition(sc);
                Vec2 toS = sp - origin;
                Fix d = Vec2.Magnitude(toS);
                if (d < (Fix)3.2 || d > (Fix)46.0)
                    continue;
                Vec2 toDir = toS / d;
                // Example: origin (0,0), dir (1,0), slime at (10,2). toDir is about (0.98, 0.196),
                // so the dot is 0.98 and the slime is chosen.
                Fix dot = toDir.x * dir.x + toDir.y * dir.y;
                if (dot <= bestDot)
                    continue;
                bestDot = dot;
                bestSlime = sc;
                bestSlimePos = sp;
            }
            if (bestSlime != null)
            {
                if (dp != null)
                {
                    // Drops a ray from 2 units above the chosen slime for up to 14 units, so the
                    // target lands on the surface below it. The slime's own position is used when
                    // nothing is hit.
                    RaycastInformation r = dp.RaycastToClosestRoundedRect(bestSlimePos + new Vec2(Fix.Zero, (Fix)2.0), -Vec2.up, (Fix)14.0);
                    if (r.HitSomething())
                        return r.nearPos;
                }
                return bestSlimePos;
            }

            if (dp != null)
            {
                // Starts 2.2 out along the aim and casts up to 52 units. A hit is accepted if it
                // is at least 3.2 from the caster, or if the aim points steeply down (dir.y <
                // -0.72).
                RaycastInformation mid = dp.RaycastToClosestRoundedRect(origin + dir * (Fix)2.2, dir, (Fix)52.0);
                if (mid.HitSomething())
                {
                    Fix dist = Vec2.Distance(origin, mid.nearPos);
                    if (dist >= (Fix)3.2 || dir.y < (Fix)(-0.72))
                        return mid.nearPos;
                }

                // Otherwise samples points 10 to 40 units along the aim, casting down from 6 above
                // each for 28 units. The first hit at least 3 units from the caster wins.
                Fix[] sampleD = { (Fix)10.0, (Fix)16.0, (Fix)22.0, (Fix)28.0, (Fix)34.0, (Fix)40.0 };
                for (int k = 0; k < sampleD.Length; k++)
                {
                    Vec2 sample = origin + dir * sampleD[k];
                    RaycastInformation r2 = dp.RaycastToClosestRoundedRect(new Vec2(sample.x, sample.y + (Fix)6.0), -Vec2.up, (Fix)28.0);
                    if (!r2.HitSomething())
                        continue;
                    if (Vec2.Distance(origin, r2.nearPos) < (Fix)3.0)
                        continue;
                    return r2.nearPos;
                }
            }

            // If every search fails, the target is a point 20 units along the aim.
            return origin + dir * (Fix)20.0;
        }

        /// <summary>
        /// The spawn point is 26 above the target, shifted horizontally against the
        /// caster-to-target direction by 45% of the horizontal gap. The shift is clamped to ±13 and
        /// pushed out to ±7 when its size is under 4.5. Examples: deltaX 20 gives -9; deltaX 4
        /// gives -1.8, then -7; deltaX 40 gives -13; deltaX 0 gives -7.
        /// </summary>
        private static Vec2 ComputeSkySpawn(Vec2 casterPos, Vec2 targetPos)
        {
            Fix deltaX = targetPos.x - casterPos.x;
            Fix apexX = Fix.Clamp(-deltaX * (Fix)0.45, (Fix)(-13.0), (Fix)13.0);
            if (apexX > (Fix)(-4.5) && apexX < (Fix)4.5)
                apexX = deltaX >= Fix.Zero ? (Fix)(-7.0) : (Fix)7.0;
            return targetPos + new Vec2(apexX, (Fix)26.0);
        }

        public void UpdateSim(Fix rawDt)
        {
            // After the game ends, all boulders and particles are cleared once and nothing is
            // simulated.
            if (GameSessionHandler.HasGameEnded())
            {
                if (_boulders.Count > 0 || _particles.Count > 0)
                    ResetRound();
                return;
            }
            if (rawDt <= Fix.Zero)
                return;

            // Particles age with the raw dt, so effects keep fading even while boulders are frozen
            // or slowed.
            UpdateParticles((float)rawDt);
            if (_boulders.Count == 0)
                return;

            DetPhysics dp = DetPhysics.Get();
            Fix water = ModStats.GetCurrentWaterLevel();
            for (int i = _boulders.Count - 1; i >= 0; i--)
            {
                MeteorBoulder m = _boulders[i];
                // Under the time stop, a boulder whose caster cannot move gets zero dt. It then
                // skips everything this frame: motion, visuals, hits and expiry.
                Fix dt = GetPlayerDt(m.CasterId, rawDt);
                if (dt <= Fix.Zero)
                    continue;
                // Inside the infinity zone the boulder runs at 4% speed.
                if (JoJoPack3Manager.Instance != null && JoJoPack3Manager.Instance.IsInsideInfinity(m.Pos, m.CasterId))
                    dt *= (Fix)0.04;

                m.LifeTime += dt;
                if (m.SlamCooldownTicks > 0)
                    m.SlamCooldownTicks--;

                // Two half-steps per frame, each adding gravity of 36 and capping speed at 56, cut
                // down how deep the boulder sinks before contact is resolved. At dt = 1/60 each
                // half-step adds 0.3 of downward speed.
                Fix halfDt = dt / (Fix)2;
                for (int step = 0; step < 2; step++)
                {
                    m.Vel.y -= (Fix)36.0 * halfDt;
                    Fix speed = Vec2.Magnitude(m.Vel);
                    if (speed > (Fix)56.0)
                        m.Vel = (m.Vel / speed) * (Fix)56.0;
                    m.Pos += m.Vel * halfDt;

                    if (dp == null)
                        continue;

                    bool hitSomething = false;
                    // Rays reach radius + 0.12, but bestDist starts at the radius, so only hits
                    // closer than the radius count; the closest one is kept.
                    Fix bestDist = m.Radius;
                    Vec2 groundContact = Vec2.zero;
                    for (int r = 0; r < CollisionRayDirs.Length; r++)
                    {
                        RaycastInformation ri = dp.RaycastToClosestRoundedRect(m.Pos, CollisionRayDirs[r], m.Radius + (Fix)0.12);
                        if (!ri.HitSomething())
                            continue;
                        Fix triggerDist = Vec2.Distance(m.Pos, ri.nearPos);
                        if (triggerDist < bestDist)
                        {
                            bestDist = triggerDist;
                            groundContact = ri.nearPos;
                            hitSomething = true;
                        }
                    }
                    if (!hitSomething)
                        continue;

                    Vec2 toContact = m.Pos - groundContact;
                    Fix contactDist = Vec2.Magnitude(toContact);
                    // The normal points from the contact to the centre, falling back to up when
                    // the two nearly coincide. The centre is then pushed out to exactly one radius
                    // from the contact.
                    Vec2 normal = contactDist > (Fix)0.02 ? toContact / contactDist : Vec2.up;
                    m.Pos = groundContact + normal * m.Radius;

                    Fix normalSpeed = Vec2.Dot(m.Vel, normal);
                    // Only motion into the surface is answered. A normal speed above 13 keeps 28%
                    // of it, above 4.5 keeps 10%, and anything else sticks. The tangential part
                    // keeps 99.6%. Example: velocity (10,-20) on a floor with normal (0,1) becomes
                    // (9.96, 5.6).
                    if (normalSpeed < Fix.Zero)
                    {
                        Vec2 tangential = m.Vel - normal * normalSpeed;
                        Fix impactSpeed = -normalSpeed;
                        Fix bounciness = impactSpeed > (Fix)13.0 ? (Fix)0.28 : impactSpeed > (Fix)4.5 ? (Fix)0.10 : Fix.Zero;
                        m.Vel = (tangential * (Fix)0.996) - (normal * (normalSpeed * bounciness));
                        // Spin follows rolling: tangential speed over the radius (at least 0.5),
                        // times 57.29578 to turn radians into degrees. Tangential (10,0) on normal
                        // (0,1) gives -(10/2.35)*57.3, about -244 degrees per second.
                        float cross = (float)(tangential.x * normal.y - tangential.y * normal.x);
                        m.AngularVelDeg = -(cross / Mathf.Max(0.5f, (float)m.Radius)) * 57.29578f;

                        // Slam effects need an impact speed above 13.5 and an elapsed cooldown.
                        // The first slam stops the cast sound and gets a larger ring and more
                        // sparks.
                        if (impactSpeed > (Fix)13.5 && m.SlamCooldownTicks <= 0)
                        {
                            m.SlamCooldownTicks = 20;
                            bool firstSlam = !m.FirstSlamDone;
                            m.FirstSlamDone = true;
                            if (firstSlam)
                                ModAssets.StopManagedSound(string.Format("meteor_{0}", m.CasterId));
                            AudioManager.Get()?.Play("explosion");
                            SpawnRing(groundContact, 1.4f, firstSlam ? 9.5f : 6.2f, new Color(1f, 0.5f, 0.08f, 0.92f), 0.35f, 35);
                            SpawnSparks(groundContact, firstSlam ? 14 : 8, 4.5f, 13f, 0.72f,
                                new Color(1f, 0.68f, 0.16f, 1f), new Color(1f, 0.16f, 0.03f, 1f), 0.38f);
                        }
                    }
                }

                // Rotation uses the boulder's scaled dt, so it freezes and slows along with the
                // boulder.
                m.RotationDeg += m.AngularVelDeg * (float)dt;

                Vector3 meteorPos = new Vector3((float)m.Pos.x, (float)m.Pos.y, -1f);
                // Over the last 22% of the 8.5 second life, from about 6.63 s on, alpha flickers
                // between 0.1 and 1.
                float pulse = Mathf.Clamp01(1f - (float)(m.LifeTime / (Fix)8.5)) < 0.22f
                    ? 0.55f + 0.45f * Mathf.Sin(Time.time * 26f)
                    : 1f;

                if (m.RockSr != null)
                {
                    m.RockSr.transform.position = meteorPos;
                    m.RockSr.transform.rotation = Quaternion.Euler(0f, 0f, m.RotationDeg);
                    m.RockSr.color = new Color(1f, 1f, 1f, pulse);
                }
                if (m.GlowSr != null)
                {
                    m.GlowSr.transform.position = meteorPos;
                    float speedF = (float)Vec2.Magnitude(m.Vel);
                    // The glow grows with speed up to 35. At full speed its scale is radius ×
                    // 3.65, and its alpha rises the same way.
                    float glowS = (float)m.Radius * (2.5f + Mathf.Clamp01(speedF / 35f) * 1.15f);
                    m.GlowSr.transform.localScale = new Vector3(glowS, glowS, 1f);
                    m.GlowSr.color = new Color(1f, 0.36f, 0.04f, (0.38f + Mathf.Clamp01(speedF / 35f) * 0.45f) * pulse);
                }
                if (m.HeatRingSr != null)
                {
                    m.HeatRingSr.transform.position = meteorPos;
                    float ringS = (float)m.Radius * (2.3f + 0.12f * Mathf.Sin(Time.time * 14f));
                    m.HeatRingSr.transform.localScale = new Vector3(ringS, ringS, 1f);
                    m.HeatRingSr.color = new Color(1f, 0.56f, 0.12f, 0.42f * pulse);
                }

                m.TrailTick++;
                // Trail dots drift against 10% of the velocity, plus 1.8 upward and a random
                // jitter of up to one unit per axis.
                if (m.TrailTick % 2 == 0)
                {
                    Vector3 back = new Vector3(-(float)m.Vel.x * 0.1f, -(float)m.Vel.y * 0.1f + 1.8f, 0f);
                    Vector3 jitter = new Vector3(
                        UnityEngine.Random.Range(-1f, 1f),
                        UnityEngine.Random.Range(-1f, 1f),
                        0f);
                    SpawnDot(m.Pos, back + jitter, 2.5f, 0.35f, new Color(1f, 0.5f, 0.06f, 0.85f),
                        new Color(0.18f, 0.05f, 0.03f, 0f), 0.34f, 0.94f, 27);
                }

                VfxHelper.IgniteSmokeInRadius(m.Pos, m.Radius + (Fix)1.6);

                Fix contactSpeed = Vec2.Magnitude(m.Vel);
                List<SlimeController> roster = VfxHelper.GetAliveSlimes();
                // Sorting by player id makes victims get processed in a fixed order, whatever
                // order the roster comes in.
                roster.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));
                foreach (SlimeController sc in roster)
                {
                    if (sc == null || sc.body == null)
                        continue;
                    int victimId = sc.GetPlayerId();
                    if (!DimensionIsolation.AreInSameDimension(m.CasterId, victimId))
                        continue;
                    // The caster is ignored for the first 0.8 s. After that, contact pushes the
                    // caster 10.5 away and 4 upward and never kills.
                    if (victimId == m.CasterId && m.LifeTime < (Fix)0.8)
                        continue;
                    Vec2 victimPos = VfxHelper.GetSlimePosition(sc);
                    // Contact reach is the radius plus 0.78, measured between centres.
                    if (Vec2.Distance(m.Pos, victimPos) > m.Radius + (Fix)0.78)
                        continue;

                    if (victimId == m.CasterId)
                    {
                        Vec2 push = Vec2.NormalizedSafe(victimPos - m.Pos);
                        sc.body.externalVelocity = (push * (Fix)10.5) + new Vec2(Fix.Zero, (Fix)4.0);
                    }
                    else if (contactSpeed >= (Fix)1.4)
                    {
                        PlayerCollision pc = sc.GetActivePlayerCollision() ?? sc.GetPlayerCollision();
                        // If the kill call reports failure, sparks and the achievement check are
                        // skipped.
                        if (pc == null || !pc.killPlayer(m.CasterId, true, false, CauseOfDeath.bomb))
                            continue;
                        SpawnSparks(victimPos, 10, 4f, 11f, 0.65f, new Color(1f, 0.62f, 0.12f, 1f), new Color(1f, 0.14f, 0.03f, 1f), 0.32f);
                        // Add is false for a repeated id, so only a newly killed second distinct
                        // player unlocks the achievement.
                        if (m.KilledVictims.Add(victimId) && m.KilledVictims.Count >= 2)
                            ModAchievements.TryUnlockForPlayer(m.CasterId, "second_meteor");
                    }
                }

                // On every second trail tick, while speed exceeds 2.5, loose physics bodies within
                // radius + 1.4 get an impulse. The impulse is 55% of the boulder's velocity plus
                // 18 pointing away. Bodies with a StickyRoundedRectangle or DPhysicsRoundedRect
                // are skipped. The whole scene is scanned on each of these ticks.
                if (m.TrailTick % 2 == 0 && contactSpeed > (Fix)2.5)
                {
                    BoplBody[] allBodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
                    for (int b = 0; b < allBodies.Length; b++)
                    {
                        BoplBody body = allBodies[b];
                        if (body == null || body.IsDestroyed || !body.gameObject.activeInHierarchy)
                            continue;
                        if (body.GetComponent<StickyRoundedRectangle>() != null)
                            continue;
                        if (body.GetComponent<DPhysicsRoundedRect>() != null)
                            continue;
                        FixTransform ft = body.GetComponent<FixTransform>();
                        if (ft == null || ft.IsDestroyed)
                            continue;
                        if (Vec2.Distance(m.Pos, ft.position) > m.Radius + (Fix)1.4)
                            continue;
                        Vec2 away = Vec2.NormalizedSafe(ft.position - m.Pos);
                        body.AddForce((m.Vel * (Fix)0.55) + (away * (Fix)18.0), ForceMode2D.Impulse);
                    }
                }

                // The boulder is removed once its centre is 1.2 below the water level or its
                // lifetime reaches 8.5.
                bool belowWater = m.Pos.y <= water - (Fix)1.2;
                bool expired = m.LifeTime >= (Fix)8.5;
                if (belowWater || expired)
                {
                    ModAssets.StopManagedSound(string.Format("meteor_{0}", m.CasterId));
                    if (belowWater)
                    {
                        // Splash effects sit on the water surface at the boulder's x, not at the
                        // sunken centre.
                        SpawnRing(new Vec2(m.Pos.x, water + (Fix)0.4), 1.4f, 8.2f, new Color(0.85f, 0.94f, 1f, 0.85f), 0.40f, 34);
                        SpawnSparks(new Vec2(m.Pos.x, water + (Fix)0.5), 14, 4f, 12f, 0.9f,
                            new Color(0.92f, 0.96f, 1f, 0.85f), new Color(1f, 0.45f, 0.12f, 0.7f), 0.44f);
                    }
                    else
                    {
                        SpawnShatterVfx(m.Pos, new Color(1f, 0.44f, 0.08f, 1f));
                    }
                    DestroySafe(m.RockSr?.gameObject);
                    DestroySafe(m.GlowSr?.gameObject);
                    DestroySafe(m.HeatRingSr?.gameObject);
                    _boulders.RemoveAt(i);
                }
            }
        }

        private void SpawnShatterVfx(Vec2 pos, Color col)
        {
            // A shared burst: an expanding ring plus fourteen sparks fading to a dark, transparent
            // colour.
            SpawnRing(pos, 1.5f, 6.8f, col, 0.32f, 34);
            SpawnSparks(pos, 14, 3.5f, 11.5f, 0.85f, col, new Color(0.24f, 0.12f, 0.10f, 0f), 0.45f);
        }

        /// <summary>
        /// A motionless ring (zero velocity, drag 1) that scales from s0 to s1 and fades to zero
        /// alpha over life.
        /// </summary>
        private void SpawnRing(Vec2 pos, float s0, float s1, Color col, float life, int order)
        {
            SpriteRenderer sr = VfxHelper.CreateCircleVisual("MeteorRingFx", pos, s0, col, order, true, false);
            _particles.Add(new MeteorParticle
            {
                Go = sr.gameObject, Sr = sr, Vel = Vector3.zero, StartScale = s0, EndScale = s1,
                StartCol = col, EndCol = new Color(col.r, col.g, col.b, 0f), Age = 0f, Life = life, Drag = 1f, Spin = 0f
            });
        }

        /// <summary>
        /// A moving circle whose scale, colour and velocity are driven each frame by
        /// UpdateParticles.
        /// </summary>
        private void SpawnDot(Vec2 pos, Vector3 vel, float s0, float s1, Color c0, Color c1, float life, float drag, int order)
        {
            SpriteRenderer sr = VfxHelper.CreateCircleVisual("MeteorDotFx", pos, s0, c0, order, false, true);
            _particles.Add(new MeteorParticle
            {
                Go = sr.gameObject, Sr = sr, Vel = vel, StartScale = s0, EndScale = s1,
                StartCol = c0, EndCol = c1, Age = 0f, Life = life, Drag = drag, Spin = 0f
            });
        }

        /// <summary>
        /// Each spark takes a random direction and speed, shrinks to 15% of its size, fades to c1
        /// with zero alpha and uses drag 0.92.
        /// </summary>
        private void SpawnSparks(Vec2 pos, int count, float minSpd, float maxSpd, float size, Color c0, Color c1, float life)
        {
            for (int i = 0; i < count; i++)
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float speed = UnityEngine.Random.Range(minSpd, maxSpd);
                Vector3 vel = new Vector3(Mathf.Cos(a) * speed, Mathf.Sin(a) * speed, 0f);
                SpawnDot(pos, vel, size, size * 0.15f, c0, new Color(c1.r, c1.g, c1.b, 0f), life, 0.92f, 33);
            }
        }

        /// <summary>
        /// Drops entries whose objects were destroyed elsewhere, then ages the rest and
        /// interpolates scale and colour by Age/Life. Drag applies once per call, so with 0.92 the
        /// velocity falls to about 0.43x after ten updates.
        /// </summary>
        private void UpdateParticles(float dt)
        {
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                MeteorParticle p = _particles[i];
                if (p.Go == null || p.Sr == null)
                {
                    _particles.RemoveAt(i);
                    continue;
                }
                p.Age += dt;
                if (p.Age >= p.Life)
                {
                    DestroySafe(p.Go);
                    _particles.RemoveAt(i);
                    continue;
                }
                float k = Mathf.Clamp01(p.Age / p.Life);
                p.Vel *= p.Drag;
                p.Go.transform.position += p.Vel * dt;
                float sc = Mathf.Lerp(p.StartScale, p.EndScale, k);
                p.Go.transform.localScale = new Vector3(sc, sc, 1f);
                p.Sr.color = Color.Lerp(p.StartCol, p.EndCol, k);
            }
        }

        /// <summary>
        /// While the time stop is active, only players it allows to move keep their dt; the rest
        /// get zero.
        /// </summary>
        private static Fix GetPlayerDt(int playerId, Fix rawDt)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsZaWarudoActive)
            {
                return AnimePackManager.Instance.CanMoveDuringZaWarudo(playerId) ? rawDt : Fix.Zero;
            }
            return rawDt;
        }

        /// <summary>
        /// Unity's overloaded null check also treats an already destroyed object as null.
        /// </summary>
        private static void DestroySafe(GameObject go)
        {
            if (go != null)
                UnityEngine.Object.Destroy(go);
        }

        /// <summary>
        /// Builds a 128x128 texture once: a lumpy disc, lit toward the upper left, with darkened
        /// craters and bright rims, glowing seams, an orange ridge and a dark outline. At 128
        /// pixels per unit the sprite is one world unit wide.
        /// </summary>
        private static Sprite GetBoulderSprite()
        {
            if (_boulderSprite != null)
                return _boulderSprite;

            const int W = 128, H = 128;
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float cx = (W - 1) / 2f, cy = (H - 1) / 2f;
            Vector3[] craters = {
                new Vector3(-0.34f, 0.26f, 0.22f), new Vector3(0.30f, 0.18f, 0.18f),
                new Vector3(-0.14f, -0.34f, 0.24f), new Vector3(0.36f, -0.26f, 0.16f),
                new Vector3(0.04f, 0.46f, 0.14f)
            };
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Pixel coordinates are mapped to -1..1 around the centre.
                    float ux = (x - cx) / cx, uy = (y - cy) / cy;
                    float dist = Mathf.Sqrt(ux * ux + uy * uy);
                    float ang = Mathf.Atan2(uy, ux);
                    // The edge radius wobbles with angle, between about 0.843 and 0.957.
                    float r = 0.90f + 0.035f * Mathf.Sin(ang * 7f) + 0.022f * Mathf.Cos(ang * 11f + 0.8f);
                    if (dist > r + 0.03f) { tex.SetPixel(x, y, Color.clear); continue; }
                    // Soft edge: alpha is 1 at dist = r - 0.01 and falls to 0 at r + 0.03.
                    float aa = Mathf.Clamp01((r + 0.03f - dist) / 0.04f);
                    float light = Mathf.Clamp01(0.62f - ux * 0.24f + uy * 0.28f - dist * 0.24f);
                    float noiseA = 0.08f * Mathf.Sin(ux * 19f + uy * 13f) * Mathf.Cos(uy * 23f - ux * 7f);
                    float v = Mathf.Clamp01(light + noiseA);
                    Color c = new Color(0.28f * v + 0.07f, 0.15f * v + 0.04f, 0.11f * v + 0.03f, aa);
                    // Each crater vector holds a centre in x, y and a radius in z. The inside
                    // darkens by up to 45% at its centre; the band from 1 to 1.18 radii brightens,
                    // most in red.
                    for (int k = 0; k < craters.Length; k++)
                    {
                        float cd = Vector2.Distance(new Vector2(ux, uy), new Vector2(craters[k].x, craters[k].y)) / craters[k].z;
                        if (cd < 1f)
                        {
                            float inside = (1f - cd) * 0.45f;
                            c.r *= 1f - inside; c.g *= 1f - inside; c.b *= 1f - inside;
                        }
                        else if (cd < 1.18f)
                        {
                            float rim = (1.18f - cd) / 0.18f * 0.2f;
                            c.r = Mathf.Clamp01(c.r + rim * 1.1f);
                            c.g = Mathf.Clamp01(c.g + rim * 0.6f);
                            c.b = Mathf.Clamp01(c.b + rim * 0.4f);
                        }
                    }
                    float s1 = Mathf.Abs(uy - 0.38f * Mathf.Sin(ux * 4.5f) - 0.12f * ux);
                    float s2 = Mathf.Abs(ux + 0.35f * Mathf.Sin(uy * 5.2f) + 0.18f * uy);
                    float s3 = Mathf.Abs((ux - uy) * 0.7f + 0.16f * Mathf.Cos((ux + uy) * 6f));
                    // Three wavy curves form the seams. seamLine is 1 on a curve and 0 at 0.06
                    // away, and it weakens toward the rim.
                    float seamLine = Mathf.Clamp01(1f - Mathf.Min(s1, Mathf.Min(s2, s3)) / 0.06f) * Mathf.Clamp01(1.05f - dist * 0.85f);
                    if (seamLine > 0.02f)
                    {
                        Color emberHot = Color.Lerp(new Color(1f, 0.24f, 0.02f, aa), new Color(1f, 0.88f, 0.28f, aa), seamLine);
                        c = Color.Lerp(c, emberHot, seamLine * 0.94f);
                    }
                    if (dist > r - 0.07f)
                    {
                        float ridge = Mathf.Clamp01((dist - (r - 0.07f)) / 0.07f);
                        c = Color.Lerp(c, new Color(0.98f, 0.34f, 0.05f, aa), ridge * 0.58f);
                    }
                    if (dist > r - 0.03f) c = Color.Lerp(c, new Color(0.10f, 0.03f, 0.02f, aa), 0.72f);
                    c.a = aa;
                    tex.SetPixel(x, y, c);
                }
            }
            // HideAndDontSave keeps the texture and sprite alive across scene loads and out of
            // saved scenes, which lets the static cache stay valid.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _boulderSprite = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), W);
            _boulderSprite.hideFlags = HideFlags.HideAndDontSave;
            return _boulderSprite;
        }
    }
}
