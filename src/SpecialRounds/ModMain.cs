/*
 * Runs the King of Bopls special round: one player becomes a boss who survives two hits, and the
 * rest form a squad whose team kills are tracked and penalised. OnRoundStart picks the boss and
 * assigns teams. OnSimTick applies the arena visuals once every player has spawned, then moves the
 * crown, ally rings and skulls each tick. The Harmony prefixes on PlayerCollision send every kill
 * attempt through TryInterceptBossHit, and the postfix reports real deaths to NotifyPlayerKilled.
 * OnCleanup restores the saved teams and destroys the visuals. A separate overlay HUD for King of
 * the Hill is also defined here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BoplFixedMath;
using BoplAnimePack.Abilities;
using BoplAnimePack.SpecialRounds;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace BoplAnimePack.SpecialRounds
{
    /// <summary>
    /// SPECIAL ROUND: KING OF BOPLS
    /// One player is designated as King (Boss) at the start of the round.
    /// The King gains a gold crown and a larger body, has 3 HP, gets 1.8s of invulnerability after each hit,
    /// and is teleported to a safe platform if the hit came from water.
    /// The other players form the Squad and see a ring around each ally.
    /// Squad members who kill other Squad members become Traitors: their max speed is reduced,
    /// and after a second team kill they get a black skull over their head.
    /// </summary>
    public sealed class ModeKingOfBopls : ISpecialRoundMode
    {
        /// <summary>
        /// Set by the constructor, so the Harmony patches always reach the most recently
        /// constructed mode; it is not cleared on cleanup, and IsActive is what gates its
        /// behaviour.
        /// </summary>
        public static ModeKingOfBopls? Instance { get; private set; }
        public SpecialRoundType ModeType => SpecialRoundType.KingOfBopls;

        /// <summary>
        /// Team numbers written onto players for the round; the real teams are kept in _savedTeams
        /// and put back in OnCleanup.
        /// </summary>
        private const int BossTeamId = 0;
        private const int SquadTeamId = 1;

        /// <summary>ID of the boss; -1 when no round is active.</summary>
        public int BossId { get; private set; } = -1;
        /// <summary>Remaining HP of the boss (2 hits + the fatal third).</summary>
        public int BossHp { get; private set; } = 0;
        public bool IsActive { get; private set; }

        /// <summary>
        /// Maps player id to the team that player had before the round, filled for every player in
        /// OnRoundStart.
        /// </summary>
        private readonly Dictionary<int, int> _savedTeams = new Dictionary<int, int>();
        /// <summary>
        /// Each squad member's unmodified max speed, so traitor penalties are always taken from
        /// this base and never from an already reduced value.
        /// </summary>
        private readonly Dictionary<int, Fix> _savedBaseSpeeds = new Dictionary<int, Fix>();
        /// <summary>
        /// Squad-only team-kill counters, seeded with 0 for each squad id at round start.
        /// </summary>
        private readonly Dictionary<int, int> _teamKillsByPlayer = new Dictionary<int, int>();
        private readonly Dictionary<int, GameObject> _allyRings = new Dictionary<int, GameObject>();
        private readonly Dictionary<int, GameObject> _traitorSkulls = new Dictionary<int, GameObject>();
        /// <summary>
        /// Every non-boss player id at round start; dead members stay in the set for the rest of
        /// the round.
        /// </summary>
        private readonly HashSet<int> _squadIds = new HashSet<int>();

        private GameObject? _bossCrownGo;
        /// <summary>
        /// Seconds of boss invulnerability left, counted down in OnSimTick only while the boss is
        /// found and alive.
        /// </summary>
        private Fix _bossInvulnTimer;
        private bool _appliedVisuals;
        /// <summary>
        /// Makes the king_sweet unlock fire at most once per round.
        /// </summary>
        private bool _sweetTriggered;
        /// <summary>
        /// Counts squad deaths from any cause, including self-inflicted ones and those caused by
        /// the boss.
        /// </summary>
        private int _teamDeaths;
        /// <summary>
        /// Squad size fixed at round start, so the achievement thresholds do not shrink as members
        /// die.
        /// </summary>
        private int _initialSquadCount;
        /// <summary>
        /// Seeded in OnRoundStart and passed by ref to FindSafePlatformPoint, so each water rescue
        /// moves the sequence forward.
        /// </summary>
        private DeterministicRng _safeRng;

        public ModeKingOfBopls()
        {
            Instance = this;
        }

        /// <summary>
        /// Resets state, picks the boss from a shuffled player order, moves players onto the two
        /// teams, and shows the boss HUD with full HP.
        /// </summary>
        public void OnRoundStart(SpecialRoundContext ctx)
        {
            // Clears anything left from a previous round first, which also restores teams that may
            // still be overridden.
            OnCleanup();
            IsActive = true;
            _safeRng = new DeterministicRng(ctx.Seed ^ 0x4B494E47);

            var players = SpecialRoundHelpers.GetSortedPlayers();
            // With fewer than two players there is no squad, so the mode stays inactive for the
            // round.
            if (players.Count < 2) { IsActive = false; return; }

            var order = new List<int>(players.Count);
            for (int i = 0; i < players.Count; i++) order.Add(players[i].Id);
            // The seed depends only on the master seed and the block length, so every round in a
            // block gets the same shuffled order.
            var choiceRng = new DeterministicRng(SpecialRoundManager.Config.MasterSeed ^ (ctx.TotalRoundsInBlock * 919));
            choiceRng.Shuffle(order);
            // Steps through that shared order by round number: with 4 players, rounds 1–4 take
            // indexes 0–3 and round 5 wraps to 0. RoundInBlock must be 1 or more, otherwise the
            // index is negative.
            BossId = order[(ctx.RoundInBlock - 1) % order.Count];
            // Three HP means two hits are absorbed; the third reaches TryInterceptBossHit with
            // BossHp 1 and is allowed to kill.
            BossHp = 3;
            _bossInvulnTimer = Fix.Zero;
            _appliedVisuals = false;
            _sweetTriggered = false;
            _teamDeaths = 0;

            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                _savedTeams[p.Id] = p.Team;
                if (p.Id == BossId) SpecialRoundHelpers.SetPlayerTeam(p, BossTeamId);
                else
                {
                    SpecialRoundHelpers.SetPlayerTeam(p, SquadTeamId);
                    _squadIds.Add(p.Id);
                    _teamKillsByPlayer[p.Id] = 0;
                }
            }
            // Recorded after the loop, so it equals player count minus one.
            _initialSquadCount = _squadIds.Count;

            KingBossHud.EnsureInstance().Show(SpecialRoundHelpers.GetPlayerLabel(BossId), BossHp);
        }

        /// <summary>
        /// Per-tick driver: one-time setup, then boss cooldown boost, crown bob, invulnerability
        /// countdown and blink, and ring and skull tracking. While the boss is missing or dead,
        /// everything after the validity check is skipped, including the ring and skull updates.
        /// </summary>
        public void OnSimTick(SpecialRoundContext ctx, Fix dt)
        {
            if (!IsActive) return;

            // Waits until all players exist, because the setup needs their slimes and physics
            // components.
            if (!_appliedVisuals && SpecialRoundHelpers.AreAllPlayersSpawned())
            {
                _appliedVisuals = true;
                ApplyInitialArenaSetup();
            }

            SlimeController? boss = VfxHelper.FindSlimeByPlayerId(BossId);
            if (!VfxHelper.IsSlimeValidAndAlive(boss)) return;

            // Hands BoostCooldowns the tick's dt scaled by 0.54, for example 0.02 becomes 0.0108.
            SpecialRoundHelpers.BoostCooldowns(boss!, dt * (Fix)0.54);

            Vec2 bp = VfxHelper.GetSlimePosition(boss!);

            // Floating gold crown above the boss.
            if (_bossCrownGo != null)
            {
                // Bobs 1.85 units above the boss by ±0.12 at 6 rad/s, so the crown moves between
                // 1.73 and 1.97 above it.
                _bossCrownGo.transform.position = new Vector3(
                    (float)bp.x,
                    (float)bp.y + 1.85f + 0.12f * Mathf.Sin(Time.time * 6f),
                    -1.25f);
            }

            // Invulnerability blinking.
            if (_bossInvulnTimer > Fix.Zero)
            {
                // dt is subtracted before the end check, so the tick that crosses zero also
                // restores the normal colour below.
                _bossInvulnTimer = _bossInvulnTimer - dt;
                SpriteRenderer? sr = boss!.GetPlayerSprite();
                if (sr != null)
                {
                    // Flips alpha between 1 and 0.35 about 5.7 times a second on a gold tint.
                    float blink = Mathf.Sin(Time.time * 36f) > 0f ? 1.0f : 0.35f;
                    sr.color = new Color(1f, 0.90f, 0.45f, blink);
                }
                // Resets to white once, at the end of the window; otherwise the last blink colour
                // would stay.
                if (_bossInvulnTimer <= Fix.Zero)
                {
                    SpriteRenderer? sr2 = boss!.GetPlayerSprite();
                    if (sr2 != null) sr2.color = Color.white;
                }
            }

            // Ally rings follow their squad member.
            foreach (KeyValuePair<int, GameObject> kv in _allyRings)
            {
                SlimeController? s = VfxHelper.FindSlimeByPlayerId(kv.Key);
                // Skips entries whose Unity object has already been destroyed.
                if (kv.Value == null) continue;
                bool ok = VfxHelper.IsSlimeValidAndAlive(s);
                // Rings are hidden while their owner is dead or missing and shown again if the
                // slime becomes valid.
                kv.Value.SetActive(ok);
                if (ok)
                {
                    Vec2 p = VfxHelper.GetSlimePosition(s!);
                    kv.Value.transform.position = new Vector3((float)p.x, (float)p.y, -0.6f);
                }
            }

            // Skull over head of each traitor.
            foreach (KeyValuePair<int, GameObject> kv in _traitorSkulls)
            {
                SlimeController? s = VfxHelper.FindSlimeByPlayerId(kv.Key);
                if (kv.Value == null) continue;
                bool ok = VfxHelper.IsSlimeValidAndAlive(s);
                kv.Value.SetActive(ok);
                if (ok)
                {
                    Vec2 p = VfxHelper.GetSlimePosition(s!);
                    // Same offset as at creation, 1.90 above the traitor's position.
                    kv.Value.transform.position = new Vector3((float)p.x, (float)p.y + 1.90f, -1.2f);
                }
            }
        }

        /// <summary>
        /// Runs once per round: enlarges the boss, adds the crown, stores each squad member's base
        /// max speed, and adds ally rings.
        /// </summary>
        private void ApplyInitialArenaSetup()
        {
            PlayerHandler? ph = PlayerHandler.Get();
            SlimeController? boss = VfxHelper.FindSlimeByPlayerId(BossId);
            if (boss != null)
            {
                Player? pb = ph?.GetPlayer(BossId);
                if (pb != null)
                {
                    // The player's scale is set first and then pushed into physics with
                    // UpdateScale.
                    pb.Scale = (Fix)1.24;
                    PlayerPhysics? php = boss!.playerPhysics;
                    php?.UpdateScale();
                }

                // Crown above the boss.
                Vec2 bp = VfxHelper.GetSlimePosition(boss!);
                GameObject crown = new GameObject("KingOfBopls_Crown");
                crown.transform.position = new Vector3((float)bp.x, (float)bp.y + 1.85f, -1.25f);
                crown.transform.localScale = new Vector3(1.55f, 1.55f, 1f);
                SpriteRenderer csr = crown.AddComponent<SpriteRenderer>();
                csr.sprite = KingOfBoplsVisuals.GetCrownSprite();
                csr.sortingOrder = 265;
                _bossCrownGo = crown;
            }

            foreach (int sid in _squadIds)
            {
                SlimeController? s = VfxHelper.FindSlimeByPlayerId(sid);
                if (s == null) continue;
                PlayerPhysics? phys = s.GetComponent<PlayerPhysics>();
                // Max speed is read by reflection and only when the field was found; otherwise
                // ApplyTraitorPenalty reads it later.
                if (phys != null && SpecialRoundHelpers.PhysicsMaxSpeedField != null)
                {
                    _savedBaseSpeeds[sid] = (Fix)SpecialRoundHelpers.PhysicsMaxSpeedField.GetValue(phys);
                }

                // Thin cyan ring so squad members can spot their allies.
                SpriteRenderer ring = VfxHelper.CreateCircleVisual(
                    "KingSquadRing",
                    VfxHelper.GetSlimePosition(s),
                    2.4f,
                    new Color(0.22f, 0.78f, 1.0f, 0.42f),
                    15,
                    true,
                    false);
                // Keyed by squad id, so OnSimTick can look up the owner's slime each tick.
                _allyRings[sid] = ring.gameObject;
            }
        }

        /// <summary>Called from PlayerCollision.killPlayer prefix to block the boss' death.</summary>
        public bool TryInterceptBossHit(PlayerCollision victimCol, int killerId, CauseOfDeath cause)
        {
            // Returning true tells the prefix to cancel the kill; returning false lets the game
            // kill the player as usual.
            if (!IsActive || victimCol == null) return false;
            int vid = victimCol.GetPlayerId();
            if (vid != BossId) return false;

            // Hits during the 1.8 s window are cancelled without costing HP.
            if (_bossInvulnTimer > Fix.Zero) return true; // Invulnerable window — ignore.

            // At 1 HP the hit is fatal, so the HP stays 1 and the original kill runs.
            if (BossHp <= 1) return false; // Final hit → let the death proceed.

            // For example, the first hit takes BossHp from 3 to 2 and starts a 1.8 s window.
            BossHp--;
            _bossInvulnTimer = (Fix)1.8;
            KingBossHud.EnsureInstance().UpdateHp(BossHp);

            // Knock-back slam: any nearby players get pushed away from the boss.
            SlimeController? boss = VfxHelper.FindSlimeByPlayerId(BossId);
            if (boss != null && boss.body != null)
            {
                Vec2 center = VfxHelper.GetSlimePosition(boss!);

                string causeStr = cause.ToString();
                // Counts as a water hit if the death cause's name contains Drown or Water in any
                // case, or if the boss is no more than 2.6 above the current water level.
                bool watery =
                    causeStr.IndexOf("Drown", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    causeStr.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    center.y <= ModStats.GetCurrentWaterLevel() + (Fix)2.6;
                if (watery)
                {
                    // The boss is rescued to a safe platform point, and the knock-back is then
                    // centred on that new point.
                    Vec2 safe = SpecialRoundHelpers.FindSafePlatformPoint(ref _safeRng);
                    VfxHelper.TeleportSlime(boss!, safe, new Vec2((Fix)0.0, (Fix)7.0), Vec2.zero);
                    center = safe;
                }

                // Pushes back every living non-boss slime within 6.5 units of the centre.
                List<SlimeController> alive = VfxHelper.GetAliveSlimes();
                for (int i = 0; i < alive.Count; i++)
                {
                    var s = alive[i];
                    if (s == null || s.body == null) continue;
                    if (s.GetPlayerId() == BossId) continue;
                    var away = VfxHelper.GetSlimePosition(s) - center;
                    Fix d = Vec2.Magnitude(away);
                    // The lower bound keeps the division by d away from a near-zero length.
                    if (d < (Fix)6.5 && d > (Fix)0.05)
                    {
                        // Adds an 18-unit push along the unit direction plus 5 up; a slime 3 units
                        // to the right gets (+18, +5).
                        s.body.externalVelocity += (away / d) * (Fix)18.0 + new Vec2((Fix)0.0, (Fix)5.0);
                    }
                }
            }

            AudioManager.Get()?.Play("explosion");
            // A boss hit can be the moment the sweet condition becomes true, so it is checked here
            // as well as on squad deaths.
            CheckSweetAchievement();
            return true;
        }

        /// <summary>
        /// Called only for kills that really happened; it hands out boss-kill achievements or
        /// counts squad deaths and team kills.
        /// </summary>
        public void NotifyPlayerKilled(int victimId, int killerId)
        {
            if (!IsActive) return;

            // Every squad id gets king_teamwork, dead members included; king_flawless_team only if
            // no squad member died this round.
            if (victimId == BossId)
            {
                foreach (int sid in _squadIds)
                {
                    ModAchievements.TryUnlockForPlayer(sid, "king_teamwork");
                    if (_teamDeaths == 0) ModAchievements.TryUnlockForPlayer(sid, "king_flawless_team");
                }
                // king_no_ballast needs the killer to have killed every other squad member; with a
                // squad of 3 that is 2 team kills.
                if (_squadIds.Contains(killerId) && _initialSquadCount >= 2 &&
                    _teamKillsByPlayer.TryGetValue(killerId, out int tk) && tk >= _initialSquadCount - 1)
                {
                    ModAchievements.TryUnlockForPlayer(killerId, "king_no_ballast");
                }
                return;
            }

            if (_squadIds.Contains(victimId))
            {
                _teamDeaths++;

                // Only squad-on-squad kills count; suicides and unknown killers (-1) are excluded
                // by the checks.
                if (_squadIds.Contains(killerId) && killerId != victimId)
                {
                    _teamKillsByPlayer.TryGetValue(killerId, out int cur);
                    cur++;
                    _teamKillsByPlayer[killerId] = cur;
                    ApplyTraitorPenalty(killerId, cur);
                }

                CheckSweetAchievement();
            }
        }

        /// <summary>
        /// Reduces a traitor's max speed by kill count and adds the skull on the second team kill.
        /// It does nothing if the traitor's slime is not alive.
        /// </summary>
        private void ApplyTraitorPenalty(int traitorId, int teamKillCount)
        {
            SlimeController? s = VfxHelper.FindSlimeByPlayerId(traitorId);
            if (!VfxHelper.IsSlimeValidAndAlive(s)) return;

            PlayerPhysics? phys = s!.GetComponent<PlayerPhysics>();
            if (phys != null && SpecialRoundHelpers.PhysicsMaxSpeedField != null)
            {
                Fix baseSp;
                // Falls back to the current speed if setup never stored one, and stores it so
                // later penalties do not compound.
                if (!_savedBaseSpeeds.TryGetValue(traitorId, out baseSp))
                {
                    baseSp = (Fix)SpecialRoundHelpers.PhysicsMaxSpeedField.GetValue(phys);
                }
                _savedBaseSpeeds[traitorId] = baseSp;

                // Taken from the base speed: a base of 10 becomes 7.2 after one team kill and 4.2
                // after two or more.
                Fix mult = teamKillCount >= 2 ? (Fix)0.42 : (Fix)0.72;
                SpecialRoundHelpers.PhysicsMaxSpeedField.SetValue(phys, baseSp * mult);
            }

            // Second friendly fire → permanent black skull on top of their head.
            if (teamKillCount >= 2 && !_traitorSkulls.ContainsKey(traitorId))
            {
                // Created at most once per traitor; OnSimTick then keeps it above the head.
                Vec2 p = VfxHelper.GetSlimePosition(s!);
                GameObject skull = new GameObject("KingTraitorSkull");
                skull.transform.position = new Vector3((float)p.x, (float)p.y + 1.90f, -1.2f);
                skull.transform.localScale = new Vector3(1.1f, 1.1f, 1f);
                SpriteRenderer sr = skull.AddComponent<SpriteRenderer>();
                sr.sprite = KingOfBoplsVisuals.GetTraitorSkullSprite();
                sr.sortingOrder = 266;
                _traitorSkulls[traitorId] = skull;
            }
        }

        /// <summary>
        /// Unlocks king_sweet for the boss and the last squad survivor when the boss is on 1 HP and
        /// that survivor killed every other squad member.
        /// </summary>
        private void CheckSweetAchievement()
        {
            // Needs at least two squad members at start, otherwise the team-kill rule is met
            // without any team kill.
            if (_sweetTriggered || BossHp != 1 || _initialSquadCount < 2) return;
            int aliveSquad = 0;
            int aliveSid = -1;
            foreach (int sid in _squadIds)
            {
                Player? pl = PlayerHandler.Get()?.GetPlayer(sid);
                if (pl != null && pl.IsAlive) { aliveSquad++; aliveSid = sid; }
            }
            // Exactly one living squad member, who must reach the same team-kill threshold as
            // king_no_ballast.
            if (aliveSquad == 1 && aliveSid >= 0 &&
                _teamKillsByPlayer.TryGetValue(aliveSid, out int tk) && tk >= _initialSquadCount - 1)
            {
                _sweetTriggered = true;
                ModAchievements.TryUnlockForPlayer(BossId, "king_sweet");
                ModAchievements.TryUnlockForPlayer(aliveSid, "king_sweet");
            }
        }

        /// <summary>
        /// Awards king_absolute_ruler if the boss is alive when the round ends; the cleanup of
        /// state happens separately in OnCleanup.
        /// </summary>
        public void OnRoundEnd(SpecialRoundContext ctx)
        {
            if (!IsActive) return;
            Player? bp = PlayerHandler.Get()?.GetPlayer(BossId);
            if (bp != null && bp.IsAlive) ModAchievements.TryUnlockForPlayer(BossId, "king_absolute_ruler");
        }

        /// <summary>
        /// Puts back the saved teams, clears every per-round record, destroys the crown, rings and
        /// skulls, and hides the HUD.
        /// </summary>
        public void OnCleanup()
        {
            // Set first, so ticks or kill hooks that arrive during cleanup do nothing.
            IsActive = false;

            PlayerHandler? ph = PlayerHandler.Get();
            if (ph != null)
            {
                // Teams must be restored before _savedTeams is cleared below.
                foreach (KeyValuePair<int, int> kv in _savedTeams)
                {
                    Player? p = ph.GetPlayer(kv.Key);
                    if (p != null) SpecialRoundHelpers.SetPlayerTeam(p, kv.Value);
                }
            }
            _savedTeams.Clear();
            _savedBaseSpeeds.Clear();
            _teamKillsByPlayer.Clear();
            _squadIds.Clear();

            // The null checks use Unity's test for destroyed objects, so objects removed with a
            // scene are skipped.
            if (_bossCrownGo != null) UnityEngine.Object.Destroy(_bossCrownGo);
            _bossCrownGo = null;
            foreach (KeyValuePair<int, GameObject> kv in _allyRings)
            {
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            }
            _allyRings.Clear();
            foreach (KeyValuePair<int, GameObject> kv in _traitorSkulls)
            {
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            }
            _traitorSkulls.Clear();

            BossId = -1;
            BossHp = 0;
            _bossInvulnTimer = Fix.Zero;
            // EnsureInstance may create the HUD just to hide it, so cleanup always leaves it
            // hidden.
            KingBossHud.EnsureInstance().HideAndStop();
        }
    }

    /// <summary>
    /// Harmony patches for King of Bopls: intercepts the boss' death and reports kills to the mode
    /// so squad teamkills can be tracked.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCollision))]
    internal static class Patch_KingOfBopls_Damage
    {
        /// <summary>
        /// High priority lets this prefix decide before other prefixes on killPlayer.
        /// </summary>
        [HarmonyPatch("killPlayer")]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        static bool PreKillPlayer(PlayerCollision __instance, int killerId, CauseOfDeath causeOfDeath, ref bool __result)
        {
            ModeKingOfBopls? k = ModeKingOfBopls.Instance;
            if (k != null && k.TryInterceptBossHit(__instance, killerId, causeOfDeath))
            {
                // A cancelled kill reports false, so the postfix below ignores it.
                __result = false;
                return false;
            }
            return true;
        }

        [HarmonyPatch("killPlayer")]
        [HarmonyPostfix]
        static void PostKillPlayer(PlayerCollision __instance, int killerId, bool __result)
        {
            // Only successful kills are reported; kills cancelled by the prefix have __result
            // false.
            if (__result && __instance != null && ModeKingOfBopls.Instance != null)
            {
                ModeKingOfBopls.Instance.NotifyPlayerKilled(__instance.GetPlayerId(), killerId);
            }
        }

        [HarmonyPatch("KillPlayerOnCollision")]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        static bool PreKillCollision(PlayerCollision __instance, ref bool __result)
        {
            ModeKingOfBopls? k = ModeKingOfBopls.Instance;
            // This path has no killer or cause, so -1 and the default cause are passed; a water
            // hit can then be found only from the boss's height.
            if (k != null && k.TryInterceptBossHit(__instance, -1, default(CauseOfDeath)))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    /// <summary>Clean HUD for King of the Hill: big gold-banded bar, status text, and move timer.</summary>
    internal sealed class KothHudUi : MonoBehaviour
    {
        /// <summary>
        /// Created once by EnsureInstance and rebuilt if its GameObject has been destroyed.
        /// </summary>
        private static KothHudUi? _instance;

        private GameObject _root = null!;
        private Text _statusText = null!;
        private Text _moveTimerText = null!;
        private Image _barFill = null!;

        /// <summary>
        /// Returns the HUD, building it on first use; it starts hidden.
        /// </summary>
        public static KothHudUi EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null) return _instance;
            GameObject go = new GameObject("BoplAnimePack_KothHud");
            // HideAndDontSave plus DontDestroyOnLoad keep the HUD alive across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<KothHudUi>();
            _instance.Build();
            return _instance;
        }

        /// <summary>
        /// Builds the overlay canvas, the framed bar anchored top-centre, the two texts and the
        /// horizontal fill bar.
        /// </summary>
        private void Build()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 231;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            // Scales from a 1920×1080 reference and matches height only (1f), so sizes follow
            // screen height.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            _root = new GameObject("KothBar");
            _root.transform.SetParent(transform, false);
            RectTransform rootRt = _root.AddComponent<RectTransform>();
            rootRt.anchorMin = new Vector2(0.5f, 1f);
            rootRt.anchorMax = new Vector2(0.5f, 1f);
            rootRt.pivot = new Vector2(0.5f, 1f);
            // Hangs 54 reference pixels below the top edge, 540 wide and 68 tall.
            rootRt.anchoredPosition = new Vector2(0f, -54f);
            rootRt.sizeDelta = new Vector2(540f, 68f);
            Image frame = _root.AddComponent<Image>();
            frame.sprite = SpecialRoundBannerArt.GetFrameSprite(SpecialRoundType.KingOfTheHill);
            frame.raycastTarget = false;

            Font font = ModUiStyle.GetFont();
            // The status and timer texts shown here stay until SetDisplay replaces them.
            _statusText = ModUiStyle.CreateText(_root.transform, "Status",
                "ЗАХВАТИ ЗОЛУЮ ЗОНУ!", font, 18, FontStyle.Bold,
                new Color(1f, 0.86f, 0.24f, 1f), TextAnchor.MiddleLeft,
                new Vector2(20f, -20f), new Vector2(390f, 26f),
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            _moveTimerText = ModUiStyle.CreateText(_root.transform, "MoveT",
                "25с", font, 18, FontStyle.Bold,
                new Color(0.52f, 0.88f, 1f, 1f), TextAnchor.MiddleRight,
                new Vector2(-18f, -20f), new Vector2(110f, 26f),
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0.5f));

            GameObject barBg = new GameObject("BarBg");
            barBg.transform.SetParent(_root.transform, false);
            RectTransform bgRt = barBg.AddComponent<RectTransform>();
            bgRt.anchorMin = new Vector2(0f, 0f);
            bgRt.anchorMax = new Vector2(1f, 0f);
            bgRt.pivot = new Vector2(0.5f, 0f);
            bgRt.anchoredPosition = new Vector2(0f, 8f);
            // Stretches across the frame with 17 pixels cut from each side, 9 tall and 8 up from
            // the bottom.
            bgRt.sizeDelta = new Vector2(-34f, 9f);
            Image bgImg = barBg.AddComponent<Image>();
            bgImg.color = new Color(0.06f, 0.08f, 0.14f, 0.9f);

            GameObject fillGo = new GameObject("Fill");
            fillGo.transform.SetParent(barBg.transform, false);
            RectTransform fillRt = fillGo.AddComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = Vector2.zero;
            fillRt.offsetMax = Vector2.zero;
            _barFill = fillGo.AddComponent<Image>();
            _barFill.sprite = VfxHelper.GetSquareSprite();
            _barFill.color = new Color(1f, 0.84f, 0.2f, 1f);
            // A filled image, so fillAmount alone sets the bar's length from the left.
            _barFill.type = Image.Type.Filled;
            _barFill.fillMethod = Image.FillMethod.Horizontal;

            // Hidden until the first SetDisplay call.
            _root.SetActive(false);
        }

        /// <summary>
        /// Shows the HUD and updates it; leaderPct is a percentage from 0 to 100.
        /// </summary>
        public void SetDisplay(string status, float leaderPct, float moveSec, Color barCol)
        {
            _root.SetActive(true);
            _statusText.text = status;
            // Negative times show as 0, and the 0 format rounds: 12.6 becomes 13.
            _moveTimerText.text = $"СМЕНА: {Mathf.Max(0f, moveSec):0}с";
            // 65 becomes 0.65; values above 100 fill the bar and values below 0 empty it.
            _barFill.fillAmount = Mathf.Clamp01(leaderPct / 100f);
            _barFill.color = barCol;
        }

        /// <summary>
        /// The null check allows this to be called before Build has run.
        /// </summary>
        public void Hide()
        {
            if (_root != null) _root.SetActive(false);
        }
    }
}
