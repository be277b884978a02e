// Stand-in for the game's ability objects and items (time stop, explosions, black hole, smoke, grenades, dash, revive, ...), written from the plug-in's calls.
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

public class ThrowItem2 : MonoUpdatable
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

    private void Awake() => Updater.RegisterUpdatable(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnterAbility()
    {
        charging = true;
        throwForce = minThrowForce;
        SpawnGrenade();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (!charging) return;
        throwForce = Fix.Min(maxThrowForce, throwForce + ThrowForceGainSpeed * simDeltaTime);
        if (throwForce >= maxThrowForce) Fire();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnGrenade()
    {
        if (ItemPrefab == null) return;
        FixTransform ft = GetComponent<FixTransform>();
        grenadeBody = FixTransform.InstantiateFixed(ItemPrefab, ft != null ? ft.position : (Vec2)transform.position);
        grenade = grenadeBody != null ? grenadeBody.GetComponent<Grenade>() : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire()
    {
        charging = false;
        if (grenadeBody != null) grenadeBody.AddForce(Vec2.NormalizedSafe(new Vec2(Fix.One, Fix.One)) * throwForce, ForceMode2D.Impulse);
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

public class Arrow : MonoUpdatable
{
    public bool hasLanded;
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
