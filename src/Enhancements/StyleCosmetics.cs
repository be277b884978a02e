/*
 * Adds per-player cosmetic styling and a host network settings window to the game through Harmony
 * patches and a self-built Unity UI. The HUD colour postfix asks StyleCatalogAndConfig for a
 * player's effective colour and animates it over time. Prefixes on the level-load and hosting
 * methods call into PlayerStyleRuntime, so per-level style state and the lockstep buffer are
 * handled before the game acts. StyleAndNetUi is a lazily created, persistent overlay whose
 * buttons write local choices into StyleCatalogAndConfig, save them, broadcast the colour and
 * trail choices, and then redraw from that shared config.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BoplAnimePack.Abilities;

namespace BoplAnimePack.Enhancements
{
    // ── STYLE PATCHES ----------------------------------------------------

    [HarmonyPatch(typeof(BattleHudTracker), "GetPlayerDisplayColor")]
    internal static class Patch_Style_DisplayColor
    {
        /// <summary>
        /// Runs after the game has picked a player's HUD colour. It changes that colour only for a
        /// known player whose effective colour definition exists and is not Flat. An unknown id, a
        /// missing PlayerHandler, or a null or flat colour keeps the game's own result.
        /// </summary>
        private static void Postfix(int playerId, ref Color __result)
        {
            // The null-conditional call covers a missing PlayerHandler, and the following check
            // covers an unknown player id; either case returns before any style lookup.
            Player p = PlayerHandler.Get()?.GetPlayer(playerId);
            if (p == null) return;

            SlimeColorDef color;
            TrailStyleId trail;
            // The trail output is required by the call's signature but is not used here.
            StyleCatalogAndConfig.GetEffectiveStyleForPlayer(p, out color, out trail);

            if (color != null && color.Kind != ColorVisualKind.Flat)
            {
                // Passing Time.time makes non-flat colours such as neon or gradient kinds change
                // on every HUD query.
                __result = color.Evaluate(Time.time);
            }
        }
    }

    [HarmonyPatch(typeof(Updater), "PreLevelLoad")]
    internal static class Patch_Style_PreLevelLoad
    {
        /// <summary>
        /// Runs before Updater.PreLevelLoad so that PlayerStyleRuntime's per-level handling happens
        /// before the game's own pre-load work.
        /// </summary>
        private static void Prefix()
        {
            PlayerStyleRuntime.OnPreLevelLoad();
        }
    }

    // ── LOCKSTEP BUFFER PATCHES ------------------------------------------

    [HarmonyPatch(typeof(SteamManager))]
    internal static class Patch_Network_LockstepBuffer
    {
        /// <summary>
        /// Each of the three hosting entry points gets the same prefix, so the configured lockstep
        /// buffer is applied to the SteamManager before a game is hosted, before the next hosted
        /// level, and before a hosted game starts.
        /// </summary>
        [HarmonyPatch("HostGame")]
        [HarmonyPrefix]
        private static void PreHostGame(SteamManager __instance)
        {
            PlayerStyleRuntime.ApplyLockstepBuffer(__instance);
        }

        [HarmonyPatch("HostNextLevel")]
        [HarmonyPrefix]
        private static void PreHostNextLevel(SteamManager __instance)
        {
            PlayerStyleRuntime.ApplyLockstepBuffer(__instance);
        }

        [HarmonyPatch("StartHostedGame")]
        [HarmonyPrefix]
        private static void PreStartHosted(SteamManager __instance)
        {
            PlayerStyleRuntime.ApplyLockstepBuffer(__instance);
        }
    }

    // ── LOBBY CONFIGURATION & NETWORK OPTIMIZATION MODAL -----------------

    public sealed class StyleAndNetUi : MonoBehaviour
    {
        /// <summary>
        /// Single shared instance; EnsureInstance creates it and IsOpen reads it.
        /// </summary>
        private static StyleAndNetUi _instance;

        /// <summary>
        /// Reports false rather than throwing when no instance or modal has been built yet.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._modalRoot != null && _instance._modalRoot.activeSelf;

        /// <summary>
        /// Returns the existing window if its GameObject is still alive, which relies on Unity's
        /// overloaded null check for destroyed objects. Otherwise it builds a new hidden root that
        /// survives scene loads and runs BuildUi exactly once for it.
        /// </summary>
        public static StyleAndNetUi EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null) return _instance;
            GameObject uiRoot = new GameObject("BoplAnimePack_StyleAndNetUi");
            uiRoot.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(uiRoot);
            _instance = uiRoot.AddComponent<StyleAndNetUi>();
            _instance.BuildUi();
            return _instance;
        }

        private GameObject _lobbyBtnRoot;
        private GameObject _modalRoot;

        private UnityEngine.UI.Image _previewGlow;
        private UnityEngine.UI.Image _previewBlob;
        private Text _previewColorName, _previewTrailName;

        private Text _lockstepValText;
        private Text _pingInfoText;
        private float _lobbyPollTimer = 0f;
        private float _pingPollTimer = 0f;
        private bool _wasInLobby = false;

        /// <summary>
        /// Initial capacities only; the real counts come from the catalog arrays in BuildUi.
        /// </summary>
        private readonly List<ColorBtnUi> _colorBtns = new List<ColorBtnUi>(18);
        private readonly List<TrailBtnUi> _trailBtns = new List<TrailBtnUi>(8);

        private BoplPillButton _gcOptBtn;
        private Text _gcOptText;

        /// <summary>
        /// Keeps each colour button with its definition so RefreshUi can mark the one matching the
        /// local colour id.
        /// </summary>
        private sealed class ColorBtnUi
        {
            public SlimeColorDef Def;
            public UnityEngine.UI.Image Swatch;
            public BoplPillButton Btn;
        }

        /// <summary>
        /// Label is the button's own text component returned by CreateBoplButton, so RefreshUi can
        /// rewrite it to show lock state and unlock hints.
        /// </summary>
        private sealed class TrailBtnUi
        {
            public TrailDef Def;
            public BoplPillButton Btn;
            public Text Label;
            public UnityEngine.UI.Image Dot;
        }

        /// <summary>
        /// Builds the whole hierarchy once: an overlay canvas, a lobby button root and a modal with
        /// colour, preview, trail and network cards. Both roots end up inactive.
        /// </summary>
        private void BuildUi()
        {
            Canvas c = gameObject.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws this overlay above lower-ordered screen-space canvases.
            c.sortingOrder = 519;
            CanvasScaler s = gameObject.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920f, 1080f);
            // With a match value of 1 the scale follows screen height only, against the 1920x1080
            // reference.
            s.matchWidthOrHeight = 1.0f;
            gameObject.AddComponent<GraphicRaycaster>();

            Font sharedFont = ModUiStyle.GetFont();

            _lobbyBtnRoot = new GameObject("Style_LobbyBtnRoot");
            _lobbyBtnRoot.transform.SetParent(transform, false);
            RectTransform brt = _lobbyBtnRoot.AddComponent<RectTransform>();
            brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one;
            brt.offsetMin = Vector2.zero; brt.offsetMax = Vector2.zero;

            ModUiStyle.CreateBoplButton(_lobbyBtnRoot.transform, "BtnStyleNetLobby", "СТИЛЬ И СЕТЬ",
                new Vector2(-36f, -258f), new Vector2(256f, 48f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f),
                19, () => ToggleModal(), out _, ModUiStyle.BoplBlueLight, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white, true, 3.5f);
            // The lobby button is built hidden; nothing in BuildUi shows it.
            _lobbyBtnRoot.SetActive(false);

            _modalRoot = new GameObject("Style_ConfigModal");
            _modalRoot.transform.SetParent(transform, false);
            RectTransform mrt = _modalRoot.AddComponent<RectTransform>();
            mrt.anchorMin = Vector2.zero; mrt.anchorMax = Vector2.one;
            mrt.offsetMin = Vector2.zero; mrt.offsetMax = Vector2.zero;

            Image dimmer = _modalRoot.AddComponent<Image>();
            // The semi-transparent dimmer covers the full screen behind the window, and as a
            // raycast target it takes clicks outside the window.
            dimmer.color = new Color(0.05f, 0.11f, 0.2f, 0.58f);

            RectTransform winRoot; ModUiStyle.CreateRoundedBox(_modalRoot.transform, "Style_Window", Vector2.zero, new Vector2(1260f, 790f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), ModUiStyle.BoplSkyBg, ModUiStyle.BoplNavy, 4.5f, false, out winRoot);
            ModUiStyle.CreateText(winRoot, "Title", "СТИЛЬ БУБЛА, ШЛЕЙФЫ И СЕТЬ", sharedFont, 26, FontStyle.Bold, ModUiStyle.BoplNavy, TextAnchor.MiddleLeft, new Vector2(26f, -30f), new Vector2(760f, 36f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            ModUiStyle.CreateBoplButton(winRoot, "BtnCloseStyle", "✕", new Vector2(-16f, -12f), new Vector2(48f, 44f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), 22, () => CloseModal(), out _, ModUiStyle.BoplRed, new Color(1f, 0.42f, 0.44f, 1f), Color.white, Color.white, true, 3.0f);

            // CARD 1: COSMETICS COLORS
            RectTransform colorsCard; ModUiStyle.CreateRoundedBox(winRoot, "CardColors", new Vector2(22f, -72f), new Vector2(674f, 520f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), ModUiStyle.BoplCardBg, ModUiStyle.BoplNavy, 3f, false, out colorsCard);
            ModUiStyle.CreateText(colorsCard, "ColHdr", "ЦВЕТ БУБЛА (чистые • неоновые • градиенты)", sharedFont, 17, FontStyle.Bold, new Color(0.18f, 0.36f, 0.56f, 1.0f), TextAnchor.MiddleLeft, new Vector2(18f, -22f), new Vector2(600f, 26f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));

            Sprite blobSprite = GetPreviewBlobSprite();
            // Colour buttons form a 3-column grid. For example, i = 4 gives col 1 and row 1, so x
            // = 16 + 214 = 230 and y = -52 - 74 = -126.
            for (int i = 0; i < StyleCatalogAndConfig.Colors.Length; i++)
            {
                SlimeColorDef def = StyleCatalogAndConfig.Colors[i];
                int col = i % 3; int row = i / 3;
                float x = 16f + col * 214f; float y = -52f - row * 74f;
                // The leading spaces in the label leave room for the swatch drawn at x 24 on the
                // button's left edge. The click handler captures def, which is declared inside the
                // loop body, so each button keeps its own definition.
                BoplPillButton pb = ModUiStyle.CreateBoplButton(colorsCard, "Col_" + def.Id, "     " + def.Name,
                    new Vector2(x, y), new Vector2(202f, 62f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 15,
                    () => { StyleCatalogAndConfig.LocalColorId = def.Id; StyleCatalogAndConfig.Save(); StyleCatalogAndConfig.BroadcastLocalStyle(); RefreshUi(); },
                    out _, ModUiStyle.BoplBlueLight, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white, true, 2.5f);

                GameObject swHolder = new GameObject("Swatch");
                swHolder.transform.SetParent(pb.transform, false);
                RectTransform swrt = swHolder.AddComponent<RectTransform>();
                swrt.anchorMin = new Vector2(0f, 0.5f); swrt.anchorMax = new Vector2(0f, 0.5f);
                swrt.anchoredPosition = new Vector2(24f, 0f); swrt.sizeDelta = new Vector2(28f, 28f);
                UnityEngine.UI.Image sw = swHolder.AddComponent<UnityEngine.UI.Image>();
                sw.sprite = blobSprite;
                sw.color = def.Primary;
                // Decorative children turn off raycastTarget so clicks go to the button
                // underneath.
                sw.raycastTarget = false;

                _colorBtns.Add(new ColorBtnUi { Def = def, Swatch = sw, Btn = pb });
            }

            // CARD 2: PREVIEW BLOB
            RectTransform previewCard; ModUiStyle.CreateRoundedBox(winRoot, "CardPreview", new Vector2(712f, -72f), new Vector2(514f, 138f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), ModUiStyle.BoplCardBg, ModUiStyle.BoplNavy, 3f, false, out previewCard);
            
            GameObject glowObj = new GameObject("PrevGlow");
            glowObj.transform.SetParent(previewCard.transform, false);
            RectTransform glrt = glowObj.AddComponent<RectTransform>();
            glrt.anchorMin = new Vector2(0f, 0.5f); glrt.anchorMax = new Vector2(0f, 0.5f);
            glrt.anchoredPosition = new Vector2(74f, 0f); glrt.sizeDelta = new Vector2(114f, 114f);
            _previewGlow = glowObj.AddComponent<UnityEngine.UI.Image>();
            _previewGlow.sprite = VfxHelper.GetCircleSprite();
            _previewGlow.raycastTarget = false;

            GameObject prevBlobObj = new GameObject("PrevBlob");
            prevBlobObj.transform.SetParent(previewCard.transform, false);
            RectTransform pbrt = prevBlobObj.AddComponent<RectTransform>();
            pbrt.anchorMin = new Vector2(0f, 0.5f); pbrt.anchorMax = new Vector2(0f, 0.5f);
            pbrt.anchoredPosition = new Vector2(74f, 0f); pbrt.sizeDelta = new Vector2(76f, 76f);
            _previewBlob = prevBlobObj.AddComponent<UnityEngine.UI.Image>();
            _previewBlob.sprite = blobSprite;
            _previewBlob.raycastTarget = false;

            // Runs for e = -1 and e = 1 only, placing two eyes at x -13 and +13 on the preview
            // blob, each with a pupil nudged right and down.
            for (int e = -1; e <= 1; e += 2)
            {
                GameObject eyew = new GameObject("Eye");
                eyew.transform.SetParent(prevBlobObj.transform, false);
                RectTransform ert = eyew.AddComponent<RectTransform>();
                ert.anchorMin = new Vector2(0.5f, 0.5f); ert.anchorMax = new Vector2(0.5f, 0.5f);
                ert.anchoredPosition = new Vector2(e * 13f, 8f); ert.sizeDelta = new Vector2(14f, 18f);
                UnityEngine.UI.Image ew = eyew.AddComponent<UnityEngine.UI.Image>();
                ew.sprite = blobSprite; ew.color = Color.white;
                ew.raycastTarget = false;

                GameObject pw = new GameObject("Pupil");
                pw.transform.SetParent(eyew.transform, false);
                RectTransform prt = pw.AddComponent<RectTransform>();
                prt.anchorMin = new Vector2(0.5f, 0.5f); prt.anchorMax = new Vector2(0.5f, 0.5f);
                prt.anchoredPosition = new Vector2(2f, -1f); prt.sizeDelta = new Vector2(7f, 9f);
                UnityEngine.UI.Image pp = pw.AddComponent<UnityEngine.UI.Image>();
                pp.sprite = blobSprite; pp.color = ModUiStyle.BoplNavy;
                pp.raycastTarget = false;
            }

            _previewColorName = ModUiStyle.CreateText(previewCard, "PCol", "Цвет: Ванильный", sharedFont, 20, FontStyle.Bold, ModUiStyle.BoplNavy, TextAnchor.MiddleLeft, new Vector2(144f, -40f), new Vector2(350f, 30f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            _previewTrailName = ModUiStyle.CreateText(previewCard, "PTrl", "Шлейф: Без шлейфа", sharedFont, 16, FontStyle.Bold, new Color(0.18f, 0.36f, 0.56f, 1.0f), TextAnchor.MiddleLeft, new Vector2(144f, -74f), new Vector2(350f, 26f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            ModUiStyle.CreateText(previewCard, "PSync", "Видно всем друзьям с модом в лобби", sharedFont, 13, FontStyle.Bold, new Color(0.16f, 0.54f, 0.28f, 1.0f), TextAnchor.MiddleLeft, new Vector2(144f, -104f), new Vector2(350f, 20f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));

            // CARD 3: TRAILS
            RectTransform trailsCard; ModUiStyle.CreateRoundedBox(winRoot, "CardTrails", new Vector2(712f, -226f), new Vector2(514f, 366f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), ModUiStyle.BoplCardBg, ModUiStyle.BoplNavy, 3f, false, out trailsCard);
            ModUiStyle.CreateText(trailsCard, "TrlHdr", "КОСМЕТИЧЕСКИЕ ШЛЕЙФЫ (за редкие ачивки)", sharedFont, 16, FontStyle.Bold, new Color(0.18f, 0.36f, 0.56f, 1.0f), TextAnchor.MiddleLeft, new Vector2(18f, -22f), new Vector2(476f, 24f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));

            // Trail buttons use a 2-column grid. For example, i = 3 gives col 1 and row 1, so x =
            // 16 + 242 = 258 and y = -50 - 76 = -126.
            for (int i = 0; i < StyleCatalogAndConfig.Trails.Length; i++)
            {
                TrailDef def = StyleCatalogAndConfig.Trails[i];
                int col = i % 2; int row = i / 2;
                float x = 16f + col * 242f; float y = -50f - row * 76f;
                Text lab;
                // Clicking a locked trail does nothing. An unlocked trail is stored, saved,
                // broadcast and redrawn, like the colour buttons.
                BoplPillButton pb = ModUiStyle.CreateBoplButton(trailsCard, "Trl_" + def.Id.ToString(), def.Name,
                    new Vector2(x, y), new Vector2(232f, 66f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 14,
                    () => { if (!StyleCatalogAndConfig.IsTrailUnlocked(def.Id)) return; StyleCatalogAndConfig.LocalTrail = def.Id; StyleCatalogAndConfig.Save(); StyleCatalogAndConfig.BroadcastLocalStyle(); RefreshUi(); },
                    out lab, ModUiStyle.BoplBlueLight, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white, true, 2.5f);

                GameObject dotHolder = new GameObject("TDot");
                dotHolder.transform.SetParent(pb.transform, false);
                RectTransform dotRt = dotHolder.AddComponent<RectTransform>();
                dotRt.anchorMin = new Vector2(0f, 0.5f); dotRt.anchorMax = new Vector2(0f, 0.5f);
                dotRt.anchoredPosition = new Vector2(18f, 0f); dotRt.sizeDelta = new Vector2(18f, 18f);
                UnityEngine.UI.Image dotImg = dotHolder.AddComponent<UnityEngine.UI.Image>();
                // The dot starts in the trail's preview colour; RefreshUi greys it while the trail
                // is locked.
                dotImg.sprite = blobSprite; dotImg.color = def.PreviewColor; dotImg.raycastTarget = false;

                _trailBtns.Add(new TrailBtnUi { Def = def, Btn = pb, Label = lab, Dot = dotImg });
            }

            // CARD 4: NETWORK LOCKSTEP BUFFER & PING
            RectTransform netCard; ModUiStyle.CreateRoundedBox(winRoot, "CardNetwork", new Vector2(22f, -608f), new Vector2(1204f, 146f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), ModUiStyle.BoplCardBg, ModUiStyle.BoplNavy, 3f, false, out netCard);
            ModUiStyle.CreateText(netCard, "NetHdr", "СГЛАЖИВАНИЕ ФРИЗОВ ОТ ПИНГА (LOCKSTEP-БУФЕР ХОСТА)", sharedFont, 16, FontStyle.Bold, new Color(0.18f, 0.36f, 0.56f, 1.0f), TextAnchor.MiddleLeft, new Vector2(18f, -22f), new Vector2(680f, 24f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            _pingInfoText = ModUiStyle.CreateText(netCard, "PingInfo", "Макс. пинг в лобби: 0 мс", sharedFont, 15, FontStyle.Bold, new Color(0.14f, 0.54f, 0.26f, 1.0f), TextAnchor.MiddleRight, new Vector2(-18f, -22f), new Vector2(460f, 24f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0.5f));

            ModUiStyle.CreateBoplButton(netCard, "BtnLockstep", "БУФЕР КАДРОВ: АВТО",
                new Vector2(18f, -46f), new Vector2(360f, 46f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 16,
                () => {
                    // Steps the host buffer mode through NextLockstepMode and saves it. If a
                    // SteamManager exists, the mode is applied right away instead of waiting for
                    // the next hosting prefix.
                    StyleCatalogAndConfig.HostLockstepBufferMode = StyleCatalogAndConfig.NextLockstepMode(StyleCatalogAndConfig.HostLockstepBufferMode);
                    StyleCatalogAndConfig.Save();
                    if (SteamManager.instance != null) PlayerStyleRuntime.ApplyLockstepBuffer(SteamManager.instance);
                    RefreshUi();
                },
                out _lockstepValText, ModUiStyle.BoplBlue, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white, true, 2.5f);

            _gcOptBtn = ModUiStyle.CreateBoplButton(netCard, "BtnGcOpt", "ОЧИСТКА ПАМЯТИ НА ЗАГРУЗКЕ: ВКЛ",
                new Vector2(394f, -46f), new Vector2(360f, 46f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 15,
                () => {
                    // Toggles the load-time memory cleanup flag and saves it; the button text and
                    // selection are updated through RefreshUi.
                    StyleCatalogAndConfig.OptimizeGcOnLoad = !StyleCatalogAndConfig.OptimizeGcOnLoad;
                    StyleCatalogAndConfig.Save();
                    RefreshUi();
                },
                out _gcOptText, ModUiStyle.BoplBlueLight, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white, true, 2.5f);

            ModUiStyle.CreateText(netCard, "NetNote", "Физический пинг друга снизить нельзя, но увеличение буфера на 4–6 кадров убирает рваные фризы при скачках его сети • Хоткей окна: [F6]", sharedFont, 13, FontStyle.Bold, new Color(0.22f, 0.36f, 0.54f, 1.0f), TextAnchor.MiddleLeft, new Vector2(18f, 14f), new Vector2(1160f, 24f), new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(0f, 0f));

            // The modal is deactivated only after all children are created, so it starts closed
            // until ToggleModal opens it.
            _modalRoot.SetActive(false);
        }

        /// <summary>
        /// Refreshes only on opening so the labels reflect config that may have changed while the
        /// window was closed.
        /// </summary>
        private void ToggleModal()
        {
            if (_modalRoot == null) return;
            bool nextActive = !_modalRoot.activeSelf;
            _modalRoot.SetActive(nextActive);
            if (nextActive) RefreshUi();
        }

        private void CloseModal()
        {
            if (_modalRoot != null) _modalRoot.SetActive(false);
        }

        /// <summary>
        /// Rebuilds every dynamic label and selection state from StyleCatalogAndConfig. curColor
        /// and curTrail are dereferenced directly, so FindColor and FindTrail must return a
        /// definition for whatever ids are stored.
        /// </summary>
        private void RefreshUi()
        {
            SlimeColorDef curColor = StyleCatalogAndConfig.FindColor(StyleCatalogAndConfig.LocalColorId);
            TrailDef curTrail = StyleCatalogAndConfig.FindTrail(StyleCatalogAndConfig.LocalTrail);

            if (_previewColorName != null) _previewColorName.text = "Цвет: " + curColor.Name;
            if (_previewTrailName != null) _previewTrailName.text = "Шлейф: " + curTrail.Name;

            for (int i = 0; i < _colorBtns.Count; i++)
            {
                // Colour ids are compared ordinal and case-insensitively, so a stored id differing
                // only in case still highlights its button.
                bool selected = string.Equals(_colorBtns[i].Def.Id, curColor.Id, StringComparison.OrdinalIgnoreCase);
                _colorBtns[i].Btn.SetSelected(selected);
            }

            for (int i = 0; i < _trailBtns.Count; i++)
            {
                TrailBtnUi tb = _trailBtns[i];
                bool unlocked = StyleCatalogAndConfig.IsTrailUnlocked(tb.Def.Id);
                // A trail counts as selected only if it is also unlocked, so a stored but locked
                // trail leaves every trail button unselected.
                bool selected = unlocked && tb.Def.Id == StyleCatalogAndConfig.LocalTrail;
                tb.Btn.SetSelected(selected);
                tb.Dot.color = unlocked ? tb.Def.PreviewColor : new Color(0.45f, 0.48f, 0.55f, 0.65f);
                // Locked trails get a lock mark and the unlock hint on a second line. The smaller
                // 12-point size below lets both lines fit in the button.
                tb.Label.text = unlocked ? ("   " + tb.Def.Name) : ("   🔒 " + tb.Def.Name + "\n   " + tb.Def.UnlockHint);
                tb.Label.fontSize = unlocked ? 15 : 12;
            }

            if (_lockstepValText != null) _lockstepValText.text = "БУФЕР: " + StyleCatalogAndConfig.LockstepModeLabel(StyleCatalogAndConfig.HostLockstepBufferMode);
            if (_gcOptText != null) _gcOptText.text = StyleCatalogAndConfig.OptimizeGcOnLoad ? "ОЧИСТКА ПАМЯТИ НА ЗАГРУЗКЕ: ВКЛ" : "ОЧИСТКА ПАМЯТИ НА ЗАГРУЗКЕ: ВЫКЛ";
            _gcOptBtn?.SetSelected(StyleCatalogAndConfig.OptimizeGcOnLoad);

            UpdatePingText();
        }

        /// <summary>
        /// A maximum peer ping of 0 or less switches to the local wording. The colour is green
        /// below 75 ms, orange from 75 to 139 ms, and red from 140 ms; for example, 120 ms shows
        /// orange.
        /// </summary>
        private void UpdatePingText()
        {
            if (_pingInfoText == null) return;
            int maxPeerPing = PlayerStyleRuntime.ComputeMaxPeerPingMs();
            int activeBuf = PlayerStyleRuntime.LastAppliedLockstepBuffer;
            _pingInfoText.text = maxPeerPing > 0
                ? $"Макс. пинг в лобби: {maxPeerPing} мс  •  Активный буфер: {activeBuf}к"
                : $"Локально / пинг 0 мс  •  Буфер: {activeBuf}к";
            _pingInfoText.color = maxPeerPing < 75 ? new Color(0.14f, 0.54f, 0.26f, 1.0f) : (maxPeerPing < 140 ? new Color(0.84f, 0.44f, 0.04f, 1.0f) : ModUiStyle.BoplRed);
        }

        /// <summary>
        /// Each frame, deactivates the lobby button root if it is active and closes the modal
        /// whenever IsOpen reports it open.
        /// </summary>
        private void Update()
        {
            if (_lobbyBtnRoot != null && _lobbyBtnRoot.activeSelf)
            {
                _lobbyBtnRoot.SetActive(false);
            }

            if (IsOpen)
            {
                CloseModal();
            }
        }

        private static Sprite _previewBlobSprite;
        /// <summary>
        /// Lazily creates one shared 64x64 disc sprite and caches it statically; the swatches,
        /// preview body, eyes, pupils and trail dots all use it. The white interior lets each
        /// Image's color tint it.
        /// </summary>
        private static Sprite GetPreviewBlobSprite()
        {
            if (_previewBlobSprite != null) return _previewBlobSprite;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            // A centre of 31.5 puts the disc midway between pixels 31 and 32, so edge pixels 0 and
            // 63 both get a normalised offset of exactly 1.
            float center = 31.5f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Normalised distance above 0.96 is transparent, 0.82 to 0.96 is a dark
                    // outline ring, and the rest is white. For example, pixel (31, 5) gives a
                    // distance of about 0.84, which falls in the ring.
                    if (dist > 0.96f) tex.SetPixel(x, y, Color.clear);
                    else if (dist > 0.82f) tex.SetPixel(x, y, new Color(0.11f, 0.17f, 0.28f, 1.0f));
                    else tex.SetPixel(x, y, Color.white);
                }
            }
            tex.hideFlags = HideFlags.HideAndDontSave;
            // Apply uploads the SetPixel changes to the GPU; without it the sprite would not show
            // the drawn disc.
            tex.Apply();
            // 64 pixels per unit makes the full texture one world unit across, pivoted at its
            // centre.
            _previewBlobSprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            _previewBlobSprite.hideFlags = HideFlags.HideAndDontSave;
            return _previewBlobSprite;
        }
    }
}
