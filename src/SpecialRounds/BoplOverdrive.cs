/*
 * Runs two special round modes, Overdrive and Shadows, plus a screen-space HUD for each and a
 * Harmony postfix that reports ability casts to Overdrive. Each mode follows the same lifecycle:
 * OnRoundStart first calls OnCleanup to undo the previous round, and OnSimTick waits until all
 * players have spawned before doing one-time setup. OnRoundEnd grants achievements, and OnCleanup
 * restores player state and destroys the objects the mode created. Overdrive raises max speed and
 * cooldown regeneration, and grows the caster on each cast; the player then shrinks back after a
 * delay. Shadows darkens every player, adds white eyes and five wandering fake bots, and briefly
 * reveals players who cast.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BoplAnimePack.Abilities;
using BoplAnimePack.SpecialRounds;

namespace BoplAnimePack.SpecialRounds
{
    /// <summary>Overdrive: faster movement and cooldowns; each ability cast pushes the caster back and makes them bigger.</summary>
    public sealed class ModeOverdrive : ISpecialRoundMode
    {
        /// <summary>
        /// Set by the constructor, so the postfix reaches whichever instance was constructed last;
        /// it stays null until one exists.
        /// </summary>
        public static ModeOverdrive? Instance { get; private set; }
        public SpecialRoundType ModeType => SpecialRoundType.Overdrive;
        public bool IsActive { get; private set; }

        /// <summary>
        /// Makes the max-speed multiplier apply once per round instead of compounding on every
        /// tick.
        /// </summary>
        private bool _speedApplied;
        /// <summary>
        /// Holds each player's max speed from before the 1.25× boost, so OnCleanup can write it
        /// back. Only players alive when the boost ran get an entry.
        /// </summary>
        private readonly Dictionary<int, BoplFixedMath.Fix> _savedSpeeds = new Dictionary<int, BoplFixedMath.Fix>();
        /// <summary>
        /// Seconds left before a player starts shrinking. Every cast resets it to 4, so a player
        /// who keeps casting never shrinks.
        /// </summary>
        private readonly Dictionary<int, BoplFixedMath.Fix> _shrinkDelay = new Dictionary<int, BoplFixedMath.Fix>();
        /// <summary>
        /// Holds one aura per player id. It is created the first time that player reaches scale 2
        /// and is later only hidden or shown; OnCleanup destroys them all.
        /// </summary>
        private readonly Dictionary<int, GameObject> _titanAuras = new Dictionary<int, GameObject>();

        public ModeOverdrive() => Instance = this;

        public void OnRoundStart(SpecialRoundContext ctx)
        {
            // OnCleanup also sets IsActive to false, so it must run before IsActive is set to true
            // here.
            OnCleanup();
            IsActive = true;
            _speedApplied = false;
        }

        public void OnSimTick(SpecialRoundContext ctx, BoplFixedMath.Fix dt)
        {
            if (!IsActive) return;
            // The boost reads each alive slime's physics, so running it before everyone spawns
            // would skip late players.
            if (!_speedApplied && SpecialRoundHelpers.AreAllPlayersSpawned())
            {
                _speedApplied = true;
                ApplyBaseSpeedBoost();
            }

            var ph = PlayerHandler.Get();
            var slimes = VfxHelper.GetAliveSlimes();
            // -1 means no local player was seen this tick. Real scales are positive, so the check
            // after the loop hides the HUD in that case.
            float localScale = -1f;
            for (int i = 0; i < slimes.Count; i++)
            {
                var sc = slimes[i];
                if (sc == null) continue;
                int pid = sc.GetPlayerId();

                // Faster cooldown regeneration to support constant combat.
                SpecialRoundHelpers.BoostCooldowns(sc, dt * (BoplFixedMath.Fix)3.0);

                // Scale lives on the Player record, while the physics lives on the slime. Both
                // must be updated together, as UpdateScale does below.
                Player? p = ph?.GetPlayer(pid);
                if (p != null)
                {
                    // Slow shrink back to a normal size after abilities.
                    _shrinkDelay.TryGetValue(pid, out var delay);
                    // While the delay is still positive the player keeps their size. Once it runs
                    // out, the else branch shrinks them every tick.
                    if (delay > BoplFixedMath.Fix.Zero)
                    {
                        _shrinkDelay[pid] = delay - dt;
                    }
                    else if (p.Scale > BoplFixedMath.Fix.One && sc.playerPhysics != null)
                    {
                        // Shrinks by 0.18 per second of dt. From the cap of 2.15, reaching 1.0
                        // takes about 1.15 / 0.18 ≈ 6.4 seconds after the 4-second delay ends.
                        BoplFixedMath.Fix nextScale = p.Scale - (BoplFixedMath.Fix)0.18 * dt;
                        // Clamps the scale so it never goes below normal size.
                        if (nextScale < BoplFixedMath.Fix.One) nextScale = BoplFixedMath.Fix.One;
                        p.Scale = nextScale;
                        sc.playerPhysics.UpdateScale();
                    }

                    // 2.0 is the titan threshold, and OnRoundEnd and the HUD use the same value.
                    // Starting from 1.0 at 0.12 per cast, eight casts give 1.96 and nine give 2.08
                    // if no shrinking happens in between.
                    if (p.Scale >= (BoplFixedMath.Fix)2.0)
                    {
                        // The null test also catches an aura that Unity has destroyed, so a fresh
                        // aura is made in that case.
                        if (!_titanAuras.TryGetValue(pid, out var aura) || aura == null)
                        {
                            aura = VfxHelper.CreateCircleVisual("OverdriveTitanAura", VfxHelper.GetSlimePosition(sc), 4.4f, new Color(1f, 0.42f, 0.10f, 0.78f), 262, true, false).gameObject;
                            _titanAuras[pid] = aura;
                        }
                        aura.SetActive(true);
                        var spos = VfxHelper.GetSlimePosition(sc);
                        aura.transform.position = new Vector3((float)spos.x, (float)spos.y, -0.9f);
                        // The size pulses between 3.95 and 4.65. It is driven by Time.time rather
                        // than dt, so it is purely visual and not part of the simulation.
                        float pulse = 4.3f + 0.35f * Mathf.Sin(Time.time * 14f);
                        aura.transform.localScale = new Vector3(pulse, pulse, 1f);
                    }
                    else if (_titanAuras.TryGetValue(pid, out var oldAura) && oldAura != null)
                    {
                        oldAura.SetActive(false);
                    }

                    // Only the local player's scale feeds the HUD. If more than one player passes
                    // this check, the last one in the list wins.
                    if (DimensionIsolation.IsPlayerLocalReliable(pid)) localScale = (float)p.Scale;
                }
            }

            if (localScale > 0f)
                OverdriveHudUi.EnsureInstance().UpdateDisplay(localScale);
            else
                OverdriveHudUi.EnsureInstance().Hide();
        }

        private void ApplyBaseSpeedBoost()
        {
            // The field is read through reflection. Without it no boost is applied and nothing is
            // saved, so cleanup has nothing to restore.
            if (SpecialRoundHelpers.PhysicsMaxSpeedField == null) return;
            var slimes = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < slimes.Count; i++)
            {
                var sc = slimes[i];
                if (sc == null || sc.playerPhysics == null) continue;
                int pid = sc.GetPlayerId();
                // The speed is saved before it is scaled, so a max speed of 20 becomes 25 and
                // cleanup later writes 20 back.
                var cur = (BoplFixedMath.Fix)SpecialRoundHelpers.PhysicsMaxSpeedField.GetValue(sc.playerPhysics);
                _savedSpeeds[pid] = cur;
                SpecialRoundHelpers.PhysicsMaxSpeedField.SetValue(sc.playerPhysics, cur * (BoplFixedMath.Fix)1.25);
            }
        }

        /// <summary>
        /// Called from the EnterAbility postfix on every cast; it does nothing unless this mode is
        /// active.
        /// </summary>
        public void NotifyAbilityCast(SlimeController sc)
        {
            if (!IsActive || sc == null || sc.body == null) return;
            int pid = sc.GetPlayerId();
            Player? p = PlayerHandler.Get()?.GetPlayer(pid);
            if (p == null) return;

            Vec2 aim = p.AimVector();
            // If the aim is shorter than 0.1 (squared length 0.01), the recoil uses a fixed
            // rightward direction instead of normalizing a near-zero vector.
            Vec2 recoilDir = Vec2.SqrMagnitude(aim) > (BoplFixedMath.Fix)0.01 ? Vec2.NormalizedSafe(aim) : Vec2.right;

            // A grounded player is ungrounded first, then the impulse is added.
            if (sc.playerPhysics != null && sc.playerPhysics.IsGrounded())
            {
                sc.playerPhysics.UnGround(true, false);
            }
            // Subtracting pushes the caster 16 units opposite to where they aim, and the next line
            // adds a 3.5 upward lift.
            sc.body.externalVelocity -= recoilDir * (BoplFixedMath.Fix)16.0;
            sc.body.externalVelocity += new Vec2(BoplFixedMath.Fix.Zero, (BoplFixedMath.Fix)3.5);

            // Each cast adds 0.12 to the scale, capped at MaxOverdriveScale. For example, 2.10
            // would become 2.22 and is clamped to 2.15.
            var nextScale = p.Scale + (BoplFixedMath.Fix)0.12;
            if (nextScale > MaxOverdriveScale) nextScale = MaxOverdriveScale;
            p.Scale = nextScale;
            sc.playerPhysics?.UpdateScale();
            _shrinkDelay[pid] = (BoplFixedMath.Fix)4.0;
        }

        public void OnRoundEnd(SpecialRoundContext ctx)
        {
            // Achievements are granted only if this mode actually ran this round.
            if (!IsActive) return;
            var ph = PlayerHandler.Get();
            var slimes = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < slimes.Count; i++)
            {
                int pid = slimes[i].GetPlayerId();
                Player? p = ph?.GetPlayer(pid);
                // Only players still alive at round end with scale of at least 2 earn the titan
                // achievement.
                if (p != null && p.Scale >= (BoplFixedMath.Fix)2.0)
                    ModAchievements.TryUnlockForPlayer(pid, "overdrive_titan");
            }
        }

        public void OnCleanup()
        {
            IsActive = false;
            foreach (var kv in _savedSpeeds)
            {
                // Speeds are restored only for players who can still be found. Entries for players
                // who have no slime are dropped by the Clear below.
                var sc = VfxHelper.FindSlimeByPlayerId(kv.Key);
                if (sc != null && sc.playerPhysics != null)
                    SpecialRoundHelpers.PhysicsMaxSpeedField?.SetValue(sc.playerPhysics, kv.Value);
            }
            _savedSpeeds.Clear();
            _shrinkDelay.Clear();
            foreach (var kv in _titanAuras)
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            _titanAuras.Clear();
            // The HUD instance is created if needed just so it can be hidden. This keeps it from
            // staying visible after the round ends.
            OverdriveHudUi.EnsureInstance().Hide();
        }

        /// <summary>
        /// Caps a player's size at 2.15. The HUD's fill divisor of 1.15 equals this cap minus 1, so
        /// the bar is exactly full at the cap.
        /// </summary>
        private static readonly BoplFixedMath.Fix MaxOverdriveScale = (BoplFixedMath.Fix)2.15;
    }

    /// <summary>
    /// The postfix runs after SlimeController.EnterAbility and forwards every cast, whatever the
    /// current mode.
    /// </summary>
    [HarmonyPatch(typeof(SlimeController), "EnterAbility")]
    internal static class Patch_Overdrive_Cast
    {
        static void Postfix(SlimeController __instance)
        {
            // Instance may be null before a ModeOverdrive exists. NotifyAbilityCast checks
            // IsActive itself.
            if (__instance != null) ModeOverdrive.Instance?.NotifyAbilityCast(__instance);
        }
    }

    /// <summary>Shadows: darkened screen, shadowed players with white eyes, and fake shadow bots.</summary>
    public sealed class ModeShadows : ISpecialRoundMode
    {
        public static ModeShadows? Instance { get; private set; }
        public SpecialRoundType ModeType => SpecialRoundType.Shadows;
        public bool IsActive { get; private set; }

        /// <summary>
        /// Every bot spawn point, direction and timer draws from this generator, so they depend
        /// only on the seed and the order of draws.
        /// </summary>
        private DeterministicRng _rng;
        /// <summary>
        /// Ensures players are darkened and bots are created once, on the first tick after all
        /// players have spawned.
        /// </summary>
        private bool _setupDone;

        /// <summary>
        /// Holds each player's sprite color from before darkening. Reveals use it, and OnCleanup
        /// writes it back.
        /// </summary>
        private readonly Dictionary<int, Color> _origColors = new Dictionary<int, Color>();
        private readonly Dictionary<int, GameObject> _playerEyes = new Dictionary<int, GameObject>();
        /// <summary>
        /// Seconds of reveal left per player. A cast sets it to 2, and OnSimTick counts it down.
        /// </summary>
        private readonly Dictionary<int, BoplFixedMath.Fix> _revealTimers = new Dictionary<int, BoplFixedMath.Fix>();
        /// <summary>
        /// Records players who cast at least once; any who never did earn the impostor achievement
        /// at round end.
        /// </summary>
        private readonly HashSet<int> _castedAbility = new HashSet<int>();
        /// <summary>
        /// Flags casters whose cast landed near a fake bot with no real opponent close by. These
        /// players can't earn the hunter achievement.
        /// </summary>
        private readonly HashSet<int> _hitFakeBot = new HashSet<int>();
        private readonly Dictionary<int, int> _roundKills = new Dictionary<int, int>();

        /// <summary>
        /// A bot that isn't a player, simulated by this class with its own velocity, gravity and
        /// raycasts. DirX is always -1 or 1.
        /// </summary>
        private sealed class FakeShadowBot
        {
            public GameObject Go;
            public Vec2 Pos;
            public Vec2 Vel;
            public float DirX;
            public BoplFixedMath.Fix JumpTimer;
            public BoplFixedMath.Fix TurnTimer;
        }
        /// <summary>
        /// Setup adds five bots, so a capacity of 6 avoids regrowing the list.
        /// </summary>
        private readonly List<FakeShadowBot> _bots = new List<FakeShadowBot>(6);

        public ModeShadows() => Instance = this;

        public void OnRoundStart(SpecialRoundContext ctx)
        {
            OnCleanup();
            IsActive = true;
            // The generator is seeded from the round seed XORed with a fixed constant.
            _rng = new DeterministicRng(ctx.Seed ^ 0x53484144);
            _setupDone = false;
            // The vignette turns on immediately at round start, before players are darkened.
            ShadowsOverlayUi.EnsureInstance().SetActive(true);
        }

        public void OnSimTick(SpecialRoundContext ctx, BoplFixedMath.Fix dt)
        {
            if (!IsActive) return;
            if (!_setupDone && SpecialRoundHelpers.AreAllPlayersSpawned())
            {
                _setupDone = true;
                SetupShadowsAndBots();
            }

            var slimes = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < slimes.Count; i++)
            {
                var sc = slimes[i];
                if (sc == null) continue;
                int pid = sc.GetPlayerId();

                bool revealedNow = false;
                if (_revealTimers.TryGetValue(pid, out var rem) && rem > BoplFixedMath.Fix.Zero)
                {
                    rem -= dt;
                    _revealTimers[pid] = rem;
                    // A player is revealed only while the timer is still positive after this
                    // tick's subtraction. A cast therefore reveals the player for about 2 seconds.
                    revealedNow = rem > BoplFixedMath.Fix.Zero;
                }

                var sr = sc.GetPlayerSprite();
                if (sr != null)
                {
                    // A player with no saved color stays dark even while revealed; this happens
                    // when they were not alive at setup.
                    if (revealedNow && _origColors.TryGetValue(pid, out var col))
                        sr.color = col;
                    else
                        sr.color = new Color(0.03f, 0.02f, 0.05f, 0.96f);
                }

                if (_playerEyes.TryGetValue(pid, out var eyes) && eyes != null)
                {
                    // The eyes are hidden while the player is revealed in their own color, and
                    // shown again once the reveal ends.
                    eyes.SetActive(!revealedNow);
                }
            }

            TickFakeBots(dt);
        }

        private void SetupShadowsAndBots()
        {
            Sprite? sampleSprite = null;
            var slimes = VfxHelper.GetAliveSlimes();
            // Sorting by id means the bots copy the sprite of the lowest-id player who has one.
            // The list is sorted in place.
            slimes.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));
            for (int i = 0; i < slimes.Count; i++)
            {
                var sc = slimes[i];
                int pid = sc.GetPlayerId();
                var sr = sc.GetPlayerSprite();
                if (sr != null)
                {
                    _origColors[pid] = sr.color;
                    if (sampleSprite == null) sampleSprite = sr.sprite;
                    sr.color = new Color(0.03f, 0.02f, 0.05f, 0.96f);
                }
                _playerEyes[pid] = CreateWhiteEyes(sc.transform);
            }

            // Per bot, the draws come in a fixed order: spawn point, x offset, direction, then the
            // jump and turn timers. Reordering them would change every bot that follows.
            for (int i = 0; i < 5; i++)
            {
                // Adds a random horizontal offset in [-2, 2) to a safe platform point.
                Vec2 pos = SpecialRoundHelpers.FindSafePlatformPoint(ref _rng) + new Vec2((BoplFixedMath.Fix)(_rng.NextFloat() * 4f - 2f), BoplFixedMath.Fix.Zero);
                var go = new GameObject($"ShadowMode_FakeBot_{i}");
                go.transform.position = new Vector3((float)pos.x, (float)pos.y, -0.85f);
                go.transform.localScale = new Vector3(1.08f, 1.08f, 1f);
                var sr = go.AddComponent<SpriteRenderer>();
                // If no player had a sprite, the bots use a plain circle instead.
                sr.sprite = sampleSprite != null ? sampleSprite : VfxHelper.GetCircleSprite();
                sr.color = new Color(0.03f, 0.02f, 0.05f, 0.96f);
                sr.sortingOrder = 258;
                // The bot's eyes are children of its object, so destroying the bot in OnCleanup
                // also removes them; they are not tracked separately.
                CreateWhiteEyes(go.transform);
                _bots.Add(new FakeShadowBot
                {
                    Go = go,
                    Pos = pos,
                    Vel = Vec2.zero,
                    DirX = _rng.NextInt(0, 2) == 0 ? -1f : 1f,
                    JumpTimer = (BoplFixedMath.Fix)(0.4f + _rng.NextFloat() * 1.1f),
                    TurnTimer = (BoplFixedMath.Fix)(1.2f + _rng.NextFloat() * 2.2f)
                });
            }
        }

        /// <summary>
        /// Moves each bot by simple physics in simulation units. It turns on a timer, walks at a
        /// fixed speed, falls under gravity and jumps at walls, gaps or on a timer.
        /// </summary>
        private void TickFakeBots(BoplFixedMath.Fix dt)
        {
            var phys = DetPhysics.Get();
            BoplFixedMath.Fix water = ModStats.GetCurrentWaterLevel();
            for (int i = 0; i < _bots.Count; i++)
            {
                var b = _bots[i];
                b.TurnTimer -= dt;
                if (b.TurnTimer <= BoplFixedMath.Fix.Zero)
                {
                    b.DirX = -b.DirX;
                    // Direction flips every 1.2–3.6 seconds after the first turn; the first turn
                    // comes after 1.2–3.4 seconds.
                    b.TurnTimer = (BoplFixedMath.Fix)(1.2f + _rng.NextFloat() * 2.4f);
                }

                // Horizontal speed is reset to 10.5 in the facing direction every tick. Gravity
                // then adds 30 per second of downward speed.
                b.Vel.x = (BoplFixedMath.Fix)(b.DirX * 10.5f);
                b.Vel.y -= (BoplFixedMath.Fix)30.0 * dt;
                b.Pos += b.Vel * dt;

                if (phys != null)
                {
                    var down = phys.RaycastToClosestRoundedRect(b.Pos, -Vec2.up, (BoplFixedMath.Fix)1.35);
                    // A bot only counts as grounded while falling or at rest, so the floor probe
                    // doesn't cancel a jump on the way up.
                    bool grounded = down.HitSomething() && b.Vel.y <= BoplFixedMath.Fix.Zero;
                    if (grounded)
                    {
                        // Snaps the bot 1.15 above the surface its 1.35-long downward ray hit.
                        b.Pos.y = down.nearPos.y + (BoplFixedMath.Fix)1.15;
                        b.Vel.y = BoplFixedMath.Fix.Zero;
                    }

                    Vec2 dir = new Vec2((BoplFixedMath.Fix)b.DirX, BoplFixedMath.Fix.Zero);
                    var wall = phys.RaycastToClosestRoundedRect(b.Pos, dir, (BoplFixedMath.Fix)1.5);
                    bool wallAhead = wall.HitSomething();
                    if (grounded)
                    {
                        b.JumpTimer -= dt;
                        // Probes 2.2 units ahead and up to 4.5 units down. If nothing is hit,
                        // there is a gap and the bot jumps.
                        var ahead = phys.RaycastToClosestRoundedRect(b.Pos + dir * (BoplFixedMath.Fix)2.2, -Vec2.up, (BoplFixedMath.Fix)4.5);
                        bool gap = !ahead.HitSomething();
                        if (wallAhead || gap || b.JumpTimer <= BoplFixedMath.Fix.Zero)
                        {
                            // Jumps at 16.8 against gravity of 30. That gives about 0.56 s to the
                            // apex and a rise of about 16.8² / 60 ≈ 4.7 units.
                            b.Vel.y = (BoplFixedMath.Fix)16.8;
                            b.JumpTimer = (BoplFixedMath.Fix)(0.9f + _rng.NextFloat() * 1.4f);
                        }
                    }
                }

                // A bot that falls to within 0.8 of the water level respawns at a fresh safe point
                // with zero velocity.
                if (b.Pos.y < water + (BoplFixedMath.Fix)0.8)
                {
                    b.Pos = SpecialRoundHelpers.FindSafePlatformPoint(ref _rng);
                    b.Vel = Vec2.zero;
                }

                // Only the rendered position is written back; the bot's state stays in Pos and
                // Vel.
                if (b.Go != null)
                    b.Go.transform.position = new Vector3((float)b.Pos.x, (float)b.Pos.y, -0.85f);
            }
        }

        /// <summary>
        /// Builds two white circles at local x of -0.23 and 0.23, placed 0.22 up on the parent.
        /// Their sorting order is above the darkened sprites.
        /// </summary>
        private static GameObject CreateWhiteEyes(Transform parent)
        {
            var eyes = new GameObject("ShadowWhiteEyes");
            eyes.transform.SetParent(parent, false);
            eyes.transform.localPosition = new Vector3(0f, 0.22f, -0.3f);
            for (int i = -1; i <= 1; i += 2)
            {
                var eye = new GameObject("Eye");
                eye.transform.SetParent(eyes.transform, false);
                eye.transform.localPosition = new Vector3(i * 0.23f, 0f, 0f);
                eye.transform.localScale = new Vector3(0.28f, 0.28f, 1f);
                var sr = eye.AddComponent<SpriteRenderer>();
                sr.sprite = VfxHelper.GetCircleSprite();
                sr.color = new Color(0.96f, 0.96f, 1f, 0.98f);
                sr.sortingOrder = 270;
            }
            return eyes;
        }

        /// <summary>
        /// Reveals the caster for 2 seconds and marks them as having cast. It also checks whether
        /// the cast was aimed only at a fake bot.
        /// </summary>
        public void NotifyAbilityCast(int casterId)
        {
            if (!IsActive) return;
            _castedAbility.Add(casterId);
            _revealTimers[casterId] = (BoplFixedMath.Fix)2.0;

            var caster = VfxHelper.FindSlimeByPlayerId(casterId);
            if (caster == null) return;
            Vec2 center = VfxHelper.GetSlimePosition(caster);

            bool fakeHit = false;
            for (int i = 0; i < _bots.Count; i++)
            {
                // A bot within 3.6 of the caster counts as a possible fake target; the search
                // stops at the first one found.
                if (Vec2.Distance(center, _bots[i].Pos) <= (BoplFixedMath.Fix)3.6) { fakeHit = true; break; }
            }

            if (fakeHit)
            {
                bool realHit = false;
                var alive = VfxHelper.GetAliveSlimes();
                for (int i = 0; i < alive.Count; i++)
                {
                    if (alive[i] == null || alive[i].GetPlayerId() == casterId) continue;
                    if (Vec2.Distance(center, VfxHelper.GetSlimePosition(alive[i])) <= (BoplFixedMath.Fix)4.2)
                    { realHit = true; break; }
                }
                // Example: with a bot 3 units away and the nearest opponent 5 units away, the
                // caster is flagged; with the opponent 4 units away, they are not.
                if (!realHit) _hitFakeBot.Add(casterId);
            }
        }

        public void NotifyKill(int victimId, int killerId)
        {
            // Kills with a negative killer id and self-kills are ignored.
            if (!IsActive || killerId < 0 || killerId == victimId) return;
            _roundKills.TryGetValue(killerId, out int c);
            c++;
            _roundKills[killerId] = c;
            // Unlocks on the second kill if the killer was never flagged. Later kills call the
            // unlock again.
            if (c >= 2 && !_hitFakeBot.Contains(killerId))
                ModAchievements.TryUnlockForPlayer(killerId, "shadows_hunter");
        }

        public void OnRoundEnd(SpecialRoundContext ctx)
        {
            if (!IsActive) return;
            var slimes = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < slimes.Count; i++)
            {
                int pid = slimes[i].GetPlayerId();
                // Only players alive at round end who never cast earn the impostor achievement.
                if (!_castedAbility.Contains(pid))
                    ModAchievements.TryUnlockForPlayer(pid, "shadows_impostor");
            }
        }

        public void OnCleanup()
        {
            IsActive = false;
            foreach (var kv in _origColors)
            {
                var sc = VfxHelper.FindSlimeByPlayerId(kv.Key);
                var sr = sc != null ? sc.GetPlayerSprite() : null;
                // Players whose slime or sprite is gone are skipped.
                if (sr != null) sr.color = kv.Value;
            }
            _origColors.Clear();

            foreach (var kv in _playerEyes)
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            _playerEyes.Clear();

            for (int i = 0; i < _bots.Count; i++)
                if (_bots[i].Go != null) UnityEngine.Object.Destroy(_bots[i].Go);
            _bots.Clear();

            _revealTimers.Clear();
            _castedAbility.Clear();
            _hitFakeBot.Clear();
            _roundKills.Clear();
            // The overlay instance stays alive and is only disabled.
            ShadowsOverlayUi.EnsureInstance().SetActive(false);
        }
    }

    /// <summary>
    /// A lazily created screen-space bar showing the local player's Overdrive scale; it survives
    /// scene loads.
    /// </summary>
    internal sealed class OverdriveHudUi : MonoBehaviour
    {
        private static OverdriveHudUi? _instance;
        private GameObject? _root;
        private Text? _scaleText;
        private Image? _barFill;

        public static OverdriveHudUi EnsureInstance()
        {
            // Unity's null check treats a destroyed component as null, so a destroyed HUD is built
            // again here.
            if (_instance != null && _instance.gameObject != null) return _instance;
            var go = new GameObject("BoplAnimePack_OverdriveHud");
            // The object is hidden from the hierarchy and not saved; DontDestroyOnLoad keeps it
            // alive when scenes change.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<OverdriveHudUi>();
            _instance.Build();
            return _instance;
        }

        private void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 231 is above the Shadows overlay's 225, so this HUD draws over the
            // vignette.
            canvas.sortingOrder = 231;
            var cs = gameObject.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920f, 1080f);
            cs.matchWidthOrHeight = 1f;

            _root = new GameObject("OverdriveBar");
            _root.transform.SetParent(transform, false);
            var rt = _root.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // The bar is anchored at top center, 54 reference pixels down, and 460 × 64 in size.
            rt.anchoredPosition = new Vector2(0f, -54f);
            rt.sizeDelta = new Vector2(460f, 64f);
            var bannerImg = _root.AddComponent<Image>();
            bannerImg.sprite = SpecialRoundBannerArt.GetFrameSprite(SpecialRoundType.Overdrive);
            bannerImg.raycastTarget = false;

            // The starting text is never seen: the root is hidden until UpdateDisplay replaces the
            // text.
            _scaleText = ModUiStyle.CreateText(_root.transform, "ScaleTxt", "ОВЕРДРАЙВ: 1.00x  •  КД -75%", ModUiStyle.GetFont(), 18,
                FontStyle.Bold, new Color(1f, 0.70f, 0.18f, 1f), TextAnchor.MiddleCenter,
                new Vector2(0f, -18f), new Vector2(420f, 26f),
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f));

            var barBg = new GameObject("BarBg");
            barBg.transform.SetParent(_root.transform, false);
            var bgRt = barBg.AddComponent<RectTransform>();
            bgRt.anchorMin = new Vector2(0f, 0f);
            bgRt.anchorMax = new Vector2(1f, 0f);
            bgRt.pivot = new Vector2(0.5f, 0f);
            bgRt.anchoredPosition = new Vector2(0f, 8f);
            // The background stretches across the width, and the -34 width leaves a 17-pixel inset
            // on each side.
            bgRt.sizeDelta = new Vector2(-34f, 9f);
            var bgImg = barBg.AddComponent<Image>();
            bgImg.color = new Color(0.10f, 0.04f, 0.02f, 0.90f);

            var fill = new GameObject("Fill");
            fill.transform.SetParent(barBg.transform, false);
            var fRt = fill.AddComponent<RectTransform>();
            fRt.anchorMin = Vector2.zero; fRt.anchorMax = Vector2.one;
            fRt.offsetMin = Vector2.zero; fRt.offsetMax = Vector2.zero;
            _barFill = fill.AddComponent<Image>();
            _barFill.sprite = VfxHelper.GetSquareSprite();
            _barFill.color = new Color(1f, 0.46f, 0.10f, 1f);
            // A horizontal filled image, so fillAmount sets the visible width from the left.
            _barFill.type = Image.Type.Filled;
            _barFill.fillMethod = Image.FillMethod.Horizontal;
            _root.SetActive(false);
        }

        public void UpdateDisplay(float scale)
        {
            _root!.SetActive(true);
            // Example: a scale of 1.575 gives 0.5, and the 2.15 cap gives a full bar; scales below
            // 1 clamp to empty.
            float fill = Mathf.Clamp01((scale - 1f) / 1.15f);
            bool titan = scale >= 2f;
            // At scale 2 or more, the label, text color and bar color all switch to the titan
            // style.
            _scaleText!.text = titan ? $"⚡ ТИТАН ОВЕРДРАЙВА: {scale:0.00}x!" : $"ПЕРЕГРУЗКА: {scale:0.00}x  •  КД -75%";
            _scaleText.color = titan ? new Color(1f, 0.92f, 0.24f, 1f) : new Color(1f, 0.64f, 0.18f, 1f);
            _barFill!.fillAmount = fill;
            _barFill.color = titan ? new Color(1f, 0.24f, 0.14f, 1f) : new Color(1f, 0.54f, 0.12f, 1f);
        }

        public void Hide()
        {
            // The root may be null if Build has not run, so this is checked before hiding.
            if (_root != null) _root.SetActive(false);
        }
    }

    /// <summary>
    /// A lazily created, persistent full-screen vignette that darkens the screen edges during
    /// Shadows.
    /// </summary>
    internal sealed class ShadowsOverlayUi : MonoBehaviour
    {
        private static ShadowsOverlayUi? _instance;
        private Image? _darkMask;
        private Sprite? _maskSprite;

        public static ShadowsOverlayUi EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null) return _instance;
            var go = new GameObject("BoplAnimePack_ShadowsOverlay");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ShadowsOverlayUi>();
            _instance.Build();
            return _instance;
        }

        private void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 225;
            var cs = gameObject.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920f, 1080f);
            cs.matchWidthOrHeight = 1f;

            var maskGo = new GameObject("ShadowsVignette");
            maskGo.transform.SetParent(transform, false);
            var rt = maskGo.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            _darkMask = maskGo.AddComponent<Image>();
            // The mask image stretches to the whole canvas, so the sprite is scaled to fit the
            // screen.
            _darkMask.sprite = BuildMaskSprite();
            _darkMask.color = Color.white;
            _darkMask.raycastTarget = false;
            _darkMask.enabled = false;
        }

        /// <summary>
        /// Builds a 256×256 radial alpha texture once and reuses it.
        /// </summary>
        private Sprite BuildMaskSprite()
        {
            if (_maskSprite != null) return _maskSprite;
            const int size = 256;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = UnityEngine.FilterMode.Bilinear;
            // c is 127.5, so dx and dy run from -1 to 1 and r is the distance from the center in
            // those units; the corners reach about 1.41.
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha is 0 for r up to 0.36 and rises smoothly to 0.9 at r 0.86 and beyond.
                    // Example: r 0.61 gives InverseLerp 0.5, SmoothStep 0.5, alpha 0.45.
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.36f, 0.86f, r)) * 0.90f;
                    tex.SetPixel(x, y, new Color(0.02f, 0.01f, 0.04f, a));
                }
            }
            tex.hideFlags = HideFlags.HideAndDontSave;
            // Apply uploads the pixels set above; without it the texture would not show them.
            tex.Apply();
            _maskSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 256f);
            _maskSprite.hideFlags = HideFlags.HideAndDontSave;
            return _maskSprite;
        }

        /// <summary>
        /// Only toggles whether the mask draws. Build leaves it off until a Shadows round turns it
        /// on.
        /// </summary>
        public void SetActive(bool on)
        {
            if (_darkMask != null) _darkMask.enabled = on;
        }
    }
}
