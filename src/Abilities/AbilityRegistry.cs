/*
 * Keeps one list of the plug-in's ability entries and merges it into the game's ability list each
 * time SteamManager wakes. The first call runs Build, which loads the icons, makes a hidden
 * inactive root kept across scenes, and under it one prefab per ability whose component sets
 * itself up via ConfigurePrefab. InjectInto then lets ConfusionSmokeClone adjust the list and
 * writes each entry at the index already holding its icon, or appends it. Entries and the root are
 * built once and reused by later calls.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Builds one hidden prefab per custom ability and appends them to the game's ability list.
    /// The order is fixed, because the game syncs abilities by list index.
    /// </summary>
    public static class AbilityRegistry
    {
        /// <summary>
        /// Compared with Unity's null, so a root that was destroyed also counts as missing and
        /// triggers a full rebuild.
        /// </summary>
        private static GameObject _prefabRoot;
        /// <summary>
        /// Kept in Build's order; the same NamedSprite objects go into every list injected.
        /// </summary>
        private static readonly List<NamedSprite> Entries = new List<NamedSprite>();

        /// <summary>
        /// Safe to call on every query: an entry already in the list (found by its icon) is
        /// replaced in place, never added twice.
        /// </summary>
        public static void InjectInto(NamedSpriteList list)
        {
            if (list == null || list.sprites == null) return;
            if (_prefabRoot == null) Build();
            ConfusionSmokeClone.UpgradeConfusionEntry(list, Entries, _prefabRoot);
            for (int i = 0; i < Entries.Count; i++)
            {
                NamedSprite ns = Entries[i];
                // Matching is by sprite reference: on a second call with the same list every entry
                // is found and replaced, and the count stays the same.
                int at = list.sprites.FindIndex(s => s.sprite == ns.sprite);
                if (at < 0) list.sprites.Add(ns);
                else list.sprites[at] = ns;
            }
        }

        private static void Build()
        {
            // Cleared so a rebuild never holds an ability twice.
            Entries.Clear();
            ModAssets.LoadIcons();
            _prefabRoot = new GameObject("BoplAnimePack_AbilityPrefabs");
            // HideAndDontSave keeps the root out of the hierarchy and scene saves; being inactive,
            // the prefabs under it never run themselves.
            _prefabRoot.hideFlags = HideFlags.HideAndDontSave;
            _prefabRoot.SetActive(false);
            Object.DontDestroyOnLoad(_prefabRoot);

            Add<TheHandoAbility>("The Hando", ModAssets.IconHando);
            Add<BoogieWoogieAbility>("Boogie Woogie", ModAssets.IconBoogie);
            Add<KamikazeAbility>("Kamikaze", ModAssets.IconKamikaze);
            Add<MeteoriteAbility>("Meteorite", ModAssets.IconMeteorite);
            Add<LifeControlAbility>("Life Control", ModAssets.IconLifeControl);
            Add<FugaAbility>("Fuga", ModAssets.IconFuga);
            Add<ConfusionAbility>("Confusion", ModAssets.IconConfusion);
            Add<ZaWarudoAbility>("ZA WARUDO!", ModAssets.IconZaWarudo);
            Add<MandomAbility>("Mandom", ModAssets.IconMandom);
            Add<KingCrimsonAbility>("King Crimson", ModAssets.IconKingCrimson);
            Add<CMoonAbility>("C-Moon", ModAssets.IconCMoon);
            Add<KillerQueenAbility>("Killer Queen", ModAssets.IconKillerQueen);
            Add<D4CAbility>("D4C", ModAssets.IconD4C);
            Add<InfinityAbility>("Infinity", ModAssets.IconInfinity);
            Add<RollingRollAbility>("Rolling Roll", ModAssets.IconRollingRoll);
            Add<FlamethrowerAbility>("Flamethrower", ModAssets.IconFlamethrower);
            Add<StrongHitAbility>("Strong Hit", ModAssets.IconStrongHit);
            Add<BlackSunAbility>("Black Sun", ModAssets.IconBlackSun);
            Add<TuskAct4Ability>("Tusk Act 4", ModAssets.IconTusk4);
            Add<SoftAndWetAbility>("Soft & Wet", ModAssets.IconSoftAndWet);
            Add<ReturnByDeathAbility>("Return by Death", ModAssets.IconReturnByDeath);
            Add<RoyalPowerAbility>("Royal Power", ModAssets.IconRoyalPower);
            // The list shows "Hide & Seek", while the prefab object carries the longer name.
            Add<HideAndSeekAbility>("Hide & Seek", ModAssets.IconHideAndSeek, "Hide & Seek (Lord X)");
            Add<ParryAbility>("Parry", ModAssets.IconParry);
            Add<HierophantGreenAbility>("Hierophant Green", ModAssets.IconHierophant);
            // When no icon asset is loaded, a fallback sprite from MadeInHeavenVfx is used
            // instead.
            Add<MadeInHeavenAbility>("Made in Heaven", ModAssets.IconMadeInHeaven ?? MadeInHeavenVfx.GetFallbackIconSprite());
        }

        private static void Add<T>(string name, Sprite icon, string prefabName = null) where T : CustomInstantAbility
        {
            GameObject go = new GameObject(prefabName ?? name);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.transform.SetParent(_prefabRoot.transform, false);
            // ConfigurePrefab is called explicitly while the object sits under the inactive root.
            go.AddComponent<T>().ConfigurePrefab();
            Entries.Add(new NamedSprite(name, icon, go, true));
        }
    }

    /// <summary>The game's ability list lives on SteamManager, which the select grid and slimes read.</summary>
    [HarmonyPatch(typeof(SteamManager), "Awake")]
    internal static class Patch_AbilityRegistry_Init
    {
        /// <summary>
        /// Runs after SteamManager.Awake, so abilityIcons must already be set on the manager before
        /// it wakes.
        /// </summary>
        private static void Postfix(SteamManager __instance) => AbilityRegistry.InjectInto(__instance.abilityIcons);
    }
}
