/*
 * Shows achievement unlocks as a single toast that slides down from the top edge, one at a time.
 * EnsureInstance creates a hidden host that survives scene loads, and Enqueue adds definitions to
 * a FIFO queue. Update takes the next definition only while no toast is up, and Show builds the UI
 * on first use and fills it in. Update then moves the frame by elapsed unscaled time and hides it
 * after four seconds. _shownFor is both the idle flag and the timer, so Show and Update must be
 * the only places that set it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack
{
    /// <summary>
    /// Shows one unlock toast at a time at the top of the screen. Unlocks that arrive while a toast
    /// is up wait in a queue. The toast object is built once and reused.
    /// </summary>
    public sealed class AchievementToastHost : MonoBehaviour
    {
        /// <summary>
        /// Total time on screen, including the 0.3 s slide in and the 0.3 s slide out.
        /// </summary>
        private const float ToastSeconds = 4f;
        private static AchievementToastHost _instance;

        /// <summary>
        /// Definitions waiting for their turn; Enqueue drops nulls, so Show never receives one.
        /// </summary>
        private readonly Queue<AchievementDef> _queue = new Queue<AchievementDef>();
        /// <summary>
        /// The outer frame returned as the fill's parent; it is the object that moves and is shown
        /// or hidden.
        /// </summary>
        private RectTransform _outerRt;
        private RectTransform _innerRt;
        private RectTransform _ringRt;
        private Image _ringImg;
        private Image _iconImg;
        private Text _headerTxt;
        private Text _titleTxt;
        /// <summary>
        /// Below zero means no toast is up; otherwise it holds the seconds the current toast has
        /// been shown.
        /// </summary>
        private float _shownFor = -1f;

        public static AchievementToastHost EnsureInstance()
        {
            // A new host is made only when there is none or its object has been destroyed;
            // OnDestroy clears the field.
            if (_instance != null && _instance.gameObject != null)
                return _instance;

            var go = new GameObject("BoplAnimePack_AchievementToast");
            // Hidden from the hierarchy, not saved, and kept across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<AchievementToastHost>();
            return _instance;
        }

        public void Enqueue(AchievementDef def)
        {
            if (def != null) _queue.Enqueue(def);
        }

        /// <summary>
        /// Runs on the first Show, not in EnsureInstance, so the canvas exists only once a toast is
        /// needed.
        /// </summary>
        private void BuildToast()
        {
            // Just below the audit HUD's 650, above the menu windows.
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 640;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 1 scales by screen height alone.
            scaler.matchWidthOrHeight = 1f;

            Vector2 top = new Vector2(0.5f, 1f);
            // 560×104 box whose anchors and pivot are all at top centre, so Update's y offset is
            // measured from the top edge.
            var fill = ModUiStyle.CreateRoundedBox(transform, "Toast", Vector2.zero, new Vector2(560f, 104f), top, top, top,
                ModUiStyle.BoplCardBg, ModUiStyle.BoplNavy, 4f, false, out _innerRt);
            _outerRt = (RectTransform)fill.transform.parent;
            fill.raycastTarget = false;

            Vector2 left = new Vector2(0f, 0.5f);
            var ringFill = ModUiStyle.CreateRoundedBox(_innerRt, "IconRing", new Vector2(14f, 0f), new Vector2(76f, 76f), left, left, left,
                Color.white, ModUiStyle.BoplNavy, 4f, true, out var ringInnerRt);
            _ringRt = (RectTransform)ringFill.transform.parent;
            _ringImg = _ringRt.GetComponent<Image>();

            var iconGo = new GameObject("Icon");
            iconGo.transform.SetParent(ringInnerRt, false);
            var iconRt = iconGo.AddComponent<RectTransform>();
            iconRt.sizeDelta = new Vector2(56f, 56f);
            _iconImg = iconGo.AddComponent<Image>();
            _iconImg.preserveAspect = true;
            _iconImg.raycastTarget = false;

            Font font = ModUiStyle.GetFont();
            _headerTxt = ModUiStyle.CreateText(_innerRt, "Header", string.Empty, font, 17, FontStyle.Bold, ModUiStyle.BoplMutedNavy,
                TextAnchor.MiddleLeft, new Vector2(104f, -12f), new Vector2(430f, 26f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f));
            _titleTxt = ModUiStyle.CreateText(_innerRt, "Title", string.Empty, font, 26, FontStyle.Bold, ModUiStyle.BoplNavy,
                TextAnchor.MiddleLeft, new Vector2(104f, -40f), new Vector2(430f, 44f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f));
        }

        private void Show(AchievementDef def)
        {
            // Builds the UI lazily; later toasts reuse the same objects.
            if (_outerRt == null) BuildToast();
            _outerRt.gameObject.SetActive(true);
            _headerTxt.text = "ДОСТИЖЕНИЕ  •  " + ModAchievements.GetRarityLabel(def.Rarity);
            _titleTxt.text = def.Title;
            _iconImg.sprite = ModAchievements.GetIcon(def);
            _ringImg.color = ModAchievements.GetRarityColor(def.Rarity);
            // Resets the frame colour before ApplyToToast runs, so each toast starts from navy.
            _outerRt.GetComponent<Image>().color = ModUiStyle.BoplNavy;
            ModAchievementVfx.ApplyToToast(_outerRt, _innerRt, _ringRt, _titleTxt, _headerTxt, def.Rarity, def.Id);
            // Zero starts the slide-in on the next frames.
            _shownFor = 0f;
        }

        private void Update()
        {
            if (_shownFor < 0f)
            {
                // Idle with nothing queued: no work this frame.
                if (_queue.Count == 0) return;
                Show(_queue.Dequeue());
            }

            // Unscaled time keeps the toast running while game time is paused or slowed; the 0.05
            // cap stops one long frame from skipping the slide.
            _shownFor += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // Slides down over the first 0.3 s and back up over the last 0.3 s.
            float slide = Mathf.Clamp01(Mathf.Min(_shownFor, ToastSeconds - _shownFor) / 0.3f);
            _outerRt.anchoredPosition = new Vector2(0f, Mathf.Lerp(130f, -24f, slide));
            if (_shownFor < ToastSeconds) return;

            // Hides the toast and marks the host idle, so the next queued toast starts on a later
            // frame.
            _outerRt.gameObject.SetActive(false);
            _shownFor = -1f;
        }

        private void OnDestroy()
        {
            // Clears the static field only if it still points to this host.
            if (_instance == this) _instance = null;
        }
    }
}
