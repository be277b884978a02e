/*
 * Draws and animates sprite-only visual effects for several abilities: a D4C parallel-world screen
 * overlay with flag drapes, Menger clone afterimages, Infinity domes, roll status markers, and
 * short-lived particle bursts. A single host component, created lazily by EnsureInstance, owns a
 * root GameObject, and effect objects are parented under it. Gameplay code calls the public Start,
 * End, Update, Remove, Sync and Play methods, which create or destroy entries in per-effect
 * dictionaries and lists keyed by caster, clone or player id. LateUpdate then advances every
 * collection once per frame with a capped unscaled delta, moving effects to follow slimes looked
 * up by id and fading them by age. Destroying the host or calling ForceClearAll destroys the root
 * and the tracked objects and empties the collections.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using System;
using System.Reflection;

namespace BoplAnimePack.Abilities {

    public class JoJoPack3Vfx : MonoBehaviour {
        /// <summary>
        /// Single host instance shared by the static entry points; OnDestroy resets it to null when
        /// this host is the one destroyed.
        /// </summary>
        private static JoJoPack3Vfx _instance;
        
        /// <summary>
        /// Resolved once by name through Harmony's AccessTools and invoked by reflection; it may be
        /// null if no such method is found, and TriggerCameraShake checks for that before invoking.
        /// </summary>
        private static readonly MethodInfo CamAddTraumaMethod = AccessTools.Method(typeof(ShakableCamera), "AddTrauma");

        /// <summary>
        /// Built on first use by GetCrossSprite and then reused by every player status visual.
        /// </summary>
        private static Sprite _crossSprite;
        /// <summary>
        /// One flag drape animation: Root holds one child renderer per flag slice, and
        /// UpdateD4CFlags advances Age and destroys the drape once Age reaches Duration.
        /// </summary>
        private class D4CFlagAnim {
            public GameObject Root;
            public SpriteRenderer[] Slices;
            public Vector3 AnchorPos;
            public bool IsEntering;
            public float Age;
            public float Duration;
        }
        /// <summary>
        /// Caster whose local D4C overlay is showing, or -1 when none is active; EndD4C only tears
        /// the overlay down when its caster id matches this value.
        /// </summary>
        private int _d4cLocalCasterId = -1;
        /// <summary>
        /// Parent of the effect objects, including transients; EnsureRoot recreates it on demand
        /// and ClearAllInternal destroys it.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// Parent of the local-only D4C overlays, aura and rift shards, so destroying it removes
        /// all of them in one call.
        /// </summary>
        private GameObject _d4cRoot;
        private bool _d4cLocalActive;
        private float _d4cElapsed;
        private SpriteRenderer _d4cTintOverlay;
        private SpriteRenderer _d4cVignette;
        private SpriteRenderer _d4cFlash;
        private SpriteRenderer _d4cCasterAura;
        /// <summary>
        /// Capacity matches the 18 shards StartD4C spawns; the shards are children of _d4cRoot and
        /// are destroyed with it.
        /// </summary>
        private readonly List<SpriteRenderer> _d4cRiftShards = new List<SpriteRenderer>(18);
        private readonly List<D4CFlagAnim> _d4cFlags = new List<D4CFlagAnim>(8);
        /// <summary>
        /// Eight vertical strips cut from one generated texture, built once and shared by every
        /// drape.
        /// </summary>
        private static Sprite[] _ruFlagSlices;

        /// <summary>
        /// Persistent afterimage of one clone: a body sprite, two tinted copies offset to either
        /// side, and a pulsing ring; Age only drives the wobble and pulse.
        /// </summary>
        private class MengerCloneVfx {
            public GameObject Root;
            public SpriteRenderer Body;
            public SpriteRenderer GlitchA;
            public SpriteRenderer GlitchB;
            public SpriteRenderer Ring;
            public float Age;
        }
        /// <summary>
        /// Keyed by clone id; entries are created by UpdateMengerCloneVisual and removed by
        /// RemoveMengerCloneVisual.
        /// </summary>
        private readonly Dictionary<int, MengerCloneVfx> _mengerVisuals = new Dictionary<int, MengerCloneVfx>();

        private class InfinityDomeVfx {
            public int CasterId;
            public GameObject Root;
            public SpriteRenderer Fill;
            public SpriteRenderer OuterRing;
            public SpriteRenderer InnerRingA;
            public SpriteRenderer InnerRingB;
            public float Radius;
            public float Elapsed;
            public float Duration;
        }
        /// <summary>
        /// Keyed by caster id, so each caster has at most one dome; StartInfinity replaces an
        /// existing one.
        /// </summary>
        private readonly Dictionary<int, InfinityDomeVfx> _infinityDomes = new Dictionary<int, InfinityDomeVfx>();

        private class RollSpinVfx {
            public int CasterId;
            public GameObject Root;
            public SpriteRenderer Orb;
            public SpriteRenderer Ring;
            public float Elapsed;
            public float Duration;
        }
        private readonly Dictionary<int, RollSpinVfx> _rollSpins = new Dictionary<int, RollSpinVfx>();

        /// <summary>
        /// Status flags stored from the last SyncRollStatusVisual call; UpdateRollStatuses reads
        /// them each frame to show or hide the halo, aura and cross.
        /// </summary>
        private class PlayerStatusVisual {
            public GameObject Root;
            public SpriteRenderer Halo;
            public SpriteRenderer Aura;
            public SpriteRenderer SilenceCross;
            public bool HasExtraLife;
            public int BuffMode;
            public bool IsSilenced;
            public float Age;
        }
        /// <summary>
        /// Keyed by player id.
        /// </summary>
        private readonly Dictionary<int, PlayerStatusVisual> _rollStatuses = new Dictionary<int, PlayerStatusVisual>();

        /// <summary>
        /// Short-lived sprite that moves from StartPos along Vel, blends scale and colour from
        /// start to end values over Duration, and rotates at Spin degrees per second.
        /// </summary>
        private class TransientFx {
            public SpriteRenderer Sr;
            public Vector3 StartPos;
            public Vector3 Vel;
            public float StartScale;
            public float EndScale;
            public Color StartCol;
            public Color EndCol;
            public float Age;
            public float Duration;
            public float Spin;
        }
        private readonly List<TransientFx> _transients = new List<TransientFx>(64);

        /// <summary>
        /// The gameObject check also catches a host whose object Unity has already destroyed, since
        /// destroyed Unity objects compare equal to null; in that case a fresh host object is
        /// created.
        /// </summary>
        public static JoJoPack3Vfx EnsureInstance() {
            if (_instance != null && _instance.gameObject != null) return _instance;
            var go = new GameObject("BoplAnimePack_JoJoPack3VfxHost");
            _instance = go.AddComponent<JoJoPack3Vfx>();
            return _instance;
        }

        /// <summary>
        /// Does nothing when no host exists; the host itself survives and can be reused by later
        /// calls.
        /// </summary>
        public static void ForceClearAll() {
            if (_instance != null) _instance.ClearAllInternal();
        }

        /// <summary>
        /// Every spawning method calls this first so _root.transform is valid; it also rebuilds the
        /// root after ClearAllInternal destroyed it.
        /// </summary>
        private void EnsureRoot() {
            if (_root == null) {
                _root = new GameObject("JoJoPack3_VfxRoot");
            }
        }

        private void OnDestroy() {
            ClearAllInternal();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Tears down the local overlay first, then every tracked effect root, then the shared
        /// root; transient renderers are children of _root, so clearing their list and destroying
        /// _root below removes them too.
        /// </summary>
        private void ClearAllInternal() {
            ClearD4CLocalInternal();
            for (int i = 0; i < _d4cFlags.Count; i++) {
                if (_d4cFlags[i]?.Root != null) Destroy(_d4cFlags[i].Root);
            }
            _d4cFlags.Clear();
            foreach (var kv in _mengerVisuals) {
                if (kv.Value?.Root != null) Destroy(kv.Value.Root);
            }
            _mengerVisuals.Clear();
            foreach (var kv in _infinityDomes) {
                if (kv.Value?.Root != null) Destroy(kv.Value.Root);
            }
            _infinityDomes.Clear();

            foreach (var kv in _rollSpins) {
                if (kv.Value?.Root != null) Destroy(kv.Value.Root);
            }
            _rollSpins.Clear();

            foreach (var kv in _rollStatuses) {
                if (kv.Value?.Root != null) Destroy(kv.Value.Root);
            }
            _rollStatuses.Clear();
            _transients.Clear();

            if (_root != null) {
                Destroy(_root);
                _root = null;
            }
        }

        /// <summary>
        /// Every client sees the entry drape and a ring that shrinks from 4.4 to 0.4 while shifting
        /// from blue to transparent red over 0.32 s; only the local caster also gets the
        /// full-screen parallel-world overlay.
        /// </summary>
        public void StartD4C(int casterId, Vec2 origin, bool isLocal) {
            EnsureRoot();
            Vector3 anchor = new Vector3((float)origin.x, (float)origin.y, -1.2f);
            SpawnRussianFlagDrape(anchor, true);
            AddTransient(VfxHelper.GetRingSprite(), anchor, Vector3.zero, 4.4f, 0.4f,
                         new Color(0.25f, 0.65f, 1f, 0.9f), new Color(0.95f, 0.22f, 0.22f, 0f), 0.32f, 283, 110f);

            // Remote casters only get the drape and ring above.
            if (!isLocal) return;
            // Clears any previous overlay first so a repeated start does not leave old objects
            // behind; the clear resets the caster id, so the new id is assigned after it.
            ClearD4CLocalInternal();

            _d4cLocalActive = true;
            _d4cLocalCasterId = casterId;
            _d4cElapsed = 0f;

            _d4cRoot = new GameObject("D4C_ParallelWorldRoot");
            _d4cRoot.transform.SetParent(_root.transform, false);
            // The tint and vignette start fully transparent and UpdateD4CLocal fades them in; the
            // flash starts visible and fades out.
            _d4cTintOverlay = CreateOverlay(_d4cRoot.transform, "D4C_Tint", VfxHelper.GetSquareSprite(),
                                            new Color(0.05f, 0.14f, 0.28f, 0f), 265);
            _d4cVignette = CreateOverlay(_d4cRoot.transform, "D4C_Vig", VfxHelper.GetVignetteSprite(),
                                         new Color(0.35f, 0.08f, 0.36f, 0f), 266);
            _d4cFlash = CreateOverlay(_d4cRoot.transform, "D4C_Flash", VfxHelper.GetSquareSprite(),
                                      new Color(0.55f, 0.88f, 1f, 0.55f), 288);
            _d4cCasterAura = CreateSprite(_d4cRoot.transform, "D4C_Aura", VfxHelper.GetSoftGlowSprite(),
                                          anchor, 3.8f, new Color(0.45f, 0.85f, 1f, 0.55f), 275);

            // Shards are scattered over 90% of the camera view. Without a main camera they are
            // centred on the anchor, with a half height of 18 and an aspect of 1.77. Example:
            // orthographic size 10 and aspect 1.6 give halfW 16, so shards land within ±14.4 on x
            // and ±9 on y; the aspect is floored at 1.3.
            Camera cam = Camera.main;
            Vector3 camPos = cam != null ? new Vector3(cam.transform.position.x, cam.transform.position.y, -1.1f) : anchor;
            float halfH = cam != null && cam.orthographic ? cam.orthographicSize : 18f;
            float halfW = halfH * (cam != null ? Mathf.Max(1.3f, cam.aspect) : 1.77f);
            for (int i = 0; i < 18; i++) {
                Vector3 p = camPos + new Vector3(UnityEngine.Random.Range(-halfW * 0.9f, halfW * 0.9f),
                                                 UnityEngine.Random.Range(-halfH * 0.9f, halfH * 0.9f), 0f);
                // Alternating cyan and pink, created with zero alpha so UpdateD4CLocal can fade
                // them in.
                Color c = i % 2 == 0 ? new Color(0.45f, 0.88f, 1f, 0f) : new Color(1f, 0.45f, 0.86f, 0f);
                var shard = CreateSprite(_d4cRoot.transform, "D4C_Shard_" + i, VfxHelper.GetSquareSprite(),
                                         p, UnityEngine.Random.Range(0.28f, 0.72f), c, 270);
                shard.transform.rotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 90f));
                _d4cRiftShards.Add(shard);
            }
            TriggerCameraShake(0.25f);
        }

        /// <summary>
        /// Mirrors StartD4C with an exit drape and a ring that grows from 0.6 to 5.2 while shifting
        /// from red to blue, spinning the other way.
        /// </summary>
        public void EndD4C(int casterId, Vec2 pos, bool isLocal) {
            EnsureRoot();
            Vector3 anchor = new Vector3((float)pos.x, (float)pos.y, -1.25f);
            SpawnRussianFlagDrape(anchor, false);
            AddTransient(VfxHelper.GetRingSprite(), anchor, Vector3.zero, 0.6f, 5.2f,
                         new Color(0.95f, 0.22f, 0.22f, 0.92f), new Color(0.25f, 0.65f, 1f, 0f), 0.3f, 284, -140f);
            // The overlay is only cleared for the matching local caster, so another player's
            // EndD4C leaves this client's overlay alone.
            if (isLocal && _d4cLocalCasterId == casterId) {
                ClearD4CLocalInternal();
                TriggerCameraShake(0.22f);
            }
        }

        /// <summary>
        /// Can be called with no overlay present; it then only resets the fields. The child
        /// references are nulled after destroying _d4cRoot because those objects go with it.
        /// </summary>
        private void ClearD4CLocalInternal() {
            _d4cLocalActive = false;
            _d4cLocalCasterId = -1;
            _d4cRiftShards.Clear();
            if (_d4cRoot != null) {
                Destroy(_d4cRoot);
                _d4cRoot = null;
            }
            _d4cTintOverlay = null;
            _d4cVignette = null;
            _d4cFlash = null;
            _d4cCasterAura = null;
        }

        /// <summary>
        /// Meant to be called repeatedly while a clone exists: it creates the visual on first use,
        /// then re-applies position, sprite, scale and colour on every call, with progress01
        /// driving the end fade and glitch spread.
        /// </summary>
        public void UpdateMengerCloneVisual(int cloneId, Vec2 pos, Sprite sprite, Color baseCol, Vector3 scale,
                                            bool flipX, float progress01) {
            EnsureRoot();
            MengerCloneVfx vfx;
            // Rebuilds when the entry is missing or its root has been destroyed elsewhere.
            if (!_mengerVisuals.TryGetValue(cloneId, out vfx) || vfx == null || vfx.Root == null) {
                var root = new GameObject("D4C_MengerClone_" + cloneId);
                root.transform.SetParent(_root.transform, false);
                var bodyGo = new GameObject("Body");
                bodyGo.transform.SetParent(root.transform, false);
                var body = bodyGo.AddComponent<SpriteRenderer>();
                body.sortingOrder = 278;
                var glitchAGo = new GameObject("GlitchA");
                glitchAGo.transform.SetParent(root.transform, false);
                var glitchA = glitchAGo.AddComponent<SpriteRenderer>();
                glitchA.sortingOrder = 277;
                var glitchBGo = new GameObject("GlitchB");
                glitchBGo.transform.SetParent(root.transform, false);
                var glitchB = glitchBGo.AddComponent<SpriteRenderer>();
                glitchB.sortingOrder = 277;
                var ring = CreateSprite(root.transform, "Ring", VfxHelper.GetRingSprite(), Vector3.zero, 2.5f,
                                        new Color(1f, 0.42f, 0.88f, 0.8f), 276);
                vfx = new MengerCloneVfx {
                    Root = root,
                    Body = body,
                    GlitchA = glitchA,
                    GlitchB = glitchB,
                    Ring = ring
                };
                _mengerVisuals[cloneId] = vfx;
            }

            Vector3 p = new Vector3((float)pos.x, (float)pos.y, -1.15f);
            // Fade stays at 1 until progress 0.82, then falls linearly to 0 at 1.0; for example,
            // progress 0.91 gives (0.09 / 0.18) = 0.5. The glitch copies spread from 0.12 at
            // progress 0 to 0.34 at progress 1.
            float fade = Mathf.Clamp01(1f - Mathf.Max(0f, (progress01 - 0.82f) / 0.18f));
            float glitchOffset = 0.12f + progress01 * 0.22f;
            // A null sprite falls back to a circle and a near-zero scale falls back to one, so the
            // clone still renders.
            Sprite clampedSprite = sprite != null ? sprite : VfxHelper.GetCircleSprite();
            Vector3 clampedScale = scale.sqrMagnitude > 0.001f ? scale : Vector3.one;

            vfx.Body.sprite = clampedSprite;
            vfx.Body.flipX = flipX;
            vfx.Body.transform.position = p;
            vfx.Body.transform.localScale = clampedScale;
            // The body colour is the base colour moved 45% toward cyan; the multiply leaves RGB
            // unchanged and scales the blended alpha by 0.88 times fade.
            vfx.Body.color = Color.Lerp(baseCol, new Color(0.55f, 0.88f, 1f, 1f), 0.45f) *
                             new Color(1f, 1f, 1f, 0.88f * fade);

            vfx.GlitchA.sprite = clampedSprite;
            vfx.GlitchA.flipX = flipX;
            // The two copies sit on opposite sides and bob at different frequencies (26 and 22),
            // so they drift out of step; the +0.02 z keeps them behind the body.
            vfx.GlitchA.transform.position = p + new Vector3(glitchOffset,
                                                             Mathf.Sin(vfx.Age * 26f) * 0.08f, 0.02f);
            vfx.GlitchA.transform.localScale = clampedScale;
            vfx.GlitchA.color = new Color(1f, 0.32f, 0.82f, 0.58f * fade);

            vfx.GlitchB.sprite = clampedSprite;
            vfx.GlitchB.flipX = flipX;
            vfx.GlitchB.transform.position = p + new Vector3(-glitchOffset,
                                                             -Mathf.Sin(vfx.Age * 22f) * 0.08f, 0.02f);
            vfx.GlitchB.transform.localScale = clampedScale;
            vfx.GlitchB.color = new Color(0.25f, 0.88f, 1f, 0.58f * fade);

            if (vfx.Ring != null) {
                vfx.Ring.transform.position = p;
                // The ring scale pulses between 2.1 and 2.7.
                float rs = 2.4f + Mathf.Sin(vfx.Age * 14f) * 0.3f;
                vfx.Ring.transform.localScale = new Vector3(rs, rs, 1f);
                vfx.Ring.color = new Color(1f, 0.42f, 0.88f, 0.72f * fade);
            }
        }

        /// <summary>
        /// Works even if no visual exists for the id. It then plays either an annihilation burst
        /// (glow, ring, 20 shards and a strong shake) or a small eight-shard puff.
        /// </summary>
        public void RemoveMengerCloneVisual(int cloneId, Vec2 pos, bool annihilated) {
            if (_mengerVisuals.TryGetValue(cloneId, out var vfx)) {
                if (vfx?.Root != null) Destroy(vfx.Root);
                _mengerVisuals.Remove(cloneId);
            }

            EnsureRoot();
            Vector3 p = new Vector3((float)pos.x, (float)pos.y, -1.3f);
            if (annihilated) {
                AddTransient(VfxHelper.GetSoftGlowSprite(), p, Vector3.zero, 1.5f, 9.5f,
                             new Color(1f, 0.92f, 1f, 0.98f), new Color(0.28f, 0.85f, 1f, 0f), 0.4f, 286, 0f);
                AddTransient(VfxHelper.GetRingSprite(), p, Vector3.zero, 1f, 10.5f,
                             new Color(1f, 0.35f, 0.86f, 1f), new Color(0.25f, 0.85f, 1f, 0f), 0.44f, 287, 160f);
                for (int i = 0; i < 20; i++) {
                    // Evenly spaced every 18 degrees, with up to ±0.15 rad of jitter so the ring
                    // of shards looks uneven.
                    float angle = i * (Mathf.PI * 2f / 20f) + UnityEngine.Random.Range(-0.15f, 0.15f);
                    float spd = UnityEngine.Random.Range(4.5f, 14.5f);
                    Color c = i % 2 == 0 ? new Color(1f, 0.35f, 0.86f, 1f) : new Color(0.3f, 0.88f, 1f, 1f);
                    AddTransient(VfxHelper.GetSquareSprite(), p,
                                 new Vector3(Mathf.Cos(angle) * spd, Mathf.Sin(angle) * spd, 0f),
                                 UnityEngine.Random.Range(0.45f, 0.95f), 0.08f, c,
                                 new Color(c.r, c.g, c.b, 0f), 0.5f, 286, UnityEngine.Random.Range(-240f, 240f));
                }
                TriggerCameraShake(0.55f);
            } else {
                for (int i = 0; i < 8; i++) {
                    float angle = i * (Mathf.PI * 2f / 8f);
                    Color c = i % 2 == 0 ? new Color(1f, 0.42f, 0.88f, 0.8f) : new Color(0.35f, 0.88f, 1f, 0.8f);
                    AddTransient(VfxHelper.GetSquareSprite(), p,
                                 new Vector3(Mathf.Cos(angle) * 4.5f, Mathf.Sin(angle) * 4.5f, 0f),
                                 0.45f, 0.05f, c, new Color(c.r, c.g, c.b, 0f), 0.3f, 280, 120f);
                }
            }
        }

        /// <summary>
        /// Ending first replaces any dome this caster already has. Example with radius 3: diameter
        /// 6, fill 6.24, outer ring 6, inner rings 4.32 and 2.64, and an opening shockwave growing
        /// from 1 to 7.5. Duration is floored at 0.2 s.
        /// </summary>
        public void StartInfinity(int casterId, Vec2 origin, float duration, float radius) {
            EnsureRoot();
            EndInfinity(casterId);
            Vector3 p = new Vector3((float)origin.x, (float)origin.y, -1.1f);
            var go = new GameObject("InfinityDome_" + casterId);
            go.transform.SetParent(_root.transform, false);
            float diameter = radius * 2f;
            var fill = CreateSprite(go.transform, "InfFill", VfxHelper.GetSoftGlowSprite(), p,
                                    diameter * 1.04f, new Color(0.10f, 0.56f, 1f, 0.30f), 270);
            var outer = CreateSprite(go.transform, "InfOuter", VfxHelper.GetRingSprite(), p,
                                     diameter, new Color(0.28f, 0.84f, 1f, 0.92f), 272);
            var innerA = CreateSprite(go.transform, "InfInnerA", VfxHelper.GetRingSprite(), p,
                                      diameter * 0.72f, new Color(0.68f, 0.95f, 1f, 0.65f), 273);
            var innerB = CreateSprite(go.transform, "InfInnerB", VfxHelper.GetRingSprite(), p,
                                      diameter * 0.44f, new Color(0.20f, 0.72f, 1f, 0.55f), 273);
            AddTransient(VfxHelper.GetRingSprite(), p, Vector3.zero, 1f, diameter * 1.25f,
                         new Color(0.55f, 0.94f, 1f, 0.98f), new Color(0.1f, 0.55f, 1f, 0f), 0.34f, 275, 0f);
            _infinityDomes[casterId] = new InfinityDomeVfx {
                CasterId = casterId,
                Root = go,
                Fill = fill,
                OuterRing = outer,
                InnerRingA = innerA,
                InnerRingB = innerB,
                Radius = radius,
                Elapsed = 0f,
                Duration = Mathf.Max(0.2f, duration)
            };
        }

        /// <summary>
        /// Does nothing for an unknown id; UpdateInfinityDomes also uses it to expire domes.
        /// </summary>
        public void EndInfinity(int casterId) {
            if (_infinityDomes.TryGetValue(casterId, out var vfx)) {
                if (vfx?.Root != null) Destroy(vfx.Root);
                _infinityDomes.Remove(casterId);
            }
        }

        /// <summary>
        /// A single small ring growing from 0.6 to 2.2 over 0.24 s.
        /// </summary>
        public void SpawnInfinityRipple(Vec2 pos) {
            EnsureRoot();
            Vector3 p = new Vector3((float)pos.x, (float)pos.y, -1.18f);
            AddTransient(VfxHelper.GetRingSprite(), p, Vector3.zero, 0.6f, 2.2f,
                         new Color(0.45f, 0.92f, 1f, 0.85f), new Color(0.1f, 0.58f, 1f, 0f), 0.24f, 276, 0f);
        }

        /// <summary>
        /// Roll spin, outcome and stop calls are handed to the RollingRollVfx host rather than
        /// handled here.
        /// </summary>
        public void StartRollSpin(int casterId, float spinDuration) {
            RollingRollVfx.EnsureInstance().StartSpin(casterId, spinDuration);
        }

        public void StopRollSpin(int casterId) {
            RollingRollVfx.EnsureInstance().StopSpin(casterId);
        }

        public void ShowRollOutcome(int casterId, RollOutcomeType outcome, Vec2 pos) {
            RollingRollVfx.EnsureInstance().ShowOutcome(casterId, outcome, pos);
        }

        /// <summary>
        /// When all three statuses are off, the player's visual is destroyed. Otherwise it is
        /// created if needed and the flags are stored for UpdateRollStatuses to apply. Call it
        /// whenever any status changes.
        /// </summary>
        public void SyncRollStatusVisual(int playerId, bool hasExtraLife, int buffMode, bool isSilenced) {
            if (!hasExtraLife && buffMode == 0 && !isSilenced) {
                if (_rollStatuses.TryGetValue(playerId, out var remove)) {
                    if (remove?.Root != null) Destroy(remove.Root);
                    _rollStatuses.Remove(playerId);
                }
                return;
            }

            EnsureRoot();
            if (!_rollStatuses.TryGetValue(playerId, out var vfx) || vfx == null || vfx.Root == null) {
                var root = new GameObject("RollStatus_" + playerId);
                root.transform.SetParent(_root.transform, false);
                vfx = new PlayerStatusVisual {
                    Root = root,
                    Halo = CreateSprite(root.transform, "ExtraLifeHalo", VfxHelper.GetRingSprite(), Vector3.zero, 1.35f,
                                        new Color(1f, 0.88f, 0.22f, 0.92f), 278),
                    Aura = CreateSprite(root.transform, "StatAura", VfxHelper.GetSoftGlowSprite(), Vector3.zero, 3f,
                                        new Color(0.20f, 0.95f, 1f, 0.45f), 271),
                    SilenceCross = CreateSprite(root.transform, "SilenceX", GetCrossSprite(), Vector3.zero, 1.45f,
                                                new Color(1f, 0.18f, 0.20f, 0.95f), 280)
                };
                _rollStatuses[playerId] = vfx;
            }
            vfx.HasExtraLife = hasExtraLife;
            vfx.BuffMode = buffMode;
            vfx.IsSilenced = isSilenced;
        }

        /// <summary>
        /// Golden glow, ring, 16 evenly spaced glow particles with random speeds of 5 to 12, and a
        /// camera shake.
        /// </summary>
        public void PlayReviveBurst(Vec2 pos) {
            EnsureRoot();
            Vector3 p = new Vector3((float)pos.x, (float)pos.y, -1.3f);
            AddTransient(VfxHelper.GetSoftGlowSprite(), p, Vector3.zero, 1.5f, 9f,
                         new Color(1f, 0.96f, 0.65f, 0.98f), new Color(1f, 0.8f, 0.15f, 0f), 0.45f, 286, 0f);
            AddTransient(VfxHelper.GetRingSprite(), p, Vector3.zero, 0.8f, 8.2f,
                         new Color(1f, 0.9f, 0.25f, 1f), new Color(1f, 0.72f, 0.1f, 0f), 0.42f, 287, 90f);
            for (int i = 0; i < 16; i++) {
                float angle = i * (Mathf.PI * 2f / 16f);
                float speed = UnityEngine.Random.Range(5f, 12f);
                AddTransient(VfxHelper.GetSoftGlowSprite(), p,
                             new Vector3(Mathf.Cos(angle) * speed, Mathf.Sin(angle) * speed, 0f),
                             0.85f, 0.12f, new Color(1f, 0.92f, 0.35f, 1f),
                             new Color(1f, 0.75f, 0.15f, 0f), 0.5f, 286, 0f);
            }
            TriggerCameraShake(0.32f);
        }

        /// <summary>
        /// The manager hook runs every frame before the delta check. Unscaled time keeps effects
        /// animating when the game time scale is changed, and the 0.05 cap means a long hitch
        /// advances animations by at most 50 ms.
        /// </summary>
        private void LateUpdate() {
            JoJoPack3Manager.Instance?.EnforceD4CLateUpdate();

            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (dt <= 0f) return;

            UpdateD4CLocal(dt);
            UpdateD4CFlags(dt);
            UpdateMengerAges(dt);
            UpdateInfinityDomes(dt);
            UpdateRollSpins(dt);
            UpdateRollStatuses(dt);
            UpdateTransients(dt);
        }

        /// <summary>
        /// Everything fades in over the first 0.22 s. For example, at 0.11 s fadeIn is 0.5, the
        /// tint alpha is 0.17 and the flash alpha is 0.275. Overlays are refitted every frame so
        /// they follow camera movement.
        /// </summary>
        private void UpdateD4CLocal(float dt) {
            if (!_d4cLocalActive || _d4cRoot == null) return;
            _d4cElapsed += dt;
            float fadeIn = Mathf.Clamp01(_d4cElapsed / 0.22f);

            if (_d4cTintOverlay != null) {
                VfxHelper.FitSpriteToCamera(_d4cTintOverlay);
                _d4cTintOverlay.color = new Color(0.05f, 0.14f, 0.28f, 0.34f * fadeIn);
            }
            if (_d4cVignette != null) {
                VfxHelper.FitSpriteToCamera(_d4cVignette);
                float pulse = 0.62f + Mathf.Sin(_d4cElapsed * 4.5f) * 0.08f;
                _d4cVignette.color = new Color(0.38f, 0.08f, 0.36f, pulse * fadeIn);
            }
            if (_d4cFlash != null) {
                VfxHelper.FitSpriteToCamera(_d4cFlash);
                // The flash starts at alpha 0.55 and reaches 0 at 0.22 s, the moment the fade-in
                // completes.
                float flash = _d4cElapsed < 0.22f ? (1f - (_d4cElapsed / 0.22f)) * 0.55f : 0f;
                _d4cFlash.color = new Color(0.55f, 0.9f, 1f, flash);
            }
            // The aura tracks the caster by id; if the caster is not found it stays where it was
            // last placed.
            SlimeController caster = VfxHelper.FindSlimeByPlayerId(_d4cLocalCasterId);
            if (caster != null && _d4cCasterAura != null) {
                Vec2 p = VfxHelper.GetSlimePosition(caster);
                _d4cCasterAura.transform.position = new Vector3((float)p.x, (float)p.y, -1.15f);
                float scale = 3.6f + Mathf.Sin(_d4cElapsed * 8f) * 0.35f;
                _d4cCasterAura.transform.localScale = new Vector3(scale, scale, 1f);
            }
            for (int i = 0; i < _d4cRiftShards.Count; i++) {
                var shard = _d4cRiftShards[i];
                if (shard == null) continue;
                // Neighbouring shards turn in opposite directions at 25 degrees per second.
                shard.transform.Rotate(0f, 0f, (i % 2 == 0 ? 25f : -25f) * dt);
                var c = shard.color;
                // Alpha oscillates between 0.04 and 0.52, with the shard index as a phase offset
                // so shards pulse out of step.
                c.a = (0.28f + 0.24f * Mathf.Sin(_d4cElapsed * 4f + i)) * fadeIn;
                shard.color = c;
            }
        }

        /// <summary>
        /// The root's position set here is overwritten every frame by UpdateD4CFlags, which places
        /// it at AnchorPos (z -1.28) plus an animated offset; every slice shares sorting order 286.
        /// </summary>
        private void SpawnRussianFlagDrape(Vector3 pos, bool isEntering) {
            EnsureRoot();
            Sprite[] slices = GetRussianFlagSlices();
            var go = new GameObject(isEntering ? "D4C_RuFlag_Enter" : "D4C_RuFlag_Exit");
            go.transform.SetParent(_root.transform, false);
            go.transform.position = pos;
            SpriteRenderer[] renderers = new SpriteRenderer[slices.Length];
            for (int i = 0; i < slices.Length; i++) {
                var sliceGo = new GameObject("Slice_" + i);
                sliceGo.transform.SetParent(go.transform, false);
                var sr = sliceGo.AddComponent<SpriteRenderer>();
                sr.sprite = slices[i];
                sr.sortingOrder = 286;
                renderers[i] = sr;
            }
            _d4cFlags.Add(new D4CFlagAnim {
                Root = go,
                Slices = renderers,
                AnchorPos = new Vector3(pos.x, pos.y, -1.28f),
                IsEntering = isEntering,
                Age = 0f,
                Duration = 0.44f
            });
        }

        private void UpdateD4CFlags(float dt) {
            if (_d4cFlags.Count == 0) return;
            // Iterates backwards so RemoveAt does not skip the next drape.
            for (int fi = _d4cFlags.Count - 1; fi >= 0; fi--) {
                var anim = _d4cFlags[fi];
                anim.Age += dt;
                if (anim.Root == null || anim.Age >= anim.Duration) {
                    if (anim.Root != null) Destroy(anim.Root);
                    _d4cFlags.RemoveAt(fi);
                    continue;
                }

                // t runs from 0 to 1 over the drape's 0.44 s lifetime.
                float t = anim.Age / anim.Duration;
                int n = anim.Slices.Length;
                // Width share of each slice out of the 3.8-unit drape; with 8 slices this is
                // 0.475.
                float sliceH = 3.8f / n;
                float alpha, stretchY, thickness, xOffset, rotZ;
                Vector3 rootOffset;

                if (anim.IsEntering) {
                    // Entering, first 48%: the drape swoops in from the upper left with an
                    // ease-out, grows tall, and is fully opaque by about u = 0.29.
                    if (t < 0.48f) {
                        float u = t / 0.48f;
                        float eased = 1f - Mathf.Pow(1f - u, 2.5f);
                        rootOffset = new Vector3(Mathf.Lerp(-1.1f, 0f, eased),
                                                 Mathf.Lerp(2.3f, 0.05f, eased), 0f);
                        thickness = Mathf.Lerp(1.18f, 1f, eased);
                        stretchY = Mathf.Lerp(0.45f, 1.08f, eased);
                        rotZ = Mathf.Lerp(16f, -3f, eased);
                        alpha = Mathf.Clamp01(u * 3.5f);
                    } else {
                        // Entering, remaining 52%: it sinks and collapses with an ease-in,
                        // reaching alpha 0 at u ≈ 0.87.
                        float u = (t - 0.48f) / 0.52f;
                        float eased = u * u;
                        rootOffset = new Vector3(0f, Mathf.Lerp(0.05f, -0.85f, eased), 0f);
                        thickness = Mathf.Lerp(1f, 0.22f, eased);
                        stretchY = Mathf.Lerp(1.08f, 0.14f, eased);
                        rotZ = Mathf.Lerp(-3f, 8f, eased);
                        alpha = Mathf.Clamp01(1f - u * 1.15f);
                    }
                } else {
                    // Exiting: it flies up and to the right while tilting, bulges widest at
                    // mid-life through the sine on thickness, and stays opaque until t = 0.55,
                    // then fades linearly.
                    float eased = 1f - Mathf.Pow(1f - t, 2.2f);
                    rootOffset = new Vector3(Mathf.Lerp(0f, 2.5f, eased), Mathf.Lerp(-0.2f, 2.1f, eased), 0f);
                    thickness = Mathf.Lerp(0.75f, 1.25f, Mathf.Sin(t * Mathf.PI));
                    stretchY = Mathf.Lerp(0.95f, 0.35f, eased);
                    rotZ = Mathf.Lerp(-8f, -28f, eased);
                    alpha = t < 0.55f ? 1f : Mathf.Clamp01((1f - t) / 0.45f);
                }

                anim.Root.transform.position = anim.AnchorPos + rootOffset;
                anim.Root.transform.rotation = Quaternion.Euler(0f, 0f, rotZ);
                for (int i = 0; i < n; i++) {
                    var sr = anim.Slices[i];
                    if (sr == null) continue;
                    // Centres slices about the root: for 8 slices the offsets run from -0.4375 to
                    // 0.4375, times 3.8 × thickness, giving x positions.
                    float normOffset = ((i + 0.5f) / n) - 0.5f;
                    // The per-slice phase step of 0.85 makes the vertical offset travel across the
                    // slices as a wave, and shade uses the same phase to dim them between 0.76 and
                    // 1.0.
                    float waveOffset = Mathf.Sin(t * 20f + i * 0.85f) * 0.22f;
                    float shade = 0.88f + 0.12f * Mathf.Cos(t * 20f + i * 0.85f);
                    xOffset = normOffset * (3.8f * thickness);
                    sr.transform.localPosition = new Vector3(xOffset, waveOffset * stretchY, 0f);
                    // Widths are 8% larger than their share, so neighbouring slices overlap and no
                    // gaps show while they wave.
                    sr.transform.localScale = new Vector3(sliceH * 1.08f * thickness,
                                                          2.65f * stretchY, 1f);
                    sr.color = new Color(shade, shade, shade, alpha);
                }
            }
        }

        /// <summary>
        /// Builds a 128×84 texture once, split by row into three equal horizontal colour bands. It
        /// is shaded by a sinusoidal fold factor between 0.86 and 1.0 and darkened to 0.78 along a
        /// 2-pixel border.
        /// </summary>
        private static Sprite[] GetRussianFlagSlices() {
            if (_ruFlagSlices != null) return _ruFlagSlices;

            int w = 128, h = 84;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[w * h];
            var white = new Color32(246, 248, 252, 255);
            var blue = new Color32(0, 57, 166, 255);
            var red = new Color32(213, 43, 30, 255);

            for (int y = 0; y < h; y++) {
                Color32 band = y < h / 3 ? red : (y < h * 2 / 3 ? blue : white);
                int row = y * w;
                for (int x = 0; x < w; x++) {
                    float fold = 0.93f + 0.07f * Mathf.Sin(x * 0.18f + y * 0.05f);
                    float edge = x < 2 || x >= w - 2 || y < 2 || y >= h - 2 ? 0.78f : fold;
                    px[row + x] = new Color32(
                        (byte)Mathf.Clamp(band.r * edge, 0, 255),
                        (byte)Mathf.Clamp(band.g * edge, 0, 255),
                        (byte)Mathf.Clamp(band.b * edge, 0, 255),
                        255);
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, false);

            // Cut into 8 strips 16 px wide; with pixelsPerUnit equal to the strip width, each
            // strip is 1 unit wide and 5.25 units tall before scaling.
            _ruFlagSlices = new Sprite[8];
            int sliceW = w / _ruFlagSlices.Length;
            for (int i = 0; i < _ruFlagSlices.Length; i++) {
                _ruFlagSlices[i] = Sprite.Create(tex, new Rect(i * sliceW, 0, sliceW, h),
                                                 new Vector2(0.5f, 0.5f), sliceW);
            }
            return _ruFlagSlices;
        }

        /// <summary>
        /// Only the ages advance here; positions change only when UpdateMengerCloneVisual is called
        /// again.
        /// </summary>
        private void UpdateMengerAges(float dt) {
            foreach (var kv in _mengerVisuals) {
                if (kv.Value != null) kv.Value.Age += dt;
            }
        }

        /// <summary>
        /// Domes follow their caster's body each frame. A dome is ended when its caster can't be
        /// found, its root is gone, or its time is up. Keys are collected first because a
        /// dictionary can't be modified while it is being enumerated.
        /// </summary>
        private void UpdateInfinityDomes(float dt) {
            if (_infinityDomes.Count == 0) return;
            List<int> remove = null;
            foreach (var kv in _infinityDomes) {
                var vfx = kv.Value;
                var caster = VfxHelper.FindSlimeByPlayerId(kv.Key);
                if (vfx == null || vfx.Root == null || caster == null) {
                    if (remove == null) remove = new List<int>();
                    remove.Add(kv.Key);
                    continue;
                }

                vfx.Elapsed += dt;
                float fadeIn = Mathf.Clamp01(vfx.Elapsed / 0.16f);
                float fadeOut = Mathf.Clamp01((vfx.Duration - vfx.Elapsed) / 0.25f);
                // Appear combines a 0.16 s fade-in with a fade-out over the last 0.25 s; for
                // example, with duration 2 at 1.9 s elapsed, fadeOut is 0.4.
                float appear = fadeIn * fadeOut;
                Vector3 p = new Vector3((float)caster.body.position.x, (float)caster.body.position.y, -1.1f);
                float diameter = vfx.Radius * 2f;

                if (vfx.Fill != null) {
                    vfx.Fill.transform.position = p;
                    float scale = diameter * (1.02f + Mathf.Sin(vfx.Elapsed * 9f) * 0.025f);
                    vfx.Fill.transform.localScale = new Vector3(scale, scale, 1f);
                    vfx.Fill.color = new Color(0.08f, 0.56f, 1f, 0.28f * appear);
                }
                if (vfx.OuterRing != null) {
                    vfx.OuterRing.transform.position = p;
                    vfx.OuterRing.transform.localScale = new Vector3(diameter, diameter, 1f);
                    vfx.OuterRing.color = new Color(0.32f, 0.88f, 1f, 0.92f * appear);
                }
                if (vfx.InnerRingA != null) {
                    vfx.InnerRingA.transform.position = p;
                    // Each inner ring loops about every 0.87 s (1 / 1.15), expanding from 25% to
                    // 98% of the diameter while fading. Ring B is half a cycle behind, so one ring
                    // is always mid-expansion.
                    float cycle = (vfx.Elapsed * 1.15f) % 1f;
                    float ringScale = Mathf.Lerp(diameter * 0.25f, diameter * 0.98f, cycle);
                    vfx.InnerRingA.transform.localScale = new Vector3(ringScale, ringScale, 1f);
                    vfx.InnerRingA.color = new Color(0.65f, 0.96f, 1f, (1f - cycle) * 0.72f * appear);
                }
                if (vfx.InnerRingB != null) {
                    vfx.InnerRingB.transform.position = p;
                    float cycle = (vfx.Elapsed * 1.15f + 0.5f) % 1f;
                    float ringScale = Mathf.Lerp(diameter * 0.25f, diameter * 0.98f, cycle);
                    vfx.InnerRingB.transform.localScale = new Vector3(ringScale, ringScale, 1f);
                    vfx.InnerRingB.color = new Color(0.24f, 0.78f, 1f, (1f - cycle) * 0.65f * appear);
                }

                if (vfx.Elapsed >= vfx.Duration) {
                    if (remove == null) remove = new List<int>();
                    remove.Add(kv.Key);
                }
            }
            if (remove != null) {
                for (int i = 0; i < remove.Count; i++) EndInfinity(remove[i]);
            }
        }

        /// <summary>
        /// The colour steps through the four entries 16 times per second; for example, at 0.3 s,
        /// 4.8 truncates to 4, which wraps to index 0. The effect sits 2.35 units above the caster.
        /// </summary>
        private void UpdateRollSpins(float dt) {
            if (_rollSpins.Count == 0) return;
            Color[] cycle = {
                new Color(0.20f, 0.95f, 1f, 1f),
                new Color(1f, 0.88f, 0.22f, 1f),
                new Color(0.55f, 0.25f, 0.85f, 1f),
                new Color(1f, 0.16f, 0.18f, 1f)
            };
            List<int> remove = null;
            foreach (var kv in _rollSpins) {
                var vfx = kv.Value;
                var caster = VfxHelper.FindSlimeByPlayerId(kv.Key);
                if (vfx == null || vfx.Root == null || caster == null) {
                    if (remove == null) remove = new List<int>();
                    remove.Add(kv.Key);
                    continue;
                }
                vfx.Elapsed += dt;
                Vector3 p = new Vector3((float)caster.body.position.x, (float)caster.body.position.y + 2.35f, -1.25f);
                int index = (int)(vfx.Elapsed * 16f) % cycle.Length;
                Color c = cycle[index];
                if (vfx.Orb != null) {
                    vfx.Orb.transform.position = p;
                    float pulse = 1.25f + Mathf.Sin(vfx.Elapsed * 35f) * 0.22f;
                    vfx.Orb.transform.localScale = new Vector3(pulse, pulse, 1f);
                    vfx.Orb.color = c;
                }
                if (vfx.Ring != null) {
                    vfx.Ring.transform.position = p;
                    vfx.Ring.transform.rotation = Quaternion.Euler(0f, 0f, vfx.Elapsed * 380f);
                    vfx.Ring.color = Color.Lerp(c, Color.white, 0.5f);
                }
            }
            // Entries whose caster or root has gone are passed to StopRollSpin after the loop,
            // since the dictionary can't change during enumeration.
            if (remove != null) {
                for (int i = 0; i < remove.Count; i++) StopRollSpin(remove[i]);
            }
        }

        /// <summary>
        /// Entries whose root was destroyed are dropped. When the slime is missing or inactive, the
        /// visual is only hidden and kept, so it reappears when the slime returns. Each child
        /// renderer is switched on by its own flag.
        /// </summary>
        private void UpdateRollStatuses(float dt) {
            if (_rollStatuses.Count == 0) return;
            List<int> remove = null;
            foreach (var kv in _rollStatuses) {
                var vfx = kv.Value;
                if (vfx == null || vfx.Root == null) {
                    if (remove == null) remove = new List<int>();
                    remove.Add(kv.Key);
                    continue;
                }
                var slime = VfxHelper.FindSlimeByPlayerId(kv.Key);
                if (slime == null || !slime.gameObject.activeInHierarchy) {
                    vfx.Root.SetActive(false);
                    continue;
                }
                if (!vfx.Root.activeSelf) vfx.Root.SetActive(true);
                vfx.Age += dt;
                Vector3 p = new Vector3((float)slime.body.position.x, (float)slime.body.position.y, -1.12f);

                if (vfx.Halo != null) {
                    vfx.Halo.gameObject.SetActive(vfx.HasExtraLife);
                    if (vfx.HasExtraLife) {
                        vfx.Halo.transform.position = p + new Vector3(0f, 1.85f + Mathf.Sin(vfx.Age * 5f) * 0.14f, -0.04f);
                        vfx.Halo.transform.localScale = new Vector3(1.55f, 0.58f, 1f);
                        vfx.Halo.color = new Color(1f, 0.90f, 0.25f, 0.88f + Mathf.Sin(vfx.Age * 8f) * 0.12f);
                    }
                }
                if (vfx.Aura != null) {
                    vfx.Aura.gameObject.SetActive(vfx.BuffMode != 0);
                    if (vfx.BuffMode != 0) {
                        vfx.Aura.transform.position = p;
                        float scale = 3.1f + Mathf.Sin(vfx.Age * 10f) * 0.35f;
                        vfx.Aura.transform.localScale = new Vector3(scale, scale, 1f);
                        // The sign of BuffMode picks the aura colour: positive gives cyan,
                        // negative gives purple; zero has already hidden the aura.
                        vfx.Aura.color = vfx.BuffMode > 0
                            ? new Color(0.18f, 0.95f, 1f, 0.42f)
                            : new Color(0.45f, 0.16f, 0.68f, 0.46f);
                    }
                }
                if (vfx.SilenceCross != null) {
                    vfx.SilenceCross.gameObject.SetActive(vfx.IsSilenced);
                    if (vfx.IsSilenced) {
                        vfx.SilenceCross.transform.position = p + new Vector3(0f, 2.35f, -0.06f);
                        float scale = 1.4f + Mathf.Sin(vfx.Age * 12f) * 0.15f;
                        vfx.SilenceCross.transform.localScale = new Vector3(scale, scale, 1f);
                    }
                }
            }
            if (remove != null) {
                for (int i = 0; i < remove.Count; i++) _rollStatuses.Remove(remove[i]);
            }
        }

        /// <summary>
        /// Duration is floored at 0.05 s so the age-to-t division in UpdateTransients never divides
        /// by zero; each sprite is parented to _root.
        /// </summary>
        private void AddTransient(Sprite sprite, Vector3 pos, Vector3 vel, float sScale, float eScale,
                                  Color sCol, Color eCol, float dur, int order, float spin) {
            EnsureRoot();
            var sr = CreateSprite(_root.transform, "JP3_Fx", sprite, pos, sScale, sCol, order);
            _transients.Add(new TransientFx {
                Sr = sr,
                StartPos = pos,
                Vel = vel,
                StartScale = sScale,
                EndScale = eScale,
                StartCol = sCol,
                EndCol = eCol,
                Age = 0f,
                Duration = Mathf.Max(0.05f, dur),
                Spin = spin
            });
        }

        private void UpdateTransients(float dt) {
            // Iterates backwards so finished entries can be removed in place.
            for (int i = _transients.Count - 1; i >= 0; i--) {
                var fx = _transients[i];
                fx.Age += dt;
                if (fx.Sr == null || fx.Age >= fx.Duration) {
                    if (fx.Sr != null) Destroy(fx.Sr.gameObject);
                    _transients.RemoveAt(i);
                    continue;
                }
                float t = fx.Age / fx.Duration;
                // Scale follows an ease-out curve of power 2.4, while colour blends linearly with
                // t.
                float eased = 1f - Mathf.Pow(1f - t, 2.4f);
                // The distance factor Age × (1 − 0.35t) slows the sprite toward the end: with Vel
                // 10 and duration 0.5 it ends 10 × 0.5 × 0.65 = 3.25 units from the start.
                fx.Sr.transform.position = fx.StartPos + fx.Vel * (fx.Age * (1f - 0.35f * t));
                float scale = Mathf.Lerp(fx.StartScale, fx.EndScale, eased);
                fx.Sr.transform.localScale = new Vector3(scale, scale, 1f);
                // Rotation is set from Age and Spin only when Spin is non-trivial; sprites without
                // spin keep their existing rotation.
                if (Mathf.Abs(fx.Spin) > 0.01f) fx.Sr.transform.rotation = Quaternion.Euler(0f, 0f, fx.Age * fx.Spin);
                fx.Sr.color = Color.Lerp(fx.StartCol, fx.EndCol, t);
            }
        }

        /// <summary>
        /// Searches the scene for the camera on every call and swallows any failure, so a missing
        /// camera or a failed reflective call only skips the shake.
        /// </summary>
        private static void TriggerCameraShake(float trauma) {
            try {
                var cam = FindObjectOfType<ShakableCamera>();
                if (cam != null && CamAddTraumaMethod != null) {
                    CamAddTraumaMethod.Invoke(cam, new object[] { trauma });
                }
            } catch {
                // Shared VFX fallbacks stay functional outside normal game scenes.
            }
        }

        /// <summary>
        /// worldPositionStays is false, so the later position assignment is a world position and
        /// the scale is local to the parent.
        /// </summary>
        private static SpriteRenderer CreateSprite(Transform parent, string name, Sprite sprite, Vector3 pos,
                                                   float scale, Color col, int order) {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            go.transform.localScale = new Vector3(scale, scale, 1f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = col;
            sr.sortingOrder = order;
            return sr;
        }

        /// <summary>
        /// Sized to the camera once here; UpdateD4CLocal refits the D4C overlays every frame.
        /// </summary>
        private static SpriteRenderer CreateOverlay(Transform parent, string name, Sprite sprite, Color col, int order) {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = col;
            sr.sortingOrder = order;
            VfxHelper.FitSpriteToCamera(sr);
            return sr;
        }

        /// <summary>
        /// Builds a 64×64 white X once: coordinates are normalised to roughly -1..1 around 31.5,
        /// and a pixel is opaque when it lies within the central ±0.78 box and within 0.24 of
        /// either diagonal. The white base lets SpriteRenderer colour tint it, and 64 pixels per
        /// unit make it 1 unit across.
        /// </summary>
        private static Sprite GetCrossSprite() {
            if (_crossSprite != null) return _crossSprite;
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var px = new Color32[64 * 64];
            float mid = 31.5f;
            for (int y = 0; y < 64; y++) {
                float yy = (y - mid) / mid;
                int row = y * 64;
                for (int x = 0; x < 64; x++) {
                    float xx = (x - mid) / mid;
                    float d1 = Mathf.Abs(xx - yy), d2 = Mathf.Abs(xx + yy);
                    float inBox = Mathf.Abs(xx) < 0.78f && Mathf.Abs(yy) < 0.78f ? 1f : 0f;
                    float diag = (Mathf.Min(d1, d2) < 0.24f ? 1f : 0f) * inBox;
                    px[row + x] = new Color32(255, 255, 255, (byte)(diag * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            _crossSprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            return _crossSprite;
        }
    }
}
