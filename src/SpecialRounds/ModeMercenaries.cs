/*
 * Defines contract data and a screen-space overlay HUD for the mercenaries round. The HUD has two
 * mutually exclusive panels: a three-card contract choice, and an active-contract bar with title,
 * progress, timer, fill bar and boost stats. EnsureInstance lazily creates one persistent hidden
 * GameObject holding the canvas and builds all the widgets once. The caller redraws by calling
 * ShowChoices with three options and a pick callback, or ShowActiveContract each time values
 * change. A pick comes either from a card click or from digit keys 1–3 polled in Update, and both
 * pass the index 0–2 to the stored callback.
 */
using System;
using System.Linq;
using BoplAnimePack.Abilities;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace BoplAnimePack.SpecialRounds;

/// <summary>
/// Duration is in seconds; it is shown truncated on the card and is the full length of the active
/// timer bar. GoalValue is the progress denominator shown on the active panel.
/// </summary>
public sealed class ContractDef
{
    public ContractTier Tier;
    public ContractKind Kind;
    public float Duration; 
    public float GoalValue;
    public string Title;
    public string RewardText;
    public int TargetPlayerId = -1;
}

internal sealed class MercenariesHudUi : MonoBehaviour
{
    private static MercenariesHudUi? _instance;

    private GameObject? _choiceRoot;
    private Text? _choiceTimerTxt;
    private readonly CardUi[] _cards = new CardUi[3];

    private GameObject? _activeRoot;
    private Text? _activeTitle;
    private Text? _activeProgress;
    private Text? _activeTimer;
    private Image? _activeBar;
    private Text? _boostStatsText;

    private Action<int>? _onPickCallback;

    public static MercenariesHudUi EnsureInstance()
    {
        // Unity's overloaded null check also catches a destroyed object, so a destroyed HUD is
        // rebuilt from scratch.
        if (_instance != null && _instance.gameObject != null) return _instance;
        var go = new GameObject("BoplAnimePack_MercenariesHudUi");
        // Kept out of the hierarchy and alive across scene loads, so one instance serves every
        // round.
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<MercenariesHudUi>();
        _instance.Build();
        return _instance;
    }

    private sealed class CardUi
    {
        public GameObject Root = null!;
        public Image Border = null!;
        public Text TierTxt = null!;
        public Text TitleTxt = null!;
        public Text RewardTxt = null!;
        public Button Btn = null!;
    }

    private void Build()
    {
        var cv = gameObject.AddComponent<Canvas>();
        cv.renderMode = RenderMode.ScreenSpaceOverlay;
        cv.sortingOrder = 235;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        // With a 1920x1080 reference and match set to 1, scaling follows screen height, so the
        // sizes below are pixels at 1080 height.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 1f;
        gameObject.AddComponent<GraphicRaycaster>();

        var font = ModUiStyle.GetFont();

        // 1. Пак выбора контрактов
        _choiceRoot = new GameObject("MercChoicePanel");
        _choiceRoot.transform.SetParent(transform, false);
        var crt = _choiceRoot.AddComponent<RectTransform>();
        crt.anchorMin = new Vector2(0.5f, 1f);
        crt.anchorMax = new Vector2(0.5f, 1f);
        crt.pivot = new Vector2(0.5f, 1f);
        crt.anchoredPosition = new Vector2(0f, -56f);
        crt.sizeDelta = new Vector2(880f, 168f);

        // Placeholder header; ShowChoices rewrites it with the real remaining time.
        _choiceTimerTxt = ModUiStyle.CreateText(_choiceRoot.transform, "ChoiceHdr", "ВЫБЕРИ КОНТРАКТ [1 / 2 / 3] — 6.0с", font, 18, FontStyle.Bold, new Color(1f, 0.8f, 0.26f, 1f), TextAnchor.MiddleCenter, new Vector2(0f, -14f), new Vector2(760f, 26f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f));

        // Карточка бронзы, серебра и крови
        Color[] borderColors = { new Color(0.84f, 0.56f, 0.3f, 1f), new Color(0.76f, 0.86f, 0.96f, 1f), new Color(0.96f, 0.18f, 0.22f, 1f) };
        
        for (int i = 0; i < 3; i++)
        {
            // A per-iteration copy is needed because the lambda captures a variable. Capturing the
            // shared loop variable would make every button report 3.
            int idx = i;
            // For example, i = 0, 1, 2 gives offsets −288, 0 and 288; with 272-wide cards this
            // leaves a 16-pixel gap.
            float xOff = (i - 1) * 288f;

            GameObject cardRoot = new GameObject("Card_" + i);
            cardRoot.transform.SetParent(_choiceRoot.transform, false);
            var rt = cardRoot.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(xOff, -34f);
            rt.sizeDelta = new Vector2(272f, 128f);

            var bg = cardRoot.AddComponent<Image>();
            bg.color = new Color(0.1f, 0.1f, 0.13f, 0.94f);

            var outline = cardRoot.AddComponent<Outline>();
            outline.effectColor = borderColors[i];
            outline.effectDistance = new Vector2(3f, -3f);

            var btn = cardRoot.AddComponent<Button>();
            // Clicks go through the callback stored by the latest ShowChoices. Before the first
            // call there is none, and the click does nothing.
            btn.onClick.AddListener(() => _onPickCallback?.Invoke(idx));

            var tierTxt = ModUiStyle.CreateText(cardRoot.transform, "Tier", "", font, 14, FontStyle.Bold, borderColors[i], TextAnchor.MiddleCenter, new Vector2(0f, -18f), new Vector2(252f, 22f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f));
            var titleTxt = ModUiStyle.CreateText(cardRoot.transform, "Title", "", font, 15, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter, new Vector2(0f, -60f), new Vector2(252f, 52f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f));
            var rewardTxt = ModUiStyle.CreateText(cardRoot.transform, "Rew", "", font, 12, FontStyle.Bold, new Color(0.45f, 0.96f, 0.58f, 1f), TextAnchor.MiddleCenter, new Vector2(0f, 16f), new Vector2(252f, 22f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f));

            // Border holds the background Image; the coloured edge comes from the Outline
            // component.
            _cards[i] = new CardUi { Root = cardRoot, Border = bg, TierTxt = tierTxt, TitleTxt = titleTxt, RewardTxt = rewardTxt, Btn = btn };
        }
        _choiceRoot.SetActive(false);

        // 2. Активный контракт сверху по центру (косметическая плашка)
        _activeRoot = new GameObject("MercActivePanel");
        _activeRoot.transform.SetParent(transform, false);
        var art = _activeRoot.AddComponent<RectTransform>();
        art.anchorMin = new Vector2(0.5f, 1f);
        art.anchorMax = new Vector2(0.5f, 1f);
        art.pivot = new Vector2(0.5f, 1f);
        art.anchoredPosition = new Vector2(0f, -54f);
        art.sizeDelta = new Vector2(540f, 84f);
        
        var artImg = _activeRoot.AddComponent<Image>();
        artImg.sprite = SpecialRoundBannerArt.GetFrameSprite(SpecialRoundType.Mercenaries);
        // The panel does not intercept pointer clicks.
        artImg.raycastTarget = false;

        _activeTitle = ModUiStyle.CreateText(_activeRoot.transform, "ActTitle", "", font, 18, FontStyle.Bold, Color.white, TextAnchor.MiddleLeft, new Vector2(20f, -20f), new Vector2(400f, 26f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
        _activeProgress = ModUiStyle.CreateText(_activeRoot.transform, "ActProg", "", font, 14, FontStyle.Bold, new Color(1f, 0.8f, 0.3f, 1f), TextAnchor.MiddleLeft, new Vector2(20f, -44f), new Vector2(260f, 22f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
        
        _boostStatsText = ModUiStyle.CreateText(_activeRoot.transform, "Boosts", "", font, 13, FontStyle.Bold, new Color(0.45f, 0.96f, 0.58f, 1f), TextAnchor.MiddleRight, new Vector2(-18f, -44f), new Vector2(250f, 22f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0.5f));

        _activeTimer = ModUiStyle.CreateText(_activeRoot.transform, "ActTime", "", font, 22, FontStyle.Bold, new Color(1f, 0.28f, 0.3f, 1f), TextAnchor.MiddleRight, new Vector2(-18f, -20f), new Vector2(96f, 28f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0.5f));

        var barBg = new GameObject("BarBg");
        barBg.transform.SetParent(_activeRoot.transform, false);
        var barBgRt = barBg.AddComponent<RectTransform>();
        barBgRt.anchorMin = new Vector2(0f, 0f);
        barBgRt.anchorMax = new Vector2(1f, 0f);
        barBgRt.pivot = new Vector2(0.5f, 0f);
        barBgRt.anchoredPosition = new Vector2(0f, 8f);
        // The anchors stretch the bar horizontally, so a −34 width makes it 17 pixels inset on
        // each side, 8 tall and 8 above the panel's bottom.
        barBgRt.sizeDelta = new Vector2(-34f, 8f);
        var barBgImg = barBg.AddComponent<Image>();
        barBgImg.color = new Color(0.05f, 0.05f, 0.07f, 0.9f);

        var barFg = new GameObject("BarFill");
        barFg.transform.SetParent(barBg.transform, false);
        var barFgRt = barFg.AddComponent<RectTransform>();
        barFgRt.anchorMin = Vector2.zero;
        barFgRt.anchorMax = Vector2.one;
        barFgRt.offsetMin = Vector2.zero;
        barFgRt.offsetMax = Vector2.zero;
        _activeBar = barFg.AddComponent<Image>();
        // Fill settings only take effect when the image has a sprite.
        _activeBar.sprite = VfxHelper.GetSquareSprite();
        _activeBar.color = new Color(0.96f, 0.18f, 0.22f, 1f);
        _activeBar.type = Image.Type.Filled;
        _activeBar.fillMethod = Image.FillMethod.Horizontal;

        _activeRoot.SetActive(false);
    }

    /// <summary>
    /// Expects at least three options. Labels come from card position, not from each option's Tier.
    /// </summary>
    public void ShowChoices(ContractDef[] options, float remainingSec, Action<int> onPick)
    {
        _onPickCallback = onPick;
        // Showing the choice panel hides the active panel, and ShowActiveContract does the
        // reverse.
        _activeRoot!.SetActive(false);
        _choiceRoot!.SetActive(true);
        _choiceTimerTxt!.text = $"ВЫБЕРИ КОНТРАКТ [1 / 2 / 3] — {Mathf.Max(0f, remainingSec):0.0}с";

        string[] tiersStr = { "[1] БРОНЗА", "[2] СЕРЕБРО", "[3] КРОВАВЫЙ" };
        for (int i = 0; i < 3; i++)
        {
            var c = options[i];
            _cards[i].TierTxt.text = $"{tiersStr[i]}  ({(int)c.Duration}с)";
            _cards[i].TitleTxt.text = c.Title;
            _cards[i].RewardTxt.text = c.RewardText;
        }
    }

    /// <summary>
    /// Nothing is stored; every value is supplied again on each call.
    /// </summary>
    public void ShowActiveContract(ContractDef c, float progress, float remaining, float speedBonusPct, float jumpBonusPct, float cdBonusPct)
    {
        _choiceRoot!.SetActive(false);
        _activeRoot!.SetActive(true);
        _activeTitle!.text = "КОНТРАКТ: " + c.Title;
        _activeProgress!.text = $"Прогресс: {progress:0.0} / {c.GoalValue:0.0}";
        _activeTimer!.text = $"{Mathf.Max(0f, remaining):0.0}с";
        // The timer turns red under 5 seconds remaining.
        _activeTimer.color = remaining < 5f ? new Color(1f, 0.14f, 0.16f, 1f) : new Color(1f, 0.82f, 0.3f, 1f);

        // The bar shows remaining time, not progress. For example, 12 s left of a 30 s contract
        // fills 0.4. The 0.1 floor keeps a zero or negative Duration from causing a division by
        // zero.
        _activeBar!.fillAmount = Mathf.Clamp01(remaining / Mathf.Max(0.1f, c.Duration));

        _boostStatsText!.text = $"СКР +{speedBonusPct:0}% • ПРЖ +{jumpBonusPct:0}% • КД -{cdBonusPct:0}%";
    }

    public void HideAll()
    {
        if (_choiceRoot != null) _choiceRoot.SetActive(false);
        if (_activeRoot != null) _activeRoot.SetActive(false);
    }

    private void Update()
    {
        // Keys are polled only while the choice panel is visible. Keyboard.current is null when no
        // keyboard is present.
        if (_choiceRoot == null || !_choiceRoot.activeSelf) return;
        if (Keyboard.current == null) return;
        // The else-if chain allows at most one pick per frame, preferring the lowest digit.
        if (Keyboard.current.digit1Key.wasPressedThisFrame) _onPickCallback?.Invoke(0);
        else if (Keyboard.current.digit2Key.wasPressedThisFrame) _onPickCallback?.Invoke(1);
        else if (Keyboard.current.digit3Key.wasPressedThisFrame) _onPickCallback?.Invoke(2);
    }
}
