/*
 * Implements three abilities on the shared manager: a life link that chains two players, a charged
 * arrow (Fuga) that flies in an arc and explodes, and a thrown confusion smoke grenade. A life
 * link is built when a hold is released and kept in _lifeLinks; each UpdateLifeLinks call then
 * dissolves it, kills the surviving partner, or redraws the chain. CastFuga queues one charge per
 * caster, and UpdateFugas grows that charge while the button is held, turns it into a projectile,
 * and steps the projectile until it detonates. CastConfusion stores a throw charge with its
 * preview visuals, and LaunchConfusionGrenade spawns the game's own smoke grenade prefab, found
 * through reflection, or a plain circle projectile if no prefab is found. IsLifeControlKillActive
 * and IsFugaKillActive are true only while their kill calls run.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.Abilities
{
    public partial class AnimePackManager : MonoUpdatable
    {
        /// <summary>
        /// Runs when a life-control hold ends. It removes the preview visuals, picks a target by
        /// the session's aim, and either cancels with a dim ring or records a new LifeLink and
        /// plays the link effects. Both outcomes pass the same (Fix)15 to the returned decision.
        /// </summary>
        private HoldReleaseDecision OnLifeControlHoldRelease(HoldSession s, SlimeController caster, Player p, bool releasedByPlayer)
        {
            LifeControlHoldData hd = (LifeControlHoldData)s.UserData;
            // Runs before the target check so the preview is removed on both the cancel path and
            // the success path.
            CleanupLifeControlHoldVisuals(hd);
            
            Vec2 casterPos = VfxHelper.GetSlimePosition(caster);
            List<SlimeController> targets = GetValidLifeControlTargets(s.CasterId);
            // Chooses from the valid targets using the direction stored on the hold session,
            // measured from the caster's current position.
            SlimeController target = PickLifeControlByAim(casterPos, s.AimDir, targets);
            if (target == null)
            {
                // A faint, short pulse is the only feedback when no target lies along the aim.
                SpawnRingPulse(casterPos, 0.8f, 3.2f, new Color(0.2f, 0.9f, 0.45f, 0.35f), 0.22, false, 32);
                return HoldReleaseDecision.Cancel((Fix)15);
            }

            int targetId = target.GetPlayerId();
            Vec2 targetPos = VfxHelper.GetSlimePosition(target);

            // The link stores player ids rather than controllers, so UpdateLifeLinks looks both
            // slimes up again every frame. UpdateLifeLinks writes indices 0 through 13 into both
            // chain lines, so the 14 passed here must stay in step with that loop.
            LifeLink link = new LifeLink
            {
                PlayerA = s.CasterId,
                PlayerB = targetId,
                ChainOuter = VfxHelper.CreateLineVisual("LifeChainOuter", 0.58f, new Color(0.08f, 1f, 0.38f, 0.42f), 25, 14),
                ChainCore = VfxHelper.CreateLineVisual("LifeChainCore", 0.18f, new Color(0.75f, 1f, 0.85f, 0.92f), 26, 14),
                CuffA = VfxHelper.CreateCircleVisual("LifeCuffA", casterPos, 2.3f, new Color(0.15f, 1f, 0.42f, 0.78f), 27, true, false),
                CuffB = VfxHelper.CreateCircleVisual("LifeCuffB", targetPos, 2.3f, new Color(0.15f, 1f, 0.42f, 0.78f), 27, true, false)
            };

            // The six beads all start at the caster. UpdateLifeLinks spreads them evenly between
            // the two players on its first pass.
            for (int i = 0; i < 6; i++)
            {
                link.Nodes.Add(VfxHelper.CreateCircleVisual("LifeChainLink", casterPos, 0.52f, new Color(0.25f, 1f, 0.48f, 0.85f), 27, true, false));
            }

            // From here on the link exists until UpdateLifeLinks removes it and destroys its
            // visuals.
            _lifeLinks.Add(link);
            SpawnRingPulse(casterPos, 0.8f, 3.6f, new Color(0.15f, 1f, 0.42f, 0.9f), 0.30, false, 32);
            SpawnRingPulse(targetPos, 0.8f, 3.6f, new Color(0.15f, 1f, 0.42f, 0.9f), 0.30, false, 32);
            ModAssets.PlaySound(ModAssets.SfxChainLink, new Vector3((float)casterPos.x, (float)casterPos.y, 0f), 0.35f);
            
            return HoldReleaseDecision.Consume((Fix)15);
        }

        /// <summary>
        /// Tolerates a null holder and null visuals. It destroys the range ring, aim line, selected
        /// ring and every candidate ring.
        /// </summary>
        private static void CleanupLifeControlHoldVisuals(LifeControlHoldData hd)
        {
            if (hd == null) return;
            
            DestroySafe(hd.RangeRing?.gameObject);
            DestroySafe(hd.AimLine?.gameObject);
            DestroySafe(hd.SelectedRing?.gameObject);
            for (int i = 0; i < hd.CandidateRings.Count; i++)
            {
                DestroySafe(hd.CandidateRings[i]?.gameObject);
            }
            // Emptying the list keeps a second cleanup call from touching objects that were
            // already destroyed.
            hd.CandidateRings.Clear();
        }

        /// <summary>
        /// Called every update. The loop over links runs backwards so that RemoveAt does not skip
        /// the entry that follows a removed one.
        /// </summary>
        private void UpdateLifeLinks()
        {
            if (_lifeLinks.Count == 0) return;
            PlayerHandler handler = PlayerHandler.Get();
            if (handler == null) return;
            // Counts every living player in the match, not only the linked pair.
            int alive = 0;
            List<Player> players = handler.PlayerList();
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null && players[i].IsAlive) alive++;
            }

            float t = UnityEngine.Time.time;
            for (int i = _lifeLinks.Count - 1; i >= 0; i--)
            {
                LifeLink link = _lifeLinks[i];
                Player a = handler.GetPlayer(link.PlayerA);
                Player b = handler.GetPlayer(link.PlayerB);
                bool aAlive = a != null && a.IsAlive;
                bool bAlive = b != null && b.IsAlive;
                // If both linked players are alive but at most two players remain, the link breaks
                // with no kill. For example, in a three-player match where the unlinked player
                // dies, alive becomes 2 and the pair is released to fight each other.
                if ((aAlive && bAlive) && alive <= 2)
                {
                    ModAssets.PlaySound(ModAssets.SfxChainBreak, UnityEngine.Vector3.zero, 0.35f);
                    DestroyLifeLink(link);
                    _lifeLinks.RemoveAt(i);
                    continue;
                }

                // Reached when one or both partners are dead or no longer returned by the handler.
                // Each survivor is killed through its own PlayerCollision, with the partner's id
                // passed to killPlayer. If both are gone, no kill happens and the link is simply
                // removed.
                if (!aAlive || !bAlive)
                {
                    // The flag is raised only around these kill calls. The finally block clears it
                    // even if killPlayer throws.
                    IsLifeControlKillActive = true;
                    try
                    {
                        if (aAlive)
                        {
                            SlimeController s = VfxHelper.FindSlimeByPlayerId(link.PlayerA);
                            if (s != null)
                            {
                                Vec2 pos = VfxHelper.GetSlimePosition(s);
                                SpawnSparkBurst(pos, 14, 4f, 12f, 0.65f, Color.white, new Color(0.1f, 1f, 0.35f, 1f), 0.4, false);
                                // Uses the active collision when there is one and falls back to
                                // the slime's base collision otherwise.
                                PlayerCollision linkedKiller = s.GetActivePlayerCollision() ?? s.GetPlayerCollision();
                                if (linkedKiller != null)
                                {
                                    linkedKiller.killPlayer(link.PlayerB, true, true, (CauseOfDeath)0);
                                }
                            }
                        }

                        if (bAlive)
                        {
                            SlimeController s = VfxHelper.FindSlimeByPlayerId(link.PlayerB);
                            if (s != null)
                            {
                                Vec2 pos = VfxHelper.GetSlimePosition(s);
                                SpawnSparkBurst(pos, 14, 4f, 12f, 0.65f, Color.white, new Color(0.1f, 1f, 0.35f, 1f), 0.4, false);
                                PlayerCollision linkedKiller = s.GetActivePlayerCollision() ?? s.GetPlayerCollision();
                                if (linkedKiller != null)
                                {
                                    linkedKiller.killPlayer(link.PlayerA, true, true, (CauseOfDeath)0);
                                }
                            }
                        }
                    }
                    finally
                    {
                        IsLifeControlKillActive = false;
                    }

                    // The break sound and cleanup run whether or not a survivor was found and
                    // killed.
                    ModAssets.PlaySound(ModAssets.SfxChainBreak, UnityEngine.Vector3.zero, 0.35f);
                    DestroyLifeLink(link);
                    _lifeLinks.RemoveAt(i);
                    continue;
                }

                SlimeController aSlime = VfxHelper.FindSlimeByPlayerId(link.PlayerA);
                SlimeController bSlime = VfxHelper.FindSlimeByPlayerId(link.PlayerB);
                // Both players are alive but a slime can't be found, so the link is kept and
                // simply not redrawn this frame.
                if (aSlime == null || bSlime == null) continue;

                Vec2 posA = VfxHelper.GetSlimePosition(aSlime);
                Vec2 posB = VfxHelper.GetSlimePosition(bSlime);
                // Every chain part is placed at z = -1, and the cuffs are moved to these same
                // points.
                Vector3 va = new Vector3((float)posA.x, (float)posA.y, -1f);
                Vector3 vb = new Vector3((float)posB.x, (float)posB.y, -1f);
                // The arch deepens with distance: players 10 units apart give a sag of 0.8. The
                // value is clamped to the range 0.30 to 2.2, and the upper limit is reached at
                // 27.5 units.
                float chainSag = UnityEngine.Mathf.Clamp(UnityEngine.Vector3.Distance(va, vb) * 0.08f, 0.30f, 2.2f);

                for (int k = 0; k < 14; k++)
                {
                    // f runs from 0 to 1 across the 14 points. The arch term is zero at both ends,
                    // so the chain meets each slime, but the travelling ripple of amplitude 0.14
                    // is not zero there, so the ends wobble slightly.
                    float f = k / 13f;
                    float sag = UnityEngine.Mathf.Sin(f * UnityEngine.Mathf.PI) * chainSag + UnityEngine.Mathf.Sin(t * 8f + f * 9f) * 0.14f;
                    Vector3 point = UnityEngine.Vector3.Lerp(va, vb, f) + new UnityEngine.Vector3(0f, -sag, 0f);
                    if (link.ChainOuter != null)
                    {
                        link.ChainOuter.SetPosition(k, point);
                    }
                    if (link.ChainCore != null)
                    {
                        link.ChainCore.SetPosition(k, point);
                    }
                }

                // The cuff scale oscillates between 1.9 and 2.3.
                float pulse = 2.1f + UnityEngine.Mathf.Sin(t * 7f) * 0.2f;
                if (link.CuffA != null)
                {
                    link.CuffA.transform.position = va;
                    link.CuffA.transform.localScale = new UnityEngine.Vector3(pulse, pulse, 1f);
                }
                if (link.CuffB != null)
                {
                    link.CuffB.transform.position = vb;
                    link.CuffB.transform.localScale = new UnityEngine.Vector3(pulse, pulse, 1f);
                }

                for (int o = 0; o < link.Nodes.Count; o++)
                {
                    if (link.Nodes[o] == null) continue;
                    // Beads sit at f = (o+1)/(Count+1), which is 1/7 through 6/7 for six beads, so
                    // none sits on a slime. They follow the arch but not the ripple.
                    float f = (o + 1f) / (link.Nodes.Count + 1f);
                    float sag = UnityEngine.Mathf.Sin(f * UnityEngine.Mathf.PI) * chainSag;
                    link.Nodes[o].transform.position = UnityEngine.Vector3.Lerp(va, vb, f) + new UnityEngine.Vector3(0f, -sag, 0f);
                }
            }
        }


        // ---------------------------------------------------------------
        // Fuga (Arrow)
        // ---------------------------------------------------------------
        public bool IsPlayerMovementLocked(int playerId)
        {
            // Reports a lock only while the player has a pending Fuga charge. An arrow already in
            // flight does not lock its caster.
            for (int i = 0; i < _fugaCharges.Count; i++)
            {
                if (_fugaCharges[i].CasterId == playerId) return true;
            }
            return false;
        }

        public void CastFuga(PlayerInfo info)
        {
            // Allows one charge per caster, so a repeated cast while charging is ignored.
            for (int i = 0; i < _fugaCharges.Count; i++)
            {
                if (_fugaCharges[i].CasterId == info.playerId) return;
            }

            SlimeController caster = VfxHelper.FindSlimeByPlayerId(info.playerId);
            Player player = PlayerHandler.Get()?.GetPlayer(info.playerId);
            if (caster == null || player == null) return;

            // The key is built from the player id so that UpdateFugas can stop this exact looping
            // sound on release or when the caster disappears.
            ModAssets.PlayManagedSound(string.Format("fuga_{0}", info.playerId), ModAssets.SfxFugaCharge);

            _fugaCharges.Add(new FugaChargeState
            {
                CasterId = info.playerId,
                ButtonIndex = info.AbilityButtonUsedIndex012,
                ChargeTime = Fix.Zero,
                AimDir = VfxHelper.GetSafeAimVector(player, info)
            });
        }

        /// <summary>
        /// Has two phases each update. First, pending charges grow and may release into
        /// projectiles. Then every projectile is stepped and may detonate. The MaxChargeSeconds
        /// value is also used as the projectile's maximum lifetime.
        /// </summary>
        private void UpdateFugas(Fix rawDt)
        {
            const double MaxChargeSeconds = 4.2;
            const double Gravity = -34;

            for (int i = _fugaCharges.Count - 1; i >= 0; i--)
            {
                FugaChargeState charge = _fugaCharges[i];
                // Each caster gets its own time step. A zero or negative step freezes both the
                // charge and the projectile for that player.
                Fix dt = GetPlayerDt(charge.CasterId, rawDt);
                if (dt <= Fix.Zero) continue;

                SlimeController caster = VfxHelper.FindSlimeByPlayerId(charge.CasterId);
                Player player = PlayerHandler.Get()?.GetPlayer(charge.CasterId);
                // If the caster's slime or player is gone, the charge is dropped along with its
                // sound and visual, and no arrow is fired.
                if (caster == null || player == null)
                {
                    ModAssets.StopManagedSound(string.Format("fuga_{0}", charge.CasterId));
                    FugaVfx.EnsureInstance().HideCharge(charge.CasterId);
                    _fugaCharges.RemoveAt(i);
                    continue;
                }

                // Holds the charging caster in place. On the ground all self-imposed velocity is
                // removed; in the air only the horizontal part is removed, so the caster still
                // rises or falls.
                if (caster.body != null)
                {
                    if (caster.playerPhysics != null && caster.playerPhysics.IsGrounded())
                    {
                        caster.body.selfImposedVelocity = Vec2.zero;
                    }
                    else
                    {
                        caster.body.selfImposedVelocity = new Vec2(Fix.Zero, caster.body.selfImposedVelocity.y);
                    }
                }

                charge.ChargeTime += dt;
                Vec2 aim = player.AimVector();
                // A squared length above 0.01 means a stick length above 0.1. Below that, the last
                // aim is kept, so letting go of the stick does not reset the direction.
                if (Vec2.SqrMagnitude(aim) > (Fix)0.01)
                {
                    charge.AimDir = Vec2.NormalizedSafe(aim);
                }

                // For example, 2.1 seconds of charge gives normalized 0.5, a launch speed of 27
                // and a blast radius of 8.15. Full charge (4.2 s) gives a speed of 38 and a radius
                // of 12.5.
                Fix normalized = Fix.Clamp01(charge.ChargeTime / (Fix)MaxChargeSeconds);
                float normFloat = (float)normalized;
                Fix launchSpeed = Fix.Lerp((Fix)16, (Fix)38, normalized);
                Vec2 casterPos = VfxHelper.GetSlimePosition(caster);
                // The preview receives the same speed and gravity that the projectile will use, so
                // the arc it shows can match the arrow's real flight.
                FugaVfx.EnsureInstance().SyncCharge(charge.CasterId, casterPos, charge.AimDir, normFloat, (float)launchSpeed, (float)Gravity);
                VfxHelper.IgniteSmokeInRadius(casterPos, (Fix)3.8);

                bool releaseByPlayer = !player.AbilityButtonIsDown(charge.ButtonIndex);
                // The shot fires on whichever comes first: the button being let go or the charge
                // reaching 4.2 seconds.
                bool autoRelease = charge.ChargeTime >= (Fix)MaxChargeSeconds;

                if (releaseByPlayer || autoRelease)
                {
                    ModAssets.StopManagedSound(string.Format("fuga_{0}", charge.CasterId));
                    FugaVfx.EnsureInstance().HideCharge(charge.CasterId);
                    
                    Fix blast = Fix.Lerp((Fix)3.8, (Fix)12.5, normalized);
                    // The arrow starts 1.8 units along the aim so it does not begin inside the
                    // caster.
                    Vec2 spawnPos = casterPos + charge.AimDir * (Fix)1.8;
                    ModAssets.PlaySound(ModAssets.SfxFugaShot, new Vector3((float)spawnPos.x, (float)spawnPos.y, 0f), 1f);

                    var projectile = new FugaProjectile
                    {
                        CasterId = charge.CasterId,
                        Pos = spawnPos,
                        Dir = charge.AimDir,
                        Vel = charge.AimDir * launchSpeed,
                        BlastRadius = blast,
                        LifeTime = Fix.Zero
                    };
                    // The arrow id and charge level are kept in dictionaries keyed by the
                    // projectile instance, and both must be removed when it detonates.
                    int fugaId = _nextFugaProjId++;
                    _fugaProjIds[projectile] = fugaId;
                    _fugaProjCharge[projectile] = normFloat;
                    _fugaProjectiles.Add(projectile);
                    FugaVfx.EnsureInstance().SyncArrow(fugaId, charge.CasterId, spawnPos, charge.AimDir, normFloat);
                    _fugaCharges.RemoveAt(i);
                }
            }

            DetPhysics physics = DetPhysics.Get();
            for (int i = _fugaProjectiles.Count - 1; i >= 0; i--)
            {
                FugaProjectile p = _fugaProjectiles[i];
                Fix dt = GetPlayerDt(p.CasterId, rawDt);
                if (dt <= Fix.Zero) continue;

                // Inside the area that IsInsideInfinity checks, the arrow's time runs at 4%, which
                // slows both its flight and its aging.
                if (JoJoPack3Manager.Instance != null && JoJoPack3Manager.Instance.IsInsideInfinity(p.Pos, p.CasterId)) dt *= (Fix)0.04;
                p.LifeTime += dt;
                // Gravity of -34 per second squared is applied before the drag factor. Drag
                // multiplies the velocity by 0.996 on every step, whatever the step length.
                p.Vel += new Vec2(Fix.Zero, (Fix)Gravity) * dt;
                p.Vel *= (Fix)0.996;

                Vec2 nextStep = p.Vel * dt;
                Fix sweepDist = Vec2.Magnitude(nextStep);
                // The flight direction follows the velocity. For a near-zero step the previous
                // direction is kept, which avoids dividing by almost zero.
                if (sweepDist > (Fix)0.001)
                {
                    p.Dir = nextStep / sweepDist;
                }

                Vec2 nextPos = p.Pos + nextStep;
                bool impact = false;
                
                if (physics != null && sweepDist > Fix.Zero)
                {
                    // The ray reaches 0.35 beyond this step so that thin walls just ahead are
                    // caught. On a hit the arrow is placed at the contact point.
                    RaycastInformation ray = physics.RaycastToClosestRoundedRect(p.Pos, p.Dir, sweepDist + (Fix)0.35);
                    if (ray.HitSomething())
                    {
                        nextPos = ray.nearPos;
                        impact = true;
                    }
                }

                // Check collision with players if nothing in the world was hit
                if (!impact)
                {
                    var slimes = VfxHelper.GetAliveSlimes();
                    for (int j = 0; j < slimes.Count; j++)
                    {
                        // For the first 0.25 seconds the arrow ignores its own caster, so it does
                        // not blow up on the slime that fired it.
                        if (slimes[j].GetPlayerId() == p.CasterId && p.LifeTime < (Fix)0.25) continue;
                        if (Vec2.Distance(nextPos, slimes[j].body.position) <= (Fix)1.65)
                        {
                            impact = true;
                            break;
                        }
                    }
                }

                p.Pos = nextPos;
                int currentFugaId = _fugaProjIds.TryGetValue(p, out var fId) ? fId : 0;
                // If the side entries are missing, id 0 and a charge of 0.7 are used.
                float currentCharge = _fugaProjCharge.TryGetValue(p, out var c) ? c : 0.7f;

                VfxHelper.IgniteSmokeInRadius(p.Pos, (Fix)3.6);
                // The arrow detonates on impact, after 4.2 seconds of lifetime, or when it falls
                // below y = -36.
                if (impact || p.LifeTime >= (Fix)MaxChargeSeconds || p.Pos.y < (Fix)(-36))
                {
                    FugaVfx.EnsureInstance().DetonateArrow(currentFugaId, p.CasterId, p.Pos, (float)p.BlastRadius);
                    VfxHelper.IgniteSmokeInRadius(p.Pos, p.BlastRadius * (Fix)1.2);
                    
                    AudioManager.Get()?.Play("explosion");
                    
                    // Raised only during the blast so that deaths caused inside ApplyRadialBlast
                    // can be told apart. The finally block always clears it.
                    IsFugaKillActive = true;
                    try
                    {
                        VfxHelper.ApplyRadialBlast(p.Pos, p.BlastRadius, (Fix)68, p.CasterId, true, false, true, (CauseOfDeath)0);
                    }
                    finally
                    {
                        IsFugaKillActive = false;
                    }
                    _fugaProjIds.Remove(p);
                    _fugaProjCharge.Remove(p);
                    _fugaProjectiles.RemoveAt(i);
                    continue;
                }

                FugaVfx.EnsureInstance().SyncArrow(currentFugaId, p.CasterId, p.Pos, p.Dir, currentCharge);
            }
        }

        // ---------------------------------------------------------------
        // Confusion
        // ---------------------------------------------------------------
        private static SmokeGrenadeExplode2 FindVanillaSmokeGrenadePrefab()
        {
            // Returns the cached prefab while the cached object still exists, so the scans below
            // run only on a miss.
            if (_cachedVanillaSmokeGrenadePrefab != null && _cachedVanillaSmokeGrenadePrefab.gameObject != null)
            {
                return _cachedVanillaSmokeGrenadePrefab;
            }

            // Preferred path: read each thrower's prefab field by reflection. The thrower whose
            // prefab carries SmokeGrenadeExplode2 also supplies the throw forces. Each force is
            // read only when its own field was found.
            ThrowItem2[] throwers = Resources.FindObjectsOfTypeAll<ThrowItem2>();
            if (throwers != null && ThrowItem2PrefabField != null)
            {
                for (int i = 0; i < throwers.Length; i++)
                {
                    if (throwers[i] == null) continue;
                    BoplBody body = ThrowItem2PrefabField.GetValue(throwers[i]) as BoplBody;
                    if (body == null) continue;
                    SmokeGrenadeExplode2 explode = body.GetComponent<SmokeGrenadeExplode2>();
                    if (explode == null) continue;

                    _cachedVanillaSmokeGrenadePrefab = explode;
                    if (ThrowItem2MinForceField != null) _vanillaSmokeMinThrow = (Fix)ThrowItem2MinForceField.GetValue(throwers[i]);
                    if (ThrowItem2MaxForceField != null) _vanillaSmokeMaxThrow = (Fix)ThrowItem2MaxForceField.GetValue(throwers[i]);
                    if (ThrowItem2GainField != null) _vanillaSmokeForceGain = (Fix)ThrowItem2GainField.GetValue(throwers[i]);
                    return explode;
                }
            }

            // Fallback path: accept a grenade that is not in a valid, loaded scene, which is taken
            // to be a prefab asset rather than a live instance. This path leaves the stored throw
            // forces unchanged.
            SmokeGrenadeExplode2[] all = Resources.FindObjectsOfTypeAll<SmokeGrenadeExplode2>();
            if (all != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    SmokeGrenadeExplode2 cand = all[i];
                    if (cand == null || cand.gameObject == null) continue;
                    if (cand.gameObject.scene.IsValid() && cand.gameObject.scene.isLoaded) continue;
                    _cachedVanillaSmokeGrenadePrefab = cand;
                    return cand;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses a value read from the game only when it passes its threshold, and a fixed default
        /// otherwise. For example, a read minimum of 10 yields 22. The maximum must exceed the
        /// chosen minimum by more than 6, or it becomes 40.
        /// </summary>
        private void GetConfusionThrowParams(out Fix minForce, out Fix maxForce, out Fix gain)
        {
            minForce = _vanillaSmokeMinThrow > (Fix)14 ? _vanillaSmokeMinThrow : (Fix)22;
            maxForce = _vanillaSmokeMaxThrow > minForce + (Fix)6 ? _vanillaSmokeMaxThrow : (Fix)40;
            gain = _vanillaSmokeForceGain > (Fix)8 ? _vanillaSmokeForceGain : (Fix)26;
        }

        public void CastConfusion(PlayerInfo info)
        {
            // Allows one throw charge per caster.
            for (int i = 0; i < _confThrows.Count; i++)
            {
                if (_confThrows[i].CasterId == info.playerId) return;
            }

            SlimeController caster = VfxHelper.FindSlimeByPlayerId(info.playerId);
            Player player = PlayerHandler.Get()?.GetPlayer(info.playerId);
            if (caster == null || player == null) return;

            SmokeGrenadeExplode2 vanillaGrenade = FindVanillaSmokeGrenadePrefab();
            // Reuses the game's own grenade sprite when the prefab is found. Otherwise a circle
            // sprite is used, drawn slightly larger.
            Sprite grenadeSprite = vanillaGrenade != null ? vanillaGrenade.GetComponentInChildren<SpriteRenderer>(true)?.sprite : null;

            Fix minThrowForce;
            Fix maxThrowForce;
            Fix force;
            // The throw starts at the minimum force.
            GetConfusionThrowParams(out minThrowForce, out maxThrowForce, out force);

            Vec2 dir = VfxHelper.GetSafeAimVector(player, info);
            // The held grenade preview appears 1.05 units along the aim from the caster.
            Vec2 handPos = VfxHelper.GetSlimePosition(caster) + dir * (Fix)1.05;

            GameObject handObj = new GameObject("ConfusionHandDummy");
            handObj.transform.position = new Vector3((float)handPos.x, (float)handPos.y, -1.1f);
            SpriteRenderer handRenderer = handObj.AddComponent<SpriteRenderer>();
            handRenderer.sprite = grenadeSprite != null ? grenadeSprite : VfxHelper.GetCircleSprite();
            handRenderer.color = new Color(0.78f, 0.25f, 1f, 1f);
            handRenderer.sortingOrder = 29;
            handObj.transform.localScale = grenadeSprite != null ? new Vector3(1f, 1f, 1f) : new Vector3(1.1f, 1.1f, 1f);

            LineRenderer aimLine = VfxHelper.CreateLineVisual("ConfusionThrowAim", 0.2f, new Color(0.84f, 0.36f, 1f, 0.8f), 28, 10);
            // The aim line tapers from 0.2 down to 0.05 in width.
            aimLine.endWidth = 0.05f;

            _confThrows.Add(new ConfusionThrowCharge
            {
                CasterId = info.playerId,
                ButtonIndex = info.AbilityButtonUsedIndex012,
                Elapsed = Fix.Zero,
                ThrowForce = minThrowForce,
                AimDir = dir,
                HandDummy = handRenderer,
                AimIndicator = aimLine
            });
        }

        /// <summary>
        /// Adds 30% of the player's own and external velocity to the throw. A throw that is fairly
        /// flat (dir.y between -0.35 and 0.78) also gets an upward boost of 3.2. Example: aiming
        /// (1,0) with force 22 while standing still gives (22, 3.2).
        /// </summary>
        private Vec2 ComputeConfusionLaunchVelocity(SlimeController caster, Vec2 dir, Fix throwForce)
        {
            PlayerBody body = VfxHelper.GetActivePlayerBody(caster) ?? caster.body;
            Vec2 playerMotion = body != null ? (body.selfImposedVelocity + body.externalVelocity) * (Fix)0.3 : Vec2.zero;
            Fix loftAssist = dir.y > (Fix)(-0.35) && dir.y < (Fix)0.78 ? (Fix)3.2 : Fix.Zero;
            return dir * throwForce + playerMotion + new Vec2(Fix.Zero, loftAssist);
        }

        private void LaunchConfusionGrenade(SlimeController caster, int casterId, Vec2 dir, Fix throwForce)
        {
            Vec2 casterFoot = VfxHelper.GetSlimePosition(caster);
            // The default spawn point is 1.45 units out. The ray checks 0.25 beyond that for
            // walls.
            Fix spawnDist = (Fix)1.45;
            
            DetPhysics physics = DetPhysics.Get();
            if (physics != null)
            {
                RaycastInformation ray = physics.RaycastToClosestRoundedRect(casterFoot, dir, spawnDist + (Fix)0.25);
                if (ray.HitSomething())
                {
                    // On a hit, the spawn point is pulled back to 0.45 short of the wall, but
                    // never closer than 0.35. A hit at 1.0 gives 0.55; a hit at 0.6 gives 0.35.
                    Fix safeDist = Vec2.Distance(casterFoot, ray.nearPos) - (Fix)0.45;
                    spawnDist = safeDist > (Fix)0.35 ? safeDist : (Fix)0.35;
                }
            }

            Vec2 spawnPos = casterFoot + dir * spawnDist;
            Vec2 launchVelocity = ComputeConfusionLaunchVelocity(caster, dir, throwForce);

            ModAssets.PlaySound(ModAssets.SfxConfusionSmoke, new Vector3((float)spawnPos.x, (float)spawnPos.y, 0f), 1f);

            SmokeGrenadeExplode2 vanillaGrenade = FindVanillaSmokeGrenadePrefab();
            if (vanillaGrenade != null)
            {
                SmokeGrenadeExplode2 spawned = FixTransform.InstantiateFixed(vanillaGrenade, spawnPos);
                if (spawned != null)
                {
                    // The prefab may be stored inactive, so the copy is switched on before use.
                    if (!spawned.gameObject.activeSelf)
                    {
                        spawned.gameObject.SetActive(true);
                    }

                    ConfusionVanillaGrenades.Add(spawned);

                    // The owner is set by reflection, first as a writable OwnerId property, then
                    // as an int field named OwnerId or ownerId. If none of these exists, the owner
                    // is left unset.
                    if (SmokeExplodeIdHolderField != null)
                    {
                        object idHolder = SmokeExplodeIdHolderField.GetValue(spawned);
                        if (idHolder != null)
                        {
                            PropertyInfo ownerProp = AccessTools.Property(idHolder.GetType(), "OwnerId");
                            if (ownerProp != null && ownerProp.CanWrite)
                            {
                                ownerProp.SetValue(idHolder, casterId);
                            }
                            else
                            {
                                FieldInfo ownerField = AccessTools.Field(idHolder.GetType(), "OwnerId") ?? AccessTools.Field(idHolder.GetType(), "ownerId");
                                if (ownerField != null && ownerField.FieldType == typeof(int))
                                {
                                    ownerField.SetValue(idHolder, casterId);
                                }
                            }
                        }
                    }

                    // Position and velocity are set after the owner so the grenade moves off with
                    // the computed launch velocity.
                    VfxHelper.SetObjectPositionAndVelocity(spawned.gameObject, spawnPos, launchVelocity);
                    TintGameObjectPurple(spawned.gameObject, new Color(0.76f, 0.24f, 1f, 1f));
                    return;
                }
            }

            // Fallback used only when no game prefab is found or the copy failed: a plain circle
            // projectile kept in _confProjectiles.
            SpriteRenderer renderer = VfxHelper.CreateCircleVisual("ConfusionGrenade", spawnPos, 1.3f, new Color(0.70f, 0.18f, 1f, 1f), 26, false, false);
            _confProjectiles.Add(new ConfusionProjectile
            {
                CasterId = casterId,
                Pos = spawnPos,
                Vel = launchVelocity,
                LifeTime = Fix.Zero,
                Visual = renderer
            });
        }

        /// <summary>
        /// Applies the given color to every sprite renderer in the object and its children,
        /// inactive ones included.
        /// </summary>
        private static void TintGameObjectPurple(GameObject go, Color color)
        {
            if (go == null) return;
            SpriteRenderer[] renderers = go.GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].color = color;
                }
            }
        }

        public bool IsPlayerConfused(int playerId)
        {
            Fix timer;
            // A player counts as confused only while a timer exists and is above zero.
            return _confusedTimers.TryGetValue(playerId, out timer) && timer > Fix.Zero;
        }

        public void ClearDebuffsFor(int playerId)
        {
            // Safe to call for a player with no debuff. The timer is removed, and the visual root
            // is destroyed and unregistered when one exists.
            _confusedTimers.Remove(playerId);
            ConfusedVisual visual;
            if (_confusedVisuals.TryGetValue(playerId, out visual))
            {
                DestroySafe(visual != null ? visual.Root : null);
                _confusedVisuals.Remove(playerId);
            }
        }
    }
}
