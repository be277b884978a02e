/*
 * Runs two abilities on the fixed-point simulation tick: a short parry window, and an emerald
 * attack that either fires a three-wave bolt splash or lays a web of strands that sends a homing
 * volley when an enemy touches it. The cast methods only create state records (parry windows,
 * barrages, webs, bolts) in the instance's lists and dictionaries. UpdateSim then advances them in
 * a fixed order each tick, with a per-owner delta that drops to zero for players frozen by a time
 * stop. Bolts from both attacks share one list, so the parry scan can grab and redirect them, and
 * every bolt hit counts toward a per-victim two-hit kill rule. ResetRound tears all of this down,
 * and UpdateSim calls it itself once the game has ended.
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
    /// Single shared instance created lazily by EnsureInstance. All state lives in instance fields,
    /// so callers must reach it through Instance or EnsureInstance to see the same records.
    /// </summary>
    public sealed class AbilityPack7Manager
    {
        /// <summary>
        /// Stays null until EnsureInstance first runs, so code that reads Instance directly has to
        /// handle null.
        /// </summary>
        public static AbilityPack7Manager Instance { get; private set; }

        public static AbilityPack7Manager EnsureInstance()
        {
            if (Instance == null)
            {
                Instance = new AbilityPack7Manager();
            }
            return Instance;
        }

        /// <summary>
        /// Clears every per-round record and destroys the locally owned visuals. Parry sprites are
        /// destroyed before the dictionary is cleared, because clearing drops the only references
        /// to them. _hieroSelectedModes and the two id counters are left alone, so a player's last
        /// chosen mode carries into the next round.
        /// </summary>
        public void ResetRound()
        {
            foreach (KeyValuePair<int, ParryWindowState> kv in _parries)
            {
                DestroyParryVisuals(kv.Value);
            }

            _parries.Clear();
            _parryPostGrace.Clear();
            _barrages.Clear();
            _webs.Clear();
            _emeralds.Clear();
            _emeraldVolleyHits.Clear();
            _emeraldVolleyTimers.Clear();

            for (int i = 0; i < _vfx.Count; i++)
            {
                DestroySafe(_vfx[i].Go);
            }
            _vfx.Clear();
            // Webs and bolts are dropped here without per-id RemoveWeb or RemoveBolt calls, so
            // their visuals are cleared in bulk instead.
            HierophantVfx.ForceClearAll();
        }

        /// <summary>
        /// Advances all ability state by one simulation step. Each subsystem converts rawDt into
        /// its owner's delta through GetPlayerDt, except the grace and volley timers.
        /// </summary>
        public void UpdateSim(Fix rawDt)
        {
            if (GameSessionHandler.HasGameEnded())
            {
                // The reset runs only while something is still active. Later ticks after game end
                // find empty collections and simply return.
                if (_parries.Count > 0 || _barrages.Count > 0 || _webs.Count > 0 || _emeralds.Count > 0 || _vfx.Count > 0)
                {
                    ResetRound();
                }
                return;
            }

            // A zero or negative step advances nothing, not even the cosmetic sprites.
            if (rawDt <= Fix.Zero)
            {
                return;
            }

            // During a rewind every timer, bolt and web stays exactly where it is.
            if (MandomReworkManager.Instance != null && MandomReworkManager.Instance.IsRewinding)
            {
                return;
            }

            UpdateTimedVfx((float)rawDt);
            // Parry windows are scanned before bolts move, so a parry catches bolts at their
            // previous-tick positions, and a redirected bolt travels with its new direction later
            // in this same tick.
            UpdateParryWindows(rawDt);
            UpdateSplashBarrages(rawDt);
            UpdateBarrierWebs(rawDt);
            UpdateEmeraldProjectiles(rawDt);
            // Receives rawDt directly rather than a per-player delta, so hit counters keep
            // expiring even while a time stop freezes the bolts.
            UpdateVolleyHitTimers(rawDt);
        }

        /// <summary>
        /// Opens a 0.38 second parry window for the caster. Resolution happens later, either in
        /// UpdateParryWindows (bolts, boulders, thrown bodies) or in TryInterceptDeathForParry
        /// (incoming kills).
        /// </summary>
        public void CastParry(PlayerInfo info, ParryAbility ability)
        {
            int casterId = info.playerId;
            // Only one window per caster; a recast while a window is open is ignored and does not
            // touch the cooldown.
            if (_parries.ContainsKey(casterId))
            {
                return;
            }

            SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
            Player player = PlayerHandler.Get()?.GetPlayer(casterId);
            if (!VfxHelper.IsSlimeValidAndAlive(caster) || player == null)
            {
                return;
            }

            if (ability != null)
            {
                // The full cooldown is applied at cast time. CompleteParrySuccess later lowers it
                // to 0.9 if the parry lands.
                ability.SetRuntimeCooldown((Fix)6.5);
            }

            Vec2 origin = VfxHelper.GetSlimePosition(caster);
            Vec2 aimDir = VfxHelper.GetSafeAimVector(player, info);
            // The slot index is stored so that a successful parry can zero that specific slot's
            // timer.
            int slotIndex = AbilityHoldController.FindSlotIndex(caster, ability, info.AbilityButtonUsedIndex012);

            // All three visuals are spawned at the caster and then repositioned and faded every
            // tick by UpdateParryVisuals.
            SpriteRenderer shield = VfxHelper.CreateCircleVisual("ParryArc", origin, 3.1f, new Color(0.28f, 0.9f, 1.0f, 0.96f), 270, true, false);
            SpriteRenderer glow = VfxHelper.CreateCircleVisual("ParryGlow", origin, 2.5f, new Color(1.0f, 0.92f, 0.35f, 0.45f), 269, false, true);
            LineRenderer guard = VfxHelper.CreateLineVisual("ParryGuard", 0.36f, new Color(1.0f, 0.96f, 0.55f, 0.98f), 271, 2);
            guard.endWidth = 0.36f;

            // TotalDuration keeps the starting length so UpdateParryVisuals can turn Remaining
            // into a 0..1 progress value.
            _parries[casterId] = new ParryWindowState
            {
                CasterId = casterId,
                SlotIndex = slotIndex,
                Ability = ability,
                AimDir = aimDir,
                Remaining = (Fix)0.38,
                TotalDuration = (Fix)0.38,
                ShieldArc = shield,
                InnerGlow = glow,
                GuardLine = guard
            };

            AudioManager.Get()?.Play("abilityPickup");
        }

        /// <summary>
        /// Checks three places for a boulder: the slime itself, its active collision object (by
        /// component or by a case-insensitive "Boulder" substring in its name), and its active
        /// body. A null slime returns false.
        /// </summary>
        private static bool IsPlayerInBoulderForm(SlimeController sc)
        {
            if (sc == null) return false;
            if (sc.GetComponent<Boulder>() != null) return true;

            PlayerCollision col = sc.GetActivePlayerCollision();
            if (col != null && !col.IsDestroyed)
            {
                if (col.GetComponent<Boulder>() != null) return true;
                if (col.gameObject.name.IndexOf("Boulder", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }

            PlayerBody body = VfxHelper.GetActivePlayerBody(sc);
            if (body != null && body.GetComponent<Boulder>() != null) return true;

            return false;
        }

        /// <summary>
        /// Decides whether a pending death is absorbed by the victim's parry. It returns true while
        /// the victim is in post-parry grace, or when an open window resolves the hit. In every
        /// other case it returns false and the window stays open.
        /// </summary>
        public bool TryInterceptDeathForParry(PlayerCollision victimCol, int killerId, CauseOfDeath cause)
        {
            // A lethal overtime kill bypasses parrying entirely, even during grace.
            if (BoplAnimePack.SpecialRounds.OvertimeManager.IsOvertimeLethalKillActive) return false;

            if (victimCol == null || victimCol.IsDestroyed || GameSessionHandler.HasGameEnded())
            {
                return false;
            }

            int victimId = victimCol.GetPlayerId();
            // For 0.3 seconds after any successful parry, every death attempt is absorbed with no
            // further checks, so follow-up hits from the same exchange do not land.
            if (_parryPostGrace.ContainsKey(victimId))
            {
                return true;
            }

            if (!_parries.TryGetValue(victimId, out ParryWindowState pw) || pw == null)
            {
                return false;
            }

            // Drowning is never parried. The string match also covers other cause names containing
            // "Drown", not only the Drowned value.
            if (cause.ToString().IndexOf("Drown", StringComparison.OrdinalIgnoreCase) >= 0 || cause == CauseOfDeath.Drowned)
            {
                return false;
            }

            SlimeController victim = VfxHelper.FindSlimeByPlayerId(victimId);
            if (!VfxHelper.IsSlimeValidAndAlive(victim))
            {
                return false;
            }

            Vec2 victimPos = VfxHelper.GetSlimePosition(victim);
            Fix waterLevel = ModStats.GetCurrentWaterLevel();
            // A victim at or below water level plus 0.4 is not saved. For example, with water at
            // 2.0, a victim at y = 2.3 is refused and a victim at y = 2.5 can still parry.
            if (victimPos.y <= waterLevel + (Fix)0.4)
            {
                return false;
            }

            bool isPlayerParry = false;

            // The killer is only launched when it is another player with a non-negative id. Kills
            // with no such killer are still parried, just without a launch.
            if (killerId >= 0 && killerId != victimId)
            {
                SlimeController killer = VfxHelper.FindSlimeByPlayerId(killerId);
                if (VfxHelper.IsSlimeValidAndAlive(killer))
                {
                    bool killerInBoulder = IsPlayerInBoulderForm(killer);
                    // A killer counts as close melee within 8.5 units. Boulder-form killers are
                    // launched at any distance.
                    bool isCloseMelee = Vec2.Distance(victimPos, VfxHelper.GetSlimePosition(killer)) <= (Fix)8.5;

                    if (killerInBoulder || isCloseMelee)
                    {
                        LaunchParriedPlayer(killer, victimPos, pw.AimDir);
                        isPlayerParry = true;
                    }
                }
            }

            // Every path that reaches here closes the window and starts the grace period, whether
            // or not anyone was launched.
            CompleteParrySuccess(pw, victimPos, isPlayerParry);
            return true;
        }

        /// <summary>
        /// Counts down grace timers and open windows, keeps each window's aim current, and runs the
        /// target scan once per window per tick.
        /// </summary>
        private void UpdateParryWindows(Fix rawDt)
        {
            // Grace uses rawDt, so a time stop does not lengthen it.
            if (_parryPostGrace.Count > 0)
            {
                // Keys are copied because entries are removed or overwritten while iterating.
                List<int> graceKeys = new List<int>(_parryPostGrace.Keys);
                for (int i = 0; i < graceKeys.Count; i++)
                {
                    int pid = graceKeys[i];
                    Fix val = _parryPostGrace[pid] - rawDt;
                    if (val <= Fix.Zero) _parryPostGrace.Remove(pid);
                    else _parryPostGrace[pid] = val;
                }
            }

            if (_parries.Count == 0) return;

            // A copy is needed here too, since both the cleanup below and CompleteParrySuccess
            // remove entries from _parries mid-loop.
            List<int> keys = new List<int>(_parries.Keys);
            for (int k = 0; k < keys.Count; k++)
            {
                int pid = keys[k];
                if (!_parries.TryGetValue(pid, out ParryWindowState pw) || pw == null) continue;

                // A frozen caster's window is paused completely: no countdown, no aim update and
                // no scan.
                Fix dt = GetPlayerDt(pid, rawDt);
                if (dt <= Fix.Zero) continue;

                SlimeController caster = VfxHelper.FindSlimeByPlayerId(pid);
                Player player = PlayerHandler.Get()?.GetPlayer(pid);
                // If the caster is gone, the window is discarded without a success, so no cooldown
                // refresh or grace is granted.
                if (!VfxHelper.IsSlimeValidAndAlive(caster) || player == null)
                {
                    DestroyParryVisuals(pw);
                    _parries.Remove(pid);
                    continue;
                }

                pw.Remaining -= dt;
                Vec2 aim = player.AimVector();
                // The aim only updates when the stick is clearly deflected (squared length above
                // 0.01); otherwise the last direction is held.
                if (Vec2.SqrMagnitude(aim) > (Fix)0.01)
                {
                    pw.AimDir = Vec2.NormalizedSafe(aim);
                }

                Vec2 origin = VfxHelper.GetSlimePosition(caster);
                UpdateParryVisuals(pw, origin);

                // The scan still runs on the tick where Remaining reaches zero, so the final tick
                // of the window can still catch something.
                bool caught = TryScanAndParryTargets(pw, caster, origin);
                // When a catch happened, CompleteParrySuccess has already removed the entry, so
                // only an unsuccessful expired window is cleaned up here.
                if (!caught && pw.Remaining <= Fix.Zero)
                {
                    DestroyParryVisuals(pw);
                    _parries.Remove(pid);
                }
            }
        }

        /// <summary>
        /// Tests the shield zone for, in priority order: enemy bolts, enemy players in boulder
        /// form, and fast loose physics bodies. It stops at the first category that yields a catch.
        /// The zone is a 4.2-radius circle centred 1.35 ahead along the aim, joined with a small
        /// circle around the caster (3.2 units, or 3.0 for bodies).
        /// </summary>
        private bool TryScanAndParryTargets(ParryWindowState pw, SlimeController caster, Vec2 origin)
        {
            Fix shieldRange = (Fix)4.2;
            Vec2 shieldCenter = origin + pw.AimDir * (Fix)1.35;
            bool anyParried = false;
            Vec2 impactPos = origin;

            // Every bolt inside the zone is redirected in this one pass. The burst effect is
            // placed at the first bolt caught.
            for (int i = 0; i < _emeralds.Count; i++)
            {
                EmeraldProjectile em = _emeralds[i];
                // The caster's own bolts are never redirected.
                if (em.CasterId == pw.CasterId) continue;
                // Проверка измерений
                if (!DimensionIsolation.AreInSameDimension(pw.CasterId, em.CasterId)) continue;

                if (Vec2.Distance(shieldCenter, em.Pos) <= shieldRange || Vec2.Distance(origin, em.Pos) <= (Fix)3.2)
                {
                    // Ownership flips to the parrier and the old owner becomes the homing target.
                    // Resetting LifeTime to zero reopens the 0.36 second homing window in
                    // UpdateEmeraldProjectiles, and CanKillDirectly makes one hit lethal. Speed
                    // becomes 34 × 1.55 = 52.7.
                    int oldOwner = em.CasterId;
                    em.CasterId = pw.CasterId;
                    em.TargetPlayerId = oldOwner;
                    em.Dir = pw.AimDir;
                    em.Speed = (Fix)34.0 * (Fix)1.55;
                    em.LifeTime = Fix.Zero;
                    em.CanKillDirectly = true;
                    em.IsParried = true;
                    if (!anyParried)
                    {
                        anyParried = true;
                        impactPos = em.Pos;
                    }
                }
            }

            if (anyParried)
            {
                CompleteParrySuccess(pw, impactPos, false);
                return true;
            }

            // Only players in boulder form are parried here. The first one in range is launched
            // and the window closes.
            List<SlimeController> aliveSlimes = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < aliveSlimes.Count; i++)
            {
                SlimeController victim = aliveSlimes[i];
                if (victim == null) continue;
                int victimId = victim.GetPlayerId();
                if (victimId == pw.CasterId) continue;
                // Проверка измерений
                if (!DimensionIsolation.AreInSameDimension(pw.CasterId, victimId)) continue;

                if (!IsPlayerInBoulderForm(victim)) continue;

                Vec2 victimPos = VfxHelper.GetSlimePosition(victim);
                if (Vec2.Distance(shieldCenter, victimPos) <= shieldRange || Vec2.Distance(origin, victimPos) <= (Fix)3.2)
                {
                    LaunchParriedPlayer(victim, origin, pw.AimDir);
                    CompleteParrySuccess(pw, victimPos, true);
                    return true;
                }
            }

            // Scans every live BoplBody in the scene on each tick while a window is open.
            UnityEngine.Object[] allBodies = UnityEngine.Object.FindObjectsOfType(typeof(BoplBody));
            foreach (var objBody in allBodies)
            {
                BoplBody body = objBody as BoplBody;
                if (body == null || body.IsDestroyed || !body.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Platforms, rounded rects, smoke, players, slimes and pickups are excluded, so
                // only loose thrown or moving objects qualify.
                if (body.GetComponent<StickyRoundedRectangle>() != null ||
                    body.GetComponent<DPhysicsRoundedRect>() != null ||
                    body.GetComponent<FlammableSmoke>() != null ||
                    body.GetComponent<PlayerBody>() != null ||
                    body.GetComponent<SlimeController>() != null ||
                    body.GetComponent<DynamicAbilityPickup>() != null)
                {
                    continue;
                }

                // Bodies parented under a platform are skipped as well.
                if (body.transform.parent != null && body.transform.parent.GetComponentInParent<StickyRoundedRectangle>() != null)
                {
                    continue;
                }

                FixTransform fTrans = body.GetFixTransform();
                if (fTrans == null || fTrans.IsDestroyed) continue;

                GameObject go = body.gameObject;
                Fix bodyVelMag = Vec2.Magnitude(VfxHelper.GetObjectVelocity(go));
                // Objects slower than 3.5 are ignored, so resting items near the caster do not
                // trigger a parry.
                if (bodyVelMag < (Fix)3.5) continue;

                Vec2 bodyPos = fTrans.position;
                if (Vec2.Distance(shieldCenter, bodyPos) <= shieldRange || Vec2.Distance(origin, bodyPos) <= (Fix)3.0)
                {
                    // Launch speed is at least 44 and otherwise 1.85 times the incoming speed. An
                    // object at 20 leaves at 44 (since 37 < 44); an object at 30 leaves at 55.5.
                    Fix launchSpeed = Fix.Max((Fix)44.0, bodyVelMag * (Fix)1.85);
                    Vec2 launchVelocity = pw.AimDir * launchSpeed;

                    // The object is nudged 0.45 units along the aim so that it starts outside the
                    // zone it was caught in.
                    VfxHelper.SetObjectPositionAndVelocity(go, bodyPos + pw.AimDir * (Fix)0.45, launchVelocity);
                    try
                    {
                        // Any exception from the extra impulse is ignored, so the velocity set
                        // above still stands.
                        body.AddForce(pw.AimDir * (Fix)28.0, ForceMode2D.Impulse);
                    }
                    catch { }

                    Item item = go.GetComponent<Item>();
                    // ItemOwnerIdField is null if the field cannot be found, in which case
                    // ownership is left unchanged. Otherwise the item's OwnerId is set to the
                    // parrier.
                    if (item != null && ItemOwnerIdField != null)
                    {
                        try
                        {
                            ItemOwnerIdField.SetValue(item, pw.CasterId);
                        }
                        catch { }
                    }

                    // Only the first qualifying body is parried per tick.
                    CompleteParrySuccess(pw, bodyPos, false);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Throws a player along the parry aim at speed 74, tilted upward. For aim (1,0), the
        /// vector (1,0.24) normalises to about (0.972,0.233), which gives a velocity of roughly
        /// (71.9,17.3).
        /// </summary>
        private static void LaunchParriedPlayer(SlimeController victim, Vec2 origin, Vec2 aimDir)
        {
            Vec2 victimPos = VfxHelper.GetSlimePosition(victim);
            // The fallback direction runs from the parrier's position toward the launched player,
            // pushing them away.
            Vec2 dir = Vec2.SqrMagnitude(aimDir) > (Fix)0.01 ? Vec2.NormalizedSafe(aimDir) : SafeDir(origin, victimPos);
            Vec2 launchVelocity = Vec2.NormalizedSafe(new Vec2(dir.x, dir.y + (Fix)0.24)) * (Fix)74.0;

            // Both the active PlayerBody and the controller's own body receive the velocity; the
            // check below avoids writing to the same body twice.
            PlayerBody body = VfxHelper.GetActivePlayerBody(victim);
            if (body != null)
            {
                PlayerPhysics phys = body.GetComponent<PlayerPhysics>();
                if (phys != null && phys.IsGrounded())
                {
                    phys.UnGround(true, false);
                }

                // Self-imposed movement is zeroed so that only the launch velocity remains.
                body.selfImposedVelocity = Vec2.zero;
                body.externalVelocity = launchVelocity;
            }

            if (victim.body != null && victim.body != body)
            {
                PlayerPhysics victimPhys = victim.GetComponent<PlayerPhysics>();
                if (victimPhys != null && victimPhys.IsGrounded())
                {
                    victimPhys.UnGround(true, false);
                }

                victim.body.selfImposedVelocity = Vec2.zero;
                victim.body.externalVelocity = launchVelocity;
            }
        }

        /// <summary>
        /// Shared success path for all parry kinds: closes the window, starts the 0.3 second grace,
        /// refreshes the cooldown, and plays the effects.
        /// </summary>
        private void CompleteParrySuccess(ParryWindowState pw, Vec2 impactPos, bool isPlayerParry)
        {
            int casterId = pw.CasterId;
            SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
            // Visuals are destroyed and the entry removed before grace is set. Removing the entry
            // is what stops UpdateParryWindows from touching this window again.
            DestroyParryVisuals(pw);
            _parries.Remove(casterId);
            _parryPostGrace[casterId] = (Fix)0.3;

            // On success the cooldown drops to 0.9 and the slot timer is zeroed. The skip only
            // happens without an ability or a caster.
            if (pw.Ability != null && caster != null)
            {
                Fix refreshCd = (Fix)0.9;
                pw.Ability.SetRuntimeCooldown(refreshCd);
                AbilityHoldController.SetSlotTimer(caster, pw.SlotIndex, Fix.Zero);
            }

            // Visual effects are skipped for casters hidden from the local view, but the sound
            // below still plays.
            if (!VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId))
            {
                // Player parries use a yellow theme and a larger shake; bolt and object parries
                // use cyan.
                Color themeCol = isPlayerParry ? new Color(1.0f, 0.88f, 0.16f, 1.0f) : new Color(0.28f, 0.96f, 1.0f, 1.0f);
                SpawnBurstVfx(impactPos, 0.8f, 7.2f, themeCol, new Color(themeCol.r, themeCol.g, themeCol.b, 0f), 0.24f, true, 282);
                SpawnBurstVfx(impactPos, 0.5f, 4.4f, new Color(1f, 1f, 1f, 0.96f), new Color(themeCol.r, themeCol.g, themeCol.b, 0f), 0.16f, false, 283);

                // Ten sparks fan out every 36 degrees at speed 14, then slow down through
                // UpdateTimedVfx's damping.
                for (int i = 0; i < 10; i++)
                {
                    float angleRad = i * (Mathf.PI * 2f / 10f);
                    Vector3 velocity = new Vector3(Mathf.Cos(angleRad) * 14.0f, Mathf.Sin(angleRad) * 14.0f, 0f);
                    SpawnSparkVfx(impactPos, velocity, 0.72f, 0.10f, themeCol, new Color(1f, 1f, 1f, 0f), 0.24f, 284);
                }

                TriggerCameraShake(isPlayerParry ? 0.55f : 0.32f);
            }

            // If the player-parry clip is missing, the deflect clip is used instead.
            AudioClip parryClip = isPlayerParry && ModAssets.SfxParryPlayer != null
                ? ModAssets.SfxParryPlayer
                : ModAssets.SfxParryDeflect;
            ModAssets.PlaySound(parryClip, new Vector3((float)impactPos.x, (float)impactPos.y, 0f), 1f);
        }

        /// <summary>
        /// Animates the three parry visuals from the window's progress. For example, 0.19 remaining
        /// of 0.38 gives progress 0.5: shield scale lerps 2.4→3.6 to 3.0, and its alpha is (1 −
        /// 0.275) × 0.95 ≈ 0.69.
        /// </summary>
        private static void UpdateParryVisuals(ParryWindowState pw, Vec2 origin)
        {
            bool hide = VisualIsolationGuard.IsPlayerHiddenFromLocal(pw.CasterId);
            float lifeProgress = 1f - Mathf.Clamp01((float)(pw.Remaining / pw.TotalDuration));
            Vector3 originV3 = new Vector3((float)origin.x, (float)origin.y, -1.2f);
            Vector3 aim = new Vector3((float)pw.AimDir.x, (float)pw.AimDir.y, 0f);
            // side is the aim rotated 90 degrees counter-clockwise, used to lay the guard line
            // across the aim.
            Vector3 side = new Vector3(-aim.y, aim.x, 0f);

            if (pw.ShieldArc != null)
            {
                pw.ShieldArc.enabled = !hide;
                pw.ShieldArc.transform.position = originV3 + aim * 0.45f;
                float scale = Mathf.Lerp(2.4f, 3.6f, lifeProgress);
                pw.ShieldArc.transform.localScale = new Vector3(scale, scale, 1f);
                pw.ShieldArc.color = new Color(0.28f, 0.94f, 1.0f, (1f - lifeProgress * 0.55f) * 0.95f);
            }

            if (pw.InnerGlow != null)
            {
                pw.InnerGlow.enabled = !hide;
                pw.InnerGlow.transform.position = originV3 + aim * 0.85f;
                float scale = Mathf.Lerp(2.1f, 3.2f, lifeProgress);
                pw.InnerGlow.transform.localScale = new Vector3(scale, scale, 1f);
                pw.InnerGlow.color = new Color(1.0f, 0.92f, 0.35f, (1f - lifeProgress * 0.6f) * 0.48f);
            }

            if (pw.GuardLine != null)
            {
                pw.GuardLine.enabled = !hide;
                // The guard line sits 1.75 ahead of the caster and spans 2.9 units across the aim.
                Vector3 hilt = originV3 + aim * 1.75f;
                pw.GuardLine.SetPosition(0, hilt - side * 1.45f);
                pw.GuardLine.SetPosition(1, hilt + side * 1.45f);
                Color col = new Color(1f, 0.96f, 0.52f, 1f - lifeProgress * 0.5f);
                pw.GuardLine.startColor = col;
                pw.GuardLine.endColor = col;
            }
        }

        /// <summary>
        /// Null-safe for both the record and each renderer.
        /// </summary>
        private static void DestroyParryVisuals(ParryWindowState pw)
        {
            if (pw == null) return;
            DestroySafe(pw.ShieldArc?.gameObject);
            DestroySafe(pw.InnerGlow?.gameObject);
            DestroySafe(pw.GuardLine?.gameObject);
        }

        /// <summary>
        /// Returns the last wheel choice, defaulting to 0. Taking it modulo 2 keeps it within the
        /// two HieroWheelOptions entries: 0 is the splash and 1 is the web.
        /// </summary>
        private int GetHieroMode(int ownerId)
        {
            if (!_hieroSelectedModes.TryGetValue(ownerId, out int mode))
            {
                return 0;
            }
            return mode % 2;
        }

        /// <summary>
        /// This overload passes no ability, which takes the immediate-fire path below.
        /// </summary>
        public void CastHierophantGreen(PlayerInfo info)
        {
            CastHierophantGreen(info, null);
        }

        /// <summary>
        /// With an ability, it starts a hold session. A short tap fires the stored mode, while
        /// holding past 0.24 seconds opens a radial wheel that only changes the stored mode.
        /// </summary>
        public void CastHierophantGreen(PlayerInfo info, HierophantGreenAbility ability)
        {
            SlimeController caster = VfxHelper.FindSlimeByPlayerId(info.playerId);
            Player player = PlayerHandler.Get()?.GetPlayer(info.playerId);
            if (!VfxHelper.IsSlimeValidAndAlive(caster) || player == null)
            {
                return;
            }

            // Without an ability there is no hold and no wheel; the stored mode fires at once.
            if (ability == null)
            {
                Vec2 aimDirLegacy = VfxHelper.GetSafeAimVector(player, info);
                if (GetHieroMode(info.playerId) == 0)
                {
                    StartDirectEmeraldSplash(caster, info.playerId, aimDirLegacy);
                }
                else
                {
                    DeployEmeraldBarrierWeb(caster, info.playerId, aimDirLegacy);
                }
                return;
            }

            // Per-session scratch data read back by the callbacks through s.UserData.
            HieroHoldData data = new HieroHoldData
            {
                EnteredWheel = false,
                SelectedMode = GetHieroMode(info.playerId)
            };

            // Three callbacks follow: a per-tick update, a release handler that returns the
            // cooldown decision, and a final callback that only hides the wheel.
            AbilityHoldController.EnsureInstance().BeginHold(info, ability, (Fix)4.8, (Fix)4.5, data,
                
                (HoldSession s, SlimeController sc, Player pl, Fix dt) =>
                {
                    HieroHoldData d = s.UserData as HieroHoldData;
                    Vec2 center = VfxHelper.GetSlimePosition(sc);

                    // The wheel opens once the button has been held for 0.24 seconds. A release
                    // before that counts as a tap.
                    if (!d.EnteredWheel && s.Elapsed >= (Fix)0.24)
                    {
                        d.EnteredWheel = true;
                        d.SelectedMode = GetHieroMode(s.CasterId);
                        if (s.IsLocalCaster)
                        {
                            AudioManager.Get()?.Play("abilityPickup");
                        }
                    }

                    if (d.EnteredWheel)
                    {
                        // The choice is written to _hieroSelectedModes as soon as it changes, so
                        // it persists even if the session ends without a normal release.
                        int nextSelected = RadialVariationWheel.SelectOptionByAim(s.AimDir, HieroWheelOptions.Length, d.SelectedMode);
                        if (nextSelected != d.SelectedMode)
                        {
                            d.SelectedMode = nextSelected;
                            _hieroSelectedModes[s.CasterId] = d.SelectedMode;
                            if (s.IsLocalCaster)
                            {
                                AudioManager.Get()?.Play("abilityPickup");
                            }
                        }
                        RadialVariationWheel.SyncWheel(s.CasterId, center, HieroWheelOptions, d.SelectedMode, s.AimDir);
                    }
                },
                
                (HoldSession s, SlimeController sc, Player pl, bool releasedByPlayer) =>
                {
                    RadialVariationWheel.Hide(s.CasterId);
                    HieroHoldData d = s.UserData as HieroHoldData;

                    // Releasing after the wheel opened only saves the choice and cancels with 4.8;
                    // nothing is fired.
                    if (d.EnteredWheel)
                    {
                        _hieroSelectedModes[s.CasterId] = d.SelectedMode;
                        return HoldReleaseDecision.Cancel((Fix)4.8);
                    }

                    // A tap fires the stored mode. The splash consumes with 5.2 and the web with
                    // 6.5.
                    if (GetHieroMode(s.CasterId) == 0)
                    {
                        StartDirectEmeraldSplash(sc, s.CasterId, s.AimDir);
                        return HoldReleaseDecision.Consume((Fix)5.2);
                    }
                    else
                    {
                        DeployEmeraldBarrierWeb(sc, s.CasterId, s.AimDir);
                        return HoldReleaseDecision.Consume((Fix)6.5);
                    }
                },
                
                (HoldSession s) =>
                {
                    RadialVariationWheel.Hide(s.CasterId);
                });
        }

        /// <summary>
        /// Only queues a barrage. Because NextWaveTimer starts at zero, the first wave fires on the
        /// next UpdateSplashBarrages tick. A near-zero aim falls back to facing right.
        /// </summary>
        private void StartDirectEmeraldSplash(SlimeController caster, int casterId, Vec2 aimDir)
        {
            Vec2 dir = Vec2.SqrMagnitude(aimDir) > (Fix)0.01 ? Vec2.NormalizedSafe(aimDir) : Vec2.right;
            Vec2 center = VfxHelper.GetSlimePosition(caster);

            _barrages.Add(new SplashBarrageState
            {
                CasterId = casterId,
                AimDir = dir,
                WavesFired = 0,
                NextWaveTimer = Fix.Zero
            });

            ModAssets.PlaySound(ModAssets.SfxHierophantSplash, new Vector3((float)center.x, (float)center.y, 0f), 0.96f);
        }

        /// <summary>
        /// Fires each barrage's three waves over successive ticks. The list is walked backward so
        /// RemoveAt does not skip entries.
        /// </summary>
        private void UpdateSplashBarrages(Fix rawDt)
        {
            if (_barrages.Count == 0)
            {
                return;
            }

            for (int i = _barrages.Count - 1; i >= 0; i--)
            {
                SplashBarrageState barrage = _barrages[i];
                // A frozen caster's barrage pauses between waves instead of being dropped.
                Fix dt = GetPlayerDt(barrage.CasterId, rawDt);
                if (dt <= Fix.Zero)
                {
                    continue;
                }

                SlimeController caster = VfxHelper.FindSlimeByPlayerId(barrage.CasterId);
                Player player = PlayerHandler.Get()?.GetPlayer(barrage.CasterId);
                if (!VfxHelper.IsSlimeValidAndAlive(caster) || player == null)
                {
                    _barrages.RemoveAt(i);
                    continue;
                }

                // The aim is re-read every tick, so later waves follow the caster's current
                // direction.
                Vec2 aim = player.AimVector();
                if (Vec2.SqrMagnitude(aim) > (Fix)0.01)
                {
                    barrage.AimDir = Vec2.NormalizedSafe(aim);
                }

                barrage.NextWaveTimer -= dt;
                if (barrage.NextWaveTimer <= Fix.Zero)
                {
                    FireDirectSplashWave(caster, barrage.CasterId, barrage.AimDir, barrage.WavesFired);
                    barrage.WavesFired++;
                    // Waves are at least 0.085 apart: wave 0 on the first tick, wave 1 at 0.085 or
                    // later, wave 2 at 0.17 or later, for nine bolts in total.
                    barrage.NextWaveTimer = (Fix)0.085;

                    if (barrage.WavesFired >= 3)
                    {
                        _barrages.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Spawns three bolts for one wave. Each wave has its own spread and speed: ±7.5° at 38.5,
        /// then ±12.5° at 36, then ±5° at 41.
        /// </summary>
        private void FireDirectSplashWave(SlimeController caster, int casterId, Vec2 aimDir, int waveIdx)
        {
            Vec2 center = VfxHelper.GetSlimePosition(caster);
            DetPhysics det = DetPhysics.Get();

            float[] panAngles;
            Fix speed;
            if (waveIdx == 0)
            {
                panAngles = new float[] { -7.5f, 0f, 7.5f };
                speed = (Fix)38.5;
            }
            else if (waveIdx == 1)
            {
                panAngles = new float[] { -12.5f, 0f, 12.5f };
                speed = (Fix)36.0;
            }
            else
            {
                panAngles = new float[] { -5.0f, 0f, 5.0f };
                speed = (Fix)41.0;
            }

            for (int b = 0; b < panAngles.Length; b++)
            {
                Vec2 bDir = RotateVec2(aimDir, panAngles[b]);
                Fix spawnLen = (Fix)1.35;

                if (det != null)
                {
                    // A short 1.55 raycast keeps bolts from spawning inside geometry. A wall 1.0
                    // away gives a spawn distance of 0.75; a wall 0.4 away gives 0.15, which is
                    // raised to 0.35.
                    RaycastInformation rc = det.RaycastToClosestRoundedRect(center, bDir, (Fix)1.55);
                    if (rc.HitSomething())
                    {
                        spawnLen = Fix.Max((Fix)0.35, Vec2.Distance(center, rc.nearPos) - (Fix)0.25);
                    }
                }

                Vec2 spawnPos = center + bDir * spawnLen;
                // A target of -1 disables homing. These bolts live 1.85 seconds and need two hits
                // to kill.
                SpawnEmeraldBolt(casterId, -1, spawnPos, bDir, speed, (Fix)1.85, false);
            }

            if (waveIdx == 0 && caster.body != null)
            {
                // Only the first wave pushes the caster back, by 3.2 units of speed against the
                // aim.
                caster.body.externalVelocity -= aimDir * (Fix)3.2;
            }

            HierophantVfx.EnsureInstance().PlaySplashMuzzle(casterId, center, aimDir, waveIdx == 0);
            if (waveIdx == 0 && !VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId))
            {
                TriggerCameraShake(0.22f);
            }
        }

        /// <summary>
        /// Builds a web of up to five strands between anchor points around the caster. Anchors come
        /// from raycasts to nearby geometry, with free points on an ellipse as a fallback. Each
        /// anchor is tied to a platform when one is close enough, so the strand can follow it.
        /// </summary>
        private void DeployEmeraldBarrierWeb(SlimeController caster, int ownerId, Vec2 aimDir)
        {
            Vec2 origin = VfxHelper.GetSlimePosition(caster);
            DetPhysics det = DetPhysics.Get();
            // Platforms are gathered once and used to attach each anchor.
            StickyRoundedRectangle[] platforms = UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>();

            List<Vec2> anchors = new List<Vec2>(8);
            List<FixTransform> anchorPlats = new List<FixTransform>(8);

            if (det != null)
            {
                // A forward ray of 19 and a backward ray of 16 come first. Hits closer than 1.8 to
                // the caster are not used.
                RaycastInformation primary = det.RaycastToClosestRoundedRect(origin, aimDir, (Fix)19.0);
                if (primary.HitSomething() && SafeDist(origin, primary.nearPos) >= 1.8f)
                {
                    AddAnchor(primary.nearPos);
                }

                RaycastInformation secondary = det.RaycastToClosestRoundedRect(origin, -aimDir, (Fix)16.0);
                if (secondary.HitSomething() && SafeDist(origin, secondary.nearPos) >= 1.8f)
                {
                    AddAnchor(secondary.nearPos);
                }

                float aimAngle = Mathf.Atan2((float)aimDir.y, (float)aimDir.x);
                // Sixteen rays 22.5 degrees apart are cast. Even i walk offsets 0..7 and odd i
                // walk 8..15, so each direction is paired with its opposite (0°, 180°, 22.5°,
                // 202.5°, …). Casting stops at six anchors, and hits closer than 2.2 are skipped.
                for (int i = 0; i < 16 && anchors.Count < 6; i++)
                {
                    int offsetIdx = (i % 2 == 0) ? (i / 2) : (8 + i / 2);
                    float ang = aimAngle + offsetIdx * (Mathf.PI / 8f);
                    Vec2 dir = new Vec2((Fix)Mathf.Cos(ang), (Fix)Mathf.Sin(ang));
                    RaycastInformation rc = det.RaycastToClosestRoundedRect(origin, dir, (Fix)18.5);
                    if (rc.HitSomething() && SafeDist(origin, rc.nearPos) >= 2.2f)
                    {
                        AddAnchor(rc.nearPos);
                    }
                }
            }

            float baseAngle = Mathf.Atan2((float)aimDir.y, (float)aimDir.x) + 0.45f;
            // When fewer than four anchors were found, points are placed on an 8.2 × 6.8 ellipse
            // in 72-degree steps. The angles repeat after five steps, and AddAnchor rejects the
            // repeats.
            for (int attempt = 0; anchors.Count < 4 && attempt < 12; attempt++)
            {
                float ang = baseAngle + attempt * (Mathf.PI / 2.5f);
                Vec2 p = origin + new Vec2((Fix)(Mathf.Cos(ang) * 8.2f), (Fix)(Mathf.Sin(ang) * 6.8f));
                AddAnchor(p);
            }

            List<int> sortedIdx = new List<int>(anchors.Count);
            for (int i = 0; i < anchors.Count; i++) sortedIdx.Add(i);
            // Anchors are sorted by angle around the caster so that consecutive indices are
            // neighbours in a ring.
            sortedIdx.Sort((ia, ib) =>
            {
                float angA = Mathf.Atan2((float)(anchors[ia].y - origin.y), (float)(anchors[ia].x - origin.x));
                float angB = Mathf.Atan2((float)(anchors[ib].y - origin.y), (float)(anchors[ib].x - origin.x));
                return angA.CompareTo(angB);
            });

            // The web lives 18 seconds untriggered and cannot trigger during the first 0.3
            // seconds.
            EmeraldBarrierWeb web = new EmeraldBarrierWeb
            {
                WebId = _nextWebId++,
                OwnerId = ownerId,
                OriginPos = origin,
                Elapsed = Fix.Zero,
                Remaining = (Fix)18.0,
                ArmDelay = (Fix)0.30
            };

            int count = sortedIdx.Count;
            // With four or more anchors, two cross links go in first. For six anchors these are
            // 0↔3 and 1↔4.
            if (count >= 4)
            {
                LinkAnchors(sortedIdx[0], sortedIdx[count / 2]);
                LinkAnchors(sortedIdx[1], sortedIdx[(1 + count / 2) % count]);
            }

            // Ring links between angular neighbours then fill the web up to the five-strand limit.
            // LinkAnchors skips pairs closer than 2.6, so a web can end up with fewer strands.
            for (int i = 0; i < count && web.Strands.Count < 5; i++)
            {
                LinkAnchors(sortedIdx[i], sortedIdx[(i + 1) % count]);
            }

            int ownWebsCount = 0;
            int oldestIdx = -1;
            // Webs are appended in order, so the first match in the list is this owner's oldest
            // web.
            for (int i = 0; i < _webs.Count; i++)
            {
                if (_webs[i].OwnerId == ownerId)
                {
                    ownWebsCount++;
                    if (oldestIdx < 0) oldestIdx = i;
                }
            }
            // Dropping the oldest web before adding keeps each owner at no more than two webs.
            if (ownWebsCount >= 2 && oldestIdx >= 0)
            {
                RemoveWebAt(oldestIdx, false);
            }

            _webs.Add(web);
            HierophantVfx.EnsureInstance().PlayWebDeployFlash(ownerId, origin);

            ModAssets.PlaySound(ModAssets.SfxHierophantPlace, new Vector3((float)origin.x, (float)origin.y, 0f), 0.95f);

            // Rejects points within 3.6 of an existing anchor and records the platform under each
            // kept point, or null when none is near.
            void AddAnchor(Vec2 pt)
            {
                for (int i = 0; i < anchors.Count; i++)
                {
                    if (SafeDist(anchors[i], pt) < 3.6f)
                    {
                        return;
                    }
                }
                anchors.Add(pt);
                anchorPlats.Add(FindPlatformAtPoint(pt, platforms));
            }

            // Adds a strand unless the web is already full or the two ends are closer than 2.6.
            void LinkAnchors(int idxA, int idxB)
            {
                if (web.Strands.Count >= 5)
                {
                    return;
                }

                Vec2 a = anchors[idxA];
                Vec2 b = anchors[idxB];
                if (SafeDist(a, b) < 2.6f)
                {
                    return;
                }

                FixTransform plA = anchorPlats[idxA];
                FixTransform plB = anchorPlats[idxB];

                // The platform positions at creation are saved so UpdateBarrierWebs can shift each
                // end by how far its platform has moved.
                web.Strands.Add(new BarrierStrand
                {
                    PointA = a,
                    PointB = b,
                    PlatA = plA,
                    LastPlatPosA = (plA != null && !plA.IsDestroyed) ? plA.position : Vec2.zero,
                    PlatB = plB,
                    LastPlatPosB = (plB != null && !plB.IsDestroyed) ? plB.position : Vec2.zero
                });
            }
        }

        /// <summary>
        /// Moves strands with their platforms, expires untriggered webs, detects enemy contact, and
        /// fires the volley when the countdown ends. It also pushes the current geometry to
        /// HierophantVfx.
        /// </summary>
        private void UpdateBarrierWebs(Fix rawDt)
        {
            if (_webs.Count == 0)
            {
                return;
            }

            List<SlimeController> aliveSlimes = VfxHelper.GetAliveSlimes();
            // These buffers are reused across webs to avoid allocating per web.
            List<Vec2> syncPointsA = new List<Vec2>(6);
            List<Vec2> syncPointsB = new List<Vec2>(6);

            for (int w = _webs.Count - 1; w >= 0; w--)
            {
                EmeraldBarrierWeb web = _webs[w];
                // A frozen owner's web pauses entirely, including arming and the trigger
                // countdown.
                Fix dt = GetPlayerDt(web.OwnerId, rawDt);
                if (dt <= Fix.Zero)
                {
                    continue;
                }

                web.Elapsed += dt;
                web.Remaining -= dt;
                if (web.ArmDelay > Fix.Zero)
                {
                    web.ArmDelay -= dt;
                }

                // Each anchored end is shifted by its platform's movement since the last tick. A
                // strand is removed once either of its platforms is destroyed or deactivated;
                // unanchored ends stay fixed.
                for (int i = web.Strands.Count - 1; i >= 0; i--)
                {
                    BarrierStrand s = web.Strands[i];

                    if (s.PlatA != null)
                    {
                        if (s.PlatA.IsDestroyed || !s.PlatA.gameObject.activeInHierarchy)
                        {
                            web.Strands.RemoveAt(i);
                            continue;
                        }
                        Vec2 delta = s.PlatA.position - s.LastPlatPosA;
                        s.PointA += delta;
                        s.LastPlatPosA = s.PlatA.position;
                    }

                    if (s.PlatB != null)
                    {
                        if (s.PlatB.IsDestroyed || !s.PlatB.gameObject.activeInHierarchy)
                        {
                            web.Strands.RemoveAt(i);
                            continue;
                        }
                        Vec2 delta = s.PlatB.position - s.LastPlatPosB;
                        s.PointB += delta;
                        s.LastPlatPosB = s.PlatB.position;
                    }
                }

                // A web with no strands left is removed. Timed expiry only applies before
                // triggering; a triggered web always runs its countdown to the volley.
                if (web.Strands.Count == 0 || (!web.Triggered && web.Remaining <= Fix.Zero))
                {
                    RemoveWebAt(w, false);
                    continue;
                }

                if (!web.Triggered && web.ArmDelay <= Fix.Zero)
                {
                    // The first enemy within 1.35 of any strand triggers the web, and the outer
                    // loop stops after that.
                    for (int s = 0; s < aliveSlimes.Count && !web.Triggered; s++)
                    {
                        SlimeController victim = aliveSlimes[s];
                        if (victim == null) continue;
                        int victimId = victim.GetPlayerId();
                        if (victimId == web.OwnerId) continue;
                        // Проверка измерений
                        if (!DimensionIsolation.AreInSameDimension(web.OwnerId, victimId)) continue;

                        Vec2 victimPos = VfxHelper.GetSlimePosition(victim);
                        for (int i = 0; i < web.Strands.Count; i++)
                        {
                            if (DistancePointToSegment(victimPos, web.Strands[i].PointA, web.Strands[i].PointB) <= 1.35f)
                            {
                                web.Triggered = true;
                                web.TriggerCountdown = (Fix)0.22;
                                web.VictimId = victimId;
                                web.LastVictimPos = victimPos;
                                ModAssets.PlaySound(ModAssets.SfxHierophantSplash, new Vector3((float)victimPos.x, (float)victimPos.y, 0f), 1.0f);
                                break;
                            }
                        }
                    }
                }

                if (web.Triggered)
                {
                    // The victim's position is tracked during the countdown. If the victim dies,
                    // the last known position is kept as the volley target.
                    SlimeController victim = VfxHelper.FindSlimeByPlayerId(web.VictimId);
                    if (VfxHelper.IsSlimeValidAndAlive(victim))
                    {
                        web.LastVictimPos = VfxHelper.GetSlimePosition(victim);
                    }

                    web.TriggerCountdown -= dt;
                    // After 0.22 seconds the volley fires and the web is removed with a burst.
                    if (web.TriggerCountdown <= Fix.Zero)
                    {
                        FireBarrierVolley(web);
                        RemoveWebAt(w, true);
                        continue;
                    }
                }

                syncPointsA.Clear();
                syncPointsB.Clear();
                for (int i = 0; i < web.Strands.Count; i++)
                {
                    syncPointsA.Add(web.Strands[i].PointA);
                    syncPointsB.Add(web.Strands[i].PointB);
                }

                // deploy01 rises from 0 to 1 over the first 0.2 seconds. trigFlare rises over the
                // countdown; for example, 0.11 left out of 0.22 gives 0.5.
                float deploy01 = Mathf.Clamp01((float)(web.Elapsed / (Fix)0.20));
                float trigFlare = web.Triggered ? Mathf.Clamp01(1f - (float)(web.TriggerCountdown / (Fix)0.22)) : 0f;
                
                HierophantVfx.EnsureInstance().SyncWeb(
                    web.WebId,
                    web.OwnerId,
                    syncPointsA,
                    syncPointsB,
                    web.OriginPos,
                    deploy01,
                    web.Triggered,
                    trigFlare,
                    web.LastVictimPos
                );
            }
        }

        /// <summary>
        /// Fires nine bolts from points along the strands toward the victim, cycling through
        /// strands with b % strandCount.
        /// </summary>
        private void FireBarrierVolley(EmeraldBarrierWeb web)
        {
            Vec2 victimPos = web.LastVictimPos;
            int strandCount = web.Strands.Count;
            if (strandCount == 0) return;

            for (int b = 0; b < 9; b++)
            {
                BarrierStrand s = web.Strands[b % strandCount];
                // The start point slides along the strands from 22% to 78% of their length: b=0
                // gives 0.22, b=4 gives 0.50 and b=8 gives 0.78.
                float tFrac = 0.22f + 0.56f * ((float)b / (float)Mathf.Max(1, 8));
                Vec2 start = Vec2.Lerp(s.PointA, s.PointB, (Fix)tFrac);

                // Starts closer than 2.6 to the victim are moved onto a 5.2-radius ring at b × 40
                // degrees, so each bolt keeps some approach distance.
                if (SafeDist(start, victimPos) < 2.6f)
                {
                    float ang = b * (2f * Mathf.PI / 9f);
                    start = victimPos + new Vec2((Fix)(Mathf.Cos(ang) * 5.2f), (Fix)(Mathf.Sin(ang) * 5.2f));
                }

                Vec2 bDir = SafeDir(start, victimPos);
                // A three-step cycle sets both spread and speed: b%3 = 0,1,2 gives −3.5°, 0° and
                // +3.5° at 32.64, 35.36 and 38.08.
                float pan = (b % 3 - 1) * 3.5f;
                bDir = RotateVec2(bDir, pan);

                Fix speed = (Fix)34.0 * (Fix)(0.96f + (b % 3) * 0.08f);
                // Targeting the victim makes these bolts home for their first 0.36 seconds. They
                // live 2.4 seconds.
                SpawnEmeraldBolt(web.OwnerId, web.VictimId, start, bDir, speed, (Fix)2.4, false);
            }

            if (!VisualIsolationGuard.IsPlayerHiddenFromLocal(web.OwnerId))
            {
                TriggerCameraShake(0.38f);
            }
        }

        /// <summary>
        /// The strand ends are copied before removal so HierophantVfx receives the web's final
        /// geometry for its removal effect.
        /// </summary>
        private void RemoveWebAt(int index, bool burst)
        {
            EmeraldBarrierWeb web = _webs[index];
            List<Vec2> segA = new List<Vec2>(web.Strands.Count);
            List<Vec2> segB = new List<Vec2>(web.Strands.Count);
            for (int i = 0; i < web.Strands.Count; i++)
            {
                segA.Add(web.Strands[i].PointA);
                segB.Add(web.Strands[i].PointB);
            }

            _webs.RemoveAt(index);
            HierophantVfx.EnsureInstance().RemoveWeb(web.WebId, segA, segB, burst, web.OwnerId);
        }

        /// <summary>
        /// Bolt ids only increase (and are not reset between rounds), so each id stays unique for
        /// HierophantVfx. The visual is synced as soon as the bolt is spawned.
        /// </summary>
        private void SpawnEmeraldBolt(int casterId, int targetId, Vec2 pos, Vec2 dir, Fix speed, Fix maxLife, bool canKillDirectly)
        {
            int boltId = _nextBoltId++;
            _emeralds.Add(new EmeraldProjectile
            {
                BoltId = boltId,
                CasterId = casterId,
                TargetPlayerId = targetId,
                Pos = pos,
                Dir = dir,
                Speed = speed,
                LifeTime = Fix.Zero,
                MaxLife = maxLife,
                CanKillDirectly = canKillDirectly,
                IsParried = false
            });
            HierophantVfx.EnsureInstance().SyncBolt(boltId, casterId, pos, dir, false);
        }

        /// <summary>
        /// Moves every bolt by one step with optional homing, checks for a swept player hit and
        /// then a wall hit, and retires bolts on hit, wall or end of lifetime.
        /// </summary>
        private void UpdateEmeraldProjectiles(Fix rawDt)
        {
            if (_emeralds.Count == 0)
            {
                return;
            }

            DetPhysics det = DetPhysics.Get();
            // The list of living players is fetched once per tick and shared by all bolts.
            List<SlimeController> aliveSlimes = VfxHelper.GetAliveSlimes();

            for (int i = _emeralds.Count - 1; i >= 0; i--)
            {
                EmeraldProjectile em = _emeralds[i];
                // A frozen caster's bolts hang in place.
                Fix dt = GetPlayerDt(em.CasterId, rawDt);
                if (dt <= Fix.Zero) continue;

                if (JoJoPack3Manager.Instance != null && JoJoPack3Manager.Instance.IsInsideInfinity(em.Pos, em.CasterId))
                {
                    // Inside an infinity zone a bolt runs at 4% speed; a step of 0.02 becomes
                    // 0.0008. Its LifeTime also ages that slowly.
                    dt *= (Fix)0.04;
                }

                em.LifeTime += dt;

                // Homing only happens during the first 0.36 seconds of a bolt's lifetime and only
                // when it has a target.
                if (em.LifeTime < (Fix)0.36 && em.TargetPlayerId >= 0)
                {
                    SlimeController target = VfxHelper.FindSlimeByPlayerId(em.TargetPlayerId);
                    if (VfxHelper.IsSlimeValidAndAlive(target))
                    {
                        // Проверка измерений
                        if (DimensionIsolation.AreInSameDimension(em.CasterId, em.TargetPlayerId))
                        {
                            Vec2 targetPos = VfxHelper.GetSlimePosition(target);
                            Vec2 steerDir = SafeDir(em.Pos, targetPos);
                            // The turn rate is dt × 3.8, clamped to 1. For example, dt 0.02 moves
                            // the direction 7.6% of the way toward the target each tick.
                            Vec2 blend = Vec2.Lerp(em.Dir, steerDir, Fix.Clamp01(dt * (Fix)3.8));
                            if (Vec2.SqrMagnitude(blend) > (Fix)0.001)
                            {
                                em.Dir = Vec2.NormalizedSafe(blend);
                            }
                        }
                    }
                }

                Vec2 step = em.Dir * (em.Speed * dt);
                Fix stepLen = Vec2.Magnitude(step);
                Vec2 nextPos = em.Pos + step;
                bool hitWall = false;

                if (det != null && stepLen > Fix.Zero)
                {
                    // The ray reaches 0.15 beyond the step. On a hit the step is cut short at the
                    // contact point and the bolt is marked for removal.
                    RaycastInformation rc = det.RaycastToClosestRoundedRect(em.Pos, em.Dir, stepLen + (Fix)0.15);
                    if (rc.HitSomething())
                    {
                        nextPos = rc.nearPos;
                        hitWall = true;
                    }
                }

                SlimeController victimHit = null;
                // The hit test uses the whole path segment with a radius of 1.45, so fast bolts
                // cannot pass through a player between ticks. Only the first player found is hit.
                for (int v = 0; v < aliveSlimes.Count; v++)
                {
                    SlimeController victim = aliveSlimes[v];
                    if (victim == null) continue;
                    int victimId = victim.GetPlayerId();
                    if (victimId == em.CasterId) continue;
                    // Проверка измерений
                    if (!DimensionIsolation.AreInSameDimension(em.CasterId, victimId)) continue;

                    Vec2 victimPos = VfxHelper.GetSlimePosition(victim);
                    if (DistancePointToSegment(victimPos, em.Pos, nextPos) <= 1.45f)
                    {
                        victimHit = victim;
                        break;
                    }
                }

                // Player hits are checked before the wall, so a bolt stopping at a wall can still
                // hit a player on its shortened path.
                if (victimHit != null)
                {
                    bool victimDied = ApplyEmeraldHit(em, victimHit);
                    HierophantVfx.EnsureInstance().RemoveBolt(em.BoltId, nextPos, em.CasterId, true, victimDied);
                    _emeralds.RemoveAt(i);
                    continue;
                }

                em.Pos = nextPos;

                // Wall contact and lifetime are checked only after the bolt has moved onto its
                // final position.
                if (hitWall || em.LifeTime >= em.MaxLife)
                {
                    HierophantVfx.EnsureInstance().RemoveBolt(em.BoltId, em.Pos, em.CasterId, false, false);
                    _emeralds.RemoveAt(i);
                    continue;
                }

                HierophantVfx.EnsureInstance().SyncBolt(em.BoltId, em.CasterId, em.Pos, em.Dir, em.IsParried);
            }
        }

        /// <summary>
        /// Applies the two-hit rule. Each hit raises the victim's count and resets a shared 1.45
        /// second window; a second hit inside that window kills. Returns true only when a kill was
        /// issued.
        /// </summary>
        private bool ApplyEmeraldHit(EmeraldProjectile em, SlimeController victim)
        {
            int victimId = victim.GetPlayerId();
            int currentHits = _emeraldVolleyHits.TryGetValue(victimId, out int h) ? h : 0;
            currentHits += 1;
            _emeraldVolleyHits[victimId] = currentHits;
            _emeraldVolleyTimers[victimId] = (Fix)1.45;

            // A redirected bolt (CanKillDirectly) kills on its first hit. For example, hits at t=0
            // and t=1.0 kill on the second hit, but hits at t=0 and t=2.0 each count as a first
            // hit.
            if (em.CanKillDirectly || currentHits >= 2)
            {
                _emeraldVolleyHits.Remove(victimId);
                _emeraldVolleyTimers.Remove(victimId);

                // If neither collision exists, the counters are already cleared and no kill
                // happens.
                PlayerCollision col = victim.GetActivePlayerCollision() ?? victim.GetPlayerCollision();
                if (col == null)
                {
                    return false;
                }

                // The kill is credited to the bolt's current owner, which after a parry is the
                // parrier.
                col.killPlayer(em.CasterId, true, false, CauseOfDeath._default);

                if (!VisualIsolationGuard.IsPlayerHiddenFromLocal(em.CasterId))
                {
                    TriggerCameraShake(0.45f);
                }
                return true;
            }

            // Non-lethal hits knock the victim along the bolt's direction at 36, tilted upward by
            // 0.26 before normalising.
            Vec2 launchVelocity = Vec2.NormalizedSafe(new Vec2(em.Dir.x, em.Dir.y + (Fix)0.26)) * (Fix)36.0;

            PlayerBody body = VfxHelper.GetActivePlayerBody(victim);
            if (body != null)
            {
                PlayerPhysics phys = body.GetComponent<PlayerPhysics>();
                if (phys != null && phys.IsGrounded())
                {
                    phys.UnGround(true, false);
                }
                body.selfImposedVelocity = Vec2.zero;
                body.externalVelocity = launchVelocity;
            }

            if (victim.body != null && victim.body != body)
            {
                PlayerPhysics victimPhys = victim.GetComponent<PlayerPhysics>();
                if (victimPhys != null && victimPhys.IsGrounded())
                {
                    victimPhys.UnGround(true, false);
                }
                victim.body.selfImposedVelocity = Vec2.zero;
                victim.body.externalVelocity = launchVelocity;
            }

            return false;
        }

        /// <summary>
        /// Expires per-victim hit windows. When a timer runs out, the victim's hit count is
        /// forgotten too.
        /// </summary>
        private void UpdateVolleyHitTimers(Fix dt)
        {
            if (_emeraldVolleyTimers.Count == 0)
            {
                return;
            }

            List<int> keys = new List<int>(_emeraldVolleyTimers.Keys);
            for (int k = 0; k < keys.Count; k++)
            {
                int pid = keys[k];
                Fix val = _emeraldVolleyTimers[pid] - dt;
                if (val <= Fix.Zero)
                {
                    _emeraldVolleyTimers.Remove(pid);
                    _emeraldVolleyHits.Remove(pid);
                }
                else
                {
                    _emeraldVolleyTimers[pid] = val;
                }
            }
        }

        /// <summary>
        /// Finds the nearest active platform to a point, using its sprite bounds. bestDist starts
        /// at 2.25 squared distance, so only platforms within 1.5 units count; a point inside the
        /// bounds has distance 0.
        /// </summary>
        private static FixTransform FindPlatformAtPoint(Vec2 pt, StickyRoundedRectangle[] platforms)
        {
            if (platforms == null || platforms.Length == 0)
            {
                return null;
            }

            Vector3 p = new Vector3((float)pt.x, (float)pt.y, 0f);
            FixTransform best = null;
            float bestDist = 2.25f;

            for (int i = 0; i < platforms.Length; i++)
            {
                StickyRoundedRectangle rect = platforms[i];
                if (rect == null || !rect.gameObject.activeInHierarchy) continue;

                FixTransform t = rect.GetComponent<FixTransform>();
                if (t == null || t.IsDestroyed) continue;

                SpriteRenderer sr = rect.GetComponent<SpriteRenderer>();
                if (sr == null) continue;

                Bounds bn = sr.bounds;
                // The point is given the bounds' z so that only x and y affect the distance.
                Vector3 projectedP = new Vector3(p.x, p.y, bn.center.z);
                float d = bn.SqrDistance(projectedP);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = t;
                }
            }

            return best;
        }

        /// <summary>
        /// A ring burst grows from s0 to s1 while fading between the two colours. A non-ring burst
        /// is drawn filled instead.
        /// </summary>
        private void SpawnBurstVfx(Vec2 pos, float s0, float s1, Color c0, Color c1, float dur, bool ring, int sortOrder)
        {
            SpriteRenderer sr = VfxHelper.CreateCircleVisual("Pack7Burst", pos, s0, c0, sortOrder, ring, !ring);
            _vfx.Add(new TimedVfxItem
            {
                Go = sr.gameObject,
                Sr = sr,
                Vel = Vector3.zero,
                Age = 0f,
                Duration = dur,
                StartScale = s0,
                EndScale = s1,
                StartCol = c0,
                EndCol = c1
            });
        }

        /// <summary>
        /// Same timed record as a burst but with a velocity, so the spark drifts while it shrinks
        /// and fades.
        /// </summary>
        private void SpawnSparkVfx(Vec2 pos, Vector3 vel, float s0, float s1, Color c0, Color c1, float dur, int sortOrder)
        {
            SpriteRenderer sr = VfxHelper.CreateCircleVisual("Pack7Spark", pos, s0, c0, sortOrder, false, true);
            _vfx.Add(new TimedVfxItem
            {
                Go = sr.gameObject,
                Sr = sr,
                Vel = vel,
                Age = 0f,
                Duration = dur,
                StartScale = s0,
                EndScale = s1,
                StartCol = c0,
                EndCol = c1
            });
        }

        /// <summary>
        /// Ages and animates local sprites using plain float time, so they keep playing during a
        /// time stop. Items whose GameObject has already been destroyed are dropped.
        /// </summary>
        private void UpdateTimedVfx(float dt)
        {
            for (int i = _vfx.Count - 1; i >= 0; i--)
            {
                TimedVfxItem item = _vfx[i];
                item.Age += dt;
                if (item.Go == null || item.Age >= item.Duration)
                {
                    DestroySafe(item.Go);
                    _vfx.RemoveAt(i);
                    continue;
                }

                float k = Mathf.Clamp01(item.Age / Mathf.Max(0.01f, item.Duration));
                if (item.Vel != Vector3.zero)
                {
                    item.Go.transform.position += item.Vel * dt;
                    // Velocity is damped by 10% per update. After ten updates about 35% of it
                    // remains (0.9^10 ≈ 0.35).
                    item.Vel *= 0.90f;
                }

                float scale = Mathf.Lerp(item.StartScale, item.EndScale, k);
                item.Go.transform.localScale = new Vector3(scale, scale, 1f);

                if (item.Sr != null)
                {
                    item.Sr.color = Color.Lerp(item.StartCol, item.EndCol, k);
                }
            }
        }

        /// <summary>
        /// These reflection handles are looked up once. Each is null if the member is not found,
        /// and both places that use them check for null.
        /// </summary>
        private static readonly FieldInfo ItemOwnerIdField = AccessTools.Field(typeof(Item), "OwnerId");
        private static readonly MethodInfo CamAddTraumaMethod = AccessTools.Method(typeof(ShakableCamera), "AddTrauma");

        /// <summary>
        /// Open parry windows, keyed by caster id. There is at most one per caster.
        /// </summary>
        private readonly Dictionary<int, ParryWindowState> _parries = new Dictionary<int, ParryWindowState>();
        /// <summary>
        /// Remaining post-parry grace per player. While an entry exists, TryInterceptDeathForParry
        /// absorbs deaths.
        /// </summary>
        private readonly Dictionary<int, Fix> _parryPostGrace = new Dictionary<int, Fix>();
        /// <summary>
        /// The last wheel choice per player. ResetRound leaves it in place.
        /// </summary>
        private readonly Dictionary<int, int> _hieroSelectedModes = new Dictionary<int, int>();
        
        /// <summary>
        /// Splash barrages that still have waves to fire.
        /// </summary>
        private readonly List<SplashBarrageState> _barrages = new List<SplashBarrageState>(6);
        /// <summary>
        /// Live webs in creation order. DeployEmeraldBarrierWeb relies on that order to find an
        /// owner's oldest web.
        /// </summary>
        private readonly List<EmeraldBarrierWeb> _webs = new List<EmeraldBarrierWeb>(8);
        /// <summary>
        /// All live bolts from splash waves, web volleys and parries.
        /// </summary>
        private readonly List<EmeraldProjectile> _emeralds = new List<EmeraldProjectile>(48);
        /// <summary>
        /// Per-victim hit counts for the two-hit rule. Entries are cleared together with
        /// _emeraldVolleyTimers.
        /// </summary>
        private readonly Dictionary<int, int> _emeraldVolleyHits = new Dictionary<int, int>();
        private readonly Dictionary<int, Fix> _emeraldVolleyTimers = new Dictionary<int, Fix>();
        
        /// <summary>
        /// Short-lived burst and spark sprites that are animated and destroyed by UpdateTimedVfx.
        /// </summary>
        private readonly List<TimedVfxItem> _vfx = new List<TimedVfxItem>(48);
        /// <summary>
        /// Both counters start at 1 and only increase.
        /// </summary>
        private int _nextWebId = 1;
        private int _nextBoltId = 1;

        /// <summary>
        /// The option order matches the mode numbers: index 0 is the splash and index 1 is the web.
        /// </summary>
        private static readonly RadialOption[] HieroWheelOptions = new RadialOption[]
        {
            new RadialOption("EMERALD SPLASH", new Color(0.10f, 0.86f, 0.42f, 1f), null),
            new RadialOption("БАРЬЕР 20М", new Color(0.06f, 0.68f, 0.58f, 1f), null)
        };

        /// <summary>
        /// Mutable per-window record. It is updated in place each tick and dropped on success,
        /// expiry or loss of the caster.
        /// </summary>
        private sealed class ParryWindowState
        {
            public int CasterId;
            public int SlotIndex;
            public CustomInstantAbility Ability;
            public Vec2 AimDir;
            public Fix Remaining;
            public Fix TotalDuration;
            public SpriteRenderer ShieldArc;
            public SpriteRenderer InnerGlow;
            public LineRenderer GuardLine;
        }

        /// <summary>
        /// Scratch data for one Hierophant hold session: whether the wheel has opened and which
        /// option is currently highlighted.
        /// </summary>
        private sealed class HieroHoldData
        {
            public bool EnteredWheel;
            public int SelectedMode;
        }

        /// <summary>
        /// Progress of one three-wave splash: how many waves have fired and the time until the next
        /// one.
        /// </summary>
        private sealed class SplashBarrageState
        {
            public int CasterId;
            public Vec2 AimDir;
            public int WavesFired;
            public Fix NextWaveTimer;
        }

        /// <summary>
        /// One strand segment. An end with a platform follows that platform's movement; an end
        /// without one stays fixed.
        /// </summary>
        private sealed class BarrierStrand
        {
            public Vec2 PointA;
            public Vec2 PointB;
            public FixTransform PlatA;
            public Vec2 LastPlatPosA;
            public FixTransform PlatB;
            public Vec2 LastPlatPosB;
        }

        /// <summary>
        /// State of one web through arming, triggering and volley. VictimId stays -1 until the web
        /// triggers.
        /// </summary>
        private sealed class EmeraldBarrierWeb
        {
            public int WebId;
            public int OwnerId;
            public Vec2 OriginPos;
            public Fix Elapsed;
            public Fix Remaining;
            public Fix ArmDelay;
            public readonly List<BarrierStrand> Strands = new List<BarrierStrand>(6);
            public bool Triggered;
            public Fix TriggerCountdown;
            public Vec2 LastVictimPos;
            public int VictimId = -1;
        }

        /// <summary>
        /// One bolt. CasterId and TargetPlayerId are rewritten when a parry redirects it.
        /// </summary>
        private sealed class EmeraldProjectile
        {
            public int BoltId;
            public int CasterId;
            public int TargetPlayerId;
            public Vec2 Pos;
            public Vec2 Dir;
            public Fix Speed;
            public Fix LifeTime;
            public Fix MaxLife;
            public bool CanKillDirectly;
            public bool IsParried;
        }

        /// <summary>
        /// Animation record for a local sprite: it lerps scale and colour over Duration and drifts
        /// by Vel.
        /// </summary>
        private sealed class TimedVfxItem
        {
            public GameObject Go;
            public SpriteRenderer Sr;
            public Vector3 Vel;
            public float Age;
            public float Duration;
            public float StartScale;
            public float EndScale;
            public Color StartCol;
            public Color EndCol;
        }

        /// <summary>
        /// Rotates counter-clockwise by the given degrees in float and returns a normalised result.
        /// For example, (1,0) rotated by 90 gives about (0,1).
        /// </summary>
        private static Vec2 RotateVec2(Vec2 v, float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);
            float x = (float)v.x;
            float y = (float)v.y;
            return Vec2.NormalizedSafe(new Vec2((Fix)(x * cos - y * sin), (Fix)(x * sin + y * cos)));
        }

        /// <summary>
        /// Returns zero for a player who cannot move during an active time stop. Everything that
        /// player owns then pauses, because each update skips on a zero delta.
        /// </summary>
        private static Fix GetPlayerDt(int playerId, Fix rawDt)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsZaWarudoActive && !AnimePackManager.Instance.CanMoveDuringZaWarudo(playerId))
            {
                return Fix.Zero;
            }
            return rawDt;
        }

        /// <summary>
        /// Projects p onto segment ab and clamps to the ends. For example, p=(1,1) with a=(0,0) and
        /// b=(2,0) gives t=0.5 and a distance of 1.
        /// </summary>
        private static float DistancePointToSegment(Vec2 p, Vec2 a, Vec2 b)
        {
            float px = (float)p.x;
            float py = (float)p.y;
            float ax = (float)a.x;
            float ay = (float)a.y;
            float bx = (float)b.x;
            float by = (float)b.y;

            float dx = bx - ax;
            float dy = by - ay;
            float l2 = dx * dx + dy * dy;

            // Segments shorter than about 0.01 are treated as a single point.
            if (l2 < 0.0001f)
            {
                return Mathf.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));
            }

            float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / l2);
            float ox = ax + t * dx;
            float oy = ay + t * dy;
            return Mathf.Sqrt((px - ox) * (px - ox) + (py - oy) * (py - oy));
        }

        /// <summary>
        /// Euclidean distance in float, used for the anchor, strand and volley spacing thresholds.
        /// </summary>
        private static float SafeDist(Vec2 a, Vec2 b)
        {
            float dx = (float)b.x - (float)a.x;
            float dy = (float)b.y - (float)a.y;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Returns the unit direction from one point to another, falling back to facing right when
        /// the points are within 0.01.
        /// </summary>
        private static Vec2 SafeDir(Vec2 from, Vec2 to)
        {
            float dx = (float)to.x - (float)from.x;
            float dy = (float)to.y - (float)from.y;
            float len = Mathf.Sqrt(dx * dx + dy * dy);
            if (len < 0.01f)
            {
                return Vec2.right;
            }
            return new Vec2((Fix)(dx / len), (Fix)(dy / len));
        }

        /// <summary>
        /// Adds camera trauma through the reflected AddTrauma call. It does nothing if there is no
        /// camera or no method, and any exception is ignored.
        /// </summary>
        private static void TriggerCameraShake(float trauma)
        {
            try
            {
                ShakableCamera cam = UnityEngine.Object.FindObjectOfType(typeof(ShakableCamera)) as ShakableCamera;
                if (cam != null && CamAddTraumaMethod != null)
                {
                    CamAddTraumaMethod.Invoke(cam, new object[] { trauma });
                }
            }
            catch { }
        }

        /// <summary>
        /// Skips null and Unity-destroyed objects. Unity's Destroy takes effect at the end of the
        /// frame.
        /// </summary>
        private static void DestroySafe(GameObject go)
        {
            if (go != null)
            {
                UnityEngine.Object.Destroy(go);
            }
        }
    }
}
