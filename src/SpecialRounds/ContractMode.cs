/*
 * Defines fifteen contract kinds and three tiers, Bronze, Silver and Blood, numbered 0 to 2 in
 * that order.
 */
using BoplFixedMath;
using UnityEngine;
using static PlayerManager;

namespace BoplAnimePack.SpecialRounds;

public enum ContractKind
{
    CastAny2,
    Jump6,
    AirTime4,
    Pickup1,
    Move35,
    AirStreak3,
    StalkTarget,
    Pacifist12,
    LowHover5,
    CastAny5,
    AssassinateTarget,
    DrownAny,
    KillAny,
    DoubleKill,
    HuntLeader
}

public enum ContractTier
{
    Bronze,
    Silver,
    Blood
}
