/*
 * Holds ability tuning numbers as public const fields, and defines the AchievementRarity enum. C#
 * copies const values into each compiled caller, so a change here only takes effect in assemblies
 * rebuilt against this one. Most values are Double; the tick rate, both Mandom rewind lengths and
 * the Hierophant string cap are Int32.
 */
using System;

namespace BoplAnimePack;

public static class AbilityConfigs
{
    /// <summary>
    /// Simulation ticks per second; MandomRewindSeconds times this gives MandomRewindTicks.
    /// </summary>
    public const Int32 SimTicksPerSecond = 60;
    public const Double HandoCooldown = 7.0;
    public const Double HandoWindup = 0.4;
    public const Double HandoBeamWidth = 1.6;
    public const Double HandoPullOffset = 2.2;
    public const Double BoogieCooldown = 5.0;
    public const Double BoogieMaxRange = 28.0;
    public const Double BoogieAimConeDegrees = 20.0;
    public const Double KamikazeCooldown = 10.0;
    /// <summary>
    /// The two radius constants after this span 4.0 to 24.0, a sixfold spread.
    /// </summary>
    public const Double KamikazeMaxCharge = 2.5;
    public const Double KamikazeMinRadius = 4.0;
    public const Double KamikazeMaxRadius = 24.0;
    public const Double MeteorCooldown = 14.0;
    public const Double MeteorCastTime = 3.0;
    public const Double MeteorFallSpeed = 54.0;
    public const Double MeteorImpactRadius = 9.5;
    public const Double LifeControlCooldown = 15.0;
    public const Double LifeControlRange = 14.0;
    public const Double FugaCooldown = 15.5;
    public const Double FugaMaxCharge = 4.2;
    public const Double FugaProjectileSpeed = 38.0;
    /// <summary>
    /// Fuga explosion radii span 3.8 to 12.5, about 3.3 times from smallest to largest.
    /// </summary>
    public const Double FugaMinExplosionRadius = 3.8;
    public const Double FugaMaxExplosionRadius = 12.5;
    public const Double ConfusionCooldown = 8.0;
    public const Double ConfusionDebuffDuration = 5.0;
    public const Double ConfusionSmokeLifetime = 20.0;
    public const Double ZaWarudoCooldown = 16.0;
    public const Double ZaWarudoCastTime = 2.0;
    public const Double ZaWarudoDuration = 3.0;
    /// <summary>
    /// Has the same value as ZaWarudoCastTime (2.0), but it is a separate constant and can be
    /// changed on its own.
    /// </summary>
    public const Double ZaWarudoCounterMoveWindow = 2.0;
    public const Double MandomCooldown = 18.0;
    public const Int32 MandomRewindSeconds = 6;
    /// <summary>
    /// Equals MandomRewindSeconds × SimTicksPerSecond (6 × 60 = 360). It is written as a plain
    /// literal, so it does not follow a change to either of those values.
    /// </summary>
    public const Int32 MandomRewindTicks = 360;
    public const Double MandomPlaybackDuration = 0.75;
    public const Double KingCrimsonCooldown = 18.0;
    public const Double KingCrimsonDuration = 2.5;
    public const Double KingCrimsonSpeedMultiplier = 1.25;
    public const Double KingCrimsonExitLockout = 0.15;
    public const Double CMoonCooldown = 15.0;
    public const Double CMoonDuration = 3.5;
    public const Double CMoonPlayerGravityForce = 28.0;
    public const Double CMoonObjectGravityForce = 24.0;
    public const Double KillerQueenCooldown = 11.0;
    public const Double KillerQueenDetonateDelay = 0.45;
    public const Double KillerQueenBlastRadius = 7.0;
    public const Double KillerQueenBlastForce = 38.0;
    public const Double D4CCooldown = 16.0;
    public const Double D4CDuration = 4.5;
    /// <summary>
    /// A second duration for D4C: 20.0 against D4CDuration's 4.5, over four times as long.
    /// </summary>
    public const Double D4CLongDuration = 20.0;
    public const Double D4CSpongeRadius = 3.8;
    public const Double D4CSpongeDuration = 1.8;
    public const Double InfinityCooldown = 16.0;
    public const Double InfinityDuration = 3.0;
    public const Double InfinityRadius = 5.8;
    public const Double RollingRollCooldown = 9.0;
    public const Double RollingRollSpinTime = 0.6;
    public const Double FlamethrowerCooldown = 11.0;
    public const Double FlamethrowerMaxDuration = 1.65;
    public const Double FlamethrowerRange = 19.0;
    public const Double FlamethrowerPatchLifetime = 7.0;
    public const Double FlamethrowerPatchRadius = 2.0;
    public const Double FlamethrowerBurnKillTime = 2.0;
    public const Double StrongHitCooldown = 8.0;
    public const Double StrongHitMaxCharge = 2.2;
    /// <summary>
    /// StrongHit force spans 32.0 to 92.0, a gap of 60.0 between MinForce and MaxForce.
    /// </summary>
    public const Double StrongHitMinForce = 32.0;
    public const Double StrongHitMaxForce = 92.0;
    public const Double BlackSunCooldown = 26.0;
    public const Double BlackSunDuration = 5.0;
    public const Double BlackSunSelectTimeout = 5.0;
    /// <summary>
    /// The three BlackSun multipliers are all above 1: scale ×1.55, speed ×1.35 and jump ×1.3.
    /// </summary>
    public const Double BlackSunScaleMul = 1.55;
    public const Double BlackSunSpeedMul = 1.35;
    public const Double BlackSunJumpMul = 1.3;
    public const Double Tusk4Cooldown = 12.0;
    public const Double Tusk4ProjectileSpeed = 30.0;
    public const Double Tusk4ProjectileLife = 2.6;
    public const Double Tusk4SpinDuration = 2.5;
    public const Double SoftWetCooldown = 10.0;
    public const Double SoftWetBubbleSpeed = 11.5;
    public const Double SoftWetBubbleLife = 5.5;
    public const Double SoftWetPlayerDuration = 5.0;
    public const Double SoftWetPlatformDuration = 6.0;
    public const Double ReturnByDeathCooldown = 14.0;
    public const Double ReturnByDeathWindow = 8.0;
    public const Double ParryCooldown = 6.5;
    /// <summary>
    /// ParrySuccessCooldown (0.9) is much shorter than ParryCooldown (6.5), about one seventh of
    /// it.
    /// </summary>
    public const Double ParrySuccessCooldown = 0.9;
    public const Double ParryWindowDuration = 0.38;
    public const Double ParryReach = 4.2;
    public const Double ParryPlayerLaunchForce = 74.0;
    public const Double ParryObjectMinSpeed = 44.0;
    public const Double HierophantCooldown = 4.8;
    public const Double HierophantStringLifetime = 18.0;
    /// <summary>
    /// An Int32 count, unlike the Double timings and speeds around it.
    /// </summary>
    public const Int32 HierophantMaxStringsPerPlayer = 3;
    public const Double HierophantEmeraldSpeed = 34.0;
    public const Double HierophantEmeraldLife = 2.4;
    public const Double MadeInHeavenCooldown = 19.0;
    public const Double MadeInHeavenDuration = 7.5;
    /// <summary>
    /// MadeInHeaven speed multipliers run from 1.35 up to 2.3, a rise of 0.95.
    /// </summary>
    public const Double MadeInHeavenStartSpeedMul = 1.35;
    public const Double MadeInHeavenMaxSpeedMul = 2.3;
    public const Double LordXHuntCooldown = 15.0;
    /// <summary>
    /// Execute (7.5) and miss (6.5) cooldowns are both shorter than LordXHuntCooldown (15.0).
    /// </summary>
    public const Double LordXExecuteCooldown = 7.5;
    public const Double LordXMissCooldown = 6.5;
    public const Double LordXHuntDuration = 8.0;
}

/// <summary>
/// Undefined is -1, so it compares below every real rarity. Easy through Impossible rise from 0 to
/// 4, and Secret is 5, which places it above Impossible in numeric comparisons.
/// </summary>
public enum AchievementRarity
{
    Undefined = -1,
    Easy = 0,
    Normal = 1,
    Hard = 2,
    Extreme = 3,
    Impossible = 4,
    Secret = 5
}
