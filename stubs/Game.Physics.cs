// Stand-in for the game's deterministic physics (FixTransform, BoplBody, platforms, raycasts, water), written from the plug-in's calls.
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

public interface IPhysicsCollider
{
    bool enabled { get; set; }
    void UpdatePhysicsPositions();
}

public class FixTransform : MonoUpdatable
{
    Vec2 pos;
    public Vector3 startScale { get; private set; } = Vector3.one;

    public Vec2 position
    {
        get => pos;
        set { pos = value; SyncTransform(); }
    }

    public void SyncTransform() { transform.position = new Vector3((float)pos.x, (float)pos.y, transform.position.z); }

    public static GameObject InstantiateFixed(GameObject prefab, Vec2 position)
    {
        GameObject go = Object.Instantiate(prefab);
        go.hideFlags = HideFlags.None;
        go.SetActive(true);
        FixTransform ft = go.GetComponent<FixTransform>() ?? go.AddComponent<FixTransform>();
        ft.position = position;
        foreach (MonoUpdatable u in go.GetComponentsInChildren<MonoUpdatable>(true)) Updater.RegisterUpdatable(u);
        return go;
    }

    public static T InstantiateFixed<T>(T prefab, Vec2 position) where T : Component
    {
        GameObject go = InstantiateFixed(prefab.gameObject, position);
        return go.GetComponent<T>();
    }
}

public class BoplBody : MonoUpdatable
{
    public Fix gravityScale = Fix.One;
    public Fix mass = Fix.One;
    public Vec2 velocity { get; set; }

    public FixTransform GetFixTransform() => GetComponent<FixTransform>() ?? gameObject.AddComponent<FixTransform>();

    public Vec2 position
    {
        get => GetFixTransform().position;
        set => GetFixTransform().position = value;
    }

    public void AddForce(Vec2 force, ForceMode2D mode = ForceMode2D.Force)
    {
        velocity += mode == ForceMode2D.Impulse ? force / mass : force * Updater.SimDeltaTime / mass;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        velocity += new Vec2(Fix.Zero, -(Fix)30 * gravityScale * simDeltaTime);
        Vec2 next = position + velocity * simDeltaTime;
        foreach (StickyRoundedRectangle r in DetPhysics.Get().Platforms())
            if (velocity.y < Fix.Zero && position.y >= r.Top() && next.y <= r.Top() && Fix.Abs(next.x - r.Center.x) <= r.extents.x + r.radius)
            {
                next.y = r.Top();
                velocity = Vec2.zero;
                break;
            }
        position = next;
    }
}

public class DPhysicsCircle : MonoUpdatable, IPhysicsCollider
{
    public bool initHasBeenCalled = true;
    public Vec2 position;
    public Vec2 velocity;
    public Fix radius = Fix.One / 2;
    public void UpdatePhysicsPositions() { FixTransform ft = GetComponent<FixTransform>(); if (ft != null) position = ft.position; }
}

public class DPhysicsBox : MonoUpdatable, IPhysicsCollider
{
    public bool initHasBeenCalled = true;
    public Vec2 position;
    public Vec2 velocity;
    public void UpdatePhysicsPositions() { FixTransform ft = GetComponent<FixTransform>(); if (ft != null) position = ft.position; }
}

public class DPhysicsRoundedRect : MonoUpdatable, IPhysicsCollider
{
    public bool initHasBeenCalled = true;
    public Vec2 position;
    public Vec2 velocity;
    public void UpdatePhysicsPositions() { FixTransform ft = GetComponent<FixTransform>(); if (ft != null) position = ft.position; }
}

public class StickyRoundedRectangle : MonoUpdatable
{
    public Vec2 extents = new Vec2((Fix)10, Fix.One);
    public Fix radius = Fix.One / 2;

    public Vec2 Center => GetComponent<FixTransform>()?.position ?? Vec2.zero;
    public Fix totalHeight() => extents.y * 2 + radius * 2;
    public Fix Top() => Center.y + extents.y + radius;
    public SpriteRenderer GetSpriteRenderer() => GetComponent<SpriteRenderer>();

    internal bool IsOnTop(Vec2 p, Fix r) => Fix.Abs(p.x - Center.x) <= extents.x + radius && p.y - r <= Top() && p.y - r >= Top() - (Fix)1.5;

    public Vec2 GetClosestPoint(Vec2 p)
    {
        Vec2 c = Center;
        Fix hx = extents.x + radius, hy = extents.y + radius;
        Vec2 q = new Vec2(Fix.Clamp(p.x, c.x - hx, c.x + hx), Fix.Clamp(p.y, c.y - hy, c.y + hy));
        if (q != p) return q;
        Fix dx = hx - Fix.Abs(p.x - c.x), dy = hy - Fix.Abs(p.y - c.y);
        if (dx < dy) return new Vec2(p.x >= c.x ? c.x + hx : c.x - hx, p.y);
        return new Vec2(p.x, p.y >= c.y ? c.y + hy : c.y - hy);
    }

    public Vec2 currentNormal(Vec2 pointOnSurface)
    {
        Vec2 c = Center;
        Fix dx = Fix.Abs(pointOnSurface.x - c.x) - (extents.x + radius), dy = Fix.Abs(pointOnSurface.y - c.y) - (extents.y + radius);
        if (dx > dy) return pointOnSurface.x >= c.x ? Vec2.right : Vec2.left;
        return pointOnSurface.y >= c.y ? Vec2.up : Vec2.down;
    }

    public void DropAllAttachedPlayers(int playerId, Fix force)
    {
        foreach (SlimeController sc in FindObjectsOfType<SlimeController>())
            if (sc.playerPhysics != null && sc.playerPhysics.ground == this) sc.playerPhysics.UnGround(true, true);
    }
}

public struct RaycastInformation
{
    public Vec2 nearPos;
    public Fix nearDist;
    public StickyRoundedRectangle pp;
    public bool HitSomething() => pp != null;
}

public class DetPhysics
{
    static DetPhysics instance;
    public static DetPhysics Get() => instance ?? (instance = new DetPhysics());

    public List<StickyRoundedRectangle> Platforms()
    {
        List<StickyRoundedRectangle> r = new List<StickyRoundedRectangle>();
        foreach (StickyRoundedRectangle p in Object.FindObjectsOfType<StickyRoundedRectangle>()) if (!p.IsDestroyed) r.Add(p);
        return r;
    }

    public RaycastInformation RaycastToClosestRoundedRect(Vec2 origin, Vec2 direction, Fix maxDist)
    {
        RaycastInformation best = new RaycastInformation { nearDist = maxDist };
        Vec2 dir = Vec2.NormalizedSafe(direction);
        foreach (StickyRoundedRectangle p in Platforms())
        {
            Vec2 c = p.Center;
            Fix hx = p.extents.x + p.radius, hy = p.extents.y + p.radius;
            Fix tMin = Fix.Zero, tMax = maxDist;
            if (!Slab(origin.x, dir.x, c.x - hx, c.x + hx, ref tMin, ref tMax) || !Slab(origin.y, dir.y, c.y - hy, c.y + hy, ref tMin, ref tMax)) continue;
            if (tMin > best.nearDist || (best.pp != null && tMin == best.nearDist)) continue;
            best.pp = p;
            best.nearDist = tMin;
            best.nearPos = origin + dir * tMin;
        }
        return best;
    }

    static bool Slab(Fix o, Fix d, Fix min, Fix max, ref Fix tMin, ref Fix tMax)
    {
        if (Fix.Abs(d) < (Fix)0.0001) return o >= min && o <= max;
        Fix t1 = (min - o) / d, t2 = (max - o) / d;
        if (t1 > t2) { Fix t = t1; t1 = t2; t2 = t; }
        tMin = Fix.Max(tMin, t1);
        tMax = Fix.Min(tMax, t2);
        return tMin <= tMax;
    }
}

public class CollisionInformation
{
    public PhysicsParent colliderPP;
    public IPhysicsCollider collider;
}

public class PhysicsParent
{
    public MonoBehaviour monobehaviourCollider;
    public FixTransform fixTrans;
}

public class SceneBounds
{
    public static Fix waterHeight = (Fix)(-12);
    public static Fix Left = (Fix)(-60), Right = (Fix)60, Top = (Fix)60;
    public static bool IsInSceneBounds(Vec2 pos) => pos.x >= Left && pos.x <= Right && pos.y >= waterHeight && pos.y <= Top;
}

public class KillZone : MonoBehaviour
{
    public static KillZone instance;
    public float WaterHeight = -12f;
    private void Awake() { instance = this; }
    public void SpawnWaterSplash(Vector2 position) { }
}

public static class GameTime
{
    public static Fix PlayerTimeScale = Fix.One;
}

public class FollowTransform : MonoBehaviour
{
    public Transform Leader;
    private void LateUpdate() { if (Leader != null) transform.position = Leader.position; }
}

public class TeamColors
{
    public class TeamColor
    {
        public Color fill;
    }
    public TeamColor[] teamColors = new TeamColor[0];
}
