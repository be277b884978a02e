/*
 * Defines the thirteen special round types, with Classic as 0, and the interface a round mode
 * implements.
 */
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using static PlayerManager;

namespace BoplAnimePack.SpecialRounds;

public enum SpecialRoundType
{
    Classic,
    KingOfBopls,
    OnePocket,
    Chaos,
    Mercenaries,
    Conspiracy,
    TickTockKQ,
    TimeGlitch,
    Shadows,
    AnimeMirror,
    Hunger,
    Overdrive,
    KingOfTheHill
}

/// <summary>
/// ModeType names the SpecialRoundType that an implementation runs as; OnSimTick receives a Fix
/// time step.
/// </summary>
public interface ISpecialRoundMode
{
    SpecialRoundType ModeType { get; }
    void OnRoundStart(SpecialRoundContext ctx);
    void OnSimTick(SpecialRoundContext ctx, Fix dt);
    void OnRoundEnd(SpecialRoundContext ctx);
    void OnCleanup();
}
