/*
 * Runs a hold-and-release hand ability. A cast records one pending charge per player, and each
 * simulation tick advances every charge by that player's time step. A charge fires a swipe once
 * the button is up after the minimum windup, or as soon as the maximum hold is reached. The swipe
 * first kills the nearest enemy in a circle ahead of the aim; failing that, it destroys hazards in
 * a slightly larger circle; failing that, it pulls the best-scored target along a widening beam to
 * a point just in front of the caster. The charge list, last aims and preview set are shared state
 * that ResetRound clears, and local erase-zone previews are refreshed after the charges each tick.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    public class TheHandoReworkManager
    {
        /// <summary>
        /// Singleton created lazily by EnsureInstance and never replaced afterwards.
        /// </summary>
        public static TheHandoReworkManager Instance { get; private set; }

        /// <summary>
        /// Measured in the same units as the dt given to UpdateSim. Releasing the button earlier
        /// than MinWindup does not fire the swipe at that moment. Reaching MaxHold fires it whether
        /// or not the button is still held.
        /// </summary>
        public const double MinWindup = 0.2;
        public const double MaxHold = 1.9;
        /// <summary>
        /// The zone centre sits EraseZoneOffset along the aim from the caster. For example, origin
        /// (0,0) with aim (1,0) gives centre (2.85,0). Players count within radius plus 0.55 (3.7),
        /// and hazards within radius plus 0.85 (4.0).
        /// </summary>
        public const double EraseZoneOffset = 2.85;
        public const double EraseZoneRadius = 3.15;

        /// <summary>
        /// A pull target must lie between 0.6 and PullMaxRange along the aim. Sideways, it must be
        /// within PullHalfWidth plus a per-kind padding plus 8% of its distance along the aim. The
        /// offsets give how far ahead of the caster each kind of pulled target is placed.
        /// </summary>
        public const double PullMaxRange = 42.0;
        public const double PullHalfWidth = 3.1;
        public const double PullEnemyOffset = 2.25;
        public const double PullHazardOffset = 1.05;
        public const double PullBlackHoleOffset = 2.65;

        /// <summary>
        /// CastTheHando's guard keeps this to at most one entry per caster id.
        /// </summary>
        private readonly List<HandoChargeState> _charges = new List<HandoChargeState>();
        /// <summary>
        /// Last aim with usable length for each player, written at cast time and whenever a charge
        /// reads a live aim.
        /// </summary>
        private readonly Dictionary<int, Vec2> _lastAimByPlayer = new Dictionary<int, Vec2>();
        /// <summary>
        /// Rebuilt every tick; the ids in it keep their previews and every other owner preview is
        /// hidden.
        /// </summary>
        private readonly HashSet<int> _previewActiveCasters = new HashSet<int>();

        /// <summary>
        /// AccessTools handles to private members; each is null-checked or null-conditioned before
        /// use.
        /// </summary>
        private static readonly FieldInfo SlimeAbilitiesField = AccessTools.Field(typeof(SlimeController), "abilities");
        private static readonly FieldInfo CooldownTimersField = AccessTools.Field(typeof(SlimeController), "abilityCooldownTimers");
        private static readonly MethodInfo SlimeIsAbilityReadyMethod = AccessTools.Method(typeof(SlimeController), "isAbilityReady");
        private static readonly MethodInfo SlimeIsFacingRightMethod = AccessTools.Method(typeof(SlimeController), "isFacingRight");
        private static readonly FieldInfo ArrowHasLandedField = AccessTools.Field(typeof(Arrow), "hasLanded");
        private static readonly FieldInfo BlackHoleVelocityField = AccessTools.Field(typeof(BlackHole), "velocity");

        /// <summary>
        /// Chooses the placement offset, the return velocity and the snap effect style for a pull.
        /// </summary>
        private enum PullTargetKind
        {
            None,
            EnemyPlayer,
            ArrowOrProjectile,
            GrenadeOrExplosive,
            BlackHole,
            PhysicsObject
        }

        /// <summary>
        /// Elapsed grows by the player's own dt, so a player frozen by GetPlayerDt also has a
        /// frozen charge.
        /// </summary>
        private class HandoChargeState
        {
            public int CasterId;
            /// <summary>
            /// Ability button polled each tick to detect release.
            /// </summary>
            public int ButtonIndex;
            public Fix Elapsed;
            public Vec2 AimDir;
            public bool IsLocalCaster;
        }

        /// <summary>
        /// Creates the singleton on first call; later calls return the same object.
        /// </summary>
        public static TheHandoReworkManager EnsureInstance()
        {
            if (Instance == null) Instance = new TheHandoReworkManager();
            return Instance;
        }

        /// <summary>
        /// Charges still in flight are discarded without firing a swipe.
        /// </summary>
        public void ResetRound()
        {
            _charges.Clear();
            _lastAimByPlayer.Clear();
            _previewActiveCasters.Clear();
            TheHandoReworkVfx.ForceClearAll();
        }

        /// <summary>Begin a charge; beam/kill execute on release or max hold.</summary>
        public void CastTheHando(PlayerInfo info)
        {
            // A caster who is already charging cannot start a second charge; the repeated cast is
            // ignored rather than restarting the timer.
            for (int i = 0; i < _charges.Count; i++)
            {
                if (_charges[i].CasterId == info.playerId) return;
            }

            SlimeController sc = VfxHelper.FindSlimeByPlayerId(info.playerId);
            Player owner = PlayerHandler.Get()?.GetPlayer(info.playerId);
            // No charge is recorded for a dead or invalid slime or an unknown player.
            if (!VfxHelper.IsSlimeValidAndAlive(sc) || owner == null) return;

            // Starting aim, kept for the swipe if the live aim later stays near zero.
            Vec2 aim = VfxHelper.GetSafeAimVector(owner, info);
            _lastAimByPlayer[info.playerId] = aim;
            _charges.Add(new HandoChargeState
            {
                CasterId = info.playerId,
                ButtonIndex = info.AbilityButtonUsedIndex012,
                Elapsed = Fix.Zero,
                AimDir = aim,
                IsLocalCaster = owner.IsLocalPlayer
            });
        }

        /// <summary>
        /// Once the game has ended, charges stop advancing and owner previews are hidden. A dt of
        /// zero or less skips both charges and previews.
        /// </summary>
        public void UpdateSim(Fix rawDt)
        {
            if (GameSessionHandler.HasGameEnded())
            {
                if (_previewActiveCasters.Count > 0)
                {
                    _previewActiveCasters.Clear();
                    // The set was just emptied, so every owner preview is hidden. The Count check
                    // makes this happen only on the first tick after the end.
                    TheHandoReworkVfx.EnsureInstance().HideUnusedOwnerPreviews(_previewActiveCasters);
                }
                return;
            }

            if (rawDt <= Fix.Zero) return;
            UpdateCharges(rawDt);
            UpdateLocalOwnerPreviews();
        }

        /// <summary>
        /// While ZaWarudo is active, a player not allowed to move gets zero dt, so their charge
        /// neither advances nor fires.
        /// </summary>
        private Fix GetPlayerDt(int playerId, Fix rawDt)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsZaWarudoActive)
            {
                if (!AnimePackManager.Instance.CanMoveDuringZaWarudo(playerId))
                    return Fix.Zero;
                return rawDt;
            }
            return rawDt;
        }

        private void UpdateCharges(Fix rawDt)
        {
            if (_charges.Count == 0) return;

            // Constants are converted to Fix once per tick instead of once per charge.
            Fix minW = (Fix)MinWindup;
            Fix maxH = (Fix)MaxHold;

            // Runs backwards because entries are removed inside the loop; removing index i leaves
            // the indices still to visit unchanged.
            for (int i = _charges.Count - 1; i >= 0; i--)
            {
                HandoChargeState st = _charges[i];
                Fix dt = GetPlayerDt(st.CasterId, rawDt);
                // A frozen charge skips everything, including the liveness check and the glow
                // update.
                if (dt <= Fix.Zero) continue;

                SlimeController sc = VfxHelper.FindSlimeByPlayerId(st.CasterId);
                Player owner = PlayerHandler.Get()?.GetPlayer(st.CasterId);
                // If the caster dies or vanishes, the charge is dropped without a swipe and its
                // glow is hidden.
                if (!VfxHelper.IsSlimeValidAndAlive(sc) || owner == null || sc.body == null)
                {
                    TheHandoReworkVfx.EnsureInstance().HideChargeHandGlow(st.CasterId);
                    _charges.RemoveAt(i);
                    continue;
                }

                st.Elapsed += dt;

                Vec2 liveAim = owner.AimVector();
                // Only an aim with squared length above 0.01 (length above 0.1) replaces the
                // stored one, so a centred stick keeps the last direction.
                if (Vec2.SqrMagnitude(liveAim) > (Fix)0.01)
                {
                    st.AimDir = Vec2.NormalizedSafe(liveAim);
                    _lastAimByPlayer[st.CasterId] = st.AimDir;
                }

                // Glow fills over MinWindup and then stays full: Elapsed 0.1 gives 0.5, and
                // anything from 0.2 up to 1.9 gives 1.
                float chargeT = Mathf.Clamp01((float)(st.Elapsed / minW));
                TheHandoReworkVfx.EnsureInstance().SyncChargeHandGlow(st.CasterId, sc.body.position, chargeT);

                bool still = owner.AbilityButtonIsDown(st.ButtonIndex);
                // Letting go before the windup does not cancel the charge. For example, a tap
                // released at 0.05 fires on the first tick where Elapsed reaches 0.2, because the
                // button is already up.
                bool releaseCharge = (st.Elapsed >= minW && !still);
                bool forceFull = st.Elapsed >= maxH;

                if (releaseCharge || forceFull)
                {
                    TheHandoReworkVfx.EnsureInstance().HideChargeHandGlow(st.CasterId);
                    // The charge is removed before the swipe runs, so each charge fires at most
                    // once.
                    _charges.RemoveAt(i);
                    ExecuteSwipe(sc, st.CasterId, st.AimDir);
                }
            }
        }

        /// <summary>
        /// Only casters whose player is reliably local and alive get a preview. hasTarget uses the
        /// same search as the swipe, so the preview shows whether a release now would reach an
        /// enemy.
        /// </summary>
        private void UpdateLocalOwnerPreviews()
        {
            _previewActiveCasters.Clear();
            for (int i = 0; i < _charges.Count; i++)
            {
                HandoChargeState st = _charges[i];
                if (!DimensionIsolation.IsPlayerLocalReliable(st.CasterId)) continue;
                SlimeController sc = VfxHelper.FindSlimeByPlayerId(st.CasterId);
                if (!VfxHelper.IsSlimeValidAndAlive(sc)) continue;

                Vec2 origin = VfxHelper.GetSlimePosition(sc);
                Vec2 eraseCenter = origin + st.AimDir * (Fix)EraseZoneOffset;
                bool hasTarget = FindPlayerInEraseZone(st.CasterId, eraseCenter) != null;

                _previewActiveCasters.Add(st.CasterId);
                TheHandoReworkVfx.EnsureInstance().SyncOwnerEraseZone(
                    st.CasterId,
                    origin,
                    eraseCenter,
                    st.AimDir,
                    (float)EraseZoneRadius,
                    true,
                    hasTarget);
            }

            // Owner previews whose caster ids are not in the set rebuilt above are hidden.
            TheHandoReworkVfx.EnsureInstance().HideUnusedOwnerPreviews(_previewActiveCasters);
        }

        /// <summary>
        /// Plays sound and slash every time, then applies exactly one outcome in priority order:
        /// player kill, hazard erase, spatial pull.
        /// </summary>
        private void ExecuteSwipe(SlimeController caster, int casterId, Vec2 dir)
        {
            Vec2 origin = caster.body.position;
            Vec2 eraseCenter = origin + dir * (Fix)EraseZoneOffset;

            ModAssets.PlaySound(ModAssets.SfxHandoErase, new Vector3((float)origin.x, (float)origin.y, 0f));
            TheHandoReworkVfx.EnsureInstance().PlayAnimeSlashRift(origin, dir, (float)EraseZoneOffset, (float)EraseZoneRadius);

            SlimeController target = FindPlayerInEraseZone(casterId, eraseCenter);
            if (target != null)
            {
                Vec2 kPos = VfxHelper.GetSlimePosition(target);
                TheHandoReworkVfx.EnsureInstance().PlayEraseKillBurst(kPos, dir);
                // Prefers the active collision and falls back to the plain one. Once a target is
                // found, the method returns even if neither collision exists, so hazards and pull
                // are skipped.
                PlayerCollision pc = target.GetActivePlayerCollision() ?? target.GetPlayerCollision();
                pc?.killPlayer(casterId, false, false, default(CauseOfDeath));
                return;
            }

            // A successful erase, including a meteor, ends the swipe without a pull.
            if (TryEraseHazardsInZone(eraseCenter, dir)) return;
            ExecuteSpatialPull(caster, casterId, origin, dir);
        }

        /// <summary>
        /// Uses radius 3.15 + 0.85 = 4.0. Meteors go to the meteor manager, then loose bodies and
        /// arrows are destroyed. Returns true if anything at all was erased.
        /// </summary>
        private bool TryEraseHazardsInZone(Vec2 eraseCenter, Vec2 dir)
        {
            Fix zr = (Fix)EraseZoneRadius + (Fix)0.85;
            bool any = false;

            if (MeteoriteReworkManager.Instance != null && MeteoriteReworkManager.Instance.TryEraseMeteorInZone(eraseCenter, zr)) any = true;

            BoplBody[] boplBodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
            for (int i = 0; i < boplBodies.Length; i++)
            {
                BoplBody body = boplBodies[i];
                if (body == null || body.IsDestroyed) continue;
                if (!body.gameObject.activeInHierarchy) continue;
                // Bodies with these components or with a slime are never erased here.
                if (body.GetComponent<StickyRoundedRectangle>() != null) continue;
                if (body.GetComponent<DPhysicsRoundedRect>() != null) continue;
                if (body.GetComponent<SlimeController>() != null) continue;
                FixTransform tf = body.GetFixTransform();
                if (tf == null || tf.IsDestroyed) continue;
                if (Vec2.Distance(eraseCenter, tf.position) > zr) continue;

                TheHandoReworkVfx.EnsureInstance().PlayEraseKillBurst(tf.position, dir);
                Updater.DestroyFix(body.gameObject);
                any = true;
            }

            // Arrows are scanned separately through their own FixTransform, independent of the
            // BoplBody pass.
            Arrow[] arrows = UnityEngine.Object.FindObjectsOfType<Arrow>();
            for (int i = 0; i < arrows.Length; i++)
            {
                Arrow a = arrows[i];
                if (a == null || a.IsDestroyed) continue;
                if (!a.gameObject.activeInHierarchy) continue;
                FixTransform tf = a.GetComponent<FixTransform>();
                if (tf == null || tf.IsDestroyed) continue;
                if (Vec2.Distance(eraseCenter, tf.position) > zr) continue;

                TheHandoReworkVfx.EnsureInstance().PlayEraseKillBurst(tf.position, dir);
                Updater.DestroyFix(a.gameObject);
                any = true;
            }

            return any;
        }

        // =========================================================
        // ==== SPATIAL PULL (PROJECTILE-AWARE) ====================
        // =========================================================

        private void ExecuteSpatialPull(SlimeController caster, int casterId, Vec2 origin, Vec2 dir)
        {
            // Scores every candidate by its distance along the beam with a per-kind bias; the
            // lowest score across all kinds wins.
            float maxRange = (float)PullMaxRange;
            float halfWidth = (float)PullHalfWidth;

            PullTargetKind bestKind = PullTargetKind.None;
            float bestAlong = float.MaxValue;
            SlimeController bestPlayer = null;
            BlackHole bestBh = null;
            GameObject bestObject = null;
            Vec2 bestPos = Vec2.zero;

            // Enemy players use padding 1.15 and score by plain distance; the caster and players
            // in other dimensions are skipped.
            List<SlimeController> players = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < players.Count; i++)
            {
                SlimeController sc = players[i];
                if (sc == null || sc.body == null) continue;
                int pid = sc.GetPlayerId();
                if (pid == casterId || IsTargetUnavailable(casterId, pid)) continue;
                Vec2 pp = VfxHelper.GetSlimePosition(sc);
                if (!TryBeam(pp, 1.15f, out float along)) continue;
                if (along >= bestAlong) continue;

                bestAlong = along;
                bestKind = PullTargetKind.EnemyPlayer;
                bestPlayer = sc;
                bestBh = null;
                bestObject = null;
                bestPos = pp;
            }

            BlackHole[] allBh = UnityEngine.Object.FindObjectsOfType<BlackHole>();
            for (int i = 0; i < allBh.Length; i++)
            {
                BlackHole bh = allBh[i];
                if (bh == null || bh.IsDestroyed) continue;
                if (!bh.gameObject.activeInHierarchy) continue;
                FixTransform tf = bh.GetComponent<FixTransform>();
                if (tf == null || tf.IsDestroyed) continue;
                if (!TryBeam(tf.position, 2.2f, out float along)) continue;
                // Black holes get a 0.5 bonus: one at along 10 scores 9.5 and beats a player at
                // 9.6.
                float score = along - 0.5f;
                if (score >= bestAlong) continue;

                bestAlong = score;
                bestKind = PullTargetKind.BlackHole;
                bestPlayer = null;
                bestBh = bh;
                bestObject = bh.gameObject;
                bestPos = tf.position;
            }

            // Platform-like bodies and flammable smoke are excluded from pulling.
            BoplBody[] boplBodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
            for (int i = 0; i < boplBodies.Length; i++)
            {
                BoplBody body = boplBodies[i];
                if (body == null || body.IsDestroyed) continue;
                if (!body.gameObject.activeInHierarchy) continue;
                if (body.GetComponent<StickyRoundedRectangle>() != null) continue;
                if (body.GetComponent<DPhysicsRoundedRect>() != null) continue;
                if (body.GetComponent<FlammableSmoke>() != null) continue;
                FixTransform tf = body.GetFixTransform();
                if (tf == null || tf.IsDestroyed) continue;

                // Landed arrows come back with skip set and are ignored.
                PullTargetKind kind = ClassifyBody(body.gameObject, out bool skip);
                if (skip) continue;
                // Hazards get a wider padding (1.55 against 0.9) and a 1.2 bonus, while plain
                // objects get a 0.5 penalty. A grenade at 12 scores 10.8 and beats a player at 11,
                // and an object at 10 scores 10.5 and loses to a player at 10.4.
                float radius = (kind == PullTargetKind.GrenadeOrExplosive || kind == PullTargetKind.ArrowOrProjectile) ? 1.55f : 0.9f;
                if (!TryBeam(tf.position, radius, out float along)) continue;
                float score = (kind == PullTargetKind.GrenadeOrExplosive || kind == PullTargetKind.ArrowOrProjectile)
                    ? along - 1.2f
                    : along + 0.5f;
                if (score >= bestAlong) continue;

                bestAlong = score;
                bestKind = kind;
                bestObject = body.gameObject;
                bestPlayer = null;
                bestBh = null;
                bestPos = tf.position;
            }

            // With nothing in the beam the swipe only plays its visuals.
            if (bestKind == PullTargetKind.None) return;

            switch (bestKind)
            {
                // The enemy is ungrounded first, then teleported 2.25 ahead with -dir*3.5, which
                // points back toward the caster.
                case PullTargetKind.EnemyPlayer:
                    if (bestPlayer == null) return;
                    {
                        Vec2 placement = origin + dir * (Fix)PullEnemyOffset;
                        ModAchievementsPack2.NotifyHandoPulledEnemy(casterId, bestPlayer, bestPos);
                        PlayerPhysics pp = bestPlayer.GetComponent<PlayerPhysics>();
                        if (pp != null && pp.IsGrounded()) pp.UnGround(true, false);
                        VfxHelper.TeleportSlime(bestPlayer, placement, Vec2.zero, -dir * (Fix)3.5);
                        TheHandoReworkVfx.EnsureInstance().PlaySpatialPullSnap(bestPos, placement, false);
                    }
                    break;
                // Arrows and grenades are both placed 1.05 ahead; arrows fly back at speed 34 and
                // explosives at 13, scaled by dir.
                case PullTargetKind.ArrowOrProjectile:
                    if (bestObject == null) return;
                    {
                        Vec2 placement = origin + dir * (Fix)PullHazardOffset;
                        VfxHelper.SetObjectPositionAndVelocity(bestObject, placement, -dir * (Fix)34.0);
                        ModAchievementsPack2.NotifyHandoPulledHazard(casterId, bestObject.GetInstanceID());
                        TheHandoReworkVfx.EnsureInstance().PlaySpatialPullSnap(bestPos, placement, true);
                    }
                    break;
                case PullTargetKind.GrenadeOrExplosive:
                    if (bestObject == null) return;
                    {
                        Vec2 placement = origin + dir * (Fix)PullHazardOffset;
                        VfxHelper.SetObjectPositionAndVelocity(bestObject, placement, -dir * (Fix)13.0);
                        ModAchievementsPack2.NotifyHandoPulledHazard(casterId, bestObject.GetInstanceID());
                        TheHandoReworkVfx.EnsureInstance().PlaySpatialPullSnap(bestPos, placement, true);
                    }
                    break;
                // The black hole is moved 2.65 ahead. Its velocity is written through the private
                // field when that field exists, otherwise through the helper.
                case PullTargetKind.BlackHole:
                    if (bestBh == null) return;
                    {
                        Vec2 placement = origin + dir * (Fix)PullBlackHoleOffset;
                        FixTransform bhTf = bestBh.GetComponent<FixTransform>();
                        if (bhTf != null && !bhTf.IsDestroyed)
                        {
                            bhTf.position = placement;
                            bhTf.SyncTransform();
                        }
                        if (BlackHoleVelocityField != null) BlackHoleVelocityField.SetValue(bestBh, -dir * (Fix)8.5);
                        else VfxHelper.SetObjectPositionAndVelocity(bestBh.gameObject, placement, -dir * (Fix)8.5);
                        TheHandoReworkVfx.EnsureInstance().PlaySpatialPullSnap(bestPos, placement, true);
                    }
                    break;
                // Plain physics objects reuse the enemy offset and get a slow return speed of 6.
                case PullTargetKind.PhysicsObject:
                    if (bestObject == null) return;
                    {
                        Vec2 placement = origin + dir * (Fix)PullEnemyOffset;
                        VfxHelper.SetObjectPositionAndVelocity(bestObject, placement, -dir * (Fix)6.0);
                        TheHandoReworkVfx.EnsureInstance().PlaySpatialPullSnap(bestPos, placement, false);
                    }
                    break;
            }

            // Projects the target onto the aim. along is the dot product with dir, which is the
            // distance along the aim when dir has unit length, and perp is the sideways remainder.
            // For example, origin (0,0), dir (1,0), target (10,3) and padding 1.15 give along 10,
            // perp 3 and limit 3.1+1.15+0.8 = 5.05, so the target is accepted.
            bool TryBeam(Vec2 targetPos, float extraRadius, out float alongOut)
            {
                alongOut = 0f;
                float dx = (float)targetPos.x - (float)origin.x;
                float dy = (float)targetPos.y - (float)origin.y;
                float along = dx * (float)dir.x + dy * (float)dir.y;
                // Excludes targets behind, beside or almost on top of the caster, and those past
                // the maximum range.
                if (along <= 0.6f || along > maxRange) return false;
                float px = dx - (float)dir.x * along;
                float py = dy - (float)dir.y * along;
                float perp = Mathf.Sqrt(px * px + py * py);
                float hw = halfWidth + extraRadius + along * 0.08f;
                if (perp > hw) return false;
                alongOut = along;
                return true;
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins: Arrow component, smoke-grenade component,
        /// component type names, GameObject name, then PhysicsObject. Within each component,
        /// explosive words are tested before projectile words. Missile means explosive in a type
        /// name but projectile in an object name.
        /// </summary>
        private static PullTargetKind ClassifyBody(GameObject go, out bool skipBody)
        {
            skipBody = false;
            if (go == null)
            {
                skipBody = true;
                return PullTargetKind.None;
            }

            Arrow arrow = go.GetComponent<Arrow>();
            if (arrow != null)
            {
                // A landed arrow is skipped. If the field could not be found, every arrow counts
                // as in flight.
                if (ArrowHasLandedField != null && (bool)ArrowHasLandedField.GetValue(arrow)) { skipBody = true; return PullTargetKind.None; }
                return PullTargetKind.ArrowOrProjectile;
            }

            if (go.GetComponent<SmokeGrenadeExplode2>() != null) return PullTargetKind.GrenadeOrExplosive;

            MonoBehaviour[] comps = go.GetComponents<MonoBehaviour>();
            for (int i = 0; i < comps.Length; i++)
            {
                MonoBehaviour mb = comps[i];
                if (mb == null) continue;
                string nm = mb.GetType().Name;
                if (nm.IndexOf("Grenade", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Mine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Bomb", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Missile", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Rocket", StringComparison.OrdinalIgnoreCase) >= 0) return PullTargetKind.GrenadeOrExplosive;
                if (nm.IndexOf("Projectile", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Spike", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("Spark", StringComparison.OrdinalIgnoreCase) >= 0) return PullTargetKind.ArrowOrProjectile;
            }

            string goName = go.name ?? string.Empty;
            if (goName.IndexOf("Grenade", StringComparison.OrdinalIgnoreCase) >= 0 ||
                goName.IndexOf("Mine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                goName.IndexOf("Bomb", StringComparison.OrdinalIgnoreCase) >= 0) return PullTargetKind.GrenadeOrExplosive;
            if (goName.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                goName.IndexOf("Missile", StringComparison.OrdinalIgnoreCase) >= 0) return PullTargetKind.ArrowOrProjectile;
            return PullTargetKind.PhysicsObject;
        }

        /// <summary>
        /// Returns the nearest eligible enemy strictly closer than 3.7 to the centre, or null if
        /// there is none. Equal distances keep the first one found.
        /// </summary>
        private SlimeController FindPlayerInEraseZone(int casterId, Vec2 eraseCenter)
        {
            float zr = (float)EraseZoneRadius;
            SlimeController best = null;
            float bestDist = zr + 0.55f;

            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < slimes.Count; i++)
            {
                SlimeController sc = slimes[i];
                if (sc == null || sc.body == null) continue;
                int pid = sc.GetPlayerId();
                if (pid == casterId || IsTargetUnavailable(casterId, pid)) continue;

                float d = SafeDist(eraseCenter, VfxHelper.GetSlimePosition(sc));
                if (d >= bestDist) continue;
                bestDist = d;
                best = sc;
            }

            return best;
        }

        /// <summary>
        /// Players in different dimensions can neither be erased nor pulled.
        /// </summary>
        private static bool IsTargetUnavailable(int casterId, int targetId)
        {
            return !DimensionIsolation.AreInSameDimension(casterId, targetId);
        }

        /// <summary>
        /// Linear search that returns null when the caster has no active charge.
        /// </summary>
        private HandoChargeState FindCharge(int casterId)
        {
            for (int i = 0; i < _charges.Count; i++)
            {
                if (_charges[i].CasterId == casterId) return _charges[i];
            }
            return null;
        }

        /// <summary>
        /// Finds the first TheHandoAbility in the private abilities list and asks isAbilityReady by
        /// reflection. If that returns false or throws, it compares the cooldown timer against the
        /// ability's cooldown instead.
        /// </summary>
        private static bool HasReadyTheHando(SlimeController sc)
        {
            if (sc == null || sc.IsDestroyed) return false;

            var abilities = SlimeAbilitiesField?.GetValue(sc) as List<AbilityMonoBehaviour>;
            if (abilities == null) return false;

            int abilityIndex = -1;
            for (int i = 0; i < abilities.Count; i++)
            {
                if (abilities[i] is TheHandoAbility)
                {
                    abilityIndex = i;
                    break;
                }
            }

            if (abilityIndex < 0 || abilityIndex >= abilities.Count || abilities[abilityIndex] == null)
                return false;

            if (SlimeIsAbilityReadyMethod != null)
            {
                try
                {
                    if ((bool)SlimeIsAbilityReadyMethod.Invoke(sc, new object[] { abilityIndex }))
                        return true;
                }
                catch { }
            }

            var timers = CooldownTimersField?.GetValue(sc) as Fix[];
            if (timers != null && abilityIndex < timers.Length)
                return timers[abilityIndex] >= abilities[abilityIndex].GetCooldown();

            return false;
        }

        /// <summary>
        /// Euclidean distance computed in float rather than Fix.
        /// </summary>
        private static float SafeDist(Vec2 a, Vec2 b)
        {
            float dx = (float)b.x - (float)a.x;
            float dy = (float)b.y - (float)a.y;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }
    }
}
