/*
 * Defines enums for a bot's behaviour (five modes) and its aim target (three choices).
 */
using BoplFixedMath;
using Unity.Mathematics;
using UnityEngine;
using static PlayerManager;

namespace BoplAnimePack.Bots;

public enum BotBehaviorMode
{
    CombatAI,
    Dummy,
    Evader,
    Mimic,
    MirrorMimic
}

public enum BotAimTargetMode
{
    NearestEnemy,
    HumanPlayer,
    MouseCursor
}
