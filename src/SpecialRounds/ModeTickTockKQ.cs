/*
 * Runs a hot-potato bomb round on the simulation tick. OnRoundStart arms the mode, and the first
 * tick after every player has spawned gives a bomb to a random living player through ArmNewBomb.
 * Each later tick burns the fuse, passes the bomb to the first player in reach once the pass
 * cooldown has run out, and detonates at zero. GiveBomb, Detonate and HideBomb share the holder,
 * passer and fuse fields, while UpdateIcon lazily builds a world-space icon above the holder.
 * HideBomb must run while _holderId still names the holder, before it is reset to -1.
 */
using System.Collections.Generic;
using BoplAnimePack.Abilities;
using BoplFixedMath;
using UnityEngine;

namespace BoplAnimePack.SpecialRounds
{
    /// <summary>
    /// Tick-Tock Killer Queen: one player holds the First Bomb. Touching another player passes it
    /// on, and the fuse keeps running. At zero the holder is blown up, credited to the last
    /// passer, and a new bomb with a new fuse goes to a random survivor.
    /// </summary>
    public sealed class ModeTickTockKQ : ISpecialRoundMode
    {
        public static ModeTickTockKQ Instance { get; private set; }
        public SpecialRoundType ModeType => SpecialRoundType.TickTockKQ;
        public bool IsActive { get; private set; }

        /// <summary>
        /// Key of the bomb marker in JoJoPack2Vfx. Negative, so it never meets a real owner id.
        /// </summary>
        private const int MarkerKey = -7;
        /// <summary>
        /// Centre-to-centre distance at which the holder hands the bomb over; at exactly 1.85 it
        /// still passes, since only a greater distance is skipped.
        /// </summary>
        private static readonly Fix PassRadius = (Fix)1.85;
        /// <summary>
        /// Seconds after each hand-over during which no pass happens, so two touching players
        /// cannot bounce the bomb straight back on the next tick.
        /// </summary>
        private static readonly Fix PassCooldown = (Fix)0.8;

        private DeterministicRng _rng;
        private bool _setupDone;
        private int _holderId = -1;
        /// <summary>
        /// Player credited with the blast; -1 while the bomb has not changed hands since it was
        /// armed, and then the holder is credited with its own death.
        /// </summary>
        private int _lastPasserId = -1;
        private Fix _fuse;
        private Fix _passCooldown;
        private SpriteRenderer _iconSr;

        public ModeTickTockKQ() { Instance = this; }

        public void OnRoundStart(SpecialRoundContext ctx)
        {
            OnCleanup();
            IsActive = true;
            // The round seed, mixed with a fixed value, drives the fuse lengths and the holder
            // picks.
            _rng = new DeterministicRng(ctx.Seed ^ 0x4B514B51);
            _setupDone = false;
        }

        public void OnSimTick(SpecialRoundContext ctx, Fix dt)
        {
            if (!IsActive) return;
            if (!_setupDone)
            {
                if (!SpecialRoundHelpers.AreAllPlayersSpawned()) return;
                _setupDone = true;
                ArmNewBomb(-1);
            }
            // No holder after setup means fewer than two players were left when a bomb was armed,
            // so the mode idles for the rest of the round.
            if (_holderId < 0) return;

            List<SlimeController> alive = VfxHelper.GetAliveSlimes();
            // Sorting by id fixes the scan order, so when several players are in reach the lowest
            // id gets the bomb.
            alive.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));
            SlimeController holder = VfxHelper.FindSlimeByPlayerId(_holderId);
            if (!VfxHelper.IsSlimeValidAndAlive(holder))
            {
                // The holder died another way: the bomb moves on with the fuse it had.
                Fix left = _fuse;
                ArmNewBomb(_holderId);
                // ArmNewBomb drew a fresh fuse; putting the old one back means a death from
                // another cause does not reset the countdown.
                _fuse = left;
                return;
            }

            _fuse -= dt;
            if (_passCooldown > Fix.Zero) _passCooldown -= dt;
            Vec2 hp = VfxHelper.GetSlimePosition(holder);
            if (_passCooldown <= Fix.Zero)
            {
                for (int i = 0; i < alive.Count; i++)
                {
                    int pid = alive[i].GetPlayerId();
                    if (pid == _holderId || Vec2.Distance(hp, VfxHelper.GetSlimePosition(alive[i])) > PassRadius) continue;
                    GiveBomb(alive[i], _holderId);
                    holder = alive[i];
                    hp = VfxHelper.GetSlimePosition(holder);
                    // Only one pass happens per tick; the new holder's position feeds the
                    // detonation and the icon below.
                    break;
                }
            }

            // When a pass lands on the same tick the fuse runs out, the receiver is the one blown
            // up.
            if (_fuse <= Fix.Zero)
            {
                Detonate(holder, hp);
                return;
            }
            UpdateIcon(hp);
        }

        private void ArmNewBomb(int excludeId)
        {
            List<SlimeController> alive = VfxHelper.GetAliveSlimes();
            alive.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));
            // The excluded player may still count as alive on the tick it dies, so it is dropped
            // by id.
            alive.RemoveAll(s => s == null || s.GetPlayerId() == excludeId);
            HideBomb();
            _holderId = -1;
            // One survivor needs no bomb: the round is already won.
            if (alive.Count < 2) return;
            // Fuses run 12 to 18 s, so the holder cannot count on the exact moment.
            _fuse = (Fix)(12 + _rng.NextInt(0, 7));
            GiveBomb(alive[_rng.NextInt(0, alive.Count)], -1);
        }

        private void GiveBomb(SlimeController sc, int fromId)
        {
            _holderId = sc.GetPlayerId();
            _lastPasserId = fromId;
            _passCooldown = PassCooldown;
            Vec2 p = VfxHelper.GetSlimePosition(sc);
            JoJoPack2Vfx vfx = JoJoPack2Vfx.EnsureInstance();
            vfx.AttachKqPurpleMineVfx(MarkerKey, sc.transform, true);
            vfx.PlayKqTransferBurst(p);
            ModAssets.PlaySound(JoJoPack2Audio.KqPlant, new Vector3((float)p.x, (float)p.y, 0f), 0.8f);
            Plugin.Log?.LogInfo($"[TickTockKQ] Bomb -> player {_holderId} (from {fromId}), fuse {(float)_fuse:0.0}s");
        }

        private void Detonate(SlimeController holder, Vec2 pos)
        {
            int victimId = _holderId;
            HideBomb();
            _holderId = -1;
            JoJoPack2Vfx.EnsureInstance().PlayKqDetonation(pos, 3f);
            ModAssets.PlaySound(JoJoPack2Audio.KqDetonate, new Vector3((float)pos.x, (float)pos.y, 0f), 1f);
            Plugin.Log?.LogInfo($"[TickTockKQ] Bomb detonated on player {victimId}");
            PlayerCollision col = holder.GetActivePlayerCollision() ?? holder.GetPlayerCollision();
            col?.killPlayer(_lastPasserId >= 0 ? _lastPasserId : victimId, true, false, CauseOfDeath.Blast);
            ArmNewBomb(victimId);
        }

        private void UpdateIcon(Vec2 pos)
        {
            if (_iconSr == null)
            {
                GameObject go = new GameObject("TickTockKQ_Bomb");
                _iconSr = go.AddComponent<SpriteRenderer>();
                _iconSr.sprite = ModAssets.IconKillerQueen != null ? ModAssets.IconKillerQueen : VfxHelper.GetCircleSprite();
                _iconSr.sortingOrder = 268;
            }
            // The icon ticks faster as the fuse burns down, and turns red for the last 3 s.
            float fuse = Mathf.Max(0.5f, (float)_fuse);
            float pulse = 0.9f + 0.25f * Mathf.Abs(Mathf.Sin(Time.time * (3f + 24f / fuse)));
            _iconSr.transform.position = new Vector3((float)pos.x, (float)pos.y + 1.9f, -1.2f);
            _iconSr.transform.localScale = new Vector3(pulse, pulse, 1f);
            _iconSr.color = (float)_fuse < 3f ? new Color(1f, 0.3f, 0.36f, 1f) : Color.white;
        }

        private void HideBomb()
        {
            // The marker is removed only while a holder is set, which is why every caller runs
            // this before clearing _holderId.
            if (_holderId >= 0) JoJoPack2Vfx.EnsureInstance().RemoveKqPurpleMineVfx(MarkerKey);
            if (_iconSr != null) Object.Destroy(_iconSr.gameObject);
            _iconSr = null;
        }

        public void OnRoundEnd(SpecialRoundContext ctx)
        {
            HideBomb();
            _holderId = -1;
        }

        public void OnCleanup()
        {
            HideBomb();
            IsActive = false;
            _holderId = -1;
            _lastPasserId = -1;
        }
    }
}
