// Stand-in for the game's slime (SlimeController, PlayerBody, PlayerPhysics, PlayerCollision), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public class SpriteFrame
{
    public Sprite sprite;
    public int duration = 1;
}

public class AnimationData
{
    public int defaultFrameDuration = 4;
    readonly Dictionary<string, SpriteFrame[]> animations = new Dictionary<string, SpriteFrame[]>();
    public SpriteFrame[] GetAnimation(string name) => animations.TryGetValue(name, out SpriteFrame[] f) ? f : new SpriteFrame[0];
}

public class SpriteAnimator : MonoBehaviour
{
    public int fps = 12;
    public SpriteRenderer spriteRen;
}

public class PlayerBody : MonoUpdatable
{
    public FixTransform fixtrans;
    public Vec2 prevPosition;
    public Vec2 selfImposedVelocity;
    public Vec2 externalVelocity;
    public bool simulated = true;

    public Vec2 position
    {
        get => fixtrans != null ? fixtrans.position : Vec2.zero;
        set { if (fixtrans != null) fixtrans.position = value; }
    }

    public void AddForce(Vec2 force) { externalVelocity += force; }
}

public class PlayerPhysics : MonoUpdatable
{
    public Fix maxSpeed = (Fix)14;
    public Fix jumpStrength = (Fix)24;
    public Fix accel = (Fix)90;
    public Fix airAccel = (Fix)60;
    public Fix gravity_accel = (Fix)60;
    public Fix gravity_modifier = Fix.One;
    public Fix PlatformSlipperyness01 = Fix.Zero;
    public Fix IcePlatformSlipperyness01 = (Fix)0.9;
    public bool ApplyGravity = true;
    internal StickyRoundedRectangle ground;
    PlayerBody body;
    SlimeController slime;

    public bool IsGrounded() => ground != null;

    public void UnGround(bool keepVelocity, bool ignorePlatform) { ground = null; }

    public void AttachToGround(StickyRoundedRectangle platform, Vec2 point)
    {
        ground = platform;
        if (body != null) body.position = point;
    }

    public void UpdateScale()
    {
        if (slime == null) return;
        float s = (float)slime.player.Scale;
        transform.localScale = new Vector3(s, s, 1f);
    }

    internal void Simulate(SlimeController sc, Fix dt)
    {
        slime = sc;
        body = sc.body;
        Player p = sc.player;
        Fix h = sc.suppressInput ? Fix.Zero : p.HorizontalAxis();
        Vec2 v = body.selfImposedVelocity;
        Fix target = h * maxSpeed;
        Fix step = (IsGrounded() ? accel : airAccel) * dt;
        v.x = Fix.Abs(target - v.x) <= step ? target : v.x + (target > v.x ? step : -step);
        if (!sc.suppressInput && IsGrounded() && p.jumpButton_PressedThisFrame())
        {
            v.y = jumpStrength;
            UnGround(true, false);
        }
        if (ApplyGravity && !IsGrounded()) v.y -= gravity_accel * gravity_modifier * dt;
        body.selfImposedVelocity = v;
        body.externalVelocity = body.externalVelocity * (Fix.One - Fix.Min(Fix.One, (Fix)3 * dt));
        if (!body.simulated) return;
        body.prevPosition = body.position;
        Vec2 pos = body.position + (body.selfImposedVelocity + body.externalVelocity) * dt;
        Fix radius = p.Scale / 2;
        if (ground != null && !ground.IsDestroyed && ground.IsOnTop(pos, radius + (Fix)0.05)) pos.y = ground.Top() + radius;
        else ground = null;
        if (ground == null && body.selfImposedVelocity.y + body.externalVelocity.y <= Fix.Zero)
        {
            foreach (StickyRoundedRectangle r in DetPhysics.Get().Platforms())
            {
                if (!r.IsOnTop(pos, radius) || body.prevPosition.y - radius < r.Top() - (Fix)0.5) continue;
                pos.y = r.Top() + radius;
                ground = r;
                body.selfImposedVelocity = new Vec2(body.selfImposedVelocity.x, Fix.Zero);
                body.externalVelocity = new Vec2(body.externalVelocity.x, Fix.Zero);
                break;
            }
        }
        body.position = pos;
    }
}

public class PlayerCollision : MonoUpdatable, IPlayerIdHolder
{
    public ReviveEffect reviveEffectPrefab;
    internal SlimeController slime;
    uint invulnerableMask;

    public int GetPlayerId() => slime != null ? slime.GetPlayerId() : -1;

    public void SetInvulnerable(bool invulnerable, uint mask)
    {
        if (invulnerable) invulnerableMask |= mask; else invulnerableMask &= ~mask;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool killPlayer(int killerId, bool suicide = false, bool instaKill = false, CauseOfDeath causeOfDeath = CauseOfDeath.Other)
    {
        if (slime == null || slime.player == null || !slime.player.IsAlive) return false;
        if (invulnerableMask != 0 && !instaKill) return false;
        Player p = slime.player;
        p.Kill(killerId, Updater.SimulationTicks);
        p.CauseOfDeath = causeOfDeath;
        slime.hasSpawned = false;
        slime.gameObject.SetActive(false);
        GameSessionHandler.ReportDeath(p, killerId, causeOfDeath);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KillPlayerOnCollision(int killerId, CauseOfDeath causeOfDeath) => killPlayer(killerId, false, false, causeOfDeath);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(CollisionInformation collision)
    {
        MonoBehaviour other = collision?.colliderPP?.monobehaviourCollider;
        if (other != null && other.GetComponent<Arrow>() != null) KillPlayerOnCollision(other.GetComponent<Item>()?.OwnerId ?? -1, CauseOfDeath.Other);
    }
}

public class SlimeController : MonoUpdatable, IPlayerIdHolder
{
    public Player player;
    public int playerNumber;
    public PlayerBody body;
    public PlayerPhysics playerPhysics;
    public PlayerCollision playerCollision;
    public List<AbilityMonoBehaviour> abilities = new List<AbilityMonoBehaviour>();
    public Fix[] abilityCooldownTimers = new Fix[3];
    public AbilityReadyIndicator[] AbilityReadyIndicators = new AbilityReadyIndicator[0];
    public int nextAbiltityToChangeOnPickup;
    public DynamicAbilityPickup abilityPickupPrefab;
    public NamedSpriteList abilityIcons;
    public NamedSpriteList abilityIconsFull;
    public NamedSpriteList abilityIconsDemo;
    public AnimationData animData = new AnimationData();
    public SpriteAnimator bodyAnimator;
    public bool hasSpawned;
    public bool HasSpawned => hasSpawned;
    public bool suppressInput;
    public bool swallowing;
    public SlimeController playerToEat;
    bool facingRight = true;
    int activeAbility = -1;

    public int GetPlayerId() => player != null ? player.Id : -1;
    public SpriteRenderer GetPlayerSprite() => GetComponent<SpriteRenderer>();
    public PlayerCollision GetPlayerCollision() => playerCollision;
    public PlayerCollision GetActivePlayerCollision() => gameObject.activeInHierarchy && hasSpawned ? playerCollision : null;
    public bool isFacingRight() => facingRight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        hasSpawned = true;
        for (int i = 0; i < abilityCooldownTimers.Length; i++) abilityCooldownTimers[i] = Fix.Zero;
    }

    public void PrepareToRevive(Vec2 position)
    {
        gameObject.SetActive(true);
        body.position = position;
    }

    public void ReSpawn(Vec2 position)
    {
        gameObject.SetActive(true);
        body.position = position;
        body.prevPosition = position;
        body.selfImposedVelocity = Vec2.zero;
        body.externalVelocity = Vec2.zero;
        playerPhysics.UnGround(false, false);
        hasSpawned = true;
    }

    public bool isAbilityReady(int abilityIndex)
    {
        if (abilityIndex < 0 || abilityIndex >= abilities.Count || abilities[abilityIndex] == null || abilityIndex >= abilityCooldownTimers.Length) return false;
        return abilityCooldownTimers[abilityIndex] >= abilities[abilityIndex].GetCooldown();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool isAbilityCastable(int abilityIndex) => hasSpawned && player != null && player.CanUseAbilities && activeAbility < 0 && isAbilityReady(abilityIndex);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterAbility(int abilityIndex, bool isCastByForce)
    {
        AbilityMonoBehaviour ab = abilities[abilityIndex];
        abilityCooldownTimers[abilityIndex] = Fix.Zero;
        activeAbility = abilityIndex;
        PlayerInfo info = new PlayerInfo
        {
            playerId = GetPlayerId(), AbilityButtonUsedIndex012 = abilityIndex, isFacingRight = facingRight,
            position = body.position
        };
        ab.gameObject.SetActive(true);
        ab.EnterAbility(info, ExitAbility);
    }

    void ExitAbility(AbilityExitInfo exitInfo) { activeAbility = -1; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAbility(AbilityMonoBehaviour ability, Sprite icon, GameObject prefab)
    {
        int slot = Mathf.Clamp(nextAbiltityToChangeOnPickup, 0, 2);
        while (abilities.Count <= slot) abilities.Add(null);
        AbilityMonoBehaviour old = abilities[slot];
        if (old != null && old != ability) Updater.DestroyFix(old.gameObject);
        abilities[slot] = ability;
        ability.transform.SetParent(transform, false);
        Updater.RegisterUpdatable(ability);
        if (slot < abilityCooldownTimers.Length) abilityCooldownTimers[slot] = Fix.Zero;
        if (player != null)
        {
            while (player.Abilities.Count <= slot) player.Abilities.Add(null);
            while (player.AbilityIcons.Count <= slot) player.AbilityIcons.Add(null);
            player.Abilities[slot] = prefab;
            player.AbilityIcons[slot] = icon;
        }
        if (slot < AbilityReadyIndicators.Length && AbilityReadyIndicators[slot] != null) AbilityReadyIndicators[slot].SetSprite(icon, true);
        nextAbiltityToChangeOnPickup = (slot + 1) % Mathf.Max(1, abilities.Count);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAdditionalAbility(AbilityMonoBehaviour ability, Sprite icon, GameObject prefab)
    {
        nextAbiltityToChangeOnPickup = abilities.Count;
        AddAbility(ability, icon, prefab);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Bite() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Swallow() { swallowing = true; }

    public void FinishEating()
    {
        swallowing = false;
        playerToEat = null;
    }

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (!hasSpawned || player == null) return;
        Fix timeScale = player.isProtectedFromTimeStop ? Fix.One : GameTime.PlayerTimeScale;
        for (int i = 0; i < abilityCooldownTimers.Length; i++) abilityCooldownTimers[i] += simDeltaTime * timeScale;
        Fix h = player.HorizontalAxis();
        if (h > Fix.Zero) facingRight = true;
        else if (h < Fix.Zero) facingRight = false;
        if (!suppressInput)
            for (int i = 0; i < abilities.Count && i < 3; i++)
                if (player.AbilityButtonIsDown(i) && isAbilityCastable(i)) { EnterAbility(i, false); break; }
        playerPhysics.Simulate(this, simDeltaTime * timeScale);
        if (body.position.y < SceneBounds.waterHeight || (KillZone.instance != null && (float)body.position.y < KillZone.instance.WaterHeight))
            playerCollision.killPlayer(GetPlayerId(), true, true, CauseOfDeath.Drowned);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (body != null) transform.position = new Vector3((float)body.position.x, (float)body.position.y, 0f);
    }
}
