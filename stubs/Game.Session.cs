// Stand-in for the game's match flow (GameSession, GameSessionHandler, levels, settings), written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.SceneManagement;

public enum LevelType { Grass, Snow, Space }

public enum Language { English, Russian }

public class Settings
{
    static Settings instance;
    public int NumberOfAbilities = 3;
    public Language Language = Language.English;
    public static Settings Get() => instance ?? (instance = new Settings());
    public static void ResetState() { instance = null; }
}

public static class GameLobby
{
    public static bool isOnlineGame;
}

public class Host : MonoBehaviour
{
    public static Host host;
    public int localPlayerId = 1;
}

public class GameSession
{
    public static bool inMenus = true;
    static bool initialized;
    internal static bool inAbilitySelect;
    public static int CurrentLevel;
    public static readonly List<string> DeathLog = new List<string>();

    static DynamicAbilityPickup pickupPrefab;

    public static bool IsInitialized() => initialized;

    internal static DynamicAbilityPickup PickupPrefab()
    {
        if (pickupPrefab != null) return pickupPrefab;
        GameObject root = new GameObject("Prefabs");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        GameObject go = new GameObject("AbilityPickup", typeof(FixTransform), typeof(SpriteRenderer));
        go.transform.SetParent(root.transform, false);
        pickupPrefab = go.AddComponent<DynamicAbilityPickup>();
        pickupPrefab.abilityIcons = SteamManager.instance?.abilityIcons;
        return pickupPrefab;
    }
    public static bool IsInAbilitySelect() => inAbilitySelect;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Init()
    {
        initialized = true;
        inMenus = false;
        inAbilitySelect = false;
        CurrentLevel = 0;
        foreach (Player p in PlayerHandler.Get().PlayerList()) p.GamesWon = 0;
    }

    public static void LoadNextLevel()
    {
        Updater.PreLevelLoad();
        CurrentLevel++;
        SceneManager.LoadScene("Level" + CurrentLevel);
        GameObject level = new GameObject("Level", typeof(Updater), typeof(KillZone));
        GameObject cam = new GameObject("Main Camera", typeof(Camera), typeof(ShakableCamera)) { tag = "MainCamera" };
        cam.transform.SetParent(level.transform, false);
        cam.transform.position = new Vector3(0f, 4f, -10f);
        cam.GetComponent<Camera>().orthographicSize = 20f;
        AddPlatform(level, new Vec2(Fix.Zero, (Fix)(-2)), new Vec2((Fix)16, Fix.One));
        AddPlatform(level, new Vec2((Fix)(-20), (Fix)6), new Vec2((Fix)4, Fix.One / 2));
        AddPlatform(level, new Vec2((Fix)20, (Fix)6), new Vec2((Fix)4, Fix.One / 2));
        GameObject spawner = new GameObject("AbilitySpawner");
        spawner.transform.SetParent(level.transform, false);
        spawner.AddComponent<FixTransform>().position = new Vec2(Fix.Zero, (Fix)4);
        spawner.AddComponent<AbilitySpawner>().pickupPrefab = PickupPrefab();
        GameSessionHandler gsh = level.AddComponent<GameSessionHandler>();
        gsh.levelType = (LevelType)((CurrentLevel - 1) % 3);
        gsh.Init();
    }

    static void AddPlatform(GameObject level, Vec2 center, Vec2 extents)
    {
        GameObject go = new GameObject("Platform", typeof(SpriteRenderer));
        go.transform.SetParent(level.transform, false);
        go.AddComponent<FixTransform>().position = center;
        go.AddComponent<StickyRoundedRectangle>().extents = extents;
    }

    public static void ResetState()
    {
        inMenus = true;
        initialized = false;
        inAbilitySelect = false;
        CurrentLevel = 0;
        DeathLog.Clear();
        pickupPrefab = null;
        Updater.ResetState();
        PlayerHandler.ResetState();
        Settings.ResetState();
        GameSessionHandler.selfRef = null;
        GameSessionHandler.SuddenDeathInProgress = GameSessionHandler.gameEnded = false;
        GameLobby.isOnlineGame = false;
        GameTime.PlayerTimeScale = Fix.One;
        SceneBounds.waterHeight = (Fix)(-12);
        KillZone.instance = null;
        CharacterSelectHandler.selfRef = null;
        CharacterSelectHandler_online.selfRef = null;
        Host.host = null;
    }
}

public class GameSessionHandler : MonoBehaviour
{
    public static GameSessionHandler selfRef;
    public static bool SuddenDeathInProgress;
    internal static bool gameEnded;
    public SlimeController[] slimeControllers = new SlimeController[0];
    public StickyRoundedRectangle[] grounds = new StickyRoundedRectangle[0];
    public LevelType levelType;
    public bool gameInProgress;
    public Fix TimeBeforeSuddenDeath = (Fix)60;
    public Fix SuddenDeathTimeStamp;
    public Fix roundTime;
    int nextLevelCountdown = -1;

    public static bool HasGameEnded() => gameEnded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        selfRef = this;
        gameEnded = false;
        SuddenDeathInProgress = false;
        roundTime = Fix.Zero;
        SuddenDeathTimeStamp = TimeBeforeSuddenDeath;
        grounds = GetComponentsInChildren<StickyRoundedRectangle>();
        foreach (StickyRoundedRectangle g in grounds) Updater.RegisterUpdatable(g);
        List<Player> players = PlayerHandler.Get().PlayerList();
        List<SlimeController> slimes = new List<SlimeController>();
        for (int i = 0; i < players.Count; i++)
        {
            Fix x = players.Count < 2 ? Fix.Zero : (Fix)(-12) + (Fix)24 * i / (players.Count - 1);
            slimes.Add(SpawnSlime(players[i], i, new Vec2(x, Fix.One)));
        }
        slimeControllers = slimes.ToArray();
        gameInProgress = true;
        foreach (SlimeController sc in slimeControllers) sc.Spawn();
    }

    SlimeController SpawnSlime(Player p, int number, Vec2 pos)
    {
        p.SpawnPosition = pos;
        p.stillAliveThisRound = true;
        p.playersAndClonesStillAlive = 1;
        p.WonThisRound = false;
        p.CauseOfDeath = CauseOfDeath.StillAlive;
        p.Scale = Fix.One;
        GameObject go = new GameObject("Player" + p.Id, typeof(SpriteRenderer));
        go.transform.SetParent(transform, false);
        go.GetComponent<SpriteRenderer>().sharedMaterial = p.Color;
        FixTransform ft = go.AddComponent<FixTransform>();
        PlayerBody body = go.AddComponent<PlayerBody>();
        body.fixtrans = ft;
        PlayerPhysics physics = go.AddComponent<PlayerPhysics>();
        PlayerCollision col = go.AddComponent<PlayerCollision>();
        SlimeController sc = go.AddComponent<SlimeController>();
        sc.player = p;
        sc.playerNumber = number;
        sc.body = body;
        sc.playerPhysics = physics;
        sc.playerCollision = col;
        col.slime = sc;
        sc.abilityPickupPrefab = GameSession.PickupPrefab();
        sc.abilityIcons = sc.abilityIconsFull = sc.abilityIconsDemo = SteamManager.instance?.abilityIcons;
        ft.position = pos;
        body.prevPosition = pos;
        sc.AbilityReadyIndicators = new AbilityReadyIndicator[p.Abilities.Count];
        for (int i = 0; i < p.Abilities.Count; i++)
        {
            GameObject indicator = new GameObject("AbilityReadyIndicator" + i, typeof(SpriteRenderer));
            indicator.transform.SetParent(go.transform, false);
            sc.AbilityReadyIndicators[i] = indicator.AddComponent<AbilityReadyIndicator>();
            sc.AbilityReadyIndicators[i].SetSprite(i < p.AbilityIcons.Count ? p.AbilityIcons[i] : null, true);
            GameObject prefab = p.Abilities[i];
            AbilityMonoBehaviour ab = prefab != null ? FixTransform.InstantiateFixed(prefab, pos).GetComponent<AbilityMonoBehaviour>() : null;
            if (ab != null) ab.transform.SetParent(go.transform, false);
            sc.abilities.Add(ab);
        }
        sc.abilityCooldownTimers = new Fix[Mathf.Max(3, sc.abilities.Count)];
        Updater.RegisterUpdatable(sc);
        return sc;
    }

    public static void ReportDeath(Player p, int killerId, CauseOfDeath cause)
    {
        GameSession.DeathLog.Add($"tick {Updater.SimulationTicks}: player {p.Id} killed by {killerId} ({cause})");
    }

    public void CheckWinConditions()
    {
        if (nextLevelCountdown >= 0)
        {
            if (nextLevelCountdown-- == 0) GameSession.LoadNextLevel();
            return;
        }
        if (gameEnded) return;
        roundTime += Updater.SimDeltaTime;
        if (!SuddenDeathInProgress && roundTime >= SuddenDeathTimeStamp) ActivateSuddenDeath(true);
        List<Player> players = PlayerHandler.Get().PlayerList();
        HashSet<int> teams = new HashSet<int>();
        foreach (Player p in players) if (p.IsAlive) teams.Add(p.Team);
        if (teams.Count > 1 || (teams.Count == 1 && players.Count < 2)) return;
        gameEnded = true;
        foreach (Player p in players) if (p.IsAlive) p.WinAGame();
        ActivateWinnerTriangle();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateSuddenDeath(bool activate)
    {
        SuddenDeathInProgress = activate;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActivateWinnerTriangle()
    {
        nextLevelCountdown = 90;
    }
}
