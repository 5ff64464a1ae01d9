// Stand-in for the framework core's constant tables (Consts): the keyboard key table (engine key
// codes and names of the keys a keyboard controller has), the unified mouse's elements, and the id lists
// the plug-in reads (Sony pads, handled elsewhere).
using System.Collections.Generic;

namespace Rewired {
    public static class Consts {
        static readonly UnityEngine.KeyCode[] keys = {
            UnityEngine.KeyCode.A, UnityEngine.KeyCode.B, UnityEngine.KeyCode.C, UnityEngine.KeyCode.D, UnityEngine.KeyCode.E,
            UnityEngine.KeyCode.F, UnityEngine.KeyCode.G, UnityEngine.KeyCode.H, UnityEngine.KeyCode.I, UnityEngine.KeyCode.J,
            UnityEngine.KeyCode.K, UnityEngine.KeyCode.L, UnityEngine.KeyCode.M, UnityEngine.KeyCode.N, UnityEngine.KeyCode.O,
            UnityEngine.KeyCode.P, UnityEngine.KeyCode.Q, UnityEngine.KeyCode.R, UnityEngine.KeyCode.S, UnityEngine.KeyCode.T,
            UnityEngine.KeyCode.U, UnityEngine.KeyCode.V, UnityEngine.KeyCode.W, UnityEngine.KeyCode.X, UnityEngine.KeyCode.Y,
            UnityEngine.KeyCode.Z,
            UnityEngine.KeyCode.Alpha0, UnityEngine.KeyCode.Alpha1, UnityEngine.KeyCode.Alpha2, UnityEngine.KeyCode.Alpha3, UnityEngine.KeyCode.Alpha4,
            UnityEngine.KeyCode.Alpha5, UnityEngine.KeyCode.Alpha6, UnityEngine.KeyCode.Alpha7, UnityEngine.KeyCode.Alpha8, UnityEngine.KeyCode.Alpha9,
            UnityEngine.KeyCode.Keypad0, UnityEngine.KeyCode.Keypad1, UnityEngine.KeyCode.Keypad2, UnityEngine.KeyCode.Keypad3, UnityEngine.KeyCode.Keypad4,
            UnityEngine.KeyCode.Keypad5, UnityEngine.KeyCode.Keypad6, UnityEngine.KeyCode.Keypad7, UnityEngine.KeyCode.Keypad8, UnityEngine.KeyCode.Keypad9,
            UnityEngine.KeyCode.KeypadPeriod, UnityEngine.KeyCode.KeypadDivide, UnityEngine.KeyCode.KeypadMultiply, UnityEngine.KeyCode.KeypadMinus,
            UnityEngine.KeyCode.KeypadPlus, UnityEngine.KeyCode.KeypadEnter, UnityEngine.KeyCode.KeypadEquals,
            UnityEngine.KeyCode.Space, UnityEngine.KeyCode.Backspace, UnityEngine.KeyCode.Tab, UnityEngine.KeyCode.Clear, UnityEngine.KeyCode.Return,
            UnityEngine.KeyCode.Pause, UnityEngine.KeyCode.Escape, UnityEngine.KeyCode.Exclaim, UnityEngine.KeyCode.DoubleQuote, UnityEngine.KeyCode.Hash,
            UnityEngine.KeyCode.Dollar, UnityEngine.KeyCode.Percent, UnityEngine.KeyCode.Ampersand, UnityEngine.KeyCode.Quote, UnityEngine.KeyCode.LeftParen, UnityEngine.KeyCode.RightParen,
            UnityEngine.KeyCode.Asterisk, UnityEngine.KeyCode.Plus, UnityEngine.KeyCode.Comma, UnityEngine.KeyCode.Minus, UnityEngine.KeyCode.Period,
            UnityEngine.KeyCode.Slash, UnityEngine.KeyCode.Colon, UnityEngine.KeyCode.Semicolon, UnityEngine.KeyCode.Less, UnityEngine.KeyCode.Equals,
            UnityEngine.KeyCode.Greater, UnityEngine.KeyCode.Question, UnityEngine.KeyCode.At, UnityEngine.KeyCode.LeftBracket, UnityEngine.KeyCode.Backslash,
            UnityEngine.KeyCode.RightBracket, UnityEngine.KeyCode.Caret, UnityEngine.KeyCode.Underscore, UnityEngine.KeyCode.BackQuote, UnityEngine.KeyCode.Delete,
            UnityEngine.KeyCode.UpArrow, UnityEngine.KeyCode.DownArrow, UnityEngine.KeyCode.RightArrow, UnityEngine.KeyCode.LeftArrow, UnityEngine.KeyCode.Insert,
            UnityEngine.KeyCode.Home, UnityEngine.KeyCode.End, UnityEngine.KeyCode.PageUp, UnityEngine.KeyCode.PageDown,
            UnityEngine.KeyCode.F1, UnityEngine.KeyCode.F2, UnityEngine.KeyCode.F3, UnityEngine.KeyCode.F4, UnityEngine.KeyCode.F5,
            UnityEngine.KeyCode.F6, UnityEngine.KeyCode.F7, UnityEngine.KeyCode.F8, UnityEngine.KeyCode.F9, UnityEngine.KeyCode.F10,
            UnityEngine.KeyCode.F11, UnityEngine.KeyCode.F12, UnityEngine.KeyCode.F13, UnityEngine.KeyCode.F14, UnityEngine.KeyCode.F15,
            UnityEngine.KeyCode.Numlock, UnityEngine.KeyCode.CapsLock, UnityEngine.KeyCode.ScrollLock,
            UnityEngine.KeyCode.RightShift, UnityEngine.KeyCode.LeftShift, UnityEngine.KeyCode.RightControl, UnityEngine.KeyCode.LeftControl,
            UnityEngine.KeyCode.RightAlt, UnityEngine.KeyCode.LeftAlt, UnityEngine.KeyCode.RightCommand, UnityEngine.KeyCode.LeftCommand,
            UnityEngine.KeyCode.LeftWindows, UnityEngine.KeyCode.RightWindows, UnityEngine.KeyCode.AltGr,
            UnityEngine.KeyCode.Help, UnityEngine.KeyCode.Print, UnityEngine.KeyCode.SysReq, UnityEngine.KeyCode.Break, UnityEngine.KeyCode.Menu,
        };

        public static readonly int[] _keyboardKeyValues = System.Array.ConvertAll(keys, k => (int)k);
        public static readonly string[] keyboardKeyNames = System.Array.ConvertAll(keys, k => k.ToString());
        public static int keyboardKeyCount { get { return keys.Length; } }

        // the unified mouse: 4 axes (x, y, wheel, horizontal wheel), then 5 buttons
        public static readonly IList<ControllerElementIdentifier> rawInputUnifiedMouseElementIdentifiers = new ControllerElementIdentifier[] {
            new ControllerElementIdentifier(0, "Mouse Horizontal", "Mouse Right", "Mouse Left", ControllerElementType.Axis, true),
            new ControllerElementIdentifier(1, "Mouse Vertical", "Mouse Up", "Mouse Down", ControllerElementType.Axis, true),
            new ControllerElementIdentifier(2, "Mouse Wheel", "Mouse Wheel Up", "Mouse Wheel Down", ControllerElementType.Axis, true),
            new ControllerElementIdentifier(3, "Mouse Wheel Horizontal", "Mouse Wheel Right", "Mouse Wheel Left", ControllerElementType.Axis, true),
            new ControllerElementIdentifier(4, "Left Mouse Button", "", "", ControllerElementType.Button, true),
            new ControllerElementIdentifier(5, "Right Mouse Button", "", "", ControllerElementType.Button, true),
            new ControllerElementIdentifier(6, "Mouse Button 3", "", "", ControllerElementType.Button, true),
            new ControllerElementIdentifier(7, "Mouse Button 4", "", "", ControllerElementType.Button, true),
            new ControllerElementIdentifier(8, "Mouse Button 5", "", "", ControllerElementType.Button, true),
        };

        public static readonly IList<PidVid> pidVids_sony_dualShock4 = new List<PidVid> {
            new PidVid(0x05C4, 0x054C), new PidVid(0x09CC, 0x054C)
        }.AsReadOnly();
        public static readonly IList<PidVid> pidVids_sony_dualSense = new List<PidVid> {
            new PidVid(0x0CE6, 0x054C), new PidVid(0x0DF2, 0x054C)
        }.AsReadOnly();
    }
}
