// Stand-in for the engine: input (UnityEngine.InputSystem Keyboard/Mouse and controls, the legacy UnityEngine.Input,
// KeyCode, Cursor). Key and button states are set by the FrameDriver stand-in API; press/release edges are per frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    /// <summary>
    /// Reads key and mouse state from the InputState arrays. EndFrame copies those arrays to the
    /// previous-frame arrays, so a press or release means a change since the last EndFrame.
    /// </summary>
    public enum KeyCode
    {
        Return = 13,
        BackQuote = 96,
        A = 97,
        D = 100,
        E = 101,
        S = 115,
        W = 119,
        KeypadEnter = 271,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>Current and previous-frame state of keys and mouse buttons (driven by FrameDriver).</summary>
    internal static class InputState
    {
        internal static readonly bool[] s_Keys = new bool[128], s_PrevKeys = new bool[128];
        internal static readonly bool[] s_Mouse = new bool[5], s_PrevMouse = new bool[5];
        internal static Vector2 s_Scroll, s_Delta, s_Position;

        internal static void SetKey(Key key, bool down) { int i = (int)key; if (i > 0 && i < s_Keys.Length) s_Keys[i] = down; }
        internal static void SetMouse(int button, bool down) { if (button >= 0 && button < s_Mouse.Length) s_Mouse[button] = down; }
        internal static void EndFrame()
        {
            Array.Copy(s_Keys, s_PrevKeys, s_Keys.Length);
            Array.Copy(s_Mouse, s_PrevMouse, s_Mouse.Length);
            s_Scroll = Vector2.zero; s_Delta = Vector2.zero;
        }
    }

    public static class Input
    {
        internal static Key ToKey(KeyCode key)
        {
            // Only the KeyCodes listed here map to a key. Any other, Return and KeypadEnter
            // included, gives Key.None, so GetKey and GetKeyDown are always false for it, unlike
            // Unity.
            switch (key)
            {
                case KeyCode.BackQuote: return Key.Backquote;
                case KeyCode.F6: return Key.F6;
                case KeyCode.F7: return Key.F7;
                case KeyCode.F8: return Key.F8;
                case KeyCode.F9: return Key.F9;
                case KeyCode.A: return Key.A;
                case KeyCode.D: return Key.D;
                case KeyCode.E: return Key.E;
                case KeyCode.S: return Key.S;
                case KeyCode.W: return Key.W;
                default: return Key.None;
            }
        }
        private static bool Now(KeyCode key) => InputState.s_Keys[(int)ToKey(key)] && ToKey(key) != Key.None;
        private static bool Prev(KeyCode key) => InputState.s_PrevKeys[(int)ToKey(key)] && ToKey(key) != Key.None;

        public static bool GetKey(KeyCode key) => Now(key);
        public static bool GetKeyDown(KeyCode key) => Now(key) && !Prev(key);
        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 5 && InputState.s_Mouse[button] && !InputState.s_PrevMouse[button];
        public static Vector3 mousePosition => InputState.s_Position;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None = 0,
        Space = 1,
        Backquote = 4,
        A = 15,
        D = 18,
        E = 19,
        G = 21,
        Q = 31,
        R = 32,
        S = 33,
        W = 37,
        Digit1 = 41,
        Digit2 = 42,
        Digit3 = 43,
        Digit4 = 44,
        LeftShift = 51,
        RightShift = 52,
        LeftCtrl = 55,
        RightCtrl = 56,
        Escape = 60,
        LeftArrow = 61,
        RightArrow = 62,
        UpArrow = 63,
        DownArrow = 64,
        Backspace = 65,
        PageDown = 66,
        PageUp = 67,
        F5 = 98,
        F6 = 99,
        F7 = 100,
        F8 = 101,
        F9 = 102
    }

    public class InputDevice : InputControl
    {
    }

    public class Keyboard : InputDevice
    {
        private static readonly Keyboard s_Keyboard = new Keyboard();
        private readonly KeyControl[] m_Keys = new KeyControl[128];
        /// <summary>
        /// This always returns the same device and never null, as Mouse.current does; Unity gives
        /// null when no such device is connected.
        /// </summary>
        public static Keyboard current => s_Keyboard;

        public Keyboard()
        {
            m_Name = "Keyboard";
            foreach (Key k in Enum.GetValues(typeof(Key))) if (k != Key.None) m_Keys[(int)k] = new KeyControl(k, this);
        }

        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key;
                if (i <= 0 || i >= m_Keys.Length || m_Keys[i] == null) throw new ArgumentOutOfRangeException(nameof(key));
                return m_Keys[i];
            }
        }
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl gKey => this[Key.G];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
    }

    public class Pointer : InputDevice
    {
        public Vector2Control delta { get; }
        public Pointer() { delta = new Vector2Control("delta", this, () => InputState.s_Delta); }
    }

    public class Mouse : Pointer
    {
        private static readonly Mouse s_Mouse = new Mouse();
        public static Mouse current => s_Mouse;
        public ButtonControl leftButton { get; }
        public Vector2Control scroll { get; }
        public Mouse()
        {
            m_Name = "Mouse";
            leftButton = new ButtonControl("leftButton", this, () => InputState.s_Mouse[0], () => InputState.s_PrevMouse[0]);
            scroll = new Vector2Control("scroll", this, () => InputState.s_Scroll);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        private readonly Func<float> m_Read;
        internal AxisControl(string name, InputControl parent, Func<float> read) { m_Name = name; m_Parent = parent; m_Read = read; }
        public override float ReadValue() => m_Read();
    }

    public class ButtonControl : AxisControl
    {
        internal readonly Func<bool> m_Now, m_Prev;
        internal ButtonControl(string name, InputControl parent, Func<bool> now, Func<bool> prev) : base(name, parent, () => now() ? 1f : 0f) { m_Now = now; m_Prev = prev; }
        public bool isPressed => m_Now();
        public bool wasPressedThisFrame => m_Now() && !m_Prev();
        public bool wasReleasedThisFrame => !m_Now() && m_Prev();
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, InputControl parent) : base(KeyName(key), parent, () => InputState.s_Keys[(int)key], () => InputState.s_PrevKeys[(int)key]) { }
        private static string KeyName(Key k) { string s = k.ToString(); return char.ToLowerInvariant(s[0]) + s.Substring(1); }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private readonly Func<Vector2> m_Read;
        internal Vector2Control(string name, InputControl parent, Func<Vector2> read) { m_Name = name; m_Parent = parent; m_Read = read; }
        public override Vector2 ReadValue() => m_Read();
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal string m_Name = "";
        internal InputControl m_Parent;
        public string name => m_Name;
        public string path => (m_Parent != null ? m_Parent.path : "") + "/" + m_Name;
        public override string ToString() => GetType().Name + ":" + path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }
}
