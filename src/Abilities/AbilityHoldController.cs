/*
 * Runs hold-to-charge abilities on top of the game's per-slot ability cooldown timers. BeginHold
 * records a HoldSession per caster, sets the ability's runtime cooldown to a lock value and zeroes
 * its slot timer. Each simulation tick, a postfix on Updater.TickSimulation calls UpdateSim, which
 * settles release latches first and then advances sessions. Advancing a session calls OnTick, and
 * when the button is let go or the maximum duration is reached it calls OnRelease, whose decision
 * either consumes cooldown or restores it. A latch keeps the slot locked while the button stays
 * down after a cancel and applies the target cooldown once the button is up. Sessions and latches
 * live in one shared instance, kept sorted by caster id, and are cleared on level load or game
 * end.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// OnRelease returns this value. With ConsumeCooldown the duration becomes the runtime cooldown
    /// and the slot timer is zeroed; otherwise cooldown is restored as in a cancel. A
    /// CooldownDuration of zero or less falls back to the session's BaseCooldown in UpdateSessions.
    /// </summary>
    public struct HoldReleaseDecision
    {
        /// <summary>true => consume cooldown; false => cancel cast.</summary>
        public bool ConsumeCooldown;
        /// <summary>Cooldown duration for the consume path or the cancel path.</summary>
        public Fix CooldownDuration;
        public static HoldReleaseDecision Consume(Fix fullCooldown)
        {
            return new HoldReleaseDecision { ConsumeCooldown = true, CooldownDuration = fullCooldown };
        }
        public static HoldReleaseDecision Cancel(Fix baseCooldown)
        {
            return new HoldReleaseDecision { ConsumeCooldown = false, CooldownDuration = baseCooldown };
        }
    }

    /// <summary>
    /// Per-caster state for one active hold. Elapsed accumulates the per-player dt, AimDir is
    /// refreshed from the player's aim each tick, and UserData is opaque storage passed back to the
    /// three callbacks.
    /// </summary>
    public sealed class HoldSession
    {
        public int CasterId;
        public int ButtonIndex;
        public int SlotIndex;
        public CustomInstantAbility Ability;
        public Fix BaseCooldown;
        /// <summary>
        /// Zero or less means no time limit, so the hold ends only when the button is let go.
        /// </summary>
        public Fix MaxHoldDuration;
        public Fix Elapsed;
        public Vec2 AimDir;
        public bool IsLocalCaster;
        public object UserData;
        public Action<HoldSession, SlimeController, Player, Fix> OnTick;
        public Func<HoldSession, SlimeController, Player, bool, HoldReleaseDecision> OnRelease;
        public Action<HoldSession> OnAbort;
    }

    /// <summary>
    /// Reusable hold/charge cooldown lifecycle. While a hold is active the ability cooldown is locked
    /// and its slot timer kept at zero; release decides whether cooldown is consumed or restored.
    /// </summary>
    public sealed class AbilityHoldController
    {
        public static AbilityHoldController Instance { get; private set; }

        /// <summary>
        /// The PreLevelLoad patch calls this, so Instance exists before ticks arrive. Until then,
        /// PostTick's null check turns ticks into no-ops.
        /// </summary>
        public static AbilityHoldController EnsureInstance()
        {
            if (Instance == null) Instance = new AbilityHoldController();
            return Instance;
        }

        /// <summary>
        /// Checks sessions only, not latches; a caster whose slot is merely latched reports false
        /// here but true from IsSlotLatched.
        /// </summary>
        public static bool IsPlayerHolding(int playerId)
        {
            if (Instance == null) return false;
            for (int i = 0; i < Instance._sessions.Count; i++)
                if (Instance._sessions[i].CasterId == playerId) return true;
            return false;
        }

        public static bool IsSlotLatched(int playerId, int buttonIndex)
        {
            if (Instance == null) return false;
            for (int i = 0; i < Instance._latches.Count; i++)
            {
                var l = Instance._latches[i];
                if (l.CasterId == playerId && l.ButtonIndex == buttonIndex) return true;
            }
            return false;
        }

        /// <summary>
        /// Each session's OnAbort runs with exceptions swallowed, so one failing callback does not
        /// stop the rest. Latches are dropped without restoring any cooldown.
        /// </summary>
        public void ResetRound()
        {
            for (int i = 0; i < _sessions.Count; i++)
            {
                try { _sessions[i].OnAbort?.Invoke(_sessions[i]); } catch { }
            }
            _sessions.Clear();
            _latches.Clear();
        }

        /// <summary>
        /// Begin a hold/charge session. Returns null when the ability is missing, the caster is already
        /// holding, or the slime or player is invalid. Locks the ability cooldown and zeroes its slot timer on begin.
        /// </summary>
        public HoldSession BeginHold(
            PlayerInfo info,
            CustomInstantAbility ability,
            Fix baseCooldown,
            Fix maxHoldDuration,
            object userData,
            Action<HoldSession, SlimeController, Player, Fix> onTick,
            Func<HoldSession, SlimeController, Player, bool, HoldReleaseDecision> onRelease,
            Action<HoldSession> onAbort)
        {
            if (ability == null) return null;
            int casterId = info.playerId;

            // Only one session per caster. A second BeginHold from the same caster returns null
            // before any cooldown is touched.
            for (int i = 0; i < _sessions.Count; i++)
            {
                if (_sessions[i].CasterId == casterId) return null;
            }

            var slime = VfxHelper.FindSlimeByPlayerId(casterId);
            var player = PlayerHandler.Get()?.GetPlayer(casterId);
            if (!VfxHelper.IsSlimeValidAndAlive(slime) || player == null) return null;

            // If the ability is not in the slime's ability list, the button index is used as the
            // slot.
            int slot = FindSlotIndex(slime, ability, info.AbilityButtonUsedIndex012);
            Vec2 aim = VfxHelper.GetSafeAimVector(player, info);

            // The lock is applied at begin, and UpdateSessions re-applies it every tick while the
            // hold lasts.
            ability.SetRuntimeCooldown(HoldLockCooldown);
            SetSlotTimer(slime, slot, Fix.Zero);

            var session = new HoldSession
            {
                CasterId = casterId,
                ButtonIndex = info.AbilityButtonUsedIndex012,
                SlotIndex = slot,
                Ability = ability,
                BaseCooldown = baseCooldown,
                MaxHoldDuration = maxHoldDuration,
                Elapsed = Fix.Zero,
                AimDir = aim,
                IsLocalCaster = DimensionIsolation.IsPlayerLocalReliable(casterId),
                UserData = userData,
                OnTick = onTick,
                OnRelease = onRelease,
                OnAbort = onAbort
            };
            _sessions.Add(session);
            // Sorting by caster id makes UpdateSessions' processing order independent of the order
            // in which holds began.
            _sessions.Sort((a, b) => a.CasterId.CompareTo(b.CasterId));
            return session;
        }

        /// <summary>
        /// Cancel the caster's hold and call OnAbort. When restoreReady is true the slot timer is set
        /// to BaseCooldown, otherwise to zero.
        /// </summary>
        public void CancelHoldForPlayer(int casterId, bool restoreReady)
        {
            // Handles at most one session for the caster, because both the latch path and the
            // restore path leave the loop. OnAbort runs after removal, so the callback already
            // sees the caster as not holding.
            for (int i = _sessions.Count - 1; i >= 0; i--)
            {
                var s = _sessions[i];
                if (s.CasterId != casterId) continue;
                _sessions.RemoveAt(i);
                try { s.OnAbort?.Invoke(s); } catch { }

                // Button still held: release owns cooldown when the player lifts.
                var sc = VfxHelper.FindSlimeByPlayerId(casterId);
                var p = PlayerHandler.Get()?.GetPlayer(casterId);
                // The latch receives restoreReady unchanged, and the ability stays locked until
                // the button comes up.
                if (p != null && p.AbilityButtonIsDown(s.ButtonIndex))
                {
                    AddReleaseLatch(s.CasterId, s.ButtonIndex, s.SlotIndex, s.Ability, s.BaseCooldown, restoreReady);
                    return;
                }

                // If the slime cannot be found, only the runtime cooldown is restored and the slot
                // timer is left as it was.
                if (s.Ability != null) s.Ability.SetRuntimeCooldown(s.BaseCooldown);
                if (sc != null) SetSlotTimer(sc, s.SlotIndex, restoreReady ? s.BaseCooldown : Fix.Zero);
                break;
            }
        }

        /// <summary>
        /// Lock the ability until its button is released, then restore baseCooldown without consuming cooldown.
        /// </summary>
        public void CancelWithoutCooldown(PlayerInfo info, CustomInstantAbility ability, Fix baseCooldown)
        {
            // Does not check for or end an existing session; it only locks and latches. Because
            // restoreReady is true, both the runtime cooldown and the slot timer become
            // baseCooldown on release.
            if (ability == null) return;
            var slime = VfxHelper.FindSlimeByPlayerId(info.playerId);
            if (slime == null) return;
            int slot = FindSlotIndex(slime, ability, info.AbilityButtonUsedIndex012);

            ability.SetRuntimeCooldown(HoldLockCooldown);
            SetSlotTimer(slime, slot, Fix.Zero);
            AddReleaseLatch(info.playerId, info.AbilityButtonUsedIndex012, slot, ability, baseCooldown, true);
        }

        /// <summary>
        /// Release latches are applied before sessions advance. Dead or missing slimes abort
        /// their session with OnAbort.
        /// </summary>
        public void UpdateSim(Fix rawDt)
        {
            // When the game has ended, the reset runs OnAbort for every live session and discards
            // latches, and no tick work is done.
            if (GameSessionHandler.HasGameEnded())
            {
                if (_sessions.Count > 0 || _latches.Count > 0) ResetRound();
                return;
            }
            // A tick with no positive time leaves both latches and sessions untouched.
            if (rawDt <= Fix.Zero) return;

            // Latches go first, so a latch added by UpdateSessions in this tick is first checked
            // on the next tick.
            UpdateLatches();
            UpdateSessions(rawDt);
        }

        private void UpdateLatches()
        {
            // Iterating backwards lets RemoveAt drop the current entry without skipping the next
            // one.
            for (int i = _latches.Count - 1; i >= 0; i--)
            {
                var l = _latches[i];
                var sc = VfxHelper.FindSlimeByPlayerId(l.CasterId);
                var p = PlayerHandler.Get()?.GetPlayer(l.CasterId);
                // A latch whose caster is dead or missing is discarded with no cooldown restored.
                if (!VfxHelper.IsSlimeValidAndAlive(sc) || p == null)
                {
                    _latches.RemoveAt(i);
                    continue;
                }

                // While the button is down, the lock and a zero slot timer are re-applied every
                // tick.
                if (p.AbilityButtonIsDown(l.ButtonIndex))
                {
                    if (l.Ability != null) l.Ability.SetRuntimeCooldown(HoldLockCooldown);
                    SetSlotTimer(sc, l.SlotIndex, Fix.Zero);
                    continue;
                }

                if (l.Ability != null) l.Ability.SetRuntimeCooldown(l.TargetCooldown);
                // Without RestoreReadyOnRelease, the slot timer keeps the zero written while the
                // slot was locked.
                if (l.RestoreReadyOnRelease) SetSlotTimer(sc, l.SlotIndex, l.TargetCooldown);
                _latches.RemoveAt(i);
            }
        }

        private void UpdateSessions(Fix rawDt)
        {
            for (int i = _sessions.Count - 1; i >= 0; i--)
            {
                var s = _sessions[i];
                // During ZaWarudo, any session not owned by its caster gets zero dt and is skipped
                // completely. That session is not re-locked, does not age and is not checked for
                // release.
                Fix dt = GetPlayerDt(s.CasterId, rawDt);
                if (dt <= Fix.Zero) continue;

                var sc = VfxHelper.FindSlimeByPlayerId(s.CasterId);
                var p = PlayerHandler.Get()?.GetPlayer(s.CasterId);
                // A caster who died or whose body is gone loses the session through OnAbort, and
                // no release decision is made.
                if (!VfxHelper.IsSlimeValidAndAlive(sc) || p == null || sc.body == null)
                {
                    _sessions.RemoveAt(i);
                    try { s.OnAbort?.Invoke(s); } catch { }
                    continue;
                }

                if (s.Ability != null) s.Ability.SetRuntimeCooldown(HoldLockCooldown);
                SetSlotTimer(sc, s.SlotIndex, Fix.Zero);
                s.Elapsed += dt;

                Vec2 cursorAim = p.AimVector();
                // A squared length of 0.01 means a length of 0.1. Shorter aim input keeps the
                // previous direction instead of normalising near-zero noise.
                if (Vec2.SqrMagnitude(cursorAim) > (Fix)0.01) s.AimDir = Vec2.NormalizedSafe(cursorAim);

                try { s.OnTick?.Invoke(s, sc, p, dt); } catch { }

                // OnTick may end the session itself, for example through CancelHoldForPlayer. In
                // that case the release check is skipped.
                if (!_sessions.Contains(s)) continue;

                bool heldNow = p.AbilityButtonIsDown(s.ButtonIndex);
                // Example: with MaxHoldDuration 2 and dt 0.5, Elapsed reaches 2 on the fourth tick
                // and the hold ends even though the button is held. OnRelease then receives false
                // as its fourth argument.
                bool maxReached = s.MaxHoldDuration > Fix.Zero && s.Elapsed >= s.MaxHoldDuration;
                if (!heldNow || maxReached)
                {
                    _sessions.Remove(s);
                    // Cancel is the default when there is no OnRelease callback or when it throws.
                    HoldReleaseDecision decision = HoldReleaseDecision.Cancel(s.BaseCooldown);
                    if (s.OnRelease != null)
                    {
                        try { decision = s.OnRelease(s, sc, p, !heldNow); }
                        catch { decision = HoldReleaseDecision.Cancel(s.BaseCooldown); }
                    }

                    Fix duration = decision.CooldownDuration > Fix.Zero ? decision.CooldownDuration : s.BaseCooldown;
                    if (decision.ConsumeCooldown)
                    {
                        if (s.Ability != null) s.Ability.SetRuntimeCooldown(duration);
                        SetSlotTimer(sc, s.SlotIndex, Fix.Zero);
                    }
                    else if (heldNow)
                    {
                        // The hold ended by time limit while the button is still down, so the
                        // latch restores the cooldown only after the button is let go.
                        AddReleaseLatch(s.CasterId, s.ButtonIndex, s.SlotIndex, s.Ability, duration, true);
                    }
                    else
                    {
                        // Canceled after release, so the slot timer is set straight to the
                        // cooldown duration.
                        if (s.Ability != null) s.Ability.SetRuntimeCooldown(duration);
                        SetSlotTimer(sc, s.SlotIndex, duration);
                    }
                }
            }
        }

        private void AddReleaseLatch(int casterId, int buttonIndex, int slotIndex, CustomInstantAbility ab, Fix targetCd, bool restoreReady)
        {
            // There is one latch per caster and button. Re-latching updates only the target
            // cooldown and the restore flag and keeps the first slot and ability.
            for (int i = 0; i < _latches.Count; i++)
            {
                if (_latches[i].CasterId == casterId && _latches[i].ButtonIndex == buttonIndex)
                {
                    _latches[i].TargetCooldown = targetCd;
                    _latches[i].RestoreReadyOnRelease = restoreReady;
                    return;
                }
            }
            _latches.Add(new ReleaseLatch
            {
                CasterId = casterId,
                ButtonIndex = buttonIndex,
                SlotIndex = slotIndex,
                Ability = ab,
                TargetCooldown = targetCd,
                RestoreReadyOnRelease = restoreReady
            });
            _latches.Sort((a, b) => a.CasterId.CompareTo(b.CasterId));
        }

        /// <summary>
        /// Only the ZaWarudo caster keeps time while the effect is active; every other player gets
        /// zero.
        /// </summary>
        private static Fix GetPlayerDt(int playerId, Fix rawDt)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsZaWarudoActive
                && AnimePackManager.Instance.ZaWarudoCasterId != playerId) return Fix.Zero;
            return rawDt;
        }

        // ---- Slime internal timer access ----
        private static readonly FieldInfo SlimeAbilitiesField =
            AccessTools.Field(typeof(SlimeController), "abilities");
        private static readonly FieldInfo SlimeCooldownTimersField =
            AccessTools.Field(typeof(SlimeController), "abilityCooldownTimers");
        /// <summary>
        /// Runtime cooldown applied to an ability while it is locked by a hold or a latch.
        /// </summary>
        private static readonly Fix HoldLockCooldown = (Fix)999.0;

        /// <summary>
        /// Reads the slime's private ability list by reflection and compares entries by reference.
        /// It returns fallback when the field is missing, the list is absent or the ability is not
        /// in it.
        /// </summary>
        public static int FindSlotIndex(SlimeController sc, AbilityMonoBehaviour targetAbility, int fallback)
        {
            if (sc != null && targetAbility != null && SlimeAbilitiesField != null)
            {
                var list = SlimeAbilitiesField.GetValue(sc) as List<AbilityMonoBehaviour>;
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                        if (object.ReferenceEquals(list[i], targetAbility)) return i;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Writes straight into the slime's private cooldown timer array. It does nothing for a
        /// null slime, a negative or out-of-range slot, or a missing field.
        /// </summary>
        public static void SetSlotTimer(SlimeController sc, int slotIndex, Fix value)
        {
            if (sc == null || slotIndex < 0) return;
            var arr = SlimeCooldownTimersField?.GetValue(sc) as Fix[];
            if (arr != null && slotIndex < arr.Length) arr[slotIndex] = value;
        }

        private readonly List<HoldSession> _sessions = new List<HoldSession>(8);
        private readonly List<ReleaseLatch> _latches = new List<ReleaseLatch>(8);

        private sealed class ReleaseLatch
        {
            public int CasterId;
            public int ButtonIndex;
            public int SlotIndex;
            public CustomInstantAbility Ability;
            public Fix TargetCooldown;
            public bool RestoreReadyOnRelease;
        }
    }

    /// <summary>
    /// The prefix clears all holds before each level loads. The postfix advances holds after the
    /// game's own tick, using the same deltaTime.
    /// </summary>
    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_AbilityHoldController_Updater
    {
        [HarmonyPatch("PreLevelLoad")]
        [HarmonyPrefix]
        private static void PreLevelLoad()
        {
            AbilityHoldController.EnsureInstance().ResetRound();
        }

        [HarmonyPatch("TickSimulation")]
        [HarmonyPostfix]
        private static void PostTick(Fix deltaTime)
        {
            AbilityHoldController.Instance?.UpdateSim(deltaTime);
        }
    }
}
