// Stand-in for Unity's Input System (UnityEngine.InputSystem: Keyboard, Mouse, key and button controls), whose state the host sets.
using System;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// A small subset whose numbers differ from Unity's Key enum, so casting a Key to int does not
    /// give Unity's value.
    /// </summary>
    public enum Key
    {
        None, Space, Enter, Tab, Escape, Backspace, Slash, NumpadDivide, LeftArrow, RightArrow, UpArrow, DownArrow,
        LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum MouseButton { Left, Right, Middle, Forward, Back }

    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }
        internal void Set(bool down)
        {
            if (down && !isPressed) wasPressedThisFrame = true;
            if (!down && isPressed) wasReleasedThisFrame = true;
            isPressed = down;
        }
        internal void EndFrame() { wasPressedThisFrame = wasReleasedThisFrame = false; }
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class Keyboard
    {
        readonly KeyControl[] keys = new KeyControl[Enum.GetValues(typeof(Key)).Length];

        public Keyboard() { for (int i = 0; i < keys.Length; i++) keys[i] = new KeyControl(); }

        /// <summary>
        /// Never null here, since Reset puts a new one in place; in Unity it is null when no
        /// keyboard is present.
        /// </summary>
        public static Keyboard current { get; internal set; } = new Keyboard();
        public KeyControl this[Key key] => keys[(int)key];

        /// <summary>
        /// Press and Release exist only here for the host to drive; Unity feeds key state through
        /// input events instead.
        /// </summary>
        public void Press(Key key) => this[key].Set(true);
        public void Release(Key key) => this[key].Set(false);
        internal void EndFrame() { foreach (KeyControl k in keys) k.EndFrame(); }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl slashKey => this[Key.Slash];
        public KeyControl numpadDivideKey => this[Key.NumpadDivide];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl aKey => this[Key.A];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl qKey => this[Key.Q];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
    }

    public class Mouse
    {
        readonly ButtonControl[] buttons = { new ButtonControl(), new ButtonControl(), new ButtonControl(), new ButtonControl(), new ButtonControl() };

        public static Mouse current { get; internal set; } = new Mouse();
        public ButtonControl leftButton => buttons[(int)MouseButton.Left];
        public ButtonControl rightButton => buttons[(int)MouseButton.Right];
        public ButtonControl middleButton => buttons[(int)MouseButton.Middle];
        public ButtonControl forwardButton => buttons[(int)MouseButton.Forward];
        public ButtonControl backButton => buttons[(int)MouseButton.Back];
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();

        public void Press(MouseButton button) => buttons[(int)button].Set(true);
        public void Release(MouseButton button) => buttons[(int)button].Set(false);
        public void SetPosition(Vector2 screenPosition) => position.value = screenPosition;
        public void Scroll(Vector2 delta) => scroll.value += delta;
        internal void EndFrame() { foreach (ButtonControl b in buttons) b.EndFrame(); scroll.value = Vector2.zero; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    // src only imports this namespace; a type must exist for the namespace to be seen, and an internal one can't be named.
    internal static class ImportedNamespace { }
}
