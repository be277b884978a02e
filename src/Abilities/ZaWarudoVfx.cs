/*
 * Draws a time-stop visual effect on a singleton host that is created on first use, and
 * temporarily slows and quiets long or looping music. StartTimeStop clears any earlier run, builds
 * every sprite, line and overlay under one root object, and records the music sources. LateUpdate
 * then drives either the stop animation or, after ResumeTime, a 0.42 s unwind that ends in
 * ClearInternal. All animation uses unscaled time, so it keeps playing whatever Time.timeScale is.
 * ClearInternal is the one teardown path: it puts back each captured pitch and volume before
 * destroying the root, and ForceClear and OnDestroy also reach it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    public class ZaWarudoVfx : MonoBehaviour
    {
        /// <summary>
        /// The one live instance used by the static entry points; Unity's overloaded null check
        /// makes a destroyed instance compare equal to null.
        /// </summary>
        private static ZaWarudoVfx _instance;
        /// <summary>
        /// The procedural sprites are static, so they are built on first use and reused by every
        /// later instance.
        /// </summary>
        private static Sprite _chromaticWaveSprite;
        private static Sprite _speedLinesSprite;

        /// <summary>
        /// Parent of every visual object made by BeginInternal. Destroying it removes them all, and
        /// a null root means nothing is showing, which LateUpdate and ResumeTime both test.
        /// </summary>
        private GameObject _root;

        // 实例状态。
        private int _casterId = -1;
        /// <summary>
        /// _active selects the stop animation and _resuming the unwind. LateUpdate checks _active
        /// first, and BeginResumeInternal clears it, so the two never run together.
        /// </summary>
        private bool _active;
        private bool _resuming;
        private Vector3 _origin;
        /// <summary>
        /// Advances only in UpdateTimeStop, so during the unwind the aura pulse and wisps keep the
        /// phase they had when resume began.
        /// </summary>
        private float _elapsed;
        private float _duration;
        private float _resumeElapsed;
        /// <summary>
        /// Length of the unwind; UpdateTimeStop also reuses it as the sphere's expansion time and
        /// the speed-line fade time.
        /// </summary>
        private const float ResumeDuration = 0.42f;

        // 动态效果：反色球体 + 冻结光谱 + 速度线。
        private SpriteRenderer _inversionSphere;
        private SpriteRenderer _fallbackNegDome;
        private SpriteRenderer _waveCyan;
        private SpriteRenderer _waveGold;
        private SpriteRenderer _waveMagenta;
        private SpriteRenderer _speedLines;
        private SpriteRenderer _impactFlash;

        // 全屏：灰蓝去饱和蒙版 + 暗黑晕影。
        private SpriteRenderer _desatOverlay;
        private SpriteRenderer _vignette;

        // 释放者光环：金色脉冲光 + 旋转环 + 金色游丝。
        private SpriteRenderer _casterAuraGlow;
        private SpriteRenderer _casterAuraRing;
        private readonly List<SpriteRenderer> _casterWisps = new List<SpriteRenderer>(6);

        // 冻结流光、悬浮光点与被冻结的音乐
        private readonly List<WindRibbon> _ribbons = new List<WindRibbon>(8);
        private readonly List<FrozenMote> _motes = new List<FrozenMote>(20);
        /// <summary>
        /// Each captured source with its pitch and volume at capture time, so they can be restored
        /// exactly.
        /// </summary>
        private readonly List<FrozenMusic> _frozenMusic = new List<FrozenMusic>(4);

        /// <summary>
        /// Returns the live instance, or creates a new host object carrying this component when
        /// there is none or the old one was destroyed.
        /// </summary>
        private static ZaWarudoVfx EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null)
                return _instance;

            var host = new GameObject("BoplAnimePack_ZaWarudoVfxHost");
            _instance = host.AddComponent<ZaWarudoVfx>();
            return _instance;
        }

        /// <summary>
        /// Converts the Vec2 coordinates to float and places the effect at z -1.2; a stop already
        /// showing is torn down and replaced.
        /// </summary>
        public static void StartTimeStop(int casterId, Vec2 origin, float duration)
        {
            var inst = EnsureInstance();
            inst.BeginInternal(casterId, new Vector3((float)origin.x, (float)origin.y, -1.2f), duration);
        }

        public static void ResumeTime(Vec2 origin)
        {
            // Does nothing when no root exists, so a resume with no stop showing, or one after
            // ForceClear, is ignored.
            if (_instance == null || _instance._root == null) return;
            _instance.BeginResumeInternal(new Vector3((float)origin.x, (float)origin.y, -1.2f));
        }

        public static void ForceClear()
        {
            if (_instance == null) return;
            _instance.ClearInternal();
        }

        /// <summary>
        /// Music is restored even if the host is destroyed mid-effect, and the static field is
        /// cleared only if it still points at this instance.
        /// </summary>
        private void OnDestroy()
        {
            ClearInternal();
            if (_instance == this)
                _instance = null;
        }

        private void ClearInternal()
        {
            // Music must be restored before the list is emptied, because the list holds the only
            // record of the original pitch and volume.
            RestoreAndClearMusic();
            _active = false;
            _resuming = false;
            _casterId = -1;
            _ribbons.Clear();
            _motes.Clear();
            _casterWisps.Clear();
            if (_root != null)
            {
                // Children go with the root, so the renderer fields below are only reset to null,
                // not destroyed one by one.
                Destroy(_root);
                _root = null;
            }
            _inversionSphere = null;
            _fallbackNegDome = null;
            _waveCyan = null; _waveGold = null; _waveMagenta = null;
            _speedLines = null;
            _impactFlash = null;
            _desatOverlay = null; _vignette = null;
            _casterAuraGlow = null; _casterAuraRing = null;
        }

        private void BeginInternal(int casterId, Vector3 origin, float duration)
        {
            // Clearing first restores music from any earlier stop, so CaptureMusicSources below
            // records real original pitches rather than frozen ones.
            ClearInternal();
            _casterId = casterId;
            _origin = origin;
            _duration = Mathf.Max(0.8f, duration);
            _elapsed = 0f;
            _active = true;
            _resuming = false;
            // A new GameObject sits at the world origin with an identity transform, so the
            // children's local and world coordinates match.
            _root = new GameObject("ZaWarudo_AnimeVfxRoot");

            // ---- 本体：原版时停反色球体（取不到时用圆形替代） ----
            if (VfxHelper.TryGetVanillaTimeStopSphere(out Material invSphereMat, out Sprite vanillaSphereSprite, out int sortLayerId, out int sortOrder))
            {
                // Takes its sprite, material and sorting layer and order from VfxHelper, while
                // every other effect sets only sortingOrder. It starts at 1.5 units and
                // UpdateTimeStop grows it.
                var invGo = new GameObject("ZW_InversionSphere");
                invGo.transform.SetParent(_root.transform, false);
                invGo.transform.position = new Vector3(origin.x, origin.y, -1.5f);
                invGo.transform.localScale = new Vector3(1.5f, 1.5f, 1f);
                _inversionSphere = invGo.AddComponent<SpriteRenderer>();
                _inversionSphere.sprite = vanillaSphereSprite;
                _inversionSphere.sharedMaterial = invSphereMat;
                _inversionSphere.sortingLayerID = sortLayerId;
                _inversionSphere.sortingOrder = sortOrder;
            }
            else
            {
                // Translucent cyan circle used when the sphere data can't be obtained;
                // UpdateTimeStop grows it and fades it out.
                _fallbackNegDome = CreateChildSprite("ZW_FallbackDome", VfxHelper.GetCircleSprite(), origin, 1.5f,
                    new Color(0.18f, 0.78f, 0.95f, 0.45f), 281);
            }

            // ---- 冻结光谱：青、金、洋红三色扩散环 ----
            Sprite chromatic = GetChromaticWaveSprite();
            // The three rings share the cached sprite and differ only in tint, start scale and
            // sorting order: gold draws on top and magenta beneath cyan.
            _waveCyan = CreateChildSprite("ZW_WaveCyan", chromatic, origin, 1.5f,
                new Color(0.08f, 0.92f, 1f, 0.95f), 283);
            _waveGold = CreateChildSprite("ZW_WaveGold", chromatic, origin, 1.2f,
                new Color(1f, 0.88f, 0.18f, 1f), 284);
            _waveMagenta = CreateChildSprite("ZW_WaveMagenta", chromatic, origin, 1.0f,
                new Color(0.88f, 0.14f, 1f, 0.92f), 282);

            // ---- 全屏：去饱和灰蓝蒙版 + 暗黑晕影（初始透明） ----
            _desatOverlay = CreateOverlay("ZW_ColdMonochrome", VfxHelper.GetSquareSprite(),
                new Color(0.09f, 0.11f, 0.16f, 0.0f), 270);
            // Both overlays start at alpha 0 and fade in from 0.36 s into the stop.
            _vignette = CreateOverlay("ZW_Vignette", VfxHelper.GetVignetteSprite(),
                new Color(0.02f, 0.03f, 0.07f, 0.0f), 271);

            // ---- 速度线：放射状残影，入场后旋转淡出 ----
            _speedLines = CreateOverlay("ZW_SpeedLines", GetSpeedLinesSprite(),
                new Color(1f, 0.96f, 0.82f, 0.78f), 286);

            // ---- 入场闪光 ----
            _impactFlash = CreateOverlay("ZW_ImpactFlash", VfxHelper.GetSquareSprite(),
                new Color(0.82f, 0.96f, 1f, 0.55f), 288);

            // ---- 冻结世界：流动光带与悬浮光点（世界空间，挂在 Root 下） ----
            SpawnFrozenAtmosphere(origin);

            // ---- 释放者光环：金色脉冲 + 光环 + 汇聚游丝（跟随释放者位置） ----
            _casterAuraGlow = CreateChildSprite("ZW_CasterGlow", VfxHelper.GetSoftGlowSprite(), origin, 4.6f,
                new Color(1f, 0.82f, 0.1f, 0.78f), 278);
            _casterAuraRing = CreateChildSprite("ZW_CasterRing", VfxHelper.GetRingSprite(), origin, 3.0f,
                new Color(1f, 0.94f, 0.38f, 0.92f), 279);
            // Six wisps, matching the 60-degree spacing used in UpdateCasterGoldAura.
            for (int i = 0; i < 6; i++)
            {
                var wisp = CreateChildSprite("ZW_GoldWisp_" + i, VfxHelper.GetSoftGlowSprite(), origin, 1.15f,
                    new Color(1f, 0.88f, 0.18f, 0.85f), 279);
                _casterWisps.Add(wisp);
            }

            // Music is captured once per stop, after all visuals exist.
            CaptureMusicSources();
        }

        /// <summary>
        /// Reuses the objects from the stop rather than building new ones. The sphere is
        /// reactivated at 68 units and the gold ring at 48 units, both centred on the resume
        /// origin, and UpdateResume shrinks them. Cyan, magenta and speed lines are left in
        /// whatever state they reached.
        /// </summary>
        private void BeginResumeInternal(Vector3 origin)
        {
            _origin = origin;
            // With _active cleared, LateUpdate switches to UpdateResume on the next frame.
            _active = false;
            _resuming = true;
            _resumeElapsed = 0f;

            if (_inversionSphere != null)
            {
                _inversionSphere.gameObject.SetActive(true);
                _inversionSphere.transform.position = new Vector3(origin.x, origin.y, -1.5f);
                _inversionSphere.transform.localScale = new Vector3(68f, 68f, 1f);
            }

            if (_waveGold != null)
            {
                _waveGold.gameObject.SetActive(true);
                _waveGold.transform.position = origin;
                _waveGold.transform.localScale = new Vector3(48f, 48f, 1f);
                _waveGold.color = new Color(1f, 0.9f, 0.25f, 0.95f);
            }
        }

        private void LateUpdate()
        {
            // A null root means there is nothing to animate, either before the first start or
            // after ClearInternal.
            if (_root == null) return;
            // 世界是冻结的，但 VFX 自身使用不受缩放的时间照常演出
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // Unscaled time keeps the effect playing while the world's time scale is held. The
            // 0.05 s cap means a long frame moves the animation on by at most that much, and a
            // non-positive step skips the frame.
            if (dt <= 0f) return;

            if (_active)
                UpdateTimeStop(dt);
            else if (_resuming)
                UpdateResume(dt);
        }

        // 时停演出：反色球体扩张 -> 保持 -> 收缩；光谱环、速度线、蒙版与光带按时间推进。
        private void UpdateTimeStop(float dt)
        {
            // Every stage keys off _elapsed. The sphere grows until 0.42 s, holds until 0.6 s and
            // collapses by 0.9 s. The rings end by 0.69 s, and the overlays fade in between 0.36
            // and 0.76 s.
            _elapsed += dt;

            // (1) 反色球体
            if (_inversionSphere != null)
            {
                if (_elapsed < ResumeDuration)
                {
                    // Ease-out cubic: at _elapsed 0.21 s, t is 0.5, eased is 0.875 and scale is
                    // 1.5 + 128.5 × 0.875 ≈ 113.9, so most of the growth happens early.
                    float t = _elapsed / ResumeDuration;
                    float eased = 1f - Mathf.Pow(1f - t, 3f);
                    float scale = Mathf.Lerp(1.5f, 130f, eased);
                    _inversionSphere.transform.localScale = new Vector3(scale, scale, 1f);
                }
                else if (_elapsed < 0.6f)
                {
                    // 冻结期持续反色，保持极大比例
                    _inversionSphere.transform.localScale = new Vector3(130f, 130f, 1f);
                }
                else if (_elapsed < 0.9f)
                {
                    // 0.6s 后 300ms 内收缩
                    float t = (_elapsed - 0.6f) / 0.3f;
                    // Ease-in cubic, so the collapse starts slowly: at 0.75 s, t is 0.5, eased is
                    // 0.125 and scale is about 113.8.
                    float eased = t * t * t;
                    float scale = Mathf.Lerp(130f, 0.01f, eased);
                    _inversionSphere.transform.localScale = new Vector3(scale, scale, 1f);
                }
                else if (_inversionSphere.gameObject.activeSelf)
                {
                    // After 0.9 s the sphere is hidden once; the activeSelf test avoids calling
                    // SetActive every frame, and BeginResumeInternal turns it back on.
                    _inversionSphere.gameObject.SetActive(false);
                }
            }
            else if (_fallbackNegDome != null)
            {
                // The fallback dome grows over 0.65 s with the same ease-out while fading
                // linearly, then stays at 110 units with alpha 0.
                float t = Mathf.Clamp01(_elapsed / 0.65f);
                float eased = 1f - Mathf.Pow(1f - t, 3f);
                float scale = Mathf.Lerp(1.5f, 110f, eased);
                _fallbackNegDome.transform.localScale = new Vector3(scale, scale, 1f);
                _fallbackNegDome.color = new Color(0.18f, 0.78f, 0.95f, Mathf.Lerp(0.45f, 0f, t));
            }

            // (2) 三色光谱环依次扩散
            UpdateChromaticRing(_waveCyan, _elapsed, 0f, 0.52f, 118f, new Color(0.08f, 0.94f, 1f, 0.95f));
            // Delays of 0.04 s and 0.09 s, slightly longer lives and smaller final sizes make the
            // rings separate into bands as they expand.
            UpdateChromaticRing(_waveGold, _elapsed, 0.04f, 0.56f, 110f, new Color(1f, 0.9f, 0.22f, 1f));
            UpdateChromaticRing(_waveMagenta, _elapsed, 0.09f, 0.60f, 102f, new Color(0.86f, 0.16f, 1f, 0.92f));

            // (3) 速度线：旋转并淡出
            if (_speedLines != null)
            {
                VfxHelper.FitSpriteToCamera(_speedLines);
                // Spins 22 degrees per second and fades linearly from 0.72 alpha over 0.42 s,
                // staying transparent afterwards.
                float t = Mathf.Clamp01(_elapsed / ResumeDuration);
                _speedLines.transform.rotation = Quaternion.Euler(0f, 0f, _elapsed * 22f);
                _speedLines.color = new Color(1f, 0.95f, 0.78f, (1f - t) * 0.72f);
            }

            // (4) 入场闪光 + 0.58s 处金色闪光
            if (_impactFlash != null)
            {
                VfxHelper.FitSpriteToCamera(_impactFlash);
                // Entry flash falls from 0.52 to 0 over 0.18 s, e.g. about 0.23 at 0.1 s; the exit
                // flash runs from 0.58 to 0.76 s, peaking at 0.34.
                float entryFlash = _elapsed < 0.18f ? (1f - _elapsed / 0.18f) * 0.52f : 0f;
                float exitFlash = (_elapsed >= 0.58f && _elapsed < 0.76f)
                    ? (1f - (_elapsed - 0.58f) / 0.18f) * 0.34f : 0f;
                // The stronger of the two flashes picks both colour and alpha: cool white on
                // entry, warm gold on exit.
                Color ic = exitFlash > entryFlash
                    ? new Color(1f, 0.92f, 0.55f, exitFlash)
                    : new Color(0.75f, 0.95f, 1f, entryFlash);
                _impactFlash.color = ic;
            }

            // (5) 全屏冷灰蓝蒙版 + 晕影渐入
            float atmo = Mathf.Clamp01((_elapsed - 0.36f) / 0.4f);
            // atmo is 0 until 0.36 s and 1 from 0.76 s; at 0.56 s it is 0.5, giving the cold
            // overlay an alpha of 0.23.
            if (_desatOverlay != null)
            {
                VfxHelper.FitSpriteToCamera(_desatOverlay);
                _desatOverlay.color = new Color(0.09f, 0.11f, 0.16f, 0.46f * atmo);
            }
            if (_vignette != null)
            {
                VfxHelper.FitSpriteToCamera(_vignette);
                // The vignette breathes by ±5% around its target, and the clamp keeps alpha within
                // 0..1.
                float pulse = 1f + Mathf.Sin(_elapsed * 3.5f) * 0.05f;
                _vignette.color = new Color(0.02f, 0.03f, 0.08f, Mathf.Clamp01(0.74f * atmo * pulse));
            }

            // (6) 冻结流光 + 悬浮光点：运动逐渐减速至静止，前 0.22s 内淡入
            float frozenMul = Mathf.Pow(1f - Mathf.Clamp01(_elapsed / 0.55f), 2.6f);
            // frozenMul falls from 1 to 0 over 0.55 s along a power-2.6 curve, about 0.16 at 0.275
            // s, so drift stops. fadeIn brings ribbons and motes in over 0.22 s.
            float fadeIn = Mathf.Clamp01(_elapsed / 0.22f);
            for (int i = 0; i < _ribbons.Count; i++)
            {
                // WindRibbon is a class, so changes made through r stay in the list.
                var r = _ribbons[i];
                if (r.Lr == null) continue;
                // Phase scrolls the wave along the ribbon while the centre slides sideways, both
                // slowing to a halt with frozenMul.
                r.Phase += r.DriftSpeed * frozenMul * dt;
                r.Center.x += r.DriftSpeed * 0.55f * frozenMul * dt;
                UpdateRibbonGeometry(r);
                SetRibbonAlpha(r.Lr, r.BaseAlpha * fadeIn);
            }
            for (int i = 0; i < _motes.Count; i++)
            {
                var mo = _motes[i];
                if (mo.Sr == null) continue;
                // Motes move outward until frozenMul reaches 0, then only twinkle, their alpha
                // swinging between 0.5 and 0.94 times fadeIn.
                mo.Pos += mo.Vel * frozenMul * dt;
                mo.Sr.transform.position = mo.Pos;
                float twinkle = 0.72f + Mathf.Sin(_elapsed * 4.5f + mo.Phase) * 0.22f;
                mo.Sr.color = new Color(0.92f, 0.96f, 1f, twinkle * fadeIn);
            }

            // (7) 音乐冻结：平滑过渡
            ApplyMusicFreeze(_elapsed / 0.3f);

            // (8) 释放者光环
            UpdateCasterGoldAura(1f);
        }

        // 时间恢复：球体收缩，各效果淡出，结束后清理
        private void UpdateResume(float dt)
        {
            // t runs from 0 to 1 over ResumeDuration; the frame that reaches 1 still draws and
            // then ClearInternal tears everything down.
            _resumeElapsed += dt;
            float t = Mathf.Clamp01(_resumeElapsed / ResumeDuration);

            if (_inversionSphere != null)
            {
                if (t < 0.62f)
                {
                    // Quadratic ease-in collapse over the first 62% of the unwind, about 0.26 s;
                    // at u 0.5 the scale is about 51.
                    float u = t / 0.62f;
                    float scale = Mathf.Lerp(68f, 0.05f, u * u);
                    _inversionSphere.transform.localScale = new Vector3(scale, scale, 1f);
                }
                else if (_inversionSphere.gameObject.activeSelf)
                {
                    _inversionSphere.gameObject.SetActive(false);
                }
            }

            if (_waveGold != null)
            {
                // Ease-out shrink over the first 72% with a linear fade to 0 by then; at u 0.5 the
                // scale is about 12.45.
                float u = Mathf.Clamp01(t / 0.72f);
                float scale = Mathf.Lerp(48f, 0.6f, 1f - Mathf.Pow(1f - u, 2f));
                _waveGold.transform.localScale = new Vector3(scale, scale, 1f);
                _waveGold.color = new Color(1f, 0.9f, 0.25f, (1f - u) * 0.95f);
            }

            // invT scales the overlays, ribbons, motes and aura from their full stop-state
            // strength down to 0.
            float invT = 1f - t;

            if (_desatOverlay != null)
            {
                VfxHelper.FitSpriteToCamera(_desatOverlay);
                _desatOverlay.color = new Color(0.09f, 0.11f, 0.16f, 0.46f * invT);
            }
            if (_vignette != null)
            {
                VfxHelper.FitSpriteToCamera(_vignette);
                _vignette.color = new Color(0.02f, 0.03f, 0.08f, 0.74f * invT);
            }
            if (_impactFlash != null)
            {
                VfxHelper.FitSpriteToCamera(_impactFlash);
                // A short warm flash over the first 35% of the unwind, peaking at 0.38 alpha.
                float rf = t < 0.35f ? (1f - t / 0.35f) * 0.38f : 0f;
                _impactFlash.color = new Color(1f, 0.95f, 0.7f, rf);
            }

            // 流光与光点重新加速并淡出
            float restartMul = 2.6f * t;
            // restartMul ramps from 0 to 2.6, and the centre factor 1.4 (against 0.55 during the
            // stop) makes ribbons sweep off faster than they drifted in.
            for (int i = 0; i < _ribbons.Count; i++)
            {
                var r = _ribbons[i];
                if (r.Lr == null) continue;
                r.Phase += r.DriftSpeed * restartMul * dt;
                r.Center.x += r.DriftSpeed * 1.4f * restartMul * dt;
                UpdateRibbonGeometry(r);
                SetRibbonAlpha(r.Lr, r.BaseAlpha * invT);
            }
            for (int i = 0; i < _motes.Count; i++)
            {
                var mo = _motes[i];
                if (mo.Sr == null) continue;
                // Motes speed back up to 1.8 times their velocity while fading from 0.8 alpha.
                mo.Pos += mo.Vel * (1.8f * t) * dt;
                mo.Sr.transform.position = mo.Pos;
                mo.Sr.color = new Color(0.92f, 0.96f, 1f, 0.8f * invT);
            }

            // Passing 1 - t makes pitch return as t squared and volume as t, so at t 0.5 they are
            // ×0.25 and ×0.5. ClearInternal then sets the recorded values exactly.
            ApplyMusicFreeze(1f - t);

            // 释放者光环随之淡出
            UpdateCasterGoldAura(invT);

            // ClearInternal resets _resuming and nulls _root, so LateUpdate does nothing on later
            // frames.
            if (_resumeElapsed >= ResumeDuration)
                ClearInternal();
        }

        /// <summary>
        /// Records every playing AudioSource found that has a clip, skipping the object named as
        /// this mod's audio host and any non-looping clip shorter than 15 s. A pitch at or below
        /// 0.05 is recorded as 1, so such a source comes back at normal pitch.
        /// </summary>
        private void CaptureMusicSources()
        {
            _frozenMusic.Clear();
            var sources = FindObjectsOfType<AudioSource>();
            for (int i = 0; i < sources.Length; i++)
            {
                var s = sources[i];
                if (s == null || !s.isPlaying || s.clip == null) continue;
                if (s.gameObject.name == "BoplAnimePack_AudioHost") continue; // 跳过本模组自己的音频
                // 只冻结背景音乐循环或者较长曲目（排除短音效）
                if (!s.loop && s.clip.length < 15f) continue;

                _frozenMusic.Add(new FrozenMusic
                {
                    Source = s,
                    OriginalPitch = s.pitch > 0.05f ? s.pitch : 1f,
                    OriginalVolume = s.volume
                });
            }
        }

        /// <summary>
        /// freeze01 is clamped, so any input of 1 or more holds full freeze: pitch 0 and volume 0.
        /// Sources destroyed meanwhile are skipped.
        /// </summary>
        private void ApplyMusicFreeze(float freeze01)
        {
            float invFreeze = 1f - Mathf.Clamp01(freeze01); // 1.0 = 正常，0.0 = 完全冻结

            for (int i = 0; i < _frozenMusic.Count; i++)
            {
                var fm = _frozenMusic[i];
                if (fm.Source == null) continue;
                // 平滑过渡曲线
                fm.Source.pitch = fm.OriginalPitch * (invFreeze * invFreeze);
                fm.Source.volume = fm.OriginalVolume * invFreeze;
            }
        }

        /// <summary>
        /// Writes back the captured pitch and volume for each source that still exists, then
        /// forgets all of them.
        /// </summary>
        private void RestoreAndClearMusic()
        {
            for (int i = 0; i < _frozenMusic.Count; i++)
            {
                var fm = _frozenMusic[i];
                if (fm.Source != null)
                {
                    fm.Source.pitch = fm.OriginalPitch;
                    fm.Source.volume = fm.OriginalVolume;
                }
            }
            _frozenMusic.Clear();
        }

        /// <summary>
        /// Drives one ring: transparent before its delay, hidden after its life, otherwise ease-out
        /// growth from 1.2 units. For cyan at 0.26 s, p is 0.5 and scale is about 103.4.
        /// </summary>
        private void UpdateChromaticRing(SpriteRenderer sr, float elapsed, float delay, float dur, float maxScale, Color baseCol)
        {
            if (sr == null) return;
            float t = elapsed - delay;
            if (t <= 0f)
            {
                sr.color = new Color(baseCol.r, baseCol.g, baseCol.b, 0f);
                return;
            }
            if (t >= dur)
            {
                // Once hidden, only BeginResumeInternal reactivates a ring, and only the gold one.
                if (sr.gameObject.activeSelf) sr.gameObject.SetActive(false);
                return;
            }

            float p = t / dur;
            float eased = 1f - Mathf.Pow(1f - p, 3f);
            float scale = Mathf.Lerp(1.2f, maxScale, eased);
            sr.transform.localScale = new Vector3(scale, scale, 1f);
            // Alpha falls as 1 - p², so the ring stays bright for most of its growth; cyan at p
            // 0.5 has alpha 0.71.
            sr.color = new Color(baseCol.r, baseCol.g, baseCol.b, baseCol.a * (1f - p * p));
        }

        /// <summary>
        /// Follows the caster found by _casterId each frame and falls back to the stop origin when
        /// none is found; alphaMult is 1 during the stop and invT during the unwind.
        /// </summary>
        private void UpdateCasterGoldAura(float alphaMult)
        {
            // 查找当前释放者的实时位置（若无法找到则保持原位）
            var caster = VfxHelper.FindSlimeByPlayerId(_casterId);
            // The body position is cast to float and placed at the same z as the other effects.
            Vector3 pos = caster != null
                ? new Vector3((float)caster.body.position.x, (float)caster.body.position.y, -1.2f)
                : _origin;

            if (_casterAuraGlow != null)
            {
                _casterAuraGlow.transform.position = pos;
                // Glow pulses between 3.85 and 4.95 units and the ring between 2.55 and 3.05, on
                // different frequencies so they drift apart.
                float pulseScale = 4.4f + Mathf.Sin(_elapsed * 11f) * 0.55f;
                _casterAuraGlow.transform.localScale = new Vector3(pulseScale, pulseScale, 1f);
                _casterAuraGlow.color = new Color(1f, 0.8f, 0.08f, 0.72f * alphaMult);
            }

            if (_casterAuraRing != null)
            {
                _casterAuraRing.transform.position = pos;
                float ringScale = 2.8f + Mathf.Sin(_elapsed * 7f) * 0.25f;
                _casterAuraRing.transform.localScale = new Vector3(ringScale, ringScale, 1f);
                _casterAuraRing.color = new Color(1f, 0.94f, 0.35f, 0.88f * alphaMult);
            }

            // 金色游丝（螺旋上升并向内收拢）
            for (int i = 0; i < _casterWisps.Count; i++)
            {
                var wisp = _casterWisps[i];
                if (wisp == null) continue;
                // Each wisp loops 1.6 times per second, offset by a sixth per index. For i 3 at
                // 0.5 s, loopT is 0.3, radius is about 1.01 and the rise is 0.72.
                float loopT = (_elapsed * 1.6f + (i / 6f)) % 1f;
                float angle = i * (Mathf.PI * 2f / 6f) + _elapsed * 3.2f;
                float radius = Mathf.Lerp(1.25f, 0.45f, loopT);
                // The orbit is squashed vertically by 0.7 and lifted by up to 2.4 units, so wisps
                // spiral upward while closing in.
                wisp.transform.position = pos + new Vector3(
                    Mathf.Cos(angle) * radius,
                    Mathf.Sin(angle) * radius * 0.7f + loopT * 2.4f,
                    -0.05f);
                float ws = Mathf.Lerp(1.25f, 0.25f, loopT);
                wisp.transform.localScale = new Vector3(ws, ws, 1f);
                // Colour slides to a transparent orange as the loop ends, so the wrap back to the
                // start is not visible.
                wisp.color = Color.Lerp(new Color(1f, 0.95f, 0.45f, 0.85f * alphaMult), new Color(1f, 0.62f, 0.05f, 0f), loopT);
            }
        }

        /// <summary>
        /// Fills the current camera view with eight drifting ribbons and twenty motes under the
        /// root, all starting invisible. Sizes come from the main camera, or from fixed fallbacks
        /// when there is none.
        /// </summary>
        private void SpawnFrozenAtmosphere(Vector3 origin)
        {
            var cam = Camera.main;
            Vector3 c = cam != null ? new Vector3(cam.transform.position.x, cam.transform.position.y, -1.1f) : origin;
            // For an orthographic camera orthographicSize is half the view height in world units;
            // otherwise 18 is used, and the width uses an aspect of at least 1.3, or 1.77 with no
            // camera.
            float halfH = (cam != null && cam.orthographic) ? cam.orthographicSize : 18f;
            float halfW = halfH * (cam != null ? Mathf.Max(1.3f, cam.aspect) : 1.77f);

            // 冻结流光：横贯屏幕的正弦形光带，初始透明。
            for (int i = 0; i < 8; i++)
            {
                var go = new GameObject("ZW_WindRibbon_" + i);
                go.transform.SetParent(_root.transform, false);

                var lr = go.AddComponent<LineRenderer>();
                lr.material = VfxHelper.GetLineMaterial();
                lr.positionCount = 18;
                lr.useWorldSpace = true;
                lr.sortingOrder = 275;
                lr.numCapVertices = 4;
                lr.numCornerVertices = 2;
                // The width curve tapers both ends to 0, so each ribbon thins out at its tips.
                var widthCurve = new AnimationCurve();
                widthCurve.AddKey(0f, 0f);
                widthCurve.AddKey(0.5f, 1f);
                widthCurve.AddKey(1f, 0f);
                lr.widthCurve = widthCurve;
                lr.widthMultiplier = Random.Range(0.24f, 0.52f);

                // Ribbons are spread evenly from -0.85 to 0.85 of the half height, about 0.24
                // apart, with a little jitter. In the initializer below, even ribbons drift one
                // way and odd ones the other.
                float yOffsetRatio = Mathf.Lerp(-0.85f, 0.85f, i / 7f) + Random.Range(-0.08f, 0.08f);
                var r = new WindRibbon
                {
                    Lr = lr,
                    Center = c + new Vector3(Random.Range(-halfW * 0.35f, halfW * 0.35f), yOffsetRatio * halfH, 0f),
                    Length = Random.Range(halfW * 1.15f, halfW * 1.95f),
                    Amplitude = Random.Range(1.1f, 2.8f),
                    Frequency = Random.Range(1.3f, 2.4f),
                    Phase = Random.Range(0f, Mathf.PI * 2f),
                    DriftSpeed = (i % 2 == 0 ? 1f : -1f) * Random.Range(5.5f, 9.5f),
                    Tilt = Random.Range(-0.22f, 0.22f),
                    BaseAlpha = Random.Range(0.28f, 0.48f)
                };
                UpdateRibbonGeometry(r);
                // Starts transparent; UpdateTimeStop fades it in.
                SetRibbonAlpha(lr, 0f);
                _ribbons.Add(r);
            }

            // 悬浮光点：分布在屏幕内，从原点向外飘散
            for (int i = 0; i < 20; i++)
            {
                // Motes cover 95% of the half width and 92% of the half height, each moving away
                // from the origin at 4 to 11 units per second.
                float px = Random.Range(-halfW * 0.95f, halfW * 0.95f);
                float py = Random.Range(-halfH * 0.92f, halfH * 0.92f);
                var pos = c + new Vector3(px, py, -0.05f);

                float baseScale = Random.Range(0.28f, 0.62f);
                SpriteRenderer msr = CreateChildSprite(
                    "ZW_Mote_" + i,
                    VfxHelper.GetSoftGlowSprite(),
                    pos,
                    baseScale,
                    new Color(0.92f, 0.96f, 1f, 0f),
                    276);

                Vector3 dirVec = pos - origin;
                dirVec.z = 0f;
                // A mote within about 0.32 units of the origin gets a fixed rightward direction
                // instead of normalizing a near-zero vector.
                Vector3 dirNorm = dirVec.sqrMagnitude > 0.1f ? dirVec.normalized : Vector3.right;

                _motes.Add(new FrozenMote
                {
                    Sr = msr,
                    Pos = pos,
                    Vel = dirNorm * Random.Range(4.0f, 11.0f),
                    BaseScale = baseScale,
                    Phase = Random.Range(0f, Mathf.PI * 2f)
                });
            }
        }

        /// <summary>
        /// Rebuilds all points from the ribbon's stored parameters: x spans Length around the
        /// centre, and y is a sine wave plus a linear tilt.
        /// </summary>
        private static void UpdateRibbonGeometry(WindRibbon r)
        {
            int pc = r.Lr.positionCount;
            float half = r.Length * 0.5f;
            for (int i = 0; i < pc; i++)
            {
                float u = i / (float)(pc - 1);
                float xOff = Mathf.Lerp(-half, half, u);
                // sin(uπ) is 0 at both ends and 1 in the middle, so the wave's amplitude vanishes
                // at the tips and only the tilt remains there.
                float envelope = Mathf.Sin(u * Mathf.PI);
                float yOff = Mathf.Sin(u * Mathf.PI * r.Frequency + r.Phase) * r.Amplitude * envelope + xOff * r.Tilt;
                r.Lr.SetPosition(i, new Vector3(r.Center.x + xOff, r.Center.y + yOff, -1.1f));
            }
        }

        /// <summary>
        /// Builds a new gradient on each call: alpha rises from 0 at the ends to the given value
        /// between 30% and 70% of the length, over a pale blue to warm white tint.
        /// </summary>
        private static void SetRibbonAlpha(LineRenderer lr, float alpha)
        {
            const float edgeAlpha = 0f;
            var grad = new Gradient();
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(0.84f, 0.92f, 1f), 0f),
                    new GradientColorKey(new Color(1f, 0.98f, 0.9f), 0.5f),
                    new GradientColorKey(new Color(0.8f, 0.88f, 1f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(edgeAlpha, 0f),
                    new GradientAlphaKey(alpha, 0.3f),
                    new GradientAlphaKey(alpha, 0.7f),
                    new GradientAlphaKey(edgeAlpha, 1f)
                }
            );
            lr.colorGradient = grad;
        }

        /// <summary>
        /// Because the root sits at the world origin, setting the position after parenting puts the
        /// sprite at pos. Scale is uniform in x and y, and _root must already exist.
        /// </summary>
        private SpriteRenderer CreateChildSprite(string objName, Sprite sprite, Vector3 pos, float scale, Color color, int sortingOrder)
        {
            var go = new GameObject(objName);
            go.transform.SetParent(_root.transform, false);
            go.transform.position = pos;
            go.transform.localScale = new Vector3(scale, scale, 1f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = color;
            sr.sortingOrder = sortingOrder;
            return sr;
        }

        /// <summary>
        /// Places no position itself; the fit call handles placement, and the update methods repeat
        /// it every frame.
        /// </summary>
        private SpriteRenderer CreateOverlay(string objName, Sprite sprite, Color color, int sortingOrder)
        {
            var go = new GameObject(objName);
            go.transform.SetParent(_root.transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = color;
            sr.sortingOrder = sortingOrder;
            VfxHelper.FitSpriteToCamera(sr);
            return sr;
        }

        /// <summary>
        /// Builds and caches a 192-pixel ring texture made of three soft Gaussian bands at
        /// different radii, giving a colour-fringed edge.
        /// </summary>
        private static Sprite GetChromaticWaveSprite()
        {
            if (_chromaticWaveSprite != null) return _chromaticWaveSprite;

            const int size = 192;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color32[size * size];
            float center = (size - 1) / 2f;

            for (int y = 0; y < size; y++)
            {
                float dy = (y - center) / center;
                int row = y * size;
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) / center;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Distances are normalized so 1 is the edge; the bands peak at 0.84, 0.76 and
                    // 0.91 with different widths and strengths.
                    float red = Mathf.Exp(-Mathf.Pow((d - 0.84f) / 0.045f, 2f));
                    float green = Mathf.Exp(-Mathf.Pow((d - 0.76f) / 0.065f, 2f)) * 0.65f;
                    float blue = Mathf.Exp(-Mathf.Pow((d - 0.91f) / 0.055f, 2f)) * 0.6f;
                    float alpha = Mathf.Clamp01(red + green * 0.7f + blue * 0.7f);
                    // Anything at or beyond 0.99 of the radius, or nearly invisible, is written
                    // fully transparent.
                    if (d > 0.99f || alpha < 0.01f)
                    {
                        pixels[row + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // The strongest band adds to all three channels and reads as white, while the
                    // inner and outer bands tint the edges.
                    float r = Mathf.Clamp01(red + blue * 1.1f);
                    float g = Mathf.Clamp01(red + green * 0.85f);
                    float b = Mathf.Clamp01(red + green * 1.15f + blue * 0.9f);
                    pixels[row + x] = new Color32(
                        (byte)(r * 255f),
                        (byte)(g * 255f),
                        (byte)(b * 255f),
                        (byte)(alpha * 255f));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            // Pixels per unit equals the texture size, so the sprite is one world unit across and
            // localScale equals its diameter in world units.
            _chromaticWaveSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            return _chromaticWaveSprite;
        }

        /// <summary>
        /// Builds and caches a 256-pixel radial burst: a clear centre disc and white rays whose
        /// strength grows outward.
        /// </summary>
        private static Sprite GetSpeedLinesSprite()
        {
            if (_speedLinesSprite != null) return _speedLinesSprite;

            const int size = 256;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var pixels = new Color32[size * size];
            float center = (size - 1) / 2f;

            for (int y = 0; y < size; y++)
            {
                float dy = (y - center) / center;
                int row = y * size;
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) / center;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    if (d < 0.38f)
                    {
                        pixels[row + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    float angle = Mathf.Atan2(dy, dx);
                    // Two angular sine waves, 34 and 57 cycles around the circle, interfere, and
                    // only peaks above 0.35 become rays, sharpened by the 2.2 power.
                    float rayWave = Mathf.Sin(angle * 34f) * 0.55f + Mathf.Sin(angle * 57f + 1.4f) * 0.45f;
                    float rays = Mathf.Pow(Mathf.Clamp01((rayWave - 0.35f) / 0.65f), 2.2f);
                    // Rays start at radius 0.38 and reach full strength at 0.9; alpha tops out at
                    // 235.
                    float radial = Mathf.Clamp01((d - 0.38f) / 0.52f);
                    byte alpha = (byte)(rays * radial * 235f);
                    pixels[row + x] = new Color32(255, 255, 255, alpha);
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _speedLinesSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            return _speedLinesSprite;
        }

        /// <summary>
        /// Per-ribbon parameters; a class rather than a struct so the update loops can change
        /// fields in place.
        /// </summary>
        private class WindRibbon
        {
            public LineRenderer Lr;
            public Vector3 Center;
            public float Length;
            public float Amplitude;
            public float Frequency;
            public float Phase;
            public float DriftSpeed;
            public float Tilt;
            public float BaseAlpha;
        }

        /// <summary>
        /// Per-mote state; Pos is stored separately and copied to the transform each frame.
        /// </summary>
        private class FrozenMote
        {
            public SpriteRenderer Sr;
            public Vector3 Pos;
            public Vector3 Vel;
            public float BaseScale;
            public float Phase;
        }

        /// <summary>
        /// Source plus the pitch and volume to restore after the stop.
        /// </summary>
        private class FrozenMusic
        {
            public AudioSource Source;
            public float OriginalPitch;
            public float OriginalVolume;
        }
    }
}
