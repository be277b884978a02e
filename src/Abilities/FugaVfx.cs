/*
 * Draws a fire-bow charge, a flying fire spear and its flame-pillar explosion, entirely from
 * procedural sprites and line renderers. Callers get the single hidden host through
 * EnsureInstance, then drive it with SyncCharge and SyncArrow, and end each effect with HideCharge
 * or DetonateArrow. Charge and arrow visuals are kept in dictionaries keyed by caster and
 * projectile id and are only moved when those calls arrive. Pillars and short-lived particles sit
 * in lists that Update ages, animates and destroys on its own. Every object is parented under one
 * root GameObject, so ClearAllInternal can drop all of it with a single Destroy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public sealed class FugaVfx : MonoBehaviour
    {
        /// <summary>
        /// Lazily created singleton; EnsureInstance recreates it after Unity destroys the host, and
        /// OnDestroy clears it.
        /// </summary>
        private static FugaVfx _instance;
        /// <summary>
        /// Looked up once by reflection through Harmony's AccessTools; it stays null if
        /// ShakableCamera has no AddTrauma method, and DetonateArrow checks for that before
        /// invoking.
        /// </summary>
        private static readonly MethodInfo CamAddTraumaMethod = AccessTools.Method(typeof(ShakableCamera), "AddTrauma");

        /// <summary>
        /// Per-caster charge visuals: the bow, the string, the nocked arrow, the heat glows and the
        /// aim arc, all children of Root.
        /// </summary>
        private sealed class ChargeVisual
        {
            public int CasterId;
            public GameObject Root;
            public SpriteRenderer HeatAura;
            public SpriteRenderer HeatRing;
            public LineRenderer BowGlow;
            public LineRenderer BowCore;
            public LineRenderer BowString;
            public LineRenderer ArrowGlow;
            public LineRenderer ArrowCore;
            public SpriteRenderer ArrowTip;
            public LineRenderer Trajectory;
            public float Age;
            /// <summary>
            /// Counts SyncCharge calls so that an ember is spawned only on every second call.
            /// </summary>
            public int EmberTick;
        }

        /// <summary>
        /// Per-projectile flight visuals, keyed by ProjId in _arrows and destroyed by
        /// DetonateArrow.
        /// </summary>
        private sealed class ArrowVisual
        {
            public int ProjId;
            public int CasterId;
            public GameObject Root;
            public SpriteRenderer SpearSprite;
            public SpriteRenderer HeatGlow;
            public LineRenderer FlameTrailOuter;
            public LineRenderer FlameTrailCore;
            /// <summary>
            /// Last eight spear positions, newest at index 0; these feed both flame trail lines
            /// point for point.
            /// </summary>
            public readonly Vector3[] TrailPts = new Vector3[8];
            /// <summary>
            /// False until the first SyncArrow call fills TrailPts, so the trail starts as a single
            /// point instead of stretching from the world origin.
            /// </summary>
            public bool TrailInit;
            public int SparkTick;
        }

        /// <summary>
        /// One explosion column, animated in Update from Age over Duration and then destroyed.
        /// </summary>
        private sealed class PillarVisual
        {
            public GameObject Root;
            public SpriteRenderer OuterCol;
            public SpriteRenderer MidCol;
            public SpriteRenderer CoreCol;
            public SpriteRenderer CrownGlow;
            public SpriteRenderer BaseBlast;
            public Vector3 Origin;
            /// <summary>
            /// Already clamped to at least 3.6 by DetonateArrow; Update scales the column height,
            /// width, crown and base dome from it.
            /// </summary>
            public float BlastRadius;
            public float Age;
            public float Duration;
        }

        /// <summary>
        /// A free-flying sprite with linear motion, scale and color interpolation, owned by
        /// _particles.
        /// </summary>
        private sealed class FireParticle
        {
            public GameObject Go;
            public SpriteRenderer Sr;
            public Vector3 Vel;
            /// <summary>
            /// Added straight to Vel.y each second, so negative values pull down and positive
            /// values lift.
            /// </summary>
            public float Gravity;
            /// <summary>
            /// Fraction of velocity kept per 1/60 s; values of 0.999 or more turn drag off.
            /// </summary>
            public float Drag;
            public float Spin;
            public float Age;
            public float Duration;
            public float StartScale;
            public float EndScale;
            public Color StartCol;
            public Color EndCol;
        }

        /// <summary>
        /// Keyed by caster id, so each caster has at most one charge visual.
        /// </summary>
        private readonly Dictionary<int, ChargeVisual> _charges = new Dictionary<int, ChargeVisual>();
        private readonly Dictionary<int, ArrowVisual> _arrows = new Dictionary<int, ArrowVisual>();
        private readonly List<PillarVisual> _pillars = new List<PillarVisual>(8);
        /// <summary>
        /// Particles are created with new GameObjects and never pooled; the capacity only presizes
        /// the list.
        /// </summary>
        private readonly List<FireParticle> _particles = new List<FireParticle>(160);

        /// <summary>
        /// Parent of every effect object; it is created on demand by EnsureRoot, and destroying it
        /// removes all children at once.
        /// </summary>
        private GameObject _root;

        /// <summary>
        /// Cached textures and materials are shared by every instance and never freed;
        /// HideAndDontSave keeps them out of scene saves and unloads.
        /// </summary>
        private static Material _lineMat;
        private static Sprite _spearSprite;
        private static Sprite _emberSprite;
        private static Sprite _crossFlashSprite;
        private static Sprite _pillarSprite;

        /// <summary>
        /// Unity's overloaded null check also treats a destroyed host as null, which sends the code
        /// down the creation path again.
        /// </summary>
        public static FugaVfx EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null)
                return _instance;

            var host = new GameObject("BoplAnimePack_FugaVfxHost");
            // The host is hidden from the hierarchy and, with DontDestroyOnLoad, survives scene
            // changes.
            host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(host);
            _instance = host.AddComponent<FugaVfx>();
            return _instance;
        }

        public static void ForceClearAll()
        {
            if (_instance != null)
                _instance.ClearAllInternal();
        }

        /// <summary>
        /// Called at the start of every public entry point that creates objects, so _root exists
        /// before anything is parented to it.
        /// </summary>
        private void EnsureRoot()
        {
            if (_root == null)
                _root = new GameObject("FugaRework_VfxRoot");
        }

        private void OnDestroy()
        {
            ClearAllInternal();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// The collections are emptied without destroying each entry, because destroying _root
        /// already takes down every child GameObject.
        /// </summary>
        private void ClearAllInternal()
        {
            _charges.Clear();
            _arrows.Clear();
            _pillars.Clear();
            _particles.Clear();
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
            }
        }

        /// <summary>
        /// Updates, and on first call creates, the charge visual for one caster; ratio01 is the
        /// charge fraction, clamped to 0..1, and launchSpeed and gravity feed the preview arc.
        /// </summary>
        public void SyncCharge(int casterId, Vec2 origin, Vec2 aimDir, float ratio01, float launchSpeed, float gravity)
        {
            EnsureRoot();
            // A hidden caster keeps its visual object but has it deactivated and left unmoved.
            bool hide = VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId);
            bool showTraj = DimensionIsolation.IsPlayerLocalReliable(casterId);

            ChargeVisual cv;
            // The visual is rebuilt when it is missing or its Root was destroyed outside this
            // class, for example when the root was cleared.
            if (!_charges.TryGetValue(casterId, out cv) || cv == null || cv.Root == null)
            {
                GameObject go = new GameObject($"FugaCharge_{casterId}");
                go.transform.SetParent(_root.transform, false);
                cv = new ChargeVisual
                {
                    CasterId = casterId,
                    Root = go,
                    HeatAura = CreateSpriteObj(go.transform, "HeatAura", VfxHelper.GetSoftGlowSprite(), 255),
                    HeatRing = CreateSpriteObj(go.transform, "HeatRing", VfxHelper.GetRingSprite(), 256),
                    BowGlow = CreateLine(go.transform, "BowGlow", 13, 0.72f, 260),
                    BowCore = CreateLine(go.transform, "BowCore", 13, 0.22f, 262),
                    BowString = CreateLine(go.transform, "BowString", 3, 0.10f, 259),
                    ArrowGlow = CreateLine(go.transform, "ArrowGlow", 2, 0.56f, 263),
                    ArrowCore = CreateLine(go.transform, "ArrowCore", 2, 0.20f, 265),
                    ArrowTip = CreateSpriteObj(go.transform, "ArrowTip", GetFireSpearSprite(), 266),
                    Trajectory = CreateLine(go.transform, "Trajectory", 14, 0.13f, 254)
                };
                _charges[casterId] = cv;
            }

            // SetActive is only called when the active state actually has to change.
            if (cv.Root.activeSelf == hide) cv.Root.SetActive(!hide);
            if (hide) return;

            // Age grows by the frame time on each visible call; hidden calls return before this
            // line.
            cv.Age += Time.deltaTime;
            float t = Mathf.Clamp01(ratio01);
            float now = Time.time;

            // Fixed-point Vec2 is cast to float; z of -1.14 places the charge in front of the
            // playfield, and small z offsets layer its children.
            Vector3 origin3 = new Vector3((float)origin.x, (float)origin.y, -1.14f);
            Vector3 dir3 = new Vector3((float)aimDir.x, (float)aimDir.y, 0f).normalized;
            // A zero aim direction normalizes to zero length, so it falls back to pointing right.
            if (dir3.sqrMagnitude < 0.001f) dir3 = Vector3.right;
            Vector3 perp = new Vector3(-dir3.y, dir3.x, 0f);
            float angle = Mathf.Atan2(dir3.y, dir3.x) * Mathf.Rad2Deg;

            // The throb frequency rises with charge, from 14 rad/s when empty to 34 rad/s when
            // full, and it swings the scale by plus or minus 10%.
            float throb = 1f + 0.10f * Mathf.Sin(now * (14f + t * 20f));
            float aura = Mathf.Lerp(2.6f, 6.8f, t) * throb;

            cv.HeatAura.transform.position = origin3 + new Vector3(0f, 0f, 0.04f);
            cv.HeatAura.transform.localScale = new Vector3(aura, aura, 1f);
            cv.HeatAura.color = Color.Lerp(new Color(1f, 0.34f, 0.04f, 0.42f), new Color(1f, 0.86f, 0.36f, 0.78f), t);

            // The ring shrinks from 4.2 to 1.9 as charge builds, closing in on the caster.
            float ringR = Mathf.Lerp(4.2f, 1.9f, t) + Mathf.Sin(now * 24f) * 0.15f;
            cv.HeatRing.transform.position = origin3 + new Vector3(0f, 0f, 0.03f);
            cv.HeatRing.transform.localScale = new Vector3(ringR, ringR, 1f);
            cv.HeatRing.color = Color.Lerp(new Color(1f, 0.45f, 0.06f, 0.55f), new Color(1f, 0.98f, 0.72f, 0.96f), t);

            // The bow widens with charge, from a radius of 1.65 to 3.05.
            float bowR = Mathf.Lerp(1.65f, 3.05f, t);
            Vector3 end0 = Vector3.zero, end1 = Vector3.zero;
            for (int i = 0; i < 13; i++)
            {
                float k = i / 12f;
                // Thirteen samples span about -70 to +70 degrees. For t=0 the middle sample (a=0)
                // sits 1.65*0.86+0.45=1.87 ahead of the origin, and the end samples (cos 0.344,
                // sin 0.939) sit 0.94 ahead and 1.55 to either side.
                float a = Mathf.Lerp(-1.22f, 1.22f, k);
                float wobble = Mathf.Sin(now * 32f + i * 1.4f) * (0.04f + 0.06f * t);
                Vector3 p = origin3 + dir3 * (Mathf.Cos(a) * bowR * 0.86f + 0.45f) + perp * (Mathf.Sin(a) * bowR + wobble);
                cv.BowGlow.SetPosition(i, p + new Vector3(0f, 0f, 0.02f));
                cv.BowCore.SetPosition(i, p);
                // The first and last bow points are kept as the string's anchors.
                if (i == 0) end0 = p;
                if (i == 12) end1 = p;
            }
            cv.BowGlow.startWidth = 0.52f + t * 0.48f;
            cv.BowGlow.endWidth = cv.BowGlow.startWidth;
            cv.BowGlow.startColor = Color.Lerp(new Color(0.95f, 0.22f, 0.02f, 0.72f), new Color(1f, 0.52f, 0.06f, 0.92f), t);
            cv.BowGlow.endColor = cv.BowGlow.startColor;
            cv.BowCore.startWidth = 0.14f + t * 0.18f;
            cv.BowCore.endWidth = cv.BowCore.startWidth;
            cv.BowCore.startColor = Color.Lerp(new Color(1f, 0.78f, 0.28f, 0.92f), new Color(1f, 1f, 0.92f, 1f), t);
            cv.BowCore.endColor = cv.BowCore.startColor;

            // The string's nock point pulls back behind the origin, from 0.55 at zero charge to
            // 1.80 at full charge.
            float pull = 0.55f + t * 1.25f;
            Vector3 drawTip = origin3 - dir3 * pull;
            cv.BowString.SetPosition(0, end0);
            cv.BowString.SetPosition(1, drawTip);
            cv.BowString.SetPosition(2, end1);
            Color stringColor = new Color(1f, 0.92f, 0.58f, 0.62f + 0.35f * t);
            cv.BowString.startColor = stringColor;
            cv.BowString.endColor = stringColor;

            // Above 65% charge the arrow jitters sideways, with an amplitude of up to 0.06 at full
            // charge.
            float shake = t > 0.65f ? Mathf.Sin(now * 75f) * 0.06f * t : 0f;
            Vector3 lateral = perp * shake;
            // The arrow runs from the nock point to a head 2 units ahead of the origin at zero
            // charge and 3.75 units ahead at full charge.
            Vector3 shaftB = origin3 + dir3 * (2f + t * 1.75f) + lateral;
            cv.ArrowGlow.SetPosition(0, drawTip + lateral + new Vector3(0f, 0f, 0.01f));
            cv.ArrowGlow.SetPosition(1, shaftB + new Vector3(0f, 0f, 0.01f));
            cv.ArrowGlow.startWidth = 0.24f + t * 0.34f;
            cv.ArrowGlow.endWidth = 0.42f + t * 0.44f;
            cv.ArrowGlow.startColor = new Color(1f, 0.32f, 0.04f, 0.85f);
            cv.ArrowGlow.endColor = new Color(1f, 0.76f, 0.18f, 0.95f);
            cv.ArrowCore.SetPosition(0, drawTip + lateral);
            cv.ArrowCore.SetPosition(1, shaftB);
            cv.ArrowCore.startWidth = 0.08f + t * 0.12f;
            cv.ArrowCore.endWidth = 0.16f + t * 0.18f;
            cv.ArrowCore.startColor = new Color(1f, 0.95f, 0.7f, 0.96f);
            cv.ArrowCore.endColor = Color.white;

            cv.ArrowTip.transform.position = shaftB + new Vector3(0f, 0f, -0.02f);
            cv.ArrowTip.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            float tipScale = (1.35f + t * 1.15f) * (1f + 0.08f * Mathf.Sin(now * 36f));
            cv.ArrowTip.transform.localScale = new Vector3(tipScale, tipScale, 1f);
            cv.ArrowTip.color = Color.Lerp(new Color(1f, 0.86f, 0.45f, 1f), Color.white, t);

            // The aim arc is drawn only when DimensionIsolation.IsPlayerLocalReliable passes for
            // this caster, even though the rest of the charge shows.
            cv.Trajectory.enabled = showTraj;
            if (showTraj)
            {
                Vector3 p0 = origin3 + dir3 * 1.8f;
                Vector3 v0 = dir3 * launchSpeed;
                for (int i = 0; i < 14; i++)
                {
                    // The arc covers the first 0.72 s of flight in 14 samples from 1.8 ahead of
                    // the origin. At the last sample tt=0.72, the gravity term adds 0.5*g*0.5184;
                    // with gravity -20 that is a 5.18 unit drop.
                    float tt = i / 13f * 0.72f;
                    Vector3 p = p0 + v0 * tt + new Vector3(0f, 0.5f * gravity * tt * tt, 0.04f);
                    cv.Trajectory.SetPosition(i, p);
                }
                cv.Trajectory.startColor = new Color(1f, 0.82f, 0.32f, 0.65f);
                cv.Trajectory.endColor = new Color(1f, 0.25f, 0.04f, 0.04f);
            }

            cv.EmberTick++;
            if (cv.EmberTick % 2 == 0)
            {
                // Each ember starts 2.4 to 4.6 units from the origin at a random angle and flies
                // toward the arrow head, which makes it look sucked into the shot.
                float a = UnityEngine.Random.Range(0f, 6.2831855f);
                float rr = UnityEngine.Random.Range(2.4f, 4.6f);
                // The position is built as a fixed-point Vec2 because SpawnParticle takes game
                // coordinates in that type.
                Vec2 pos = origin + new Vec2(
                    (BoplFixedMath.Fix)(Mathf.Cos(a) * rr),
                    (BoplFixedMath.Fix)(Mathf.Sin(a) * rr));
                Vector3 vel = (shaftB - new Vector3((float)pos.x, (float)pos.y, -1.14f)).normalized
                    * UnityEngine.Random.Range(7f, 13f);
                SpawnParticle(GetEmberSprite(), pos, vel,
                    s0: 0.48f + t * 0.28f, s1: 0.06f,
                    c0: new Color(1f, 0.94f, 0.52f, 1f), c1: new Color(1f, 0.24f, 0.02f, 0f),
                    dur: 0.28f, gravity: 0f, drag: 0.95f, spin: UnityEngine.Random.Range(-420f, 420f), sortOrder: 267);
            }
        }

        /// <summary>
        /// Destroys the caster's charge objects and forgets the entry; it does nothing for an
        /// unknown caster.
        /// </summary>
        public void HideCharge(int casterId)
        {
            if (_charges.TryGetValue(casterId, out var cv))
            {
                if (cv?.Root != null) UnityEngine.Object.Destroy(cv.Root);
                _charges.Remove(casterId);
            }
        }

        /// <summary>
        /// Moves, and on first call creates, the visual for one projectile; each call also pushes
        /// one point into the flame trail.
        /// </summary>
        public void SyncArrow(int projId, int casterId, Vec2 pos, Vec2 dir, float charge01)
        {
            EnsureRoot();
            bool hide = VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId);

            ArrowVisual av;
            if (!_arrows.TryGetValue(projId, out av) || av == null || av.Root == null)
            {
                GameObject go = new GameObject($"FugaArrow_{projId}");
                go.transform.SetParent(_root.transform, false);
                // The trail widths are computed from charge01 only when the visual is created, so
                // later charge values do not change them.
                LineRenderer trailOuter = CreateLine(go.transform, "TrailOuter", 8,
                    width: 1.15f + charge01 * 0.85f, sort: 268);
                trailOuter.endWidth = 0.08f;
                LineRenderer trailCore = CreateLine(go.transform, "TrailCore", 8,
                    width: 0.42f + charge01 * 0.34f, sort: 270);
                trailCore.endWidth = 0.03f;
                av = new ArrowVisual
                {
                    ProjId = projId,
                    CasterId = casterId,
                    Root = go,
                    HeatGlow = CreateSpriteObj(go.transform, "HeatGlow", VfxHelper.GetSoftGlowSprite(), 267),
                    SpearSprite = CreateSpriteObj(go.transform, "Spear", GetFireSpearSprite(), 272),
                    FlameTrailOuter = trailOuter,
                    FlameTrailCore = trailCore,
                    TrailInit = false
                };
                _arrows[projId] = av;
            }
            if (av.Root.activeSelf == hide) av.Root.SetActive(!hide);
            if (hide) return;

            // z of -1.20 keeps the spear in front of the charge visuals at -1.14.
            Vector3 p = new Vector3((float)pos.x, (float)pos.y, -1.20f);
            float angle = Mathf.Atan2((float)dir.y, (float)dir.x) * Mathf.Rad2Deg;
            float spearScale = 1.95f + charge01 * 1.15f;

            av.SpearSprite.transform.position = p;
            av.SpearSprite.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            // The spear is squashed vertically to 86% of its length scale, so a full charge
            // (charge01=1) gives 3.10 by 2.67.
            av.SpearSprite.transform.localScale = new Vector3(spearScale, spearScale * 0.86f, 1f);
            av.SpearSprite.color = Color.white;

            // The glow pulses by 12% at 34 rad/s around a base of 3.4 to 5.8 that grows with
            // charge.
            float heat = (3.4f + charge01 * 2.4f) * (1f + 0.12f * Mathf.Sin(Time.time * 34f));
            av.HeatGlow.transform.position = p + new Vector3(0f, 0f, 0.03f);
            av.HeatGlow.transform.localScale = new Vector3(heat, heat, 1f);
            av.HeatGlow.color = new Color(1f, 0.44f, 0.04f, 0.82f);

            if (!av.TrailInit)
            {
                for (int i = 0; i < av.TrailPts.Length; i++) av.TrailPts[i] = p;
                av.TrailInit = true;
            }
            else
            {
                // Shifting from the tail forward keeps each point's history intact, so after eight
                // calls the trail spans the last eight positions.
                for (int i = av.TrailPts.Length - 1; i > 0; i--)
                    av.TrailPts[i] = av.TrailPts[i - 1];
                av.TrailPts[0] = p;
            }
            for (int i = 0; i < av.TrailPts.Length; i++)
            {
                av.FlameTrailOuter.SetPosition(i, av.TrailPts[i] + new Vector3(0f, 0f, 0.02f));
                av.FlameTrailCore.SetPosition(i, av.TrailPts[i] + new Vector3(0f, 0f, 0.01f));
            }
            av.FlameTrailOuter.startColor = new Color(1f, 0.46f, 0.04f, 0.92f);
            av.FlameTrailOuter.endColor = new Color(0.85f, 0.08f, 0.01f, 0f);
            av.FlameTrailCore.startColor = new Color(1f, 0.98f, 0.84f, 1f);
            av.FlameTrailCore.endColor = new Color(1f, 0.62f, 0.1f, 0f);

            av.SparkTick++;
            // Sparks spawn on every second call and are thrown backwards along the flight
            // direction at 4 to 9 units/s, with up to 2.2 of random sideways scatter.
            if (av.SparkTick % 2 == 0)
            {
                Vector3 backV = new Vector3(-(float)dir.x, -(float)dir.y, 0f) * UnityEngine.Random.Range(4f, 9f);
                Vector3 jitter = new Vector3(
                    UnityEngine.Random.Range(-2.2f, 2.2f),
                    UnityEngine.Random.Range(-2.2f, 2.2f), 0f);
                SpawnParticle(GetEmberSprite(), pos, backV + jitter,
                    s0: 0.72f + charge01 * 0.35f, s1: 0.08f,
                    c0: new Color(1f, 0.95f, 0.48f, 1f), c1: new Color(1f, 0.16f, 0.01f, 0f),
                    dur: 0.30f, gravity: -6f, drag: 0.93f, spin: UnityEngine.Random.Range(-520f, 520f), sortOrder: 271);
            }
        }

        /// <summary>
        /// Ends a projectile: its flight visual is always removed, and for a visible caster a
        /// pillar, flashes, smoke and embers are spawned at the impact and the camera is shaken.
        /// </summary>
        public void DetonateArrow(int projId, int casterId, Vec2 pos, float blastRadius)
        {
            if (_arrows.TryGetValue(projId, out var av))
            {
                if (av?.Root != null) UnityEngine.Object.Destroy(av.Root);
                _arrows.Remove(projId);
            }

            // The arrow is removed before this check, so a hidden caster's spear still disappears
            // but no explosion is shown.
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId))
                return;

            EnsureRoot();
            // Small blasts are raised to a visual radius of 3.6 so the effect stays readable.
            float br = Mathf.Max(3.6f, blastRadius);
            Vector3 at = new Vector3((float)pos.x, (float)pos.y, -1.26f);

            GameObject go = new GameObject($"FugaPillar_{projId}");
            go.transform.SetParent(_root.transform, false);
            go.transform.position = at;

            Sprite col = GetFlamePillarSprite();
            var pv = new PillarVisual
            {
                Root = go,
                OuterCol = CreateSpriteObj(go.transform, "OuterPillar", col, 276),
                MidCol = CreateSpriteObj(go.transform, "MidPillar", col, 278),
                CoreCol = CreateSpriteObj(go.transform, "CorePillar", col, 280),
                CrownGlow = CreateSpriteObj(go.transform, "Crown", VfxHelper.GetSoftGlowSprite(), 279),
                BaseBlast = CreateSpriteObj(go.transform, "BaseDome", VfxHelper.GetCircleSprite(), 281),
                Origin = at,
                BlastRadius = br,
                Age = 0f,
                Duration = 0.88f
            };
            // Update takes over the pillar from here and destroys it after 0.88 s.
            _pillars.Add(pv);

            // The flash, the two rings and the smoke below all use drag 1, so they stay on the
            // impact point while they scale up and fade.
            SpawnParticle(GetCrossFlashSprite(), pos, Vector3.zero,
                s0: 1.5f, s1: br * 2.8f,
                c0: Color.white, c1: new Color(1f, 0.84f, 0.28f, 0f),
                dur: 0.28f, gravity: 0f, drag: 1f, spin: 35f, sortOrder: 286);

            SpawnParticle(VfxHelper.GetRingSprite(), pos, Vector3.zero,
                s0: 1f, s1: br * 2.45f,
                c0: new Color(1f, 0.92f, 0.42f, 1f), c1: new Color(1f, 0.22f, 0.02f, 0f),
                dur: 0.42f, gravity: 0f, drag: 1f, spin: 90f, sortOrder: 284);

            SpawnParticle(VfxHelper.GetRingSprite(), pos, Vector3.zero,
                s0: 0.6f, s1: br * 1.95f,
                c0: new Color(1f, 0.48f, 0.06f, 0.95f), c1: new Color(0.75f, 0.04f, 0.01f, 0f),
                dur: 0.56f, gravity: 0f, drag: 1f, spin: -75f, sortOrder: 283);

            for (int i = 0; i < 10; i++)
            {
                // Ten smoke puffs are spread around a full circle at 36 degree steps with a small
                // random jitter. offs is passed in as the velocity, so each puff drifts up and out
                // by at least 3.2 units/s.
                float ang = i * 0.62831855f + UnityEngine.Random.Range(-0.2f, 0.2f);
                float r = UnityEngine.Random.Range(br * 0.55f, br * 1.45f);
                Vector3 offs = new Vector3(Mathf.Cos(ang) * r,
                    Mathf.Abs(Mathf.Sin(ang)) * r * 0.7f + 3.2f, 0f);
                SpawnParticle(VfxHelper.GetSoftGlowSprite(), pos, offs,
                    s0: br * 0.45f, s1: br * 1.05f,
                    c0: new Color(0.28f, 0.07f, 0.04f, 0.68f), c1: new Color(0.08f, 0.02f, 0.02f, 0f),
                    dur: UnityEngine.Random.Range(0.55f, 0.85f), gravity: 2.5f, drag: 0.94f, spin: 0f,
                    sortOrder: 274);
            }

            for (int i = 0; i < 32; i++)
            {
                // The angle range is about -0.15 to pi+0.15 rad, so embers fan over the upper
                // half-circle plus a little below the horizon.
                float ang = UnityEngine.Random.Range(-0.15f, 3.2915928f);
                float r = UnityEngine.Random.Range(br * 1.3f, br * 3.8f);
                Vector3 vel = new Vector3(
                    Mathf.Cos(ang) * r,
                    Mathf.Sin(ang) * r + UnityEngine.Random.Range(2f, 9f), 0f);
                // Every third ember, 11 of the 32, is pale yellow-white and the rest are orange.
                Color ember = (i % 3 == 0)
                    ? new Color(1f, 0.98f, 0.78f, 1f)
                    : new Color(1f, 0.58f, 0.08f, 1f);
                // A gravity of -22 arcs the embers back down after their upward burst.
                SpawnParticle(GetEmberSprite(), pos, vel,
                    s0: UnityEngine.Random.Range(0.65f, 1.3f), s1: 0.08f,
                    c0: ember, c1: new Color(0.95f, 0.12f, 0.01f, 0f),
                    dur: UnityEngine.Random.Range(0.45f, 0.85f), gravity: -22f, drag: 0.96f,
                    spin: UnityEngine.Random.Range(-620f, 620f), sortOrder: 285);
            }

            // Any failure in the camera lookup or in the reflective call is swallowed, so the
            // shake never interrupts the explosion.
            try
            {
                ShakableCamera cam = UnityEngine.Object.FindObjectOfType<ShakableCamera>();
                if (cam != null && CamAddTraumaMethod != null)
                    CamAddTraumaMethod.Invoke(cam, new object[] { Mathf.Clamp(0.48f + br * 0.04f, 0.52f, 0.95f) });
            }
            catch { }
        }

        /// <summary>
        /// Animates only pillars and particles; charge and arrow visuals change solely through
        /// their Sync calls.
        /// </summary>
        private void Update()
        {
            // After the game ends, any leftover effects are cleared at once and nothing further is
            // animated.
            if (GameSessionHandler.HasGameEnded())
            {
                if (_charges.Count > 0 || _arrows.Count > 0 ||
                    _pillars.Count > 0 || _particles.Count > 0)
                    ClearAllInternal();
                return;
            }

            // The step is capped at 0.05 s so that a long frame cannot fling particles or skip
            // most of a pillar's life.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            // Both lists are walked backwards so that RemoveAt does not skip the next entry.
            for (int i = _pillars.Count - 1; i >= 0; i--)
            {
                var pv = _pillars[i];
                pv.Age += dt;
                if (pv.Root == null || pv.Age >= pv.Duration)
                {
                    if (pv.Root != null) UnityEngine.Object.Destroy(pv.Root);
                    _pillars.RemoveAt(i);
                    continue;
                }

                float p = Mathf.Clamp01(pv.Age / pv.Duration);
                // This is a cubic ease-out that reaches full height at 22% of the life; at p=0.11
                // it gives 1-0.5^3=0.875.
                float rise = 1f - Mathf.Pow(1f - Mathf.Clamp01(p / 0.22f), 3f);
                // Opacity holds until 35% of the life and then falls linearly to zero at the end.
                float fade = 1f - Mathf.Clamp01((p - 0.35f) / 0.65f);
                float widthPulse = Mathf.Lerp(1.22f, 0.32f, p);
                // With the minimum br of 3.6 the column rises to 13.68 units while its width
                // shrinks from 1.22 to 0.32 of br*1.48.
                float colHeight = pv.BlastRadius * 3.8f * rise;
                float colWidth = pv.BlastRadius * 1.48f * widthPulse;
                float pulse = 1f + 0.06f * Mathf.Sin(Time.time * 48f);

                // Pillar sprites pivot at their centre, so each layer is lifted by a share of its
                // height to keep its base near the impact.
                pv.OuterCol.transform.localPosition = new Vector3(0f, colHeight * 0.45f, 0.02f);
                pv.OuterCol.transform.localScale = new Vector3(colWidth * 1.32f * pulse, colHeight, 1f);
                pv.OuterCol.color = new Color(0.95f, 0.16f, 0.02f, 0.82f * fade);

                pv.MidCol.transform.localPosition = new Vector3(0f, colHeight * 0.46f, 0.01f);
                pv.MidCol.transform.localScale = new Vector3(colWidth * 0.88f, colHeight * 0.96f, 1f);
                pv.MidCol.color = new Color(1f, 0.56f, 0.06f, 0.92f * fade);

                pv.CoreCol.transform.localPosition = new Vector3(0f, colHeight * 0.42f, 0f);
                pv.CoreCol.transform.localScale = new Vector3(colWidth * 0.42f, colHeight * 0.85f, 1f);
                // The white core fades faster than the other layers and is gone by 80% of the
                // pillar's life.
                pv.CoreCol.color = new Color(1f, 0.98f, 0.8f, 0.98f * Mathf.Clamp01(1f - p * 1.25f));

                pv.CrownGlow.transform.localPosition = new Vector3(0f, colHeight * 0.86f, -0.01f);
                float crown = pv.BlastRadius * Mathf.Lerp(1.6f, 3.1f, p);
                pv.CrownGlow.transform.localScale = new Vector3(crown, crown * 0.62f, 1f);
                pv.CrownGlow.color = new Color(1f, 0.42f, 0.04f, 0.78f * fade);

                // The base dome flashes white and expands from 0.9 to 2.25 times br, going fully
                // transparent by about 42% of the life.
                float baseBurst = Mathf.Clamp01(1f - p * 2.4f);
                float baseR = pv.BlastRadius * Mathf.Lerp(0.9f, 2.25f, Mathf.Clamp01(p * 2.4f));
                pv.BaseBlast.transform.localPosition = Vector3.zero;
                pv.BaseBlast.transform.localScale = new Vector3(baseR, baseR, 1f);
                pv.BaseBlast.color = Color.Lerp(Color.white, new Color(1f, 0.45f, 0.06f, 0f), 1f - baseBurst);
            }

            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var fp = _particles[i];
                fp.Age += dt;
                if (fp.Go == null || fp.Age >= fp.Duration)
                {
                    if (fp.Go != null) UnityEngine.Object.Destroy(fp.Go);
                    _particles.RemoveAt(i);
                    continue;
                }
                // Max guards against a zero duration; k is the 0..1 life fraction that drives
                // scale and color.
                float k = Mathf.Clamp01(fp.Age / Mathf.Max(0.01f, fp.Duration));
                // Gravity and then velocity are applied before drag, so drag first affects the
                // next frame's motion.
                if (fp.Gravity != 0f) fp.Vel.y += fp.Gravity * dt;
                fp.Go.transform.position += fp.Vel * dt;
                // Raising drag to dt*60 makes the damping independent of frame rate; for drag 0.95
                // and a 1/30 s frame the velocity keeps 0.9025.
                if (fp.Drag < 0.999f) fp.Vel *= Mathf.Pow(fp.Drag, dt * 60f);
                if (fp.Spin != 0f) fp.Go.transform.Rotate(0f, 0f, fp.Spin * dt);
                float s = Mathf.Lerp(fp.StartScale, fp.EndScale, k);
                fp.Go.transform.localScale = new Vector3(s, s, 1f);
                if (fp.Sr != null) fp.Sr.color = Color.Lerp(fp.StartCol, fp.EndCol, k);
            }
        }

        /// <summary>
        /// s0 and s1 are the start and end scale, and c0 and c1 the start and end color; vel is in
        /// units per second, and sortOrder layers the sprite among the effect's other renderers.
        /// </summary>
        private void SpawnParticle(Sprite sprite, Vec2 pos, Vector3 vel,
            float s0, float s1, Color c0, Color c1, float dur, float gravity, float drag, float spin, int sortOrder)
        {
            EnsureRoot();
            GameObject go = new GameObject("FugaPfx");
            go.transform.SetParent(_root.transform, false);
            // Every particle starts at z -1.25 with a random rotation, whichever effect spawns it.
            go.transform.position = new Vector3((float)pos.x, (float)pos.y, -1.25f);
            go.transform.localScale = new Vector3(s0, s0, 1f);
            go.transform.rotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = c0;
            sr.sortingOrder = sortOrder;
            _particles.Add(new FireParticle
            {
                Go = go,
                Sr = sr,
                Vel = vel,
                Gravity = gravity,
                Drag = drag,
                Spin = spin,
                Age = 0f,
                Duration = dur,
                StartScale = s0,
                EndScale = s1,
                StartCol = c0,
                EndCol = c1
            });
        }

        /// <summary>
        /// One Sprites/Default material is shared by every line renderer, so tints come from the
        /// per-line colors.
        /// </summary>
        private static Material GetLineMaterial()
        {
            if (_lineMat != null) return _lineMat;
            Material m = new Material(Shader.Find("Sprites/Default"));
            m.hideFlags = HideFlags.HideAndDontSave;
            _lineMat = m;
            return _lineMat;
        }

        private static LineRenderer CreateLine(Transform parent, string name, int count, float width, int sort)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // World-space points let callers set absolute positions, so the parent transform does
            // not shift the line.
            lr.useWorldSpace = true;
            lr.positionCount = count;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.numCapVertices = 4;
            lr.numCornerVertices = 3;
            lr.sortingOrder = sort;
            lr.sharedMaterial = GetLineMaterial();
            return lr;
        }

        private static SpriteRenderer CreateSpriteObj(Transform parent, string name, Sprite sprite, int sort)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sortingOrder = sort;
            return sr;
        }

        /// <summary>
        /// Builds a 96x96 flame spear that points along +x, matching the Atan2 angle used for
        /// rotation, and caches it. At 96 pixels per unit it is 1 unit across at scale 1.
        /// </summary>
        private static Sprite GetFireSpearSprite()
        {
            if (_spearSprite != null) return _spearSprite;
            var tex = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float c = 47.5f;
            var outer = new Color(0.55f, 0.06f, 0.01f, 1f);
            var mid = new Color(1f, 0.44f, 0.04f, 1f);
            var hot = new Color(1f, 0.88f, 0.34f, 1f);
            var core = new Color(1f, 1f, 0.94f, 1f);
            for (int y = 0; y < 96; y++)
            {
                // gy and xn are offsets from the centre, normalized to about -1..1.
                float gy = Mathf.Abs((y - c) / c);
                for (int x = 0; x < 96; x++)
                {
                    float xn = (x - c) / c;
                    // The head tapers from a half-width of 0.44 at xn=-0.2 to a point near the
                    // right edge.
                    float head = xn >= -0.20f
                        ? (0.96f - xn) * 0.38f
                        : 0f;
                    // A thin shaft of half-width up to 0.13 runs behind the head, ramping up from
                    // xn=-0.96.
                    float feather = xn >= -0.92f && xn < 0.25f
                        ? 0.13f * Mathf.Clamp01((xn + 0.96f) / 0.35f)
                        : 0f;
                    float wMax = Mathf.Max(head, feather);
                    if (wMax <= 0.005f || gy > wMax) { tex.SetPixel(x, y, Color.clear); continue; }
                    // edge is 0 at the silhouette and 1 on the centre line, and it picks four
                    // color bands from dark outer rim to white-hot core.
                    float edge = 1f - gy / wMax;
                    if (edge < 0.20f) tex.SetPixel(x, y, outer);
                    else if (edge < 0.50f) tex.SetPixel(x, y, mid);
                    else if (edge < 0.78f) tex.SetPixel(x, y, hot);
                    else tex.SetPixel(x, y, core);
                }
            }
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _spearSprite = Sprite.Create(tex, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f), 96f);
            _spearSprite.hideFlags = HideFlags.HideAndDontSave;
            return _spearSprite;
        }

        /// <summary>
        /// Builds a white 64x128 column mask whose alpha only is shaped, so SpriteRenderer.color
        /// supplies the tint; at 64 pixels per unit it is 1 by 2 units at scale 1.
        /// </summary>
        private static Sprite GetFlamePillarSprite()
        {
            if (_pillarSprite != null) return _pillarSprite;
            var tex = new Texture2D(64, 128, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 128; y++)
            {
                float gy = y / 127f;
                // Alpha ramps in over the bottom 14% and out over the top 26% of the height.
                float taper = Mathf.SmoothStep(0f, 1f, Mathf.Min(gy / 0.14f, (1f - gy) / 0.26f));
                // The column narrows upward to 62% of its base width.
                float halfWidth = Mathf.Lerp(1f, 0.62f, gy);
                for (int x = 0; x < 64; x++)
                {
                    // The Max with 0.2 keeps the division bounded; alpha falls off as a squared
                    // parabola across the width.
                    float gx = Mathf.Abs((x / 63f) * 2f - 1f) / Mathf.Max(0.2f, halfWidth);
                    float horiz = Mathf.Clamp01(1f - gx * gx);
                    float a = horiz * horiz * taper;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _pillarSprite = Sprite.Create(tex, new Rect(0, 0, 64, 128), new Vector2(0.5f, 0.5f), 64f);
            _pillarSprite.hideFlags = HideFlags.HideAndDontSave;
            return _pillarSprite;
        }

        /// <summary>
        /// Builds a white 32x32 ember whose alpha drops faster vertically than horizontally, giving
        /// a wide diamond-like spark.
        /// </summary>
        private static Sprite GetEmberSprite()
        {
            if (_emberSprite != null) return _emberSprite;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float c = 15.5f;
            for (int y = 0; y < 32; y++)
            {
                float dy = Mathf.Abs((y - c) / c);
                for (int x = 0; x < 32; x++)
                {
                    float dx = Mathf.Abs((x - c) / c);
                    // Weighting dy by 1.45 makes alpha reach zero at dy of about 0.69, while at
                    // the horizontal edge (dx=1, dy=0) it still has 0.15.
                    float d = dx * 0.85f + dy * 1.45f;
                    float a = Mathf.Clamp01(1f - d);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _emberSprite = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 32f);
            _emberSprite.hideFlags = HideFlags.HideAndDontSave;
            return _emberSprite;
        }

        /// <summary>
        /// Builds a white 96x96 four-point star from two thin bars and a round glow, taking the
        /// brightest of the three at each pixel.
        /// </summary>
        private static Sprite GetCrossFlashSprite()
        {
            if (_crossFlashSprite != null) return _crossFlashSprite;
            var tex = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            float c = 47.5f;
            for (int y = 0; y < 96; y++)
            {
                float dy = Mathf.Abs((y - c) / c);
                for (int x = 0; x < 96; x++)
                {
                    float dx = Mathf.Abs((x - c) / c);
                    float rr = Mathf.Sqrt(dx * dx + dy * dy);
                    // Multiplying by 7.5 limits each bar to about 13% of the half-size in
                    // thickness, and each bar fades toward its tips.
                    float horiz = Mathf.Clamp01(1f - dy * 7.5f) * Mathf.Clamp01(1f - dx);
                    float vert = Mathf.Clamp01(1f - dx * 7.5f) * Mathf.Clamp01(1f - dy);
                    // The central glow reaches zero at about 45% of the half-size.
                    float glow = Mathf.Clamp01(1f - rr * 2.2f);
                    float a = Mathf.Clamp01(Mathf.Max(glow, Mathf.Max(horiz, vert)));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _crossFlashSprite = Sprite.Create(tex, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f), 96f);
            _crossFlashSprite.hideFlags = HideFlags.HideAndDontSave;
            return _crossFlashSprite;
        }
    }
}
