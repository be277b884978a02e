/*
 * Spawns short-lived sprite and line effects for BlackFlash impacts, wall slams and zone sparks,
 * and adds Harmony patches that pass dash, level-load and simulation-tick events to
 * BlackFlashManager. EnsureInstance creates one hidden host that persists across scenes and owns
 * two lists of live effects. The Play and Spawn methods add items to those lists and parent their
 * objects under a shared root. Update ages, moves, fades and destroys each item, and drops
 * everything at once after the game ends. Each public entry returns early when
 * VisualIsolationGuard hides the caster from the local player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Visual-only layer for BlackFlash (impact / wall slam / zone sparks).
    /// </summary>
    public sealed class BlackFlashVfx : MonoBehaviour
    {
        /// <summary>
        /// Singleton host. EnsureInstance replaces it when the reference or its GameObject has been
        /// destroyed.
        /// </summary>
        private static BlackFlashVfx _instance;

        /// <summary>
        /// Reflection handle to the camera's AddTrauma, used by TriggerCameraShake. If it resolves
        /// to null, shaking is simply skipped.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CamAddTraumaMethod =
            HarmonyLib.AccessTools.Method(typeof(ShakableCamera), "AddTrauma");

        /// <summary>
        /// Live effects. Update walks both lists backwards so RemoveAt never skips an item. The
        /// capacities only presize the lists.
        /// </summary>
        private readonly List<BitItem>  _bits   = new List<BitItem>(96);
        private readonly List<BoltItem> _bolts  = new List<BoltItem>(36);

        /// <summary>
        /// Static and created lazily, so one line material and one cross sprite are shared by every
        /// bolt and bit.
        /// </summary>
        private static Material _lineMat;
        private static Sprite _crossSprite;

        /// <summary>
        /// Parent of every spawned effect object. Destroying it in ClearAll removes them all at
        /// once, and EnsureRoot recreates it on the next spawn.
        /// </summary>
        private GameObject _root;

        public static BlackFlashVfx EnsureInstance()
        {
            // Unity's overloaded == treats a destroyed object as null, so a destroyed host leads
            // to a fresh one being built.
            if (_instance != null && _instance.gameObject != null) return _instance;

            GameObject go = new GameObject("BoplAnimePack_BlackFlashVfxHost");
            // HideAndDontSave together with DontDestroyOnLoad keeps the host out of the hierarchy
            // and alive across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<BlackFlashVfx>();
            return _instance;
        }

        /// <summary>Called on game reset / round cleanup to drop visuals from active modifiers.</summary>
        public static void ForceClearAll()
        {
            if (_instance != null) _instance.ClearAll();
        }

        private void EnsureRoot()
        {
            // Unity's null check also catches a root that has been destroyed, so this rebuilds it
            // as well as creating it the first time.
            if (_root == null) _root = new GameObject("BlackFlash_VfxRoot");
        }

        private void ClearAll()
        {
            // Every bit and line object is a child of _root, so destroying the root frees the
            // objects behind the cleared entries.
            _bits.Clear();
            _bolts.Clear();
            if (_root != null)
            {
                Destroy(_root);
                _root = null;
            }
        }

        /// <summary>
        /// Effect strength follows s = 1 + 0.45 × charge01. A charge of 0 gives 1.0 and a charge of
        /// 1 gives 1.45, which scales sizes, bolt lengths and spark speeds.
        /// </summary>
        public void PlayBlackFlashImpact(int casterId, Vec2 pos, Vec2 dir, float charge01)
        {
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId)) return;
            EnsureRoot();
            Vector3 p = new Vector3((float)pos.x, (float)pos.y, -1.32f);
            float s = 1f + charge01 * 0.45f;

            // Ground shock, with a vivid red glow behind black energy.
            SpawnBit(VfxHelper.GetSoftGlowSprite(), p + new Vector3(0,0,0.03f), Vector3.zero, 2.5f*s, 11.5f*s, new Color(0.05f,0f,0.02f,0.96f), new Color(0.85f,0.02f,0.06f,0.00f), 0.24f, 0f, 290);
            SpawnBit(GetCrossSprite(), p + new Vector3(0,0,-0.02f), Vector3.zero, 2.2f*s, 12.5f*s, new Color(1f,0.08f,0.14f,1f), new Color(0.02f,0f,0f,0f), 0.30f, 25f, 294);
            SpawnBit(GetCrossSprite(), p + new Vector3(0,0,-0.03f), Vector3.zero, 1.4f*s, 8.8f*s, Color.black, new Color(0f,0f,0f,0f), 0.28f, -18f, 295);
            SpawnBit(VfxHelper.GetRingSprite(), p, Vector3.zero, 1.0f, 10.5f*s, new Color(1f,0.06f,0.12f,1f), new Color(0.55f,0f,0.04f,0f), 0.36f, 110f, 292);
            SpawnBit(VfxHelper.GetRingSprite(), p + new Vector3(0,0,-0.01f), Vector3.zero, 0.7f, 8.6f*s, Color.black, new Color(0f,0f,0f,0f), 0.34f, -90f, 293);

            // More readable black lightning, with a red halo.
            for (int i = 0; i < 10; i++)
            {
                // Ten bolts are spaced 2π/10 rad (36°) apart, and each is jittered by up to ±0.22
                // rad so the star looks irregular.
                float a = i * (Mathf.PI * 2f / 10f) + UnityEngine.Random.Range(-0.22f, 0.22f);
                float len = UnityEngine.Random.Range(4.8f, 10.2f) * s;
                SpawnBlackLightningBolt(p, a, len, 0.56f * s, 0.24f * s, UnityEngine.Random.Range(0.24f, 0.42f));
            }

            // Even indices are black sparks at sort order 296, drawn over the red odd ones at 291.
            // Speeds of 7 to 22 are multiplied by s, and each spark shrinks to scale 0.06.
            for (int i = 0; i < 22; i++)
            {
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float sp = UnityEngine.Random.Range(7f, 22f) * s;
                bool blk = (i % 2 == 0);
                SpawnBit(VfxHelper.GetCircleSprite(), p, new Vector3(Mathf.Cos(a)*sp, Mathf.Sin(a)*sp, 0f),
                         UnityEngine.Random.Range(0.45f, 0.92f), 0.06f,
                         blk ? Color.black : new Color(1f,0.08f,0.14f,1f),
                         blk ? new Color(0.1f,0f,0f,0f) : new Color(0.95f,0.02f,0.06f,0f),
                         UnityEngine.Random.Range(0.26f, 0.52f), 0f, blk ? 296 : 291);
            }

            // Trauma of 0.68 is stronger than the 0.55 used for a wall slam.
            TriggerCameraShake(0.68f);
        }

        public void PlayWallSlamBurst(int casterId, Vec2 pos)
        {
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId)) return;
            EnsureRoot();
            Vector3 p = new Vector3((float)pos.x, (float)pos.y, -1.32f);
            // Six bolts sit exactly 60° apart, with no jitter and lengths that charge does not
            // scale.
            for (int i = 0; i < 6; i++)
                SpawnBlackLightningBolt(p, i * (Mathf.PI * 2f / 6f), UnityEngine.Random.Range(4.2f, 7.5f), 0.50f, 0.22f, 0.30f);
            SpawnBit(VfxHelper.GetRingSprite(), p, Vector3.zero, 0.8f, 8.2f, new Color(1f,0.08f,0.12f,1f), new Color(0.4f,0f,0f,0f), 0.32f, 95f, 292);
            // The null-conditional skips the sound when Get returns null.
            AudioManager.Get()?.Play("explosion");
            TriggerCameraShake(0.55f);
        }

        /// <summary>
        /// Small black lightning bolt or rising ember scattered around the given position.
        /// </summary>
        public void SpawnZoneSpark(int casterId, Vec2 pos)
        {
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId)) return;
            EnsureRoot();
            // The spark lands within ±1.3 in x and -1.1 to +1.3 in y of pos, at depth -1.24
            // instead of the -1.32 used by the other effects.
            Vector3 p = new Vector3((float)pos.x + UnityEngine.Random.Range(-1.3f, 1.3f),
                                    (float)pos.y + UnityEngine.Random.Range(-1.1f, 1.3f),
                                    -1.24f);
            // About 45% of sparks become a short bolt. The rest become an ember that drifts upward
            // at 3 to 7 units per second.
            if (UnityEngine.Random.value < 0.45f)
            {
                SpawnBlackLightningBolt(p, UnityEngine.Random.Range(0f, Mathf.PI*2f),
                                        UnityEngine.Random.Range(1.4f, 2.8f), 0.24f, 0.10f, 0.16f);
                return;
            }

            // Half the embers are black at sort order 286 and half are red at 285. Both fade to
            // the same transparent dark red.
            bool blk = UnityEngine.Random.value < 0.5f;
            SpawnBit(VfxHelper.GetCircleSprite(), p,
                     new Vector3(UnityEngine.Random.Range(-2f, 2f),
                                 UnityEngine.Random.Range(3f, 7f), 0f),
                     0.36f, 0.05f,
                     blk ? Color.black : new Color(1f,0.08f,0.14f,0.95f),
                     new Color(0.5f,0f,0.04f,0f),
                     0.28f, 0f, blk ? 286 : 285);
        }

        /// <summary>
        /// Draws two 7-point lines along one jagged path: a wide red glow at sort order 291 behind
        /// a thin black core at 296. For example, with length 10 the points fall every 10/6 ≈ 1.67
        /// units along dir, and each of the five interior points moves sideways by up to ±1.8 (18%
        /// of length).
        /// </summary>
        private void SpawnBlackLightningBolt(Vector3 origin, float angleRad, float length, float glowW, float coreW, float dur)
        {
            LineRenderer glow = CreateLine("BF_Red", 7, glowW, 291);
            LineRenderer core = CreateLine("BF_Blk", 7, coreW, 296);

            Vector3 dir = new Vector3(Mathf.Cos(angleRad), Mathf.Sin(angleRad), 0f);
            // perp is dir rotated 90° counter-clockwise, so offsets run sideways to the bolt.
            Vector3 perp = new Vector3(-dir.y, dir.x, 0f);

            for (int i = 0; i < 7; i++)
            {
                float t = i / 6f;
                // Offsets are zero at both ends, so the bolt always starts exactly at origin and
                // ends at full length.
                float off = (i == 0 || i == 6) ? 0f : UnityEngine.Random.Range(-1f, 1f) * length * 0.18f;
                Vector3 pt = origin + dir * (length * t) + perp * off;
                glow.SetPosition(i, pt + new Vector3(0,0,0.02f));
                core.SetPosition(i, pt);
            }

            // Each line tapers to 12% (glow) or 10% (core) of its start width.
            glow.endWidth = glowW * 0.12f;
            core.endWidth = coreW * 0.10f;
            // Update overwrites these colours with its fading ones once the bolt is processed.
            glow.startColor = new Color(1f, 0.06f, 0.14f, 1f);
            glow.endColor   = new Color(1f, 0.22f, 0.10f, 0.85f);
            core.startColor = Color.black;
            core.endColor   = new Color(0.05f,0f,0.02f,0.95f);

            _bolts.Add(new BoltItem { RedGlow = glow, BlackCore = core, Age = 0f, Dur = dur });
        }

        private void Update()
        {
            if (GameSessionHandler.HasGameEnded())
            {
                if (_bolts.Count > 0 || _bits.Count > 0) ClearAll();
                return;
            }
            // dt is capped at 0.05 s so one slow frame cannot skip most of a short effect's life.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            for (int i = _bolts.Count - 1; i >= 0; i--)
            {
                BoltItem it = _bolts[i];
                it.Age += dt;
                if (it.Age >= it.Dur)
                {
                    if (it.RedGlow != null) Destroy(it.RedGlow.gameObject);
                    if (it.BlackCore != null) Destroy(it.BlackCore.gameObject);
                    _bolts.RemoveAt(i);
                    continue;
                }
                // Alpha falls linearly from 1 to 0 over Dur. For example, Dur 0.3 at Age 0.15
                // gives alpha 0.5 at the start and 0.3 (inv × 0.6) at the glow's end.
                float t = Mathf.Clamp01(it.Age / it.Dur);
                float inv = 1f - t;
                Color red = new Color(1f, 0.08f, 0.14f, inv);
                Color blk = new Color(0f,0f,0f, inv);
                it.RedGlow.startColor = red;
                it.RedGlow.endColor   = new Color(1f, 0.2f, 0.10f, inv*0.6f);
                it.BlackCore.startColor = blk;
                it.BlackCore.endColor   = blk;
            }

            for (int i = _bits.Count - 1; i >= 0; i--)
            {
                BitItem b = _bits[i];
                b.Age += dt;
                // A bit whose object was destroyed elsewhere is removed along with the expired
                // ones.
                if (b.Go == null || b.Age >= b.Dur)
                {
                    if (b.Go != null) Destroy(b.Go);
                    _bits.RemoveAt(i);
                    continue;
                }
                float t = Mathf.Clamp01(b.Age / b.Dur);
                // Motion uses constant velocity with no drag, and spin is in degrees per second
                // about z. Scale and colour lerp linearly from their start to their end values
                // over the lifetime.
                b.Go.transform.position += b.Vel * dt;
                if (b.Spin != 0f) b.Go.transform.Rotate(0, 0, b.Spin * dt);
                float sc = Mathf.Lerp(b.S0, b.S1, t);
                b.Go.transform.localScale = new Vector3(sc, sc, 1f);
                if (b.Sr != null) b.Sr.color = Color.Lerp(b.C0, b.C1, t);
            }
        }

        private void SpawnBit(Sprite spr, Vector3 pos, Vector3 vel, float s0, float s1, Color c0, Color c1, float dur, float spin, int sort)
        {
            // SpawnBit calls this itself even though its callers already have, so it also works
            // when called alone.
            EnsureRoot();
            GameObject go = new GameObject("BF_Bit");
            // The object is parented without keeping world position, and the world position is set
            // straight after.
            go.transform.SetParent(_root.transform, false);
            go.transform.position = pos;
            go.transform.localScale = new Vector3(s0, s0, 1f);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = spr;
            sr.color = c0;
            sr.sortingOrder = sort;
            _bits.Add(new BitItem { Go = go, Sr = sr, Vel = vel, Age = 0f, Dur = dur,
                S0 = s0, S1 = s1, C0 = c0, C1 = c1, Spin = spin });
        }

        /// <summary>
        /// Needs _root to exist. Its only caller, SpawnBlackLightningBolt, is reached only from
        /// methods that have already called EnsureRoot.
        /// </summary>
        private LineRenderer CreateLine(string name, int count, float width, int sort)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // World space makes the SetPosition points absolute coordinates, whatever the root's
            // transform is.
            lr.useWorldSpace = true;
            lr.positionCount = count;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.numCapVertices = 3;
            lr.sortingOrder = sort;
            if (_lineMat == null)
            {
                // Created once and assigned through sharedMaterial, so every line uses the same
                // material instance.
                _lineMat = new Material(Shader.Find("Sprites/Default"));
                _lineMat.hideFlags = HideFlags.HideAndDontSave;
            }
            lr.sharedMaterial = _lineMat;
            return lr;
        }

        /// <summary>
        /// Builds a 96×96 white texture whose alpha forms a soft plus sign: one band near the
        /// centre row and one near the centre column, each tapering toward the edges, plus a round
        /// centre glow. dx and dy run from 0 at the centre to 1 at the edge. For example, on the
        /// centre row at dx = 0.5 the alpha is 1 × 0.5 = 0.5, and at rdist 0.2 the centre term
        /// alone gives 0.52.
        /// </summary>
        private static Sprite GetCrossSprite()
        {
            if (_crossSprite != null) return _crossSprite;
            Texture2D t = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            int N = 96;
            float cx = (N - 1) * 0.5f, cy = (N - 1) * 0.5f;
            for (int y = 0; y < N; y++)
            {
                float dy = Mathf.Abs((y - cy) / cy);
                for (int x = 0; x < N; x++)
                {
                    float dx = Mathf.Abs((x - cx) / cx);
                    float rdist = Mathf.Sqrt(dx*dx + dy*dy);
                    float vert = Mathf.Clamp01(1f - dy * 9.5f) * Mathf.Clamp01(1f - dx);
                    float horz = Mathf.Clamp01(1f - dx * 9.5f) * Mathf.Clamp01(1f - dy);
                    float center = Mathf.Clamp01(1f - rdist * 2.4f);
                    float a = Mathf.Clamp01(Mathf.Max(center, Mathf.Max(vert, horz)));
                    t.SetPixel(x, y, new Color(1f,1f,1f,a));
                }
            }
            t.hideFlags = HideFlags.HideAndDontSave;
            t.Apply();
            // Setting pixels per unit to N makes the sprite one world unit wide at scale 1, with
            // its pivot at the centre.
            _crossSprite = Sprite.Create(t, new Rect(0,0,N,N), new Vector2(0.5f,0.5f), N);
            _crossSprite.hideFlags = HideFlags.HideAndDontSave;
            return _crossSprite;
        }

        private static void TriggerCameraShake(float trauma)
        {
            try
            {
                // If Camera.main exists but has no ShakableCamera, no fallback search is made and
                // nothing shakes.
                ShakableCamera cam = (Camera.main != null) ? Camera.main.GetComponent<ShakableCamera>() : FindObjectOfType<ShakableCamera>();
                if (cam != null && CamAddTraumaMethod != null) CamAddTraumaMethod.Invoke(cam, new object[] { trauma });
            }
            catch { }
        }

        private sealed class BoltItem
        {
            public LineRenderer RedGlow;
            public LineRenderer BlackCore;
            /// <summary>
            /// Age and Dur are in seconds and are advanced by Update's capped dt.
            /// </summary>
            public float Age, Dur;
        }

        /// <summary>
        /// Holds the start and end scale (S0, S1) and colour (C0, C1) that Update lerps between,
        /// plus velocity and spin in degrees per second.
        /// </summary>
        private sealed class BitItem
        {
            public GameObject Go;
            public SpriteRenderer Sr;
            public Vector3 Vel;
            public float Age, Dur;
            public float S0, S1;
            public Color C0, C1;
            public float Spin;
        }
    }

    // ------------------------------------------------------------------
    // Vanilla dash -> passive black flash on the next attack press.
    // ------------------------------------------------------------------
    [HarmonyLib.HarmonyPatch(typeof(Dash))]
    internal static class Patch_BlackFlash_VanillaDash
    {
        /// <summary>
        /// Reads Dash's private playerInfo field. If the field is not found, the postfix returns at
        /// once.
        /// </summary>
        private static readonly System.Reflection.FieldInfo DashPlayerInfoField =
            HarmonyLib.AccessTools.Field(typeof(Dash), "playerInfo");

        /// <summary>
        /// After every vanilla dash, tells the manager which player dashed. Exceptions, such as a
        /// missing PlayerInfo, are swallowed.
        /// </summary>
        [HarmonyLib.HarmonyPatch("performDash")]
        [HarmonyLib.HarmonyPostfix]
        private static void PostPerformDash(Dash __instance)
        {
            if (__instance == null || DashPlayerInfoField == null) return;
            try
            {
                PlayerInfo pi = (PlayerInfo)DashPlayerInfoField.GetValue(__instance);
                BlackFlashManager.EnsureInstance().NotifyVanillaDash(pi.playerId);
            }
            catch { }
        }
    }

    // ------------------------------------------------------------------
    // Round reset + streak simulation
    // ------------------------------------------------------------------
    [HarmonyLib.HarmonyPatch(typeof(Updater))]
    internal static class Patch_BlackFlash_Updater
    {
        /// <summary>
        /// As a prefix, this resets the round state before the level load runs.
        /// </summary>
        [HarmonyLib.HarmonyPatch("PreLevelLoad")]
        [HarmonyLib.HarmonyPrefix]
        private static void PreLevelLoad()
        {
            BlackFlashManager.EnsureInstance().ResetRound();
        }

        /// <summary>
        /// As a postfix, this advances the manager after each simulation tick, using the same
        /// fixed-point delta.
        /// </summary>
        [HarmonyLib.HarmonyPatch("TickSimulation")]
        [HarmonyLib.HarmonyPostfix]
        private static void PostTick(BoplFixedMath.Fix deltaTime)
        {
            BlackFlashManager.EnsureInstance().UpdateSim(deltaTime);
        }
    }
}
