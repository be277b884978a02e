/*
 * Draws short-lived world-space effects for one character's abilities: background shadow faces,
 * guardian mask popups, claw slashes, soul orbs, afterimages and sprite particles. One hidden,
 * scene-surviving instance is reached through EnsureInstance. Each Play or Spawn method builds its
 * GameObjects under a shared root and records them in a per-kind list with an age and a duration.
 * Update then advances every list each frame, animating and destroying the entries. Camera shake
 * is applied through a reflected AddTrauma call on the camera.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// The instance is created only by EnsureInstance. Every spawned object hangs under _root, so
    /// destroying _root in ClearAll removes all live effects at once.
    /// </summary>
    public sealed class LordXVfx : MonoBehaviour
    {
        /// <summary>
        /// Checked with Unity's null semantics in EnsureInstance, so a destroyed instance is
        /// replaced on the next call.
        /// </summary>
        private static LordXVfx _instance;
        /// <summary>
        /// Created lazily by CreateLine on first use and shared by every line renderer, including
        /// those of later instances.
        /// </summary>
        private static Material _lineMat;

        /// <summary>
        /// Resolved once when the class loads. If the method is not found it stays null, and
        /// TriggerCameraShake then does nothing.
        /// </summary>
        private static readonly MethodInfo CamAddTraumaMethod = AccessTools.Method(typeof(ShakableCamera), "AddTrauma");

        private GameObject _root;
        private int _bgSortLayerId;
        /// <summary>
        /// EnsureRoot overwrites this before PlayBackgroundShadowManifest first reads it.
        /// </summary>
        private int _bgBaseOrder = -6;

        private sealed class BgShadowBurst { public SpriteRenderer Sr; public float Age, Dur; }
        /// <summary>
        /// Each entry holds a full-screen shadow sprite whose alpha and position Update drives
        /// until Age reaches Dur.
        /// </summary>
        private readonly List<BgShadowBurst> _bgShadows = new List<BgShadowBurst>(2);

        /// <summary>
        /// A guardian popup: an aura glow and a mask sprite under one root, which follows the owner
        /// identified by OwnerId while it lives.
        /// </summary>
        private sealed class GuardianBannerWorld
        {
            public GameObject Root;
            public SpriteRenderer Mask;
            public SpriteRenderer Aura;
            public int OwnerId;
            public float Age, Dur;
        }
        private readonly List<GuardianBannerWorld> _guardianPopups = new List<GuardianBannerWorld>(4);

        /// <summary>
        /// Two four-point arm lines plus six claw lines. Claws 0 to 2 belong to the left arm and 3
        /// to 5 to the right, matching the offsets passed to UpdateOneArm.
        /// </summary>
        private sealed class AnimatedSlashFx
        {
            public Vector3 Origin, Fwd, Perp;
            public float Reach;
            public Color ClawCol;
            public float Age, Life;
            public LineRenderer LeftArm;
            public LineRenderer RightArm;
            public readonly LineRenderer[] Claws = new LineRenderer[6];
        }
        private readonly List<AnimatedSlashFx> _slashes = new List<AnimatedSlashFx>(8);

        /// <summary>
        /// An orb that flies along a quadratic curve from StartPos through CtrlPos toward the
        /// current position of player TargetCasterId.
        /// </summary>
        private sealed class SoulOrbFx
        {
            public GameObject Go;
            public SpriteRenderer Sr;
            public int TargetCasterId;
            public Vector3 StartPos, CtrlPos;
            public float Age, Dur;
        }
        private readonly List<SoulOrbFx> _soulOrbs = new List<SoulOrbFx>(6);

        private sealed class AfterimageFx
        {
            public GameObject Go;
            public SpriteRenderer Sr;
            public float Age, Dur;
            public Color StartCol;
        }
        private readonly List<AfterimageFx> _afterimages = new List<AfterimageFx>(64);

        /// <summary>
        /// A generic sprite particle. Scale lerps S0 to S1 and colour lerps C0 to C1 over Dur,
        /// while Vel, Gravity and Spin move it each frame.
        /// </summary>
        private sealed class ParticleFx
        {
            public GameObject Go;
            public SpriteRenderer Sr;
            public Vector3 Vel;
            public float Gravity;
            public float Spin;
            public float Age, Dur;
            public float S0, S1;
            public Color C0, C1;
        }
        private readonly List<ParticleFx> _particles = new List<ParticleFx>(160);

        /// <summary>
        /// The GameObject is hidden and kept across scene loads, so one updater runs for the whole
        /// session. The _instance.gameObject test catches an instance Unity has already destroyed.
        /// </summary>
        public static LordXVfx EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null) return _instance;
            var go = new GameObject("BoplAnimePack_LordXRework");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<LordXVfx>();
            return _instance;
        }

        public static void ForceClearAll()
        {
            if (_instance != null) _instance.ClearAll();
        }

        /// <summary>
        /// Builds the root once and picks the sorting slot for background shadows. It takes the
        /// layer of the first platform renderer found, then the lowest sortingOrder among platforms
        /// on that layer. For example, orders 5, 2 and 8 on one layer give a base of 1, so the
        /// shadow draws at -1, behind every platform. With no platforms the layer is 0 and the base
        /// is -1.
        /// </summary>
        private void EnsureRoot()
        {
            if (_root != null) return;
            // The root is not marked DontDestroyOnLoad. If a scene change destroys it, the null
            // check above is true again and it is rebuilt with freshly measured sorting values.
            _root = new GameObject("LordX_WorldVfxRoot");
            _bgSortLayerId = 0;
            int minOrder = 0;
            bool found = false;
            var platforms = UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>();
            for (int i = 0; i < platforms.Length; i++)
            {
                if (platforms[i] == null) continue;
                var sr = platforms[i].GetComponent<SpriteRenderer>();
                if (sr == null) continue;
                if (!found)
                {
                    _bgSortLayerId = sr.sortingLayerID;
                    minOrder = sr.sortingOrder;
                    found = true;
                    continue;
                }
                if (sr.sortingLayerID == _bgSortLayerId && sr.sortingOrder < minOrder)
                {
                    minOrder = sr.sortingOrder;
                }
            }
            _bgBaseOrder = minOrder - 1;
        }

        /// <summary>
        /// Only the root is destroyed, not each entry. Every effect object is a descendant of
        /// _root, so the lists can simply be emptied.
        /// </summary>
        private void ClearAll()
        {
            _bgShadows.Clear();
            _guardianPopups.Clear();
            _slashes.Clear();
            _soulOrbs.Clear();
            _afterimages.Clear();
            _particles.Clear();
            if (_root != null)
            {
                Destroy(_root);
                _root = null;
            }
        }

        /// <summary>
        /// Each Play method returns before creating anything when the caster is hidden from the
        /// local player.
        /// </summary>
        public void PlayBackgroundShadowManifest(int casterId)
        {
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId)) return;
            EnsureRoot();

            var cam = Camera.main;
            // The face sits 1.5 units above the camera centre at z 7.5, behind gameplay. Its scale
            // is 1.65 times the orthographic size, so it covers the view. Without a main camera it
            // falls back to a fixed position and a scale of 26.
            Vector3 camPos = cam != null ? new Vector3(cam.transform.position.x, cam.transform.position.y + 1.5f, 7.5f) : new Vector3(0, 1.5f, 7.5f);
            float camSize = cam != null ? cam.orthographicSize * 1.65f : 26f;

            var go = new GameObject("LX_BgShadowFace");
            go.transform.SetParent(_root.transform, false);
            go.transform.position = camPos;
            go.transform.localScale = new Vector3(camSize, camSize, 1f);

            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = LordXVisualAssets.GetBgShadowFaceSprite();
            sr.sortingLayerID = _bgSortLayerId;
            sr.sortingOrder = _bgBaseOrder - 2;
            // Starts fully transparent. Update fades it in over the first 22% of its 1.75 s life.
            sr.color = new Color(1f, 1f, 1f, 0f);

            _bgShadows.Add(new BgShadowBurst { Sr = sr, Age = 0f, Dur = 1.75f });
        }

        public void PlayGuardianManifest(int casterId, Vec2 pos, LordXGuardianType guardian)
        {
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId)) return;
            EnsureRoot();

            Color themeCol = LordXVisualAssets.GetGuardianColor(guardian);

            var root = new GameObject("LX_GuardianManifest");
            root.transform.SetParent(_root.transform, false);
            // Placed 2.4 above the caster at spawn. Update re-anchors it to the living owner at
            // 2.65 or more each frame.
            root.transform.position = new Vector3((float)pos.x, (float)pos.y + 2.4f, -1.18f);

            // The aura is drawn at order 272, below the mask at 275, so the mask sits on top of
            // its glow.
            var aura = MakeSr(root.transform, "Aura", VfxHelper.GetSoftGlowSprite(), Vector3.zero, 6.2f, new Color(themeCol.r, themeCol.g, themeCol.b, 0.72f), 272);
            var mask = MakeSr(root.transform, "Mask", LordXVisualAssets.GetGuardianMask(guardian), new Vector3(0f, 0f, -0.02f), 3.6f, Color.white, 275);

            _guardianPopups.Add(new GuardianBannerWorld
            {
                Root = root, Mask = mask, Aura = aura, OwnerId = casterId, Age = 0f, Dur = 1.65f
            });

            SpawnRingBurst(pos, 1f, 7.6f, themeCol, 0.36f, 276);
            TriggerCameraShake(0.35f);
        }

        /// <summary>
        /// Emits one frame's worth of trail. The afterimage count is capped at 48, and the spark
        /// and flame layers switch on only once progress01 passes 0.2 and 0.35.
        /// </summary>
        public void EmitHunterTrail(int casterId, SlimeController caster, float progress01, LordXGuardianType guardian)
        {
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId) || caster == null) return;
            EnsureRoot();

            Vec2 spos = VfxHelper.GetSlimePosition(caster);
            Vector3 wpos = new Vector3((float)spos.x, (float)spos.y, -1.15f);
            Color gCol = LordXVisualAssets.GetGuardianColor(guardian);
            SpriteRenderer playerSr = caster.GetPlayerSprite();

            // The cap of 48 bounds how many copied player sprites can exist. Each copy lives only
            // 0.22 s.
            if (playerSr != null && playerSr.sprite != null && _afterimages.Count < 48)
            {
                GameObject afGo = new GameObject("LX_GlitchAfterimage");
                afGo.transform.SetParent(_root.transform, false);
                Vector3 shift = new Vector3(UnityEngine.Random.Range(-0.28f, 0.28f), UnityEngine.Random.Range(-0.14f, 0.14f), 0.08f);
                afGo.transform.position = playerSr.transform.position + shift;
                afGo.transform.rotation = playerSr.transform.rotation;
                afGo.transform.localScale = playerSr.transform.lossyScale;

                var afSr = afGo.AddComponent<SpriteRenderer>();
                afSr.sprite = playerSr.sprite;
                afSr.flipX = playerSr.flipX;
                afSr.sortingLayerID = playerSr.sortingLayerID;
                // Copies the player's layer and draws two orders below it, so the afterimage
                // trails behind the live sprite.
                afSr.sortingOrder = playerSr.sortingOrder - 2;

                // The Yokubo guardian gets a gold tint. Any other guardian gets dark blue with 45%
                // chance and red otherwise.
                Color afCol = guardian == LordXGuardianType.Yokubo
                    ? new Color(1f, 0.84f, 0.16f, 0.62f)
                    : (UnityEngine.Random.value < 0.45f ? new Color(0.06f, 0.10f, 0.32f, 0.68f) : new Color(0.92f, 0.06f, 0.16f, 0.56f));
                afSr.color = afCol;

                _afterimages.Add(new AfterimageFx { Go = afGo, Sr = afSr, Age = 0f, Dur = 0.22f, StartCol = afCol });
            }

            if (UnityEngine.Random.value < 0.48f)
            {
                Color gl = UnityEngine.Random.value < 0.5f ? new Color(0.08f, 0.86f, 1f, 0.72f) : new Color(1f, 0.08f, 0.18f, 0.82f);
                SpawnParticle(LordXVisualAssets.GetGlitchStripSprite(), wpos + new Vector3(UnityEngine.Random.Range(-1.1f, 1.1f), UnityEngine.Random.Range(-0.8f, 0.9f), -0.05f),
                    new Vector3(UnityEngine.Random.Range(-4f, 4f), 0f, 0f), UnityEngine.Random.Range(1.2f, 2.6f), 0.30f, gl, new Color(gl.r, gl.g, gl.b, 0f), 0.12f, 0f, 0f, 278);
            }

            if (progress01 > 0.2f)
            {
                // Spark size grows with progress: at progress01 0.5 it starts at 0.34 + 0.12 =
                // 0.46. Gravity -14 and spin 120 make it tumble downward.
                SpawnParticle(LordXVisualAssets.GetEmberSprite(), wpos + new Vector3(UnityEngine.Random.Range(-0.45f, 0.45f), 0.38f, -0.04f), new Vector3(UnityEngine.Random.Range(-1.8f, 1.8f), UnityEngine.Random.Range(-2.5f, 1.5f), 0f), 0.34f + progress01 * 0.24f, 0.05f,
                    new Color(1f, 0.06f, 0.10f, 0.96f), new Color(0.35f, 0.00f, 0.04f, 0f), 0.32f, -14f, 120f, 279);
            }

            if (progress01 > 0.35f)
            {
                // The Yokubo guardian's flames take the guardian colour. Others use orange, and
                // all fade toward transparent red.
                Color flameCol = guardian == LordXGuardianType.Yokubo ? gCol : new Color(1f, 0.46f, 0.08f, 0.95f);
                SpawnParticle(LordXVisualAssets.GetEmberSprite(), wpos + new Vector3(UnityEngine.Random.Range(-0.7f, 0.7f), -0.55f, 0.02f), new Vector3(UnityEngine.Random.Range(-2.5f, 2.5f), UnityEngine.Random.Range(2.5f, 6.5f), 0f), 0.46f, 0.06f, flameCol, new Color(0.95f, 0.04f, 0.04f, 0f), 0.36f, 0f, 280f, 274);
            }
        }

        /// <summary>
        /// Builds the slash lines and records them. Update animates their shape over Life.
        /// </summary>
        public void PlayVoidClawSlash(int casterId, Vec2 origin, Vec2 dir, float reach, Color clawCol)
        {
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId)) return;
            EnsureRoot();

            Vector3 o = new Vector3((float)origin.x, (float)origin.y, -1.26f);
            Vector3 fwd = new Vector3((float)dir.x, (float)dir.y, 0f).normalized;
            // A zero or near-zero direction would normalise to zero, so it falls back to facing
            // right.
            if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.right;
            // The forward vector rotated 90 degrees counter-clockwise. The arms are offset along
            // it to either side.
            Vector3 perp = new Vector3(-fwd.y, fwd.x, 0f);

            var fx = new AnimatedSlashFx
            {
                Origin = o, Fwd = fwd, Perp = perp, Reach = reach, ClawCol = clawCol, Age = 0f, Life = 0.34f,
                LeftArm = CreateLine("LX_ArmL", 4, 0.48f, 282), RightArm = CreateLine("LX_ArmR", 4, 0.48f, 282)
            };

            // The arms taper from 0.48 at the origin to 0.22 at the tip. The claws taper from 0.20
            // to 0.02.
            fx.LeftArm.endWidth = 0.22f;
            fx.RightArm.endWidth = 0.22f;

            for (int i = 0; i < 6; i++)
            {
                var c = CreateLine("LX_Claw", 2, 0.20f, 284);
                c.endWidth = 0.02f;
                fx.Claws[i] = c;
            }

            _slashes.Add(fx);
            // The ring is centred 1.3 times dir from the origin using the fixed-point vector type,
            // so the offset scales with dir's length. It grows from 0.9 to 1.45 times the reach.
            SpawnRingBurst(origin + dir * (BoplFixedMath.Fix)1.3, 0.9f, reach * 1.45f, clawCol, 0.28f, 281);
            TriggerCameraShake(0.38f);
        }

        /// <summary>
        /// Layers an expanding X scar, two rings, a 24-particle radial burst and a soul orb that
        /// flies back to the caster.
        /// </summary>
        public void PlayExecutionFinale(int casterId, Vec2 deathPos)
        {
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId)) return;
            EnsureRoot();
            Vector3 c = new Vector3((float)deathPos.x, (float)deathPos.y, -1.3f);

            SpawnParticle(LordXVisualAssets.GetXScarSprite(), c, Vector3.zero, 2f, 11.2f, new Color(1f, 0.14f, 0.16f, 1f), new Color(1f, 0.04f, 0.06f, 0f), 0.62f, 0f, 18f, 292);
            SpawnRingBurst(deathPos, 1f, 11.5f, new Color(1f, 0.28f, 0.08f, 1f), 0.46f, 290);
            SpawnRingBurst(deathPos, 0.6f, 8.8f, new Color(0.10f, 0.86f, 1f, 0.95f), 0.34f, 291);

            // Base angles are 15 degrees apart with up to 0.15 rad of jitter. Indices divisible by
            // 3 (8 of the 24) are glitch strips with no lift, gravity or spin. The other 16 are
            // embers that get +3.5 upward speed, gravity -16 and spin 360.
            for (int i = 0; i < 24; i++)
            {
                float angle = i * (Mathf.PI * 2f / 24f) + UnityEngine.Random.Range(-0.15f, 0.15f);
                float speed = UnityEngine.Random.Range(6f, 19f);
                Vector3 v = new Vector3(Mathf.Cos(angle) * speed, Mathf.Sin(angle) * speed + (i%3!=0?3.5f:0f), 0f);
                bool isArc = i % 3 != 0;
                SpawnParticle(isArc ? LordXVisualAssets.GetEmberSprite() : LordXVisualAssets.GetGlitchStripSprite(), c, v, isArc ? 1.15f : 2.4f, 0.10f, 
                    isArc ? new Color(1f, 0.56f, 0.10f, 1f) : new Color(0.08f, 0.88f, 1f, 0.95f), 
                    new Color(1f, 0.04f, 0.06f, 0f), UnityEngine.Random.Range(0.36f, 0.68f), isArc ? -16f : 0f, isArc ? 360f : 0f, 289);
            }

            GameObject orbGo = new GameObject("LX_CapturedSoulOrb");
            orbGo.transform.SetParent(_root.transform, false);
            orbGo.transform.position = c;
            SpriteRenderer orbSr = orbGo.AddComponent<SpriteRenderer>();
            orbSr.sprite = VfxHelper.GetSoftGlowSprite();
            orbSr.color = new Color(0.24f, 0.86f, 1f, 1f);
            orbSr.sortingOrder = 294;
            orbGo.transform.localScale = new Vector3(2.4f, 2.4f, 1f);

            // The control point lies 4.5 to 8.5 units above the death spot, so the orb arcs upward
            // before curving toward the caster.
            Vector3 ctrl = c + new Vector3(UnityEngine.Random.Range(-5f, 5f), UnityEngine.Random.Range(4.5f, 8.5f), 0f);
            _soulOrbs.Add(new SoulOrbFx { Go = orbGo, Sr = orbSr, TargetCasterId = casterId, StartPos = c, CtrlPos = ctrl, Age = 0f, Dur = 0.72f });

            TriggerCameraShake(0.75f);
        }

        /// <summary>
        /// The glow grows from 0.8 to 2.4 times the radius and the ring reaches 2.2 times the
        /// radius. Eighteen embers scatter in random directions with an extra +4 upward speed.
        /// </summary>
        public void PlayGekidoFlameBurst(int casterId, Vec2 pos, float radius)
        {
            if (VisualIsolationGuard.IsPlayerHiddenFromLocal(casterId)) return;
            EnsureRoot();
            Vector3 c = new Vector3((float)pos.x, (float)pos.y, -1.26f);

            SpawnRingBurst(pos, 1f, radius * 2.2f, new Color(1f, 0.34f, 0.06f, 1f), 0.38f, 286);
            SpawnParticle(VfxHelper.GetSoftGlowSprite(), c, Vector3.zero, radius * 0.8f, radius * 2.4f, new Color(1f, 0.76f, 0.24f, 0.92f), new Color(0.95f, 0.08f, 0.02f, 0f), 0.36f, 0f, 0f, 285);

            for (int i = 0; i < 18; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float speed = UnityEngine.Random.Range(5f, 16f);
                SpawnParticle(LordXVisualAssets.GetEmberSprite(), c, new Vector3(Mathf.Cos(angle) * speed, Mathf.Sin(angle) * speed + 4f, 0f), 0.9f, 0.10f, new Color(1f, 0.65f, 0.12f, 1f), new Color(0.9f, 0.06f, 0.02f, 0f), 0.48f, -18f, 380f, 287);
            }

            // The sound plays only when an AudioManager instance is returned.
            AudioManager.Get()?.Play("explosion");
            TriggerCameraShake(0.52f);
        }

        /// <summary>
        /// Unlike the Play methods, there is no caster visibility check here. The ring spins at 95
        /// degrees per second while its alpha falls to zero.
        /// </summary>
        public void SpawnRingBurst(Vec2 pos, float s0, float s1, Color col, float dur, int sort)
        {
            EnsureRoot();
            Vector3 c = new Vector3((float)pos.x, (float)pos.y, -1.22f);
            SpawnParticle(VfxHelper.GetRingSprite(), c, Vector3.zero, s0, s1, col, new Color(col.r,col.g,col.b,0f), dur, 0f, 95f, sort);
        }

        /// <summary>
        /// Even indices emit long glitch strips at size 1.8 and odd indices embers at 0.7. All of
        /// them shrink toward 0.08 over 0.3 s.
        /// </summary>
        public void SpawnGlitchBurst(Vec2 pos, Color col, int count = 10)
        {
            EnsureRoot();
            Vector3 c = new Vector3((float)pos.x, (float)pos.y, -1.24f);
            for (int i = 0; i < count; i++)
            {
                float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float sp = UnityEngine.Random.Range(4f, 13f);
                SpawnParticle(i % 2 == 0 ? LordXVisualAssets.GetGlitchStripSprite() : LordXVisualAssets.GetEmberSprite(), c, new Vector3(Mathf.Cos(ang) * sp, Mathf.Sin(ang) * sp, 0f), (i % 2 == 0) ? 1.8f : 0.7f, 0.08f, col, new Color(col.r, col.g, col.b, 0f), 0.30f, 0f, 0f, 280);
            }
        }

        private void Update()
        {
            // When the game has ended, every effect is torn down at once instead of being allowed
            // to finish.
            if (GameSessionHandler.HasGameEnded()) { if (_root != null) ClearAll(); return; }
            // Clamping to 50 ms keeps a frame hitch from moving particles or ageing effects by a
            // large step at once.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            // Each list is walked backwards so RemoveAt does not skip the entry that follows.
            for (int i = _bgShadows.Count - 1; i >= 0; i--)
            {
                BgShadowBurst bs = _bgShadows[i];
                bs.Age += dt;
                if (bs.Sr == null || bs.Age >= bs.Dur)
                {
                    if (bs.Sr != null) Destroy(bs.Sr.gameObject);
                    _bgShadows.RemoveAt(i);
                    continue;
                }

                float p = bs.Age / bs.Dur;
                // The ramp and the fade meet at 0.56 when p is 0.22. For example, an age of 0.875
                // of 1.75 gives p 0.5 and alpha (0.5/0.78)*0.56 ≈ 0.36.
                float a = p < 0.22f ? (p / 0.22f) * 0.56f : Mathf.Clamp01((1f - p) / 0.78f) * 0.56f;
                bs.Sr.color = new Color(1f, 1f, 1f, a);

                Camera cam = Camera.main;
                if (cam != null)
                {
                    // The shadow follows the camera with random jitter of up to ±0.25 x and ±0.18
                    // y every frame, giving a shaking look.
                    float offX = UnityEngine.Random.Range(-0.25f, 0.25f);
                    float offY = UnityEngine.Random.Range(-0.18f, 0.18f);
                    bs.Sr.transform.position = new Vector3(cam.transform.position.x + offX, cam.transform.position.y + 1.5f + offY, 7.5f);
                }
            }

            for (int i = _guardianPopups.Count - 1; i >= 0; i--)
            {
                GuardianBannerWorld gb = _guardianPopups[i];
                gb.Age += dt;
                if (gb.Root == null || gb.Age >= gb.Dur)
                {
                    if (gb.Root != null) Destroy(gb.Root);
                    _guardianPopups.RemoveAt(i);
                    continue;
                }

                float p = gb.Age / gb.Dur;
                // Alpha ramps in over the first 18%, then holds at 1 until p is 0.6, then falls to
                // 0 at the end.
                float a = p < 0.18f ? (p / 0.18f) : Mathf.Clamp01((1f - p) / 0.4f);

                SlimeController owner = VfxHelper.FindSlimeByPlayerId(gb.OwnerId);
                if (VfxHelper.IsSlimeValidAndAlive(owner))
                {
                    Vec2 opos = VfxHelper.GetSlimePosition(owner);
                    // The popup rises 0.85 units over its life, from 2.65 to 3.5 above the owner.
                    // When the owner is missing or dead, it stays where it last was.
                    gb.Root.transform.position = new Vector3((float)opos.x, (float)opos.y + 2.65f + (p * 0.85f), -1.18f);
                }

                if (gb.Mask != null) { Color m = gb.Mask.color; m.a = a; gb.Mask.color = m; }
                if (gb.Aura != null) { Color au = gb.Aura.color; au.a = a * 0.65f; gb.Aura.color = au; }
            }

            for (int i = _slashes.Count - 1; i >= 0; i--)
            {
                AnimatedSlashFx fx = _slashes[i];
                fx.Age += dt;
                if (fx.Age >= fx.Life)
                {
                    if (fx.LeftArm != null) Destroy(fx.LeftArm.gameObject);
                    if (fx.RightArm != null) Destroy(fx.RightArm.gameObject);
                    for (int j = 0; j < fx.Claws.Length; j++) if (fx.Claws[j] != null) Destroy(fx.Claws[j].gameObject);
                    _slashes.RemoveAt(i);
                    continue;
                }

                float p = Mathf.Clamp01(fx.Age / fx.Life);
                // The arm reaches full length when p*2.2 hits 1, at p ≈ 0.45, which is about 0.155
                // s of the 0.34 s life.
                float snap = Mathf.Sin(Mathf.Min(1f, p * 2.2f) * (Mathf.PI * 0.5f));
                // Spread narrows smoothly from 1.2 to 0.14 between p 0.15 and 0.78, so the arms
                // close in as they extend.
                float spread = Mathf.Lerp(1.2f, 0.14f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.78f, p)));
                // Fully opaque until p is 0.55, then falls linearly to 0 at the end.
                float alpha = p > 0.55f ? Mathf.Clamp01((1f - p) / 0.45f) : 1f;

                UpdateOneArm(fx.LeftArm, fx.Claws, 0, -1f, fx.Origin, fx.Fwd, fx.Perp, fx.Reach * snap, spread, alpha, fx.ClawCol);
                UpdateOneArm(fx.RightArm, fx.Claws, 3, 1f, fx.Origin, fx.Fwd, fx.Perp, fx.Reach * snap, spread, alpha, fx.ClawCol);
            }

            for (int i = _soulOrbs.Count - 1; i >= 0; i--)
            {
                SoulOrbFx orb = _soulOrbs[i];
                orb.Age += dt;
                if (orb.Go == null || orb.Age >= orb.Dur)
                {
                    if (orb.Go != null) Destroy(orb.Go);
                    _soulOrbs.RemoveAt(i);
                    continue;
                }

                float p = Mathf.Clamp01(orb.Age / orb.Dur);
                SlimeController caster = VfxHelper.FindSlimeByPlayerId(orb.TargetCasterId);
                // The target is re-read every frame, so the orb homes on a moving caster. If the
                // caster is gone, it heads 4 units above its start.
                Vector3 targetPos = VfxHelper.IsSlimeValidAndAlive(caster) ? new Vector3((float)VfxHelper.GetSlimePosition(caster).x, (float)VfxHelper.GetSlimePosition(caster).y, -1.3f) : orb.StartPos + Vector3.up * 4f;
                // Quadratic Bezier between StartPos, CtrlPos and targetPos.
                Vector3 pos = (1f - p) * (1f - p) * orb.StartPos + 2f * (1f - p) * p * orb.CtrlPos + p * p * targetPos;
                orb.Go.transform.position = pos;
                // This replaces the 2.4 scale set at spawn, shrinking the orb from 2.5 to 0.6.
                float sz = Mathf.Lerp(2.5f, 0.6f, p);
                orb.Go.transform.localScale = new Vector3(sz, sz, 1f);
            }

            for (int i = _afterimages.Count - 1; i >= 0; i--)
            {
                AfterimageFx af = _afterimages[i];
                af.Age += dt;
                if (af.Go == null || af.Age >= af.Dur)
                {
                    if (af.Go != null) Destroy(af.Go);
                    _afterimages.RemoveAt(i);
                    continue;
                }

                float norm = 1f - Mathf.Clamp01(af.Age / af.Dur);
                Color c = af.StartCol;
                // Squaring the remaining fraction makes the fade fast at first: at half life the
                // alpha is a quarter of the start.
                c.a = af.StartCol.a * norm * norm;
                if (af.Sr != null) af.Sr.color = c;
            }

            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                ParticleFx p = _particles[i];
                p.Age += dt;
                if (p.Go == null || p.Age >= p.Dur)
                {
                    if (p.Go != null) Destroy(p.Go);
                    _particles.RemoveAt(i);
                    continue;
                }

                float ratio = Mathf.Clamp01(p.Age / p.Dur);
                // Gravity is added to velocity before the position step. For example, -14 over a
                // 50 ms frame lowers Vel.y by 0.7.
                if (p.Gravity != 0f) p.Vel.y += p.Gravity * dt;
                p.Go.transform.position += p.Vel * dt;
                if (p.Spin != 0f) p.Go.transform.Rotate(0f, 0f, p.Spin * dt);

                float s = Mathf.Lerp(p.S0, p.S1, ratio);
                p.Go.transform.localScale = new Vector3(s, s, 1f);
                if (p.Sr != null) p.Sr.color = Color.Lerp(p.C0, p.C1, ratio);
            }
        }

        /// <summary>
        /// Places one arm as four points bending out to this side (side -1 or 1), then sets three
        /// claws from the arm's tip at p3.
        /// </summary>
        private static void UpdateOneArm(LineRenderer arm, LineRenderer[] claws, int offset, float side, Vector3 origin, Vector3 fwd, Vector3 perp, float reach, float spread, float alpha, Color clawCol)
        {
            if (arm == null) return;
            arm.startColor = new Color(0.03f, 0.01f, 0.05f, 0.98f * alpha);
            arm.endColor = new Color(clawCol.r * 0.45f, clawCol.g * 0.25f, clawCol.b * 0.35f, 0.96f * alpha);

            // The bulge is widest at p1 and narrows toward the tip. Both widths shrink as spread
            // falls.
            Vector3 p0 = origin + perp * (side * 0.45f);
            Vector3 p1 = origin + fwd * (reach * 0.34f) + perp * (side * (0.75f + spread * 0.88f));
            Vector3 p2 = origin + fwd * (reach * 0.72f) + perp * (side * (0.45f + spread * 0.65f));
            Vector3 p3 = origin + fwd * reach + perp * (side * (0.12f + spread * 0.32f));

            arm.SetPosition(0, p0);
            arm.SetPosition(1, p1);
            arm.SetPosition(2, p2);
            arm.SetPosition(3, p3);

            for (int j = 0; j < 3; j++)
            {
                LineRenderer c = claws[offset + j];
                if (c == null) continue;
                // The perpendicular offsets are -0.12, 0.16 and 0.44 for the left arm and -0.44,
                // -0.16 and 0.12 for the right. Both sets lean toward the centre line.
                Vector3 dir = (fwd + perp * (((j - 1) * 0.28f) - (side * 0.16f))).normalized;
                c.startColor = new Color(clawCol.r, clawCol.g, clawCol.b, alpha);
                c.endColor = new Color(1f, 0.9f, 0.84f, alpha * 0.55f);
                c.SetPosition(0, p3);
                // Claw length is 1.35 at full alpha and shrinks to 0.675 as alpha reaches 0.
                c.SetPosition(1, p3 + (dir * (1.35f * (0.5f + 0.5f * alpha))));
            }
        }

        /// <summary>
        /// Only sortingOrder is set, so particles keep the renderer's default sorting layer.
        /// </summary>
        private void SpawnParticle(Sprite spr, Vector3 pos, Vector3 vel, float s0, float s1, Color c0, Color c1, float dur, float grav, float spin, int sort)
        {
            EnsureRoot();
            GameObject go = new GameObject("LX_Pfx");
            go.transform.SetParent(_root.transform, false);
            go.transform.position = pos;
            go.transform.localScale = new Vector3(s0, s0, 1f);

            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = spr;
            sr.color = c0;
            sr.sortingOrder = sort;

            _particles.Add(new ParticleFx { Go = go, Sr = sr, Vel = vel, Gravity = grav, Spin = spin, Age = 0f, Dur = dur, S0 = s0, S1 = s1, C0 = c0, C1 = c1 });
        }

        private LineRenderer CreateLine(string name, int count, float width, int sort)
        {
            EnsureRoot();
            GameObject go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            // World-space points let UpdateOneArm write absolute positions, whatever the root's
            // transform.
            lr.useWorldSpace = true;
            lr.positionCount = count;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.numCapVertices = 3;
            lr.sortingOrder = sort;

            if (_lineMat == null)
            {
                _lineMat = new Material(Shader.Find("Sprites/Default"));
                // Hide flags keep the shared material out of the scene and out of unused-asset
                // unloading.
                _lineMat.hideFlags = HideFlags.HideAndDontSave;
            }
            lr.sharedMaterial = _lineMat;
            return lr;
        }

        private static SpriteRenderer MakeSr(Transform parent, string name, Sprite spr, Vector3 pos, float scale, Color col, int sort)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = new Vector3(scale, scale, 1f);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = spr;
            sr.color = col;
            sr.sortingOrder = sort;
            return sr;
        }

        /// <summary>
        /// Exceptions from finding the camera or invoking the method are swallowed, so a failed
        /// shake never stops the effect that asked for it.
        /// </summary>
        private static void TriggerCameraShake(float trauma)
        {
            try
            {
                // When a main camera exists but has no ShakableCamera, cam is null and no shake is
                // applied. The scene-wide search runs only when there is no main camera.
                ShakableCamera cam = Camera.main != null ? Camera.main.GetComponent<ShakableCamera>() : UnityEngine.Object.FindObjectOfType<ShakableCamera>();
                if (cam != null && CamAddTraumaMethod != null)
                {
                    CamAddTraumaMethod.Invoke(cam, new object[] { trauma });
                }
            }
            catch {}
        }
    }
}
