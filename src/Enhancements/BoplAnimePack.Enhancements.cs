/*
 * Lets the back, forward and middle mouse buttons trigger ability slots or jump, and provides an
 * overlay window for the mod's audio mixer and these mouse binds. A Harmony postfix on
 * InputUpdater.Update runs after the game has filled in that frame's input profile. For
 * keyboard-and-mouse players it reads the mouse and writes the bound actions into the profile's
 * private flags through reflection. EnhancementsUi is a persistent overlay canvas: a lobby button
 * appears while a "LobbyButtons" object is active, and the modal changes EnhancementsConfig
 * values, saves them and redraws. Other postfixes on SteamManager.Awake and on AudioManager's
 * Awake and OnEnteredMenus start several mod subsystems.
 */
using HarmonyLib;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using BoplAnimePack.Abilities;
using BoplAnimePack.SpecialRounds;

namespace BoplAnimePack.Enhancements;

/// <summary>
/// Postfix on InputUpdater.Update that merges mouse-button binds into the input profile the game
/// has just computed for that updater.
/// </summary>
[HarmonyPatch(typeof(InputUpdater), "Update")]
internal static class Patch_Enhancements_MouseBinds
{
    /// <summary>
    /// Looked up once when the class is initialised. If either field is missing the handle is null
    /// and Postfix returns without doing anything.
    /// </summary>
    private static readonly FieldInfo ProfileField = AccessTools.Field(typeof(InputUpdater), "inputProfile");
    private static readonly FieldInfo LinkedPlayerField = AccessTools.Field(typeof(InputUpdater), "linkedPlayer");
    
    /// <summary>
    /// Held state from the previous frame for each InputUpdater, keyed by its instance ID. Each
    /// array is indexed by MouseBindAction value, and only indices 1 to 4 are ever read or written.
    /// Entries are never removed.
    /// </summary>
    private static readonly Dictionary<int, bool[]> PrevActionHeld = new Dictionary<int, bool[]>();
    
    /// <summary>
    /// The flag is set before the lookups and ignores the type passed later, so the field handles
    /// always come from the first profile type seen.
    /// </summary>
    private static bool _fieldsResolved;
    private static FieldInfo _ab1Field, _ab2Field, _ab3Field, _jumpField, _jumpThisFrameField;

    /// <summary>
    /// Caches the profile's ability and jump flag fields by name. A name that doesn't exist leaves
    /// its handle null, and SetActionState then skips that action.
    /// </summary>
    private static void ResolveProfileFields(Type profType)
    {
        if (_fieldsResolved || profType == null) return;
        _fieldsResolved = true;
        _ab1Field = AccessTools.Field(profType, "firstAbilityButton_IS_DOWN");
        _ab2Field = AccessTools.Field(profType, "secondAbilityButton_IS_DOWN");
        _ab3Field = AccessTools.Field(profType, "thirdAbilityButton_IS_DOWN");
        _jumpField = AccessTools.Field(profType, "jumpButton_IS_DOWN");
        _jumpThisFrameField = AccessTools.Field(profType, "jumpButton_DOWN_THIS_FRAME");
    }

    static void Postfix(InputUpdater __instance)
    {
        if (__instance == null || Mouse.current == null || ProfileField == null || LinkedPlayerField == null) return;
        // With all three buttons unbound there is nothing to merge, so the profile is left
        // entirely to the game.
        if (EnhancementsConfig.Mouse4Bind == MouseBindAction.None && EnhancementsConfig.Mouse5Bind == MouseBindAction.None && EnhancementsConfig.Mouse3Bind == MouseBindAction.None) return;

        Player linkedPlayer = LinkedPlayerField.GetValue(__instance) as Player;
        if (linkedPlayer == null || !linkedPlayer.UsesKeyboardAndMouse) return;
        // Players that aren't local are handled only when DimensionIsolation reports them as
        // reliably local.
        if (!linkedPlayer.IsLocalPlayer && !DimensionIsolation.IsPlayerLocalReliable(linkedPlayer.Id)) return;

        // While any mod window is open, every button counts as released. An action that was held
        // therefore gets one release write instead of staying stuck down.
        bool uiGuard = EnhancementsUi.IsOpen || SpecialRoundConfigUi.IsOpen || VoteSkipAndRecapHost.IsRecapOpen;
        
        bool btn4Raw = !uiGuard && Mouse.current.backButton != null && Mouse.current.backButton.isPressed;
        bool btn5Raw = !uiGuard && Mouse.current.forwardButton != null && Mouse.current.forwardButton.isPressed;
        bool btn3Raw = !uiGuard && Mouse.current.middleButton != null && Mouse.current.middleButton.isPressed;

        int instId = __instance.GetInstanceID();
        // Created on first sight of an updater. All entries start false, so the first press counts
        // as a fresh press.
        if (!PrevActionHeld.TryGetValue(instId, out var prevState))
        {
            prevState = new bool[5];
            PrevActionHeld[instId] = prevState;
        }

        // If the profile is a struct, GetValue returns a boxed copy. The writes below change only
        // that copy until it is stored back at the end.
        object profBox = ProfileField.GetValue(__instance);
        if (profBox == null) return;
        ResolveProfileFields(profBox.GetType());

        bool changedAny = false;

        // Several buttons may share one action and are ORed. For example, if Mouse4 and Mouse5 are
        // both bound to Jump, pressing either one holds Jump.
        for (int i = 1; i <= 4; i++)
        {
            MouseBindAction act = (MouseBindAction)i;
            bool currActionDown = (btn4Raw && EnhancementsConfig.Mouse4Bind == act) 
                               || (btn5Raw && EnhancementsConfig.Mouse5Bind == act) 
                               || (btn3Raw && EnhancementsConfig.Mouse3Bind == act);

            bool wasDown = prevState[i];

            // While the button is held, the flag is forced true every frame. The just-pressed
            // signal is sent only on the first frame, when the previous state was false.
            if (currActionDown)
            {
                SetActionState(profBox, act, true, justPressed: !wasDown);
                changedAny = true;
            }
            else if (wasDown)
            {
                // Cleared only on the frame the mouse releases the action. When the mouse isn't
                // involved, the game's own keyboard value is left untouched.
                SetActionState(profBox, act, false, false);
                changedAny = true;
            }

            // Stores what the mouse alone is doing, not the profile's final value. Release
            // detection therefore ignores keyboard input.
            prevState[i] = currActionDown;
        }

        // A reference-type profile was changed in place. A struct profile has to be written back,
        // or the edits to the boxed copy would be lost.
        if (changedAny && profBox.GetType().IsValueType)
        {
            ProfileField.SetValue(__instance, profBox);
        }
    }

    /// <summary>
    /// Writes one action's held flag into the profile. For Jump it also sets the down-this-frame
    /// flag on a fresh press. That flag is only ever set to true here and is never cleared.
    /// </summary>
    private static void SetActionState(object prof, MouseBindAction act, bool isDown, bool justPressed)
    {
        switch (act)
        {
            case MouseBindAction.Slot1:
                _ab1Field?.SetValue(prof, isDown);
                break;
            case MouseBindAction.Slot2:
                _ab2Field?.SetValue(prof, isDown);
                break;
            case MouseBindAction.Slot3:
                _ab3Field?.SetValue(prof, isDown);
                break;
            case MouseBindAction.Jump:
                _jumpField?.SetValue(prof, isDown);
                if (justPressed && _jumpThisFrameField != null)
                    _jumpThisFrameField.SetValue(prof, true);
                break;
        }
    }
}

/// <summary>
/// Makes sure the mod config is loaded once SteamManager has woken.
/// </summary>
[HarmonyPatch(typeof(SteamManager), "Awake")]
internal static class Patch_Enhancements_Init
{
    static void Postfix() { EnhancementsConfig.EnsureInitialized(); }
}

/// <summary>
/// Singleton overlay holding the lobby "mod options" button and the sound/mouse modal. Its Update
/// polls for the lobby, keeps the music volume in sync, and handles the F7 and Escape keys.
/// </summary>
public sealed class EnhancementsUi : MonoBehaviour
{
    private static EnhancementsUi _instance;
    /// <summary>
    /// True only while the modal exists and is shown. The mouse-bind patch reads this to ignore the
    /// mouse while the window is open.
    /// </summary>
    public static bool IsOpen => _instance != null && _instance._modalRoot != null && _instance._modalRoot.activeSelf;

    private GameObject _lobbyBtnRoot;
    private GameObject _modalRoot;

    private MixerRowUi _sfxRow, _musicRow, _uiRow;
    private Text _m4Text, _m5Text, _m3Text;
    
    /// <summary>
    /// Countdown timers driven by Update. _wasInLobby lets the lobby poll act only when the lobby
    /// state changes.
    /// </summary>
    private float _lobbyPollTimer;
    private float _musicSyncTimer;
    private float _musicPreviewStopTimer;
    private bool _wasInLobby;

    /// <summary>
    /// Returns the live instance or builds a new one. HideAndDontSave together with
    /// DontDestroyOnLoad keeps the object across scene loads, so BuildUi runs only when no instance
    /// exists.
    /// </summary>
    public static EnhancementsUi EnsureInstance()
    {
        if (_instance != null && _instance.gameObject != null) return _instance;
        GameObject go = new GameObject("BoplAnimePack_EnhancementsUi");
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<EnhancementsUi>();
        _instance.BuildUi();
        return _instance;
    }

    private void BuildUi()
    {
        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 518;
        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // A value of 1 makes scaling follow screen height against the 1080 reference, so a
        // 1440-pixel-high screen scales the UI by about 1.33.
        scaler.matchWidthOrHeight = 1f;
        gameObject.AddComponent<GraphicRaycaster>();
        Font font = ModUiStyle.GetFont();

        _lobbyBtnRoot = new GameObject("Enh_LobbyBtnRoot");
        _lobbyBtnRoot.transform.SetParent(transform, false);
        RectTransform lobbyAnchorRt = _lobbyBtnRoot.AddComponent<RectTransform>();
        lobbyAnchorRt.anchorMin = Vector2.zero; lobbyAnchorRt.anchorMax = Vector2.one;
        lobbyAnchorRt.offsetMin = Vector2.zero; lobbyAnchorRt.offsetMax = Vector2.zero;

        // Anchored and pivoted at the top-right corner, 36 units in from the right edge and 142
        // down. Clicking it toggles the modal.
        ModUiStyle.CreateBoplButton(
            _lobbyBtnRoot.transform, "BtnEnhancementsLobby", 
            "ОПЦИИ МОДА", 
            new Vector2(-36f, -142f), 
            new Vector2(256f, 48f), 
            new Vector2(1f, 1f), 
            new Vector2(1f, 1f), 
            new Vector2(1f, 1f), 
            19, 
            new Action(ToggleModal), 
            out _,
            ModUiStyle.BoplBlue, 
            ModUiStyle.BoplOrange, 
            ModUiStyle.BoplNavy, 
            Color.white,
            true, 
            3.5f
        );
        // Hidden until the lobby poll in Update detects the lobby.
        _lobbyBtnRoot.SetActive(false);

        _modalRoot = new GameObject("Enh_ConfigModal");
        _modalRoot.transform.SetParent(transform, false);
        RectTransform modalRt = _modalRoot.AddComponent<RectTransform>();
        modalRt.anchorMin = Vector2.zero; modalRt.anchorMax = Vector2.one;
        modalRt.offsetMin = Vector2.zero; modalRt.offsetMax = Vector2.zero;
        // A translucent full-screen backdrop behind the centred window.
        _modalRoot.AddComponent<Image>().color = new Color(0.05f, 0.11f, 0.20f, 0.58f);

        RectTransform windowRt; 
        ModUiStyle.CreateRoundedBox(
            _modalRoot.transform, 
            "Enh_Window", 
            Vector2.zero, 
            new Vector2(960f, 595f), 
            new Vector2(0.5f, 0.5f), 
            new Vector2(0.5f, 0.5f), 
            new Vector2(0.5f, 0.5f), 
            ModUiStyle.BoplSkyBg, 
            ModUiStyle.BoplNavy, 
            4.5f, 
            false, 
            out windowRt
        );

        ModUiStyle.CreateText(windowRt, "Title", "ОПЦИИ МОДА  •  ЗВУК И МЫШЬ", font, 24, FontStyle.Bold, ModUiStyle.BoplNavy, TextAnchor.MiddleLeft, new Vector2(26f, -30f), new Vector2(720f, 34f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
        
        ModUiStyle.CreateBoplButton(
            windowRt, 
            "BtnCloseEnh", 
            "✕", 
            new Vector2(-16f, -12f), 
            new Vector2(48f, 44f), 
            new Vector2(1f, 1f), 
            new Vector2(1f, 1f), 
            new Vector2(1f, 1f), 
            22, 
            new Action(CloseModal), 
            out _,
            ModUiStyle.BoplRed, 
            new Color(1.0f, 0.42f, 0.44f, 1f), 
            Color.white, 
            Color.white,
            true, 
            3f
        );
        ModUiStyle.CreateRoundedBox(windowRt, "CardAudio", new Vector2(24f, -74f), new Vector2(898f, 234f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), ModUiStyle.BoplCardBg, ModUiStyle.BoplNavy, 3f, false, out RectTransform cardAuRt);
        ModUiStyle.CreateText(cardAuRt, "AudHdr", "АУДИО-МИКШЕР МОДА (независимо от громкости игры)", font, 17, FontStyle.Bold, new Color(0.18f, 0.36f, 0.56f, 1f), TextAnchor.MiddleLeft, new Vector2(20f, -24f), new Vector2(680f, 26f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));

        // Each row's step callback rounds, clamps, saves and redraws. The music row also pushes
        // the new volume to music already playing. Its test button starts a managed preview that
        // Update stops after 2.6 seconds.
        _sfxRow = BuildMixerRow(cardAuRt, "SFX способностей", -68f, ModUiStyle.BoplBlue, font, delta => { AdjustVolume(ref EnhancementsConfig.SfxVolume, delta); }, () => { ModAssets.PlaySound(ModAssets.SfxBoogieClap, Vector3.zero, 1f); });
        _musicRow = BuildMixerRow(cardAuRt, "Музыка режимов", -124f, ModUiStyle.BoplOrange, font, delta => { AdjustVolume(ref EnhancementsConfig.MusicVolume, delta); EnhancementsConfig.ApplyLiveMusicVolume(); }, () => { ModAssets.PlayManagedSound("bap_mixer_music_preview", ModAssets.SfxBlackSunMusic, 0.85f, false); _musicPreviewStopTimer = 2.6f; });
        _uiRow = BuildMixerRow(cardAuRt, "Звуки UI и ачивок", -180f, ModUiStyle.BoplGreen, font, delta => { AdjustVolume(ref EnhancementsConfig.UiVolume, delta); }, () => { ModAssets.PlaySound(ModAssets.SfxGerUnlock, Vector3.zero, 1f); });

        ModUiStyle.CreateRoundedBox(windowRt, "CardMouse", new Vector2(24f, -324f), new Vector2(898f, 170f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), ModUiStyle.BoplCardBg, ModUiStyle.BoplNavy, 3f, false, out RectTransform cardMsRt);
        ModUiStyle.CreateText(cardMsRt, "MouseHdr", "ПЕРЕНАЗНАЧЕНИЕ КНОПОК МЫШИ (нажми чтобы переключить)", font, 17, FontStyle.Bold, new Color(0.18f, 0.36f, 0.56f, 1f), TextAnchor.MiddleLeft, new Vector2(20f, -24f), new Vector2(760f, 26f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));

        // Each click moves the bind to the next action from EnhancementsConfig.NextAction, saves
        // it and redraws the button label.
        _m4Text = BuildMouseBindSlot(cardMsRt, "MOUSE 4 (Назад)", new Vector2(20f, -60f), font, () => { EnhancementsConfig.Mouse4Bind = EnhancementsConfig.NextAction(EnhancementsConfig.Mouse4Bind); EnhancementsConfig.Save(); RefreshUi(); });
        _m5Text = BuildMouseBindSlot(cardMsRt, "MOUSE 5 (Вперёд)", new Vector2(314f, -60f), font, () => { EnhancementsConfig.Mouse5Bind = EnhancementsConfig.NextAction(EnhancementsConfig.Mouse5Bind); EnhancementsConfig.Save(); RefreshUi(); });
        _m3Text = BuildMouseBindSlot(cardMsRt, "MOUSE 3 (Колесо)", new Vector2(608f, -60f), font, () => { EnhancementsConfig.Mouse3Bind = EnhancementsConfig.NextAction(EnhancementsConfig.Mouse3Bind); EnhancementsConfig.Save(); RefreshUi(); });

        ModUiStyle.CreateRoundedBox(windowRt, "CardKeys", new Vector2(24f, -510f), new Vector2(898f, 54f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), ModUiStyle.BoplCardBg, ModUiStyle.BoplNavy, 3f, true, out RectTransform cardKlRt);
        ModUiStyle.CreateText(cardKlRt, "KeysHint", "[TAB] в бою — счёт и пинг   •   [F4] — боты   •   [F7] — опции", font, 15, FontStyle.Bold, ModUiStyle.BoplNavy, TextAnchor.MiddleCenter, Vector2.zero, new Vector2(860f, 32f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));

        // Built hidden. It is shown by ToggleModal, from the lobby button or F7.
        _modalRoot.SetActive(false);
    }

    /// <summary>
    /// Lays out one row from left to right: label, -10%, bar, percent text, +10%, test. Buttons are
    /// pivoted at their top and placed at y+20 with a height of 40, which puts their centre on y,
    /// level with the centre-pivoted text and bar.
    /// </summary>
    private static MixerRowUi BuildMixerRow(Transform parent, string label, float y, Color barCol, Font font, Action<float> onDelta, Action onTest)
    {
        ModUiStyle.CreateText(parent, "L_" + label, label, font, 17, FontStyle.Bold, ModUiStyle.BoplNavy, TextAnchor.MiddleLeft, new Vector2(20f, y), new Vector2(220f, 34f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
        
        ModUiStyle.CreateBoplButton(parent, "M_" + label, "-10%", new Vector2(248f, y + 20f), new Vector2(68f, 40f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 15, () => onDelta(-0.1f), out _,
            ModUiStyle.BoplBlueLight, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white,
            true, 2.5f);

        GameObject barBgGo = new GameObject("BarBg_" + label);
        barBgGo.transform.SetParent(parent, false);
        RectTransform barBgRt = barBgGo.AddComponent<RectTransform>();
        barBgRt.anchorMin = new Vector2(0f, 1f); barBgRt.anchorMax = new Vector2(0f, 1f); barBgRt.pivot = new Vector2(0f, 0.5f);
        barBgRt.anchoredPosition = new Vector2(328f, y); barBgRt.sizeDelta = new Vector2(260f, 24f);
        Image barBgImg = barBgGo.AddComponent<Image>();
        barBgImg.sprite = BoplHudThemeAdapter.GetBoplPillSprite();
        barBgImg.type = Image.Type.Sliced;
        barBgImg.color = new Color(0.82f, 0.90f, 0.98f, 1f);

        GameObject fillGo = new GameObject("Fill");
        fillGo.transform.SetParent(barBgGo.transform, false);
        RectTransform fillRt = fillGo.AddComponent<RectTransform>();
        // The fill stretches to the bar with a 4-unit inset on every side, so the pill border
        // stays visible.
        fillRt.anchorMin = Vector2.zero; fillRt.anchorMax = Vector2.one; fillRt.offsetMin = new Vector2(4f, 4f); fillRt.offsetMax = new Vector2(-4f, -4f);
        Image fillImg = fillGo.AddComponent<Image>();
        fillImg.sprite = VfxHelper.GetSquareSprite();
        // A horizontal Filled image; UpdateMixerRow sets its fillAmount from the volume.
        fillImg.color = barCol; fillImg.type = Image.Type.Filled; fillImg.fillMethod = Image.FillMethod.Horizontal;

        // The placeholder text is replaced by RefreshUi whenever the modal opens or a value
        // changes.
        Text val = ModUiStyle.CreateText(parent, "V_" + label, "100%", font, 17, FontStyle.Bold, ModUiStyle.BoplNavy, TextAnchor.MiddleCenter, new Vector2(600f, y), new Vector2(74f, 32f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
        
        ModUiStyle.CreateBoplButton(parent, "P_" + label, "+10%", new Vector2(682f, y + 20f), new Vector2(68f, 40f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 15, () => onDelta(0.1f), out _,
            ModUiStyle.BoplBlueLight, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white,
            true, 2.5f);
        ModUiStyle.CreateBoplButton(parent, "T_" + label, "ТЕСТ", new Vector2(764f, y + 20f), new Vector2(106f, 40f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), 15, onTest, out _,
            ModUiStyle.BoplBlue, ModUiStyle.BoplOrange, ModUiStyle.BoplNavy, Color.white,
            true, 2.5f);
        
        return new MixerRowUi { Fill = fillImg, ValText = val };
    }

    /// <summary>
    /// Builds a caption centred over a 268-wide button (134 is half its width) and returns the
    /// button's Text so RefreshUi can show the current bind.
    /// </summary>
    private static Text BuildMouseBindSlot(Transform parent, string title, Vector2 pos, Font font, Action onClick)
    {
        ModUiStyle.CreateText(
            parent, "ML_" + title, title, font, 15, FontStyle.Bold, ModUiStyle.BoplNavy, TextAnchor.MiddleCenter, 
            pos + new Vector2(134f, -6f), new Vector2(268f, 22f), 
            new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0.5f, 0.5f)
        );
        
        ModUiStyle.CreateBoplButton(
            parent, "MB_" + title, "ВЫКЛ", 
            pos + new Vector2(0f, -26f), 
            new Vector2(268f, 52f), 
            new Vector2(0f, 1f), 
            new Vector2(0f, 1f), 
            new Vector2(0f, 1f), 
            18, 
            onClick, 
            out Text txt, 
            ModUiStyle.BoplBlueLight,
            ModUiStyle.BoplOrange,
            ModUiStyle.BoplNavy,
            Color.white,
            true,
            3f
        );
        return txt;
    }

    /// <summary>
    /// Rounds to two decimals and then clamps to 0 to 1.5. For example, 0.7+0.1 stored as 0.7999
    /// becomes 0.8, and 1.45+0.1 gives 1.55, which is clamped to 1.5.
    /// </summary>
    private void AdjustVolume(ref float target, float delta)
    {
        target = Mathf.Clamp(Mathf.Round((target + delta) * 100f) / 100f, 0f, 1.5f);
        EnhancementsConfig.Save(); RefreshUi();
    }

    /// <summary>
    /// Redraws when opening so the values are current. Closing stops any music preview that is
    /// still playing.
    /// </summary>
    private void ToggleModal()
    {
        if (_modalRoot == null) return;
        bool show = !_modalRoot.activeSelf;
        _modalRoot.SetActive(show);
        if (show) RefreshUi();
        else ModAssets.StopManagedSound("bap_mixer_music_preview");
    }

    private void CloseModal()
    {
        if (_modalRoot != null) _modalRoot.SetActive(false);
        ModAssets.StopManagedSound("bap_mixer_music_preview");
    }

    /// <summary>
    /// Copies every config value into the widgets; a missing widget is skipped.
    /// </summary>
    private void RefreshUi()
    {
        UpdateMixerRow(_sfxRow, EnhancementsConfig.SfxVolume);
        UpdateMixerRow(_musicRow, EnhancementsConfig.MusicVolume);
        UpdateMixerRow(_uiRow, EnhancementsConfig.UiVolume);
        if (_m4Text != null) _m4Text.text = EnhancementsConfig.ActionLabel(EnhancementsConfig.Mouse4Bind);
        if (_m5Text != null) _m5Text.text = EnhancementsConfig.ActionLabel(EnhancementsConfig.Mouse5Bind);
        if (_m3Text != null) _m3Text.text = EnhancementsConfig.ActionLabel(EnhancementsConfig.Mouse3Bind);
    }

    private static void UpdateMixerRow(MixerRowUi row, float vol)
    {
        if (row == null) return;
        // Maps the 0 to 1.5 range onto the bar, so 1.0 fills about two thirds while the text reads
        // 100%.
        if (row.Fill != null) row.Fill.fillAmount = Mathf.Clamp01(vol / 1.5f);
        if (row.ValText != null) row.ValText.text = $"{Mathf.RoundToInt(vol * 100f)}%";
    }

    private void Update()
    {
        // Unscaled time keeps the timers running when the game is paused. The 0.05 cap means a
        // long frame hitch advances them by at most 0.05 seconds.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

        if (_musicPreviewStopTimer > 0f)
        {
            _musicPreviewStopTimer -= dt;
            if (_musicPreviewStopTimer <= 0f) ModAssets.StopManagedSound("bap_mixer_music_preview");
        }

        // Every 0.25 seconds the music volume is reapplied, so music started elsewhere picks up
        // the mixer value.
        _musicSyncTimer -= dt;
        if (_musicSyncTimer <= 0f)
        {
            _musicSyncTimer = 0.25f;
            EnhancementsConfig.ApplyLiveMusicVolume();
        }

        // GameObject.Find runs only every 0.12 seconds. Acting only on changes means the button is
        // toggled once per change, and leaving the lobby also closes an open modal.
        _lobbyPollTimer -= dt;
        if (_lobbyPollTimer <= 0f)
        {
            _lobbyPollTimer = 0.12f;
            GameObject lobby = GameObject.Find("LobbyButtons");
            bool nowInLobby = lobby != null && lobby.activeInHierarchy;
            if (nowInLobby != _wasInLobby)
            {
                _wasInLobby = nowInLobby;
                if (_lobbyBtnRoot != null) _lobbyBtnRoot.SetActive(nowInLobby);
                if (!nowInLobby && IsOpen) CloseModal();
            }
        }

        if (Keyboard.current != null)
        {
            bool ctrlHeld = Keyboard.current.leftCtrlKey.isPressed || Keyboard.current.rightCtrlKey.isPressed;
            // In an offline match with bots in an active arena, F7 is reserved unless Ctrl is
            // held.
            bool botBlockedF7 = !BoplAnimePack.Bots.BotManager.IsOnlineSession()
                && BoplAnimePack.Bots.BotManager.GetActiveBotCountInMatch() > 0
                && SpecialRoundHelpers.IsInActiveBattleArena(out _);

            // When F7 opens or closes the modal, Escape is not checked in the same frame.
            bool f7Pressed = Keyboard.current.f7Key.wasPressedThisFrame && (!botBlockedF7 || ctrlHeld);
            if (f7Pressed) ToggleModal();
            else if (IsOpen && Keyboard.current.escapeKey.wasPressedThisFrame) CloseModal();
        }
    }

    /// <summary>
    /// Widget handles for one mixer row, kept so RefreshUi can update them.
    /// </summary>
    private sealed class MixerRowUi { public Image Fill; public Text ValText; }
}

/// <summary>
/// Runs BootAll after AudioManager.Awake and again each time OnEnteredMenus finishes, so these
/// start-up calls repeat on every return to the menus.
/// </summary>
[HarmonyPatch(typeof(AudioManager))]
internal static class Patch_Enhancements_EarlyBoot
{
    /// <summary>
    /// Starts the HUD tracker first, then config, styles, the time-stop music silencer, the visual
    /// isolation guard and special rounds.
    /// </summary>
    private static void BootAll()
    {
        BattleHudTracker.EnsureInitialized();

        EnhancementsConfig.EnsureInitialized();
        StyleCatalogAndConfig.EnsureInitialized();
        TimeStopMusicSilencer.EnsureInstance();
        VisualIsolationGuardHost.EnsureInstance();
        SpecialRoundManager.EnsureInitialized();
    }

    [HarmonyPatch("Awake")] [HarmonyPostfix] private static void PostAwake() => BootAll();
    [HarmonyPatch("OnEnteredMenus")] [HarmonyPostfix] private static void PostMenus() => BootAll();
}
