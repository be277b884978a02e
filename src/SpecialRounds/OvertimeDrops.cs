/*
 * Spawns up to three ability pickups with offensive abilities once per overtime, 3 seconds in, and
 * credits the nearest player when one disappears. OnOvertimeTick is the entry point: each call
 * first checks the tracked drops, then spawns at most once until ResetAll clears the flag.
 * Spawning finds a pickup prefab and an icon list through reflected fields with fallbacks, filters
 * abilities by lowercase name tokens, and places the drops above the highest qualifying platform.
 * Spawned drops are recorded as protected, which other code checks through
 * IsProtectedOvertimeDrop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BoplAnimePack.Abilities;
using BoplFixedMath;
using BepInEx.Logging;

namespace BoplAnimePack.SpecialRounds
{
    public static class OvertimeDrops
    {
        /// <summary>
        /// These fields are private, so they are read by reflection. If a field is not found, the
        /// null-conditional calls below skip it.
        /// </summary>
        private static readonly FieldInfo SlimePickupPrefabField = AccessTools.Field(typeof(SlimeController), "abilityPickupPrefab");
        private static readonly FieldInfo SpawnerPickupPrefabField = AccessTools.Field(typeof(AbilitySpawner), "pickupPrefab");
        private static readonly FieldInfo PickupAbilityIconsField = AccessTools.Field(typeof(DynamicAbilityPickup), "abilityIcons");
        private static readonly FieldInfo PickupSwapPeriodField = AccessTools.Field(typeof(DynamicAbilityPickup), "SwapAbilityPeriod");
        private static readonly FieldInfo PickupDisabledField = AccessTools.Field(typeof(DynamicAbilityPickup), "disabledSeconds");

        /// <summary>
        /// Membership lasts until ResetAll; it is not removed when a drop is picked up or
        /// destroyed.
        /// </summary>
        private static readonly HashSet<DynamicAbilityPickup> _protectedDrops = new HashSet<DynamicAbilityPickup>();
        /// <summary>
        /// Holds the last seen position of each drop. It is refreshed every tick while the drop is
        /// active and used once the drop vanishes.
        /// </summary>
        private static readonly Dictionary<DynamicAbilityPickup, Vec2> _trackedDropPos = new Dictionary<DynamicAbilityPickup, Vec2>();
        private static bool _droppedThisOvertime;

        private static readonly string[] BannedTokens = new[] {
            "random", "timestop", "time stop", "revive", "warudo", "crimson", "blacksun", "black sun", "d4c", "mandom", "return", "rbd",
            "heaven", "dash", "blink", "teleport", "invis", "platform", "parry", "infinity", "roll", "boogie", "shield", "clone", "duplicat", "smoke", "confusion",
            "swap", "heal", "grow", "shrink", "magnet", "gust"
        };

        private static readonly string[] OffensiveTokens = new[] {
            "bow", "grenade", "beam", "missile", "spike", "blackhole", "black hole", "mine", "engine", "rocket", "boulder", "rock", "drill",
            "ray", "gun", "bomb", "cannon", "sword", "laser", "chomper", "tesla", "macho", "slimeball", "hando", "fuga", "meteor", "killer",
            "strong hit", "stronghit", "flamethrower", "hierophant", "tusk", "lord", "kamikaze", "c-moon", "cmoon", "wonder", "wou", "life control"
        };

        public static bool IsProtectedOvertimeDrop(DynamicAbilityPickup p)
        {
            return p != null && _protectedDrops.Contains(p);
        }

        public static void ResetAll()
        {
            _trackedDropPos.Clear();
            _droppedThisOvertime = false;
            _protectedDrops.Clear();
            OvertimeDropsVfx.ForceClearAll();
        }

        public static void OnOvertimeTick(Fix overtimeElapsed, Fix minX, Fix maxX, Fix minY, Fix maxY, bool isSpace)
        {
            CheckPickedUpDrops();

            // The flag is set before spawning, so if spawning finds no prefab or abilities it is
            // not retried this overtime.
            if (_droppedThisOvertime || overtimeElapsed < (Fix)3)
                return;

            _droppedThisOvertime = true;
            SpawnThreeOffensiveDrops(minX, maxX, minY, maxY, isSpace);
        }

        private static void CheckPickedUpDrops()
        {
            // No credit is given once the game has ended.
            if (_trackedDropPos.Count == 0 || GameSessionHandler.HasGameEnded())
                return;

            // The keys are copied because entries are removed while looping.
            var keys = new List<DynamicAbilityPickup>(_trackedDropPos.Keys);
            List<SlimeController> aliveSlimes = null;

            for (int i = 0; i < keys.Count; i++)
            {
                var drop = keys[i];
                bool active = drop != null && !drop.IsDestroyed && drop.gameObject.activeInHierarchy;
                if (active)
                {
                    _trackedDropPos[drop] = new Vec2((Fix)drop.transform.position.x, (Fix)drop.transform.position.y);
                }
                else
                {
                    // Any disappearance is treated as a pickup, using the position recorded on an
                    // earlier tick.
                    Vec2 pos = _trackedDropPos[drop];
                    _trackedDropPos.Remove(drop);

                    if (aliveSlimes == null) aliveSlimes = VfxHelper.GetAliveSlimes();
                    int bestPid = -1;
                    // Only a player within 4.6 of that position can be credited, and the closest
                    // one wins, e.g. players at 3 and 4 credit the one at 3.
                    Fix bestD = (Fix)4.6;
                    for (int a = 0; a < aliveSlimes.Count; a++)
                    {
                        var s = aliveSlimes[a];
                        if (!VfxHelper.IsSlimeValidAndAlive(s)) continue;
                        Fix d = Vec2.Distance(pos, VfxHelper.GetSlimePosition(s));
                        if (d < bestD) { bestD = d; bestPid = s.GetPlayerId(); }
                    }
                    if (bestPid >= 0)
                        ModAchievements.TryUnlockForPlayer(bestPid, "od_overtime_drop");
                }
            }
        }

        private static void SpawnThreeOffensiveDrops(Fix minX, Fix maxX, Fix minY, Fix maxY, bool isSpace)
        {
            DynamicAbilityPickup prefab = FindPickupPrefab();
            if (prefab == null)
                return;

            NamedSpriteList iconList = FindAbilityIconList(prefab);
            if (iconList == null || iconList.sprites == null || iconList.sprites.Count == 0)
                return;

            var offensivePool = BuildOffensivePool(iconList);
            if (offensivePool.Count == 0)
                return;

            float usableMinX = (float)minX + 5.5f;
            float usableMaxX = (float)maxX - 5.5f;
            // A 5.5 margin is kept from each edge unless that leaves 4 or less of width, in which
            // case the margin drops to 2. For example, bounds of -20 and 20 give -14.5 to 14.5.
            if (usableMaxX <= usableMinX + 4f)
            {
                usableMinX = (float)minX + 2f;
                usableMaxX = (float)maxX - 2f;
            }

            // The base height starts at 4 in space or 6 otherwise. It is raised to the highest
            // active platform that sits above it and more than 4 below maxY.
            float lowestPlatformTop = isSpace ? 4f : 6f;
            var platforms = UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>();
            for (int i = 0; i < platforms.Length; i++)
            {
                if (platforms[i] == null || platforms[i].IsDestroyed || !platforms[i].gameObject.activeInHierarchy)
                    continue;
                float py = platforms[i].transform.position.y;
                if (py > lowestPlatformTop && py < (float)maxY - 4f)
                    lowestPlatformTop = py;
            }

            // Drops start 11.5 above that height but no higher than 3.5 below maxY, e.g. a
            // platform at 8 with maxY 30 gives min(26.5, 19.5) = 19.5.
            float dropY = Mathf.Min((float)maxY - 3.5f, lowestPlatformTop + 11.5f);
            // The targets sit at 20%, 50% and 80% of the usable width, e.g. -8.7, 0 and 8.7 for
            // -14.5 to 14.5.
            float[] xTargets = new float[]
            {
                Mathf.Lerp(usableMinX, usableMaxX, 0.2f),
                Mathf.Lerp(usableMinX, usableMaxX, 0.5f),
                Mathf.Lerp(usableMinX, usableMaxX, 0.8f)
            };

            for (int i = 0; i < 3; i++)
            {
                if (offensivePool.Count == 0)
                    break;
                // Picked abilities are removed so they do not repeat, except that the last
                // remaining entry is kept and can repeat.
                int idx = Updater.RandomInt(0, offensivePool.Count);
                var abilityIcon = offensivePool[idx];
                if (offensivePool.Count > 1)
                    offensivePool.RemoveAt(idx);

                // The jitter is a whole number from RandomInt divided by 10, a shift of about two
                // units either way, then clamped to the usable range.
                float jitterX = (float)Updater.RandomInt(-20, 21) / 10f;
                float x = Mathf.Clamp(xTargets[i] + jitterX, usableMinX, usableMaxX);
                // Each later drop starts 1.4 higher than the one before.
                var spawnPos = new Vec2((Fix)x, (Fix)(dropY + (float)i * 1.4f));

                try
                {
                    // Each spawn has its own try, so one failure is logged and the remaining drops
                    // are still attempted.
                    var drop = FixTransform.InstantiateFixed(prefab, spawnPos);
                    if (drop == null)
                        continue;
                    _protectedDrops.Add(drop);
                    _trackedDropPos[drop] = spawnPos;

                    PickupSwapPeriodField?.SetValue(drop, (Fix)9999);   // не переключает абилки в течение овертайма
                    PickupDisabledField?.SetValue(drop, (Fix)0.15);     // быстрый старт пикапа
                    // The reflected fields are set before InitPickup is called.
                    drop.InitPickup(abilityIcon.associatedGameObject, abilityIcon.sprite, new Vec2(Fix.Zero, (Fix)(-0.35)));
                    OvertimeDropsVfx.EnsureInstance().AttachBeacon(drop, spawnPos);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogError("[OvertimeDrops] Spawn error: " + e);
                }
            }

            // The sound plays after the loop whether or not any spawn succeeded.
            AudioManager.Get()?.Play("abilityPickup");
        }

        /// <summary>
        /// Entries missing a game object or sprite, or blocked in overtime, are skipped. Banned
        /// tokens are checked first, so a name containing both "sword" and "dash" is excluded, and
        /// names that match no offensive token are excluded as well.
        /// </summary>
        private static List<NamedSprite> BuildOffensivePool(NamedSpriteList list)
        {
            var pool = new List<NamedSprite>(24);
            for (int i = 0; i < list.sprites.Count; i++)
            {
                var entry = list.sprites[i];
                if (entry.associatedGameObject == null || entry.sprite == null)
                    continue;

                var mb = entry.associatedGameObject.GetComponent<AbilityMonoBehaviour>();
                if (mb != null && OvertimeManager.IsAbilityBlockedInOvertime(mb))
                    continue;

                string hay = (entry.name + " " + entry.associatedGameObject.name).ToLowerInvariant();
                if (ContainsAny(hay, BannedTokens)) continue;
                if (ContainsAny(hay, OffensiveTokens)) pool.Add(entry);
            }
            return pool;
        }

        private static bool ContainsAny(string haystack, string[] needles)
        {
            // This is an ordinal substring match; all tokens are lowercase and the haystack is
            // lowercased by the caller.
            for (int n = 0; n < needles.Length; n++) if (haystack.IndexOf(needles[n], StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// The prefab is looked up in order: the field on an alive slime, then the spawner's field,
        /// then a loaded object that belongs to no valid scene. As a last resort it takes the first
        /// object found, or null if there are none.
        /// </summary>
        private static DynamicAbilityPickup FindPickupPrefab()
        {
            var alive = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < alive.Count; i++)
            {
                var slime = alive[i];
                if (slime == null) continue;
                var p = SlimePickupPrefabField?.GetValue(slime) as DynamicAbilityPickup;
                if (p != null) return p;
            }

            var spawner = UnityEngine.Object.FindObjectOfType<AbilitySpawner>();
            if (spawner != null)
            {
                var p = SpawnerPickupPrefabField?.GetValue(spawner) as DynamicAbilityPickup;
                if (p != null) return p;
            }

            var prefabs = Resources.FindObjectsOfTypeAll<DynamicAbilityPickup>();
            for (int i = 0; i < prefabs.Length; i++)
            {
                if (prefabs[i] != null && !prefabs[i].gameObject.scene.IsValid())
                    return prefabs[i];
            }
            return prefabs.Length > 0 ? prefabs[0] : null;
        }

        private static NamedSpriteList FindAbilityIconList(DynamicAbilityPickup prefab)
        {
            // The icon list is read from the prefab first, and otherwise from the first alive
            // slime, preferring abilityIconsFull. Whichever list is found is passed to
            // AbilityRegistry.InjectInto before being returned.
            var list = PickupAbilityIconsField?.GetValue(prefab) as NamedSpriteList;
            if (list == null)
            {
                var alive = VfxHelper.GetAliveSlimes();
                for (int i = 0; i < alive.Count; i++)
                {
                    var slime = alive[i];
                    if (slime == null) continue;
                    list = (slime.abilityIconsFull ?? slime.abilityIcons);
                    if (list != null) break;
                }
            }

            if (list != null)
                AbilityRegistry.InjectInto(list);
            return list;
        }
    }
}
