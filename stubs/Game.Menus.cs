// Stand-in for the game's menus (MainMenu, local character select, ability grid), written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class MainMenu : MonoBehaviour
{
    public static readonly string[] Options = { "Local", "Online", "Quit" };
    public bool startDisabled;
    public bool isEnabled;
    public int selected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        GameSession.inMenus = true;
        AudioManager.Get()?.OnEnteredMenus();
        if (!startDisabled) EnableAll();
    }

    private void Update()
    {
        Keyboard k = Keyboard.current;
        if (!isEnabled || k == null) return;
        if (k.upArrowKey.wasPressedThisFrame) OnMove(-1);
        if (k.downArrowKey.wasPressedThisFrame) OnMove(1);
        if (k[Key.Enter].wasPressedThisFrame) Select();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnableAll() { isEnabled = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisableAll() { isEnabled = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMove(int direction)
    {
        if (direction < 0) Up(); else Down();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Up() { selected = (selected + Options.Length - 1) % Options.Length; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Down() { selected = (selected + 1) % Options.Length; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Select()
    {
        if (Options[selected] != "Local") return;
        DisableAll();
        gameObject.SetActive(false);
        new GameObject("CharacterSelect").AddComponent<CharacterSelectHandler>();
    }
}

public class PlayerInit
{
    public int id;
    public int team;
    public int color;
    public int ability0 = 1;
    public int ability1 = 2;
    public int ability2 = 3;
}

public class CharacterSelectBox : MonoBehaviour
{
    public enum MenuState { join, select, ready }

    public MenuState menuState = MenuState.join;
    public PlayerInit playerInit;
    public RectTransform arrowL;
    public RectTransform arrowR;
    public AbilityGrid abilityGrid;
    public int index;

    public void Join()
    {
        menuState = MenuState.select;
        playerInit = new PlayerInit { id = index + 1, team = index + 1, color = index };
    }

    public void SetAbilities(params int[] indices)
    {
        if (playerInit == null) Join();
        if (indices.Length > 0) playerInit.ability0 = indices[0];
        if (indices.Length > 1) playerInit.ability1 = indices[1];
        if (indices.Length > 2) playerInit.ability2 = indices[2];
        if (abilityGrid != null && indices.Length > 0) abilityGrid.SelectedIcon = indices[0];
    }

    public void Ready()
    {
        if (playerInit == null) Join();
        menuState = MenuState.ready;
    }
}

public class AbilityGridEntry : MonoBehaviour
{
    public RectTransform rectTrans;
    public Image image;
}

public class AbilityGrid : MonoBehaviour
{
    public AbilityGridEntry[] grid = new AbilityGridEntry[0];
    public bool isActive = true;
    public RectTransform recTrans;
    public float entrySize = 80f;
    public float nonSelectedScale = 0.8f;
    public float selectedScale = 1.1f;
    public RectTransform selectionCircle;
    public CharacterSelectBox csb;
    public Image borderImage;
    public int SelectedIcon { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        recTrans = GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
        selectionCircle = new GameObject("SelectionCircle").AddComponent<RectTransform>();
        selectionCircle.SetParent(transform, false);
        borderImage = gameObject.AddComponent<Image>();
        NamedSpriteList list = SteamManager.instance?.abilityIcons;
        if (list == null) return;
        List<AbilityGridEntry> entries = new List<AbilityGridEntry>();
        foreach (NamedSprite ns in list.sprites)
        {
            GameObject go = new GameObject(ns.name ?? "Entry");
            AbilityGridEntry e = go.AddComponent<AbilityGridEntry>();
            e.rectTrans = go.AddComponent<RectTransform>();
            e.rectTrans.SetParent(transform, false);
            e.image = go.AddComponent<Image>();
            e.image.sprite = ns.sprite;
            entries.Add(e);
        }
        grid = entries.ToArray();
    }
}

public class CharacterStatsList : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() { }
}

public class CharacterSelectHandler_online : MonoBehaviour
{
    public static CharacterSelectHandler_online selfRef;
    private void Awake() { selfRef = this; }
}

public class CharacterSelectHandler : MonoBehaviour
{
    public static CharacterSelectHandler selfRef;
    public CharacterSelectBox[] characterSelectBoxes;
    public bool startButtonAvailable;
    public PlayerColors playerColors = new PlayerColors();
    public Image startBorder;
    public Color orange = new Color(1f, 0.55f, 0.1f);
    public Button startButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        selfRef = this;
        GameSession.inMenus = true;
        GameSession.inAbilitySelect = true;
        characterSelectBoxes = new CharacterSelectBox[4];
        for (int i = 0; i < 4; i++)
        {
            GameObject go = new GameObject("CharacterSelectBox" + i);
            go.transform.SetParent(transform, false);
            CharacterSelectBox box = go.AddComponent<CharacterSelectBox>();
            box.index = i;
            box.arrowL = new GameObject("ArrowL").AddComponent<RectTransform>();
            box.arrowR = new GameObject("ArrowR").AddComponent<RectTransform>();
            box.arrowL.SetParent(go.transform, false);
            box.arrowR.SetParent(go.transform, false);
            GameObject gridGo = new GameObject("AbilityGrid");
            gridGo.transform.SetParent(go.transform, false);
            box.abilityGrid = gridGo.AddComponent<AbilityGrid>();
            box.abilityGrid.csb = box;
            characterSelectBoxes[i] = box;
        }
        GameObject buttons = new GameObject("LobbyButtons");
        buttons.transform.SetParent(transform, false);
        GameObject start = new GameObject("StartButton");
        start.transform.SetParent(buttons.transform, false);
        startBorder = start.AddComponent<Image>();
        startButton = start.AddComponent<Button>();
        startButton.onClick.AddListener(TryStartGame);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        int ready = 0, selecting = 0;
        foreach (CharacterSelectBox b in characterSelectBoxes)
        {
            if (b.menuState == CharacterSelectBox.MenuState.ready) ready++;
            if (b.menuState == CharacterSelectBox.MenuState.select) selecting++;
        }
        startButtonAvailable = ready >= 2 && selecting == 0;
        startBorder.color = startButtonAvailable ? orange : Color.gray;
    }

    private void OnDestroy()
    {
        if (selfRef == this) selfRef = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryStartGame()
    {
        if (startButtonAvailable) TryStartGame_inner();
    }

    private void TryStartGame_inner()
    {
        List<Player> players = PlayerHandler.Get().PlayerList();
        players.Clear();
        NamedSpriteList catalog = SteamManager.instance?.abilityIcons;
        int count = Mathf.Clamp(Settings.Get().NumberOfAbilities, 1, 3);
        foreach (CharacterSelectBox box in characterSelectBoxes)
        {
            if (box.menuState != CharacterSelectBox.MenuState.ready) continue;
            PlayerInit init = box.playerInit;
            Player p = new Player(init.id, init.team);
            p.Color = playerColors[init.color % playerColors.Count].playerMaterial;
            p.UsesKeyboardAndMouse = players.Count == 0;
            p.IsLocalPlayer = true;
            int[] picks = { init.ability0, init.ability1, init.ability2 };
            for (int a = 0; a < count && catalog != null && catalog.sprites.Count > 0; a++)
            {
                NamedSprite ns = catalog.sprites[Mathf.Clamp(picks[a], 0, catalog.sprites.Count - 1)];
                p.Abilities.Add(ns.associatedGameObject);
                p.AbilityIcons.Add(ns.sprite);
            }
            GameObject input = new GameObject("InputUpdater" + p.Id);
            DontDestroyOnLoad(input);
            p.inputUpdater = input.AddComponent<InputUpdater>();
            p.inputUpdater.linkedPlayer = p;
            players.Add(p);
        }
        GameSession.Init();
        GameSession.LoadNextLevel();
    }
}
