// A stand-in for Unity's API, written for this game: the legacy Input class and the Input System's
// keyboard and mouse, both reading the one device state that Host sets each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The engine's key numbers.</summary>
    public enum KeyCode
    {
        A = 97, D = 100, E = 101, S = 115, W = 119,
        RightShift = 303, LeftShift = 304, Mouse0 = 323
    }

    public static class Input
    {
        internal static HashSet<KeyCode> held = new HashSet<KeyCode>(), heldBefore = new HashSet<KeyCode>();
        internal static Vector2 mouseDelta;

        public static bool GetKey(KeyCode key) => held.Contains(key);

        /// <summary>True in the one frame the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !heldBefore.Contains(key);

        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        public static float GetAxis(string axisName) => axisName == "Mouse X" ? mouseDelta.x : axisName == "Mouse Y" ? mouseDelta.y : 0f;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private readonly KeyCode key;

        internal ButtonControl(KeyCode key) { this.key = key; }

        public bool isPressed => Input.GetKey(key);
        public bool wasPressedThisFrame => Input.GetKeyDown(key);
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(KeyCode key) : base(key) { }
    }

    public class Vector2Control
    {
        public Vector2 ReadValue() => Input.mouseDelta;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl leftShiftKey { get; } = new KeyControl(KeyCode.LeftShift);
        public KeyControl rightShiftKey { get; } = new KeyControl(KeyCode.RightShift);
        public KeyControl eKey { get; } = new KeyControl(KeyCode.E);
        public KeyControl wKey { get; } = new KeyControl(KeyCode.W);
        public KeyControl aKey { get; } = new KeyControl(KeyCode.A);
        public KeyControl sKey { get; } = new KeyControl(KeyCode.S);
        public KeyControl dKey { get; } = new KeyControl(KeyCode.D);
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl(KeyCode.Mouse0);
        public Vector2Control delta { get; } = new Vector2Control();
    }
}
