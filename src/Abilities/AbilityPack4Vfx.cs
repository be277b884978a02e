/*
 * Drives the sprite effects for flame jets, burning ground patches, a per-player burn heat aura, a
 * charged strong hit, and a Black Sun sequence with selection rings, a sky overlay and a monster
 * form. A lazily created host component owns one root GameObject, and every effect object is
 * parented under it. The Sync methods create a keyed visual on first call and reposition it on
 * each call. One-shot bursts are queued as TransientFx records. LateUpdate advances everything
 * with a capped unscaled delta, in this order: patch embers, burn auras, sky, monsters, then
 * transients. ClearAllInternal destroys all keyed visuals, the sky and the root together.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Visual effects for ability pack 4: flame jet, burning patches, strong hit and Black Sun.
    /// World-space MonoBehaviour host that drives transient sprite FX and per-player overlay VFX.
    /// </summary>
    public class AbilityPack4Vfx : MonoBehaviour
    {
        /// <summary>
        /// Single host reference. OnDestroy resets it only when it still points at this component,
        /// so a second host being destroyed cannot null out the live one.
        /// </summary>
        private static AbilityPack4Vfx _instance;
        /// <summary>
        /// Parent of every effect object, created on demand by EnsureRoot. Destroying it in
        /// ClearAllInternal also removes any child sprites still alive, including transient ones.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// Parent of all Black Sun sky sprites. Only one sky exists at a time, and it belongs to
        /// _bsSkyCasterId.
        /// </summary>
        private GameObject _bsSkyRoot;
        private bool _bsSkyActive;
        /// <summary>
        /// Seconds since StartBlackSunSky. It drives the fade-in, the opening flash and the sky
        /// pulses in UpdateBlackSunSky.
        /// </summary>
        private float _bsSkyElapsed;
        /// <summary>
        /// Handles to the sky sprites. ClearBlackSunSkyInternal nulls them, and UpdateBlackSunSky
        /// null-checks each one before use.
        /// </summary>
        private SpriteRenderer _bsVoidBg;
        private SpriteRenderer _bsVignette;
        private SpriteRenderer _bsFlash;
        private SpriteRenderer _bsSunCoronaOuter;
        private SpriteRenderer _bsSunCoronaInner;
        private SpriteRenderer _bsSunRing;
        private SpriteRenderer _bsSunCore;

        /// <summary>
        /// Unity's overloaded equality makes a destroyed component compare equal to null. A host
        /// that was torn down is therefore replaced by a fresh GameObject rather than returned.
        /// </summary>
        public static AbilityPack4Vfx EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null) return _instance;
            var go = new GameObject("BoplAnimePack_AbilityPack4VfxHost");
            _instance = go.AddComponent<AbilityPack4Vfx>();
            return _instance;
        }

        /// <summary>
        /// Clears effects without creating a host, so it does nothing when no host exists yet.
        /// </summary>
        public static void ForceClearAll()
        {
            if (_instance != null) _instance.ClearAllInternal();
        }

        /// <summary>
        /// Recreates the root after a ClearAllInternal, so the next spawn after a clear still has a
        /// parent.
        /// </summary>
        private void EnsureRoot()
        {
            if (_root == null) _root = new GameObject("AbilityPack4_VfxRoot");
        }

        private void OnDestroy()
        {
            // Clearing before dropping the reference destroys the separate root object, which is
            // not a child of the host and would otherwise be left in the scene.
            ClearAllInternal();
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Each keyed visual's root is destroyed before its dictionary is emptied. The sky and
        /// monster forms follow, and the shared root goes last.
        /// </summary>
        private void ClearAllInternal()
        {
            foreach (var kv in _patchVisuals)
            {
                if (kv.Value?.Root != null) Destroy(kv.Value.Root);
            }
            _patchVisuals.Clear();
            foreach (var kv in _burnVisuals)
            {
                if (kv.Value?.Root != null) Destroy(kv.Value.Root);
            }
            _burnVisuals.Clear();
            foreach (var kv in _strongHitVisuals)
            {
                if (kv.Value?.Root != null) Destroy(kv.Value.Root);
            }
            _strongHitVisuals.Clear();
            foreach (var kv in _bsSelectVisuals)
            {
                if (kv.Value?.Root != null) Destroy(kv.Value.Root);
            }
            _bsSelectVisuals.Clear();
            // Resets the sky flags and owner as well as destroying the sky root, so a later
            // StartBlackSunSky starts from a known state.
            ClearBlackSunSkyInternal();
            foreach (var kv in _bsMonsters)
            {
                if (kv.Value?.Root != null) Destroy(kv.Value.Root);
            }
            _bsMonsters.Clear();
            // Transient sprites are children of _root, so the list is only emptied here; their
            // objects go away when the root is destroyed just below.
            _transients.Clear();
            if (_root != null)
            {
                Destroy(_root);
                _root = null;
            }
        }

        // ─────────────────────────────────────────────
        // Flame jet
        // ─────────────────────────────────────────────
        public void SpawnFlameJetParticle(Vec2 origin, Vec2 dir, float speed)
        {
            // Forwards with a fixed jet length of 10 and no surface hit. The core burst life is
            // therefore 10/30 ≈ 0.33 s.
            SpawnFlameJetBurst(origin, dir, 10f, false);
        }

        public void SpawnFlameJetBurst(Vec2 origin, Vec2 dir, float jetLength, bool hitSurface)
        {
            EnsureRoot();
            // Keeps the jet length between 0.8 and 16, which bounds both particle lifetimes and
            // the impact puff distance.
            float len = Mathf.Clamp(jetLength, 0.8f, 16f);
            float baseAngle = Mathf.Atan2((float)dir.y, (float)dir.x);
            Vector3 baseWorld = new Vector3((float)origin.x, (float)origin.y, -1.12f);
            float burstSpeed = 30f;
            // The core burst lives for about the time it takes to cover the jet length, clamped to
            // 0.06–0.34 s. For example, length 6 gives 6/30 = 0.2 s, while length 16 gives 0.53 s,
            // which is clamped to 0.34 s.
            float burstLife = Mathf.Clamp(len / burstSpeed, 0.06f, 0.34f);

            // Core burst
            float coreAngle = baseAngle + UnityEngine.Random.Range(-0.06f, 0.06f);
            Vector3 coreVel = new Vector3(Mathf.Cos(coreAngle) * burstSpeed, Mathf.Sin(coreAngle) * burstSpeed, 0f);
            // AddTransient arguments are sprite, position, velocity, start and end scale, start
            // and end colour, duration, sorting order and spin. This core grows from 0.72 to 1.45
            // while fading from near-white to transparent orange.
            AddTransient(VfxHelper.GetSoftGlowSprite(), baseWorld, coreVel, 0.72f, 1.45f,
                new Color(1f, 0.98f, 0.72f, 0.98f), new Color(1f, 0.48f, 0.04f, 0.0f), burstLife, 280, 0f);

            // The main flame is slower, with a random speed of 21–27, so its life is longer. For
            // example, length 10 at speed 24 gives 0.417 s, inside the 0.08–0.42 clamp.
            float speed = UnityEngine.Random.Range(21f, 27f);
            float life = Mathf.Clamp(len / speed, 0.08f, 0.42f);
            float flameAngle = baseAngle + UnityEngine.Random.Range(-0.14f, 0.14f);
            Vector3 flameVel = new Vector3(Mathf.Cos(flameAngle) * speed, Mathf.Sin(flameAngle) * speed, 0f);
            // Starts 0.3 units along the jet direction, slightly ahead of the core, and uses a
            // wider ±0.14 rad spread.
            AddTransient(VfxHelper.GetSoftGlowSprite(), baseWorld + new Vector3(Mathf.Cos(baseAngle) * 0.3f, Mathf.Sin(baseAngle) * 0.3f, 0.01f), flameVel, 1.05f, 2.35f,
                new Color(1f, 0.62f, 0.08f, 0.9f), new Color(0.92f, 0.1f, 0.01f, 0.0f), life, 278, 0f);

            // A spark appears on about 55% of calls. It has an extra 1.4 upward velocity and lives
            // at most 0.3 s and at most 90% of the flame life.
            if (UnityEngine.Random.value < 0.55f)
            {
                float sparkAngle = baseAngle + UnityEngine.Random.Range(-0.26f, 0.26f);
                float sparkSpeed = UnityEngine.Random.Range(14f, 24f);
                AddTransient(VfxHelper.GetCircleSprite(), baseWorld, new Vector3(Mathf.Cos(sparkAngle) * sparkSpeed, Mathf.Sin(sparkAngle) * sparkSpeed + 1.4f, 0f),
                    0.26f, 0.05f, new Color(1f, 0.92f, 0.36f, 1f), new Color(1f, 0.20f, 0.02f, 0f), Mathf.Min(0.3f, life * 0.9f), 281, 0f);
            }

            // The impact puff only appears when the jet hit a surface, on about 65% of calls. It
            // is placed at origin + dir × length, so a non-unit dir moves it off the jet's end by
            // dir's magnitude.
            if (hitSurface && UnityEngine.Random.value < 0.65f)
            {
                Vector3 imp = baseWorld + new Vector3((float)dir.x * len, (float)dir.y * len, -0.02f);
                Vector3 puffVel = new Vector3(UnityEngine.Random.Range(-3.2f, 3.2f), UnityEngine.Random.Range(1.2f, 4.4f), 0f);
                AddTransient(VfxHelper.GetSoftGlowSprite(), imp, puffVel, 1.15f, 0.2f,
                    new Color(1f, 0.78f, 0.18f, 0.92f), new Color(1f, 0.14f, 0.02f, 0f), 0.22f, 279, 0f);
            }
        }

        // ─────────────────────────────────────────────
        // Burning patches (world VFX)
        // ─────────────────────────────────────────────
        public void SyncBurningPatch(int patchId, Vec2 pos, float radius, float lifeFrac)
        {
            // Must be called repeatedly while the patch exists, because all flicker comes from
            // Time.time here. LateUpdate only spawns embers for patches and never moves their
            // sprites.
            EnsureRoot();
            PatchVisual visual;
            // Rebuilds the visual if the entry is missing, null, or its root was destroyed outside
            // this class.
            if (!_patchVisuals.TryGetValue(patchId, out visual) || visual == null || visual.Root == null)
            {
                var go = new GameObject("FlamePatch_" + patchId);
                go.transform.SetParent(_root.transform, false);
                visual = new PatchVisual();
                visual.Root = go;
                // The radius-based scales given at creation are overwritten by the per-call layout
                // below.
                visual.BaseGlow = CreateSprite(go.transform, "BaseGlow", VfxHelper.GetSoftGlowSprite(), Vector3.zero, radius * 1.9f, new Color(1f, 0.24f, 0.02f, 0.72f), 262);
                visual.CoreFire = CreateSprite(go.transform, "CoreFire", VfxHelper.GetSoftGlowSprite(), Vector3.zero, radius * 0.95f, new Color(1f, 0.88f, 0.28f, 0.92f), 265);
                visual.FlameLeft = CreateSprite(go.transform, "FlameL", VfxHelper.GetSoftGlowSprite(), Vector3.zero, radius * 0.85f, new Color(1f, 0.46f, 0.04f, 0.86f), 264);
                visual.FlameRight = CreateSprite(go.transform, "FlameR", VfxHelper.GetSoftGlowSprite(), Vector3.zero, radius * 0.85f, new Color(1f, 0.54f, 0.06f, 0.86f), 264);
                _patchVisuals[patchId] = visual;
            }

            // Opacity stays full while lifeFrac ≥ 0.25, then falls linearly to 0. For example,
            // lifeFrac 0.1 gives alpha 0.4.
            float alpha = Mathf.Clamp01(lifeFrac * 4f);
            float t = Time.time;
            // Adding patchId to the phase keeps neighbouring patches from flickering in step. The
            // three pulses swing ±16%, ±20% and ±18% around 1.
            float pulse1 = 1f + Mathf.Sin(t * 15f + patchId * 1.7f) * 0.16f;
            float pulse2 = 1f + Mathf.Sin(t * 19f + patchId * 3.1f) * 0.20f;
            float pulse3 = 1f + Mathf.Cos(t * 17f + patchId * 2.3f) * 0.18f;

            // Each part is laid out relative to this point at z -0.85.
            Vector3 wp = new Vector3((float)pos.x, (float)pos.y, -0.85f);
            if (visual.BaseGlow != null)
            {
                visual.BaseGlow.transform.position = wp + new Vector3(0f, 0.1f, 0f);
                // The base glow is a flat ellipse, 2.05·r wide and 0.72·r tall, raised 0.1 above
                // the centre.
                visual.BaseGlow.transform.localScale = new Vector3(radius * 2.05f * pulse1, radius * 0.72f * pulse1, 1f);
                visual.BaseGlow.color = new Color(1f, 0.22f, 0.02f, 0.76f * alpha);
            }
            if (visual.FlameLeft != null)
            {
                // The left and right flames sit ±0.36·r from the centre and sway up to 0.14
                // sideways at different rates. Their heights follow separate pulses, so the
                // tongues rise and fall independently.
                visual.FlameLeft.transform.position = wp + new Vector3(-radius * 0.36f + Mathf.Sin(t * 11f + patchId) * 0.14f, 0.42f * pulse2, -0.01f);
                visual.FlameLeft.transform.localScale = new Vector3(radius * 0.62f, radius * 1.18f * pulse2, 1f);
                visual.FlameLeft.color = new Color(1f, 0.44f, 0.04f, 0.88f * alpha);
            }
            if (visual.FlameRight != null)
            {
                visual.FlameRight.transform.position = wp + new Vector3(radius * 0.36f + Mathf.Cos(t * 13f + patchId) * 0.14f, 0.46f * pulse3, -0.01f);
                visual.FlameRight.transform.localScale = new Vector3(radius * 0.6f, radius * 1.24f * pulse3, 1f);
                visual.FlameRight.color = new Color(1f, 0.56f, 0.06f, 0.88f * alpha);
            }
            if (visual.CoreFire != null)
            {
                // The core fire is the tallest part, 1.38·r scaled by pulse1, so it swells in step
                // with the base glow.
                visual.CoreFire.transform.position = wp + new Vector3(Mathf.Sin(t * 16f + patchId) * 0.1f, 0.50f * pulse1, -0.02f);
                visual.CoreFire.transform.localScale = new Vector3(radius * 0.68f, radius * 1.38f * pulse1, 1f);
                visual.CoreFire.color = new Color(1f, 0.90f, 0.30f, 0.94f * alpha);
            }
        }

        /// <summary>
        /// Destroys the visual and drops the key; an unknown id does nothing.
        /// </summary>
        public void RemoveBurningPatch(int patchId)
        {
            PatchVisual visual;
            if (_patchVisuals.TryGetValue(patchId, out visual))
            {
                if (visual?.Root != null) Destroy(visual.Root);
                _patchVisuals.Remove(patchId);
            }
        }

        // ─────────────────────────────────────────────
        // Burn heat aura
        // ─────────────────────────────────────────────
        public void SyncPlayerBurnHeat(int playerId, float ratio01)
        {
            // At or below 0.02 the aura is destroyed at once instead of fading, and no root is
            // created for it.
            if (ratio01 <= 0.02f)
            {
                BurnHeatVisual existing;
                if (_burnVisuals.TryGetValue(playerId, out existing))
                {
                    if (existing?.Root != null) Destroy(existing.Root);
                    _burnVisuals.Remove(playerId);
                }
                return;
            }

            EnsureRoot();
            BurnHeatVisual visual;
            // Only the sprites are built here. Position, scale and colour are set every LateUpdate
            // by UpdateBurnVisuals from Ratio and the slime's body position.
            if (!_burnVisuals.TryGetValue(playerId, out visual) || visual == null || visual.Root == null)
            {
                var go = new GameObject("BurnHeat_" + playerId);
                go.transform.SetParent(_root.transform, false);
                visual = new BurnHeatVisual();
                visual.Root = go;
                visual.Aura = CreateSprite(go.transform, "HeatAura", VfxHelper.GetSoftGlowSprite(), Vector3.zero, 2.2f, new Color(1f, 0.35f, 0.02f, 0.5f), 279);
                visual.Ring = CreateSprite(go.transform, "HeatRing", VfxHelper.GetRingSprite(), Vector3.zero, 2.0f, new Color(1f, 0.75f, 0.12f, 0.8f), 280);
                _burnVisuals[playerId] = visual;
            }
            // Stores the ratio for UpdateBurnVisuals to read, clamped to 0..1.
            visual.Ratio = Mathf.Clamp01(ratio01);
        }

        /// <summary>
        /// A glow grows from 1.5 to 7.5, and a ring spinning 90°/s grows from 1 to 7.2. Sixteen
        /// embers spread every 22.5° with a 2.5 upward bias, then the camera shakes.
        /// </summary>
        public void PlayBurnDeathBurst(Vec2 pos)
        {
            EnsureRoot();
            Vector3 wp = new Vector3((float)pos.x, (float)pos.y, -1.25f);
            AddTransient(VfxHelper.GetSoftGlowSprite(), wp, Vector3.zero, 1.5f, 7.5f, new Color(1f, 0.88f, 0.25f, 0.98f), new Color(1f, 0.12f, 0.02f, 0f), 0.42f, 286, 0f);
            AddTransient(VfxHelper.GetRingSprite(), wp, Vector3.zero, 1.0f, 7.2f, new Color(1f, 0.42f, 0.04f, 1f), new Color(1f, 0.10f, 0.02f, 0f), 0.38f, 287, 90f);
            for (int i = 0; i < 16; i++)
            {
                float a = i * (Mathf.PI * 2f / 16f);
                float sp = UnityEngine.Random.Range(4f, 10.5f);
                AddTransient(VfxHelper.GetSoftGlowSprite(), wp, new Vector3(Mathf.Cos(a) * sp, Mathf.Sin(a) * sp + 2.5f, 0f), 0.9f, 0.15f,
                    new Color(1f, 0.75f, 0.12f, 1f), new Color(0.95f, 0.12f, 0.02f, 0f), 0.48f, 286, 0f);
            }
            TriggerCameraShake(0.32f);
        }

        // ─────────────────────────────────────────────
        // Strong hit charge / punch
        // ─────────────────────────────────────────────
        public void SyncStrongHitCharge(int casterId, Vec2 pos, Vec2 aimDir, float charge01)
        {
            // Must be called each frame while charging, since this is the only place the charge
            // sprites move. It creates the visual on first call for the caster.
            EnsureRoot();
            StrongHitVisual visual;
            if (!_strongHitVisuals.TryGetValue(casterId, out visual) || visual == null || visual.Root == null)
            {
                var go = new GameObject("StrongHitCharge_" + casterId);
                go.transform.SetParent(_root.transform, false);
                visual = new StrongHitVisual();
                visual.Root = go;
                visual.ChargeGlow = CreateSprite(go.transform, "SHGlow", VfxHelper.GetSoftGlowSprite(), Vector3.zero, 2.2f, new Color(1f, 0.55f, 0.10f, 0.55f), 276);
                visual.ChargeRing = CreateSprite(go.transform, "SHRing", VfxHelper.GetRingSprite(), Vector3.zero, 3.0f, new Color(1f, 0.85f, 0.30f, 0.85f), 277);
                visual.ArcHint = CreateSprite(go.transform, "SHArc", VfxHelper.GetCrescentSprite(), Vector3.zero, 2.2f, new Color(1f, 0.78f, 0.25f, 0.82f), 278);
                _strongHitVisuals[casterId] = visual;
            }

            Vector3 wp = new Vector3((float)pos.x, (float)pos.y, -1.15f);
            Vector3 dir = new Vector3((float)aimDir.x, (float)aimDir.y, 0f);
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            // Color.Lerp and Mathf.Lerp clamp t to 0..1, but the glow radius and alpha products
            // below use charge01 directly, so values above 1 keep growing them.
            Color warm = Color.Lerp(new Color(1f, 0.65f, 0.15f, 1f), new Color(1f, 0.22f, 0.08f, 1f), charge01);

            if (visual.ChargeGlow != null)
            {
                visual.ChargeGlow.transform.position = wp;
                // The glow radius is 2.0 + 3.2·charge, and the wobble amplitude also scales with
                // charge, so at 0 it is still. At charge 1 the radius is 5.2 ± 0.25.
                float r = 2.0f + charge01 * 3.2f + Mathf.Sin(Time.time * 22f) * 0.25f * charge01;
                visual.ChargeGlow.transform.localScale = new Vector3(r, r, 1f);
                visual.ChargeGlow.color = new Color(warm.r, warm.g, warm.b, 0.42f + charge01 * 0.45f);
            }
            if (visual.ChargeRing != null)
            {
                visual.ChargeRing.transform.position = wp;
                // The ring contracts as charge rises, from 4.2 at 0 to 1.6 at 1; charge 0.5 gives
                // 2.9.
                float rr = Mathf.Lerp(4.2f, 1.6f, charge01);
                visual.ChargeRing.transform.localScale = new Vector3(rr, rr, 1f);
                visual.ChargeRing.color = new Color(1f, Mathf.Lerp(0.85f, 0.35f, charge01), 0.18f, 0.55f + charge01 * 0.4f);
            }
            if (visual.ArcHint != null)
            {
                // The crescent sits 1.35 to 2.0 units ahead along aimDir, which is used
                // unnormalised here.
                visual.ArcHint.transform.position = wp + dir * (1.35f + charge01 * 0.65f);
                // Atan2 gives the aim angle in radians, converted to degrees for the Z rotation so
                // the crescent faces the aim.
                visual.ArcHint.transform.rotation = Quaternion.Euler(0f, 0f, ang);
                float ps = 2.0f + charge01 * 2.2f;
                visual.ArcHint.transform.localScale = new Vector3(ps, ps, 1f);
                visual.ArcHint.color = Color.Lerp(new Color(1f, 0.9f, 0.45f, 0.78f), new Color(1f, 0.28f, 0.12f, 0.98f), charge01);
            }
        }

        /// <summary>
        /// Destroys rather than hides, so the next charge rebuilds the sprites.
        /// </summary>
        public void StopStrongHitCharge(int casterId)
        {
            StrongHitVisual visual;
            if (_strongHitVisuals.TryGetValue(casterId, out visual))
            {
                if (visual?.Root != null) Destroy(visual.Root);
                _strongHitVisuals.Remove(casterId);
            }
        }

        public void PlayStrongHitPunch(Vec2 origin, Vec2 aimDir, float charge01, bool hitAny)
        {
            EnsureRoot();
            Vector3 dir = new Vector3((float)aimDir.x, (float)aimDir.y, 0f);
            // The punch is centred 1.9 units ahead of the origin along aimDir.
            Vector3 at = new Vector3((float)origin.x, (float)origin.y, -1.25f) + dir * 1.9f;
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            Color warm = Color.Lerp(new Color(1f, 0.82f, 0.30f, 1f), new Color(1f, 0.28f, 0.08f, 1f), charge01);
            // Punch size runs from 3.2 to 7.6. For example, charge 0.5 gives 5.4, so the arc
            // starts at 2.97 and ends at 7.29.
            float punchSize = Mathf.Lerp(3.2f, 7.6f, charge01);

            // The arc is built by hand instead of through AddTransient because it needs an aim
            // rotation. Its Spin of 0 makes UpdateTransients leave that rotation untouched.
            var arc = CreateSprite(_root.transform, "SHPunchArc", VfxHelper.GetCrescentSprite(), at, punchSize * 0.55f, Color.white, 286);
            arc.transform.rotation = Quaternion.Euler(0f, 0f, ang);
            _transients.Add(new TransientFx {
                Sr = arc, StartPos = at, Vel = dir * Mathf.Lerp(8f, 22f, charge01),
                StartScale = punchSize * 0.55f, EndScale = punchSize * 1.35f,
                StartCol = Color.white, EndCol = new Color(warm.r, warm.g, warm.b, 0f),
                Age = 0f, Duration = 0.26f, Spin = 0f
            });

            // A ring drifts forward at 5 units/s while expanding to 1.25× the punch size.
            AddTransient(VfxHelper.GetRingSprite(), at, dir * 5f, 1f, punchSize * 1.25f,
                warm, new Color(warm.r, warm.g, warm.b, 0f), 0.30f, 285, 0f);

            // A hit gives round(12 + 18·charge) sparks, so 12 at charge 0, 21 at 0.5 and 30 at 1.
            // A miss always gives 7.
            int sparks = hitAny ? Mathf.RoundToInt(12f + charge01 * 18f) : 7;
            for (int i = 0; i < sparks; i++)
            {
                // Sparks fan out ±0.85 rad around the aim, and their top speed rises with charge.
                float a = Mathf.Atan2(dir.y, dir.x) + UnityEngine.Random.Range(-0.85f, 0.85f);
                float sp = UnityEngine.Random.Range(8f, 18f + charge01 * 16f);
                AddTransient(VfxHelper.GetSoftGlowSprite(), at, new Vector3(Mathf.Cos(a) * sp, Mathf.Sin(a) * sp, 0f), 0.55f + charge01 * 0.45f, 0.08f,
                    Color.white, new Color(warm.r, warm.g, warm.b, 0f), 0.34f, 286, 0f);
            }
            // Shake trauma is 0.28–0.70 on a hit and 0.12–0.30 on a miss, rising linearly with
            // charge.
            TriggerCameraShake(hitAny ? 0.28f + charge01 * 0.42f : 0.12f + charge01 * 0.18f);
        }

        // ─────────────────────────────────────────────
        // Black Sun selection / dimension / eat
        // ─────────────────────────────────────────────
        public void SyncBlackSunSelection(int casterId, SlimeController target)
        {
            // A null target hides the rings instead of destroying them, so the next selection
            // reuses the same objects.
            if (target == null) { HideBlackSunSelection(casterId); return; }
            EnsureRoot();

            BsSelectVisual visual;
            // The silhouette renderer is created without a sprite; its sprite is copied from the
            // target below each call.
            if (!_bsSelectVisuals.TryGetValue(casterId, out visual) || visual == null || visual.Root == null)
            {
                var go = new GameObject("BS_Select_" + casterId);
                go.transform.SetParent(_root.transform, false);
                var outer = CreateSprite(go.transform, "BS_SelOuter", VfxHelper.GetRingSprite(), Vector3.zero, 3.2f, new Color(1f, 0.45f, 0.05f, 0.95f), 282);
                var inner = CreateSprite(go.transform, "BS_SelInner", VfxHelper.GetRingSprite(), Vector3.zero, 2.4f, new Color(1f, 0.82f, 0.25f, 0.85f), 283);
                var silGo = new GameObject("BS_SelSil"); silGo.transform.SetParent(go.transform, false);
                var sil = silGo.AddComponent<SpriteRenderer>();
                visual = new BsSelectVisual { Root = go, OuterRing = outer, InnerRing = inner, Silhouette = sil };
                _bsSelectVisuals[casterId] = visual;
            }
            // Reactivates a visual that HideBlackSunSelection switched off.
            if (!visual.Root.activeSelf) visual.Root.SetActive(true);

            float pulse = Mathf.Sin(Time.time * 11f);
            Vector3 wp = new Vector3((float)target.body.position.x, (float)target.body.position.y, -1.15f);
            var src = target.GetPlayerSprite();
            // The default radius of 3.1 is used when the target has no sprite. Otherwise it is
            // 1.5× the larger bounds side, clamped to 2.4–6.2; for example, bounds 2×1.6 give 3.0.
            float radius = 3.1f;
            if (src != null && src.sprite != null)
            {
                var b = src.bounds.size;
                radius = Mathf.Clamp(Mathf.Max(b.x, b.y) * 1.5f, 2.4f, 6.2f);
            }
            if (visual.OuterRing != null)
            {
                visual.OuterRing.transform.position = wp;
                // The inner ring pulses opposite to the outer one, shrinking while the outer
                // grows.
                float sz = radius + pulse * 0.28f;
                visual.OuterRing.transform.localScale = new Vector3(sz, sz, 1f);
                visual.OuterRing.color = new Color(1f, 0.44f, 0.04f, 0.92f);
            }
            if (visual.InnerRing != null)
            {
                visual.InnerRing.transform.position = wp;
                float sz = radius * 0.82f - pulse * 0.16f;
                visual.InnerRing.transform.localScale = new Vector3(sz, sz, 1f);
                visual.InnerRing.color = new Color(1f, 0.78f, 0.18f, 0.80f);
            }
            // Copies the target's sprite, flips, rotation and world scale enlarged 1.2×. It draws
            // one sorting step behind the target in the same layer, so the orange copy shows only
            // around the target's edges.
            if (visual.Silhouette != null && src != null && src.enabled && src.sprite != null)
            {
                visual.Silhouette.enabled = true;
                visual.Silhouette.sprite = src.sprite;
                visual.Silhouette.flipX = src.flipX;
                visual.Silhouette.flipY = src.flipY;
                visual.Silhouette.transform.position = src.transform.position + new Vector3(0f, 0f, 0.02f);
                visual.Silhouette.transform.rotation = src.transform.rotation;
                visual.Silhouette.transform.localScale = src.transform.lossyScale * (1.2f + pulse * 0.05f);
                visual.Silhouette.sortingLayerID = src.sortingLayerID;
                visual.Silhouette.sortingOrder = src.sortingOrder - 1;
                visual.Silhouette.color = new Color(1f, 0.46f, 0.05f, 0.92f);
            }
            else if (visual.Silhouette != null)
            {
                // Hidden while the source renderer is disabled or has no sprite, leaving just the
                // rings.
                visual.Silhouette.enabled = false;
            }
        }

        /// <summary>
        /// Only deactivates the object. It stays in the dictionary for reuse until ClearAllInternal
        /// destroys it.
        /// </summary>
        public void HideBlackSunSelection(int casterId)
        {
            BsSelectVisual visual;
            if (_bsSelectVisuals.TryGetValue(casterId, out visual))
            {
                if (visual?.Root != null) visual.Root.SetActive(false);
            }
        }

        /// <summary>
        /// Hides this caster's selection first. The sky and monster form appear only when
        /// showSkyLocally is set, but the expanding ring from 1 to 14 is always spawned.
        /// </summary>
        public void StartBlackSunDimension(int casterId, Vec2 origin, bool showSkyLocally)
        {
            EnsureRoot();
            HideBlackSunSelection(casterId);
            if (showSkyLocally)
            {
                // StartBlackSunSky clears any existing sky first, so a later caster takes over sky
                // ownership.
                StartBlackSunSky(casterId);
                AttachBlackSunMonsterForm(casterId, origin);
            }
            Vector3 wp = new Vector3((float)origin.x, (float)origin.y, -1.25f);
            AddTransient(VfxHelper.GetRingSprite(), wp, Vector3.zero, 1.0f, 14.0f,
                new Color(1f, 0.34f, 0.04f, 0.95f), new Color(0.15f, 0.02f, 0.02f, 0f), 0.42f, 286, 0f);
        }

        public void EndBlackSunDimension(int casterId, Vec2 pos)
        {
            // Remove monster form for this caster
            BsMonsterVisual monster;
            if (_bsMonsters.TryGetValue(casterId, out monster))
            {
                if (monster?.Root != null) Destroy(monster.Root);
                _bsMonsters.Remove(casterId);
            }

            // End sky only if this caster owns it
            if (_bsSkyActive && _bsSkyCasterId == casterId)
            {
                ClearBlackSunSkyInternal();
                TriggerCameraShake(0.28f);
            }

            EnsureRoot();
            Vector3 wp = new Vector3((float)pos.x, (float)pos.y, -1.25f);
            // Mirror of the start ring: it contracts from 6.5 to 0.6 while spinning at -120°/s.
            AddTransient(VfxHelper.GetRingSprite(), wp, Vector3.zero, 6.5f, 0.6f,
                new Color(1f, 0.38f, 0.06f, 0.92f), new Color(0.12f, 0.02f, 0.02f, 0f), 0.32f, 285, -120f);
        }

        /// <summary>
        /// A glow grows to 9.2 and a ring collapses from 6.8 to 0.5 spinning at 140°/s. Sixteen
        /// particles alternate bright orange (even index) and near-black (odd index).
        /// </summary>
        public void PlayBlackSunEatBurst(Vec2 pos)
        {
            EnsureRoot();
            Vector3 wp = new Vector3((float)pos.x, (float)pos.y, -1.3f);
            AddTransient(VfxHelper.GetSoftGlowSprite(), wp, Vector3.zero, 1.5f, 9.2f,
                new Color(1f, 0.25f, 0.04f, 0.98f), new Color(0.08f, 0.01f, 0.01f, 0f), 0.42f, 287, 0f);
            AddTransient(VfxHelper.GetRingSprite(), wp, Vector3.zero, 6.8f, 0.5f,
                new Color(1f, 0.50f, 0.08f, 1f), new Color(0.85f, 0.05f, 0.02f, 0f), 0.30f, 288, 140f);
            for (int i = 0; i < 16; i++)
            {
                float a = i * (Mathf.PI * 2f / 16f);
                float sp = UnityEngine.Random.Range(4.5f, 12.5f);
                Color col = (i % 2 == 0) ? new Color(1f, 0.24f, 0.04f, 1f) : new Color(0.08f, 0.01f, 0.01f, 1f);
                AddTransient(VfxHelper.GetSoftGlowSprite(), wp, new Vector3(Mathf.Cos(a) * sp, Mathf.Sin(a) * sp, 0f), 0.95f, 0.12f,
                    col, new Color(col.r, col.g, col.b, 0f), 0.45f, 287, 0f);
            }
            TriggerCameraShake(0.55f);
        }

        // ─────────────────────────────────────────────
        // Black Sun sky internals
        // ─────────────────────────────────────────────
        private void StartBlackSunSky(int casterId)
        {
            // Starts from a cleared state, which also drops any previous owner and embers.
            ClearBlackSunSkyInternal();
            _bsSkyActive = true;
            _bsSkyCasterId = casterId;
            _bsSkyElapsed = 0f;

            _bsSkyRoot = new GameObject("BlackSun_SkyRoot");
            _bsSkyRoot.transform.SetParent(_root.transform, false);
            // Most sprites start fully transparent, because UpdateBlackSunSky sets their real
            // alpha from the fade each frame. The flash starts at 0.65, so it is visible on the
            // first frame. Sorting puts the void and sun well behind the world, while the embers,
            // vignette and flash sit above most effects.
            _bsVoidBg = CreateOverlay(_bsSkyRoot.transform, "BS_VoidBg", VfxHelper.GetSquareSprite(), new Color(0.05f, 0.01f, 0.01f, 0f), -40);
            _bsSunCoronaOuter = CreateSprite(_bsSkyRoot.transform, "BS_CoronaOuter", VfxHelper.GetSoftGlowSprite(), Vector3.zero, 19.0f, new Color(0.95f, 0.24f, 0.02f, 0f), -35);
            _bsSunCoronaInner = CreateSprite(_bsSkyRoot.transform, "BS_CoronaInner", VfxHelper.GetSoftGlowSprite(), Vector3.zero, 12.5f, new Color(1.0f, 0.56f, 0.10f, 0f), -34);
            _bsSunRing = CreateSprite(_bsSkyRoot.transform, "BS_SunRing", VfxHelper.GetRingSprite(), Vector3.zero, 9.2f, new Color(1f, 0.42f, 0.06f, 0f), -33);
            _bsSunCore = CreateSprite(_bsSkyRoot.transform, "BS_SunCore", VfxHelper.GetCircleSprite(), Vector3.zero, 8.3f, new Color(0.02f, 0.01f, 0.02f, 0f), -32);
            _bsVignette = CreateOverlay(_bsSkyRoot.transform, "BS_Vignette", VfxHelper.GetVignetteSprite(), new Color(0.06f, 0f, 0f, 0f), 268);
            _bsFlash = CreateOverlay(_bsSkyRoot.transform, "BS_Flash", VfxHelper.GetSquareSprite(), new Color(1f, 0.28f, 0.04f, 0.65f), 289);

            // Without a main camera the sky is centred on the origin. A non-orthographic or
            // missing camera uses size 18, and the half-width uses an aspect of at least 1.3, or
            // 1.77 without a camera.
            var cam = Camera.main;
            Vector3 camPos = cam != null ? new Vector3(cam.transform.position.x, cam.transform.position.y, 0f) : Vector3.zero;
            float orthoS = (cam != null && cam.orthographic) ? cam.orthographicSize : 18f;
            float halfW = orthoS * ((cam != null) ? Mathf.Max(1.3f, cam.aspect) : 1.77f);

            // The 22 embers are scattered over 95% of the view width and 90% of its height at
            // spawn time. After that they drift in world space and do not follow the camera.
            for (int i = 0; i < 22; i++)
            {
                Vector3 p = camPos + new Vector3(UnityEngine.Random.Range(-halfW * 0.95f, halfW * 0.95f), UnityEngine.Random.Range(-orthoS * 0.9f, orthoS * 0.9f), -0.9f);
                // Every third ember is a lighter orange.
                var c = (i % 3 == 0) ? new Color(1f, 0.55f, 0.10f, 0f) : new Color(0.95f, 0.14f, 0.04f, 0f);
                _bsEmbers.Add(CreateSprite(_bsSkyRoot.transform, "BS_Ember_" + i, VfxHelper.GetSoftGlowSprite(), p, UnityEngine.Random.Range(0.28f, 0.72f), c, 267));
            }
            TriggerCameraShake(0.45f);
        }

        /// <summary>
        /// The embers list is only emptied; the ember sprites are children of _bsSkyRoot and are
        /// destroyed with it.
        /// </summary>
        private void ClearBlackSunSkyInternal()
        {
            _bsSkyActive = false;
            _bsSkyCasterId = -1;
            _bsEmbers.Clear();
            if (_bsSkyRoot != null) { Destroy(_bsSkyRoot); _bsSkyRoot = null; }
            _bsVoidBg = null; _bsVignette = null; _bsFlash = null;
            _bsSunCoronaOuter = null; _bsSunCoronaInner = null; _bsSunRing = null; _bsSunCore = null;
        }

        /// <summary>
        /// Replaces any existing form for this caster. All four sprites start at the origin until
        /// UpdateBlackSunMonsters moves them onto the caster's slime.
        /// </summary>
        private void AttachBlackSunMonsterForm(int casterId, Vec2 origin)
        {
            BsMonsterVisual existing;
            if (_bsMonsters.TryGetValue(casterId, out existing))
            {
                if (existing?.Root != null) Destroy(existing.Root);
            }
            Vector3 wp = new Vector3((float)origin.x, (float)origin.y, -1.12f);
            var go = new GameObject("BS_Monster_" + casterId);
            go.transform.SetParent(_root.transform, false);
            var visual = new BsMonsterVisual
            {
                Root = go,
                DarkAura = CreateSprite(go.transform, "BS_DarkAura", VfxHelper.GetSoftGlowSprite(), wp, 6.2f, new Color(0.05f, 0f, 0.01f, 0.72f), 270),
                CrimsonRing = CreateSprite(go.transform, "BS_CrimRing", VfxHelper.GetRingSprite(), wp, 4.4f, new Color(1f, 0.24f, 0.04f, 0.8f), 271),
                EyeLeft = CreateSprite(go.transform, "BS_EyeL", VfxHelper.GetSoftGlowSprite(), wp, 0.65f, new Color(1f, 0.22f, 0.04f, 1f), 282),
                EyeRight = CreateSprite(go.transform, "BS_EyeR", VfxHelper.GetSoftGlowSprite(), wp, 0.65f, new Color(1f, 0.22f, 0.04f, 1f), 282)
            };
            _bsMonsters[casterId] = visual;
        }

        // ─────────────────────────────────────────────
        // Late update — drives all visual motion
        // ─────────────────────────────────────────────
        private void LateUpdate()
        {
            // Runs before the dt check, so the manager's hook fires every frame even when the
            // delta is zero.
            AbilityPack4Manager.Instance?.EnforceBlackSunLateUpdate();

            // Unscaled time keeps effects moving when the time scale is 0 or slowed. The 0.05 cap
            // limits a frame hitch to 50 ms of advance.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (dt <= 0f) return;

            UpdatePatchEmbers(dt);
            UpdateBurnVisuals(dt);
            UpdateBlackSunSky(dt);
            UpdateBlackSunMonsters(dt);
            // Transients update last, so ones spawned by the earlier updates this frame get their
            // first step immediately.
            UpdateTransients(dt);
        }

        private void UpdatePatchEmbers(float dt)
        {
            if (_patchVisuals.Count == 0) return;
            foreach (var kv in _patchVisuals)
            {
                var v = kv.Value;
                if (v == null || v.BaseGlow == null) continue;
                // SparkTimer starts at 0, so a new patch emits an ember on its first update. After
                // that it emits every 0.11–0.22 s, about 5–9 per second.
                v.SparkTimer -= dt;
                if (v.SparkTimer <= 0f)
                {
                    v.SparkTimer = UnityEngine.Random.Range(0.11f, 0.22f);
                    // Embers rise from the base glow's current position, spread ±1.3 horizontally.
                    Vector3 bp = v.BaseGlow.transform.position + new Vector3(UnityEngine.Random.Range(-1.3f, 1.3f), 0.1f, -0.05f);
                    Vector3 vel = new Vector3(UnityEngine.Random.Range(-1.1f, 1.1f), UnityEngine.Random.Range(2.4f, 5.2f), 0f);
                    Color col = UnityEngine.Random.value > 0.4f ? new Color(1f, 0.72f, 0.12f, 0.92f) : new Color(1f, 0.28f, 0.04f, 0.88f);
                    AddTransient(VfxHelper.GetSoftGlowSprite(), bp, vel, 0.55f, 0.10f, col, new Color(1f, 0.12f, 0.02f, 0f), 0.42f, 265, 0f);
                }
            }
        }

        private void UpdateBurnVisuals(float dt)
        {
            if (_burnVisuals.Count == 0) return;
            List<int> toRemove = null;
            foreach (var kv in _burnVisuals)
            {
                var vis = kv.Value;
                // The slime is looked up every frame. A missing or inactive slime, or a destroyed
                // root, removes the aura.
                var slime = VfxHelper.FindSlimeByPlayerId(kv.Key);
                if (vis == null || vis.Root == null || slime == null || !slime.gameObject.activeInHierarchy)
                {
                    // Keys are collected and removed after the loop, because changing the
                    // dictionary during foreach would throw.
                    if (toRemove == null) toRemove = new List<int>();
                    toRemove.Add(kv.Key);
                    continue;
                }
                Vector3 wp = new Vector3((float)slime.body.position.x, (float)slime.body.position.y, -1.16f);
                float ratio = vis.Ratio;
                if (vis.Aura != null)
                {
                    vis.Aura.transform.position = wp;
                    // The aura grows from 1.6 to 4.4 with heat and wobbles ±0.25; its colour goes
                    // from faint orange to dense red.
                    float s = Mathf.Lerp(1.6f, 4.4f, ratio) + Mathf.Sin(Time.time * 18f) * 0.25f;
                    vis.Aura.transform.localScale = new Vector3(s, s, 1f);
                    vis.Aura.color = Color.Lerp(new Color(1f, 0.42f, 0.05f, 0.28f), new Color(1f, 0.12f, 0.02f, 0.88f), ratio);
                }
                if (vis.Ring != null)
                {
                    vis.Ring.transform.position = wp;
                    float s = Mathf.Lerp(1.5f, 3.3f, ratio);
                    vis.Ring.transform.localScale = new Vector3(s, s, 1f);
                    // The ring's green channel falls from 0.85 to 0.15 as heat rises, shifting
                    // yellow to red, while alpha rises from 0.35 to 1.
                    vis.Ring.color = new Color(1f, Mathf.Lerp(0.85f, 0.15f, ratio), 0.04f, 0.35f + ratio * 0.65f);
                }
                vis.SparkTimer -= dt;
                if (vis.SparkTimer <= 0f)
                {
                    // The spark interval shrinks with heat, from 0.14 s at ratio 0 (about 7/s) to
                    // 0.045 s at ratio 1 (about 22/s).
                    vis.SparkTimer = Mathf.Lerp(0.14f, 0.045f, ratio);
                    Vector3 sp = wp + new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), UnityEngine.Random.Range(-0.5f, 0.5f), -0.02f);
                    AddTransient(VfxHelper.GetSoftGlowSprite(), sp, new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), 4.5f + ratio * 4f, 0f),
                        0.45f + ratio * 0.35f, 0.08f, new Color(1f, 0.82f, 0.15f, 1f), new Color(1f, 0.12f, 0.02f, 0f), 0.32f, 281, 0f);
                }
            }
            if (toRemove != null)
            {
                for (int i = 0; i < toRemove.Count; i++)
                {
                    BurnHeatVisual vis;
                    if (_burnVisuals.TryGetValue(toRemove[i], out vis))
                    {
                        if (vis?.Root != null) Destroy(vis.Root);
                    }
                    _burnVisuals.Remove(toRemove[i]);
                }
            }
        }

        private void UpdateBlackSunSky(float dt)
        {
            if (!_bsSkyActive || _bsSkyRoot == null) return;

            _bsSkyElapsed += dt;
            // All sky alphas ramp in linearly over the first 0.26 s.
            float fadeIn = Mathf.Clamp01(_bsSkyElapsed / 0.26f);
            var cam = Camera.main;
            Vector3 camPos = Vector3.zero;
            float zoomScale = 1f;
            if (cam != null)
            {
                float orthoS = cam.orthographic ? cam.orthographicSize : 18f;
                // The sun scales with the view. An orthographic size of 27 gives 1.5, and values
                // are kept within 0.65–2.2.
                zoomScale = Mathf.Clamp(orthoS / 18f, 0.65f, 2.2f);
                // The sun is anchored above the camera centre by 30% of the orthographic size, at
                // z 4 behind the action.
                camPos = new Vector3(cam.transform.position.x, cam.transform.position.y + orthoS * 0.3f, 4f);
            }

            if (_bsVoidBg != null)
            {
                VfxHelper.FitSpriteToCamera(_bsVoidBg);
                // After fitting, the void background is pushed back to z 6, behind the sun parts.
                _bsVoidBg.transform.position = new Vector3(_bsVoidBg.transform.position.x, _bsVoidBg.transform.position.y, 6f);
                _bsVoidBg.color = new Color(0.05f, 0.01f, 0.01f, 0.84f * fadeIn);
            }
            if (_bsVignette != null)
            {
                VfxHelper.FitSpriteToCamera(_bsVignette);
                // Vignette alpha breathes between 0.70 and 0.86 once faded in.
                float pulse = 0.78f + Mathf.Sin(_bsSkyElapsed * 5.0f) * 0.08f;
                _bsVignette.color = new Color(0.05f, 0f, 0f, pulse * fadeIn);
            }
            if (_bsFlash != null)
            {
                VfxHelper.FitSpriteToCamera(_bsFlash);
                // The flash fades linearly from 0.65 to 0 over the first 0.24 s; at 0.12 s it is
                // 0.325.
                float f = _bsSkyElapsed < 0.24f ? (1f - (_bsSkyElapsed / 0.24f)) * 0.65f : 0f;
                _bsFlash.color = new Color(1f, 0.26f, 0.04f, f);
            }

            float coronaPulse = 1f + Mathf.Sin(_bsSkyElapsed * 4.2f) * 0.06f;
            if (_bsSunCoronaOuter != null)
            {
                // Small z steps keep the outer corona behind the inner corona, ring and core.
                _bsSunCoronaOuter.transform.position = camPos + new Vector3(0f, 0f, 0.3f);
                float s = 21.0f * zoomScale * coronaPulse;
                _bsSunCoronaOuter.transform.localScale = new Vector3(s, s, 1f);
                _bsSunCoronaOuter.color = new Color(0.95f, 0.22f, 0.02f, 0.82f * fadeIn);
            }
            if (_bsSunCoronaInner != null)
            {
                _bsSunCoronaInner.transform.position = camPos + new Vector3(0f, 0f, 0.2f);
                float s = 13.5f * zoomScale * (1f + Mathf.Sin(_bsSkyElapsed * 7.5f) * 0.04f);
                _bsSunCoronaInner.transform.localScale = new Vector3(s, s, 1f);
                _bsSunCoronaInner.color = new Color(1f, 0.56f, 0.08f, 0.95f * fadeIn);
            }
            if (_bsSunRing != null)
            {
                _bsSunRing.transform.position = camPos + new Vector3(0f, 0f, 0.1f);
                float s = 9.4f * zoomScale;
                _bsSunRing.transform.localScale = new Vector3(s, s, 1f);
                _bsSunRing.color = new Color(1f, 0.44f, 0.05f, 0.98f * fadeIn);
            }
            if (_bsSunCore != null)
            {
                _bsSunCore.transform.position = camPos;
                float s = 8.4f * zoomScale;
                _bsSunCore.transform.localScale = new Vector3(s, s, 1f);
                _bsSunCore.color = new Color(0.02f, 0.01f, 0.01f, 1f * fadeIn);
            }

            // Embers rise at 1.4, 2.1 or 2.8 units/s by index mod 3 and sway sideways. Their alpha
            // swings 0–0.7 scaled by the fade.
            for (int i = 0; i < _bsEmbers.Count; i++)
            {
                var e = _bsEmbers[i];
                if (e == null) continue;
                e.transform.position += new Vector3(Mathf.Sin(_bsSkyElapsed * 2f + i) * 0.6f * dt, (1.4f + (i % 3) * 0.7f) * dt, 0f);
                Color c = e.color;
                c.a = (0.35f + 0.35f * Mathf.Sin(_bsSkyElapsed * 5f + i * 1.3f)) * fadeIn;
                e.color = c;
            }
        }

        private void UpdateBlackSunMonsters(float dt)
        {
            if (_bsMonsters.Count == 0) return;
            List<int> toRemove = null;
            foreach (var kv in _bsMonsters)
            {
                var vis = kv.Value;
                var slime = VfxHelper.FindSlimeByPlayerId(kv.Key);
                if (vis == null || vis.Root == null || slime == null || !slime.gameObject.activeInHierarchy)
                {
                    if (toRemove == null) toRemove = new List<int>();
                    toRemove.Add(kv.Key);
                    continue;
                }
                vis.Age += dt;
                Vector3 wp = new Vector3((float)slime.body.position.x, (float)slime.body.position.y, -1.12f);
                // Sizes follow the player's Scale with a floor of 1. The fallback of 1.5 is used
                // when no player is found.
                Player p = PlayerHandler.Get()?.GetPlayer(kv.Key);
                float size = p != null ? Mathf.Max(1f, (float)p.Scale) : 1.5f;

                if (vis.DarkAura != null)
                {
                    vis.DarkAura.transform.position = wp;
                    // The aura pulses ±0.45 around 4.2 and the ring ±0.25 around 2.8, both
                    // multiplied by size.
                    float s = (4.2f + Mathf.Sin(vis.Age * 9.0f) * 0.45f) * size;
                    vis.DarkAura.transform.localScale = new Vector3(s, s, 1f);
                }
                if (vis.CrimsonRing != null)
                {
                    vis.CrimsonRing.transform.position = wp;
                    float s = (2.8f + Mathf.Sin(vis.Age * 13.0f) * 0.25f) * size;
                    vis.CrimsonRing.transform.localScale = new Vector3(s, s, 1f);
                    vis.CrimsonRing.color = new Color(1f, 0.22f + Mathf.Sin(vis.Age * 12f) * 0.12f, 0.04f, 0.78f);
                }
                // Eye spacing scales with size, so the eyes stay on the body as it grows.
                float eyeOffsetX = 0.34f * size;
                float eyeOffsetY = 0.22f * size;
                // Eyes flicker quickly and are squashed to 72% height.
                float eyeSize = (0.48f + Mathf.Sin(vis.Age * 24f) * 0.08f) * size;
                if (vis.EyeLeft != null)
                {
                    vis.EyeLeft.transform.position = wp + new Vector3(-eyeOffsetX, eyeOffsetY, -0.06f);
                    vis.EyeLeft.transform.localScale = new Vector3(eyeSize, eyeSize * 0.72f, 1f);
                }
                if (vis.EyeRight != null)
                {
                    vis.EyeRight.transform.position = wp + new Vector3(eyeOffsetX, eyeOffsetY, -0.06f);
                    vis.EyeRight.transform.localScale = new Vector3(eyeSize, eyeSize * 0.72f, 1f);
                }

                // Emits one particle every 0.07 s, about 14 per second. About 65% are near-black
                // and the rest orange, all drifting upward.
                vis.ParticleTimer -= dt;
                if (vis.ParticleTimer <= 0f)
                {
                    vis.ParticleTimer = 0.07f;
                    Vector3 sp = wp + new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f) * size, UnityEngine.Random.Range(-0.9f, 0.9f) * size, 0.02f);
                    Color c = UnityEngine.Random.value > 0.35f ? new Color(0.06f, 0.01f, 0.01f, 0.85f) : new Color(1f, 0.28f, 0.04f, 0.85f);
                    AddTransient(VfxHelper.GetSoftGlowSprite(), sp, new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), UnityEngine.Random.Range(1.5f, 4.0f), 0f),
                        0.85f * size, 0.15f, c, new Color(c.r, c.g, c.b, 0f), 0.36f, 272, 0f);
                }
            }
            if (toRemove != null)
            {
                for (int i = 0; i < toRemove.Count; i++)
                {
                    BsMonsterVisual vis;
                    if (_bsMonsters.TryGetValue(toRemove[i], out vis))
                    {
                        if (vis?.Root != null) Destroy(vis.Root);
                    }
                    _bsMonsters.Remove(toRemove[i]);
                }
            }
        }

        // ─────────────────────────────────────────────
        // Transient (one-shot) VFX
        // ─────────────────────────────────────────────
        private void AddTransient(Sprite sprite, Vector3 pos, Vector3 vel, float sScale, float eScale,
            Color sCol, Color eCol, float dur, int order, float spin)
        {
            // Spawns one sprite under the root and registers it for UpdateTransients. Duration is
            // floored at 0.05 s so progress never divides by near-zero. The spin is in degrees per
            // second of age.
            EnsureRoot();
            var sr = CreateSprite(_root.transform, "AP4_Fx", sprite, pos, sScale, sCol, order);
            _transients.Add(new TransientFx {
                Sr = sr, StartPos = pos, Vel = vel,
                StartScale = sScale, EndScale = eScale, StartCol = sCol, EndCol = eCol,
                Age = 0f, Duration = Mathf.Max(0.05f, dur), Spin = spin
            });
        }

        private void UpdateTransients(float dt)
        {
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = _transients.Count - 1; i >= 0; i--)
            {
                var f = _transients[i];
                f.Age += dt;
                // Also drops entries whose sprite was destroyed elsewhere, for example along with
                // the root.
                if (f.Sr == null || f.Age >= f.Duration)
                {
                    if (f.Sr != null) Destroy(f.Sr.gameObject);
                    _transients.RemoveAt(i);
                    continue;
                }
                float p = f.Age / f.Duration;
                // Ease-out for scale only: at p = 0.5, eased = 1 − 0.5^2.4 ≈ 0.81, so most growth
                // happens early.
                float eased = 1f - Mathf.Pow(1f - p, 2.4f);
                // Travel slows over the lifetime, reaching 70% of vel × duration at the end. For
                // example, velocity 30 over 0.2 s ends 4.2 units from the start.
                f.Sr.transform.position = f.StartPos + f.Vel * (f.Age * (1f - p * 0.30f));
                float sc = Mathf.Lerp(f.StartScale, f.EndScale, eased);
                f.Sr.transform.localScale = new Vector3(sc, sc, 1f);
                // Rotation is absolute, age × spin, and is only written when spin is non-zero,
                // preserving any rotation set at spawn.
                if (Mathf.Abs(f.Spin) > 0.01f) f.Sr.transform.rotation = Quaternion.Euler(0f, 0f, f.Age * f.Spin);
                // Colour blends linearly with p, unlike scale.
                f.Sr.color = Color.Lerp(f.StartCol, f.EndCol, p);
            }
        }

        /// <summary>
        /// Looked up once by reflection. If the method is not found this stays null and shakes are
        /// skipped.
        /// </summary>
        private static readonly MethodInfo CamAddTraumaMethod = AccessTools.Method(typeof(ShakableCamera), "AddTrauma");
        /// <summary>
        /// Searches the scene on every call, and any exception is swallowed so a failed shake never
        /// interrupts an effect.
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
        /// Parents with worldPositionStays false, then sets the world position, so pos is in world
        /// space regardless of the parent.
        /// </summary>
        private static SpriteRenderer CreateSprite(Transform parent, string name, Sprite sprite, Vector3 pos, float scale, Color col, int order)
        {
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
        /// Sets no position or scale itself and relies on FitSpriteToCamera, which
        /// UpdateBlackSunSky calls again every frame.
        /// </summary>
        private static SpriteRenderer CreateOverlay(Transform parent, string name, Sprite sprite, Color col, int order)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = col;
            sr.sortingOrder = order;
            VfxHelper.FitSpriteToCamera(sr);
            return sr;
        }

        // ----------------------------------------- state

        private readonly Dictionary<int, PatchVisual> _patchVisuals = new Dictionary<int, PatchVisual>();
        /// <summary>
        /// Burn auras are keyed by player id, which UpdateBurnVisuals also uses to find the slime.
        /// </summary>
        private readonly Dictionary<int, BurnHeatVisual> _burnVisuals = new Dictionary<int, BurnHeatVisual>();
        private readonly Dictionary<int, StrongHitVisual> _strongHitVisuals = new Dictionary<int, StrongHitVisual>();
        /// <summary>
        /// Selection rings are keyed by caster id and persist while hidden.
        /// </summary>
        private readonly Dictionary<int, BsSelectVisual> _bsSelectVisuals = new Dictionary<int, BsSelectVisual>();

        /// <summary>
        /// -1 means no caster owns the sky.
        /// </summary>
        private int _bsSkyCasterId = -1;
        /// <summary>
        /// Capacity matches the 22 embers StartBlackSunSky creates.
        /// </summary>
        private readonly List<SpriteRenderer> _bsEmbers = new List<SpriteRenderer>(22);
        /// <summary>
        /// Keyed by caster id, which UpdateBlackSunMonsters uses to look up both the slime and the
        /// player.
        /// </summary>
        private readonly Dictionary<int, BsMonsterVisual> _bsMonsters = new Dictionary<int, BsMonsterVisual>();
        private readonly List<TransientFx> _transients = new List<TransientFx>(96);

        /// <summary>
        /// Sprites of one burning patch. SparkTimer counts down to its next ember.
        /// </summary>
        private class PatchVisual
        {
            public GameObject Root;
            public SpriteRenderer BaseGlow, CoreFire, FlameLeft, FlameRight;
            public float SparkTimer;
        }

        /// <summary>
        /// Ratio is written by SyncPlayerBurnHeat and read each LateUpdate. SparkTimer paces the
        /// spark emission.
        /// </summary>
        private class BurnHeatVisual
        {
            public GameObject Root;
            public SpriteRenderer Aura, Ring;
            public float Ratio, SparkTimer;
        }

        private class StrongHitVisual
        {
            public GameObject Root;
            public SpriteRenderer ChargeGlow, ChargeRing, ArcHint;
        }

        private class BsSelectVisual
        {
            public GameObject Root;
            public SpriteRenderer OuterRing, InnerRing, Silhouette;
        }

        /// <summary>
        /// Age drives this form's pulses, and ParticleTimer counts down to the next trail particle.
        /// </summary>
        private class BsMonsterVisual
        {
            public GameObject Root;
            public SpriteRenderer DarkAura, CrimsonRing, EyeLeft, EyeRight;
            public float Age, ParticleTimer;
        }

        /// <summary>
        /// State of one timed sprite. Position, scale and colour are recomputed from Age / Duration
        /// each frame, and the record is removed once Age reaches Duration.
        /// </summary>
        private class TransientFx
        {
            public SpriteRenderer Sr;
            public Vector3 StartPos, Vel;
            public float StartScale, EndScale;
            public Color StartCol, EndCol;
            public float Age, Duration, Spin;
        }
    }
}
