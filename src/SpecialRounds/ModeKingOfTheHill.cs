/*
 * Runs a king-of-the-hill round: once every player has spawned, a circular zone is placed on a
 * platform and moved every 25 seconds of simulation time, and each tick counts the alive slimes
 * inside it. A lone occupant gains capture percent, two or more pause capture, and each player's
 * progress is kept across relocations. Reaching 100 kills every other alive slime, credited to the
 * winner. A Harmony postfix on PlayerCollision.killPlayer reports successful kills to the current
 * instance, which records direct killers so a winner who never killed can get an achievement.
 * OnRoundStart calls OnCleanup first, which resets progress, visuals and the HUD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoplAnimePack.Abilities;
using BoplFixedMath;
using UnityEngine;
using HarmonyLib;

namespace BoplAnimePack.SpecialRounds;

public sealed class ModeKingOfTheHill : ISpecialRoundMode
{
    /// <summary>
    /// Set by every constructor call, so the Harmony patch only notifies the most recently created
    /// instance.
    /// </summary>
    public static ModeKingOfTheHill? Instance { get; private set; }

    public SpecialRoundType ModeType => SpecialRoundType.KingOfTheHill;
    public bool IsActive { get; private set; }

    /// <summary>
    /// A slime counts as inside when its distance from the zone centre is at most this; the ring is
    /// drawn at twice this size.
    /// </summary>
    private static readonly Fix ZoneRadius = (Fix)4.4;
    private const float CaptureRatePerSec = 6.25f; // 16 seconds solo to take the hill

    private DeterministicRng _rng;
    
    private Vec2 _zonePos;
    /// <summary>
    /// Counts down in simulation time and starts only after the zone first spawns; it is reset to
    /// 25 at round start and after each relocation.
    /// </summary>
    private Fix _relocateTimer;
    private bool _zoneSpawned;

    /// <summary>
    /// Capture percent per player id. It is not capped here; only the status text clamps it to 100.
    /// </summary>
    private readonly Dictionary<int, float> _progress = new();
    private readonly HashSet<int> _madeDirectKill = new();
    
    /// <summary>
    /// True only while TriggerHillVictory runs its kill loop, so the kills it causes are not
    /// recorded by NotifyKill.
    /// </summary>
    private bool _isZoneFinishKill;

    private SpriteRenderer? _zoneRingSr;
    private SpriteRenderer? _zoneGlowSr;

    public ModeKingOfTheHill()
    {
        Instance = this;
    }

    public void OnRoundStart(SpecialRoundContext ctx)
    {
        OnCleanup();
        
        IsActive = true;
        // Mixes the round seed with a fixed constant, so zone placement depends only on the seed.
        _rng = new DeterministicRng(ctx.Seed ^ 0x4B4F5448);
        
        _relocateTimer = (Fix)25.0;
        _zoneSpawned = false;
        _isZoneFinishKill = false;
    }

    public void OnSimTick(SpecialRoundContext ctx, Fix dt)
    {
        if (!IsActive) return;

        // Until every player is spawned, nothing else in the tick runs: no timer, no capture and
        // no HUD update.
        if (!_zoneSpawned && SpecialRoundHelpers.AreAllPlayersSpawned())
        {
            _zoneSpawned = true;
            RelocateZone();
        }

        if (!_zoneSpawned) return;

        _relocateTimer -= dt;
        if (_relocateTimer <= Fix.Zero) 
        { 
            _relocateTimer = (Fix)25.0; 
            RelocateZone(); 
        }

        var slimes = VfxHelper.GetAliveSlimes();
        // Sorting by player id gives a stable iteration order.
        slimes.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));

        int insideCount = 0; 
        int occupant = -1;
        for (int i = 0; i < slimes.Count; i++)
        {
            if (Vec2.Distance(_zonePos, VfxHelper.GetSlimePosition(slimes[i])) <= ZoneRadius) 
            {
                insideCount++; 
                occupant = slimes[i].GetPlayerId();
            }
        }

        Color col = new Color(1.0f, 0.84f, 0.2f, 0.9f); 
        string status;

        // Example: at dt = 1/60 a lone occupant gains about 0.104 percent per tick, starting from
        // 0 when the player has no entry yet.
        if (insideCount == 1 && occupant >= 0)
        {
            _progress.TryGetValue(occupant, out var p); 
            p += CaptureRatePerSec * (float)dt; 
            _progress[occupant] = p;
            
            col = new Color(0.28f, 0.98f, 0.46f, 0.94f); 
            status = $"ЗАХВАТ: {SpecialRoundHelpers.GetPlayerLabel(occupant)} ({Mathf.Min(100f, p):0}%)";
            
            // Returning here skips the visual and HUD update for the winning tick.
            if (p >= 100f) { TriggerHillVictory(occupant); return; }
        }
        else if (insideCount >= 2)
        {
            col = new Color(1.0f, 0.24f, 0.26f, 0.94f); 
            status = "⚔ СПОРНАЯ ЗОНА — ЗАХВАТ НА ПАУЗЕ";
        }
        else
        {
            // With an empty zone, the leader is shown only once their progress exceeds 1 percent.
            GetLeader(out var leader, out var leaderPct);
            status = (leader >= 0 && leaderPct > 1f) ? $"ЛИДЕР: {SpecialRoundHelpers.GetPlayerLabel(leader)} ({leaderPct:0}%)" : "ЗОНА СВОБОДНА — ЗАЙМИ ПЛАТФОРМУ!";
        }

        UpdateZoneVisuals(col, insideCount);
        // The HUD bar always shows the highest progress of any player, not that of the current
        // occupant.
        GetLeader(out int leaderId, out float displayPct);
        KothHudUi.EnsureInstance().SetDisplay(status, displayPct, (float)_relocateTimer, col);
    }

    private void RelocateZone()
    {
        // The first candidate is kept as a fallback. Up to five more are drawn, and the first one
        // more than 6.5 from the previous zone position replaces it.
        Vec2 point = SpecialRoundHelpers.FindSafePlatformPoint(ref _rng);
        for (int i = 0; i < 5; i++)
        {
            Vec2 p = SpecialRoundHelpers.FindSafePlatformPoint(ref _rng);
            if (Vec2.Distance(p, _zonePos) > (Fix)6.5) { point = p; break; }
        }
        _zonePos = point;

        // The sprites are created once and reused across relocations. UpdateZoneVisuals moves and
        // recolours them every tick.
        if (_zoneRingSr == null)
            _zoneRingSr = VfxHelper.CreateCircleVisual("KothZoneRing", _zonePos, (float)ZoneRadius * 2f, new Color(1.0f, 0.84f, 0.2f, 0.9f), 252, true, false);
        if (_zoneGlowSr == null)
            _zoneGlowSr = VfxHelper.CreateCircleVisual("KothZoneGlow", _zonePos, (float)ZoneRadius * 1.9f, new Color(1.0f, 0.84f, 0.2f, 0.18f), 251, false, true);
        
        AudioManager.Get()?.Play("abilityPickup");
    }

    private void UpdateZoneVisuals(Color col, int insideCount)
    {
        Vector3 pos = new Vector3((float)_zonePos.x, (float)_zonePos.y, -0.7f);
        // The pulse amplitude is 0.06 when occupied and 0.025 when empty, at 18 rad/s when
        // contested and 7 otherwise. For example, the ring scale swings between about 8.27 and
        // 9.33 while occupied.
        float pulse = 1f + (insideCount > 0 ? 0.06f : 0.025f) * Mathf.Sin(Time.time * (insideCount >= 2 ? 18f : 7f));

        if (_zoneRingSr != null)
        {
            _zoneRingSr.transform.position = pos;
            float sc = (float)ZoneRadius * 2f * pulse;
            _zoneRingSr.transform.localScale = new Vector3(sc, sc, 1f);
            _zoneRingSr.color = col;
        }
        if (_zoneGlowSr != null)
        {
            _zoneGlowSr.transform.position = pos;
            float sc = (float)ZoneRadius * 1.9f * pulse;
            _zoneGlowSr.transform.localScale = new Vector3(sc, sc, 1f);
            // The glow takes the state colour but keeps a fixed low alpha.
            _zoneGlowSr.color = new Color(col.r, col.g, col.b, 0.18f);
        }
    }

    private void TriggerHillVictory(int winnerId)
    {
        // The achievement check runs before the finishing kills, which are not recorded anyway.
        if (!_madeDirectKill.Contains(winnerId)) ModAchievements.TryUnlockForPlayer(winnerId, "koth_pacifist");
        AudioManager.Get()?.Play("explosion");
        
        // The finally block clears the flag even if a kill call throws.
        _isZoneFinishKill = true; 
        try
        {
            var slimes = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < slimes.Count; i++)
            {
                var s = slimes[i]; 
                if (s == null) continue;
                if (s.GetPlayerId() == winnerId) continue;
                
                // Prefers the active collision component and falls back to the plain one. Slimes
                // with neither are skipped.
                var pc = s.GetActivePlayerCollision() ?? s.GetPlayerCollision(); 
                if (pc == null) continue; 
                
                pc.killPlayer(winnerId, true, true, default(CauseOfDeath));
            }
        }
        finally { _isZoneFinishKill = false; }
    }

    /// <summary>
    /// Only a strictly greater value replaces the leader, so ties keep the first one enumerated.
    /// With no progress above 0 the result is -1 and 0.
    /// </summary>
    private void GetLeader(out int leaderId, out float maxPct)
    {
        leaderId = -1; 
        maxPct = 0f;
        foreach (var kv in _progress) 
        { 
            if (kv.Value > maxPct) 
            { 
                maxPct = kv.Value; 
                leaderId = kv.Key; 
            } 
        }
    }

    public void NotifyKill(int victimId, int killerId)
    {
        if (!IsActive || _isZoneFinishKill) return;
        // Self-kills and negative killer ids are not recorded.
        if (killerId >= 0 && killerId != victimId) _madeDirectKill.Add(killerId);
    }

    public void OnRoundEnd(SpecialRoundContext ctx)
    {
    }

    public void OnCleanup()
    {
        IsActive = false;
        _progress.Clear();
        _madeDirectKill.Clear();
        
        if (_zoneRingSr != null) UnityEngine.Object.Destroy(_zoneRingSr.gameObject);
        if (_zoneGlowSr != null) UnityEngine.Object.Destroy(_zoneGlowSr.gameObject);
        _zoneRingSr = null; 
        _zoneGlowSr = null;
        
        // EnsureInstance creates the HUD object if it does not exist yet, just to hide it.
        KothHudUi.EnsureInstance().Hide();
    }
}

[HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
internal static class Patch_Koth_Kill
{
    /// <summary>
    /// Runs only when killPlayer returned true, so failed kill attempts are not reported.
    /// </summary>
    private static void Postfix(PlayerCollision __instance, int killerId, bool __result)
    {
        if (__result && __instance != null)
            ModeKingOfTheHill.Instance?.NotifyKill(__instance.GetPlayerId(), killerId);
    }
}
