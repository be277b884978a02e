/*
 * Base for instant abilities in which each subclass supplies a fixed cooldown and a cast action.
 * EnterAbility routes to that cast at most once per simulation tick, and not while the player's
 * ability slot is latched. A negative _runtimeCooldown means no override, so GetCooldown falls
 * back to the subclass value. SetRuntimeCooldown and ClearRuntimeCooldown switch between the two
 * and push the result into the game's cooldown through SetCoolDown.
 */
using System;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    // Shared cooldown hook for all custom instant abilities
    public abstract class CustomInstantAbility : InstantAbility
    {
        protected abstract Fix GetCustomCooldown();
        protected abstract void OnAbilityCast(PlayerInfo info);

        /// <summary>
        /// Starts at -1, so a first entry on any non-negative tick is not taken as a repeat.
        /// </summary>
        private int _lastTriggerTick = -1;
        /// <summary>
        /// -1 marks no override; zero or any positive value replaces the subclass cooldown.
        /// </summary>
        private Fix _runtimeCooldown = (Fix)(-1.0);

        public void SetRuntimeCooldown(Fix cd)
        {
            _runtimeCooldown = cd;
            SetCoolDown(cd);
        }

        public void ClearRuntimeCooldown()
        {
            _runtimeCooldown = (Fix)(-1.0);
            SetCoolDown(GetCustomCooldown());
        }

        public void ConfigurePrefab()
        {
            _runtimeCooldown = (Fix)(-1.0);
            SetCoolDown(GetCustomCooldown());
            EffectOnEnter = null;
            AudioOnCast = string.Empty;
        }

        /// <summary>
        /// For example, after SetRuntimeCooldown(3) this returns 3, and after ClearRuntimeCooldown
        /// it returns the subclass value again.
        /// </summary>
        public override Fix GetCooldown()
        {
            if (_runtimeCooldown >= Fix.Zero)
            {
                return _runtimeCooldown;
            }

            return GetCustomCooldown();
        }

        public override void Init()
        {
            gameObject.hideFlags = HideFlags.None;
            _runtimeCooldown = (Fix)(-1.0);
            base.Init();
            SetCoolDown(GetCustomCooldown());
            EffectOnEnter = null;
            AudioOnCast = string.Empty;
        }

        public override void EnterAbility(PlayerInfo info, Action<AbilityExitInfo> onExitAbility)
        {
            gameObject.hideFlags = HideFlags.None;
            // Keep game-native cooldown wiring in sync from first frame.
            SetCoolDown(GetCooldown());
            base.EnterAbility(info, onExitAbility);

            // A second EnterAbility in the same simulation tick still runs the base entry but
            // returns here, so the cast fires once per tick.
            if (_lastTriggerTick == Updater.SimulationTicks)
            {
                return;
            }
            _lastTriggerTick = Updater.SimulationTicks;

            // A latched slot consumes this tick's trigger but skips the cast.
            if (AbilityHoldController.IsSlotLatched(info.playerId, info.AbilityButtonUsedIndex012))
            {
                return;
            }

            // Avoid triggering if manager not yet instantiated
            if (AnimePackManager.EnsureInstance() == null)
            {
                return;
            }

            OnAbilityCast(info);
        }
    }
}
