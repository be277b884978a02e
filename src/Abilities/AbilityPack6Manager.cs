/*
 * Runs the round-scoped state for three abilities: a Black Sun penalty chain, a Royal Power bond
 * between a king and a chosen subject, and a Lord X shadow form that ends in a lunge and leaves
 * slowing vessels. Cast and event entry points write into per-player dictionaries keyed by player
 * id, and UpdateSim advances timers, bonds, shadows and vessels on each simulation step in a fixed
 * order. All temporary speed changes go through one shared table that remembers each player's
 * original max speed, so overlapping effects return to the right base. ResetRound restores speeds
 * and destroys the created GameObjects between rounds, and UpdateSim calls it itself once the game
 * has ended. Key lists are copied and sorted before iteration, so processing order depends only on
 * player ids and not on dictionary order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using FP = BoplFixedMath.Fix;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Single shared instance created through EnsureInstance; all per-player state lives in
    /// instance fields and is wiped by ResetRound.
    /// </summary>
    public sealed class AbilityPack6Manager
    {
        public static AbilityPack6Manager Instance { get; private set; }
        /// <summary>
        /// True only while ExitLordXWithLunge runs its kill loop, so code reached through
        /// killPlayer can tell that a kill comes from the lunge.
        /// </summary>
        public static bool IsLordXStrikeActive { get; internal set; }
        /// <summary>
        /// True only around the reverse kill in TryInterceptRoyalBetrayal; while it is set, that
        /// method returns false at once, so a nested call reached through killPlayer cannot
        /// intercept again.
        /// </summary>
        public static bool IsRoyalReverseKillActive { get; private set; }

        /// <summary>
        /// Death cause passed to killPlayer when a third or later failed Black Sun kill kills the
        /// caster.
        /// </summary>
        private const CauseOfDeath BlackSunFailDeathCause = (CauseOfDeath)2;

        /// <summary>
        /// One active speed change: the physics component that was written, its max speed before
        /// any change, seconds left, and the factor applied.
        /// </summary>
        private sealed class SpeedDebuffState
        {
            public PlayerPhysics Phys;
            public FP OrigSpeed;
            public FP Remaining;
            public FP Multiplier;
        }

        /// <summary>
        /// Failed Black Sun kills per caster this round; it only grows until ResetRound clears it.
        /// </summary>
        private readonly Dictionary<int, int> _bsFailCounts = new Dictionary<int, int>();
        /// <summary>
        /// Silenced casters mapped to seconds left; having a key is what IsSilencedByBlackSun
        /// reports.
        /// </summary>
        private readonly Dictionary<int, FP> _bsSilenceTimers = new Dictionary<int, FP>();
        /// <summary>
        /// At most one entry per player; a new change replaces the old one but keeps the original
        /// base speed.
        /// </summary>
        private readonly Dictionary<int, SpeedDebuffState> _speedMods = new Dictionary<int, SpeedDebuffState>();
        /// <summary>
        /// Max-speed field of PlayerPhysics: first reuses the FieldInfo stored in
        /// AbilityPack4Manager's static field of that name, else looks up "Speed", then "maxSpeed".
        /// If all three fail it stays null and every speed change becomes a no-op.
        /// </summary>
        private static readonly FieldInfo PhysicsMaxSpeedField =
            AccessTools.Field(typeof(AbilityPack4Manager), "PhysicsMaxSpeedField")?.GetValue(null) as FieldInfo ??
            AccessTools.Field(typeof(PlayerPhysics), "Speed") ??
            AccessTools.Field(typeof(PlayerPhysics), "maxSpeed");

        /// <summary>
        /// Created by a successful Royal Power release; VisualMarker is the aura shown to the local
        /// king or subject, and is null on other clients.
        /// </summary>
        private sealed class RoyalBond
        {
            public int KingId;
            public int SubjectId;
            public GameObject VisualMarker;
        }

        /// <summary>
        /// Keyed by king id, so each king holds at most one bond, while one subject may be bound by
        /// several kings.
        /// </summary>
        private readonly Dictionary<int, RoyalBond> _royalBondsByKing = new Dictionary<int, RoyalBond>();
        /// <summary>
        /// Kings who completed a cast this round; it blocks a second cast even after the bond has
        /// ended.
        /// </summary>
        private readonly HashSet<int> _royalUsedThisRound = new HashSet<int>();
        /// <summary>
        /// Reflection handles into private members; each may be null, and every user checks before
        /// reading or invoking.
        /// </summary>
        private static readonly FieldInfo SlimeAbilitiesField =
            AccessTools.Field(typeof(SlimeController), "abilities");
        private static readonly FieldInfo AnimeLifeLinksField =
            AccessTools.Field(typeof(AnimePackManager), "_lifeLinks");
        private static readonly MethodInfo AnimeDestroyLifeLinkMethod =
            AccessTools.Method(typeof(AnimePackManager), "DestroyLifeLink");
        /// <summary>
        /// World-unit radius in which a king may pick a subject; the hold preview draws it as a
        /// ring of diameter 13.
        /// </summary>
        private static readonly FP RoyalCastRange = (FP)6.5;

        /// <summary>
        /// Preview visuals for the hold phase; they are built only for the local king, and the
        /// fields stay null elsewhere.
        /// </summary>
        private sealed class RoyalHoldData
        {
            public SpriteRenderer RangeRing;
            public LineRenderer AimLine;
            public SpriteRenderer SelectedRing;
            /// <summary>
            /// Pool grown to the largest candidate count seen during the hold; extra entries are
            /// hidden rather than destroyed.
            /// </summary>
            public readonly List<SpriteRenderer> CandidateRings = new List<SpriteRenderer>(4);
        }

        /// <summary>
        /// A fake body that runs and jumps on its own simple physics during shadow form; Pos and
        /// Vel are the state, and Go only mirrors Pos.
        /// </summary>
        private sealed class ShadowDecoy
        {
            public GameObject Go;
            public Vec2 Pos;
            public Vec2 Vel;
            public float MoveDirX;
            public FP JumpTimer;
        }

        /// <summary>
        /// One caster's shadow form from cast until lunge or cleanup; OrigColor is restored on
        /// cleanup only when ColorSaved is set.
        /// </summary>
        private sealed class LordXShadowState
        {
            public int CasterId;
            public int SlotIndex;
            public HideAndSeekAbility Ability;
            public FP Remaining;
            public FP Elapsed;
            public Vec2 AimDir;
            public SpriteRenderer CasterSr;
            public Color OrigColor;
            public bool ColorSaved;
            public GameObject EyesGo;
            public readonly List<ShadowDecoy> Decoys = new List<ShadowDecoy>(2);
        }

        /// <summary>
        /// Slowing zone left where a lunge kill happened; it counts Remaining down and never
        /// affects OwnerId.
        /// </summary>
        private sealed class LordXVessel
        {
            public int OwnerId;
            public Vec2 Pos;
            public FP Remaining;
            public GameObject Root;
            public int SmokeTick;
        }

        private readonly Dictionary<int, LordXShadowState> _lordXShadows = new Dictionary<int, LordXShadowState>();
        private readonly List<LordXVessel> _vessels = new List<LordXVessel>(6);
        /// <summary>
        /// Current Black Sun victim mapped to its caster; it keeps shadow form from replacing the
        /// victim's boost and detects the revenge kill for the achievement.
        /// </summary>
        private readonly Dictionary<int, int> _blackSunVictimToCaster = new Dictionary<int, int>();
        /// <summary>
        /// Victims that carry the Hide and Seek ability and so got the Black Sun speed boost.
        /// </summary>
        private readonly HashSet<int> _blackSunLordXVictims = new HashSet<int>();

        public bool IsBlackSunVictimLordX(int victimId) =>
            _blackSunLordXVictims.Contains(victimId);

        /// <summary>
        /// Creates the instance on first call; later calls return the same object.
        /// </summary>
        public static AbilityPack6Manager EnsureInstance()
        {
            if (Instance == null) Instance = new AbilityPack6Manager();
            return Instance;
        }

        /// <summary>
        /// Order matters: speeds are restored first because the shadow cleanup below passes
        /// restoreSpeed false and relies on it.
        /// </summary>
        public void ResetRound()
        {
            RestoreAllSpeedMods();
            _bsFailCounts.Clear();
            _bsSilenceTimers.Clear();

            foreach (var kv in _royalBondsByKing)
            {
                if (kv.Value?.VisualMarker != null)
                    UnityEngine.Object.Destroy(kv.Value.VisualMarker);
            }

            _royalBondsByKing.Clear();
            _royalUsedThisRound.Clear();

            // Keys are copied because CleanupLordXShadow removes entries from the dictionary being
            // walked.
            List<int> shadowIds = new List<int>(_lordXShadows.Keys);
            for (int si = 0; si < shadowIds.Count; si++)
                CleanupLordXShadow(shadowIds[si], restoreSpeed: false);
            _lordXShadows.Clear();

            // Vessel roots are destroyed together with their child circles and eyes.
            for (int i = 0; i < _vessels.Count; i++)
            {
                if (_vessels[i].Root != null)
                    UnityEngine.Object.Destroy(_vessels[i].Root);
            }
            _vessels.Clear();
            _blackSunVictimToCaster.Clear();
            _blackSunLordXVictims.Clear();
            AbilityPack6OverlayUi.ResetAll();
        }

        public bool IsSilencedByBlackSun(int playerId) => _bsSilenceTimers.ContainsKey(playerId);

        /// <summary>
        /// A victim carrying Hide and Seek gets 1.35× max speed for 6 seconds (written as 5 + 1);
        /// other victims are only recorded.
        /// </summary>
        public void OnEnterBlackSunWithVictim(int casterId, int victimId, SlimeController victim)
        {
            _blackSunVictimToCaster[victimId] = casterId;
            if (HasHideAndSeekAbility(victim))
            {
                _blackSunLordXVictims.Add(victimId);
                ApplySpeedModifier(victim, victimId, (FP)1.35, (FP)5 + (FP)1);
            }
        }

        /// <summary>
        /// Only a boost (multiplier above 1) ends early here; a slow such as the 0.38 failure or
        /// 0.5 royal penalty keeps running until it expires.
        /// </summary>
        public void OnExitBlackSun(int casterId, int victimId)
        {
            _blackSunVictimToCaster.Remove(victimId);
            _blackSunLordXVictims.Remove(victimId);
            if (_speedMods.TryGetValue(victimId, out var st) && st.Multiplier > FP.One)
                RemoveSpeedModifier(victimId);
        }

        /// <summary>
        /// Escalating penalty per caster per round: the first failure slows to 0.38× for 5 s, the
        /// second silences for 20 s, and the third and any later one kill the caster.
        /// </summary>
        public void OnBlackSunFailedKill(int casterId)
        {
            SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
            // A caster who is already dead or gone does not add to the count.
            if (!VfxHelper.IsSlimeValidAndAlive(caster)) return;

            if (!_bsFailCounts.TryGetValue(casterId, out int fails)) fails = 0;
            fails++;
            _bsFailCounts[casterId] = fails;

            if (fails == 1)
            {
                ApplySpeedModifier(caster, casterId, (FP)0.38, (FP)5);
                ModAssets.PlaySound(AbilityPack6Audio.RoyalBetray, Vector3.zero, 0.75f);
                return;
            }
            if (fails == 2)
            {
                _bsSilenceTimers[casterId] = (FP)20;
                ModAssets.PlaySound(AbilityPack6Audio.RoyalBetray, Vector3.zero, 0.9f);
                return;
            }

            // The banner shows only on the failing caster's own client; the sound plays
            // everywhere.
            if (DimensionIsolation.IsPlayerLocalReliable(casterId))
                AbilityPack6OverlayUi.ShowNotWorthyGodBanner();

            ModAssets.PlaySound(AbilityPack6Audio.GodFail, Vector3.zero, 1f);

            // Falls back to GetPlayerCollision when there is no active collision; with neither,
            // the caster survives this failure.
            PlayerCollision pc = caster.GetActivePlayerCollision() ?? caster.GetPlayerCollision();
            if (pc == null) return;
            pc.killPlayer(casterId, true, true, BlackSunFailDeathCause);
        }

        public bool IsSubjectOf(int maybeSubjectId, int maybeKingId) =>
            _royalBondsByKing.TryGetValue(maybeKingId, out var b) && b.SubjectId == maybeSubjectId;

        /// <summary>
        /// Starts a 12-second aimed hold; the bond itself is made in OnRoyalHoldRelease, and the
        /// hold preview is drawn by OnRoyalHoldTick.
        /// </summary>
        public void CastRoyalPower(PlayerInfo info, RoyalPowerAbility ability)
        {
            int kingId = info.playerId;
            SlimeController king = VfxHelper.FindSlimeByPlayerId(kingId);
            if (!VfxHelper.IsSlimeValidAndAlive(king)) return;
            int slotIndex = AbilityHoldController.FindSlotIndex(king, ability, info.AbilityButtonUsedIndex012);

            // A king who already cast or is still bonded gets a 999-second cooldown and a zeroed
            // slot timer instead of a new hold.
            if (_royalUsedThisRound.Contains(kingId) || _royalBondsByKing.ContainsKey(kingId))
            {
                ability?.SetRuntimeCooldown((FP)999);
                AbilityHoldController.SetSlotTimer(king, slotIndex, FP.Zero);
                return;
            }

            // With two or fewer players alive there is no valid subject, so the cast is cancelled
            // with a 12-second cooldown and no bond.
            if (CountAlivePlayers() <= 2)
            {
                AbilityHoldController.EnsureInstance().CancelWithoutCooldown(info, ability, (FP)12);
                return;
            }

            RoyalHoldData hd = new RoyalHoldData();
            // Visuals exist only on the king's client; other clients run the same hold with empty
            // RoyalHoldData.
            if (DimensionIsolation.IsPlayerLocalReliable(kingId))
            {
                Vec2 kp = VfxHelper.GetSlimePosition(king);
                // The circle size is a diameter, so the cast radius of 6.5 becomes 13.
                hd.RangeRing = VfxHelper.CreateCircleVisual("RoyalHoldRange", kp, (float)RoyalCastRange * 2f,
                    new Color(0.75f, 0.35f, 1f, 0.24f), 255, softGlow: true);
                hd.AimLine = VfxHelper.CreateLineVisual("RoyalHoldAim", 0.18f, new Color(1f, 0.84f, 0.16f, 0.9f), 266, 2);
                hd.SelectedRing = VfxHelper.CreateCircleVisual("RoyalHoldSelected", kp, 3f,
                    new Color(1f, 0.86f, 0.16f, 0.96f), 267, softGlow: true);
                hd.SelectedRing.gameObject.SetActive(false);
            }

            // Aborting only removes the preview visuals; no bond is made and the round is not
            // marked as used.
            AbilityHoldController.EnsureInstance().BeginHold(
                info, ability,
                (FP)12, (FP)12,
                userData: hd,
                onTick: OnRoyalHoldTick,
                onRelease: OnRoyalHoldRelease,
                onAbort: s => { CleanupRoyalHoldVisuals((RoyalHoldData)s.UserData); });
        }

        /// <summary>
        /// Returns living other players in the king's dimension within 6.5 units, ordered by player
        /// id; the list is empty when two or fewer are alive.
        /// </summary>
        private List<SlimeController> GetValidRoyalTargets(int kingId, Vec2 kPos)
        {
            List<SlimeController> list = new List<SlimeController>(4);
            if (CountAlivePlayers() <= 2) return list;
            List<SlimeController> all = VfxHelper.GetAliveSlimes();
            // Sorting keeps candidate indexes stable from tick to tick, which the candidate-ring
            // pool relies on.
            all.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));
            for (int i = 0; i < all.Count; i++)
            {
                SlimeController sc = all[i];
                if (sc == null) continue;
                int id = sc.GetPlayerId();
                if (id == kingId) continue;
                if (!DimensionIsolation.AreInSameDimension(kingId, id)) continue;
                if (Vec2.Distance(kPos, VfxHelper.GetSlimePosition(sc)) > RoyalCastRange) continue;
                list.Add(sc);
            }
            return list;
        }

        /// <summary>
        /// Keeps candidates within about 75.5° of the aim (dot at least 0.25) and scores them as
        /// 2·dot − 0.65·dist/max(1, range). With range 6.5, a target straight ahead at 3.25 scores
        /// 2 − 0.325 = 1.675, beating one 30° off at 1.0 (1.732 − 0.1 = 1.632). Ties keep the
        /// earlier, lower-id candidate; null when none passes.
        /// </summary>
        private static SlimeController PickTargetByAim(Vec2 origin, Vec2 aimDir, FP maxRange, List<SlimeController> candidates)
        {
            SlimeController best = null;
            FP bestScore = (FP)(-999);
            for (int i = 0; i < candidates.Count; i++)
            {
                SlimeController sc = candidates[i];
                Vec2 toTarget = VfxHelper.GetSlimePosition(sc) - origin;
                FP dist = Vec2.Magnitude(toTarget);
                // A candidate almost on the origin has no usable direction, so it is treated as
                // lying along the aim.
                Vec2 dir = dist > (FP)0.01 ? toTarget / dist : aimDir;
                FP dot = Vec2.Dot(aimDir, dir);
                if (dot < (FP)0.25) continue;
                FP score = dot * (FP)2 - dist / FP.Max((FP)1, maxRange) * (FP)0.65;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = sc;
                }
            }
            return best;
        }

        /// <summary>
        /// Runs only on the caster's client and re-picks the target each tick with the same
        /// functions the release uses, so the highlighted target is what a release at that moment
        /// would bind.
        /// </summary>
        private void OnRoyalHoldTick(HoldSession s, SlimeController king, Player p, FP dt)
        {
            RoyalHoldData hd = (RoyalHoldData)s.UserData;
            if (!s.IsLocalCaster || hd == null) return;
            Vec2 kp = VfxHelper.GetSlimePosition(king);
            Vector3 kp3 = new Vector3((float)kp.x, (float)kp.y, -1.1f);

            List<SlimeController> cands = GetValidRoyalTargets(s.CasterId, kp);
            SlimeController target = PickTargetByAim(kp, s.AimDir, RoyalCastRange, cands);

            if (hd.RangeRing != null)
                hd.RangeRing.transform.position = new Vector3((float)kp.x, (float)kp.y, -0.8f);

            // New rings are created only when there are more candidates than pooled rings.
            while (hd.CandidateRings.Count < cands.Count)
                hd.CandidateRings.Add(VfxHelper.CreateCircleVisual("RoyalHoldCand", kp, 2.4f,
                    new Color(0.62f, 0.2f, 0.96f, 0.55f), 264, softGlow: true));

            // Ring scale oscillates by ±8% at 12 radians per second of hold time.
            float pulse = 1f + 0.08f * Mathf.Sin((float)s.Elapsed * 12f);
            for (int i = 0; i < hd.CandidateRings.Count; i++)
            {
                SpriteRenderer r = hd.CandidateRings[i];
                if (r == null) continue;
                // Rings beyond the current candidates are hidden, and so is the selected target's
                // ring, since it gets SelectedRing instead.
                if (i >= cands.Count || cands[i] == target)
                {
                    r.gameObject.SetActive(false);
                    continue;
                }
                Vec2 tp = VfxHelper.GetSlimePosition(cands[i]);
                r.gameObject.SetActive(true);
                r.transform.position = new Vector3((float)tp.x, (float)tp.y, -1f);
                r.transform.localScale = new Vector3(2.45f * pulse, 2.45f * pulse, 1f);
            }

            // With a target the line is bright and runs king to target; without one, a faint
            // 3.2-unit line points along the aim.
            if (target != null)
            {
                Vec2 tp = VfxHelper.GetSlimePosition(target);
                Vector3 tp3 = new Vector3((float)tp.x, (float)tp.y, -1.15f);
                if (hd.SelectedRing != null)
                {
                    hd.SelectedRing.gameObject.SetActive(true);
                    hd.SelectedRing.transform.position = tp3;
                    float ringSize = 3.05f * (1f + 0.12f * Mathf.Sin((float)s.Elapsed * 16f));
                    hd.SelectedRing.transform.localScale = new Vector3(ringSize, ringSize, 1f);
                }
                if (hd.AimLine != null)
                {
                    hd.AimLine.startColor = new Color(0.66f, 0.2f, 1f, 0.72f);
                    hd.AimLine.endColor = new Color(1f, 0.86f, 0.16f, 0.96f);
                    hd.AimLine.SetPosition(0, kp3);
                    hd.AimLine.SetPosition(1, tp3);
                }
            }
            else
            {
                if (hd.SelectedRing != null) hd.SelectedRing.gameObject.SetActive(false);
                if (hd.AimLine != null)
                {
                    hd.AimLine.startColor = new Color(0.66f, 0.2f, 1f, 0.25f);
                    hd.AimLine.endColor = new Color(0.66f, 0.2f, 1f, 0.05f);
                    hd.AimLine.SetPosition(0, kp3);
                    hd.AimLine.SetPosition(1, kp3 + new Vector3((float)s.AimDir.x * 3.2f, (float)s.AimDir.y * 3.2f, 0f));
                }
            }
        }

        /// <summary>
        /// Visuals are cleared first on every path. Used-or-bonded is checked again because the
        /// state can change during the 12-second hold.
        /// </summary>
        private HoldReleaseDecision OnRoyalHoldRelease(HoldSession s, SlimeController king, Player p, bool releasedByPlayer)
        {
            CleanupRoyalHoldVisuals((RoyalHoldData)s.UserData);

            int kingId = s.CasterId;
            if (_royalUsedThisRound.Contains(kingId) || _royalBondsByKing.ContainsKey(kingId))
                return HoldReleaseDecision.Consume((FP)999);

            Vec2 kp = VfxHelper.GetSlimePosition(king);
            List<SlimeController> cands = GetValidRoyalTargets(kingId, kp);
            SlimeController target = PickTargetByAim(kp, s.AimDir, RoyalCastRange, cands);
            // No target at release cancels with a 12-second cooldown; only a successful bond
            // consumes the ability for the round.
            if (target == null) return HoldReleaseDecision.Cancel((FP)12);

            int targetId = target.GetPlayerId();
            _royalUsedThisRound.Add(kingId);
            // Any life link between king and subject is removed when the bond forms.
            BreakLifeControlLinkBetween(kingId, targetId);

            // The aura is parented to the other player's transform, so it follows them: the king
            // sees it on the subject, the subject sees it on the king, and other clients see none.
            GameObject marker = null;
            if (DimensionIsolation.IsPlayerLocalReliable(kingId))
                marker = CreateRoyalAura(target.transform, new Color(0.46f, 0.08f, 0.78f, 0.92f), new Color(0.28f, 0.04f, 0.5f, 0.45f));
            else if (DimensionIsolation.IsPlayerLocalReliable(targetId))
                marker = CreateRoyalAura(king.transform, new Color(1f, 0.84f, 0.14f, 0.96f), new Color(1f, 0.76f, 0.1f, 0.48f));

            _royalBondsByKing[kingId] = new RoyalBond { KingId = kingId, SubjectId = targetId, VisualMarker = marker };
            ModAssets.PlaySound(AbilityPack6Audio.RoyalCast, new Vector3((float)kp.x, (float)kp.y, 0f), 0.95f);
            return HoldReleaseDecision.Consume((FP)999);
        }

        private static void CleanupRoyalHoldVisuals(RoyalHoldData hd)
        {
            if (hd == null) return;
            if (hd.RangeRing != null) UnityEngine.Object.Destroy(hd.RangeRing.gameObject);
            if (hd.AimLine != null) UnityEngine.Object.Destroy(hd.AimLine.gameObject);
            if (hd.SelectedRing != null) UnityEngine.Object.Destroy(hd.SelectedRing.gameObject);
            for (int i = 0; i < hd.CandidateRings.Count; i++)
                if (hd.CandidateRings[i] != null) UnityEngine.Object.Destroy(hd.CandidateRings[i].gameObject);
            hd.CandidateRings.Clear();
        }

        /// <summary>
        /// Builds a ring with a larger soft glow drawn just beneath it; the root lives until its
        /// parent is destroyed or RemoveRoyalBond destroys it.
        /// </summary>
        private static GameObject CreateRoyalAura(Transform follow, Color ringCol, Color glowCol)
        {
            GameObject go = new GameObject("RoyalPower_Aura");
            go.transform.SetParent(follow, false);
            go.transform.localPosition = new Vector3(0f, 0f, -0.2f);
            GameObject r = new GameObject("Ring");
            r.transform.SetParent(go.transform, false);
            r.transform.localScale = new Vector3(2.85f, 2.85f, 1f);
            SpriteRenderer sr = r.AddComponent<SpriteRenderer>();
            sr.sprite = VfxHelper.GetRingSprite();
            sr.color = ringCol;
            sr.sortingOrder = 264;
            GameObject g = new GameObject("Glow");
            g.transform.SetParent(go.transform, false);
            g.transform.localScale = new Vector3(3.4f, 3.4f, 1f);
            SpriteRenderer gs = g.AddComponent<SpriteRenderer>();
            gs.sprite = VfxHelper.GetSoftGlowSprite();
            gs.color = glowCol;
            gs.sortingOrder = 263;
            return go;
        }

        /// <summary>
        /// When a subject kills its own king, kills the subject instead, credited to the king, and
        /// ends the bond with a penalty on the king; returns true only in that case.
        /// </summary>
        public bool TryInterceptRoyalBetrayal(PlayerCollision victimCol, int killerId)
        {
            if (IsRoyalReverseKillActive || victimCol == null) return false;
            int victimId = victimCol.GetPlayerId();
            if (!_royalBondsByKing.TryGetValue(victimId, out var bond)) return false;
            if (killerId != bond.SubjectId) return false;
            // With two or fewer alive, the bond is dropped without penalty and the kill is not
            // intercepted.
            if (CountAlivePlayers() <= 2) { RemoveRoyalBond(victimId, penalizeKing: false); return false; }

            SlimeController subject = VfxHelper.FindSlimeByPlayerId(bond.SubjectId);
            if (VfxHelper.IsSlimeValidAndAlive(subject))
            {
                // The flag is cleared in finally, so an exception from killPlayer cannot leave
                // interception disabled.
                IsRoyalReverseKillActive = true;
                try
                {
                    PlayerCollision subPc = subject.GetActivePlayerCollision() ?? subject.GetPlayerCollision();
                    subPc?.killPlayer(victimId, true, false, default(CauseOfDeath));
                }
                finally { IsRoyalReverseKillActive = false; }
            }

            // Even when the subject is already gone, the bond is removed, the king penalized and
            // true returned.
            ModAssets.PlaySound(AbilityPack6Audio.RoyalBetray, Vector3.zero, 1f);
            RemoveRoyalBond(victimId, penalizeKing: true);
            return true;
        }

        /// <summary>
        /// A penalized king that is still alive gets 0.5× max speed for 10 seconds.
        /// </summary>
        private void RemoveRoyalBond(int kingId, bool penalizeKing)
        {
            if (!_royalBondsByKing.TryGetValue(kingId, out var b)) return;
            _royalBondsByKing.Remove(kingId);
            if (b.VisualMarker != null) UnityEngine.Object.Destroy(b.VisualMarker);
            if (penalizeKing)
            {
                SlimeController king = VfxHelper.FindSlimeByPlayerId(kingId);
                if (VfxHelper.IsSlimeValidAndAlive(king))
                    ApplySpeedModifier(king, kingId, (FP)0.5, (FP)10);
            }
        }

        /// <summary>
        /// Reads the other manager's life-link list by reflection and removes every entry that
        /// joins the two ids in either order, calling its destroy method first when it exists.
        /// </summary>
        private static void BreakLifeControlLinkBetween(int playerA, int playerB)
        {
            AnimePackManager man = AnimePackManager.Instance;
            if (man == null || AnimeLifeLinksField == null) return;

            object raw = AnimeLifeLinksField.GetValue(man);
            if (!(raw is IList links) || links.Count == 0) return;

            // Walks backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = links.Count - 1; i >= 0; i--)
            {
                object entry = links[i];
                if (entry == null) continue;

                FieldInfo fieldA = AccessTools.Field(entry.GetType(), "PlayerA");
                FieldInfo fieldB = AccessTools.Field(entry.GetType(), "PlayerB");
                // Entries without both PlayerA and PlayerB fields are left alone.
                if (fieldA == null || fieldB == null) continue;

                int linkA = (int)fieldA.GetValue(entry);
                int linkB = (int)fieldB.GetValue(entry);
                bool same = (linkA == playerA && linkB == playerB) ||
                            (linkA == playerB && linkB == playerA);
                if (!same) continue;

                AnimeDestroyLifeLinkMethod?.Invoke(man, new object[] { entry });
                links.RemoveAt(i);
            }
        }

        /// <summary>
        /// Works as a toggle: the first press enters shadow form for 2.5 s, and a later press ends
        /// it early with a lunge toward the current aim.
        /// </summary>
        public void CastHideAndSeek(PlayerInfo info, HideAndSeekAbility ability)
        {
            int casterId = info.playerId;
            SlimeController sc = VfxHelper.FindSlimeByPlayerId(casterId);
            Player p = PlayerHandler.Get()?.GetPlayer(casterId);
            if (!VfxHelper.IsSlimeValidAndAlive(sc) || p == null || sc.body == null) return;

            int slotIndex = AbilityHoldController.FindSlotIndex(sc, ability, info.AbilityButtonUsedIndex012);

            if (_lordXShadows.TryGetValue(casterId, out LordXShadowState st))
            {
                // A press within 0.08 s of entering shadow form is ignored.
                if (st.Elapsed < (FP)0.08) return;
                Vec2 aim = p.AimVector();
                if (Vec2.SqrMagnitude(aim) > (FP)0.01)
                    st.AimDir = Vec2.NormalizedSafe(aim);
                ExitLordXWithLunge(casterId);
                return;
            }

            Vec2 casterPos = VfxHelper.GetSlimePosition(sc);
            Vec2 aimFallback = VfxHelper.GetSafeAimVector(p, info);
            // A 0.25-second cooldown keeps the second press possible; the real 11-second cooldown
            // is set when the lunge happens.
            ability?.SetRuntimeCooldown((FP)0.25);
            AbilityHoldController.SetSlotTimer(sc, slotIndex, FP.Zero);

            // A Black Sun victim keeps its existing boost; applying 1.3× here would replace it.
            if (!_blackSunVictimToCaster.ContainsKey(casterId))
                ApplySpeedModifier(sc, casterId, (FP)1.3, (FP)2.6);

            SpriteRenderer csr = sc.GetPlayerSprite();
            Color orig = csr != null ? csr.color : Color.white;
            if (csr != null)
                csr.color = new Color(0.04f, 0.02f, 0.05f, 0.88f);

            GameObject eyesGo = CreateShadowEyesVisual(sc.transform);
            LordXShadowState state = new LordXShadowState
            {
                CasterId = casterId,
                SlotIndex = slotIndex,
                Ability = ability,
                Remaining = (FP)2.5,
                Elapsed = FP.Zero,
                AimDir = aimFallback,
                CasterSr = csr,
                OrigColor = orig,
                ColorSaved = csr != null,
                EyesGo = eyesGo
            };
            // Two decoys run in opposite horizontal directions; the one opposite the aim side has
            // the shorter first jump delay (0.25 s against 0.55 s).
            float aimSideSign = (float)aimFallback.x >= 0f ? 1f : -1f;
            SpawnShadowDecoy(state, casterPos, -aimSideSign, (FP)0.25, csr?.sprite);
            SpawnShadowDecoy(state, casterPos, aimSideSign, (FP)0.55, csr?.sprite);
            _lordXShadows[casterId] = state;
            // The horror overlay runs on every client except the caster's.
            if (!DimensionIsolation.IsPlayerLocalReliable(casterId))
                AbilityPack6OverlayUi.TriggerEnemyHorror(2.5f);
            ModAssets.PlaySound(AbilityPack6Audio.LordXLaugh, new Vector3((float)casterPos.x, (float)casterPos.y, 0f), 0.95f);
        }

        /// <summary>
        /// Two red circles 0.48 units apart, slightly above and in front of the parent; they are
        /// destroyed with the parent.
        /// </summary>
        private static GameObject CreateShadowEyesVisual(Transform parent)
        {
            GameObject go = new GameObject("LordX_ShadowEyes");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0, 0.22f, -0.3f);
            for (int side = -1; side <= 1; side += 2)
            {
                GameObject e = new GameObject("Eye");
                e.transform.SetParent(go.transform, false);
                e.transform.localPosition = new Vector3(side * 0.24f, 0f, 0f);
                e.transform.localScale = new Vector3(0.3f, 0.3f, 1f);
                SpriteRenderer er = e.AddComponent<SpriteRenderer>();
                er.sprite = VfxHelper.GetCircleSprite();
                er.color = new Color(1f, 0.1f, 0.14f, 1f);
                er.sortingOrder = 275;
            }
            return go;
        }

        /// <summary>
        /// The decoy starts with velocity (±11.5, 7.5) and is moved only by UpdateLordXShadows,
        /// never by the physics engine.
        /// </summary>
        private static void SpawnShadowDecoy(LordXShadowState st, Vec2 startPos, float dirX, FP firstJumpDelay, Sprite bodySprite)
        {
            GameObject go = new GameObject("LordX_PhantomDecoy");
            go.transform.position = new Vector3((float)startPos.x, (float)startPos.y, -0.9f);
            go.transform.localScale = new Vector3(1.1f, 1.1f, 1f);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = bodySprite != null ? bodySprite : VfxHelper.GetCircleSprite();
            sr.color = new Color(0.04f, 0.02f, 0.05f, 0.88f);
            sr.sortingOrder = 260;
            CreateShadowEyesVisual(go.transform);
            st.Decoys.Add(new ShadowDecoy
            {
                Go = go,
                Pos = startPos,
                Vel = new Vec2((FP)(dirX * 11.5f), (FP)7.5),
                MoveDirX = dirX,
                JumpTimer = firstJumpDelay
            });
        }

        /// <summary>
        /// Ability and slot are read before cleanup because CleanupLordXShadow removes the state. A
        /// near-zero stored aim falls back to Vec2.right.
        /// </summary>
        private void ExitLordXWithLunge(int casterId)
        {
            if (!_lordXShadows.TryGetValue(casterId, out LordXShadowState st)) return;
            Vec2 aim = Vec2.SqrMagnitude(st.AimDir) > (FP)0.01 ? Vec2.NormalizedSafe(st.AimDir) : Vec2.right;
            HideAndSeekAbility ability = st.Ability;
            int slotIndex = st.SlotIndex;

            // restoreSpeed true ends the shadow-form speed boost before the lunge starts.
            CleanupLordXShadow(casterId, restoreSpeed: true);

            SlimeController sc = VfxHelper.FindSlimeByPlayerId(casterId);
            if (!VfxHelper.IsSlimeValidAndAlive(sc) || sc.body == null) return;

            ability?.SetRuntimeCooldown((FP)11);
            AbilityHoldController.SetSlotTimer(sc, slotIndex, FP.Zero);

            Vec2 bp = VfxHelper.GetSlimePosition(sc);
            // The lunge pushes the body at 22 units/s along the aim plus 3.5 upward.
            sc.body.externalVelocity = aim * (FP)22 + new Vec2(FP.Zero, (FP)3.5);
            ModAssets.PlaySound(AbilityPack6Audio.LordXLunge, new Vector3((float)bp.x, (float)bp.y, 0f), 1f);
            SpawnBlackHandSlashVfx(bp, aim);

            // A target is hit if it lies within 2.9 of a point 2.2 ahead or within 2.4 of the
            // caster. Caster at (0,0) aiming right: (4.5,0) is 2.3 from the point and is hit;
            // (−2,0) is 4.2 from it but 2.0 from the caster and is also hit.
            Vec2 hitCenter = bp + aim * (FP)2.2;
            List<SlimeController> all = VfxHelper.GetAliveSlimes();
            all.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));
            // When the caster is itself a Black Sun victim, killing that Black Sun's caster
            // unlocks the revenge achievement.
            bool hasChain = _blackSunVictimToCaster.TryGetValue(casterId, out int chainBlackSunCaster);

            IsLordXStrikeActive = true;
            try
            {
                for (int i = 0; i < all.Count; i++)
                {
                    SlimeController t = all[i];
                    if (t == null) continue;
                    int tid = t.GetPlayerId();
                    if (tid == casterId || !DimensionIsolation.AreInSameDimension(casterId, tid)) continue;
                    Vec2 tp = VfxHelper.GetSlimePosition(t);
                    if (Vec2.Distance(hitCenter, tp) > (FP)2.9 &&
                        Vec2.Distance(bp, tp) > (FP)2.4) continue;

                    PlayerCollision pc = t.GetActivePlayerCollision() ?? t.GetPlayerCollision();
                    // A vessel spawns only when killPlayer reports the kill happened.
                    if (pc == null || !pc.killPlayer(casterId, true, false, default(CauseOfDeath)))
                        continue;
                    SpawnVesselAt(casterId, tp);

                    if (hasChain && tid == chainBlackSunCaster)
                        ModAchievements.TryUnlockForPlayer(casterId, "i_avenged_you");
                }
            }
            finally { IsLordXStrikeActive = false; }
        }

        /// <summary>
        /// Safe to call for an id without a shadow. The boost is kept for a Black Sun victim,
        /// because OnExitBlackSun owns that boost. The horror overlay stops only when the last
        /// shadow ends.
        /// </summary>
        private void CleanupLordXShadow(int casterId, bool restoreSpeed)
        {
            if (!_lordXShadows.TryGetValue(casterId, out LordXShadowState st)) return;
            _lordXShadows.Remove(casterId);
            if (st.ColorSaved && st.CasterSr != null) st.CasterSr.color = st.OrigColor;
            if (st.EyesGo != null) UnityEngine.Object.Destroy(st.EyesGo);
            for (int i = 0; i < st.Decoys.Count; i++)
                if (st.Decoys[i].Go != null) UnityEngine.Object.Destroy(st.Decoys[i].Go);
            st.Decoys.Clear();
            if (restoreSpeed && !_blackSunVictimToCaster.ContainsKey(casterId))
                RemoveSpeedModifier(casterId);
            if (_lordXShadows.Count == 0)
                AbilityPack6OverlayUi.StopEnemyHorror();
        }

        /// <summary>
        /// Two shadow arms, one on each side of the aim, each tipped with three red claws; every
        /// line is destroyed after 0.28 s.
        /// </summary>
        private void SpawnBlackHandSlashVfx(Vec2 origin, Vec2 dir)
        {
            Vector3 o3 = new Vector3((float)origin.x, (float)origin.y, -1.25f);
            Vector3 front = new Vector3((float)dir.x, (float)dir.y, 0f);
            // The aim rotated by 90°, used to spread the arms and claws sideways.
            Vector3 side = new Vector3(-front.y, front.x, 0f);
            for (int line = -1; line <= 1; line += 2)
            {
                Vector3 start = o3 + side * (line * 0.55f);
                Vector3 mid = start + front * 1.8f + side * (line * 0.95f);
                Vector3 end = o3 + front * 3.6f + side * (line * 0.42f);
                LineRenderer arm = VfxHelper.CreateLineVisual("LordX_ShadowArm", 0.36f,
                    new Color(0.03f, 0.01f, 0.03f, 0.96f), 282, 3);
                arm.endWidth = 0.24f;
                arm.SetPosition(0, start);
                arm.SetPosition(1, mid);
                arm.SetPosition(2, end);
                UnityEngine.Object.Destroy(arm.gameObject, 0.28f);

                for (int claw = -1; claw <= 1; claw++)
                {
                    Vector3 clawDir = (front + side * (claw * 0.32f + line * 0.12f)).normalized;
                    LineRenderer clawLine = VfxHelper.CreateLineVisual("LordX_ShadowClaw", 0.16f,
                        new Color(0.95f, 0.08f, 0.14f, 0.98f), 283, 2);
                    clawLine.endWidth = 0.02f;
                    clawLine.SetPosition(0, end);
                    clawLine.SetPosition(1, end + clawDir * 1.15f);
                    UnityEngine.Object.Destroy(clawLine.gameObject, 0.28f);
                }
            }
        }

        /// <summary>
        /// The 6.8-wide glow matches the 3.4-unit slow radius checked in UpdateVessels; the vessel
        /// lasts 4.5 s.
        /// </summary>
        private void SpawnVesselAt(int ownerId, Vec2 pos)
        {
            GameObject root = new GameObject("LordX_Vessel");
            root.transform.position = new Vector3((float)pos.x, (float)pos.y, -0.8f);
            VfxHelper.CreateCircleVisual("VesselSilhouette", pos, 1.85f,
                new Color(0.05f, 0.02f, 0.05f, 0.9f), 252).transform.SetParent(root.transform, true);
            VfxHelper.CreateCircleVisual("VesselSlowZone", pos, 6.8f,
                new Color(0.1f, 0.02f, 0.06f, 0.28f), 251, softGlow: true).transform.SetParent(root.transform, true);
            CreateShadowEyesVisual(root.transform);
            _vessels.Add(new LordXVessel
            {
                OwnerId = ownerId,
                Pos = pos,
                Remaining = (FP)4.5,
                Root = root,
                SmokeTick = 0
            });
        }

        /// <summary>
        /// After the game ends, state is reset once if anything is left and then nothing advances;
        /// a step with dt at or below zero changes nothing.
        /// </summary>
        public void UpdateSim(FP dt)
        {
            if (GameSessionHandler.HasGameEnded())
            {
                if (_lordXShadows.Count > 0 || _vessels.Count > 0 || _royalBondsByKing.Count > 0)
                    ResetRound();
                return;
            }

            if (dt <= FP.Zero) return;

            UpdateBlackSunSilences(dt);
            UpdateSpeedModifiers(dt);
            UpdateRoyalBonds();
            UpdateLordXShadows(dt);
            UpdateVessels(dt);
        }

        /// <summary>
        /// Counts each silence down by dt and removes it at zero or below; 20 s at dt 1/60 lasts
        /// 1200 steps.
        /// </summary>
        private void UpdateBlackSunSilences(FP dt)
        {
            if (_bsSilenceTimers.Count == 0) return;
            List<int> keys = new List<int>(_bsSilenceTimers.Keys);
            keys.Sort();
            for (int i = 0; i < keys.Count; i++)
            {
                int id = keys[i];
                FP left = _bsSilenceTimers[id] - dt;
                if (left <= FP.Zero) _bsSilenceTimers.Remove(id);
                else _bsSilenceTimers[id] = left;
            }
        }

        /// <summary>
        /// Multipliers never stack: each applies to the stored original speed. With base 10, 1.3
        /// gives 13, and a following 0.5 gives 5, not 6.5. An entry for a different physics
        /// component is first written back to its own base, and the new base is read fresh.
        /// </summary>
        private void ApplySpeedModifier(SlimeController sc, int playerId, FP mul, FP duration)
        {
            if (sc == null || PhysicsMaxSpeedField == null) return;
            PlayerPhysics phys = sc.GetComponent<PlayerPhysics>();
            if (phys == null) return;
            FP baseSpeed;
            if (_speedMods.TryGetValue(playerId, out SpeedDebuffState old) && old.Phys == phys)
                baseSpeed = old.OrigSpeed;
            else
            {
                if (old?.Phys != null) PhysicsMaxSpeedField.SetValue(old.Phys, old.OrigSpeed);
                baseSpeed = (FP)PhysicsMaxSpeedField.GetValue(phys);
            }
            PhysicsMaxSpeedField.SetValue(phys, baseSpeed * mul);
            _speedMods[playerId] = new SpeedDebuffState
            {
                Phys = phys,
                OrigSpeed = baseSpeed,
                Remaining = duration,
                Multiplier = mul
            };
        }

        /// <summary>
        /// Restores the original base rather than dividing out the multiplier, so it is correct
        /// whatever happened in between.
        /// </summary>
        private void RemoveSpeedModifier(int playerId)
        {
            if (!_speedMods.TryGetValue(playerId, out SpeedDebuffState st)) return;
            _speedMods.Remove(playerId);
            if (st.Phys != null && PhysicsMaxSpeedField != null)
                PhysicsMaxSpeedField.SetValue(st.Phys, st.OrigSpeed);
        }

        private void RestoreAllSpeedMods()
        {
            foreach (var kv in _speedMods)
            {
                if (kv.Value?.Phys != null && PhysicsMaxSpeedField != null)
                    PhysicsMaxSpeedField.SetValue(kv.Value.Phys, kv.Value.OrigSpeed);
            }
            _speedMods.Clear();
        }

        /// <summary>
        /// A modifier also ends when its physics component has been destroyed.
        /// </summary>
        private void UpdateSpeedModifiers(FP dt)
        {
            if (_speedMods.Count == 0) return;
            List<int> keys = new List<int>(_speedMods.Keys);
            keys.Sort();
            for (int i = 0; i < keys.Count; i++)
            {
                int id = keys[i];
                SpeedDebuffState st = _speedMods[id];
                st.Remaining -= dt;
                if (st.Remaining <= FP.Zero || st.Phys == null)
                    RemoveSpeedModifier(id);
            }
        }

        /// <summary>
        /// A dead king ends the bond with no penalty, a dead subject ends it with the king
        /// penalized, and two or fewer alive ends it without penalty. The alive count is read once
        /// before the loop.
        /// </summary>
        private void UpdateRoyalBonds()
        {
            if (_royalBondsByKing.Count == 0) return;
            int alive = CountAlivePlayers();
            List<int> keys = new List<int>(_royalBondsByKing.Keys);
            keys.Sort();
            for (int i = 0; i < keys.Count; i++)
            {
                int kingId = keys[i];
                RoyalBond b = _royalBondsByKing[kingId];
                SlimeController king = VfxHelper.FindSlimeByPlayerId(b.KingId);
                SlimeController subj = VfxHelper.FindSlimeByPlayerId(b.SubjectId);
                if (!VfxHelper.IsSlimeValidAndAlive(king))
                    RemoveRoyalBond(kingId, penalizeKing: false);
                else if (!VfxHelper.IsSlimeValidAndAlive(subj))
                    RemoveRoyalBond(kingId, penalizeKing: true);
                else if (alive <= 2)
                    RemoveRoyalBond(kingId, penalizeKing: false);
            }
        }

        /// <summary>
        /// A caster who died or lost its Player is cleaned up and its speed restored; otherwise
        /// time advances, the aim is tracked, and the decoys are stepped.
        /// </summary>
        private void UpdateLordXShadows(FP dt)
        {
            if (_lordXShadows.Count == 0) return;
            DetPhysics det = DetPhysics.Get();
            List<int> ids = new List<int>(_lordXShadows.Keys);
            ids.Sort();
            for (int si = 0; si < ids.Count; si++)
            {
                int casterId = ids[si];
                LordXShadowState st = _lordXShadows[casterId];
                SlimeController sc = VfxHelper.FindSlimeByPlayerId(casterId);
                Player p = PlayerHandler.Get()?.GetPlayer(casterId);
                if (!VfxHelper.IsSlimeValidAndAlive(sc) || p == null)
                {
                    CleanupLordXShadow(casterId, true);
                    continue;
                }

                st.Elapsed += dt;
                st.Remaining -= dt;
                Vec2 aim = p.AimVector();
                if (Vec2.SqrMagnitude(aim) > (FP)0.01)
                    st.AimDir = Vec2.NormalizedSafe(aim);
                if (st.CasterSr != null)
                    st.CasterSr.color = new Color(0.04f, 0.02f, 0.05f, 0.88f);

                for (int di = 0; di < st.Decoys.Count; di++)
                {
                    ShadowDecoy d = st.Decoys[di];
                    // Horizontal speed is reset each step to 11.5 in the run direction; gravity is
                    // 32 units/s².
                    d.Vel.x = (FP)(d.MoveDirX * 11.5f);
                    d.Vel.y -= (FP)32 * dt;
                    d.Pos += d.Vel * dt;
                    if (det != null)
                    {
                        // Landing counts only while falling; the decoy is then snapped 1.15 above
                        // the hit point.
                        RaycastInformation down = det.RaycastToClosestRoundedRect(d.Pos, -Vec2.up, (FP)1.35);
                        bool grounded = down.HitSomething() && d.Vel.y <= FP.Zero;
                        if (grounded)
                        {
                            d.Pos.y = down.nearPos.y + (FP)1.15;
                            d.Vel.y = FP.Zero;
                        }
                        Vec2 hDir = new Vec2((FP)d.MoveDirX, FP.Zero);
                        RaycastInformation side = det.RaycastToClosestRoundedRect(d.Pos, hDir, (FP)1.55);
                        // A wall ahead makes a grounded decoy jump at 17.5 and makes an airborne
                        // one turn around.
                        if (side.HitSomething())
                        {
                            if (grounded) d.Vel.y = (FP)17.5;
                            else d.MoveDirX = -d.MoveDirX;
                        }
                        else if (grounded)
                        {
                            // A grounded decoy jumps at 16.8 when there is no floor 2.2 ahead
                            // within 4.5 down, or when its jump timer runs out, which then
                            // restarts at 0.95 s.
                            Vec2 ahead = d.Pos + hDir * (FP)2.2;
                            bool aheadGrounded = det.RaycastToClosestRoundedRect(ahead, -Vec2.up, (FP)4.5).HitSomething();
                            d.JumpTimer -= dt;
                            if (!aheadGrounded || d.JumpTimer <= FP.Zero)
                            {
                                d.Vel.y = (FP)16.8;
                                d.JumpTimer = (FP)0.95;
                            }
                        }
                    }
                    if (d.Go != null) d.Go.transform.position = new Vector3((float)d.Pos.x, (float)d.Pos.y, -0.9f);
                }

                // When the 2.5 s run out, the lunge fires automatically along the last tracked
                // aim.
                if (st.Remaining <= FP.Zero)
                    ExitLordXWithLunge(casterId);
            }
        }

        /// <summary>
        /// Walks backwards so expired vessels can be removed in place.
        /// </summary>
        private void UpdateVessels(FP dt)
        {
            if (_vessels.Count == 0) return;
            List<SlimeController> all = VfxHelper.GetAliveSlimes();
            for (int i = _vessels.Count - 1; i >= 0; i--)
            {
                LordXVessel v = _vessels[i];
                v.Remaining -= dt;
                if (v.Remaining <= FP.Zero)
                {
                    if (v.Root != null) UnityEngine.Object.Destroy(v.Root);
                    _vessels.RemoveAt(i);
                    continue;
                }
                v.SmokeTick++;
                // A short-lived smoke puff appears on every 7th step of each vessel, at a random
                // offset.
                if (v.SmokeTick % 7 == 0)
                {
                    Vec2 sp = v.Pos + new Vec2((FP)UnityEngine.Random.Range(-0.7f, 0.7f), (FP)UnityEngine.Random.Range(0f, 1.1f));
                    SpriteRenderer s = VfxHelper.CreateCircleVisual("VesselSmoke", sp, UnityEngine.Random.Range(0.7f, 1.3f),
                        new Color(0.06f, 0.03f, 0.07f, 0.65f), 253, false, true);
                    UnityEngine.Object.Destroy(s.gameObject, 0.45f);
                }
                for (int t = 0; t < all.Count; t++)
                {
                    SlimeController sc = all[t];
                    if (sc == null || sc.body == null) continue;
                    if (sc.GetPlayerId() == v.OwnerId) continue;
                    if (Vec2.Distance(v.Pos, VfxHelper.GetSlimePosition(sc)) > (FP)3.4) continue;
                    // Non-owners within 3.4 units lose 12% of their self-imposed velocity per step
                    // per vessel; after 10 steps they keep 0.88^10 ≈ 0.28, and overlapping vessels
                    // compound.
                    sc.body.selfImposedVelocity *= (FP)0.88;
                }
            }
        }

        /// <summary>
        /// Reads the slime's private ability list; a missing field or list counts as not having the
        /// ability.
        /// </summary>
        private static bool HasHideAndSeekAbility(SlimeController sc)
        {
            if (sc == null || SlimeAbilitiesField == null) return false;
            IList abs = SlimeAbilitiesField.GetValue(sc) as IList;
            if (abs == null) return false;
            for (int i = 0; i < abs.Count; i++)
                if (abs[i] is HideAndSeekAbility) return true;
            return false;
        }

        /// <summary>
        /// Returns 0 when there is no player handler, so two-player guards elsewhere also hold in
        /// that case.
        /// </summary>
        private static int CountAlivePlayers()
        {
            PlayerHandler ph = PlayerHandler.Get();
            if (ph == null) return 0;
            List<Player> ps = ph.PlayerList();
            int n = 0;
            if (ps != null) for (int i = 0; i < ps.Count; i++) if (ps[i] != null && ps[i].IsAlive) n++;
            return n;
        }

        /// <summary>
        /// Rotates v by rad radians and normalizes the result, so it returns a unit vector whatever
        /// the input length.
        /// </summary>
        private static Vec2 RotateVec2(Vec2 v, float rad)
        {
            float c = Mathf.Cos(rad), s = Mathf.Sin(rad);
            float x = (float)v.x * c - (float)v.y * s;
            float y = (float)v.x * s + (float)v.y * c;
            return Vec2.NormalizedSafe(new Vec2((FP)x, (FP)y));
        }
    }
}
