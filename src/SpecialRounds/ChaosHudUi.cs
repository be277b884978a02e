/*
 * Builds and drives a single overlay HUD for the chaos special round: a top bar with event title,
 * description, a countdown label and a shrinking fill bar, plus two full-screen images, a vignette
 * blackout and a flat colour tint. Callers get the object through EnsureInstance, which creates a
 * persistent hidden GameObject and runs Build once to create every child and fill the fields.
 * After that the Set methods only change text, fill amount, colour and enabled state. Everything
 * starts hidden, and hiding the bar also switches off both overlays, while showing it turns
 * neither overlay back on.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.SpecialRounds
{
    internal sealed class ChaosHudUi : MonoBehaviour
    {
        private static ChaosHudUi _instance;
        private GameObject _barRoot;
        private Image _timerFill;
        private Text _eventTitle;
        private Text _eventDesc;
        private Text _timerText;
        private Image _blackoutImg;
        private Image _tintImg;
        private Sprite _blackoutSprite;

        public static ChaosHudUi EnsureInstance()
        {
            // Unity's overloaded null check treats a destroyed object as null, so a destroyed
            // instance is replaced by a new one rather than returned.
            if (_instance != null && _instance.gameObject != null) return _instance;
            var root = new GameObject("BoplAnimePack_ChaosHudUi");
            // HideAndDontSave keeps the root out of the hierarchy and unsaved, and
            // DontDestroyOnLoad keeps it across scene loads.
            root.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(root);
            _instance = root.AddComponent<ChaosHudUi>();
            // Build has to run right after AddComponent, because every setter only null-checks the
            // fields it fills.
            _instance.Build();
            return _instance;
        }

        private void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 232;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A match value of 1 scales by height alone, so the bar's unit offsets track screen
            // height against the 1080 reference.
            scaler.matchWidthOrHeight = 1f;

            // Blackout overlay
            _blackoutImg = MakeFull("ChaosBlackout", BuildBlackoutSprite(), Color.clear);
            // The blackout and tint are created before the bar, so as later siblings the tint
            // draws over the blackout and the bar draws over both.
            _tintImg = MakeFull("ChaosTint", null, Color.clear);

            // Top bar
            _barRoot = new GameObject("ChaosBar");
            _barRoot.transform.SetParent(transform, false);
            var shellRt = _barRoot.AddComponent<RectTransform>();
            // Anchored and pivoted at the top centre, the 560 by 74 bar hangs 54 units below the
            // top edge.
            shellRt.anchorMin = new Vector2(0.5f, 1f);
            shellRt.anchorMax = new Vector2(0.5f, 1f);
            shellRt.pivot = new Vector2(0.5f, 1f);
            shellRt.anchoredPosition = new Vector2(0f, -54f);
            shellRt.sizeDelta = new Vector2(560f, 74f);

            var shell = _barRoot.AddComponent<Image>();
            shell.sprite = SpecialRoundBannerArt.GetFrameSprite(SpecialRoundType.Chaos);
            shell.raycastTarget = false;

            var font = ModUiStyle.GetFont();
            // These strings are placeholders until SetEventDisplay and SetTimer replace them;
            // title and description anchor to the bar's top-left corner, the timer to its
            // top-right.
            _eventTitle = ModUiStyle.CreateText(_barRoot.transform, "EvTitle", "ХАОС: ОЖИДАНИЕ...", font, 20, FontStyle.Bold,
                new Color(1f, 0.24f, 0.76f, 1f), TextAnchor.MiddleLeft, new Vector2(20f, -20f), new Vector2(430f, 28f),
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            _eventDesc = ModUiStyle.CreateText(_barRoot.transform, "EvDesc", "Первое событие через 10 сек", font, 14, FontStyle.Normal,
                new Color(0.9f, 0.96f, 1f, 0.95f), TextAnchor.MiddleLeft, new Vector2(20f, -44f), new Vector2(450f, 22f),
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            _timerText = ModUiStyle.CreateText(_barRoot.transform, "EvTimer", "10.0", font, 22, FontStyle.Bold,
                new Color(0.16f, 0.95f, 1f, 1f), TextAnchor.MiddleRight, new Vector2(-18f, -26f), new Vector2(90f, 32f),
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0.5f));

            // Timer fill bar (bottom of bar)
            var fillBg = new GameObject("FillBg");
            fillBg.transform.SetParent(_barRoot.transform, false);
            var fillBgRt = fillBg.AddComponent<RectTransform>();
            fillBgRt.anchorMin = new Vector2(0f, 0f);
            fillBgRt.anchorMax = new Vector2(1f, 0f);
            fillBgRt.pivot = new Vector2(0.5f, 0f);
            fillBgRt.anchoredPosition = new Vector2(0f, 7f);
            // With stretched horizontal anchors, a width delta of -34 makes the track 17 units
            // narrower on each side; it is 8 tall and sits 7 above the bar's bottom.
            fillBgRt.sizeDelta = new Vector2(-34f, 8f);
            var fillBgImg = fillBg.AddComponent<Image>();
            fillBgImg.color = new Color(0.05f, 0.02f, 0.09f, 0.85f);
            fillBgImg.raycastTarget = false;

            var fillGo = new GameObject("Fill");
            fillGo.transform.SetParent(fillBg.transform, false);
            var fillRt = fillGo.AddComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = Vector2.zero;
            fillRt.offsetMax = Vector2.zero;
            _timerFill = fillGo.AddComponent<Image>();
            _timerFill.sprite = BoplAnimePack.Abilities.VfxHelper.GetSquareSprite();
            _timerFill.color = new Color(1f, 0.2f, 0.72f, 1f);
            // A horizontal Filled image lets SetTimer shorten the bar by changing fillAmount
            // instead of resizing it.
            _timerFill.type = Image.Type.Filled;
            _timerFill.fillMethod = Image.FillMethod.Horizontal;
            _timerFill.raycastTarget = false;

            _barRoot.SetActive(false);
        }

        /// <summary>
        /// Stretches a new child over the whole canvas with zero offsets; it starts disabled and
        /// ignores raycasts so it never blocks input.
        /// </summary>
        private Image MakeFull(string name, Sprite sp, Color col)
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

        private Sprite BuildBlackoutSprite()
        {
            // The texture is generated once and reused on later calls.
            if (_blackoutSprite != null) return _blackoutSprite;
            const int size = 256;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color[size * size];
            // half is 127.5, so dx and dy run from -1 to 1 and r is the distance from the centre.
            float half = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - half) / half;
                    float dy = (y - half) / half;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha is 0 for r up to 0.32 and 0.96 from 0.68 outward; at r = 0.5
                    // InverseLerp gives 0.5, SmoothStep gives 0.5, so alpha is 0.48, leaving a
                    // clear centre with dark edges and corners.
                    float vignette = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.32f, 0.68f, r));
                    px[y * size + x] = new Color(0.01f, 0.01f, 0.02f, vignette * 0.96f);
                }
            }
            tex.SetPixels(px);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _blackoutSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            _blackoutSprite.hideFlags = HideFlags.HideAndDontSave;
            return _blackoutSprite;
        }

        public void SetVisible(bool show)
        {
            if (_barRoot != null) _barRoot.SetActive(show);
            // Only hiding clears the overlays; a later SetVisible(true) leaves them off until
            // SetBlackout or SetScreenTint enables them.
            if (!show)
            {
                if (_blackoutImg != null) _blackoutImg.enabled = false;
                if (_tintImg != null) _tintImg.enabled = false;
            }
        }

        public void SetEventDisplay(string title, string desc)
        {
            if (_eventTitle != null) _eventTitle.text = title;
            if (_eventDesc != null) _eventDesc.text = desc;
        }

        public void SetTimer(float remaining, float total)
        {
            // Negative time shows as 0.0; for example 3.46 is shown as 3.5 with the suffix.
            if (_timerText != null) _timerText.text = string.Format("{0:0.0}с", Mathf.Max(0f, remaining));
            // total is floored at 0.1 to avoid dividing by zero; 5 of 10 gives 0.5, and total 0
            // gives 5 / 0.1 clamped to 1.
            if (_timerFill != null) _timerFill.fillAmount = Mathf.Clamp01(remaining / Mathf.Max(0.1f, total));
        }

        public void SetBlackout(bool on)
        {
            if (_blackoutImg != null)
            {
                _blackoutImg.enabled = on;
                // White leaves the sprite's own vignette colours and alpha unchanged; turning it
                // off only disables the image.
                if (on) _blackoutImg.color = Color.white;
            }
        }

        public void SetScreenTint(Color col, bool on)
        {
            if (_tintImg != null)
            {
                _tintImg.enabled = on;
                // Colour, alpha included, is applied only when turning on; turning off keeps the
                // last colour for the next time.
                if (on) _tintImg.color = col;
            }
        }
    }
}
