/*
 * Gives each living slime a per-player cosmetic tint, optional neon glow layers and a pooled
 * particle trail during arena play, and also tunes the lockstep start-frame buffer on the
 * SteamManager. EnsureInstance creates one hidden runtime that persists across scenes. Its
 * LateUpdate first advances pooled trail particles, then walks the alive slimes and keeps a
 * SlimeVisualState per slime instance id, holding a cloned material, the color property names
 * found on it and the neon objects. Colors go onto the clone's discovered properties, or onto the
 * SpriteRenderer color when none were found, and are put back when cosmetics are no longer wanted.
 * OnPreLevelLoad drops all states and parks particles before a level loads, while
 * ApplyLockstepBuffer picks a buffer size from the config mode or peer ping and writes it by
 * reflection.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using BoplAnimePack.Abilities;
using BoplAnimePack.SpecialRounds;
using UnityEngine;
using System.Reflection;
using UnityEngine.Networking;


namespace BoplAnimePack.Enhancements
{
    // =========================================================================
    // Player Customization (Colors + Trails)
    // =========================================================================

    public sealed class PlayerStyleRuntime : MonoBehaviour
    {
        /// <summary>
        /// Single runtime shared by the static entry points; OnPreLevelLoad only acts on it once
        /// EnsureInstance has created it.
        /// </summary>
        private static PlayerStyleRuntime _instance;

        /// <summary>
        /// Returns the existing runtime while its GameObject still exists, otherwise builds a new
        /// one. Both null checks use Unity's overloaded equality, so a destroyed component or
        /// object counts as missing and a fresh runtime is created.
        /// </summary>
        public static PlayerStyleRuntime EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null)
                return _instance;
            var go = new GameObject("BoplAnimePack_PlayerStyleRuntime");
            // HideAndDontSave keeps the object out of the hierarchy and saved scenes;
            // DontDestroyOnLoad keeps it, and with it the slime states and trail pool, alive
            // across level loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<PlayerStyleRuntime>();
            return _instance;
        }

        /// <summary>
        /// Runs before a level loads. It drops all per-slime visual state without restoring
        /// materials and parks every pooled particle, then requests a generation-0 collection only
        /// when the config flag is set.
        /// </summary>
        public static void OnPreLevelLoad()
        {
            if (_instance != null)
                _instance.ClearRoundVisuals();
            if (StyleCatalogAndConfig.OptimizeGcOnLoad)
            {
                try
                {
                    // Optimized mode lets the runtime skip the collection if it judges the moment
                    // poor, and blocking is false. Any exception is swallowed so level loading
                    // carries on.
                    System.GC.Collect(0, System.GCCollectionMode.Optimized, false);
                }
                catch
                {
                    // no-op
                }
            }
        }

        // ---------------------------------------------------------------------
        // Custom lockstep buffer (SteamManager.startFrameBuffer) — internal tunable
        // ---------------------------------------------------------------------

        private static readonly MethodInfo ShaderPropCountMethod = AccessTools.Method(typeof(Shader), "GetPropertyCount");
        /// <summary>
        /// Shader property reflection handles, looked up by name. If any of the three, including
        /// the count method above, resolves to null, DiscoverColorProperties uses its fixed list of
        /// property names instead.
        /// </summary>
        private static readonly MethodInfo ShaderPropNameMethod = AccessTools.Method(typeof(Shader), "GetPropertyName", new[] { typeof(int) });
        private static readonly MethodInfo ShaderPropTypeMethod = AccessTools.Method(typeof(Shader), "GetPropertyType", new[] { typeof(int) });

        /// <summary>
        /// Private SteamManager field that ApplyLockstepBuffer reads and writes; when the lookup
        /// fails, ApplyLockstepBuffer returns without doing anything.
        /// </summary>
        private static readonly FieldInfo StartFrameBufferField = AccessTools.Field(typeof(SteamManager), "startFrameBuffer");
        /// <summary>
        /// Baseline read from startFrameBuffer and clamped to 1..6; -1 means not yet captured. It
        /// is captured once, so values written later by this class never become the baseline.
        /// </summary>
        private static int _vanillaStartFrameBuffer = -1;
        /// <summary>
        /// Last buffer size written to a SteamManager; it reads 2 until the first successful write.
        /// </summary>
        public static int LastAppliedLockstepBuffer { get; private set; } = 2;

        /// <summary>
        /// Returns the highest usable ping in milliseconds among connected lobby players. It
        /// returns 0 when the list is null or empty, when every ping is zero, negative, NaN or
        /// infinite, or when the lookup throws.
        /// </summary>
        public static int ComputeMaxPeerPingMs()
        {
            int max = 0;
            try
            {
                var peers = ModAchievements.GetConnectedLobbyPlayers();
                if (peers == null) return 0;
                for (int i = 0; i < peers.Count; i++)
                {
                    var c = peers[i];
                    if (c == null) continue;
                    float ping = c.Ping;
                    if (ping <= 0f || float.IsNaN(ping) || float.IsInfinity(ping)) continue;
                    // Values below 3 are taken as seconds and scaled to milliseconds, so 0.08
                    // becomes 80, while 45 is kept as 45.
                    int ms = ping < 3f ? Mathf.RoundToInt(ping * 1000f) : Mathf.RoundToInt(ping);
                    if (ms > max) max = ms;
                }
            }
            catch
            {
                // no-op
            }
            return max;
        }

        /// <summary>
        /// Chooses the start-frame buffer and writes it into sm. Mode 0 keeps the captured
        /// baseline, a positive mode is a fixed size clamped to 2..8, and a negative mode picks
        /// from the highest peer ping. Any exception, including a failed cast on the read, is
        /// swallowed and leaves both the field and LastAppliedLockstepBuffer unchanged.
        /// </summary>
        public static void ApplyLockstepBuffer(SteamManager sm)
        {
            if (sm == null || StartFrameBufferField == null) return;
            try
            {
                int vanilla = (int)StartFrameBufferField.GetValue(sm);
                // Only the first call records the baseline: a read of 0 is stored as 1, a read of
                // 9 as 6.
                if (_vanillaStartFrameBuffer < 0)
                    _vanillaStartFrameBuffer = Mathf.Clamp(vanilla, 1, 6);

                int chosen;
                int mode = StyleCatalogAndConfig.HostLockstepBufferMode;
                if (mode == 0)
                    chosen = _vanillaStartFrameBuffer;
                else if (mode > 0)
                    chosen = Mathf.Clamp(mode, 2, 8);
                else
                {
                    // With a baseline of 2: under 55 ms keeps 2, 55 to 94 ms gives 4, 95 to 139 ms
                    // gives 6, and 140 ms or more gives 8. Math.Max keeps a larger baseline, so a
                    // baseline of 5 stays 5 in the 55 to 94 band. No peers gives a ping of 0 and
                    // the baseline.
                    int ping = ComputeMaxPeerPingMs();
                    if (ping < 55)
                        chosen = _vanillaStartFrameBuffer;
                    else if (ping < 95)
                        chosen = Math.Max(_vanillaStartFrameBuffer, 4);
                    else if (ping < 140)
                        chosen = Math.Max(_vanillaStartFrameBuffer, 6);
                    else
                        chosen = 8;
                }

                // LastAppliedLockstepBuffer is updated only after this write succeeds.
                StartFrameBufferField.SetValue(sm, chosen);
                LastAppliedLockstepBuffer = chosen;
            }
            catch
            {
                // no-op
            }
        }

        // ----- Slime tint state -------------------------------------------------

        private sealed class SlimeVisualState
        {
            /// <summary>
            /// Per-slime cosmetic state kept in _slimes. OrigSharedMat and OrigSrColor are what
            /// RestoreMaterialIfNeeded puts back; ClonedMat is a private copy, so color writes go
            /// to it rather than to the shared material.
            /// </summary>
            public SlimeController Slime;
            public SpriteRenderer Sr;
            public Material OrigSharedMat;
            public Material ClonedMat;
            public Color OrigSrColor;
            /// <summary>
            /// True when no primary color property was found, including when the sprite has no
            /// material; the tint then goes to SpriteRenderer.color.
            /// </summary>
            public bool UseSrColorTint;
            /// <summary>
            /// Filled by DiscoverColorProperties: primary names receive the main color, shadow
            /// names a darkened version of it.
            /// </summary>
            public readonly List<string> PrimaryProps = new List<string>(4);
            public readonly List<string> ShadowProps = new List<string>(2);
            /// <summary>
            /// Set whenever a tint is written and cleared by RestoreMaterialIfNeeded, so a restore
            /// only happens after a tint.
            /// </summary>
            public bool CustomApplied;

            /// <summary>
            /// Two circle overlays drawn behind the slime, created on first need by
            /// EnsureNeonObjects and toggled by SetNeonVisible.
            /// </summary>
            public GameObject NeonGlowGo;
            public SpriteRenderer NeonGlowSr;
            public GameObject NeonRimGo;
            public SpriteRenderer NeonRimSr;

            /// <summary>
            /// Trail emission state for EmitTrailStep: position of the last burst, whether a
            /// position has been seen yet, and seconds left before the next burst is allowed.
            /// </summary>
            public Vector3 LastTrailPos;
            public bool HasTrailPos;
            public float TrailCooldown;
        }

        /// <summary>
        /// Keyed by SlimeController.GetInstanceID(), so a new slime object gets a new state.
        /// </summary>
        private readonly Dictionary<int, SlimeVisualState> _slimes = new Dictionary<int, SlimeVisualState>();

        // Reusable list to avoid allocation every LateUpdate.
        private readonly List<int> _staleKeys = new List<int>(8);

        /// <summary>
        /// Destroys each state's cloned material and neon objects without putting the original
        /// material back, empties the map, and deactivates every pooled particle.
        /// </summary>
        private void ClearRoundVisuals()
        {
            foreach (var kv in _slimes)
                DestroySlimeState(kv.Value, restore: false);
            _slimes.Clear();
            for (int i = 0; i < _pool.Count; i++)
            {
                _pool[i].Active = false;
                if (_pool[i].Go != null) _pool[i].Go.SetActive(false);
            }
        }

        /// <summary>
        /// Per-frame driver: updates particles, then tints and trails each alive slime, then
        /// removes states whose slimes are gone.
        /// </summary>
        private void LateUpdate()
        {
            // Cap the time step so particles don't jump after a long frame.
            float dt = Mathf.Min(Time.deltaTime, 0.050f);
            // Runs ahead of the arena check, so spawned particles keep updating whether or not a
            // round is running.
            TickParticles(dt);

            // Outside the arena the states are dropped once; later frames find the map empty and
            // skip the clear.
            if (!BattleHudTracker.InActiveArena)
            {
                if (_slimes.Count > 0) ClearRoundVisuals();
                return;
            }

            var handler = PlayerHandler.Get();
            if (handler == null) return;

            // During the shadows special round no color or trail is shown, and existing tints are
            // undone below.
            bool shadowsRound = BoplAnimePack.SpecialRounds.ModeShadows.Instance != null
                && BoplAnimePack.SpecialRounds.ModeShadows.Instance.IsActive;

            var slimes = VfxHelper.GetAliveSlimes();

            // Determine the local player's current dimension. When dimension
            // split is active, we only tint/trail slimes that are in the same
            // dimension as the local viewer, eliminating cross-dimension info
            // leaks of cosmetics.
            int localPlayerId = -1;
            // The first slime whose player is reliably local defines the viewer; if none
            // qualifies, localPlayerId stays -1 and the dimension filter below is skipped.
            for (int i = 0; i < slimes.Count; i++)
            {
                int id = slimes[i].GetPlayerId();
                if (DimensionIsolation.IsPlayerLocalReliable(id)) { localPlayerId = id; break; }
            }

            // Instance ids seen this frame; states whose ids are missing from this set are
            // destroyed at the end.
            var alive = new HashSet<int>();
            float tNow = Time.time;

            for (int i = 0; i < slimes.Count; i++)
            {
                var sc = slimes[i];
                if (sc == null) continue;
                int iid = sc.GetInstanceID();
                alive.Add(iid);

                int pid = sc.GetPlayerId();
                Player player = handler.GetPlayer(pid);
                if (player == null) continue;

                // Fills the color definition and trail id this player should currently show.
                StyleCatalogAndConfig.GetEffectiveStyleForPlayer(player, out var colDef, out var trailId);

                // Invisible players show nothing; with a known viewer, players in another
                // dimension are hidden as well.
                bool cosmeticsAllowedNow = !player.isInvisible;
                if (cosmeticsAllowedNow && localPlayerId >= 0)
                {
                    // Hide cosmetics of players foreign to the viewer's dimension.
                    cosmeticsAllowedNow = DimensionIsolation.AreInSameDimension(localPlayerId, pid);
                }
                bool needsColor = !shadowsRound && cosmeticsAllowedNow && colDef.Kind != ColorVisualKind.None;
                bool needsTrail = !shadowsRound && cosmeticsAllowedNow && trailId != TrailStyleId.None;

                // Nothing to show: an existing state gets its original material or color back and
                // its neon hidden, but is kept for when cosmetics return.
                if (!needsColor && !needsTrail)
                {
                    if (_slimes.TryGetValue(iid, out var quiet))
                    {
                        RestoreMaterialIfNeeded(quiet);
                        SetNeonVisible(quiet, false);
                    }
                    continue;
                }

                // A new state is built when none exists or its slime or renderer has been
                // destroyed. CreateSlimeState returns null when the slime has no player sprite,
                // and that slime is skipped this frame.
                if (!_slimes.TryGetValue(iid, out var st) || st.Slime == null || st.Sr == null)
                {
                    st = CreateSlimeState(sc);
                    if (st == null) continue;
                    _slimes[iid] = st;
                }

                // The trail needs a color even when the color style is None, and then uses the
                // player's display color. Evaluate receives the current time, so animated styles
                // change every frame.
                Color main = colDef.Kind == ColorVisualKind.None
                    ? BattleHudTracker.GetPlayerDisplayColor(pid)
                    : colDef.Evaluate(tNow);

                if (needsColor)
                    ApplyColorToSlime(st, colDef, main, tNow);
                else
                {
                    RestoreMaterialIfNeeded(st);
                    SetNeonVisible(st, false);
                }

                if (needsTrail)
                {
                    Vec2 wp = VfxHelper.GetSlimePosition(sc);
                    // Particles are placed at z = -0.55, and player scale is clamped to 0.4..2.2,
                    // so a scale of 3 sizes the trail as 2.2.
                    var target = new Vector3((float)wp.x, (float)wp.y, -0.55f);
                    float scaleN = Mathf.Clamp((float)player.Scale, 0.4f, 2.2f);
                    EmitTrailStep(st, trailId, target, main, scaleN, dt);
                }
            }

            // Clean up tinted states of destroyed slimes. Use the reused list.
            _staleKeys.Clear();
            // Keys are collected first and removed afterwards because a Dictionary cannot be
            // modified while it is enumerated. States of slimes not seen this frame, or already
            // destroyed, are dropped without restoring.
            foreach (var kv in _slimes)
                if (!alive.Contains(kv.Key) || kv.Value.Slime == null) _staleKeys.Add(kv.Key);
            for (int i = 0; i < _staleKeys.Count; i++)
            {
                var k = _staleKeys[i];
                DestroySlimeState(_slimes[k], restore: false);
                _slimes.Remove(k);
            }
        }

        /// <summary>
        /// Sorts a material's color property names into primary and shadow lists. Names containing
        /// outline, border, eye, pupil, flash or white are skipped; those containing shadow, dark,
        /// shade or second go to shadow; the rest go to primary, except _Color, which is decided
        /// last. Null material or shader leaves both lists empty.
        /// </summary>
        private static void DiscoverColorProperties(Material mat, List<string> primary, List<string> shadow)
        {
            primary.Clear();
            shadow.Clear();
            if (mat == null || mat.shader == null) return;

            var colorProps = new List<string>(6);
            if (ShaderPropCountMethod != null && ShaderPropNameMethod != null && ShaderPropTypeMethod != null)
            {
                try
                {
                    // Each property's type is compared by its enum name as text, so only
                    // properties reported as Color are kept. An exception stops the scan and keeps
                    // whatever names were gathered so far.
                    int n = (int)ShaderPropCountMethod.Invoke(mat.shader, null);
                    for (int i = 0; i < n; i++)
                    {
                        object ptype = ShaderPropTypeMethod.Invoke(mat.shader, new object[] { i });
                        if (ptype == null || !string.Equals(ptype.ToString(), "Color", StringComparison.Ordinal))
                            continue;
                        string name = ShaderPropNameMethod.Invoke(mat.shader, new object[] { i }) as string;
                        if (!string.IsNullOrEmpty(name))
                            colorProps.Add(name);
                    }
                }
                catch
                {
                    // no-op
                }
            }

            // Used when reflection is unavailable, threw before finding any, or the shader reports
            // no color properties; only names the material actually has are kept.
            if (colorProps.Count == 0)
            {
                string[] fallback = { "_Color", "_FillColor", "_MainColor", "_BaseColor", "_BodyColor", "_ShadowColor", "_DarkColor", "_SecondaryColor", "_Tint" };
                for (int i = 0; i < fallback.Length; i++)
                    if (mat.HasProperty(fallback[i]))
                        colorProps.Add(fallback[i]);
            }

            bool any = false;
            for (int i = 0; i < colorProps.Count; i++)
            {
                string p = colorProps[i];
                string low = p.ToLowerInvariant();
                if (low.Contains("outline") || low.Contains("border") || low.Contains("eye") || low.Contains("pupil")
                    || low.Contains("flash") || low.Contains("white"))
                    continue;
                if (low.Contains("shadow") || low.Contains("dark") || low.Contains("shade") || low.Contains("second"))
                {
                    shadow.Add(p);
                    any = true;
                }
                else if (p != "_Color")
                {
                    primary.Add(p);
                    any = true;
                }
            }

            // _Color joins primary only when it is not near white, meaning each of r, g and b
            // above 0.96. A _Color of (1, 1, 1) is left out, while (0.9, 0.2, 0.2) is added. An
            // empty primary list makes CreateSlimeState switch to tinting the sprite color.
            if (mat.HasProperty("_Color"))
            {
                Color c = mat.GetColor("_Color");
                bool nearWhite = c.r > 0.96f && c.g > 0.96f && c.b > 0.96f;
                if (!nearWhite || !any)
                {
                    if (!nearWhite)
                        primary.Add("_Color");
                }
            }
        }

        /// <summary>
        /// Builds state from the slime's player sprite, recording its shared material and color for
        /// later restore. When a material exists it is cloned and scanned; the clone is not
        /// assigned here, as ApplyColorToSlime swaps it in. Without primary properties
        /// UseSrColorTint is set.
        /// </summary>
        private SlimeVisualState CreateSlimeState(SlimeController sc)
        {
            var sr = sc.GetPlayerSprite();
            if (sr == null) return null;
            var st = new SlimeVisualState
            {
                Slime = sc,
                Sr = sr,
                OrigSharedMat = sr.sharedMaterial,
                OrigSrColor = sr.color
            };
            if (st.OrigSharedMat != null)
            {
                st.ClonedMat = new Material(st.OrigSharedMat);
                // The clone lives outside any scene and is destroyed explicitly by
                // DestroySlimeState.
                st.ClonedMat.hideFlags = HideFlags.HideAndDontSave;
                DiscoverColorProperties(st.ClonedMat, st.PrimaryProps, st.ShadowProps);
            }
            st.UseSrColorTint = st.PrimaryProps.Count == 0;
            return st;
        }

        /// <summary>
        /// Writes mainCol to the slime, then shows or hides neon layers. Shadow properties get
        /// mainCol blended 34% toward a dark blue, so pure red (1, 0, 0) becomes about (0.67, 0.02,
        /// 0.05).
        /// </summary>
        private void ApplyColorToSlime(SlimeVisualState st, SlimeColorDef def, Color mainCol, float tNow)
        {
            if (st.Sr == null) return;

            Color shadowish = Color.Lerp(mainCol, new Color(0.04f, 0.06f, 0.14f, 1f), 0.34f);

            if (!st.UseSrColorTint && st.ClonedMat != null)
            {
                // Reassigns the material only when the renderer is not already using the clone.
                if (st.Sr.sharedMaterial != st.ClonedMat)
                    st.Sr.sharedMaterial = st.ClonedMat;

                for (int i = 0; i < st.PrimaryProps.Count; i++)
                    st.ClonedMat.SetColor(st.PrimaryProps[i], mainCol);
                for (int i = 0; i < st.ShadowProps.Count; i++)
                    st.ClonedMat.SetColor(st.ShadowProps[i], shadowish);

                st.CustomApplied = true;
            }
            else
            {
                // Sprite-color mode changes only r, g and b and keeps the sprite's current alpha.
                float a = st.Sr.color.a;
                st.Sr.color = new Color(mainCol.r, mainCol.g, mainCol.b, a);
                st.CustomApplied = true;
            }

            // Neon aura layers
            if (def.HasNeonGlow)
            {
                // Neon objects are created on first use, then moved to the slime's position and
                // resized on every call.
                EnsureNeonObjects(st);
                SetNeonVisible(st, true);
                Vec2 wp = VfxHelper.GetSlimePosition(st.Slime);
                Player pl = PlayerHandler.Get()?.GetPlayer(st.Slime.GetPlayerId());
                // Size follows player scale clamped to 0.4..2.2, or 1 when the player isn't found,
                // with a ±8% pulse at 6.5 rad/s; at scale 1 the glow spans about 2.90 to 3.40
                // units.
                float ps = pl != null ? Mathf.Clamp((float)pl.Scale, 0.4f, 2.2f) : 1f;
                float pulse = 1f + 0.08f * Mathf.Sin(tNow * 6.5f);
                // Rainbow glow uses the current main color at alpha 0.44; other kinds average the
                // definition's glow color with the main color per channel and keep the glow
                // color's alpha.
                Color glowCol = def.Kind == ColorVisualKind.Rainbow
                    ? new Color(mainCol.r, mainCol.g, mainCol.b, 0.44f)
                    : new Color(
                        Mathf.Lerp(def.GlowColor.r, mainCol.r, 0.5f),
                        Mathf.Lerp(def.GlowColor.g, mainCol.g, 0.5f),
                        Mathf.Lerp(def.GlowColor.b, mainCol.b, 0.5f),
                        def.GlowColor.a);

                var p0 = new Vector3((float)wp.x, (float)wp.y, 0.05f);

                st.NeonGlowGo.transform.position = p0;
                st.NeonGlowGo.transform.localScale = new Vector3(3.15f * ps * pulse, 3.15f * ps * pulse, 1f);
                st.NeonGlowSr.color = glowCol;
                // Glow sorts two below the sprite and rim one below, floored at 1; with a sprite
                // order of 2 or less both layers end up at 1.
                st.NeonGlowSr.sortingOrder = Mathf.Max(1, st.Sr.sortingOrder - 2);

                st.NeonRimGo.transform.position = p0;
                // The rim pulses ±4% at 8 rad/s, apart from the glow pulse; at scale 1 it spans
                // about 2.19 to 2.37 units.
                st.NeonRimGo.transform.localScale =
                    new Vector3(2.28f * ps * (1f + 0.04f * Mathf.Sin(tNow * 8f)), 2.28f * ps * (1f + 0.04f * Mathf.Sin(tNow * 8f)), 1f);
                st.NeonRimSr.color = new Color(mainCol.r, mainCol.g, mainCol.b, 0.62f);
                st.NeonRimSr.sortingOrder = Mathf.Max(1, st.Sr.sortingOrder - 1);
            }
            else
            {
                SetNeonVisible(st, false);
            }
        }

        /// <summary>
        /// Each missing layer is created on its own, so a destroyed glow or rim alone is rebuilt.
        /// </summary>
        private static void EnsureNeonObjects(SlimeVisualState st)
        {
            if (st.NeonGlowGo == null)
            {
                st.NeonGlowSr = VfxHelper.CreateCircleVisual("BAP_NeonGlow", Vec2.zero, 3.1f, Color.cyan, 10, softGlow: true);
                st.NeonGlowGo = st.NeonGlowSr.gameObject;
            }
            if (st.NeonRimGo == null)
            {
                st.NeonRimSr = VfxHelper.CreateCircleVisual("BAP_NeonRim", Vec2.zero, 2.2f, Color.cyan, 11, softGlow: false);
                st.NeonRimGo = st.NeonRimSr.gameObject;
            }
        }

        /// <summary>
        /// Changes active state only when it differs; absent objects are ignored.
        /// </summary>
        private static void SetNeonVisible(SlimeVisualState st, bool on)
        {
            if (st.NeonGlowGo != null && st.NeonGlowGo.activeSelf != on) st.NeonGlowGo.SetActive(on);
            if (st.NeonRimGo != null && st.NeonRimGo.activeSelf != on) st.NeonRimGo.SetActive(on);
        }

        /// <summary>
        /// Undoes a tint once: material mode puts back the original shared material, sprite mode
        /// the original color. Calling before any tint, or again after a restore, does nothing
        /// because CustomApplied is false.
        /// </summary>
        private static void RestoreMaterialIfNeeded(SlimeVisualState st)
        {
            if (!st.CustomApplied || st.Sr == null) return;
            if (!st.UseSrColorTint && st.OrigSharedMat != null)
                st.Sr.sharedMaterial = st.OrigSharedMat;
            else if (st.UseSrColorTint)
                st.Sr.color = st.OrigSrColor;
            st.CustomApplied = false;
        }

        /// <summary>
        /// Frees what the state owns, the cloned material and both neon objects; a null state is
        /// ignored and restoring is optional.
        /// </summary>
        private static void DestroySlimeState(SlimeVisualState st, bool restore)
        {
            if (st == null) return;
            if (restore) RestoreMaterialIfNeeded(st);
            if (st.ClonedMat != null) Destroy(st.ClonedMat);
            if (st.NeonGlowGo != null) Destroy(st.NeonGlowGo);
            if (st.NeonRimGo != null) Destroy(st.NeonRimGo);
        }

        // ----- Trail pooling ---------------------------------------------------

        private sealed class TrailParticle
        {
            /// <summary>
            /// Pooled particle: TickParticles blends scale and color from start to end over Life
            /// seconds, moves by Vel per second and spins SpinSpeed degrees per second. Active
            /// false marks it free.
            /// </summary>
            public GameObject Go;
            public SpriteRenderer Sr;
            public Vector3 Vel;
            public float Age;
            public float Life;
            public float StartScale;
            public float EndScale;
            public float SpinSpeed;
            public Color StartColor;
            public Color EndColor;
            public bool Active;
        }

        /// <summary>
        /// SpawnParticle caps the pool at 110; _poolCursor picks which active particle to recycle
        /// once the cap is reached.
        /// </summary>
        private readonly List<TrailParticle> _pool = new List<TrailParticle>(110);
        /// <summary>
        /// Parent of every particle object, created on first spawn and kept across level loads.
        /// </summary>
        private Transform _particleRoot;
        private int _poolCursor;

        /// <summary>
        /// Emits at most one burst per call. The first call only records the position. After that a
        /// burst needs 0.24 units of movement since the last burst and an expired cooldown, 0.085 s
        /// for ChronoAfterimage and 0.042 s otherwise. The cooldown counts down even when nothing
        /// is emitted.
        /// </summary>
        private void EmitTrailStep(SlimeVisualState st, TrailStyleId trail, Vector3 pos, Color baseCol, float slimeScale, float dt)
        {
            st.TrailCooldown -= dt;
            if (!st.HasTrailPos)
            {
                st.LastTrailPos = pos;
                st.HasTrailPos = true;
                return;
            }

            float moved = Vector3.Distance(pos, st.LastTrailPos);
            if (moved < 0.24f || st.TrailCooldown > 0f)
                return;

            st.LastTrailPos = pos;
            st.TrailCooldown = trail == TrailStyleId.ChronoAfterimage ? 0.085f : 0.042f;

            // Random offset of up to ±0.35 units per axis, scaled by slime size, so up to ±0.7 at
            // scale 2.
            Vector3 jitter = new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), UnityEngine.Random.Range(-0.35f, 0.35f), 0f) * slimeScale;

            // SpawnParticle takes sprite, position, velocity, lifetime, start scale, end scale,
            // start color, end color, spin in degrees per second and sorting order; each style's
            // end color has alpha 0. TrailStyleId.None and any unlisted value spawn nothing.
            switch (trail)
            {
                case TrailStyleId.NeonRibbon:
                    SpawnParticle(VfxHelper.GetCircleSprite(), pos, Vector3.zero, 0.34f, 0.95f * slimeScale, 0.12f,
                        new Color(baseCol.r, baseCol.g, baseCol.b, 0.72f), new Color(baseCol.r, baseCol.g, baseCol.b, 0f), 0f, 18);
                    break;
                case TrailStyleId.GoldDust:
                    SpawnParticle(GetDiamondSprite(), pos + jitter,
                        new Vector3(UnityEngine.Random.Range(-0.8f, 0.8f), UnityEngine.Random.Range(0.4f, 1.5f), 0f),
                        0.48f, 0.56f * slimeScale, 0.06f, new Color(1f, 0.9f, 0.3f, 0.96f), new Color(1f, 0.56f, 0.1f, 0f), 220f, 22);
                    break;
                case TrailStyleId.DarkSmoke:
                    SpawnParticle(VfxHelper.GetCircleSprite(), pos + jitter * 0.7f,
                        new Vector3(UnityEngine.Random.Range(-0.6f, 0.6f), 1.1f, 0f),
                        0.52f, 0.92f * slimeScale, 1.65f * slimeScale, new Color(0.06f, 0.04f, 0.09f, 0.76f), new Color(0.18f, 0.04f, 0.08f, 0f), 0f, 16);
                    // About 38% of smoke bursts add a red diamond spark.
                    if (UnityEngine.Random.value < 0.38f)
                        SpawnParticle(GetDiamondSprite(), pos + jitter,
                            new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 1.8f, 0f),
                            0.32f, 0.34f * slimeScale, 0.04f, new Color(1f, 0.18f, 0.24f, 0.95f), new Color(1f, 0.12f, 0.14f, 0f), 280f, 23);
                    break;
                case TrailStyleId.OverdriveSparks:
                    Color sp = UnityEngine.Random.value < 0.5f ? new Color(0.2f, 0.86f, 1f, 0.96f) : new Color(1f, 0.66f, 0.16f, 0.96f);
                    SpawnParticle(GetRectSprite(), pos + jitter,
                        new Vector3(UnityEngine.Random.Range(-2.4f, 2.4f), UnityEngine.Random.Range(-1.6f, 2.4f), 0f),
                        0.28f, 0.62f * slimeScale, 0.08f, sp, new Color(sp.r, sp.g, sp.b, 0f), 540f, 24);
                    break;
                case TrailStyleId.ChronoAfterimage:
                    // Uses the slime's own sprite when there is a renderer, else the circle
                    // sprite; only the circle sprite is enlarged by 1.55.
                    var spr = st.Sr != null ? st.Sr.sprite : VfxHelper.GetCircleSprite();
                    float bigScale = slimeScale * (spr == VfxHelper.GetCircleSprite() ? 1.55f : 1f);
                    SpawnParticle(spr, pos, Vector3.zero, 0.38f, bigScale, bigScale * 0.84f,
                        new Color(Mathf.Lerp(baseCol.r, 0.25f, 0.45f), Mathf.Lerp(baseCol.g, 0.92f, 0.45f), Mathf.Lerp(baseCol.b, 1f, 0.45f), 0.52f),
                        new Color(0.2f, 0.85f, 1f, 0f), 0f, 14);
                    break;
                case TrailStyleId.GlitchPixels:
                    Color gc = UnityEngine.Random.value < 0.5f ? new Color(0.06f, 0.96f, 1f, 0.88f) : new Color(1f, 0.18f, 0.72f, 0.88f);
                    SpawnParticle(GetRectSprite(), pos + new Vector3(UnityEngine.Random.Range(-0.7f, 0.7f), UnityEngine.Random.Range(-0.45f, 0.45f), 0f),
                        new Vector3(UnityEngine.Random.Range(-1.4f, 1.4f), 0f, 0f),
                        0.26f, 0.68f * slimeScale, 0.28f * slimeScale, gc, new Color(gc.r, gc.g, gc.b, 0f), 0f, 24);
                    break;
                case TrailStyleId.AbsoluteAura:
                    // Hue advances 0.45 per second plus up to 0.15 random offset, wrapped to 0..1,
                    // so a full cycle takes about 2.2 s.
                    Color hue = Color.HSVToRGB(Mathf.Repeat(Time.time * 0.45f + UnityEngine.Random.value * 0.15f, 1f), 0.75f, 1f);
                    SpawnParticle(GetDiamondSprite(), pos + jitter, new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(0.5f, 1.8f), 0f), 0.5f, 0.68f * slimeScale, 0.06f,
                        new Color(1f, 0.94f, 0.42f, 0.96f), new Color(hue.r, hue.g, hue.b, 0f), 260f, 25);
                    SpawnParticle(VfxHelper.GetCircleSprite(), pos, Vector3.zero, 0.36f, 1.05f * slimeScale, 1.55f * slimeScale,
                        new Color(hue.r, hue.g, hue.b, 0.38f), new Color(hue.r, hue.g, hue.b, 0f), 0f, 15);
                    break;
            }
        }

        /// <summary>
        /// Procedural sprites built on first request and cached in static fields.
        /// </summary>
        private static Sprite _diamondSprite;
        private static Sprite _rectSprite;

        /// <summary>
        /// 32×32 white texture whose alpha comes from dx^0.72 + dy^0.72, the normalized distance
        /// from center: the center pixel sums to about 0.17 and is opaque, the corners reach 2 and
        /// are clear, and alpha fades over sums from about 0.69 to 1. At 32 pixels per unit the
        /// sprite is one unit wide.
        /// </summary>
        private static Sprite GetDiamondSprite()
        {
            if (_diamondSprite != null) return _diamondSprite;
            const int s = 32;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false); tex.filterMode = FilterMode.Bilinear;
            for (int yy = 0; yy < s; yy++)
                for (int xx = 0; xx < s; xx++)
                {
                    float dx = Mathf.Abs(xx - (s - 1f) / 2f) / ((s - 1f) / 2f);
                    float dy = Mathf.Abs(yy - (s - 1f) / 2f) / ((s - 1f) / 2f);
                    float dist = Mathf.Pow(dx, 0.72f) + Mathf.Pow(dy, 0.72f);
                    float a = Mathf.Clamp01((1f - dist) * 3.2f);
                    tex.SetPixel(xx, yy, new Color(1, 1, 1, a));
                }
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _diamondSprite = Sprite.Create(tex, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), s);
            _diamondSprite.hideFlags = HideFlags.HideAndDontSave;
            return _diamondSprite;
        }

        /// <summary>
        /// 32×12 solid white, point-filtered texture; at 32 pixels per unit it is 1 by 0.375 units,
        /// and its color comes from the renderer tint.
        /// </summary>
        private static Sprite GetRectSprite()
        {
            if (_rectSprite != null) return _rectSprite;
            const int w = 32, h = 12;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false); tex.filterMode = FilterMode.Point;
            for (int yy = 0; yy < h; yy++)
                for (int xx = 0; xx < w; xx++)
                    tex.SetPixel(xx, yy, Color.white);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            _rectSprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), w);
            _rectSprite.hideFlags = HideFlags.HideAndDontSave;
            return _rectSprite;
        }

        /// <summary>
        /// Takes the first inactive pooled particle; if none is free and fewer than 110 exist,
        /// creates one under the root; otherwise recycles an active one round-robin, cutting its
        /// life short. All fields are then reset, a random start rotation is set, and the object is
        /// activated.
        /// </summary>
        private void SpawnParticle(Sprite sp, Vector3 pos, Vector3 vel, float life, float s0, float s1, Color c0, Color c1, float spin, int order)
        {
            if (_particleRoot == null)
            {
                var rootGo = new GameObject("BoplAnimePack_TrailPool");
                rootGo.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(rootGo);
                _particleRoot = rootGo.transform;
            }

            TrailParticle part = null;
            for (int i = 0; i < _pool.Count; i++)
            {
                if (!_pool[i].Active) { part = _pool[i]; break; }
            }
            if (part == null)
            {
                if (_pool.Count < 110)
                {
                    var go = new GameObject("TrailP");
                    go.transform.SetParent(_particleRoot, false);
                    var sr = go.AddComponent<SpriteRenderer>();
                    part = new TrailParticle { Go = go, Sr = sr };
                    _pool.Add(part);
                }
                else
                {
                    // Modulo keeps the growing cursor in range: a cursor of 111 with 110 particles
                    // picks index 1.
                    part = _pool[(_poolCursor++) % _pool.Count];
                }
            }

            part.Active = true;
            part.Age = 0f;
            part.Life = life;
            part.Vel = vel;
            part.StartScale = s0;
            part.EndScale = s1;
            part.StartColor = c0;
            part.EndColor = c1;
            part.SpinSpeed = spin;
            part.Sr.sprite = sp;
            part.Sr.color = c0;
            part.Sr.sortingOrder = order;
            part.Go.transform.position = pos;
            part.Go.transform.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            part.Go.transform.localScale = new Vector3(s0, s0, 1f);
            part.Go.SetActive(true);
        }

        /// <summary>
        /// Advances each active particle by dt. A particle whose age reaches its life, or whose
        /// GameObject is gone, is deactivated; otherwise t = Age / Life drives linear scale and
        /// color blends, so Age 0.17 with Life 0.34 gives t = 0.5, halfway.
        /// </summary>
        private void TickParticles(float dt)
        {
            for (int i = 0; i < _pool.Count; i++)
            {
                var p = _pool[i];
                if (!p.Active) continue;
                p.Age += dt;
                // Runs before t is computed, so a Life of 0 deactivates at its first tick and Age
                // / Life never divides by zero.
                if (p.Age >= p.Life || p.Go == null)
                {
                    p.Active = false;
                    if (p.Go != null) p.Go.SetActive(false);
                    continue;
                }
                float t = p.Age / p.Life;
                p.Go.transform.position += p.Vel * dt;
                if (p.SpinSpeed != 0)
                    p.Go.transform.Rotate(0f, 0f, p.SpinSpeed * dt);
                float sc = Mathf.Lerp(p.StartScale, p.EndScale, t);
                p.Go.transform.localScale = new Vector3(sc, sc, 1f);
                p.Sr.color = Color.Lerp(p.StartColor, p.EndColor, t);
            }
        }
    }
}
