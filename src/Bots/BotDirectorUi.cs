/*
 * Builds and runs one persistent overlay canvas for two jobs: setting up three bot slots in a
 * local lobby, and giving those bots orders during a battle. EnsureInstance creates the object
 * once and calls BuildUi. BuildUi creates every widget, keeps the Text and Image references that
 * RefreshUi later rewrites, and registers each button in a click list instead of using Unity
 * Button components. Each frame, Update hides everything in online sessions, shows or hides the
 * lobby toggle and takeover banner, and handles the F4–F10 hotkeys. ProcessDirectClicks then
 * hit-tests the click list against the mouse. Button handlers change BotManager.Configs for the
 * selected slot or call BotManager orders, then call RefreshUi so labels and colours match the new
 * state.
 */
using System;
using System.Collections.Generic;
using BoplAnimePack.SpecialRounds;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace BoplAnimePack.Bots
{
    /// <summary>
    /// Убер-панель управления ботами и режиссёром в бою.
    ///
    /// Открывается на F4 (или через кнопку на панели в лобби). На верхнем уровне
    /// панели переключается бот 1 / 2 / 3. Под табами:
    ///
    ///   В ЛОББИ (настройка раунда):
    ///     • Включить/выключить бота, союзник/враги.
    ///     • Список режимов: боец (AI), манекен, бегун, повторяшка, зеркало.
    ///     • Выбор абилок 1/2/3 — переключение влево/вправо по каталогу,
    ///       кнопка «🎲 РАНДОМ» и «📋 КАК У МЕНЯ».
    ///
    ///   В БОЮ (раунд идёт — режиссёрский режим):
    ///     • Мгновенный каст абилки 1/2/3 у бота.
    ///     • Авто-спам слота.
    ///     • 🎮 ПЕРЕХВАТ — заменить тело бота собой.
    ///     • ❄ МАНЕКЕН — заморозить всех ботов.
    ///     • КО МНЕ — бегом к игроку. ⚡ ТП — в курсор.
    /// </summary>
    public sealed class BotDirectorUi : MonoBehaviour
    {
        /// <summary>
        /// Shared instance, created lazily by EnsureInstance.
        /// </summary>
        private static BotDirectorUi _instance;
        /// <summary>
        /// Returns the existing instance while its object is alive. Otherwise it creates a hidden
        /// GameObject that is not saved and survives scene loads, adds this component and builds
        /// the whole UI straight away, so widgets are built once per created instance.
        /// </summary>
        public static BotDirectorUi EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null) return _instance;
            GameObject go = new GameObject("BoplAnimePack_BotDirectorUi");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<BotDirectorUi>();
            _instance.BuildUi();
            return _instance;
        }

        private Canvas _canvas;
        private GameObject _lobbyToggleBtn;
        private RectTransform _lobbyToggleRt;
        private Text _lobbyToggleTxt;
        private GameObject _takeoverBanner;
        private Text _takeoverBannerTxt;

        /// <summary>
        /// Root of the main panel; it is active exactly when _panelOpen is true (set through
        /// SetPanelOpen).
        /// </summary>
        private GameObject _panelRoot;
        private Text _headerTxt;
        /// <summary>
        /// Tab backgrounds and labels, indexed by bot slot 0..2.
        /// </summary>
        private readonly Image[] _tabBgs = new Image[3];
        private readonly Text[] _tabTxts = new Text[3];

        private Text _enableBtnTxt;
        private Image _enableBtnBg;
        private Text _teamBtnTxt;
        private Text _colorBtnTxt;
        private Text _modeBtnTxt;
        private Text _aimBtnTxt;
        /// <summary>
        /// Icon and name for each of the three ability rows, indexed by ability slot 0..2.
        /// </summary>
        private readonly Image[] _slotIcons = new Image[3];
        private readonly Text[] _slotNames = new Text[3];
        /// <summary>
        /// Two full-panel blocks in the same area; RefreshUi makes only one of them active, the
        /// battle block inside an active battle arena and the lobby block otherwise.
        /// </summary>
        private GameObject _battleOnlyBlock;
        private GameObject _lobbyOnlyBlock;
        /// <summary>
        /// Spam button background and label, indexed by ability slot; RefreshUi highlights the one
        /// matching cfg.SpamSlot.
        /// </summary>
        private readonly Image[] _spamBgs = new Image[3];
        private readonly Text[] _spamTxts = new Text[3];
        private Text _takeoverBtnTxt;
        private Text _freezeBtnTxt;
        private bool _panelOpen;

        /// <summary>
        /// The array length, 8, sets both the wrap range for ColorIndex cycling (7 goes to 0) and
        /// the display clamp in RefreshUi.
        /// </summary>
        private static readonly string[] ColorLabels = new string[8]
        {
            "Цвет 1", "Цвет 2", "Цвет 3", "Цвет 4", "Цвет 5", "Цвет 6", "Цвет 7", "Цвет 8"
        };

        /// <summary>
        /// One hit-testable button: the rect to test, the background to tint, and its normal and
        /// hover colours. The colours are mutable so UpdateClickColors can re-tint a button when
        /// its state changes.
        /// </summary>
        private sealed class ClickRect
        {
            public RectTransform Rt;
            public Image Bg;
            public Color BaseCol;
            public Color HoverCol;
            public Action OnClick;
        }

        /// <summary>
        /// Buttons in registration order. ProcessDirectClicks stops at the first hovered one on a
        /// press, so the earlier-registered entry wins when rects overlap. 32 is only the initial
        /// capacity.
        /// </summary>
        private readonly List<ClickRect> _clickables = new List<ClickRect>(32);
        /// <summary>
        /// Frame number of the last handled click, used to refuse a second click in the same frame.
        /// </summary>
        private int _lastClickFrame = -1;

        /// <summary>
        /// Creates every widget once. Child buttons use centre anchors, so their positions are
        /// offsets from the centre of their parent, in reference-resolution units.
        /// </summary>
        private void BuildUi()
        {
            // Sort order 520 draws this canvas above overlay canvases with a lower order.
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 520;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // A match value of 1 scales by screen height only, so all sizes below are in units of
            // a 1080-pixel-tall screen whatever the aspect ratio.
            scaler.matchWidthOrHeight = 1f;
            gameObject.AddComponent<GraphicRaycaster>();

            Font font = ModUiStyle.GetFont();

            // Lobby toggle button, pivoted on the bottom-right corner and placed 28 units left of
            // and 24 units above the screen corner.
            _lobbyToggleBtn = new GameObject("BotsLobbyBtn");
            _lobbyToggleBtn.transform.SetParent(transform, false);
            _lobbyToggleRt = _lobbyToggleBtn.AddComponent<RectTransform>();
            _lobbyToggleRt.anchorMin = new Vector2(1f, 0f);
            _lobbyToggleRt.anchorMax = new Vector2(1f, 0f);
            _lobbyToggleRt.pivot = new Vector2(1f, 0f);
            _lobbyToggleRt.anchoredPosition = new Vector2(-28f, 24f);
            _lobbyToggleRt.sizeDelta = new Vector2(230f, 54f);
            Image togBg = _lobbyToggleBtn.AddComponent<Image>();
            togBg.color = new Color(0.10f, 0.24f, 0.42f, 0.94f);
            _lobbyToggleTxt = MakeText(_lobbyToggleBtn.transform, "Txt", font, "🤖 БОТЫ [F4]", 22, Color.white, TextAnchor.MiddleCenter);
            RegisterClick(_lobbyToggleRt, togBg, togBg.color, new Color(0.16f, 0.36f, 0.62f, 1f), () => TogglePanel());
            // Starts hidden; Update shows it only while in the local lobby.
            _lobbyToggleBtn.SetActive(false);

            // Takeover banner at top centre. Its image and text are not raycast targets, so it
            // never blocks the pointer.
            _takeoverBanner = new GameObject("BotsTakeoverBanner");
            _takeoverBanner.transform.SetParent(transform, false);
            var tbRt = _takeoverBanner.AddComponent<RectTransform>();
            tbRt.anchorMin = new Vector2(0.5f, 1f);
            tbRt.anchorMax = new Vector2(0.5f, 1f);
            tbRt.pivot = new Vector2(0.5f, 1f);
            tbRt.anchoredPosition = new Vector2(0f, -14f);
            tbRt.sizeDelta = new Vector2(540f, 44f);
            Image tbBg = _takeoverBanner.AddComponent<Image>();
            tbBg.color = new Color(0.08f, 0.16f, 0.28f, 0.90f);
            tbBg.raycastTarget = false;
            _takeoverBannerTxt = MakeText(_takeoverBanner.transform, "Txt", font, "", 20, new Color(0.36f, 0.92f, 1f, 1f), TextAnchor.MiddleCenter);
            _takeoverBanner.SetActive(false);

            // Main panel, 450x710, pinned to the right edge at vertical middle. Its half-extents
            // are 225x355, which bound the child offsets used below.
            _panelRoot = new GameObject("BotsDirectorPanel");
            _panelRoot.transform.SetParent(transform, false);
            var panelRt = _panelRoot.AddComponent<RectTransform>();
            panelRt.anchorMin = new Vector2(1f, 0.5f);
            panelRt.anchorMax = new Vector2(1f, 0.5f);
            panelRt.pivot = new Vector2(1f, 0.5f);
            panelRt.anchoredPosition = new Vector2(-24f, 10f);
            panelRt.sizeDelta = new Vector2(450f, 710f);
            Image panel = _panelRoot.AddComponent<Image>();
            panel.color = new Color(0.07f, 0.11f, 0.18f, 0.95f);

            GameObject headerGo = new GameObject("Header");
            headerGo.transform.SetParent(_panelRoot.transform, false);
            var hRt = headerGo.AddComponent<RectTransform>();
            hRt.anchorMin = new Vector2(0f, 1f);
            hRt.anchorMax = new Vector2(1f, 1f);
            hRt.pivot = new Vector2(0.5f, 1f);
            hRt.anchoredPosition = new Vector2(0f, -8f);
            hRt.sizeDelta = new Vector2(-24f, 40f);
            _headerTxt = MakeText(headerGo.transform, "Title", font, "🤖 БОТЫ И РЕЖИССЁР [F4]", 23, new Color(0.45f, 0.88f, 1f, 1f), TextAnchor.MiddleLeft);

            // At (192,326) with size 42x34, the close button spans x 171..213 and y 309..343, just
            // inside the panel's top-right corner.
            MakeButton(_panelRoot.transform, "CloseBtn", font, "✕", 22, new Vector2(192f, 326f), new Vector2(42f, 34f),
                new Color(0.55f, 0.14f, 0.16f, 0.95f), () => SetPanelOpen(false));

            // Tabs sit at x = (i-1)*138, that is -138, 0 and 138. The copy into slot is needed
            // because the lambda would otherwise capture the shared loop variable and see 3.
            for (int i = 0; i < 3; i++)
            {
                int slot = i;
                float x = (i - 1) * 138f;
                var tab = MakeButton(_panelRoot.transform, "Tab_" + i, font, $"БОТ {i + 1}", 20, new Vector2(x, 276f), new Vector2(130f, 38f),
                    new Color(0.14f, 0.22f, 0.34f, 1f), () => { BotManager.SelectedBotSlot = slot; RefreshUi(); });
                _tabBgs[i] = tab.Item1;
                _tabTxts[i] = tab.Item2;
            }

            // Enable, team, mode and aim are direct children of the panel, so they stay visible in
            // both lobby and battle. Each handler looks up the config at click time, so it acts on
            // whichever tab is selected then.
            var enTuple = MakeButton(_panelRoot.transform, "EnableBtn", font, "ВЫКЛ", 20, new Vector2(-106f, 224f), new Vector2(200f, 40f),
                new Color(0.20f, 0.45f, 0.24f, 1f), () =>
                {
                    var cfg = BotManager.Configs[BotManager.SelectedBotSlot];
                    cfg.Enabled = !cfg.Enabled;
                    RefreshUi();
                });
            _enableBtnBg = enTuple.Item1;
            _enableBtnTxt = enTuple.Item2;

            var teamTuple = MakeButton(_panelRoot.transform, "TeamBtn", font, "ВРАГИ (FFA)", 19, new Vector2(106f, 224f), new Vector2(200f, 40f),
                new Color(0.18f, 0.26f, 0.38f, 1f), () =>
                {
                    var cfg = BotManager.Configs[BotManager.SelectedBotSlot];
                    cfg.SameTeamAsHuman = !cfg.SameTeamAsHuman;
                    RefreshUi();
                });
            _teamBtnTxt = teamTuple.Item2;

            // Steps through mode values 0..4 and wraps: 4 + 1 = 5, and 5 % 5 = 0.
            var modeTuple = MakeButton(_panelRoot.transform, "ModeBtn", font, "Режим: БОЕЦ", 19, new Vector2(-106f, 174f), new Vector2(200f, 40f),
                new Color(0.18f, 0.30f, 0.48f, 1f), () =>
                {
                    var cfg = BotManager.Configs[BotManager.SelectedBotSlot];
                    int next = ((int)cfg.Mode + 1) % 5;
                    cfg.Mode = (BotBehaviorMode)next;
                    RefreshUi();
                });
            _modeBtnTxt = modeTuple.Item2;

            // Steps through aim values 0..2 and wraps the same way: 2 + 1 = 3, and 3 % 3 = 0.
            var aimTuple = MakeButton(_panelRoot.transform, "AimBtn", font, "Цель: ВРАГ", 19, new Vector2(106f, 174f), new Vector2(200f, 40f),
                new Color(0.24f, 0.22f, 0.42f, 1f), () =>
                {
                    var cfg = BotManager.Configs[BotManager.SelectedBotSlot];
                    int next = ((int)cfg.AimMode + 1) % 3;
                    cfg.AimMode = (BotAimTargetMode)next;
                    RefreshUi();
                });
            _aimBtnTxt = aimTuple.Item2;

            // Stretched over the whole panel, so its centre-anchored children share the panel's
            // coordinate frame.
            _lobbyOnlyBlock = new GameObject("LobbyAbilitiesBlock");
            _lobbyOnlyBlock.transform.SetParent(_panelRoot.transform, false);
            var aRt = _lobbyOnlyBlock.AddComponent<RectTransform>();
            aRt.anchorMin = Vector2.zero;
            aRt.anchorMax = Vector2.one;
            aRt.offsetMin = Vector2.zero;
            aRt.offsetMax = Vector2.zero;

            var colorTuple = MakeButton(_lobbyOnlyBlock.transform, "ColorBtn", font, "Цвет 2", 18, new Vector2(-136f, 122f), new Vector2(138f, 36f),
                new Color(0.18f, 0.26f, 0.36f, 1f), () =>
                {
                    var cfg = BotManager.Configs[BotManager.SelectedBotSlot];
                    cfg.ColorIndex = (cfg.ColorIndex + 1) % ColorLabels.Length;
                    RefreshUi();
                });
            _colorBtnTxt = colorTuple.Item2;

            MakeButton(_lobbyOnlyBlock.transform, "RandBtn", font, "🎲 РАНДОМ", 18, new Vector2(2f, 122f), new Vector2(130f, 36f),
                new Color(0.28f, 0.22f, 0.45f, 1f), () =>
                {
                    BotManager.RandomizeBotAbilities(BotManager.SelectedBotSlot);
                    RefreshUi();
                });

            MakeButton(_lobbyOnlyBlock.transform, "CopyBtn", font, "📋 КАК У МЕНЯ", 17, new Vector2(142f, 122f), new Vector2(138f, 36f),
                new Color(0.16f, 0.34f, 0.44f, 1f), () =>
                {
                    BotManager.CopyHumanAbilitiesToBot(BotManager.SelectedBotSlot);
                    RefreshUi();
                });

            // Rows sit at y = 64 - s*62, that is 64, 2 and -60. With a row height of 52, that
            // leaves a 10-unit gap between rows.
            for (int s = 0; s < 3; s++)
            {
                int slotIdx = s;
                float y = 64f - s * 62f;
                GameObject rowGo = new GameObject("AbRow_" + s);
                rowGo.transform.SetParent(_lobbyOnlyBlock.transform, false);
                var rowRt = rowGo.AddComponent<RectTransform>();
                rowRt.anchorMin = new Vector2(0.5f, 0.5f);
                rowRt.anchorMax = new Vector2(0.5f, 0.5f);
                rowRt.anchoredPosition = new Vector2(0f, y);
                rowRt.sizeDelta = new Vector2(414f, 52f);
                Image rowBg = rowGo.AddComponent<Image>();
                rowBg.color = new Color(0.11f, 0.17f, 0.26f, 0.92f);

                GameObject iconGo = new GameObject("Icon");
                iconGo.transform.SetParent(rowGo.transform, false);
                var iconRt = iconGo.AddComponent<RectTransform>();
                iconRt.anchorMin = new Vector2(0f, 0.5f);
                iconRt.anchorMax = new Vector2(0f, 0.5f);
                iconRt.anchoredPosition = new Vector2(30f, 0f);
                iconRt.sizeDelta = new Vector2(42f, 42f);
                _slotIcons[s] = iconGo.AddComponent<Image>();
                _slotIcons[s].preserveAspect = true;

                GameObject nameGo = new GameObject("Name");
                nameGo.transform.SetParent(rowGo.transform, false);
                var nameRt = nameGo.AddComponent<RectTransform>();
                nameRt.anchorMin = new Vector2(0f, 0f);
                nameRt.anchorMax = new Vector2(1f, 1f);
                // The name text spans from 60 units after the icon's side to 104 units before the
                // right edge, which stops just before the ◀ button. That button spans x 105..147
                // from the row centre, and the row's half-width is 207.
                nameRt.offsetMin = new Vector2(60f, 0f);
                nameRt.offsetMax = new Vector2(-104f, 0f);
                _slotNames[s] = MakeText(nameGo.transform, "Txt", font, "Ability", 19, Color.white, TextAnchor.MiddleLeft);

                // slotIdx is a per-iteration copy for the same closure reason as the tab loop.
                MakeButton(rowGo.transform, "Prev_" + s, font, "◀", 20, new Vector2(126f, 0f), new Vector2(42f, 38f),
                    new Color(0.18f, 0.30f, 0.48f, 1f), () => CycleAbility(slotIdx, -1));
                MakeButton(rowGo.transform, "Next_" + s, font, "▶", 20, new Vector2(176f, 0f), new Vector2(42f, 38f),
                    new Color(0.18f, 0.30f, 0.48f, 1f), () => CycleAbility(slotIdx, +1));
            }

            // Same full-panel stretch as the lobby block, and it occupies the same region.
            _battleOnlyBlock = new GameObject("BattleDirectorBlock");
            _battleOnlyBlock.transform.SetParent(_panelRoot.transform, false);
            var bRt = _battleOnlyBlock.AddComponent<RectTransform>();
            bRt.anchorMin = Vector2.zero;
            bRt.anchorMax = Vector2.one;
            bRt.offsetMin = Vector2.zero;
            bRt.offsetMax = Vector2.zero;

            GameObject dirLbl = new GameObject("DirLabel");
            dirLbl.transform.SetParent(_battleOnlyBlock.transform, false);
            var dirRt = dirLbl.AddComponent<RectTransform>();
            dirRt.anchorMin = new Vector2(0.5f, 0.5f);
            dirRt.anchorMax = new Vector2(0.5f, 0.5f);
            dirRt.anchoredPosition = new Vector2(0f, -124f);
            dirRt.sizeDelta = new Vector2(414f, 28f);
            MakeText(dirLbl.transform, "Txt", font, "— ПРИКАЗЫ РЕЖИССЁРА —", 17, new Color(0.65f, 0.80f, 0.96f, 0.9f), TextAnchor.MiddleCenter);

            for (int c = 0; c < 3; c++)
            {
                int slotIdx = c;
                float x = (c - 1) * 138f;
                // The label shows hotkey F6, F7 or F8, matching the slots 0, 1 and 2 that Update
                // sends to OrderCastSlot.
                MakeButton(_battleOnlyBlock.transform, "Cast_" + c, font, $"КАСТ {c + 1} [F{6 + c}]", 16, new Vector2(x, -162f), new Vector2(130f, 40f),
                    new Color(0.48f, 0.22f, 0.14f, 1f), () => BotManager.OrderCastSlot(BotManager.SelectedBotSlot, slotIdx));

                var spamTuple = MakeButton(_battleOnlyBlock.transform, "Spam_" + c, font, $"СПАМ {c + 1}", 16, new Vector2(x, -208f), new Vector2(130f, 36f),
                    new Color(0.18f, 0.24f, 0.34f, 1f), () =>
                    {
                        var cfg = BotManager.Configs[BotManager.SelectedBotSlot];
                        // Clicking the slot that is already spamming clears SpamSlot to -1, and
                        // clicking another slot replaces it, so this button never marks more than
                        // one slot.
                        cfg.SpamSlot = cfg.SpamSlot == slotIdx ? -1 : slotIdx;
                        RefreshUi();
                    });
                _spamBgs[c] = spamTuple.Item1;
                _spamTxts[c] = spamTuple.Item2;
            }

            var toTuple = MakeButton(_battleOnlyBlock.transform, "TakeoverBtn", font, "🎮 ПЕРЕХВАТ [F9]", 18, new Vector2(-106f, -258f), new Vector2(200f, 42f),
                new Color(0.14f, 0.42f, 0.56f, 1f), () =>
                {
                    BotManager.ToggleTakeoverForSlot(BotManager.SelectedBotSlot);
                    RefreshUi();
                });
            _takeoverBtnTxt = toTuple.Item2;

            var frTuple = MakeButton(_battleOnlyBlock.transform, "FreezeBtn", font, "❄ МАНЕКЕН [F10]", 18, new Vector2(106f, -258f), new Vector2(200f, 42f),
                new Color(0.24f, 0.30f, 0.48f, 1f), () =>
                {
                    BotManager.ToggleFreezeAllBots();
                    RefreshUi();
                });
            _freezeBtnTxt = frTuple.Item2;

            // The come and teleport orders change no label that RefreshUi shows, so these handlers
            // do not refresh.
            MakeButton(_battleOnlyBlock.transform, "ComeBtn", font, "📍 КО МНЕ", 18, new Vector2(-106f, -308f), new Vector2(200f, 38f),
                new Color(0.18f, 0.34f, 0.28f, 1f), () => BotManager.OrderComeToHuman(BotManager.SelectedBotSlot));

            MakeButton(_battleOnlyBlock.transform, "TpBtn", font, "⚡ ТП К КУРСОРУ", 18, new Vector2(106f, -308f), new Vector2(200f, 38f),
                new Color(0.36f, 0.22f, 0.46f, 1f), () => BotManager.TeleportBotToMouseCursor(BotManager.SelectedBotSlot));

            // The panel starts closed and opens only through SetPanelOpen.
            _panelRoot.SetActive(false);
        }

        /// <summary>
        /// Moves ability slot slotIdx to the next catalog entry in the delta direction. It skips
        /// entries whose sprite or associated GameObject is null. An empty or missing catalog
        /// leaves the config untouched.
        /// </summary>
        private void CycleAbility(int slotIdx, int delta)
        {
            NamedSpriteList catalog = BotManager.GetAbilityCatalog();
            if (catalog == null || catalog.sprites == null || catalog.sprites.Count == 0) return;
            var cfg = BotManager.Configs[BotManager.SelectedBotSlot];
            int total = catalog.sprites.Count;
            int current = cfg.AbilityIndices[slotIdx];
            // The loop runs at most total steps. If no entry qualifies, it makes one full lap and
            // stores the starting index reduced into range.
            for (int step = 0; step < total; step++)
            {
                // Adding total keeps the left operand non-negative, because C# % keeps the sign of
                // the dividend. With 10 entries, index 0 with delta -1 gives (0-1+10)%10 = 9, and
                // index 9 with delta +1 gives 0.
                current = (current + delta + total) % total;
                NamedSprite cand = catalog.sprites[current];
                if (cand.associatedGameObject != null && cand.sprite != null) break;
            }
            cfg.AbilityIndices[slotIdx] = current;
            RefreshUi();
        }

        private void TogglePanel()
        {
            SetPanelOpen(!_panelOpen);
        }

        /// <summary>
        /// RefreshUi runs on open because the panel is not refreshed every frame, and labels may
        /// have gone stale while it was closed.
        /// </summary>
        private void SetPanelOpen(bool open)
        {
            _panelOpen = open;
            if (_panelRoot != null) _panelRoot.SetActive(_panelOpen);
            if (_panelOpen) RefreshUi();
        }

        private void Update()
        {
            // In an online session, every widget is hidden and the method returns before hotkeys
            // and clicks, so nothing here can be used online.
            if (BotManager.IsOnlineSession())
            {
                if (_panelOpen) SetPanelOpen(false);
                if (_lobbyToggleBtn != null && _lobbyToggleBtn.activeSelf) _lobbyToggleBtn.SetActive(false);
                if (_takeoverBanner != null && _takeoverBanner.activeSelf) _takeoverBanner.SetActive(false);
                return;
            }

            bool inLobby = BotManager.IsInLocalLobby();
            bool battleArena = SpecialRoundHelpers.IsInActiveBattleArena(out _);
            // Director mode means either the local lobby or an active battle arena. Leaving both
            // closes the panel.
            bool inDirectorMode = inLobby || battleArena;

            if (!inDirectorMode && _panelOpen) SetPanelOpen(false);

            if (_lobbyToggleBtn != null)
            {
                bool showBtn = inLobby;
                if (_lobbyToggleBtn.activeSelf != showBtn) _lobbyToggleBtn.SetActive(showBtn);
                if (showBtn && _lobbyToggleTxt != null)
                {
                    // Appends the enabled bot count when at least one bot is enabled, for example
                    // "(2)".
                    _lobbyToggleTxt.text = BotManager.EnabledBotCount > 0
                        ? "🤖 БОТЫ (" + BotManager.EnabledBotCount + ") [F4]"
                        : "🤖 БОТЫ [F4]";
                }
            }

            if (_takeoverBanner != null)
            {
                // A negative ControlledBotPlayerId is treated as "no takeover", so the banner
                // shows only while a bot is controlled in an arena. The number it shows comes from
                // the selected slot.
                bool showBanner = battleArena && BotManager.ControlledBotPlayerId >= 0;
                if (_takeoverBanner.activeSelf != showBanner) _takeoverBanner.SetActive(showBanner);
                if (showBanner && _takeoverBannerTxt != null)
                {
                    _takeoverBannerTxt.text = "🎮 УПРАВЛЕНИЕ БОТОМ #" + (BotManager.SelectedBotSlot + 1) + "  •  [F9] ВЕРНУТЬСЯ";
                }
            }

            // Keyboard.current is null when no keyboard is present, and then all hotkeys are
            // skipped.
            Keyboard kb = Keyboard.current;
            if (kb != null && inDirectorMode)
            {
                // F4 works even with Ctrl held. The battle hotkeys below are skipped while Ctrl is
                // down, or when the match has no active bots.
                bool ctrlHeld = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
                if (kb.f4Key.wasPressedThisFrame) TogglePanel();

                if (!ctrlHeld && battleArena && BotManager.GetActiveBotCountInMatch() > 0)
                {
                    if (kb.f5Key.wasPressedThisFrame)
                    {
                        BotManager.CycleSelectedBotInMatch();
                        if (_panelOpen) RefreshUi();
                    }
                    // F6, F7 and F8 cast ability slots 0, 1 and 2 of the selected bot.
                    if (kb.f6Key.wasPressedThisFrame) BotManager.OrderCastSlot(BotManager.SelectedBotSlot, 0);
                    if (kb.f7Key.wasPressedThisFrame) BotManager.OrderCastSlot(BotManager.SelectedBotSlot, 1);
                    if (kb.f8Key.wasPressedThisFrame) BotManager.OrderCastSlot(BotManager.SelectedBotSlot, 2);
                    if (kb.f9Key.wasPressedThisFrame)
                    {
                        BotManager.ToggleTakeoverForSlot(BotManager.SelectedBotSlot);
                        if (_panelOpen) RefreshUi();
                    }
                    if (kb.f10Key.wasPressedThisFrame)
                    {
                        BotManager.ToggleFreezeAllBots();
                        if (_panelOpen) RefreshUi();
                    }
                }
            }

            // Runs after the online check in every mode. Hidden buttons are filtered out inside by
            // activeInHierarchy.
            ProcessDirectClicks();
        }

        /// <summary>
        /// Re-tints every visible button each frame, using its hover colour while the pointer is
        /// over it. On a left press it runs the first hovered button's action, plays the menu click
        /// sound and returns, so entries after it keep their previous tint for that frame. A
        /// missing mouse skips everything.
        /// </summary>
        private void ProcessDirectClicks()
        {
            if (Mouse.current == null) return;
            bool pressed = Mouse.current.leftButton.wasPressedThisFrame;
            for (int i = 0; i < _clickables.Count; i++)
            {
                ClickRect c = _clickables[i];
                if (c.Rt == null || !c.Rt.gameObject.activeInHierarchy) continue;
                bool hover = AbilityUiScrollHelper.IsPointerOver(c.Rt);
                if (c.Bg != null) c.Bg.color = hover ? c.HoverCol : c.BaseCol;
                if (hover && pressed)
                {
                    // Refuses a second click if one was already handled in this frame.
                    if (_lastClickFrame == Time.frameCount) continue;
                    _lastClickFrame = Time.frameCount;
                    c.OnClick?.Invoke();
                    AudioManager audio = AudioManager.Get();
                    if (audio != null) audio.Play("menuClick");
                    return;
                }
            }
        }

        /// <summary>
        /// Rewrites every label and colour from BotManager state. The slot is clamped to 0..2 so it
        /// can safely index Configs and the three-element arrays.
        /// </summary>
        private void RefreshUi()
        {
            int slot = Mathf.Clamp(BotManager.SelectedBotSlot, 0, 2);
            var cfg = BotManager.Configs[slot];
            bool battleArena = SpecialRoundHelpers.IsInActiveBattleArena(out _);

            if (_lobbyOnlyBlock != null) _lobbyOnlyBlock.SetActive(!battleArena);
            if (_battleOnlyBlock != null) _battleOnlyBlock.SetActive(battleArena);

            if (_headerTxt != null)
            {
                _headerTxt.text = battleArena ? "🎬 РЕЖИССЁР БОТОВ [F4]" : "🤖 НАСТРОЙКА БОТОВ [F4]";
            }

            for (int t = 0; t < 3; t++)
            {
                bool selected = t == slot;
                bool enabled = BotManager.Configs[t].Enabled;
                if (_tabTxts[t] != null)
                {
                    _tabTxts[t].text = enabled ? "● БОТ " + (t + 1) : "○ БОТ " + (t + 1);
                }
                // The selected tab is blue whether or not its bot is enabled. Otherwise, enabled
                // bots are green and disabled ones grey.
                Color col = selected
                    ? new Color(0.20f, 0.48f, 0.78f, 1f)
                    : (enabled ? new Color(0.14f, 0.30f, 0.24f, 1f) : new Color(0.13f, 0.18f, 0.26f, 1f));
                UpdateClickColors(_tabBgs[t], col);
            }

            if (_enableBtnTxt != null)
            {
                _enableBtnTxt.text = cfg.Enabled ? "✅ БОТ ВКЛЮЧЕН" : "❌ БОТ ВЫКЛЮЧЕН";
            }
            UpdateClickColors(_enableBtnBg, cfg.Enabled ? new Color(0.18f, 0.48f, 0.24f, 1f) : new Color(0.45f, 0.16f, 0.18f, 1f));

            if (_teamBtnTxt != null)
            {
                _teamBtnTxt.text = cfg.SameTeamAsHuman ? "🤝 СОЮЗНИК" : "⚔ ВРАГ (FFA)";
            }

            if (_colorBtnTxt != null)
            {
                // Clamped for display only; the stored ColorIndex is not changed.
                int ci = Mathf.Clamp(cfg.ColorIndex, 0, ColorLabels.Length - 1);
                _colorBtnTxt.text = ColorLabels[ci];
            }

            if (_modeBtnTxt != null)
            {
                _modeBtnTxt.text = "Режим: " + ModeLabel(cfg.Mode);
            }
            if (_aimBtnTxt != null)
            {
                _aimBtnTxt.text = "Цель: " + AimLabel(cfg.AimMode);
            }

            NamedSpriteList catalog = BotManager.GetAbilityCatalog();
            if (catalog != null && catalog.sprites != null && catalog.sprites.Count > 0)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Also clamped for display only. With 10 catalog entries, a stored index of 12
                    // shows entry 9, while the config keeps 12.
                    int absIdx = Mathf.Clamp(cfg.AbilityIndices[i], 0, catalog.sprites.Count - 1);
                    NamedSprite ns = catalog.sprites[absIdx];
                    if (_slotIcons[i] != null) _slotIcons[i].sprite = ns.sprite;
                    if (_slotNames[i] != null) _slotNames[i].text = (i + 1) + ". " + ns.name;
                }
            }

            for (int i = 0; i < 3; i++)
            {
                bool active = cfg.SpamSlot == i;
                if (_spamTxts[i] != null)
                {
                    _spamTxts[i].text = active ? "🔁 СПАМ " + (i + 1) + ": ВКЛ" : "СПАМ " + (i + 1);
                }
                UpdateClickColors(_spamBgs[i], active ? new Color(0.62f, 0.24f, 0.12f, 1f) : new Color(0.18f, 0.24f, 0.34f, 1f));
            }

            if (_takeoverBtnTxt != null)
            {
                // This label depends on whether any bot is controlled, not on the selected slot.
                _takeoverBtnTxt.text = BotManager.ControlledBotPlayerId >= 0 ? "↩ ВЕРНУТЬСЯ [F9]" : "🎮 ПЕРЕХВАТ [F9]";
            }
            if (_freezeBtnTxt != null)
            {
                _freezeBtnTxt.text = BotManager.FreezeAllDummyToggle ? "▶ ОЖИВИТЬ [F10]" : "❄ МАНЕКЕН [F10]";
            }
        }

        /// <summary>
        /// Sets the new colour immediately and updates the matching ClickRect's base and hover
        /// colours. Without that, the next ProcessDirectClicks pass would paint the old registered
        /// colour back. Only the first entry with this Image is updated. An unregistered image just
        /// gets its colour.
        /// </summary>
        private void UpdateClickColors(Image bg, Color baseCol)
        {
            if (bg == null) return;
            bg.color = baseCol;
            for (int i = 0; i < _clickables.Count; i++)
            {
                if (_clickables[i].Bg == bg)
                {
                    _clickables[i].BaseCol = baseCol;
                    // Hover is 18% of the way to white, so a red channel of 0.2 becomes 0.2 +
                    // 0.18*0.8 = 0.344.
                    _clickables[i].HoverCol = Color.Lerp(baseCol, Color.white, 0.18f);
                    return;
                }
            }
        }

        /// <summary>
        /// Creates a centre-anchored button with a centred white bold label and registers it for
        /// hit-testing. The hover colour is 18% toward white. Returns the background and text so
        /// callers can restyle them later.
        /// </summary>
        private Tuple<Image, Text> MakeButton(Transform parent, string name, Font font, string label, int fontSize,
            Vector2 pos, Vector2 size, Color col, Action onClick)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var bg = go.AddComponent<Image>();
            bg.color = col;
            Text txt = MakeText(go.transform, "Txt", font, label, fontSize, Color.white, TextAnchor.MiddleCenter);
            RegisterClick(rt, bg, col, Color.Lerp(col, Color.white, 0.18f), onClick);
            return Tuple.Create(bg, txt);
        }

        private void RegisterClick(RectTransform rt, Image bg, Color baseCol, Color hoverCol, Action onClick)
        {
            _clickables.Add(new ClickRect { Rt = rt, Bg = bg, BaseCol = baseCol, HoverCol = hoverCol, OnClick = onClick });
        }

        /// <summary>
        /// The text fills its parent completely and is not a raycast target, so only the parent
        /// rect counts for hovering.
        /// </summary>
        private static Text MakeText(Transform parent, string name, Font font, string text, int size, Color col, TextAnchor align)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var t = go.AddComponent<Text>();
            t.font = font;
            t.text = text;
            t.fontSize = size;
            t.fontStyle = FontStyle.Bold;
            t.color = col;
            t.alignment = align;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>
        /// The default branch labels the fighter mode and any value not listed.
        /// </summary>
        private static string ModeLabel(BotBehaviorMode m)
        {
            switch (m)
            {
                case BotBehaviorMode.Dummy: return "МАНЕКЕН";
                case BotBehaviorMode.Evader: return "БЕГУН";
                case BotBehaviorMode.Mimic: return "ПОВТОРЯШКА";
                case BotBehaviorMode.MirrorMimic: return "ЗЕРКАЛО";
                default: return "БОЕЦ (AI)";
            }
        }

        /// <summary>
        /// The default branch labels the enemy target mode and any value not listed.
        /// </summary>
        private static string AimLabel(BotAimTargetMode a)
        {
            switch (a)
            {
                case BotAimTargetMode.HumanPlayer: return "В ТЕБЯ";
                case BotAimTargetMode.MouseCursor: return "КУРСОР";
                default: return "ВРАГ";
            }
        }
    }
}
