/*
 * Builds and animates a screen-space overlay that announces special rounds. It has two parts: a
 * large banner that slides in from the top, plays effects specific to the round type and then
 * fades out by itself, and a small round pill at the top centre that callers show or hide. Every
 * static entry point goes through EnsureInstance, which creates one hidden, persistent host and
 * builds all UI objects once. Later calls only swap sprites, text and colours on those objects.
 * ShowRoundBanner arms a timer that Update advances with unscaled time, driving fade, slide,
 * per-mode effects, a shimmer sweep and a fixed pool of canvas particles until the duration runs
 * out.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.SpecialRounds
{
    /// <summary>
    /// Канвас-баннер для особого раунда.
    /// Анимированная рамка с бликом + эмблема + эффекты заголовка + канвас-частицы.
    /// Спрайты берутся из SpecialRoundBannerArt.
    /// </summary>
    public sealed class SpecialRoundBannerUi : MonoBehaviour
    {
        /// <summary>
        /// The one shared instance, assigned only in EnsureInstance; it is static so the static API
        /// can reach the UI objects.
        /// </summary>
        static SpecialRoundBannerUi _instance;

        /// <summary>
        /// One pooled particle slot. Img.enabled doubles as the in-use flag: SpawnBannerParticle
        /// takes only disabled slots, and UpdateParticles disables a slot once Age reaches Life.
        /// Pos is in the banner's anchored units and Vel is in units per second. Size and colour
        /// are interpolated from the 0 value to the 1 value over the lifetime.
        /// </summary>
        sealed class UiParticle
        {
            public Image Img;
            public RectTransform Rt;
            public Vector2 Pos;
            public Vector2 Vel;
            public float Age, Life, Size0, Size1, Spin;
            public Color Col0, Col1;
        }

        Canvas _canvas;

        // --- баннер ---
        CanvasGroup _bannerGroup;
        RectTransform _bannerRt;
        Image _auraBg;
        Image _frameImg;
        Image _emblemImg;
        Image _shimmerImg;
        Image _ghostEyesImg;
        Image _gearLeftImg;
        Image _gearRightImg;
        Text _tagText;
        Text _titleText;
        Text _titleGlitchA, _titleGlitchB, _titleMirror;
        Text _subtitleText;
        /// <summary>
        /// Filled with exactly 20 slots in BuildUi and never grown, so it caps how many particles
        /// can be alive at once.
        /// </summary>
        readonly List<UiParticle> _particles = new List<UiParticle>(24);

        // --- плашка раунда вверху экрана ---
        GameObject _pillRoot;
        Image _pillBg;
        Image _pillIcon;
        Text _pillText;

        /// <summary>
        /// Banner state is written by ShowInternal and read each frame by Update. _bannerTime
        /// counts up from 0 to _bannerDuration, _particleTimer counts down to the next spawn, and
        /// _bannerActive gates all of Update.
        /// </summary>
        SpecialRoundType _shownMode;
        float _bannerTime;
        float _bannerDuration;
        float _particleTimer;
        bool _bannerActive;

        /// <summary>Создаёт (если нужно) и возвращает синглтон UI.</summary>
        public static SpecialRoundBannerUi EnsureInstance()
        {
            // Unity's overloaded null check treats a destroyed object as null, so a host destroyed
            // elsewhere leads to a rebuild instead of returning a dead component.
            if (_instance != null && _instance.gameObject != null)
            {
                return _instance;
            }

            var host = new GameObject("BoplAnimePack_SpecialRoundBannerUi");
            // HideAndDontSave keeps the host out of the hierarchy and out of scene saves, and
            // DontDestroyOnLoad keeps it alive across scene loads, so one instance serves the
            // whole session.
            host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(host);
            _instance = host.AddComponent<SpecialRoundBannerUi>();
            // BuildUi has to run before any show or pill call, because those dereference the
            // fields it assigns.
            _instance.BuildUi();
            return _instance;
        }

        /// <summary>Крупный баннер «ОСОБЫЙ РАУНД» с частицами.</summary>
        public static void ShowRoundBanner(SpecialRoundType mode, int roundInBlock, int totalInBlock, bool isPreview = false)
        {
            // Calling this while a banner is still playing restarts it from time 0 with the new
            // mode and counters.
            EnsureInstance().ShowInternal(mode, roundInBlock, totalInBlock, isPreview);
        }

        /// <summary>Плашка раунда вверху по центру экрана.</summary>
        public static void UpdateCornerPill(SpecialRoundType mode, int roundInBlock, int totalInBlock, bool visible)
        {
            EnsureInstance().SetCornerPillInternal(mode, roundInBlock, totalInBlock, visible);
        }

        /// <summary>Скрыть плашку.</summary>
        public static void HideCornerPill()
        {
            // This does not create the instance; if nothing has been built yet, there is no pill
            // to hide and the call does nothing.
            if (_instance != null && _instance._pillRoot != null)
            {
                _instance._pillRoot.SetActive(false);
            }
        }

        // ================================================================
        // Построение UI
        // ================================================================

        void BuildUi()
        {
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This overlay draws above any overlay canvas with a lower sorting order.
            _canvas.sortingOrder = 540;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match value of 1 scales by height only, so 1080 reference units span the screen
            // height. All positions and sizes below are in these reference units.
            scaler.matchWidthOrHeight = 1f;

            var font = ModUiStyle.GetFont();

            // ---------------- Баннер ----------------
            var bannerObj = new GameObject("SR_BannerRoot");
            bannerObj.transform.SetParent(transform, false);
            _bannerRt = bannerObj.AddComponent<RectTransform>();
            _bannerRt.anchorMin = new Vector2(0.5f, 1f);
            _bannerRt.anchorMax = new Vector2(0.5f, 1f);
            _bannerRt.pivot = new Vector2(0.5f, 1f);
            // The banner is anchored and pivoted at the top centre. The -34 offset is its resting
            // position, which Update's slide animation also ends on.
            _bannerRt.anchoredPosition = new Vector2(0f, -34f);
            _bannerRt.sizeDelta = new Vector2(920f, 210f);
            _bannerGroup = bannerObj.AddComponent<CanvasGroup>();
            // The banner never takes raycasts, so clicks pass through to the game underneath.
            _bannerGroup.blocksRaycasts = false;
            _bannerGroup.interactable = false;

            // Sibling creation order is draw order: aura at the back, then gears, frame, ghost
            // eyes, shimmer, emblem, particles and finally the texts. Layers created with
            // Color.clear stay invisible until ShowInternal gives them mode colours.
            _auraBg = MakeImg(bannerObj.transform, "Aura", SpecialRoundBannerArt.GetSoftDot(),
                new Vector2(0f, 0f), new Vector2(1140f, 340f), Color.clear);
            _gearLeftImg = MakeImg(bannerObj.transform, "GearL", SpecialRoundBannerArt.GetGearSprite(),
                new Vector2(-430f, 0f), new Vector2(150f, 150f), Color.clear);
            _gearRightImg = MakeImg(bannerObj.transform, "GearR", SpecialRoundBannerArt.GetGearSprite(),
                new Vector2(430f, 0f), new Vector2(150f, 150f), Color.clear);
            _frameImg = MakeImg(bannerObj.transform, "Frame", SpecialRoundBannerArt.GetFrameSprite(SpecialRoundType.Classic),
                new Vector2(0f, 0f), new Vector2(920f, 210f), Color.white);
            _ghostEyesImg = MakeImg(bannerObj.transform, "GhostEyes", SpecialRoundBannerArt.GetGhostEyesSprite(),
                new Vector2(0f, 8f), new Vector2(460f, 170f), Color.clear);
            _shimmerImg = MakeImg(bannerObj.transform, "Shimmer", SpecialRoundBannerArt.GetShimmerBar(),
                new Vector2(-460f, 0f), new Vector2(140f, 194f), Color.clear);
            _emblemImg = MakeImg(bannerObj.transform, "Emblem", SpecialRoundBannerArt.GetEmblemSprite(SpecialRoundType.Classic),
                new Vector2(-365f, 0f), new Vector2(116f, 116f), Color.white);

            // Pre-creates the 20 pooled particle images, disabled, so spawning at runtime only
            // reuses objects.
            for (var i = 0; i < 20; i++)
            {
                var p = MakeImg(bannerObj.transform, "P_" + i, SpecialRoundBannerArt.GetSoftDot(),
                    Vector2.zero, new Vector2(18f, 18f), Color.clear);
                p.enabled = false;
                _particles.Add(new UiParticle { Img = p, Rt = p.rectTransform });
            }

            _tagText = MakeTxt(bannerObj.transform, "Tag", "", font, 20, FontStyle.Bold, new Vector2(45f, 64f), new Vector2(720f, 30f), Color.white);
            _titleGlitchA = MakeTxt(bannerObj.transform, "TitleG_A", "", font, 46, FontStyle.Bold, new Vector2(45f, 14f), new Vector2(720f, 62f), Color.clear);
            _titleGlitchB = MakeTxt(bannerObj.transform, "TitleG_B", "", font, 46, FontStyle.Bold, new Vector2(45f, 14f), new Vector2(720f, 62f), Color.clear);
            _titleMirror = MakeTxt(bannerObj.transform, "TitleMirror", "", font, 42, FontStyle.Bold, new Vector2(45f, -14f), new Vector2(720f, 54f), Color.clear);
            // The negative Y scale flips the text upside down and squashes it to 58% height,
            // making a reflection below the title.
            _titleMirror.rectTransform.localScale = new Vector3(1f, -0.58f, 1f);
            // The main title is created after the glitch and mirror copies, so it draws on top of
            // them.
            _titleText = MakeTxt(bannerObj.transform, "Title", "", font, 46, FontStyle.Bold, new Vector2(45f, 14f), new Vector2(720f, 62f), Color.white);
            _subtitleText = MakeTxt(bannerObj.transform, "Subtitle", "", font, 21, FontStyle.Normal, new Vector2(45f, -52f), new Vector2(720f, 44f), new Color(0.92f, 0.95f, 1f, 0.95f));

            // The banner stays hidden until ShowInternal activates it.
            bannerObj.SetActive(false);

            // ---------------- Плашка раунда ----------------
            _pillRoot = new GameObject("SR_CornerPill");
            _pillRoot.transform.SetParent(transform, false);
            var pr = _pillRoot.AddComponent<RectTransform>();
            pr.anchorMin = new Vector2(0.5f, 1f);
            pr.anchorMax = new Vector2(0.5f, 1f);
            pr.pivot = new Vector2(0.5f, 1f);
            pr.anchoredPosition = new Vector2(0f, -10f);
            pr.sizeDelta = new Vector2(310f, 38f);
            _pillBg = _pillRoot.AddComponent<Image>();
            _pillBg.sprite = SpecialRoundBannerArt.GetFrameSprite(SpecialRoundType.Classic);
            _pillBg.raycastTarget = false;
            _pillIcon = MakeImg(_pillRoot.transform, "Icon", SpecialRoundBannerArt.GetEmblemSprite(SpecialRoundType.Classic),
                new Vector2(-126f, 0f), new Vector2(28f, 28f), Color.white);
            _pillText = MakeTxt(_pillRoot.transform, "Text", "", font, 16, FontStyle.Bold, new Vector2(14f, 0f), new Vector2(260f, 30f), Color.white);
            // The pill stays hidden until UpdateCornerPill is called with visible set to true.
            _pillRoot.SetActive(false);
        }

        /// <summary>
        /// Creates a centre-anchored child image with raycasts off. The pos and size arguments are
        /// in the parent's reference units.
        /// </summary>
        static Image MakeImg(Transform parent, string name, Sprite sp, Vector2 pos, Vector2 size, Color col)
        {
            var o = new GameObject(name);
            o.transform.SetParent(parent, false);
            var rt = o.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var img = o.AddComponent<Image>();
            img.sprite = sp;
            img.color = col;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Same layout as MakeImg, but for centred text. It adds a black outline offset 2.5 units
        /// right and down so the text stays readable over bright art.
        /// </summary>
        static Text MakeTxt(Transform parent, string name, string text, Font font, int size,
            FontStyle style, Vector2 pos, Vector2 box, Color col)
        {
            var o = new GameObject(name);
            o.transform.SetParent(parent, false);
            var rt = o.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = box;
            var t = o.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.fontStyle = style;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = col;
            t.text = text;
            t.raycastTarget = false;
            var ol = o.AddComponent<Outline>();
            ol.effectColor = new Color(0f, 0f, 0f, 0.92f);
            ol.effectDistance = new Vector2(2.5f, -2.5f);
            return t;
        }

        // ================================================================
        // Логика показа
        // ================================================================

        void ShowInternal(SpecialRoundType mode, int roundInBlock, int totalInBlock, bool isPreview)
        {
            var meta = SpecialRoundCatalog.GetMeta(mode);
            _shownMode = mode;
            _bannerTime = 0f;
            // Only a live Classic round gets the shorter 2.8 s banner. Previews and every other
            // mode run for 4.0 s.
            _bannerDuration = mode == SpecialRoundType.Classic && !isPreview ? 2.8f : 4.0f;
            _particleTimer = 0f;
            _bannerActive = true;

            _frameImg.sprite = SpecialRoundBannerArt.GetFrameSprite(mode);
            _frameImg.color = Color.white;
            _emblemImg.sprite = SpecialRoundBannerArt.GetEmblemSprite(mode);
            _emblemImg.color = Color.white;
            _emblemImg.rectTransform.localRotation = Quaternion.identity;

            // Live rounds show the roundInBlock / totalInBlock counter. A special-mode preview
            // shows meta.DefaultRounds instead, and a Classic preview shows no number.
            string tagLine;
            if (mode == SpecialRoundType.Classic)
            {
                tagLine = isPreview ? "ПРЕВЬЮ • КЛАССИКА" : string.Format("КЛАССИКА  •  РАУНД {0} / {1}", roundInBlock, totalInBlock);
            }
            else
            {
                tagLine = isPreview ? string.Format("ПРЕВЬЮ ОСОБОГО РЕЖИМА  ({0} РАУНДОВ)", meta.DefaultRounds)
                                    : string.Format("ОСОБЫЙ РАУНД  •  {0} / {1}", roundInBlock, totalInBlock);
            }

            _tagText.text = tagLine;
            _tagText.color = meta.PrimaryColor;
            _titleText.text = meta.Title;
            _titleText.color = mode == SpecialRoundType.Shadows ? new Color(0.95f, 0.88f, 0.92f, 1f) : Color.white;
            _subtitleText.text = meta.Subtitle;

            // Each decorative layer is enabled only for its own mode, but its text and colour are
            // set every time. Switching modes therefore never leaves a previous mode's layer
            // showing.
            var glitch = mode == SpecialRoundType.Chaos;
            _titleGlitchA.enabled = glitch;
            _titleGlitchB.enabled = glitch;
            _titleGlitchA.text = meta.Title;
            _titleGlitchB.text = meta.Title;
            _titleGlitchA.color = new Color(meta.PrimaryColor.r, meta.PrimaryColor.g, meta.PrimaryColor.b, 0.72f);
            _titleGlitchB.color = new Color(meta.SecondaryColor.r, meta.SecondaryColor.g, meta.SecondaryColor.b, 0.72f);

            var mirror = mode == SpecialRoundType.AnimeMirror;
            _titleMirror.enabled = mirror;
            _titleMirror.text = meta.Title;
            _titleMirror.color = new Color(meta.PrimaryColor.r, meta.PrimaryColor.g, meta.PrimaryColor.b, 0.30f);

            var time = mode == SpecialRoundType.TimeGlitch;
            _gearLeftImg.enabled = time;
            _gearRightImg.enabled = time;
            _gearLeftImg.color = new Color(meta.PrimaryColor.r, meta.PrimaryColor.g, meta.PrimaryColor.b, 0.45f);
            _gearRightImg.color = new Color(meta.SecondaryColor.r, meta.SecondaryColor.g, meta.SecondaryColor.b, 0.45f);

            var shadows = mode == SpecialRoundType.Shadows;
            _ghostEyesImg.enabled = shadows;
            // The ghost eyes start at alpha 0; Update blinks them in for Shadows.
            _ghostEyesImg.color = new Color(1f, 0.14f, 0.20f, 0f);

            _auraBg.color = new Color(meta.PrimaryColor.r, meta.PrimaryColor.g, meta.PrimaryColor.b, 0.30f);
            _shimmerImg.color = new Color(meta.PrimaryColor.r, meta.PrimaryColor.g, meta.PrimaryColor.b, 0.42f);

            // Frees every particle slot so a restarted banner does not keep the previous mode's
            // particles. Setting Age to 999 also puts each slot past any possible Life.
            for (var i = 0; i < _particles.Count; i++)
            {
                _particles[i].Age = 999f;
                _particles[i].Img.enabled = false;
            }

            _bannerRt.gameObject.SetActive(true);
            // Starting at alpha 0 avoids a one-frame full-opacity flash before Update applies the
            // fade-in.
            _bannerGroup.alpha = 0f;
        }

        void SetCornerPillInternal(SpecialRoundType mode, int roundInBlock, int totalInBlock, bool visible)
        {
            if (_pillRoot == null)
            {
                return;
            }

            // The active state is set before the early return, so a call with visible false hides
            // the pill without touching its contents.
            _pillRoot.SetActive(visible);
            if (!visible)
            {
                return;
            }

            var meta = SpecialRoundCatalog.GetMeta(mode);
            _pillBg.sprite = SpecialRoundBannerArt.GetFrameSprite(mode);
            _pillIcon.sprite = SpecialRoundBannerArt.GetEmblemSprite(mode);
            _pillText.text = string.Format("{0}  {1}/{2}", meta.ShortTag, roundInBlock, totalInBlock);
            // Classic text stays white; every other mode tints the counter with its primary
            // colour.
            _pillText.color = mode == SpecialRoundType.Classic ? Color.white : meta.PrimaryColor;
        }

        void Update()
        {
            // Idle frames return at once, so the component costs nothing between banners.
            if (!_bannerActive || _bannerRt == null)
            {
                return;
            }

            // Unscaled time keeps the banner animating while game time is slowed or paused. The
            // 0.05 cap means a frame hitch advances the animation by at most 50 ms.
            var dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            _bannerTime += dt;

            // At the end the banner deactivates itself; no caller needs to hide it.
            if (_bannerTime >= _bannerDuration)
            {
                _bannerActive = false;
                _bannerRt.gameObject.SetActive(false);
                return;
            }

            var meta = SpecialRoundCatalog.GetMeta(_shownMode);
            // The fade-in lasts 0.45 s and the fade-out the last 0.55 s. For example, with a 2.8 s
            // duration at t = 0.2, fadeIn is 0.44 and fadeOut is clamped to 1, so alpha is 0.44.
            // At t = 2.5, fadeOut = 0.3 / 0.55 ≈ 0.55.
            var fadeIn = Mathf.Clamp01(_bannerTime / 0.45f);
            var fadeOut = Mathf.Clamp01((_bannerDuration - _bannerTime) / 0.55f);
            var appear = Mathf.Min(fadeIn, fadeOut);
            _bannerGroup.alpha = appear;

            // EaseOutBack(0) = 0 and EaseOutBack(1) = 1, and in between it overshoots: at 0.8 it
            // gives about 1.047. Mathf.Lerp clamps its t, so the slide from 150 down to -34 and
            // the scale from 0.84 to 1 stop at their targets.
            var ease = EaseOutBack(fadeIn);
            var slideY = Mathf.Lerp(150f, -34f, ease);
            // A gentle ±5.5 unit vertical bob, slower for Shadows (2.4 rad/s) than for other modes
            // (3.6 rad/s).
            var bobY = Mathf.Sin(_bannerTime * (_shownMode == SpecialRoundType.Shadows ? 2.4f : 3.6f)) * 5.5f;
            var extraShakeX = 0f;
            var extraShakeY = 0f;
            var scale = Mathf.Lerp(0.84f, 1.0f, ease);

            // Chaos: on about 35% of frames the whole banner jitters by up to ±7 × ±3.5 units. The
            // two coloured title copies are re-offset every frame, one 2–6 units left and one 2–6
            // units right, for a split-colour look.
            if (_shownMode == SpecialRoundType.Chaos)
            {
                if (UnityEngine.Random.value < 0.35f)
                {
                    extraShakeX = UnityEngine.Random.Range(-7f, 7f);
                    extraShakeY = UnityEngine.Random.Range(-3.5f, 3.5f);
                }
                _titleGlitchA.rectTransform.anchoredPosition = new Vector2(45f + UnityEngine.Random.Range(-6f, -2f), 14f + UnityEngine.Random.Range(-2f, 2f));
                _titleGlitchB.rectTransform.anchoredPosition = new Vector2(45f + UnityEngine.Random.Range(2f, 6f), 14f + UnityEngine.Random.Range(-2f, 2f));
            }
            else if (_shownMode == SpecialRoundType.TickTockKQ)
            {
                // |sin|⁴ gives short, sharp beats, 2.2 per second, each adding up to 4.5% scale.
                var tick = Mathf.Pow(Mathf.Abs(Mathf.Sin(_bannerTime * Mathf.PI * 2.2f)), 4f);
                scale *= 1f + tick * 0.045f;
                // A final pop: once fadeOut drops below 0.35 (the last ~0.19 s), scale grows by up
                // to 0.35 × 0.6 = 21% while the banner fades.
                if (fadeOut < 0.35f)
                {
                    scale *= 1f + (0.35f - fadeOut) * 0.60f;
                }
            }
            else if (_shownMode == SpecialRoundType.Shadows)
            {
                // Shadows: during the 0.55 s fade-out the banner drifts up to 42 units upward
                // instead of just fading in place.
                if (fadeOut < 1.0f)
                {
                    slideY += (1f - fadeOut) * 42f;
                }
                // Eye alpha pulses between 0.22 and 0.70 and is multiplied by the banner fade, so
                // the eyes never outshine a fading banner.
                var gBlink = 0.22f + 0.48f * Mathf.Abs(Mathf.Sin(_bannerTime * 5.5f));
                _ghostEyesImg.color = new Color(1f, 0.12f, 0.18f, gBlink * appear);
                _ghostEyesImg.rectTransform.anchoredPosition = new Vector2(Mathf.Sin(_bannerTime * 2.2f) * 14f, 8f);
            }
            else if (_shownMode == SpecialRoundType.TimeGlitch)
            {
                // The gears turn at 62°/s and -84°/s. The rotation accumulates on the transforms
                // from frame to frame.
                _gearLeftImg.rectTransform.Rotate(0f, 0f, 62f * dt);
                _gearRightImg.rectTransform.Rotate(0f, 0f, -84f * dt);
                // sin(9t) is above 0.92 only briefly in each ~0.7 s cycle, which produces an
                // occasional 12-unit sideways jump.
                var glitch = Mathf.Sin(_bannerTime * 9.0f);
                if (glitch > 0.92f)
                {
                    extraShakeX = 12f;
                }
            }
            else if (_shownMode == SpecialRoundType.KingOfBopls)
            {
                // The emblem pulses ±6% in scale at 5 rad/s.
                _emblemImg.rectTransform.localScale = Vector3.one * (1f + 0.06f * Mathf.Sin(_bannerTime * 5f));
            }

            // The final pose combines slide, bob and any shake. X is 0 except while shaking.
            _bannerRt.anchoredPosition = new Vector2(extraShakeX, slideY + bobY + extraShakeY);
            _bannerRt.localScale = new Vector3(scale, scale, 1f);

            // The shimmer bar sweeps from -440 to 440 once every 1.4 s for Mercenaries and
            // OnePocket, or every 2.1 s otherwise. Its alpha follows sin(πt), so it fades in and
            // out at the edges and peaks mid-sweep.
            var sweepDur = _shownMode == SpecialRoundType.Mercenaries || _shownMode == SpecialRoundType.OnePocket ? 1.4f : 2.1f;
            var sweepT = (_bannerTime % sweepDur) / sweepDur;
            _shimmerImg.rectTransform.anchoredPosition = new Vector2(Mathf.Lerp(-440f, 440f, sweepT), 0f);
            _shimmerImg.color = new Color(meta.PrimaryColor.r, meta.PrimaryColor.g, meta.PrimaryColor.b,
                Mathf.Sin(sweepT * Mathf.PI) * (_shownMode == SpecialRoundType.Shadows ? 0.14f : 0.40f));

            // Spawns one particle every 0.22 s for Classic or every 0.08 s for other modes.
            // Spawning stops once fadeOut is at or below 0.4, the last 0.22 s, so particles die
            // out with the banner.
            _particleTimer -= dt;
            if (_particleTimer <= 0f && fadeOut > 0.4f)
            {
                _particleTimer = _shownMode == SpecialRoundType.Classic ? 0.22f : 0.08f;
                SpawnBannerParticle(meta);
            }

            UpdateParticles(dt);
        }

        void SpawnBannerParticle(SpecialRoundMeta meta)
        {
            // Takes only the first free slot, at most one per call. If all 20 are busy, nothing
            // spawns and the call does nothing.
            for (var i = 0; i < _particles.Count; i++)
            {
                var p = _particles[i];
                if (p.Img.enabled)
                {
                    continue;
                }

                // Shadows and Conspiracy get slow, large, rising smoke. The three spark modes get
                // diamond sprites, and every other mode gets small soft dots.
                var smoke = _shownMode == SpecialRoundType.Shadows || _shownMode == SpecialRoundType.Conspiracy;
                var spark = _shownMode == SpecialRoundType.KingOfBopls || _shownMode == SpecialRoundType.AnimeMirror || _shownMode == SpecialRoundType.TickTockKQ;

                p.Img.sprite = spark ? SpecialRoundBannerArt.GetDiamondSpark() : SpecialRoundBannerArt.GetSoftDot();
                p.Pos = new Vector2(UnityEngine.Random.Range(-430f, 430f), UnityEngine.Random.Range(-92f, 92f));
                p.Vel = smoke
                    ? new Vector2(UnityEngine.Random.Range(-24f, 24f), UnityEngine.Random.Range(22f, 55f))
                    : new Vector2(UnityEngine.Random.Range(-55f, 55f), UnityEngine.Random.Range(35f, 95f));
                p.Age = 0f;
                p.Life = smoke ? UnityEngine.Random.Range(0.75f, 1.35f) : UnityEngine.Random.Range(0.45f, 0.90f);
                p.Size0 = smoke ? UnityEngine.Random.Range(34f, 64f) : UnityEngine.Random.Range(12f, 24f);
                // Smoke grows to 1.65 times its start size over its life; dots and sparks shrink
                // to 2 units.
                p.Size1 = smoke ? p.Size0 * 1.65f : 2f;
                p.Spin = UnityEngine.Random.Range(-180f, 180f);

                // About 65% of particles take the primary colour and the rest the secondary.
                // Shadows then replaces about 70% of them with a dark purple.
                var baseCol = UnityEngine.Random.value < 0.65f ? meta.PrimaryColor : meta.SecondaryColor;
                if (_shownMode == SpecialRoundType.Shadows && UnityEngine.Random.value < 0.7f)
                {
                    baseCol = new Color(0.08f, 0.04f, 0.12f, 0.75f);
                }

                // Particles fade from alpha 0.45 for smoke or 0.92 otherwise down to 0, keeping
                // their base hue.
                p.Col0 = new Color(baseCol.r, baseCol.g, baseCol.b, smoke ? 0.45f : 0.92f);
                p.Col1 = new Color(baseCol.r, baseCol.g, baseCol.b, 0f);

                // The slot is positioned before it is enabled, so it never shows for a frame at
                // its previous position.
                p.Rt.anchoredPosition = p.Pos;
                p.Img.enabled = true;
                break;
            }
        }

        void UpdateParticles(float dt)
        {
            for (var i = 0; i < _particles.Count; i++)
            {
                var p = _particles[i];
                if (!p.Img.enabled)
                {
                    continue;
                }

                // A slot is released as soon as its age reaches its life, which makes it available
                // to the next spawn.
                p.Age += dt;
                if (p.Age >= p.Life)
                {
                    p.Img.enabled = false;
                    continue;
                }

                // t is normalised age from 0 to 1, shared by the size and colour interpolation.
                // For example, a 0.6 s dot at age 0.3 sits halfway between its start and end size
                // and colour.
                var t = Mathf.Clamp01(p.Age / p.Life);
                p.Pos += p.Vel * dt;
                p.Rt.anchoredPosition = p.Pos;
                // Rotate accumulates, so spin continues from whatever angle the slot had when it
                // was last used.
                p.Rt.Rotate(0f, 0f, p.Spin * dt);
                var s = Mathf.Lerp(p.Size0, p.Size1, t);
                p.Rt.sizeDelta = new Vector2(s, s);
                p.Img.color = Color.Lerp(p.Col0, p.Col1, t);
            }
        }

        /// <summary>
        /// The standard ease-out-back curve with c1 = 1.70158. With x = t - 1, it returns 1 +
        /// 2.70158x³ + 1.70158x², which is 0 at t = 0, 1 at t = 1, and rises slightly above 1 in
        /// between.
        /// </summary>
        static float EaseOutBack(float t)
        {
            const float c1 = 1.70158f;
            const float c3 = c1 + 1f;
            var x = t - 1f;
            return 1f + c3 * x * x * x + c1 * x * x;
        }
    }
}
