/*
 * Runs a timed, per-player speed-up on top of the game's fixed-step simulation, driven by a
 * Harmony postfix on each simulation tick. Casting captures the slime's movement stats, and each
 * tick UpdateSim ages every cast, rescales those stats, advances the caster's ability cooldown
 * timers and pushes fast non-player bodies further along their velocity unless a raycast finds an
 * obstacle. Every exit (timeout, death, game end, overtime, level load) restores the captured
 * stats and stops the per-caster sound. Vanilla TimeStop objects are tracked from SetPlayerId to
 * End and force-ended after a fixed time while a cast is active, and Za Warudo durations are
 * halved. A synthesized clip stands in when the accelerate sound asset is absent.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using BoplAnimePack.SpecialRounds;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Per-cast state is keyed by player id, so each player has at most one running cast.
    /// </summary>
    public sealed class MadeInHeavenManager
    {
        public static MadeInHeavenManager Instance { get; private set; }
        public bool IsAnyAccelerated => _active.Count > 0;
        /// <summary>
        /// Instance stays null until the first EnsureInstance call, which the Harmony patches make
        /// on every tick and level load.
        /// </summary>
        public static MadeInHeavenManager EnsureInstance() { if (Instance == null) Instance = new MadeInHeavenManager(); return Instance; }

        /// <summary>
        /// Called whenever a time stop is countered, by the Za Warudo prefix or by the forced end
        /// of a vanilla TimeStop, so every player with a running cast gets the achievement.
        /// </summary>
        public void UnlockCounterAchievementForActiveCasters()
        {
            foreach (var kv in _active)
                ModAchievements.TryUnlockForPlayer(kv.Key, "od_made_in_heaven");
        }

        /// <summary>
        /// Physics are restored before the dictionary is cleared, so no slime keeps scaled stats.
        /// Clearing the body cache forces a fresh scene scan on the next projectile pass.
        /// </summary>
        public void ResetRound()
        {
            _cachedWorldBodies = null;
            _bodyScanTick = 0;
            foreach (var kv in _active)
            {
                RestorePhysics(kv.Value);
                ModAssets.StopManagedSound($"mih_{kv.Key}");
            }
            _active.Clear();
            _vanillaTimeStops.Clear();
            MadeInHeavenVfx.ForceClearAll();
        }
        public void ForceEndAll() => ResetRound();

        /// <summary>
        /// Duplicates are ignored, so a repeated SetPlayerId call does not restart an existing
        /// timer at zero.
        /// </summary>
        public void RegisterVanillaTimeStop(TimeStop ts)
        {
            if (ts != null && !_vanillaTimeStops.ContainsKey(ts))
                _vanillaTimeStops[ts] = Fix.Zero;
        }

        /// <summary>
        /// Also runs through the End postfix when UpdateSim itself ends the stop; by then the entry
        /// is already gone and Remove does nothing.
        /// </summary>
        public void UnregisterVanillaTimeStop(TimeStop ts)
        {
            if (ts != null) _vanillaTimeStops.Remove(ts);
        }

        /// <summary>
        /// Ignored during overtime, for a player whose cast is still running (no stacking or
        /// duration refresh), and for a missing or dead slime. Each cast lasts 7.5 simulated
        /// seconds.
        /// </summary>
        public void CastMadeInHeaven(PlayerInfo info)
        {
            if (OvertimeManager.IsOvertimeActive) return;
            int casterId = info.playerId;
            if (_active.ContainsKey(casterId)) return;

            SlimeController sc = VfxHelper.FindSlimeByPlayerId(casterId);
            if (!VfxHelper.IsSlimeValidAndAlive(sc)) return;

            var st = new MadeInHeavenState { CasterId = casterId, Elapsed = Fix.Zero, Duration = (Fix)7.5 };
            // If the slime has no PlayerPhysics, StatsCaptured stays false and the stat scaling is
            // skipped, but the cooldown and projectile effects still run.
            CapturePhysics(sc, st);
            _active[casterId] = st;

            Vec2 pos = VfxHelper.GetSlimePosition(sc);
            MadeInHeavenVfx.EnsureInstance().TriggerCastBurst(casterId, pos);
            ModAssets.PlayManagedSound($"mih_{casterId}", MadeInHeavenAudio.AccelerateClip, 0.88f, false);
        }

        /// <summary>
        /// Order per tick: shutdown checks, vanilla TimeStop timers, per-caster updates, then world
        /// bodies and VFX.
        /// </summary>
        public void UpdateSim(Fix dt)
        {
            if (GameSessionHandler.HasGameEnded())
            {
                if (_active.Count > 0) ResetRound();
                return;
            }
            // A zero or negative step returns before any timer ages.
            if (dt <= Fix.Zero) return;

            if (OvertimeManager.IsOvertimeActive)
            {
                if (_active.Count > 0) ResetRound();
                return;
            }

            // Vanilla TimeStops
            if (_vanillaTimeStops.Count > 0)
            {
                // Keys are copied because entries are removed inside the loop.
                var tsKeys = new List<TimeStop>(_vanillaTimeStops.Keys);
                for (int i = 0; i < tsKeys.Count; i++)
                {
                    TimeStop ts = tsKeys[i];
                    if (ts == null || ts.IsDestroyed || !ts.gameObject.activeInHierarchy)
                    {
                        _vanillaTimeStops.Remove(ts);
                        continue;
                    }
                    // A TimeStop's timer only advances while some cast is active. A stop
                    // registered before any cast waits at zero until one begins.
                    if (_active.Count > 0)
                    {
                        Fix elapsed = _vanillaTimeStops[ts] + dt;
                        _vanillaTimeStops[ts] = elapsed;
                        // At dt = 1/60 this is reached after about 99 ticks. The entry is removed
                        // first, so the End postfix finds nothing, and any exception from End is
                        // swallowed.
                        if (elapsed >= (Fix)1.65)
                        {
                            _vanillaTimeStops.Remove(ts);
                            try { ts.End(); } catch { }
                            UnlockCounterAchievementForActiveCasters();
                        }
                    }
                }
            }

            if (_active.Count == 0)
            {
                MadeInHeavenVfx.EnsureInstance().SyncState(false, 0f, null);
                return;
            }

            Fix maxProgress01 = Fix.Zero;
            _casterIdBuf.Clear();

            // Copied for the same reason: expired casts are removed mid-loop.
            var keys = new List<int>(_active.Keys);
            for (int k = 0; k < keys.Count; k++)
            {
                int id = keys[k];
                MadeInHeavenState st = _active[id];
                SlimeController sc = VfxHelper.FindSlimeByPlayerId(id);

                st.Elapsed += dt;
                // Elapsed is advanced before the check, so on its final tick an expiring cast
                // applies no effects.
                if (!VfxHelper.IsSlimeValidAndAlive(sc) || st.Elapsed >= st.Duration)
                {
                    RestorePhysics(st);
                    ModAssets.StopManagedSound($"mih_{id}");
                    _active.Remove(id);
                    continue;
                }

                // Example: 3.75 elapsed of 7.5 gives 0.5.
                Fix progress01 = Fix.Clamp01(st.Elapsed / st.Duration);
                if (progress01 > maxProgress01) maxProgress01 = progress01;
                _casterIdBuf.Add(id);

                // At progress 0.5 the multiplier is 1.825. It is always applied to the captured
                // originals, so it does not compound from tick to tick.
                Fix physicsMul = Fix.Lerp((Fix)1.35, (Fix)2.3, progress01);
                ApplyPhysicsSpeed(st, physicsMul);

                // While the caster is holding an ability, its cooldown timers are left alone.
                if (!AbilityHoldController.IsPlayerHolding(id))
                {
                    var timers = SlimeCooldownTimersField?.GetValue(sc) as Fix[];
                    var abilities = SlimeAbilitiesField?.GetValue(sc) as List<AbilityMonoBehaviour>;
                    if (timers != null)
                    {
                        // Each qualifying timer gains dt times a factor rising from 0.75 to 1.65.
                        // At progress 0.5 and dt 1/60, that adds 1.2/60 = 0.02 per tick.
                        Fix extraDec = dt * Fix.Lerp((Fix)0.75, (Fix)1.65, progress01);
                        // n is the shorter of the two lengths, so abilities[i] stays in range.
                        int n = abilities != null ? Math.Min(timers.Length, abilities.Count) : timers.Length;
                        for (int i = 0; i < n; i++)
                        {
                            // The slot holding this ability and latched slots are skipped. Only
                            // timers strictly between 0 and 90 are changed.
                            if (abilities != null && abilities[i] is MadeInHeavenAbility) continue;
                            if (AbilityHoldController.IsSlotLatched(id, i)) continue;
                            if (timers[i] > Fix.Zero && timers[i] < (Fix)90) timers[i] += extraDec;
                        }
                    }
                }
            }

            // All casts may have expired this tick. maxProgress01 is the highest progress among
            // the surviving casters.
            if (_active.Count > 0)
            {
                AccelerateWorldProjectiles(dt, maxProgress01);
                MadeInHeavenVfx.EnsureInstance().SyncState(true, (float)maxProgress01, _casterIdBuf);
            }
            else
            {
                MadeInHeavenVfx.EnsureInstance().SyncState(false, 0f, null);
            }
        }

        /// <summary>
        /// Example: at progress 0 with dt 1/60, worldMul is 0.35/60, so a body moving at 6 is moved
        /// an extra 0.035 this tick.
        /// </summary>
        private static void AccelerateWorldProjectiles(Fix dt, Fix progress01)
        {
            Fix worldMul = dt * Fix.Lerp((Fix)0.35, (Fix)0.95, progress01);
            if (worldMul <= Fix.Zero) return;
            DetPhysics phys = DetPhysics.Get();

            _bodyScanTick++;
            // The scene is rescanned after a reset and on ticks 1, 6, 11 and so on. In between,
            // cached bodies are rechecked for destruction and deactivation.
            if (_cachedWorldBodies == null || _bodyScanTick % 5 == 1)
            {
                _cachedWorldBodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
            }
            if (_cachedWorldBodies == null) return;

            for (int i = 0; i < _cachedWorldBodies.Length; i++)
            {
                BoplBody body = _cachedWorldBodies[i];
                if (body == null || body.IsDestroyed || !body.gameObject.activeInHierarchy) continue;
                // Player slimes, rounded-rectangle platforms and smoke are never pushed.
                if (body.GetComponent<PlayerBody>() != null || body.GetComponent<SlimeController>() != null) continue;
                if (body.GetComponent<StickyRoundedRectangle>() != null || body.GetComponent<DPhysicsRoundedRect>() != null) continue;
                if (body.GetComponent<FlammableSmoke>() != null) continue;

                FixTransform ft = body.GetFixTransform();
                if (ft == null || ft.IsDestroyed) continue;

                Vec2 v = VfxHelper.GetObjectVelocity(body.gameObject);
                Fix speed = Vec2.Magnitude(v);
                // Bodies slower than 2.2 are left alone, which also keeps the division below away
                // from tiny speeds.
                if (speed < (Fix)2.2) continue;

                Vec2 dir = v / speed;
                Vec2 disp = v * worldMul;
                Fix dispMag = Vec2.Magnitude(disp);

                if (phys != null)
                {
                    // The ray covers the step length plus a 0.45 margin. Any hit skips that body
                    // for this tick only.
                    var hit = phys.RaycastToClosestRoundedRect(ft.position, dir, dispMag + (Fix)0.45);
                    if (hit.HitSomething()) continue; // wall obstructs — abort phase-through flight
                }

                ft.position = ft.position + disp;
            }
        }

        /// <summary>
        /// Reads three private PlayerPhysics fields. If any read throws, StatsCaptured stays false
        /// and the stats are never scaled or restored.
        /// </summary>
        private static void CapturePhysics(SlimeController sc, MadeInHeavenState st)
        {
            var phys = sc.GetComponent<PlayerPhysics>();
            if (phys == null) return;
            st.Phys = phys;
            try
            {
                if (PhysMaxSpeedField != null) st.OrigMaxSpeed = (Fix)PhysMaxSpeedField.GetValue(phys);
                if (PhysAccelField != null) st.OrigAccel = (Fix)PhysAccelField.GetValue(phys);
                if (PhysAirAccelField != null) st.OrigAirAccel = (Fix)PhysAirAccelField.GetValue(phys);
                st.StatsCaptured = true;
            }
            catch { }
        }

        /// <summary>
        /// Writes original × multiplier for each resolved field and swallows any reflection
        /// failure.
        /// </summary>
        private static void ApplyPhysicsSpeed(MadeInHeavenState st, Fix mul)
        {
            if (st == null || !st.StatsCaptured || st.Phys == null) return;
            try
            {
                if (PhysMaxSpeedField != null) PhysMaxSpeedField.SetValue(st.Phys, st.OrigMaxSpeed * mul);
                if (PhysAccelField != null) PhysAccelField.SetValue(st.Phys, st.OrigAccel * mul);
                if (PhysAirAccelField != null) PhysAirAccelField.SetValue(st.Phys, st.OrigAirAccel * mul);
            }
            catch { }
        }

        private static void RestorePhysics(MadeInHeavenState st)
        {
            if (st == null || !st.StatsCaptured || st.Phys == null) return;
            try
            {
                if (PhysMaxSpeedField != null) PhysMaxSpeedField.SetValue(st.Phys, st.OrigMaxSpeed);
                if (PhysAccelField != null) PhysAccelField.SetValue(st.Phys, st.OrigAccel);
                if (PhysAirAccelField != null) PhysAirAccelField.SetValue(st.Phys, st.OrigAirAccel);
            }
            catch { }
            // Cleared after restoring, so a second Restore call on the same state does nothing.
            st.StatsCaptured = false;
        }

        /// <summary>
        /// Resolved once when the type loads. A field that is not found yields null, and every use
        /// checks for it.
        /// </summary>
        private static readonly FieldInfo PhysMaxSpeedField = AccessTools.Field(typeof(PlayerPhysics), "maxSpeed");
        private static readonly FieldInfo PhysAccelField = AccessTools.Field(typeof(PlayerPhysics), "accel");
        private static readonly FieldInfo PhysAirAccelField = AccessTools.Field(typeof(PlayerPhysics), "airAccel");
        private static readonly FieldInfo SlimeAbilitiesField = AccessTools.Field(typeof(SlimeController), "abilities");
        private static readonly FieldInfo SlimeCooldownTimersField = AccessTools.Field(typeof(SlimeController), "abilityCooldownTimers");

        private readonly Dictionary<int, MadeInHeavenState> _active = new Dictionary<int, MadeInHeavenState>();
        private readonly Dictionary<TimeStop, Fix> _vanillaTimeStops = new Dictionary<TimeStop, Fix>();
        /// <summary>
        /// Reused each tick and handed to the VFX. It holds only the casters that survived the
        /// current tick.
        /// </summary>
        private readonly List<int> _casterIdBuf = new List<int>(4);

        /// <summary>
        /// Static and shared across all casters. ResetRound clears it.
        /// </summary>
        private static BoplBody[] _cachedWorldBodies;
        private static int _bodyScanTick;

        /// <summary>
        /// The Orig* values are meaningful only while StatsCaptured is true.
        /// </summary>
        private sealed class MadeInHeavenState
        {
            public int CasterId;
            public Fix Elapsed;
            public Fix Duration;
            public PlayerPhysics Phys;
            public Fix OrigMaxSpeed;
            public Fix OrigAccel;
            public Fix OrigAirAccel;
            public bool StatsCaptured;
        }
    }

    /// <summary>
    /// The prefix resets state before a new level loads. The postfix runs after each simulation
    /// step with that step's deltaTime.
    /// </summary>
    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_MadeInHeaven_Updater
    {
        [HarmonyPatch("PreLevelLoad")] [HarmonyPrefix]
        private static void PreLevelLoad() => MadeInHeavenManager.EnsureInstance().ResetRound();

        [HarmonyPatch("TickSimulation")] [HarmonyPostfix]
        private static void PostTick(Fix deltaTime) => MadeInHeavenManager.EnsureInstance().UpdateSim(deltaTime);
    }

    [HarmonyPatch(typeof(AnimePackManager), "ActivateZaWarudo")]
    internal static class Patch_MadeInHeaven_CounterZaWarudo
    {
        /// <summary>
        /// Halves the requested duration while any cast is active, then unlocks the counter
        /// achievement for the current casters.
        /// </summary>
        private static void Prefix(ref double durationSec)
        {
            if (MadeInHeavenManager.Instance != null && MadeInHeavenManager.Instance.IsAnyAccelerated)
                durationSec *= 0.5;
            MadeInHeavenManager.Instance.UnlockCounterAchievementForActiveCasters();
        }
    }

    [HarmonyPatch(typeof(TimeStop))]
    internal static class Patch_MadeInHeaven_CounterVanillaTimeStop
    {
        /// <summary>
        /// SetPlayerId serves as the moment a vanilla TimeStop starts being tracked.
        /// </summary>
        [HarmonyPatch("SetPlayerId")] [HarmonyPostfix]
        private static void PostStart(TimeStop __instance) => MadeInHeavenManager.EnsureInstance().RegisterVanillaTimeStop(__instance);

        [HarmonyPatch("End")] [HarmonyPostfix]
        private static void PostEnd(TimeStop __instance) => MadeInHeavenManager.EnsureInstance().UnregisterVanillaTimeStop(__instance);
    }

    internal static class MadeInHeavenAudio
    {
        private static AudioClip _fbAccel;
        /// <summary>
        /// Prefers the loaded asset. Otherwise the synthesized clip is built once and cached in
        /// _fbAccel.
        /// </summary>
        public static AudioClip AccelerateClip => ModAssets.SfxMihAccelerate != null ? ModAssets.SfxMihAccelerate : _fbAccel ?? (_fbAccel = BuildAccelerateSynth());

        private static AudioClip BuildAccelerateSynth()
        {
            // 7.6 seconds of mono audio at 44100 Hz gives 335160 samples.
            int length = Mathf.RoundToInt(44100 * 7.6f);
            float[] d = new float[length];
            double phase = 0;
            double lastTickIndex = -1;
            float tikPulse = 0f;
            float tikFreq = 1400f;
            for (int i = 0; i < length; i++)
            {
                float t = i / 44100f;
                float u = Mathf.Clamp01(t / 7.6f);
                // The tick rate rises quadratically from 2.5 to 30 per second. Each time the
                // accumulated phase crosses an integer, a new tick fires, alternating between 1680
                // Hz and 1240 Hz by parity.
                double speedN = 2.5 + 27.5 * (u * u);
                phase += speedN / 44100.0;
                double floorPhase = Math.Floor(phase);
                if (floorPhase > lastTickIndex)
                {
                    lastTickIndex = floorPhase;
                    tikPulse = 1f;
                    tikFreq = ((int)floorPhase) % 2 == 0 ? 1680f : 1240f;
                }
                // Each tick decays by a factor of 0.9925 per sample.
                tikPulse *= 0.9925f;
                float tick = Mathf.Sin(t * Mathf.PI * 2f * tikFreq) * tikPulse * 0.42f;

                // The pad's base frequency rises from 110 to 246 Hz, with overtones at ×1.5 and
                // ×2. Its level grows from 0.35 to 0.9 over the clip.
                float padFreq = Mathf.Lerp(110f, 246f, u * u);
                float pad = (Mathf.Sin(t * Mathf.PI * 2f * padFreq) * 0.24f
                    + Mathf.Sin(t * Mathf.PI * 2f * padFreq * 1.5f) * 0.16f
                    + Mathf.Sin(t * Mathf.PI * 2f * padFreq * 2f) * 0.12f) * (0.35f + 0.55f * u);

                // During the first 0.28 s, a tone sweeps from 520 to 180 Hz while fading out.
                float cast = t < 0.28f
                    ? Mathf.Sin(t * Mathf.PI * 2f * Mathf.Lerp(520f, 180f, t / 0.28f)) * (1f - t / 0.28f) * 0.55f
                    : 0f;
                // Fades in over 0.12 s and out over the last 10% of the clip, and the final mix is
                // clamped to ±0.95.
                float fadeIn = Mathf.Clamp01(t / 0.12f);
                float fadeOut = u > 0.9f ? Mathf.Clamp01((1f - u) / 0.1f) : 1f;
                d[i] = Mathf.Clamp((tick + pad + cast) * fadeIn * fadeOut * 0.85f, -0.95f, 0.95f);
            }
            var c = AudioClip.Create("BoplAnimePack_MIH_Accel_Synth", length, 1, 44100, false);
            c.SetData(d, 0);
            // HideAndDontSave keeps the runtime clip out of the hierarchy and scene saves, and
            // stops unused-asset unloading from freeing it.
            c.hideFlags = HideFlags.HideAndDontSave;
            return c;
        }
    }
}
