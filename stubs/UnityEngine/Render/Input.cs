// Stand-in for the engine (UnityEngine): Input and KeyCode. Keys, mouse buttons and the mouse position
// hold what a test (or the host) sets with Input.SetKey / Input.SetMouseButton / Input.mousePosition.
// A change made between frames is seen as "down" or "up" during the next frame stepped.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }

    public static class Input
    {
        struct State
        {
            public bool held;
            public int changedFrame;   // the frame in which the change is seen
        }

        static readonly Dictionary<KeyCode, State> s_Keys = new Dictionary<KeyCode, State>();

        // Screen pixels, origin bottom left, as the engine gives it.
        public static Vector3 mousePosition { get; set; }

        // The mouse in GUI screen space (origin top left, y down).
        internal static Vector2 GuiMouse { get { return new Vector2(mousePosition.x, Screen.height - mousePosition.y); } }

        public static void SetKey(KeyCode key, bool down)
        {
            State s;
            s_Keys.TryGetValue(key, out s);
            if (s.held == down) return;
            s_Keys[key] = new State { held = down, changedFrame = Time.frameCount + 1 };
        }

        public static void SetMouseButton(int button, bool down) { SetKey(KeyCode.Mouse0 + button, down); }

        static State Get(KeyCode key)
        {
            State s;
            s_Keys.TryGetValue(key, out s);
            return s;
        }

        public static bool GetKey(KeyCode key) { return Get(key).held; }
        public static bool GetKeyDown(KeyCode key) { var s = Get(key); return s.held && s.changedFrame == Time.frameCount; }
        public static bool GetKeyUp(KeyCode key) { var s = Get(key); return !s.held && s.changedFrame == Time.frameCount; }

        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
    }
}
