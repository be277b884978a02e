/*
 * Runs a special round in which a random time effect fires every 15 seconds of simulated time. The
 * effect either rewinds alive players to their oldest recorded position, freezes non-platform
 * physics bodies for 3 seconds, or speeds up ability cooldowns for 4 seconds. OnSimTick drives
 * everything: it records player snapshots, counts down the grace, freeze and cooldown timers,
 * picks the HUD text and fires the next effect. Separately, a Harmony prefix on killPlayer calls
 * TryChronoSave, which cancels one kill per player and teleports the victim, and the postfix
 * reports kills that did go through. OnRoundStart calls OnCleanup first, so stale state from an
 * earlier round is cleared before the new one starts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoplAnimePack.Abilities;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.SpecialRounds
{
    public sealed class ModeTimeGlitch : ISpecialRoundMode
    {
        /// <summary>
        /// The Harmony patch reaches the mode only through this property, so the most recently
        /// constructed instance is the one that intercepts kills.
        /// </summary>
        public static ModeTimeGlitch Instance { get; private set; }
        public SpecialRoundType ModeType => SpecialRoundType.TimeGlitch;
        public bool IsActive { get; private set; }

        public ModeTimeGlitch()
        {
            Instance = this;
        }

        public void OnRoundStart(SpecialRoundContext ctx)
        {
            OnCleanup();
            IsActive = true;
            // The generator is derived from the round seed, so the same seed gives the same
            // sequence of glitch picks and safe-point choices.
            _rng = new DeterministicRng(ctx.Seed ^ 0x54494D45);
            // The first glitch fires 15 s in, matching the countdown value shown on the HUD below.
            _nextGlitchTimer = (Fix)15;
            _snapAccum = Fix.Zero;
            _glitchesSurvived = 0;
            _warnPlayed = false;
            TimeGlitchHud.EnsureInstance().SetDisplay("СЛЕДУЮЩИЙ СБОЙ ВРЕМЕНИ:", 15f, Color.clear, false);
        }

        public void OnSimTick(SpecialRoundContext ctx, Fix dt)
        {
            if (!IsActive) return;

            // Таймлайн игроков: снапшот раз в 0.25 с (16 записей = 4 с истории)
            _snapAccum += dt;
            if (_snapAccum >= (Fix)0.25)
            {
                // Subtracting the interval instead of resetting to zero carries the leftover time
                // into the next interval, e.g. dt 0.3 takes one snapshot and leaves 0.05. At most
                // one snapshot is taken per tick.
                _snapAccum -= (Fix)0.25;
                RecordSnapshots();
            }

            // Отсчёт бессмертия Chrono-сейва
            if (_chronoGrace.Count > 0)
            {
                // The keys are copied because entries are removed or reassigned inside the loop,
                // which a live dictionary enumerator would not allow.
                var keys = new List<int>(_chronoGrace.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    Fix g = _chronoGrace[keys[i]] - dt;
                    if (g <= Fix.Zero) _chronoGrace.Remove(keys[i]);
                    else _chronoGrace[keys[i]] = g;
                }
            }

            // ZA WARUDO: морозим все снаряды
            if (_freezeRemaining > Fix.Zero)
            {
                _freezeRemaining -= dt;
                // Positions are re-pinned and velocities zeroed on every tick of the freeze. On
                // the tick the timer reaches zero, the saved gravity and velocity are restored.
                HoldFrozenBodies();
                if (_freezeRemaining <= Fix.Zero)
                    UnfreezeAllBodies();
            }

            // Мгновенные КД: пока действует сбой, кулдауны идут быстрее
            if (_cdResetRemaining > Fix.Zero)
            {
                _cdResetRemaining -= dt;
                // For the 4 s window, each tick passes five times dt to BoostCooldowns, e.g. dt
                // 0.02 gives 0.1.
                foreach (var s in VfxHelper.GetAliveSlimes())
                    SpecialRoundHelpers.BoostCooldowns(s, dt * (Fix)5);
            }

            // Таймер следующего сбоя
            _nextGlitchTimer -= dt;
            // The warning sound plays once per cycle when 2 s or less remain; _warnPlayed is
            // cleared again when the glitch fires.
            if (_nextGlitchTimer <= (Fix)2 && !_warnPlayed)
            {
                _warnPlayed = true;
                AudioManager.Get()?.Play("abilityPickup");
            }

            // HUD
            if (_freezeRemaining > Fix.Zero)
            {
                // Only one HUD state is shown per tick, in priority order: an active freeze, then
                // an active cooldown boost, then the 2 s warning, then the plain countdown.
                TimeGlitchHud.EnsureInstance().SetDisplay("СБОЙ: ЗАМОРОЗКА СНАРЯДОВ (ZA WARUDO)", (float)_freezeRemaining,
                    new Color(0.18f, 0.72f, 1.00f, 0.14f), true);
            }
            else if (_cdResetRemaining > Fix.Zero)
            {
                TimeGlitchHud.EnsureInstance().SetDisplay("СБОЙ: МГНОВЕННЫЕ КД (-85%)", (float)_cdResetRemaining,
                    new Color(1.00f, 0.80f, 0.18f, 0.12f), true);
            }
            else if (_nextGlitchTimer <= (Fix)2)
            {
                TimeGlitchHud.EnsureInstance().SetDisplay("⚠ ВРЕМЕННОЙ СБОЙ ЧЕРЕЗ...", (float)_nextGlitchTimer,
                    new Color(0.24f, 0.9f, 1.00f, 0.08f), true);
            }
            else
            {
                TimeGlitchHud.EnsureInstance().SetDisplay("СЛЕДУЮЩИЙ СБОЙ ВРЕМЕНИ:", (float)_nextGlitchTimer, Color.clear, false);
            }

            if (_nextGlitchTimer <= Fix.Zero)
            {
                // The timer is set back to exactly 15 rather than increased by 15, so any
                // overshoot below zero is dropped.
                _nextGlitchTimer = (Fix)15;
                _warnPlayed = false;
                TriggerRandomGlitch();
            }
        }

        /// <summary>
        /// Each player's queue is keyed by player id and capped at 16 entries, so the oldest entry
        /// is at most about 16 × 0.25 = 4 s old. Queues are cleared only in OnCleanup.
        /// </summary>
        private void RecordSnapshots()
        {
            var alive = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < alive.Count; i++)
            {
                var s = alive[i];
                if (s == null || s.body == null) continue;
                int sid = s.GetPlayerId();
                if (!_history.TryGetValue(sid, out var q))
                {
                    q = new Queue<Snap>(18);
                    _history[sid] = q;
                }
                q.Enqueue(new Snap { Pos = VfxHelper.GetSlimePosition(s), Vel = s.body.selfImposedVelocity });
                while (q.Count > 16) q.Dequeue();
            }
        }

        private void TriggerRandomGlitch()
        {
            // The counter rises before the effect is chosen. From the fourth glitch of the round
            // onward, every glitch tries to award the survivor achievement to each alive player.
            _glitchesSurvived++;
            var alive = VfxHelper.GetAliveSlimes();
            if (_glitchesSurvived >= 4)
            {
                for (int i = 0; i < alive.Count; i++)
                    ModAchievements.TryUnlockForPlayer(alive[i].GetPlayerId(), "timeglitch_survivor");
            }

            // Branches 0 and 1 are handled explicitly; any other value falls through to the
            // cooldown branch.
            int pick = _rng.NextInt(0, 3);
            if (pick == 0)
            {
                // ⌛ Телепорт в прошлое (на 3–4 с назад)
                for (int i = 0; i < alive.Count; i++)
                {
                    int sid = alive[i].GetPlayerId();
                    // Players with no recorded history are left where they are.
                    if (!_history.TryGetValue(sid, out var q) || q.Count == 0) continue;
                    Snap oldest = q.Peek();
                    // Гарантия: точка возврата не в зоне затопления
                    Fix safeY = ModStats.GetCurrentWaterLevel() + (Fix)2.2;
                    Vec2 tp = oldest.Pos;
                    if (tp.y < safeY) tp.y = safeY;
                    // The player also gets back the velocity they had when the snapshot was taken.
                    VfxHelper.TeleportSlime(alive[i], tp, oldest.Vel, Vec2.zero);
                }
                ModAssets.PlaySound(ModAssets.SfxMandomRewind, Vector3.zero, 0.9f);
            }
            else if (pick == 1)
            {
                // ⚡ Глитч-за Ворудо (3 с)
                FreezeAllProjectiles();
                // The freeze is counted down and released in OnSimTick.
                _freezeRemaining = (Fix)3;
                ModAssets.PlaySound(ModAssets.SfxZaWarudoStop, Vector3.zero, 0.85f);
            }
            else
            {
                // ⚡ Мгновенные КД
                for (int i = 0; i < alive.Count; i++)
                    SpecialRoundHelpers.BoostCooldowns(alive[i], (Fix)40);
                // The immediate 40 boost is followed by 4 s of the five-times boost in OnSimTick.
                _cdResetRemaining = (Fix)4;
                AudioManager.Get()?.Play("abilityPickup");
            }
        }

        /// <summary>
        /// The velocity is accessed by reflection. If the property is not found, reads give zero
        /// and writes are skipped.
        /// </summary>
        private static readonly PropertyInfo BodyVelProp = AccessTools.Property(typeof(BoplBody), "velocity");

        private void FreezeAllProjectiles()
        {
            // A freeze still in progress is released first, so its backups restore the true values
            // instead of being replaced by already-zeroed ones.
            UnfreezeAllBodies();
            var bodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();

            for (int i = 0; i < bodies.Length; i++)
            {
                var b = bodies[i];
                // Платформы не морозим
                if (b == null || b.IsDestroyed || !b.gameObject.activeInHierarchy) continue;
                if (b.GetComponent<StickyRoundedRectangle>() != null) continue;
                if (b.GetComponent<DPhysicsRoundedRect>() != null) continue;
                var ft = b.GetComponent<FixTransform>();
                // A FixTransform is required because holding the freeze works by resetting its
                // position.
                if (ft == null || ft.IsDestroyed) continue;

                Vec2 sv = BodyVelProp != null ? (Vec2)BodyVelProp.GetValue(b) : Vec2.zero;
                // The backup keeps the original gravity and velocity so UnfreezeAllBodies can
                // restore both later.
                _frozenBodies.Add(new FrozenBodyBackup
                {
                    Body = b,
                    Ft = ft,
                    PinnedPos = ft.position,
                    OrigGrav = b.gravityScale,
                    SavedVel = sv
                });

                b.gravityScale = Fix.Zero;
                if (BodyVelProp != null && BodyVelProp.CanWrite)
                    BodyVelProp.SetValue(b, Vec2.zero);
            }
        }

        /// <summary>
        /// Пока длится ZA WARUDO, прибиваем позицию каждого замороженного снаряда к сохранённой
        /// и обнуляем его скорость.
        /// </summary>
        private void HoldFrozenBodies()
        {
            // Iterating backwards lets RemoveAt drop destroyed bodies without skipping the next
            // entry.
            for (int i = _frozenBodies.Count - 1; i >= 0; i--)
            {
                var fb = _frozenBodies[i];
                if (fb.Body == null || fb.Body.IsDestroyed || fb.Ft == null || fb.Ft.IsDestroyed)
                {
                    _frozenBodies.RemoveAt(i);
                    continue;
                }

                fb.Ft.position = fb.PinnedPos;
                if (BodyVelProp != null && BodyVelProp.CanWrite)
                    BodyVelProp.SetValue(fb.Body, Vec2.zero);
            }
        }

        /// <summary>
        /// Restores gravity and velocity for bodies that still exist. The resume sound plays only
        /// if anything had been frozen, and the list is emptied in every case.
        /// </summary>
        private void UnfreezeAllBodies()
        {
            for (int i = 0; i < _frozenBodies.Count; i++)
            {
                var fb = _frozenBodies[i];
                if (fb.Body == null || fb.Body.IsDestroyed) continue;
                fb.Body.gravityScale = fb.OrigGrav;
                if (BodyVelProp != null && BodyVelProp.CanWrite)
                    BodyVelProp.SetValue(fb.Body, fb.SavedVel);
            }
            if (_frozenBodies.Count > 0)
                ModAssets.PlaySound(ModAssets.SfxZaWarudoResume, Vector3.zero, 0.75f);
            _frozenBodies.Clear();
        }

        /// <summary>
        /// A per-body record of what the freeze changed, plus the position to hold the body at.
        /// </summary>
        private sealed class FrozenBodyBackup
        {
            public BoplBody Body;
            public FixTransform Ft;
            public Vec2 PinnedPos;
            public Fix OrigGrav;
            public Vec2 SavedVel;
        }

        /// <summary>
        /// Попытка «машины времени»: ВЫЗЫВАЕТСЯ ДО killPlayer (prefix патча ниже).
        /// Если сейв сработал, игрок телепортируется в безопасную точку и убийство отменяется.
        /// </summary>
        public bool TryChronoSave(PlayerCollision victimCol, int killerId)
        {
            // Returning true tells the kill prefix to cancel the kill; false lets it proceed.
            if (!IsActive || victimCol == null) return false;
            int victimId = victimCol.GetPlayerId();
            // During the 1.1 s grace window, every further kill on that player is cancelled
            // without using anything up.
            if (_chronoGrace.ContainsKey(victimId)) return true; // в Grace — убийство гасим
            // Each player gets one save per round, because _usedChronoSave is cleared only in
            // OnCleanup.
            if (_usedChronoSave.Contains(victimId)) return false; // сейв на игрока один раз

            var victim = VfxHelper.FindSlimeByPlayerId(victimId);
            if (!VfxHelper.IsSlimeValidAndAlive(victim)) return false;

            _usedChronoSave.Add(victimId);
            _chronoGrace[victimId] = (Fix)1.1;
            // The killer is remembered only when it is another player, for the achievement check
            // in NotifyFinalKill.
            if (killerId >= 0 && killerId != victimId) _savedFromKiller[victimId] = killerId;

            // Безопасная точка на платформе, либо самая старая позиция трека, если она выше воды
            Vec2 safe = SpecialRoundHelpers.FindSafePlatformPoint(ref _rng);
            if (_history.TryGetValue(victimId, out var q) && q.Count > 0)
            {
                Vec2 p = q.Peek().Pos;
                if (p.y > ModStats.GetCurrentWaterLevel() + (Fix)2.4) safe = p;
            }

            // The victim arrives with an upward velocity of 6.
            VfxHelper.TeleportSlime(victim, safe, new Vec2(Fix.Zero, (Fix)6), Vec2.zero);
            ModAssets.PlaySound(ModAssets.SfxMandomRewind, new Vector3((float)safe.x, (float)safe.y, 0), 0.9f);
            return true;
        }

        /// <summary>NotifyFinalKill — убийство реально произошло.</summary>
        public void NotifyFinalKill(int victimId, int killerId)
        {
            // Awards the achievement to a killer who finishes off a victim that an earlier save
            // took away from that same killer. The save record persists until cleanup.
            if (!IsActive || killerId < 0 || killerId == victimId) return;
            if (_savedFromKiller.TryGetValue(victimId, out int originalKiller) && originalKiller == killerId)
                ModAchievements.TryUnlockForPlayer(killerId, "timeglitch_dejavu");
        }

        /// <summary>
        /// No work is done here; all state is reset in OnCleanup.
        /// </summary>
        public void OnRoundEnd(SpecialRoundContext ctx) { }

        public void OnCleanup()
        {
            // Bodies are released before the list and flags are cleared, so frozen bodies get
            // their gravity back.
            UnfreezeAllBodies();
            IsActive = false;
            _history.Clear();
            _usedChronoSave.Clear();
            _savedFromKiller.Clear();
            _chronoGrace.Clear();
            _freezeRemaining = Fix.Zero;
            _cdResetRemaining = Fix.Zero;
            TimeGlitchHud.EnsureInstance().Hide();
        }

        // --- State ---
        private DeterministicRng _rng;
        /// <summary>
        /// _nextGlitchTimer, _snapAccum, _glitchesSurvived and _warnPlayed are not reset in
        /// OnCleanup; OnRoundStart sets them.
        /// </summary>
        private Fix _nextGlitchTimer;
        private Fix _snapAccum;
        private Fix _freezeRemaining;
        private Fix _cdResetRemaining;
        private int _glitchesSurvived;
        private bool _warnPlayed;

        /// <summary>
        /// Per player id, snapshots are kept oldest first, so Peek returns the rewind target.
        /// </summary>
        private readonly Dictionary<int, Queue<Snap>> _history = new Dictionary<int, Queue<Snap>>();
        private readonly HashSet<int> _usedChronoSave = new HashSet<int>();
        private readonly Dictionary<int, int> _savedFromKiller = new Dictionary<int, int>();
        /// <summary>
        /// Remaining grace time per player id; while an entry exists, kills on that player are
        /// cancelled.
        /// </summary>
        private readonly Dictionary<int, Fix> _chronoGrace = new Dictionary<int, Fix>();
        private readonly List<FrozenBodyBackup> _frozenBodies = new List<FrozenBodyBackup>(16);

        private struct Snap { public Vec2 Pos; public Vec2 Vel; }
    }

    [HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
    internal static class Patch_TimeGlitch_Kill
    {
        /// <summary>
        /// Higher priority makes this prefix run before prefixes of normal priority on killPlayer.
        /// </summary>
        [HarmonyPriority(Priority.HigherThanNormal)]
        [HarmonyPrefix]
        private static bool PreKill(PlayerCollision __instance, int killerId, ref bool __result)
        {
            if (ModeTimeGlitch.Instance != null)
            {
                if (ModeTimeGlitch.Instance.TryChronoSave(__instance, killerId))
                {
                    // Setting the result to false and skipping the original makes killPlayer
                    // report that no kill happened.
                    __result = false;
                    return false; // hit не произошёл — killPlayer не вызываем
                }
            }
            return true;
        }

        [HarmonyPostfix]
        private static void PostKill(PlayerCollision __instance, int killerId, bool __result)
        {
            // Harmony runs postfixes even when a prefix skipped the original, so the false result
            // set by PreKill is what keeps a cancelled kill from counting.
            if (__result && __instance != null)
                ModeTimeGlitch.Instance?.NotifyFinalKill(__instance.GetPlayerId(), killerId);
        }
    }
}
