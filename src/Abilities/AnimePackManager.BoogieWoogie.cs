/*
 * Picks a target along a caster's aim and starts its effect, drawing the hint and hold-aim visuals
 * around it. CastBoogieWoogie either resolves a target at once (no ability instance) or starts a
 * hold session on AbilityHoldController, whose tick callback redraws the aim visuals and whose
 * release callback re-runs the target search. A found target goes to TriggerBoogieOrVoidDelay,
 * which either calls ExecuteBoogieSwapNow or queues a delayed PendingBoogieSwap when a slime is
 * chosen while the caster has no platform below. UpdateBoogieHighlights separately marks the
 * current target for each ready local caster, reusing highlight objects kept per caster id. The
 * methods share _pendingBoogies, _boogieHighlights, _boogieActiveCasters and _boogieLastAim.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace BoplAnimePack.Abilities;

public partial class AnimePackManager : MonoUpdatable
{
    /// <summary>
    /// Draws a jagged rift from origin along dir as three stacked line renderers (aura, edge, dark
    /// core) and emits inward-moving particles plus a growing crescent sprite. Everything is
    /// registered in _vfxs as TimedVfx so it shrinks and fades out. dir is used as given, so the
    /// rift spans length times its magnitude. The rift is pDir, the perpendicular (-d.y, d.x), used
    /// for jitter and particle offsets.
    /// </summary>
    private void SpawnHandoSpatialTearVfx(Vec2 origin, Vec2 dir, float length)
    {
    Vector3 o = new Vector3((float)origin.x, (float)origin.y, -1.2f);
    Vector3 d = new Vector3((float)dir.x, (float)dir.y, 0f);
    Vector3 pDir = new Vector3(-d.y, d.x, 0f);

    LineRenderer aura = VfxHelper.CreateLineVisual("HandoRiftAura", 3.1f, new Color(0.04f, 0.72f, 1f, 0.75f), 31, 26);
    LineRenderer edge = VfxHelper.CreateLineVisual("HandoRiftEdge", 1.75f, new Color(0.65f, 0.96f, 1f, 0.98f), 32, 26);
    LineRenderer voidCore = VfxHelper.CreateLineVisual("HandoRiftVoid", 0.92f, new Color(0.02f, 0.03f, 0.07f, 1f), 33, 26);

    // 26 points with p running from 0 to 1 in steps of 1/25. The sine envelope is zero at both
    // ends, so the rift stays pinned to origin and origin + d*length. At i = 12, p = 0.48 and env
    // ≈ 0.998, allowing the full ±0.78 sideways jitter.
    for (int i = 0; i < 26; i++)
    {
        float p = i / 25f;
        float env = Mathf.Sin(p * Mathf.PI);
        float jitter = (i == 0 || i == 25) ? 0f : (UnityEngine.Random.Range(-0.78f, 0.78f) * env);
        Vector3 pos = o + (d * (p * length)) + (pDir * jitter);
        aura.SetPosition(i, pos);
        edge.SetPosition(i, pos);
        voidCore.SetPosition(i, pos);

        // Only even interior indices 2..24 emit, giving 12 particles. Indices divisible by 4 start
        // on the +pDir side and the others on the -pDir side. Each starts 2.4–4.4 units off the
        // line. Its velocity points back toward the line and drifts against d.
        if (i > 0 && i < 25 && i % 2 == 0)
        {
            float side = (i % 4 == 0) ? 1f : -1f;
            float off = UnityEngine.Random.Range(2.4f, 4.4f);
            Vector3 originWorld = pos + (pDir * (side * off));
            Vector3 vel = ((pos - originWorld) * 3.1f) - (d * 2.5f);
            SpawnParticle(new Vec2((BoplFixedMath.Fix)originWorld.x, (BoplFixedMath.Fix)originWorld.y), vel, 0.75f, 0.08f, new Color(0.15f, 0.92f, 1f, 0.95f), new Color(0.02f, 0.05f, 0.12f, 0f), 0.34, 0.95f, false, false, 35);
        }
    }
    // The core fades first (0.30), then the edge (0.36), then the aura (0.42), so the outer glow
    // outlasts the dark center. Sorting orders 31–33 keep the aura under the edge and the edge
    // under the core.
    _vfxs.Add(new TimedVfx { Go = aura.gameObject, Lr = aura, Duration = (BoplFixedMath.Fix)0.42, StartScale = 3.1f, EndScale = 0f, StartColor = new Color(0.04f, 0.72f, 1f, 0.75f), EndColor = new Color(0.04f, 0.72f, 1f, 0f) });
    _vfxs.Add(new TimedVfx { Go = edge.gameObject, Lr = edge, Duration = (BoplFixedMath.Fix)0.36, StartScale = 1.75f, EndScale = 0f, StartColor = new Color(0.75f, 0.98f, 1f, 1f), EndColor = new Color(0.10f, 0.85f, 1f, 0f) });
    _vfxs.Add(new TimedVfx { Go = voidCore.gameObject, Lr = voidCore, Duration = (BoplFixedMath.Fix)0.30, StartScale = 0.95f, EndScale = 0f, StartColor = new Color(0.01f, 0.02f, 0.05f, 1f), EndColor = new Color(0.01f, 0.02f, 0.05f, 0f) });

    // The crescent sits 1.6 units ahead of origin, rotated to dir's angle. It grows from 2.6 to
    // 6.2 while fading over 0.28.
    GameObject swipeGo = new GameObject("HandoSwipeArc");
    swipeGo.transform.position = o + d * 1.6f;
    swipeGo.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
    SpriteRenderer swipeSr = swipeGo.AddComponent<SpriteRenderer>();
    swipeSr.sprite = VfxHelper.GetCrescentSprite();
    swipeSr.color = new Color(0.15f, 0.92f, 1f, 1f);
    swipeSr.sortingOrder = 36;
    _vfxs.Add(new TimedVfx { Go = swipeGo, Sr = swipeSr, Duration = (BoplFixedMath.Fix)0.28, StartScale = 2.6f, EndScale = 6.2f, StartColor = new Color(0.35f, 0.96f, 1f, 1f), EndColor = new Color(0.04f, 0.65f, 1f, 0f) });
}

/// <summary>
/// Returns false when the slime, player or body is missing. Otherwise it returns whether the same
/// target search used by the immediate cast finds anything along the safe aim vector.
/// </summary>
public bool CanCastBoogieWoogie(PlayerInfo info)
{
    SlimeController caster = VfxHelper.FindSlimeByPlayerId(info.playerId);
    Player casterPlayer = PlayerHandler.Get()?.GetPlayer(info.playerId);
    if (caster == null || casterPlayer == null || caster.body == null)
    {
        return false;
    }
    Vec2 casterPos = caster.body.position;
    Vec2 aimDir = VfxHelper.GetSafeAimVector(casterPlayer, info);
    return TryFindBoogieTarget(info.playerId, casterPos, aimDir, out _, out _);
}
    /// <summary>
    /// A null body counts as stuck so callers drop it. A body is also treated as stuck when a
    /// StickyRoundedRectangle sits on its parent or any ancestor. Objects whose name contains
    /// "Arrow" or "Spike" (any case) count as stuck when their squared speed is below 0.35, that is
    /// a speed under about 0.59.
    /// </summary>
    private static bool IsStuckInPlatform(BoplBody bb)
{
    if (bb == null)
    {
        return true;
    }

    if (bb.transform.parent != null && bb.transform.parent.GetComponentInParent<StickyRoundedRectangle>() != null)
    {
        return true;
    }

    string n = bb.gameObject.name ?? string.Empty;
    if (n.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) >= 0 ||
        n.IndexOf("Spike", StringComparison.OrdinalIgnoreCase) >= 0)
    {
        if (Vec2.SqrMagnitude(VfxHelper.GetObjectVelocity(bb.gameObject)) < (BoplFixedMath.Fix)0.35)
        {
            return true;
        }
    }

    return false;
}

/// <summary>
/// Scores every candidate as dot*10 - dist*0.08 + bonus and keeps the highest, checking slimes,
/// black holes, revive indicators, then other bodies. Slimes get a +4 bonus and a 32° cone; black
/// holes (+0.5), indicators (+0.4) and bodies (+0) get a 20° cone. Example: a slime 10 units dead
/// ahead scores 10 - 0.8 + 4 = 13.2, beating a body 2 units dead ahead at 9.84. Equal scores keep
/// the earlier candidate because the comparison is strict.
/// </summary>
private bool TryFindBoogieTarget(int casterId, Vec2 origin, Vec2 dir, out GameObject bestTarget, out Vec2 bestTargetPos)
{
    bestTarget = null;
    bestTargetPos = Vec2.zero;

    BoplFixedMath.Fix maxRange = (BoplFixedMath.Fix)28.0;
    // These cone limits are cosines: cos 20° ≈ 0.94 and cos 32° ≈ 0.85. The dot product is a true
    // cosine only when dir has unit length.
    BoplFixedMath.Fix narrowCone = BoplFixedMath.Fix.Cos((BoplFixedMath.Fix)(20.0 * Math.PI / 180.0));
    BoplFixedMath.Fix wideCone = BoplFixedMath.Fix.Cos((BoplFixedMath.Fix)(32.0 * Math.PI / 180.0));

    // Any candidate inside a cone scores above about 6, so the first one that passes replaces this
    // sentinel.
    BoplFixedMath.Fix bestScore = (BoplFixedMath.Fix)(-9999.0);
    GameObject foundTarget = null;
    Vec2 foundPos = Vec2.zero;

    void EvaluateCandidate(GameObject go, Vec2 pos, BoplFixedMath.Fix priorityBonus, BoplFixedMath.Fix minDot)
    {
        Vec2 delta = pos - origin;
        // Cheap per-axis rejection against maxRange before the square-root magnitude is computed.
        if (BoplFixedMath.Fix.Abs(delta.x) > maxRange || BoplFixedMath.Fix.Abs(delta.y) > maxRange)
        {
            return;
        }

        BoplFixedMath.Fix dist = Vec2.Magnitude(delta);
        // Candidates within 0.4 of origin are ignored, which also keeps delta/dist away from a
        // division by zero.
        if (dist <= (BoplFixedMath.Fix)0.4 || dist > maxRange)
        {
            return;
        }

        BoplFixedMath.Fix dotProd = Vec2.Dot(delta / dist, dir);
        if (dotProd >= minDot)
        {
            BoplFixedMath.Fix currentScore = (dotProd * (BoplFixedMath.Fix)10.0) - (dist * (BoplFixedMath.Fix)0.08) + priorityBonus;
            if (currentScore > bestScore)
            {
                bestScore = currentScore;
                foundTarget = go;
                foundPos = pos;
            }
        }
    }

    // 1. Check valid alive slimes
    List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
    for (int i = 0; i < slimes.Count; i++)
    {
        SlimeController s = slimes[i];
        if (s == null)
        {
            continue;
        }
        int sId = s.GetPlayerId();
        // Skips the caster's own slime and any slime that DimensionIsolation reports as being in
        // another dimension.
        if (sId == casterId || !DimensionIsolation.AreInSameDimension(casterId, sId))
        {
            continue;
        }
        EvaluateCandidate(s.gameObject, VfxHelper.GetSlimePosition(s), (BoplFixedMath.Fix)4.0, wideCone);
    }

    // 1.5 Check black holes
    BlackHole[] bhs = UnityEngine.Object.FindObjectsOfType<BlackHole>();
    for (int i = 0; i < bhs.Length; i++)
    {
        if (bhs[i] == null || !bhs[i].gameObject.activeInHierarchy)
        {
            continue;
        }
        FixTransform fbh = bhs[i].GetComponent<FixTransform>();
        if (fbh == null || fbh.IsDestroyed)
        {
            continue;
        }
        Vec2 bhPos = fbh.position;

        EvaluateCandidate(bhs[i].gameObject, bhPos, (BoplFixedMath.Fix)0.5, narrowCone);
    }

    // 1.6 Check revive indicators
    RevivePositionIndicator[] rindicators = UnityEngine.Object.FindObjectsOfType<RevivePositionIndicator>();
    for (int i = 0; i < rindicators.Length; i++)
    {
        if (rindicators[i] == null || !rindicators[i].gameObject.activeInHierarchy)
        {
            continue;
        }
        FixTransform fri = rindicators[i].GetComponent<FixTransform>();
        // Indicators without a FixTransform fall back to their Unity transform position.
        Vec2 riPos = fri != null ? fri.position : (Vec2)rindicators[i].transform.position;

        EvaluateCandidate(rindicators[i].gameObject, riPos, (BoplFixedMath.Fix)0.4, narrowCone);
    }

    // 2. Check dynamic environment objects
    BoplBody[] bodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
    for (int i = 0; i < bodies.Length; i++)
    {
        BoplBody bb = bodies[i];
        if (bb == null || bb.IsDestroyed || !bb.gameObject.activeInHierarchy)
        {
            continue;
        }

        // Skip platforms, smoke, players and objects stuck in platforms.
        bool isStatic = bb.GetComponent<StickyRoundedRectangle>() != null ||
                        bb.GetComponent<DPhysicsRoundedRect>() != null ||
                        bb.GetComponent<FlammableSmoke>() != null ||
                        bb.GetComponent<SlimeController>() != null ||
                        bb.GetComponent<PlayerBody>() != null ||
                        IsStuckInPlatform(bb);

        if (isStatic)
        {
            continue;
        }

        FixTransform f = bb.GetFixTransform();
        if (f == null || f.IsDestroyed)
        {
            continue;
        }

        EvaluateCandidate(bb.gameObject, f.position, BoplFixedMath.Fix.Zero, narrowCone);
    }

    // The out values are written only here, so a failed search leaves them null and zero.
    bestTarget = foundTarget;
    bestTargetPos = foundPos;
    return bestTarget != null;
}

/// <summary>
/// Rebuilds the set of casters with a live target and moves their highlight rings and silhouette
/// onto that target. Only alive, local players whose Boogie ability is ready are considered.
/// Highlights of every other caster are deactivated afterwards. After the game has ended the loop
/// is skipped, so every highlight is hidden.
/// </summary>
private void UpdateBoogieHighlights()
{
    _boogieActiveCasters.Clear();

    if (!GameSessionHandler.HasGameEnded() && PlayerHandler.Get() != null)
    {
        var players = VfxHelper.GetAliveSlimes();
        // pulse swings between -1 and 1 at 9 rad/s and drives all highlight breathing below.
        float pulse = Mathf.Sin(Time.time * 9f);

        for (int i = 0; i < players.Count; i++)
        {
            SlimeController caster = players[i];
            if (caster == null || caster.body == null)
            {
                continue;
            }

            int casterId = caster.GetPlayerId();
            Player casterPlayer = PlayerHandler.Get().GetPlayer(casterId);
            if (casterPlayer == null || !casterPlayer.IsLocalPlayer)
            {
                continue;
            }

            // Abilities are read by reflection, and the first BoogieWoogieAbility in the list
            // supplies the slot index.
            var abilities = SlimeAbilitiesField?.GetValue(caster) as List<AbilityMonoBehaviour>;
            if (abilities == null)
            {
                continue;
            }

            int boogieIndex = -1;
            for (int j = 0; j < abilities.Count; j++)
            {
                if (abilities[j] is BoogieWoogieAbility)
                {
                    boogieIndex = j;
                    break;
                }
            }

            if (boogieIndex < 0)
            {
                continue;
            }

            // Readiness comes from the reflected ready check first, and any exception from it
            // counts as not ready. If that check is missing or returns false, the cooldown timer
            // for the slot is compared against the ability's cooldown instead.
            bool isReady = false;
            if (SlimeIsAbilityReadyMethod != null)
            {
                try
                {
                    isReady = (bool)SlimeIsAbilityReadyMethod.Invoke(caster, new object[] { boogieIndex });
                }
                catch
                {
                    isReady = false;
                }
            }

            if (!isReady && CooldownTimersField != null && abilities[boogieIndex] != null)
            {
                var timers = CooldownTimersField.GetValue(caster) as BoplFixedMath.Fix[];
                if (timers != null && boogieIndex >= 0 && boogieIndex < timers.Length)
                {
                    isReady = timers[boogieIndex] >= abilities[boogieIndex].GetCooldown();
                }
            }

            if (!isReady)
            {
                continue;
            }

            // Uses the live aim when its length exceeds 0.1 (squared 0.01) and stores it.
            // Otherwise it reuses the last stored aim. Otherwise it uses the facing direction,
            // which defaults to right when the facing method is unavailable.
            Vec2 aimDir = casterPlayer.AimVector();
            if (Vec2.SqrMagnitude(aimDir) > (BoplFixedMath.Fix)0.01)
            {
                aimDir = Vec2.NormalizedSafe(aimDir);
                _boogieLastAim[casterId] = aimDir;
            }
            else if (_boogieLastAim.TryGetValue(casterId, out var lastAim))
            {
                aimDir = lastAim;
            }
            else
            {
                bool facingRight = SlimeIsFacingRightMethod == null || (bool)SlimeIsFacingRightMethod.Invoke(caster, null);
                aimDir = facingRight ? Vec2.right : -Vec2.right;
            }

            if (!TryFindBoogieTarget(casterId, caster.body.position, aimDir, out GameObject targetGO, out Vec2 targetPos))
            {
                continue;
            }

            _boogieActiveCasters.Add(casterId);
            BoogieHighlight hl = EnsureBoogieHighlight(casterId);
            if (hl.Root != null && !hl.Root.activeSelf)
            {
                hl.Root.SetActive(true);
            }

            Vector3 targetVisualPos = new Vector3((float)targetPos.x, (float)targetPos.y, -1.05f);
            var sr = targetGO.GetComponent<SpriteRenderer>();
            // Ring size follows the target sprite's larger side times 1.45, clamped to 2.2–5.8.
            // Example: bounds 2×3 give 4.35, and bounds 1×1 give 1.45, which is clamped up to 2.2.
            float targetRadius = 2.9f;
            if (sr != null && sr.sprite != null)
            {
                var b = sr.bounds.size;
                targetRadius = Mathf.Clamp(Mathf.Max(b.x, b.y) * 1.45f, 2.2f, 5.8f);
            }

            if (hl.OuterRing != null)
            {
                hl.OuterRing.transform.position = targetVisualPos;
                // The outer ring grows by up to 0.24 while the inner ring shrinks by up to 0.14 on
                // the same pulse, so the two breathe against each other.
                float scale = (targetRadius + pulse * 0.24f);
                hl.OuterRing.transform.localScale = new Vector3(scale, scale, 1f);
                hl.OuterRing.color = new Color(0.78f, 0.22f, 1f, 0.86f);
            }

            if (hl.InnerRing != null)
            {
                hl.InnerRing.transform.position = targetVisualPos;
                float scale2 = (targetRadius * 0.84f) - (pulse * 0.14f);
                hl.InnerRing.transform.localScale = new Vector3(scale2, scale2, 1f);
                hl.InnerRing.color = new Color(1f, 0.9f, 1f, 0.72f);
            }

            if (hl.Silhouette != null)
            {
                // The silhouette copies the target's sprite, flips and rotation at 1.12–1.20 of
                // its world scale. It is drawn one sorting order below the target and 0.02 further
                // back in z, so it shows as an outline.
                if (sr != null && sr.enabled && sr.sprite != null)
                {
                    hl.Silhouette.enabled = true;
                    hl.Silhouette.sprite = sr.sprite;
                    hl.Silhouette.flipX = sr.flipX;
                    hl.Silhouette.flipY = sr.flipY;
                    hl.Silhouette.transform.position = new Vector3(sr.transform.position.x, sr.transform.position.y, sr.transform.position.z + 0.02f);
                    hl.Silhouette.transform.rotation = sr.transform.rotation;
                    hl.Silhouette.transform.localScale = sr.transform.lossyScale * (1.16f + pulse * 0.04f);
                    hl.Silhouette.sortingLayerID = sr.sortingLayerID;
                    hl.Silhouette.sortingOrder = sr.sortingOrder - 1;
                    hl.Silhouette.color = new Color(0.84f, 0.30f, 1f, 0.88f);
                }
                else
                {
                    hl.Silhouette.enabled = false;
                }
            }
        }
    }

    // Hides the highlights of casters not marked active this pass, without destroying them, so
    // EnsureBoogieHighlight can reuse them.
    foreach (var kv in _boogieHighlights)
    {
        if (_boogieActiveCasters.Contains(kv.Key))
        {
            continue;
        }
        if (kv.Value?.Root != null && kv.Value.Root.activeSelf)
        {
            kv.Value.Root.SetActive(false);
        }
    }
}

/// <summary>
/// Reuses the stored highlight while its Root still exists, a check that also catches destroyed
/// Unity objects. Otherwise it builds a new root with two rings and a hidden silhouette and
/// overwrites the dictionary entry.
/// </summary>
private BoogieHighlight EnsureBoogieHighlight(int casterId)
{
    if (_boogieHighlights.TryGetValue(casterId, out var existing) && existing != null && existing.Root != null)
    {
        return existing;
    }

    var root = new GameObject("BoogieTargetHighlight_" + casterId);
    var outer = VfxHelper.CreateCircleVisual("BoogieOuterRing", Vec2.zero, 2.8f, new Color(0.78f, 0.22f, 1f, 0.86f), 29, true, false);
    var inner = VfxHelper.CreateCircleVisual("BoogieInnerRing", Vec2.zero, 2.3f, new Color(1f, 0.9f, 1f, 0.72f), 30, true, false);
    outer.transform.SetParent(root.transform, false);
    inner.transform.SetParent(root.transform, false);

    var silhoGo = new GameObject("BoogieSilhouette");
    silhoGo.transform.SetParent(root.transform, false);
    var sil = silhoGo.AddComponent<SpriteRenderer>();
    sil.enabled = false;

    var h = new BoogieHighlight { Root = root, OuterRing = outer, InnerRing = inner, Silhouette = sil };
    _boogieHighlights[casterId] = h;
    return h;
}

/// <summary>
/// Destroys each queued entry's warning glow and ring, then empties the queue.
/// </summary>
private void ClearPendingBoogieSwaps()
{
    for (int i = 0; i < _pendingBoogies.Count; i++)
    {
        DestroySafe(_pendingBoogies[i].BlueGlow?.gameObject);
        DestroySafe(_pendingBoogies[i].BlueRing?.gameObject);
    }
    _pendingBoogies.Clear();
}

/// <summary>
/// More than 10.5 units above the current water level never counts as void. Without a physics
/// instance the answer is also false. Otherwise it counts as void only when a 45-unit downward ray
/// hits no rounded rect.
/// </summary>
private static bool IsCasterOverVoid(Vec2 origin)
{
    // 1. Well above the water level the caster is never over the void
    BoplFixedMath.Fix waterLevel = ModStats.GetCurrentWaterLevel();
    if (origin.y > waterLevel + (BoplFixedMath.Fix)10.5)
    {
        return false;
    }

    // 2. Raycast downward to detect platforms directly beneath the slime
    DetPhysics physics = DetPhysics.Get();
    if (physics == null)
    {
        return false;
    }

    bool hitPlatform = physics.RaycastToClosestRoundedRect(origin, -Vec2.up, (BoplFixedMath.Fix)45.0).HitSomething();
    
    return !hitPlatform;
}

/// <summary>
/// The overload without an ability instance takes the immediate path in the main overload, with no
/// hold session.
/// </summary>
public void CastBoogieWoogie(PlayerInfo info)
{
    CastBoogieWoogie(info, null);
}

public void CastBoogieWoogie(PlayerInfo info, BoogieWoogieAbility ability)
{
    // A caster with a queued entry cannot cast again. When an ability instance is given, its hold
    // is ended with CancelWithoutCooldown.
    for (int i = 0; i < _pendingBoogies.Count; i++)
    {
        if (_pendingBoogies[i].CasterId == info.playerId)
        {
            if (ability != null)
            {
                AbilityHoldController.EnsureInstance().CancelWithoutCooldown(info, ability, (BoplFixedMath.Fix)5.0);
            }
            return;
        }
    }

    SlimeController caster = VfxHelper.FindSlimeByPlayerId(info.playerId);
    Player casterPlayer = PlayerHandler.Get()?.GetPlayer(info.playerId);
    if (!VfxHelper.IsSlimeValidAndAlive(caster) || casterPlayer == null || caster.body == null) return;

    Vec2 casterPos = caster.body.position;

    // Without an ability the target is resolved and triggered at once. Finding nothing is a silent
    // no-op.
    if (ability == null)
    {
        Vec2 aimDir = VfxHelper.GetSafeAimVector(casterPlayer, info);
        if (TryFindBoogieTarget(info.playerId, casterPos, aimDir, out GameObject bestTarget, out Vec2 bestTargetPos))
        {
            TriggerBoogieOrVoidDelay(caster, info.playerId, casterPos, bestTarget, bestTargetPos);
        }
        return;
    }

    BoogieHoldData hd = new BoogieHoldData();
    // Hold visuals are built only when IsPlayerLocalReliable is true for this player. Otherwise hd
    // keeps null fields, which every later use checks for.
    if (DimensionIsolation.IsPlayerLocalReliable(info.playerId))
    {
        Vec2 center = VfxHelper.GetSlimePosition(caster);
        float range = 56.0f;
        hd.RangeCircle = VfxHelper.CreateCircleVisual("BoogieHoldRange", center, range, new Color(0.68f, 0.24f, 1f, 0.34f), 255);
        hd.TargetRing = VfxHelper.CreateCircleVisual("BoogieHoldTarget", center, 3.1f, new Color(0.96f, 0.32f, 1f, 0.96f), 268);
        hd.TargetRing.gameObject.SetActive(false);
        hd.AimLine = VfxHelper.CreateLineVisual("BoogieHoldAim", 0.16f, new Color(0.84f, 0.34f, 1f, 0.78f), 266, 2);
        hd.AimLine.endWidth = 0.05f;
    }

    // The tick callback redraws the aim visuals and the release callback decides the outcome. The
    // last callback destroys the hold visuals through the session's UserData.
    AbilityHoldController.EnsureInstance().BeginHold(
        info,
        ability,
        (BoplFixedMath.Fix)5.0,
        (BoplFixedMath.Fix)3.5,
        hd,
        OnBoogieHoldTick,
        OnBoogieHoldRelease,
        s => CleanupBoogieHoldVisuals((BoogieHoldData)s.UserData)
    );
}

/// <summary>
/// Runs only for the local caster with hold data. It recenters the range circle with a 1.5% pulse
/// and repeats the target search from the caster's current position along the session's AimDir.
/// </summary>
private void OnBoogieHoldTick(HoldSession s, SlimeController caster, Player p, Fix dt)
{
    BoogieHoldData hd = (BoogieHoldData)s.UserData;
    if (!s.IsLocalCaster || hd == null || caster == null) return;

    Vec2 currPos = VfxHelper.GetSlimePosition(caster);
    Vector3 center = new Vector3((float)currPos.x, (float)currPos.y, -1.08f);

    if (hd.RangeCircle != null)
    {
        hd.RangeCircle.transform.position = center;
        float pulse = 1.0f + 0.015f * Mathf.Sin(Time.time * 8f);
        float rc = 56.0f * pulse;
        hd.RangeCircle.transform.localScale = new Vector3(rc, rc, 1f);
    }

    bool found = TryFindBoogieTarget(s.CasterId, currPos, s.AimDir, out GameObject bestTarget, out Vec2 bestTargetPos);
    if (hd.TargetRing != null)
    {
        hd.TargetRing.gameObject.SetActive(found);
        if (found)
        {
            hd.TargetRing.transform.position = new Vector3((float)bestTargetPos.x, (float)bestTargetPos.y, -1.12f);
            float rScale = 3.0f + 0.32f * Mathf.Sin(Time.time * 16f);
            hd.TargetRing.transform.localScale = new Vector3(rScale, rScale, 1f);
        }
    }

    if (hd.AimLine != null)
    {
        hd.AimLine.SetPosition(0, center);
        if (found)
        {
            hd.AimLine.SetPosition(1, new Vector3((float)bestTargetPos.x, (float)bestTargetPos.y, -1.08f));
            hd.AimLine.startColor = new Color(0.92f, 0.34f, 1f, 0.92f);
            hd.AimLine.endColor = new Color(1f, 0.72f, 1f, 0.95f);
        }
        else
        {
            // Evaluates to 8.5, so without a target the aim line is a fixed 8.5-unit stub along
            // AimDir that fades toward its end.
            float aimLineLength = Mathf.Min(8.5f, (float)(28.0));
            Vector3 endPos = center + new Vector3((float)s.AimDir.x * aimLineLength, (float)s.AimDir.y * aimLineLength, 0f);
            hd.AimLine.SetPosition(1, endPos);
            hd.AimLine.startColor = new Color(0.68f, 0.24f, 1f, 0.42f);
            hd.AimLine.endColor = new Color(0.68f, 0.24f, 1f, 0.08f);
        }
    }
}

/// <summary>
/// Visuals are removed first so they disappear whatever the outcome. The target is searched again
/// from the release position. A dead caster or no target returns Cancel, and a found target
/// triggers the effect and returns Consume.
/// </summary>
private HoldReleaseDecision OnBoogieHoldRelease(HoldSession s, SlimeController caster, Player p, bool releasedByPlayer)
{
    CleanupBoogieHoldVisuals((BoogieHoldData)s.UserData);
    if (!VfxHelper.IsSlimeValidAndAlive(caster))
    {
        return HoldReleaseDecision.Cancel((BoplFixedMath.Fix)5.0);
    }

    Vec2 casterPos = VfxHelper.GetSlimePosition(caster);
    bool found = TryFindBoogieTarget(s.CasterId, casterPos, s.AimDir, out GameObject bestTarget, out Vec2 bestTargetPos);
    if (found)
    {
        TriggerBoogieOrVoidDelay(caster, s.CasterId, casterPos, bestTarget, bestTargetPos);
        return HoldReleaseDecision.Consume((BoplFixedMath.Fix)5.0);
    }
    return HoldReleaseDecision.Cancel((BoplFixedMath.Fix)5.0);
}

/// <summary>
/// Only a slime target other than the caster, chosen while the caster is over void, is delayed.
/// That case shows a blue warning at the cast origin, plays the clap sound and queues an entry with
/// 0.5 remaining. Every other case calls ExecuteBoogieSwapNow right away.
/// </summary>
private void TriggerBoogieOrVoidDelay(SlimeController caster, int casterId, Vec2 origin, GameObject bestTarget, Vec2 bestTargetPos)
{
    // ==================== VOID DELAY CHECK ====================
    SlimeController targetSlime = bestTarget != null ? bestTarget.GetComponent<SlimeController>() : null;
    if (targetSlime != null && targetSlime.GetPlayerId() != casterId && IsCasterOverVoid(origin))
    {
        SpriteRenderer blueGlow = VfxHelper.CreateCircleVisual("BoogieVoidWarnGlow", origin, 3.6f, new Color(0.16f, 0.56f, 1f, 0.62f), 34, false, true);
        SpriteRenderer blueRing = VfxHelper.CreateCircleVisual("BoogieVoidWarnRing", origin, 3.2f, new Color(0.32f, 0.78f, 1f, 0.96f), 35, true);
        ModAssets.PlaySound(ModAssets.SfxBoogieClap, new Vector3((float)origin.x, (float)origin.y, 0f), 0.9f);
        _pendingBoogies.Add(new PendingBoogieSwap
        {
            CasterId = casterId,
            VictimId = targetSlime.GetPlayerId(),
            Remaining = (BoplFixedMath.Fix)0.5,
            BlueGlow = blueGlow,
            BlueRing = blueRing
        });
    }
    else
    {
        ExecuteBoogieSwapNow(caster, casterId, bestTarget, bestTargetPos);
    }
}

/// <summary>
/// Null hold data or null visuals are skipped, so this is harmless when hold visuals were never
/// created.
/// </summary>
private void CleanupBoogieHoldVisuals(BoogieHoldData hd)
{
    if (hd == null) return;
    DestroySafe(hd.RangeCircle?.gameObject);
    DestroySafe(hd.TargetRing?.gameObject);
    DestroySafe(hd.AimLine?.gameObject);
}
}
