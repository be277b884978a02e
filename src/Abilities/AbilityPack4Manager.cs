/*
 * Runs three combat abilities on the fixed-point simulation step. The flamethrower builds
 * per-player burn heat and leaves burning ground patches. Strong Hit charges while the button is
 * held, then ends in a dash and an area punch. Black Sun selects a target and then isolates the
 * caster and victim in their own dimension until a bite, a timeout or a re-press. One shared
 * instance keeps all of this state in lists and dictionaries keyed by player id: UpdateSim
 * advances each feature in a fixed order, and ResetRound stops sounds, restores changed physics,
 * scale, colour and renderers, and clears the per-round collections. Other systems read the Black
 * Sun state through the public predicates to filter kills, collisions, casts and dimension
 * membership, while EnforceBlackSunLateUpdate hides renderers each late frame so each client only
 * sees its own side of the split. Private engine members are reached through HarmonyLib reflection
 * handles, and each use checks its handle for null before calling it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

// ============================================================
// Pozostałe 3 umiejętności
//   - FLAMETHROWER  : strumień ognia, zostawia płonącą ziemię
//   - STRONG HIT    : przytrzymanie = ładowanie, puszczenie = zryw i uderzenie
//   - BLACK SUN     : wybór celu, potem osobny wymiar z ofiarą
// ============================================================
namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Plain class reached through a static singleton, so every ability caller and every predicate
    /// query shares the same lists of active casts, patches and dimensions.
    /// </summary>
    public class AbilityPack4Manager
    {
        /// <summary>
        /// Kill zone found by the first GetCurrentWaterLevel call; it is also used by the Black Sun
        /// water bounce to spawn splashes.
        /// </summary>
        private KillZone _cachedKillZone;
        /// <summary>
        /// Marks that the scene search already ran, so a map with no kill zone does not repeat
        /// FindObjectOfType on every water-level query; ResetRound clears it so the next round
        /// searches again.
        /// </summary>
        private bool _killZoneSearched;

        public static AbilityPack4Manager Instance { get; private set; }

        /// <summary>
        /// Creates the instance on first call only. Until then Instance stays null, which is why
        /// other systems test Instance before querying it.
        /// </summary>
        public static AbilityPack4Manager EnsureInstance()
        {
            if (Instance == null) Instance = new AbilityPack4Manager();
            return Instance;
        }

        /// <summary>
        /// Clears all round state. Each collection is walked before it is cleared because the sound
        /// keys and saved physics values live only in those entries.
        /// </summary>
        public void ResetRound()
        {
            // ----- Flamethrower -----
            for (int i = 0; i < _flameCasts.Count; i++)
                ModAssets.StopManagedSound("flame_" + _flameCasts[i].CasterId);
            _flameCasts.Clear();
            // Patch visuals are not removed one by one here; ForceClearAll at the end clears them
            // together with every other effect of this pack.
            _burningPatches.Clear();
            _burnHeat.Clear();
            _lastBurnOwner.Clear();

            // ----- Strong Hit -----
            for (int i = 0; i < _strongHits.Count; i++)
            {
                ModAssets.StopManagedSound("stronghit_" + _strongHits[i].CasterId);
                // Strong Hit lowers the caster's max speed while charging, so the original value
                // must be written back before the state that holds it is discarded.
                RestoreStrongHitSpeed(_strongHits[i]);
            }
            _strongHits.Clear();

            // ----- Black Sun (restore między rundami to defensywa) -----
            _bsSelects.Clear();
            // Works on a snapshot of the keys. RestoreBlackSunDimension only undoes scale, colour,
            // stats and hidden renderers; unlike ExitBlackSunDimension it sends no exit
            // notifications, achievements or exit effects.
            List<int> ids = new List<int>(_bsDimensions.Keys);
            for (int i = 0; i < ids.Count; i++)
                RestoreBlackSunDimension(_bsDimensions[ids[i]]);
            _bsDimensions.Clear();
            // Stops the Black Sun loop and puts ducked game music back to its saved volume,
            // whether or not a local dimension was active.
            StopBlackSunMusicForce();

            // Cache waterHeight
            _cachedKillZone = null;
            // With the flag cleared, the next water-level query finds the kill zone of the new
            // scene instead of reusing the old reference.
            _killZoneSearched = false;
            AbilityPack4Vfx.ForceClearAll();
        }

        /// <summary>
        /// Advances every feature once per simulation tick. Ticks with zero or negative dt and
        /// ticks after the game has ended do nothing, so all timers and heat freeze at that point.
        /// </summary>
        public void UpdateSim(Fix dt)
        {
            if (GameSessionHandler.HasGameEnded()) return;
            if (dt <= Fix.Zero) return;

            // Flames run before burning ground because they add heat to _burnHeat, and
            // UpdateBurningGround is what applies decay and checks the kill threshold. Heat from a
            // jet therefore counts on the same tick it is added.
            UpdateFlamethrowers(dt);
            UpdateBurningGround(dt);
            UpdateStrongHits(dt);
            UpdateBlackSunSelects(dt);
            UpdateBlackSunDimensions(dt);
        }

        // ==================================================
        // FLAMETHROWER
        // ==================================================
        public void CastFlamethrower(PlayerInfo info)
        {
            // Only one flame cast per caster can exist. A second cast while the first is running
            // is ignored rather than restarting the timer.
            for (int i = 0; i < _flameCasts.Count; i++)
                if (_flameCasts[i].CasterId == info.playerId) return;

            SlimeController caster = VfxHelper.FindSlimeByPlayerId(info.playerId);
            Player player = PlayerHandler.Get()?.GetPlayer(info.playerId);
            // No state is created when the caster's slime is dead or missing or no Player object
            // exists, so the update loop never sees such a cast.
            if (!VfxHelper.IsSlimeValidAndAlive(caster) || player == null) return;
            Vec2 aim = VfxHelper.GetSafeAimVector(player, info);

            // W trakcie castu pętla ognia
            ModAssets.PlayManagedSound("flame_" + info.playerId,
                AbilityPack4Audio.FlamethrowerLoop, 0.85f, true);

            // ButtonIndex is stored so the update can tell when the same ability button is
            // released.
            _flameCasts.Add(new FlamethrowerCastState
            {
                CasterId = info.playerId,
                ButtonIndex = info.AbilityButtonUsedIndex012,
                Elapsed = Fix.Zero,
                AimDir = aim
            });
        }

        private void UpdateFlamethrowers(Fix dt)
        {
            if (_flameCasts.Count == 0) return;
            // Timing and reach: a cast lasts at most 1.65 s, cannot end by release before 0.22 s,
            // and the jet reaches up to 19 units.
            Fix maxDuration = (Fix)1.65;
            Fix hold = (Fix)0.22;
            Fix range = (Fix)19.0;

            DetPhysics phys = DetPhysics.Get();

            // Walks backwards so RemoveAt on a finished cast does not shift and skip the next
            // entry.
            for (int i = _flameCasts.Count - 1; i >= 0; i--)
            {
                FlamethrowerCastState st = _flameCasts[i];
                SlimeController caster = VfxHelper.FindSlimeByPlayerId(st.CasterId);
                Player player = PlayerHandler.Get()?.GetPlayer(st.CasterId);

                // A dead or missing caster ends the cast at once, and its loop sound is stopped
                // with the same key used to start it.
                if (!VfxHelper.IsSlimeValidAndAlive(caster) || player == null)
                {
                    // Na invalid cast kończymy loop
                    ModAssets.StopManagedSound("flame_" + st.CasterId);
                    _flameCasts.RemoveAt(i);
                    continue;
                }

                st.Elapsed += dt;

                // The aim follows the stick while it has length. A near-zero stick (squared length
                // up to 0.01) keeps the last direction, so letting go of the stick does not snap
                // the jet.
                Vec2 aimNow = player.AimVector();
                if (Vec2.SqrMagnitude(aimNow) > (Fix)0.01)
                    st.AimDir = Vec2.NormalizedSafe(aimNow);
                Vec2 aim = st.AimDir;

                // The jet starts 1.25 units in front of the body, so the raycast below begins
                // outside the caster.
                Vec2 origin = caster.body.position + aim * (Fix)1.25;

                Fix coneRange = range;
                bool hitGround = false;
                Vec2 hitPoint = Vec2.zero;
                if (phys != null)
                {
                    // Raycast starts in front of the flamer.
                    RaycastInformation ray = phys.RaycastToClosestRoundedRect(origin, aim, range);
                    if (ray.HitSomething())
                    {
                        hitGround = true;
                        hitPoint = ray.nearPos;
                        coneRange = Vec2.Distance(origin, hitPoint);
                    }
                }

                // The burst effect spawns every tick. Smoke ignition and patch placement run on
                // even ticks only, halving how often those scene operations happen.
                st.ParticleTick++;
                AbilityPack4Vfx.EnsureInstance().SpawnFlameJetBurst(origin, aim, (float)coneRange, hitGround);
                if (st.ParticleTick % 2 == 0)
                {
                    // Lights flammable smoke at 45% and 92% of the visible jet length, with radii
                    // of 2.6 and 2.8 units.
                    VfxHelper.IgniteSmokeInRadius(origin + aim * (coneRange * (Fix)0.45), (Fix)2.6);
                    VfxHelper.IgniteSmokeInRadius(origin + aim * (coneRange * (Fix)0.92), (Fix)2.8);
                }

                // Patches appear only where the ray actually hit a surface, so firing into open
                // air leaves no burning ground.
                if (hitGround && st.ParticleTick % 2 == 0)
                    AddOrRefreshBurningPatch(st.CasterId, hitPoint, aim);

                // Podpalenie graczy wzdłuż strumienia (dystans + oś)
                List<SlimeController> others = VfxHelper.GetAliveSlimes();
                // Only other living players in the caster's dimension can be lit, so victims
                // isolated in Black Sun or another dimension are skipped.
                for (int s = 0; s < others.Count; s++)
                {
                    SlimeController oc = others[s];
                    if (oc == null) continue;
                    int vid = oc.GetPlayerId();
                    if (vid == st.CasterId) continue;
                    if (!DimensionIsolation.AreInSameDimension(st.CasterId, vid)) continue;

                    Vec2 vp = VfxHelper.GetSlimePosition(oc);
                    float vx = (float)vp.x - (float)origin.x;
                    float vy = (float)vp.y - (float)origin.y;
                    // along is the projection of the victim offset onto the aim direction. A
                    // victim counts from 0.3 units behind the origin up to 0.65 units past the
                    // cone end.
                    float along = vx * (float)aim.x + vy * (float)aim.y;
                    if (along < -0.3f || along > (float)coneRange + 0.65f) continue;

                    float perpX = vx - (float)aim.x * along;
                    float perpY = vy - (float)aim.y * along;
                    float perp = Mathf.Sqrt(perpX * perpX + perpY * perpY);
                    // The cone widens with distance: at along 0 the allowed side distance is 1.55
                    // units, and at along 10 it is 1.55 + 1.3 = 2.85 units.
                    float maxPerp = 1.55f + along * 0.13f;
                    if (perp > maxPerp) continue;

                    Fix prev;
                    _burnHeat.TryGetValue(vid, out prev);
                    // Heat rises by 1.65 per second in the jet. UpdateBurningGround then takes
                    // 0.55 per second off a player who is not over a patch, so the jet alone nets
                    // about 1.10 per second and needs roughly 1.8 s to reach the 2.0 kill
                    // threshold. Standing on a patch as well speeds this up.
                    _burnHeat[vid] = prev + dt * (Fix)1.65;
                    // The last player whose jet touched the victim is recorded and becomes the
                    // killer if the heat later reaches the threshold.
                    _lastBurnOwner[vid] = st.CasterId;
                }

                bool buttonDown = player.AbilityButtonIsDown(st.ButtonIndex);
                // Releasing the button ends the cast only after 0.22 s. A 0.1 s tap still burns
                // until 0.22 s, and holding the button stops at 1.65 s.
                if ((st.Elapsed >= hold && !buttonDown) || st.Elapsed >= maxDuration)
                {
                    ModAssets.StopManagedSound("flame_" + st.CasterId);
                    _flameCasts.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Merges hits that land close together into one patch so a sweeping jet does not create a
        /// patch per tick.
        /// </summary>
        private void AddOrRefreshBurningPatch(int ownerId, Vec2 pos, Vec2 attachDir)
        {
            Fix life = (Fix)7.0;
            Fix radius = (Fix)2.0;
            // A hit within 1.45 units of an existing patch refreshes it: full 7 s life, new owner,
            // new position and new attach direction.
            for (int i = 0; i < _burningPatches.Count; i++)
            {
                if (SafeDist(_burningPatches[i].Pos, pos) <= 1.45f)
                {
                    _burningPatches[i].Remaining = life;
                    _burningPatches[i].OwnerId = ownerId;
                    _burningPatches[i].Pos = pos;
                    _burningPatches[i].AttachDir = attachDir;
                    return;
                }
            }
            // At most 26 patches exist. The oldest (index 0, since new ones are appended) is
            // evicted together with its visual before a new one is added.
            if (_burningPatches.Count >= 26)
            {
                AbilityPack4Vfx.EnsureInstance().RemoveBurningPatch(_burningPatches[0].PatchId);
                _burningPatches.RemoveAt(0);
            }
            // Patch ids come from a counter that ResetRound does not reset, so ids stay unique for
            // the life of the instance. A near-zero attach direction falls back to straight down.
            _burningPatches.Add(new BurningPatch
            {
                PatchId = _nextPatchId++,
                OwnerId = ownerId,
                Pos = pos,
                AttachDir = Vec2.SqrMagnitude(attachDir) > (Fix)0.01 ? Vec2.NormalizedSafe(attachDir) : Vec2.down,
                Radius = radius,
                Remaining = life,
                MaxLife = life
            });
        }

        /// <summary>
        /// Ages and re-anchors patches, drives their smoke and visuals, then turns patch contact
        /// and stored heat into burn bars and kills.
        /// </summary>
        private void UpdateBurningGround(Fix dt)
        {
            DetPhysics phys = DetPhysics.Get();

            // Reverse iteration again, since expired or unanchored patches are removed in place.
            for (int i = _burningPatches.Count - 1; i >= 0; i--)
            {
                BurningPatch p = _burningPatches[i];
                p.Remaining -= dt;
                if (p.Remaining <= Fix.Zero)
                {
                    AbilityPack4Vfx.EnsureInstance().RemoveBurningPatch(p.PatchId);
                    _burningPatches.RemoveAt(i);
                    continue;
                }

                p.ProbeTick++;
                // Every third tick the patch checks that it still sits on something. A ray starts
                // 0.85 units back from the patch against its attach direction and reaches 1.75
                // units along it, so a surface up to about 0.9 units beyond the old position is
                // found again.
                if (phys != null && p.ProbeTick % 3 == 0)
                {
                    Vec2 attachDir = Vec2.SqrMagnitude(p.AttachDir) > (Fix)0.01 ? p.AttachDir : Vec2.down;
                    Vec2 start = p.Pos - attachDir * (Fix)0.85;
                    RaycastInformation ray = phys.RaycastToClosestRoundedRect(start, attachDir, (Fix)1.75);
                    if (ray.HitSomething())
                    {
                        p.Pos = ray.nearPos;
                    }
                    else
                    {
                        // When the original surface is gone, a second ray from 0.65 units above
                        // searches 1.55 units straight down. A floor found this way re-anchors the
                        // patch and sets its attach direction to down.
                        Vec2 probeStart = p.Pos + new Vec2(Fix.Zero, (Fix)0.65);
                        RaycastInformation floorRay = phys.RaycastToClosestRoundedRect(probeStart, Vec2.down, (Fix)1.55);
                        if (floorRay.HitSomething())
                        {
                            p.Pos = floorRay.nearPos;
                            p.AttachDir = Vec2.down;
                        }
                        else
                        {
                            // With neither probe finding a surface, the patch is removed together
                            // with its visual, so fire does not float in mid-air.
                            AbilityPack4Vfx.EnsureInstance().RemoveBurningPatch(p.PatchId);
                            _burningPatches.RemoveAt(i);
                            continue;
                        }
                    }
                }
                VfxHelper.IgniteSmokeInRadius(p.Pos, p.Radius);
                // Remaining life as a 0–1 fraction for the visual. For example, 3.5 s left of 7 s
                // gives 0.5.
                float burnRemain = Mathf.Clamp01((float)(p.Remaining / p.MaxLife));
                AbilityPack4Vfx.EnsureInstance().SyncBurningPatch(p.PatchId, p.Pos, (float)p.Radius, burnRemain);
            }

            // Przypisanie paska BURN
            Fix maxHeat = (Fix)2.0;
            // maxHeat 2.0 is the kill threshold. activeIds collects every living player seen this
            // tick so stale heat can be dropped afterwards.
            List<SlimeController> all = VfxHelper.GetAliveSlimes();
            HashSet<int> activeIds = new HashSet<int>();
            for (int s = 0; s < all.Count; s++)
            {
                SlimeController sc = all[s];
                if (sc == null || sc.body == null) continue;
                int id = sc.GetPlayerId();
                activeIds.Add(id);

                // Players in D4C lose all heat and show an empty bar for as long as that state
                // lasts.
                if (JoJoPack3Manager.Instance != null && JoJoPack3Manager.Instance.IsInD4C(id))
                {
                    _burnHeat.Remove(id);
                    AbilityPack4Vfx.EnsureInstance().SyncPlayerBurnHeat(id, 0f);
                    continue;
                }

                Vec2 pos = VfxHelper.GetSlimePosition(sc);
                Fix target = Fix.Zero;
                int owner = id;
                // Patches affect only players who are not in an alternate dimension; those players
                // just cool down.
                if (_burningPatches.Count > 0 && !DimensionIsolation.IsInAlternateDimension(id))
                {
                    PlayerPhysics pph = sc.GetComponent<PlayerPhysics>();
                    // A player without a PlayerPhysics component is treated as grounded and gets
                    // the higher rate.
                    bool grounded = pph == null || pph.IsGrounded();
                    for (int pi = 0; pi < _burningPatches.Count; pi++)
                    {
                        BurningPatch patch = _burningPatches[pi];
                        float dx = Mathf.Abs((float)pos.x - (float)patch.Pos.x);
                        float dy = (float)pos.y - (float)patch.Pos.y;
                        // The contact box is wide and tall. For a radius-2 patch it covers 2.85
                        // units either side and from 1.4 units below to 4.4 units above the patch
                        // point, so jumping over fire still burns.
                        if (dx <= (float)patch.Radius + 0.85f && dy >= -1.4f && dy <= 4.4f)
                        {
                            // Standing in fire adds 1.15 heat per second and being airborne above
                            // it 0.88. Only the first matching patch counts, so overlapping
                            // patches do not stack.
                            target = grounded ? (Fix)1.15 : (Fix)0.88;
                            owner = patch.OwnerId;
                            break;
                        }
                    }
                }

                Fix heat;
                _burnHeat.TryGetValue(id, out heat);
                if (target > Fix.Zero)
                {
                    // Contact adds heat with no decay that tick, so a grounded player on a patch
                    // reaches 2.0 after about 1.74 s from zero.
                    heat += dt * target;
                    _lastBurnOwner[id] = owner;
                }
                else if (heat > Fix.Zero)
                {
                    // Without contact, heat falls by 0.55 per second and stops at zero.
                    heat -= dt * (Fix)0.55;
                    if (heat < Fix.Zero) heat = Fix.Zero;
                }

                // At the threshold the heat entry is removed and the bar cleared before the kill,
                // so the player cannot die from burning twice.
                if (heat >= maxHeat)
                {
                    _burnHeat.Remove(id);
                    AbilityPack4Vfx.EnsureInstance().SyncPlayerBurnHeat(id, 0f);
                    AbilityPack4Vfx.EnsureInstance().PlayBurnDeathBurst(sc.body.position);
                    int killerId;
                    // The killer is the last jet or patch owner. With no record, the victim counts
                    // as the killer and no achievement is granted.
                    if (!_lastBurnOwner.TryGetValue(id, out killerId)) killerId = id;
                    // Prefers the active collision object and falls back to the slime's default
                    // one.
                    PlayerCollision col = sc.GetActivePlayerCollision() ?? sc.GetPlayerCollision();
                    if (col != null)
                        col.killPlayer(killerId, true, false, CauseOfDeath.Other);
                    if (killerId != id)
                        ModAchievements.TryUnlockForPlayer(killerId, "pyromaniac");
                }
                else if (heat > Fix.Zero)
                {
                    _burnHeat[id] = heat;
                    AbilityPack4Vfx.EnsureInstance().SyncPlayerBurnHeat(id, Mathf.Clamp01((float)(heat / maxHeat)));
                }
                else
                {
                    _burnHeat.Remove(id);
                    AbilityPack4Vfx.EnsureInstance().SyncPlayerBurnHeat(id, 0f);
                }
            }

            // Heat entries for players who are no longer alive in the list are dropped and their
            // bars cleared, since the loop above only visits living slimes.
            if (_burnHeat.Count > 0)
            {
                List<int> keys = new List<int>(_burnHeat.Keys);
                for (int k = 0; k < keys.Count; k++)
                {
                    if (!activeIds.Contains(keys[k]))
                    {
                        _burnHeat.Remove(keys[k]);
                        AbilityPack4Vfx.EnsureInstance().SyncPlayerBurnHeat(keys[k], 0f);
                    }
                }
            }
        }

        // ==================================================
        // STRONG HIT (mocne uderzenie, przytrzymanie = moc, puszczenie = zryw)
        // ==================================================
        public void CastStrongHit(PlayerInfo info)
        {
            // One Strong Hit per caster. A repeated cast while charging or dashing is ignored.
            for (int i = 0; i < _strongHits.Count; i++)
                if (_strongHits[i].CasterId == info.playerId) return;

            SlimeController caster = VfxHelper.FindSlimeByPlayerId(info.playerId);
            Player player = PlayerHandler.Get()?.GetPlayer(info.playerId);
            if (!VfxHelper.IsSlimeValidAndAlive(caster) || player == null) return;

            StrongHitState state = new StrongHitState
            {
                CasterId = info.playerId,
                ButtonIndex = info.AbilityButtonUsedIndex012,
                ChargeTime = Fix.Zero,
                AimDir = VfxHelper.GetSafeAimVector(player, info)
            };

            PlayerPhysics pph = caster.GetComponent<PlayerPhysics>();
            // Max speed is saved only when both the component and the reflected field exist.
            // SpeedModified then marks that a restore is owed.
            if (pph != null && PhysicsMaxSpeedField != null)
            {
                state.Phys = pph;
                state.OrigMaxSpeed = (Fix)PhysicsMaxSpeedField.GetValue(pph);
                state.SpeedModified = true;
            }

            // Dźwięk ładowania
            ModAssets.PlayManagedSound("stronghit_" + info.playerId,
                AbilityPack4Audio.StrongHitCharge, 0.72f, false);

            // The state starts in the charge phase, and UpdateStrongHits moves it to the dash
            // phase in place.
            _strongHits.Add(state);
        }

        /// <summary>
        /// Runs each Strong Hit through two phases on the same state object: charging while held,
        /// then a short dash that ends in the punch.
        /// </summary>
        private void UpdateStrongHits(Fix dt)
        {
            if (_strongHits.Count == 0) return;

            // Full charge takes 2.2 s. A release counts only after 0.08 s, so the press that
            // started the cast cannot end it at once.
            Fix maxCharge = (Fix)2.2;
            Fix releaseHold = (Fix)0.08;

            DetPhysics phys = DetPhysics.Get();

            for (int i = _strongHits.Count - 1; i >= 0; i--)
            {
                StrongHitState st = _strongHits[i];
                SlimeController caster = VfxHelper.FindSlimeByPlayerId(st.CasterId);
                Player player = PlayerHandler.Get()?.GetPlayer(st.CasterId);

                // A dead or missing caster restores speed, stops the charge sound and effect, and
                // drops the state without a punch.
                if (!VfxHelper.IsSlimeValidAndAlive(caster) || player == null)
                {
                    RestoreStrongHitSpeed(st);
                    // Invalid cast -> zatrzymaj dźwięk ładowania
                    ModAssets.StopManagedSound("stronghit_" + st.CasterId);
                    AbilityPack4Vfx.EnsureInstance().StopStrongHitCharge(st.CasterId);
                    _strongHits.RemoveAt(i);
                    continue;
                }

                // Dash phase: the velocity is set again every tick so ground friction or other
                // forces cannot slow the dash before it ends.
                if (st.IsDashing)
                {
                    st.DashRemaining -= dt;

                    Vec2 sPos = VfxHelper.GetSlimePosition(caster);
                    // Utrzymuj prędkość zrywu.
                    PlayerBody dashBody = VfxHelper.GetActivePlayerBody(caster);
                    if (dashBody != null)
                    {
                        PlayerPhysics dashPhys = dashBody.GetComponent<PlayerPhysics>();
                        if (dashPhys != null && dashPhys.IsGrounded())
                            dashPhys.UnGround(true, false);
                        // Dash speed scales from 36 at no charge to 58 at full charge; at half
                        // charge it is 47.
                        Fix dashSpeed = Fix.Lerp((Fix)36.0, (Fix)58.0, st.ChargedRatio);
                        dashBody.selfImposedVelocity = Vec2.zero;
                        dashBody.externalVelocity = st.AimDir * dashSpeed;
                    }

                    // A wall within 2.2 units along the dash ends it early, so the punch fires
                    // against the wall instead of after passing into it.
                    bool wall = phys != null && phys.RaycastToClosestRoundedRect(sPos, st.AimDir, (Fix)2.2).HitSomething();

                    bool hitTarget = false;
                    // Contact is checked from a point 1.6 units ahead of the caster with a
                    // 3.1-unit radius, against other living players in the same dimension.
                    Vec2 dashHead = sPos + st.AimDir * (Fix)1.6;
                    List<SlimeController> aliveSlimes = VfxHelper.GetAliveSlimes();
                    for (int s = 0; s < aliveSlimes.Count; s++)
                    {
                        SlimeController oc = aliveSlimes[s];
                        if (oc == null) continue;
                        int vid = oc.GetPlayerId();
                        if (vid == st.CasterId) continue;
                        if (!DimensionIsolation.AreInSameDimension(st.CasterId, vid)) continue;

                        Vec2 vp = VfxHelper.GetSlimePosition(oc);
                        if (SafeDist(dashHead, vp) <= 3.1f)
                        {
                            hitTarget = true;
                            break;
                        }
                    }
                    // The dash ends on contact, on a wall or when its time runs out. Both the
                    // active body and caster.body are stopped because they can be different
                    // objects.
                    if (hitTarget || wall || st.DashRemaining <= Fix.Zero)
                    {
                        if (dashBody != null)
                        {
                            dashBody.selfImposedVelocity = Vec2.zero;
                            dashBody.externalVelocity = Vec2.zero;
                        }
                        if (caster.body != null && caster.body != dashBody)
                        {
                            caster.body.selfImposedVelocity = Vec2.zero;
                            caster.body.externalVelocity = Vec2.zero;
                        }
                        // The state is removed before the punch, so the caster can cast again from
                        // the next tick.
                        _strongHits.RemoveAt(i);
                        ExecuteStrongHitPunch(caster, st.CasterId, st.AimDir, st.ChargedRatio);
                        // Black Flash gets the same aim and charge, plus whether a player was
                        // actually reached.
                        BlackFlashManager.EnsureInstance().TryTriggerBlackFlash(
                            caster, st.CasterId, st.AimDir, st.ChargedRatio, hitTarget);
                    }
                    // Skips the charge logic below, which must not run while dashing.
                    continue;
                }

                st.ChargeTime += dt;

                Vec2 aimNow = player.AimVector();
                if (Vec2.SqrMagnitude(aimNow) > (Fix)0.01)
                    st.AimDir = Vec2.NormalizedSafe(aimNow);

                // ratio is charge time over 2.2, clamped to 0–1. For example, 1.1 s gives 0.5.
                Fix ratio = Fix.Clamp01(st.ChargeTime / maxCharge);
                float ratioF = (float)ratio;

                // Spowolnienie podczas ładowania: do 35% prędkości przy pełnym ładowaniu.
                if (st.SpeedModified && st.Phys != null && PhysicsMaxSpeedField != null)
                {
                    // Speed slows linearly to 35% at full charge. At ratio 0.5 the multiplier is
                    // 0.675 of the saved original, which is always the base, so the slowdown never
                    // compounds.
                    Fix mult = Fix.Lerp(Fix.One, (Fix)0.35, ratio);
                    PhysicsMaxSpeedField.SetValue(st.Phys, st.OrigMaxSpeed * mult);
                }

                // Sends the charge position, aim and ratio to the visual every tick.
                AbilityPack4Vfx.EnsureInstance().SyncStrongHitCharge(
                    st.CasterId, caster.body.position, st.AimDir, ratioF);

                bool buttonDown = player.AbilityButtonIsDown(st.ButtonIndex);
                // Release after 0.08 s, or reaching full charge, starts the dash. Holding past 2.2
                // s dashes on its own.
                if ((st.ChargeTime >= releaseHold && !buttonDown) || st.ChargeTime >= maxCharge)
                {
                    // Normal speed comes back before the dash so the dash is not capped by the
                    // slowed value.
                    RestoreStrongHitSpeed(st);
                    // Stop dźwięku ładowania i start zrywu
                    ModAssets.StopManagedSound("stronghit_" + st.CasterId);
                    AbilityPack4Vfx.EnsureInstance().StopStrongHitCharge(st.CasterId);
                    st.IsDashing = true;
                    // The charge is frozen here, and the dash phase and the punch use this value,
                    // not further charge time.
                    st.ChargedRatio = ratio;
                    // The dash lasts 0.11 s at no charge and 0.2 s at full; at ratio 0.5 it is
                    // 0.155 s.
                    st.DashRemaining = Fix.Lerp((Fix)0.11, (Fix)0.2, ratio);
                    BlackFlashManager.EnsureInstance().NotifyStrongHitDashStart(
                        st.CasterId, VfxHelper.GetSlimePosition(caster));

                    // Velocity is applied on the release tick too, so the dash moves the caster at
                    // once instead of waiting a tick.
                    PlayerBody dashBody = VfxHelper.GetActivePlayerBody(caster);
                    if (dashBody != null)
                    {
                        PlayerPhysics dashPhys = dashBody.GetComponent<PlayerPhysics>();
                        if (dashPhys != null && dashPhys.IsGrounded())
                            dashPhys.UnGround(true, false);
                        Fix dashSpeed = Fix.Lerp((Fix)36.0, (Fix)58.0, ratio);
                        dashBody.selfImposedVelocity = Vec2.zero;
                        dashBody.externalVelocity = st.AimDir * dashSpeed;
                    }
                }
            }
        }

        /// <summary>
        /// Static and guarded by SpeedModified, so calling it again after a restore does nothing.
        /// ResetRound, invalid-cast cleanup and dash start can all call it safely.
        /// </summary>
        private static void RestoreStrongHitSpeed(StrongHitState st)
        {
            if (st != null && st.SpeedModified && st.Phys != null && PhysicsMaxSpeedField != null)
            {
                PhysicsMaxSpeedField.SetValue(st.Phys, st.OrigMaxSpeed);
                st.SpeedModified = false;
            }
        }

        /// <summary>
        /// Applies the punch once at the end of a dash. Range, knockback, body impulse and the
        /// caster's own forward nudge all grow linearly with the frozen charge ratio.
        /// </summary>
        private void ExecuteStrongHitPunch(SlimeController caster, int casterId, Vec2 aimDir, Fix ratio)
        {
            Vec2 cPos = VfxHelper.GetSlimePosition(caster);
            float ratioF = (float)ratio;
            // Hit radius grows from 4.3 to 6.0 units, centred 2.35 units ahead of the caster.
            float radius = Mathf.Lerp(4.3f, 6.0f, ratioF);
            Vec2 punchCenter = cPos + aimDir * (Fix)2.35;

            // Player knockback ranges from 32 to 92 and the impulse on loose bodies from 40 to
            // 115. At ratio 0.5 these are 62 and 77.5.
            Fix forceMag = Fix.Lerp((Fix)32.0, (Fix)92.0, ratio);
            Fix bodyImpulse = Fix.Lerp((Fix)40.0, (Fix)115.0, ratio);
            if (caster.body != null)
                caster.body.externalVelocity += aimDir * Fix.Lerp((Fix)4.5, (Fix)9.5, ratio);

            bool hitAny = false;
            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            for (int j = 0; j < slimes.Count; j++)
            {
                SlimeController s = slimes[j];
                if (s == null) continue;
                int sid = s.GetPlayerId();
                if (sid == casterId) continue;
                if (!DimensionIsolation.AreInSameDimension(casterId, sid)) continue;

                Vec2 sPos = VfxHelper.GetSlimePosition(s);
                float dFromPunch = SafeDist(punchCenter, sPos);
                float dFromCaster = SafeDist(cPos, sPos);
                // A player is hit when inside the punch circle or within 3.2 units of the caster,
                // so someone right beside or just behind the caster is still struck.
                if (dFromPunch > radius && dFromCaster > 3.2f) continue;

                // Targets protected by an Infinity field against this caster are skipped entirely.
                if (JoJoPack3Manager.Instance != null && JoJoPack3Manager.Instance.IsInsideInfinity(sPos, casterId)) continue;

                // Knockback direction is 55% toward the target and 45% along the aim, lifted
                // upward by 0.3 and normalised.
                Vec2 dir = SafeDirWithLift(cPos, sPos, aimDir, 0.3f);
                Vec2 push = dir * forceMag;
                // Both the active body and the slime's own body receive the same push, each
                // ungrounded first so the velocity is not cancelled on the ground.
                PlayerBody targetBody = VfxHelper.GetActivePlayerBody(s);
                if (targetBody != null)
                {
                    PlayerPhysics pph = targetBody.GetComponent<PlayerPhysics>();
                    if (pph != null && pph.IsGrounded()) pph.UnGround(true, false);

                    targetBody.selfImposedVelocity = Vec2.zero;
                    targetBody.externalVelocity = push;
                }

                if (s.body != null && s.body != targetBody)
                {
                    PlayerPhysics pph = s.GetComponent<PlayerPhysics>();
                    if (pph != null && pph.IsGrounded()) pph.UnGround(true, false);
                    s.body.selfImposedVelocity = Vec2.zero;
                    s.body.externalVelocity = push;
                }
                hitAny = true;
            }

            // Odrzuć bloki w zasięgu (bloki/skrzynie/rampy)
            BoplBody[] bodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
            // Loose physics bodies in range get an impulse. Objects with StickyRoundedRectangle or
            // DPhysicsRoundedRect components are skipped, and so are inactive or destroyed ones.
            for (int i = 0; i < bodies.Length; i++)
            {
                BoplBody bb = bodies[i];
                if (bb == null || bb.IsDestroyed || !bb.gameObject.activeInHierarchy) continue;
                if (bb.GetComponent<StickyRoundedRectangle>() != null) continue;
                if (bb.GetComponent<DPhysicsRoundedRect>() != null) continue;

                FixTransform bft = bb.GetFixTransform();
                if (bft == null || bft.IsDestroyed) continue;
                // Bodies count 0.6 units beyond the player radius, measured from the punch centre.
                if (SafeDist(punchCenter, bft.position) > radius + 0.6f) continue;

                Vec2 dir = SafeDirWithLift(cPos, bft.position, aimDir, 0.2f);
                // An exception from AddForce is ignored for that body so the rest of the punch
                // still runs.
                try
                {
                    bb.AddForce(dir * bodyImpulse, ForceMode2D.Impulse);
                    hitAny = true;
                }
                catch { }
            }

            // The impact effect knows whether any player or body was hit.
            AbilityPack4Vfx.EnsureInstance().PlayStrongHitPunch(cPos, aimDir, ratioF, hitAny);

            ModAssets.PlaySound(AbilityPack4Audio.StrongHitImpact,
                new UnityEngine.Vector3((float)cPos.x, (float)cPos.y, 0f), 1.0f);
        }

        // ==================================================
        // BLACK SUN (wymiar + pożarcie)
        // ==================================================
        public bool IsBlackSunSelecting(int playerId) { return _bsSelects.ContainsKey(playerId); }

        /// <summary>
        /// The victim is in a grace window for the first 1.0 s of any dimension. This matches the
        /// 1.0 s the caster must wait before the first bite.
        /// </summary>
        public bool IsBlackSunVictimGraceActive(int playerId)
        {
            foreach (KeyValuePair<int, BlackSunDimensionState> kv in _bsDimensions)
            {
                BlackSunDimensionState s = kv.Value;
                if (s == null) continue;
                if (s.VictimId == playerId && s.Elapsed < (Fix)1.0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True only when a selection entry exists and its current target is still a valid, living
        /// slime.
        /// </summary>
        public bool HasBlackSunSelectedTarget(int playerId)
        {
            BlackSunSelectState st;
            if (!_bsSelects.TryGetValue(playerId, out st)) return false;
            return st.TargetId >= 0 && VfxHelper.IsSlimeValidAndAlive(VfxHelper.FindSlimeByPlayerId(st.TargetId));
        }

        public bool IsBlackSunCaster(int playerId)
        {
            // Dimensions are keyed by caster id, so this is a direct lookup. Victims are not
            // casters here.
            return _bsDimensions.ContainsKey(playerId);
        }

        /// <summary>
        /// Casters inside a Black Sun cannot cast other abilities, and Pack 6 can also silence
        /// players linked to Black Sun.
        /// </summary>
        public bool ShouldBlockAbilityCast(int playerId)
        {
            if (_bsDimensions.ContainsKey(playerId)) return true;
            return AbilityPack6Manager.Instance != null
                && AbilityPack6Manager.Instance.IsSilencedByBlackSun(playerId);
        }

        /// <summary>
        /// Starts Black Sun. With an Ability instance, selection runs as a hold session that
        /// re-targets every tick and enters the dimension on release. Without one, the best initial
        /// target is entered at once.
        /// </summary>
        public void CastBlackSun(PlayerInfo info, BlackSunAbility ability = null)
        {
            int casterId = info.playerId;
            // A caster already inside a dimension cannot start another.
            if (_bsDimensions.ContainsKey(casterId)) return;

            SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
            Player player = PlayerHandler.Get()?.GetPlayer(casterId);
            if (!VfxHelper.IsSlimeValidAndAlive(caster) || player == null || caster.body == null) return;

            // The local flag decides whether the selection marker and sound play on this client.
            // The marker is always hidden for everyone on release or cancel.
            bool localCaster = DimensionIsolation.IsPlayerLocalReliable(casterId);
            Vec2 initialAim = VfxHelper.GetSafeAimVector(player, info);
            // The first target is chosen from the cast-time aim, so a quick release still has a
            // target.
            SlimeController initialTarget = FindBlackSunTarget(casterId, caster.body.position, initialAim);
            BlackSunSelectState state = new BlackSunSelectState
            {
                CasterId = casterId,
                TargetId = initialTarget != null ? initialTarget.GetPlayerId() : -1,
                Remaining = (Fix)5.0,
                LastAim = initialAim,
                IsLocalCaster = localCaster
            };

            // Custom/test runs may not have an Ability instance; keep old instant selection there.
            if (ability == null)
            {
                // Immediate path: with no valid target nothing happens and no state is kept.
                if (VfxHelper.IsSlimeValidAndAlive(initialTarget))
                    EnterBlackSunDimension(caster, casterId, initialTarget, initialTarget.GetPlayerId());
                return;
            }

            if (localCaster)
            {
                AbilityPack4Vfx.EnsureInstance().SyncBlackSunSelection(casterId, initialTarget);
                ModAssets.PlayManagedSound("bs_sel_" + casterId, AbilityPack4Audio.BlackSunSelect, 0.85f, false);
            }

            // The hold controller owns timing and passes the selection state back as UserData to
            // the three callbacks: tick, release and end.
            AbilityHoldController.EnsureInstance().BeginHold(info, ability,
                (Fix)26.0, (Fix)5.0, state,
                delegate(HoldSession s, SlimeController sc, Player pl, Fix dt)
                {
                    // Same aim handling as UpdateBlackSunSelects. A neutral stick keeps the last
                    // aim, and with no stored aim either, the facing side decides.
                    BlackSunSelectState st = (BlackSunSelectState)s.UserData;
                    Vec2 aim = pl.AimVector();
                    if (Vec2.SqrMagnitude(aim) > (Fix)0.01)
                        st.LastAim = Vec2.NormalizedSafe(aim);
                    else if (Vec2.SqrMagnitude(st.LastAim) <= (Fix)0.01)
                    {
                        // Without the reflected facing method, the caster is treated as facing
                        // right.
                        bool facingRight = SlimeIsFacingRightMethod == null || (bool)SlimeIsFacingRightMethod.Invoke(sc, null);
                        st.LastAim = facingRight ? Vec2.right : -Vec2.right;
                    }

                    // The target is picked again every tick, so sweeping the aim moves the marker
                    // between players.
                    SlimeController target = FindBlackSunTarget(s.CasterId, sc.body.position, st.LastAim);
                    st.TargetId = target != null ? target.GetPlayerId() : -1;
                    if (st.IsLocalCaster)
                        AbilityPack4Vfx.EnsureInstance().SyncBlackSunSelection(s.CasterId, target);
                },
                delegate(HoldSession s, SlimeController sc, Player pl, bool releasedByPlayer)
                {
                    BlackSunSelectState st = (BlackSunSelectState)s.UserData;
                    AbilityPack4Vfx.EnsureInstance().HideBlackSunSelection(s.CasterId);
                    // Only a player release with a target still alive enters the dimension and
                    // reports Consume. Timeouts, interruptions or no target report Cancel.
                    if (releasedByPlayer && st.TargetId >= 0)
                    {
                        SlimeController target = VfxHelper.FindSlimeByPlayerId(st.TargetId);
                        if (VfxHelper.IsSlimeValidAndAlive(target))
                        {
                            EnterBlackSunDimension(sc, s.CasterId, target, st.TargetId);
                            return HoldReleaseDecision.Consume((Fix)26.0);
                        }
                    }
                    return HoldReleaseDecision.Cancel((Fix)26.0);
                },
                delegate(HoldSession s)
                {
                    AbilityPack4Vfx.EnsureInstance().HideBlackSunSelection(s.CasterId);
                });
        }

        /// <summary>
        /// Scores each candidate as aim alignment times 12 minus distance times 0.18, and returns
        /// the highest. Direction dominates: a player straight ahead at 10 units scores 10.2, one
        /// to the side at 5 units scores −0.9, and one directly behind at 2 units scores −12.36.
        /// The player behind is still returned when nobody else qualifies.
        /// </summary>
        private SlimeController FindBlackSunTarget(int casterId, Vec2 origin, Vec2 aimDir)
        {
            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            SlimeController best = null;
            float bestScore = float.MinValue;
            for (int i = 0; i < slimes.Count; i++)
            {
                SlimeController s = slimes[i];
                if (s == null || s.body == null) continue;
                int tid = s.GetPlayerId();
                // Skips the caster, players in D4C and anyone already inside any Black Sun, so one
                // victim cannot be pulled into two dimensions.
                if (tid == casterId) continue;
                // Pomijaj cele w D4C i cele już będące w wymiarze Black Sun.
                if (JoJoPack3Manager.Instance != null && JoJoPack3Manager.Instance.IsInD4C(tid)) continue;
                if (IsPlayerInAnyBlackSun(tid)) continue;

                float dist = SafeDist(origin, s.body.position);
                // Anything farther than 45 units is never a candidate. With no candidates the
                // result is null.
                if (dist > 45f) continue;
                Vec2 dir = SafeDir(origin, s.body.position);
                float score = ((float)aimDir.x * (float)dir.x + (float)aimDir.y * (float)dir.y) * 12f - dist * 0.18f;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = s;
                }
            }
            return best;
        }

        /// <summary>
        /// Runs selection entries without the hold controller. Each entry lasts 5 s and is re-aimed
        /// every tick, and it is dropped with its marker hidden on timeout or when the caster is
        /// gone.
        /// </summary>
        private void UpdateBlackSunSelects(Fix dt)
        {
            if (_bsSelects.Count == 0) return;
            // Iterates a key snapshot because entries are removed during the loop.
            List<int> ids = new List<int>(_bsSelects.Keys);
            for (int i = 0; i < ids.Count; i++)
            {
                int casterId = ids[i];
                BlackSunSelectState st = _bsSelects[casterId];
                SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
                Player player = PlayerHandler.Get()?.GetPlayer(casterId);
                if (!VfxHelper.IsSlimeValidAndAlive(caster) || player == null)
                {
                    _bsSelects.Remove(casterId);
                    AbilityPack4Vfx.EnsureInstance().HideBlackSunSelection(casterId);
                    continue;
                }

                st.Remaining -= dt;
                if (st.Remaining <= Fix.Zero)
                {
                    _bsSelects.Remove(casterId);
                    AbilityPack4Vfx.EnsureInstance().HideBlackSunSelection(casterId);
                    continue;
                }

                Vec2 aim = player.AimVector();
                if (Vec2.SqrMagnitude(aim) > (Fix)0.01)
                    st.LastAim = Vec2.NormalizedSafe(aim);
                else if (Vec2.SqrMagnitude(st.LastAim) <= (Fix)0.01)
                {
                    bool facingRight = SlimeIsFacingRightMethod == null || (bool)SlimeIsFacingRightMethod.Invoke(caster, null);
                    st.LastAim = facingRight ? Vec2.right : -Vec2.right;
                }

                SlimeController target = FindBlackSunTarget(casterId, caster.body.position, st.LastAim);
                st.TargetId = target != null ? target.GetPlayerId() : -1;
                if (st.IsLocalCaster)
                    AbilityPack4Vfx.EnsureInstance().SyncBlackSunSelection(casterId, target);
            }
        }

        /// <summary>
        /// Creates the dimension for the caster and victim and buffs the caster: 1.55× scale, 1.35×
        /// max speed, 1.30× jump, dark sprite. The original values are kept in the state for
        /// RestoreBlackSunDimension.
        /// </summary>
        private void EnterBlackSunDimension(SlimeController caster, int casterId, SlimeController victim, int victimId)
        {
            Player casterPlayer = PlayerHandler.Get()?.GetPlayer(casterId);
            // Local if EITHER participant is the local player. CastBlackSun runs on all clients,
            // so caster-only checks left the victim's client non-local: victim-side grace was skipped
            // and BS audio stayed silent for the victim too.
            bool localInDimension = DimensionIsolation.IsPlayerLocalReliable(casterId)
                || DimensionIsolation.IsPlayerLocalReliable(victimId);

            // PrevButtonDown starts true so the press that confirmed the selection is not read as
            // a new press that exits the dimension. SlotIndex is −1 when the caster has no
            // BlackSunAbility, which turns the re-press exit off.
            BlackSunDimensionState state = new BlackSunDimensionState
            {
                CasterId = casterId,
                VictimId = victimId,
                SlotIndex = FindAbilitySlot<BlackSunAbility>(caster),
                Remaining = (Fix)5.0,
                Elapsed = Fix.Zero,
                BiteCooldown = Fix.Zero,
                PrevButtonDown = true,
                LocalInDimension = localInDimension,
                OrigScale = casterPlayer != null ? casterPlayer.Scale : Fix.One
            };
            // Scale is applied before UpdateScale so the physics picks up the larger size. Without
            // a Player object, OrigScale falls back to 1.
            if (casterPlayer != null)
            {
                casterPlayer.Scale = state.OrigScale * (Fix)1.55;
                caster.playerPhysics?.UpdateScale();
            }

            PlayerPhysics ph = caster.GetComponent<PlayerPhysics>();
            // Stats change only when both reflected fields exist, and StatsModified records that a
            // restore is owed.
            if (ph != null && PhysicsMaxSpeedField != null && PhysicsJumpStrengthField != null)
            {
                state.Phys = ph;
                state.OrigMaxSpeed = (Fix)PhysicsMaxSpeedField.GetValue(ph);
                state.OrigJump = (Fix)PhysicsJumpStrengthField.GetValue(ph);
                state.StatsModified = true;
                PhysicsMaxSpeedField.SetValue(ph, state.OrigMaxSpeed * (Fix)1.35);
                PhysicsJumpStrengthField.SetValue(ph, state.OrigJump * (Fix)1.30);
            }

            SpriteRenderer sr = caster.GetPlayerSprite();
            if (sr != null)
            {
                state.OrigColor = sr.color;
                state.ColorSaved = true;
                // The colour is saved once here. The update loop repaints the same dark colour
                // every tick so other effects cannot recolour the caster during the dimension.
                sr.color = new Color(0.08f, 0.02f, 0.03f, 1f);
            }

            // Stored before the Pack 6 callback so any query it makes already sees the caster as
            // being in a Black Sun.
            _bsDimensions[casterId] = state;

            AbilityPack6Manager.EnsureInstance().OnEnterBlackSunWithVictim(casterId, victimId, victim);

            Vec2 casterPos = caster.body.position;
            AbilityPack4Vfx.EnsureInstance().StartBlackSunDimension(casterId, casterPos, localInDimension);
            // Audio tylko lokalnie.
            if (localInDimension)
            {
                // Enter sound and music play only on clients where a participant is local; the
                // outside view is left alone.
                ModAssets.PlaySound(AbilityPack4Audio.BlackSunEnter,
                    new UnityEngine.Vector3((float)casterPos.x, (float)casterPos.y, 0f), 1f);
                StartBlackSunMusic();
            }
        }

        // Slime'y z GameSessionHandler, fallback: wyszukanie w scenie.
        private static SlimeController[] GetAllSessionSlimes()
        {
            // Reads the session's slime array through the static selfRef field. A null or empty
            // array falls back to searching the whole scene.
            if (SessionSelfRefField != null && SessionSlimesField != null)
            {
                object sess = SessionSelfRefField.GetValue(null);
                if (sess != null)
                {
                    SlimeController[] arr = SessionSlimesField.GetValue(sess) as SlimeController[];
                    if (arr != null && arr.Length > 0) return arr;
                }
            }
            return UnityEngine.Object.FindObjectsOfType<SlimeController>();
        }

        private static SlimeController FindSessionSlime(SlimeController[] all, int playerId)
        {
            // Returns the first non-destroyed slime with the id, or null. A null array gives null.
            if (all == null) return null;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && !all[i].IsDestroyed && all[i].GetPlayerId() == playerId)
                    return all[i];
            }
            return null;
        }

        /// <summary>
        /// Ticks each dimension. It ends when either player dies or vanishes, on timeout, or on a
        /// re-press. Otherwise it handles water bounces and, after 1.0 s, bites the victim when
        /// close enough.
        /// </summary>
        private void UpdateBlackSunDimensions(Fix dt)
        {
            if (_bsDimensions.Count == 0) return;
            // The slime array is fetched once per tick and shared by every dimension's lookups.
            PlayerHandler handler = PlayerHandler.Get();
            SlimeController[] allSlimes = GetAllSessionSlimes();

            // Key snapshot, since ExitBlackSunDimension removes entries during the loop.
            List<int> ids = new List<int>(_bsDimensions.Keys);
            for (int i = 0; i < ids.Count; i++)
            {
                int casterId = ids[i];
                BlackSunDimensionState dim = _bsDimensions[casterId];
                Player cp = handler?.GetPlayer(casterId);
                Player vp = handler?.GetPlayer(dim.VictimId);

                // Either participant dead or missing ends the dimension at once, restoring the
                // caster.
                if (cp == null || !cp.IsAlive || vp == null || !vp.IsAlive)
                {
                    ExitBlackSunDimension(casterId);
                    continue;
                }

                SlimeController casterSlime = FindSessionSlime(allSlimes, casterId);
                SlimeController victimSlime = FindSessionSlime(allSlimes, dim.VictimId);
                if (casterSlime == null || victimSlime == null)
                {
                    ExitBlackSunDimension(casterId);
                    continue;
                }

                dim.Elapsed += dt;
                dim.Remaining -= dt;
                // Both participants log time spent in another dimension.
                ModStats.AddOtherDimTime(casterId, (float)dt);
                ModStats.AddOtherDimTime(dim.VictimId, (float)dt);
                if (dim.BiteCooldown > Fix.Zero) dim.BiteCooldown -= dt;
                if (dim.BounceCooldown > Fix.Zero) dim.BounceCooldown -= dt;

                // The water check runs before the timeout, so the caster is bounced even on the
                // last tick.
                CheckBlackSunWaterBounce(casterSlime, dim);

                if (dim.Remaining <= Fix.Zero)
                {
                    ExitBlackSunDimension(casterId);
                    continue;
                }

                // Re-press exit only after 0.4 s and only on a new press, detected as down now but
                // up on the previous check.
                if (dim.SlotIndex >= 0 && dim.Elapsed >= (Fix)0.4)
                {
                    bool down = cp.AbilityButtonIsDown(dim.SlotIndex);
                    if (down && !dim.PrevButtonDown) { ExitBlackSunDimension(casterId); continue; }
                    dim.PrevButtonDown = down;
                }

                SpriteRenderer sr = casterSlime.GetPlayerSprite();
                if (sr != null) sr.color = new Color(0.08f, 0.02f, 0.03f, 1f);

                // Bites need 1.0 s in the dimension, an expired cooldown and a caster body.
                if (dim.Elapsed >= (Fix)1.0 && dim.BiteCooldown <= Fix.Zero && casterSlime.body != null)
                {
                    PlayerCollision col = victimSlime.GetActivePlayerCollision() ?? victimSlime.GetPlayerCollision();
                    PlayerBody pb = (col != null && !col.IsDestroyed) ? col.GetComponent<PlayerBody>() : null;
                    FixTransform ft = (pb == null && col != null && !col.IsDestroyed) ? col.GetComponent<FixTransform>() : null;
                    // The victim position comes from the collision object's PlayerBody, then its
                    // FixTransform, then the slime body, then the Player record.
                    Vec2 tp = pb != null ? pb.position
                        : (ft != null && !ft.IsDestroyed ? ft.position
                        : (victimSlime.body != null ? victimSlime.body.position : vp.Position));

                    // Bite reach is 1.95 units times the caster scale when that is above 1. With
                    // the 1.55× enter scale on a base of 1 this is about 3.02 units.
                    float biteDist = 1.95f * Mathf.Max(1f, (float)cp.Scale);
                    if (SafeDist(casterSlime.body.position, tp) <= biteDist)
                    {
                        // A victim with Wonder of U active throws the caster back at 22 units per
                        // second plus 8 upward, plays a calamity effect and keeps the dimension
                        // open, with a 0.85 s cooldown.
                        if (SecretModesManager.Instance != null
                            && SecretModesManager.Instance.IsWonderOfUActive(dim.VictimId))
                        {
                            dim.BiteCooldown = (Fix)0.85;
                            Vec2 away = SafeDir(tp, casterSlime.body.position);
                            casterSlime.body.externalVelocity =
                                away * (Fix)22.0 + new Vec2((Fix)0.0, (Fix)8.0);
                            SecretModesVfx.EnsureInstance().PlayCalamityPortal(tp);
                            ModAssets.PlaySound(SecretModesAudio.WouCalamity,
                                new Vector3((float)tp.x, (float)tp.y, 0f), 0.9f);
                        }
                        else if (col != null && !col.IsDestroyed)
                        {
                            dim.BiteCooldown = (Fix)0.8;
                            AudioManager.Get()?.Play("bite");
                            AudioManager.Get()?.Play("swallow");
                            AbilityPack4Vfx.EnsureInstance().PlayBlackSunEatBurst(tp);
                            // The kill uses CauseOfDeath.Squish with the caster as killer, both of
                            // which ShouldBlockKillInBlackSun lets through. The extra achievement
                            // applies when the victim was Lord X.
                            if (col.killPlayer(casterId, false, true, CauseOfDeath.Squish))
                            {
                                ModAchievements.TryUnlockForPlayer(casterId, "black_sun_feast");
                                if (AbilityPack6Manager.Instance != null
                                    && AbilityPack6Manager.Instance.IsBlackSunVictimLordX(col.GetPlayerId()))
                                    ModAchievements.TryUnlockForPlayer(casterId, "i_avenged_you");
                            }
                            // A bite always ends the dimension, even if killPlayer reported no
                            // kill.
                            ExitBlackSunDimension(casterId);
                        }
                    }
                }
            }
        }

        // Black Sun w wodzie: odbicie w górę + plusk.
        private void CheckBlackSunWaterBounce(SlimeController sc, BlackSunDimensionState dim)
        {
            // Skips while the bounce cooldown runs and while the caster is more than 0.75 units
            // above the water.
            if (sc == null || sc.body == null || dim.BounceCooldown > Fix.Zero) return;
            Fix level = GetCurrentWaterLevel();
            if (sc.body.position.y > level + (Fix)0.75) return;

            // A 0.14 s cooldown stops the bounce from firing every tick while the body leaves the
            // water.
            dim.BounceCooldown = (Fix)0.14;
            PlayerPhysics sph = sc.GetComponent<PlayerPhysics>();
            if (sph != null && sph.IsGrounded()) sph.UnGround(true, false);

            Vec2 p = sc.body.position;
            // The caster is lifted to at least 0.95 units above the water, and launched with 22
            // self velocity and 13 external velocity upward. Horizontal movement is kept.
            if (p.y < level + (Fix)0.95) p.y = level + (Fix)0.95;
            Vec2 selfImp = new Vec2(sc.body.selfImposedVelocity.x, (Fix)22.0);
            Vec2 kick = new Vec2(sc.body.externalVelocity.x, (Fix)13.0);
            VfxHelper.TeleportSlime(sc, p, selfImp, kick);

            // Splash only for the locally-owned player (avoid 4x splash across clients)
            if (dim.LocalInDimension && _cachedKillZone != null && KillZoneSplashMethod != null)
            {
                // The splash spawns at the water surface below the caster, and exceptions from the
                // reflected call are ignored.
                try { KillZoneSplashMethod.Invoke(_cachedKillZone, new object[] { new Vector2((float)p.x, (float)level) }); }
                catch { }
            }
        }

        private void ExitBlackSunDimension(int casterId)
        {
            BlackSunDimensionState dim;
            if (!_bsDimensions.TryGetValue(casterId, out dim)) return;
            // The entry is removed first, so callbacks below and later predicate checks already
            // treat both players as outside Black Sun.
            _bsDimensions.Remove(casterId);

            Player victimPlayer = PlayerHandler.Get()?.GetPlayer(dim.VictimId);
            AbilityPack6Manager.Instance?.OnExitBlackSun(casterId, dim.VictimId);
            Player casterPlayer = PlayerHandler.Get()?.GetPlayer(casterId);
            // Restore runs after the Pack 6 exit hook and gives the caster's exit position for the
            // effects below.
            Vec2 exitPos = RestoreBlackSunDimension(dim);
            // Both players still alive means no kill happened, which Pack 6 handles as a failed
            // kill.
            if (casterPlayer != null && casterPlayer.IsAlive && victimPlayer != null && victimPlayer.IsAlive)
                AbilityPack6Manager.EnsureInstance().OnBlackSunFailedKill(casterId);
            // A victim who lasted at least 1.5 s and is still alive gets survival progress and
            // statistics.
            if (dim.Elapsed >= (Fix)1.5 && victimPlayer != null && victimPlayer.IsAlive)
            {
                ModAchievements.AddProgressForPlayer(dim.VictimId, "what_a_god", 1);
                ModStats.NotifyBlackSunSurvived(dim.VictimId);
            }

            AbilityPack4Vfx.EnsureInstance().EndBlackSunDimension(casterId, exitPos);
            if (dim.LocalInDimension)
            {
                ModAssets.PlaySound(AbilityPack4Audio.BlackSunExit,
                    new UnityEngine.Vector3((float)exitPos.x, (float)exitPos.y, 0f), 1f);
                // Music only stops when no other dimension on this client is still local, so
                // overlapping local dimensions share one track.
                StopBlackSunMusicIfNoLocal();
            }
            // A Wonder of U victim schedules a follow-up calamity against the caster.
            if (SecretModesManager.Instance != null
                && SecretModesManager.Instance.IsWonderOfUActive(dim.VictimId))
                SecretModesManager.Instance.ScheduleBlackSunExitCalamity(dim.VictimId, casterId);
        }

        public void ForceEndAllBlackSun()
        {
            // Snapshot of keys because each exit removes its own entry.
            List<int> ids = new List<int>(_bsDimensions.Keys);
            for (int i = 0; i < ids.Count; i++)
                ExitBlackSunDimension(ids[i]);
        }

        private void StartBlackSunMusic()
        {
            // Wycisz zapętloną muzykę AudioManager na czas Black Sun.
            Component audioSelf = AudioManager.Get() as Component;
            // Mutes every looping, playing AudioSource under the AudioManager, including inactive
            // children.
            if ((object)audioSelf != null)
            {
                AudioSource[] sources = audioSelf.GetComponentsInChildren<AudioSource>(true);
                for (int i = 0; i < sources.Length; i++)
                {
                    AudioSource src = sources[i];
                    if (src == null || !src.loop || !src.isPlaying) continue;
                    // The original volume is stored only the first time. A second start while
                    // muted would otherwise store 0 and lose the real level.
                    if (!_duckedVanillaMusic.ContainsKey(src))
                        _duckedVanillaMusic[src] = src.volume;
                    src.volume = 0f;
                }
            }
            ModAssets.PlayManagedSound("blacksun_music", AbilityPack4Audio.BlackSunMusic, 0.9f, true);
        }

        private void StopBlackSunMusicIfNoLocal()
        {
            // Any remaining dimension with a local participant keeps the music going.
            foreach (KeyValuePair<int, BlackSunDimensionState> kv in _bsDimensions)
            {
                if (kv.Value != null && kv.Value.LocalInDimension) return;
            }
            StopBlackSunMusicForce();
        }

        private void StopBlackSunMusicForce()
        {
            ModAssets.StopManagedSound("blacksun_music");
            // Puts back each saved volume for sources that still exist, then forgets them so a
            // later start saves fresh values.
            if (_duckedVanillaMusic.Count > 0)
            {
                foreach (KeyValuePair<AudioSource, float> kv in _duckedVanillaMusic)
                {
                    if (kv.Key != null) kv.Key.volume = kv.Value;
                }
                _duckedVanillaMusic.Clear();
            }
        }

        private Vec2 RestoreBlackSunDimension(BlackSunDimensionState dim)
        {
            // Turns back on only the renderers this dimension turned off, since
            // HideHierarchyRenderers records only those it changed itself.
            foreach (Renderer r in dim.HiddenThirdPartyRenderers)
            {
                if (r != null) r.forceRenderingOff = false;
            }
            dim.HiddenThirdPartyRenderers.Clear();
            foreach (Renderer r in dim.HiddenParticipantsForOutsider)
            {
                if (r != null) r.forceRenderingOff = false;
            }
            dim.HiddenParticipantsForOutsider.Clear();

            Vec2 exitPos = Vec2.zero;
            SlimeController sc = FindSessionSlime(GetAllSessionSlimes(), dim.CasterId);
            Player cp = PlayerHandler.Get()?.GetPlayer(dim.CasterId);
            // Scale comes back even when the slime is not found, since it lives on the Player
            // object.
            if (cp != null) cp.Scale = dim.OrigScale;

            if (sc != null)
            {
                if (sc.body != null) exitPos = sc.body.position;
                // Swallow flags set while the caster was enlarged are cleared, and FinishEating
                // runs only when it was swallowing; exceptions from it are ignored.
                bool wasSwallowing = SlimeSwallowingField != null && (bool)SlimeSwallowingField.GetValue(sc);
                if (SlimeSwallowingField != null) SlimeSwallowingField.SetValue(sc, false);
                if (SlimePlayerToEatField != null) SlimePlayerToEatField.SetValue(sc, null);
                if (wasSwallowing && SlimeFinishEatingMethod != null)
                    try { SlimeFinishEatingMethod.Invoke(sc, null); } catch { }
                // Recomputes physics size after the scale was restored above.
                sc.playerPhysics?.UpdateScale();
                if (dim.ColorSaved)
                {
                    SpriteRenderer sr = sc.GetPlayerSprite();
                    if (sr != null) sr.color = dim.OrigColor;
                }
            }

            // Speed and jump return to the saved originals, and StatsModified is cleared so a
            // second restore does nothing.
            if (dim.StatsModified && dim.Phys != null)
            {
                if (PhysicsMaxSpeedField != null) PhysicsMaxSpeedField.SetValue(dim.Phys, dim.OrigMaxSpeed);
                if (PhysicsJumpStrengthField != null) PhysicsJumpStrengthField.SetValue(dim.Phys, dim.OrigJump);
                dim.StatsModified = false;
            }

            // Zero when the caster slime or its body could not be found.
            return exitPos;
        }

        private static void HideHierarchyRenderers(GameObject go, HashSet<Renderer> bucket)
        {
            if (go == null) return;
            // Includes inactive children so objects that become active later are already hidden.
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r == null) continue;
                // Renderers already off are not recorded, so restoring never turns on something
                // another system had hidden.
                if (r.forceRenderingOff) continue;
                r.forceRenderingOff = true;
                bucket.Add(r);
            }
        }

        /// <summary>
        /// Called each late frame. Clients with a local participant hide everything outside the
        /// dimension; other clients hide the two participants and their abilities. Repeating the
        /// pass catches objects spawned after entry.
        /// </summary>
        public void EnforceBlackSunLateUpdate()
        {
            if (_bsDimensions.Count == 0) return;
            // Slimes and abilities are scanned once per call and shared by all dimensions.
            SlimeController[] slimes = GetAllSessionSlimes();
            Ability[] allAbilities = UnityEngine.Object.FindObjectsOfType<Ability>();

            foreach (KeyValuePair<int, BlackSunDimensionState> kv in _bsDimensions)
            {
                BlackSunDimensionState dim = kv.Value;
                if (dim.LocalInDimension)
                {
                    for (int s = 0; s < slimes.Length; s++)
                    {
                        SlimeController sc = slimes[s];
                        if (sc == null) continue;
                        int pid = sc.GetPlayerId();
                        // In the local view both participants stay visible and every other player
                        // is hidden.
                        if (pid == dim.CasterId || pid == dim.VictimId) continue;
                        HideSlimeRenderers(sc, dim.HiddenThirdPartyRenderers);
                    }

                    // Abilities owned by outsiders are hidden, such as their projectiles or
                    // effects.
                    for (int i = 0; i < allAbilities.Length; i++)
                    {
                        Ability ab = allAbilities[i];
                        if (ab == null) continue;
                        int owner = ab.GetPlayerId();
                        if (owner == dim.CasterId || owner == dim.VictimId) continue;
                        HideHierarchyRenderers(ab.gameObject, dim.HiddenThirdPartyRenderers);
                    }

                    // Skan świata tylko co 3 klatki.
                    dim.WorldScanTick++;
                    // The costly scene-wide searches for bodies, explosions and smoke run once
                    // every third call.
                    if (dim.WorldScanTick >= 3)
                    {
                        dim.WorldScanTick = 0;
                        BoplBody[] bodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
                        for (int i = 0; i < bodies.Length; i++)
                        {
                            BoplBody bd = bodies[i];
                            if (bd == null || bd.IsDestroyed) continue;
                            if (bd.GetComponent<StickyRoundedRectangle>() != null) continue;
                            if (bd.GetComponent<DPhysicsRoundedRect>() != null) continue;
                            // Objects with StickyRoundedRectangle, DPhysicsRoundedRect or
                            // BlackHole components stay visible; other physics bodies are hidden.
                            if (bd.GetComponent<BlackHole>() != null) continue;
                            HideHierarchyRenderers(bd.gameObject, dim.HiddenThirdPartyRenderers);
                        }

                        Explosion[] explosions = UnityEngine.Object.FindObjectsOfType<Explosion>();
                        for (int i = 0; i < explosions.Length; i++)
                        {
                            if (explosions[i] != null)
                                HideHierarchyRenderers(explosions[i].gameObject, dim.HiddenThirdPartyRenderers);
                        }

                        FlammableSmoke[] smokes = UnityEngine.Object.FindObjectsOfType<FlammableSmoke>();
                        for (int i = 0; i < smokes.Length; i++)
                        {
                            if (smokes[i] != null)
                                HideHierarchyRenderers(smokes[i].gameObject, dim.HiddenThirdPartyRenderers);
                        }
                    }
                }
                else
                {
                    // The outsider view hides only the two participants and abilities they own.
                    SlimeController cs = FindSessionSlime(slimes, dim.CasterId);
                    SlimeController vs = FindSessionSlime(slimes, dim.VictimId);
                    if (cs != null) HideSlimeRenderers(cs, dim.HiddenParticipantsForOutsider);
                    if (vs != null) HideSlimeRenderers(vs, dim.HiddenParticipantsForOutsider);

                    for (int i = 0; i < allAbilities.Length; i++)
                    {
                        Ability ab = allAbilities[i];
                        if (ab == null) continue;
                        int owner = ab.GetPlayerId();
                        if (owner == dim.CasterId || owner == dim.VictimId)
                            HideHierarchyRenderers(ab.gameObject, dim.HiddenParticipantsForOutsider);
                    }
                }
            }
        }

        // Id wymiaru Black Sun = 100 + casterId (dla filtra dimension isolation).
        public int GetBlackSunDimensionId(int playerId)
        {
            // Returns 100 plus the caster id for either participant, and 0 for anyone outside. For
            // example, caster 2 and victim 5 both get 102.
            foreach (KeyValuePair<int, BlackSunDimensionState> kv in _bsDimensions)
            {
                if (kv.Value.CasterId == playerId || kv.Value.VictimId == playerId)
                    return 100 + kv.Value.CasterId;
            }
            return 0;
        }

        public bool IsPlayerInAnyBlackSun(int playerId)
        {
            // Membership is any nonzero dimension id.
            return GetBlackSunDimensionId(playerId) != 0;
        }

        public bool IsIsolatedByBlackSun(int playerA, int playerB)
        {
            // Two players are isolated when exactly one of them belongs to some dimension. With
            // caster 1 and victim 2: (1, 3) is isolated, while (1, 2) and (3, 4) are not.
            if (_bsDimensions.Count == 0) return false;
            foreach (KeyValuePair<int, BlackSunDimensionState> kv in _bsDimensions)
            {
                bool aIn = playerA == kv.Value.CasterId || playerA == kv.Value.VictimId;
                bool bIn = playerB == kv.Value.CasterId || playerB == kv.Value.VictimId;
                if (aIn != bIn) return true;
            }
            return false;
        }

        // Caster w wymiarze nie ginie; ofiara tylko od uczestników, przez ugryzienie lub w wodzie.
        public bool ShouldBlockKillInBlackSun(PlayerCollision targetCol, int killerId, CauseOfDeath cause)
        {
            // Life-control and Lord X strike kills skip every Black Sun rule.
            if (AnimePackManager.IsLifeControlKillActive) return false;
            if (AbilityPack6Manager.IsLordXStrikeActive) return false;
            if (targetCol == null || _bsDimensions.Count == 0) return false;
            int tid = targetCol.GetPlayerId();

            // The first dimension that involves the target or the killer decides. A caster is
            // never killable, and outsiders cannot be killed by participants.
            foreach (KeyValuePair<int, BlackSunDimensionState> kv in _bsDimensions)
            {
                BlackSunDimensionState st = kv.Value;
                if (tid == st.CasterId) return true;

                // A victim can be killed by either participant, by a Squish death such as the
                // bite, or near water.
                if (tid == st.VictimId)
                {
                    // Zabójstwo przez uczestników lub ugryzienie przechodzi.
                    if (killerId == st.CasterId || killerId == st.VictimId || cause == CauseOfDeath.Squish)
                        return false;
                    // Śmierć w wodzie przechodzi.
                    SlimeController victimSlime = VfxHelper.FindSlimeByPlayerId(tid);
                    if (victimSlime != null)
                    {
                        Vec2 victimPos = VfxHelper.GetSlimePosition(victimSlime);
                        // Victims within 0.6 units above the water level, or below it, can die
                        // from any cause.
                        if (victimPos.y <= GetCurrentWaterLevel() + (Fix)0.6)
                            return false;
                    }
                    // Pozostałe zabójstwa ofiary są blokowane.
                    return true;
                }

                // Pozostali gracze: blokuj zabójstwa przez uczestników wymiaru.
                if (killerId == st.CasterId || killerId == st.VictimId) return true;
            }
            return false;
        }

        public bool ShouldBlockCollisionKillInBlackSun(PlayerCollision targetCol)
        {
            if (AnimePackManager.IsLifeControlKillActive) return false;
            if (targetCol == null || _bsDimensions.Count == 0) return false;
            int tid = targetCol.GetPlayerId();
            // Collision kills are blocked only for casters; victims and outsiders are unaffected.
            return _bsDimensions.ContainsKey(tid);
        }

        // Czy slime jest w wodzie, poza sceną lub przy czarnej dziurze.
        private bool IsEnvironmentalDeathForCaster(SlimeController sc)
        {
            // True when the caster is in or near water (0.75 units), outside scene bounds, or
            // within a black hole's pull radius.
            if (sc == null || sc.body == null) return false;
            Vec2 p = sc.body.position;
            Fix waterLevel = GetCurrentWaterLevel();
            if (p.y <= waterLevel + (Fix)0.75) return true;
            if (SceneBoundsInBoundsMethod != null)
            {
                // If the bounds check throws, the bounds test is skipped and the black-hole checks
                // below still run.
                try { if (!(bool)SceneBoundsInBoundsMethod.Invoke(null, new object[] { p })) return true; }
                catch { }
            }
            BlackHole[] holes = UnityEngine.Object.FindObjectsOfType<BlackHole>();
            for (int i = 0; i < holes.Length; i++)
            {
                BlackHole bh = holes[i];
                if (bh == null || bh.IsDestroyed || !bh.gameObject.activeInHierarchy) continue;
                FixTransform bt = bh.GetComponent<FixTransform>();
                if (bt == null || bt.IsDestroyed) continue;
                // Pull radius defaults to 4.2 units. With the size field it becomes size times
                // 1.45 plus 1.8, at least 3.6; size 2 gives 4.7.
                float pull = 4.2f;
                if (BlackHoleTargetSizeField != null)
                {
                    object v = BlackHoleTargetSizeField.GetValue(bh);
                    if (v is Fix)
                    {
                        Fix f = (Fix)v;
                        pull = Mathf.Max(3.6f, (float)f * 1.45f + 1.8f);
                    }
                }
                if (SafeDist(p, bt.position) <= pull) return true;
            }
            return false;
        }

        private void HideSlimeRenderers(SlimeController sc, HashSet<Renderer> bucket)
        {
            // Hides the slime itself, then its ready indicators and ability objects, which do not
            // have to be children of the slime.
            HideHierarchyRenderers(sc.gameObject, bucket);
            AbilityReadyIndicator[] indicators = SlimeIndicatorsField?.GetValue(sc) as AbilityReadyIndicator[];
            if (indicators != null)
            {
                for (int i = 0; i < indicators.Length; i++)
                {
                    if (indicators[i] == null) continue;
                    HideHierarchyRenderers(indicators[i].gameObject, bucket);
                }
            }
            IList abilities = SlimeAbilitiesField?.GetValue(sc) as IList;
            if (abilities != null)
            {
                for (int i = 0; i < abilities.Count; i++)
                {
                    Component comp = abilities[i] as Component;
                    if (comp != null) HideHierarchyRenderers(comp.gameObject, bucket);
                }
            }
        }

        internal Fix GetCurrentWaterLevel()
        {
            // The kill zone is searched once per round, and a null result is cached too.
            if (!_killZoneSearched)
            {
                _killZoneSearched = true;
                _cachedKillZone = UnityEngine.Object.FindObjectOfType<KillZone>();
            }
            if (_cachedKillZone != null && KillZoneWaterHeightField != null)
            {
                float height = (float)KillZoneWaterHeightField.GetValue(_cachedKillZone);
                // Kill-zone height is accepted only strictly between −60 and −1; any other value
                // falls through to the scene bounds.
                if (height < -1f && height > -60f) return (Fix)height;
            }
            // Scene bounds may store the height as Fix or float, and both are converted.
            if (SceneBoundsWaterHeightField != null)
            {
                object v = SceneBoundsWaterHeightField.GetValue(null);
                if (v is Fix) return (Fix)v;
                if (v is float) return (Fix)(float)v;
            }
            // Used when neither source gives a height.
            return (Fix)(-12.0);
        }

        private static int FindAbilitySlot<T>(SlimeController sc) where T : class
        {
            // Returns the index of the first ability of type T in the slime's list, or −1. That
            // index is the button index passed to AbilityButtonIsDown.
            if (sc == null || SlimeAbilitiesField == null) return -1;
            IList abilities = SlimeAbilitiesField.GetValue(sc) as IList;
            if (abilities == null) return -1;
            for (int i = 0; i < abilities.Count; i++)
            {
                if (abilities[i] is T) return i;
            }
            return -1;
        }

        private static float SafeDist(Vec2 a, Vec2 b)
        {
            // Distance in float space. The fixed-point values are converted first, so results feed
            // only non-deterministic checks like ranges.
            float dx = (float)b.x - (float)a.x;
            float dy = (float)b.y - (float)a.y;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        private static Vec2 SafeDir(Vec2 from, Vec2 to)
        {
            float dx = (float)to.x - (float)from.x;
            float dy = (float)to.y - (float)from.y;
            float len = Mathf.Sqrt(dx * dx + dy * dy);
            // Points closer than 0.01 units give the direction (1, 0) instead of dividing by near
            // zero.
            if (len < 0.01f) return new Vec2(Fix.One, Fix.Zero);
            return new Vec2((Fix)(dx / len), (Fix)(dy / len));
        }

        private static Vec2 SafeDirWithLift(Vec2 from, Vec2 to, Vec2 fallbackAim, float lift)
        {
            float dx = (float)to.x - (float)from.x;
            float dy = (float)to.y - (float)from.y;
            float len = Mathf.Sqrt(dx * dx + dy * dy);
            // Under 0.15 units apart, the aim alone gives the direction.
            if (len < 0.15f)
            {
                dx = (float)fallbackAim.x;
                dy = (float)fallbackAim.y;
            }
            else
            {
                // Otherwise 55% toward the target and 45% along the aim. Target straight right
                // with aim right and lift 0.3 gives (1, 0.3), normalised to about (0.958, 0.287).
                dx = dx / len * 0.55f + (float)fallbackAim.x * 0.45f;
                dy = dy / len * 0.55f + (float)fallbackAim.y * 0.45f;
            }
            // The lift is added after blending, so every push has an upward part unless the aim
            // points down.
            dy += lift;
            float n = Mathf.Sqrt(dx * dx + dy * dy);
            // A blend that cancels to near zero falls back to (1, 0.25) unnormalised.
            if (n < 0.001f) return new Vec2(Fix.One, (Fix)0.25);
            return new Vec2((Fix)(dx / n), (Fix)(dy / n));
        }

        /// <summary>
        /// Active flame casts, at most one per caster.
        /// </summary>
        private readonly List<FlamethrowerCastState> _flameCasts = new List<FlamethrowerCastState>();
        /// <summary>
        /// Burning ground in creation order, with the oldest first, which the 26-patch cap relies
        /// on.
        /// </summary>
        private readonly List<BurningPatch> _burningPatches = new List<BurningPatch>();
        private int _nextPatchId = 1;
        /// <summary>
        /// Current burn heat per player id, with 2.0 as the kill threshold.
        /// </summary>
        private readonly Dictionary<int, Fix> _burnHeat = new Dictionary<int, Fix>();
        /// <summary>
        /// Last jet or patch owner per victim, used as the killer on a burn death.
        /// </summary>
        private readonly Dictionary<int, int> _lastBurnOwner = new Dictionary<int, int>();
        private readonly List<StrongHitState> _strongHits = new List<StrongHitState>();
        /// <summary>
        /// Keyed by caster id; read by IsBlackSunSelecting and ticked by UpdateBlackSunSelects.
        /// </summary>
        private readonly Dictionary<int, BlackSunSelectState> _bsSelects = new Dictionary<int, BlackSunSelectState>();
        /// <summary>
        /// Keyed by caster id, so each caster has at most one dimension. Victims are found by
        /// scanning the values.
        /// </summary>
        private readonly Dictionary<int, BlackSunDimensionState> _bsDimensions = new Dictionary<int, BlackSunDimensionState>();
        /// <summary>
        /// Original volumes of muted game music, restored by StopBlackSunMusicForce.
        /// </summary>
        private readonly Dictionary<AudioSource, float> _duckedVanillaMusic = new Dictionary<AudioSource, float>();

        // Pole SlimeController.abilities (kolejność Ability[]) + ikony "ready".
        private static readonly System.Reflection.FieldInfo SlimeAbilitiesField =
            AccessTools.Field(typeof(SlimeController), "abilities");
        /// <summary>
        /// Ready indicators hidden with the slime in the Black Sun views.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SlimeIndicatorsField =
            AccessTools.Field(typeof(SlimeController), "AbilityReadyIndicators");
        // GameSessionHandler przechowuje instancję i tablicę slimów
        private static readonly System.Reflection.FieldInfo SessionSelfRefField =
            AccessTools.Field(typeof(GameSessionHandler), "selfRef");
        /// <summary>
        /// Read from the instance found through selfRef to get the session's slimes without a scene
        /// search.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SessionSlimesField =
            AccessTools.Field(typeof(GameSessionHandler), "slimeControllers");
        private static readonly System.Reflection.FieldInfo SlimeSwallowingField =
            AccessTools.Field(typeof(SlimeController), "swallowing");
        private static readonly System.Reflection.FieldInfo SlimePlayerToEatField =
            AccessTools.Field(typeof(SlimeController), "playerToEat");
        private static readonly System.Reflection.MethodInfo SlimeFinishEatingMethod =
            AccessTools.Method(typeof(SlimeController), "FinishEating");
        private static readonly System.Reflection.MethodInfo SlimeIsFacingRightMethod =
            AccessTools.Method(typeof(SlimeController), "isFacingRight");
        /// <summary>
        /// Max speed is changed both by the Strong Hit slowdown and by the Black Sun buff, and each
        /// state saves its own original.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PhysicsMaxSpeedField =
            AccessTools.Field(typeof(PlayerPhysics), "maxSpeed");
        private static readonly System.Reflection.FieldInfo PhysicsJumpStrengthField =
            AccessTools.Field(typeof(PlayerPhysics), "jumpStrength");
        private static readonly System.Reflection.FieldInfo KillZoneWaterHeightField =
            AccessTools.Field(typeof(KillZone), "WaterHeight");
        private static readonly System.Reflection.MethodInfo KillZoneSplashMethod =
            AccessTools.Method(typeof(KillZone), "SpawnWaterSplash");
        private static readonly System.Reflection.FieldInfo SceneBoundsWaterHeightField =
            AccessTools.Field(typeof(SceneBounds), "waterHeight");
        private static readonly System.Reflection.MethodInfo SceneBoundsInBoundsMethod =
            AccessTools.Method(typeof(SceneBounds), "IsInSceneBounds", new Type[] { typeof(Vec2) });
        private static readonly System.Reflection.FieldInfo BlackHoleTargetSizeField =
            AccessTools.Field(typeof(BlackHole), "targetSize");

        /// <summary>
        /// Per-cast flame state. ParticleTick alternates the every-other-tick work.
        /// </summary>
        private class FlamethrowerCastState
        {
            public int CasterId;
            public int ButtonIndex;
            public Fix Elapsed;
            public Vec2 AimDir;
            public int ParticleTick;
        }

        /// <summary>
        /// One burning ground patch. AttachDir is the direction toward the surface it clings to,
        /// and ProbeTick spaces out the re-anchoring raycasts.
        /// </summary>
        private class BurningPatch
        {
            public int PatchId;
            public int OwnerId;
            public int ProbeTick;
            public Vec2 Pos;
            public Vec2 AttachDir;
            public Fix Radius;
            public Fix Remaining;
            public Fix MaxLife;
        }

        /// <summary>
        /// Strong Hit state for both the charge and dash phases. ChargedRatio is fixed at release.
        /// </summary>
        private class StrongHitState
        {
            public int CasterId;
            public int ButtonIndex;
            public Fix ChargeTime;
            public Vec2 AimDir;
            public PlayerPhysics Phys;
            public Fix OrigMaxSpeed;
            public bool SpeedModified;
            public bool IsDashing;
            public Fix DashRemaining;
            public Fix ChargedRatio;
        }

        /// <summary>
        /// Selection state. TargetId is −1 when no valid target exists.
        /// </summary>
        private class BlackSunSelectState
        {
            public int CasterId;
            public int TargetId = -1;
            public Fix Remaining;
            public Vec2 LastAim;
            public bool IsLocalCaster;
        }

        /// <summary>
        /// One active Black Sun. It keeps the timers, button edge state, saved caster scale, stats
        /// and colour, and the renderers it hid for each view.
        /// </summary>
        private class BlackSunDimensionState
        {
            public int CasterId;
            public int VictimId;
            public int SlotIndex;
            public Fix Remaining;
            public Fix Elapsed;
            public Fix BiteCooldown;
            public Fix BounceCooldown;
            public bool PrevButtonDown;
            public bool LocalInDimension;
            public Fix OrigScale;
            public PlayerPhysics Phys;
            public Fix OrigMaxSpeed;
            public Fix OrigJump;
            public bool StatsModified;
            public Color OrigColor;
            public bool ColorSaved;
            public int WorldScanTick;
            /// <summary>
            /// Renderers hidden for a local participant's view, such as outsiders and the world.
            /// </summary>
            public readonly HashSet<Renderer> HiddenThirdPartyRenderers = new HashSet<Renderer>();
            /// <summary>
            /// Renderers of the two participants hidden for an outsider's view.
            /// </summary>
            public readonly HashSet<Renderer> HiddenParticipantsForOutsider = new HashSet<Renderer>();
        }
    }
}
