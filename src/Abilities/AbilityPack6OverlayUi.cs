/*
 * Keeps one persistent screen-space canvas that draws two timed effects over the game. One is a
 * horror layer of vignette, scanline static and glowing eyes; the other is a red banner with a
 * flash. The static methods create the instance on demand and then only set timers. Update reads
 * those timers every frame, eases the horror opacity toward them, and drives colour, flicker and
 * jitter with random and sine terms. The three overlay sprites are generated once and shared
 * through static caches.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.Abilities
{
    /// <summary>Global full-screen overlays for Pack 6 "enemy" horror & God-failed banner.</summary>
    public sealed class AbilityPack6OverlayUi : MonoBehaviour
    {
        private static AbilityPack6OverlayUi _instance;
        private Image _horrorVignette, _horrorStatic, _horrorEyes;
        /// <summary>
        /// _horrorTimer counts down the seconds of full effect left. _horrorAlpha is the eased 0–1
        /// opacity, which keeps fading after the timer reaches zero.
        /// </summary>
        private float _horrorTimer, _horrorAlpha;
        private GameObject _godFailGo;
        private Image _godFailFlash;
        private Text _godFailText;
        private float _godFailTimer;

        private static Sprite _vignetteSprite;
        private static Sprite _eyesSprite;
        private static Sprite _scanlineSprite;

        /// <summary>
        /// The object is hidden from the hierarchy and survives scene loads, so one instance serves
        /// every scene. BuildUi runs right after AddComponent, so the images exist before the first
        /// Update.
        /// </summary>
        public static AbilityPack6OverlayUi EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null) return _instance;
            var go = new GameObject("BoplAnimePack_Pack6OverlayUi");
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<AbilityPack6OverlayUi>();
            _instance.BuildUi();
            return _instance;
        }

        /// <summary>
        /// Keeps the larger of the remaining and the new duration, so a shorter trigger never cuts
        /// an active effect short.
        /// </summary>
        public static void TriggerEnemyHorror(float durationSec)
        {
            var inst = EnsureInstance();
            inst._horrorTimer = Mathf.Max(inst._horrorTimer, durationSec);
        }

        /// <summary>
        /// Only zeroes the timer, so the overlay fades out at the normal rate rather than
        /// vanishing.
        /// </summary>
        public static void StopEnemyHorror()
        {
            if (_instance != null) _instance._horrorTimer = 0f;
        }

        /// <summary>Shows the red "not worthy to be a god" banner.</summary>
        public static void ShowNotWorthyGodBanner()
        {
            // Unlike the horror trigger, this restarts the banner at a full 3.2 s even while one
            // is showing.
            var inst = EnsureInstance();
            inst._godFailTimer = 3.2f;
            if (inst._godFailGo != null) inst._godFailGo.SetActive(true);
        }

        /// <summary>
        /// Clears the timers and the eased alpha and disables the images at once. If no instance
        /// exists, it returns without creating one.
        /// </summary>
        public static void ResetAll()
        {
            if (_instance == null) return;
            _instance._horrorTimer = 0f;
            _instance._horrorAlpha = 0f;
            _instance._godFailTimer = 0f;
            if (_instance._horrorVignette != null) _instance._horrorVignette.enabled = false;
            if (_instance._horrorStatic != null) _instance._horrorStatic.enabled = false;
            if (_instance._horrorEyes != null) _instance._horrorEyes.enabled = false;
            if (_instance._godFailGo != null) _instance._godFailGo.SetActive(false);
        }

        private void BuildUi()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The scaler matches height against a 1080-unit reference. All sizes and jitter
            // distances below are therefore in reference units scaled by screen height.
            canvas.sortingOrder = 240;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            // Both layers start transparent and disabled; Update sets their real colours while the
            // effect shows.
            _horrorVignette = CreateFullImage("LordX_Vignette", GetVignetteSprite(), new Color(0.06f, 0f, 0.02f, 0f));
            _horrorStatic = CreateFullImage("LordX_VHS", GetScanlineSprite(), new Color(1f, 0.16f, 0.22f, 0f));

            var eyesGo = new GameObject("LordX_Eyes");
            eyesGo.transform.SetParent(transform, false);
            var eyesRt = eyesGo.AddComponent<RectTransform>();
            eyesRt.anchorMin = new Vector2(0.5f, 0.56f);
            eyesRt.anchorMax = new Vector2(0.5f, 0.56f);
            eyesRt.sizeDelta = new Vector2(560f, 220f);
            _horrorEyes = eyesGo.AddComponent<Image>();
            _horrorEyes.sprite = GetEyesSprite();
            _horrorEyes.color = new Color(1f, 1f, 1f, 0f);
             // Raycasting is off on every overlay graphic, so none of them blocks pointer input to
             // the UI underneath.
             _horrorEyes.raycastTarget = false;
             _horrorEyes.enabled = false;

            _godFailGo = new GameObject("BlackSun_GodFailBanner");
            _godFailGo.transform.SetParent(transform, false);
            var flashRt = _godFailGo.AddComponent<RectTransform>();
            flashRt.anchorMin = Vector2.zero;
            flashRt.anchorMax = Vector2.one;
            flashRt.offsetMin = Vector2.zero;
            flashRt.offsetMax = Vector2.zero;
            _godFailFlash = _godFailGo.AddComponent<Image>();
            _godFailFlash.color = new Color(0.45f, 0f, 0.02f, 0f);
            _godFailFlash.raycastTarget = false;

            var txtGo = new GameObject("GodFailText");
            txtGo.transform.SetParent(_godFailGo.transform, false);
            var txtRt = txtGo.AddComponent<RectTransform>();
            txtRt.anchorMin = new Vector2(0.5f, 0.5f);
            txtRt.anchorMax = new Vector2(0.5f, 0.5f);
            txtRt.sizeDelta = new Vector2(1500f, 220f);
            _godFailText = txtGo.AddComponent<Text>();
            _godFailText.font = ModUiStyle.GetFont();
            _godFailText.fontSize = 68;
            _godFailText.fontStyle = FontStyle.Bold;
            _godFailText.alignment = TextAnchor.MiddleCenter;
            _godFailText.color = new Color(1f, 0.1f, 0.12f, 1f);
            _godFailText.text = "ТЫ НЕ ДОСТОИН БЫТЬ БОГОМ";
            _godFailText.raycastTarget = false;
            var outline = txtGo.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            outline.effectDistance = new Vector2(4f, -4f);

            // Stays inactive until ShowNotWorthyGodBanner activates it; Update deactivates it when
            // the timer runs out.
            _godFailGo.SetActive(false);
        }

        private Image CreateFullImage(string name, Sprite sp, Color col)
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
            img.color = col;
            img.raycastTarget = false;
            img.enabled = false;
            return img;
        }

        private void Update()
        {
            // Unscaled time keeps the overlays animating while the game is paused. The 0.05 s cap
            // stops one long frame from skipping most of a fade.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            if (_horrorTimer > 0f) _horrorTimer = Mathf.Max(0f, _horrorTimer - dt);
            float targetAlpha = _horrorTimer > 0f ? 1f : 0f;
            // Fade-in runs at 8 per second, reaching full in about 0.125 s, and fade-out at 3.5
            // per second, taking about 0.29 s. Below 0.01 the images are disabled.
            _horrorAlpha = Mathf.MoveTowards(_horrorAlpha, targetAlpha, dt * (_horrorTimer > 0f ? 8f : 3.5f));
            bool show = _horrorAlpha > 0.01f;

            if (_horrorVignette != null)
            {
                _horrorVignette.enabled = show;
                if (show)
                {
                    // The vignette's opacity pulses between 76% and 100% of its eased value.
                    float pulse = 0.88f + 0.12f * Mathf.Sin(Time.unscaledTime * 19f);
                    _horrorVignette.color = new Color(0.08f, 0f, 0.02f, _horrorAlpha * 0.94f * pulse);
                }
            }
            if (_horrorStatic != null)
            {
                _horrorStatic.enabled = show;
                if (show)
                {
                    // A new random offset and alpha every frame make the static flicker.
                    float jitterY = Random.Range(-14f, 14f);
                    _horrorStatic.rectTransform.anchoredPosition = new Vector2(0f, jitterY);
                    float alphaNoise = Random.Range(0.09f, 0.24f);
                    _horrorStatic.color = new Color(1f, 0.16f, 0.22f, _horrorAlpha * alphaNoise);
                }
            }
            if (_horrorEyes != null)
            {
                _horrorEyes.enabled = show;
                if (show)
                {
                    // While more than 1.75 s remain, the eyes hold at 0.85 opacity. After that
                    // they flicker between 0 and 0.22, so a trigger of 1.75 s or less only ever
                    // flickers.
                    float opening = _horrorTimer > 1.75f ? 0.85f : 0.22f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 11f));
                    _horrorEyes.color = new Color(1f, 0.16f, 0.18f, _horrorAlpha * opening);
                    _horrorEyes.rectTransform.anchoredPosition = new Vector2(Random.Range(-6f, 6f), Random.Range(-4f, 4f));
                }
            }

            if (_godFailTimer > 0f)
            {
                _godFailTimer -= dt;
                // g stays 1 until the timer falls to 1.1 s, then fades linearly; at 0.55 s, g =
                // 0.5. The > 2.6 branch yields the same 1 the clamp would.
                float g = _godFailTimer > 2.6f ? 1f : Mathf.Clamp01(_godFailTimer / 1.1f);
                if (_godFailFlash != null)
                {
                    // Over the first 0.4 s the flash falls from 0.55 toward 0, then it sits at
                    // 0.18 × g and fades with the text.
                    float slam = _godFailTimer > 2.8f ? ((_godFailTimer - 2.8f) / 0.4f) * 0.55f : 0.18f * g;
                    _godFailFlash.color = new Color(0.45f, 0f, 0.02f, slam);
                }
                if (_godFailText != null)
                {
                    _godFailText.color = new Color(1f, 0.1f, 0.12f, g);
                    // The shake is ±3 units scaled by g, so it settles as the banner fades.
                    _godFailText.rectTransform.anchoredPosition = new Vector2(Random.Range(-3f, 3f) * g, Random.Range(-3f, 3f) * g);
                }
                if (_godFailTimer <= 0f && _godFailGo != null) _godFailGo.SetActive(false);
            }
        }

        private static Sprite GetVignetteSprite()
        {
            // Alpha is 0 inside radius 0.32, eases with SmoothStep to 1 at 0.92, and stays 1 in
            // the corners. The texture is white, so the Image colour sets the tint.
            if (_vignetteSprite != null) return _vignetteSprite;
            const int sz = 256;
            var tex = new Texture2D(sz, sz, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float half = (sz - 1) * 0.5f;
            for (int y = 0; y < sz; y++)
                for (int x = 0; x < sz; x++)
                {
                    float dx = (x - half) / half;
                    float dy = (y - half) / half;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.32f, 0.92f, dist));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            tex.Apply();
            _vignetteSprite = Sprite.Create(tex, new Rect(0, 0, sz, sz), new Vector2(0.5f, 0.5f), sz);
            return _vignetteSprite;
        }

        private static Sprite GetScanlineSprite()
        {
            if (_scanlineSprite != null) return _scanlineSprite;
            const int w = 64, h = 128;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            // The fixed seed gives the same pattern each build. Every fourth row is a line with
            // alpha 0.45–0.9, and about 6% of other pixels get alpha 0.55. Point filtering keeps
            // the rows hard when stretched.
            System.Random rng = new System.Random(1337);
            for (int y = 0; y < h; y++)
            {
                bool line = y % 4 == 0;
                for (int x = 0; x < w; x++)
                {
                    float n = (float)rng.NextDouble();
                    float a = line ? 0.45f + n * 0.45f : (n > 0.94f ? 0.55f : 0f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply();
            _scanlineSprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), w);
            return _scanlineSprite;
        }

        private static Sprite GetEyesSprite()
        {
            if (_eyesSprite != null) return _eyesSprite;
            int w = 256, h = 100;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            for (int y = 0; y < h; y++)
            {
                float v = (y - h * 0.5f) / (h * 0.5f);
                for (int x = 0; x < w; x++)
                {
                    float u = (x - w * 0.5f) / (w * 0.5f);
                    // Two eyes at u = ±0.46 with radius 0.24 after v is scaled by 1.4. Within 0.08
                    // a pixel is white; beyond that it is red, with alpha falling linearly to the
                    // rim, so m = 0.12 gives 0.5.
                    float le = Vector2.Distance(new Vector2(u, v * 1.4f), new Vector2(-0.46f, 0f));
                    float re = Vector2.Distance(new Vector2(u, v * 1.4f), new Vector2(0.46f, 0f));
                    float m = Mathf.Min(le, re);
                    if (m < 0.24f)
                    {
                        float a = Mathf.Clamp01(1f - m / 0.24f);
                        Color col = m < 0.08f ? Color.white : new Color(1f, 0.14f, 0.16f, a);
                        tex.SetPixel(x, y, col);
                    }
                    else tex.SetPixel(x, y, Color.clear);
                }
            }
            tex.Apply();
            _eyesSprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            return _eyesSprite;
        }
    }
}
