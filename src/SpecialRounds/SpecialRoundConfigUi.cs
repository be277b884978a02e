/*
 * Builds and drives a screen-space overlay that lets the local player view and edit the
 * special-round settings held in SpecialRoundManager.Config. EnsureInstance creates one persistent
 * hidden GameObject, adds this component and builds the whole hierarchy once: a corner lobby
 * button that toggles a modal window, and in the modal a master switch, a classic-gap stepper,
 * bulk buttons and one card per entry of SpecialRoundCatalog.SpecialModes. Each editing handler
 * first asks CanLocalEditConfig, then changes Config, calls SaveAndBroadcastConfig and finally
 * RefreshUi, which rereads Config and repaints labels, colours and selected states. Update
 * deactivates the lobby button root and the modal on any frame where either is active.
 */
namespace BoplAnimePack.SpecialRounds
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    public sealed class SpecialRoundConfigUi : MonoBehaviour
    {
        /// <summary>
        /// Single shared instance, created lazily by EnsureInstance and read by the static IsOpen
        /// and MarkDirty.
        /// </summary>
        private static SpecialRoundConfigUi _instance;

        /// <summary>
        /// Full-screen container for the corner lobby button; BuildUi leaves it inactive.
        /// </summary>
        private GameObject _lobbyBtnRoot;
        private Text _lobbyBtnText;

        private GameObject _modalRoot;
        private Text _roleHintText;
        private Text _gapValueText;
        private BoplPillButton _masterToggleBtn;
        private Text _masterToggleText;

        /// <summary>
        /// One entry per mode card, in SpecialRoundCatalog.SpecialModes order; RefreshUi walks it
        /// to repaint each card from Config.
        /// </summary>
        private readonly List<ModeRowUi> _rows = new List<ModeRowUi>(9);
        private float _lobbyPollTimer;
        private bool _wasInLobby;
        /// <summary>
        /// Set by MarkDirty.
        /// </summary>
        private bool _uiDirty;

        /// <summary>
        /// Holds the per-card widgets RefreshUi must update, so it can repaint without searching
        /// the hierarchy by name.
        /// </summary>
        private sealed class ModeRowUi
        {
            public SpecialRoundType Type;
            public Image StatusStripe;
            public BoplPillButton ToggleBtn;
            public Text ToggleText;
        }

        /// <summary>
        /// True only while the instance and its modal exist and the modal's own active flag is set.
        /// </summary>
        public static bool IsOpen
        {
            get { return _instance != null && _instance._modalRoot != null && _instance._modalRoot.activeSelf; }
        }

        /// <summary>
        /// Unity's overloaded equality makes a destroyed instance compare equal to null, so a
        /// destroyed UI is rebuilt rather than reused.
        /// </summary>
        public static SpecialRoundConfigUi EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null)
                return _instance;

            GameObject go = new GameObject("BoplAnimePack_SpecialRoundConfigUi");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps it across scene loads, so it is built only once per session.
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<SpecialRoundConfigUi>();
            // BuildUi must run right after AddComponent so that every field RefreshUi reads is
            // assigned before any caller uses the instance.
            _instance.BuildUi();
            return _instance;
        }

        /// <summary>
        /// Does nothing when no instance exists yet.
        /// </summary>
        public static void MarkDirty()
        {
            if (_instance != null) _instance._uiDirty = true;
        }

        /// <summary>
        /// Builds the canvas and every widget once; all positions are in the 1920x1080 reference
        /// space set up just below.
        /// </summary>
        private void BuildUi()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases that have a lower sorting order.
            canvas.sortingOrder = 515;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A match value of 1 scales the layout by screen height alone, so a wider screen adds
            // horizontal room instead of enlarging the UI.
            scaler.matchWidthOrHeight = 1f;
            // Without a GraphicRaycaster on the canvas, none of the buttons would receive clicks.
            gameObject.AddComponent<GraphicRaycaster>();

            Font font = ModUiStyle.GetFont();

            _lobbyBtnRoot = new GameObject("SR_LobbyBtnRoot");
            _lobbyBtnRoot.transform.SetParent(transform, false);
            RectTransform lobbyRootRt = _lobbyBtnRoot.AddComponent<RectTransform>();
            lobbyRootRt.anchorMin = Vector2.zero;
            lobbyRootRt.anchorMax = Vector2.one;
            lobbyRootRt.offsetMin = Vector2.zero;
            lobbyRootRt.offsetMax = Vector2.zero;

            // The label is only the initial text; RefreshUi replaces it with the live enabled
            // count or the off text. Anchored to the top-right corner and offset 36 px left and
            // 142 px down.
            ModUiStyle.CreateBoplButton(
                _lobbyBtnRoot.transform,
                "BtnSpecialModesLobby",
                "РЕЖИМЫ (9/9)",
                new Vector2(-36f, -142f),
                new Vector2(256f, 48f),
                new Vector2(1f, 1f),
                new Vector2(1f, 1f),
                new Vector2(1f, 1f),
                19,
                ToggleModal,
                out _lobbyBtnText,
                ModUiStyle.BoplOrange,
                new Color(1f, 0.72f, 0.24f, 1f),
                Color.white,
                ModUiStyle.BoplNavy,
                true,
                3.5f);

            _lobbyBtnRoot.SetActive(false);

            // The modal root stretches over the whole screen, and its semi-transparent Image both
            // dims the game and catches clicks outside the window.
            _modalRoot = new GameObject("SR_ConfigModal");
            _modalRoot.transform.SetParent(transform, false);
            RectTransform modalRt = _modalRoot.AddComponent<RectTransform>();
            modalRt.anchorMin = Vector2.zero;
            modalRt.anchorMax = Vector2.one;
            modalRt.offsetMin = Vector2.zero;
            modalRt.offsetMax = Vector2.zero;
            Image dim = _modalRoot.AddComponent<Image>();
            dim.color = new Color(0.02f, 0.06f, 0.14f, 0.64f);

            RectTransform window;
            ModUiStyle.CreateRoundedBox(
                _modalRoot.transform,
                "SR_Window",
                Vector2.zero,
                new Vector2(1420f, 840f),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f),
                new Color(0.11f, 0.16f, 0.27f, 0.98f),
                ModUiStyle.BoplOrange,
                4.5f,
                false,
                out window);

            ModUiStyle.CreateText(window, "Title", "ОСОБЫЕ РАУНДЫ  •  НАСТРОЙКИ ЛОББИ", font, 24, FontStyle.Bold, ModUiStyle.BoplOrange, TextAnchor.MiddleLeft, new Vector2(24f, -28f), new Vector2(680f, 36f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            _roleHintText = ModUiStyle.CreateText(window, "RoleHint", "", font, 16, FontStyle.Bold, new Color(0.55f, 0.95f, 0.65f, 1f), TextAnchor.MiddleRight, new Vector2(-84f, -28f), new Vector2(460f, 30f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0.5f));

            Text closeTxt;
            // The close handler only deactivates the modal and writes nothing to Config.
            ModUiStyle.CreateBoplButton(
                window, "BtnCloseSR", "✕", new Vector2(-14f, -10f), new Vector2(48f, 44f),
                new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), 22,
                delegate { _modalRoot.SetActive(false); }, out closeTxt,
                ModUiStyle.BoplRed, new Color(1f, 0.42f, 0.44f, 1f), Color.white, Color.white, true, 3f);

            RectTransform sheet;
            // Stretched to the window, 24 px narrower and 88 px shorter, shifted down 22 px so the
            // title row stays visible above it.
            ModUiStyle.CreateRoundedBox(
                window,
                "SR_Sheet",
                new Vector2(0f, -22f),
                new Vector2(-24f, -88f),
                Vector2.zero,
                Vector2.one,
                new Vector2(0.5f, 0.5f),
                ModUiStyle.BoplSkyBg,
                ModUiStyle.BoplNavy,
                3.5f,
                false,
                out sheet);

            Text txt;
            _masterToggleBtn = ModUiStyle.CreateBoplButton(
                sheet,
                "BtnMasterSR",
                "ОСОБЫЕ РАУНДЫ: ВКЛ",
                new Vector2(18f, -16f),
                new Vector2(290f, 48f),
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                17,
                delegate
                {
                    // Non-editors can click the button, but the handler returns before Config
                    // changes.
                    if (!SpecialRoundManager.CanLocalEditConfig()) return;
                    // Config is flipped before SaveAndBroadcastConfig so that the saved and
                    // broadcast state includes the change; RefreshUi then repaints from the new
                    // values.
                    SpecialRoundManager.Config.Enabled = !SpecialRoundManager.Config.Enabled;
                    SpecialRoundManager.SaveAndBroadcastConfig();
                    RefreshUi();
                },
                out _masterToggleText,
                ModUiStyle.BoplGreen,
                ModUiStyle.BoplOrange,
                Color.white,
                Color.white,
                true,
                3f);

            ModUiStyle.CreateText(sheet, "GapLbl", "КЛАССИКИ МЕЖДУ ОСОБЫМИ:", font, 16, FontStyle.Bold, ModUiStyle.BoplNavy, TextAnchor.MiddleLeft, new Vector2(326f, -40f), new Vector2(270f, 30f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));

            ModUiStyle.CreateBoplButton(
                sheet, "BtnGapMinus5", "-5", new Vector2(596f, -18f), new Vector2(54f, 44f),
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 16,
                delegate { AdjustGap(-5); }, out txt,
                ModUiStyle.BoplBlueLight, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white, true, 2.5f);
            ModUiStyle.CreateBoplButton(
                sheet, "BtnGapMinus1", "-", new Vector2(656f, -18f), new Vector2(46f, 44f),
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 20,
                delegate { AdjustGap(-1); }, out txt,
                ModUiStyle.BoplBlue, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white, true, 2.5f);
            _gapValueText = ModUiStyle.CreateText(sheet, "GapVal", "10", font, 24, FontStyle.Bold, ModUiStyle.BoplNavy, TextAnchor.MiddleCenter, new Vector2(706f, -40f), new Vector2(60f, 36f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            ModUiStyle.CreateBoplButton(
                sheet, "BtnGapPlus1", "+", new Vector2(770f, -18f), new Vector2(46f, 44f),
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 20,
                delegate { AdjustGap(1); }, out txt,
                ModUiStyle.BoplBlue, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white, true, 2.5f);
            ModUiStyle.CreateBoplButton(
                sheet, "BtnGapPlus5", "+5", new Vector2(822f, -18f), new Vector2(54f, 44f),
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 16,
                delegate { AdjustGap(5); }, out txt,
                ModUiStyle.BoplBlueLight, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white, true, 2.5f);

            // Mathf.Max keeps the third argument at least 1, so a gap of 0 still previews as 1.
            ModUiStyle.CreateBoplButton(
                sheet, "BtnPreviewClassic", "ВИД КЛАССИКИ", new Vector2(892f, -18f), new Vector2(216f, 44f),
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 15,
                delegate { SpecialRoundBannerUi.ShowRoundBanner(SpecialRoundType.Classic, 1, Mathf.Max(1, SpecialRoundManager.Config.ClassicGap), true); },
                out txt,
                ModUiStyle.BoplCardBg, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white, true, 2.5f);

            // The bulk buttons only set EnabledMask through SetAllModes; the master Enabled switch
            // is left as it is.
            ModUiStyle.CreateBoplButton(
                sheet, "BtnEnableAllSR", "ВКЛ ВСЕ", new Vector2(18f, -74f), new Vector2(150f, 38f),
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 15,
                delegate { SetAllModes(true); }, out txt,
                ModUiStyle.BoplGreen, ModUiStyle.BoplOrange, Color.white, Color.white, true, 2.5f);
            ModUiStyle.CreateBoplButton(
                sheet, "BtnDisableAllSR", "ВЫКЛ ВСЕ", new Vector2(178f, -74f), new Vector2(150f, 38f),
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 15,
                delegate { SetAllModes(false); }, out txt,
                ModUiStyle.BoplRed, new Color(1f, 0.42f, 0.44f, 1f), Color.white, Color.white, true, 2.5f);
            // Restores the default shown on the label: master on, 10 classic rounds between
            // specials, every special mode enabled.
            ModUiStyle.CreateBoplButton(
                sheet, "BtnResetSR", "СБРОС (10 / ВСЕ)", new Vector2(338f, -74f), new Vector2(210f, 38f),
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 15,
                delegate
                {
                    if (!SpecialRoundManager.CanLocalEditConfig()) return;
                    SpecialRoundManager.Config.Enabled = true;
                    SpecialRoundManager.Config.ClassicGap = 10;
                    SpecialRoundManager.Config.EnabledMask = SpecialRoundCatalog.AllSpecialModesMask;
                    SpecialRoundManager.SaveAndBroadcastConfig();
                    RefreshUi();
                },
                out txt,
                ModUiStyle.BoplCardBg, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white, true, 2.5f);

            ModUiStyle.CreateText(sheet, "GridHint", "0 классики = особые раунды подряд • Нажми «ВИД» для превью баннера", font, 15, FontStyle.Italic, new Color(0.18f, 0.3f, 0.46f, 1f), TextAnchor.MiddleRight, new Vector2(-20f, -93f), new Vector2(540f, 28f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0.5f));

            // Cards form a four-column grid anchored at the sheet's top-left corner; each step
            // moves 338 px across (322 + 16) and 196 px down (180 + 16).
            const float cardW = 322f;
            const float cardH = 180f;
            const float gapX = 16f;
            const float gapY = 16f;
            const float startX = 18f;
            const float startY = -126f;

            for (int i = 0; i < SpecialRoundCatalog.SpecialModes.Length; i++)
            {
                SpecialRoundType type = SpecialRoundCatalog.SpecialModes[i];
                SpecialRoundMeta meta = SpecialRoundCatalog.GetMeta(type);
                // Example: i = 5 gives col 1 and row 1, so x = 18 + 338 = 356 and y = -126 - 196 =
                // -322.
                int col = i % 4;
                int row = i / 4;
                float x = startX + col * (cardW + gapX);
                float y = startY - row * (cardH + gapY);

                RectTransform card;
                ModUiStyle.CreateRoundedBox(
                    sheet,
                    "Card_" + type.ToString(),
                    new Vector2(x, y),
                    new Vector2(cardW, cardH),
                    new Vector2(0f, 1f),
                    new Vector2(0f, 1f),
                    new Vector2(0f, 1f),
                    ModUiStyle.BoplCardBg,
                    ModUiStyle.BoplNavy,
                    3f,
                    false,
                    out card);

                // A 10 px coloured bar pinned to the card's left edge over its full height;
                // RefreshUi turns it green or red.
                GameObject stripeGo = new GameObject("Stripe");
                stripeGo.transform.SetParent(card, false);
                RectTransform stripeRt = stripeGo.AddComponent<RectTransform>();
                stripeRt.anchorMin = new Vector2(0f, 0f);
                stripeRt.anchorMax = new Vector2(0f, 1f);
                stripeRt.pivot = new Vector2(0f, 0.5f);
                stripeRt.anchoredPosition = Vector2.zero;
                stripeRt.sizeDelta = new Vector2(10f, 0f);
                Image stripeImg = stripeGo.AddComponent<Image>();
                stripeImg.color = ModUiStyle.BoplGreen;

                GameObject emblemGo = new GameObject("Emblem");
                emblemGo.transform.SetParent(card, false);
                RectTransform emblemRt = emblemGo.AddComponent<RectTransform>();
                emblemRt.anchorMin = new Vector2(0f, 1f);
                emblemRt.anchorMax = new Vector2(0f, 1f);
                emblemRt.pivot = new Vector2(0f, 1f);
                emblemRt.anchoredPosition = new Vector2(18f, -12f);
                emblemRt.sizeDelta = new Vector2(46f, 46f);
                Image emblemImg = emblemGo.AddComponent<Image>();
                emblemImg.sprite = SpecialRoundBannerArt.GetEmblemSprite(type);

                ModUiStyle.CreateText(card, "Name", meta.Title, font, 16, FontStyle.Bold, ModUiStyle.BoplNavy, TextAnchor.MiddleLeft, new Vector2(72f, -24f), new Vector2(268f, 24f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
                // Shows the default round count, the minimum player count and SuddenDeathSeconds
                // divided by 60.
                string infoText = string.Format("{0} раунд.  •  от {1} игр.  •  {2} мин", meta.DefaultRounds, meta.MinPlayers, meta.SuddenDeathSeconds / 60);
                ModUiStyle.CreateText(card, "Info", infoText, font, 13, FontStyle.Bold, new Color(0.24f, 0.42f, 0.62f, 1f), TextAnchor.MiddleLeft, new Vector2(72f, -48f), new Vector2(268f, 20f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
                ModUiStyle.CreateText(card, "Desc", meta.Subtitle, font, 13, FontStyle.Normal, new Color(0.14f, 0.22f, 0.34f, 1f), TextAnchor.UpperLeft, new Vector2(20f, -66f), new Vector2(318f, 54f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f));

                // Every delegate created in this iteration captures this copy, so each card's
                // buttons act on their own mode.
                SpecialRoundType capturedType = type;

                Text toggleTxt;
                BoplPillButton toggleBtn = ModUiStyle.CreateBoplButton(
                    card,
                    "Toggle_" + type.ToString(),
                    "ВКЛЮЧЁН",
                    new Vector2(16f, 12f),
                    new Vector2(124f, 38f),
                    new Vector2(0f, 0f),
                    new Vector2(0f, 0f),
                    new Vector2(0f, 0f),
                    15,
                    delegate
                    {
                        // Reads the mode's current bit and writes its inverse, so the button flips
                        // only this mode and leaves the others as they were.
                        if (!SpecialRoundManager.CanLocalEditConfig()) return;
                        bool on = SpecialRoundManager.Config.IsModeEnabled(capturedType);
                        SpecialRoundManager.Config.SetModeEnabled(capturedType, !on);
                        SpecialRoundManager.SaveAndBroadcastConfig();
                        RefreshUi();
                    },
                    out toggleTxt,
                    ModUiStyle.BoplBlueLight,
                    ModUiStyle.BoplOrange,
                    ModUiStyle.BoplNavy,
                    Color.white,
                    true,
                    2.5f);

                Text previewTxt;
                // Previews the banner locally and changes no config, so it is built without an
                // edit check.
                ModUiStyle.CreateBoplButton(
                    card, "Prev_" + type.ToString(), "ВИД",
                    new Vector2(-12f, 12f), new Vector2(78f, 38f),
                    new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(1f, 0f), 15,
                    delegate { SpecialRoundBannerUi.ShowRoundBanner(capturedType, 1, meta.DefaultRounds, true); },
                    out previewTxt,
                    ModUiStyle.BoplBlue,
                    ModUiStyle.BoplOrange,
                    ModUiStyle.BoplNavy,
                    Color.white,
                    true,
                    2.5f);

                // Checked once while the UI is built, so the TEST buttons reflect admin status at
                // that moment and never appear or disappear later.
                if (ModAdminHost.IsAuthorizedAdmin())
                {
                    Text testTxt;
                    ModUiStyle.CreateBoplButton(
                        card,
                        "Test_" + type.ToString(),
                        "ТЕСТ",
                        new Vector2(-98f, 12f),
                        new Vector2(72f, 38f),
                        new Vector2(1f, 0f),
                        new Vector2(1f, 0f),
                        new Vector2(1f, 0f),
                        14,
                        delegate
                        {
                            // Queues the mode through ForceNextMode and then shows its banner,
                            // skipping the CanLocalEditConfig check that the other handlers use.
                            SpecialRoundManager.ForceNextMode(capturedType);
                            SpecialRoundBannerUi.ShowRoundBanner(capturedType, 1, meta.DefaultRounds, true);
                        },
                        out testTxt,
                        ModUiStyle.BoplOrange,
                        ModUiStyle.BoplGreen,
                        Color.white,
                        Color.white,
                        true,
                        2.5f);
                }

                // Only widgets that RefreshUi repaints are kept; the name, info, description and
                // preview widgets are never touched again.
                _rows.Add(new ModeRowUi
                {
                    Type = type,
                    StatusStripe = stripeImg,
                    ToggleBtn = toggleBtn,
                    ToggleText = toggleTxt
                });
            }

            // The modal starts hidden, so RefreshUi first runs when ToggleModal opens it or when
            // an editing handler fires.
            _modalRoot.SetActive(false);
        }

        private void AdjustGap(int delta)
        {
            if (!SpecialRoundManager.CanLocalEditConfig()) return;
            // The result is clamped to 0..30: a gap of 28 with +5 becomes 30, and 2 with -5
            // becomes 0.
            SpecialRoundManager.Config.ClassicGap = Mathf.Clamp(SpecialRoundManager.Config.ClassicGap + delta, 0, 30);
            SpecialRoundManager.SaveAndBroadcastConfig();
            RefreshUi();
        }

        private void SetAllModes(bool on)
        {
            if (!SpecialRoundManager.CanLocalEditConfig()) return;
            // A mask of 0 clears every mode bit; the master Enabled flag is untouched.
            SpecialRoundManager.Config.EnabledMask = on ? SpecialRoundCatalog.AllSpecialModesMask : 0;
            SpecialRoundManager.SaveAndBroadcastConfig();
            RefreshUi();
        }

        /// <summary>
        /// Opening the modal refreshes it so it shows the current Config; closing skips the
        /// refresh.
        /// </summary>
        private void ToggleModal()
        {
            if (_modalRoot == null) return;
            bool open = !_modalRoot.activeSelf;
            _modalRoot.SetActive(open);
            if (open) RefreshUi();
        }

        /// <summary>
        /// Repaints every widget from the current Config; each widget is null-checked, so it can
        /// run on partly built state.
        /// </summary>
        private void RefreshUi()
        {
            SpecialRoundConfig cfg = SpecialRoundManager.Config;
            bool editable = SpecialRoundManager.CanLocalEditConfig();

            int enabledCount = 0;
            // Counts enabled modes for the lobby label, e.g. 7 of 9 enabled gives the label (7/9)
            // while the master switch is on.
            for (int i = 0; i < SpecialRoundCatalog.SpecialModes.Length; i++)
            {
                if (cfg.IsModeEnabled(SpecialRoundCatalog.SpecialModes[i])) enabledCount++;
            }
            int totalSpecial = SpecialRoundCatalog.SpecialModes.Length;

            if (_lobbyBtnText != null)
                _lobbyBtnText.text = cfg.Enabled ? "РЕЖИМЫ (" + enabledCount + "/" + totalSpecial + ")" : "РЕЖИМЫ: ВЫКЛ";

            if (_roleHintText != null)
            {
                // Color and text switch together, so the hint tells the host that edits are
                // allowed and everyone else that the view is read-only.
                _roleHintText.text = editable ? "ХОСТ ЛОББИ — МОЖНО МЕНЯТЬ" : "ТОЛЬКО ПРОСМОТР (НАСТРОЙКИ ХОСТА)";
                _roleHintText.color = editable ? new Color(0.55f, 0.96f, 0.64f, 1f) : new Color(1f, 0.8f, 0.44f, 1f);
            }

            if (_masterToggleText != null)
                _masterToggleText.text = cfg.Enabled ? "ОСОБЫЕ РАУНДЫ: ВКЛ" : "ОСОБЫЕ РАУНДЫ: ВЫКЛ";
            if (_masterToggleBtn != null) _masterToggleBtn.SetSelected(cfg.Enabled);

            if (_gapValueText != null)
                _gapValueText.text = cfg.ClassicGap.ToString();

            for (int i = 0; i < _rows.Count; i++)
            {
                ModeRowUi row = _rows[i];
                bool enabled = cfg.IsModeEnabled(row.Type);

                if (row.StatusStripe != null)
                {
                    // The stripe is green only when both the master switch and this mode are on,
                    // so turning the master off paints every stripe red.
                    row.StatusStripe.color = (cfg.Enabled && enabled) ? ModUiStyle.BoplGreen : ModUiStyle.BoplRed;
                }

                if (row.ToggleText != null)
                {
                    // The toggle label and selected state follow the mode bit alone and ignore the
                    // master switch.
                    row.ToggleText.text = enabled ? "ВКЛЮЧЁН ✓" : "ОТКЛЮЧЁН ✕";
                }
                if (row.ToggleBtn != null) row.ToggleBtn.SetSelected(enabled);
            }
        }

        /// <summary>
        /// Runs every frame and deactivates the lobby button root and the modal on any frame where
        /// either is active.
        /// </summary>
        private void Update()
        {
            if (_lobbyBtnRoot != null && _lobbyBtnRoot.activeSelf) _lobbyBtnRoot.SetActive(false);
            if (_modalRoot != null && _modalRoot.activeSelf) _modalRoot.SetActive(false);
        }
    }
}
