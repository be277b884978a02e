/*
 * Runs the confusion ability and the start of the Za Warudo time stop, once per update. Throw
 * charges in _confThrows track aim and force and draw an arc preview, then go to
 * LaunchConfusionGrenade on release or timeout. Projectiles in _confProjectiles fall under gravity
 * and burst into a seven-puff cloud cluster on a hit or at end of life. The cluster uses cloned
 * vanilla smoke when a template exists, and drawn circles otherwise. Any smoke or cloud near a
 * slime resets its entry in _confusedTimers, which counts down and drives orbiting orbs. Za Warudo
 * casts run through AbilityHoldController, whose tick, release and cleanup callbacks share one
 * ZaWarudoHoldData.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    public partial class AnimePackManager : MonoUpdatable
    {
        // ────────────────────────────────────────────────────
        //  Confusion (Red Shoot custom)
        // ────────────────────────────────────────────────────

        private void UpdateConfusion(Fix rawDt)
        {
            // While Za Warudo is active, dt is zero, so puff and cloud lifetimes and cloud drift
            // pause. Throws, projectiles and confusion timers use GetPlayerDt on rawDt instead.
            Fix dt = IsZaWarudoActive ? Fix.Zero : rawDt;
            var phys = DetPhysics.Get();
            // Force limits are read once per update and used as clamps for every charge below.
            GetConfusionThrowParams(out Fix confThrowMinForce, out Fix confThrowMaxForce, out Fix confThrowChargeRate);

            // Iterates backwards so that RemoveAt(i) does not shift an unvisited entry into the
            // slot just checked.
            for (int i = _confThrows.Count - 1; i >= 0; i--)
            {
                var charge = _confThrows[i];
                Fix pDt = GetPlayerDt(charge.CasterId, rawDt);
                // A zero or negative player dt leaves the charge untouched this tick, including
                // Elapsed, so its auto-release timer also pauses.
                if (pDt <= Fix.Zero) continue;

                var slime = VfxHelper.FindSlimeByPlayerId(charge.CasterId);
                var player = PlayerHandler.Get()?.GetPlayer(charge.CasterId);
                // The caster's slime or player is gone, so its visuals are destroyed and the
                // charge is dropped without launching anything.
                if (slime == null || player == null)
                {
                    DestroySafe(charge.HandDummy?.gameObject);
                    DestroySafe(charge.AimIndicator?.gameObject);
                    _confThrows.RemoveAt(i);
                    continue;
                }

                charge.Elapsed += pDt;
                // Force grows by chargeRate × pDt and is then clamped to [min, max]. The min clamp
                // also lifts a starting force that was below the minimum.
                charge.ThrowForce += confThrowChargeRate * pDt;
                if (charge.ThrowForce > confThrowMaxForce) charge.ThrowForce = confThrowMaxForce;
                if (charge.ThrowForce < confThrowMinForce) charge.ThrowForce = confThrowMinForce;
                Vec2 aimRaw = player.AimVector();
                // Aim only changes when the stick length is above 0.1 (squared 0.01), so a neutral
                // stick keeps the last direction.
                if (Vec2.SqrMagnitude(aimRaw) > (Fix)0.01) charge.AimDir = Vec2.NormalizedSafe(aimRaw);

                Vec2 slimePos = VfxHelper.GetSlimePosition(slime);
                // The hand dummy sits 1.05 units out from the slime centre along the aim, at z
                // -1.1 so it draws in front.
                var dummyPos = new Vector3((float)slimePos.x + (float)charge.AimDir.x * 1.05f, (float)slimePos.y + (float)charge.AimDir.y * 1.05f, -1.1f);
                if (charge.HandDummy != null)
                    charge.HandDummy.transform.position = dummyPos;

                if (charge.AimIndicator != null)
                {
                    Vec2 launchVel = ComputeConfusionLaunchVelocity(slime, charge.AimDir, charge.ThrowForce);
                    var launchVelV = new Vector3((float)launchVel.x, (float)launchVel.y, 0f);
                    // Ten preview points are sampled at t = p/9 × 0.55, from 0 to 0.55 s. Each
                    // point is start + v·t + (0, -18t²); at the last point the drop is 18 × 0.3025
                    // ≈ 5.45 units.
                    for (int p = 0; p < 10; p++)
                    {
                        float t = p / 9f * 0.55f;
                        var pointPos = dummyPos + launchVelV * t + new Vector3(0f, -18f * t * t, 0f);
                        charge.AimIndicator.SetPosition(p, pointPos);
                    }
                }
                bool button = player.AbilityButtonIsDown(charge.ButtonIndex);
                // Release needs at least 0.05 s of charging with the button up, or the throw is
                // forced at 1.35 s. The charge is removed before the launch call.
                if ((charge.Elapsed >= (Fix)0.05 && !button) || charge.Elapsed >= (Fix)1.35)
                {
                    DestroySafe(charge.HandDummy?.gameObject);
                    DestroySafe(charge.AimIndicator?.gameObject);
                    _confThrows.RemoveAt(i);
                    LaunchConfusionGrenade(slime, charge.CasterId, charge.AimDir, charge.ThrowForce);
                }
            }

            // Tint persistent Vanilla red smokegrenades purple safely.
            if (ConfusionVanillaGrenades.Count > 0)
            {
                // Dead grenades are collected first because removing from the set inside its own
                // foreach would break the enumerator. The list is only allocated when something
                // actually needs removing.
                List<SmokeGrenadeExplode2> toRemove = null;
                foreach (var grenade in ConfusionVanillaGrenades)
                {
                    if (grenade == null || grenade.IsDestroyed)
                    {
                        if (toRemove == null) toRemove = new List<SmokeGrenadeExplode2>();
                        toRemove.Add(grenade);
                    }
                    else TintGameObjectPurple(grenade.gameObject, new Color(0.76f, 0.24f, 1f, 1f));
                }
                if (toRemove != null)
                    for (int p = 0; p < toRemove.Count; p++) ConfusionVanillaGrenades.Remove(toRemove[p]);
            }

            // Update projectiles
            for (int i = _confProjectiles.Count - 1; i >= 0; i--)
            {
                var proj = _confProjectiles[i];
                Fix pDt = GetPlayerDt(proj.CasterId, rawDt);
                if (pDt <= Fix.Zero) continue;

                // Inside the caster-relative Infinity area the projectile runs at 4% speed, which
                // also slows its lifetime.
                if (JoJoPack3Manager.Instance != null && JoJoPack3Manager.Instance.IsInsideInfinity(proj.Pos, proj.CasterId)) pDt *= (Fix)0.04;
                proj.LifeTime += pDt;
                // Gravity of -24 units/s² is added to velocity before the move is computed.
                proj.Vel += new Vec2(Fix.Zero, (Fix)(-24.0)) * pDt;
                Vec2 moveDelta = proj.Vel * pDt;
                Fix moveDist = Vec2.Magnitude(moveDelta);
                bool hit = false;

                // The moveDist > 0 guard avoids dividing by zero when normalising the direction.
                if (phys != null && moveDist > Fix.Zero)
                {
                    // The ray reaches 0.4 past this tick's travel, so a surface just ahead already
                    // counts as a hit. On a hit the projectile snaps to the contact point instead
                    // of moving the full delta.
                    var ray = phys.RaycastToClosestRoundedRect(proj.Pos, moveDelta / moveDist, moveDist + (Fix)0.4);
                    if (ray.HitSomething()) { proj.Pos = ray.nearPos; hit = true; }
                }
                if (!hit) proj.Pos += moveDelta;

                if (proj.Visual != null)
                    proj.Visual.transform.position = new Vector3((float)proj.Pos.x, (float)proj.Pos.y, -1f);

                // A trail particle is spawned every second tick of this projectile.
                proj.TrailTick++;
                if (proj.TrailTick % 2 == 0)
                {
                    SpawnParticle(proj.Pos, new Vector3(UnityEngine.Random.Range(-1f, 1f), 1.5f, 0f), 1.2f, 0.2f, new Color(0.68f, 0.2f, 0.98f, 0.65f), new Color(0.4f, 0.08f, 0.7f, 0f), 0.32, 0.94f, true, false, 33);
                }

                // A hit or 1.2 s of life both end the projectile in a cloud cluster at its current
                // position.
                if (hit || proj.LifeTime >= (Fix)1.2)
                {
                    SpawnConfusionCloudCluster(proj.Pos, proj.CasterId);
                    DestroySafe(proj.Visual?.gameObject);
                    _confProjectiles.RemoveAt(i);
                }
            }

            // The alive-slime list and the clock are read once and shared by the three area checks
            // below.
            var aliveSlimes = VfxHelper.GetAliveSlimes();
            float now = Time.time;

            // Vanilla smoke handling
            if (ConfusionSmokeSet.Count > 0)
            {
                List<FlammableSmoke> destroyedSmokes = null;
                var smokeColor = new Color(0.74f, 0.24f, 1f, 0.94f);
                foreach (var smoke in ConfusionSmokeSet)
                {
                    // A smoke object that is inactive in the hierarchy is treated as gone, the
                    // same as a destroyed one.
                    if (smoke == null || smoke.IsDestroyed || !smoke.gameObject.activeInHierarchy)
                    {
                        if (destroyedSmokes == null) destroyedSmokes = new List<FlammableSmoke>();
                        destroyedSmokes.Add(smoke);
                        continue;
                    }
                    TintConfusionSmoke(smoke, smokeColor);
                    var trans = smoke.GetComponent<FixTransform>();
                    // The fixed-point transform position is preferred; the Unity transform is only
                    // a fallback.
                    Vec2 pos = trans != null ? trans.position : (Vec2)smoke.transform.position;

                    for (int i = 0; i < aliveSlimes.Count; i++)
                    {
                        var s = aliveSlimes[i];
                        // Slimes in an alternate dimension are skipped here. The puff and cloud
                        // checks below do not make this check.
                        if (DimensionIsolation.IsInAlternateDimension(s.GetPlayerId())) continue;
                        // The check is a reset, not an addition: any slime within 2.75 units gets
                        // its timer set back to 5.
                        if (Vec2.Distance(pos, VfxHelper.GetSlimePosition(s)) <= (Fix)2.75) _confusedTimers[s.GetPlayerId()] = (Fix)5.0;
                    }
                }
                if (destroyedSmokes != null) for (int i = 0; i < destroyedSmokes.Count; i++) ConfusionSmokeSet.Remove(destroyedSmokes[i]);
            }

            for (int i = _confVanillaPuffs.Count - 1; i >= 0; i--)
            {
                var entry = _confVanillaPuffs[i];
                // Entries with destroyed parts are dropped from the list without any destroy call.
                if (entry == null || entry.Smoke == null || entry.Smoke.IsDestroyed || entry.FixTrans == null || entry.FixTrans.IsDestroyed) { _confVanillaPuffs.RemoveAt(i); continue; }
                // Uses the global dt, so puffs stop ageing while Za Warudo is active.
                entry.Remaining -= dt;
                if (entry.Remaining <= Fix.Zero)
                {
                    // An expired puff is removed through Updater.DestroyFix, not DestroySafe,
                    // because it is a fixed-transform instance.
                    Updater.DestroyFix(entry.Smoke.gameObject);
                    _confVanillaPuffs.RemoveAt(i);
                    continue;
                }

                // Alpha scales down over the last 2.2 s. For example, Remaining 1.1 gives t = 0.5
                // and alpha 0.47; puffs start at 20, so they stay fully opaque until then.
                float t = Mathf.Clamp01((float)entry.Remaining / 2.2f);
                TintConfusionSmoke(entry.Smoke, new Color(0.76f, 0.28f, 1f, 0.94f * t));
                var pos = entry.FixTrans.position;
                for (int k = 0; k < aliveSlimes.Count; k++)
                {
                    var s = aliveSlimes[k];
                    // The puff range is 2.45 units, measured to body.position.
                    if (Vec2.Distance(pos, s.body.position) <= (Fix)2.45) _confusedTimers[s.GetPlayerId()] = (Fix)5.0;
                }
            }

            // Synthetic Cloud AOE update
            for (int i = _confClouds.Count - 1; i >= 0; i--)
            {
                var c = _confClouds[i];
                // Expired clouds destroy both circle visuals before they leave the list.
                c.Remaining -= dt;
                if (c.Remaining <= Fix.Zero) { DestroySafe(c.Outer?.gameObject); DestroySafe(c.Inner?.gameObject); _confClouds.RemoveAt(i); continue; }

                // Drift uses dt, but the 4% damping on the next line runs every update regardless
                // of dt.
                c.Pos += c.Vel * dt;
                c.Vel *= (Fix)0.96;

                // Alpha fades over the last 3 s. The size pulse is ±9% at 3.2 rad/s, offset by
                // Phase so clouds are not in step.
                float alpha = Mathf.Clamp01((float)c.Remaining / 3f);
                float pulse = 1f + Mathf.Sin(now * 3.2f + c.Phase) * 0.09f;
                var pos = new Vector3((float)c.Pos.x, (float)c.Pos.y, -0.5f);

                if (c.Outer != null)
                {
                    c.Outer.transform.position = pos;
                    // With the fallback radius of 2, the outer circle scale is 4.4, plus or minus
                    // about 0.4 from the pulse.
                    float r = (float)c.Radius * 2.2f * pulse;
                    c.Outer.transform.localScale = new Vector3(r, r, 1f);
                    c.Outer.color = new Color(0.55f, 0.12f, 0.88f, 0.44f * alpha);
                }
                if (c.Inner != null)
                {
                    // The inner circle circles 0.35 units around the centre, slightly in front in
                    // z.
                    c.Inner.transform.position = pos + new Vector3(Mathf.Cos(now * 2f + c.Phase) * 0.35f, Mathf.Sin(now * 2f + c.Phase) * 0.35f, -0.05f);
                    float r = (float)c.Radius * 1.25f * pulse;
                    c.Inner.transform.localScale = new Vector3(r, r, 1f);
                    c.Inner.color = new Color(0.85f, 0.35f, 1f, 0.35f * alpha);
                }

                for (int j = 0; j < aliveSlimes.Count; j++)
                {
                    var s = aliveSlimes[j];
                    // The contact range is radius + 0.7, which is 2.7 for a 2-unit cloud.
                    if (Vec2.Distance(c.Pos, s.body.position) <= c.Radius + (Fix)0.7)
                    {
                        int sid = s.GetPlayerId();
                        _confusedTimers[sid] = (Fix)5.0;
                        // Each touching slime adds 15% of its combined self and external velocity
                        // to the cloud every tick, so slimes push clouds around.
                        c.Vel += (s.body.selfImposedVelocity + s.body.externalVelocity) * (Fix)0.15;
                    }
                }
            }

            // Confusion visual state sync
            var keys = new List<int>(_confusedTimers.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                int pid = keys[i];
                Fix pDt = GetPlayerDt(pid, rawDt);
                // Each player's confusion counts down by that player's own dt, so the 5 s reset
                // lasts 5 s of that player's time.
                Fix rem = _confusedTimers[pid] - pDt;
                if (rem <= Fix.Zero)
                {
                    _confusedTimers.Remove(pid);
                    // The orbit visual is destroyed as soon as the timer runs out.
                    if (_confusedVisuals.TryGetValue(pid, out var viz)) { DestroySafe(viz?.Root); _confusedVisuals.Remove(pid); }
                    continue;
                }
                _confusedTimers[pid] = rem;

                // If the slime is missing, the timer still ticks down but no orb visual is built
                // or moved.
                var s = VfxHelper.FindSlimeByPlayerId(pid);
                if (s != null)
                {
                    // The visual is rebuilt when it is absent or when its root GameObject has been
                    // destroyed.
                    if (!_confusedVisuals.TryGetValue(pid, out var viz) || viz == null || viz.Root == null)
                    {
                        var root = new GameObject("ConfusedOrbit_" + pid);
                        var orbs = new SpriteRenderer[3];
                        for (int j = 0; j < 3; j++)
                        {
                            // The first orb uses a pale colour and the other two a deep purple.
                            orbs[j] = VfxHelper.CreateCircleVisual("ConfOrb", s.body.position, 0.48f, j == 0 ? new Color(0.95f, 0.65f, 1f, 0.95f) : new Color(0.65f, 0.15f, 1f, 0.95f), 29, false, false);
                            orbs[j].transform.SetParent(root.transform, true);
                        }
                        viz = new ConfusedVisual { Root = root, Orbs = orbs };
                        _confusedVisuals[pid] = viz;
                    }
                    // The orbs spin at 6.5 rad/s of player time.
                    viz.Angle += (float)pDt * 6.5f;
                    var baseP = new Vector3((float)s.body.position.x, (float)s.body.position.y + 1.65f, -1f);
                    for (int k = 0; k < viz.Orbs.Length; k++)
                    {
                        // Three orbs sit 120° apart on a flat ellipse 1.15 wide and 0.42 tall,
                        // centred 1.65 above the body.
                        float orbAngle = viz.Angle + k * (2f * Mathf.PI / 3f);
                        viz.Orbs[k].transform.position = baseP + new Vector3(Mathf.Cos(orbAngle) * 1.15f, Mathf.Sin(orbAngle) * 0.42f, 0f);
                    }
                }
            }
        }

        /// <summary>
        /// Searches for a FlammableSmoke to clone and caches it in a static field; the cache check
        /// uses Unity's null test, so a destroyed object is searched for again. The first pass
        /// takes an object that is not in a loaded scene and has a FixTransform. The second pass
        /// reads the reflected smoke field from any SmokeGrenadeExplode2, with no scene filter. A
        /// null result sends the caller to the drawn-circle fallback.
        /// </summary>
        private static FlammableSmoke FindVanillaSmokePrefab()
        {
            if (_cachedVanillaSmokePrefab != null && _cachedVanillaSmokePrefab.gameObject != null)
                return _cachedVanillaSmokePrefab;

            // Find inactive template instance directly
            var allSmokes = Resources.FindObjectsOfTypeAll<FlammableSmoke>();
            if (allSmokes != null)
            {
                for (int i = 0; i < allSmokes.Length; i++)
                {
                    var candidate = allSmokes[i];
                    if (candidate == null || candidate.gameObject == null) continue;
                    // Objects in a loaded scene are live puffs, so they are skipped to avoid
                    // cloning gameplay smoke.
                    if (candidate.gameObject.scene.IsValid() && candidate.gameObject.scene.isLoaded) continue; // Skip active scene instances
                    if (candidate.GetComponent<FixTransform>() == null) continue;

                    _cachedVanillaSmokePrefab = candidate;
                    return candidate;
                }
            }

            // Alternative grenade extraction
            var allGrenades = Resources.FindObjectsOfTypeAll<SmokeGrenadeExplode2>();
            if (allGrenades != null && SmokeGrenadeSmokeField != null)
            {
                for (int i = 0; i < allGrenades.Length; i++)
                {
                    if (allGrenades[i] == null) continue;
                    var smoke = SmokeGrenadeSmokeField.GetValue(allGrenades[i]) as FlammableSmoke;
                    if (smoke != null && smoke.gameObject != null)
                    {
                        _cachedVanillaSmokePrefab = smoke;
                        return smoke;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Sets one colour on every SpriteRenderer under the smoke, including inactive children,
        /// because of the true argument.
        /// </summary>
        private static void TintConfusionSmoke(FlammableSmoke smoke, Color color)
        {
            if (smoke == null) return;
            var renderers = smoke.GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null) renderers[i].color = color;
            }
        }

        private void SpawnConfusionCloudCluster(Vec2 center, int casterId)
        {
            var mainRing = new Color(0.76f, 0.25f, 1f, 0.85f);
            // Ring pulse and spark burst mark the burst point in both branches.
            SpawnRingPulse(center, 0.8f, 5.2f, mainRing, 0.32, false, 32);
            SpawnSparkBurst(center, 10, 2.5f, 7.5f, 0.55f, new Color(0.95f, 0.65f, 1f, 1f), new Color(0.58f, 0.12f, 0.95f, 1f), 0.42, false);

            // Seven spawn points: the centre plus six around it, spread about 1 to 1.55 units out.
            Vec2[] offsets = new Vec2[] { Vec2.zero, new Vec2((Fix)1.55, (Fix)0.55), new Vec2((Fix)(-1.55), (Fix)0.55), new Vec2((Fix)0.95, (Fix)(-1.15)), new Vec2((Fix)(-0.95), (Fix)(-1.15)), new Vec2(Fix.Zero, (Fix)1.45), new Vec2(Fix.Zero, (Fix)(-1.35)) };
            var smokePrefab = FindVanillaSmokePrefab();

            if (smokePrefab != null)
            {
                var color = new Color(0.76f, 0.28f, 1f, 0.94f);
                for (int i = 0; i < offsets.Length; i++)
                {
                    var worldPos = center + offsets[i];
                    // Each puff is instantiated as a fixed-transform copy at its offset; instances
                    // that come back null are skipped.
                    var inst = FixTransform.InstantiateFixed(smokePrefab, worldPos);
                    if (inst == null) continue;

                    // The template may be inactive, so each copy is switched on.
                    if (!inst.gameObject.activeSelf) inst.gameObject.SetActive(true);
                    // casterId is passed to the reflected owner setter when that method was found.
                    SmokeSetOwnerMethod?.Invoke(inst, new object[] { casterId });

                    var trans = inst.GetComponent<FixTransform>();
                    if (trans != null && FixTransStartScaleField != null)
                    {
                        // Both the reflected start scale and the Unity localScale are shrunk by
                        // 0.78 so the two sizes agree.
                        var ss = (Vector3)FixTransStartScaleField.GetValue(trans);
                        FixTransStartScaleField.SetValue(trans, ss * 0.78f);
                    }
                    inst.transform.localScale *= 0.78f;

                    TintConfusionSmoke(inst, color);
                    // Puffs live 20 s; UpdateConfusion ages them, fades them and removes them.
                    _confVanillaPuffs.Add(new ConfusionSmokePuff { Smoke = inst, FixTrans = trans, AnchorPos = worldPos, Remaining = (Fix)20.0 });
                }
                // Returning here means drawn clouds are only made when no smoke template exists.
                return;
            }

            for (int i = 0; i < offsets.Length; i++)
            {
                var worldPos = center + offsets[i];
                Fix r = (Fix)2.0;
                var outer = VfxHelper.CreateCircleVisual("ConfusionSmokeOuter", worldPos, (float)r * 2f, new Color(0.58f, 0.14f, 0.92f, 0.48f), 18, false, true);
                var inner = VfxHelper.CreateCircleVisual("ConfusionSmokeInner", worldPos, (float)r * 1.15f, new Color(0.86f, 0.38f, 1f, 0.38f), 19, false, true);

                // Clouds start drifting outward at a quarter of their offset, e.g. (1.55, 0.55)
                // gives (0.3875, 0.1375). Phase i × 1.3 keeps their pulses apart.
                _confClouds.Add(new ConfusionCloud { Pos = worldPos, Vel = offsets[i] * (Fix)0.25, Radius = r, Remaining = (Fix)20.0, Outer = outer, Inner = inner, Phase = i * 1.3f });
            }
        }

        // ────────────────────────────────────────────────────
        //  Za Warudo public cast entry
        // ────────────────────────────────────────────────────

        public void CastZaWarudo(PlayerInfo info)
        {
            // Without an ability instance there is no hold phase; the overload below activates at
            // once.
            CastZaWarudo(info, null);
        }

        public void CastZaWarudo(PlayerInfo info, ZaWarudoAbility ability)
        {
            // Casting during another player's time stop only unlocks the achievement and registers
            // a counter. The active caster casting again does nothing.
            if (IsZaWarudoActive && info.playerId != ZaWarudoCasterId)
            {
                ModAchievements.TryUnlockForPlayer(info.playerId, "za_warudo_finger_spin");
                RegisterTimeStopCounter(info.playerId);
                return;
            }
            if (IsZaWarudoActive && info.playerId == ZaWarudoCasterId) return;

            var slime = VfxHelper.FindSlimeByPlayerId(info.playerId);
            if (!VfxHelper.IsSlimeValidAndAlive(slime)) return;

            // Starting a cast while a different player is in long-mode charging also unlocks the
            // achievement.
            if (_zaWarudoChargingCasters.Count > 0 && !_zaWarudoChargingCasters.Contains(info.playerId))
                ModAchievements.TryUnlockForPlayer(info.playerId, "za_warudo_finger_spin");

            if (ability == null)
            {
                ActivateZaWarudo(info.playerId, VfxHelper.GetSlimePosition(slime), 4.0, false);
                return;
            }

            Vec2 startPos = VfxHelper.GetSlimePosition(slime);
            // Fix.Max of these constants always yields 2.0, the hold length passed to BeginHold.
            Fix maxHoldDuration = Fix.Max((Fix)(0.95), (Fix)2.0);

            // The hold starts in short mode with only the tap ring; the other visuals are made in
            // OnZaWarudoHoldTick.
            var hd = new ZaWarudoHoldData
            {
                EnteredLongMode = false,
                HoverPos = startPos,
                InnerRing = VfxHelper.CreateCircleVisual("ZaWarudoTapRing", startPos, 2.3f, new Color(1f, 0.92f, 0.25f, 0.8f), 32, true, false)
            };

            // The cleanup lambda passes the session's hold data back to CleanupZaWarudoHold.
            AbilityHoldController.EnsureInstance().BeginHold(
                info, ability, (Fix)20.0, maxHoldDuration, hd,
                OnZaWarudoHoldTick,
                OnZaWarudoHoldRelease,
                s => CleanupZaWarudoHold(s.CasterId, (ZaWarudoHoldData)s.UserData)
            );
        }

        private void OnZaWarudoHoldTick(HoldSession s, SlimeController caster, Player p, Fix dt)
        {
            // Each tick casts the shared hold data back from the session before touching the
            // visuals.
            var hd = (ZaWarudoHoldData)s.UserData;
            if (hd == null || caster == null || caster.body == null) return;
            // If another player's stop begins mid-hold, this hold is cancelled.
            if (IsZaWarudoActive && ZaWarudoCasterId != s.CasterId) { AbilityHoldController.EnsureInstance().CancelHoldForPlayer(s.CasterId, true); return; }

            Vec2 pos = VfxHelper.GetSlimePosition(caster);
            // For a viewer who must not see this caster, visuals are disabled but the hold logic
            // still runs.
            bool viewerIsPrivate = VisualIsolationGuard.IsPlayerHiddenFromLocal(s.CasterId);

            // Transition into fully gold extended state once crossing threshold
            if (!hd.EnteredLongMode && s.Elapsed >= ZaWarudoShortThreshold)
            {
                hd.EnteredLongMode = true;
                hd.HoverPos = pos;
                // Joining the charging set is what lets other casters' CastZaWarudo detect this
                // charge.
                _zaWarudoChargingCasters.Add(s.CasterId);

                hd.GoldAura = VfxHelper.CreateCircleVisual("ZaWarudoCastGlow", hd.HoverPos, 3.4f, new Color(1f, 0.8f, 0.08f, 0.65f), 30, false, true);
                hd.OuterRing = VfxHelper.CreateCircleVisual("ZaWarudoCastOuterRing", hd.HoverPos, 8.8f, new Color(1f, 0.95f, 0.28f, 0.98f), 33, true, false);
                hd.LightPillar = VfxHelper.CreateLineVisual("ZaWarudoCastPillar", 1.35f, new Color(1f, 0.86f, 0.16f, 0.72f), 29, 2);
                hd.LightPillar.endWidth = 0.25f;

                // The sound key includes the caster id so that CleanupZaWarudoHold can stop
                // exactly this sound.
                ModAssets.PlayManagedSound(string.Format("zw_cast_{0}", s.CasterId), ModAssets.SfxZaWarudoCast, 1f, false);
                if (!viewerIsPrivate) SpawnRingPulse(hd.HoverPos, 1.5f, 9f, new Color(1f, 0.92f, 0.22f, 0.96f), 0.34, true, 35);
            }

            if (!hd.EnteredLongMode)
            {
                if (hd.InnerRing != null)
                {
                    hd.InnerRing.enabled = !viewerIsPrivate;
                    hd.InnerRing.transform.position = new Vector3((float)pos.x, (float)pos.y, -1.1f);
                    // In short mode the tap ring grows from 2.2 to 3.1 as Elapsed nears the
                    // threshold.
                    var f = 2.2f + (float)(s.Elapsed / ZaWarudoShortThreshold) * 0.9f;
                    hd.InnerRing.transform.localScale = new Vector3(f, f, 1f);
                }
                return;
            }

            // In long mode the caster is pinned to HoverPos by a teleport and zeroed velocities on
            // every tick.
            VfxHelper.TeleportSlime(caster, hd.HoverPos, Vec2.zero, Vec2.zero);
            caster.body.selfImposedVelocity = Vec2.zero;
            caster.body.externalVelocity = Vec2.zero;

            // Progress runs 0–1 over the hold time after the threshold. The 0.2 floor avoids
            // dividing by zero or a tiny value when the threshold is close to the maximum hold.
            Fix remainingDur = Fix.Max((Fix)0.2, s.MaxHoldDuration - ZaWarudoShortThreshold);
            float progress = Mathf.Clamp01((float)((s.Elapsed - ZaWarudoShortThreshold) / remainingDur));
            var ringPos = new Vector3((float)hd.HoverPos.x, (float)hd.HoverPos.y, -1.1f);

            if (hd.GoldAura != null)
            {
                hd.GoldAura.enabled = !viewerIsPrivate;
                hd.GoldAura.transform.position = ringPos;
                // The aura grows from 3.2 to 8.2 with a fast ±0.28 flicker, and its colour shifts
                // toward pale gold.
                float ga = Mathf.Lerp(3.2f, 8.2f, progress) + Mathf.Sin(Time.time * 24f) * 0.28f;
                hd.GoldAura.transform.localScale = new Vector3(ga, ga, 1f);
                hd.GoldAura.color = Color.Lerp(new Color(1f, 0.78f, 0.08f, 0.58f), new Color(1f, 0.98f, 0.65f, 0.92f), progress);
            }
            if (hd.OuterRing != null)
            {
                hd.OuterRing.enabled = !viewerIsPrivate;
                hd.OuterRing.transform.position = ringPos;
                float cr = Mathf.Lerp(9.2f, 1.4f, progress); // Starts larger and closes inward till break
                hd.OuterRing.transform.localScale = new Vector3(cr, cr, 1f);
            }
            if (hd.InnerRing != null)
            {
                hd.InnerRing.enabled = !viewerIsPrivate;
                hd.InnerRing.transform.position = ringPos;
                float cr = Mathf.Lerp(2.3f, 3.8f, progress) + Mathf.Sin(Time.time * 30f) * 0.18f;
                hd.InnerRing.transform.localScale = new Vector3(cr, cr, 1f);
                hd.InnerRing.color = new Color(1f, 0.98f, 0.62f, 0.96f);
            }
            if (hd.LightPillar != null)
            {
                hd.LightPillar.enabled = !viewerIsPrivate;
                // The pillar stretches from 10 to 18 half-length while its width narrows.
                float halfLength = Mathf.Lerp(10f, 18f, progress);
                hd.LightPillar.SetPosition(0, ringPos + new Vector3(0f, -halfLength, 0.05f));
                hd.LightPillar.SetPosition(1, ringPos + new Vector3(0f, halfLength, 0.05f));
                float w = Mathf.Lerp(1.55f, 0.42f, progress); // Compresses into an intense slice
                hd.LightPillar.startWidth = w;
                hd.LightPillar.endWidth = w;
            }

            hd.PulseTick++;
            // Every fourth tick adds a ring pulse and sparks, unless the viewer is hidden from
            // this caster.
            if (!viewerIsPrivate && hd.PulseTick % 4 == 0)
            {
                SpawnRingPulse(hd.HoverPos, 7.6f, 1f, new Color(1f, 0.92f, 0.18f, 0.92f), 0.28, true, 34);
                SpawnSparkBurst(hd.HoverPos, 6, 4.5f, 9.5f, 0.55f, new Color(1f, 0.96f, 0.45f, 1f), new Color(1f, 0.7f, 0.06f, 1f), 0.26, true);
            }
        }

        /// <summary>
        /// Cleans up first and then picks the outcome. A release in short mode calls
        /// ActivateZaWarudo with 1.0 and Consume(11). A long hold that reached within 0.04 s of the
        /// maximum, or that ended without the player releasing, calls it with 4.0 and Consume(20).
        /// A player release partway through long mode activates nothing and returns Consume(2.5).
        /// </summary>
        private HoldReleaseDecision OnZaWarudoHoldRelease(HoldSession s, SlimeController caster, Player p, bool releasedByPlayer)
        {
            var hd = (ZaWarudoHoldData)s.UserData;
            bool extended = hd != null && hd.EnteredLongMode;
            CleanupZaWarudoHold(s.CasterId, hd);
            // Without a caster the position falls back to the origin.
            Vec2 currentPos = caster != null ? VfxHelper.GetSlimePosition(caster) : Vec2.zero;

            if (!extended)
            {
                ActivateZaWarudo(s.CasterId, currentPos, 1.0, true);
                return HoldReleaseDecision.Consume((Fix)11.0);
            }

            if (releasedByPlayer == false || s.Elapsed >= s.MaxHoldDuration - (Fix)0.04)
            {
                ActivateZaWarudo(s.CasterId, currentPos, 4.0, false);
                return HoldReleaseDecision.Consume((Fix)20.0);
            }

            return HoldReleaseDecision.Consume((Fix)2.5);
        }

        /// <summary>
        /// The charging flag and the sound are cleared before the null check, so they are released
        /// even when there is no hold data.
        /// </summary>
        private void CleanupZaWarudoHold(int casterId, ZaWarudoHoldData hd)
        {
            _zaWarudoChargingCasters.Remove(casterId);
            ModAssets.StopManagedSound(string.Format("zw_cast_{0}", casterId));
            if (hd == null) return;
            DestroySafe(hd.GoldAura?.gameObject);
            DestroySafe(hd.OuterRing?.gameObject);
            DestroySafe(hd.InnerRing?.gameObject);
            DestroySafe(hd.LightPillar?.gameObject);
        }
    }
}
