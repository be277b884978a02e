/*
 * Runs three abilities and a procedural sprite for the meteor. A Boogie swap waits in
 * _pendingBoogies until its delay ends, then ExecuteBoogieSwapNow trades the caster's and target's
 * positions and momenta. CastKamikaze adds one KamikazeState per player, and UpdateKamikazes grows
 * it each step until it detonates in a radial blast. CastMeteorite checks the caster, picks a
 * target point and a sky spawn point, and stores the result in a MeteorCastState with its marker
 * visuals. The swap and Kamikaze updates walk their lists backward, use each caster's own dt, and
 * remove entries while iterating.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BoplAnimePack.Abilities
{
    public partial class AnimePackManager : MonoUpdatable
    {
        /// <summary>
        /// Walking backward lets RemoveAt(i) drop finished or cancelled swaps without skipping the
        /// next entry. Each entry counts down with its caster's dt. When dt is zero or negative the
        /// whole entry is skipped, including the glow update, so the swap only waits.
        /// </summary>
        private void UpdatePendingBoogieSwaps(Fix rawDt)
        {
            if (_pendingBoogies.Count == 0) return;

            for (int i = _pendingBoogies.Count - 1; i >= 0; i--)
            {
                PendingBoogieSwap p = _pendingBoogies[i];

                Fix dt = GetPlayerDt(p.CasterId, rawDt);
                if (dt <= Fix.Zero) continue;

                SlimeController caster = VfxHelper.FindSlimeByPlayerId(p.CasterId);
                SlimeController victim = VfxHelper.FindSlimeByPlayerId(p.VictimId);

                // The swap is cancelled, and its glow and ring destroyed, if either slime is gone
                // or dead or the two players no longer share a dimension.
                if (!VfxHelper.IsSlimeValidAndAlive(caster) || !VfxHelper.IsSlimeValidAndAlive(victim)
                    || !DimensionIsolation.AreInSameDimension(p.CasterId, p.VictimId))
                {
                    DestroySafe(p.BlueGlow?.gameObject);
                    DestroySafe(p.BlueRing?.gameObject);
                    _pendingBoogies.RemoveAt(i);
                    continue;
                }

                p.Remaining -= dt;

                // Blue glow around the caster during the delay — the target can anticipate and escape.
                Vec2 cp = VfxHelper.GetSlimePosition(caster);
                Vector3 gp = new Vector3((float)cp.x, (float)cp.y, -1.2f);
                // The pulse runs between 0.78 and 1.22 using Time.time rather than the game dt, so
                // the glow diameter swings from about 2.81 to 4.39 units (3.6 times 0.78 and
                // 1.22).
                float pulse = 1f + 0.22f * Mathf.Sin(Time.time * 24f);
                if (p.BlueGlow != null)
                {
                    p.BlueGlow.transform.position = gp;
                    p.BlueGlow.transform.localScale = new Vector3(3.6f * pulse, 3.6f * pulse, 1f);
                }
                if (p.BlueRing != null)
                {
                    p.BlueRing.transform.position = gp;
                    p.BlueRing.transform.localScale = new Vector3(3.1f * pulse, 3.1f * pulse, 1f);
                }

                // The entry is removed before the swap runs. The victim's position is read at this
                // moment, so a victim that moved during the delay is swapped from where it now is.
                if (p.Remaining <= Fix.Zero)
                {
                    DestroySafe(p.BlueGlow?.gameObject);
                    DestroySafe(p.BlueRing?.gameObject);
                    _pendingBoogies.RemoveAt(i);
                    ExecuteBoogieSwapNow(caster, p.CasterId, victim.gameObject, VfxHelper.GetSlimePosition(victim));
                }
            }
        }

        /// <summary>Actually performs the Boogie swap (delay already elapsed).</summary>
        private void ExecuteBoogieSwapNow(SlimeController caster, int casterId, GameObject bestTarget, Vec2 bestTargetPos)
        {
            // Both endpoints must exist; otherwise nothing moves and no VFX or sound plays.
            if (caster == null || bestTarget == null) return;

            Vec2 originPos = VfxHelper.GetSlimePosition(caster);

            // Velocity is self-imposed plus external velocity, read from the active body when
            // there is one and from caster.body otherwise. Each side later receives the other's
            // velocity.
            PlayerBody casterBody = VfxHelper.GetActivePlayerBody(caster) ?? caster.body;
            Vec2 casterVel = casterBody != null ? casterBody.selfImposedVelocity + casterBody.externalVelocity : Vec2.zero;

            // The target may be a child of the slime, so the parent chain is searched too. When no
            // slime is found, the passed position and a generic object velocity are used.
            SlimeController targetSlime = bestTarget.GetComponent<SlimeController>() ?? bestTarget.GetComponentInParent<SlimeController>();
            Vec2 slimeTargetPos = targetSlime != null ? VfxHelper.GetSlimePosition(targetSlime) : bestTargetPos;
            Vec2 targetVel;
            if (targetSlime != null)
            {
                PlayerBody tb = VfxHelper.GetActivePlayerBody(targetSlime) ?? targetSlime.body;
                targetVel = tb != null ? tb.selfImposedVelocity + tb.externalVelocity : Vec2.zero;
            }
            else
            {
                targetVel = VfxHelper.GetObjectVelocity(bestTarget);
            }

            // Detect whether the caster is on a platform (tilt bonus for the target).
            bool casterOnTiltedSurface = false;
            // The surface check only runs while the caster is grounded. It scans every
            // StickyRoundedRectangle for the nearest one within 2.4 units of the caster, and any
            // exception just leaves the surface treated as flat.
            StickyRoundedRectangle casterFloor = null;
            Vec2 casterSurfaceNormal = Vec2.up;
            try
            {
                PlayerPhysics casterPhys = caster.GetComponent<PlayerPhysics>();
                if (casterPhys != null && casterPhys.IsGrounded())
                {
                    StickyRoundedRectangle[] plats = UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>();
                    float best = 2.4f;
                    for (int i = 0; i < plats.Length; i++)
                    {
                        StickyRoundedRectangle p = plats[i];
                        if (p == null || p.IsDestroyed || !p.gameObject.activeInHierarchy) continue;
                        Vec2 closest = p.GetClosestPoint(originPos);
                        Vec2 d = originPos - closest;
                        // Points whose squared distance is at most 0.02 (about 0.14 units) are
                        // skipped, because a near-zero offset gives no usable normal.
                        if (Vec2.SqrMagnitude(d) <= (Fix)0.02) continue;
                        float dist = (float)Vec2.Magnitude(d);
                        if (dist < best)
                        {
                            best = dist;
                            casterFloor = p;
                            // The normal points from the closest surface point to the caster.
                            casterSurfaceNormal = Vec2.NormalizedSafe(d);
                        }
                    }
                    // A normal with y below 0.25 counts as tilted. For example, a vertical wall on
                    // the caster's left gives the normal (1,0), which marks the surface as tilted.
                    if (casterFloor != null && casterSurfaceNormal.y < (Fix)0.25) casterOnTiltedSurface = true;
                }
            }
            catch { casterOnTiltedSurface = false; }

            // Positional swap + reversed relative speed.
            VfxHelper.TeleportSlime(caster, slimeTargetPos, Vec2.zero, targetVel);
            // The target is only placed after the caster has been moved. Both positions were read
            // beforehand, so the order of the two teleports does not change the result.
            if (targetSlime != null)
            {
                if (casterOnTiltedSurface)
                {
                    // On a tilted surface the target is driven into it at 9.5 units per second
                    // along the inverted normal, then snapped on. With normal (1,0) that velocity
                    // is (-9.5,0), toward the wall.
                    VfxHelper.TeleportSlime(targetSlime, originPos, Vec2.zero, -casterSurfaceNormal * (Fix)9.5);
                    TryAttachSlimeToSurface(targetSlime, casterFloor, originPos);
                }
                else
                {
                    VfxHelper.TeleportSlime(targetSlime, originPos, Vec2.zero, casterVel);
                }

                // The achievement is only reported when the swapped slime belongs to another
                // player.
                if (targetSlime.GetPlayerId() != casterId)
                    ModAchievementsPack2.NotifyBoogieSwap(casterId, targetSlime.GetPlayerId());
            }
            else
            {
                // A non-slime target just takes the caster's old position and velocity.
                VfxHelper.SetObjectPositionAndVelocity(bestTarget, originPos, casterVel);
            }

            // Purple accent VFX.
            Color accent = new Color(0.75f, 0.25f, 1f, 1f);
            Color core   = new Color(1f, 0.96f, 1f, 1f);
            // Every effect is spawned once at each endpoint, so both ends of the swap look the
            // same.
            SpawnGlowDisc(originPos, 3.2f, 0.30f, core, new Color(0.75f, 0.25f, 1f, 0f), 0.28, true, false, 34);
            SpawnGlowDisc(slimeTargetPos, 3.2f, 0.30f, core, new Color(0.75f, 0.25f, 1f, 0f), 0.28, true, false, 34);
            SpawnRingPulse(originPos, 0.7f, 4.4f, accent, 0.3, false, 35);
            SpawnRingPulse(slimeTargetPos, 0.7f, 4.4f, accent, 0.3, false, 35);
            SpawnSparkBurst(originPos, 10, 4f, 11f, 0.55f, core, accent, 0.32, false);
            SpawnSparkBurst(slimeTargetPos, 10, 4f, 11f, 0.55f, core, accent, 0.32, false);
            // Both arcs use curveDir 1 but run in opposite directions. This flips the
            // perpendicular, so they bow to opposite sides and together outline a lens between the
            // two points.
            SpawnSwapArc(originPos, slimeTargetPos, 1f, accent);
            SpawnSwapArc(slimeTargetPos, originPos, 1f, core);
            ModAssets.PlaySound(ModAssets.SfxBoogieClap, new Vector3((float)slimeTargetPos.x, (float)slimeTargetPos.y, 0f), 1f);
        }

        /// <summary>Attaches the slime to the surface after the Boogie swap (snaps onto the platform).</summary>
        private static void TryAttachSlimeToSurface(SlimeController sc, StickyRoundedRectangle plat, Vec2 pos)
        {
            // The method only works if the PhysicsAttachGroundMethod reflection lookup succeeded
            // and the slime has a PlayerPhysics component.
            if (sc == null || plat == null || PhysicsAttachGroundMethod == null) return;
            PlayerPhysics phys = sc.GetComponent<PlayerPhysics>();
            if (phys == null) return;
            try
            {
                // Two signatures are accepted: (StickyRoundedRectangle, position) or
                // (StickyRoundedRectangle). Any other signature is ignored, and invocation errors
                // are swallowed, so the slime then just keeps its teleport velocity.
                ParameterInfo[] ps = PhysicsAttachGroundMethod.GetParameters();
                if (ps.Length == 2 && ps[0].ParameterType == typeof(StickyRoundedRectangle))
                    PhysicsAttachGroundMethod.Invoke(phys, new object[] { plat, pos });
                else if (ps.Length == 1 && ps[0].ParameterType == typeof(StickyRoundedRectangle))
                    PhysicsAttachGroundMethod.Invoke(phys, new object[] { plat });
            }
            catch { }
        }

        private void SpawnSwapArc(Vec2 from, Vec2 to, float curveDir, Color color)
        {
            // The loop writes positions 0 to 15, so the line has to be created with 16 points.
            LineRenderer line = VfxHelper.CreateLineVisual("BoogieSwapArc", 0.38f, color, 33, 16);
            Vector3 a = new Vector3((float)from.x, (float)from.y, -1f);
            Vector3 b = new Vector3((float)to.x, (float)to.y, -1f);
            Vector3 dir = b - a;
            // When from equals to, dir is zero and normalizes to zero, so every point collapses
            // onto one spot.
            Vector3 perp = new Vector3(-dir.y, dir.x, 0f).normalized;
            // The bow height is 24% of the distance, clamped to 1.4 to 5 units. A 10-unit swap
            // bows 2.4, a 2-unit swap is raised to 1.4, and a 30-unit swap is capped at 5.
            float curvature = Mathf.Clamp(dir.magnitude * 0.24f, 1.4f, 5f) * curveDir;
            for (int i = 0; i < 16; i++)
            {
                float t = i / 15f;
                // sin(t·π) is 0 at both ends and largest at the midpoint, so the arc starts and
                // ends exactly on the two positions.
                Vector3 p = Vector3.Lerp(a, b, t) + perp * (Mathf.Sin(t * Mathf.PI) * curvature);
                line.SetPosition(i, p);
            }
            Color endColor = color; endColor.a = 0f;
            // The arc is added as a timed VFX. Over 0.30 seconds it fades to transparent and its
            // width or scale shrinks from 0.42 to 0.02.
            _vfxs.Add(new TimedVfx { Go = line.gameObject, Lr = line, Duration = (Fix)0.30, StartScale = 0.42f, EndScale = 0.02f, StartColor = color, EndColor = endColor });
        }

        public void CastKamikaze(PlayerInfo info)
        {
            // Only one Kamikaze charge per player can be active; a repeat cast while charging is
            // ignored.
            for (int i = 0; i < _kamikazes.Count; i++)
                if (_kamikazes[i].CasterId == info.playerId) return;

            SlimeController sc = VfxHelper.FindSlimeByPlayerId(info.playerId);
            Player boplPlayer = PlayerHandler.Get()?.GetPlayer(info.playerId);
            if (sc == null || boplPlayer == null) return;

            SpriteRenderer playerSr = sc.GetPlayerSprite();
            // The original tint and scale are saved so the release can restore them. White is used
            // when the player has no sprite.
            Color original = playerSr != null ? playerSr.color : Color.white;

            SpriteRenderer aura = VfxHelper.CreateCircleVisual("KamikazeRing", sc.body.position, 2.0f, new Color(1f, 0.22f, 0.08f, 0.55f), 24, true, false);
            SpriteRenderer core = VfxHelper.CreateCircleVisual("KamikazeCore", sc.body.position, 1.5f, new Color(1f, 0.50f, 0.10f, 0.45f), 25, false, true);

            // The sound key has to match the keys given to StopManagedSound in UpdateKamikazes, or
            // the charge sound keeps playing.
            ModAssets.PlayManagedSound(
                "kamikaze_" + info.playerId,
                ModAssets.SfxKamikazeCharge,
                1f, false);

            _kamikazes.Add(new KamikazeState
            {
                CasterId = info.playerId,
                ButtonIndex = info.AbilityButtonUsedIndex012,
                AimDir = VfxHelper.GetSafeAimVector(boplPlayer, info),
                ChargeTime = Fix.Zero,
                OriginalScale = boplPlayer.Scale,
                OriginalColor = original,
                AuraRing = aura,
                CoreGlow = core
            });
        }

        /// <summary>
        /// Each entry advances with its caster's dt and is skipped while that dt is zero or
        /// negative. If the slime or player disappears, the sound, aura and core are removed
        /// without any blast.
        /// </summary>
        private void UpdateKamikazes(Fix rawDt)
        {
            // Kamikaze has a full 2.5s charge; releasing earlier shortens the explosion.
            Fix chargeDuration = (Fix)2.5;

            for (int i = _kamikazes.Count - 1; i >= 0; i--)
            {
                KamikazeState st = _kamikazes[i];
                Fix dt = GetPlayerDt(st.CasterId, rawDt);
                if (dt <= Fix.Zero) continue;

                SlimeController sc = VfxHelper.FindSlimeByPlayerId(st.CasterId);
                Player boplPlayer = PlayerHandler.Get()?.GetPlayer(st.CasterId);
                if (sc == null || boplPlayer == null)
                {
                    ModAssets.StopManagedSound("kamikaze_" + st.CasterId);
                    DestroySafe(st.AuraRing?.gameObject);
                    DestroySafe(st.CoreGlow?.gameObject);
                    _kamikazes.RemoveAt(i);
                    continue;
                }

                st.ChargeTime += dt;
                // The charge runs from 0 to 1 over 2.5 seconds, so after 1.25 seconds charge01 is
                // 0.5.
                Fix charge01 = Fix.Clamp01(st.ChargeTime / chargeDuration);
                float charge01f = (float)charge01;

                // Smooth aim toward the crosshair.
                Vec2 aim = boplPlayer.AimVector();
                if (Vec2.SqrMagnitude(aim) > (Fix)0.01)
                {
                    // Aim is smoothed with a blend factor of dt·10. At dt = 1/60 that is about
                    // 0.17 per step, so the direction turns most of the way toward the crosshair
                    // in roughly a tenth of a second. Near-zero aims or blends keep the previous
                    // direction.
                    Vec2 newAim = Vec2.Lerp(st.AimDir, Vec2.NormalizedSafe(aim), Fix.Clamp01(dt * (Fix)10.0));
                    if (Vec2.SqrMagnitude(newAim) > (Fix)0.001)
                        st.AimDir = Vec2.NormalizedSafe(newAim);
                }

                // Launch: push in the aim direction, stronger as the charge grows.
                if (sc.body != null)
                {
                    PlayerPhysics casterPhys = sc.GetComponent<PlayerPhysics>();
                    // The player only leaves the ground when aiming upward (y above 0.25); flatter
                    // aims keep a grounded slime grounded.
                    if (casterPhys != null && casterPhys.IsGrounded() && st.AimDir.y > (Fix)0.25) casterPhys.UnGround(true, false);
                    // Launch speed grows from 11 to 26 with charge, so at charge 0.5 it is 18.5.
                    // External velocity moves toward that speed by dt·12 each step instead of
                    // being set directly.
                    Fix aimSpeed = Fix.Lerp((Fix)11.0, (Fix)26.0, charge01);
                    Vec2 aimVelocity = st.AimDir * aimSpeed;
                    sc.body.externalVelocity = Vec2.Lerp(sc.body.externalVelocity, aimVelocity, Fix.Clamp01(dt * (Fix)12.0));
                }

                // Enlargement.
                boplPlayer.Scale = st.OriginalScale * (Fix.One + charge01 * (Fix)0.80);
                sc.playerPhysics?.UpdateScale();

                // Red flash growing in intensity.
                SpriteRenderer sr = sc.GetPlayerSprite();
                if (sr != null)
                {
                    // The flash frequency rises from 10 to 34 radians per second as charge builds,
                    // and its strength is also scaled by charge.
                    float flash = Mathf.Abs(Mathf.Sin(((float)st.ChargeTime) * (10f + charge01f * 24f)));
                    Color flashColor = Color.Lerp(new Color(1f, 0.15f, 0.08f, 1f), new Color(1f, 0.95f, 0.65f, 1f), flash * charge01f);
                    // The tint reaches full strength once charge01 reaches about 0.714 (1/1.4).
                    sr.color = Color.Lerp(st.OriginalColor, flashColor, Mathf.Clamp01(charge01f * 1.4f));
                }

                // Blast size follows the player's size; larger players get a boosted blast.
                Fix sizeMul = st.OriginalScale;
                // A starting scale below 0.4 counts as 0.4. Above 1, the extra size counts 1.45
                // times, and the result is capped at 3.2. For example, scale 1.5 gives 1 +
                // 0.5·1.45 = 1.725, and scale 3 gives 3.9, which is capped to 3.2.
                if (sizeMul < (Fix)0.4) sizeMul = (Fix)0.4;
                Fix growth = sizeMul > Fix.One ? Fix.One + (sizeMul - Fix.One) * (Fix)1.45 : sizeMul;
                if (growth > (Fix)3.2) growth = (Fix)3.2;
                // The blast radius is 4 to 24 times growth. A full charge at normal size gives
                // radius 24, and an instant release gives 4.
                Fix explosionRadius = Fix.Lerp((Fix)4.0, (Fix)24.0, charge01) * growth;

                // Aura and core in growing charge.
                Vector3 auraPos = new Vector3((float)sc.body.position.x, (float)sc.body.position.y, -1f);
                if (st.AuraRing != null)
                {
                    st.AuraRing.transform.position = auraPos;
                    // The aura's scale is set to the blast diameter, so it grows along with the
                    // radius the blast will use.
                    float auraScale = (float)explosionRadius * 2f;
                    st.AuraRing.transform.localScale = new Vector3(auraScale, auraScale, 1f);
                    st.AuraRing.color = new Color(1f, Mathf.Lerp(0.35f, 0.08f, charge01f), 0.05f, 0.35f + charge01f * 0.45f);
                }
                if (st.CoreGlow != null)
                {
                    st.CoreGlow.transform.position = auraPos;
                    float coreScale = (2f + charge01f * 5.5f) * (float)growth;
                    st.CoreGlow.transform.localScale = new Vector3(coreScale, coreScale, 1f);
                    st.CoreGlow.color = Color.Lerp(new Color(1f, 0.40f, 0.05f, 0.4f), new Color(1f, 0.95f, 0.55f, 0.9f), charge01f);
                }

                // Fire and electricity around the slime.
                st.SparkTick++;
                if (st.SparkTick % 3 == 0)
                {
                    float a = Random.Range(0f, (float)(Math.PI * 2.0));
                    Vector3 vel = new Vector3(Mathf.Cos(a) * (4f + charge01f * 7f), Mathf.Sin(a) * (4f + charge01f * 7f), 0f);
                    SpawnParticle(sc.body.position, vel, 0.45f + charge01f * 0.35f, 0.08f,
                        new Color(1f, 0.90f, 0.30f, 1f), new Color(1f, 0.15f, 0.02f, 0f), 0.32, 0.92f, true, false, 33);
                }

                // Detonate early when an enemy is very close.
                bool nearbyEnemyForImplode = false;
                // After 0.28 seconds of charge, any other player's live slime within 2.25 units in
                // the same dimension sets off the blast at once. The caster itself is excluded.
                if (st.ChargeTime >= (Fix)0.28 && sc.body != null)
                {
                    var aliveForImplode = VfxHelper.GetAliveSlimes();
                    Vec2 implodePos = sc.body.position;
                    for (int gi = 0; gi < aliveForImplode.Count; gi++)
                    {
                        SlimeController other = aliveForImplode[gi];
                        if (other == null) continue;
                        int oid = other.GetPlayerId();
                        if (oid == st.CasterId || !DimensionIsolation.AreInSameDimension(st.CasterId, oid)) continue;
                        if (Vec2.Distance(implodePos, VfxHelper.GetSlimePosition(other)) <= (Fix)2.25)
                        {
                            nearbyEnemyForImplode = true;
                            break;
                        }
                    }
                }

                // Release the key, finish the charge, or fire early when an enemy is close.
                bool releaseNow = !boplPlayer.AbilityButtonIsDown(st.ButtonIndex)
                                  || st.ChargeTime >= chargeDuration
                                  || nearbyEnemyForImplode;
                if (releaseNow)
                {
                    // The blast position is read before cleanup, and the state is removed before
                    // the blast, so one explosion happens per charge.
                    Vec2 explosionPos = sc.body.position;

                    boplPlayer.Scale = st.OriginalScale;
                    if (sr != null) sr.color = st.OriginalColor;
                    ModAssets.StopManagedSound("kamikaze_" + st.CasterId);

                    DestroySafe(st.AuraRing?.gameObject);
                    DestroySafe(st.CoreGlow?.gameObject);
                    _kamikazes.RemoveAt(i);

                    // The number of fire particles is 24 times growth, clamped to 18–48. Growth 1
                    // gives 24, growth 0.4 is raised to 18, and growth 3.2 (76.8) is capped at 48.
                    int fireParts = Mathf.Clamp((int)(24f * (float)growth), 18, 48);
                    SpawnBigExplosionVfx(explosionPos, (float)explosionRadius, new Color(1f, 0.45f, 0.05f, 0.92f), new Color(1f, 0.14f, 0.02f, 0.95f), fireParts);
                    AudioManager.Get()?.Play("explosion");

                    // The radial blast runs between BeginBatchKill and EndBatchKill. Kills it
                    // causes are grouped under "kamikaze" for this caster, and the finally block
                    // ends the batch even if the blast throws. The push strength is 58 times
                    // growth.
                    ModAchievements.BeginBatchKill("kamikaze", st.CasterId);
                    try
                    {
                        // Radial blast; its strength scales with the blast size.
                        VfxHelper.ApplyRadialBlast(explosionPos, explosionRadius, (Fix)58.0 * growth, st.CasterId, true, true, true, CauseOfDeath.StrongExplosion);
                    }
                    finally
                    {
                        ModAchievements.EndBatchKill();
                    }
                }
            }
        }


        public void CastMeteorite(PlayerInfo info)
        {
            // Only one meteor cast per player can be active, and the caster must be alive and on
            // the ground, or the cast does nothing.
            for (int i = 0; i < _meteorCasts.Count; i++)
                if (_meteorCasts[i].CasterId == info.playerId) return;

            SlimeController sc = VfxHelper.FindSlimeByPlayerId(info.playerId);
            Player boplPlayer = PlayerHandler.Get()?.GetPlayer(info.playerId);
            if (!VfxHelper.IsSlimeValidAndAlive(sc) || boplPlayer == null || sc.body == null) return;

            PlayerPhysics phys = sc.GetComponent<PlayerPhysics>();
            if (phys == null || !phys.IsGrounded()) return;

            Vec2 casterPos = sc.body.position;
            Vec2 aim = VfxHelper.GetSafeAimVector(boplPlayer, info);
            // The target is found by raycasts along the aim direction. The sky spawn point is then
            // placed above and to the side of it.
            Vec2 targetPos = ResolveMeteorTarget(casterPos, aim);
            Vec2 skySpawn = ComputeMeteorSkySpawn(casterPos, targetPos);

            // Planning target (red circle at the target point), caster reference and trajectory line — visual only.
            SpriteRenderer ring = VfxHelper.CreateCircleVisual("MeteorGroundMark", targetPos, 4.4f, new Color(1f, 0.22f, 0.08f, 0.85f), 26, true, false);
            SpriteRenderer fill = VfxHelper.CreateCircleVisual("MeteorCasterCharge", casterPos, 2.4f, new Color(1f, 0.10f, 0.08f, 0.45f), 25, false, true);
            LineRenderer crossA = VfxHelper.CreateLineVisual("MeteorDirShaft", 0.34f, new Color(1f, 0.22f, 0.10f, 0.9f), 27, 2);
            LineRenderer crossB = VfxHelper.CreateLineVisual("MeteorDirHead", 0.34f, new Color(1f, 0.30f, 0.12f, 0.95f), 28, 3);
            LineRenderer rollHint = VfxHelper.CreateLineVisual("MeteorRollHint", 0.22f, new Color(1f, 0.55f, 0.16f, 0.72f), 27, 2);
            // The roll hint is parented to the ground ring and keeps its world position, so moving
            // or destroying the ring carries the hint with it.
            if (ring != null && rollHint != null) rollHint.transform.SetParent(ring.transform, true);

            // Index of the Meteorite slot in the kit (resolved at cast time).
            int meteorSlot = FindMeteorSlotIndex(sc, info.AbilityButtonUsedIndex012);

            // The slot index comes from FindMeteorSlotIndex. If no MeteoriteAbility is found, the
            // button index is used as the slot.
            _meteorCasts.Add(new MeteorCastState
            {
                CasterId = info.playerId,
                ButtonIndex = info.AbilityButtonUsedIndex012,
                SlotIndex = meteorSlot,
                Elapsed = Fix.Zero,
                AnchorPos = casterPos,
                TargetPos = targetPos,
                SkySpawnPos = skySpawn,
                ReadyTriggered = false,
                ParticleTick = 0,
                OuterRing = ring,
                FillDisc = fill,
                CrossA = crossA,
                CrossB = crossB,
                RollHint = rollHint
            });
        }

        /// <summary>
        /// The slime's ability list is read through a reflection field, and the index of the first
        /// MeteoriteAbility is returned. If the field or list is missing, the fallback is returned.
        /// </summary>
        private static int FindMeteorSlotIndex(SlimeController sc, int fallback)
        {
            if (sc != null && MeteorSlimeAbilitiesField != null)
            {
                var abilities = MeteorSlimeAbilitiesField.GetValue(sc) as List<AbilityMonoBehaviour>;
                if (abilities != null)
                {
                    for (int i = 0; i < abilities.Count; i++)
                        if (abilities[i] is MeteoriteAbility) return i;
                }
            }
            return fallback;
        }

        /// <summary>
        /// The cooldown is written in two places, each checked separately: the ability's runtime
        /// cooldown is set to 14, and the matching entry of the reflected timer array is set to
        /// zero. Each write only happens when its field resolves and slotIndex is within bounds.
        /// </summary>
        private static void ApplyFullMeteorCooldown(SlimeController sc, int slotIndex)
        {
            if (sc == null || slotIndex < 0) return;

            if (MeteorSlimeAbilitiesField?.GetValue(sc) is List<AbilityMonoBehaviour> abilities && slotIndex < abilities.Count)
            {
                if (abilities[slotIndex] is MeteoriteAbility meteor)
                    meteor.SetRuntimeCooldown((Fix)14.0);
            }

            if (MeteorCooldownTimersField?.GetValue(sc) is Fix[] timers && slotIndex < timers.Length)
                timers[slotIndex] = Fix.Zero;
        }

        // Resets the Meteorite cooldown to ~0 so it can be re-cast immediately.
        private static void ResetMeteorCooldownImmediate(SlimeController sc, int slotIndex)
        {
            // This works the same way as ApplyFullMeteorCooldown but with the opposite values: a
            // runtime cooldown of 0.08 and a timer of 999.
            if (sc == null || slotIndex < 0) return;

            if (MeteorSlimeAbilitiesField?.GetValue(sc) is List<AbilityMonoBehaviour> abilities && slotIndex < abilities.Count)
            {
                if (abilities[slotIndex] is MeteoriteAbility meteor)
                    meteor.SetRuntimeCooldown((Fix)0.08);
            }

            if (MeteorCooldownTimersField?.GetValue(sc) is Fix[] timers && slotIndex < timers.Length)
                timers[slotIndex] = (Fix)999.0;
        }

        /// <summary>
        /// The target is chosen in three tiers. First, a 70-unit ray starts 1.2 units along the aim
        /// so it does not hit from the caster's own position. If that misses, a 65-unit downward
        /// ray is cast from 22 units along the aim and 12 units up. If both miss, the point 24
        /// units along the aim is used. For example, from (0,0) aiming (1,0), the fallbacks are a
        /// drop from (22,12) and then (24,0).
        /// </summary>
        private static Vec2 ResolveMeteorTarget(Vec2 origin, Vec2 dir)
        {
            DetPhysics phys = DetPhysics.Get();
            if (phys != null)
            {
                Vec2 start = origin + dir * (Fix)1.2;
                RaycastInformation hit = phys.RaycastToClosestRoundedRect(start, dir, (Fix)70.0);
                if (hit.HitSomething())
                    return hit.nearPos;

                Vec2 down = origin + dir * (Fix)22.0 + new Vec2(Fix.Zero, (Fix)12.0);
                RaycastInformation floor = phys.RaycastToClosestRoundedRect(down, -Vec2.up, (Fix)65.0);
                if (floor.HitSomething())
                    return floor.nearPos;
            }

            return origin + dir * (Fix)24.0;
        }

        /// <summary>
        /// The spawn point is always 26 units above the target. It is shifted 13 units back toward
        /// the caster's side, or 11 units left when the target is within 1.5 units horizontally.
        /// For example, caster x=0 and target x=10 give spawn x=-3.
        /// </summary>
        private static Vec2 ComputeMeteorSkySpawn(Vec2 casterPos, Vec2 targetPos)
        {
            Fix side;
            if (targetPos.x - casterPos.x > (Fix)1.5) side = (Fix)(-13.0);
            else if (targetPos.x - casterPos.x < (Fix)(-1.5)) side = (Fix)13.0;
            else side = (Fix)(-11.0);
            return targetPos + new Vec2(side, (Fix)26.0);
        }

        private static Sprite GetMeteoriteRockSprite()
        {
            // The 128×128 texture is built once and cached in _meteorBoulderSprite. Creating the
            // sprite with 128 pixels per unit makes it one world unit wide.
            if (_meteorBoulderSprite != null) return _meteorBoulderSprite;

            const int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            // With half = 63.5, nx and ny run from -1 to 1 across the texture, so every radius
            // below is in normalized units.
            float half = (size - 1) * 0.5f;

            // Each crater is stored as (center x, center y, radius), all in normalized units.
            Vector3[] craters =
            {
                new Vector3(-0.34f, 0.26f, 0.22f),
                new Vector3( 0.30f, 0.18f, 0.18f),
                new Vector3(-0.14f, -0.34f, 0.24f),
                new Vector3( 0.36f, -0.26f, 0.16f),
                new Vector3( 0.04f, 0.46f, 0.14f)
            };

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - half) / half;
                    float ny = (y - half) / half;
                    float radius = UnityEngine.Mathf.Sqrt(nx * nx + ny * ny);
                    float angle = UnityEngine.Mathf.Atan2(ny, nx);

                    // Irregular silhouette instead of a perfect circle
                    float irregular = 0.90f
                        + 0.035f * UnityEngine.Mathf.Sin(angle * 7f)
                        + 0.022f * UnityEngine.Mathf.Cos(angle * 11f + 0.8f);

                    // The outline radius wobbles around 0.90 by up to about ±0.057. Pixels more
                    // than 0.03 beyond it are cleared. Alpha drops linearly over a 0.04 band, from
                    // 1 at 0.01 inside the outline to 0 at 0.03 outside it.
                    if (radius > irregular + 0.03f)
                    {
                        texture.SetPixel(x, y, Color.clear);
                        continue;
                    }

                    // Antialiasing on the edge
                    float alphaFalloff = UnityEngine.Mathf.Clamp01((irregular + 0.03f - radius) / 0.04f);

                    // Simulated lighting (top-left)
                    float lightValue = UnityEngine.Mathf.Clamp01(0.60f - nx * 0.24f + ny * 0.28f - radius * 0.26f);
                    // A sine–cosine product adds up to ±0.08 of shading variation, so the lit
                    // surface is not smooth.
                    float noise = 0.08f * UnityEngine.Mathf.Sin(nx * 19f + ny * 13f) * UnityEngine.Mathf.Cos(ny * 23f - nx * 7f);
                    float shaded = UnityEngine.Mathf.Clamp01(lightValue + noise);

                    // Each channel has a small constant added, so even fully shadowed pixels stay
                    // a dark reddish brown rather than black.
                    Color rock = new Color(
                        0.26f * shaded + 0.07f,
                        0.14f * shaded + 0.04f,
                        0.11f * shaded + 0.03f,
                        alphaFalloff
                    );

                    // Craters: darker and with a slight red rim glow
                    for (int c = 0; c < craters.Length; c++)
                    {
                        // The distance is divided by the crater's radius. Inside (below 1) the
                        // pixel is darkened by up to 45% at the center; between 1 and 1.18 a rim
                        // brightens toward red, with red gaining up to about 0.2.
                        float dist = UnityEngine.Vector2.Distance(new UnityEngine.Vector2(nx, ny), new UnityEngine.Vector2(craters[c].x, craters[c].y)) / craters[c].z;
                        if (dist < 1f)
                        {
                            float crater = (1f - dist) * 0.45f;
                            rock.r *= 1f - crater;
                            rock.g *= 1f - crater;
                            rock.b *= 1f - crater;
                        }
                        else if (dist < 1.18f)
                        {
                            float rim = (1.18f - dist) / 0.18f * 0.18f;
                            rock.r = UnityEngine.Mathf.Clamp01(rock.r + rim * 1.1f);
                            rock.g = UnityEngine.Mathf.Clamp01(rock.g + rim * 0.6f);
                            rock.b = UnityEngine.Mathf.Clamp01(rock.b + rim * 0.4f);
                        }
                    }

                    // Magma cracks - flowing organic lines toward the red edge
                    float cr1 = UnityEngine.Mathf.Abs(ny - 0.38f * UnityEngine.Mathf.Sin(nx * 4.5f) - 0.12f * nx);
                    float cr2 = UnityEngine.Mathf.Abs(nx + 0.35f * UnityEngine.Mathf.Sin(ny * 5.2f) + 0.18f * ny);
                    float cr3 = UnityEngine.Mathf.Abs((nx - ny) * 0.7f + 0.16f * UnityEngine.Mathf.Cos((nx + ny) * 6f));
                    // Each of the three curves gives 1 on the line itself, fading to 0 at a
                    // distance of 0.055. The fade factor is clamped to 1 at the center and drops
                    // to 0.2 at radius 1, so the cracks dim toward the edge.
                    float crackMask = UnityEngine.Mathf.Clamp01(1f - UnityEngine.Mathf.Min(cr1, UnityEngine.Mathf.Min(cr2, cr3)) / 0.055f);
                    crackMask *= UnityEngine.Mathf.Clamp01(1.05f - radius * 0.85f);

                    // Only noticeable cracks are blended, from deep red to yellow as the mask
                    // rises.
                    if (crackMask > 0.02f)
                    {
                        Color hot = UnityEngine.Color.Lerp(new Color(1f, 0.24f, 0.02f, alphaFalloff), new Color(1f, 0.86f, 0.28f, alphaFalloff), crackMask);
                        rock = UnityEngine.Color.Lerp(rock, hot, crackMask * 0.92f);
                    }

                    // Red energy halo on the outer contour
                    if (radius > irregular - 0.07f)
                    {
                        // A band 0.07 wide inside the outline blends up to 55% toward orange-red.
                        // A thinner 0.03 band is then darkened heavily, leaving a burnt line just
                        // inside the glow.
                        float halo = UnityEngine.Mathf.Clamp01((radius - (irregular - 0.07f)) / 0.07f);
                        rock = UnityEngine.Color.Lerp(rock, new Color(0.95f, 0.30f, 0.04f, alphaFalloff), halo * 0.55f);
                    }

                    // Inner dark burnt rim
                    if (radius > irregular - 0.03f)
                        rock = UnityEngine.Color.Lerp(rock, new Color(0.10f, 0.03f, 0.02f, alphaFalloff), 0.72f);

                    // Alpha is set back to the edge falloff after all the blends, so the
                    // antialiased outline is kept whatever the color steps did.
                    rock.a = alphaFalloff;
                    texture.SetPixel(x, y, rock);
                }
            }

            // Apply uploads the SetPixel writes to the GPU. Without it the sprite would show the
            // texture's initial contents.
            texture.Apply();
            _meteorBoulderSprite = Sprite.Create(texture, new UnityEngine.Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            return _meteorBoulderSprite;
        }
    }
}
