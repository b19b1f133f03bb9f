// Stand-in for the engine: input (UnityEngine.InputSystem Keyboard/Mouse and controls, the legacy UnityEngine.Input,
// KeyCode, Cursor). Key and button states are set by the FrameDriver stand-in API; press/release edges are per frame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Delete = 127,
        Tab = 9,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        RightApple = 309,
        LeftCommand = 310,
        LeftApple = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Print = 316,
        Menu = 319,
        Mouse0 = 323,
        Mouse6 = 329,
    }

    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
    public enum CursorMode { Auto = 0 }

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
        internal static bool AnyKey(bool[] keys) { for (int i = 1; i < keys.Length; i++) if (keys[i]) return true; return false; }
    }

    public static class Input
    {
        internal static Key ToKey(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Backspace: return Key.Backspace;
                case KeyCode.Delete: return Key.Delete;
                case KeyCode.Tab: return Key.Tab;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.Pause: return Key.Pause;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Space: return Key.Space;
                case KeyCode.KeypadPeriod: return Key.NumpadPeriod;
                case KeyCode.KeypadDivide: return Key.NumpadDivide;
                case KeyCode.KeypadMultiply: return Key.NumpadMultiply;
                case KeyCode.KeypadMinus: return Key.NumpadMinus;
                case KeyCode.KeypadPlus: return Key.NumpadPlus;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.KeypadEquals: return Key.NumpadEquals;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.Insert: return Key.Insert;
                case KeyCode.Home: return Key.Home;
                case KeyCode.End: return Key.End;
                case KeyCode.PageUp: return Key.PageUp;
                case KeyCode.PageDown: return Key.PageDown;
                case KeyCode.Quote: return Key.Quote;
                case KeyCode.Comma: return Key.Comma;
                case KeyCode.Minus: return Key.Minus;
                case KeyCode.Period: return Key.Period;
                case KeyCode.Slash: return Key.Slash;
                case KeyCode.Semicolon: return Key.Semicolon;
                case KeyCode.Equals: return Key.Equals;
                case KeyCode.LeftBracket: return Key.LeftBracket;
                case KeyCode.Backslash: return Key.Backslash;
                case KeyCode.RightBracket: return Key.RightBracket;
                case KeyCode.BackQuote: return Key.Backquote;
                case KeyCode.Numlock: return Key.NumLock;
                case KeyCode.CapsLock: return Key.CapsLock;
                case KeyCode.ScrollLock: return Key.ScrollLock;
                case KeyCode.RightShift: return Key.RightShift;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightAlt: return Key.RightAlt;
                case KeyCode.LeftAlt: return Key.LeftAlt;
                case KeyCode.RightCommand: return Key.RightMeta;
                case KeyCode.LeftCommand: return Key.LeftMeta;
                case KeyCode.LeftWindows: return Key.LeftMeta;
                case KeyCode.RightWindows: return Key.RightMeta;
                case KeyCode.AltGr: return Key.RightAlt;
                case KeyCode.Print: return Key.PrintScreen;
                case KeyCode.Menu: return Key.ContextMenu;
                case KeyCode.Keypad0: return Key.Numpad0;
                case KeyCode.Alpha0: return Key.Digit0;
                case KeyCode.Keypad1: return Key.Numpad1;
                case KeyCode.Alpha1: return Key.Digit1;
                case KeyCode.Keypad2: return Key.Numpad2;
                case KeyCode.Alpha2: return Key.Digit2;
                case KeyCode.Keypad3: return Key.Numpad3;
                case KeyCode.Alpha3: return Key.Digit3;
                case KeyCode.Keypad4: return Key.Numpad4;
                case KeyCode.Alpha4: return Key.Digit4;
                case KeyCode.Keypad5: return Key.Numpad5;
                case KeyCode.Alpha5: return Key.Digit5;
                case KeyCode.Keypad6: return Key.Numpad6;
                case KeyCode.Alpha6: return Key.Digit6;
                case KeyCode.Keypad7: return Key.Numpad7;
                case KeyCode.Alpha7: return Key.Digit7;
                case KeyCode.Keypad8: return Key.Numpad8;
                case KeyCode.Alpha8: return Key.Digit8;
                case KeyCode.Keypad9: return Key.Numpad9;
                case KeyCode.Alpha9: return Key.Digit9;
                case KeyCode.F1: return Key.F1;
                case KeyCode.F2: return Key.F2;
                case KeyCode.F3: return Key.F3;
                case KeyCode.F4: return Key.F4;
                case KeyCode.F5: return Key.F5;
                case KeyCode.F6: return Key.F6;
                case KeyCode.F7: return Key.F7;
                case KeyCode.F8: return Key.F8;
                case KeyCode.F9: return Key.F9;
                case KeyCode.F10: return Key.F10;
                case KeyCode.F11: return Key.F11;
                case KeyCode.F12: return Key.F12;
                case KeyCode.A: return Key.A;
                case KeyCode.B: return Key.B;
                case KeyCode.C: return Key.C;
                case KeyCode.D: return Key.D;
                case KeyCode.E: return Key.E;
                case KeyCode.F: return Key.F;
                case KeyCode.G: return Key.G;
                case KeyCode.H: return Key.H;
                case KeyCode.I: return Key.I;
                case KeyCode.J: return Key.J;
                case KeyCode.K: return Key.K;
                case KeyCode.L: return Key.L;
                case KeyCode.M: return Key.M;
                case KeyCode.N: return Key.N;
                case KeyCode.O: return Key.O;
                case KeyCode.P: return Key.P;
                case KeyCode.Q: return Key.Q;
                case KeyCode.R: return Key.R;
                case KeyCode.S: return Key.S;
                case KeyCode.T: return Key.T;
                case KeyCode.U: return Key.U;
                case KeyCode.V: return Key.V;
                case KeyCode.W: return Key.W;
                case KeyCode.X: return Key.X;
                case KeyCode.Y: return Key.Y;
                case KeyCode.Z: return Key.Z;
                default: return Key.None;
            }
        }
        private static bool Now(KeyCode key) => key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 ? (int)key - (int)KeyCode.Mouse0 < 5 && InputState.s_Mouse[(int)key - (int)KeyCode.Mouse0] : InputState.s_Keys[(int)ToKey(key)] && ToKey(key) != Key.None;
        private static bool Prev(KeyCode key) => key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 ? (int)key - (int)KeyCode.Mouse0 < 5 && InputState.s_PrevMouse[(int)key - (int)KeyCode.Mouse0] : InputState.s_PrevKeys[(int)ToKey(key)] && ToKey(key) != Key.None;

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
        Enter = 2,
        Tab = 3,
        Backquote = 4,
        Quote = 5,
        Semicolon = 6,
        Comma = 7,
        Period = 8,
        Slash = 9,
        Backslash = 10,
        LeftBracket = 11,
        RightBracket = 12,
        Minus = 13,
        Equals = 14,
        A = 15,
        B = 16,
        C = 17,
        D = 18,
        E = 19,
        F = 20,
        G = 21,
        H = 22,
        I = 23,
        J = 24,
        K = 25,
        L = 26,
        M = 27,
        N = 28,
        O = 29,
        P = 30,
        Q = 31,
        R = 32,
        S = 33,
        T = 34,
        U = 35,
        V = 36,
        W = 37,
        X = 38,
        Y = 39,
        Z = 40,
        Digit1 = 41,
        Digit2 = 42,
        Digit3 = 43,
        Digit4 = 44,
        Digit5 = 45,
        Digit6 = 46,
        Digit7 = 47,
        Digit8 = 48,
        Digit9 = 49,
        Digit0 = 50,
        LeftShift = 51,
        RightShift = 52,
        LeftAlt = 53,
        RightAlt = 54,
        AltGr = 54,
        LeftCtrl = 55,
        RightCtrl = 56,
        LeftMeta = 57,
        LeftWindows = 57, LeftApple = 57, LeftCommand = 57,
        RightMeta = 58,
        RightWindows = 58, RightApple = 58, RightCommand = 58,
        ContextMenu = 59,
        Escape = 60,
        LeftArrow = 61,
        RightArrow = 62,
        UpArrow = 63,
        DownArrow = 64,
        Backspace = 65,
        PageDown = 66,
        PageUp = 67,
        Home = 68,
        End = 69,
        Insert = 70,
        Delete = 71,
        CapsLock = 72,
        NumLock = 73,
        PrintScreen = 74,
        ScrollLock = 75,
        Pause = 76,
        NumpadEnter = 77,
        NumpadDivide = 78,
        NumpadMultiply = 79,
        NumpadPlus = 80,
        NumpadMinus = 81,
        NumpadPeriod = 82,
        NumpadEquals = 83,
        Numpad0 = 84,
        Numpad1 = 85,
        Numpad2 = 86,
        Numpad3 = 87,
        Numpad4 = 88,
        Numpad5 = 89,
        Numpad6 = 90,
        Numpad7 = 91,
        Numpad8 = 92,
        Numpad9 = 93,
        F1 = 94,
        F2 = 95,
        F3 = 96,
        F4 = 97,
        F5 = 98,
        F6 = 99,
        F7 = 100,
        F8 = 101,
        F9 = 102,
        F10 = 103,
        F11 = 104,
        F12 = 105
    }

    public class InputDevice : InputControl
    {
    }

    public class Keyboard : InputDevice
    {
        private static readonly Keyboard s_Keyboard = new Keyboard();
        private readonly KeyControl[] m_Keys = new KeyControl[128];
        public static Keyboard current => s_Keyboard;

        public Keyboard()
        {
            m_Name = "Keyboard";
            for (int i = 1; i < m_Keys.Length; i++) m_Keys[i] = new KeyControl((Key)i, this);
            anyKey = new AnyKeyControl(this);
            shiftKey = new ButtonControl("shift", this, () => InputState.s_Keys[(int)Key.LeftShift] || InputState.s_Keys[(int)Key.RightShift], () => InputState.s_PrevKeys[(int)Key.LeftShift] || InputState.s_PrevKeys[(int)Key.RightShift]);
            ctrlKey = new ButtonControl("ctrl", this, () => InputState.s_Keys[(int)Key.LeftCtrl] || InputState.s_Keys[(int)Key.RightCtrl], () => InputState.s_PrevKeys[(int)Key.LeftCtrl] || InputState.s_PrevKeys[(int)Key.RightCtrl]);
            altKey = new ButtonControl("alt", this, () => InputState.s_Keys[(int)Key.LeftAlt] || InputState.s_Keys[(int)Key.RightAlt], () => InputState.s_PrevKeys[(int)Key.LeftAlt] || InputState.s_PrevKeys[(int)Key.RightAlt]);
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
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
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
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }
        public Pointer()
        {
            position = new Vector2Control("position", this, () => InputState.s_Position);
            delta = new Vector2Control("delta", this, () => InputState.s_Delta);
            press = new ButtonControl("press", this, () => InputState.s_Mouse[0], () => InputState.s_PrevMouse[0]);
        }
    }

    public class Mouse : Pointer
    {
        private static readonly Mouse s_Mouse = new Mouse();
        public static Mouse current => s_Mouse;
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl backButton { get; }
        public ButtonControl forwardButton { get; }
        public Vector2Control scroll { get; }
        public Mouse()
        {
            m_Name = "Mouse";
            leftButton = Button("leftButton", 0); rightButton = Button("rightButton", 1); middleButton = Button("middleButton", 2);
            backButton = Button("backButton", 3); forwardButton = Button("forwardButton", 4);
            scroll = new Vector2Control("scroll", this, () => InputState.s_Scroll);
        }
        private ButtonControl Button(string name, int i) => new ButtonControl(name, this, () => InputState.s_Mouse[i], () => InputState.s_PrevMouse[i]);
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
        private readonly Key m_Key;
        internal KeyControl(Key key, InputControl parent) : base(KeyName(key), parent, () => InputState.s_Keys[(int)key], () => InputState.s_PrevKeys[(int)key]) { m_Key = key; m_DisplayName = key.ToString(); }
        private static string KeyName(Key k) { string s = k.ToString(); return char.ToLowerInvariant(s[0]) + s.Substring(1); }
    }

    public class AnyKeyControl : ButtonControl
    {
        internal AnyKeyControl(InputControl parent) : base("anyKey", parent, () => InputState.AnyKey(InputState.s_Keys), () => InputState.AnyKey(InputState.s_PrevKeys)) { }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private readonly Func<Vector2> m_Read;
        public AxisControl x { get; }
        public AxisControl y { get; }
        internal Vector2Control(string name, InputControl parent, Func<Vector2> read)
        {
            m_Name = name; m_Parent = parent; m_Read = read;
            x = new AxisControl("x", this, () => read().x);
            y = new AxisControl("y", this, () => read().y);
        }
        public override Vector2 ReadValue() => m_Read();
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal string m_Name = "", m_DisplayName;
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
