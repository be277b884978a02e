/*
 * Runs two abilities: a charged meteor strike and the target selection for a life-link channel.
 * Each tick, UpdateMeteorites first advances every pending cast in _meteorCasts. It pins the
 * caster in place, checks for ground, charges, steers the aim, redraws the markers and, on
 * release, either refunds the cooldown or turns the cast into a FallingMeteor. A second loop over
 * _meteors moves each rock with gravity, collision and bouncing, and applies slams, kills and
 * pushes until the rock reaches water or expires. For life control, GetValidLifeControlTargets
 * filters nearby slimes and PickLifeControlByAim scores them. CastLifeControl starts a hold
 * session, and OnLifeControlHoldTick redraws its visuals each tick for the local caster only.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BoplAnimePack.Abilities
{
    public partial class AnimePackManager : MonoUpdatable
    {
        /// <summary>
        /// Destroys the five marker visuals of a cast; the null-conditional hands DestroySafe a
        /// null for any visual that was never created. Every removal from _meteorCasts below calls
        /// this first, so no marker is left in the scene.
        /// </summary>
        private void CleanupMeteorCast(MeteorCastState m)
        {
            DestroySafe(m.OuterRing?.gameObject);
            DestroySafe(m.FillDisc?.gameObject);
            DestroySafe(m.CrossA?.gameObject);
            DestroySafe(m.CrossB?.gameObject);
            DestroySafe(m.RollHint?.gameObject);
        }

        /// <summary>
        /// Both loops use each caster's own dt from GetPlayerDt, so a slowed or frozen player's
        /// cast and meteor slow or freeze with them.
        /// </summary>
        private void UpdateMeteorites(BoplFixedMath.Fix rawDt)
        {
            // Both limits are compared against Elapsed, which sums the per-player dt, so they are
            // in that scaled time: charged after 1, forced release at 4.5.
            var chargeTime = BoplFixedMath.Fix.One;
            var holdTime = (BoplFixedMath.Fix)4.5;

            // Walks backwards so RemoveAt(i) never shifts an entry that has not been visited yet.
            for (var i = _meteorCasts.Count - 1; i >= 0; i--)
            {
                var meteorCast = _meteorCasts[i];
                var dt = GetPlayerDt(meteorCast.CasterId, rawDt);
                // When the caster's dt is zero or below, nothing advances, not even the release
                // check, so the cast just waits.
                if (dt <= BoplFixedMath.Fix.Zero) continue;

                var slime = VfxHelper.FindSlimeByPlayerId(meteorCast.CasterId);
                var caster = PlayerHandler.Get()?.GetPlayer(meteorCast.CasterId);
                // A dead or missing caster drops the cast without touching the cooldown: neither
                // the reset nor the full cooldown is applied.
                if (!VfxHelper.IsSlimeValidAndAlive(slime) || caster == null || slime.body == null)
                {
                    CleanupMeteorCast(meteorCast);
                    _meteorCasts.RemoveAt(i);
                    continue;
                }

                // The caster is teleported back to the anchor and both velocities are zeroed every
                // tick, holding them still for the whole charge.
                VfxHelper.TeleportSlime(slime, meteorCast.AnchorPos, Vec2.zero, Vec2.zero);
                slime.body.selfImposedVelocity = Vec2.zero;
                slime.body.externalVelocity = Vec2.zero;

                var physics = DetPhysics.Get();
                if (physics != null)
                {
                    // Casts straight down 2.6 units from the anchor. With no ground below, the
                    // cast is cancelled and its cooldown is reset at once. If DetPhysics is
                    // missing, this check is skipped.
                    var chargeGround = physics.RaycastToClosestRoundedRect(
                        meteorCast.AnchorPos,
                        -Vec2.up,
                        (BoplFixedMath.Fix)2.6);
                    if (!chargeGround.HitSomething())
                    {
                        ResetMeteorCooldownImmediate(slime, meteorCast.SlotIndex);
                        CleanupMeteorCast(meteorCast);
                        _meteorCasts.RemoveAt(i);
                        continue;
                    }
                }

                meteorCast.Elapsed += dt;
                var isReady = meteorCast.Elapsed >= chargeTime;
                // Charge fraction for the visuals. For example, Elapsed 0.5 gives t = 0.5, and any
                // Elapsed past 1 clamps to t = 1.
                var t = Mathf.Clamp01((float)(meteorCast.Elapsed / chargeTime));

                // ReadyTriggered makes the ready pulse and sparks fire only on the first charged
                // tick.
                if (isReady && !meteorCast.ReadyTriggered)
                {
                    meteorCast.ReadyTriggered = true;
                    SpawnRingPulse(meteorCast.AnchorPos, 1.2f, 4.2f,
                        new Color(1f, 0.28f, 0.08f, 0.95f), 0.26, false, 30);
                    SpawnSparkBurst(
                        meteorCast.AnchorPos,
                        10,
                        3f,
                        8f,
                        0.55f,
                        new Color(1f, 0.18f, 0.06f, 1f),
                        new Color(1f, 0.72f, 0.15f, 1f),
                        0.28);
                }

                meteorCast.ParticleTick++;
                // An ember spawns every second tick on an ellipse around the anchor (radius 0.7 to
                // 2.3, height squashed to 0.75). Its horizontal speed points back toward the
                // centre and its vertical speed is upward.
                if (meteorCast.ParticleTick % 2 == 0)
                {
                    var emberAngle = Random.Range(0f, Mathf.PI * 2f);
                    var radius = Random.Range(0.7f, 2.3f);
                    var spawnPos = meteorCast.AnchorPos + new Vec2(
                        (BoplFixedMath.Fix)(Mathf.Cos(emberAngle) * radius),
                        (BoplFixedMath.Fix)(Mathf.Sin(emberAngle) * radius * 0.75f));
                    var vel = new Vector3(-Mathf.Cos(emberAngle) * 1.4f,
                        Random.Range(2.8f, 6.2f), 0f);
                    var c0 = isReady
                        ? new Color(1f, 0.34f, 0.08f, 0.96f)
                        : new Color(1f, 0.08f, 0.06f, 0.92f);
                    var c1 = new Color(0.45f, 0.02f, 0.02f, 0f);
                    SpawnParticle(spawnPos, vel, Random.Range(0.55f, 1.05f), 0.12f,
                        c0, c1, 0.36, 0.95f, true, false, 31);
                }

                var aimDir = caster.AimVector();
                // The target moves only while the aim length exceeds 0.1 (squared 0.01); a neutral
                // stick keeps the last target.
                if (Vec2.SqrMagnitude(aimDir) > (BoplFixedMath.Fix)0.01)
                {
                    var normAim = Vec2.NormalizedSafe(aimDir);
                    var resolvedTarget = ResolveMeteorTarget(meteorCast.AnchorPos, normAim);
                    // Moves 32% of the way to the new target each tick as smoothing. From 0 toward
                    // 10 that gives 3.2, then 5.376, and so on. The sky spawn point is then
                    // recomputed from the smoothed target.
                    meteorCast.TargetPos = Vec2.Lerp(meteorCast.TargetPos, resolvedTarget,
                        (BoplFixedMath.Fix)0.32);
                    meteorCast.SkySpawnPos = ComputeMeteorSkySpawn(meteorCast.AnchorPos, meteorCast.TargetPos);
                }

                var targetV3 = new Vector3((float)meteorCast.TargetPos.x,
                    (float)meteorCast.TargetPos.y, -1f);
                var anchorV3 = new Vector3((float)meteorCast.AnchorPos.x,
                    (float)meteorCast.AnchorPos.y, -1f);
                // The marker direction runs from the sky spawn point to the target, so the arrow
                // shows the meteor's path rather than the raw aim. perpV3 is that direction turned
                // 90° counter-clockwise.
                var dir = Vec2.NormalizedSafe(meteorCast.TargetPos - meteorCast.SkySpawnPos);
                var dirV3 = new Vector3((float)dir.x, (float)dir.y, 0f);
                var perpV3 = new Vector3(-dirV3.y, dirV3.x, 0f);
                // Until charged, the colour blends from dim red to orange with t; once charged, it
                // switches to a fixed bright orange.
                var markerColor = isReady
                    ? new Color(1f, 0.56f, 0.1f, 0.96f)
                    : Color.Lerp(new Color(0.85f, 0.1f, 0.08f, 0.65f),
                        new Color(1f, 0.28f, 0.08f, 0.92f), t);

                // Ring marker at impact point.
                if (meteorCast.OuterRing != null)
                {
                    meteorCast.OuterRing.transform.position = targetV3;
                    // The ring grows from 2.8 to 5.2 over the charge, plus a ±0.25 sine wobble at
                    // 12 rad/s.
                    var targetRingScale = Mathf.Lerp(2.8f, 5.2f, t) + Mathf.Sin((float)meteorCast.Elapsed * 12f) * 0.25f;
                    meteorCast.OuterRing.transform.localScale = new Vector3(targetRingScale, targetRingScale, 1f);
                    meteorCast.OuterRing.color = markerColor;
                }

                // Filled circle marker at the caster.
                if (meteorCast.FillDisc != null)
                {
                    meteorCast.FillDisc.transform.position = anchorV3;
                    var fillScale = Mathf.Lerp(1.6f, 3.6f, t) + Mathf.Sin((float)meteorCast.Elapsed * 18f) * 0.18f;
                    meteorCast.FillDisc.transform.localScale = new Vector3(fillScale, fillScale, 1f);
                    meteorCast.FillDisc.color = isReady
                        ? new Color(1f, 0.34f, 0.08f, 0.65f)
                        : new Color(1f, 0.08f, 0.06f, 0.35f + 0.25f * t);
                }

                // Attack-direction marker line.
                var arrowLength = Mathf.Lerp(5.5f, 11.5f, t);
                // The shaft starts arrowLength behind the target (5.5 growing to 11.5) and stops
                // 0.55 short of it, leaving room for the head.
                var arrowLineEnd = targetV3 - dirV3 * (arrowLength);
                var arrowTipBase = targetV3 - dirV3 * 0.55f;
                if (meteorCast.CrossA != null)
                {
                    meteorCast.CrossA.startColor = new Color(markerColor.r, markerColor.g, markerColor.b, 0.15f);
                    meteorCast.CrossA.endColor = markerColor;
                    meteorCast.CrossA.SetPosition(0, arrowLineEnd);
                    meteorCast.CrossA.SetPosition(1, arrowTipBase);
                }

                // Arrowhead.
                if (meteorCast.CrossB != null)
                {
                    meteorCast.CrossB.startColor = markerColor;
                    meteorCast.CrossB.endColor = markerColor;
                    // Three points form a V. Each outer point sits 1.55 behind the tip and 1.15 to
                    // either side, with the tip as the middle point.
                    meteorCast.CrossB.SetPosition(0, arrowTipBase - dirV3 * 1.55f + perpV3 * 1.15f);
                    meteorCast.CrossB.SetPosition(1, arrowTipBase);
                    meteorCast.CrossB.SetPosition(2, arrowTipBase - dirV3 * 1.55f - perpV3 * 1.15f);
                }

                if (meteorCast.RollHint != null)
                {
                    // The hint is a horizontal line at the target, extending from 3.2 to 5.6 in
                    // the sign of the path's x. The meteor's initial spin below uses the same
                    // sign.
                    var rollDir = dirV3.x >= 0f ? 1f : -1f;
                    meteorCast.RollHint.startColor = markerColor;
                    meteorCast.RollHint.endColor = new Color(markerColor.r, markerColor.g, markerColor.b, 0.05f);
                    meteorCast.RollHint.SetPosition(0, targetV3 + new Vector3(0f, 0.35f, 0f));
                    meteorCast.RollHint.SetPosition(1, targetV3 + new Vector3(rollDir * (3.2f + 2.4f * t), 0.35f, 0f));
                }

                var buttonStillDown = caster.AbilityButtonIsDown(meteorCast.ButtonIndex);
                // Release happens on button up or at the 4.5 hold cap, and the markers go first
                // either way. Since 4.5 exceeds the charge time, a release forced by the cap is
                // always charged.
                if (!buttonStillDown || meteorCast.Elapsed >= holdTime)
                {
                    CleanupMeteorCast(meteorCast);
                    _meteorCasts.RemoveAt(i);

                    if (!isReady)
                    {
                        // Letting go before the charge completes refunds the ability: the cooldown
                        // is reset and no meteor spawns.
                        ResetMeteorCooldownImmediate(slime, meteorCast.SlotIndex);
                        continue;
                    }

                    // A charged release applies the full cooldown. It then launches from
                    // SkySpawnPos toward TargetPos at speed 38.
                    ApplyFullMeteorCooldown(slime, meteorCast.SlotIndex);
                    SpawnRingPulse(meteorCast.TargetPos, 5.2f, 1.2f,
                        new Color(1f, 0.45f, 0.08f, 0.95f), 0.34, false, 29);
                    var meteorRadius = (BoplFixedMath.Fix)2.45;
                    var meteorSpawnPos = meteorCast.SkySpawnPos;
                    var skyDir = Vec2.NormalizedSafe(meteorCast.TargetPos - meteorSpawnPos);
                    var meteorVel = skyDir * (BoplFixedMath.Fix)38.0;
                    // With radius 2.45, the glow is drawn at 2.45 × 3.1 ≈ 7.6 and the rock sprite
                    // at 2.45 × 2.25 ≈ 5.5.
                    var flameGlow = VfxHelper.CreateCircleVisual(
                        "MeteorBoulderGlow",
                        meteorSpawnPos,
                        (float)meteorRadius * 3.1f,
                        new Color(1f, 0.38f, 0.04f, 0.78f),
                        28,
                        false,
                        true);
                    var rockGo = new GameObject("MeteorBoulderCore");
                    rockGo.transform.position = new Vector3((float)meteorSpawnPos.x, (float)meteorSpawnPos.y, -1f);
                    var rockScale = (float)meteorRadius * 2.25f;
                    rockGo.transform.localScale = new Vector3(rockScale, rockScale, 1f);
                    var rockCore = rockGo.AddComponent<SpriteRenderer>();
                    rockCore.sprite = GetMeteoriteRockSprite();
                    rockCore.sortingOrder = 29;
                    // The sound key includes the caster id so the first heavy slam or the meteor's
                    // removal can stop it. Two meteors from one caster share this key.
                    ModAssets.PlayManagedSound($"meteor_{meteorCast.CasterId}", ModAssets.SfxMeteorCast, 1f);

                    _meteors.Add(new FallingMeteor
                    {
                        CasterId = meteorCast.CasterId,
                        Pos = meteorSpawnPos,
                        TargetPos = meteorCast.TargetPos,
                        Vel = meteorVel,
                        Radius = meteorRadius,
                        RotationDeg = 0f,
                        AngularVelDeg = (skyDir.x >= BoplFixedMath.Fix.Zero ? -1f : 1f) * 340f,
                        ImpactCooldownTicks = 0,
                        FirstSlamDone = false,
                        RockCore = rockCore,
                        FlameGlow = flameGlow,
                        LifeTime = BoplFixedMath.Fix.Zero,
                        TrailTick = 0
                    });
                }
            }

            // Physics and the water level are read once and shared by every meteor this tick.
            var worldPhysics = DetPhysics.Get();
            var globalWaterLevel = ModStats.GetCurrentWaterLevel();
            for (var i = _meteors.Count - 1; i >= 0; i--)
            {
                var meteor = _meteors[i];
                var dt = GetPlayerDt(meteor.CasterId, rawDt);
                if (dt <= BoplFixedMath.Fix.Zero) continue;
                
                // Slowed down heavily inside an infinity field.
                if (JoJoPack3Manager.Instance != null &&
                    JoJoPack3Manager.Instance.IsInsideInfinity(meteor.Pos, meteor.CasterId))
                {
                    // Inside an infinity field, dt shrinks to 4% for lifetime, motion and spin
                    // alike; a step of 1/60 becomes about 0.00067.
                    dt *= (BoplFixedMath.Fix)0.04;
                }
                meteor.LifeTime += dt;
                // The slam cooldown counts ticks rather than time, so it drops by one each update
                // no matter how scaled dt is.
                if (meteor.ImpactCooldownTicks > 0) meteor.ImpactCooldownTicks--;

                var halfDt = dt / (BoplFixedMath.Fix)2L;
                // Two half steps per tick each apply gravity, cap the speed, move the rock and
                // resolve contact. This cuts how far the rock travels between collision checks.
                for (var iteration = 0; iteration < 2; iteration++)
                {
                    meteor.Vel.y -= (BoplFixedMath.Fix)38.0 * halfDt;
                    var speed = Vec2.Magnitude(meteor.Vel);
                    if (speed > (BoplFixedMath.Fix)62.0)
                    {
                        // Rescales to the cap while keeping the direction; for example, (0, −70)
                        // has speed 70 and becomes (0, −62).
                        meteor.Vel = meteor.Vel / speed * (BoplFixedMath.Fix)62.0;
                    }

                    meteor.Pos += meteor.Vel * halfDt;

                    if (worldPhysics != null)
                    {
                        var hitThis = false;
                        var closestDist = meteor.Radius;
                        var bestNearPos = Vec2.zero;

                        // Each ray reaches radius + 0.12, but closestDist starts at Radius, so
                        // only hits nearer than the radius count, and the nearest one wins.
                        for (var rayIdx = 0; rayIdx < MeteorCollisionRayDirs.Length; rayIdx++)
                        {
                            var rayDir = MeteorCollisionRayDirs[rayIdx];
                            var hit = worldPhysics.RaycastToClosestRoundedRect(meteor.Pos, rayDir, meteor.Radius + (BoplFixedMath.Fix)0.12);
                            if (hit.HitSomething())
                            {
                                var dist = Vec2.Distance(meteor.Pos, hit.nearPos);
                                if (dist < closestDist)
                                {
                                    closestDist = dist;
                                    bestNearPos = hit.nearPos;
                                    hitThis = true;
                                }
                            }
                        }

                        if (hitThis)
                        {
                            var delta = meteor.Pos - bestNearPos;
                            var distMag = Vec2.Magnitude(delta);
                            // The normal points from the contact to the centre. When the centre
                            // sits within 0.02 of the contact, straight up is used instead so the
                            // division stays away from zero.
                            var normal = distMag > (BoplFixedMath.Fix)0.02? delta / distMag : Vec2.up;

                            // Pushes the rock out so its edge sits exactly on the contact point.
                            meteor.Pos = bestNearPos + normal * meteor.Radius;

                            var closingSpeed = Vec2.Dot(meteor.Vel, normal);
                            // Only motion into the surface is resolved; a rock already moving away
                            // keeps its velocity.
                            if (closingSpeed < BoplFixedMath.Fix.Zero)
                            {
                                var inNormal = normal * closingSpeed;
                                var inTangent = meteor.Vel - inNormal;
                                var speedIn = -closingSpeed;
                                // Sets the share of normal speed returned as a bounce. Because
                                // closingSpeed is negative, the second term points outward. For
                                // example, hitting at 20 returns 6, at 8 returns 0.96, and at 4.5
                                // or less returns nothing, so the rock rolls instead. The tangent
                                // keeps 99.6% of its speed.
                                var impactNormalLoss = speedIn > (BoplFixedMath.Fix)12.0? (BoplFixedMath.Fix)0.30: speedIn > (BoplFixedMath.Fix)4.5? (BoplFixedMath.Fix)0.12: BoplFixedMath.Fix.Zero;
                                var surfaceFriction =(BoplFixedMath.Fix)0.996;
                                meteor.Vel = inTangent * surfaceFriction
                                    - normal * (closingSpeed * impactNormalLoss);

                                // The 2D cross product of the tangent velocity and the normal
                                // gives a signed rolling speed, and spin becomes −v/r in degrees
                                // with r at least 0.5. For example, 5 units/s on radius 2.45 gives
                                // about −117°/s.
                                var tangentialGroundSpeed = (float)(inTangent.x * normal.y - inTangent.y * normal.x);
                                meteor.AngularVelDeg = -(tangentialGroundSpeed / Mathf.Max(0.5f, (float)meteor.Radius)) * Mathf.Rad2Deg;

                                // A slam needs an impact faster than 13 and an expired cooldown,
                                // then blocks further slams for 18 ticks. Only the first slam is
                                // heavy: it stops the flight sound and uses a 12 ring, 16 sparks
                                // and a 7.2 blast of force 68. Later slams use 7.5, 9 sparks and
                                // 4.8 at force 38.
                                if (speedIn > (BoplFixedMath.Fix)13.0 && meteor.ImpactCooldownTicks <= 0)
                                {
                                    meteor.ImpactCooldownTicks = 18;
                                    var heavySlam = !meteor.FirstSlamDone;
                                    meteor.FirstSlamDone = true;
                                    if (heavySlam)
                                    {
                                        ModAssets.StopManagedSound($"meteor_{meteor.CasterId}");
                                    }
                                    AudioManager.Get()?.Play("explosion");
                                    var slamRadius = heavySlam ? 12f : 7.5f;
                                    SpawnRingPulse(bestNearPos, 1.6f, slamRadius, new Color(1f, 0.5f, 0.08f, 0.92f), 0.38, false, 35);
                                    SpawnSparkBurst(
                                        bestNearPos,
                                        heavySlam ? 16 : 9,
                                        5f,
                                        15f,
                                        0.8f,
                                        new Color(1f, 0.65f, 0.14f, 1f),
                                        new Color(1f, 0.16f, 0.03f, 1f),
                                        0.42);
                                    VfxHelper.ApplyRadialBlast(
                                        bestNearPos,
                                        heavySlam ? (BoplFixedMath.Fix)7.2 : (BoplFixedMath.Fix)4.8,
                                        heavySlam ? (BoplFixedMath.Fix)68.0 : (BoplFixedMath.Fix)38.0,
                                        meteor.CasterId,
                                        false,
                                        false,
                                        true,
                                        CauseOfDeath.Other
                                    );
                                }
                            }
                        }
                    }
                }

                // Rotation advances once per tick with the full dt, not per half step.
                meteor.RotationDeg += meteor.AngularVelDeg * (float)dt;

                var meteorVisualPos = new Vector3((float)meteor.Pos.x, (float)meteor.Pos.y, -1f);
                if (meteor.RockCore != null)
                {
                    meteor.RockCore.transform.position = meteorVisualPos;
                    meteor.RockCore.transform.rotation = Quaternion.Euler(0f, 0f, meteor.RotationDeg);
                }

                if (meteor.FlameGlow != null)
                {
                    meteor.FlameGlow.transform.position = meteorVisualPos;
                    var meteorVisualSpeed = (float)Vec2.Magnitude(meteor.Vel);
                    // Glow size and alpha follow speed up to 35. At rest the glow is radius × 2.6
                    // with alpha 0.42; at 35 and above it is radius × 3.7 with alpha 0.86.
                    var glowScale = (float)meteor.Radius * (2.6f + Mathf.Clamp01(meteorVisualSpeed / 35f) * 1.1f);
                    meteor.FlameGlow.transform.localScale = new Vector3(glowScale, glowScale, 1f);
                    meteor.FlameGlow.color = new Color(1f, 0.36f, 0.04f,
                        0.42f + Mathf.Clamp01(meteorVisualSpeed / 35f) * 0.44f);
                }

                meteor.TrailTick++;
                if (meteor.TrailTick % 2 == 0)
                {
                    // Every second tick a trail particle leaves at 12% of the meteor's velocity
                    // reversed, plus a 2.2 upward drift and up to ±1.1 random scatter.
                    var trailVel = new Vector3(
                        -(float)meteor.Vel.x * 0.12f,
                        -(float)meteor.Vel.y * 0.12f + 2.2f,
                        0f);
                    var scatter = new Vector3(
                        Random.Range(-1.1f, 1.1f),
                        Random.Range(-1.1f, 1.1f),
                        0f);
                    SpawnParticle(
                        meteor.Pos,
                        trailVel + scatter,
                        2.8f,
                        0.40f,
                        new Color(1f, 0.48f, 0.06f, 0.86f),
                        new Color(0.18f, 0.05f, 0.03f, 0f),
                        0.38,
                        0.94f,
                        true,
                        false,
                        27);
                }

                // Smoke within the radius plus 1.8 is ignited every tick the meteor exists.
                VfxHelper.IgniteSmokeInRadius(meteor.Pos,meteor.Radius + (BoplFixedMath.Fix)1.8);

                // Speed after this tick's motion; it gates both the kills and the body pushes
                // below.
                var speedNow = Vec2.Magnitude(meteor.Vel);
                var slimes = VfxHelper.GetAliveSlimes();
                for (var s = 0; s < slimes.Count; s++)
                {
                    var slime = slimes[s];
                    if (slime == null || slime.body == null) continue;
                    var playerId = slime.GetPlayerId();
                    if (!DimensionIsolation.AreInSameDimension(meteor.CasterId, playerId)) continue;
                    // Slimes in another dimension are ignored, and the caster is immune for the
                    // meteor's first 0.75 of lifetime so the launch cannot hit them.
                    if (playerId == meteor.CasterId && meteor.LifeTime < (BoplFixedMath.Fix)0.75) continue;
                    var slimePos = VfxHelper.GetSlimePosition(slime);
                    // Contact reach is radius + 0.85, which is 3.3 for the 2.45 rock.
                    if (Vec2.Distance(meteor.Pos, slimePos) > meteor.Radius + (BoplFixedMath.Fix)0.85) continue;

                    // The caster is pushed away instead of being killed.
                    if (playerId == meteor.CasterId)
                    {
                        // The caster is not killed. Their external velocity is overwritten with 18
                        // away from the rock plus 6 upward.
                        var casterDir = Vec2.NormalizedSafe(slimePos - meteor.Pos);
                        slime.body.externalVelocity = casterDir * (BoplFixedMath.Fix)18.0
                                                      + new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)6.0);
                        continue;
                    }

                    // A meteor moving slower than 1.5 no longer kills.
                    if (speedNow < (BoplFixedMath.Fix)1.5) continue;
                    // Uses the active collision when there is one and falls back to the base one;
                    // a slime with neither is skipped.
                    var playerCollision = slime.GetActivePlayerCollision() ?? slime.GetPlayerCollision();
                    if (playerCollision == null) continue;
                    var killed = playerCollision.killPlayer(
                        meteor.CasterId,
                        true,
                        false,
                        CauseOfDeath.Drowned);

                    if (!killed) continue;
                    SpawnSparkBurst(
                        slimePos,
                        10,
                        4f,
                        12f,
                        0.7f,
                        new Color(1f, 0.62f, 0.12f, 1f),
                        new Color(1f, 0.14f, 0.03f, 1f),
                        0.34);

                    // The unlock is tried when this victim id is newly added and the set holds at
                    // least two, so killing the same player again does not count.
                    if (meteor.KilledVictims.Add(playerId) && meteor.KilledVictims.Count >= 2)
                    {
                        ModAchievements.TryUnlockForPlayer(meteor.CasterId, "second_meteor");
                    }
                }

                // Every second tick, while faster than 3, every active BoplBody in the scene
                // within radius + 1.5 gets an impulse. The impulse is 70% of the meteor's velocity
                // plus 24 pushing outward from its centre.
                if (meteor.TrailTick % 2 == 0 && speedNow > (BoplFixedMath.Fix)3.0)
                {
                    var bodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
                    for (var bodyIndex = 0; bodyIndex < bodies.Length; bodyIndex++)
                    {
                        var body = bodies[bodyIndex];
                        if (body == null || body.IsDestroyed || !body.gameObject.activeInHierarchy) continue;
                        var fixTransform = body.GetComponent<FixTransform>();
                        if (fixTransform == null || fixTransform.IsDestroyed) continue;
                        if (Vec2.Distance(meteor.Pos, fixTransform.position) > meteor.Radius + (BoplFixedMath.Fix)1.5) continue;
                        var push = Vec2.NormalizedSafe(fixTransform.position - meteor.Pos);
                        body.AddForce(meteor.Vel * (BoplFixedMath.Fix)0.7 + push * (BoplFixedMath.Fix)24.0,
                            ForceMode2D.Impulse);
                    }
                }

                // A meteor ends once its centre falls 1.5 below the current water level or its
                // lifetime reaches 11.
                var reachedWater = meteor.Pos.y <= globalWaterLevel - (BoplFixedMath.Fix)1.5;
                var expired = meteor.LifeTime >= (BoplFixedMath.Fix)11.0;
                if (reachedWater || expired)
                {
                    ModAssets.StopManagedSound($"meteor_{meteor.CasterId}");
                    if (reachedWater)
                    {
                        // The splash is drawn at the water surface under the meteor's x, not at
                        // the meteor's sunken position.
                        SpawnRingPulse(new Vec2(meteor.Pos.x, globalWaterLevel + (BoplFixedMath.Fix)0.4), 1.4f, 8.5f,
                            new Color(0.85f, 0.94f, 1f, 0.85f), 0.42, false, 34);
                        SpawnSparkBurst(
                            new Vec2(meteor.Pos.x, globalWaterLevel + (BoplFixedMath.Fix)0.5),
                            14,
                            4f,
                            12f,
                            0.95f,
                            new Color(0.92f, 0.96f, 1f, 0.85f),
                            new Color(1f, 0.45f, 0.12f, 0.7f),
                            0.45);
                    }

                    // Visuals are destroyed before the entry is removed so nothing is left behind.
                    DestroySafe(meteor.RockCore?.gameObject);
                    DestroySafe(meteor.FlameGlow?.gameObject);
                    _meteors.RemoveAt(i);
                }
            }
        }

        public bool CanCastLifeControl(int casterId)
        {
            // The ability is castable exactly when at least one target passes the filters.
            var targets = GetValidLifeControlTargets(casterId);
            return targets.Count > 0;
        }

        /// <summary>
        /// Returns an empty list when there is no player handler, when two or fewer players are
        /// alive, or when the caster's slime is missing. Otherwise it lists the living slimes that
        /// are not the caster, share the caster's dimension, are not the caster's subject, are not
        /// already linked to the caster, and are within 14 units.
        /// </summary>
        private List<SlimeController> GetValidLifeControlTargets(int casterId)
        {
            var valid = new List<SlimeController>(4);
            var handler = PlayerHandler.Get();
            if (handler == null) return valid;

            var aliveCount = 0;
            var players = handler.PlayerList();
            for (var i = 0; i < players.Count; i++)
            {
                if (players[i] != null && players[i].IsAlive) aliveCount++;
            }

            // With two or fewer alive the list is always empty, so the ability can never be cast
            // in a duel.
            if (aliveCount <= 2) return valid; // 1v1 block rule

            var caster = VfxHelper.FindSlimeByPlayerId(casterId);
            if (caster == null) return valid;

            var casterPos = VfxHelper.GetSlimePosition(caster);
            var rangeRadius = (BoplFixedMath.Fix)14.0;
            var slimes = VfxHelper.GetAliveSlimes();
            // Sorting by player id fixes the order. The hold tick pairs candidate rings with
            // targets by index, and ties in PickLifeControlByAim go to the lowest id.
            slimes.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId())); // Explicit sort
            for (var i = 0; i < slimes.Count; i++)
            {
                var slime = slimes[i];
                if (slime == null) continue;
                var playerId = slime.GetPlayerId();
                if (playerId == casterId) continue;
                if (!DimensionIsolation.AreInSameDimension(casterId, playerId)) continue;
                if (AbilityPack6Manager.Instance != null &&
                    AbilityPack6Manager.Instance.IsSubjectOf(casterId, playerId)) continue;

                // A link counts in either order, A–B or B–A, so a pair is never linked twice.
                var alreadyLinked = false;
                for (var l = 0; l < _lifeLinks.Count; l++)
                {
                    if ((_lifeLinks[l].PlayerA == casterId && _lifeLinks[l].PlayerB == playerId)
                        || (_lifeLinks[l].PlayerA == playerId && _lifeLinks[l].PlayerB == casterId))
                    {
                        alreadyLinked = true;
                        break;
                    }
                }
                if (alreadyLinked) continue;

                var targetPos = VfxHelper.GetSlimePosition(slime);
                if (Vec2.Distance(casterPos, targetPos) > rangeRadius) continue;

                valid.Add(slime);
            }

            return valid;
        }

        private static SlimeController PickLifeControlByAim(Vec2 origin, Vec2 aimDir, List<SlimeController> candidates)
        {
            // Candidates must sit within about 75.5° of the aim (dot at least 0.25). Score = 2·dot
            // − 0.65·dist/14, since the Max against 1 always yields 14. For example, dot 1 at
            // distance 14 scores 1.35, beating dot 0.7 at distance 2 at about 1.31. Strict
            // greater-than keeps the earlier candidate on a tie. Returns null when nothing
            // qualifies.
            var rangeRadius = (BoplFixedMath.Fix)14.0;
            SlimeController best = null;
            var bestScore = (BoplFixedMath.Fix)(-999.0);

            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                var candPos = VfxHelper.GetSlimePosition(candidate);
                var delta = candPos - origin;
                var dist = Vec2.Magnitude(delta);
                // A candidate on top of the origin is treated as lying along the aim itself.
                var candDir = dist > (BoplFixedMath.Fix)0.01 ? delta / dist : aimDir;
                var dot = Vec2.Dot(aimDir, candDir);
                if (dot < (BoplFixedMath.Fix)0.25) continue; // must be roughly forward

                // Prefer closer among aimed ones and slightly favor stronger alignment.
                var score = dot * (BoplFixedMath.Fix)2.0 - (dist / BoplFixedMath.Fix.Max((BoplFixedMath.Fix)1.0, rangeRadius)) * (BoplFixedMath.Fix)0.65;
                if (score <= bestScore) continue;

                bestScore = score;
                best = candidate;
            }

            return best;
        }

        /// <summary>
        /// Returns without effect if the caster is not alive. When two or fewer players are alive,
        /// or the handler is missing so the count stays 0, it shows a small pulse and cancels
        /// through the hold controller. Otherwise it starts a hold with cooldown 15 and a channel
        /// of 5. Visuals are built only for a reliably local caster, and the cleanup callback
        /// destroys them when the session ends.
        /// </summary>
        public void CastLifeControl(PlayerInfo info, LifeControlAbility ability)
        {
            var caster = VfxHelper.FindSlimeByPlayerId(info.playerId);
            if (!VfxHelper.IsSlimeValidAndAlive(caster)) return;

            var handler = PlayerHandler.Get();
            var aliveCount = 0;
            if (handler != null)
            {
                var players = handler.PlayerList();
                for (var i = 0; i < players.Count; i++)
                {
                    if (players[i] != null && players[i].IsAlive) aliveCount++;
                }
            }

            if (aliveCount <= 2)
            {
                SpawnRingPulse(VfxHelper.GetSlimePosition(caster), 0.8f, 3.2f,
                    new Color(0.2f, 0.9f, 0.45f, 0.35f), 0.22, false, 32);
                AbilityHoldController.EnsureInstance()
                    .CancelWithoutCooldown(info, ability, (BoplFixedMath.Fix)15.0);
                return;
            }

            var holdData = new LifeControlHoldData();
            if (DimensionIsolation.IsPlayerLocalReliable(info.playerId))
            {
                var casterPos = VfxHelper.GetSlimePosition(caster);
                holdData.RangeRing = VfxHelper.CreateCircleVisual(
                    "LifeHoldRange",
                    casterPos,
                    28f,
                    new Color(0.15f, 1f, 0.42f, 0.24f),
                    25,
                    true,
                    false);
                holdData.AimLine = VfxHelper.CreateLineVisual(
                    "LifeHoldAim",
                    0.2f,
                    new Color(0.3f, 1f, 0.56f, 0.92f),
                    28,
                    2);
                holdData.SelectedRing = VfxHelper.CreateCircleVisual(
                    "LifeHoldSelected",
                    casterPos,
                    3f,
                    new Color(0.55f, 1f, 0.72f, 0.96f),
                    29,
                    true,
                    false);
                // Hidden until a tick finds an aimed target.
                holdData.SelectedRing.gameObject.SetActive(false);
            }

            AbilityHoldController.EnsureInstance().BeginHold(
                info,
                ability,
                (BoplFixedMath.Fix)15.0, // Cooldown
                (BoplFixedMath.Fix)5.0, // Channel duration
                holdData,
                OnLifeControlHoldTick,
                OnLifeControlHoldRelease,
                s => CleanupLifeControlHoldVisuals((LifeControlHoldData)s.UserData));
        }
        
        /// <summary>
        /// Runs each hold tick but draws only for the local caster whose visuals exist. Targets and
        /// the aimed pick are recomputed every tick, so rings follow moving players and newly
        /// invalid ones drop out.
        /// </summary>
        private void OnLifeControlHoldTick(HoldSession s, SlimeController caster, Player p, BoplFixedMath.Fix dt)
        {
            var data = (LifeControlHoldData)s.UserData;
            if (!s.IsLocalCaster || data == null) return; // Visual only locally

            var casterPos = VfxHelper.GetSlimePosition(caster);
            var casterV3 = new Vector3((float)casterPos.x, (float)casterPos.y, -1.1f);
            var targets = GetValidLifeControlTargets(s.CasterId);
            var selected = PickLifeControlByAim(casterPos, s.AimDir, targets);

            if (data.RangeRing != null) data.RangeRing.transform.position = new Vector3((float)casterPos.x, (float)casterPos.y, -0.8f);

            // Candidate rings form a pool that grows to the largest target count seen and never
            // shrinks. Extra rings, and the ring of the selected target, are hidden instead of
            // destroyed.
            while (data.CandidateRings.Count < targets.Count)
            {
                data.CandidateRings.Add(VfxHelper.CreateCircleVisual(
                    "LifeHoldCand", casterPos, 2.4f, new Color(0.15f, 1f, 0.42f, 0.5f), 27, true, false));
            }

            // Candidate rings pulse ±8% at 12 rad/s, and the selected ring pulses ±12% at 16
            // rad/s.
            var candidatePulse = 1f + 0.08f * Mathf.Sin((float)s.Elapsed * 12f);
            for (var i = 0; i < data.CandidateRings.Count; i++)
            {
                var ring = data.CandidateRings[i];
                if (ring == null) continue;
                if (i >= targets.Count || targets[i] == selected)
                {
                    ring.gameObject.SetActive(false);
                    continue;
                }

                var candPos = VfxHelper.GetSlimePosition(targets[i]);
                ring.gameObject.SetActive(true);
                ring.transform.position = new Vector3((float)candPos.x, (float)candPos.y, -1f);
                ring.transform.localScale = new Vector3(2.45f * candidatePulse, 2.45f * candidatePulse, 1f);
            }

            // With a target, the line joins the caster to it brightly. Without one, a faint line
            // extends 3.2 along the aim and the selected ring is hidden.
            if (selected != null)
            {
                var selPos = VfxHelper.GetSlimePosition(selected);
                var selV3 = new Vector3((float)selPos.x, (float)selPos.y, -1.15f);

                if (data.SelectedRing != null)
                {
                    data.SelectedRing.gameObject.SetActive(true);
                    data.SelectedRing.transform.position = selV3;
                    var pulse = 1f + 0.12f * Mathf.Sin((float)s.Elapsed * 16f);
                    var ringSize = 3.05f * pulse;
                    data.SelectedRing.transform.localScale = new Vector3(ringSize, ringSize, 1f);
                }

                if (data.AimLine != null)
                {
                    data.AimLine.startColor = new Color(0.15f, 1f, 0.42f, 0.72f);
                    data.AimLine.endColor = new Color(0.65f, 1f, 0.8f, 0.96f);
                    data.AimLine.SetPosition(0, casterV3);
                    data.AimLine.SetPosition(1, selV3);
                }
            }
            else
            {
                if (data.SelectedRing != null) data.SelectedRing.gameObject.SetActive(false);
                if (data.AimLine != null)
                {
                    data.AimLine.startColor = new Color(0.15f, 1f, 0.42f, 0.24f);
                    data.AimLine.endColor = new Color(0.15f, 1f, 0.42f, 0.05f);
                    data.AimLine.SetPosition(0, casterV3);
                    data.AimLine.SetPosition(1, casterV3 + new Vector3((float)s.AimDir.x * 3.2f, (float)s.AimDir.y * 3.2f, 0f));
                }
            }
        }
    }
}
