/*
 * Builds and drives a screen-overlay HUD that shows a mass percentage and a horizontal fill bar.
 * EnsureInstance creates one hidden, scene-persistent GameObject carrying this component and calls
 * Build once. Build lays out the canvas, framed panel, label, bar track and fill, then hides the
 * panel. UpdateDisplay turns a scale value into label text, colours and fill amount and makes the
 * panel visible, while Hide only deactivates it. UpdateDisplay and Hide depend on Build's fields,
 * so callers reach the HUD through EnsureInstance.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.SpecialRounds
{
    internal sealed class HungerHudUi : MonoBehaviour
    {
        private static HungerHudUi _instance;
        private GameObject _root;
        private Text _sizeText;
        private Image _barFill;

        public static HungerHudUi EnsureInstance()
        {
            // Unity's overloaded null comparison is also true for a destroyed object, so a
            // destroyed HUD is rebuilt instead of reused.
            if (_instance != null && _instance.gameObject != null) return _instance;
            GameObject go = new GameObject("BoplAnimePack_HungerHud");
            // HideAndDontSave keeps the object out of the hierarchy and unsaved, and
            // DontDestroyOnLoad keeps it alive across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<HungerHudUi>();
            _instance.Build();
            return _instance;
        }

        private void Build()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 231;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A match value of 1 scales the canvas by screen height only.
            scaler.matchWidthOrHeight = 1f;

            _root = new GameObject("HungerBar");
            _root.transform.SetParent(transform, false);
            RectTransform bg = _root.AddComponent<RectTransform>();
            bg.anchorMin = new Vector2(0.5f, 1f);
            bg.anchorMax = new Vector2(0.5f, 1f);
            bg.pivot = new Vector2(0.5f, 1f);
            bg.anchoredPosition = new Vector2(0f, -54f);
            bg.sizeDelta = new Vector2(440f, 64f);
            Image bgImg = _root.AddComponent<Image>();
            bgImg.sprite = SpecialRoundBannerArt.GetFrameSprite(SpecialRoundType.Hunger);
            bgImg.raycastTarget = false;

            Font font = ModUiStyle.GetFont();
            _sizeText = ModUiStyle.CreateText(_root.transform, "SizeTxt", "МАССА БУБЛА: 100%", font, 18, FontStyle.Bold, new Color(0.45f, 1f, 0.42f, 1f), TextAnchor.MiddleCenter,
                new Vector2(0f, -18f), new Vector2(400f, 26f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f));

            GameObject barBg = new GameObject("BarBg");
            barBg.transform.SetParent(_root.transform, false);
            RectTransform barRt = barBg.AddComponent<RectTransform>();
            barRt.anchorMin = new Vector2(0f, 0f);
            barRt.anchorMax = new Vector2(1f, 0f);
            barRt.pivot = new Vector2(0.5f, 0f);
            barRt.anchoredPosition = new Vector2(0f, 8f);
            // With anchors spanning the full width, a width delta of -34 insets the track 17 units
            // on each side, leaving a 9-unit-high strip 8 units above the panel's bottom edge.
            barRt.sizeDelta = new Vector2(-34f, 9f);
            Image barBgImg = barBg.AddComponent<Image>();
            barBgImg.color = new Color(0.04f, 0.08f, 0.04f, 0.9f);

            GameObject fill = new GameObject("Fill");
            fill.transform.SetParent(barBg.transform, false);
            RectTransform fRt = fill.AddComponent<RectTransform>();
            fRt.anchorMin = Vector2.zero;
            fRt.anchorMax = Vector2.one;
            fRt.offsetMin = Vector2.zero;
            fRt.offsetMax = Vector2.zero;
            _barFill = fill.AddComponent<Image>();
            _barFill.sprite = BoplAnimePack.Abilities.VfxHelper.GetSquareSprite();
            _barFill.color = new Color(0.36f, 0.98f, 0.34f, 1f);
            // A filled horizontal image shows only the fraction of its width given by fillAmount,
            // which UpdateDisplay sets.
            _barFill.type = Image.Type.Filled;
            _barFill.fillMethod = Image.FillMethod.Horizontal;

            // The panel stays hidden until the first UpdateDisplay call.
            _root.SetActive(false);
        }

        public void UpdateDisplay(float scale)
        {
            _root.SetActive(true);
            // Maps scale 0.28 to an empty bar and 1.0 to a full one; for example 0.64 gives (0.64
            // - 0.28) / 0.72 = 0.5, and values outside that range clamp to 0 or 1.
            float ratio = Mathf.Clamp01((scale - 0.28f) / 0.72f);
            // Below 0.42 the label and bar switch to red; for example scale 0.4 shows 40% while
            // the bar is only about 0.17 full.
            bool critical = scale < 0.42f;

            _sizeText.text = critical ? string.Format("⚠ КРИТИЧЕСКИЙ ГОЛОД: {0:0}%", scale * 100f) : string.Format("МАССА БУБЛА: {0:0}%", scale * 100f);
            _sizeText.color = critical ? new Color(1f, 0.22f, 0.24f, 1f) : new Color(0.45f, 1f, 0.42f, 1f);
            _barFill.fillAmount = ratio;
            _barFill.color = critical ? new Color(1f, 0.2f, 0.22f, 1f) : new Color(0.36f, 0.98f, 0.34f, 1f);
        }

        public void Hide()
        {
            if (_root != null) _root.SetActive(false);
        }
    }
}
