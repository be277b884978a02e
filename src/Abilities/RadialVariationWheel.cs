/*
 * Picks one of up to four options from an aim direction and draws them as an overlay wheel that
 * follows a world position. RadialVariationWheel holds the layout math and forwards show and hide
 * calls to one persistent RadialVariationWheelUi. That object builds its canvas, ring, pointer and
 * four pill slots once, on first use. The wheel stays visible only while SyncWheel keeps being
 * called: Update hides it after 0.18 seconds of unscaled time without a sync, or when the game
 * session ends. One owner is shown at a time, and the most recent caller takes over.
 */
using BoplFixedMath;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.Abilities
{
    public struct RadialOption
    {
        public string Label;
        public Color Accent;
        public Sprite Icon;

        public RadialOption(string label, Color accent, Sprite icon = null)
        {
            Label  = label;
            Accent = accent;
            Icon   = icon;
        }
    }

    public static class RadialVariationWheel
    {
        /// <summary>
        /// Returns a unit direction for each option slot. With two or fewer options, index 0 is
        /// left and any other index is right. With three, the options sit 120 degrees apart (0.866
        /// and 0.5 are cos and sin of 30 degrees), from the top going counter-clockwise. With four
        /// or more, the order is up, right, down, left, and every index from 3 upward maps to left.
        /// </summary>
        public static Vec2 GetOptionDirection(int index, int count)
        {
            if (count <= 2)
                return index == 0 ? new Vec2((Fix)(-1.0), Fix.Zero) : new Vec2((Fix)1.0, Fix.Zero);

            if (count == 3)
            {
                switch (index)
                {
                    case 0: return new Vec2(Fix.Zero,                  (Fix)1.0);
                    case 1: return new Vec2((Fix)(-0.866), (Fix)(-0.5));
                    default: return new Vec2((Fix)0.866,   (Fix)(-0.5));
                }
            }

            switch (index)
            {
                case 0:  return new Vec2(Fix.Zero,              (Fix)1.0);
                case 1:  return new Vec2((Fix)1.0,              Fix.Zero);
                case 2:  return new Vec2(Fix.Zero,              (Fix)(-1.0));
                default: return new Vec2((Fix)(-1.0),           Fix.Zero);
            }
        }

        public static int SelectOptionByAim(Vec2 aimDir, int count, int fallbackIndex)
        {
            // Zero or one option always selects index 0, whatever the aim or fallback.
            if (count <= 1) return 0;

            int fallback = Mathf.Clamp(fallbackIndex, 0, count - 1);
            // A squared length of 0.01 or less (a length of 0.1 or less) counts as no aim, and the
            // clamped fallback is kept.
            if (Vec2.SqrMagnitude(aimDir) <= (Fix)0.01) return fallback;

            Vec2 aim  = Vec2.NormalizedSafe(aimDir);
            int  best = fallback;
            // Dot products of unit vectors lie in -1..1, so index 0 always replaces this start
            // value. Because the comparison is strict, a tie keeps the lower index.
            Fix  bestDot = (Fix)(-999.0);

            // Picks the option whose direction is closest to the aim. Example with four options
            // and aim (0.6, 0.8): the dots are 0.8, 0.6, -0.8 and -0.6, so index 0 (up) wins.
            for (int i = 0; i < count; i++)
            {
                Vec2 d   = GetOptionDirection(i, count);
                Fix  dot = aim.x * d.x + aim.y * d.y;
                if (dot > bestDot) { bestDot = dot; best = i; }
            }
            return best;
        }

        public static void SyncWheel(int ownerId, Vec2 worldPos, RadialOption[] options, int selectedIndex, Vec2 aimDir)
        {
            // The UI is touched only for owners that pass the local-player check. For anyone else
            // the call returns without showing or moving the wheel.
            if (!DimensionIsolation.IsPlayerLocalReliable(ownerId)) return;
            RadialVariationWheelUi.EnsureInstance().SyncInternal(ownerId, worldPos, options, selectedIndex, aimDir);
        }

        public static void Hide(int ownerId)  => RadialVariationWheelUi.HideForOwner(ownerId);
        public static void HideAll()           => RadialVariationWheelUi.HideAllInternal();
    }

    internal sealed class RadialVariationWheelUi : MonoBehaviour
    {
        /// <summary>
        /// One instance is shared by all owners. The two sprites below are generated once and
        /// cached for the life of the process.
        /// </summary>
        private static RadialVariationWheelUi _instance;
        private static Sprite _ringSprite;
        private static Sprite _arrowSprite;

        /// <summary>
        /// -1 means no owner. HideForOwner compares against this value so that one owner cannot
        /// hide another owner's wheel.
        /// </summary>
        private int _activeOwnerId = -1;
        /// <summary>
        /// Time.unscaledTime of the last successful sync. Update measures the 0.18 second timeout
        /// from this value.
        /// </summary>
        private float _lastSyncTime;

        private RectTransform _canvasRt;
        private GameObject _wheelRoot;
        private RectTransform _wheelRt;
        private RectTransform _pointerRt;
        private Image _pointerImg;

        private sealed class PillSlot
        {
            public GameObject Root;
            public RectTransform Rt;
            public Image Bg;
            public Image Dot;
            public Text Label;
            public Outline TextOutline;
        }

        /// <summary>
        /// The number of slots is fixed at four, so SyncInternal ignores any options past the
        /// fourth.
        /// </summary>
        private readonly PillSlot[] _slots = new PillSlot[4];

        public static RadialVariationWheelUi EnsureInstance()
        {
            // A missing instance is rebuilt from scratch, including BuildUi.
            if (_instance != null && _instance.gameObject != null) return _instance;

            GameObject go = new GameObject("BoplAnimePack_RadialVariationWheelUi");
            // HideAndDontSave together with DontDestroyOnLoad keeps the object across scene loads
            // and out of the hierarchy and scene saving.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<RadialVariationWheelUi>();
            _instance.BuildUi();
            return _instance;
        }

        public static void HideForOwner(int ownerId)
        {
            if (_instance == null || _instance._activeOwnerId != ownerId) return;
            _instance.HideInternal();
        }

        public static void HideAllInternal()
        {
            if (_instance != null) _instance.HideInternal();
        }

        private void BuildUi()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode   = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 290;

            CanvasScaler scaler           = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode            = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution    = new Vector2(1920f, 1080f);
            // A matchWidthOrHeight of 1 scales by screen height alone, so canvas units follow a
            // 1080-unit-tall reference at any aspect ratio.
            scaler.matchWidthOrHeight     = 1f;

            CanvasGroup group      = gameObject.AddComponent<CanvasGroup>();
            // With raycasts blocked off, the overlay never takes clicks or pointer input away from
            // the game.
            group.blocksRaycasts   = false;
            group.interactable     = false;

            _canvasRt = GetComponent<RectTransform>();
            Font font    = ModUiStyle.GetFont();
            Sprite pill  = Enhancements.BoplHudThemeAdapter.GetBoplPillSprite();

            _wheelRoot = new GameObject("RadialWheelRoot");
            _wheelRoot.transform.SetParent(transform, false);
            _wheelRt = _wheelRoot.AddComponent<RectTransform>();
            _wheelRt.anchorMin        = new Vector2(0.5f, 0.5f);
            _wheelRt.anchorMax        = new Vector2(0.5f, 0.5f);
            _wheelRt.pivot            = new Vector2(0.5f, 0.5f);
            _wheelRt.sizeDelta        = new Vector2(360f, 360f);

            GameObject ringGo = new GameObject("CenterRing");
            ringGo.transform.SetParent(_wheelRoot.transform, false);
            RectTransform ringRt = ringGo.AddComponent<RectTransform>();
            ringRt.anchorMin = new Vector2(0.5f, 0.5f);
            ringRt.anchorMax = new Vector2(0.5f, 0.5f);
            ringRt.sizeDelta = new Vector2(138f, 138f);
            Image ring = ringGo.AddComponent<Image>();
            ring.sprite        = GetRingSprite();
            ring.color         = new Color(0.11f, 0.17f, 0.28f, 0.62f);
            ring.raycastTarget = false;

            GameObject pointerGo = new GameObject("AimPointer");
            pointerGo.transform.SetParent(_wheelRoot.transform, false);
            _pointerRt = pointerGo.AddComponent<RectTransform>();
            _pointerRt.anchorMin  = new Vector2(0.5f, 0.5f);
            _pointerRt.anchorMax  = new Vector2(0.5f, 0.5f);
            _pointerRt.sizeDelta  = new Vector2(28f, 28f);
            _pointerImg           = pointerGo.AddComponent<Image>();
            _pointerImg.sprite    = GetArrowSprite();
            _pointerImg.raycastTarget = false;

            // The slots start inactive. SyncInternal turns on only as many slots as there are
            // options.
            for (int i = 0; i < _slots.Length; i++)
            {
                GameObject slot = new GameObject("Option_" + i);
                slot.transform.SetParent(_wheelRoot.transform, false);
                RectTransform slotRt = slot.AddComponent<RectTransform>();
                slotRt.anchorMin   = new Vector2(0.5f, 0.5f);
                slotRt.anchorMax   = new Vector2(0.5f, 0.5f);
                slotRt.pivot       = new Vector2(0.5f, 0.5f);
                slotRt.sizeDelta   = new Vector2(182f, 44f);

                Image bg           = slot.AddComponent<Image>();
                bg.sprite          = pill;
                bg.type            = Image.Type.Sliced;
                bg.color           = ModUiStyle.BoplCardBg;
                bg.raycastTarget   = false;

                GameObject dot = new GameObject("Dot");
                dot.transform.SetParent(slot.transform, false);
                RectTransform dotRt = dot.AddComponent<RectTransform>();
                dotRt.anchorMin     = new Vector2(0f, 0.5f);
                dotRt.anchorMax     = new Vector2(0f, 0.5f);
                // The accent dot sits 20 units from the pill's left edge, and the label's 34-unit
                // left offset keeps the text clear of it.
                dotRt.anchoredPosition = new Vector2(20f, 0f);
                dotRt.sizeDelta     = new Vector2(16f, 16f);
                Image dotImg        = dot.AddComponent<Image>();
                dotImg.sprite       = VfxHelper.GetCircleSprite();
                dotImg.raycastTarget = false;

                GameObject label    = new GameObject("Label");
                label.transform.SetParent(slot.transform, false);
                RectTransform labelRt = label.AddComponent<RectTransform>();
                labelRt.anchorMin   = Vector2.zero;
                labelRt.anchorMax   = Vector2.one;
                labelRt.offsetMin   = new Vector2(34f, 2f);
                labelRt.offsetMax   = new Vector2(-12f, -2f);

                Text text           = label.AddComponent<Text>();
                text.font           = font;
                text.fontSize       = 17;
                text.fontStyle      = FontStyle.Bold;
                text.alignment      = TextAnchor.MiddleLeft;
                text.color          = ModUiStyle.BoplNavy;
                text.raycastTarget  = false;

                Outline outline         = label.AddComponent<Outline>();
                outline.effectColor     = ModUiStyle.BoplNavy;
                outline.effectDistance  = new Vector2(1.5f, -1.5f);
                // The outline starts off. Only the selected slot enables it, to set off white text
                // on the accent background.
                outline.enabled         = false;

                slot.SetActive(false);
                _slots[i] = new PillSlot
                {
                    Root        = slot,
                    Rt          = slotRt,
                    Bg          = bg,
                    Dot         = dotImg,
                    Label       = text,
                    TextOutline = outline,
                };
            }

            _wheelRoot.SetActive(false);
        }

        internal void SyncInternal(int ownerId, Vec2 worldPos, RadialOption[] options, int selectedIndex, Vec2 aimDir)
        {
            // A sync with no options, or one arriving before BuildUi has run, does nothing. In
            // that case the timeout is not refreshed either.
            if (options == null || options.Length == 0 || _wheelRoot == null) return;

            Camera cam = Camera.main;
            if (cam == null || _canvasRt == null) return;

            // The latest caller takes ownership even if another owner's wheel is showing, and
            // refreshing the sync time keeps Update from hiding it.
            _activeOwnerId  = ownerId;
            _lastSyncTime   = Time.unscaledTime;
            if (!_wheelRoot.activeSelf) _wheelRoot.SetActive(true);

            Vector3 screen = cam.WorldToScreenPoint(new Vector3((float)worldPos.x, (float)worldPos.y, 0f));
            // The screen point becomes an offset from the screen centre as a fraction, from -0.5
            // to 0.5, and is then scaled to canvas units, which differ from pixels under the
            // scaler. Example: screen.x 1440 on a 1920-pixel screen gives 0.25, which on a
            // 1920-unit-wide canvas is 480 units right of centre.
            float anchorX  = screen.x / Mathf.Max(1f, Screen.width) - 0.5f;
            float anchorY  = screen.y / Mathf.Max(1f, Screen.height) - 0.5f;

            const float MarginX = 210f;
            const float MarginY = 155f;
            // The clamp keeps the wheel centre at least 210 units from the side edges and 155 from
            // the top and bottom, so the pills stay on screen. On a 1920x1080 canvas that limits
            // the centre to ±750 and ±385.
            float maxX = _canvasRt.rect.width  * 0.5f - MarginX;
            float maxY = _canvasRt.rect.height * 0.5f - MarginY;
            _wheelRt.anchoredPosition = new Vector2(
                Mathf.Clamp(anchorX * _canvasRt.rect.width,  -maxX, maxX),
                Mathf.Clamp(anchorY * _canvasRt.rect.height, -maxY, maxY));

            int  count = Mathf.Min(options.Length, _slots.Length);
            // Here count is at least 1 because options is non-empty, so the clamp range is valid.
            int  sel   = Mathf.Clamp(selectedIndex, 0, count - 1);
            // The pointer tracks the live aim. When the aim is below the same 0.01 threshold that
            // SelectOptionByAim uses, it points at the selected option's direction instead.
            Vector2 dir = Vec2.SqrMagnitude(aimDir) > (Fix)0.01
                ? new Vector2((float)aimDir.x, (float)aimDir.y).normalized
                : new Vector2((float)RadialVariationWheel.GetOptionDirection(sel, count).x,
                              (float)RadialVariationWheel.GetOptionDirection(sel, count).y).normalized;
            // A distance of 68 units sits just outside the ring's opaque band. The 138-unit ring
            // image puts that band between about 55 and 66 units from the centre.
            _pointerRt.anchoredPosition = dir * 68f;
            // Atan2 measures the angle from +x, and the arrow sprite points along +y, hence the
            // 90-degree subtraction. Example: dir (1, 0) gives -90, which turns the arrow
            // clockwise to point right.
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;
            _pointerRt.localRotation    = Quaternion.Euler(0f, 0f, ang);
            _pointerImg.color           = options[sel].Accent;

            // Two options sit on one horizontal line at ±156. Otherwise each direction is scaled
            // by 148 across and 112 up or down, so the three-option lower-right slot (0.866, -0.5)
            // lands at about (128, -56).
            float spreadX = count == 2 ? 156f : 148f;
            float spreadY = count == 2 ? 0f   : 112f;
            for (int i = 0; i < _slots.Length; i++)
            {
                PillSlot slot = _slots[i];
                // Slots past the option count are hidden, so a wheel that shrinks from four
                // options to two leaves no stale pills behind.
                if (i >= count) { if (slot.Root.activeSelf) slot.Root.SetActive(false); continue; }
                if (!slot.Root.activeSelf) slot.Root.SetActive(true);

                Vec2 offset  = RadialVariationWheel.GetOptionDirection(i, count);
                slot.Rt.anchoredPosition = new Vector2((float)offset.x * spreadX, (float)offset.y * spreadY);
                bool isSel = i == sel;
                float scale = isSel ? 1.12f : 0.96f;
                slot.Rt.localScale = new Vector3(scale, scale, 1f);

                RadialOption opt = options[i];
                slot.Label.text = opt.Label;
                // The selected pill takes the accent as its fill with white dot and text.
                // Unselected pills use the card background and show the accent only on their dot.
                if (isSel)
                {
                    slot.Bg.color            = opt.Accent;
                    slot.Dot.color           = Color.white;
                    slot.Label.color         = Color.white;
                    slot.TextOutline.enabled = true;
                }
                else
                {
                    slot.Bg.color            = ModUiStyle.BoplCardBg;
                    slot.Dot.color           = opt.Accent;
                    slot.Label.color         = ModUiStyle.BoplNavy;
                    slot.TextOutline.enabled = false;
                }
            }
        }

        private void HideInternal()
        {
            _activeOwnerId = -1;
            if (_wheelRoot != null && _wheelRoot.activeSelf) _wheelRoot.SetActive(false);
        }

        private void Update()
        {
            if (_wheelRoot == null || !_wheelRoot.activeSelf) return;
            // This timeout means callers must sync every frame while the wheel should show,
            // because a gap of more than 0.18 seconds of unscaled time hides it.
            if (GameSessionHandler.HasGameEnded() || Time.unscaledTime - _lastSyncTime > 0.18f)
                HideInternal();
        }

        private static Sprite GetRingSprite()
        {
            if (_ringSprite != null) return _ringSprite;

            // The ring is white and gets its colour from the Image tint. Pixels whose normalised
            // distance from the centre falls between 0.8 and 0.96 are opaque, and all others are
            // transparent.
            Texture2D tex  = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            const float Cx = 127f / 2f;
            const float Cy = 127f / 2f;
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Distance is normalised per axis, so the texture's edge midpoints lie at 1
                    // and the circle fills the square.
                    float dist  = Mathf.Sqrt((x - Cx) / Cx * ((x - Cx) / Cx) + (y - Cy) / Cy * ((y - Cy) / Cy));
                    float alpha = (dist >= 0.8f && dist <= 0.96f) ? 1f : 0f;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            // Setting pixelsPerUnit to the texture size makes the sprite one unit across. Its
            // on-screen size comes from the RectTransform.
            _ringSprite = Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 128f);
            _ringSprite.hideFlags = HideFlags.HideAndDontSave;
            return _ringSprite;
        }

        private static Sprite GetArrowSprite()
        {
            if (_arrowSprite != null) return _arrowSprite;

            Texture2D tex  = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            const float Mid = 63f / 2f;
            const float Tip = 0.88f;
            const float Base = -0.6f;
            const float Half = 0.5f;
            for (int y = 0; y < 64; y++)
            {
                // Here along runs from -1 at the bottom row to 1 at the top row, so the arrow
                // points up.
                float along = (y - Mid) / Mid;
                for (int x = 0; x < 64; x++)
                {
                    float side   = Mathf.Abs((x - Mid) / Mid);
                    // A pixel is inside when it is below the tip at 0.88, above a V-shaped base
                    // that rises toward the sides, and within a width that narrows linearly to
                    // zero at the tip.
                    bool inside  = along <= Tip && along >= Base + side * Half && side <= (Tip - along) * 0.56f;
                    if (!inside) { tex.SetPixel(x, y, Color.clear); continue; }
                    // Inside pixels near the slanted sides (beyond 0.42 of the taper, against the
                    // 0.56 outer limit) or near the base notch form a navy outline. The rest are
                    // white, so the Image tint colours only the fill.
                    bool edge    = side > (Tip - along) * 0.42f || along < -0.46f + side * Half;
                    tex.SetPixel(x, y, edge ? ModUiStyle.BoplNavy : Color.white);
                }
            }
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _arrowSprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            _arrowSprite.hideFlags = HideFlags.HideAndDontSave;
            return _arrowSprite;
        }
    }
}
