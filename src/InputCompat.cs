/*
 * Reports whether a key went down this frame: it takes a legacy KeyCode and reads it from the new
 * Input System's keyboard when one exists, otherwise from the old Input class. KeyOf maps each
 * KeyCode to a Key by name and caches every answer, including failures. A one-way flag stops
 * legacy calls after the first InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Key = UnityEngine.InputSystem.Key;

namespace ExtraShopItems
{
    // Keyboard bridge: reads keys through the new Input System when a keyboard is there, otherwise through
    // the old Input class, which is given up once it throws because only the new Input System is active.
    internal static class InputCompat
    {
        // KeyCode -> Key. Keys that are the same in both enums are matched by name.
        private static readonly Dictionary<KeyCode, Key> Map = new Dictionary<KeyCode, Key>();
        /// <summary>
        /// Set once and never cleared, so after the first failure every legacy lookup returns false
        /// for the rest of the session.
        /// </summary>
        private static bool _legacyBroken;

        internal static bool Pressed(KeyCode code)
        {
            if (code == KeyCode.None) return false;

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                Key key = KeyOf(code);
                return key != Key.None && keyboard[key].wasPressedThisFrame;
            }

            if (_legacyBroken) return false;
            try
            {
                return Input.GetKeyDown(code);
            }
            catch (InvalidOperationException)
            {
                _legacyBroken = true;
                return false;
            }
        }

        private static Key KeyOf(KeyCode code)
        {
            Key key;
            if (Map.TryGetValue(code, out key)) return key;

            string name = code.ToString();
            // Example: KeyCode.Alpha1 is "Alpha1" and becomes "Digit1", and Keypad5 becomes
            // "Numpad5"; Return, the control keys and BackQuote are spelled differently in the two
            // enums.
            if (code == KeyCode.Return) name = "Enter";
            else if (code == KeyCode.KeypadEnter) name = "NumpadEnter";
            else if (code == KeyCode.LeftControl) name = "LeftCtrl";
            else if (code == KeyCode.RightControl) name = "RightCtrl";
            else if (code == KeyCode.BackQuote) name = "Backquote";
            else if (name.StartsWith("Alpha", StringComparison.Ordinal)) name = "Digit" + name.Substring(5);
            else if (name.StartsWith("Keypad", StringComparison.Ordinal)) name = "Numpad" + name.Substring(6);

            // A failed parse is cached as Key.None too, so an unknown code is never parsed again
            // and never reads as pressed.
            if (!Enum.TryParse(name, out key)) key = Key.None;
            Map[code] = key;
            return key;
        }
    }
}
