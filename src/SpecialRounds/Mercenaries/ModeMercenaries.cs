/*
 * Runs the Mercenaries round as a state machine per fighter, driven by the simulation tick. Round
 * start clears old state and seeds the offer rng. The first tick after every fighter has spawned
 * builds one state per fighter and opens its choice. Later ticks count down the window or
 * contract, poll progress and settle it. Harmony postfixes feed casts, pickups and kills into
 * progress, and a HUD pick is echoed by lobby chat and applied elsewhere only when seed, player
 * and sequence match.
 */
using System;
using System.Collections.Generic;
using BoplAnimePack.Abilities;
using BoplFixedMath;
using HarmonyLib;

namespace BoplAnimePack.SpecialRounds.Mercenaries
{
    /// <summary>
    /// Mercenaries: every fighter picks one of three contracts (bronze, silver, blood) within 6 s.
    /// Meeting its goal in time adds 1, 2 or 3 stacks of speed, jump and cooldown and opens the next
    /// choice; running out of time kills. Offers come from the round rng in player id order, and
    /// picks travel by lobby chat as "[BAP_MERC]:seed|player|seq|index".
    /// </summary>
    public sealed class ModeMercenaries : ISpecialRoundMode
    {
        public const string ChatPrefix = "[BAP_MERC]:";
        private static readonly Fix ChoiceSeconds = (Fix)6;
        /// <summary>
        /// Cap on stacks; at 10, ApplyStacks gives ×1.4 speed and ×1.3 jump, and OnSimTick adds
        /// half a tick of extra cooldown progress each tick.
        /// </summary>
        private const int MaxStacks = 10;

        /// <summary>
        /// Indexed by (int)ContractKind, so the order must follow the enum exactly, as Titles must;
        /// a tier's kinds sit at tier·5 to tier·5+4.
        /// </summary>
        private static readonly float[] Goals = { 2, 6, 4, 1, 35, 3, 5, 12, 5, 5, 1, 1, 1, 2, 1 };
        /// <summary>
        /// MakeOffer fills the {0} placeholder with the target's label, or with an empty string
        /// when there is no target.
        /// </summary>
        private static readonly string[] Titles =
        {
            "Примени 2 способности", "Сделай 6 прыжков", "Проведи 4с в воздухе", "Подбери способность", "Пробеги 35 метров",
            "3с в воздухе без приземления", "Держись рядом с {0} 5с", "12с без способностей и убийств", "5с в воздухе низко над водой", "Примени 5 способностей",
            "Убей {0}", "Утопи соперника", "Убей любого соперника", "Сделай 2 убийства", "Убей лидера: {0}"
        };
        private static readonly string[] RewardTexts = { "+1 стак", "+2 стака", "+3 стака" };

        public static ModeMercenaries Instance { get; private set; }
        public SpecialRoundType ModeType => SpecialRoundType.Mercenaries;
        public bool IsActive { get; private set; }

        private sealed class MercState
        {
            public int PlayerId;
            /// <summary>
            /// Raised by every OpenChoice; a chat pick applies only if it carries the current
            /// value.
            /// </summary>
            public int Seq;
            public ContractDef[] Offers;
            public ContractDef Active;
            /// <summary>Time left of the choice window, or of the active contract.</summary>
            public Fix Remaining;
            /// <summary>
            /// Units depend on the kind: seconds, distance, or counts of jumps, casts, pickups and
            /// kills.
            /// </summary>
            public Fix Progress;
            /// <summary>
            /// Current unbroken airborne time for AirStreak3; Progress keeps the best run.
            /// </summary>
            public Fix Streak;
            /// <summary>
            /// Previous tick's ground state and position, so PollProgress can detect takeoffs and
            /// measure movement.
            /// </summary>
            public bool WasGrounded;
            public Vec2 LastPos;
            public int Stacks;
            public PlayerPhysics Phys;
            /// <summary>
            /// Read at setup; ApplyStacks always multiplies these, so reapplying never compounds
            /// and zero stacks restores them.
            /// </summary>
            public Fix BaseSpeed;
            public Fix BaseJump;
        }

        /// <summary>
        /// Sorted by player id so every client walks the states, and so consumes the shared rng, in
        /// the same order; the HUD also relies on this order.
        /// </summary>
        private readonly SortedDictionary<int, MercState> _states = new SortedDictionary<int, MercState>();
        private DeterministicRng _rng;
        private int _seed;
        private bool _setupDone;

        public ModeMercenaries() { Instance = this; }

        public void OnRoundStart(SpecialRoundContext ctx)
        {
            // Restores any previous round's physics and drops its states before new ones are
            // built.
            OnCleanup();
            IsActive = true;
            _seed = ctx.Seed;
            // Seeded from the shared round seed, so clients draw identical offers as long as they
            // draw in identical order.
            _rng = new DeterministicRng(ctx.Seed ^ 0x4D455243);
            _setupDone = false;
        }

        public void OnSimTick(SpecialRoundContext ctx, Fix dt)
        {
            if (!IsActive) return;
            if (!_setupDone)
            {
                // Setup runs once, so it waits for every fighter; one not yet spawned would get no
                // state this round.
                if (!SpecialRoundHelpers.AreAllPlayersSpawned()) return;
                _setupDone = true;
                Setup();
            }

            Fix water = ModStats.GetCurrentWaterLevel();
            // A copy, since a failed contract's kill may end the round and clean up mid-loop.
            foreach (MercState st in new List<MercState>(_states.Values))
            {
                SlimeController sc = VfxHelper.FindSlimeByPlayerId(st.PlayerId);
                if (!VfxHelper.IsSlimeValidAndAlive(sc)) continue;
                // Extra cooldown progress of 5% of dt per stack; with 4 stacks, 0.2·dt more each
                // tick.
                SpecialRoundHelpers.BoostCooldowns(sc, dt * (Fix)(st.Stacks * 0.05f));
                st.Remaining -= dt;
                if (st.Active == null)
                {
                    // Without a pick by the end of the window, everyone takes the bronze offer.
                    if (st.Remaining <= Fix.Zero) Pick(st, 0, false);
                    continue;
                }
                // Progress is polled before the check, so this tick's progress counts even on the
                // tick the time runs out.
                PollProgress(st, sc, dt, water);
                CheckContract(st, sc);
            }
            UpdateHud();
        }

        private void Setup()
        {
            List<Player> players = SpecialRoundHelpers.GetSortedPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                SlimeController sc = VfxHelper.FindSlimeByPlayerId(players[i].Id);
                // Fighters without a slime or physics get no state, so no offers, HUD or progress
                // this round.
                if (sc == null || sc.playerPhysics == null) continue;
                MercState st = new MercState { PlayerId = players[i].Id, Phys = sc.playerPhysics };
                // Read through reflected fields; if a field is missing its base stays zero, and
                // ApplyStacks skips it by the same null check.
                if (SpecialRoundHelpers.PhysicsMaxSpeedField != null) st.BaseSpeed = (Fix)SpecialRoundHelpers.PhysicsMaxSpeedField.GetValue(st.Phys);
                if (SpecialRoundHelpers.PhysicsJumpField != null) st.BaseJump = (Fix)SpecialRoundHelpers.PhysicsJumpField.GetValue(st.Phys);
                _states[st.PlayerId] = st;
            }
            // Offers are drawn once every state exists, so targets can be any fighter.
            foreach (MercState st in _states.Values) OpenChoice(st);
        }

        private void OpenChoice(MercState st)
        {
            // Raising Seq makes any chat pick still in flight for the previous window stale.
            st.Seq++;
            st.Active = null;
            st.Remaining = ChoiceSeconds;
            // Three rng draws in fixed tier order, plus more for targeted kinds; changing this
            // order would make clients draw different offers.
            st.Offers = new[] { MakeOffer(st, ContractTier.Bronze), MakeOffer(st, ContractTier.Silver), MakeOffer(st, ContractTier.Blood) };
        }

        private ContractDef MakeOffer(MercState st, ContractTier tier)
        {
            // Each tier owns five consecutive kinds of the enum.
            ContractKind kind = (ContractKind)((int)tier * 5 + _rng.NextInt(0, 5));
            int target = -1;
            if (kind == ContractKind.StalkTarget || kind == ContractKind.AssassinateTarget)
            {
                // This extra draw happens only when an opponent is alive, so later offers match
                // across clients only if they agree on who is alive.
                List<int> others = AliveOpponents(st.PlayerId);
                if (others.Count > 0) target = others[_rng.NextInt(0, others.Count)];
            }
            else if (kind == ContractKind.HuntLeader)
            {
                // Takes the opponent with most stacks; the strict comparison and sorted ids send
                // ties to the lowest id, with no rng draw.
                int best = -1;
                foreach (int pid in AliveOpponents(st.PlayerId))
                    if (best < 0 || _states[pid].Stacks > _states[best].Stacks) best = pid;
                target = best;
            }
            // Without a target, blood falls back to a plain kill and the lower tiers to the air
            // streak, with target left at -1.
            if (NeedsTarget(kind) && target < 0)
                kind = tier == ContractTier.Blood ? ContractKind.KillAny : ContractKind.AirStreak3;
            // Duration grows with tier: a tier value of 2 gives 15 + 10 = 25 seconds; a target of
            // -1 fills the title's placeholder with an empty string.
            return new ContractDef
            {
                Tier = tier,
                Kind = kind,
                Duration = 15 + 5 * (int)tier,
                GoalValue = Goals[(int)kind],
                Title = string.Format(Titles[(int)kind], target >= 0 ? SpecialRoundHelpers.GetPlayerLabel(target) : ""),
                RewardText = RewardTexts[(int)tier],
                TargetPlayerId = target
            };
        }

        private static bool NeedsTarget(ContractKind kind)
        {
            return kind == ContractKind.StalkTarget || kind == ContractKind.AssassinateTarget || kind == ContractKind.HuntLeader;
        }

        private List<int> AliveOpponents(int playerId)
        {
            // Only fighters with a state count, listed in id order, which keeps the draw by index
            // deterministic.
            List<int> list = new List<int>();
            foreach (int pid in _states.Keys)
                if (pid != playerId && VfxHelper.IsSlimeValidAndAlive(VfxHelper.FindSlimeByPlayerId(pid))) list.Add(pid);
            return list;
        }

        private void Pick(MercState st, int index, bool broadcast)
        {
            // Ignores a second pick in the same window, such as a chat pick after a local one, and
            // any index outside the three offers.
            if (st.Active != null || st.Offers == null || index < 0 || index > 2) return;
            st.Active = st.Offers[index];
            st.Remaining = (Fix)st.Active.Duration;
            st.Progress = Fix.Zero;
            st.Streak = Fix.Zero;
            SlimeController sc = VfxHelper.FindSlimeByPlayerId(st.PlayerId);
            if (sc != null)
            {
                // Fresh baselines stop the first poll from counting a takeoff, or a distance from
                // a stale or zero LastPos.
                st.WasGrounded = sc.playerPhysics != null && sc.playerPhysics.IsGrounded();
                st.LastPos = VfxHelper.GetSlimePosition(sc);
            }
            Plugin.Log?.LogInfo($"[Mercenaries] Player {st.PlayerId} took contract {st.Active.Kind} ({st.Active.Tier})");
            // Carries this window's Seq so receivers can match it.
            if (broadcast) SpecialRoundManager.SendLobbyChat($"{ChatPrefix}{_seed}|{st.PlayerId}|{st.Seq}|{index}");
        }

        private void PickLocal(int playerId, int index)
        {
            if (IsActive && _states.TryGetValue(playerId, out MercState st)) Pick(st, index, true);
        }

        public static bool HandleSteamChatMessage(string msg)
        {
            // False leaves the message to other handlers; true marks it consumed, even when
            // malformed.
            if (msg == null || !msg.StartsWith(ChatPrefix, StringComparison.Ordinal)) return false;
            string[] p = msg.Substring(ChatPrefix.Length).Split('|');
            // Matching picks go through Pick without broadcast, so a pick is never echoed back
            // round the lobby.
            ModeMercenaries m = Instance;
            // A pick from another round or another choice window is consumed but not applied.
            if (p.Length >= 4 && int.TryParse(p[0], out int seed) && int.TryParse(p[1], out int pid)
                && int.TryParse(p[2], out int seq) && int.TryParse(p[3], out int idx)
                && m != null && m.IsActive && seed == m._seed && m._states.TryGetValue(pid, out MercState st) && st.Seq == seq)
                m.Pick(st, idx, false);
            return true;
        }

        private static void PollProgress(MercState st, SlimeController sc, Fix dt, Fix water)
        {
            bool grounded = sc.playerPhysics != null && sc.playerPhysics.IsGrounded();
            Vec2 pos = VfxHelper.GetSlimePosition(sc);
            switch (st.Active.Kind)
            {
                case ContractKind.Jump6:
                    // Counted on each change from ground to air, so stepping off a ledge counts as
                    // a jump too.
                    if (st.WasGrounded && !grounded) st.Progress += Fix.One;
                    break;
                case ContractKind.AirTime4:
                    if (!grounded) st.Progress += dt;
                    break;
                case ContractKind.Move35:
                    // Steps of 3 or more in one tick are teleports and do not count.
                    Fix step = Vec2.Distance(pos, st.LastPos);
                    // A step of 0.5 counts in full; a step of 4 adds nothing.
                    if (step < (Fix)3) st.Progress += step;
                    break;
                case ContractKind.AirStreak3:
                    st.Streak = grounded ? Fix.Zero : st.Streak + dt;
                    // Landing zeroes Streak but not Progress, so the goal is met once any single
                    // flight lasts long enough.
                    if (st.Streak > st.Progress) st.Progress = st.Streak;
                    break;
                case ContractKind.StalkTarget:
                    SlimeController t = VfxHelper.FindSlimeByPlayerId(st.Active.TargetPlayerId);
                    if (VfxHelper.IsSlimeValidAndAlive(t) && Vec2.Distance(pos, VfxHelper.GetSlimePosition(t)) <= (Fix)6) st.Progress += dt;
                    break;
                case ContractKind.Pacifist12:
                    // Grows every tick; NotifyCast and NotifyKill reset it to zero.
                    st.Progress += dt;
                    break;
                case ContractKind.LowHover5:
                    if (!grounded && pos.y < water + (Fix)6) st.Progress += dt;
                    break;
            }
            st.WasGrounded = grounded;
            st.LastPos = pos;
        }

        private void CheckContract(MercState st, SlimeController sc)
        {
            // Checked first, so a goal met on the last tick pays, and killing one's own target
            // counts before the check below could void it.
            if (st.Progress >= (Fix)st.Active.GoalValue)
            {
                // Tier + 1 stacks, capped: 9 stacks plus a tier-2 contract give 10, not 12.
                st.Stacks = Math.Min(MaxStacks, st.Stacks + (int)st.Active.Tier + 1);
                ApplyStacks(st);
                AudioManager.Get()?.Play("abilityPickup");
                Plugin.Log?.LogInfo($"[Mercenaries] Player {st.PlayerId} completed {st.Active.Kind}: {st.Stacks} stacks");
                OpenChoice(st);
                return;
            }
            // A target who died by another hand voids the contract without reward or penalty.
            if (NeedsTarget(st.Active.Kind) && !VfxHelper.IsSlimeValidAndAlive(VfxHelper.FindSlimeByPlayerId(st.Active.TargetPlayerId)))
            {
                OpenChoice(st);
                return;
            }
            if (st.Remaining > Fix.Zero) return;
            Plugin.Log?.LogInfo($"[Mercenaries] Player {st.PlayerId} failed {st.Active.Kind}");
            // A fighter who survives the kill (a shield, say) simply gets the next choice.
            OpenChoice(st);
            PlayerCollision col = sc.GetActivePlayerCollision() ?? sc.GetPlayerCollision();
            // The fighter is named as its own killer, so NotifyKill ignores it and ModStats counts
            // a suicide if the fighter is local.
            col?.killPlayer(st.PlayerId);
        }

        private static void ApplyStacks(MercState st)
        {
            if (st.Phys == null) return;
            // Linear in stacks: 5 stacks give ×1.2 speed and ×1.15 jump.
            SpecialRoundHelpers.PhysicsMaxSpeedField?.SetValue(st.Phys, st.BaseSpeed * (Fix.One + (Fix)(st.Stacks * 0.04f)));
            SpecialRoundHelpers.PhysicsJumpField?.SetValue(st.Phys, st.BaseJump * (Fix.One + (Fix)(st.Stacks * 0.03f)));
        }

        private MercState ActiveContractOf(int playerId)
        {
            // Null while the mode is off, for fighters without a state and during a choice window,
            // so events then count for nothing.
            return IsActive && _states.TryGetValue(playerId, out MercState st) && st.Active != null ? st : null;
        }

        public void NotifyCast(int playerId)
        {
            MercState st = ActiveContractOf(playerId);
            if (st == null) return;
            // Casting also resets a Pacifist12 contract's progress.
            if (st.Active.Kind == ContractKind.CastAny2 || st.Active.Kind == ContractKind.CastAny5) st.Progress += Fix.One;
            else if (st.Active.Kind == ContractKind.Pacifist12) st.Progress = Fix.Zero;
        }

        public void NotifyPickup(int playerId)
        {
            MercState st = ActiveContractOf(playerId);
            if (st != null && st.Active.Kind == ContractKind.Pickup1) st.Progress += Fix.One;
        }

        public void NotifyKill(int victimId, int killerId, CauseOfDeath cause)
        {
            // Self-kills and negative killer ids earn nothing.
            if (killerId < 0 || killerId == victimId) return;
            MercState st = ActiveContractOf(killerId);
            if (st == null) return;
            switch (st.Active.Kind)
            {
                case ContractKind.KillAny:
                case ContractKind.DoubleKill:
                    st.Progress += Fix.One;
                    break;
                case ContractKind.AssassinateTarget:
                case ContractKind.HuntLeader:
                    if (victimId == st.Active.TargetPlayerId) st.Progress += Fix.One;
                    break;
                case ContractKind.DrownAny:
                    if (cause == CauseOfDeath.Drowned || cause == CauseOfDeath.Water) st.Progress += Fix.One;
                    break;
                case ContractKind.Pacifist12:
                    st.Progress = Fix.Zero;
                    break;
            }
        }

        private void UpdateHud()
        {
            MercenariesHudUi hud = MercenariesHudUi.EnsureInstance();
            // The HUD follows the lowest-id local fighter still alive.
            foreach (MercState st in _states.Values)
            {
                if (!DimensionIsolation.IsPlayerLocalReliable(st.PlayerId) || !VfxHelper.IsSlimeValidAndAlive(VfxHelper.FindSlimeByPlayerId(st.PlayerId))) continue;
                // Copied so the callback picks for this fighter.
                int pid = st.PlayerId;
                // The active view shows 4, 3 and 5 percent per stack for speed, jump and cooldown,
                // the same rates as ApplyStacks and OnSimTick.
                if (st.Active == null) hud.ShowChoices(st.Offers, (float)st.Remaining, i => PickLocal(pid, i));
                else hud.ShowActiveContract(st.Active, (float)st.Progress, (float)st.Remaining, st.Stacks * 4f, st.Stacks * 3f, st.Stacks * 5f);
                return;
            }
            hud.HideAll();
        }

        public void OnRoundEnd(SpecialRoundContext ctx)
        {
            MercenariesHudUi.EnsureInstance().HideAll();
        }

        public void OnCleanup()
        {
            IsActive = false;
            foreach (MercState st in _states.Values)
            {
                // Zero stacks make ApplyStacks restore the saved base speed and jump before the
                // states are dropped.
                st.Stacks = 0;
                ApplyStacks(st);
            }
            _states.Clear();
            MercenariesHudUi.EnsureInstance().HideAll();
        }
    }

    [HarmonyPatch(typeof(SlimeController))]
    internal static class Patch_Mercenaries_Slime
    {
        [HarmonyPatch("EnterAbility")]
        [HarmonyPostfix]
        static void PostEnter(SlimeController __instance)
        {
            if (__instance != null) ModeMercenaries.Instance?.NotifyCast(__instance.GetPlayerId());
        }

        [HarmonyPatch("AddAbility")]
        [HarmonyPostfix]
        static void PostAdd(SlimeController __instance)
        {
            if (__instance != null) ModeMercenaries.Instance?.NotifyPickup(__instance.GetPlayerId());
        }
    }

    [HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
    internal static class Patch_Mercenaries_Kill
    {
        /// <summary>
        /// Only calls whose original returned true are reported.
        /// </summary>
        static void Postfix(PlayerCollision __instance, int killerId, CauseOfDeath causeOfDeath, bool __result)
        {
            if (__result && __instance != null)
                ModeMercenaries.Instance?.NotifyKill(__instance.GetPlayerId(), killerId, causeOfDeath);
        }
    }
}
