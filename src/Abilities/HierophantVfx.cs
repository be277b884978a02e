/*
 * Draws the web strands, emerald bolts and short-lived burst particles in Unity, keyed by the
 * integer ids that callers pass on every sync. A single component lives on a hidden, persistent
 * host object. SyncWeb and SyncBolt build a visual the first time they see an id and then move and
 * recolour it on each call, while RemoveWeb and RemoveBolt destroy it and may spawn bursts. Every
 * spawned object hangs under one root GameObject, made on demand, so ClearAllInternal drops every
 * visual at once. Particles are plain records advanced in Update, and the generated sprites and
 * line material are cached in static fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// ワイヤーウェブ・エメラルド結晶弾・各種パーティクルのビジュアルエフェクト。
    /// ローカル視点で非表示のプレイヤーが所有するエフェクトは描画しない。
    /// </summary>
    public sealed class HierophantVfx : MonoBehaviour
    {
        /// <summary>
        /// Singleton backing field for EnsureInstance, and cleared in OnDestroy when it points at
        /// the instance being destroyed.
        /// </summary>
        private static HierophantVfx _instance;
        /// <summary>
        /// Static caches shared by every instance, each built on its first request and then reused.
        /// HideAndDontSave keeps them out of saving and out of unused-asset unloading.
        /// </summary>
        private static Material _lineMat;
        private static Sprite _emeraldSprite;
        private static Sprite _shardSprite;
        private static Sprite _prismSprite;
        private static Sprite _starSprite;

        /// <summary>
        /// Maps a web id to its visual. An entry can outlive its Root, so SyncWeb checks Root
        /// before reusing an entry and rebuilds when it is gone.
        /// </summary>
        private readonly Dictionary<int, WebVisual> _webs = new Dictionary<int, WebVisual>();
        private readonly Dictionary<int, BoltVisual> _bolts = new Dictionary<int, BoltVisual>();
        /// <summary>
        /// Live particles, advanced and culled in Update. The capacity of 128 only presizes the
        /// list.
        /// </summary>
        private readonly List<ShardParticle> _particles = new List<ShardParticle>(128);

        /// <summary>
        /// Parent of every web, bolt and particle object, so destroying it removes all of them
        /// together.
        /// </summary>
        private GameObject _root;

        /// <summary>
        /// Returns the live instance or creates a host for one. The Unity null checks also catch an
        /// instance whose object has been destroyed.
        /// </summary>
        public static HierophantVfx EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null) return _instance;
            var host = new GameObject("BoplAnimePack_HierophantVfxHost");
            // Hides the host from the hierarchy, and DontDestroyOnLoad keeps it across scene
            // loads.
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<HierophantVfx>();
            return _instance;
        }

        /// <summary>
        /// Does nothing when no instance exists yet. It keeps the host and only drops the visuals.
        /// </summary>
        public static void ForceClearAll()
        {
            if (_instance != null) _instance.ClearAllInternal();
        }

        /// <summary>
        /// Recreates the root whenever it is null, which includes after ClearAllInternal or after
        /// Unity has destroyed it. Every builder that parents objects to _root calls this first.
        /// </summary>
        private void EnsureRoot()
        {
            if (_root == null)
            {
                _root = new GameObject("HierophantGreen_VfxRoot");
            }
        }

        private void OnDestroy()
        {
            ClearAllInternal();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// The dictionaries and list are only cleared, not walked. Destroying _root takes every
        /// child with it, because all web, bolt and particle objects are parented under it.
        /// </summary>
        private void ClearAllInternal()
        {
            _webs.Clear();
            _bolts.Clear();
            _particles.Clear();
            if (_root != null)
            {
                Destroy(_root);
                _root = null;
            }
        }

        // ================================================================
        // ワイヤーウェブ
        // ================================================================

        public void SyncWeb(int webId, int ownerId, List<Vec2> pointsA, List<Vec2> pointsB, Vec2 originPos, float deploy01, bool triggered, float trigger01, Vec2 lockPos)
        {
            // Must run before CreateWebVisual, which parents the new web to _root.transform.
            EnsureRoot();

            // ── ローカル視点での非表示判定 ──
            bool hidden = VisualIsolationGuard.IsPlayerHiddenFromLocal(ownerId);
            // A reliable owner gets the brighter, more opaque palette and a thicker core line.
            bool selfReliable = DimensionIsolation.IsPlayerLocalReliable(ownerId);

            // Rebuilds the visual when the id is new or its Root was destroyed. The strand count
            // is fixed here from pointsA.Count, so later calls with more points only draw the
            // first web.Strands.Count strands.
            if (!_webs.TryGetValue(webId, out WebVisual web) || web == null || web.Root == null)
            {
                web = CreateWebVisual(webId, ownerId, pointsA.Count);
                _webs[webId] = web;
            }

            // 非表示対象ならウェブのルートを無効化して描画しない
            if (web.Root.activeSelf == hidden)
            {
                web.Root.SetActive(!hidden);
            }
            if (hidden) return;

            web.Age += Time.deltaTime;
            float t = Time.time;

            Color baseGlow = selfReliable
                ? new Color(0.08f, 0.96f, 0.42f, 0.42f)
                : new Color(0.08f, 0.90f, 0.40f, 0.26f);
            Color baseCore = selfReliable
                ? new Color(0.72f, 1.00f, 0.84f, 0.94f)
                : new Color(0.45f, 1.00f, 0.66f, 0.56f);

            // While triggered, pulse swings between 0.3 and 1.0 at 52 rad/s, and trigger01 * pulse
            // blends toward the pale glow. For example, trigger01 = 1 at the sine's peak gives the
            // full pale colour, and at its trough gives a 30% blend.
            if (triggered)
            {
                float pulse = 0.65f + 0.35f * Mathf.Sin(t * 52f);
                baseGlow = Color.Lerp(new Color(0.18f, 1.0f, 0.52f, 0.78f), new Color(0.88f, 1.0f, 0.94f, 0.95f), trigger01 * pulse);
                baseCore = new Color(1f, 1f, 1f, 1f);
            }

            // Taking the minimum keeps indexing inside both pointsA and the strand list. The
            // lock-ray loop further down reuses the same bound.
            int nPts = Mathf.Min(pointsA.Count, web.Strands.Count);
            // All strands sit at z = -1.06. Glow lines go 0.02 behind it, anchor nodes 0.02 in
            // front, and beads 0.03 in front.
            Vector3 originV = new Vector3((float)originPos.x, (float)originPos.y, -1.06f);

            // Cubic ease-out of the clamped deploy value, so strands shoot out fast and settle.
            // For example, deploy01 = 0.5 gives 1 - 0.5^3 = 0.875.
            float easedDeploy01 = 1f - Mathf.Pow(1f - Mathf.Clamp01(deploy01), 3f);

            for (int i = 0; i < nPts; i++)
            {
                var s = web.Strands[i];
                Vector3 pA = new Vector3((float)pointsA[i].x, (float)pointsA[i].y, -1.06f);
                Vector3 pB = new Vector3((float)pointsB[i].x, (float)pointsB[i].y, -1.06f);

                Vector3 targetA = Vector3.Lerp(originV, pA, easedDeploy01);
                Vector3 targetB = Vector3.Lerp(originV, pB, easedDeploy01);

                Vector3 delta = targetB - targetA;
                // Unit normal used to ripple the strand sideways. When the endpoints are within
                // 0.01 units of each other (sqrMagnitude 0.0001), it falls back to up instead of
                // normalizing a near-zero vector.
                Vector3 perp = delta.sqrMagnitude > 0.0001f ? new Vector3(-delta.y, delta.x, 0f).normalized : Vector3.up;

                // Idle strands barely ripple (0.035 amplitude at 5.5 rad/s). Triggered strands
                // thrash at 42 rad/s with an amplitude of 0.14 to 0.36 as trigger01 rises.
                float waveAmp = triggered ? (0.14f + 0.22f * trigger01) : 0.035f;
                float waveSpeed = triggered ? 42f : 5.5f;

                // Five points match the positionCount of 5 given to both lines in CreateWebVisual.
                // taper = sin(frac * PI) is 0 at p = 0 and near 0 at p = 4, so the ends stay
                // pinned to the anchors while p = 2 moves fully.
                for (int p = 0; p < 5; p++)
                {
                    float frac = p / 4f;
                    float taper = Mathf.Sin(frac * Mathf.PI);
                    float offset = Mathf.Sin(t * waveSpeed + s.Phase + frac * 5.2f) * waveAmp * taper;

                    Vector3 curPos = Vector3.Lerp(targetA, targetB, frac) + perp * offset;
                    s.GlowLine.SetPosition(p, curPos + new Vector3(0f, 0f, 0.02f));
                    s.CoreLine.SetPosition(p, curPos);
                }

                // The width factor wobbles between 0.84 and 1.16. Glow end width copies start
                // width, so the line keeps a uniform thickness.
                float lw = 1.0f + 0.16f * Mathf.Sin(t * 7.0f + s.Phase);
                s.GlowLine.startWidth = (triggered ? 0.56f : 0.34f) * lw;
                s.GlowLine.endWidth = s.GlowLine.startWidth;
                s.GlowLine.startColor = baseGlow;
                s.GlowLine.endColor = baseGlow;

                s.CoreLine.startWidth = triggered ? 0.16f : (selfReliable ? 0.10f : 0.08f);
                s.CoreLine.endWidth = s.CoreLine.startWidth;
                s.CoreLine.startColor = baseCore;
                s.CoreLine.endColor = baseCore;

                float anchorScale = triggered ? 0.88f : 0.62f;
                // The anchor scale breathes between 92% and 100% of its base. For example, a
                // triggered node ranges from 0.81 to 0.88.
                float anchorPulse = 0.92f + 0.08f * Mathf.Sin(t * 8f + s.Phase);
                float finalAnchorScale = anchorScale * anchorPulse;

                Color aCol = triggered ? new Color(0.85f, 1.0f, 0.92f, 1f) : new Color(0.24f, 1.0f, 0.56f, selfReliable ? 0.95f : 0.64f);

                s.NodeA.transform.position = targetA + new Vector3(0f, 0f, -0.02f);
                s.NodeA.transform.localScale = new Vector3(finalAnchorScale, finalAnchorScale, 1f);
                // The two nodes spin in opposite directions at 75 degrees per second. Each strand
                // is offset by Phase * 20 degrees.
                s.NodeA.transform.rotation = Quaternion.Euler(0f, 0f, t * 75f + s.Phase * 20f);
                s.NodeA.color = aCol;

                s.NodeB.transform.position = targetB + new Vector3(0f, 0f, -0.02f);
                s.NodeB.transform.localScale = new Vector3(finalAnchorScale, finalAnchorScale, 1f);
                s.NodeB.transform.rotation = Quaternion.Euler(0f, 0f, -t * 75f - s.Phase * 20f);
                s.NodeB.color = aCol;

                // PingPong runs the bead from A to B and back. One leg takes about 0.42 s when
                // triggered and about 2.2 s when idle, and strands start at different points
                // through Phase.
                float beadPhase = Mathf.PingPong(t * (triggered ? 2.4f : 0.45f) + s.Phase * 0.27f, 1f);
                Vector3 beadPos = Vector3.Lerp(targetA, targetB, beadPhase) + new Vector3(0f, 0f, -0.03f);
                s.PulseBead.transform.position = beadPos;
                float beadScale = triggered ? 0.95f : (selfReliable ? 0.68f : 0.52f);
                s.PulseBead.transform.localScale = new Vector3(beadScale, beadScale, 1f);
                s.PulseBead.color = new Color(0.82f, 1.0f, 0.9f, triggered ? 1f : (selfReliable ? 0.88f : 0.55f));
            }

            // The lock-on group is shown only while triggered, and SetActive is called only on a
            // change.
            if (web.LockOnRoot != null)
            {
                if (web.LockOnRoot.activeSelf != triggered) web.LockOnRoot.SetActive(triggered);
                if (triggered)
                {
                    Vector3 lockV = new Vector3((float)lockPos.x, (float)lockPos.y, -1.26f);
                    // The diamond shrinks from 2.8 to 1.35 as trigger01 goes from 0 to 1, and
                    // Mathf.Lerp clamps t. For example, trigger01 = 0.5 gives 2.075. The ring
                    // below shrinks from 4.2 to 1.8 in the same way, reaching 3.0 at the halfway
                    // point.
                    float diamondScale = Mathf.Lerp(2.80f, 1.35f, trigger01);
                    web.LockOnDiamond.transform.position = lockV;
                    web.LockOnDiamond.transform.localScale = new Vector3(diamondScale, diamondScale, 1f);
                    web.LockOnDiamond.transform.rotation = Quaternion.Euler(0f, 0f, t * 240f);
                    web.LockOnDiamond.color = new Color(0.75f, 1.0f, 0.86f, 0.96f);

                    float ringScale = Mathf.Lerp(4.20f, 1.80f, trigger01);
                    web.LockOnRing.transform.position = lockV;
                    web.LockOnRing.transform.localScale = new Vector3(ringScale, ringScale, 1f);
                    web.LockOnRing.color = new Color(0.16f, 1.0f, 0.48f, 0.92f);

                    // Each of the four rays starts at a raw strand endpoint, not the eased one:
                    // pointsA for even i and pointsB for odd i. Rays beyond nPts are disabled.
                    for (int i = 0; i < web.LockLines.Count; i++)
                    {
                        var lr = web.LockLines[i];
                        if (i < nPts)
                        {
                            lr.enabled = true;
                            Vector3 sPos = (i % 2 == 0) ? new Vector3((float)pointsA[i].x, (float)pointsA[i].y, -1.12f) : new Vector3((float)pointsB[i].x, (float)pointsB[i].y, -1.12f);
                            lr.SetPosition(0, sPos);
                            lr.SetPosition(1, lockV);
                            lr.startColor = new Color(0.25f, 1.0f, 0.55f, 0.55f);
                            lr.endColor = new Color(1f, 1f, 1f, 0.95f);
                        }
                        else lr.enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// The visual is always destroyed. The burst needs burstEffect, both lists non-null and a
        /// visible owner, and then each strand midpoint gets one ring and four shards.
        /// </summary>
        public void RemoveWeb(int webId, List<Vec2> pointsA, List<Vec2> pointsB, bool burstEffect, int ownerId)
        {
            if (_webs.TryGetValue(webId, out WebVisual web))
            {
                if (web != null && web.Root != null) Destroy(web.Root);
                _webs.Remove(webId);
            }

            if (burstEffect && pointsA != null && pointsB != null)
            {
                // ローカルから隠されているプレイヤーのウェブは破裂演出を出さない
                if (VisualIsolationGuard.IsPlayerHiddenFromLocal(ownerId)) return;

                int n = Mathf.Min(pointsA.Count, pointsB.Count);
                for (int i = 0; i < n; i++)
                {
                    // The midpoint is computed in the fixed-point Vec2 arithmetic before
                    // converting to floats inside the spawners.
                    Vec2 mid = (pointsA[i] + pointsB[i]) * (BoplFixedMath.Fix)0.5;
                    SpawnShockwave(mid, 0.40f, 3.20f, new Color(0.24f, 1.0f, 0.55f, 0.90f), 0.24f, 272);
                    SpawnEmeraldShards(mid, 4, 4.0f, 11.0f, false);
                }
            }
        }

        /// <summary>
        /// Requires _root to exist. The sorting orders layer each strand as glow (244) under core
        /// (246) under nodes (248) under bead (249). Phase = i * 1.37 keeps the strands out of
        /// step.
        /// </summary>
        private WebVisual CreateWebVisual(int webId, int ownerId, int strandCount)
        {
            var go = new GameObject("HieroWeb_" + webId);
            go.transform.SetParent(_root.transform, false);

            var web = new WebVisual { WebId = webId, OwnerId = ownerId, Root = go };

            for (int i = 0; i < strandCount; i++)
            {
                var strand = new StrandVisual
                {
                    GlowLine = CreateLine(go.transform, "Glow_" + i, 5, 0.34f, 244),
                    CoreLine = CreateLine(go.transform, "Core_" + i, 5, 0.10f, 246),
                    NodeA = CreateSpriteObj(go.transform, "NodeA_" + i, GetAnchorPrismSprite(), 248),
                    NodeB = CreateSpriteObj(go.transform, "NodeB_" + i, GetAnchorPrismSprite(), 248),
                    PulseBead = CreateSpriteObj(go.transform, "Bead_" + i, GetStarFlashSprite(), 249),
                    Phase = i * 1.37f
                };
                web.Strands.Add(strand);
            }

            // The lock-on group starts inactive. SyncWeb turns it on only while the web is
            // triggered.
            var lockGo = new GameObject("LockOn");
            lockGo.transform.SetParent(go.transform, false);
            web.LockOnRoot = lockGo;
            web.LockOnDiamond = CreateSpriteObj(lockGo.transform, "LockDiamond", GetAnchorPrismSprite(), 274);
            web.LockOnRing = CreateSpriteObj(lockGo.transform, "LockRing", VfxHelper.GetRingSprite(), 273);
            for (int i = 0; i < 4; i++)
            {
                var lr = CreateLine(lockGo.transform, "LockRay_" + i, 2, 0.09f, 271);
                // Each ray tapers from 0.09 at its strand end to 0.04 at the lock point.
                lr.endWidth = 0.04f;
                web.LockLines.Add(lr);
            }
            lockGo.SetActive(false);

            return web;
        }

        // ================================================================
        // エメラルド結晶弾
        // ================================================================

        public void SyncBolt(int boltId, int ownerId, Vec2 pos, Vec2 dir, bool isParried)
        {
            EnsureRoot();
            bool hidden = VisualIsolationGuard.IsPlayerHiddenFromLocal(ownerId);

            // Same rebuild rule as webs. The six trail positions match the length of TrailPts.
            if (!_bolts.TryGetValue(boltId, out BoltVisual bolt) || bolt == null || bolt.Root == null)
            {
                var go = new GameObject("EmeraldBolt_" + boltId);
                go.transform.SetParent(_root.transform, false);

                var glow = CreateSpriteObj(go.transform, "Glow", VfxHelper.GetSoftGlowSprite(), 266);
                var crystal = CreateSpriteObj(go.transform, "Crystal", GetEmeraldCrystalSprite(), 269);

                var trail = CreateLine(go.transform, "Trail", 6, 0.42f, 267);
                trail.endWidth = 0.03f;

                bolt = new BoltVisual
                {
                    BoltId = boltId, OwnerId = ownerId, Root = go,
                    Crystal = crystal, Glow = glow, Trail = trail,
                    TrailInit = false, IsParried = isParried
                };
                _bolts[boltId] = bolt;
            }
            // Refreshed on every call, so RemoveBolt reads the parried state from the last sync.
            bolt.OwnerId = ownerId;
            bolt.IsParried = isParried;

            // Hidden bolts are deactivated before any update, so their trail history freezes until
            // they are visible again.
            if (bolt.Root.activeSelf == hidden) bolt.Root.SetActive(!hidden);
            if (hidden) return;

            Vector3 pV = new Vector3((float)pos.x, (float)pos.y, -1.18f);
            // The crystal is rotated to face the travel direction. A zero dir gives Atan2(0, 0) =
            // 0, which means facing right.
            float ang = Mathf.Atan2((float)dir.y, (float)dir.x) * Mathf.Rad2Deg;

            bolt.Crystal.transform.position = pV;
            bolt.Crystal.transform.rotation = Quaternion.Euler(0f, 0f, ang);
            float scale = isParried ? 1.62f : 1.38f;
            bolt.Crystal.transform.localScale = new Vector3(scale, scale, 1f);
            bolt.Crystal.color = isParried ? new Color(1f, 0.94f, 0.42f, 1f) : Color.white;

            bolt.Glow.transform.position = pV + new Vector3(0f, 0f, 0.02f);
            bolt.Glow.transform.localScale = new Vector3(isParried ? 2.80f : 2.20f, isParried ? 2.80f : 2.20f, 1f);
            bolt.Glow.color = isParried ? new Color(1f, 0.88f, 0.25f, 0.68f) : new Color(0.12f, 1.0f, 0.46f, 0.56f);

            // On the first visible update, all six trail points collapse onto the bolt so the
            // trail does not stretch from the world origin.
            if (!bolt.TrailInit)
            {
                for (int i = 0; i < bolt.TrailPts.Length; i++) bolt.TrailPts[i] = pV;
                bolt.TrailInit = true;
            }
            else
            {
                // Shifts the history one slot so index 0 is newest. The trail spans the last six
                // calls, so its length depends on how often SyncBolt is called.
                for (int i = bolt.TrailPts.Length - 1; i > 0; i--) bolt.TrailPts[i] = bolt.TrailPts[i - 1];
                bolt.TrailPts[0] = pV;
            }

            for (int i = 0; i < bolt.TrailPts.Length; i++)
            {
                bolt.Trail.SetPosition(i, bolt.TrailPts[i] + new Vector3(0f, 0f, 0.01f));
            }

            Color trailStart = isParried ? new Color(1f, 0.96f, 0.55f, 0.92f) : new Color(0.45f, 1.0f, 0.68f, 0.88f);
            Color trailEnd = isParried ? new Color(1f, 0.72f, 0.12f, 0f) : new Color(0.06f, 0.82f, 0.34f, 0f);
            bolt.Trail.startColor = trailStart;
            bolt.Trail.endColor = trailEnd;
        }

        /// <summary>
        /// parried is read before the visual is destroyed. If the id is unknown, it stays false and
        /// the impact uses the green colours.
        /// </summary>
        public void RemoveBolt(int boltId, Vec2 hitPos, int ownerId, bool hitPlayer, bool lethalKill)
        {
            bool parried = false;
            if (_bolts.TryGetValue(boltId, out BoltVisual bolt))
            {
                if (bolt != null)
                {
                    parried = bolt.IsParried;
                    if (bolt.Root != null) Destroy(bolt.Root);
                }
                _bolts.Remove(boltId);
            }

            // ローカルから隠されているプレイヤーの弾は着弾演出を出さない
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(ownerId)) return;

            EnsureRoot();
            Color mainCol = parried ? new Color(1f, 0.92f, 0.32f, 1f) : new Color(0.18f, 1.0f, 0.48f, 1f);

            // Only one tier plays, checked in order: a lethal kill gives the biggest burst (16
            // shards), then a player hit (9), then any other impact (5).
            if (lethalKill)
            {
                SpawnShockwave(hitPos, 0.7f, 6.8f, mainCol, 0.34f, 284);
                SpawnShockwave(hitPos, 0.4f, 4.4f, Color.white, 0.20f, 286);
                SpawnStarFlash(hitPos, 0.8f, 5.2f, Color.white, 0.24f, 287);
                SpawnEmeraldShards(hitPos, 16, 7f, 19f, parried);
                return;
            }

            if (hitPlayer)
            {
                SpawnShockwave(hitPos, 0.5f, 4.2f, mainCol, 0.25f, 280);
                SpawnStarFlash(hitPos, 0.6f, 3.4f, new Color(0.8f, 1f, 0.9f, 1f), 0.18f, 282);
                SpawnEmeraldShards(hitPos, 9, 5f, 14f, parried);
                return;
            }

            SpawnShockwave(hitPos, 0.3f, 2.2f, mainCol, 0.18f, 276);
            SpawnEmeraldShards(hitPos, 5, 3f, 9f, parried);
        }

        /// <summary>
        /// The flash sits 1.25 times dir ahead of origin. dir is not normalized here, so the offset
        /// scales with its length. The first wave adds a ring and six shards instead of three.
        /// </summary>
        public void PlaySplashMuzzle(int ownerId, Vec2 origin, Vec2 dir, bool isFirstWave)
        {
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(ownerId)) return;

            EnsureRoot();
            Vec2 muzzle = origin + dir * (BoplFixedMath.Fix)1.25;
            SpawnStarFlash(muzzle, 0.6f, isFirstWave ? 3.8f : 2.6f, new Color(0.76f, 1.0f, 0.88f, 0.96f), 0.16f, 279);

            if (isFirstWave)
            {
                SpawnShockwave(muzzle, 0.5f, 3.6f, new Color(0.16f, 1.0f, 0.48f, 0.92f), 0.22f, 278);
            }

            float ang = Mathf.Atan2((float)dir.y, (float)dir.x);
            for (int i = 0; i < (isFirstWave ? 6 : 3); i++)
            {
                // Shards spread up to ±0.55 rad around the aim, at 6 to 14 units per second, with
                // no gravity and a drag of 0.92.
                float jitter = ang + Random.Range(-0.55f, 0.55f);
                float spd = Random.Range(6f, 14f);
                SpawnParticle(GetShardSprite(), muzzle, new Vector3(Mathf.Cos(jitter) * spd, Mathf.Sin(jitter) * spd, 0f),
                    0.52f, 0.08f, new Color(0.45f, 1.0f, 0.7f, 1f), new Color(0.08f, 0.85f, 0.38f, 0f), 0.22f, 0f, 0.92f, Random.Range(-480f, 480f), 280);
            }
        }

        public void PlayWebDeployFlash(int ownerId, Vec2 origin)
        {
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(ownerId)) return;

            EnsureRoot();
            SpawnShockwave(origin, 0.8f, 9.5f, new Color(0.14f, 1f, 0.48f, 0.82f), 0.32f, 260);
            SpawnStarFlash(origin, 0.7f, 3.6f, new Color(0.75f, 1f, 0.88f, 0.95f), 0.22f, 262);
        }

        // ================================================================
        // ユーティリティ＆パーティクル
        // ================================================================

        private void SpawnShockwave(Vec2 pos, float s0, float s1, Color col, float dur, int sortOrder)
        {
            // A stationary ring that grows from s0 to s1 and fades to the same colour at zero
            // alpha. Drag 1 skips damping in Update, and 65 deg/s adds a slow turn.
            SpawnParticle(VfxHelper.GetRingSprite(), pos, Vector3.zero, s0, s1,
                col, new Color(col.r, col.g, col.b, 0f), dur, 0f, 1f, 65f, sortOrder);
        }

        private void SpawnStarFlash(Vec2 pos, float s0, float s1, Color col, float dur, int sortOrder)
        {
            // Same as the shockwave but with the star sprite and a faster spin of 110 deg/s.
            SpawnParticle(GetStarFlashSprite(), pos, Vector3.zero, s0, s1,
                col, new Color(col.r, col.g, col.b, 0f), dur, 0f, 1f, 110f, sortOrder);
        }

        private void SpawnEmeraldShards(Vec2 pos, int count, float minSpd, float maxSpd, bool gold)
        {
            // Each shard flies at a random angle and speed plus an upward push of 1.8. Gravity of
            // -18 then pulls it back down.
            for (int i = 0; i < count; i++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                float s = Random.Range(minSpd, maxSpd);
                Vector3 v = new Vector3(Mathf.Cos(angle) * s, Mathf.Sin(angle) * s + 1.8f, 0f);

                // Gold overrides all colours. Otherwise every third shard (i % 3 == 0) is pale and
                // the rest are emerald.
                Color c = gold ? new Color(1f, 0.94f, 0.38f, 1f)
                    : (i % 3 == 0 ? new Color(0.82f, 1.00f, 0.90f, 1f) : new Color(0.14f, 0.98f, 0.46f, 1f));
                Color endC = new Color(c.r, c.g, c.b, 0f);

                SpawnParticle(GetShardSprite(), pos, v, Random.Range(0.45f, 0.85f), 0.08f, c, endC, Random.Range(0.24f, 0.46f), -18f, 0.95f, Random.Range(-540f, 540f), 283);
            }
        }

        private void SpawnParticle(Sprite sprite, Vec2 pos, Vector3 vel, float s0, float s1, Color c0, Color c1, float dur, float gravity, float drag, float spin, int sortOrder)
        {
            // Each particle is its own GameObject under _root with a random starting rotation.
            // From here on, Update alone moves it and destroys it.
            EnsureRoot();
            var go = new GameObject("HieroPfx");
            go.transform.SetParent(_root.transform, false);
            go.transform.position = new Vector3((float)pos.x, (float)pos.y, -1.24f);
            go.transform.localScale = new Vector3(s0, s0, 1f);
            go.transform.rotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));

            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = c0;
            sr.sortingOrder = sortOrder;

            _particles.Add(new ShardParticle
            {
                Go = go, Sr = sr, Vel = vel, Gravity = gravity, Drag = drag, Spin = spin,
                Age = 0f, Duration = dur, StartScale = s0, EndScale = s1, StartCol = c0, EndCol = c1
            });
        }

        private void Update()
        {
            // Skips all work while no particles are alive.
            if (_particles.Count == 0) return;

            // Capping dt at 0.05 s stops a long frame hitch from throwing particles far in one
            // step.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // Iterates backward so RemoveAt does not skip the element that slides into the removed
            // slot.
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.Age += dt;

                // Also drops records whose object was already destroyed elsewhere. A zero duration
                // expires on the first update.
                if (p.Go == null || p.Age >= p.Duration)
                {
                    if (p.Go != null) Destroy(p.Go);
                    _particles.RemoveAt(i);
                    continue;
                }

                float frac = Mathf.Clamp01(p.Age / Mathf.Max(0.01f, p.Duration));

                // Gravity changes velocity before the position step, so this frame's move already
                // includes it.
                if (p.Gravity != 0f) p.Vel.y += p.Gravity * dt;
                p.Go.transform.position += p.Vel * dt;

                // Drag is a factor per 1/60 s, raised to the frame's length. For example, 0.92
                // over dt = 1/30 gives 0.92^2 ≈ 0.846. Values of 0.999 or more skip damping.
                if (p.Drag < 0.999f) p.Vel *= Mathf.Pow(p.Drag, dt * 60f);
                if (p.Spin != 0f) p.Go.transform.Rotate(0f, 0f, p.Spin * dt);

                // Scale and colour follow linear lerps on the age fraction, so alpha reaches the
                // end colour exactly as the particle expires.
                float scale = Mathf.Lerp(p.StartScale, p.EndScale, frac);
                p.Go.transform.localScale = new Vector3(scale, scale, 1f);

                if (p.Sr != null)
                    p.Sr.color = Color.Lerp(p.StartCol, p.EndCol, frac);
            }
        }

        /// <summary>
        /// One Sprites/Default material is shared by every line this class creates.
        /// </summary>
        private static Material GetLineMaterial()
        {
            if (_lineMat != null) return _lineMat;
            var mat = new Material(Shader.Find("Sprites/Default"));
            mat.hideFlags = HideFlags.HideAndDontSave;
            _lineMat = mat;
            return _lineMat;
        }

        /// <summary>
        /// World-space positions mean the values given to SetPosition ignore the parent transform.
        /// </summary>
        private static LineRenderer CreateLine(Transform parent, string name, int positions, float width, int sortOrder)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = positions;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.numCapVertices = 4;
            lr.numCornerVertices = 3;
            lr.sortingOrder = sortOrder;
            lr.sharedMaterial = GetLineMaterial();
            return lr;
        }

        private static SpriteRenderer CreateSpriteObj(Transform parent, string name, Sprite sprite, int sortOrder)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sortingOrder = sortOrder;
            return sr;
        }

        /// <summary>
        /// Builds a 96×96 crystal procedurally. dx and dy map pixels to -1..1, and hF is the
        /// half-height allowed at each dx, narrowing to a tip at dx 0.94 on the right and -0.86 on
        /// the left. For example, dx = 0 gives hF ≈ 0.414, and dx = 0.5 gives ≈ 0.194.
        /// </summary>
        private static Sprite GetEmeraldCrystalSprite()
        {
            if (_emeraldSprite != null) return _emeraldSprite;
            int dim = 96;
            Texture2D tex = new Texture2D(dim, dim, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float mid = (dim - 1) / 2f;

            Color emeraldOutline = new Color(0.02f, 0.22f, 0.11f, 1.0f);
            Color emeraldShadow = new Color(0.04f, 0.62f, 0.28f, 1.0f);
            Color emeraldLight = new Color(0.10f, 0.90f, 0.42f, 1.0f);
            Color emeraldFlash = new Color(0.54f, 1.0f, 0.72f, 1.0f);
            Color whiteFacet = new Color(0.94f, 1.0f, 0.97f, 1.0f);

            for (int y = 0; y < dim; y++)
            {
                float dy = (y - mid) / mid;
                for (int x = 0; x < dim; x++)
                {
                    float dx = (x - mid) / mid;
                    float hF = dx >= 0 ? (0.94f - dx) * 0.44f : (0.86f + dx) * 0.48f;
                    float wA = Mathf.Abs(dy);

                    // Pixels within 0.068 of the edge, or past the blunted tips, become the dark
                    // outline.
                    if (hF <= 0f || wA > hF) tex.SetPixel(x, y, Color.clear);
                    else if (hF - wA < 0.068f || dx > 0.85f || dx < -0.78f) tex.SetPixel(x, y, emeraldOutline);
                    else
                    {
                        // The inner facet fades from emeraldFlash to white with an elliptical
                        // falloff centred near (0.14, 0.04). The falloff is four times steeper
                        // vertically (14 vs 3.5).
                        float innerW = hF * 0.50f;
                        if (wA < innerW && dx > -0.45f && dx < 0.62f)
                        {
                            float core = Mathf.Clamp01(1.0f - Mathf.Sqrt(((dx - 0.14f) * (dx - 0.14f) * 3.5f) + ((dy - 0.04f) * (dy - 0.04f) * 14f)));
                            tex.SetPixel(x, y, Color.Lerp(emeraldFlash, whiteFacet, core));
                        }
                        else if (dy >= 0f)
                        {
                            // Outside the facet, the upper half is lit and the lower half shaded,
                            // split again at dx.
                            tex.SetPixel(x, y, dx > 0f ? emeraldFlash : emeraldLight);
                        }
                        else
                        {
                            tex.SetPixel(x, y, dx > 0.1f ? emeraldLight : emeraldShadow);
                        }
                    }
                }
            }

            // Apply uploads the pixels. pixelsPerUnit equals dim, so the sprite is one world unit
            // wide at scale 1.
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _emeraldSprite = Sprite.Create(tex, new Rect(0, 0, dim, dim),
                new Vector2(0.5f, 0.5f), dim);
            _emeraldSprite.hideFlags = HideFlags.HideAndDontSave;
            return _emeraldSprite;
        }

        /// <summary>
        /// Builds a 48×48 wedge pointing right. Its half-height (0.9 - dx) * 0.42 is about 0.69 at
        /// the cut-off dx = -0.75 and falls to 0 at dx = 0.9.
        /// </summary>
        private static Sprite GetShardSprite()
        {
            if (_shardSprite != null) return _shardSprite;
            int dim = 48;
            Texture2D tex = new Texture2D(dim, dim, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float mid = (dim - 1) / 2f;

            Color emeraldOutline = new Color(0.03f, 0.25f, 0.12f, 1.0f);

            for (int y = 0; y < dim; y++)
            {
                float dy = (y - mid) / mid;
                for (int x = 0; x < dim; x++)
                {
                    float dx = (x - mid) / mid;
                    float hF = (0.9f - dx) * 0.42f;
                    float wA = Mathf.Abs(dy);

                    if (dx < -0.75f || hF <= 0f || wA > hF) tex.SetPixel(x, y, Color.clear);
                    else
                    {
                        // A 0.09-wide band along the slanted edges plus the flat left end form the
                        // outline. Inside it, the upper half is white and the lower half pale
                        // green.
                        bool outline = hF - wA < 0.09f || dx < -0.62f;
                        tex.SetPixel(x, y, outline ? emeraldOutline : (dy > 0f ? Color.white : new Color(0.72f, 1.0f, 0.84f, 1.0f)));
                    }
                }
            }

            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _shardSprite = Sprite.Create(tex, new Rect(0, 0, dim, dim),
                new Vector2(0.5f, 0.5f), dim);
            _shardSprite.hideFlags = HideFlags.HideAndDontSave;
            return _shardSprite;
        }

        /// <summary>
        /// Builds a 64×64 diamond using the distance dx + dy. Pixels beyond 0.90 are clear and
        /// pixels from 0.74 to 0.90 are outline. Inside that, the colour brightens to white toward
        /// the centre, with core 1 at the centre falling to 0 at distance 0.55.
        /// </summary>
        private static Sprite GetAnchorPrismSprite()
        {
            if (_prismSprite != null) return _prismSprite;
            int dim = 64;
            Texture2D tex = new Texture2D(dim, dim, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float mid = (dim - 1) / 2f;

            Color prismOutline = new Color(0.02f, 0.24f, 0.12f, 1.0f);

            for (int y = 0; y < dim; y++)
            {
                float dy = Mathf.Abs((y - mid) / mid);
                for (int x = 0; x < dim; x++)
                {
                    float dx = Mathf.Abs((x - mid) / mid);
                    float dist = dx + dy;

                    if (dist > 0.90f) tex.SetPixel(x, y, Color.clear);
                    else if (dist > 0.74f) tex.SetPixel(x, y, prismOutline);
                    else
                    {
                        float core = Mathf.Clamp01(1f - (dist / 0.55f));
                        tex.SetPixel(x, y, Color.Lerp(new Color(0.18f, 0.98f, 0.50f, 1f), Color.white, core));
                    }
                }
            }

            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _prismSprite = Sprite.Create(tex, new Rect(0, 0, dim, dim),
                new Vector2(0.5f, 0.5f), dim);
            _prismSprite.hideFlags = HideFlags.HideAndDontSave;
            return _prismSprite;
        }

        /// <summary>
        /// Every pixel is white, and only alpha varies, so the SpriteRenderer colour fully tints
        /// it. The alpha is the brighter of a soft disc, which fades out by radius 1/2.6 ≈ 0.38,
        /// and two thin beams, one along each axis.
        /// </summary>
        private static Sprite GetStarFlashSprite()
        {
            if (_starSprite != null) return _starSprite;
            int dim = 64;
            Texture2D tex = new Texture2D(dim, dim, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float mid = (dim - 1) / 2f;

            for (int y = 0; y < dim; y++)
            {
                float dy = Mathf.Abs((y - mid) / mid);
                for (int x = 0; x < dim; x++)
                {
                    float dx = Mathf.Abs((x - mid) / mid);

                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float beamV = Mathf.Clamp01(1f - (dy * 6.5f)) * Mathf.Clamp01(1f - dx);
                    float beamH = Mathf.Clamp01(1f - (dx * 6.5f)) * Mathf.Clamp01(1f - dy);
                    float a = Mathf.Max(Mathf.Clamp01(1f - r * 2.6f), Mathf.Max(beamV, beamH));

                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(a)));
                }
            }

            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _starSprite = Sprite.Create(tex, new Rect(0, 0, dim, dim),
                new Vector2(0.5f, 0.5f), dim);
            _starSprite.hideFlags = HideFlags.HideAndDontSave;
            return _starSprite;
        }

        /// <summary>
        /// Root owns every strand and the lock-on group, so destroying Root removes the whole web.
        /// </summary>
        private sealed class WebVisual
        {
            public int WebId;
            public int OwnerId;
            public GameObject Root;

            public GameObject LockOnRoot;
            public SpriteRenderer LockOnDiamond;
            public SpriteRenderer LockOnRing;
            /// <summary>
            /// Filled with exactly four rays by CreateWebVisual.
            /// </summary>
            public readonly List<LineRenderer> LockLines = new List<LineRenderer>(4);

            public float Age;
            public readonly List<StrandVisual> Strands = new List<StrandVisual>(6);
        }

        /// <summary>
        /// Phase offsets every sine and PingPong for this strand, so strands never move in sync.
        /// </summary>
        private sealed class StrandVisual
        {
            public LineRenderer GlowLine;
            public LineRenderer CoreLine;
            public SpriteRenderer NodeA;
            public SpriteRenderer NodeB;
            public SpriteRenderer PulseBead;
            public float Phase;
        }

        private sealed class BoltVisual
        {
            public int BoltId;
            public int OwnerId;
            public GameObject Root;
            public SpriteRenderer Crystal;
            public SpriteRenderer Glow;
            public LineRenderer Trail;

            /// <summary>
            /// Newest position is at index 0. The six entries feed the six trail vertices.
            /// </summary>
            public readonly Vector3[] TrailPts = new Vector3[6];
            public bool TrailInit;
            public bool IsParried;
        }

        /// <summary>
        /// A class rather than a struct, so the mutations Update makes through the local p persist
        /// in the list without writing them back.
        /// </summary>
        private sealed class ShardParticle
        {
            public GameObject Go;
            public SpriteRenderer Sr;
            public Vector3 Vel;
            public float Gravity;
            public float Drag;
            public float Spin;
            public float Age;
            public float Duration;
            public float StartScale;
            public float EndScale;
            public Color StartCol;
            public Color EndCol;
        }
    }
}
