/*
 * Stands in for the engine's input: the old Input class with KeyCode, Cursor and CursorLockMode
 * (namespace UnityEngine), and the Input System package's Key, Keyboard and Mouse
 * (UnityEngine.InputSystem) with ButtonControl, KeyControl and Vector2Control
 * (UnityEngine.InputSystem.Controls).
 * The devices hold what GuiLoop gives them at the start of each frame. A key queued with
 * GuiLoop.PressKey reads as pressed in the next frame (GetKeyDown, wasPressedThisFrame) and as released
 * one frame later. The mouse is where its last event put it, and its left button is held from a
 * MouseDown to a MouseUp. Input.mousePosition and Mouse.position count y up from the bottom of the
 * screen, as the engine does; IMGUI counts y down from the top.
 */
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    /// <summary>The engine's key codes, with their usual values (ASCII where there is a character).</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        /// <summary>True during the frame after GuiLoop.PressKey(key); Mouse0..2 during a frame with that button's MouseDown.</summary>
        public static bool GetKeyDown(KeyCode key)
        {
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse2) return InputDevices.ButtonDown[key - KeyCode.Mouse0];
            return InputDevices.KeysDown.Contains(key);
        }

        /// <summary>Whether mouse button 0 (left), 1 or 2 is held.</summary>
        public static bool GetMouseButton(int button) => button >= 0 && button < 3 && InputDevices.Buttons[button];

        /// <summary>The mouse in pixels, y up from the bottom of the screen.</summary>
        public static Vector3 mousePosition => new Vector3(InputDevices.MouseGui.x, Screen.height - InputDevices.MouseGui.y, 0f);
    }

    /// <summary>The device state behind Input, Keyboard and Mouse, fed by GuiLoop.</summary>
    internal static class InputDevices
    {
        internal static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        private static readonly List<KeyCode> Queued = new List<KeyCode>();
        private static readonly Dictionary<Key, KeyControl> Keys = new Dictionary<Key, KeyControl>();

        /// <summary>Mouse in IMGUI screen coordinates (pixels, y down).</summary>
        internal static Vector2 MouseGui = new Vector2(0f, 0f);
        internal static readonly bool[] Buttons = new bool[3];
        internal static readonly bool[] ButtonDown = new bool[3];
        private static Vector2 _startMouse;
        private static readonly bool[] StartButtons = new bool[3];

        internal static void QueueKey(KeyCode code) => Queued.Add(code);

        internal static KeyControl Control(Key key)
        {
            if (!Keys.TryGetValue(key, out KeyControl c)) Keys[key] = c = new KeyControl();
            return c;
        }

        /// <summary>Key for a KeyCode, by name, as the plug-in's InputCompat maps it (Key.None when there is none).</summary>
        internal static Key KeyOf(KeyCode code)
        {
            string name = code.ToString();
            if (code == KeyCode.Return) name = "Enter";
            else if (code == KeyCode.KeypadEnter) name = "NumpadEnter";
            else if (code == KeyCode.LeftControl) name = "LeftCtrl";
            else if (code == KeyCode.RightControl) name = "RightCtrl";
            else if (code == KeyCode.BackQuote) name = "Backquote";
            else if (name.StartsWith("Alpha", StringComparison.Ordinal)) name = "Digit" + name.Substring(5);
            else if (name.StartsWith("Keypad", StringComparison.Ordinal)) name = "Numpad" + name.Substring(6);
            return Enum.TryParse(name, out Key key) && Enum.IsDefined(typeof(Key), key) ? key : Key.None;
        }

        /// <summary>
        /// Called when a frame starts. Keys pressed last frame are released, and queued keys go down.
        /// The mouse buttons lose their "this frame" flags, and the mouse state at this point is kept
        /// for Rewind.
        /// </summary>
        internal static void NewFrame()
        {
            KeysDown.Clear();
            foreach (KeyControl c in Keys.Values)
            {
                c.pressed = false;
                c.down = false;
            }
            foreach (KeyCode code in Queued)
            {
                KeysDown.Add(code);
                Key key = KeyOf(code);
                if (key == Key.None) continue;
                KeyControl c = Control(key);
                c.down = true;
                c.pressed = true;
            }
            Queued.Clear();
            for (int i = 0; i < 3; i++) ButtonDown[i] = false;
            _startMouse = MouseGui;
            Array.Copy(Buttons, StartButtons, 3);
            Sync();
        }

        /// <summary>A mouse event of this frame: it moves the mouse and presses or releases the left button.</summary>
        internal static void ApplyMouse(EventType type, Vector2 pos)
        {
            MouseGui = pos;
            if (type == EventType.MouseDown) { Buttons[0] = true; ButtonDown[0] = true; }
            else if (type == EventType.MouseUp) Buttons[0] = false;
            Sync();
        }

        /// <summary>Back to the state at the frame's start, so the GUI events can be replayed in order.</summary>
        internal static void Rewind()
        {
            MouseGui = _startMouse;
            Array.Copy(StartButtons, Buttons, 3);
            Sync();
        }

        private static void Sync()
        {
            ButtonControl l = Mouse.current.leftButton;
            l.pressed = Buttons[0];
            l.down = ButtonDown[0];
        }

        internal static void Reset()
        {
            KeysDown.Clear(); Queued.Clear(); Keys.Clear();
            MouseGui = new Vector2(0f, 0f); _startMouse = MouseGui;
            for (int i = 0; i < 3; i++) { Buttons[i] = ButtonDown[i] = StartButtons[i] = false; }
            Sync();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>The Input System's keys (spelled as it spells them: Enter, LeftCtrl, Digit1, Numpad1, Backquote ...).</summary>
    public enum Key
    {
        None = 0,
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    /// <summary>The keyboard; there always is one.</summary>
    public sealed class Keyboard
    {
        private Keyboard() { }
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => InputDevices.Control(key);
    }

    /// <summary>The mouse; there always is one. position counts y up from the bottom.</summary>
    public sealed class Mouse
    {
        private Mouse() { }
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool pressed, down;
        public bool isPressed => pressed;
        public bool wasPressedThisFrame => down;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control
    {
        internal Vector2Control() { }
        /// <summary>The mouse in pixels, y up from the bottom of the screen.</summary>
        public Vector2 ReadValue() => new Vector2(InputDevices.MouseGui.x, Screen.height - InputDevices.MouseGui.y);
    }
}
