/*
 * Defines enums for player color visual styles and trail styles.
 */
using BepInEx;
using BoplFixedMath;
using HarmonyLib;
using Unity.Mathematics;
using UnityEngine;
using static PlayerManager;

namespace BoplAnimePack.Enhancements;

public enum ColorVisualKind
{
    Vanilla,
    Solid,
    Neon,
    Gradient,
    NeonGradient,
    Rainbow,
    /// <summary>
    /// None and Flat share Vanilla's value 0, so parsing either name yields Vanilla.
    /// </summary>
    None = Vanilla,
    Flat = Vanilla
}

public enum TrailStyleId
{
    None,
    NeonRibbon,
    GoldDust,
    DarkSmoke,
    OverdriveSparks,
    ChronoAfterimage,
    GlitchPixels,
    AbsoluteAura
}
