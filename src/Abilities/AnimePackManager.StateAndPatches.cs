/*
 * Holds the shared pieces of AnimePackManager and the Harmony patches that connect it to the game.
 * Static reflection handles reach private fields and methods of game types, and small nested
 * classes and structs carry per-ability state, visuals and match snapshots. The patches call into
 * the manager singleton: session Init ensures it exists, input postfixes reverse or zero a
 * player's controls, time stop hooks extend protection and register counters, and slime spawns get
 * a minimum start timer for long modded cooldowns. For confusion smoke, the SpawnCloud prefix
 * raises a static flag and owner id, FlammableSmoke Awake and Init postfixes register smoke while
 * the flag is up, and the SpawnCloud postfix lowers it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using BoplFixedMath;
using FMODUnity;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BoplAnimePack.Abilities
{
    public partial class AnimePackManager : MonoUpdatable
    {
        /// <summary>
        /// Each handle is resolved once, when the type is first used; AccessTools gives null when a
        /// named member does not exist, so any handle here can be null.
        /// </summary>
        private static readonly FieldInfo CooldownTimersField = AccessTools.Field(typeof(SlimeController), "abilityCooldownTimers");
        /// <summary>
        /// Names the storage field behind the TimestampWhenKilled property, so reflection can read
        /// or write the value directly.
        /// </summary>
        private static readonly FieldInfo TimestampKilledField = AccessTools.Field(typeof(Player), "<TimestampWhenKilled>k__BackingField");
        private static readonly FieldInfo SessionSelfRefField = AccessTools.Field(typeof(GameSessionHandler), "selfRef");
        private static readonly FieldInfo SessionSlimesField = AccessTools.Field(typeof(GameSessionHandler), "slimeControllers");
        private static readonly FieldInfo SlimeHasSpawnedField = AccessTools.Field(typeof(SlimeController), "hasSpawned");
        private static readonly FieldInfo SlimeSuppressInputField = AccessTools.Field(typeof(SlimeController), "suppressInput");
        private static readonly FieldInfo TsInversionScaleField = AccessTools.Field(typeof(TimeStop), "InversionSphereScale");
        private static readonly FieldInfo TsExitAlphaField = AccessTools.Field(typeof(TimeStop), "ExitAlpha");
        private static readonly FieldInfo TsDurationField = AccessTools.Field(typeof(TimeStop), "duration");
        private static readonly FieldInfo TsMusicFadeField = AccessTools.Field(typeof(TimeStop), "musicFadeOutStrength");
        private static readonly MethodInfo TsEndMethod = AccessTools.Method(typeof(TimeStop), "End");
        private static readonly FieldInfo SlimeAbilitiesField = AccessTools.Field(typeof(SlimeController), "abilities");
        private static readonly MethodInfo SlimeIsAbilityReadyMethod = AccessTools.Method(typeof(SlimeController), "isAbilityReady");
        private static readonly MethodInfo SlimeIsFacingRightMethod = AccessTools.Method(typeof(SlimeController), "isFacingRight");
        private static readonly FieldInfo SmokeGrenadeSmokeField = AccessTools.Field(typeof(SmokeGrenadeExplode2), "Smoke");
        private static readonly FieldInfo FixTransStartScaleField = AccessTools.Field(typeof(FixTransform), "<startScale>k__BackingField");
        private static readonly MethodInfo SmokeSetOwnerMethod = AccessTools.Method(typeof(FlammableSmoke), "SetPlayerOwnerId");

        // ── Vanilla smoke grenade throw parameters ──
        private static Fix _vanillaSmokeMinThrow = (Fix)14.0;
        /// <summary>
        /// Unlike the reflection handles, these throw settings are mutable statics, not readonly,
        /// so code in the class can change them.
        /// </summary>
        private static Fix _vanillaSmokeMaxThrow = (Fix)33.0;
        private static Fix _vanillaSmokeForceGain = (Fix)28.0;

        /// <summary>
        /// Handles into ThrowItem2 throw tuning and smoke internals; like the others, each may be
        /// null if the member is missing.
        /// </summary>
        private static readonly FieldInfo ThrowItem2PrefabField = AccessTools.Field(typeof(ThrowItem2), "ItemPrefab");
        private static readonly FieldInfo ThrowItem2MinForceField = AccessTools.Field(typeof(ThrowItem2), "minThrowForce");
        private static readonly FieldInfo ThrowItem2MaxForceField = AccessTools.Field(typeof(ThrowItem2), "maxThrowForce");
        private static readonly FieldInfo ThrowItem2GainField = AccessTools.Field(typeof(ThrowItem2), "ThrowForceGainSpeed");
        private static readonly FieldInfo SmokeChildRenField = AccessTools.Field(typeof(FlammableSmoke), "childSpriteRen");
        private static readonly FieldInfo SmokeExplodeIdHolderField = AccessTools.Field(typeof(SmokeGrenadeExplode2), "idHolder");

        /// <summary>
        /// Bundles one short-lived effect: its sprite or line renderer, Fix timing, start and end
        /// scale and colour, drift with drag, and spin; two flags cover camera fitting and time
        /// stop.
        /// </summary>
        private class TimedVfx
        {
            public GameObject Go;
            public SpriteRenderer Sr;
            public LineRenderer Lr;
            public Fix Elapsed;
            public Fix Duration;
            public float StartScale;
            public float EndScale;
            public Color StartColor;
            public Color EndColor;
            public Vector3 Velocity;
            public float Drag;
            public float SpinSpeed;
            public bool FitToCamera;
            public bool IgnoreTimeStop;
        }

        /// <summary>
        /// CasterId and ButtonIndex tie this state to one player and one ability button; the
        /// renderers hold its aim and charge visuals.
        /// </summary>
        private class HandoState
        {
            public int CasterId;
            public int ButtonIndex;
            public Fix Elapsed;
            public Vec2 AimDir;
            public LineRenderer AimOuter;
            public LineRenderer AimCore;
            public SpriteRenderer ChargeSlash;
        }

        private class BoogieHighlight
        {
            public GameObject Root;
            public SpriteRenderer OuterRing;
            public SpriteRenderer InnerRing;
            public SpriteRenderer Silhouette;
        }

        private class KamikazeState
        {
            public int CasterId;
            public int ButtonIndex;
            public Fix ChargeTime;
            public Fix OriginalScale;
            public Color OriginalColor;
            public SpriteRenderer AuraRing;
            public SpriteRenderer CoreGlow;
            public int SparkTick;
            public Vec2 AimDir;
        }

        /// <summary>
        /// Keeps three separate positions (anchor, target and sky spawn point) alongside cast
        /// progress, a one-shot ready flag and a particle counter.
        /// </summary>
        private class MeteorCastState
        {
            public int CasterId;
            public int ButtonIndex;
            public int SlotIndex;
            public Fix Elapsed;
            public Vec2 AnchorPos;
            public Vec2 TargetPos;
            public Vec2 SkySpawnPos;
            public bool ReadyTriggered;
            public int ParticleTick;

            // Telegraph visuals
            public SpriteRenderer OuterRing;
            public SpriteRenderer FillDisc;
            public LineRenderer CrossA;
            public LineRenderer CrossB;
            public LineRenderer RollHint;
        }

        /// <summary>
        /// Gameplay values such as position, velocity, radius and lifetime are Fix, while rotation
        /// and angular speed are plain floats.
        /// </summary>
        private class FallingMeteor
        {
            public int CasterId;
            public Vec2 Pos;
            public Vec2 TargetPos;
            public Vec2 Vel;
            public Fix Radius;
            public float RotationDeg;
            public float AngularVelDeg;
            public int ImpactCooldownTicks;
            public bool FirstSlamDone;

            // Visuals
            public SpriteRenderer RockCore;
            public SpriteRenderer FlameGlow;
            public Fix LifeTime;
            /// <summary>
            /// Created with each meteor, so victim ids never carry over from one meteor to another,
            /// and the set holds each id at most once.
            /// </summary>
            public readonly HashSet<int> KilledVictims = new HashSet<int>();
            public int TrailTick;
        }


        private class LifeLink
        {
            public int PlayerA;
            public int PlayerB;
            public LineRenderer ChainOuter;
            public LineRenderer ChainCore;
            public SpriteRenderer CuffA;
            public SpriteRenderer CuffB;
            /// <summary>
            /// The capacity of six only sizes the list up front; it still grows if more nodes are
            /// added.
            /// </summary>
            public List<SpriteRenderer> Nodes = new List<SpriteRenderer>(6);
        }

        private class FugaChargeState
        {
            public int CasterId;
            public int ButtonIndex;
            public Fix ChargeTime;
            public Vec2 AimDir;
            public SpriteRenderer AuraGlow;
            public LineRenderer BowArc;
            public LineRenderer ArrowShaft;
            public LineRenderer ArcPreview;
            public int EmberTick;
        }

        private class FugaProjectile
        {
            public int CasterId;
            public Vec2 Pos;
            public Vec2 Dir;
            public Vec2 Vel;
            public Fix BlastRadius;
            public Fix LifeTime;
            public SpriteRenderer Core;
            public SpriteRenderer Glow;
            public LineRenderer Tail;
            public int TrailTick;
        }

        private class ConfusionProjectile
        {
            public int CasterId;
            public Vec2 Pos;
            public Vec2 Vel;
            public Fix LifeTime;
            public SpriteRenderer Visual;
            public int TrailTick;
        }

        private class ConfusionCloud
        {
            public Vec2 Pos;
            public Vec2 Vel;
            public Fix Radius;
            public Fix Remaining;
            public SpriteRenderer Outer;
            public SpriteRenderer Inner;
            public float Phase;
        }

        private class ConfusedVisual
        {
            public GameObject Root;
            public SpriteRenderer[] Orbs;
            public float Angle;
        }

        private class ConfusionSmokePuff
        {
            public FlammableSmoke Smoke;
            public FixTransform FixTrans;
            public Vec2 AnchorPos;
            public Fix Remaining;
        }

        /// <summary>
        /// Charging state for a confusion throw: elapsed time, accumulated force and aim, plus a
        /// hand sprite and an aim line.
        /// </summary>
        private class ConfusionThrowCharge
        {
            public int CasterId;
            public int ButtonIndex;
            public Fix Elapsed;
            public Fix ThrowForce;
            public Vec2 AimDir;
            public SpriteRenderer HandDummy;
            public LineRenderer AimIndicator;
        }

        /// <summary>
        /// Static, so both sets are shared by every manager instance; HashSet.Add ignores a grenade
        /// or smoke that is already present.
        /// </summary>
        private static readonly HashSet<SmokeGrenadeExplode2> ConfusionVanillaGrenades = new HashSet<SmokeGrenadeExplode2>();
        private static readonly HashSet<FlammableSmoke> ConfusionSmokeSet = new HashSet<FlammableSmoke>();
        /// <summary>
        /// Owner of the confusion cloud being spawned, or -1 for none; the SpawnCloud prefix fills
        /// it from the grenade's id holder and the postfix resets it.
        /// </summary>
        internal static int SpawningConfusionOwnerId = -1;

        private static readonly FieldInfo MeteorSlimeAbilitiesField = AccessTools.Field(typeof(SlimeController), "abilities");
        private static readonly FieldInfo MeteorCooldownTimersField = AccessTools.Field(typeof(SlimeController), "abilityCooldownTimers");
        /// <summary>
        /// Built once by BuildMeteorRayDirs when the class is first used, and shared by all
        /// meteors.
        /// </summary>
        private static readonly Vec2[] MeteorCollisionRayDirs = BuildMeteorRayDirs();
        private static readonly MethodInfo PhysicsAttachGroundMethod = AccessTools.Method(typeof(PlayerPhysics), "AttachToGround");
        private static readonly Fix ZaWarudoShortThreshold = (Fix)0.32;

        private class MandomClockVfx
        {
            public int CasterId;
            public Vec2 AnchorPos;
            public Fix Elapsed;
            public Fix Duration;
            public GameObject Root;
            public SpriteRenderer Ring;
            public LineRenderer[] Ticks;
            public LineRenderer Hand;
            public SpriteRenderer RedFlashOverlay;
            public SpriteRenderer DarkCrimsonVignette;
        }

        /// <summary>
        /// The lists start sized for four players and 24 bodies and grow past that if needed.
        /// </summary>
        private class MatchSnapshot
        {
            public List<PlayerSnap> Players = new List<PlayerSnap>(4);
            public List<BodySnap> Bodies = new List<BodySnap>(24);
        }

        private sealed class PendingBoogieSwap
        {
            public int CasterId;
            public int VictimId;
            public Fix Remaining;
            public SpriteRenderer BlueGlow;
            public SpriteRenderer BlueRing;
        }

        private sealed class BoogieHoldData
        {
            public SpriteRenderer RangeCircle;
            public SpriteRenderer TargetRing;
            public LineRenderer AimLine;
        }

        private sealed class LifeControlHoldData
        {
            public SpriteRenderer RangeRing;
            public LineRenderer AimLine;
            public SpriteRenderer SelectedRing;
            public readonly List<SpriteRenderer> CandidateRings = new List<SpriteRenderer>(4);
        }

        private sealed class ZaWarudoHoldData
        {
            public bool EnteredLongMode;
            public Vec2 HoverPos;
            public SpriteRenderer GoldAura;
            public SpriteRenderer OuterRing;
            public SpriteRenderer InnerRing;
            public LineRenderer LightPillar;
            public int PulseTick;
        }

        /// <summary>
        /// A copied BodySnap shares the same GameObject reference but has its own position and
        /// velocity values.
        /// </summary>
        private struct BodySnap
        {
            public GameObject Go;
            public Vec2 Position;
            public Vec2 Velocity;
        }

        private struct PlayerSnap
        {
            public int PlayerId;
            public bool IsAlive;
            public int AliveClones;
            public Vec2 Position;
            public Vec2 SelfVel;
            public Vec2 ExtVel;
            public Fix Scale;
            /// <summary>
            /// An array inside a struct is a reference, so copies of one PlayerSnap share the same
            /// Cooldowns array.
            /// </summary>
            public Fix[] Cooldowns;
        }
    }

    /// <summary>
    /// Runs after the game's session Init; the input and time stop patches below check Instance for
    /// null and do nothing until this has created it.
    /// </summary>
    [HarmonyPatch(typeof(GameSessionHandler), "Init")]
    internal static class Patch_GameSessionInit
    {
        private static void Postfix()
        {
            AnimePackManager.EnsureInstance();
        }
    }

    /// <summary>
    /// Negates four input readings for players the manager reports as confused, mirroring both
    /// movement and aim.
    /// </summary>
    [HarmonyPatch(typeof(Player))]
    internal static class Patch_ConfusionInputs
    {
        [HarmonyPatch("HorizontalAxis")]
        [HarmonyPostfix]
        private static void PostHorizontal(Player __instance, ref Fix __result)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsPlayerConfused(__instance.Id))
            {
                // A full right press of 1 becomes -1, so left and right swap.
                __result = -__result;
            }
        }

        [HarmonyPatch("VerticalAxis")]
        [HarmonyPostfix]
        private static void PostVertical(Player __instance, ref Fix __result)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsPlayerConfused(__instance.Id))
            {
                __result = -__result;
            }
        }

        [HarmonyPatch("InputVector")]
        [HarmonyPostfix]
        private static void PostInputVector(Player __instance, ref Vec2 __result)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsPlayerConfused(__instance.Id))
            {
                // Both components flip: (1, 0.5) becomes (-1, -0.5), which reverses diagonal input
                // as well.
                __result = -__result;
            }
        }

        [HarmonyPatch("AimVector")]
        [HarmonyPostfix]
        private static void PostAimVector(Player __instance, ref Vec2 __result)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsPlayerConfused(__instance.Id))
            {
                // Aim is reversed along with movement, so aimed abilities point the opposite way.
                __result = -__result;
            }
        }
    }

    /// <summary>
    /// Patches the same methods as the confusion class; a player who is both confused and locked
    /// still reads zero, because negating zero changes nothing, so the order of the two postfixes
    /// does not matter.
    /// </summary>
    [HarmonyPatch(typeof(Player))]
    internal static class Patch_FugaMovementLock
    {
        [HarmonyPatch("HorizontalAxis")]
        [HarmonyPostfix]
        private static void PostHorizontal(Player __instance, ref Fix __result)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsPlayerMovementLocked(__instance.Id))
            {
                __result = Fix.Zero;
            }
        }

        [HarmonyPatch("VerticalAxis")]
        [HarmonyPostfix]
        private static void PostVertical(Player __instance, ref Fix __result)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsPlayerMovementLocked(__instance.Id))
            {
                __result = Fix.Zero;
            }
        }

        [HarmonyPatch("InputVector")]
        [HarmonyPostfix]
        private static void PostInputVector(Player __instance, ref Vec2 __result)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsPlayerMovementLocked(__instance.Id))
            {
                __result = Vec2.zero;
            }
        }

        /// <summary>
        /// Both the held and the just-pressed jump queries are forced false, so a jump cannot get
        /// through whichever one a caller reads.
        /// </summary>
        [HarmonyPatch("JumpButton_isDown")]
        [HarmonyPostfix]
        private static void PostJumpDown(Player __instance, ref bool __result)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsPlayerMovementLocked(__instance.Id))
            {
                __result = false;
            }
        }

        [HarmonyPatch("jumpButton_PressedThisFrame")]
        [HarmonyPostfix]
        private static void PostJumpPressed(Player __instance, ref bool __result)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsPlayerMovementLocked(__instance.Id))
            {
                __result = false;
            }
        }
    }

    /// <summary>
    /// Runs after the game computes time stop protection and, while Za Warudo is active, marks each
    /// player the manager allows to move as protected.
    /// </summary>
    [HarmonyPatch(typeof(TimeStop), "UpdateTimeScaleProtection")]
    internal static class Patch_ZaWarudoCounterProtection
    {
        private static void Postfix()
        {
            if (AnimePackManager.Instance == null || !AnimePackManager.Instance.IsZaWarudoActive)
            {
                return;
            }

            PlayerHandler handler = PlayerHandler.Get();
            if (handler == null)
            {
                return;
            }

            List<Player> players = handler.PlayerList();
            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null && AnimePackManager.Instance.CanMoveDuringZaWarudo(players[i].Id))
                {
                    // Only ever sets true; every other player keeps the value the game assigned.
                    players[i].isProtectedFromTimeStop = true;
                }
            }
        }
    }

    /// <summary>
    /// When the game hands a time stop to a player id while Za Warudo is active, the manager
    /// records that id as a counter.
    /// </summary>
    [HarmonyPatch(typeof(TimeStop), "SetPlayerId")]
    internal static class Patch_VanillaTimeStopCounter
    {
        private static void Postfix(int id)
        {
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsZaWarudoActive)
            {
                AnimePackManager.Instance.RegisterTimeStopCounter(id);
            }
        }
    }

    /// <summary>
    /// After a slime spawns, raises the timers of modded abilities with long cooldowns so that
    /// round start waits only part of the cooldown; vanilla abilities are left alone.
    /// </summary>
    [HarmonyPatch(typeof(SlimeController), "Spawn")]
    internal static class Patch_ShortStartCooldowns
    {
        private static readonly FieldInfo TimersField = AccessTools.Field(typeof(SlimeController), "abilityCooldownTimers");
        private static readonly FieldInfo AbilitiesField = AccessTools.Field(typeof(SlimeController), "abilities");

        private static void Postfix(SlimeController __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // The ?. covers a handle that failed to resolve, and the as casts give null for an
            // unexpected type; in either case the spawn is left untouched.
            Fix[] timers = TimersField?.GetValue(__instance) as Fix[];
            List<AbilityMonoBehaviour> abilities = AbilitiesField?.GetValue(__instance) as List<AbilityMonoBehaviour>;
            if (timers == null || abilities == null)
            {
                return;
            }

            // Takes the shorter length so that a mismatch between timers and abilities cannot
            // index past either one.
            int count = Math.Min(timers.Length, abilities.Count);
            for (int i = 0; i < count; i++)
            {
                CustomInstantAbility modded = abilities[i] as CustomInstantAbility;
                if (modded == null)
                {
                    continue;
                }

                Fix cooldown = modded.GetCooldown();
                // Cooldowns of 3.5 or less keep the timer that Spawn set.
                if (cooldown <= (Fix)3.5)
                {
                    continue;
                }

                // Round start waits about 30% of a long cooldown,
                // kept between 2s and 4.5s.
                Fix start = cooldown * (Fix)0.30;
                // Cooldown 20 gives 6, capped to 4.5; cooldown 8 gives 2.4 and stays; cooldown 4
                // gives 1.2, raised to 2.0.
                if (start > (Fix)4.5)
                {
                    start = (Fix)4.5;
                }
                if (start < (Fix)2.0)
                {
                    start = (Fix)2.0;
                }

                // With cooldown 10, start is 3 and min is 7, so a timer below 7 becomes 7; a timer
                // already above min stays as is, so timers are only ever raised.
                Fix min = cooldown - start;
                if (timers[i] < min)
                {
                    timers[i] = min;
                }
            }
        }
    }
    // ── Vanilla smoke grenade hooks for Confusion ──

    [HarmonyPatch(typeof(SmokeGrenadeExplode2), "SpawnCloud")]
    internal static class Patch_ConfusionVanillaSmoke_SpawnCloud
    {
        private static readonly FieldInfo IdHolderField = AccessTools.Field(typeof(SmokeGrenadeExplode2), "idHolder");

        /// <summary>
        /// Runs before vanilla SpawnCloud, so any smoke created inside it sees the flag; only
        /// grenades the manager identifies as confusion grenades raise it.
        /// </summary>
        private static void Prefix(SmokeGrenadeExplode2 __instance)
        {
            if (AnimePackManager.IsConfusionGrenade(__instance))
            {
                AnimePackManager.IsSpawningConfusionCloud = true;
                // Owner is reset first, so a missing handle or holder leaves -1 instead of an id
                // from an earlier cloud.
                AnimePackManager.SpawningConfusionOwnerId = -1;
                if (IdHolderField != null)
                {
                    IPlayerIdHolder holder = IdHolderField.GetValue(__instance) as IPlayerIdHolder;
                    if (holder != null)
                    {
                        AnimePackManager.SpawningConfusionOwnerId = holder.GetPlayerId();
                    }
                }
            }
        }

        /// <summary>
        /// Runs for every grenade but acts only when the flag is up, closing the window so that
        /// smoke from later sources is not registered.
        /// </summary>
        private static void Postfix(SmokeGrenadeExplode2 __instance)
        {
            if (AnimePackManager.IsSpawningConfusionCloud)
            {
                AnimePackManager.IsSpawningConfusionCloud = false;
                AnimePackManager.SpawningConfusionOwnerId = -1;
            }
        }
    }

    /// <summary>
    /// Unity runs Awake inside Instantiate, so smoke instantiated during SpawnCloud is caught
    /// there; a smoke that also reaches Init inside the window is passed to registration twice.
    /// </summary>
    [HarmonyPatch(typeof(FlammableSmoke))]
    internal static class Patch_ConfusionVanillaSmoke_NoExplode
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void PostAwake(FlammableSmoke __instance)
        {
            if (AnimePackManager.IsSpawningConfusionCloud)
            {
                AnimePackManager.RegisterSpawnedConfusionSmoke(__instance);
            }
        }

        [HarmonyPatch("Init")]
        [HarmonyPostfix]
        private static void PostInit(FlammableSmoke __instance)
        {
            if (AnimePackManager.IsSpawningConfusionCloud)
            {
                AnimePackManager.RegisterSpawnedConfusionSmoke(__instance);
            }
        }
    }
}
