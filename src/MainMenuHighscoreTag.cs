/*
 * Shows a tilted title caption on its own overlay canvas while the primary main menu is enabled.
 * Harmony postfixes on MainMenu Start, EnableAll and DisableAll feed Attach and
 * OnMenuStateChanged. A menu counts as primary when its private startDisabled field reads false,
 * or when that field cannot be read. One behaviour object, kept in a static field, holds the bound
 * menu. Its Update also polls the menu's isEnabled field to resync visibility, and destroys the
 * object once the menu is gone. Whenever the caption becomes visible, the animation restarts: a
 * slide in from the left with overshoot while growing, followed by a steady scale pulse.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack
{
    public class MainMenuTagBehavior : MonoBehaviour
    {
        private static MainMenuTagBehavior _instance;
        private GameObject _canvasGo;
        private RectTransform _textRt;
        private MainMenu _primaryMenu;
        private float _time;
        private float _animProgress;
        private bool _visible;
        /// <summary>
        /// Reflection handles are looked up once. If a field is missing the handle is null, and
        /// both checks below fall back to returning true.
        /// </summary>
        private static readonly FieldInfo StartDisabledField = AccessTools.Field(typeof(MainMenu), "startDisabled");
        private static readonly FieldInfo IsEnabledField = AccessTools.Field(typeof(MainMenu), "isEnabled");
        private static readonly Vector2 TargetPos = new Vector2(360f, -162f);

        /// <summary>
        /// Returns true when the field is missing or unreadable, so every non-null menu then counts
        /// as primary.
        /// </summary>
        public static bool IsPrimaryMainMenu(MainMenu menu)
        {
            if (menu == null) return false;
            if (StartDisabledField != null)
            {
                try { return !(bool)StartDisabledField.GetValue(menu); } catch { }
            }
            return true;
        }

        private static bool IsMenuEnabled(MainMenu menu)
        {
            // A menu that is inactive in the hierarchy counts as disabled whatever its isEnabled
            // field says.
            if (menu == null || !menu.gameObject.activeInHierarchy) return false;
            if (IsEnabledField != null)
            {
                try { return (bool)IsEnabledField.GetValue(menu); } catch { }
            }
            return true;
        }

        public static void Attach(MainMenu menu)
        {
            if (!IsPrimaryMainMenu(menu)) return;

            // When an instance already exists, it is rebound to the new menu and its animation is
            // replayed if that menu is enabled.
            if (_instance != null && _instance.gameObject != null)
            {
                _instance._primaryMenu = menu;
                _instance.SetVisible(IsMenuEnabled(menu), true);
                return;
            }

            var go = new GameObject("BoplAnimePack_MainMenuTitleTag");
            _instance = go.AddComponent<MainMenuTagBehavior>();
            _instance._primaryMenu = menu;
            _instance.BuildUi();
            _instance.SetVisible(IsMenuEnabled(menu), true);
        }

        public static void OnMenuStateChanged(MainMenu menu, bool enabled)
        {
            if (_instance == null || menu == null) return;
            if (_instance._primaryMenu != menu) return;
            // The same flag is passed twice: showing restarts the animation, hiding does not touch
            // it.
            _instance.SetVisible(enabled, enabled);
        }

        private void BuildUi()
        {
            _canvasGo = new GameObject("TitleSplashCanvas");
            _canvasGo.transform.SetParent(transform, false);

            var canvas = _canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 120;

            var scaler = _canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            var go = new GameObject("TitleSplashText");
            go.transform.SetParent(_canvasGo.transform, false);
            _textRt = go.AddComponent<RectTransform>();
            // The anchor is top-centre, so TargetPos places the caption 360 reference pixels right
            // of centre and 162 below the top edge.
            _textRt.anchorMin = new Vector2(0.5f, 1f);
            _textRt.anchorMax = new Vector2(0.5f, 1f);
            _textRt.pivot = new Vector2(0.5f, 0.5f);
            _textRt.anchoredPosition = TargetPos;
            _textRt.sizeDelta = new Vector2(560f, 120f);
            _textRt.localRotation = Quaternion.Euler(0f, 0f, -10f); // CLASSIC COMICALISM ANGLE

            var txt = go.AddComponent<Text>();
            txt.text = "Бопл: Перегрузка";
            txt.font = ResolveCyrillicFont();
            txt.fontSize = 44; // CLASSIC COMICALISM SIZE
            txt.fontStyle = FontStyle.Bold;
            txt.alignment = TextAnchor.MiddleCenter;
            txt.color = new Color(1f, 0.9f, 0.22f, 1f); // Lemon Yellow Core
            txt.raycastTarget = false;

            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0.05f, 0.16f, 0.36f, 0.98f); // Ocean Blue Outline
            outline.effectDistance = new Vector2(3.5f, -3.5f);

            var shadow = go.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.55f);
            shadow.effectDistance = new Vector2(5f, -5f);
        }

        private static Font ResolveCyrillicFont()
        {
            try
            {
                // Asks the OS for the first available font from a list that covers Cyrillic. If
                // that fails, it falls back to Unity's built-in Arial and then LegacyRuntime.
                Font f = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial", "Tahoma", "Verdana" }, 44);
                if (f != null) return f;
            }
            catch { }
            Font builtin = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (builtin != null) return builtin;
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        private void SetVisible(bool visible, bool restartAnim)
        {
            _visible = visible;
            // Calls SetActive only when the state actually changes.
            if (_canvasGo != null && _canvasGo.activeSelf != visible)
                _canvasGo.SetActive(visible);
            
            if (visible && restartAnim)
            {
                _animProgress = 0f;
            }
        }

        private void Update()
        {
            // Unity's null check is true once the bound menu is destroyed, so the caption object
            // removes itself.
            if (_primaryMenu == null)
            {
                Destroy(gameObject);
                return;
            }

            bool menuEnabled = IsMenuEnabled(_primaryMenu);
            // Polling catches enable changes that do not go through EnableAll or DisableAll. A
            // change to enabled restarts the animation.
            if (menuEnabled != _visible)
            {
                SetVisible(menuEnabled, menuEnabled);
            }

            if (!_visible || _textRt == null || _canvasGo == null || !_canvasGo.activeSelf) return;

            // Frame time is capped at 0.05 s so a hitch cannot skip the intro. Progress reaches 1
            // after 0.36 s of capped time.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            _time += dt;
            _animProgress = Mathf.Min(1f, _animProgress + dt / 0.36f);

            float p = _animProgress;
            float inv = 1f - p;

            // Elegant sweep-in from left (classic CC overshoot)
            float ease = 1f + 1.9f * Mathf.Pow(p - 1f, 3f) + 0.9f * Mathf.Pow(p - 1f, 2f);
            // Scale pulse of ±5.5%, at 4.2 radians per second of accumulated time.
            float pulse = 1f + Mathf.Sin(_time * 4.2f) * 0.055f;

            // The curve runs from 0 at p=0 to 1 at p=1 and rises above 1 in between, so
            // LerpUnclamped overshoots the target. At p=0.8 the curve is about 1.021, which puts x
            // at about -320 + 680 × 1.021 ≈ 374 before it settles at 360.
            _textRt.anchoredPosition = Vector2.LerpUnclamped(TargetPos + new Vector2(-680f, 0f), TargetPos, ease);
            // Eases out from 65% to full size. At p=0.5 the factor is 0.75, giving 0.65 + 0.35 ×
            // 0.75 ≈ 0.91 before the pulse is applied.
            float s = Mathf.Lerp(0.65f, 1f, 1f - inv * inv) * pulse;
            _textRt.localScale = new Vector3(s, s, 1f);
        }

        private void OnDestroy()
        {
            // Clears the static slot only when it still points at this object.
            if (_instance == this) _instance = null;
        }
    }

    /// <summary>
    /// Mod marker bound only to the primary MainMenu instance (the one with startDisabled == false).
    /// </summary>
    [HarmonyPatch(typeof(MainMenu))]
    internal static class Patch_MainMenuTitleTag
    {
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void PostStart(MainMenu __instance) => MainMenuTagBehavior.Attach(__instance);

        [HarmonyPatch("EnableAll")]
        [HarmonyPostfix]
        private static void PostEnable(MainMenu __instance) => MainMenuTagBehavior.OnMenuStateChanged(__instance, true);

        [HarmonyPatch("DisableAll")]
        [HarmonyPostfix]
        private static void PostDisable(MainMenu __instance) => MainMenuTagBehavior.OnMenuStateChanged(__instance, false);
    }
}
