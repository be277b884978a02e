/*
 * Runs a per-caster hunt ability from its cast, through its timed updates, to teardown.
 * CastHideAndSeek either lunges on a miss, starts a hunt on the best target in a forward cone, or,
 * when a hunt is already running, starts the delayed ambush or a plain claw strike. Hunts live in
 * _hunts keyed by caster id, and UpdateSim must run every sim step: it advances timers, ramps
 * speed, moves visuals, resolves the ambush telegraph, drives the phantoms and expires the speed
 * and gravity modifiers. Speed and gravity are changed by writing PlayerPhysics fields through
 * reflection, and each original value is stored so it can be restored. Kills feed soul stacks and
 * can end a hunt early with a halved cooldown, and ResetRound undoes every piece of state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Lord X — "Guardian's Hunt". <para/>
    /// 1. Cast: <see cref="LordXVfx"/> void-claw slash; the best-scoring slime in a 17.5m forward cone becomes the marked vessel.<br/>
    /// 2. Each hunt rolls a guardian. Yokubo: stronger hunter speed ramp. Kyofu: two charcoal flank phantoms.
    /// Zetsubo: lantern over the vessel and heavier gravity on it. Gekido: flame burst when the ambush misses.<br/>
    /// 3. The hunt lasts 8s with a jagged tether and an "X" sigil over the vessel; casting again opens a Shadow Rift behind the vessel
    /// for the "Behind You" ambush, later casts are plain claw strikes.<br/>
    /// 4. Surviving the hunt unlocks "od_not_today_x" for the vessel.<br/>
    /// 5. Kill the marked vessel → 50% cooldown reduction on the Hunt ability.<br/>
    /// Background: each kill adds a soul stack (+5% speed, up to 3).<br/>
    /// </summary>
    public sealed class LordXReworkManager
    {
        /// <summary>
        /// Created lazily by EnsureInstance and null before that, so static readers such as
        /// IsPlayerInRift return false until the first call.
        /// </summary>
        public static LordXReworkManager Instance { get; private set; }
        /// <summary>
        /// Set true only around ExecuteClawStrike's kill loop and reset in a finally block, so it
        /// reads false outside that window even if a kill call throws.
        /// </summary>
        public static bool IsLordXStrikeActive { get; private set; }

        /// <summary>
        /// Returns the shared instance, creating it on the first call.
        /// </summary>
        public static LordXReworkManager EnsureInstance()
        {
            if (Instance == null) Instance = new LordXReworkManager();
            return Instance;
        }

        /// <summary>True while the Lord X caster is hidden inside their own Shadow Rift.</summary>
        public static bool IsPlayerInRift(int playerId)
        {
            // Reads Instance into a local so the null check and the lookup use the same object.
            // Returns true only between StartBehindYouAmbush and CompleteBehindYouAmbush or
            // EndHunt, while CasterHiddenInRift is set.
            LordXReworkManager inst = Instance;
            return inst != null
                && inst._hunts.TryGetValue(playerId, out HuntState h)
                && h.CasterHiddenInRift;
        }

        public int GetSoulCount(int casterId)
        {
            // Players with no kills have no entry and read as 0. OnLordXKilledEnemy caps the
            // stored value at 3.
            return _soulStacks.TryGetValue(casterId, out int v) ? v : 0;
        }

        public void ResetRound()
        {
            // The keys are copied first because EndHunt removes entries from _hunts, and removing
            // while enumerating the dictionary would throw. Passing applyCooldown false tears down
            // visuals, sound and vessel gravity without touching any ability cooldown.
            List<int> casters = new List<int>(_hunts.Keys);
            for (int i = 0; i < casters.Count; i++) EndHunt(casters[i], false, false);
            _hunts.Clear();
            // Phantoms are not owned by a hunt, so their GameObjects are destroyed separately
            // here.
            for (int i = 0; i < _kyofuPhantoms.Count; i++) DestroySafe(_kyofuPhantoms[i].Go);
            _kyofuPhantoms.Clear();
            _soulStacks.Clear();
            // Runs after the EndHunt loop on purpose: EndHunt calls ReapplyPassiveSoulSpeed, which
            // can install a 999 s soul-speed modifier. Restoring afterwards puts every touched
            // PlayerPhysics back to its stored original speed.
            RestoreAllSpeedMods();
            // Also covers gravity modifiers on players whose hunt already ended, restoring each
            // stored original before clearing the map.
            RestoreAllGravityMods();
            LordXHorrorUi.ResetAll();
            LordXVfx.ForceClearAll();
        }

        // ==================== CAST ====================

        public void CastHideAndSeek(PlayerInfo info, HideAndSeekAbility ability)
        {
            int casterId = info.playerId;
            SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
            Player player = PlayerHandler.Get()?.GetPlayer(casterId);
            // Bails out quietly when the caster slime is missing or dead, has no Player or has no
            // body; no cooldown or slot timer is set in that case.
            if (caster == null || !VfxHelper.IsSlimeValidAndAlive(caster) || player == null || caster.body == null) return;

            // The slot index identifies the button that was used, so the same slot's hold timer
            // can be zeroed on every outcome below.
            int slotIdx = AbilityHoldController.FindSlotIndex(caster, ability, info.AbilityButtonUsedIndex012);
            Vec2 aimDir = VfxHelper.GetSafeAimVector(player, info);

            // Behind You: cast again during the lock-on.
            if (_hunts.TryGetValue(casterId, out HuntState existing))
            {
                // A re-cast is ignored while the ambush telegraph is pending, or within the first
                // 0.22 s of the hunt. An ignored press changes neither cooldown nor slot timer.
                if (existing.InAmbushTelegraph || existing.Elapsed < (BoplFixedMath.Fix)0.22) return;
                // The first valid re-cast spends the hunt's single ambush. StartBehindYouAmbush
                // sets AmbushUsed itself, and only when the vessel is still valid.
                if (!existing.AmbushUsed)
                {
                    StartBehindYouAmbush(existing, caster, ability, slotIdx);
                    return;
                }
                // Once the ambush is spent and the hunt is still registered, further casts become
                // plain claw strikes along the aim.
                ExecuteClawStrike(casterId, caster, aimDir, existing, false);
                // The strike may kill the vessel, which ends the hunt through OnLordXKilledEnemy
                // and sets the 7.5 s cooldown. The short 1.45 s cooldown is set only while the
                // hunt still exists, so it never overwrites that value.
                if (_hunts.ContainsKey(casterId)) ability?.SetRuntimeCooldown((BoplFixedMath.Fix)1.45);
                AbilityHoldController.SetSlotTimer(caster, slotIdx, BoplFixedMath.Fix.Zero);
                return;
            }

            // No hunt is running: pick a vessel within 17.5 units of the caster's current
            // position.
            Vec2 casterPos = VfxHelper.GetSlimePosition(caster);
            // Vessel acquisition: best-scoring target in the forward cone.
            SlimeController target = FindVesselTargetInCone(casterId, casterPos, aimDir, (BoplFixedMath.Fix)17.5);
            // With nobody valid in the cone, no hunt starts; the cast becomes a lunge with a 6.5 s
            // cooldown.
            if (target == null)
            {
                PerformMissRiftLunge(casterId, caster, aimDir, ability, slotIdx);
                return;
            }

            BeginLordXHunt(casterId, caster, target, slotIdx, ability, casterPos, aimDir);
        }

        // ==================== VESSEL ACQUISITION ====================

        private static SlimeController FindVesselTargetInCone(int casterId, Vec2 origin, Vec2 aimDir,
            BoplFixedMath.Fix maxRange)
        {
            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            // Because the comparison below is a strict >, the lowest player id wins when two
            // scores tie.
            slimes.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId())); // deterministic order
            SlimeController best = null;
            // Sits below any reachable score: alignment is at least -1 and the distance term is at
            // most 1.1, so the minimum is -2.4 - 1.1 = -3.5.
            BoplFixedMath.Fix bestScore = (BoplFixedMath.Fix)(-999.0);
            for (int i = 0; i < slimes.Count; i++)
            {
                SlimeController sc = slimes[i];
                if (!VfxHelper.IsSlimeValidAndAlive(sc)) continue;
                int id = sc.GetPlayerId();
                if (id == casterId) continue;
                // Slimes in another dimension from the caster are never candidates.
                if (!DimensionIsolation.AreInSameDimension(casterId, id)) continue;

                Vec2 to = VfxHelper.GetSlimePosition(sc) - origin;
                BoplFixedMath.Fix dist = Vec2.Magnitude(to);
                if (dist > maxRange) continue;
                // For a slime almost on top of the origin, the aim itself is used as its
                // direction. That avoids dividing by a near-zero distance and gives it full
                // alignment.
                Vec2 toDir = dist > (BoplFixedMath.Fix)0.01 ? to / dist : aimDir;
                BoplFixedMath.Fix align = Vec2.Dot(aimDir, toDir);
                // Cone: strongly favour forward targets but allow close overlaps.
                if (dist > (BoplFixedMath.Fix)3.2 && align < (BoplFixedMath.Fix)0.42) continue;
                // Alignment outweighs distance. A slime dead ahead at 8.75 units scores 2.4 -
                // 0.5*1.1 = 1.85. A slime 3 units behind (align -1) scores -2.4 - 0.19 ≈ -2.59, so
                // the forward one is chosen.
                BoplFixedMath.Fix score = align * (BoplFixedMath.Fix)2.4 - (dist / maxRange) * (BoplFixedMath.Fix)1.1;
                if (score > bestScore) { bestScore = score; best = sc; }
            }
            return best;
        }

        // ==================== MISS: RAW CLAW ====================

        private void PerformMissRiftLunge(int casterId, SlimeController caster, Vec2 dir, HideAndSeekAbility ability, int slotIdx)
        {
            Vec2 from = VfxHelper.GetSlimePosition(caster);
            PlayerPhysics phys = caster.GetComponent<PlayerPhysics>();
            // A grounded caster is ungrounded first. It then gets 19 self-imposed plus 6 external
            // velocity along the aim.
            if (phys != null && phys.IsGrounded()) phys.UnGround(true, false);
            caster.body.selfImposedVelocity = dir * (BoplFixedMath.Fix)19.0;
            caster.body.externalVelocity = dir * (BoplFixedMath.Fix)6.0;

            LordXVfx.EnsureInstance().PlayVoidClawSlash(casterId, from, dir, 4.2f, new Color(0.95f, 0.08f, 0.16f, 1f));
            ModAssets.PlaySound(AbilityPack6Audio.LordXLunge, new Vector3((float)from.x, (float)from.y, 0f), 0.9f);

            // A miss costs a 6.5 s cooldown; the slot's hold timer is zeroed as on every other
            // path.
            ability?.SetRuntimeCooldown((BoplFixedMath.Fix)6.5);
            AbilityHoldController.SetSlotTimer(caster, slotIdx, BoplFixedMath.Fix.Zero);
        }

        // ==================== GUARDIANS ====================

        private void BeginLordXHunt(int casterId, SlimeController caster, SlimeController target,
            int slotIdx, HideAndSeekAbility ability, Vec2 origin, Vec2 aimDir)
        {
            int vesselId = target.GetPlayerId();
            Vec2 vesselPos = VfxHelper.GetSlimePosition(target);

            // Guardian roll
            LordXGuardianType guardian =
                (LordXGuardianType)Updater.RandomInt(0, 4);
            Color gCol = LordXVisualAssets.GetGuardianColor(guardian);

            // A short 0.65 s cooldown lets the caster re-cast for the ambush. The real 15 s or 7.5
            // s cooldown is set later by EndHunt.
            ability?.SetRuntimeCooldown((BoplFixedMath.Fix)0.65);
            AbilityHoldController.SetSlotTimer(caster, slotIdx, BoplFixedMath.Fix.Zero);

            // Caster "X" scar
            GameObject casterScar = CreateFollowSprite(caster.transform, "LX_ChestScar",
                LordXVisualAssets.GetXScarSprite(), new Vector3(0f, 0f, -0.25f), 1.35f, gCol, 275);

            // Vessel red overlay indicator
            GameObject vesselSigil = CreateWorldSprite("LX_VesselMark",
                LordXVisualAssets.GetXScarSprite(),
                vesselPos + new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)2.2),
                1.95f, new Color(1f, 0.1f, 0.16f, 0.96f), 282);

            GameObject lantern = null;
            // Zetsubo: a lantern over the vessel and gravity at 1.32x for 8 s, matching the hunt's
            // duration. EndHunt removes the gravity modifier early if the hunt ends sooner.
            if (guardian == LordXGuardianType.Zetsubo)
            {
                lantern = CreateWorldSprite("LX_ZetsuboLantern", LordXVisualAssets.GetZetsuboLanternSprite(),
                    vesselPos + new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)3.2), 2.1f, Color.white, 283);
                // Heavier gravity on the vessel for the hunt.
                ApplyGravityModifier(target, vesselId, (BoplFixedMath.Fix)1.32, (BoplFixedMath.Fix)8.0);
            }

            LineRenderer tether = VfxHelper.CreateLineVisual("LX_HuntTether", 0.18f,
                new Color(gCol.r, gCol.g, gCol.b, 0.72f), 268, 6);
            // UpdateJaggedTether puts the first point on the caster and the last on the vessel, so
            // the guardian-coloured start sits on the hunter and this red end sits on the vessel.
            tether.endColor = new Color(1f, 0.08f, 0.14f, 0.85f);

            HuntState hunt = new HuntState
            {
                CasterId = casterId,
                VesselId = vesselId,
                SlotIndex = slotIdx,
                Ability = ability,
                Guardian = guardian,
                Elapsed = BoplFixedMath.Fix.Zero,
                Duration = (BoplFixedMath.Fix)8.0,
                CasterScarGo = casterScar,
                VesselSigilGo = vesselSigil,
                ZetsuboLanternGo = lantern,
                TetherLine = tether
            };
            // CastHideAndSeek has already checked that this caster has no hunt, so this adds a
            // fresh entry.
            _hunts[casterId] = hunt;

            // Phantoms use the caster's current sprite; SpawnKyofuFlankPhantoms falls back to a
            // circle when the sprite is null.
            if (guardian == LordXGuardianType.Kyofu) SpawnKyofuFlankPhantoms(casterId, vesselId, origin, caster.GetPlayerSprite()?.sprite);

            LordXVfx.EnsureInstance().PlayVoidClawSlash(casterId, origin, aimDir, 4.6f, gCol);
            LordXVfx.EnsureInstance().PlayBackgroundShadowManifest(casterId);
            LordXVfx.EnsureInstance().PlayGuardianManifest(casterId, origin, guardian);
            LordXVfx.EnsureInstance().SpawnGlitchBurst(vesselPos, new Color(1f, 0.1f, 0.16f, 1f), 12);
            ModAssets.PlaySound(AbilityPack6Audio.LordXLaugh, new Vector3((float)origin.x, (float)origin.y, 0f), 0.95f);
            // The managed sound is keyed by caster id, and EndHunt stops it with the same key.
            ModAssets.PlayManagedSound("lordx_hunt_" + casterId, LordXReworkAudio.HuntLoop, 0.78f, false);

            // At most one banner per client: the vessel's local player sees the threat line, the
            // caster's local player sees the guardian title, and everyone else sees neither.
            if (DimensionIsolation.IsPlayerLocalReliable(vesselId))
                LordXHorrorUi.FlashKineticWord("COME WITH ME...", new Color(1f, 0.12f, 0.16f, 1f), 1.25f, 88, true);
            else if (DimensionIsolation.IsPlayerLocalReliable(casterId))
                LordXHorrorUi.FlashKineticWord(LordXVisualAssets.GetGuardianTitle(guardian), gCol, 1.35f, 64, false);
        }

        // ==================== BEHIND YOU AMBUSH ====================

        private void StartBehindYouAmbush(HuntState hunt, SlimeController caster, HideAndSeekAbility ability, int slotIdx)
        {
            SlimeController vessel = VfxHelper.FindSlimeByPlayerId(hunt.VesselId);
            // A dead or missing vessel leaves the ambush unspent and sets no cooldown. UpdateHunts
            // then ends the hunt on its next tick as an execution.
            if (!VfxHelper.IsSlimeValidAndAlive(vessel)) return;

            Vec2 vesselPos = VfxHelper.GetSlimePosition(vessel);
            PlayerBody vesselBody = VfxHelper.GetActivePlayerBody(vessel);
            Vec2 vesselVel = vesselBody != null ? vesselBody.selfImposedVelocity + vesselBody.externalVelocity : Vec2.zero;

            Vec2 behindDir;
            // A vessel moving faster than sqrt(2) units/s gets the ambush from opposite its
            // motion, with vertical motion damped to 0.35. Example: velocity (6, 4) becomes (6,
            // 1.4), which normalizes to about (0.97, 0.23), so behindDir is about (-0.97, -0.23).
            if (Vec2.SqrMagnitude(vesselVel) > (BoplFixedMath.Fix)2.0)
                behindDir = -Vec2.NormalizedSafe(new Vec2(vesselVel.x, vesselVel.y * (BoplFixedMath.Fix)0.35));
            else
                behindDir = Vec2.NormalizedSafe(VfxHelper.GetSlimePosition(caster) - vesselPos);
            // If either branch produced a near-zero direction, the ambush comes from the left.
            if (Vec2.SqrMagnitude(behindDir) < (BoplFixedMath.Fix)0.01) behindDir = -Vec2.right;

            // Tries 3 units behind the vessel first, lifted above water and checked for free
            // space; see ResolveSafeAmbushPoint.
            Vec2 arriveAt = ResolveSafeAmbushPoint(vesselPos, behindDir, (BoplFixedMath.Fix)3.0);
            // Strike toward the vessel from behind — use the resolved (water-clamped) arrival point so
            // water-level clearance isn't overridden when the primary landing spot is underwater.
            Vec2 strikeDir = Vec2.NormalizedSafe(vesselPos - arriveAt);

            hunt.AmbushUsed = true;
            hunt.InAmbushTelegraph = true;
            // The telegraph lasts 0.30 s for Yokubo and 0.35 s otherwise. UpdateHunts counts it
            // down and calls CompleteBehindYouAmbush at zero.
            hunt.AmbushTelegraphRem = hunt.Guardian == LordXGuardianType.Yokubo ? (BoplFixedMath.Fix)0.30 : (BoplFixedMath.Fix)0.35;
            hunt.AmbushDest = arriveAt;
            hunt.AmbushDir = strikeDir;
            hunt.CasterHiddenInRift = true;
            SpriteRenderer casterSr = caster.GetPlayerSprite();
            hunt.CasterSr = casterSr;
            // The original colour is saved before the sprite is made fully transparent. Both
            // CompleteBehindYouAmbush and EndHunt restore it whenever CasterColSaved is set.
            hunt.CasterOrigCol = casterSr != null ? casterSr.color : Color.white;
            hunt.CasterColSaved = casterSr != null;
            if (casterSr != null) casterSr.color = new Color(0f, 0f, 0f, 0f); // vanish into the Shadow Rift
            Color gCol = LordXVisualAssets.GetGuardianColor(hunt.Guardian);
            // The rift marks the arrival point. UpdateHunts spins it at 420°/s and scales it each
            // tick during the telegraph.
            hunt.AmbushTelegraphGo = CreateWorldSprite("LX_AmbushRift", LordXVisualAssets.GetRiftSprite(),
                arriveAt, 3.2f, gCol, 286);

            LordXVfx.EnsureInstance().SpawnGlitchBurst(VfxHelper.GetSlimePosition(caster), gCol, 10);                   // disappear FX at origin
            LordXVfx.EnsureInstance().SpawnRingBurst(arriveAt, 0.8f, 5.2f, new Color(1f, 0.14f, 0.18f, 1f), 0.34f, 285); // delayed arrival bloom
            ModAssets.PlaySound(LordXReworkAudio.TelegraphClip, new Vector3((float)arriveAt.x, (float)arriveAt.y, 0f), 1f);

            if (DimensionIsolation.IsPlayerLocalReliable(hunt.VesselId))
                LordXHorrorUi.FlashKineticWord("BEHIND YOU.", new Color(1f, 0.12f, 0.14f, 1f), 0.50f, 92, true);

            // 1.65 s cooldown while the telegraph and strike play out.
            ability?.SetRuntimeCooldown((BoplFixedMath.Fix)1.65);
            AbilityHoldController.SetSlotTimer(caster, slotIdx, BoplFixedMath.Fix.Zero);
        }

        private void CompleteBehindYouAmbush(HuntState hunt, SlimeController caster)
        {
            // Flags are cleared and the colour restored before the validity check, so a caster who
            // died during the telegraph never stays invisible.
            hunt.InAmbushTelegraph = false;
            hunt.CasterHiddenInRift = false;
            DestroySafe(hunt.AmbushTelegraphGo);
            hunt.AmbushTelegraphGo = null;
            if (hunt.CasterColSaved && hunt.CasterSr != null) hunt.CasterSr.color = hunt.CasterOrigCol; // reappear

            // A dead caster returns here without EndHunt. UpdateHunts then ends the hunt on the
            // next tick with no cooldown.
            if (!VfxHelper.IsSlimeValidAndAlive(caster)) return;
            SlimeController vessel = VfxHelper.FindSlimeByPlayerId(hunt.VesselId);
            Vec2 strikeDir = hunt.AmbushDir;
            // The strike re-aims at where the vessel is now, since it may have moved during the
            // telegraph. The direction stored at the start is used only if the vessel is gone.
            if (VfxHelper.IsSlimeValidAndAlive(vessel))
                strikeDir = Vec2.NormalizedSafe(VfxHelper.GetSlimePosition(vessel) - hunt.AmbushDest);

            // The caster reappears at the arrival point with zero velocity. ExecuteClawStrike then
            // gives it the 22-speed ambush lunge.
            VfxHelper.TeleportSlime(caster, hunt.AmbushDest, Vec2.zero, Vec2.zero);
            LordXVfx.EnsureInstance().SpawnGlitchBurst(hunt.AmbushDest, LordXVisualAssets.GetGuardianColor(hunt.Guardian), 14);
            // True only when the vessel was inside the strike cone and killPlayer did not report
            // it killed.
            bool hitVessel = ExecuteClawStrike(hunt.CasterId, caster, strikeDir, hunt, true);

            // Gekido whiff: no point-blank burn — flame burst, smoke and blast radiating from where the claws landed.
            if (hunt.Guardian == LordXGuardianType.Gekido && !hitVessel)
            {
                // The burst is centred 1.8 units ahead of the arrival point along the strike, not
                // on the caster.
                Vec2 burstPos = hunt.AmbushDest + strikeDir * (BoplFixedMath.Fix)1.8;
                LordXVfx.EnsureInstance().PlayGekidoFlameBurst(hunt.CasterId, burstPos, 4.6f);
                VfxHelper.IgniteSmokeInRadius(burstPos, (BoplFixedMath.Fix)5.5);
                VfxHelper.ApplyRadialBlast(burstPos, (BoplFixedMath.Fix)4.6, (BoplFixedMath.Fix)48.0,
                    hunt.CasterId, true, false, false, default(CauseOfDeath));
            }
            // A vessel that was clawed but survived unlocks "od_not_today_x".
            if (hitVessel) ModAchievements.TryUnlockForPlayer(hunt.VesselId, "od_not_today_x");
            // Ends with the full 15 s cooldown. If the strike killed the vessel,
            // OnLordXKilledEnemy already removed the hunt with 7.5 s, and this call finds no entry
            // and does nothing.
            EndHunt(hunt.CasterId, true, false);
        }

        // ==================== CLAW STRIKE (cone, all slimes) ====================

        private bool ExecuteClawStrike(int casterId, SlimeController caster, Vec2 aimDir, HuntState hunt, bool isAmbush)
        {
            // Near-zero aim falls back to facing right; anything else is normalized before use.
            Vec2 dir = Vec2.SqrMagnitude(aimDir) > (BoplFixedMath.Fix)0.01 ? Vec2.NormalizedSafe(aimDir) : Vec2.right;
            Vec2 origin = VfxHelper.GetSlimePosition(caster);

            PlayerPhysics phys = caster.GetComponent<PlayerPhysics>();
            if (phys != null && phys.IsGrounded()) phys.UnGround(true, false);
            // Ambush strikes lunge harder (22 against 17.5), draw a longer slash (5.2 against 4.2)
            // and reach further (4.9 against 3.9).
            BoplFixedMath.Fix lungeSpeed = isAmbush ? (BoplFixedMath.Fix)22.0 : (BoplFixedMath.Fix)17.5;
            caster.body.selfImposedVelocity = dir * lungeSpeed;
            caster.body.externalVelocity = dir * (BoplFixedMath.Fix)5.0;

            Color gCol = LordXVisualAssets.GetGuardianColor(hunt.Guardian);
            float reach = isAmbush ? 5.2f : 4.2f;
            LordXVfx.EnsureInstance().PlayVoidClawSlash(casterId, origin, dir, reach, gCol);
            ModAssets.PlaySound(AbilityPack6Audio.LordXLunge, new Vector3((float)origin.x, (float)origin.y, 0f), 1f);

            BoplFixedMath.Fix coneRange = isAmbush ? (BoplFixedMath.Fix)4.9 : (BoplFixedMath.Fix)3.9;
            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            slimes.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId())); // deterministic
            int killedCount = 0;
            bool hitVesselSlime = false;

            // Both static flags cover only the kill loop, and the finally block clears them even
            // if killPlayer throws.
            IsLordXStrikeActive = true;
            AbilityPack6Manager.IsLordXStrikeActive = true;
            try
            {
                for (int i = 0; i < slimes.Count; i++)
                {
                    SlimeController targetSc = slimes[i];
                    if (!VfxHelper.IsSlimeValidAndAlive(targetSc)) continue;
                    int targetId = targetSc.GetPlayerId();
                    if (targetId == casterId) continue;
                    if (!DimensionIsolation.AreInSameDimension(casterId, targetId)) continue;

                    Vec2 tPos = VfxHelper.GetSlimePosition(targetSc);
                    Vec2 to = tPos - origin;
                    BoplFixedMath.Fix dist = Vec2.Magnitude(to);
                    Vec2 toDir = dist > (BoplFixedMath.Fix)0.01 ? to / dist : dir;
                    BoplFixedMath.Fix align = Vec2.Dot(dir, toDir);
                    // Anyone within 2.2 units is hit from any side. Up to coneRange a target needs
                    // a dot product of at least 0.15. Example: a target 3.5 units away at 90°
                    // (align 0) is missed, while at 45° (align ≈ 0.71) it is hit.
                    bool insideCone = dist <= (BoplFixedMath.Fix)2.2 || (dist <= coneRange && align >= (BoplFixedMath.Fix)0.15);
                    if (!insideCone) continue;

                    // Prefers the active collision component and falls back to the plain one;
                    // slimes with neither are skipped.
                    PlayerCollision col = targetSc.GetActivePlayerCollision() ?? targetSc.GetPlayerCollision();
                    if (col == null) continue;

                    // A kill can end the hunt through OnLordXKilledEnemy partway through the loop.
                    // The loop still runs to the end using the local hunt reference.
                    bool killed = col.killPlayer(casterId, true, false, default(CauseOfDeath));
                    if (killed)
                    {
                        killedCount++;
                        OnLordXKilledEnemy(casterId, targetId, tPos, targetId == hunt.VesselId);
                    }
                    else if (targetId == hunt.VesselId && isAmbush)
                    {
                        hitVesselSlime = true; // clawed the marked vessel during the ambush strike
                    }
                }
            }
            finally
            {
                IsLordXStrikeActive = false;
                AbilityPack6Manager.IsLordXStrikeActive = false;
            }

            // Two or more kills in a single strike unlock "i_did_that" for the caster.
            if (killedCount >= 2) ModAchievements.TryUnlockForPlayer(casterId, "i_did_that");
            // Only ambush strikes can report true; plain strikes always return false.
            return hitVesselSlime;
        }

        // External kill notification (other kill paths).
        public void NotifyPlayerKilledBy(int killerId, int victimId, Vec2 deathPos)
        {
            // Negative killer ids and self-kills are ignored. Beyond that, only the death of the
            // killer's current vessel is handled, so other deaths reported here add no soul stack.
            if (killerId < 0 || killerId == victimId) return;
            if (!_hunts.TryGetValue(killerId, out HuntState hunt)) return;
            if (hunt.VesselId == victimId)
                OnLordXKilledEnemy(killerId, victimId, deathPos, true);
        }

        private void OnLordXKilledEnemy(int casterId, int victimId, Vec2 deathPos, bool isMarkedVessel)
        {
            // Background passive: each kill → one soul stack, up to 3
            int newSouls = Math.Min(3, GetSoulCount(casterId) + 1);
            _soulStacks[casterId] = newSouls;

            // Background mastery achievements
            if (IsVictimBlackSunOwner(casterId, victimId)) ModAchievements.TryUnlockForPlayer(casterId, "kill_past_mistake");
            if (isMarkedVessel) ModAchievements.TryUnlockForPlayer(casterId, "you_must_answer");
            if (newSouls >= 3) ModAchievements.TryUnlockForPlayer(casterId, "sinister_minds");

            // Execution finale + 50% cooldown rule
            if (isMarkedVessel && _hunts.ContainsKey(casterId))
            {
                LordXVfx.EnsureInstance().PlayExecutionFinale(casterId, deathPos);
                ModAssets.PlaySound(LordXReworkAudio.ExecuteClip, new Vector3((float)deathPos.x, (float)deathPos.y, 0f), 1f);
                // Death Knell: kinetic text for the dead player, otherwise for the caster.
                if (DimensionIsolation.IsPlayerLocalReliable(victimId))
                {
                    LordXHorrorUi.FlashKineticWord("DESTINATION BURNING SO BRIGHT", new Color(1f, 0.2f, 0.1f, 1f), 1.55f, 68, true);
                }
                else if (DimensionIsolation.IsPlayerLocalReliable(casterId))
                {
                    LordXHorrorUi.FlashKineticWord("SOUL CLAIMED  •  -50% CD", new Color(0.24f, 0.88f, 1f, 1f), 1.15f, 64, false);
                }
                EndHunt(casterId, true, true); // caster ability cooldown 15s → 7.5s
            }
        }

        // ==================== HUNT END ====================

        private void EndHunt(int casterId, bool applyCooldown, bool executed)
        {
            // Once the entry is gone, repeat calls for the same caster return here and do nothing.
            if (!_hunts.TryGetValue(casterId, out HuntState hunt)) return;
            _hunts.Remove(casterId);
            ModAssets.StopManagedSound("lordx_hunt_" + casterId);

            // Covers a hunt ending mid-telegraph, where the caster would otherwise stay
            // transparent.
            if (hunt.CasterColSaved && hunt.CasterSr != null) hunt.CasterSr.color = hunt.CasterOrigCol;
            DestroySafe(hunt.CasterScarGo);
            DestroySafe(hunt.VesselSigilGo);
            DestroySafe(hunt.ZetsuboLanternGo);
            DestroySafe(hunt.AmbushTelegraphGo);
            DestroySafe(hunt.TetherLine?.gameObject);
            // Removes whatever gravity modifier the vessel has; this does nothing when the
            // guardian was not Zetsubo and no modifier exists.
            RemoveGravityModifier(hunt.VesselId);
            // Replaces the hunt's speed ramp with soul speed, or removes it when there are no
            // stacks. Example: 2 stacks give 1.10x.
            ReapplyPassiveSoulSpeed(casterId);

            if (applyCooldown)
            {
                SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
                // Killing the vessel halves the cooldown to 7.5 s; any other ending, including
                // surviving the full 8 s, gives 15 s.
                BoplFixedMath.Fix cd = executed ? (BoplFixedMath.Fix)7.5 : (BoplFixedMath.Fix)15.0;
                hunt.Ability?.SetRuntimeCooldown(cd);
                // The slot timer is reset only if the caster slime can still be found.
                if (caster != null) AbilityHoldController.SetSlotTimer(caster, hunt.SlotIndex, BoplFixedMath.Fix.Zero);
            }
        }

        // ==================== SIM UPDATE ====================

        public void UpdateSim(BoplFixedMath.Fix rawDt)
        {
            if (GameSessionHandler.HasGameEnded())
            {
                // After the game ends, any leftover hunt, phantom or modifier triggers a full
                // ResetRound, and nothing else updates.
                if (_hunts.Count > 0 || _kyofuPhantoms.Count > 0 || _speedMods.Count > 0 || _gravMods.Count > 0) ResetRound();
                return;
            }
            // A zero or negative step, such as a paused frame, changes nothing.
            if (rawDt <= BoplFixedMath.Fix.Zero) return;

            // Hunts update first because they re-apply the 0.35 s speed ramp each tick.
            // UpdateSpeedMods and UpdateGravityMods then count down using rawDt, not per-player
            // dt.
            UpdateHunts(rawDt);
            UpdateKyofuPhantoms(rawDt);
            UpdateSpeedMods(rawDt);
            UpdateGravityMods(rawDt);
            UpdateVesselHorrorUi();
        }

        private void UpdateHunts(BoplFixedMath.Fix rawDt)
        {
            if (_hunts.Count == 0) return;
            // The keys are copied because EndHunt mutates _hunts, and sorted so hunts always
            // update in ascending caster-id order.
            List<int> keys = new List<int>(_hunts.Keys);
            keys.Sort();
            for (int i = 0; i < keys.Count; i++)
            {
                int casterId = keys[i];
                // Skips a caster whose entry was removed earlier in this pass.
                if (!_hunts.TryGetValue(casterId, out HuntState hunt)) continue;

                BoplFixedMath.Fix dt = GetPlayerDt(casterId, rawDt); // Za Warudo honored
                // Under Za Warudo a frozen caster gets zero dt, so the hunt timer, telegraph and
                // visuals all pause for that caster.
                if (dt <= BoplFixedMath.Fix.Zero) continue;

                SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
                SlimeController vessel = VfxHelper.FindSlimeByPlayerId(hunt.VesselId);
                // A dead caster ends the hunt with no cooldown. A dead vessel counts as an
                // execution and gives the 7.5 s cooldown.
                if (!VfxHelper.IsSlimeValidAndAlive(caster)) { EndHunt(casterId, false, false); continue; }
                if (!VfxHelper.IsSlimeValidAndAlive(vessel)) { EndHunt(casterId, true, true); continue; } // the hunted died

                hunt.Elapsed += dt;
                // Progress is clamped to 0..1; for example, 4 s into an 8 s hunt gives t = 0.5.
                BoplFixedMath.Fix t = BoplFixedMath.Fix.Clamp01(hunt.Elapsed / hunt.Duration);
                float tf = (float)t;

                // During the telegraph the caster is held still. The rift scale moves from 2.2
                // toward 3.8 as AmbushTelegraphRem drops, and a Yokubo rift starts at about 2.43
                // because its timer starts at 0.30. Elapsed keeps advancing, but the continue
                // below skips the expiry check, so the hunt cannot time out mid-telegraph.
                if (hunt.InAmbushTelegraph)
                {
                    hunt.AmbushTelegraphRem -= dt;
                    if (caster.body != null) { caster.body.selfImposedVelocity = Vec2.zero; caster.body.externalVelocity = Vec2.zero; }
                    if (hunt.AmbushTelegraphGo != null)
                    {
                        hunt.AmbushTelegraphGo.transform.Rotate(0f, 0f, -420f * (float)dt);
                        float s = Mathf.Lerp(3.8f, 2.2f, Mathf.Clamp01((float)hunt.AmbushTelegraphRem / 0.35f));
                        hunt.AmbushTelegraphGo.transform.localScale = new Vector3(s, s, 1f);
                    }
                    if (hunt.AmbushTelegraphRem <= BoplFixedMath.Fix.Zero)
                        CompleteBehindYouAmbush(hunt, caster);
                    // Skips the speed ramp, visuals, trail and expiry for this tick.
                    continue;
                }

                // Speed ramp on the hunter
                if (!IsInBlackSunAsVictim(casterId)) // no ramp while the hunter is a Black Sun victim
                {
                    BoplFixedMath.Fix speedLo = hunt.Guardian == LordXGuardianType.Yokubo ? (BoplFixedMath.Fix)1.30 : (BoplFixedMath.Fix)1.15;
                    BoplFixedMath.Fix speedHi = hunt.Guardian == LordXGuardianType.Yokubo ? (BoplFixedMath.Fix)1.95 : (BoplFixedMath.Fix)1.75;
                    BoplFixedMath.Fix spdMul = BoplFixedMath.Fix.Lerp(speedLo, speedHi, t);
                    ApplySpeedModifier(caster, casterId, spdMul, (BoplFixedMath.Fix)0.35);
                }

                // "FASTER!" once past the halfway mark — caster-side text, shown a single time
                if (!hunt.FasterBannerShown && tf >= 0.48f)
                {
                    hunt.FasterBannerShown = true;
                    if (DimensionIsolation.IsPlayerLocalReliable(casterId))
                        LordXHorrorUi.FlashKineticWord("FASTER!", LordXVisualAssets.GetGuardianColor(hunt.Guardian), 0.7f, 88, false);
                }

                // Visuals
                Vec2 casterPos = VfxHelper.GetSlimePosition(caster);
                Vec2 victimPos = VfxHelper.GetSlimePosition(vessel);

                if (hunt.VesselSigilGo != null)
                {
                    // The bob and spin use Unity's frame time and dt for looks only. Rotation
                    // speeds up from 70°/s to 250°/s over the hunt.
                    hunt.VesselSigilGo.transform.position = new Vector3(
                        (float)victimPos.x, (float)victimPos.y + 2.15f + 0.16f * Mathf.Sin(UnityEngine.Time.time * 11f), -1.24f);
                    hunt.VesselSigilGo.transform.Rotate(0f, 0f, (70f + tf * 180f) * (float)dt);
                }
                if (hunt.ZetsuboLanternGo != null)
                    hunt.ZetsuboLanternGo.transform.position = new Vector3(
                        (float)victimPos.x, (float)victimPos.y + 3.25f + 0.25f * Mathf.Sin(UnityEngine.Time.time * 6f), -1.25f);

                if (hunt.TetherLine != null)
                {
                    // The tether is hidden beyond 22 units or when the caster is hidden from the
                    // local view. Its jag amplitude grows from 0.25 to 0.70 as the hunt
                    // progresses.
                    bool visible = Vec2.Distance(casterPos, victimPos) <= (BoplFixedMath.Fix)22.0 && !VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId);
                    hunt.TetherLine.enabled = visible;
                    if (visible) UpdateJaggedTether(hunt.TetherLine, casterPos, victimPos, 0.25f + tf * 0.45f);
                }

                hunt.TrailTick++;
                // The hunter trail is emitted on every third hunt tick.
                if (hunt.TrailTick % 3 == 0) LordXVfx.EnsureInstance().EmitHunterTrail(casterId, caster, tf, hunt.Guardian);

                // Surviving the full duration unlocks "od_not_today_x" for the vessel and gives
                // the caster the 15 s cooldown.
                if (hunt.Elapsed >= hunt.Duration)
                {
                    ModAchievements.TryUnlockForPlayer(hunt.VesselId, "od_not_today_x");
                    EndHunt(casterId, true, false);
                }
            }
        }

        // ==================== KYOFU: flank phantoms ====================

        private void SpawnKyofuFlankPhantoms(int ownerId, int targetId, Vec2 origin, Sprite bodySprite)
        {
            // i takes the values -1 and 1, so exactly two phantoms spawn, 1.4 units to the left
            // and right and 0.5 up. Each is thrown outward at 11 horizontally and 8 up, lasts 4.2
            // s, and the left one's first jump check comes sooner (0.30 s against 0.60 s).
            for (int i = -1; i <= 1; i += 2)
            {
                GameObject go = new GameObject("LX_KyofuPhantom");
                go.transform.position = new Vector3((float)origin.x + i * 1.4f, (float)origin.y + 0.5f, -0.95f);
                go.transform.localScale = new Vector3(1.1f, 1.1f, 1f);
                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = bodySprite != null ? bodySprite : VfxHelper.GetCircleSprite();
                sr.color = new Color(0.05f, 0.01f, 0.08f, 0.88f);
                sr.sortingOrder = 264;
                // The scar is a child of the phantom, so destroying the phantom GameObject removes
                // it too.
                CreateFollowSprite(go.transform, "Scar", LordXVisualAssets.GetXScarSprite(),
                    new Vector3(0f, 0f, -0.05f), 0.9f, new Color(1f, 0.1f, 0.22f, 0.95f), 266);

                _kyofuPhantoms.Add(new KyofuPhantom
                {
                    OwnerId = ownerId,
                    TargetId = targetId,
                    Pos = origin + new Vec2((BoplFixedMath.Fix)(i * 1.4f), (BoplFixedMath.Fix)0.5),
                    Vel = new Vec2((BoplFixedMath.Fix)(i * 11f), (BoplFixedMath.Fix)8f),
                    Remaining = (BoplFixedMath.Fix)4.2,
                    JumpTimer = i < 0 ? (BoplFixedMath.Fix)0.30 : (BoplFixedMath.Fix)0.60,
                    Go = go
                });
            }
        }

        private void UpdateKyofuPhantoms(BoplFixedMath.Fix rawDt)
        {
            if (_kyofuPhantoms.Count == 0) return;
            DetPhysics det = DetPhysics.Get();
            // Iterates backwards so RemoveAt does not skip the next element.
            for (int i = _kyofuPhantoms.Count - 1; i >= 0; i--)
            {
                KyofuPhantom p = _kyofuPhantoms[i];
                // Uses the owner's dt, so phantoms freeze along with their owner under Za Warudo.
                BoplFixedMath.Fix dt = GetPlayerDt(p.OwnerId, rawDt);
                if (dt <= BoplFixedMath.Fix.Zero) continue;
                p.Remaining -= dt;
                SlimeController target = VfxHelper.FindSlimeByPlayerId(p.TargetId);
                // A phantom despawns with a glitch burst when its target is gone or its 4.2 s run
                // out.
                if (!VfxHelper.IsSlimeValidAndAlive(target) || p.Remaining <= BoplFixedMath.Fix.Zero)
                {
                    LordXVfx.EnsureInstance().SpawnGlitchBurst(p.Pos, new Color(0.86f, 0.08f, 0.26f, 1f), 6);
                    DestroySafe(p.Go);
                    _kyofuPhantoms.RemoveAt(i);
                    continue;
                }

                Vec2 victim = VfxHelper.GetSlimePosition(target);
                // Horizontal speed is reset to 13.5 toward the target's side every tick. Gravity
                // pulls the phantom down at 32 units/s².
                float runDir = victim.x >= p.Pos.x ? 1f : -1f;
                p.Vel.x = (BoplFixedMath.Fix)(runDir * 13.5f);
                p.Vel.y -= (BoplFixedMath.Fix)32.0 * dt;
                p.Pos += p.Vel * dt;

                // Jump walls/ledges toward target: raycast ground + forward wall
                if (det != null)
                {
                    RaycastInformation down = det.RaycastToClosestRoundedRect(p.Pos, -Vec2.up, (BoplFixedMath.Fix)1.35);
                    // The phantom counts as grounded only when the down ray hits within 1.35 and
                    // it is not rising. It then snaps to 1.15 above the hit point.
                    bool onGround = down.HitSomething() && p.Vel.y <= BoplFixedMath.Fix.Zero;
                    if (onGround)
                    {
                        p.Pos.y = down.nearPos.y + (BoplFixedMath.Fix)1.15;
                        p.Vel.y = BoplFixedMath.Fix.Zero;
                    }
                    Vec2 forward = new Vec2((BoplFixedMath.Fix)runDir, BoplFixedMath.Fix.Zero);
                    bool wall = det.RaycastToClosestRoundedRect(p.Pos, forward, (BoplFixedMath.Fix)1.5).HitSomething();
                    if (onGround)
                    {
                        p.JumpTimer -= dt;
                        bool ledge = det.RaycastToClosestRoundedRect(p.Pos + forward * (BoplFixedMath.Fix)2.0, -Vec2.up, (BoplFixedMath.Fix)4.5).HitSomething();
                        bool targetAbove = (victim.y - p.Pos.y) > (BoplFixedMath.Fix)2.0;
                        // A grounded phantom jumps (vertical velocity 18.2, cooldown 0.7 s) on any
                        // of three conditions. The first is a wall within 1.5 ahead. The second is
                        // no ground within 4.5 below a point 2 units ahead. The third is the
                        // target being more than 2 above once the jump timer has run out. The
                        // timer only counts down while grounded.
                        if (wall || !ledge || (targetAbove && p.JumpTimer <= BoplFixedMath.Fix.Zero))
                        {
                            p.Vel.y = (BoplFixedMath.Fix)18.2;
                            p.JumpTimer = (BoplFixedMath.Fix)0.7;
                        }
                    }
                }

                if (p.Go != null)
                {
                    // Every fifth tick adds a random horizontal jitter of up to 0.22 to the drawn
                    // position only; Pos itself is untouched.
                    float gx = (p.GlitchTick++ % 5 == 0) ? UnityEngine.Random.Range(-0.22f, 0.22f) : 0f;
                    p.Go.transform.position = new Vector3((float)p.Pos.x + gx, (float)p.Pos.y, -0.95f);
                }

                // Contact within 2.25 overwrites the target's externalVelocity with a push of 14.5
                // away from the phantom, biased 0.4 upward. It also slows the target to 0.55x for
                // 1.1 s and uses up the phantom.
                if (Vec2.Distance(p.Pos, victim) <= (BoplFixedMath.Fix)2.25)
                {
                    PlayerBody body = VfxHelper.GetActivePlayerBody(target);
                    if (body != null)
                    {
                        Vec2 push = Vec2.NormalizedSafe(victim - p.Pos + new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)0.4)) * (BoplFixedMath.Fix)14.5;
                        body.externalVelocity = push;
                    }
                    ApplySpeedModifier(target, p.TargetId, (BoplFixedMath.Fix)0.55, (BoplFixedMath.Fix)1.1);
                    LordXVfx.EnsureInstance().SpawnGlitchBurst(victim, new Color(1f, 0.08f, 0.22f, 1f), 14);
                    if (DimensionIsolation.IsPlayerLocalReliable(p.TargetId)) LordXHorrorUi.TriggerVhsGlitchBurst(0.45f);
                    DestroySafe(p.Go);
                    _kyofuPhantoms.RemoveAt(i);
                }
            }
        }

        // ==================== VESSEL-ONLY HORROR UI DRIVE ====================

        private void UpdateVesselHorrorUi()
        {
            // With no hunts the vessel UI is switched off.
            if (_hunts.Count == 0) { LordXHorrorUi.SetVesselHuntState(false, 0f, 0f); return; }
            foreach (KeyValuePair<int, HuntState> kv in _hunts)
            {
                HuntState h = kv.Value;
                // The first hunt whose vessel is the local player drives the UI and ends the
                // method. If no hunt targets the local player, the UI is switched off.
                if (DimensionIsolation.IsPlayerLocalReliable(h.VesselId))
                {
                    SlimeController caster = VfxHelper.FindSlimeByPlayerId(h.CasterId);
                    SlimeController vessel = VfxHelper.FindSlimeByPlayerId(h.VesselId);
                    float distance = VfxHelper.IsSlimeValidAndAlive(caster) && VfxHelper.IsSlimeValidAndAlive(vessel)
                        ? (float)Vec2.Distance(VfxHelper.GetSlimePosition(caster), VfxHelper.GetSlimePosition(vessel))
                        : 10f;
                    // Threat is 1 at 3.5 units or closer and falls to 0 at 21.5; for example, 12.5
                    // units gives 0.5.
                    float threat = Mathf.Clamp01(1f - (distance - 3.5f) / 18f);
                    float progress = Mathf.Clamp01((float)(h.Elapsed / h.Duration));
                    LordXHorrorUi.SetVesselHuntState(true, threat, progress);
                    return;
                }
            }
            LordXHorrorUi.SetVesselHuntState(false, 0f, 0f);
        }

        // ==================== HELPERS ====================

        private static Vec2 ResolveSafeAmbushPoint(Vec2 vesselPos, Vec2 behindDir, BoplFixedMath.Fix offset)
        {
            // No candidate point may sit lower than 1.8 above the current water level.
            BoplFixedMath.Fix water = ModStats.GetCurrentWaterLevel() + (BoplFixedMath.Fix)1.8;
            DetPhysics det = DetPhysics.Get();
            // Candidates in priority order: behind at the full offset, 2 units behind and 1.6 up,
            // the opposite side, then 3.2 straight above.
            Vec2[] options = new Vec2[]
            {
                vesselPos + behindDir * offset,
                vesselPos + behindDir * (BoplFixedMath.Fix)2.0 + new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)1.6),
                vesselPos - behindDir * offset,
                vesselPos + new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)3.2)
            };
            for (int i = 0; i < options.Length; i++)
            {
                Vec2 p = options[i];
                // Each candidate is raised to the water floor before the cramped test, and the
                // first one with room wins. Without DetPhysics the first candidate is used
                // unchecked.
                if (p.y < water) p.y = water;
                if (det == null || !IsPointCramped(det, p)) return p;
            }
            // If every candidate is cramped, the fallback is 2.2 above the vessel, raised to the
            // water floor, with no cramped test.
            Vec2 loft = vesselPos + new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)2.2);
            if (loft.y < water) loft.y = water;
            return loft;
        }

        private static bool IsPointCramped(DetPhysics det, Vec2 p)
        {
            // A point is cramped when 3 or more of the 8 probe rays hit something within 0.55; the
            // loop stops at the third hit.
            int hits = 0;
            for (int i = 0; i < ProbeDirs8.Length; i++)
                if (det.RaycastToClosestRoundedRect(p, ProbeDirs8[i], (BoplFixedMath.Fix)0.55).HitSomething())
                    if (++hits >= 3) return true;
            return false;
        }

        private static void UpdateJaggedTether(LineRenderer lr, Vec2 a, Vec2 b, float amp)
        {
            Vector3 va = new Vector3((float)a.x, (float)a.y, -1.08f);
            Vector3 vb = new Vector3((float)b.x, (float)b.y, -1.08f);
            Vector3 line = vb - va;
            // Jag offsets run perpendicular to the line; if the ends nearly coincide, they run
            // straight up.
            Vector3 perp = line.sqrMagnitude > 0.001f ? new Vector3(-line.y, line.x, 0f).normalized : Vector3.up;
            int count = lr.positionCount;
            for (int i = 0; i < count; i++)
            {
                float t = (float)i / (count - 1);
                // Both endpoints stay pinned to the slimes. Interior points get a fresh random
                // offset within ±amp on every call, which makes the line flicker.
                float wave = (i == 0 || i == count - 1) ? 0f : UnityEngine.Random.Range(-amp, amp);
                lr.SetPosition(i, Vector3.Lerp(va, vb, t) + perp * wave);
            }
        }

        private static GameObject CreateWorldSprite(string name, Sprite sp, Vec2 pos, float scale, Color col, int sort)
        {
            // World sprites sit at z = -1.18 with a uniform scale.
            GameObject go = new GameObject(name)
            {
                transform = { position = new Vector3((float)pos.x, (float)pos.y, -1.18f), localScale = new Vector3(scale, scale, 1f) }
            };
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sp; sr.color = col; sr.sortingOrder = sort;
            return go;
        }

        private static GameObject CreateFollowSprite(Transform parent, string name, Sprite sp, Vector3 localPos, float scale, Color col, int sort)
        {
            GameObject go = new GameObject(name);
            // SetParent with false keeps the local values, so localPosition and scale are relative
            // to the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = new Vector3(scale, scale, 1f);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sp; sr.color = col; sr.sortingOrder = sort;
            return go;
        }

        private void ReapplyPassiveSoulSpeed(int casterId)
        {
            // For a Black Sun victim, any existing speed modifier is left as it is until its own
            // timer runs out.
            if (IsInBlackSunAsVictim(casterId)) return; // no soul speed while a Black Sun victim
            int souls = GetSoulCount(casterId);
            if (souls >= 1)
            {
                SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
                if (VfxHelper.IsSlimeValidAndAlive(caster))
                    ApplySpeedModifier(caster, casterId, (BoplFixedMath.Fix)(1.0 + souls * 0.05), (BoplFixedMath.Fix)999.0);
            }
            else RemoveSpeedModifier(casterId);
        }

        // ---------- physics field mutation ----------

        private void ApplySpeedModifier(SlimeController sc, int playerId, BoplFixedMath.Fix mul, BoplFixedMath.Fix duration)
        {
            // Nothing happens if the reflected max-speed field or the PlayerPhysics component is
            // missing.
            if (sc == null || PhysicsMaxSpeedField == null) return;
            PlayerPhysics phys = sc.GetComponent<PlayerPhysics>();
            if (phys == null) return;
            BoplFixedMath.Fix original;
            // Each player holds at most one speed modifier, and a new call replaces its multiplier
            // and duration. On the same component the first stored original is reused, so calls do
            // not stack: with an original of 10, a ramp of 1.15 then 1.3 gives 11.5 then 13, not
            // 14.95. On a different component, the old one is restored before the new original is
            // read.
            if (_speedMods.TryGetValue(playerId, out SpeedModState st) && st.Phys == phys)
                original = st.OrigSpeed;
            else
            {
                if (st != null && st.Phys != null) PhysicsMaxSpeedField.SetValue(st.Phys, st.OrigSpeed);
                original = (BoplFixedMath.Fix)PhysicsMaxSpeedField.GetValue(phys);
            }
            PhysicsMaxSpeedField.SetValue(phys, original * mul);
            _speedMods[playerId] = new SpeedModState { Phys = phys, OrigSpeed = original, Remaining = duration };
        }

        private void RemoveSpeedModifier(int playerId)
        {
            // Restores the stored original speed; any exception from SetValue is swallowed.
            if (!_speedMods.TryGetValue(playerId, out SpeedModState st)) return;
            _speedMods.Remove(playerId);
            if (st.Phys != null && PhysicsMaxSpeedField != null)
                try { PhysicsMaxSpeedField.SetValue(st.Phys, st.OrigSpeed); } catch { }
        }

        private void RestoreAllSpeedMods()
        {
            foreach (KeyValuePair<int, SpeedModState> kv in _speedMods)
                if (kv.Value?.Phys != null && PhysicsMaxSpeedField != null)
                    try { PhysicsMaxSpeedField.SetValue(kv.Value.Phys, kv.Value.OrigSpeed); } catch { }
            _speedMods.Clear();
        }

        private void UpdateSpeedMods(BoplFixedMath.Fix dt)
        {
            if (_speedMods.Count == 0) return;
            // The ids are copied because RemoveSpeedModifier mutates the dictionary. Unity's ==
            // also treats a destroyed PlayerPhysics as null, so its entry is dropped.
            List<int> ids = new List<int>(_speedMods.Keys);
            for (int i = 0; i < ids.Count; i++)
            {
                int pid = ids[i];
                SpeedModState st = _speedMods[pid];
                st.Remaining -= dt;
                if (st.Remaining <= BoplFixedMath.Fix.Zero || st.Phys == null) RemoveSpeedModifier(pid);
            }
        }

        /// <summary>
        /// Same scheme as ApplySpeedModifier: one modifier per player, and the original from the
        /// first application is kept while the component is unchanged.
        /// </summary>
        private void ApplyGravityModifier(SlimeController sc, int playerId, BoplFixedMath.Fix mul, BoplFixedMath.Fix duration)
        {
            if (sc == null || PhysicsGravityField == null) return;
            PlayerPhysics phys = sc.GetComponent<PlayerPhysics>();
            if (phys == null) return;
            BoplFixedMath.Fix original;
            if (_gravMods.TryGetValue(playerId, out GravityModState st) && st.Phys == phys)
                original = st.OrigGravity;
            else
            {
                if (st != null && st.Phys != null) PhysicsGravityField.SetValue(st.Phys, st.OrigGravity);
                original = (BoplFixedMath.Fix)PhysicsGravityField.GetValue(phys);
            }
            PhysicsGravityField.SetValue(phys, original * mul);
            _gravMods[playerId] = new GravityModState { Phys = phys, OrigGravity = original, Remaining = duration };
        }

        private void RemoveGravityModifier(int playerId)
        {
            if (!_gravMods.TryGetValue(playerId, out GravityModState st)) return;
            _gravMods.Remove(playerId);
            if (st.Phys != null && PhysicsGravityField != null)
                try { PhysicsGravityField.SetValue(st.Phys, st.OrigGravity); } catch { }
        }

        private void RestoreAllGravityMods()
        {
            foreach (KeyValuePair<int, GravityModState> kv in _gravMods)
                if (kv.Value?.Phys != null && PhysicsGravityField != null)
                    try { PhysicsGravityField.SetValue(kv.Value.Phys, kv.Value.OrigGravity); } catch { }
            _gravMods.Clear();
        }

        private void UpdateGravityMods(BoplFixedMath.Fix dt)
        {
            if (_gravMods.Count == 0) return;
            // The ids are copied before the loop because RemoveGravityModifier removes entries.
            List<int> ids = new List<int>(_gravMods.Keys);
            for (int i = 0; i < ids.Count; i++)
            {
                int pid = ids[i];
                GravityModState st = _gravMods[pid];
                st.Remaining -= dt;
                if (st.Remaining <= BoplFixedMath.Fix.Zero || st.Phys == null) RemoveGravityModifier(pid);
            }
        }

        // ---------- background passive helpers ----------

        private static bool IsInBlackSunAsVictim(int playerId)
        {
            // Reads a private dictionary of AbilityPack6Manager through reflection. Returns true
            // when the player id is one of its keys, and false when the manager or field is
            // missing.
            AbilityPack6Manager mgr = AbilityPack6Manager.Instance;
            if (mgr == null || Pack6BlackSunMapField == null) return false;
            System.Collections.IDictionary map = Pack6BlackSunMapField.GetValue(mgr) as System.Collections.IDictionary;
            return map != null && map.Contains(playerId);
        }

        private static bool IsVictimBlackSunOwner(int lordXId, int victimId)
        {
            AbilityPack6Manager mgr = AbilityPack6Manager.Instance;
            if (mgr == null || Pack6BlackSunMapField == null) return false;
            System.Collections.IDictionary map = Pack6BlackSunMapField.GetValue(mgr) as System.Collections.IDictionary;
            // True only when the Lord X player's id is a key whose int value equals the victim's
            // id.
            if (map != null && map.Contains(lordXId) && map[lordXId] is int owner) return owner == victimId;
            return false;
        }

        private static BoplFixedMath.Fix GetPlayerDt(int playerId, BoplFixedMath.Fix rawDt)
        {
            // While Za Warudo is active, players allowed to move get the full step and everyone
            // else gets zero.
            AnimePackManager apm = AnimePackManager.Instance;
            if (apm != null && apm.IsZaWarudoActive)
                return apm.CanMoveDuringZaWarudo(playerId) ? rawDt : BoplFixedMath.Fix.Zero;
            return rawDt;
        }

        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame, so the object may still exist for
        /// the rest of this step.
        /// </summary>
        private static void DestroySafe(GameObject go) { if (go != null) UnityEngine.Object.Destroy(go); }

        /// <summary>
        /// Reuses the FieldInfo stored in AbilityPack4Manager's static PhysicsMaxSpeedField when
        /// that exists and is a FieldInfo; otherwise it looks up PlayerPhysics.maxSpeed directly.
        /// </summary>
        private static readonly FieldInfo PhysicsMaxSpeedField =
            AccessTools.Field(typeof(AbilityPack4Manager), "PhysicsMaxSpeedField")?.GetValue(null) as FieldInfo
            ?? AccessTools.Field(typeof(PlayerPhysics), "maxSpeed");
        /// <summary>
        /// If this lookup returns null, ApplyGravityModifier does nothing, so Zetsubo's extra
        /// gravity is skipped.
        /// </summary>
        private static readonly FieldInfo PhysicsGravityField = AccessTools.Field(typeof(PlayerPhysics), "gravity_accel");
        private static readonly FieldInfo Pack6BlackSunMapField = AccessTools.Field(typeof(AbilityPack6Manager), "_blackSunVictimToCaster");

        /// <summary>
        /// The four axis directions plus four diagonals of roughly unit length (0.707 per
        /// component), used by IsPointCramped.
        /// </summary>
        private static readonly Vec2[] ProbeDirs8 = new Vec2[]
        {
            new Vec2((BoplFixedMath.Fix)1.0, BoplFixedMath.Fix.Zero),
            new Vec2((BoplFixedMath.Fix)(-1.0), BoplFixedMath.Fix.Zero),
            new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)1.0),
            new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)(-1.0)),
            new Vec2((BoplFixedMath.Fix)0.707, (BoplFixedMath.Fix)0.707),
            new Vec2((BoplFixedMath.Fix)(-0.707), (BoplFixedMath.Fix)0.707),
            new Vec2((BoplFixedMath.Fix)0.707, (BoplFixedMath.Fix)(-0.707)),
            new Vec2((BoplFixedMath.Fix)(-0.707), (BoplFixedMath.Fix)(-0.707))
        };

        /// <summary>
        /// Keyed by caster id, so each caster runs at most one hunt at a time.
        /// </summary>
        private readonly Dictionary<int, HuntState> _hunts = new Dictionary<int, HuntState>();
        /// <summary>
        /// Kill stacks per caster, from 0 to 3, cleared by ResetRound.
        /// </summary>
        private readonly Dictionary<int, int> _soulStacks = new Dictionary<int, int>();
        /// <summary>
        /// At most one active speed modifier per player, with its original value for restoring.
        /// </summary>
        private readonly Dictionary<int, SpeedModState> _speedMods = new Dictionary<int, SpeedModState>();
        private readonly Dictionary<int, GravityModState> _gravMods = new Dictionary<int, GravityModState>();
        /// <summary>
        /// Phantoms outlive their hunt and are removed only by timeout, contact, target death or
        /// ResetRound.
        /// </summary>
        private readonly List<KyofuPhantom> _kyofuPhantoms = new List<KyofuPhantom>(6);

        /// <summary>
        /// A mutable class, so changes made through the reference from TryGetValue persist without
        /// writing back into _hunts.
        /// </summary>
        private sealed class HuntState
        {
            public int CasterId;
            public int VesselId;
            public int SlotIndex;
            public HideAndSeekAbility Ability;
            public LordXGuardianType Guardian;
            public BoplFixedMath.Fix Elapsed;
            public BoplFixedMath.Fix Duration;
            public bool AmbushUsed;
            public bool InAmbushTelegraph;
            public BoplFixedMath.Fix AmbushTelegraphRem;
            public Vec2 AmbushDest;
            public Vec2 AmbushDir;
            public bool CasterHiddenInRift;
            public SpriteRenderer CasterSr;
            public Color CasterOrigCol;
            public bool CasterColSaved;
            public GameObject CasterScarGo;
            public GameObject VesselSigilGo;
            public GameObject ZetsuboLanternGo;
            public GameObject AmbushTelegraphGo;
            public LineRenderer TetherLine;
            public int TrailTick;
            public bool FasterBannerShown;
        }

        /// <summary>
        /// A mutable class, so assigning into Pos and Vel through the list element updates the
        /// stored phantom.
        /// </summary>
        private sealed class KyofuPhantom
        {
            public int OwnerId;
            public int TargetId;
            public Vec2 Pos;
            public Vec2 Vel;
            public BoplFixedMath.Fix Remaining;
            public BoplFixedMath.Fix JumpTimer;
            public GameObject Go;
            public int GlitchTick;
        }

        /// <summary>
        /// Remaining counts down with the raw step in UpdateSpeedMods, and the entry is removed and
        /// the original restored when it reaches zero.
        /// </summary>
        private sealed class SpeedModState { public PlayerPhysics Phys; public BoplFixedMath.Fix OrigSpeed; public BoplFixedMath.Fix Remaining; }
        private sealed class GravityModState { public PlayerPhysics Phys; public BoplFixedMath.Fix OrigGravity; public BoplFixedMath.Fix Remaining; }
    }
}
