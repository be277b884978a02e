/*
 * Turns the custom Confusion ability entry into a copy of the vanilla smoke-grenade throw, then
 * tints and registers that copy's throws during play. UpgradeConfusionEntry finds the vanilla
 * throw whose item prefab has SmokeGrenadeExplode2, clones it under prefabRoot, marks it, sets its
 * cooldown and swaps it into the Confusion slot. The ThrowItem2 postfixes use that marker to
 * recognise the clone. They recolour its dummy and aim indicator purple, and add each spawned or
 * fired grenade to AnimePackManager's ConfusionVanillaGrenades set. Private game fields are
 * reached by reflection, and a field that is not found just skips its step.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>Marker so we never touch the vanilla Smoke prefab when cloning the Confusion entry.</summary>
    public sealed class ConfusionSmokeCloneMarker : MonoBehaviour { }

    public static class ConfusionSmokeClone
    {
        /// <summary>
        /// Replaces the placeholder prefab on the Confusion ability entry with a clone of
        /// the vanilla Smoke throw (ThrowItem2 + SmokeGrenadeExplode2), keeping Confusion's name
        /// and sprite.
        /// </summary>
        public static void UpgradeConfusionEntry(
            NamedSpriteList list,
            List<NamedSprite> customAbilities,
            GameObject prefabRoot)
        {
            // Any null input makes the call do nothing.
            if (list == null || list.sprites == null || customAbilities == null || prefabRoot == null)
                return;

            // Only the first entry named exactly "Confusion" (ordinal, case-sensitive) is used.
            int confusionIndex = -1;
            for (int i = 0; i < customAbilities.Count; i++)
            {
                if (string.Equals(customAbilities[i].name, "Confusion", System.StringComparison.Ordinal))
                {
                    confusionIndex = i;
                    break;
                }
            }
            if (confusionIndex < 0) return;

            NamedSprite confusion = customAbilities[confusionIndex];
            // An entry that already holds a marked clone is left alone, so repeated calls do not
            // clone again.
            if (confusion.associatedGameObject != null
                && confusion.associatedGameObject.GetComponent<ConfusionSmokeCloneMarker>() != null)
                return;

            GameObject vanillaSmoke = FindVanillaSmokePrefab(list);
            if (vanillaSmoke == null)
                return;

            // The clone is parented under prefabRoot without keeping world position.
            // HideAndDontSave keeps it out of the hierarchy and out of saved scenes.
            GameObject clone = UnityEngine.Object.Instantiate(vanillaSmoke, prefabRoot.transform, false);
            clone.name = "Confusion";
            clone.hideFlags = HideFlags.HideAndDontSave;
            // The marker lets FindVanillaSmokePrefab skip this clone and lets IsConfusionThrow
            // recognise it at runtime.
            clone.AddComponent<ConfusionSmokeCloneMarker>();

            Ability ability = clone.GetComponent<Ability>();
            // Cooldown is set to fixed-point 8. This step is skipped if the clone has no Ability
            // or the field was not found.
            if (ability != null && AbilityCooldownField != null)
                AbilityCooldownField.SetValue(ability, (BoplFixedMath.Fix)8);

            // The old placeholder object is destroyed immediately, before the entry is rebuilt to
            // point at the clone.
            if (confusion.associatedGameObject != null)
                UnityEngine.Object.DestroyImmediate(confusion.associatedGameObject);

            customAbilities[confusionIndex] = new NamedSprite(
                confusion.name,
                confusion.sprite,
                clone,
                true);

            Plugin.Log?.LogInfo("[Confusion] Cloned vanilla Smoke prefab (ThrowItem2) successfully.");
        }

        /// <summary>
        /// Returns the first unmarked entry whose ThrowItem2 has an ItemPrefab BoplBody carrying
        /// SmokeGrenadeExplode2. It returns null when there is no match or the ItemPrefab field was
        /// not found.
        /// </summary>
        private static GameObject FindVanillaSmokePrefab(NamedSpriteList list)
        {
            for (int i = 0; i < list.sprites.Count; i++)
            {
                GameObject go = list.sprites[i].associatedGameObject;
                if (go == null || go.GetComponent<ConfusionSmokeCloneMarker>() != null)
                    continue;

                ThrowItem2 ti = go.GetComponent<ThrowItem2>();
                if (ti == null)
                    continue;

                BoplBody proto = ThrowItemPrefabField?.GetValue(ti) as BoplBody;
                if (proto != null && proto.GetComponent<SmokeGrenadeExplode2>() != null)
                    return go;
            }
            return null;
        }

        /// <summary>
        /// Only the clone's root object carries the marker, so vanilla smoke throws return false.
        /// </summary>
        internal static bool IsConfusionThrow(ThrowItem2 ti)
        {
            return ti != null && ti.GetComponent<ConfusionSmokeCloneMarker>() != null;
        }

        /// <summary>
        /// Recolours the dummy and the aim indicator. A field that is missing or null is skipped.
        /// </summary>
        internal static void TintThrowVisuals(ThrowItem2 ti)
        {
            if (ti == null) return;
            TintAllSprites(ThrowDummyField?.GetValue(ti) as GameObject);
            TintAllSprites(ThrowAimField?.GetValue(ti) as GameObject);
        }

        internal static void RegisterAndTintGrenade(ThrowItem2 ti)
        {
            if (ti == null) return;

            SmokeGrenadeExplode2 smoke = null;
            // Looks up the SmokeGrenadeExplode2 through the grenadeBody field first, then through
            // the grenade field.
            BoplBody gb = ThrowGrenadeBodyField?.GetValue(ti) as BoplBody;
            if (gb != null) smoke = gb.GetComponent<SmokeGrenadeExplode2>();
            if (smoke == null)
            {
                Grenade g = ThrowGrenadeField?.GetValue(ti) as Grenade;
                if (g != null) smoke = g.GetComponent<SmokeGrenadeExplode2>();
            }
            if (smoke == null) return;

            // The set is a static field, read with GetValue(null). If it cannot be read,
            // registration is skipped but tinting still happens.
            HashSet<SmokeGrenadeExplode2> set = ConfusionGrenadesSetField?.GetValue(null) as HashSet<SmokeGrenadeExplode2>;
            // A HashSet keeps one entry, so registering from both SpawnGrenade and Fire does no
            // harm.
            set?.Add(smoke);
            TintAllSprites(smoke.gameObject);
        }

        private static void TintAllSprites(GameObject go)
        {
            if (go == null) return;
            // The true argument includes inactive children, so hidden parts are tinted too.
            SpriteRenderer[] srs = go.GetComponentsInChildren<SpriteRenderer>(true);
            for (int i = 0; i < srs.Length; i++)
            {
                if (srs[i] != null) srs[i].color = PurpleTint;
            }
        }

        private static readonly FieldInfo AbilityCooldownField =
            AccessTools.Field(typeof(Ability), "Cooldown");
        private static readonly FieldInfo ThrowItemPrefabField =
            AccessTools.Field(typeof(ThrowItem2), "ItemPrefab");
        private static readonly FieldInfo ThrowDummyField =
            AccessTools.Field(typeof(ThrowItem2), "dummy");
        private static readonly FieldInfo ThrowAimField =
            AccessTools.Field(typeof(ThrowItem2), "aimIndicator");
        private static readonly FieldInfo ThrowGrenadeField =
            AccessTools.Field(typeof(ThrowItem2), "grenade");
        private static readonly FieldInfo ThrowGrenadeBodyField =
            AccessTools.Field(typeof(ThrowItem2), "grenadeBody");
        private static readonly FieldInfo ConfusionGrenadesSetField =
            AccessTools.Field(typeof(AnimePackManager), "ConfusionVanillaGrenades");
        /// <summary>
        /// Replaces each sprite's whole colour, including alpha, which is forced to 1.
        /// </summary>
        private static readonly Color PurpleTint = new Color(0.76f, 0.24f, 1f, 1f);
    }

    [HarmonyPatch(typeof(ThrowItem2))]
    internal static class Patch_ConfusionSmokeClone_Throw
    {
        [HarmonyPatch("OnEnterAbility")]
        [HarmonyPostfix]
        private static void PostEnter(ThrowItem2 __instance)
        {
            if (ConfusionSmokeClone.IsConfusionThrow(__instance))
                ConfusionSmokeClone.TintThrowVisuals(__instance);
        }

        [HarmonyPatch("UpdateSim")]
        [HarmonyPostfix]
        private static void PostUpdate(ThrowItem2 __instance)
        {
            // Re-tints on every sim update, so colours the game resets on the dummy or aim
            // indicator are overwritten again.
            if (ConfusionSmokeClone.IsConfusionThrow(__instance))
                ConfusionSmokeClone.TintThrowVisuals(__instance);
        }

        [HarmonyPatch("SpawnGrenade")]
        [HarmonyPostfix]
        private static void PostSpawn(ThrowItem2 __instance)
        {
            if (ConfusionSmokeClone.IsConfusionThrow(__instance))
                ConfusionSmokeClone.RegisterAndTintGrenade(__instance);
        }

        [HarmonyPatch("Fire")]
        [HarmonyPostfix]
        private static void PostFire(ThrowItem2 __instance)
        {
            if (!ConfusionSmokeClone.IsConfusionThrow(__instance))
                return;

            // Registers the grenade again after Fire and plays the Confusion smoke sound at the
            // thrower's position.
            ConfusionSmokeClone.RegisterAndTintGrenade(__instance);
            ModAssets.PlaySound(ModAssets.SfxConfusionSmoke, __instance.transform.position, 1f);
        }
    }
}
