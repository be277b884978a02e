/*
 * Draws screen-side effects for a rewind from a single host object. StartRewindClock builds a
 * clock under a shared root: a ring, twelve ticks, a hand and two full-screen overlays. LateUpdate
 * then animates the clock over its duration, following the caster, and destroys it at the end.
 * SpawnRewindAfterimages adds fading sprite copies of every alive slime, and LateUpdate fades and
 * removes them too. ClearAllInternal, ForceClearAll and OnDestroy tear everything down through the
 * root.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using BoplFixedMath;
using UnityEngine.InputSystem;

namespace BoplAnimePack.Abilities
{
    public class MandomReworkVfx : MonoBehaviour
    {
        /// <summary>
        /// Resolved by reflection, so this can be null when the method is not found; the call site
        /// checks for that.
        /// </summary>
        private static readonly MethodInfo CamAddTraumaMethod =
            AccessTools.Method(typeof(ShakableCamera), "AddTrauma");

        /// <summary>
        /// Single host instance; EnsureInstance recreates it if the stored object was destroyed.
        /// </summary>
        private static MandomReworkVfx _instance;
        /// <summary>
        /// -1 until a clock starts; LateUpdate uses it to look up the caster each frame.
        /// </summary>
        private int _casterId = -1;

        private GameObject _root;
        private GameObject _clockRoot;
        private Vec2 _anchorPos;
        private float _elapsed;
        private float _duration;
        private bool _active;

        private SpriteRenderer _ring;
        private LineRenderer[] _ticks;
        private LineRenderer _hand;
        private SpriteRenderer _redOverlay;
        private SpriteRenderer _vignette;

        /// <summary>
        /// One fading afterimage; LateUpdate ages it with unscaled time until Age reaches Life,
        /// then destroys it.
        /// </summary>
        private class RewindGhost
        {
            public SpriteRenderer Sr;
            public float Age, Life;
            public Color StartCol;
        }

        private readonly List<RewindGhost> _ghosts = new List<RewindGhost>(64);

        public static MandomReworkVfx EnsureInstance()
        {
            // Unity's overloaded null check also treats a destroyed instance or GameObject as
            // missing, so a new host is built.
            if (_instance != null && _instance.gameObject != null)
                return _instance;
            var go = new GameObject("BoplAnimePack_MandomReworkVfxHost");
            _instance = go.AddComponent<MandomReworkVfx>();
            return _instance;
        }

        public static void ForceClearAll()
        {
            if (_instance != null)
                _instance.ClearAllInternal();
        }

        private void EnsureRoot()
        {
            if (_root == null)
                _root = new GameObject("MandomRework_VfxRoot");
        }

        private void OnDestroy()
        {
            ClearAllInternal();
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Clock parts and afterimages are children of the root, so destroying it removes them all.
        /// The cached references are nulled so later frames skip them.
        /// </summary>
        private void ClearAllInternal()
        {
            _active = false;
            _ghosts.Clear();
            if (_root != null)
            {
                Destroy(_root);
                _root = null;
            }
            _clockRoot = null;
            _ring = null;
            _ticks = null;
            _hand = null;
            _redOverlay = null;
            _vignette = null;
        }

        /// <summary>
        /// A second call replaces the running clock rather than stacking one. Duration gets 0.25 s
        /// extra with a 0.45 s floor: 1.0 gives 1.25, and 0 gives 0.45.
        /// </summary>
        public void StartRewindClock(int casterId, Vec2 anchorPos, float durationSec)
        {
            EnsureRoot();
            if (_clockRoot != null)
                Destroy(_clockRoot);

            _casterId = casterId;
            _anchorPos = anchorPos;
            _elapsed = 0f;
            _duration = Mathf.Max(0.45f, durationSec + 0.25f);
            _active = true;

            _clockRoot = new GameObject("MandomRewindClock");
            _clockRoot.transform.SetParent(_root.transform, false);

            _ring = VfxHelper.CreateCircleVisual(
                "MandomRing",
                anchorPos,
                5.4f,
                new Color(0.12f, 0.65f, 1.0f, 0.92f),
                282,
                ring: true);
            // worldPositionStays is true, so each part keeps the world position it was created at
            // until LateUpdate moves it.
            _ring.transform.SetParent(_clockRoot.transform, true);

            // Tick endpoints are not set here; LateUpdate places them around the caster every
            // frame.
            _ticks = new LineRenderer[12];
            for (int i = 0; i < 12; i++)
            {
                _ticks[i] = VfxHelper.CreateLineVisual(
                    "MandomTick_" + i,
                    0.24f,
                    new Color(0.12f, 0.68f, 1.0f, 0.95f),
                    283,
                    2);
                _ticks[i].transform.SetParent(_clockRoot.transform, true);
            }

            _hand = VfxHelper.CreateLineVisual(
                "MandomHand",
                0.30f,
                new Color(1f, 0.25f, 0.08f, 1f),
                284,
                2);
            _hand.transform.SetParent(_clockRoot.transform, true);

            _redOverlay = VfxHelper.CreateScreenOverlay(
                "MandomRedOverlay",
                new Color(0.75f, 0.04f, 0.06f, 0.36f),
                vignette: false,
                sortingOrder: 290);
            _redOverlay.transform.SetParent(_clockRoot.transform, true);

            _vignette = VfxHelper.CreateScreenOverlay(
                "MandomVignette",
                new Color(0.10f, 0f, 0.02f, 0.88f),
                vignette: true,
                sortingOrder: 291);
            _vignette.transform.SetParent(_clockRoot.transform, true);

            // Camera shake is best effort: a missing camera, a missing method or a throwing call
            // leaves the effect without shake.
            try
            {
                var cam = FindObjectOfType<ShakableCamera>();
                if (cam != null && CamAddTraumaMethod != null) CamAddTraumaMethod.Invoke(cam, new object[] { 0.35f });
            }
            catch { }
        }

        /// <summary>
        /// progress01 blends the tint from cyan at 0 to red at 1. Each call adds one 0.34 s ghost
        /// per alive slime that has a sprite.
        /// </summary>
        public void SpawnRewindAfterimages(float progress01)
        {
            EnsureRoot();
            var slimes = VfxHelper.GetAliveSlimes();
            Color c = Color.Lerp(
                new Color(0.10f, 0.82f, 1.0f, 0.68f),
                new Color(1.0f, 0.14f, 0.18f, 0.72f),
                progress01);

            for (int i = 0; i < slimes.Count; i++)
            {
                var s = slimes[i];
                if (s == null) continue;
                var src = s.GetPlayerSprite() ?? s.GetComponent<SpriteRenderer>();
                if (src == null || src.sprite == null) continue;

                Vec2 pos = VfxHelper.GetSlimePosition(s);
                var go = new GameObject("MandomAfterimage");
                go.transform.SetParent(_root.transform, false);
                go.transform.position = new Vector3((float)pos.x, (float)pos.y, -1.08f);
                go.transform.rotation = src.transform.rotation;
                // lossyScale copies the source's world scale, including its parents' scaling, onto
                // an object parented to the unscaled root.
                go.transform.localScale = src.transform.lossyScale;

                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = src.sprite;
                sr.flipX = src.flipX;
                sr.flipY = src.flipY;
                sr.color = c;
                sr.sortingOrder = 275;

                _ghosts.Add(new RewindGhost
                {
                    Sr = sr,
                    Age = 0f,
                    Life = 0.34f,
                    StartCol = c
                });
            }
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the effects moving even when game time is slowed or paused. A
            // capped 0.05 s step stops a long frame from skipping most of the animation.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (dt <= 0f) return;

            // Iterating backwards lets RemoveAt run without skipping the next ghost.
            for (int i = _ghosts.Count - 1; i >= 0; i--)
            {
                var g = _ghosts[i];
                g.Age += dt;
                if (g.Sr == null || g.Age >= g.Life)
                {
                    if (g.Sr != null) Destroy(g.Sr.gameObject);
                    _ghosts.RemoveAt(i);
                    continue;
                }
                float t = g.Age / g.Life;
                Color col = g.StartCol;
                // Linear fade: at Age 0.17 of Life 0.34, t is 0.5 and alpha halves.
                col.a *= (1f - t);
                g.Sr.color = col;
            }

            if (!_active || _clockRoot == null) return;
            _elapsed += dt;
            if (_elapsed >= _duration)
            {
                Destroy(_clockRoot);
                _clockRoot = null;
                _active = false;
                return;
            }

            float p = Mathf.Clamp01(_elapsed / _duration);
            var caster = VfxHelper.FindSlimeByPlayerId(_casterId);
            // Follows the caster while it is alive, otherwise stays at the start position.
            Vec2 pos = caster != null ? VfxHelper.GetSlimePosition(caster) : _anchorPos;
            Vector3 center = new Vector3((float)pos.x, (float)pos.y, -1.32f);

            // For the first 72% of the duration, the size eases from 2.4 to 3.6 along a quarter
            // sine. After that it shrinks linearly to 0.35. At p = 0.86 this gives 3.6 + (0.35 -
            // 3.6) * 0.5 ≈ 1.98.
            float expand = p < 0.72f
                ? Mathf.Lerp(2.4f, 3.6f, Mathf.Sin((p / 0.72f) * Mathf.PI * 0.5f))
                : Mathf.Lerp(3.6f, 0.35f, (p - 0.72f) / 0.28f);

            // Fully opaque until 78% of the duration, then linear to zero; p = 0.89 gives 0.5.
            float alpha = p < 0.78f ? 1f : Mathf.Clamp01((1f - p) / 0.22f);
            // Scaling p by 1.25 makes the ring fully red by 80% of the duration.
            Color redBlue = Color.Lerp(
                new Color(0.10f, 0.72f, 1.0f, alpha),
                new Color(1.0f, 0.14f, 0.16f, alpha),
                Mathf.Clamp01(p * 1.25f));

            if (_ring != null)
            {
                _ring.transform.position = center;
                _ring.transform.localScale = new Vector3(expand * 2f, expand * 2f, 1f);
                _ring.color = redBlue;
            }

            if (_ticks != null)
            {
                for (int i = 0; i < _ticks.Length; i++)
                {
                    if (_ticks[i] == null) continue;
                    // Ticks sit 30 degrees apart and span 0.76 to 1.08 of the current size, so
                    // they shrink and grow with the ring.
                    float ang = (i / 12f) * Mathf.PI * 2f;
                    Vector3 dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                    _ticks[i].SetPosition(0, center + dir * (expand * 0.76f));
                    _ticks[i].SetPosition(1, center + dir * (expand * 1.08f));
                    _ticks[i].startColor = redBlue;
                    _ticks[i].endColor = redBlue;
                }
            }

            if (_hand != null)
            {
                // The hand starts pointing up at π/2 and sweeps 6π, which is three
                // counterclockwise turns over the clock's life.
                float ang = Mathf.PI * 0.5f + p * Mathf.PI * 6f;
                Vector3 dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                // The green channel falls from 0.45 to 0.08, so the hand goes from orange to deep
                // red.
                Color red = new Color(1f, Mathf.Lerp(0.45f, 0.08f, p), 0.08f, alpha);
                _hand.SetPosition(0, center);
                _hand.SetPosition(1, center + dir * (expand * 0.92f));
                _hand.startColor = red;
                _hand.endColor = red;
            }

            if (_redOverlay != null)
            {
                // The fit is redone every frame so the overlay keeps covering the view when the
                // camera moves or zooms.
                VfxHelper.FitSpriteToCamera(_redOverlay);
                // Flickers between 0.20 and 0.36 alpha until 72% of the duration, then fades from
                // 0.28 to zero.
                float pulse = p < 0.72f ? (0.28f + 0.08f * Mathf.Sin(p * 28f)) : Mathf.Lerp(0.28f, 0f, (p - 0.72f) / 0.28f);
                _redOverlay.color = new Color(0.76f, 0.04f, 0.08f, pulse);
            }

            if (_vignette != null)
            {
                VfxHelper.FitSpriteToCamera(_vignette);
                // The vignette holds at 0.86 alpha, then fades out over the last quarter of the
                // duration.
                float va = p < 0.75f ? 0.86f : Mathf.Lerp(0.86f, 0f, (p - 0.75f) / 0.25f);
                _vignette.color = new Color(0.08f, 0f, 0.02f, va);
            }
        }
    }
}
