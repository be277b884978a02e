/*
 * Draws and animates the visual effects for one ability: per-caster aiming previews, charge glows,
 * a sweeping slash, burst particles and pull streaks, all under one lazily created root object.
 * Callers reach a single host component through EnsureInstance. They call the Sync methods to
 * update persistent per-caster visuals and the Play methods to spawn one-shot effects. Persistent
 * visuals live in dictionaries keyed by caster id and are hidden rather than destroyed when
 * unused. One-shot effects go into two lists that LateUpdate advances and prunes every frame.
 * ForceClearAll or destroying the host tears everything down, and the two slash sprites are built
 * procedurally once and shared.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace BoplAnimePack.Abilities
{
    public class TheHandoReworkVfx : MonoBehaviour
    {
        /// <summary>
        /// The single live host. It is cleared only by the host's own OnDestroy, so a stale
        /// reference to another destroyed host is replaced by EnsureInstance through its Unity null
        /// check.
        /// </summary>
        private static TheHandoReworkVfx _instance;
        /// <summary>
        /// Preview groups keyed by caster id. They are created on first sync and only deactivated
        /// by HideUnusedOwnerPreviews, so later syncs reuse them.
        /// </summary>
        private readonly Dictionary<int, OwnerPreviewVfx> _ownerPreviews = new Dictionary<int, OwnerPreviewVfx>();
        private readonly Dictionary<int, SpriteRenderer> _chargeHandGlows = new Dictionary<int, SpriteRenderer>();
        /// <summary>
        /// Slash animations still running. UpdateActiveSlashes ages them and removes each one once
        /// Age reaches Duration or its root has been destroyed elsewhere.
        /// </summary>
        private readonly List<AnimeSlashAnim> _activeSlashes = new List<AnimeSlashAnim>(16);
        /// <summary>
        /// Short-lived sprite or line effects, aged and removed by UpdateTransients; the initial
        /// capacity only presizes the list.
        /// </summary>
        private readonly List<TransientFx> _transients = new List<TransientFx>(96);
        /// <summary>
        /// Resolved once by name through Harmony's AccessTools, which also finds non-public
        /// methods; when the lookup fails this is null and TriggerCameraShake does nothing.
        /// </summary>
        private static readonly MethodInfo CamAddTraumaMethod = AccessTools.Method(typeof(ShakableCamera), "AddTrauma");
        private GameObject _root;

        /// <summary>
        /// Cached procedural sprites, static so every host shares them; each is built on first
        /// request by its getter.
        /// </summary>
        private static Sprite _animeSlashSprite;
        private static Sprite _animeAuraSlashSprite;

        /// <summary>
        /// The visuals of one caster's aiming preview: a pulsing ring and fill at the erase center,
        /// a ghost arc at the caster, and a two-point shaft plus three-point arrowhead showing
        /// direction.
        /// </summary>
        private class OwnerPreviewVfx
        {
            public GameObject Root;
            public SpriteRenderer ZoneOuter;
            public SpriteRenderer ZoneFill;
            public SpriteRenderer ArcGhost;
            public LineRenderer DirShaft;
            public LineRenderer DirHead;
        }

        /// <summary>
        /// State of one slash rift. BaseAngleDeg is the aim angle, and the animation sweeps around
        /// it while growing toward TargetScale over Duration seconds.
        /// </summary>
        private class AnimeSlashAnim
        {
            public GameObject Root;
            public SpriteRenderer MainSlash;
            public SpriteRenderer AuraSlash;
            public SpriteRenderer VoidCore;
            public float BaseAngleDeg;
            public float TargetScale;
            public float Age;
            public float Duration;
        }

        /// <summary>
        /// One fading effect, holding either a sprite (Sr) or a line (Lr). For sprites, StartPos,
        /// Vel and Spin drive motion. For lines, Vel moves both vertices each frame, and the scales
        /// are used as widths.
        /// </summary>
        private class TransientFx
        {
            public SpriteRenderer Sr;
            public LineRenderer Lr;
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

        /// <summary>
        /// Returns the existing host or creates a new GameObject carrying a fresh component, which
        /// then sets the static through the assignment below.
        /// </summary>
        public static TheHandoReworkVfx EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null) return _instance;
            var obj = new GameObject("BoplAnimePack_TheHandoReworkVfxHost");
            _instance = obj.AddComponent<TheHandoReworkVfx>();
            return _instance;
        }

        /// <summary>
        /// Does nothing when no host exists, so it can be called before any effect was shown.
        /// </summary>
        public static void ForceClearAll()
        {
            if (_instance != null) _instance.ClearAllInternal();
        }

        /// <summary>
        /// Lazily creates the parent for every effect object. Each public entry point calls this
        /// first because _root is null after a clear.
        /// </summary>
        private void EnsureRoot()
        {
            if (_root == null) _root = new GameObject("TheHandoRework_VfxRoot");
        }

        private void OnDestroy()
        {
            ClearAllInternal();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Preview roots and glows are destroyed explicitly. The slash and transient objects are
        /// not: they are children of _root, so destroying _root removes them with it. Unity defers
        /// Destroy to the end of the frame.
        /// </summary>
        private void ClearAllInternal()
        {
            foreach (var kv in _ownerPreviews)
            {
                if (kv.Value?.Root != null) Destroy(kv.Value.Root);
            }
            _ownerPreviews.Clear();
            foreach (var kv in _chargeHandGlows)
            {
                if (kv.Value != null) Destroy(kv.Value.gameObject);
            }
            _chargeHandGlows.Clear();
            _activeSlashes.Clear();
            _transients.Clear();
            if (_root != null)
            {
                Destroy(_root);
                _root = null;
            }
        }

        /// <summary>
        /// Creates this caster's preview group if it is missing or its root was destroyed, then
        /// repositions and recolors it for this call. The sizes passed at creation are overwritten
        /// right below. Positions along dir scale with its length, so a unit vector makes the arrow
        /// offsets world units.
        /// </summary>
        public void SyncOwnerEraseZone(int casterId, Vec2 origin, Vec2 eraseCenter, Vec2 dir, float radius, bool isCharging, bool hasLethalTarget)
        {
            EnsureRoot();
            if (!_ownerPreviews.TryGetValue(casterId, out var zone) || zone == null || zone.Root == null)
            {
                var obj = new GameObject("HandoOwnerZone_" + casterId);
                obj.transform.SetParent(_root.transform, false);
                var shaft = VfxHelper.CreateLineVisual("HandoDirShaft", 0.22f, new Color(0.22f, 1.0f, 0.85f, 0.92f), 270, 2);
                shaft.transform.SetParent(obj.transform, true);
                var head = VfxHelper.CreateLineVisual("HandoDirHead", 0.24f, new Color(0.85f, 1.0f, 1.0f, 0.98f), 271, 3);
                head.transform.SetParent(obj.transform, true);
                zone = new OwnerPreviewVfx
                {
                    Root = obj,
                    ZoneOuter = CreateSprite(obj.transform, "ZoneOuter", VfxHelper.GetRingSprite(), Vector3.zero, radius * 2f, Color.cyan, 268),
                    ZoneFill = CreateSprite(obj.transform, "ZoneFill", VfxHelper.GetSoftGlowSprite(), Vector3.zero, radius * 2.05f, Color.cyan, 267),
                    ArcGhost = CreateSprite(obj.transform, "ArcGhost", GetAnimeAuraSlashSprite(), Vector3.zero, radius * 2.2f, Color.cyan, 269),
                    DirShaft = shaft,
                    DirHead = head
                };
                _ownerPreviews[casterId] = zone;
            }

            // Reactivates a group that HideUnusedOwnerPreviews switched off.
            if (!zone.Root.activeSelf) zone.Root.SetActive(true);

            // The pulse runs at 16 rad/s when a lethal target exists and at 7 otherwise, so the
            // ring visibly throbs faster on a kill opportunity.
            float pulse = Mathf.Sin(Time.time * (hasLethalTarget ? 16f : 7f));
            Vector3 center = new Vector3((float)eraseCenter.x, (float)eraseCenter.y, -1.06f);
            Vector3 caster = new Vector3((float)origin.x, (float)origin.y, -1.06f);
            float angle = Mathf.Atan2((float)dir.y, (float)dir.x) * Mathf.Rad2Deg;
            float outerAlpha = isCharging ? 0.88f : 0.36f;
            Color outerCol = hasLethalTarget
                ? new Color(0.32f, 1.0f, 0.8f, isCharging ? 0.98f : 0.78f)
                : new Color(0.08f, 0.86f, 1.0f, outerAlpha);
            Color fillCol = hasLethalTarget
                ? new Color(0.18f, 1.0f, 0.72f, isCharging ? 0.34f : 0.22f)
                : new Color(0.04f, 0.7f, 1.0f, isCharging ? 0.2f : 0.08f);

            if (zone.ZoneOuter != null)
            {
                zone.ZoneOuter.transform.position = center;
                // The ring diameter oscillates around radius*2, by ±0.22 with a lethal target and
                // by ±0.08 without. For radius 1.5 that gives 3.0 ± 0.22.
                float s = radius * 2.0f + pulse * (hasLethalTarget ? 0.22f : 0.08f);
                zone.ZoneOuter.transform.localScale = new Vector3(s, s, 1f);
                zone.ZoneOuter.color = outerCol;
            }
            if (zone.ZoneFill != null)
            {
                zone.ZoneFill.transform.position = center;
                float s = radius * 2.15f;
                zone.ZoneFill.transform.localScale = new Vector3(s, s, 1f);
                zone.ZoneFill.color = fillCol;
            }
            if (zone.ArcGhost != null)
            {
                // The ghost arc sits 0.55 along dir from the caster, not at the erase center, and
                // is rotated to the aim angle.
                zone.ArcGhost.transform.position = caster + new Vector3((float)dir.x, (float)dir.y, 0f) * 0.55f;
                zone.ArcGhost.transform.rotation = Quaternion.Euler(0f, 0f, angle);
                float s = radius * 2.55f;
                zone.ArcGhost.transform.localScale = new Vector3(s, s, 1f);
                zone.ArcGhost.color = hasLethalTarget
                    ? new Color(0.35f, 1.0f, 0.8f, isCharging ? 0.72f : 0.42f)
                    : new Color(0.1f, 0.9f, 0.85f, isCharging ? 0.52f : 0.2f);
            }

            Vector3 d = new Vector3((float)dir.x, (float)dir.y, 0f);
            // Perpendicular to d in the plane, used to spread the arrowhead wings.
            Vector3 perp = new Vector3(-d.y, d.x, 0f);
            Vector3 shaftStart = caster + d * 0.9f;
            // The shaft runs from 0.9 to radius*3.6 along dir. For radius 2 it ends 7.2 units out.
            Vector3 shaftEnd = caster + d * (radius * 3.6f);
            Color shaftCol = hasLethalTarget ? new Color(0.45f, 1.0f, 0.8f, 0.98f) : new Color(0.15f, 0.92f, 1.0f, 0.92f);
            if (zone.DirShaft != null)
            {
                zone.DirShaft.SetPosition(0, shaftStart);
                zone.DirShaft.SetPosition(1, shaftEnd);
                zone.DirShaft.startColor = shaftCol;
                zone.DirShaft.endColor = shaftCol;
            }
            if (zone.DirHead != null)
            {
                // The arrowhead is a chevron: two wing points 1.15 back from the shaft tip and
                // 0.85 to each side, with the tip as the middle point.
                Vector3 headBack = shaftEnd - d * 1.15f;
                zone.DirHead.SetPosition(0, headBack + perp * 0.85f);
                zone.DirHead.SetPosition(1, shaftEnd);
                zone.DirHead.SetPosition(2, headBack - perp * 0.85f);
                zone.DirHead.startColor = Color.white;
                zone.DirHead.endColor = shaftCol;
            }
        }

        /// <summary>
        /// Deactivates, without destroying, every preview whose caster is absent from
        /// activeCasters. activeCasters must not be null whenever any preview exists.
        /// </summary>
        public void HideUnusedOwnerPreviews(HashSet<int> activeCasters)
        {
            foreach (var kv in _ownerPreviews)
            {
                if (!activeCasters.Contains(kv.Key) && kv.Value?.Root != null && kv.Value.Root.activeSelf)
                    kv.Value.Root.SetActive(false);
            }
        }

        /// <summary>
        /// Creates the glow on first use for a caster, then places it at pos. Its size is 1.7 +
        /// 1.9*charge01 plus a ±0.2 jitter at 28 rad/s, so charge 0 gives about 1.7 and charge 1
        /// about 3.6.
        /// </summary>
        public void SyncChargeHandGlow(int casterId, Vec2 pos, float charge01)
        {
            EnsureRoot();
            if (!_chargeHandGlows.TryGetValue(casterId, out var glow) || glow == null)
            {
                glow = CreateSprite(_root.transform, "HandoChargeGlow_" + casterId, VfxHelper.GetSoftGlowSprite(), Vector3.zero, 2f, Color.cyan, 276);
                _chargeHandGlows[casterId] = glow;
            }
            if (!glow.gameObject.activeSelf) glow.gameObject.SetActive(true);
            glow.transform.position = new Vector3((float)pos.x, (float)pos.y, -1.1f);
            float s = 1.7f + charge01 * 1.9f + Mathf.Sin(Time.time * 28f) * 0.2f;
            glow.transform.localScale = new Vector3(s, s, 1f);
            // Color.Lerp clamps charge01 to 0..1, so the color stops changing outside that range
            // while the scale above does not.
            glow.color = Color.Lerp(new Color(0.08f, 0.95f, 0.7f, 0.45f), new Color(0.18f, 0.92f, 1.0f, 0.88f), charge01);
        }

        public void HideChargeHandGlow(int casterId)
        {
            if (_chargeHandGlows.TryGetValue(casterId, out var glow) && glow != null) glow.gameObject.SetActive(false);
        }

        /// <summary>
        /// Spawns a slash placed 0.38*offset along dir from origin, a dark void core another
        /// 0.6*offset further on, 14 converging shards and a spinning ring at origin + dir*offset,
        /// then shakes the camera.
        /// </summary>
        public void PlayAnimeSlashRift(Vec2 origin, Vec2 dir, float offset, float radius)
        {
            EnsureRoot();
            float angle = Mathf.Atan2((float)dir.y, (float)dir.x) * Mathf.Rad2Deg;
            Vector3 slashPos = new Vector3(
                (float)origin.x + (float)dir.x * (offset * 0.38f),
                (float)origin.y + (float)dir.y * (offset * 0.38f),
                -1.26f);
            var obj = new GameObject("ZaHando_AnimeSlash");
            obj.transform.SetParent(_root.transform, false);
            obj.transform.position = slashPos;

            // Renderers start at 40% of fullScale. UpdateActiveSlashes overwrites their scale on
            // the next LateUpdate.
            float fullScale = radius * 3.15f;
            var auraRenderer = CreateSprite(obj.transform, "SlashAura", GetAnimeAuraSlashSprite(), slashPos, fullScale * 0.4f,
                new Color(0.2f, 1f, 0.72f, 0.95f), 283);
            var mainRenderer = CreateSprite(obj.transform, "SlashMain", GetAnimeSlashSprite(), slashPos, fullScale * 0.4f,
                Color.white, 285);
            var coreRenderer = CreateSprite(obj.transform, "SlashVoid", VfxHelper.GetSoftGlowSprite(),
                slashPos + new Vector3((float)dir.x, (float)dir.y, 0f) * (offset * 0.6f), 2.8f,
                new Color(0.02f, 0.08f, 0.22f, 0.92f), 282);

            _activeSlashes.Add(new AnimeSlashAnim
            {
                Root = obj,
                MainSlash = mainRenderer,
                AuraSlash = auraRenderer,
                VoidCore = coreRenderer,
                BaseAngleDeg = angle,
                TargetScale = fullScale,
                Age = 0f,
                Duration = 0.36f
            });

            Vector3 center = new Vector3(
                (float)origin.x + (float)dir.x * offset,
                (float)origin.y + (float)dir.y * offset,
                -1.22f);
            for (int i = 0; i < 14; i++)
            {
                // Shards start within ±1.35 rad of the aim angle and at 0.95 to 1.95 times radius
                // from the center.
                float a = angle * Mathf.Deg2Rad + Random.Range(-1.35f, 1.35f);
                float r = Random.Range(radius * 0.95f, radius * 1.95f);
                Vector3 start = center + new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f);
                // Velocity points at the center. Transient displacement is Vel*Age*(1 - 0.3p), so
                // at the 0.30 s end a shard has covered 3.6*0.30*0.7 = 0.756 of its distance and
                // never overshoots.
                Vector3 vel = (center - start) * 3.6f;
                Color c = i % 2 == 0 ? new Color(0.22f, 1.0f, 0.75f, 0.95f) : new Color(0.08f, 0.82f, 1.0f, 0.95f);
                AddTransient(VfxHelper.GetSquareSprite(), start, vel, 0.52f, 0.06f, c, new Color(0.02f, 0.06f, 0.18f, 0f), 0.30f, 286, Random.Range(-280f, 280f));
            }
            AddTransient(VfxHelper.GetRingSprite(), center, Vector3.zero, radius * 2.3f, 0.35f, new Color(0.22f, 1.0f, 0.76f, 0.92f), new Color(0.05f, 0.65f, 1.0f, 0f), 0.28f, 284, 110f);
            TriggerCameraShake(0.32f);
        }

        /// <summary>
        /// Layers a shrinking dark disc, a counter-spinning ring and an expanding glow at the
        /// victim, adds 20 radial shards, and shakes harder than the slash does.
        /// </summary>
        public void PlayEraseKillBurst(Vec2 victimPos, Vec2 dir)
        {
            EnsureRoot();
            Vector3 c = new Vector3((float)victimPos.x, (float)victimPos.y, -1.3f);
            AddTransient(VfxHelper.GetCircleSprite(), c, Vector3.zero, 4.4f, 0.08f, new Color(0.01f, 0.03f, 0.09f, 0.98f), new Color(0.01f, 0.02f, 0.06f, 0f), 0.34f, 287, 0f);
            AddTransient(VfxHelper.GetRingSprite(), c, Vector3.zero, 5.2f, 0.25f, new Color(0.28f, 1.0f, 0.78f, 1f), new Color(0.05f, 0.75f, 1.0f, 0f), 0.36f, 288, -160f);
            AddTransient(VfxHelper.GetSoftGlowSprite(), c, Vector3.zero, 1.5f, 7.2f, new Color(0.65f, 1.0f, 0.92f, 0.95f), new Color(0.04f, 0.55f, 1.0f, 0f), 0.32f, 286, 0f);
            for (int i = 0; i < 20; i++)
            {
                // Shards are spaced 18 degrees apart with ±0.15 rad jitter. Indices divisible by 3
                // get the pale color, and the others alternate green for even and blue for odd.
                float ang = i * (Mathf.PI * 2f / 20f) + Random.Range(-0.15f, 0.15f);
                float speed = Random.Range(4f, 13.5f);
                Color col = i % 3 == 0 ? new Color(0.85f, 1.0f, 0.98f, 1f) : (i % 2 == 0 ? new Color(0.18f, 1.0f, 0.72f, 1f) : new Color(0.05f, 0.72f, 1.0f, 1f));
                AddTransient(VfxHelper.GetSquareSprite(), c, new Vector3(Mathf.Cos(ang) * speed, Mathf.Sin(ang) * speed, 0f), Random.Range(0.45f, 0.95f), 0.05f, col, new Color(col.r, col.g, col.b, 0f), 0.44f, 288, Random.Range(-320f, 320f));
            }
            TriggerCameraShake(0.58f);
        }

        /// <summary>
        /// Marks a teleport: a collapsing dark portal and ring at oldPos, and an expanding ring at
        /// newPos that is orange when isHazard is set and green otherwise.
        /// </summary>
        public void PlaySpatialPullSnap(Vec2 oldPos, Vec2 newPos, bool isHazard)
        {
            EnsureRoot();
            Vector3 origin = new Vector3((float)oldPos.x, (float)oldPos.y, -1.2f);
            Vector3 target = new Vector3((float)newPos.x, (float)newPos.y, -1.2f);
            Color targetCol = isHazard ? new Color(1f, 0.65f, 0.18f, 0.95f) : new Color(0.18f, 1f, 0.78f, 0.95f);
            Color portalCol = new Color(0.06f, 0.78f, 1f, 0.95f);
            AddTransient(VfxHelper.GetCircleSprite(), origin, Vector3.zero, 3.2f, 0.15f, new Color(0.02f, 0.05f, 0.14f, 0.88f), new Color(0.02f, 0.05f, 0.14f, 0f), 0.26f, 282, 0f);
            AddTransient(VfxHelper.GetRingSprite(), origin, Vector3.zero, 4.0f, 0.25f, portalCol, new Color(portalCol.r, portalCol.g, portalCol.b, 0f), 0.26f, 283, 120f);
            AddTransient(VfxHelper.GetRingSprite(), target, Vector3.zero, 0.7f, 3.8f, targetCol, new Color(targetCol.r, targetCol.g, targetCol.b, 0f), 0.24f, 284, -120f);
            Vector3 delta = target - origin;
            float dist = delta.magnitude;
            // Streaks are drawn only when the jump is longer than 1.2 units. Shorter jumps would
            // place the three streaks almost on top of the rings.
            if (dist > 1.2f)
            {
                Vector3 nd = delta / dist;
                Vector3 normal = new Vector3(-nd.y, nd.x, 0f);
                for (int i = 0; i < 3; i++)
                {
                    // Streaks sit at 22%, 48% and 74% of the path. The first and last are offset
                    // 0.75 to either side and the middle one stays on the line.
                    float t = 0.22f + i * 0.26f;
                    float sideOffset = i == 1 ? 0f : (i == 0 ? 0.75f : -0.75f);
                    Vector3 start = Vector3.Lerp(origin, target, t) + normal * sideOffset;
                    // Each streak is 30% of the distance, capped at 3.4: a 10-unit jump gives 3.0
                    // and a 20-unit jump gives 3.4.
                    Vector3 end = start + nd * Mathf.Min(3.4f, dist * 0.30f);
                    var lr = VfxHelper.CreateLineVisual("HandoVacuumStreak", 0.24f, new Color(0.28f, 1.0f, 0.84f, 0.82f), 283, 2);
                    lr.transform.SetParent(_root.transform, true);
                    lr.SetPosition(0, start);
                    lr.SetPosition(1, end);
                    lr.endWidth = 0.04f;
                    // Line transients are added directly because AddTransient only builds sprites.
                    // Duration here bypasses AddTransient's 0.05 minimum.
                    _transients.Add(new TransientFx
                    {
                        Lr = lr,
                        StartPos = Vector3.zero,
                        Vel = nd * 16f,
                        StartScale = 0.24f,
                        EndScale = 0.01f,
                        StartCol = new Color(0.32f, 1f, 0.86f, 0.82f),
                        EndCol = new Color(0.06f, 0.72f, 1f, 0f),
                        Age = 0f,
                        Duration = 0.18f
                    });
                }
            }
        }

        private void LateUpdate()
        {
            // Unscaled time keeps effects animating when the game's time scale changes. The 0.05
            // cap stops a long frame from skipping most of a 0.3 s effect, and a zero delta exits
            // early.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (dt <= 0f) return;
            UpdateActiveSlashes(dt);
            UpdateTransients(dt);
        }

        private void UpdateActiveSlashes(float dt)
        {
            // The loop runs backwards so RemoveAt does not skip the next element.
            for (int i = _activeSlashes.Count - 1; i >= 0; i--)
            {
                var anim = _activeSlashes[i];
                anim.Age += dt;
                if (anim.Root == null || anim.Age >= anim.Duration)
                {
                    if (anim.Root != null) Destroy(anim.Root);
                    _activeSlashes.RemoveAt(i);
                    continue;
                }
                // Progress p runs from 0 to 1. The attack phase covers the first 24%, and the fade
                // phase covers the rest.
                float p = anim.Age / anim.Duration;
                float attack = Mathf.Clamp01(p / 0.24f);
                float fade = Mathf.Clamp01((p - 0.24f) / 0.76f);
                // Cubic ease-out of the attack swings the slash from +58 to -26 degrees around the
                // aim. With Duration 0.36 and Age 0.0432, p = 0.12, attack = 0.5 and ease = 0.875,
                // giving -15.5 degrees and a scale of 0.931 of the target.
                float deltaAngle = Mathf.Lerp(58f, -26f, 1f - Mathf.Pow(1f - attack, 3f));
                float scale = Mathf.Lerp(anim.TargetScale * 0.45f, anim.TargetScale, 1f - Mathf.Pow(1f - attack, 3f));
                // During the fade the slash squashes along its x axis from full length to 6%,
                // following the square of fade, so it thins into a streak.
                float length = Mathf.Lerp(1f, 0.06f, fade * fade);
                // Opacity holds at 1 until p = 0.55, then falls linearly to 0 at p = 1.
                float alpha = p < 0.55f ? 1f : Mathf.Clamp01((1f - p) / 0.45f);
                Quaternion rotation = Quaternion.Euler(0f, 0f, anim.BaseAngleDeg + deltaAngle);
                if (anim.MainSlash != null)
                {
                    anim.MainSlash.transform.rotation = rotation;
                    anim.MainSlash.transform.localScale = new Vector3(scale * length, scale, 1f);
                    anim.MainSlash.color = new Color(1f, 1f, 1f, alpha);
                }
                if (anim.AuraSlash != null)
                {
                    anim.AuraSlash.transform.rotation = rotation;
                    anim.AuraSlash.transform.localScale = new Vector3(scale * 1.14f * length, scale * 1.12f, 1f);
                    anim.AuraSlash.color = new Color(0.22f, 1f, 0.75f, alpha * 0.9f);
                }
                if (anim.VoidCore != null)
                {
                    // The void core shrinks linearly from 3.2 to 0.1 over the whole duration and
                    // is not rotated.
                    float cs = Mathf.Lerp(3.2f, 0.1f, p);
                    anim.VoidCore.transform.localScale = new Vector3(cs, cs, 1f);
                    anim.VoidCore.color = new Color(0.02f, 0.08f, 0.24f, alpha * 0.85f);
                }
            }
        }

        private void UpdateTransients(float dt)
        {
            for (int i = _transients.Count - 1; i >= 0; i--)
            {
                var f = _transients[i];
                f.Age += dt;
                // An effect is dropped when it expires or when both its renderers have already
                // been destroyed elsewhere.
                if ((f.Sr == null && f.Lr == null) || f.Age >= f.Duration)
                {
                    if (f.Sr != null) Destroy(f.Sr.gameObject);
                    if (f.Lr != null) Destroy(f.Lr.gameObject);
                    _transients.RemoveAt(i);
                    continue;
                }
                float p = f.Age / f.Duration;
                // Ease-out with exponent 2.3 for scale and width. At p = 0.5 it is already about
                // 0.8 of the way there, while color uses plain linear p.
                float e = 1f - Mathf.Pow(1f - p, 2.3f);
                if (f.Sr != null)
                {
                    // Displacement slows over time: with Vel 10 and Duration 0.3, the sprite has
                    // moved 1.275 at the midpoint and 2.1 at the end.
                    f.Sr.transform.position = f.StartPos + f.Vel * (f.Age * (1f - 0.3f * p));
                    float s = Mathf.Lerp(f.StartScale, f.EndScale, e);
                    f.Sr.transform.localScale = new Vector3(s, s, 1f);
                    // Rotation is set only for spinning effects, so non-spinning sprites keep the
                    // rotation they were created with.
                    if (Mathf.Abs(f.Spin) > 0.01f) f.Sr.transform.rotation = Quaternion.Euler(0f, 0f, f.Age * f.Spin);
                    f.Sr.color = Color.Lerp(f.StartCol, f.EndCol, p);
                }
                if (f.Lr != null)
                {
                    float s = Mathf.Lerp(f.StartScale, f.EndScale, e);
                    f.Lr.startWidth = s;
                    // The line tapers to 20% width at its end point.
                    f.Lr.endWidth = s * 0.2f;
                    Color c = Color.Lerp(f.StartCol, f.EndCol, p);
                    f.Lr.startColor = c;
                    f.Lr.endColor = c;
                    // Both vertices shift by Vel*dt, so a line slides rather than stretches. The
                    // vacuum streaks move at 16 units/s along the jump.
                    if (f.Vel.sqrMagnitude > 0.01f)
                    {
                        f.Lr.SetPosition(0, f.Lr.GetPosition(0) + f.Vel * dt);
                        f.Lr.SetPosition(1, f.Lr.GetPosition(1) + f.Vel * dt);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a sprite transient at pos. The duration is raised to at least 0.05 s so a zero
        /// or negative value cannot make p divide badly or finish instantly.
        /// </summary>
        private void AddTransient(Sprite sprite, Vector3 pos, Vector3 vel, float sScale, float eScale, Color sCol, Color eCol, float dur, int order, float spin)
        {
            EnsureRoot();
            var sr = CreateSprite(_root.transform, "HandoFx", sprite, pos, sScale, sCol, order);
            _transients.Add(new TransientFx
            {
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

        /// <summary>
        /// Searches for a camera on every call and invokes AddTrauma through reflection. Any
        /// exception is swallowed, so a missing or changed camera only skips the shake.
        /// </summary>
        private static void TriggerCameraShake(float trauma)
        {
            try
            {
                var cam = FindObjectOfType<ShakableCamera>();
                if (cam != null && CamAddTraumaMethod != null) CamAddTraumaMethod.Invoke(cam, new object[] { trauma });
            }
            catch { }
        }

        /// <summary>
        /// worldPositionStays is false, then the world position is set directly. localScale is
        /// therefore relative to the parent's scale.
        /// </summary>
        private static SpriteRenderer CreateSprite(Transform parent, string name, Sprite sprite, Vector3 pos, float scale, Color col, int order)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            obj.transform.position = pos;
            obj.transform.localScale = new Vector3(scale, scale, 1f);
            var sr = obj.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = col;
            sr.sortingOrder = order;
            return sr;
        }

        /// <summary>
        /// Builds a 256 px crescent once. Pixel coordinates are normalized to -1..1 around the
        /// center, and only pixels in the angle window (-1.57..1.63 rad) and ring band (0.25..0.99)
        /// can be opaque.
        /// </summary>
        private static Sprite GetAnimeSlashSprite()
        {
            if (_animeSlashSprite != null) return _animeSlashSprite;
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color32[256 * 256];
            float c = (256f - 1f) * 0.5f;
            for (int y = 0; y < 256; y++)
            {
                float ny = (y - c) / c;
                int row = y * 256;
                for (int x = 0; x < 256; x++)
                {
                    float nx = (x - c) / c;
                    float radius = Mathf.Sqrt(nx * nx + ny * ny);
                    float angle = Mathf.Atan2(ny, nx);
                    if (angle < -1.57f || angle > 1.63f || radius < 0.25f || radius > 0.99f)
                    {
                        pixels[row + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    // u maps angle to 0..1 along the arc. At angle 0, u ≈ 0.49, giving a
                    // centerline radius of about 0.746 after the sine bulge and the small end
                    // bend.
                    float u = Mathf.Clamp01((angle - (-1.42f)) / 2.9f);
                    float bend = Mathf.Pow(u, 3.20f) * 0.13f;
                    float centerline = 0.64f + Mathf.Sin(u * Mathf.PI) * 0.12f - bend;
                    float fadeWindow = Mathf.Clamp01(u / 0.16f) * Mathf.Clamp01((1f - u) / 0.14f);
                    // Thickness peaks mid-arc and tapers toward both tips. It is also scaled down
                    // where fadeWindow is low, giving pointed ends.
                    float halfThickness = (0.040f + 0.145f * Mathf.Pow(Mathf.Sin(u * Mathf.PI), 0.72f)) * (0.35f + 0.65f * fadeWindow);
                    float wave = Mathf.Sin(u * 26f) * 0.012f;
                    // Distance is measured in half-thicknesses from the wavy centerline, with
                    // thickness floored at 0.015 to avoid dividing by near zero. Within 0.85 the
                    // pixel is solid, and it fades out by 1.45.
                    float distance = (radius - (centerline + wave)) / Mathf.Max(0.015f, halfThickness);
                    float ad = Mathf.Abs(distance);
                    if (ad > 1.45f || fadeWindow <= 0.01f)
                    {
                        pixels[row + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    float alpha = ad <= 0.85f ? 1f : Mathf.Clamp01((1.45f - ad) / (1.45f - 0.85f));
                    alpha *= fadeWindow;
                    float flow = 0.5f + 0.5f * Mathf.Sin(u * 11f + distance * 4.2f);
                    Color outer = new Color(0.02f, 0.08f, 0.26f, 1f);
                    Color vivid = new Color(0.04f, 0.42f, 0.96f, 1f);
                    Color aura = new Color(0.08f, 0.90f, 1.00f, 1f);
                    Color acc = new Color(0.14f, 1f, 0.68f, 1f);
                    Color col;
                    // Pixels near the rim get the aura-to-accent blend. Inner pixels layer
                    // Gaussian bands: a dark shade just inside the centerline, an accent band
                    // further in, and a near-white core toward the outer side.
                    if (ad > 0.82f)
                        col = Color.Lerp(aura, acc, 0.65f + 0.35f * flow);
                    else
                    {
                        col = Color.Lerp(vivid, aura, flow);
                        float outerShade = Mathf.Exp(-Mathf.Pow((distance + 0.28f) / 0.36f, 2f));
                        col = Color.Lerp(col, outer, outerShade * 0.82f);
                        float acrylicGap = Mathf.Exp(-Mathf.Pow((distance + 0.65f) / 0.24f, 2f));
                        col = Color.Lerp(col, acc, acrylicGap * 0.72f);
                        float whiteCore = Mathf.Exp(-Mathf.Pow((distance - 0.40f) / 0.16f, 2f));
                        col = Color.Lerp(col, new Color(0.88f, 1f, 1f, 1f), whiteCore * 0.92f);
                    }
                    pixels[row + x] = new Color32(
                        (byte)Mathf.Clamp(col.r * 255f, 0f, 255f), (byte)Mathf.Clamp(col.g * 255f, 0f, 255f),
                        (byte)Mathf.Clamp(col.b * 255f, 0f, 255f), (byte)Mathf.Clamp(alpha * 255f, 0f, 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            // Pixels per unit equal the texture width, so at scale 1 the sprite spans one world
            // unit, and a localScale directly gives its world size.
            _animeSlashSprite = Sprite.Create(tex, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f), 256f);
            return _animeSlashSprite;
        }

        /// <summary>
        /// Builds a softer 192 px crescent with white RGB and alpha only, so the SpriteRenderer
        /// color fully decides its tint. Like the main slash, it spans one world unit at scale 1.
        /// </summary>
        private static Sprite GetAnimeAuraSlashSprite()
        {
            if (_animeAuraSlashSprite != null) return _animeAuraSlashSprite;
            var tex = new Texture2D(192, 192, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color32[192 * 192];
            float c = (192f - 1f) * 0.5f;
            for (int y = 0; y < 192; y++)
            {
                float ny = (y - c) / c;
                int row = y * 192;
                for (int x = 0; x < 192; x++)
                {
                    float nx = (x - c) / c;
                    float radius = Mathf.Sqrt(nx * nx + ny * ny);
                    float angle = Mathf.Atan2(ny, nx);
                    if (angle < -1.65f || angle > 1.70f || radius < 0.20f || radius > 0.99f)
                    {
                        pixels[row + x] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    float u = Mathf.Clamp01((angle - (-1.45f)) / 2.95f);
                    float bend = Mathf.Pow(u, 3.20f) * 0.13f;
                    float centerline = 0.64f + Mathf.Sin(u * Mathf.PI) * 0.12f - bend;
                    float fade = Mathf.Clamp01(u / 0.18f) * Mathf.Clamp01((1f - u) / 0.16f);
                    float drift = Mathf.Sin(u * 34f) * 0.035f + Mathf.Sin(u * 19f + 1.1f) * 0.025f;
                    // The drift term wobbles the thickness along the arc. Together with the wider
                    // base, this makes the aura look ragged around the sharper main slash.
                    float halfThickness = (0.090f + 0.19f * Mathf.Pow(Mathf.Sin(u * Mathf.PI), 0.70f) + drift) * (0.30f + 0.70f * fade);
                    float distance = radius - centerline;
                    float softEdge = Mathf.Abs(distance) / Mathf.Max(0.020f, halfThickness);
                    // Alpha falls off as a Gaussian of the normalized edge distance. At one
                    // half-thickness out it is about exp(-1.45) ≈ 0.23, times the tip fade.
                    float alpha = Mathf.Exp(-(softEdge * softEdge) * 1.45f) * fade;
                    pixels[row + x] = new Color32(255, 255, 255, (byte)Mathf.Clamp(alpha * 255f, 0f, 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _animeAuraSlashSprite = Sprite.Create(tex, new Rect(0, 0, 192, 192), new Vector2(0.5f, 0.5f), 192f);
            return _animeAuraSlashSprite;
        }
    }
}
