/*
 * Draws a full-screen overlay of a red vignette, scanlines, a colour-bar tear, a pair of eyes and
 * a flickering caption, all driven by a few levels and timers that static calls set. Every static
 * call except ResetAll goes through EnsureInstance, which lazily creates one hidden, persistent
 * object and builds its canvas. SetVesselHuntState feeds the hunt levels, while FlashKineticWord
 * and TriggerVhsGlitchBurst arm the caption and tear timers. Update eases the intensity, counts
 * timers down on unscaled time, may raise its own captions, and sets each layer's visibility,
 * colour and jitter every frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.Abilities
{
    public sealed class LordXHorrorUi : MonoBehaviour
    {
        /// <summary>
        /// The single shared instance; all the static methods read it, and all but ResetAll create
        /// it if it is missing.
        /// </summary>
        private static LordXHorrorUi _instance;

        private Image _vignette;
        private Image _scanlines;
        private Image _vhsTear;
        private Image _eyes;
        private GameObject _wordRoot;
        private RectTransform _wordRt;
        private Text _wordGhostCyan;
        private Text _wordGhostRed;
        private Text _wordMain;

        /// <summary>
        /// Only this flag lets Update raise its own captions.
        /// </summary>
        private bool _isLocalVessel;
        /// <summary>
        /// _huntIntensity eases toward _targetIntensity in Update, and _targetIntensity is only
        /// ever 0 or 1.
        /// </summary>
        private float _huntProgress01;
        private float _huntIntensity;
        private float _targetIntensity;

        private float _proximity01;
        /// <summary>
        /// Seconds left of the tear burst; callers extend it through Max and never shorten it.
        /// </summary>
        private float _vhsBurstTimer;
        private float _wordTimer;
        /// <summary>
        /// Unscaled time before which no automatic caption may start.
        /// </summary>
        private float _nextAutoLyricTime;

        private static readonly string[] VesselLyrics = new[]
        {
            "IT'S ALL TO PLAN",
            "FASTER!",
            "RUN AS FAST AS YOU CAN",
            "ESCAPE FROM THE LIGHT",
            "COME WITH ME..."
        };

        public static LordXHorrorUi EnsureInstance()
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null, so a
            // destroyed instance gets rebuilt here.
            if (_instance != null && _instance.gameObject != null)
                return _instance;

            var go = new GameObject("BoplAnimePack_LordXHorrorUi");
            // Hidden from the hierarchy and never saved, and DontDestroyOnLoad keeps the overlay
            // and its state across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<LordXHorrorUi>();
            _instance.BuildUi();
            return _instance;
        }

        public static void SetVesselHuntState(bool active, float proximity01, float progress01)
        {
            var ui = EnsureInstance();
            ui._isLocalVessel = active;
            // Intensity itself is not set here. Update moves it at 6 per second going up and 3.5
            // going down, so 0 to 1 takes about 0.17 s and 1 to 0 takes about 0.29 s.
            ui._targetIntensity = active ? 1f : 0f;
            // Both values are clamped because they feed Lerp weights and alpha.
            ui._proximity01 = Mathf.Clamp01(proximity01);
            ui._huntProgress01 = Mathf.Clamp01(progress01);
        }

        public static void FlashKineticWord(string text, Color color, float duration, int fontSize = 78, bool withVhsTear = false)
        {
            var ui = EnsureInstance();
            // Max keeps a running caption from being cut short. If 0.5 s remain and duration is
            // 0.3, the timer stays at 0.5, though the text below is swapped at once.
            ui._wordTimer = Mathf.Max(ui._wordTimer, duration);
            // Floored at 0.15 so the fade ratio in Update never divides by zero.
            ui._wordMaxDur = Mathf.Max(0.15f, duration);
            ui._wordColor = color;
            ui._wordFontSize = fontSize;
            if (ui._wordMain != null)
            {
                // All three texts get the same string and size so the ghosts line up with the main
                // word.
                ui._wordMain.text = text;
                ui._wordGhostRed.text = text;
                ui._wordGhostCyan.text = text;
                ui._wordMain.fontSize = fontSize;
                ui._wordGhostRed.fontSize = fontSize;
                ui._wordGhostCyan.fontSize = fontSize;
            }

            if (withVhsTear)
                ui._vhsBurstTimer = Mathf.Max(ui._vhsBurstTimer, 0.42f);
        }

        public static void TriggerVhsGlitchBurst(float duration)
        {
            var ui = EnsureInstance();
            ui._vhsBurstTimer = Mathf.Max(ui._vhsBurstTimer, duration);
        }

        public static void ResetAll()
        {
            // Does not create an instance when none exists.
            if (_instance == null) return;

            _instance._isLocalVessel = false;
            _instance._huntIntensity = 0f;
            _instance._targetIntensity = 0f;
            _instance._proximity01 = 0f;
            _instance._huntProgress01 = 0f;
            _instance._vhsBurstTimer = 0f;
            _instance._wordTimer = 0f;

            // Hides the layers at once instead of waiting for the next Update.
            if (_instance._vignette != null) _instance._vignette.enabled = false;
            if (_instance._scanlines != null) _instance._scanlines.enabled = false;
            if (_instance._vhsTear != null) _instance._vhsTear.enabled = false;
            if (_instance._eyes != null) _instance._eyes.enabled = false;
            if (_instance._wordRoot != null) _instance._wordRoot.SetActive(false);
        }

        private void BuildUi()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Drawn above overlay canvases that have a lower sorting order.
            canvas.sortingOrder = 250;

            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match of 1 scales by height alone against the 1080 reference.
            scaler.matchWidthOrHeight = 1f;

            var group = gameObject.AddComponent<CanvasGroup>();
            // Lets input pass through the overlay; each graphic also turns raycastTarget off.
            group.blocksRaycasts = false;
            group.interactable = false;

            // Creation order sets draw order, since later siblings draw on top: tear over
            // scanlines over vignette, then eyes, then words.
            _vignette = MakeFullImg("LX_Vig", LordXVisualAssets.GetVignetteSprite());
            _scanlines = MakeFullImg("LX_CRT", LordXVisualAssets.GetScanlineSprite());
            _vhsTear = MakeFullImg("LX_VHSTear", LordXVisualAssets.GetVhsColorBarsSprite());

            var eyesGo = new GameObject("LX_Eyes");
            eyesGo.transform.SetParent(transform, false);
            var eyesRt = eyesGo.AddComponent<RectTransform>();
            // Equal anchors give a fixed 460 by 175 box centred at 72% of screen height.
            eyesRt.anchorMin = new Vector2(0.5f, 0.72f);
            eyesRt.anchorMax = new Vector2(0.5f, 0.72f);
            eyesRt.sizeDelta = new Vector2(460, 175);
            _eyes = eyesGo.AddComponent<Image>();
            _eyes.sprite = LordXVisualAssets.GetHudEyesSprite();
            _eyes.raycastTarget = false;
            _eyes.enabled = false;

            var font = ModUiStyle.GetFont();
            _wordRoot = new GameObject("LX_WordRoot");
            _wordRoot.transform.SetParent(transform, false);
            _wordRt = _wordRoot.AddComponent<RectTransform>();
            _wordRt.anchorMin = new Vector2(0.5f, 0.25f);
            _wordRt.anchorMax = new Vector2(0.5f, 0.25f);
            _wordRt.sizeDelta = new Vector2(1600, 180);

            // Ghosts are created first so the main text draws over them; Update offsets them
            // sideways.
            _wordGhostCyan = MakeWordText(_wordRoot.transform, "GhostCyan", font, new Color(0.08f, 0.88f, 1f, 0.55f), false);
            _wordGhostRed = MakeWordText(_wordRoot.transform, "GhostRed", font, new Color(1f, 0.06f, 0.14f, 0.6f), false);
            _wordMain = MakeWordText(_wordRoot.transform, "Main", font, new Color(1f, 0.12f, 0.16f, 1f), true);

            // Kept inactive until the caption timer is positive.
            _wordRoot.SetActive(false);
        }

        private Image MakeFullImg(string name, Sprite sp)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var img = go.AddComponent<Image>();
            img.sprite = sp;
            img.raycastTarget = false;
            img.enabled = false;
            return img;
        }

        private static Text MakeWordText(Transform parent, string name, Font font, Color col, bool outline)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var t = go.AddComponent<Text>();
            t.font = font;
            t.fontSize = 78;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            // Overflow lets a long caption run past the 1600-wide box instead of wrapping.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.color = col;
            t.raycastTarget = false;
            if (outline)
            {
                var o = go.AddComponent<Outline>();
                o.effectColor = new Color(0, 0, 0, 0.96f);
                o.effectDistance = new Vector2(4, -4);
            }
            return t;
        }

        private void Update()
        {
            // Unscaled time keeps the effects moving when timeScale changes, and the 0.05 cap
            // stops a stalled frame from draining timers in one jump.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            float t = Time.unscaledTime;

            _huntIntensity = Mathf.MoveTowards(_huntIntensity, _targetIntensity, dt * (_targetIntensity > 0f ? 6f : 3.5f));
            if (_vhsBurstTimer > 0f)
                _vhsBurstTimer = Mathf.Max(0f, _vhsBurstTimer - dt);
            if (_wordTimer > 0f)
                _wordTimer = Mathf.Max(0f, _wordTimer - dt);

            // Lord X sparse callouts during vessel pursuit.
            if (_isLocalVessel && _huntIntensity > 0.65f && _wordTimer <= 0f && t >= _nextAutoLyricTime)
            {
                // Captions start only while the local flag is set, intensity is above 0.65 and no
                // word is showing. The gap shrinks from 2.3 s at progress 0 to 1.15 s at progress
                // 1, so progress 0.5 gives 1.725 s.
                _nextAutoLyricTime = t + Mathf.Lerp(2.3f, 1.15f, _huntProgress01);
                // Past 0.58 progress the caption is always the same line at size 96; otherwise a
                // random one of the five at size 68. The int Random.Range excludes its max, so
                // every index is reachable.
                string line = _huntProgress01 > 0.58f
                    ? "FASTER!"
                    : VesselLyrics[Random.Range(0, VesselLyrics.Length)];
                FlashKineticWord(line, new Color(1f, 0.14f, 0.18f, 1f), 0.72f, _huntProgress01 > 0.58f ? 96 : 68);
            }

            // Screen vignette red.
            float vignetteStrength = _huntIntensity * Mathf.Lerp(0.46f, 0.82f, _proximity01 * 0.65f + _huntProgress01 * 0.35f);
            // At full intensity with proximity 1 and progress 0, the weight is 0.65, giving alpha
            // 0.46 + 0.36 × 0.65 = 0.694 before the pulse.
            if (_vignette != null)
            {
                _vignette.enabled = vignetteStrength > 0.01f;
                if (_vignette.enabled)
                {
                    // The pulse stays between 0.88 and 1.0, and its rate rises from 5.5 to 16
                    // radians per second with progress.
                    float pulse = 0.88f + 0.12f * Mathf.Abs(Mathf.Sin(t * Mathf.Lerp(5.5f, 16f, _huntProgress01)));
                    _vignette.color = new Color(0.32f + 0.25f * _proximity01, 0.01f, 0.04f, vignetteStrength * pulse);
                }
            }

            // Takes the larger of the hunt alpha (0.10 to 0.24) and 0.28 during a burst, so bursts
            // show scanlines even with no hunt.
            float scanTarget = Mathf.Max(_huntIntensity * (0.10f + 0.14f * _huntProgress01), _vhsBurstTimer > 0f ? 0.28f : 0f);
            if (_scanlines != null)
            {
                _scanlines.enabled = scanTarget > 0.01f;
                if (_scanlines.enabled)
                {
                    // A fresh random vertical shift each frame makes the lines jitter.
                    _scanlines.rectTransform.anchoredPosition = new Vector2(0f, Random.Range(-14f, 14f));
                    _scanlines.color = new Color(1f, 0.16f, 0.22f, scanTarget);
                }
            }

            if (_vhsTear != null)
            {
                _vhsTear.enabled = _vhsBurstTimer > 0f;
                if (_vhsTear.enabled)
                {
                    // Fades over the last 0.35 s. A 0.42 s burst stays at 0.55 alpha until 0.35 s
                    // remain, and at 0.175 s left it is 0.275.
                    float burstStrength = Mathf.Clamp01(_vhsBurstTimer / 0.35f) * 0.55f;
                    _vhsTear.rectTransform.anchoredPosition = new Vector2(
                        Random.Range(-40f, 40f),
                        Random.Range(-30f, 30f));
                    _vhsTear.color = new Color(1f, 1f, 1f, burstStrength);
                }
            }

            // Peak alpha runs from 0.14 to 0.56 with proximity, and |sin(7.5t)| makes it flicker.
            // Below 0.02 the eyes are disabled, so they blink out near each zero crossing.
            float eyeAlpha = _huntIntensity * (0.14f + 0.42f * _proximity01) * Mathf.Abs(Mathf.Sin(t * 7.5f));
            if (_eyes != null)
            {
                _eyes.enabled = eyeAlpha > 0.02f;
                if (_eyes.enabled)
                {
                    _eyes.color = new Color(1f, 0.1f, 0.14f, eyeAlpha);
                    // Wobble radius grows from 3 to 11 with proximity, at half that range
                    // vertically.
                    float wob = Mathf.Lerp(3f, 11f, _proximity01);
                    _eyes.rectTransform.anchoredPosition = new Vector2(
                        Random.Range(-wob, wob),
                        Random.Range(-wob * 0.5f, wob * 0.5f));
                }
            }

            if (_wordRoot != null)
            {
                bool show = _wordTimer > 0f;
                // SetActive is called only when visibility actually changes.
                if (_wordRoot.activeSelf != show)
                    _wordRoot.SetActive(show);

                if (show)
                {
                    // The timer can exceed _wordMaxDur after a shorter flash, as in the 0.5 s
                    // against 0.3 case. The clamp then gives progress 0 and the word stays
                    // invisible until the timer drops below 0.3.
                    float lifeProgress = 1f - Mathf.Clamp01(_wordTimer / _wordMaxDur);
                    // Fades in over the first 15%, holds, then fades out over the last 30%. With a
                    // 0.72 s duration and 0.1 s left, progress is 0.861 and visibility is 0.463.
                    float visibility = lifeProgress < 0.15f
                        ? lifeProgress / 0.15f
                        : (lifeProgress > 0.7f ? (1f - lifeProgress) / 0.3f : 1f);

                    // The word grows from 0.92 to 1.12 across its life, while jitter widens with
                    // hunt progress.
                    float scale = Mathf.Lerp(0.92f, 1.12f, lifeProgress);
                    float jitter = 4f + _huntProgress01 * 8f;
                    _wordRt.anchoredPosition = new Vector2(Random.Range(-jitter, jitter), Random.Range(-jitter * 0.5f, jitter * 0.5f));
                    _wordRt.localScale = new Vector3(scale, scale, 1f);
                    _wordRt.localRotation = Quaternion.Euler(0f, 0f, Random.Range(-1.8f, 1.8f));

                    var mainColor = _wordColor;
                    mainColor.a = visibility;
                    _wordMain.color = mainColor;

                    // Ghost colours are rewritten every frame, so only their alpha follows
                    // visibility.
                    _wordGhostCyan.color = new Color(0.08f, 0.88f, 1f, visibility * 0.55f);
                    _wordGhostRed.color = new Color(1f, 0.04f, 0.12f, visibility * 0.6f);

                    // Cyan sits left and red sits right by 3 to 10 units, giving a colour split
                    // behind the main word.
                    _wordGhostCyan.rectTransform.anchoredPosition = new Vector2(Random.Range(-10f, -3f), Random.Range(-3f, 3f));
                    _wordGhostRed.rectTransform.anchoredPosition = new Vector2(Random.Range(3f, 10f), Random.Range(-3f, 3f));
                }
            }
        }

        /// <summary>
        /// These defaults hold until the first FlashKineticWord call.
        /// </summary>
        private float _wordMaxDur = 0.8f;
        private Color _wordColor = new Color(1f, 0.12f, 0.16f, 1f);
        private int _wordFontSize = 74;
    }
}
