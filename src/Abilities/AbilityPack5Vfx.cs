/*
 * Draws the visual effects for three abilities: a spinning gold nail with its victim spiral, water
 * bubbles with a low-friction aura, and a purple checkpoint-and-return glitch. Every sprite sits
 * under one lazily created root GameObject, owned by a single host component that EnsureInstance
 * creates on demand. Callers drive two kinds of effect. Persistent sprites are keyed by a caller
 * id, refreshed through the Sync methods and destroyed by the Remove methods or an inactive flag.
 * Fire-and-forget transients, and one timed screen flash, are aged, moved, scaled and faded in
 * LateUpdate. Destroying the root in ClearAllInternal takes every child sprite with it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Ability Pack 5 — VFX dành riêng cho các kỹ năng:
    /// Tusk 4 Nail · Soft&Wet · Roppongi Blockade Duarute.
    /// Sprite xoáy và bong bóng sinh procedural tại runtime.
    /// </summary>
    public class AbilityPack5Vfx : MonoBehaviour
    {
        /// <summary>
        /// Current host component; EnsureInstance replaces it once Unity reports it or its
        /// GameObject destroyed, and OnDestroy nulls it only if it still points at this component.
        /// </summary>
        private static AbilityPack5Vfx _instance;
        /// <summary>
        /// Resolved once by reflection. TriggerCameraShake skips the shake when the lookup returned
        /// null.
        /// </summary>
        private static readonly MethodInfo CamAddTraumaMethod = AccessTools.Method(typeof(ShakableCamera), "AddTrauma");

        /// <summary>
        /// Procedural textures shared by every instance. They are built on first request and kept
        /// for the rest of the process.
        /// </summary>
        private static Sprite _spiralSprite;
        private static Sprite _bubbleSprite;

        /// <summary>
        /// Parent of every sprite and overlay this component creates, so destroying it removes all
        /// of them at once.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// Persistent sprites keyed by the id the caller passes. An entry whose sprite was
        /// destroyed elsewhere is detected through Unity's null check and recreated on the next
        /// Sync call.
        /// </summary>
        private readonly Dictionary<int, SpriteRenderer> _tuskProjectiles = new Dictionary<int, SpriteRenderer>();
        private readonly Dictionary<int, SpriteRenderer> _tuskVictimSpirals = new Dictionary<int, SpriteRenderer>();
        private readonly Dictionary<int, SpriteRenderer> _swBubbles = new Dictionary<int, SpriteRenderer>();
        private readonly Dictionary<int, SpriteRenderer> _swPlayerAuras = new Dictionary<int, SpriteRenderer>();
        /// <summary>
        /// Short-lived effects that LateUpdate advances each frame. The capacity of 96 is only the
        /// list's starting size, not a limit.
        /// </summary>
        private readonly List<TransientFx> _transients = new List<TransientFx>(96);

        /// <summary>
        /// Full-screen flash state set by PlayRbdTrigger and faded by LateUpdate until _rbdFlashAge
        /// reaches _rbdFlashDur.
        /// </summary>
        private SpriteRenderer _rbdOverlay;
        private SpriteRenderer _rbdVignette;
        private float _rbdFlashAge;
        private float _rbdFlashDur;
        private bool _rbdFlashActive;

        /// <summary>
        /// One transient effect. StartPos, Vel and the start/end scale and colour are fixed at
        /// creation, and only Age changes afterwards. Spin is in degrees per second.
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

        public static AbilityPack5Vfx EnsureInstance()
        {
            // Unity's overloaded null check makes a destroyed component or GameObject count as
            // null, so a destroyed host is replaced instead of reused.
            if (_instance != null && _instance.gameObject != null) return _instance;
            var host = new GameObject("BoplAnimePack_AbilityPack5VfxHost");
            _instance = host.AddComponent<AbilityPack5Vfx>();
            return _instance;
        }

        public static void ForceClearAll()
        {
            // Does nothing if no host exists yet.
            if (_instance != null) _instance.ClearAllInternal();
        }

        private void EnsureRoot()
        {
            if (_root == null)
                _root = new GameObject("AbilityPack5_VfxRoot");
        }

        private void OnDestroy()
        {
            // Dictionary and list entries are only dropped here, because destroying the root
            // destroys the sprites themselves. The overlays are reparented under the root, so they
            // go with it.
            ClearAllInternal();
            if (_instance == this) _instance = null;
        }

        private void ClearAllInternal()
        {
            _tuskProjectiles.Clear();
            _tuskVictimSpirals.Clear();
            _swBubbles.Clear();
            _swPlayerAuras.Clear();
            _transients.Clear();
            _rbdFlashActive = false;
            _rbdOverlay = null;
            _rbdVignette = null;
            if (_root != null)
            {
                Destroy(_root);
                _root = null;
            }
        }

        /* =====================================================
         * TUSK 4 — Giáo xoay vàng + hồng
         * ===================================================== */

        public void SyncTuskProjectile(int projId, Vec2 pos, Vec2 dir)
        {
            // Called repeatedly while the projectile lives. The first call for an id creates its
            // sprite, and later calls only move, spin and pulse it.
            EnsureRoot();
            if (!_tuskProjectiles.TryGetValue(projId, out var sr) || sr == null)
            {
                sr = CreateSprite(_root.transform, "Tusk4_Nail_" + projId, GetSpiralSprite(), Vector3.zero,
                    2.2f, new Color(1f, 0.85f, 0.22f, 1f), 284);
                _tuskProjectiles[projId] = sr;
            }

            sr.transform.position = new Vector3((float)pos.x, (float)pos.y, -1.22f);
            // The frame delta is capped at 0.05 s, so one call turns the nail at most 46 degrees,
            // even after a long stall.
            sr.transform.Rotate(0f, 0f, -920f * Mathf.Min(Time.unscaledDeltaTime, 0.05f));
            // Uses scaled Time.time, so the pulse freezes when time scale is zero while the spin
            // keeps going. The scale swings between 1.93 and 2.37, replacing the 2.2 given at
            // creation.
            float pulse = 2.15f + Mathf.Sin(Time.time * 24f) * 0.22f;
            sr.transform.localScale = new Vector3(pulse, pulse, 1f);
        }

        public void SpawnTuskTrail(Vec2 pos)
        {
            Vector3 pp = new Vector3((float)pos.x, (float)pos.y, -1.2f);
            // Random.value is above 0.35 about 65% of the time, so roughly two trail puffs in
            // three are gold and the rest pink.
            Color col = UnityEngine.Random.value > 0.35f
                ? new Color(1f, 0.84f, 0.18f, 0.92f)
                : new Color(1f, 0.45f, 0.78f, 0.88f);
            AddTransient(GetSpiralSprite(), pp, Vector3.zero, 1.35f, 0.15f, col,
                new Color(col.r, col.g, col.b, 0f), 0.26f, 282, -520f);
        }

        public void RemoveTuskProjectile(int projId, Vec2 pos, bool hitEnemy)
        {
            // The burst below plays even when the id was never synced or was already removed.
            if (_tuskProjectiles.TryGetValue(projId, out var sr))
            {
                if (sr != null) Destroy(sr.gameObject);
                _tuskProjectiles.Remove(projId);
            }

            Vector3 pp = new Vector3((float)pos.x, (float)pos.y, -1.25f);
            // The ring grows from 0.8 to 6.4 on a hit, or to 3.4 on a miss, while fading from gold
            // to transparent pink.
            AddTransient(VfxHelper.GetRingSprite(), pp, Vector3.zero,
                0.8f, hitEnemy ? 6.4f : 3.4f,
                new Color(1f, 0.86f, 0.2f, 1f), new Color(1f, 0.35f, 0.75f, 0f), 0.34f,
                286, 260f);

            int sparkCount = hitEnemy ? 14 : 6;
            for (int i = 0; i < sparkCount; i++)
            {
                // The sparks are spread evenly around a circle, for example 6 sparks at 60 degrees
                // apart on a miss. Each spark gets its own random speed.
                float ang = i * (Mathf.PI * 2f / sparkCount);
                float spd = UnityEngine.Random.Range(4f, hitEnemy ? 12f : 7f);
                Color col = (i % 2 == 0)
                    ? new Color(1f, 0.88f, 0.24f, 1f)
                    : new Color(1f, 0.42f, 0.8f, 1f);
                AddTransient(VfxHelper.GetSoftGlowSprite(), pp,
                    new Vector3(Mathf.Cos(ang) * spd, Mathf.Sin(ang) * spd, 0f),
                    0.75f, 0.1f, col, new Color(col.r, col.g, col.b, 0f), 0.36f,
                    285, 0f);
            }

            if (hitEnemy) TriggerCameraShake(0.4f);
        }

        /// <summary>Chớp xanh/vàng khi gai xuyên Infinity Stone.</summary>
        public void PlayInfinityPierceFlash(Vec2 pos)
        {
            // Two overlapping bursts: a ring turning one way and a spiral spinning the other way
            // at twice the rate. Both grow and fade in about 0.37 s.
            Vector3 pp = new Vector3((float)pos.x, (float)pos.y, -1.28f);
            AddTransient(VfxHelper.GetRingSprite(), pp, Vector3.zero,
                1f, 7.2f, new Color(0.28f, 0.82f, 1f, 1f),
                new Color(1f, 0.85f, 0.18f, 0f), 0.38f,
                288, -320f);
            AddTransient(GetSpiralSprite(), pp, Vector3.zero,
                1.2f, 5.2f, new Color(1f, 0.92f, 0.35f, 0.98f),
                new Color(1f, 0.4f, 0.82f, 0f), 0.36f,
                289, 640f);
            TriggerCameraShake(0.32f);
        }

        /// <summary>Xoáy trên nạn nhân trong lúc hiệu ứng Tusk còn hoạt động.</summary>
        public void SyncTuskVictimSpiral(int victimId, Vec2 pos, bool active)
        {
            // An inactive call removes the victim's spiral if one exists, so it can be sent every
            // frame without creating anything.
            if (!active)
            {
                if (_tuskVictimSpirals.TryGetValue(victimId, out var old))
                {
                    if (old != null) Destroy(old.gameObject);
                    _tuskVictimSpirals.Remove(victimId);
                }
                return;
            }

            EnsureRoot();
            if (!_tuskVictimSpirals.TryGetValue(victimId, out var sr) || sr == null)
            {
                sr = CreateSprite(_root.transform, "Tusk4_VictimSpiral_" + victimId, GetSpiralSprite(),
                    Vector3.zero, 3.6f, new Color(1f, 0.84f, 0.18f, 0.9f),
                    283);
                _tuskVictimSpirals[victimId] = sr;
            }

            sr.transform.position = new Vector3((float)pos.x, (float)pos.y, -1.18f);
            // Only position and rotation are refreshed, so the spiral keeps its creation scale of
            // 3.6.
            sr.transform.Rotate(0f, 0f, -720f * Mathf.Min(Time.unscaledDeltaTime, 0.05f));
        }

        /* =====================================================
         * SOFT & WET — Bóng nước và hào quang mất ma sát
         * ===================================================== */

        public void SyncSoftWetBubble(int bubbleId, Vec2 pos)
        {
            EnsureRoot();
            if (!_swBubbles.TryGetValue(bubbleId, out var sr) || sr == null)
            {
                sr = CreateSprite(_root.transform, "SW_Bubble_" + bubbleId, GetBubbleSprite(),
                    Vector3.zero, 2.2f, Color.white, 283);
                _swBubbles[bubbleId] = sr;
            }

            // X and Y wobble in opposite phase, squashing the bubble while their sum stays at 4.5.
            // Adding bubbleId to the phase keeps different bubbles from wobbling in step.
            float wobbleX = 2.25f + Mathf.Sin(Time.time * 9f + bubbleId) * 0.14f;
            float wobbleY = 2.25f - Mathf.Sin(Time.time * 9f + bubbleId) * 0.14f;
            sr.transform.position = new Vector3((float)pos.x, (float)pos.y, -1.2f);
            sr.transform.localScale = new Vector3(wobbleX, wobbleY, 1f);
        }

        public void RemoveSoftWetBubble(int bubbleId, Vec2 pos)
        {
            if (_swBubbles.TryGetValue(bubbleId, out var sr))
            {
                if (sr != null) Destroy(sr.gameObject);
                _swBubbles.Remove(bubbleId);
            }

            // The pop plays even if no bubble sprite was registered for this id.
            Vector3 pp = new Vector3((float)pos.x, (float)pos.y, -1.24f);
            AddTransient(VfxHelper.GetRingSprite(), pp, Vector3.zero,
                1.4f, 4.8f, new Color(0.55f, 0.95f, 1f, 0.95f),
                new Color(0.88f, 0.55f, 1f, 0f), 0.28f,
                285, 0f);
            for (int i = 0; i < 10; i++)
            {
                // Ten droplets, 36 degrees apart, each shrinking from 0.55 to 0.08 over 0.34 s.
                float ang = i * (Mathf.PI * 2f / 10f);
                float spd = UnityEngine.Random.Range(3f, 8.5f);
                Color col = (i % 2 == 0)
                    ? new Color(0.55f, 0.96f, 1f, 0.95f)
                    : new Color(0.9f, 0.65f, 1f, 0.95f);
                AddTransient(GetBubbleSprite(), pp,
                    new Vector3(Mathf.Cos(ang) * spd, Mathf.Sin(ang) * spd, 0f),
                    0.55f, 0.08f, col, new Color(col.r, col.g, col.b, 0f), 0.34f,
                    285, 0f);
            }
        }

        /// <summary>
        /// Follows the same rule as SyncTuskVictimSpiral: an inactive flag removes the aura and
        /// returns.
        /// </summary>
        public void SyncFrictionStolenAura(int playerId, Vec2 pos, bool active)
        {
            if (!active)
            {
                if (_swPlayerAuras.TryGetValue(playerId, out var old))
                {
                    if (old != null) Destroy(old.gameObject);
                    _swPlayerAuras.Remove(playerId);
                }
                return;
            }

            EnsureRoot();
            if (!_swPlayerAuras.TryGetValue(playerId, out var sr) || sr == null)
            {
                sr = CreateSprite(_root.transform, "SW_NoFriction_" + playerId, GetBubbleSprite(),
                    Vector3.zero, 2.9f, new Color(0.55f, 0.96f, 1f, 0.72f),
                    280);
                _swPlayerAuras[playerId] = sr;
            }

            sr.transform.position = new Vector3((float)pos.x, (float)pos.y, -1.16f);
            // Every aura shimmers with the same phase, because no player id enters the sine. The
            // scale ranges from 2.65 to 3.05.
            float shimmer = 2.85f + Mathf.Sin(Time.time * 10f) * 0.2f;
            sr.transform.localScale = new Vector3(shimmer, shimmer, 1f);
        }

        /* =====================================================
         * ROPPONGI DUARUTE — checkpoint và quay về
         * ===================================================== */

        public void PlayRbdCheckpointSet(Vec2 pos)
        {
            EnsureRoot();
            Vector3 pp = new Vector3((float)pos.x, (float)pos.y, -1.24f);
            // Both sprites start large and shrink toward the point, so the checkpoint marker
            // implodes rather than bursts.
            AddTransient(VfxHelper.GetRingSprite(), pp, Vector3.zero,
                3.6f, 0.4f, new Color(0.58f, 0.14f, 0.95f, 0.88f),
                new Color(0.08f, 0f, 0.14f, 0f), 0.36f,
                284, -140f);
            AddTransient(VfxHelper.GetSoftGlowSprite(), pp, Vector3.zero,
                2.8f, 0.3f, new Color(0.32f, 0.04f, 0.58f, 0.65f),
                new Color(0.05f, 0f, 0.1f, 0f), 0.34f,
                283, 0f);
        }

        /// <summary>Glitch tím đen: death site → duarute return.</summary>
        public void PlayRbdTrigger(Vec2 deathPos, Vec2 returnPos)
        {
            // The root must exist before the overlays are reparented under it further down.
            EnsureRoot();
            Vector3 dp = new Vector3((float)deathPos.x, (float)deathPos.y, -1.28f);
            Vector3 rp = new Vector3((float)returnPos.x, (float)returnPos.y, -1.28f);

            // The death site gets a dark disc collapsing from 5.2 to 0.2. The return point gets a
            // ring collapsing from 12 to 0.5 and a burst of 18 sparks that alternate purple and
            // near-black.
            AddTransient(VfxHelper.GetCircleSprite(), dp, Vector3.zero,
                5.2f, 0.2f, new Color(0.06f, 0f, 0.12f, 0.98f),
                new Color(0.45f, 0.05f, 0.85f, 0f), 0.4f,
                287, 0f);
            AddTransient(VfxHelper.GetRingSprite(), rp, Vector3.zero,
                12f, 0.5f, new Color(0.68f, 0.14f, 1f, 1f),
                new Color(0.08f, 0f, 0.16f, 0f), 0.48f,
                288, -220f);

            for (int i = 0; i < 18; i++)
            {
                float ang = i * (Mathf.PI * 2f / 18f);
                float spd = UnityEngine.Random.Range(4f, 13f);
                Color col = (i % 2 == 0)
                    ? new Color(0.58f, 0.1f, 0.95f, 1f)
                    : new Color(0.06f, 0f, 0.1f, 0.98f);
                AddTransient(VfxHelper.GetSoftGlowSprite(), rp,
                    new Vector3(Mathf.Cos(ang) * spd, Mathf.Sin(ang) * spd, 0f),
                    1.1f, 0.12f, col, new Color(col.r, col.g, col.b, 0f), 0.52f,
                    287, 0f);
            }

            // A retrigger during a running flash discards the old overlays, so only one pair
            // exists and the fade restarts from zero.
            if (_rbdOverlay != null) Destroy(_rbdOverlay.gameObject);
            if (_rbdVignette != null) Destroy(_rbdVignette.gameObject);

            _rbdOverlay = VfxHelper.CreateScreenOverlay("RBD_GlitchFlash",
                new Color(0.28f, 0.02f, 0.48f, 0.72f), false, 294);
            // worldPositionStays is true, so the overlay keeps the placement the helper gave it.
            _rbdOverlay.transform.SetParent(_root.transform, true);

            _rbdVignette = VfxHelper.CreateScreenOverlay("RBD_WitchVignette",
                new Color(0.05f, 0f, 0.08f, 0.96f), true, 295);
            _rbdVignette.transform.SetParent(_root.transform, true);

            _rbdFlashAge = 0f;
            // The flash and vignette fade together over 0.82 s of capped unscaled time.
            _rbdFlashDur = 0.82f;
            _rbdFlashActive = true;
            TriggerCameraShake(0.6f);
        }

        private void LateUpdate()
        {
            // Unscaled time keeps effects animating while the game is paused or slowed. The 0.05 s
            // cap stops a long frame from skipping most of a short effect. A zero delta advances
            // nothing.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (dt <= 0f) return;

            if (_rbdFlashActive)
            {
                _rbdFlashAge += dt;
                if (_rbdFlashAge >= _rbdFlashDur)
                {
                    _rbdFlashActive = false;
                    if (_rbdOverlay != null) Destroy(_rbdOverlay.gameObject);
                    if (_rbdVignette != null) Destroy(_rbdVignette.gameObject);
                    _rbdOverlay = null;
                    _rbdVignette = null;
                }
                else
                {
                    // The overlay flickers between alpha factors 0.85 and 0.45 each 1/42 s during
                    // the first 28% (about 0.23 s), then stays at 0.45. At age 0.41 s, t is 0.5,
                    // giving overlay alpha 0.45 × 0.5 = 0.225.
                    float t = _rbdFlashAge / _rbdFlashDur;
                    float pulse = t < 0.28f && (int)(_rbdFlashAge * 42f) % 2 == 0 ? 0.85f : 0.45f;
                    if (_rbdOverlay != null)
                    {
                        VfxHelper.FitSpriteToCamera(_rbdOverlay);
                        _rbdOverlay.color = new Color(0.32f, 0.02f, 0.55f, pulse * (1f - t));
                    }
                    if (_rbdVignette != null)
                    {
                        VfxHelper.FitSpriteToCamera(_rbdVignette);
                        // Fading by 1 − t² keeps the vignette dark longer than the overlay. At t =
                        // 0.5 its alpha is still 0.95 × 0.75 ≈ 0.71.
                        _rbdVignette.color = new Color(0.04f, 0f, 0.08f, 0.95f * (1f - t * t));
                    }
                }
            }

            // The loop walks backwards so that RemoveAt does not skip the element that follows a
            // removed one.
            for (int i = _transients.Count - 1; i >= 0; i--)
            {
                var fx = _transients[i];
                fx.Age += dt;
                // A sprite destroyed elsewhere, for instance by ClearAllInternal destroying the
                // root, is dropped here without further work.
                if (fx.Sr == null || fx.Age >= fx.Duration)
                {
                    if (fx.Sr != null) Destroy(fx.Sr.gameObject);
                    _transients.RemoveAt(i);
                    continue;
                }

                float t = fx.Age / fx.Duration;
                // The ease-out for scale covers most of the change early; at t = 0.5, e ≈ 0.81.
                // Colour below uses plain linear t instead.
                float e = 1f - Mathf.Pow(1f - t, 2.4f);
                // The factor (1 − 0.3t) slows travel over time. At the end, a spark has covered
                // only 70% of Vel × Duration.
                fx.Sr.transform.position = fx.StartPos + fx.Vel * (fx.Age * (1f - 0.3f * t));
                float scale = Mathf.Lerp(fx.StartScale, fx.EndScale, e);
                fx.Sr.transform.localScale = new Vector3(scale, scale, 1f);
                // Rotation is set absolutely from age rather than added per frame. Effects with
                // near-zero spin keep their existing rotation.
                if (Mathf.Abs(fx.Spin) > 0.01f)
                    fx.Sr.transform.rotation = Quaternion.Euler(0f, 0f, fx.Age * fx.Spin);
                fx.Sr.color = Color.Lerp(fx.StartCol, fx.EndCol, t);
            }
        }

        private void AddTransient(Sprite sprite, Vector3 pos, Vector3 vel,
            float sScale, float eScale, Color sCol, Color eCol, float dur, int order, float spin)
        {
            EnsureRoot();
            var sr = CreateSprite(_root.transform, "AP5_Fx", sprite, pos, sScale, sCol, order);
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

        private static void TriggerCameraShake(float trauma)
        {
            try
            {
                // The camera is searched for on every call. Any exception from the lookup or the
                // reflected call is swallowed, so a failed shake never reaches the caller.
                var cam = FindObjectOfType<ShakableCamera>();
                if (cam != null && CamAddTraumaMethod != null)
                    CamAddTraumaMethod.Invoke(cam, new object[] { trauma });
            }
            catch { }
        }

        private static SpriteRenderer CreateSprite(Transform parent, string name, Sprite sprite,
            Vector3 pos, float scale, Color col, int order)
        {
            var go = new GameObject(name);
            // The sprite is parented without keeping its world position, then its world position
            // is set directly, so pos is a world coordinate whatever the parent's transform.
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
        /// Builds a 128×128 RGBA texture once. With 128 pixels per unit, the sprite is one world
        /// unit wide at scale 1, so creation scales are in world units.
        /// </summary>
        private static Sprite GetSpiralSprite()
        {
            if (_spiralSprite != null) return _spiralSprite;

            int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[size * size];
            // c is 63.5, which maps pixel centres to the range −1 to 1. Pixels beyond radius 0.96
            // stay fully transparent.
            float c = size / 2f - 0.5f;

            for (int y = 0; y < size; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - c) / c;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    if (r > 0.96f)
                    {
                        pixels[y * size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    float ang = Mathf.Atan2(ny, nx);
                    // sin(16r − 2θ) traces two interleaved spiral arms. The remap and the power of
                    // 2.2 narrow the bright bands, so most of the disc between arms is faint.
                    float spiral = Mathf.Sin(r * 16f - ang * 2.0f);
                    float twirl = Mathf.Clamp01((spiral + 0.15f) / 1.15f);
                    twirl = Mathf.Pow(twirl, 2.2f);
                    // The Gaussian core makes the centre opaque and pale. At r = 0, core is 1 and
                    // alpha clamps to 1. The edge term fades alpha to zero over the last 0.14 of
                    // radius.
                    float core = Mathf.Exp(-(r * r) * 14f);
                    float edge = Mathf.Clamp01((0.96f - r) / 0.14f);
                    float a = Mathf.Clamp01((twirl * 0.9f + core) * edge);

                    Color c1 = new Color(1f, 0.78f, 0.14f, 1f);
                    Color c2 = new Color(1f, 0.98f, 0.82f, 1f);
                    Color col = Color.Lerp(c1, c2, core);

                    pixels[y * size + x] = new Color32((byte)(col.r * 255f), (byte)(col.g * 255f),
                        (byte)(col.b * 255f), (byte)(a * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _spiralSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            return _spiralSprite;
        }

        private static Sprite GetBubbleSprite()
        {
            // Built once, with the same size, centre mapping and pixels-per-unit as the spiral.
            if (_bubbleSprite != null) return _bubbleSprite;

            int size = 128;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[size * size];
            float c = size / 2f - 0.5f;

            for (int y = 0; y < size; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - c) / c;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    if (r > 0.96f)
                    {
                        pixels[y * size + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // The rim rises from 0 at radius 0.58 to 1 at 0.96, which gives the bright
                    // bubble edge.
                    float rim = Mathf.Pow(Mathf.Clamp01((r - 0.58f) / (0.96f - 0.58f)), 2.1f);
                    // A tight Gaussian spot centred at (−0.34, 0.36) in normalised coordinates
                    // adds the specular highlight in the upper left.
                    float highlight = Mathf.Exp(-((nx + 0.34f) * (nx + 0.34f) + (ny - 0.36f) * (ny - 0.36f)) * 22f);
                    float iri = Mathf.Atan2(ny, nx);
                    // The hue moves between cyan and pink with angle and radius, giving a banded
                    // iridescent tint.
                    Color base_ = Color.Lerp(new Color(0.42f, 0.96f, 1f, 1f), new Color(0.95f, 0.58f, 1f, 1f),
                        0.5f + 0.5f * Mathf.Sin(iri * 2f + r * 4f));
                    Color col = Color.Lerp(base_, Color.white, Mathf.Clamp01(highlight * 0.95f + rim * 0.35f));

                    // A base alpha of 0.18 keeps the interior translucent. Rim and highlight make
                    // their areas more opaque, and the outer 0.08 of radius fades to zero.
                    float a = Mathf.Clamp01((0.18f + rim * 0.78f + highlight * 0.85f) *
                                            Mathf.Clamp01((0.96f - r) / 0.08f));
                    pixels[y * size + x] = new Color32((byte)(col.r * 255f), (byte)(col.g * 255f),
                        (byte)(col.b * 255f), (byte)(a * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _bubbleSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            return _bubbleSprite;
        }
    }
}
