// Stand-in for the game's simulation core (updater, abilities, ability lists), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public class MonoUpdatable : MonoBehaviour
{
    internal bool destroyedFix;
    public bool IsDestroyed => destroyedFix || this == null;
    public virtual void Init() { }
    public virtual void UpdateSim(Fix simDeltaTime) { }
    public virtual void OnDestroyUpdatable() { }
}

public class Updater : MonoBehaviour
{
    public static readonly Fix SimDeltaTime = Fix.One / 60;
    public static int SimulationTicks;
    static readonly List<MonoUpdatable> updatables = new List<MonoUpdatable>();
    static System.Random rng = new System.Random(12345);

    public static void ResetState()
    {
        SimulationTicks = 0;
        updatables.Clear();
        rng = new System.Random(12345);
    }

    public static void RegisterUpdatable(MonoUpdatable updatable)
    {
        if (updatable == null || updatables.Contains(updatable)) return;
        updatables.Add(updatable);
        updatable.Init();
    }

    public static void DestroyFix(GameObject go)
    {
        if (go == null) return;
        foreach (MonoUpdatable u in go.GetComponentsInChildren<MonoUpdatable>(true))
        {
            if (u.destroyedFix) continue;
            u.destroyedFix = true;
            updatables.Remove(u);
            u.OnDestroyUpdatable();
        }
        UnityEngine.Object.Destroy(go);
    }

    public static int RandomInt(int min, int max) => max <= min ? min : rng.Next(min, max);

    private void Update()
    {
        GameSessionHandler gsh = GameSessionHandler.selfRef;
        if (gsh != null && gsh.gameInProgress) TickSimulation(SimDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TickSimulation(Fix deltaTime)
    {
        SimulationTicks++;
        foreach (MonoUpdatable u in updatables.ToArray())
        {
            if (u == null || u.IsDestroyed) { updatables.Remove(u); continue; }
            if (u.gameObject.activeInHierarchy) u.UpdateSim(deltaTime);
        }
        GameSessionHandler.selfRef?.CheckWinConditions();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PreLevelLoad()
    {
        updatables.RemoveAll(u => u == null || !u.transform.root.gameObject.dontDestroyOnLoad);
    }
}

public class AbilityExitInfo
{
    public int playerId;
}

public class AbilityMonoBehaviour : MonoUpdatable
{
    public Fix Cooldown = Fix.One * 3;
    public GameObject EffectOnEnter;
    public string AudioOnCast = "";
    protected PlayerInfo playerInfo;
    protected Action<AbilityExitInfo> onExit;

    public virtual Fix GetCooldown()
    {
        Ability ability = GetComponent<Ability>();
        return ability != null ? ability.Cooldown : Cooldown;
    }
    public void SetCoolDown(Fix cooldown) { Cooldown = cooldown; }
    public int GetPlayerId() => playerInfo != null ? playerInfo.playerId : -1;

    public virtual void EnterAbility(PlayerInfo info, Action<AbilityExitInfo> onExitAbility)
    {
        playerInfo = info;
        onExit = onExitAbility;
        if (!string.IsNullOrEmpty(AudioOnCast)) AudioManager.Get()?.Play(AudioOnCast);
    }

    public virtual void ExitAbility()
    {
        Action<AbilityExitInfo> cb = onExit;
        onExit = null;
        cb?.Invoke(new AbilityExitInfo { playerId = GetPlayerId() });
    }
}

public class InstantAbility : AbilityMonoBehaviour
{
    public override void EnterAbility(PlayerInfo info, Action<AbilityExitInfo> onExitAbility)
    {
        base.EnterAbility(info, onExitAbility);
        ExitAbility();
    }
}

public class Ability : MonoUpdatable
{
    public Fix Cooldown = Fix.One * 3;
    public int GetPlayerId() => GetComponent<AbilityMonoBehaviour>()?.GetPlayerId() ?? -1;
}

public class AbilityReadyIndicator : MonoBehaviour
{
    SpriteRenderer spriteRen;
    public void Init() { GetSpriteRen(); }
    public SpriteRenderer GetSpriteRen() => spriteRen ?? (spriteRen = GetComponent<SpriteRenderer>() ?? gameObject.AddComponent<SpriteRenderer>());
    public Sprite GetPrimarySprite() => GetSpriteRen().sprite;
    public void SetSprite(Sprite sprite, bool isPrimary) { GetSpriteRen().sprite = sprite; }
    public void SetColor(Color color) { GetSpriteRen().color = color; }
}

public struct NamedSprite
{
    public string name;
    public Sprite sprite;
    public GameObject associatedGameObject;
    public bool isOffensiveAbility;

    public NamedSprite(string name, Sprite sprite, GameObject associatedGameObject, bool isOffensiveAbility)
    {
        this.name = name;
        this.sprite = sprite;
        this.associatedGameObject = associatedGameObject;
        this.isOffensiveAbility = isOffensiveAbility;
    }
}

public class NamedSpriteList : ScriptableObject
{
    public List<NamedSprite> sprites = new List<NamedSprite>();

    public int IndexOf(Sprite sprite)
    {
        for (int i = 0; i < sprites.Count; i++) if (sprites[i].sprite == sprite) return i;
        return -1;
    }
}

public class DynamicAbilityPickup : MonoUpdatable
{
    public NamedSpriteList abilityIcons;
    public Fix SwapAbilityPeriod = Fix.One * 4;
    public Fix disabledSeconds = Fix.One / 2;
    public GameObject abilityPrefab;
    public Sprite currentSprite;
    Fix swapTimer;
    Fix age;

    public void InitPickup(GameObject ability, Sprite sprite, Vec2 velocity)
    {
        abilityPrefab = ability;
        currentSprite = sprite;
        if (abilityIcons == null) abilityIcons = SteamManager.instance?.abilityIcons;
        // The pickup leaves with the given velocity and falls like a thrown body.
        BoplBody body = GetComponent<BoplBody>() ?? gameObject.AddComponent<BoplBody>();
        body.velocity = velocity;
        Updater.RegisterUpdatable(body);
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        age += simDeltaTime;
        swapTimer += simDeltaTime;
        if (swapTimer >= SwapAbilityPeriod) { swapTimer = Fix.Zero; SwapToRandomAbility(); }
        if (age < disabledSeconds) return;
        FixTransform ft = GetComponent<FixTransform>();
        if (ft == null) return;
        foreach (SlimeController sc in FindObjectsOfType<SlimeController>())
        {
            if (sc.IsDestroyed || !sc.hasSpawned) continue;
            if (Vec2.Distance(sc.body.position, ft.position) < Fix.One * 2) { OnCollide(sc); return; }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwapToRandomAbility()
    {
        if (abilityIcons == null || abilityIcons.sprites.Count < 2) return;
        NamedSprite ns = abilityIcons.sprites[Updater.RandomInt(1, abilityIcons.sprites.Count)];
        abilityPrefab = ns.associatedGameObject;
        currentSprite = ns.sprite;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(SlimeController sc)
    {
        if (abilityPrefab == null || sc == null) return;
        GameObject go = FixTransform.InstantiateFixed(abilityPrefab, sc.body.position);
        AbilityMonoBehaviour ab = go.GetComponent<AbilityMonoBehaviour>();
        if (ab != null) sc.AddAbility(ab, currentSprite, abilityPrefab);
        AudioManager.Get()?.Play("abilityPickup");
        Updater.DestroyFix(gameObject);
    }
}

public class AbilitySpawner : MonoUpdatable
{
    public Fix SpawnDelay = Fix.One * 10;
    public int MaxSpawns = 3;
    public DynamicAbilityPickup pickupPrefab;
    Fix timer;
    int spawned;

    private void Awake() => Updater.RegisterUpdatable(this);

    public override void UpdateSim(Fix simDeltaTime)
    {
        timer += simDeltaTime;
        if (timer >= SpawnDelay && spawned < MaxSpawns) { timer = Fix.Zero; Spawn(); }
    }

    public void Spawn()
    {
        if (pickupPrefab == null) return;
        spawned++;
        Vec2 pos = GetComponent<FixTransform>()?.position ?? Vec2.zero;
        DynamicAbilityPickup p = FixTransform.InstantiateFixed(pickupPrefab, pos);
        p.gameObject.SetActive(true);
        p.SwapToRandomAbility();
    }
}
