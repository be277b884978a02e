/*
 * Defines overtime phases; Inactive comes first, so it is the default.
 */
using BoplFixedMath;
using Unity.Mathematics;
using UnityEngine;
using static PlayerManager;

namespace BoplAnimePack.SpecialRounds;

public enum OvertimePhase
{
    Inactive,
    Intro,
    Active,
    FinalDrop,
    Detonated
}
