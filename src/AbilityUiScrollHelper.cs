using UnityEngine;
using UnityEngine.InputSystem;

namespace BoplAnimePack;

/// <summary>
/// Mouse wheel and hover for the mod's pagers and lists, which read the mouse directly instead of
/// going through UI events.
/// </summary>
public static class AbilityUiScrollHelper
{
    private static int _consumedFrame = -1;

    /// <summary>
    /// +1 for a wheel turn down (next), -1 for up (previous), 0 for none. Only the first caller in
    /// a frame gets the step.
    /// </summary>
    public static int ConsumeScrollStep()
    {
        Mouse mouse = Mouse.current;
        if (mouse == null || _consumedFrame == Time.frameCount) return 0;
        float y = mouse.scroll.ReadValue().y;
        if (Mathf.Abs(y) < 0.01f) return 0;
        _consumedFrame = Time.frameCount;
        return y < 0f ? 1 : -1;
    }

    /// <summary>Whether the mouse is inside rt on a screen-space overlay canvas.</summary>
    public static bool IsPointerOver(RectTransform rt)
    {
        if (rt == null || Mouse.current == null || !rt.gameObject.activeInHierarchy) return false;
        return RectTransformUtility.RectangleContainsScreenPoint(rt, Mouse.current.position.ReadValue(), null);
    }
}
