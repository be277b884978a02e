/*
 * Runs a round in which every player gets the same three-ability preset, chosen from the round
 * seed. OnRoundStart clears leftover state, picks the preset and shows its title in a
 * top-of-screen HUD. OnSimTick waits until all players have spawned; then, once per round, it
 * snapshots each player's ability and icon lists, turns off drops and grants the preset. On every
 * tick it also passes scaled time to BoostCooldowns for each alive slime. OnRoundEnd stores the
 * preset id in a save file and tries the achievement once three distinct ids are stored. Saved
 * builds are static, so OnCleanup and two Harmony postfixes can restore them without an instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BoplAnimePack.Abilities;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.SpecialRounds
{
    /// <summary>
    /// Anime Mirror: everyone gets the same absurd ability build and all drops are disabled.
    /// Also unlocks the after-match achievement through ModAchievements.
    /// </summary>
    public sealed class ModeAnimeMirror : ISpecialRoundMode
    {
        /// <summary>
        /// The Player members "Abilities" and "AbilityIcons" are looked up both as a property and
        /// as a field. GetPlayerList tries the property first. If both lookups are null, that list
        /// is simply not captured or restored.
        /// </summary>
        private static readonly PropertyInfo PlayerAbilitiesProp =
            AccessTools.Property(typeof(Player), "Abilities");
        private static readonly FieldInfo PlayerAbilitiesField =
            AccessTools.Field(typeof(Player), "Abilities");
        private static readonly PropertyInfo PlayerIconsProp =
            AccessTools.Property(typeof(Player), "AbilityIcons");
        private static readonly FieldInfo PlayerIconsField =
            AccessTools.Field(typeof(Player), "AbilityIcons");

        /// <summary>
        /// Holds the entries read from one player's ability and icon lists, in their original
        /// order, so they can be written back later.
        /// </summary>
        private sealed class SavedPlayerBuild
        {
            public readonly List<object> Abilities = new List<object>(3);
            public readonly List<object> Icons = new List<object>(3);
        }

        /// <summary>
        /// Keyed by Player.Id. Only the first snapshot per player is kept until
        /// RestoreSavedBuildsStatic empties the map, so the pre-round build is never replaced by
        /// the mirror build.
        /// </summary>
        private static readonly Dictionary<int, SavedPlayerBuild> SavedBuilds =
            new Dictionary<int, SavedPlayerBuild>();

        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed mode object.
        /// </summary>
        public static ModeAnimeMirror Instance { get; private set; }
        public SpecialRoundType ModeType { get { return SpecialRoundType.AnimeMirror; } }
        public bool IsActive { get; private set; }

        private MirrorPreset _activePreset;
        /// <summary>
        /// Guards the one-time snapshot, drop shutdown and grant. It is reset on round start and on
        /// cleanup.
        /// </summary>
        private bool _applied;

        private sealed class MirrorPreset
        {
            public string Id;
            public string Title;
            public string[] AbilityNames;
        }

        /// <summary>
        /// AbilityNames are matched case-insensitively against NamedSprite names. A name with no
        /// match leaves that slot as it was. The jackpot preset lists the same ability in all three
        /// slots.
        /// </summary>
        private static readonly MirrorPreset[] Presets = new MirrorPreset[]
        {
            new MirrorPreset { Id = "apocalypse", Title = "АПОКАЛИПСИС (Meteorite + Dash + Blink)", AbilityNames = new string[] { "Meteorite", "Dash", "Blink" } },
            new MirrorPreset { Id = "swap_chaos", Title = "СВАП-ХАОС (Boogie + Confusion + Grenade)", AbilityNames = new string[] { "Boogie Woogie", "Confusion", "Grenade" } },
            new MirrorPreset { Id = "jackpot", Title = "ДЖЕКПОТ-АРЕНА (3× Rolling Roll)", AbilityNames = new string[] { "Rolling Roll", "Rolling Roll", "Rolling Roll" } },
            new MirrorPreset { Id = "gravity", Title = "ГРАВИТАЦИОННЫЙ ШТОРМ (C-Moon + Soft & Wet + Dash)", AbilityNames = new string[] { "C-Moon", "Soft & Wet", "Dash" } },
            new MirrorPreset { Id = "dark_ritual", Title = "ТЁМНЫЙ РИТУАЛ (Hide & Seek + Killer Queen + Blink)", AbilityNames = new string[] { "Hide & Seek", "Killer Queen", "Blink" } },
            new MirrorPreset { Id = "time_lords", Title = "ВЛАДЫКИ ВРЕМЕНИ (ZA WARUDO + Mandom + King Crimson)", AbilityNames = new string[] { "ZA WARUDO!", "Mandom", "King Crimson" } },
        };

        public ModeAnimeMirror() { Instance = this; }

        /// <summary>
        /// Returns null for a null player, for a missing member, or when the member's value is not
        /// an IList.
        /// </summary>
        private static IList GetPlayerList(Player p, PropertyInfo prop, FieldInfo field)
        {
            if (p == null) return null;
            if (prop != null)
                return prop.GetValue(p, null) as IList;
            if (field != null)
                return field.GetValue(p) as IList;
            return null;
        }

        private static void SnapshotOriginalBuilds()
        {
            var players = SpecialRoundHelpers.GetSortedPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                // Players that are null or already have a saved build are skipped.
                if (p == null || SavedBuilds.ContainsKey(p.Id)) continue;

                var saved = new SavedPlayerBuild();
                IList abils = GetPlayerList(p, PlayerAbilitiesProp, PlayerAbilitiesField);
                if (abils != null)
                {
                    for (int j = 0; j < abils.Count; j++)
                        saved.Abilities.Add(abils[j]);
                }
                IList icons = GetPlayerList(p, PlayerIconsProp, PlayerIconsField);
                if (icons != null)
                {
                    for (int j = 0; j < icons.Count; j++)
                        saved.Icons.Add(icons[j]);
                }
                // Players with nothing captured get no entry, so restore leaves them alone.
                if (saved.Abilities.Count > 0 || saved.Icons.Count > 0)
                    SavedBuilds[p.Id] = saved;
            }
        }

        public static void RestoreSavedBuildsStatic()
        {
            // With no saved builds, the call does nothing. This makes the repeated calls from
            // OnCleanup and both patches harmless.
            if (SavedBuilds.Count == 0) return;
            var players = SpecialRoundHelpers.GetSortedPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                SavedPlayerBuild saved;
                if (p == null || !SavedBuilds.TryGetValue(p.Id, out saved)) continue;

                IList abils = GetPlayerList(p, PlayerAbilitiesProp, PlayerAbilitiesField);
                // The player's own list object is refilled in place with Clear and Add. A list
                // whose saved copy is empty is left untouched.
                if (abils != null && saved.Abilities.Count > 0)
                {
                    abils.Clear();
                    for (int j = 0; j < saved.Abilities.Count; j++)
                        abils.Add(saved.Abilities[j]);
                }
                IList icons = GetPlayerList(p, PlayerIconsProp, PlayerIconsField);
                if (icons != null && saved.Icons.Count > 0)
                {
                    icons.Clear();
                    for (int j = 0; j < saved.Icons.Count; j++)
                        icons.Add(saved.Icons[j]);
                }
            }
            // Emptying the map makes a second restore a no-op and lets the next round snapshot
            // fresh builds.
            SavedBuilds.Clear();
        }

        public void OnRoundStart(SpecialRoundContext ctx)
        {
            // Restores any build still saved from an earlier round and hides the HUD before new
            // state is set.
            OnCleanup();
            LoadWonPresetsOnce();
            IsActive = true;
            _applied = false;

            // Mixing the round seed with a fixed constant makes the same ctx.Seed always select
            // the same preset. NextInt(0, 6) then indexes one of the six presets.
            var rng = new DeterministicRng(ctx.Seed ^ 0x4D495252);
            _activePreset = Presets[rng.NextInt(0, Presets.Length)];
            MirrorPresetHud.EnsureInstance().Show("ЗЕРКАЛО: " + _activePreset.Title);
        }

        public void OnSimTick(SpecialRoundContext ctx, BoplFixedMath.Fix dt)
        {
            if (!IsActive) return;

            // The snapshot must come before ApplyPresetToAllPlayers; in the other order, the saved
            // build would already be the mirror build.
            if (!_applied && SpecialRoundHelpers.AreAllPlayersSpawned())
            {
                _applied = true;
                SnapshotOriginalBuilds();
                DisableDrops();
                ApplyPresetToAllPlayers();
            }

            // This runs on every active tick, even before the preset is applied. Each alive slime
            // gets 0.82 × dt passed to BoostCooldowns.
            var alive = Abilities.VfxHelper.GetAliveSlimes();
            for (int i = 0; i < alive.Count; i++)
                SpecialRoundHelpers.BoostCooldowns(alive[i],
                    dt * (BoplFixedMath.Fix)0.82);
        }

        /// <summary>
        /// Pushes each spawner's delay to 9999 and its max to 0 through reflected fields; a field
        /// that was not found is skipped. Pickups already in the arena are destroyed.
        /// </summary>
        private static void DisableDrops()
        {
            var spawners = UnityEngine.Object.FindObjectsOfType<AbilitySpawner>();
            for (int i = 0; i < spawners.Length; i++)
            {
                if (spawners[i] == null) continue;
                SpecialRoundHelpers.SpawnerDelayField?.SetValue(spawners[i], (BoplFixedMath.Fix)9999d);
                SpecialRoundHelpers.SpawnerMaxField?.SetValue(spawners[i], 0);
            }
            var floating = UnityEngine.Object.FindObjectsOfType<DynamicAbilityPickup>();
            for (int i = 0; i < floating.Length; i++)
            {
                if (floating[i] != null)
                    UnityEngine.Object.Destroy(floating[i].gameObject);
            }
        }

        private void ApplyPresetToAllPlayers()
        {
            if (_activePreset == null) return;
            var alive = Abilities.VfxHelper.GetAliveSlimes();
            // Sorting by player id makes the grant order the same on every run.
            alive.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));
            for (int i = 0; i < alive.Count; i++)
            {
                SlimeController sc = alive[i];
                if (sc == null) continue;
                // The icon set is taken from abilityIcons, or from abilityIconsFull when the first
                // is null. A slime with no sprites is skipped entirely.
                NamedSpriteList list = sc.abilityIcons ?? sc.abilityIconsFull;
                if (list == null || list.sprites == null || list.sprites.Count == 0)
                    continue;

                // At most three slots are filled, and never more than the preset lists.
                for (int slot = 0; slot < 3 && slot < _activePreset.AbilityNames.Length; slot++)
                {
                    NamedSprite found;
                    if (TryFindNamedSprite(list, _activePreset.AbilityNames[slot], out found))
                        SpecialRoundHelpers.TryGrantAbilityToSlot(sc, slot, found);
                }
                // Right after the grant, each slime gets a flat 30 passed to BoostCooldowns.
                SpecialRoundHelpers.BoostCooldowns(sc, (BoplFixedMath.Fix)30d);
            }
        }

        /// <summary>
        /// Linear, case-insensitive search that returns the first sprite whose name matches. On a
        /// miss, found is the default value.
        /// </summary>
        private static bool TryFindNamedSprite(NamedSpriteList list, string name, out NamedSprite found)
        {
            for (int i = 0; i < list.sprites.Count; i++)
            {
                if (string.Equals(list.sprites[i].name, name, StringComparison.OrdinalIgnoreCase))
                {
                    found = list.sprites[i];
                    return true;
                }
            }
            found = default(NamedSprite);
            return false;
        }

        private static string GetSavePath()
        {
            // The save folder sits next to the plugin assembly, or under "." when that path has no
            // directory. It is created on demand.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "save");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "mirror_won.dat");
        }

        /// <summary>
        /// Ids of presets already recorded, compared case-insensitively, shared by all instances
        /// for the whole process.
        /// </summary>
        private static readonly HashSet<string> WonPresetsPersistent =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool _wonLoaded;

        private static void LoadWonPresetsOnce()
        {
            if (_wonLoaded) return;
            // The flag is set before reading, so a failed or missing file is never retried. Any
            // read error leaves the set with whatever was added before it.
            _wonLoaded = true;
            try
            {
                string path = GetSavePath();
                if (!File.Exists(path)) return;
                // Splitting on commas, line breaks and spaces accepts the comma-joined format
                // written by OnRoundEnd. For example, "apocalypse,jackpot" yields two ids.
                string[] lines = File.ReadAllText(path, Encoding.UTF8).Split(new[] { ',', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < lines.Length; i++)
                    WonPresetsPersistent.Add(lines[i]);
            }
            catch { }
        }

        public void OnRoundEnd(SpecialRoundContext ctx)
        {
            if (!IsActive || _activePreset == null) return;
            var alive = Abilities.VfxHelper.GetAliveSlimes();
            for (int i = 0; i < alive.Count; i++)
            {
                int pid = alive[i].GetPlayerId();
                // Only slimes whose player passes DimensionIsolation.IsPlayerLocalReliable count.
                if (!DimensionIsolation.IsPlayerLocalReliable(pid)) continue;

                // HashSet.Add is true only for a new id, so the file is rewritten only when the
                // set grows. Write errors are ignored, and the id stays in memory.
                if (WonPresetsPersistent.Add(_activePreset.Id))
                {
                    try
                    {
                        File.WriteAllText(GetSavePath(), string.Join(",", WonPresetsPersistent), Encoding.UTF8);
                    }
                    catch { }
                }
                // Once three distinct presets are stored, for example apocalypse, jackpot and
                // gravity, every counted survivor triggers an unlock attempt each round.
                if (WonPresetsPersistent.Count >= 3)
                    ModAchievements.TryUnlockForPlayer(pid, "mirror_master");
            }
        }

        public void OnCleanup()
        {
            RestoreSavedBuildsStatic();
            IsActive = false;
            _activePreset = null;
            _applied = false;
            MirrorPresetHud.EnsureInstance().Hide();
        }
    }

    [HarmonyPatch(typeof(CharacterStatsList), "OnDisable")]
    static class Patch_AnimeMirror_RestoreOnStatsClose
    {
        /// <summary>
        /// Restores saved builds when the stats list is disabled.
        /// </summary>
        static void Postfix() { ModeAnimeMirror.RestoreSavedBuildsStatic(); }
    }

    [HarmonyPatch(typeof(AudioManager), "OnEnteredMenus")]
    static class Patch_AnimeMirror_RestoreOnMenus
    {
        /// <summary>
        /// Restores saved builds when the game enters the menus.
        /// </summary>
        static void Postfix() { ModeAnimeMirror.RestoreSavedBuildsStatic(); }
    }

    /// <summary>
    /// Single overlay canvas that shows the active preset title. It lives on a hidden object that
    /// survives scene loads.
    /// </summary>
    internal sealed class MirrorPresetHud : MonoBehaviour
    {
        private static MirrorPresetHud _instance;
        private GameObject _root;
        private Text _presetText;

        public static MirrorPresetHud EnsureInstance()
        {
            // Unity's equality treats a destroyed object as null, so a destroyed HUD is rebuilt
            // here instead of being reused.
            if (_instance != null && _instance.gameObject != null)
                return _instance;
            var go = new GameObject("BoplAnimePack_MirrorHud");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<MirrorPresetHud>();
            _instance.Build();
            return _instance;
        }

        private void Build()
        {
            Canvas c = gameObject.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvas with sort order 231, scaled from a 1920×1080 reference. Matching
            // fully on height keeps the bar the same relative size on any aspect ratio.
            c.sortingOrder = 231;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            _root = new GameObject("MirrorPresetBar");
            _root.transform.SetParent(transform, false);
            RectTransform rr = _root.AddComponent<RectTransform>();
            rr.anchorMin = new Vector2(0.5f, 1f);
            rr.anchorMax = new Vector2(0.5f, 1f);
            rr.pivot = new Vector2(0.5f, 1f);
            // The bar is anchored at top centre, 54 units down, and is 540×56.
            rr.anchoredPosition = new Vector2(0f, -54f);
            rr.sizeDelta = new Vector2(540f, 56f);
            Image bg = _root.AddComponent<Image>();
            bg.sprite = SpecialRoundBannerArt.GetFrameSprite(SpecialRoundType.AnimeMirror);
            // raycastTarget is off, so the bar does not take clicks from UI below it.
            bg.raycastTarget = false;

            _presetText = ModUiStyle.CreateText(_root.transform, "Preset", "",
                ModUiStyle.GetFont(), 18, FontStyle.Bold,
                new Color(0.56f, 0.96f, 1f, 1f), TextAnchor.MiddleCenter,
                Vector2.zero, new Vector2(500f, 30f), new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
            // The bar starts hidden until Show is called.
            _root.SetActive(false);
        }

        public void Show(string text)
        {
            _root.SetActive(true);
            _presetText.text = text;
        }

        public void Hide()
        {
            // Tolerates a HUD whose Build never created the bar.
            if (_root != null) _root.SetActive(false);
        }
    }
}
