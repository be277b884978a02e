/*
 * Hides, each frame, what the local client should not see of certain other players: their slime's
 * child renderers and the nearby effect objects tied to them. It then turns those renderers back
 * on once the condition ends. A static check decides whether a given player is hidden from the
 * local view. A persistent host object does the work in LateUpdate: it builds a fresh set of
 * renderers to hide from slime children and from cached effect root objects, then diffs that set
 * against the renderers it disabled earlier. A Harmony postfix on SteamManager.Awake creates the
 * host.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    public static class VisualIsolationGuard
    {
        /// <summary>
        /// Rules are checked in order and the first match wins. A negative id is never hidden, and
        /// neither is the local player. A King Crimson player is hidden whatever dimension they are
        /// in. A D4C player is hidden when no local player is found or when the two are in
        /// different dimensions. Any other player is hidden when in another dimension than the
        /// local one. Last comes the game's own invisibility flag.
        /// </summary>
        public static bool IsPlayerHiddenFromLocal(int targetPlayerId)
        {
            if (targetPlayerId < 0)
                return false;

            if (DimensionIsolation.IsPlayerLocalReliable(targetPlayerId))
                return false;

            if (JoJoPack2Manager.Instance != null && JoJoPack2Manager.Instance.IsInKingCrimson(targetPlayerId))
                return true;

            int localId = FindLocalPlayerId();
            if (JoJoPack3Manager.Instance != null && JoJoPack3Manager.Instance.IsInD4C(targetPlayerId)
                && (localId < 0 || !DimensionIsolation.AreInSameDimension(localId, targetPlayerId)))
                return true;

            if (localId >= 0 && !DimensionIsolation.AreInSameDimension(localId, targetPlayerId))
                return true;

            Player p = PlayerHandler.Get()?.GetPlayer(targetPlayerId);
            if (p != null && p.isInvisible)
                return true;

            return false;
        }

        /// <summary>
        /// Returns the id of the first listed player for whom IsPlayerLocalReliable holds, or -1
        /// when the list is null or no player matches.
        /// </summary>
        private static int FindLocalPlayerId()
        {
            var list = PlayerHandler.Get()?.PlayerList();
            if (list == null) return -1;
            for (int i = 0; i < list.Count; i++)
            {
                Player p = list[i];
                if (p != null && DimensionIsolation.IsPlayerLocalReliable(p.Id))
                    return p.Id;
            }
            return -1;
        }
    }

    public sealed class VisualIsolationGuardHost : MonoBehaviour
    {
        private static VisualIsolationGuardHost _instance;

        private static readonly string[] ModVfxHostNames =
        {
            "JoJoPack3_VfxRoot",
            "JoJoPack2_VfxRoot",
            "AbilityPack4_VfxRoot",
            "AbilityPack5_VfxRoot",
            "BoplAnimePack_AbilityPack6Vfx",
            "SecretModes_VfxRoot",
            "BoplAnimePack_MatchManager",
            "LordX_WorldVfxRoot"
        };

        private static readonly string[] GlobalKeywords =
        {
            "sky", "vignette", "flash", "void", "overlay", "screen",
            "banner", "canvas", "dim", "sun", "inversion"
        };

        private static readonly string[] PlayerOverlayKeywords =
        {
            "extralife", "halo", "nimbus", "life", "burnheat",
            "confused", "aura", "shield", "ring", "mark", "crown",
            "bounty", "vessel", "tentacle", "stronghit", "infinity",
            "rbd", "ger", "wou", "glow", "rim", "roll"
        };

        /// <summary>
        /// Renderers this host itself disabled and still owes a re-enable; it persists across
        /// frames.
        /// </summary>
        private readonly HashSet<Renderer> _hiddenByUs = new HashSet<Renderer>();
        /// <summary>
        /// Rebuilt every frame in LateUpdate as the target set of renderers that should be off
        /// right now.
        /// </summary>
        private readonly HashSet<Renderer> _frameHidden = new HashSet<Renderer>();
        /// <summary>
        /// Scratch list, because _hiddenByUs cannot be modified while it is being enumerated.
        /// </summary>
        private readonly List<Renderer> _toRestore = new List<Renderer>(16);
        private readonly List<Transform> _cachedHosts = new List<Transform>(10);
        /// <summary>
        /// Counts down in unscaled seconds so the GameObject.Find calls in RefreshHostCache run at
        /// most every 0.5 s, not every frame.
        /// </summary>
        private float _hostScanTimer;

        /// <summary>
        /// Repeated calls return the same live instance. HideAndDontSave and DontDestroyOnLoad keep
        /// the host out of the hierarchy and alive across scene loads.
        /// </summary>
        public static VisualIsolationGuardHost EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null)
                return _instance;

            var go = new GameObject("BoplAnimePack_VisualIsolationGuard");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<VisualIsolationGuardHost>();
            return _instance;
        }

        void LateUpdate()
        {
            SpecialRounds.SpecialRoundHelpers.GetSessionHandler();
            // Outside an active battle arena nothing should stay hidden, so every renderer this
            // host disabled is turned back on.
            if (!SpecialRounds.SpecialRoundHelpers.IsInActiveBattleArena(out _))
            {
                RestoreAll();
                return;
            }

            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            var hiddenIds = new HashSet<int>();
            List<(int id, Vector2 pos)> hiddenPosList = new List<(int, Vector2)>(4);
            List<Vector2> visiblePosList = new List<Vector2>(4);

            for (int i = 0; i < slimes.Count; i++)
            {
                SlimeController s = slimes[i];
                if (s == null) continue;
                int id = s.GetPlayerId();
                Vec2 bp = VfxHelper.GetSlimePosition(s);
                Vector2 pos = new Vector2((float)bp.x, (float)bp.y);
                if (VisualIsolationGuard.IsPlayerHiddenFromLocal(id))
                {
                    hiddenIds.Add(id);
                    hiddenPosList.Add((id, pos));
                }
                else
                {
                    visiblePosList.Add(pos);
                }
            }

            // With no hidden players there is nothing to hide, and any leftover disabled renderers
            // are restored.
            if (hiddenIds.Count == 0)
            {
                RestoreAll();
                return;
            }

            _frameHidden.Clear();

            for (int i = 0; i < slimes.Count; i++)
            {
                SlimeController s = slimes[i];
                if (s == null) continue;
                int id = s.GetPlayerId();
                if (!hiddenIds.Contains(id))
                    continue;

                SpriteRenderer player = s.GetPlayerSprite();
                Renderer[] renderers = s.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < renderers.Length; r++)
                {
                    Renderer rend = renderers[r];
                    if (rend == null) continue;
                    // The slime's own player sprite is skipped; only its other child renderers,
                    // including inactive ones, are collected.
                    if ((Component)rend == (Component)player) continue;
                    _frameHidden.Add(rend);
                }
            }

            _hostScanTimer -= Time.unscaledDeltaTime;
            if (_hostScanTimer <= 0f)
            {
                _hostScanTimer = 0.5f;
                RefreshHostCache();
            }

            for (int i = 0; i < _cachedHosts.Count; i++)
            {
                Transform host = _cachedHosts[i];
                if (host == null) continue;
                ScanVfxTree(host, hiddenIds, hiddenPosList, visiblePosList);
            }

            // Anything hidden earlier that is no longer in this frame's set, or has been
            // destroyed, is removed from the record and re-enabled.
            _toRestore.Clear();
            foreach (var r in _hiddenByUs)
            {
                if (r == null || !_frameHidden.Contains(r))
                    _toRestore.Add(r);
            }
            for (int i = 0; i < _toRestore.Count; i++)
            {
                var r = _toRestore[i];
                _hiddenByUs.Remove(r);
                if (r != null)
                    r.enabled = true;
            }

            // Only renderers that are currently enabled are switched off and recorded. A renderer
            // already disabled by other code is never added, so restoring later will not turn it
            // on.
            foreach (var r in _frameHidden)
            {
                if (r == null) continue;
                if (r.enabled)
                {
                    r.enabled = false;
                    _hiddenByUs.Add(r);
                }
            }
        }

        void RefreshHostCache()
        {
            _cachedHosts.Clear();
            for (int i = 0; i < ModVfxHostNames.Length; i++)
            {
                var go = GameObject.Find(ModVfxHostNames[i]);
                if (go != null) _cachedHosts.Add(go.transform);
            }
        }

        /// <summary>
        /// Walks the direct children of root. A child with sub-children, no own Renderer, and a
        /// name ending in "Root" or containing "Vfx" is treated as a container and recursed into.
        /// Any other child must contain no global keyword and at least one player-overlay keyword
        /// before it can be hidden. Its owner is taken from a numeric name suffix when there is
        /// one, otherwise from distance to the players.
        /// </summary>
        void ScanVfxTree(Transform root, HashSet<int> hiddenIds, List<(int id, Vector2 pos)> hiddenPos,
            List<Vector2> visiblePos)
        {
            int count = root.childCount;
            for (int i = 0; i < count; i++)
            {
                Transform child = root.GetChild(i);
                if (child == null) continue;
                if (!child.gameObject.activeInHierarchy) continue;

                if (child.childCount > 0 && child.GetComponent<Renderer>() == null)
                {
                    if (child.name.EndsWith("Root", StringComparison.OrdinalIgnoreCase)
                        || child.name.Contains("Vfx"))
                    {
                        ScanVfxTree(child, hiddenIds, hiddenPos, visiblePos);
                        continue;
                    }
                }

                string n = child.name.ToLowerInvariant();
                // Names are lowercased first because ContainsAny compares ordinally and the
                // keyword lists are lowercase; screen-wide effects matching GlobalKeywords are
                // never hidden.
                if (ContainsAny(n, GlobalKeywords))
                    continue;
                if (!ContainsAny(n, PlayerOverlayKeywords))
                    continue;

                bool hide = false;
                int ownerId;
                if (TryExtractSuffixPlayerId(child.name, out ownerId))
                {
                    hide = hiddenIds.Contains(ownerId);
                }
                else
                {
                    // With no owner suffix, the effect is hidden only when it lies within 3.1
                    // units of a hidden player and is at least 0.35 units closer to that player
                    // than to any visible one. Example: hidden player at distance 1.0 and visible
                    // player at 2.0 gives 1.0 < 1.65, so it is hidden. With the visible player at
                    // 1.2 it is 1.0 < 0.85, false, so it stays shown. With no visible players dVis
                    // stays 999.
                    Vector2 p = new Vector2(child.position.x, child.position.y);
                    float dHidden = 999f;
                    for (int h = 0; h < hiddenPos.Count; h++)
                    {
                        float d = Vector2.Distance(p, hiddenPos[h].pos);
                        if (d < dHidden) dHidden = d;
                    }
                    if (dHidden <= 3.1f)
                    {
                        float dVis = 999f;
                        for (int v = 0; v < visiblePos.Count; v++)
                        {
                            float d = Vector2.Distance(p, visiblePos[v]);
                            if (d < dVis) dVis = d;
                        }
                        if (dHidden < dVis - 0.35f)
                            hide = true;
                    }
                }

                if (!hide) continue;

                // Every renderer under the matched child, inactive ones included, joins this
                // frame's hide set.
                Renderer[] renderers = child.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < renderers.Length; r++)
                {
                    Renderer rend = renderers[r];
                    if (rend != null) _frameHidden.Add(rend);
                }
            }
        }

        static bool ContainsAny(string text, string[] words)
        {
            for (int i = 0; i < words.Length; i++)
            {
                if (text.IndexOf(words[i], StringComparison.Ordinal) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the text after the last underscore as a player id in the range 0 to 7. "Halo_3"
        /// gives 3. "Halo_", "Halo_x", "Halo_12" and "Halo_-1" all return false.
        /// </summary>
        static bool TryExtractSuffixPlayerId(string name, out int pid)
        {
            pid = -1;
            int underscore = name.LastIndexOf('_');
            if (underscore < 0 || underscore >= name.Length - 1) return false;
            return int.TryParse(name.Substring(underscore + 1), out pid) && pid >= 0 && pid <= 7;
        }

        /// <summary>
        /// Re-enables every surviving renderer this host disabled and forgets them all; destroyed
        /// entries are simply dropped.
        /// </summary>
        void RestoreAll()
        {
            if (_hiddenByUs.Count == 0) return;
            foreach (var r in _hiddenByUs)
            {
                if (r != null) r.enabled = true;
            }
            _hiddenByUs.Clear();
        }
    }

    /// <summary>
    /// Runs after SteamManager.Awake to create the guard host; EnsureInstance makes any repeated
    /// Awake harmless.
    /// </summary>
    [HarmonyPatch(typeof(SteamManager), "Awake")]
    internal static class Patch_VisualIsolation_Init
    {
        static void Postfix()
        {
            VisualIsolationGuardHost.EnsureInstance();
        }
    }
}
