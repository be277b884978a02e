/*
 * Runs a per-caster visual sequence for a random-outcome ability on one hidden, persistent host
 * object. StartSpin builds a reel of sprites above the caster, Update animates it while it follows
 * the caster, and ShowOutcome replaces it with a short-lived badge and a burst of sparks. Reels
 * are kept in a dictionary keyed by caster id and badges and sparks in lists. All their
 * GameObjects hang under one lazily created root, so ClearAllInternal can drop every record and
 * destroy that root in one step. Icon and card sprites are drawn pixel by pixel once, on the first
 * StartSpin or ShowOutcome, and then shared by every later effect.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Casino-inspired slot-spin VFX for Rolling Roll: a glowing card reel that spins the 6
    /// outcome symbols over the caster while the roll is running, a colored "popped" badge near
    /// the landing spot (gold STAR = Jackpot, cyan BOLT = Speed + Jump, pink HEART = Extra
    /// Life, indigo DOWN = Heavy Debuff, red CROSS = Silenced, blood-red SKULL = Instant Death),
    /// confetti bursting outward from the badge — bigger/louder for Jackpot, with a dark red
    /// ring for Instant Death — plus a screen shake for the two extremes.
    /// An always-on, never-destroyed host singleton with its own update loop; per-slot roots are
    /// parented under a stable scene-rooted `_root` (never directly under a player transform).
    /// Everything is cleared when the game ends. Each Update() re-evaluates
    /// `VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId)` per caster and toggles the spin
    /// reel's root `SetActive(!hidden)` (evaluated every frame, never latched); an outcome badge
    /// for a caster hidden from the local player is skipped entirely.
    /// All runtime-generated sprites are HideFlags.HideAndDontSave and buckets stay bounded.
    /// </summary>
    public sealed class RollingRollVfx : MonoBehaviour
    {
        /// <summary>
        /// Holds the single live host. EnsureInstance fills it, and OnDestroy clears it only when
        /// the component being destroyed is this one.
        /// </summary>
        static RollingRollVfx _instance;
        /// <summary>
        /// Holds at most one reel per caster id. StartSpin destroys the old root through StopSpin
        /// before it overwrites the entry.
        /// </summary>
        readonly Dictionary<int, SpinSlot> _spins = new Dictionary<int, SpinSlot>();
        /// <summary>
        /// Each entry owns one GameObject under _root, which Update destroys once the entry's Age
        /// reaches its Duration. The number passed is only the starting capacity.
        /// </summary>
        readonly List<PopBadge> _badges = new List<PopBadge>(8);
        /// <summary>
        /// Holds the short-lived sprites spawned by ShowOutcome and by the reel sparkle. Each one
        /// is removed by Update when its time runs out.
        /// </summary>
        readonly List<SparkItem> _sparks = new List<SparkItem>(96);
        /// <summary>
        /// Parent of every reel, badge and spark object. It is created by EnsureRoot without
        /// DontDestroyOnLoad, so a scene load destroys it, and the next EnsureRoot call sees
        /// Unity's destroyed-object null and builds a new one.
        /// </summary>
        GameObject _root;

        // One-time, immutable colorful sprites.
        static Sprite _cardFrameSprite;
        /// <summary>
        /// Filled by EnsureSprites. Index i matches OutcomeColors[i] and the value returned by
        /// OutcomeToIndex.
        /// </summary>
        static Sprite[] _outcomeIcons; // order: Jackpot, SpeedJump, ExtraLife, Heavy, Silence, InstantDeath
        /// <summary>
        /// Indexed by OutcomeToIndex. StartSpin also uses it for the orbit gems, where gem i takes
        /// color i.
        /// </summary>
        static readonly Color[] OutcomeColors = new Color[]
        {
            new Color(1.00f, 0.88f, 0.18f),  // Jackpot — gold
            new Color(0.14f, 0.94f, 1.00f),  // Speed + Jump — cyan
            new Color(1.00f, 0.42f, 0.64f),  // Extra Life — pink
            new Color(0.62f, 0.24f, 0.96f),  // Heavy Debuff — indigo
            new Color(1.00f, 0.34f, 0.16f),  // Silenced — red
            new Color(0.95f, 0.08f, 0.16f),  // Instant Death — blood red
        };

        // Cached reflection handle for gameplay camera trauma (exceptional outcomes only).
        static readonly MethodInfo CamAddTraumaMethod = AccessTools.Method(typeof(ShakableCamera), "AddTrauma");

        /// <summary>
        /// Returns the existing host or creates one. The host is hidden from the hierarchy and
        /// survives scene loads, so its Update keeps running between rounds.
        /// </summary>
        public static RollingRollVfx EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null)
                return _instance;
            // Only this host object is marked HideAndDontSave and DontDestroyOnLoad. The effect
            // objects go under _root instead.
            var go = new GameObject("BoplAnimePack_RollingRollVfxHost");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<RollingRollVfx>();
            return _instance;
        }

        /// <summary>
        /// Clears effects without creating a host. If no host exists there is nothing to clear.
        /// </summary>
        public static void ForceClearAll()
        {
            if (_instance != null)
                _instance.ClearAllInternal();
        }

        /// <summary>
        /// Every method that parents objects under _root calls this first, because ClearAllInternal
        /// or a scene load may have removed the root.
        /// </summary>
        void EnsureRoot()
        {
            if (_root == null)
                _root = new GameObject("RollingRoll_VfxRoot");
        }

        void OnDestroy()
        {
            ClearAllInternal();
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Drops the records and then destroys _root, which takes every reel, badge and spark child
        /// with it. The static sprites and textures are kept for reuse.
        /// </summary>
        void ClearAllInternal()
        {
            _spins.Clear();
            _badges.Clear();
            _sparks.Clear();
            if (_root != null)
            {
                // Unity's Destroy takes effect at the end of the frame. The field is nulled at
                // once so a later EnsureRoot builds a fresh root instead of reusing the one being
                // destroyed.
                Destroy(_root);
                _root = null;
            }
        }

        // ------------------------------------------------------------------
        // Public API
        // ------------------------------------------------------------------

        /// <summary>Starts the spinning card reel above the caster while the effect is rolling.</summary>
        public void StartSpin(int casterId, float duration)
        {
            // The root and sprites must exist before the slot's children are created below.
            EnsureRoot();
            StopSpin(casterId); // reset an existing one for this caster
            EnsureSprites();

            // If no slime is found, the reel starts at the world origin. Update then uses its own
            // lookup to reposition the reel or remove it.
            var controller = VfxHelper.FindSlimeByPlayerId(casterId);
            var pos2 = controller != null
                ? VfxHelper.GetSlimePosition(controller)
                : (Vec2?)null;
            // The reel starts 2.55 units above the slime at z -1.26, the same depth the badges and
            // sparks use. Update later applies its own 2.65 offset plus a bob.
            Vector3 pos = pos2.HasValue
                ? new Vector3((float)pos2.Value.x, (float)pos2.Value.y + 2.55f, -1.26f)
                : Vector3.zero;

            var slotGo = new GameObject("RollSlot_" + casterId);
            // Parenting uses worldPositionStays false. The world position is then set explicitly
            // on the next line.
            slotGo.transform.SetParent(_root.transform, false);
            slotGo.transform.position = pos;

            // Draw order comes from sortingOrder: glow 280, ring 281, card 282, gems 283 and
            // symbol 284. This puts the symbol in front of the orbiting gems.
            var glow = CreateSprite(slotGo.transform, "Glow", VfxHelper.GetSoftGlowSprite(),
                new Vector3(0f, 0f, 0f), 3.30f, new Color(1f, 0.88f, 0.25f, 0.52f), 280);
            var ring = CreateSprite(slotGo.transform, "Ring", VfxHelper.GetRingSprite(),
                new Vector3(0f, 0f, 0f), 2.55f, Color.white, 281);
            var cardBg = CreateSprite(slotGo.transform, "Card", _cardFrameSprite,
                new Vector3(0f, 0f, 0f), 1.95f, Color.white, 282);
            var symbolSr = CreateSprite(slotGo.transform, "Symbol", _outcomeIcons[0],
                new Vector3(0f, 0f, -0.02f), 1.32f, Color.white, 284);

            // One gem per outcome color. The count must not exceed OutcomeColors.Length, which is
            // 6.
            var orbits = new SpriteRenderer[6];
            for (int i = 0; i < 6; i++)
            {
                orbits[i] = CreateSprite(slotGo.transform, "Gem_" + i, VfxHelper.GetCircleSprite(),
                    Vector3.zero, 0.30f, OutcomeColors[i], 283);
            }

            // Duration is floored at 0.25 s so Update's Elapsed / Duration stays finite; for
            // example, duration 0 becomes 0.25 and the reel slows to its final rate in a quarter
            // second. The reel keeps running past Duration until StopSpin, ShowOutcome or Update's
            // slime check ends it.
            _spins[casterId] = new SpinSlot
            {
                CasterId = casterId,
                Root = slotGo,
                CardGlow = glow,
                Ring = ring,
                CardBg = cardBg,
                SymbolSr = symbolSr,
                OrbitGems = orbits,
                Elapsed = 0f,
                Duration = Mathf.Max(0.25f, duration),
                ReelAcc = 0f,
                SymbolIdx = 0,
            };
        }

        /// <summary>Stops/removes the spinning reel for this caster.</summary>
        public void StopSpin(int casterId)
        {
            SpinSlot s;
            // Does nothing for a caster that has no reel.
            if (_spins.TryGetValue(casterId, out s))
            {
                if (s != null && s.Root != null)
                    Destroy(s.Root);
                _spins.Remove(casterId);
            }
        }

        /// <summary>
        /// Shows the colored "popped" badge with the chosen outcome symbol over the caster
        /// (the actual roll result), plus a confetti burst. Exceptional results (Jackpot /
        /// Instant Death) also trigger an extra ring, a screen shake and a bigger burst.
        /// </summary>
        public void ShowOutcome(int casterId, RollOutcomeType outcome, Vec2 pos)
        {
            // Removes the reel first, even when the badge is then skipped for a hidden caster.
            StopSpin(casterId);

            // Only show the outcome when the caster is visible to the local player.
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId))
                return;

            EnsureRoot();
            EnsureSprites();

            // Any outcome other than the five named cases maps to index 5, which is the Instant
            // Death color and the skull.
            int idx = OutcomeToIndex(outcome);
            Color col = OutcomeColors[idx];
            bool grand = outcome == RollOutcomeType.Jackpot;
            bool cursed = outcome == RollOutcomeType.InstantDeath;

            // pos is the landing spot passed by the caller, not the slime's current position. The
            // sparks start at anchor, and the badge sits 2.55 above it at a slightly lower z.
            Vector3 anchor = new Vector3((float)pos.x, (float)pos.y, -1.26f);
            Vector3 badgePos = anchor + new Vector3(0f, 2.55f, -0.02f);

            var badgeGo = new GameObject("RollOutcomeBadge_" + casterId);
            badgeGo.transform.SetParent(_root.transform, false);
            badgeGo.transform.position = badgePos;

            // The card is tinted 35% toward the outcome color. The symbol's order of 288 draws it
            // above the card's 286, and the optional beam at 284 sits behind both.
            var card = CreateSprite(badgeGo.transform, "Card", _cardFrameSprite,
                Vector3.zero, 2.25f, Color.Lerp(Color.white, col, 0.35f), 286);
            var sym = CreateSprite(badgeGo.transform, "Sym", _outcomeIcons[idx],
                new Vector3(0f, 0f, -0.02f), 1.55f, Color.white, 288);
            // Only Jackpot and Instant Death get a beam. For every other outcome it stays null,
            // and Update checks for null before animating it.
            SpriteRenderer beam = null;
            if (grand || cursed)
                beam = CreateSprite(badgeGo.transform, "Beam", VfxHelper.GetSoftGlowSprite(),
                    new Vector3(0f, 0f, 0.03f), 4.8f, col, 284);

            // Jackpot badges last 1.35 s and all others last 1.0 s. Update reads this Duration for
            // the rise, the fade and the removal.
            _badges.Add(new PopBadge
            {
                Root = badgeGo,
                Card = card,
                Symbol = sym,
                Beam = beam,
                Anchor = badgePos,
                Age = 0f,
                Duration = grand ? 1.35f : 1.00f,
                IsJackpot = grand,
            });

            // Pop shockwave ring.
            SpawnSpark(VfxHelper.GetRingSprite(), anchor, Vector3.zero, 0.8f,
                grand ? 9.2f : 6.6f, col, new Color(col.r, col.g, col.b, 0f),
                0.44f, 0f, 120f, 285);
            // Both extremes add a second ring that turns against the first one (-150 or -180
            // degrees per second against 120). Each also adds camera trauma with a slightly
            // different amount.
            if (grand)
            {
                // Extra inner gold ring for jackpot (layered casino pop)
                SpawnSpark(VfxHelper.GetRingSprite(), anchor, Vector3.zero, 0.5f,
                    6.2f, Color.white, new Color(1f, 0.9f, 0.2f, 0f), 0.32f, 0f, -150f, 286);
                TriggerCameraShake(0.55f);
            }
            else if (cursed)
            {
                // Extra inner dark red ring for instant death
                SpawnSpark(VfxHelper.GetRingSprite(), anchor, Vector3.zero, 0.6f,
                    7.6f, new Color(1f, 0.1f, 0.14f, 1f), new Color(0.5f, 0f, 0f, 0f), 0.38f, 0f, -180f, 286);
                TriggerCameraShake(0.52f);
            }

            // Confetti burst.
            int burst = grand ? 28 : (cursed ? 22 : 16);
            // Particles are spaced evenly around the circle with up to ±0.14 rad of jitter. For
            // example, a burst of 16 leaves about 0.39 rad (22.5°) between neighbours.
            for (int i = 0; i < burst; i++)
            {
                float ang = i * (Mathf.PI * 2f / burst) + UnityEngine.Random.Range(-0.14f, 0.14f);
                // dist is used directly as speed in units per second. Jackpot adds an upward bias
                // of 3.5 (others 1.2), and then a gravity of -12 (others -6) pulls the particles
                // down.
                float dist = UnityEngine.Random.Range(4.8f, grand ? 14.5f : 10.5f);
                Vector3 velOff = new Vector3(Mathf.Cos(ang) * dist, Mathf.Sin(ang) * dist + (grand ? 3.5f : 1.2f), 0f);
                // Every third particle (i = 0, 3, 6, …) is white, and the rest use the outcome
                // color. All of them fade to zero alpha.
                Color pc = (i % 3 == 0) ? Color.white : col;
                Color pc1 = new Color(pc.r, pc.g, pc.b, 0f);
                // In a Jackpot, even-indexed particles use the star icon, so 14 of the 28 are
                // stars.
                Sprite ps = (grand && i % 2 == 0) ? _outcomeIcons[0] : VfxHelper.GetCircleSprite();
                // Each particle shrinks from 0.68 (Jackpot) or 0.45 down to 0.08 over a random
                // life of 0.36 to 0.66 s.
                SpawnSpark(ps, anchor, velOff, grand ? 0.68f : 0.45f, 0.08f,
                    pc, pc1, UnityEngine.Random.Range(0.36f, 0.66f),
                    grand ? -12f : -6f, UnityEngine.Random.Range(-360f, 360f), 287);
            }
        }

        void Update()
        {
            // When the session has ended, anything still alive is cleared once. On later frames
            // all three collections are empty and the clear is skipped.
            if (GameSessionHandler.HasGameEnded())
            {
                if (_spins.Count > 0 || _badges.Count > 0 || _sparks.Count > 0)
                    ClearAllInternal();
                return;
            }

            // Capped at 50 ms so a frame hitch does not jump reels, badges and sparks forward. For
            // example, a 0.2 s frame advances them by only 0.05 s.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            // Spin reels follow their caster and do the reel + pulse + orbit animation.
            if (_spins.Count > 0)
            {
                // Ids are collected here and removed after the loop, because StopSpin edits _spins
                // and a dictionary cannot change while it is being enumerated.
                List<int> remove = null;
                foreach (var kv in _spins)
                {
                    var s = kv.Value;
                    var slime = VfxHelper.FindSlimeByPlayerId(kv.Key);
                    // The reel ends if its root was destroyed (by ClearAllInternal or a scene
                    // load) or if the slime is missing or dead.
                    if (s == null || s.Root == null || !VfxHelper.IsSlimeValidAndAlive(slime))
                    {
                        (remove ?? (remove = new List<int>())).Add(kv.Key);
                        continue;
                    }

                    // Hide the reel while the caster is hidden from the local player;
                    // re-evaluated every frame, never latched.
                    bool hidden = VisualIsolationGuard.IsPlayerHiddenFromLocal(kv.Key);
                    // SetActive runs only when the state must change. activeSelf equals hidden
                    // exactly when a visible reel must hide or a hidden reel must show.
                    if (s.Root.activeSelf == hidden)
                        s.Root.SetActive(!hidden);
                    // Hidden reels do not advance Elapsed, so the spin resumes from where it
                    // paused.
                    if (hidden)
                        continue;

                    s.Elapsed += dt;
                    // spinT runs from 0 to 1 over Duration and then stays at 1.
                    float spinT = Mathf.Clamp01(s.Elapsed / s.Duration);
                    var p = VfxHelper.GetSlimePosition(slime);
                    // The reel bobs ±0.14 units at 14 rad/s, about 2.2 cycles per second.
                    Vector3 newPos = new Vector3((float)p.x, (float)p.y + 2.65f + Mathf.Sin(s.Elapsed * 14f) * 0.14f, -1.26f);
                    s.Root.transform.position = newPos;

                    // Card-reel spin: fast rolling that slows down over the spin.
                    float rate = Mathf.Lerp(22f, 6.5f, spinT * spinT);
                    // The rate eases from 22 to 6.5 symbols per second along spinT². At spinT 0.5
                    // it is 22 − 15.5 × 0.25 ≈ 18.1.
                    s.ReelAcc += dt * rate;
                    // Steps at most one symbol per frame and carries the remainder. For example,
                    // at 22 per second and 60 fps ReelAcc gains about 0.37 per frame, so the
                    // symbol changes every third frame.
                    if (s.ReelAcc >= 1f)
                    {
                        s.ReelAcc -= 1f;
                        // Cycles through all six icons in order and wraps from 5 back to 0. The
                        // symbol shown here is not tied to the eventual outcome.
                        s.SymbolIdx = (s.SymbolIdx + 1) % _outcomeIcons.Length;
                        s.SymbolSr.sprite = _outcomeIcons[s.SymbolIdx];
                    }
                    Color colN = OutcomeColors[s.SymbolIdx];
                    // The pulse peaks at 1.14 when ReelAcc is 0.5, halfway between symbol changes.
                    // It is back near 1 as each new symbol appears.
                    float popScale = 1f + 0.14f * Mathf.Sin(s.ReelAcc * Mathf.PI);
                    s.CardBg.transform.localScale = new Vector3(1.92f * popScale, 1.92f * popScale, 1f);
                    s.CardBg.color = Color.Lerp(Color.white, colN, 0.25f);
                    s.SymbolSr.transform.localScale = new Vector3(1.32f * popScale, 1.32f * popScale, 1f);
                    s.CardGlow.color = new Color(colN.r, colN.g, colN.b, 0.56f);
                    // The ring angle in degrees is Elapsed times a speed that falls linearly from
                    // 420 to 140 as spinT goes from 0 to 1.
                    s.Ring.transform.rotation = Quaternion.Euler(0f, 0f, s.Elapsed * Mathf.Lerp(420f, 140f, spinT));
                    s.Ring.color = Color.Lerp(colN, Color.white, 0.45f);

                    // 6 color gems orbiting the card like betting chips.
                    float orbitAngle = s.Elapsed * Mathf.Lerp(10.5f, 3.8f, spinT);
                    // Six gems are spaced 60° apart on a 1.48-unit radius. orbitAngle is in
                    // radians, and its speed falls from 10.5 to 3.8 rad/s.
                    for (int i = 0; i < s.OrbitGems.Length; i++)
                    {
                        float a = orbitAngle + i * (Mathf.PI * 2f / s.OrbitGems.Length);
                        s.OrbitGems[i].transform.localPosition =
                            new Vector3(Mathf.Cos(a) * 1.48f, Mathf.Sin(a) * 1.48f, -0.01f);
                    }

                    // Casino sparkle ring around the reel.
                    s.SparkTick++;
                    // One sparkle every fourth visible frame per reel, so the emission rate
                    // follows the frame rate. Each sparkle flies out at 4.5 units per second in a
                    // random direction.
                    if (s.SparkTick % 4 == 0)
                    {
                        float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                        SpawnSpark(VfxHelper.GetCircleSprite(), newPos,
                            new Vector3(Mathf.Cos(a) * 4.5f, Mathf.Sin(a) * 4.5f, 0f), 0.28f, 0.04f,
                            colN, new Color(colN.r, colN.g, colN.b, 0f), 0.22f, 0f, 0f, 285);
                    }
                }
                if (remove != null)
                    foreach (var id in remove) StopSpin(id);
            }

            // Outcome badges.
            for (int i = _badges.Count - 1; i >= 0; i--)
            {
                // Badges are walked backwards so RemoveAt does not skip the next entry.
                var b = _badges[i];
                b.Age += dt;
                // A badge whose root was destroyed elsewhere, for example by a scene load, is
                // simply dropped.
                if (b.Root == null || b.Age >= b.Duration)
                {
                    if (b.Root != null) Destroy(b.Root);
                    _badges.RemoveAt(i);
                    continue;
                }
                float u = Mathf.Clamp01(b.Age / b.Duration);
                const float popEnd = 0.18f;
                // s1 reaches 1 after 0.18 s and stays there, which ends the pop-in.
                float s1 = Mathf.Clamp01(b.Age / popEnd);
                // Elastic pop-in (overshoot) then settle.
                float popScale = 1f + 2.4f * Mathf.Pow(s1 - 1f, 3f) + 1.4f * Mathf.Pow(s1 - 1f, 2f);
                // Alpha stays full until 62% of Duration and then falls linearly to 0. For
                // example, a 1 s badge has alpha 0.5 at 0.81 s.
                float fade = 1f - Mathf.Clamp01((u - 0.62f) / 0.38f);
                // The badge rises 1.45 units over its life from the anchor stored at creation.
                b.Root.transform.position = b.Anchor + new Vector3(0f, u * 1.45f, 0f);
                // popScale is 0 at Age 0, 1.05 at s1 0.5 (the overshoot) and 1 from 0.18 s on. The
                // 0.1 floor keeps the badge from shrinking to nothing on its first frames.
                float sc = Mathf.Max(0.1f, popScale);
                b.Root.transform.localScale = new Vector3(sc, sc, 1f);
                if (b.Card != null) { var c = b.Card.color; c.a = fade; b.Card.color = c; }
                if (b.Symbol != null) { var c = b.Symbol.color; c.a = fade; b.Symbol.color = c; }
                if (b.Beam != null)
                {
                    // Beam alpha peaks at 0.65, and its scale grows from 4.6 to 7.1. This replaces
                    // the 4.8 set at creation from the first frame on.
                    var c = b.Beam.color; c.a = fade * 0.65f; b.Beam.color = c;
                    float bs = 4.6f + u * 2.5f;
                    b.Beam.transform.localScale = new Vector3(bs, bs, 1f);
                }
            }

            // Transient sparks.
            for (int i = _sparks.Count - 1; i >= 0; i--)
            {
                // Sparks use the same reverse walk and expiry rule as badges.
                var s = _sparks[i];
                s.Age += dt;
                if (s.Go == null || s.Age >= s.Duration)
                {
                    if (s.Go != null) Destroy(s.Go);
                    _sparks.RemoveAt(i);
                    continue;
                }
                float u = Mathf.Clamp01(s.Age / s.Duration);
                // Gravity changes only the y velocity. Velocity is in units per second and is
                // integrated with the capped dt.
                if (s.Gravity != 0f)
                    s.Vel.y += s.Gravity * dt;
                s.Go.transform.position += s.Vel * dt;
                if (s.Spin != 0f)
                    s.Go.transform.Rotate(0f, 0f, s.Spin * dt);
                // Scale and color are interpolated linearly by age. For example, the plain
                // shockwave ring grows from 0.8 to 6.6 over 0.44 s while fading to clear.
                float sc = Mathf.Lerp(s.S0, s.S1, u);
                s.Go.transform.localScale = new Vector3(sc, sc, 1f);
                if (s.Sr != null)
                    s.Sr.color = Color.Lerp(s.C0, s.C1, u);
            }
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        static int OutcomeToIndex(RollOutcomeType o)
        {
            // Keeps the index order in step with _outcomeIcons and OutcomeColors.
            switch (o)
            {
                case RollOutcomeType.Jackpot: return 0;
                case RollOutcomeType.SpeedJumpBuff: return 1;
                case RollOutcomeType.ExtraLife: return 2;
                case RollOutcomeType.HeavyDebuff: return 3;
                case RollOutcomeType.AbilitySilence: return 4;
                default: return 5; // InstantDeath
            }
        }

        /// <summary>
        /// Each spark is its own GameObject under _root, which Update moves, scales, recolors and
        /// finally destroys. spin is in degrees per second and grav in units per second squared.
        /// </summary>
        void SpawnSpark(Sprite spr, Vector3 pos, Vector3 vel, float s0, float s1, Color c0, Color c1,
                        float dur, float grav, float spin, int sort)
        {
            EnsureRoot();
            var go = new GameObject("RollSpark");
            go.transform.SetParent(_root.transform, false);
            go.transform.position = pos;
            go.transform.localScale = new Vector3(s0, s0, 1f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = spr;
            sr.color = c0;
            sr.sortingOrder = sort;

            _sparks.Add(new SparkItem
            {
                Go = go,
                Sr = sr,
                Vel = vel,
                Gravity = grav,
                Spin = spin,
                Age = 0f,
                Duration = dur,
                S0 = s0,
                S1 = s1,
                C0 = c0,
                C1 = c1,
            });
        }

        /// <summary>
        /// Builds one child renderer at a local offset with a uniform x/y scale, keeping the z
        /// scale at 1.
        /// </summary>
        static SpriteRenderer CreateSprite(Transform parent, string name, Sprite spr, Vector3 localPos,
                                           float scale, Color col, int sort)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = new Vector3(scale, scale, 1f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = spr;
            sr.color = col;
            sr.sortingOrder = sort;
            return sr;
        }

        /// <summary>
        /// Calls AddTrauma through the method handle cached when the class loads. A missing camera
        /// or method, or any exception from the call, just leaves the frame without a shake.
        /// </summary>
        static void TriggerCameraShake(float trauma)
        {
            try
            {
                var cam = UnityEngine.Object.FindObjectOfType<ShakableCamera>();
                if (cam != null && CamAddTraumaMethod != null)
                    CamAddTraumaMethod.Invoke(cam, new object[] { trauma });
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Immutable colorful sprites (one-time, HideAndDontSave)
        // ------------------------------------------------------------------

        static void EnsureSprites()
        {
            // Rebuilds everything if either piece is missing. The six icons are created in the
            // same order that OutcomeToIndex uses.
            if (_cardFrameSprite != null && _outcomeIcons != null)
                return;
            _cardFrameSprite = BuildRoundedCardSprite();
            _outcomeIcons = new Sprite[6];
            _outcomeIcons[0] = BuildStarIcon(OutcomeColors[0]);
            _outcomeIcons[1] = BuildBoltIcon(OutcomeColors[1]);
            _outcomeIcons[2] = BuildHeartIcon(OutcomeColors[2]);
            _outcomeIcons[3] = BuildDownArrowIcon(OutcomeColors[3]);
            _outcomeIcons[4] = BuildCrossIcon(OutcomeColors[4]);
            _outcomeIcons[5] = BuildSkullIcon(OutcomeColors[5]);
        }

        static Sprite BuildRoundedCardSprite()
        {
            // 96 px at 96 pixels per unit gives a 1-unit sprite before the renderer's scale is
            // applied.
            int s = 96;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float cen = (s - 1) * 0.5f;
            // Rounded-rect alpha shell so VFX overlays use clean clipped corners.
            Color fill = new Color(0.08f, 0.13f, 0.24f, 1f);
            Color edge = new Color(0.98f, 0.99f, 1.00f, 0.96f);
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    // u and v are distances from the center, 0 in the middle and 1 at the border.
                    // Only the part beyond 0.62 counts, so the middle is a square and the corners
                    // become quarter circles.
                    float u = Mathf.Abs((x - cen) / cen);
                    float v = Mathf.Abs((y - cen) / cen);
                    float ix = Mathf.Max(0f, u - 0.62f);
                    float iy = Mathf.Max(0f, v - 0.62f);
                    float dist = Mathf.Sqrt(ix * ix + iy * iy);
                    // Pixels more than 0.32 past the inner square are transparent, and since 0.62
                    // + 0.32 = 0.94 a thin clear margin remains. The 0.22–0.32 band takes the dark
                    // color and everything inside it takes the light color.
                    if (dist > 0.32f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    if (dist > 0.22f)
                    {
                        tex.SetPixel(x, y, fill);
                        continue;
                    }
                    tex.SetPixel(x, y, edge);
                }
            }
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            // The pivot is centered and pixels-per-unit equals the texture size.
            var sp = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), s);
            sp.hideFlags = HideFlags.HideAndDontSave;
            return sp;
        }

        static Sprite BuildStarIcon(Color col)
        {
            int s = 64;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float cen = (s - 1) * 0.5f;
            Color outline = new Color(0.10f, 0.12f, 0.20f, 1f);
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float nx = (x - cen) / cen;
                    float ny = (y - cen) / cen;
                    float dist = Mathf.Sqrt(nx * nx + ny * ny);
                    // The angle is turned back a quarter turn so that one of the five points faces
                    // straight up.
                    float ang = Mathf.Atan2(ny, nx) - Mathf.PI * 0.5f;
                    // The radius varies between 0.28 and 0.88 over five lobes. A 0.10-wide outline
                    // lies just inside the edge, and pixels within 0.25 of the center are white.
                    float star = 0.58f + 0.30f * Mathf.Cos(ang * 5f);
                    if (dist > star)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    if (dist > star - 0.10f)
                    {
                        tex.SetPixel(x, y, outline);
                        continue;
                    }
                    bool core = dist < 0.25f;
                    tex.SetPixel(x, y, core ? Color.white : col);
                }
            }
            return FinalizeSprite(tex, s);
        }

        static Sprite BuildBoltIcon(Color col)
        {
            int s = 64;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float cen = (s - 1) * 0.5f;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float nx = (x - cen) / cen;
                    float ny = (y - cen) / cen;
                    // Two slanted bands, both shifting left as ny rises, are offset sideways at ny
                    // 0. The step between them forms the bolt shape.
                    bool upper = ny >= 0f && ny <= 0.85f
                        && nx >= (-0.15f - ny * 0.42f) && nx <= (0.45f - ny * 0.35f);
                    bool lower = ny < 0f && ny >= -0.85f
                        && nx >= (-0.45f - ny * 0.35f) && nx <= (0.15f - ny * 0.42f);
                    tex.SetPixel(x, y, (upper || lower) ? col : Color.clear);
                }
            }
            return FinalizeSprite(tex, s);
        }

        static Sprite BuildHeartIcon(Color col)
        {
            int s = 64;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color outline = new Color(0.18f, 0.08f, 0.16f, 1f);
            float cen = (s - 1) * 0.5f;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    // Uses the implicit heart curve (x²+y²−0.72)³ − x²y³ on coordinates scaled by
                    // 1.25 and shifted by 0.1. Values from −0.08 to 0.04 form the outline band,
                    // and lower values are filled.
                    float nx = (x - cen) / cen * 1.25f;
                    float ny = (y - cen) / cen * 1.25f + 0.1f;
                    float a = nx * nx + ny * ny - 0.72f;
                    float h = a * a * a - nx * nx * ny * ny * ny;
                    if (h > 0.04f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    if (h > -0.08f)
                    {
                        tex.SetPixel(x, y, outline);
                        continue;
                    }
                    tex.SetPixel(x, y, col);
                }
            }
            return FinalizeSprite(tex, s);
        }

        static Sprite BuildDownArrowIcon(Color col)
        {
            int s = 64;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float cen = (s - 1) * 0.5f;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float nx = (x - cen) / cen;
                    float ny = (y - cen) / cen;
                    // The stem covers the upper part, and the triangular head narrows to a point
                    // at ny −0.82. The two shapes overlap between −0.1 and −0.05.
                    bool stem = ny >= -0.1f && ny <= 0.78f && Mathf.Abs(nx) <= 0.24f;
                    bool head = ny < -0.05f && ny >= -0.82f && Mathf.Abs(nx) <= (ny + 0.82f) * 0.88f;
                    tex.SetPixel(x, y, (stem || head) ? col : Color.clear);
                }
            }
            return FinalizeSprite(tex, s);
        }

        static Sprite BuildCrossIcon(Color col)
        {
            int s = 64;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float cen = (s - 1) * 0.5f;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float nx = (x - cen) / cen;
                    float ny = (y - cen) / cen;
                    // Draws a ring between radii 0.62 and 0.84 plus one diagonal band along nx =
                    // ny inside radius 0.76.
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    bool ring = r >= 0.62f && r <= 0.84f;
                    bool xbar = r <= 0.76f && (Mathf.Abs(nx - ny) <= 0.2f);
                    tex.SetPixel(x, y, (ring || xbar) ? col : Color.clear);
                }
            }
            return FinalizeSprite(tex, s);
        }

        static Sprite BuildSkullIcon(Color col)
        {
            int s = 64;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            Color outline = new Color(0.10f, 0.04f, 0.06f, 1f);
            float cen = (s - 1) * 0.5f;
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float nx = (x - cen) / cen;
                    float ny = (y - cen) / cen;
                    // The head is an ellipse centered 0.14 above the middle, with a rectangular
                    // jaw below it. Inside that shape, two eye circles of radius about 0.18 and
                    // three tooth stripes below ny −0.45 take the dark color.
                    bool head = (nx * nx) / 0.52f + (ny - 0.14f) * (ny - 0.14f) / 0.44f <= 1f;
                    bool jaw = ny >= -0.74f && ny <= -0.15f && Mathf.Abs(nx) <= 0.36f;
                    if (!head && !jaw)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    bool eyeL = (nx + 0.25f) * (nx + 0.25f) + (ny - 0.1f) * (ny - 0.1f) <= 0.032f;
                    bool eyeR = (nx - 0.25f) * (nx - 0.25f) + (ny - 0.1f) * (ny - 0.1f) <= 0.032f;
                    bool teeth = ny < -0.45f && (Mathf.Abs(nx) < 0.06f
                        || Mathf.Abs(Mathf.Abs(nx) - 0.20f) < 0.05f);
                    tex.SetPixel(x, y, (eyeL || eyeR || teeth) ? outline : col);
                }
            }
            return FinalizeSprite(tex, s);
        }

        /// <summary>
        /// Shared final step of the icon builders. It hides the texture and sprite from the
        /// hierarchy and from saving, uploads the pixels with Apply, and wraps them as a centered
        /// sprite at s pixels per unit.
        /// </summary>
        static Sprite FinalizeSprite(Texture2D tex, int s)
        {
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            var sp = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), s);
            sp.hideFlags = HideFlags.HideAndDontSave;
            return sp;
        }

        // ------------------------------------------------------------------
        // Inner classes
        // ------------------------------------------------------------------

        sealed class SpinSlot
        {
            public int CasterId;
            public GameObject Root;
            public SpriteRenderer CardBg;
            public SpriteRenderer CardGlow;
            public SpriteRenderer SymbolSr;
            public SpriteRenderer Ring;
            public SpriteRenderer[] OrbitGems;
            /// <summary>
            /// Seconds the reel has been visible; it pauses while the caster is hidden.
            /// </summary>
            public float Elapsed;
            public float Duration;
            /// <summary>
            /// Progress toward the next symbol change, which happens when it reaches 1.
            /// </summary>
            public float ReelAcc;
            public int SymbolIdx;
            /// <summary>
            /// Counts visible frames; every fourth one spawns a sparkle.
            /// </summary>
            public int SparkTick;
        }

        sealed class PopBadge
        {
            public GameObject Root;
            public SpriteRenderer Card;
            public SpriteRenderer Symbol;
            public SpriteRenderer Beam;
            /// <summary>
            /// World position at creation, which the badge rises from.
            /// </summary>
            public Vector3 Anchor;
            public float Age;
            public float Duration;
            public bool IsJackpot;
        }

        sealed class SparkItem
        {
            public GameObject Go;
            public SpriteRenderer Sr;
            /// <summary>
            /// In units per second, changed over time by Gravity.
            /// </summary>
            public Vector3 Vel;
            public float Gravity;
            public float Spin;
            public float Age;
            public float Duration;
            /// <summary>
            /// Start and end uniform scale, interpolated by Age / Duration.
            /// </summary>
            public float S0;
            public float S1;
            public Color C0;
            public Color C1;
        }
    }
}
