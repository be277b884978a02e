/*
 * Defines four enums for abilities; in RollOutcomeType and SecretModeType the first member, None,
 * is 0 and therefore the default value.
 */
using BoplFixedMath;
using UnityEngine;

namespace BoplAnimePack.Abilities;

public enum RollOutcomeType
{
    None,
    SpeedJumpBuff,
    ExtraLife,
    Jackpot,
    HeavyDebuff,
    AbilitySilence,
    InstantDeath
}

public enum SecretModeType
{
    None,
    GER,
    WonderOfU
}

public enum LordXGuardianType
{
    Gekido,
    Zetsubo,
    Kyofu,
    Yokubo
}

public enum SoftWetStealMode
{
    Friction,
    Vision,
    Sound
}
