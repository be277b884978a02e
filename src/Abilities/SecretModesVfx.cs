/*
 * Draws the visual effects for the secret modes: per-player auras, one-shot bursts, a full-screen
 * flash, sky waves, custom arrows and platform debris, all as sprites parented under one lazily
 * created root object. Callers get the single host through EnsureInstance and then drive it in two
 * ways. The Sync methods are called repeatedly with positions, and they create a persistent sprite
 * on first sight of an id and move it on later calls. The Play, Spawn and Remove methods queue
 * short-lived sprites that LateUpdate ages, animates and destroys. Destroying the root, through
 * ForceClearAll or OnDestroy, removes every sprite at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace BoplAnimePack.Abilities
{
    /// <summary>MonoBehaviour-side secret mode VFX (aura, flash, portals, skyfall, arrows, vanish).</summary>
    public class SecretModesVfx : MonoBehaviour
    {
        /// <summary>
        /// Resolved once through reflection, so the camera's AddTrauma can be reached whatever its
        /// access level; it can be null if no such method exists, and TriggerCameraShake checks for
        /// that before invoking.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CamAddTraumaMethod = AccessTools.Method(typeof(ShakableCamera), "AddTrauma");

        /// <summary>
        /// Singleton host created by EnsureInstance and cleared again in OnDestroy.
        /// </summary>
        private static SecretModesVfx _instance;
        /// <summary>
        /// Procedural arrow sprite, built on first use by GetArrowFxSprite and then reused by every
        /// arrow.
        /// </summary>
        private static Sprite _arrowFxSprite;

        /// <summary>
        /// Persistent sprites keyed by the caller's player, wave or arrow id; each entry lives
        /// until its Remove method, a mode of 0, or a full clear.
        /// </summary>
        private readonly Dictionary<int, ModeAura> _auras = new Dictionary<int, ModeAura>();
        private readonly Dictionary<int, SpriteRenderer> _skyWaves = new Dictionary<int, SpriteRenderer>();
        private readonly Dictionary<int, SpriteRenderer> _customArrows = new Dictionary<int, SpriteRenderer>();
        /// <summary>
        /// One-shot effects advanced by LateUpdate; entries are removed when their sprite is gone
        /// or their Duration has elapsed.
        /// </summary>
        private readonly List<TransientFx> _transients = new List<TransientFx>(128);

        private GameObject _root;
        private SpriteRenderer _screenFlash;
        private float _flashAge;
        private float _flashDur;
        private Color _flashStartCol;
        private bool _flashActive;

        /// <summary>
        /// Three sprites under one parent per player; IsGer records which palette was built, so a
        /// mode change can be detected and the aura rebuilt.
        /// </summary>
        private class ModeAura
        {
            public GameObject Root;
            public SpriteRenderer Glow;
            public SpriteRenderer RingA;
            public SpriteRenderer RingB;
            public bool IsGer;
        }

        /// <summary>
        /// Start and end values that LateUpdate interpolates between over Duration seconds; Spin is
        /// degrees per second and Vel is units per second.
        /// </summary>
        private class TransientFx
        {
            public SpriteRenderer Sr;
            public Vector3 StartPos;
            public Vector3 Vel;
            public float StartScale;
            public float EndScale;
            public Color StartCol;
            public Color EndCol;
            public float Age;
            public float Duration;
            public float Spin;
        }

        /// <summary>
        /// The instance check also requires a live GameObject; otherwise a new host object is
        /// created, and callers always receive a usable component.
        /// </summary>
        public static SecretModesVfx EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null)
            {
                return _instance;
            }
            var go = new GameObject("BoplAnimePack_SecretModesVfxHost");
            _instance = go.AddComponent<SecretModesVfx>();
            return _instance;
        }

        /// <summary>
        /// Does nothing when no host exists yet.
        /// </summary>
        public static void ForceClearAll()
        {
            if (_instance != null)
            {
                _instance.ClearAllInternal();
            }
        }

        /// <summary>
        /// Every sprite is parented here, so destroying this one object tears down all effects
        /// together.
        /// </summary>
        private void EnsureRoot()
        {
            if (_root == null)
            {
                _root = new GameObject("SecretModes_VfxRoot");
            }
        }

        private void OnDestroy()
        {
            ClearAllInternal();
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Only the bookkeeping is cleared here; the sprites themselves go when _root is destroyed,
        /// because all of them, the screen flash included, are its children.
        /// </summary>
        private void ClearAllInternal()
        {
            _auras.Clear();
            _skyWaves.Clear();
            _customArrows.Clear();
            _transients.Clear();
            _flashActive = false;
            _screenFlash = null;
            if (_root != null)
            {
                Destroy(_root);
                _root = null;
            }
        }

        /// <summary>
        /// Call this every frame for each player. A modeInt of 0 tears the aura down, 1 selects the
        /// gold and green Ger palette, and any other value selects the crimson palette.
        /// </summary>
        public void SyncPlayerAura(int playerId, Vec2 pos, int modeInt)
        {
            if (modeInt == 0)
            {
                if (_auras.TryGetValue(playerId, out var old))
                {
                    if (old != null && old.Root != null)
                    {
                        Destroy(old.Root);
                    }
                    _auras.Remove(playerId);
                }
                return;
            }

            bool ger = modeInt == 1;
            EnsureRoot();
            // Rebuilds the aura when it is missing, when its objects were destroyed, or when the
            // palette no longer matches the requested mode.
            if (!_auras.TryGetValue(playerId, out var aura) || aura == null || aura.Root == null || aura.IsGer != ger)
            {
                if (aura != null && aura.Root != null)
                {
                    Destroy(aura.Root);
                }
                var go = new GameObject("SecretAura_" + playerId);
                go.transform.SetParent(_root.transform, false);
                // The scales passed to CreateSprite here are overwritten by the pulse code below
                // in this same call.
                var glowCol = ger ? new Color(1f, 0.88f, 0.28f, 0.36f) : new Color(0.28f, 0.02f, 0.14f, 0.46f);
                var ringCol = ger ? new Color(1f, 0.94f, 0.45f, 0.72f) : new Color(0.85f, 0.08f, 0.24f, 0.72f);
                var ringCol2 = ger ? new Color(0.45f, 1f, 0.65f, 0.55f) : new Color(0.42f, 0.06f, 0.62f, 0.55f);
                aura = new ModeAura
                {
                    Root = go,
                    Glow = CreateSprite(go.transform, "AuraGlow", VfxHelper.GetSoftGlowSprite(), Vector3.zero, 3.6f, glowCol, 260),
                    RingA = CreateSprite(go.transform, "AuraRingA", VfxHelper.GetRingSprite(), Vector3.zero, 2.5f, ringCol, 261),
                    RingB = CreateSprite(go.transform, "AuraRingB", VfxHelper.GetRingSprite(), Vector3.zero, 3.2f, ringCol2, 260),
                    IsGer = ger
                };
                _auras[playerId] = aura;
            }

            var center = new Vector3(pos.x, pos.y, -1.08f);
            // Unscaled time keeps the pulse and spin running even when Time.timeScale is slowed or
            // zero.
            var t = Time.unscaledTime;
            if (aura.Glow != null)
            {
                aura.Glow.transform.position = center;
                // The glow breathes between 3.15 and 3.85 at 6.5 rad/s; with t = 0.24, sin(1.56) ≈
                // 1 gives the maximum of about 3.85.
                float pulse = 3.5f + Mathf.Sin(t * 6.5f) * 0.35f;
                aura.Glow.transform.localScale = new Vector3(pulse, pulse, 1f);
            }
            if (aura.RingA != null)
            {
                aura.RingA.transform.position = center;
                float s = 2.4f + Mathf.Sin(t * 8f) * 0.22f;
                aura.RingA.transform.localScale = new Vector3(s, s, 1f);
                // The rotation is absolute, angle = t × speed, so RingA turns at 65°/s in Ger mode
                // and −45°/s otherwise, with no stored state.
                aura.RingA.transform.rotation = Quaternion.Euler(0f, 0f, t * (ger ? 65f : -45f));
            }
            if (aura.RingB != null)
            {
                aura.RingB.transform.position = center;
                float s2 = 3.25f + Mathf.Cos(t * 5f) * 0.28f;
                aura.RingB.transform.localScale = new Vector3(s2, s2, 1f);
            }
        }

        /// <summary>
        /// One ring expands from 1 to 9.5 and a glow from 2.2 to 7.5 while both fade to the
        /// transparent secondary colour, and the screen is tinted at the same time.
        /// </summary>
        public void PlayModeToggleFlash(Vec2 pos, bool isGer)
        {
            EnsureRoot();
            var center = new Vector3(pos.x, pos.y, -1.26f);
            var primary = isGer ? new Color(1f, 0.92f, 0.35f, 1f) : new Color(0.85f, 0.06f, 0.22f, 1f);
            var secondary = isGer ? new Color(0.45f, 1f, 0.72f, 0f) : new Color(0.18f, 0.02f, 0.26f, 0f);

            AddTransient(VfxHelper.GetRingSprite(), center, Vector3.zero, 1f, 9.5f, primary, secondary, 0.42f, 286, isGer ? 160f : -140f);
            AddTransient(VfxHelper.GetSoftGlowSprite(), center, Vector3.zero, 2.2f, 7.5f, primary, secondary, 0.38f, 285, 0f);
            TriggerScreenFlash(isGer ? new Color(1f, 0.9f, 0.35f, 0.26f) : new Color(0.28f, 0.02f, 0.14f, 0.34f), 0.38f);
        }

        /// <summary>
        /// This inverts the toggle flash: a pale ring collapses from 5.2 down to 0.35 over 0.3 s.
        /// </summary>
        public void PlayModeOffFlash(Vec2 pos)
        {
            EnsureRoot();
            var center = new Vector3(pos.x, pos.y, -1.26f);
            AddTransient(VfxHelper.GetRingSprite(), center, Vector3.zero, 5.2f, 0.35f, new Color(0.85f, 0.88f, 0.95f, 0.85f), new Color(0.35f, 0.38f, 0.45f, 0f), 0.3f, 286, -120f);
        }

        /// <summary>
        /// Leaves a trail of afterimages of the victim's own sprite between the two positions, with
        /// bursts at both ends, a screen flash and a camera shake.
        /// </summary>
        public void PlayGerRtzStaircase(SlimeController victim, Vec2 fromPos, Vec2 toPos)
        {
            EnsureRoot();
            // Falls back to a circle sprite, unit scale and no flip when there is no victim or it
            // has no player sprite.
            Sprite spr = victim?.GetPlayerSprite()?.sprite ?? VfxHelper.GetCircleSprite();
            Vector3 baseScale = victim != null && victim.GetPlayerSprite() != null
                ? victim.GetPlayerSprite().transform.lossyScale
                : Vector3.one;
            bool flip = victim?.GetPlayerSprite()?.flipX ?? false;

            Vector3 from = new Vector3(fromPos.x, fromPos.y, -1.2f);
            Vector3 to = new Vector3(toPos.x, toPos.y, -1.2f);
            // When the two points are almost the same, the end is moved 4.5 units sideways and 1.6
            // up, so the ghosts still spread out. For example, with flip true and from (0,0) the
            // end becomes (4.5,1.6).
            if (Vector3.Distance(from, to) < 1.2f)
            {
                to = from + new Vector3(flip ? 4.5f : -4.5f, 1.6f, 0f);
            }

            // Nine ghosts with f = 0, 0.125 … 1: the first sits exactly on from and the last on
            // to.
            for (int i = 0; i < 9; i++)
            {
                float f = i / 8f;
                Vector3 p = Vector3.Lerp(from, to, f);
                var c0 = Color.Lerp(new Color(1f, 0.92f, 0.32f, 0.88f), new Color(0.32f, 1f, 0.65f, 0.45f), f);
                var c1 = new Color(c0.r, c0.g, c0.b, 0f);
                var go = new GameObject("GER_StairGhost_" + i);
                go.transform.SetParent(_root.transform, false);
                go.transform.position = p;
                // Later ghosts start up to 12% smaller. From the first frame on, LateUpdate
                // applies the x component of baseScale to both axes.
                go.transform.localScale = baseScale * (1f - f * 0.12f);
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = spr;
                sr.flipX = flip;
                sr.color = c0;
                // Sorting runs from 282 down to 274, so the ghosts nearer the start are drawn on
                // top.
                sr.sortingOrder = 282 - i;
                _transients.Add(new TransientFx
                {
                    Sr = sr,
                    StartPos = p,
                    Vel = Vector3.zero,
                    StartScale = baseScale.x * (1f - f * 0.12f),
                    EndScale = baseScale.x * (0.88f - f * 0.1f),
                    StartCol = c0,
                    EndCol = c1,
                    Age = 0f,
                    Duration = 0.55f + f * 0.35f,
                    Spin = 0f
                });
            }

            PlayGerRtzBurst(fromPos);
            PlayGerRtzBurst(toPos);
            TriggerScreenFlash(new Color(1f, 0.94f, 0.45f, 0.34f), 0.42f);
            TriggerCameraShake(0.45f);
        }

        public void PlayGerRtzBurst(Vec2 pos)
        {
            EnsureRoot();
            var center = new Vector3(pos.x, pos.y, -1.26f);
            // A ring collapses from 6.2 to 0.4 while the glow expands from 1.2 to 6.8, both over
            // about a third of a second.
            AddTransient(VfxHelper.GetRingSprite(), center, Vector3.zero, 6.2f, 0.4f, new Color(1f, 0.92f, 0.35f, 1f), new Color(0.38f, 1f, 0.65f, 0f), 0.34f, 287, -200f);
            AddTransient(VfxHelper.GetSoftGlowSprite(), center, Vector3.zero, 1.2f, 6.8f, new Color(1f, 0.98f, 0.72f, 0.92f), new Color(1f, 0.8f, 0.18f, 0f), 0.32f, 286, 0f);
        }

        public void PlayCalamityPortal(Vec2 pos)
        {
            EnsureRoot();
            var center = new Vector3(pos.x, pos.y, -1.26f);
            // A dark disc shrinks while a crimson ring spinning at 180°/s grows, both over 0.34 s.
            AddTransient(VfxHelper.GetCircleSprite(), center, Vector3.zero, 3.2f, 0.15f, new Color(0.08f, 0f, 0.1f, 0.96f), new Color(0.08f, 0f, 0.1f, 0f), 0.34f, 285, 0f);
            AddTransient(VfxHelper.GetRingSprite(), center, Vector3.zero, 0.6f, 4.6f, new Color(0.95f, 0.08f, 0.22f, 1f), new Color(0.28f, 0.02f, 0.36f, 0f), 0.34f, 286, 180f);
        }

        /// <summary>
        /// Call this repeatedly with the wave's current position and radius. The glow is stretched
        /// taller than wide, so radius 2 gives 4.2 × 5.2.
        /// </summary>
        public void SyncSkyWave(int waveId, Vec2 pos, float radius)
        {
            EnsureRoot();
            if (!_skyWaves.TryGetValue(waveId, out var sr) || sr == null)
            {
                sr = CreateSprite(_root.transform, "WoU_SkyWave_" + waveId, VfxHelper.GetSoftGlowSprite(), Vector3.zero, radius * 2.1f, new Color(0.92f, 0.08f, 0.2f, 0.95f), 285);
                _skyWaves[waveId] = sr;
            }
            sr.transform.position = new Vector3(pos.x, pos.y, -1.24f);
            sr.transform.localScale = new Vector3(radius * 2.1f, radius * 2.6f, 1f);
        }

        /// <summary>
        /// The impact burst and the camera shake play only when impact is true; the wave sprite is
        /// removed either way.
        /// </summary>
        public void RemoveSkyWave(int waveId, Vec2 pos, bool impact)
        {
            if (_skyWaves.TryGetValue(waveId, out var sr))
            {
                if (sr != null)
                {
                    Destroy(sr.gameObject);
                }
                _skyWaves.Remove(waveId);
            }
            if (impact)
            {
                var center = new Vector3(pos.x, pos.y, -1.28f);
                AddTransient(VfxHelper.GetCircleSprite(), center, Vector3.zero, 1.5f, 7.6f, new Color(0.14f, 0.01f, 0.06f, 0.96f), new Color(0.9f, 0.08f, 0.18f, 0f), 0.38f, 286, 0f);
                AddTransient(VfxHelper.GetRingSprite(), center, Vector3.zero, 1f, 9.8f, new Color(1f, 0.12f, 0.24f, 1f), new Color(0.32f, 0.02f, 0.4f, 0f), 0.42f, 287, -140f);
                TriggerCameraShake(0.48f);
            }
        }

        /// <summary>
        /// The arrow sprite's head points along +X, so rotating by atan2 of dir aligns it with the
        /// flight direction. For example, dir (0,−1) gives −90°, and a zero dir gives 0°, pointing
        /// right.
        /// </summary>
        public void SyncCustomArrow(int arrowId, Vec2 pos, Vec2 dir)
        {
            EnsureRoot();
            if (!_customArrows.TryGetValue(arrowId, out var sr) || sr == null)
            {
                sr = CreateSprite(_root.transform, "WoU_Arrow_" + arrowId, GetArrowFxSprite(), Vector3.zero, 2.8f, new Color(1f, 0.16f, 0.26f, 1f), 286);
                _customArrows[arrowId] = sr;
            }
            sr.transform.position = new Vector3(pos.x, pos.y, -1.24f);
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            sr.transform.rotation = Quaternion.Euler(0f, 0f, ang);
        }

        /// <summary>
        /// A glow that shrinks from 1.35 to 0.12 in 0.22 s; calling this often along the arrow's
        /// path leaves a fading trail.
        /// </summary>
        public void SpawnArrowTrail(Vec2 pos)
        {
            EnsureRoot();
            var center = new Vector3(pos.x, pos.y, -1.22f);
            AddTransient(VfxHelper.GetSoftGlowSprite(), center, Vector3.zero, 1.35f, 0.12f, new Color(1f, 0.14f, 0.24f, 0.88f), new Color(0.18f, 0.01f, 0.14f, 0f), 0.22f, 284, 0f);
        }

        /// <summary>
        /// The hit ring is spawned at pos even when arrowId was never synced or was already
        /// removed.
        /// </summary>
        public void RemoveCustomArrow(int arrowId, Vec2 pos)
        {
            if (_customArrows.TryGetValue(arrowId, out var sr))
            {
                if (sr != null)
                {
                    Destroy(sr.gameObject);
                }
                _customArrows.Remove(arrowId);
            }
            var center = new Vector3(pos.x, pos.y, -1.26f);
            AddTransient(VfxHelper.GetRingSprite(), center, Vector3.zero, 0.6f, 4.2f, new Color(1f, 0.15f, 0.25f, 0.95f), new Color(0.2f, 0.02f, 0.25f, 0f), 0.26f, 286, 90f);
        }

        public void PlayPlatformVanish(Vec2 center, float span)
        {
            EnsureRoot();
            var c = new Vector3(center.x, center.y, -1.26f);
            // Clamping keeps the effect readable: a span of 20 becomes 14, so the ring collapses
            // from 11.9 down to 0.3.
            float s = Mathf.Clamp(span, 4f, 14f);
            AddTransient(VfxHelper.GetRingSprite(), c, Vector3.zero, s * 0.85f, 0.3f, new Color(0.92f, 0.08f, 0.22f, 0.96f), new Color(0.1f, 0f, 0.14f, 0f), 0.42f, 286, 120f);

            // Fourteen square shards alternate between dark and crimson. They are scattered across
            // 90% of the span and ±1.2 vertically, with velocities biased downward (y from −9 to
            // 2).
            for (int i = 0; i < 14; i++)
            {
                Vector3 p = c + new Vector3(UnityEngine.Random.Range(-s * 0.45f, s * 0.45f), UnityEngine.Random.Range(-1.2f, 1.2f), 0f);
                Vector3 vel = new Vector3(UnityEngine.Random.Range(-4f, 4f), UnityEngine.Random.Range(-9f, 2f), 0f);
                var primary = (i % 2 == 0) ? new Color(0.14f, 0.02f, 0.18f, 0.95f) : new Color(0.95f, 0.12f, 0.24f, 0.95f);
                AddTransient(VfxHelper.GetSquareSprite(), p, vel, 0.85f, 0.08f, primary, new Color(primary.r, primary.g, primary.b, 0f), 0.48f, 287, UnityEngine.Random.Range(-240f, 240f));
            }
            TriggerCameraShake(0.42f);
        }

        /// <summary>
        /// Only one overlay object is ever made. A new trigger replaces the colour and restarts the
        /// fade rather than stacking, and durations under 0.12 s are raised to 0.12 s.
        /// </summary>
        private void TriggerScreenFlash(Color col, float dur)
        {
            EnsureRoot();
            if (_screenFlash == null)
            {
                _screenFlash = VfxHelper.CreateScreenOverlay("SecretMode_Flash", col, true, 293);
                _screenFlash.transform.SetParent(_root.transform, true);
            }
            _flashStartCol = col;
            _flashDur = Mathf.Max(0.12f, dur);
            _flashAge = 0f;
            _flashActive = true;
        }

        private void LateUpdate()
        {
            // Capping dt at 0.05 s means a long frame hitch advances the effects by at most 50 ms
            // instead of skipping them to their end.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (dt <= 0f)
            {
                return;
            }

            if (_flashActive && _screenFlash != null)
            {
                _flashAge += dt;
                if (_flashAge >= _flashDur)
                {
                    _flashActive = false;
                    // At expiry the overlay is made fully transparent rather than destroyed, so
                    // the next flash can reuse it.
                    _screenFlash.color = new Color(0f, 0f, 0f, 0f);
                }
                else
                {
                    // The overlay is refitted on every active frame so it keeps covering the view
                    // if the camera moves or zooms; alpha falls linearly to 0.
                    VfxHelper.FitSpriteToCamera(_screenFlash);
                    float f = _flashAge / _flashDur;
                    var c = _flashStartCol;
                    c.a = _flashStartCol.a * (1f - f);
                    _screenFlash.color = c;
                }
            }

            // The list is walked backwards so that RemoveAt does not shift entries that have not
            // been visited yet.
            for (int i = _transients.Count - 1; i >= 0; i--)
            {
                var fx = _transients[i];
                fx.Age += dt;
                if (fx.Sr == null || fx.Age >= fx.Duration)
                {
                    if (fx.Sr != null)
                    {
                        Destroy(fx.Sr.gameObject);
                    }
                    _transients.RemoveAt(i);
                    continue;
                }

                float normalized = fx.Age / fx.Duration;
                // An ease-out curve for scale: at halfway, 1 − 0.5^2.3 ≈ 0.80, so most of the size
                // change happens early.
                float eased = 1f - Mathf.Pow(1f - normalized, 2.3f);
                // The travel factor drops to 0.75 at the end, which acts as a slowdown. A shard
                // with Vel (0,−9) and a 0.48 s life ends 9 × 0.48 × 0.75 ≈ 3.24 units below its
                // start.
                fx.Sr.transform.position = fx.StartPos + fx.Vel * (fx.Age * (1f - 0.25f * normalized));
                float scale = Mathf.Lerp(fx.StartScale, fx.EndScale, eased);
                fx.Sr.transform.localScale = new Vector3(scale, scale, 1f);
                // Effects with almost no spin keep the rotation they were created with instead of
                // being reset every frame.
                if (Mathf.Abs(fx.Spin) > 0.01f)
                {
                    fx.Sr.transform.rotation = Quaternion.Euler(0f, 0f, fx.Age * fx.Spin);
                }
                // Colour, unlike scale, is interpolated linearly over the effect's life.
                fx.Sr.color = Color.Lerp(fx.StartCol, fx.EndCol, normalized);
            }
        }

        /// <summary>
        /// Duration is floored at 0.05 s so that Age / Duration in LateUpdate never divides by
        /// zero.
        /// </summary>
        private void AddTransient(Sprite sprite, Vector3 pos, Vector3 vel, float sScale, float eScale, Color sCol, Color eCol, float dur, int order, float spin)
        {
            EnsureRoot();
            var sr = CreateSprite(_root.transform, "SecFx", sprite, pos, sScale, sCol, order);
            _transients.Add(new TransientFx
            {
                Sr = sr,
                StartPos = pos,
                Vel = vel,
                StartScale = sScale,
                EndScale = eScale,
                StartCol = sCol,
                EndCol = eCol,
                Age = 0f,
                Duration = Mathf.Max(0.05f, dur),
                Spin = spin
            });
        }

        /// <summary>
        /// Shake is best-effort. With no ShakableCamera in the scene or no resolved method it does
        /// nothing, and any exception thrown by the lookup or the invoke is swallowed.
        /// </summary>
        private static void TriggerCameraShake(float trauma)
        {
            try
            {
                // This searches the loaded scene on every call instead of caching a camera.
                var cam = FindObjectOfType<ShakableCamera>();
                if (cam != null && CamAddTraumaMethod != null)
                {
                    CamAddTraumaMethod.Invoke(cam, new object[] { trauma });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The world position is set after parenting, with uniform scale in x and y, so the result
        /// does not depend on where the parent is.
        /// </summary>
        private static SpriteRenderer CreateSprite(Transform parent, string name, Sprite sprite, Vector3 pos, float scale, Color col, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            go.transform.localScale = new Vector3(scale, scale, 1f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = col;
            sr.sortingOrder = order;
            return sr;
        }

        /// <summary>
        /// Arrow shaft + head + fletching. Head points right (+X).
        /// </summary>
        private static Sprite GetArrowFxSprite()
        {
            if (_arrowFxSprite != null)
            {
                return _arrowFxSprite;
            }
            // A 96 × 32 texture at 48 pixels per unit gives a sprite 2 × 0.67 units at scale 1, so
            // the 2.8 used by SyncCustomArrow gives about 5.6 units long.
            const int w = 96;
            const int h = 32;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[w * h];
            float cy = (h - 1) / 2f;
            for (int y = 0; y < h; y++)
            {
                // nx runs 0 to 1 from tail to tip, and ny runs −1 to 1 from the bottom row to the
                // top, so ay is the distance from the centre line.
                float ny = (y - cy) / cy;
                for (int x = 0; x < w; x++)
                {
                    float nx = x / (float)(w - 1);
                    float ay = Mathf.Abs(ny);
                    bool shaft = nx >= 0.05f && nx <= 0.72f && ay <= 0.18f;
                    // The head is a triangle whose half-height shrinks to zero at the tip: at nx =
                    // 0.65 it is 0.924, and at 0.98 it is 0.
                    bool head = nx >= 0.65f && nx <= 0.98f && ay <= (0.98f - nx) * 2.8f;
                    bool fletch = nx >= 0.02f && nx <= 0.22f && ay <= 0.55f && ay >= 0.14f;
                    if (!shaft && !head && !fletch)
                    {
                        pixels[y * w + x] = new Color32(0, 0, 0, 0);
                    }
                    else
                    {
                        // The head is drawn white and the shaft and fletching a light pink; the
                        // SpriteRenderer colour set by the caller then tints both.
                        byte g = head ? (byte)255 : (byte)220;
                        pixels[y * w + x] = new Color32(255, g, g, 255);
                    }
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _arrowFxSprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 48f);
            return _arrowFxSprite;
        }
    }
}
