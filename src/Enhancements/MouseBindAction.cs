/*
 * Lists actions a mouse button can bind to; None is 0.
 */
using Unity.Mathematics;
using UnityEngine;
using static PlayerManager;

namespace BoplAnimePack.Enhancements;

public enum MouseBindAction
{
    None,
    Slot1,
    Slot2,
    Slot3,
    Jump
}
