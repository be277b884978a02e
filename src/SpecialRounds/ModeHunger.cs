/*
 * Runs a special round in which every living player shrinks steadily in fixed-point scale and dies
 * at a lower limit. Players regrow by touching energy orbs spawned near platforms, and each orb
 * also grants a timed max-speed boost. OnRoundStart resets state, and OnSimTick shrinks, kills,
 * collects orbs, ages boosts and updates the hunger HUD. A Harmony postfix on killPlayer forwards
 * successful kills to NotifyPlayerKilled, which raises the killer's scale. OnCleanup restores
 * boosted speeds and destroys orb visuals, and Instance points to the most recently constructed
 * mode.
 */
using System.Collections.Generic;
using UnityEngine;
using BoplFixedMath;
using BoplAnimePack.Abilities;

namespace BoplAnimePack.SpecialRounds
{
    public sealed class ModeHunger : ISpecialRoundMode
    {
        public static ModeHunger Instance { get; private set; }
        public SpecialRoundType ModeType => SpecialRoundType.Hunger;
        public bool IsActive { get; private set; }

        /// <summary>
        /// Seeded per round, so the same seed yields the same orb positions and bob phases.
        /// </summary>
        private DeterministicRng _rng;
        private readonly List<EnergyOrb> _orbs = new List<EnergyOrb>(6);
        private Fix _spawnTimer;
        private bool _initialized;

        /// <summary>
        /// At 0.032 per unit of dt, a player at scale 1.0 reaches the 0.28 kill floor after 0.72 /
        /// 0.032 = 22.5 time units without eating.
        /// </summary>
        private static readonly Fix MinLethalScale = (Fix)0.28;
        private static readonly Fix MaxOrbScale = (Fix)1.30;
        private static readonly Fix ShrinkRate = (Fix)0.032;

        /// <summary>
        /// Keyed by player id, holding the pre-boost speed and time left.
        /// </summary>
        private readonly Dictionary<int, SpeedBuff> _speedBuffs = new Dictionary<int, SpeedBuff>();

        public ModeHunger() { Instance = this; }

        public void OnRoundStart(SpecialRoundContext ctx)
        {
            // Cleanup first so orbs and boosts left from an earlier round are removed before
            // reuse.
            OnCleanup();
            IsActive = true;
            _rng = new DeterministicRng(ctx.Seed ^ 0x48554E47);
            _spawnTimer = (Fix)2.2;
            _initialized = false;
        }

        public void OnSimTick(SpecialRoundContext ctx, Fix dt)
        {
            if (!IsActive) return;
            // Nothing happens until every player has spawned. The first tick after that places two
            // orbs at once.
            if (!_initialized && SpecialRoundHelpers.AreAllPlayersSpawned())
            {
                _initialized = true;
                SpawnOrb();
                SpawnOrb();
            }
            if (!_initialized) return;

            // The timer only runs after initialization, so the first periodic spawn comes 2.2
            // later, then one every 3.2 while fewer than 5 orbs exist.
            _spawnTimer -= dt;
            if (_spawnTimer <= Fix.Zero)
            {
                _spawnTimer = (Fix)3.2;
                if (_orbs.Count < 5) SpawnOrb();
            }

            PlayerHandler ph = PlayerHandler.Get();
            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            // Sorting by player id fixes the processing order, which decides who gets a contested
            // orb.
            slimes.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));

            // Stays -1 unless the locally reliable player is alive and processed, in which case
            // the HUD is hidden.
            float hudScale = -1f;
            for (int i = 0; i < slimes.Count; i++)
            {
                SlimeController sc = slimes[i];
                if (sc == null || sc.playerPhysics == null) continue;
                int pid = sc.GetPlayerId();
                Player p = ph?.GetPlayer(pid);
                if (p == null) continue;

                Fix newScale = p.Scale - ShrinkRate * dt;
                // At the floor the player is killed and their scale is not written.
                if (newScale <= MinLethalScale)
                {
                    PlayerCollision col = sc.GetActivePlayerCollision() ?? sc.GetPlayerCollision();
                    if (col == null) continue;
                    col.killPlayer(pid);
                    continue;
                }

                p.Scale = newScale;
                sc.playerPhysics.UpdateScale();
                if (DimensionIsolation.IsPlayerLocalReliable(pid))
                    hudScale = (float)p.Scale;

                Vec2 pos = VfxHelper.GetSlimePosition(sc);

                // Pickup radius grows with size: scale 1.0 gives 1.45 + 0.65 = 2.10.
                Fix grab = (Fix)1.45 + p.Scale * (Fix)0.65;
                // Backward iteration lets RemoveAt run without skipping entries, and one player
                // may eat several orbs in a tick.
                for (int j = _orbs.Count - 1; j >= 0; j--)
                {
                    if (Vec2.Distance(pos, _orbs[j].Pos) > grab) continue;
                    DestroyOrb(_orbs[j]);
                    _orbs.RemoveAt(j);
                    // Each orb adds 0.26, capped at 1.30: scale 1.2 becomes 1.30, not 1.46.
                    Fix g = p.Scale + (Fix)0.26;
                    if (g > MaxOrbScale) g = MaxOrbScale;
                    p.Scale = g;
                    sc.playerPhysics.UpdateScale();
                    GrantOrbSpeedBuff(sc, pid);
                    AudioManager am = AudioManager.Get();
                    am?.Play("abilityPickup");
                }
            }

            TickOrbVisuals();
            TickSpeedBuffs(dt);

            if (hudScale > 0f)
                HungerHudUi.EnsureInstance().UpdateDisplay(hudScale);
            else
                HungerHudUi.EnsureInstance().Hide();
        }

        private void SpawnOrb()
        {
            Vec2 platform = SpecialRoundHelpers.FindSafePlatformPoint(ref _rng);
            // Horizontal offset is uniform in [-2.5, 2.5) and the orb sits 0.9 above the platform
            // point.
            Vec2 offset = new Vec2((Fix)(_rng.NextFloat() * 5f - 2.5f), (Fix)0.9);
            Vec2 pos = platform + offset;
            var core = VfxHelper.CreateCircleVisual("HungerOrbCore", pos, 1.05f, new Color(0.35f, 1f, 0.42f, 0.96f), 262, false, true);
            var ring = VfxHelper.CreateCircleVisual("HungerOrbRing", pos, 1.55f, new Color(0.76f, 1f, 0.30f, 0.85f), 263, true, false);
            _orbs.Add(new EnergyOrb { Pos = pos, CoreSr = core, RingSr = ring, Phase = _rng.NextFloat() * 6.28f });
        }

        /// <summary>
        /// Bob and pulse move only the rendered sprites, and pickup distance still uses the fixed
        /// Pos. The ring scales with 2 - pulse, so it shrinks while the core grows.
        /// </summary>
        private void TickOrbVisuals()
        {
            for (int i = 0; i < _orbs.Count; i++)
            {
                var o = _orbs[i];
                float bob = Mathf.Sin(Time.time * 4.5f + o.Phase) * 0.24f;
                float pulse = 1f + 0.14f * Mathf.Sin(Time.time * 7.5f + o.Phase);
                Vector3 p = new Vector3((float)o.Pos.x, (float)o.Pos.y + bob, -1f);
                if (o.CoreSr != null)
                {
                    o.CoreSr.transform.position = p;
                    o.CoreSr.transform.localScale = new Vector3(1.05f * pulse, 1.05f * pulse, 1f);
                }
                if (o.RingSr != null)
                {
                    o.RingSr.transform.position = p;
                    o.RingSr.transform.localScale = new Vector3(1.55f * (2f - pulse), 1.55f * (2f - pulse), 1f);
                }
            }
        }

        /// <summary>
        /// Original speed is read only on the first boost. A refresh resets the timer and reapplies
        /// 1.12 × the stored original, so boosts never compound.
        /// </summary>
        private void GrantOrbSpeedBuff(SlimeController sc, int pid)
        {
            if (sc.playerPhysics == null || SpecialRoundHelpers.PhysicsMaxSpeedField == null) return;
            if (!_speedBuffs.TryGetValue(pid, out SpeedBuff buff))
            {
                buff = new SpeedBuff
                {
                    OrigSpeed = (Fix)SpecialRoundHelpers.PhysicsMaxSpeedField.GetValue(sc.playerPhysics),
                    Remaining = (Fix)3.0,
                };
                _speedBuffs[pid] = buff;
            }
            else
            {
                buff.Remaining = (Fix)3.0;
            }
            SpecialRoundHelpers.PhysicsMaxSpeedField.SetValue(sc.playerPhysics, buff.OrigSpeed * (Fix)1.12);
        }

        private void TickSpeedBuffs(Fix dt)
        {
            if (_speedBuffs.Count == 0) return;
            // Keys are copied because removing from a dictionary during enumeration throws.
            // SpeedBuff is a class, so decrementing Remaining updates the stored entry.
            var keys = new List<int>(_speedBuffs.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                int pid = keys[i];
                SpeedBuff buff = _speedBuffs[pid];
                buff.Remaining -= dt;
                if (buff.Remaining > Fix.Zero) continue;

                // The entry is removed even if the slime can't be found, in which case no speed is
                // written back.
                _speedBuffs.Remove(pid);
                SlimeController sc = VfxHelper.FindSlimeByPlayerId(pid);
                if (sc != null && sc.playerPhysics != null)
                    SpecialRoundHelpers.PhysicsMaxSpeedField?.SetValue(sc.playerPhysics, buff.OrigSpeed);
            }
        }

        /// <summary>
        /// Self-kills and negative killer ids are ignored.
        /// </summary>
        public void NotifyPlayerKilled(int victimId, int killerId)
        {
            if (!IsActive || killerId < 0 || killerId == victimId)
                return;
            PlayerHandler ph = PlayerHandler.Get();
            Player killer = ph?.GetPlayer(killerId);
            SlimeController killerSc = VfxHelper.FindSlimeByPlayerId(killerId);
            if (killer != null && killer.IsAlive && killerSc != null && killerSc.playerPhysics != null)
            {
                // Raises the killer to at least 1.15 and never lowers a larger scale.
                if (killer.Scale < (Fix)1.15)
                    killer.Scale = (Fix)1.15;
                killerSc.playerPhysics.UpdateScale();
            }
        }

        private static void DestroyOrb(EnergyOrb o)
        {
            if (o.CoreSr != null) Object.Destroy(o.CoreSr.gameObject);
            if (o.RingSr != null) Object.Destroy(o.RingSr.gameObject);
        }

        /// <summary>
        /// Survivors below scale 0.38 at round end unlock the hunger_brink achievement.
        /// </summary>
        public void OnRoundEnd(SpecialRoundContext ctx)
        {
            if (!IsActive) return;
            PlayerHandler ph = PlayerHandler.Get();
            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < slimes.Count; i++)
            {
                int pid = slimes[i].GetPlayerId();
                Player p = ph?.GetPlayer(pid);
                if (p != null && p.Scale < (Fix)0.38)
                    ModAchievements.TryUnlockForPlayer(pid, "hunger_brink");
            }
        }

        public void OnCleanup()
        {
            IsActive = false;
            for (int i = 0; i < _orbs.Count; i++) DestroyOrb(_orbs[i]);
            _orbs.Clear();
            foreach (KeyValuePair<int, SpeedBuff> kv in _speedBuffs)
            {
                SlimeController sc = VfxHelper.FindSlimeByPlayerId(kv.Key);
                if (sc != null && sc.playerPhysics != null)
                    SpecialRoundHelpers.PhysicsMaxSpeedField?.SetValue(sc.playerPhysics, kv.Value.OrigSpeed);
            }
            _speedBuffs.Clear();
            HungerHudUi.EnsureInstance().Hide();
        }

        private sealed class EnergyOrb
        {
            public Vec2 Pos;
            public SpriteRenderer CoreSr;
            public SpriteRenderer RingSr;
            public float Phase;
        }

        private sealed class SpeedBuff
        {
            public Fix OrigSpeed;
            public Fix Remaining;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
    internal static class Patch_Hunger_Kill
    {
        /// <summary>
        /// Runs after killPlayer and forwards only calls that returned true.
        /// </summary>
        private static void Postfix(PlayerCollision __instance, int killerId, bool __result)
        {
            if (__result && __instance != null)
                ModeHunger.Instance?.NotifyPlayerKilled(__instance.GetPlayerId(), killerId);
        }
    }
}
