// Stand-in for the game's ability objects and items (time stop, explosions, black hole, smoke, grenade throws, bow and arrows, dash, revive, ...), written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public class Item : MonoBehaviour, IPlayerIdHolder
{
    public int OwnerId = -1;

    public int GetPlayerId() => OwnerId;
}

public class TimeStop : MonoUpdatable
{
    public AnimationCurve InversionSphereScale = AnimationCurve.Constant(0f, 1f, 1f);
    public AnimationCurve ExitAlpha = AnimationCurve.Constant(0f, 1f, 1f);
    public float duration = 3f;
    public float musicFadeOutStrength = 1f;
    public SpriteRenderer inversionSphere;
    public int casterId = -1;
    private Fix elapsed;
    private bool ended;

    private void Awake() => Updater.RegisterUpdatable(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerId(int id)
    {
        casterId = id;
        GameTime.PlayerTimeScale = Fix.Zero;
        UpdateTimeScaleProtection();
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (ended) return;
        elapsed += simDeltaTime;
        UpdateTimeScaleProtection();
        if (elapsed >= (Fix)duration)
        {
            End();
            Updater.DestroyFix(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTimeScaleProtection()
    {
        PlayerHandler handler = PlayerHandler.Get();
        if (handler == null) return;
        foreach (Player p in handler.PlayerList())
            if (p != null) p.isProtectedFromTimeStop = p.Id == casterId;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void End()
    {
        if (ended) return;
        ended = true;
        GameTime.PlayerTimeScale = Fix.One;
        PlayerHandler handler = PlayerHandler.Get();
        if (handler == null) return;
        foreach (Player p in handler.PlayerList())
            if (p != null) p.isProtectedFromTimeStop = false;
    }
}

public class Explosion : MonoUpdatable
{
    public bool canHurtOwner;
    public bool igniteFlammables;
    public int PlayerOwnerId { get; set; }
}

public class BlackHole : MonoUpdatable
{
    public Vec2 velocity;
    public Fix targetSize = Fix.One;
    public DPhysicsCircle dCircle;

    private void Awake()
    {
        if (dCircle == null) dCircle = GetComponent<DPhysicsCircle>();
        Updater.RegisterUpdatable(this);
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        FixTransform ft = GetComponent<FixTransform>();
        if (ft == null) return;
        ft.position = ft.position + velocity * simDeltaTime;
        if (dCircle != null) { dCircle.position = ft.position; dCircle.velocity = velocity; }
    }

    public void AddForce(Vec2 force) => velocity += force;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Fix GravityForce(FixTransform fixTrans)
    {
        FixTransform own = GetComponent<FixTransform>();
        if (own == null || fixTrans == null) return Fix.Zero;
        Fix sqr = Vec2.SqrMagnitude(own.position - fixTrans.position);
        return targetSize / Fix.Max(sqr, Fix.One);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(CollisionInformation collision) { }
}

public class FlammableSmoke : MonoUpdatable
{
    public SpriteRenderer childSpriteRen;
    public Item item;
    public bool isIgnited;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (item == null) item = GetComponent<Item>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Init() { }

    public void SetPlayerOwnerId(int id)
    {
        if (item == null) item = gameObject.AddComponent<Item>();
        item.OwnerId = id;
    }

    public void Ignite() => isIgnited = true;
}

public class SmokeGrenadeExplode2 : MonoUpdatable
{
    public FlammableSmoke Smoke;
    public Item idHolder;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnCloud()
    {
        if (Smoke == null) return;
        FixTransform ft = GetComponent<FixTransform>();
        FlammableSmoke cloud = FixTransform.InstantiateFixed(Smoke, ft != null ? ft.position : (Vec2)transform.position);
        if (cloud == null) return;
        cloud.SetPlayerOwnerId(idHolder != null ? idHolder.OwnerId : -1);
        cloud.Init();
    }
}

public class Grenade : MonoUpdatable
{
    public Item item;
    public Fix fuseTime = (Fix)1.5;
    private Fix elapsed;

    private void Awake() => Updater.RegisterUpdatable(this);

    public override void UpdateSim(Fix simDeltaTime)
    {
        elapsed += simDeltaTime;
        if (elapsed < fuseTime) return;
        GetComponent<SmokeGrenadeExplode2>()?.SpawnCloud();
        Updater.DestroyFix(gameObject);
    }
}

public class ThrowItem2 : AbilityMonoBehaviour
{
    public BoplBody ItemPrefab;
    public Fix minThrowForce = (Fix)10;
    public Fix maxThrowForce = (Fix)40;
    public Fix ThrowForceGainSpeed = (Fix)30;
    public GameObject dummy;
    public GameObject aimIndicator;
    public Grenade grenade;
    public BoplBody grenadeBody;
    private Fix throwForce;
    private bool charging;

    public override void EnterAbility(PlayerInfo info, System.Action<AbilityExitInfo> onExitAbility)
    {
        base.EnterAbility(info, onExitAbility);
        OnEnterAbility();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnterAbility()
    {
        charging = true;
        throwForce = minThrowForce;
        SpawnGrenade();
    }

    /// <summary>Charges while the ability button is held, holding the grenade at the thrower; throws on release or at full force.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (!charging) return;
        Player p = PlayerHandler.Get().GetPlayer(GetPlayerId());
        if (grenadeBody != null && p != null) { grenadeBody.position = p.Position; grenadeBody.velocity = Vec2.zero; }
        throwForce = Fix.Min(maxThrowForce, throwForce + ThrowForceGainSpeed * simDeltaTime);
        if (throwForce >= maxThrowForce || p == null || !p.AbilityButtonIsDown(playerInfo.AbilityButtonUsedIndex012)) Fire();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnGrenade()
    {
        if (ItemPrefab == null) return;
        Player p = PlayerHandler.Get().GetPlayer(GetPlayerId());
        grenadeBody = FixTransform.InstantiateFixed(ItemPrefab, p != null ? p.Position : GetComponent<FixTransform>().position);
        Item item = grenadeBody.GetComponent<Item>();
        if (item != null) item.OwnerId = GetPlayerId();
        grenade = grenadeBody.GetComponent<Grenade>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire()
    {
        charging = false;
        Player p = PlayerHandler.Get().GetPlayer(GetPlayerId());
        if (grenadeBody != null) grenadeBody.AddForce((p != null ? p.AimVector() : Vec2.right) * throwForce, ForceMode2D.Impulse);
        ExitAbility();
    }
}

public class Dash : InstantAbility
{
    public override void EnterAbility(PlayerInfo info, System.Action<AbilityExitInfo> onExitAbility)
    {
        playerInfo = info;
        performDash();
        base.EnterAbility(info, onExitAbility);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void performDash()
    {
        Player p = PlayerHandler.Get().GetPlayer(playerInfo.playerId);
        if (p?.Slime != null) p.Slime.body.externalVelocity = p.AimVector() * (Fix)30;
    }
}

/// <summary>Shoots an Arrow body along the player's aim.</summary>
public class Bow : InstantAbility
{
    public BoplBody ArrowPrefab;
    public Fix ArrowSpeed = (Fix)60;

    public override void EnterAbility(PlayerInfo info, System.Action<AbilityExitInfo> onExitAbility)
    {
        Player p = PlayerHandler.Get().GetPlayer(info.playerId);
        if (ArrowPrefab != null && p != null)
        {
            Vec2 aim = p.AimVector();
            BoplBody arrow = FixTransform.InstantiateFixed(ArrowPrefab, p.Position + aim * (Fix)1.5);
            arrow.GetComponent<Item>().OwnerId = info.playerId;
            arrow.velocity = aim * ArrowSpeed;
        }
        base.EnterAbility(info, onExitAbility);
    }
}

/// <summary>Flies until it comes to rest (hasLanded), colliding with every player it passes.</summary>
public class Arrow : MonoUpdatable
{
    public bool hasLanded;

    public override void UpdateSim(Fix simDeltaTime)
    {
        BoplBody body = GetComponent<BoplBody>();
        if (hasLanded || body == null) return;
        if (body.velocity == Vec2.zero) { hasLanded = true; return; }
        CollisionInformation hit = new CollisionInformation { colliderPP = new PhysicsParent { monobehaviourCollider = this, fixTrans = body.GetFixTransform() } };
        foreach (SlimeController sc in FindObjectsOfType<SlimeController>())
            if (sc.hasSpawned && Vec2.Distance(sc.body.position, body.position) <= sc.player.Scale / 2 + Fix.One / 2) sc.playerCollision.OnCollide(hit);
    }
}

public class Boulder : MonoUpdatable { }

public class ForceArrow : MonoBehaviour { }

public class RandomAbility : MonoBehaviour { }

public class Revive : MonoUpdatable { }

public class RevivePositionIndicator : MonoBehaviour { }

public class ReviveEffect : MonoBehaviour
{
    public SlimeController emptyPlayerPrefab;
    public GameObject[] AbilityReadyIndicators;
    public TeamColors teamColors;
}
