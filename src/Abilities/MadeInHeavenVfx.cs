/*
 * Runs a persistent effect object that layers a time-acceleration look over the game: a tinted sky
 * with an orbiting sun and moon, drifting star streaks drawn behind the level, clock bursts at
 * cast points, fading afterimages of active casters, and screen-space speed lines plus a flash.
 * EnsureInstance creates the single instance and its HUD. Callers push the active flag, progress
 * and caster ids through SyncState, and fire TriggerCastBurst on each cast. Update then animates
 * everything on unscaled, capped time. World objects hang under one root that ClearAll destroys,
 * while procedurally drawn sprites are cached in static fields and reused across rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Only one instance is meant to exist, reached through EnsureInstance; its GameObject also
    /// carries the HUD canvas, so HUD children live and die with it.
    /// </summary>
    public sealed class MadeInHeavenVfx : MonoBehaviour
    {
        /// <summary>
        /// Shared instance. EnsureInstance checks both this reference and its gameObject, so a
        /// Unity-destroyed instance is replaced rather than reused.
        /// </summary>
        private static MadeInHeavenVfx _instance;

        /// <summary>
        /// Parent of every world-space object (sky tint, sun, moon, trails, stars, clock bursts,
        /// afterimages), so destroying it in ClearAll removes them all at once.
        /// </summary>
        private GameObject _worldRoot;
        /// <summary>
        /// Sorting layer and base order used for background visuals; EnsureWorldVisuals recomputes
        /// both from the level's StickyRoundedRectangle renderers, so the -6 start value only
        /// applies before that first run.
        /// </summary>
        private int _bgSortLayerId;
        private int _bgBaseOrder = -6;

        private SpriteRenderer _skyOverlay;
        private SpriteRenderer _sunGlow;
        private SpriteRenderer _sunBody;
        private LineRenderer _sunTrail;
        private SpriteRenderer _moonGlow;
        private SpriteRenderer _moonBody;
        private LineRenderer _moonTrail;
        /// <summary>
        /// Trail history buffers with the newest point at index 0; their length must equal the
        /// 16-point positionCount given to CreateBgLine, because UpdateCelestialSky writes every
        /// index with SetPosition.
        /// </summary>
        private readonly Vector3[] _sunTrailPts = new Vector3[16];
        private readonly Vector3[] _moonTrailPts = new Vector3[16];
        /// <summary>
        /// False means the next sky update fills all trail points with the current body position,
        /// so a trail never stretches back to a stale or zero position after a rebuild.
        /// </summary>
        private bool _trailsInit;

        /// <summary>
        /// Capacities are only initial sizes; the lists grow if more items are added.
        /// </summary>
        private readonly List<StarStreak> _stars = new List<StarStreak>(24);
        private readonly List<AfterimageItem> _afterimages = new List<AfterimageItem>(64);
        private readonly List<ClockBurst> _clocks = new List<ClockBurst>(4);

        private Canvas _hudCanvas;
        private Image _flashImg;
        /// <summary>
        /// Built once in BuildHud and kept across ClearAll, which only zeroes their alpha.
        /// </summary>
        private readonly List<SpeedLineItem> _speedLines = new List<SpeedLineItem>(26);

        private bool _active;
        /// <summary>
        /// Clamped to [0,1] by SyncState and often squared before use in lerps, so effects ramp up
        /// slowly at first and faster near full progress.
        /// </summary>
        private float _progress01;
        /// <summary>
        /// Fraction of one full sun/moon orbit, kept in [0,1) by the modulo in UpdateCelestialSky.
        /// </summary>
        private float _skyPhase;
        /// <summary>
        /// Countdown to the next afterimage spawn; it only runs while casters are active.
        /// </summary>
        private float _afterimageTimer;
        /// <summary>
        /// Private copy of the caller's caster ids, so the caller may reuse or clear its own list
        /// after SyncState.
        /// </summary>
        private readonly List<int> _activeCasters = new List<int>(4);

        /// <summary>
        /// Lazily created shared assets marked HideAndDontSave, so they persist across scene loads
        /// and are reused by every rebuild of the world visuals.
        /// </summary>
        private static Material _lineMat;
        private static Sprite _skyQuadSprite;
        private static Sprite _sunSprite;
        private static Sprite _moonSprite;
        private static Sprite _clockDialSprite;
        private static Sprite _handSprite;
        private static Sprite _fallbackIconSprite;

        /// <summary>
        /// Returns the live instance, or builds a hidden root that survives scene loads and adds
        /// the component and its HUD to it; BuildHud runs only here, once per created instance.
        /// </summary>
        public static MadeInHeavenVfx EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null)
            {
                return _instance;
            }

            GameObject root = new GameObject("BoplAnimePack_MadeInHeavenVfx");
            root.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(root);

            _instance = root.AddComponent<MadeInHeavenVfx>();
            _instance.BuildHud();
            return _instance;
        }

        /// <summary>
        /// Does nothing when no instance exists; it never creates one.
        /// </summary>
        public static void ForceClearAll()
        {
            if (_instance != null)
            {
                _instance.ClearAll();
            }
        }

        /// <summary>
        /// Resets all runtime state and destroys the world root with every child in it. The
        /// renderer references are nulled so Update's null checks skip them, and so
        /// EnsureWorldVisuals rebuilds on next use because it keys off _worldRoot being null. The
        /// HUD is kept but hidden.
        /// </summary>
        private void ClearAll()
        {
            _active = false;
            _progress01 = 0f;
            _trailsInit = false;
            _activeCasters.Clear();
            _stars.Clear();
            _afterimages.Clear();
            _clocks.Clear();

            if (_worldRoot != null)
            {
                Destroy(_worldRoot);
                _worldRoot = null;
            }

            _skyOverlay = null;
            _sunGlow = null;
            _sunBody = null;
            _sunTrail = null;
            _moonGlow = null;
            _moonBody = null;
            _moonTrail = null;

            if (_flashImg != null)
            {
                _flashImg.gameObject.SetActive(false);
            }

            SetSpeedLinesAlpha(0f);
        }

        /// <summary>
        /// Ensures the world root exists before the hidden-caster check, so the clock has a parent.
        /// A clock burst lasts 1.05 s; its SpinSpeed of 90 is replaced on the first
        /// UpdateClockBursts frame by the 140 to 2200 deg/s ramp.
        /// </summary>
        public void TriggerCastBurst(int casterId, Vec2 origin)
        {
            EnsureWorldVisuals();
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId))
            {
                return;
            }

            // Position comes from the game's Vec2 origin, cast to float, at a fixed depth of
            // -1.24.
            Vector3 center = new Vector3((float)origin.x, (float)origin.y, -1.24f);

            GameObject clockRoot = new GameObject("MIH_ClockBurst_" + casterId);
            clockRoot.transform.SetParent(_worldRoot.transform, false);
            clockRoot.transform.position = center;

            // These sprites use the default sorting layer with rising orders 282 to 286, so both
            // hands draw over the dial and the ring draws over everything in the burst.
            SpriteRenderer dial = MakeFgSprite(clockRoot.transform, "Dial", GetClockDialSprite(), Vector3.zero, 4.4f, new Color(1f, 0.94f, 0.65f, 0.95f), 282);
            SpriteRenderer handShort = MakeFgSprite(clockRoot.transform, "HandShort", GetClockHandSprite(), new Vector3(0f, 0f, -0.02f), 2.5f, new Color(1f, 0.98f, 0.85f, 1f), 284);
            SpriteRenderer handLong = MakeFgSprite(clockRoot.transform, "HandLong", GetClockHandSprite(), new Vector3(0f, 0f, -0.03f), 3.6f, new Color(0.75f, 0.96f, 1f, 1f), 285);
            SpriteRenderer ring = MakeFgSprite(clockRoot.transform, "Ring", VfxHelper.GetRingSprite(), Vector3.zero, 2.2f, Color.white, 286);

            _clocks.Add(new ClockBurst
            {
                Root = clockRoot,
                Dial = dial,
                HandShort = handShort,
                HandLong = handLong,
                Ring = ring,
                Age = 0f,
                Dur = 1.05f,
                SpinSpeed = 90f
            });

            // The flash starts at alpha 0.58 and Update fades it by 1.9 per second, so it
            // disappears after about 0.3 s (0.58 / 1.9 ≈ 0.305).
            if (_flashImg != null)
            {
                _flashImg.gameObject.SetActive(true);
                _flashImg.color = new Color(1f, 0.97f, 0.84f, 0.58f);
            }

            TriggerCameraShake(0.32f);
        }

        /// <summary>
        /// Only creates world visuals when becoming active; turning the effect off is left to
        /// Update, which hides the sky pieces and later clears them once clocks and afterimages
        /// have finished. A null id list leaves no active casters.
        /// </summary>
        public void SyncState(bool isActive, float maxProgress01, List<int> activeCasterIds)
        {
            _active = isActive;
            _progress01 = Mathf.Clamp01(maxProgress01);

            _activeCasters.Clear();
            if (activeCasterIds != null)
            {
                for (int i = 0; i < activeCasterIds.Count; i++)
                {
                    _activeCasters.Add(activeCasterIds[i]);
                }
            }

            if (_active)
            {
                EnsureWorldVisuals();
            }
        }

        /// <summary>
        /// The canvas sits on this object as a screen-space overlay at order 340. The scaler
        /// matches height against a 1920×1080 reference, so speed-line positions and sizes are in
        /// units of a 1080-tall screen. The CanvasGroup turns off raycasts so the HUD never takes
        /// input.
        /// </summary>
        private void BuildHud()
        {
            _hudCanvas = gameObject.AddComponent<Canvas>();
            _hudCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _hudCanvas.sortingOrder = 340;

            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            CanvasGroup group = gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            _speedLines.Clear();
            const int lineCount = 26;
            for (int i = 0; i < lineCount; i++)
            {
                // Lines are spread evenly around the center, 360/26 ≈ 13.85° apart, each jittered
                // by up to ±4°. Since the rect's long side is x and it is rotated by the same
                // angle used to place it, each line points radially.
                float angle = i * 360f / lineCount + UnityEngine.Random.Range(-4f, 4f);
                GameObject lineObj = new GameObject("MIH_SpeedLine_" + i);
                lineObj.transform.SetParent(transform, false);

                RectTransform rt = lineObj.AddComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);

                float baseLength = UnityEngine.Random.Range(240f, 440f);
                rt.sizeDelta = new Vector2(baseLength, UnityEngine.Random.Range(3.5f, 7.5f));
                rt.localRotation = Quaternion.Euler(0f, 0f, angle);

                Image img = lineObj.AddComponent<Image>();
                // Starts fully transparent; UpdateSpeedLines sets the alpha each frame while the
                // effect is active.
                img.color = new Color(1f, 0.96f, 0.78f, 0f);
                img.raycastTarget = false;

                _speedLines.Add(new SpeedLineItem
                {
                    Img = img,
                    Rt = rt,
                    AngleDeg = angle,
                    Phase = UnityEngine.Random.Range(0f, 10f),
                    Speed = UnityEngine.Random.Range(6f, 13f),
                    BaseLen = baseLength
                });
            }

            // Full-screen flash image stretched to all four edges, hidden until TriggerCastBurst
            // activates it.
            GameObject flash = new GameObject("MIH_Flash");
            flash.transform.SetParent(transform, false);
            RectTransform flashRt = flash.AddComponent<RectTransform>();
            flashRt.anchorMin = Vector2.zero;
            flashRt.anchorMax = Vector2.one;
            flashRt.offsetMin = Vector2.zero;
            flashRt.offsetMax = Vector2.zero;
            _flashImg = flash.AddComponent<Image>();
            _flashImg.color = Color.clear;
            _flashImg.raycastTarget = false;
            flash.SetActive(false);
        }

        /// <summary>
        /// Changes only the alpha and keeps each line's current RGB; entries whose Image is gone
        /// are skipped.
        /// </summary>
        private void SetSpeedLinesAlpha(float alpha)
        {
            for (int i = 0; i < _speedLines.Count; i++)
            {
                if (_speedLines[i].Img == null)
                {
                    continue;
                }

                Color c = _speedLines[i].Img.color;
                c.a = alpha;
                _speedLines[i].Img.color = c;
            }
        }

        /// <summary>
        /// Does nothing while a world root exists. Otherwise it picks a background sorting slot and
        /// builds the sky pieces and stars under a new root. The layer comes from the first
        /// StickyRoundedRectangle with a SpriteRenderer, and the order is one below the lowest
        /// order found on that layer. Example: orders 0, 3 and -2 on that layer give a base of -3.
        /// The sky then sits at -9, trails and stars at -8, glows at -7 and bodies at -6. With none
        /// found, the layer is the default (id 0) and the base is -1.
        /// </summary>
        private void EnsureWorldVisuals()
        {
            if (_worldRoot != null)
            {
                return;
            }

            _worldRoot = new GameObject("BoplAnimePack_MIH_WorldRoot");
            _bgSortLayerId = 0;

            int lowestOrder = 0;
            bool found = false;
            StickyRoundedRectangle[] all = FindObjectsOfType<StickyRoundedRectangle>();
            for (int i = 0; i < all.Length; i++)
            {
                StickyRoundedRectangle rect = all[i];
                if (rect == null)
                {
                    continue;
                }

                SpriteRenderer sr = rect.GetComponent<SpriteRenderer>();
                if (sr == null)
                {
                    continue;
                }

                if (!found)
                {
                    _bgSortLayerId = sr.sortingLayerID;
                    lowestOrder = sr.sortingOrder;
                    found = true;
                    continue;
                }

                // Renderers on other sorting layers are ignored after the first one fixes the
                // layer.
                if (sr.sortingLayerID == _bgSortLayerId && sr.sortingOrder < lowestOrder)
                {
                    lowestOrder = sr.sortingOrder;
                }
            }

            _bgBaseOrder = lowestOrder - 1;

            // Sky tint is the lowest background element and starts transparent; UpdateCelestialSky
            // positions, scales and colours it every active frame.
            _skyOverlay = MakeBgSprite(_worldRoot.transform, "MIH_SkyTint", GetSkyQuadSprite(), Vector3.zero, 1f, new Color(0f, 0f, 0f, 0f), _bgBaseOrder - 6);

            _sunGlow = MakeBgSprite(_worldRoot.transform, "MIH_SunGlow", VfxHelper.GetSoftGlowSprite(), Vector3.zero, 11.5f, new Color(1f, 0.78f, 0.24f, 0.78f), _bgBaseOrder - 4);
            _sunBody = MakeBgSprite(_worldRoot.transform, "MIH_SunBody", GetSunSprite(), Vector3.zero, 4.6f, Color.white, _bgBaseOrder - 3);
            // Trails sort between the sky tint and the glows, and taper from the given width to
            // the thinner end width set just after.
            _sunTrail = CreateBgLine(_worldRoot.transform, "MIH_SunTrail", 16, 2.2f, _bgBaseOrder - 5);
            _sunTrail.endWidth = 0.08f;
            _sunTrail.startColor = new Color(1f, 0.88f, 0.36f, 0.85f);
            _sunTrail.endColor = new Color(1f, 0.42f, 0.06f, 0f);

            _moonGlow = MakeBgSprite(_worldRoot.transform, "MIH_MoonGlow", VfxHelper.GetSoftGlowSprite(), Vector3.zero, 9.5f, new Color(0.62f, 0.84f, 1f, 0.7f), _bgBaseOrder - 4);
            _moonBody = MakeBgSprite(_worldRoot.transform, "MIH_MoonBody", GetMoonSprite(), Vector3.zero, 3.8f, Color.white, _bgBaseOrder - 3);
            _moonTrail = CreateBgLine(_worldRoot.transform, "MIH_MoonTrail", 16, 1.7f, _bgBaseOrder - 5);
            _moonTrail.endWidth = 0.06f;
            _moonTrail.startColor = new Color(0.76f, 0.92f, 1f, 0.82f);
            _moonTrail.endColor = new Color(0.24f, 0.42f, 0.95f, 0f);

            // 22 star streaks are scattered around the current camera (±38 in x, -14 to 20 in y)
            // at depth 8.2. Later updates move them relative to the camera, and there is a
            // zero-position fallback when no main camera exists.
            _stars.Clear();
            Camera cam = Camera.main;
            Vector3 camPos = cam != null ? cam.transform.position : Vector3.zero;
            const int starCount = 22;
            for (int i = 0; i < starCount; i++)
            {
                LineRenderer line = CreateBgLine(_worldRoot.transform, "MIH_Star_" + i, 2, UnityEngine.Random.Range(0.1f, 0.22f), _bgBaseOrder - 5);
                line.endWidth = 0.02f;
                _stars.Add(new StarStreak
                {
                    Line = line,
                    Pos = new Vector3(camPos.x + UnityEngine.Random.Range(-38f, 38f), camPos.y + UnityEngine.Random.Range(-14f, 20f), 8.2f),
                    Speed = UnityEngine.Random.Range(28f, 64f),
                    Length = UnityEngine.Random.Range(3f, 8.5f),
                    BaseAlpha = UnityEngine.Random.Range(0.45f, 0.95f)
                });
            }

            // Forces the trail buffers to restart at the bodies' first positions on the next sky
            // update.
            _trailsInit = false;
        }

        /// <summary>
        /// Game end clears everything once; the guard stops ClearAll from running again every later
        /// frame. dt uses unscaled time, so the effect ignores Time.timeScale, and it is capped at
        /// 0.05 so a frame hitch advances animations by at most 50 ms.
        /// </summary>
        private void Update()
        {
            if (GameSessionHandler.HasGameEnded())
            {
                if (_active || _worldRoot != null || _afterimages.Count > 0 || _clocks.Count > 0)
                {
                    ClearAll();
                }
                return;
            }

            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            if (_flashImg != null && _flashImg.gameObject.activeSelf)
            {
                Color c = _flashImg.color;
                c.a = Mathf.Max(0f, c.a - dt * 1.9f);
                _flashImg.color = c;
                if (c.a <= 0.005f)
                {
                    _flashImg.gameObject.SetActive(false);
                }
            }

            // Clock bursts and afterimages keep animating even when inactive, so ones already
            // spawned finish their fade.
            UpdateClockBursts(dt);
            UpdateAfterimages(dt);

            if (!_active)
            {
                // The world root is only destroyed after every transient effect has expired; until
                // then the persistent sky pieces are just hidden.
                if (_worldRoot != null && _clocks.Count == 0 && _afterimages.Count == 0)
                {
                    ClearAll();
                    return;
                }

                SetSpeedLinesAlpha(0f);
                if (_skyOverlay != null)
                {
                    _skyOverlay.color = Color.clear;
                }

                if (_sunBody != null) _sunBody.enabled = false;
                if (_sunGlow != null) _sunGlow.enabled = false;
                if (_sunTrail != null) _sunTrail.enabled = false;
                if (_moonBody != null) _moonBody.enabled = false;
                if (_moonGlow != null) _moonGlow.enabled = false;
                if (_moonTrail != null) _moonTrail.enabled = false;

                for (int i = 0; i < _stars.Count; i++)
                {
                    if (_stars[i].Line != null)
                    {
                        _stars[i].Line.enabled = false;
                    }
                }
                return;
            }

            UpdateCelestialSky(dt);
            UpdateSpeedLines(dt);
            SpawnCasterAfterimages(dt);
        }

        /// <summary>
        /// Sky covers a rectangle 2.55 × orthographicSize tall (1.275 times the visible height) and
        /// matches the camera aspect. Orbit speed is Lerp(0.35, 2.65, progress²) orbits per second.
        /// Example: progress 0.5 gives 0.35 + 2.3 × 0.25 = 0.925 orbits/s, and progress 1 gives
        /// 2.65.
        /// </summary>
        private void UpdateCelestialSky(float dt)
        {
            Camera cam = Camera.main;
            if (cam == null || _worldRoot == null)
            {
                return;
            }

            float h = cam.orthographicSize * 2.55f;
            float w = h * cam.aspect;
            Vector3 center = new Vector3(cam.transform.position.x, cam.transform.position.y, 10f);

            float speed = Mathf.Lerp(0.35f, 2.65f, _progress01 * _progress01);
            _skyPhase = (_skyPhase + dt * speed) % 1f;

            float angle = _skyPhase * Mathf.PI * 2f;
            // The sine of the orbit angle is the sun's height on the orbit, from -1 to 1, and it
            // picks the sky band below.
            float yRaw = Mathf.Sin(angle);

            Color skyCol;
            // Day band: sin at or above 0.25 gives a pale warm tint whose alpha rises from 0.16 to
            // 0.26 with progress.
            if (yRaw >= 0.25f)
            {
                skyCol = new Color(1f, 0.96f, 0.84f, 0.16f + _progress01 * 0.1f);
            }
            else if (yRaw >= -0.25f)
            {
                // Dusk band: powerDawn is 1 at the horizon (sin 0) and 0 at ±0.25, blending from
                // deep violet to orange.
                float powerDawn = 1f - Mathf.Abs(yRaw) / 0.25f;
                skyCol = Color.Lerp(new Color(0.1f, 0.08f, 0.28f, 0.35f), new Color(1f, 0.42f, 0.14f, 0.44f), powerDawn);
            }
            else
            {
                // Night band: alpha runs from 0.38 at sin -0.25 to 0.68 at sin -1. Example: sin
                // -0.625 gives nightAmt 0.5 and alpha 0.53.
                float nightAmt = Mathf.Clamp01((-yRaw - 0.25f) / 0.75f);
                skyCol = new Color(0.03f, 0.04f, 0.16f, Mathf.Lerp(0.38f, 0.68f, nightAmt));
            }

            if (_skyOverlay != null)
            {
                _skyOverlay.transform.position = center;
                _skyOverlay.transform.localScale = new Vector3(w, h, 1f);
                _skyOverlay.color = skyCol;
            }

            // Bodies travel an ellipse with radii 0.44w and 0.40h around a point 0.12h below the
            // camera center. The moon is offset by π, so it is always opposite the sun.
            float orbitX = w * 0.44f;
            float orbitY = h * 0.40f;
            Vector3 orbitHome = new Vector3(center.x, center.y - h * 0.12f, 7.6f);

            Vector3 sunPos = orbitHome + new Vector3(Mathf.Cos(angle) * orbitX, Mathf.Sin(angle) * orbitY, 0f);
            Vector3 moonPos = orbitHome + new Vector3(Mathf.Cos(angle + Mathf.PI) * orbitX, Mathf.Sin(angle + Mathf.PI) * orbitY, 0f);

            if (_sunBody != null)
            {
                _sunBody.enabled = true;
                _sunGlow.enabled = true;
                _sunTrail.enabled = true;
                _sunBody.transform.position = sunPos;
                _sunGlow.transform.position = sunPos + new Vector3(0f, 0f, 0.1f);
                // Only the sun body spins, at 180° per second.
                _sunBody.transform.Rotate(0f, 0f, 180f * dt);
            }

            if (_moonBody != null)
            {
                _moonBody.enabled = true;
                _moonGlow.enabled = true;
                _moonTrail.enabled = true;
                _moonBody.transform.position = moonPos;
                _moonGlow.transform.position = moonPos + new Vector3(0f, 0f, 0.1f);
            }

            if (!_trailsInit)
            {
                for (int i = 0; i < _sunTrailPts.Length; i++)
                {
                    _sunTrailPts[i] = sunPos;
                    _moonTrailPts[i] = moonPos;
                }
                _trailsInit = true;
            }
            else
            {
                // Shifts history one slot per frame and puts the new position at index 0, so each
                // trail spans the last 16 frames and its on-screen length depends on frame rate.
                for (int i = _sunTrailPts.Length - 1; i > 0; i--)
                {
                    _sunTrailPts[i] = _sunTrailPts[i - 1];
                    _moonTrailPts[i] = _moonTrailPts[i - 1];
                }
                _sunTrailPts[0] = sunPos;
                _moonTrailPts[0] = moonPos;
            }

            for (int i = 0; i < _sunTrailPts.Length; i++)
            {
                _sunTrail.SetPosition(i, _sunTrailPts[i] + new Vector3(0f, 0f, 0.15f));
                _moonTrail.SetPosition(i, _moonTrailPts[i] + new Vector3(0f, 0f, 0.15f));
            }

            // Stars fade in as the sun goes down: sin -1 gives clamp01(1.35 × 0.85) = 1, and sin 1
            // gives 0. Progress then adds up to 0.35. The sum can exceed 1, which the per-star
            // clamp below absorbs.
            float starVisibility = Mathf.Clamp01((-yRaw + 0.35f) * 0.85f) + _progress01 * 0.35f;
            float warpSpeed = Mathf.Lerp(1f, 4.2f, _progress01 * _progress01);

            for (int i = 0; i < _stars.Count; i++)
            {
                // StarStreak is a class, so changing star.Pos here updates the stored list item
                // directly.
                StarStreak star = _stars[i];
                if (star.Line == null)
                {
                    continue;
                }

                star.Line.enabled = true;
                star.Pos.x -= star.Speed * warpSpeed * dt;
                // A star that passes 0.56w left of center wraps to 0.56w right of center at a
                // random height, giving an endless leftward drift that follows the camera.
                if (star.Pos.x < center.x - w * 0.56f)
                {
                    star.Pos.x = center.x + w * 0.56f;
                    star.Pos.y = center.y + UnityEngine.Random.Range(-h * 0.38f, h * 0.45f);
                }

                // The tail extends to the right and slightly upward (slope 0.12), stretching from
                // 0.8× to 2.8× its base length as progress rises.
                float tailLength = star.Length * Mathf.Lerp(0.8f, 2.8f, _progress01);
                star.Line.SetPosition(0, star.Pos);
                star.Line.SetPosition(1, star.Pos + new Vector3(tailLength, tailLength * 0.12f, 0f));

                float a = Mathf.Clamp01(star.BaseAlpha * starVisibility);
                star.Line.startColor = new Color(0.92f, 0.96f, 1f, a);
                star.Line.endColor = new Color(0.7f, 0.88f, 1f, 0f);
            }
        }

        /// <summary>
        /// Each line's cycle is a 0 to 1 sawtooth from unscaled time, its own speed scaled 0.7× to
        /// 2.4× by progress, and its random phase. Over one cycle a line moves out from 820 to 1180
        /// reference units from screen center. Its alpha follows sin(cycle·π): 0 at both ends and
        /// full at mid-cycle, so it fades in and out without popping.
        /// </summary>
        private void UpdateSpeedLines(float dt)
        {
            float nowTime = Time.unscaledTime;
            float speedAlpha = Mathf.Lerp(0.18f, 0.62f, _progress01);

            for (int i = 0; i < _speedLines.Count; i++)
            {
                SpeedLineItem item = _speedLines[i];
                if (item.Rt == null || item.Img == null)
                {
                    continue;
                }

                float cycle = (nowTime * item.Speed * Mathf.Lerp(0.7f, 2.4f, _progress01) + item.Phase) % 1f;
                float rad = item.AngleDeg * Mathf.Deg2Rad;

                float dist = Mathf.Lerp(820f, 1180f, cycle);
                item.Rt.anchoredPosition = new Vector2(Mathf.Cos(rad) * dist, Mathf.Sin(rad) * dist);

                float len = item.BaseLen * Mathf.Lerp(0.8f, 1.85f, _progress01);
                item.Rt.sizeDelta = new Vector2(len, item.Rt.sizeDelta.y);

                float pulse = Mathf.Sin(cycle * Mathf.PI);
                // Every third line is tinted gold; the rest are near-white.
                Color c = (i % 3 == 0)
                    ? new Color(1f, 0.90f, 0.42f, speedAlpha * pulse)
                    : new Color(0.95f, 0.98f, 1f, speedAlpha * pulse);

                item.Img.color = c;
            }
        }

        /// <summary>
        /// The spawn interval shrinks from 0.055 s to 0.022 s as progress rises. Example: progress
        /// 0.5 gives 0.0385 s, about 26 afterimages per second per visible caster. Each one copies
        /// the caster's current sprite, flips, sorting layer and transform.
        /// </summary>
        private void SpawnCasterAfterimages(float dt)
        {
            if (_activeCasters.Count == 0 || _worldRoot == null)
            {
                return;
            }

            _afterimageTimer -= dt;
            if (_afterimageTimer > 0f)
            {
                return;
            }

            _afterimageTimer = Mathf.Lerp(0.055f, 0.022f, _progress01);

            for (int i = 0; i < _activeCasters.Count; i++)
            {
                int playerId = _activeCasters[i];
                // Casters hidden from the local player, dead or missing slimes, and players
                // without a sprite are skipped for this tick, but the timer has already been
                // reset.
                if (VisualIsolationGuard.IsPlayerHiddenFromLocal(playerId))
                {
                    continue;
                }

                SlimeController slime = VfxHelper.FindSlimeByPlayerId(playerId);
                if (!VfxHelper.IsSlimeValidAndAlive(slime))
                {
                    continue;
                }

                SpriteRenderer player = slime.GetPlayerSprite();
                if (player == null || player.sprite == null)
                {
                    continue;
                }

                GameObject go = new GameObject("MIH_Afterimage");
                go.transform.SetParent(_worldRoot.transform, false);
                go.transform.position = player.transform.position + new Vector3(0f, 0f, 0.08f);
                go.transform.rotation = player.transform.rotation;
                // Copying lossyScale into localScale works because the world root is created at
                // the default transform and never moved or scaled, so local and world scale match.
                go.transform.localScale = player.transform.lossyScale;

                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = player.sprite;
                sr.flipX = player.flipX;
                sr.flipY = player.flipY;
                sr.sortingLayerID = player.sortingLayerID;
                // Two orders below the player, so the ghost draws behind the live sprite.
                sr.sortingOrder = player.sortingOrder - 2;

                // Colour alternates gold and pale blue by the list's count parity, so consecutive
                // spawns usually differ.
                Color afterCol = (_afterimages.Count % 2 == 0)
                    ? new Color(1f, 0.92f, 0.48f, 0.68f)
                    : new Color(0.84f, 0.96f, 1f, 0.62f);
                sr.color = afterCol;

                _afterimages.Add(new AfterimageItem
                {
                    Go = go,
                    Sr = sr,
                    Age = 0f,
                    Dur = 0.24f,
                    StartCol = afterCol
                });
            }
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip the next item. Hand speed ramps from 140 to
        /// 2200 deg/s on t², and the negative z rotation turns the hands clockwise; the short hand
        /// turns at 0.18 of the long hand's speed.
        /// </summary>
        private void UpdateClockBursts(float dt)
        {
            for (int i = _clocks.Count - 1; i >= 0; i--)
            {
                ClockBurst cb = _clocks[i];
                cb.Age += dt;

                if (cb.Root == null || cb.Age >= cb.Dur)
                {
                    if (cb.Root != null)
                    {
                        Destroy(cb.Root);
                    }
                    _clocks.RemoveAt(i);
                    continue;
                }

                float t = Mathf.Clamp01(cb.Age / cb.Dur);
                cb.SpinSpeed = Mathf.Lerp(140f, 2200f, t * t);
                cb.HandLong.transform.Rotate(0f, 0f, -cb.SpinSpeed * dt);
                cb.HandShort.transform.Rotate(0f, 0f, -cb.SpinSpeed * 0.18f * dt);

                // Fully opaque until t = 0.55, then linear to 0 at t = 1. Example: t 0.775 gives
                // fade 0.5.
                float fade = 1f - Mathf.Clamp01((t - 0.55f) / 0.45f);
                // Dial grows from 3.2 to 6.4 along sqrt(t), fast at first. This overrides the 4.4
                // scale set at creation from the first frame.
                float scale = Mathf.Lerp(3.2f, 6.4f, Mathf.Pow(t, 0.5f));
                cb.Dial.transform.localScale = new Vector3(scale, scale, 1f);
                cb.Dial.color = new Color(1f, 0.94f, 0.62f, 0.92f * fade);
                cb.HandShort.color = new Color(1f, 0.98f, 0.85f, 1f * fade);
                cb.HandLong.color = new Color(0.75f, 0.96f, 1f, 1f * fade);

                // Ring expands linearly from 2 to 14.5 while its alpha drops from 0.95 to 0.
                float ringScale = Mathf.Lerp(2f, 14.5f, t);
                cb.Ring.transform.localScale = new Vector3(ringScale, ringScale, 1f);
                cb.Ring.color = new Color(1f, 0.96f, 0.72f, (1f - t) * 0.95f);
            }
        }

        /// <summary>
        /// Iterates backwards so removals are safe, and destroys items once Age reaches Dur or
        /// their object is gone. Alpha falls quadratically: halfway through (t 0.5) it is 0.25 of
        /// the starting alpha.
        /// </summary>
        private void UpdateAfterimages(float dt)
        {
            for (int i = _afterimages.Count - 1; i >= 0; i--)
            {
                AfterimageItem item = _afterimages[i];
                item.Age += dt;

                if (item.Go == null || item.Age >= item.Dur)
                {
                    if (item.Go != null)
                    {
                        Destroy(item.Go);
                    }
                    _afterimages.RemoveAt(i);
                    continue;
                }

                float t = item.Age / item.Dur;
                float a = 1f - Mathf.Clamp01(t);
                a *= a;

                Color c = item.StartCol;
                c.a = item.StartCol.a * a;

                if (item.Sr != null)
                {
                    item.Sr.color = c;
                }
            }
        }

        /// <summary>
        /// Uses _bgSortLayerId, so it must run after EnsureWorldVisuals has picked the layer.
        /// </summary>
        private SpriteRenderer MakeBgSprite(Transform parent, string name, Sprite spr, Vector3 pos, float scale, Color col, int sort)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = new Vector3(scale, scale, 1f);

            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = spr;
            sr.color = col;
            sr.sortingLayerID = _bgSortLayerId;
            sr.sortingOrder = sort;
            return sr;
        }

        /// <summary>
        /// Static and leaves the sorting layer at its default, so only the order places these
        /// sprites.
        /// </summary>
        private static SpriteRenderer MakeFgSprite(Transform parent, string name, Sprite spr, Vector3 pos, float scale, Color col, int sort)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = new Vector3(scale, scale, 1f);

            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = spr;
            sr.color = col;
            sr.sortingOrder = sort;
            return sr;
        }

        /// <summary>
        /// Points are in world space, so the root's transform does not affect them. All lines share
        /// one material built on first use from the Sprites/Default shader, and end width equals
        /// start width until the caller changes it.
        /// </summary>
        private LineRenderer CreateBgLine(Transform parent, string name, int count, float width, int sort)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = count;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.numCapVertices = 3;
            lr.sortingLayerID = _bgSortLayerId;
            lr.sortingOrder = sort;

            if (_lineMat == null)
            {
                Material m = new Material(Shader.Find("Sprites/Default"));
                m.hideFlags = HideFlags.HideAndDontSave;
                _lineMat = m;
            }

            lr.sharedMaterial = _lineMat;
            return lr;
        }

        /// <summary>
        /// A 4×4 white texture at 4 pixels per unit is exactly one world unit square. A localScale
        /// of (w, h) therefore equals the sky rectangle's world size, and the renderer colour
        /// supplies the tint.
        /// </summary>
        private static Sprite GetSkyQuadSprite()
        {
            if (_skyQuadSprite != null)
            {
                return _skyQuadSprite;
            }

            Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    tex.SetPixel(x, y, Color.white);
                }
            }

            return Finalize(tex, 4, out _skyQuadSprite);
        }

        private static Sprite GetSunSprite()
        {
            if (_sunSprite != null)
            {
                return _sunSprite;
            }

            // Pixels map to -1..1 around center c = 63.5. The edge radius swings between 0.72 and
            // 0.94 with cos(12·angle), giving 12 rays. Fill blends from orange at the edge to pale
            // yellow-white at the center.
            const int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = (size - 1) * 0.5f;

            for (int y = 0; y < size; y++)
            {
                float v = (y - c) / c;
                for (int x = 0; x < size; x++)
                {
                    float u = (x - c) / c;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float ang = Mathf.Atan2(v, u);

                    float limb = 0.72f + 0.22f * Mathf.Pow(0.5f + 0.5f * Mathf.Cos(ang * 12f), 2f);
                    if (r > limb)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }

                    float inner = Mathf.Clamp01(1f - (r / limb));
                    Color c0 = Color.Lerp(new Color(1f, 0.62f, 0.1f, 1f), new Color(1f, 1f, 0.9f, 1f), Mathf.Pow(inner, 0.65f));
                    tex.SetPixel(x, y, c0);
                }
            }

            return Finalize(tex, size, out _sunSprite);
        }

        private static Sprite GetMoonSprite()
        {
            if (_moonSprite != null)
            {
                return _moonSprite;
            }

            const int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = (size - 1) * 0.5f;

            for (int y = 0; y < size; y++)
            {
                float v = (y - c) / c;
                for (int x = 0; x < size; x++)
                {
                    float u = (x - c) / c;
                    // A crescent: a disc of radius 0.84 with the part inside a 0.62-radius disc
                    // centered at (0.36, 0.14) removed.
                    float outer = Mathf.Sqrt(u * u + v * v);
                    float cut = Mathf.Sqrt((u - 0.36f) * (u - 0.36f) + (v - 0.14f) * (v - 0.14f));
                    bool visible = outer <= 0.84f && cut >= 0.62f;
                    tex.SetPixel(x, y, visible ? new Color(0.9f, 0.96f, 1f, 1f) : Color.clear);
                }
            }

            return Finalize(tex, size, out _moonSprite);
        }

        private static Sprite GetClockDialSprite()
        {
            if (_clockDialSprite != null)
            {
                return _clockDialSprite;
            }

            const int size = 192;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = (size - 1) * 0.5f;

            for (int y = 0; y < size; y++)
            {
                float v = (y - c) / c;
                for (int x = 0; x < size; x++)
                {
                    float u = (x - c) / c;
                    float rr = Mathf.Sqrt(u * u + v * v);

                    // Features by radius: an outer band from 0.84 to 0.95, an inner band from 0.64
                    // to 0.70, and a hub within 0.08. |sin(6·angle)| < 0.11 holds near 12 evenly
                    // spaced angles, producing 12 tick spokes between 0.68 and 0.88.
                    bool outerRing = rr >= 0.84f && rr <= 0.95f;
                    bool innerRing = rr >= 0.64f && rr <= 0.70f;
                    bool hub = rr <= 0.08f;

                    float ang = Mathf.Atan2(v, u);
                    float stripe = Mathf.Abs(Mathf.Sin(ang * 6f));
                    bool marks = rr >= 0.68f && rr <= 0.88f && stripe < 0.11f;

                    if (outerRing || innerRing || hub || marks)
                    {
                        tex.SetPixel(x, y, Color.white);
                    }
                    else if (rr < 0.84f)
                    {
                        // Inside the outer band but on no feature, pixels get a faint fill at
                        // alpha 0.12, so the dial face reads as a translucent disc.
                        tex.SetPixel(x, y, new Color(1f, 0.94f, 0.68f, 0.12f));
                    }
                    else
                    {
                        tex.SetPixel(x, y, Color.clear);
                    }
                }
            }

            return Finalize(tex, size, out _clockDialSprite);
        }

        private static Sprite GetClockHandSprite()
        {
            if (_handSprite != null)
            {
                return _handSprite;
            }

            const int size = 96;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = (size - 1) * 0.5f;

            for (int y = 0; y < size; y++)
            {
                float v = (y - c) / c;
                for (int x = 0; x < size; x++)
                {
                    float u = (x - c) / c;
                    // A wedge running up from just below center (v -0.1) to v 0.88, narrowing from
                    // half-width 0.08 to 0.015. With the sprite pivot at its center, the hand
                    // rotates about the hub. Negative v clamps to the full 0.08 width.
                    float halfWidth = (v >= -0.1f && v <= 0.88f) ? Mathf.Lerp(0.08f, 0.015f, Mathf.Clamp01(v / 0.88f)) : 0f;
                    bool visible = halfWidth > 0f && Mathf.Abs(u) <= halfWidth;
                    tex.SetPixel(x, y, visible ? Color.white : Color.clear);
                }
            }

            return Finalize(tex, size, out _handSprite);
        }

        /// <summary>
        /// Public procedural clock icon built from the rim inward. Beyond 0.96 is clear, 0.88 to
        /// 0.96 is a white rim, and 0.78 to 0.84 is a gold ring. Twelve gold ticks sit in 0.64 to
        /// 0.76, with a white hub, an upward hour hand and a minute hand leaning right at slope
        /// 0.35. Everything else is dark.
        /// </summary>
        public static Sprite GetFallbackIconSprite()
        {
            if (_fallbackIconSprite != null)
            {
                return _fallbackIconSprite;
            }

            const int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float c = (size - 1) * 0.5f;

            Color bg = new Color(0.07f, 0.07f, 0.12f, 1f);
            Color gold = new Color(1f, 0.86f, 0.3f, 1f);
            Color white = new Color(0.96f, 0.98f, 1f, 1f);

            for (int y = 0; y < size; y++)
            {
                float v = (y - c) / c;
                for (int x = 0; x < size; x++)
                {
                    float u = (x - c) / c;
                    float rr = Mathf.Sqrt(u * u + v * v);

                    if (rr > 0.96f)
                    {
                        tex.SetPixel(x, y, Color.clear);
                        continue;
                    }

                    if (rr > 0.88f)
                    {
                        tex.SetPixel(x, y, white);
                        continue;
                    }

                    if (rr > 0.78f && rr < 0.84f)
                    {
                        tex.SetPixel(x, y, gold);
                        continue;
                    }

                    float ang = Mathf.Atan2(v, u);
                    bool marks = rr > 0.64f && rr < 0.76f && Mathf.Abs(Mathf.Sin(ang * 6f)) < 0.14f;
                    bool hourHand = v > -0.05f && v < 0.58f && Mathf.Abs(u) < 0.06f;
                    bool minuteHand = u > -0.05f && u < 0.46f && Mathf.Abs(v - u * 0.35f) < 0.06f;

                    // Hub and hands are tested before the ticks, so white wins where they overlap.
                    if (rr < 0.12f || hourHand || minuteHand)
                    {
                        tex.SetPixel(x, y, white);
                    }
                    else if (marks)
                    {
                        tex.SetPixel(x, y, gold);
                    }
                    else
                    {
                        tex.SetPixel(x, y, bg);
                    }
                }
            }

            return Finalize(tex, size, out _fallbackIconSprite);
        }

        /// <summary>
        /// Apply uploads the SetPixel writes to the GPU texture. Pixels-per-unit equals the side
        /// length, so every generated sprite is one world unit across before scaling. The result is
        /// stored in the caller's cache slot and returned.
        /// </summary>
        private static Sprite Finalize(Texture2D tex, int s, out Sprite slot)
        {
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            slot = Sprite.Create(tex, new Rect(0f, 0f, s, s), new Vector2(0.5f, 0.5f), s);
            slot.hideFlags = HideFlags.HideAndDontSave;
            return slot;
        }

        /// <summary>
        /// Looks for the shake component on the main camera, or anywhere in the scene when there is
        /// no main camera. It then calls AddTrauma through the cached reflection handle. Any
        /// exception is swallowed, so a failed shake never interrupts the burst that requested it.
        /// </summary>
        private static void TriggerCameraShake(float trauma)
        {
            try
            {
                ShakableCamera shake = Camera.main != null
                    ? Camera.main.GetComponent<ShakableCamera>()
                    : FindObjectOfType<ShakableCamera>();

                if (shake != null && CamAddTraumaMethod != null)
                {
                    CamAddTraumaMethod.Invoke(shake, new object[] { trauma });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolved once with Harmony's AccessTools when the type initializes; when it is null,
        /// TriggerCameraShake skips the shake.
        /// </summary>
        private static readonly MethodInfo CamAddTraumaMethod = AccessTools.Method(typeof(ShakableCamera), "AddTrauma");

        /// <summary>
        /// The item types below are classes, so per-frame edits to fields such as Age, SpinSpeed or
        /// Pos persist in the list without being written back.
        /// </summary>
        private sealed class AfterimageItem
        {
            public GameObject Go;
            public SpriteRenderer Sr;
            public float Age;
            public float Dur;
            public Color StartCol;
        }

        private sealed class StarStreak
        {
            public LineRenderer Line;
            public Vector3 Pos;
            public float Speed;
            public float Length;
            public float BaseAlpha;
        }

        private sealed class ClockBurst
        {
            public GameObject Root;
            public SpriteRenderer Dial;
            public SpriteRenderer HandShort;
            public SpriteRenderer HandLong;
            public SpriteRenderer Ring;
            public float Age;
            public float Dur;
            public float SpinSpeed;
        }

        private sealed class SpeedLineItem
        {
            public Image Img;
            public RectTransform Rt;
            public float AngleDeg;
            public float Phase;
            public float Speed;
            public float BaseLen;
        }
    }
}
