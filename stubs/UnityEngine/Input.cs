// Stand-in for Unity's Input, KeyCode, Cursor, Screen, Debug and SystemInfo (plain: keys are
// pressed by the host through Input.SetKey, log lines go to stdout).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        static readonly List<(KeyCode key, bool hold)> s_pending = new List<(KeyCode, bool)>();
        static readonly List<KeyCode> s_pendingRelease = new List<KeyCode>();
        static readonly HashSet<KeyCode> s_oneFrame = new HashSet<KeyCode>();

        // ---- stand-in-only API for the host ----
        /// <summary>Presses a key at the start of the next frame; hold=false releases it one frame later, hold=true keeps it down until ReleaseKey.</summary>
        public static void SetKey(KeyCode key, bool hold) { lock (s_pending) s_pending.Add((key, hold)); }
        /// <summary>Releases a held key at the start of the next frame.</summary>
        public static void ReleaseKey(KeyCode key) { lock (s_pending) s_pendingRelease.Add(key); }

        internal static void BeginFrame()
        {
            s_down.Clear(); s_up.Clear();
            foreach (var k in s_oneFrame) { s_held.Remove(k); s_up.Add(k); }
            s_oneFrame.Clear();
            lock (s_pending)
            {
                foreach (var k in s_pendingRelease) if (s_held.Remove(k)) s_up.Add(k);
                s_pendingRelease.Clear();
                foreach (var (k, hold) in s_pending)
                {
                    if (!s_held.Contains(k)) s_down.Add(k);
                    s_held.Add(k);
                    if (!hold) s_oneFrame.Add(k);
                }
                s_pending.Clear();
            }
        }
        internal static IEnumerable<KeyCode> KeysDownThisFrame => s_down;
        internal static IEnumerable<KeyCode> KeysUpThisFrame => s_up;

        // ---- Unity API ----
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        /// <summary>The pointer rests at the screen centre, where the game keeps its locked cursor.</summary>
        public static Vector3 mousePosition { get; set; } = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        /// <summary>Settable by the host: the next frame's OnGUI gets a ScrollWheel event with it.</summary>
        public static Vector2 mouseScrollDelta { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Only stored: locking moves no pointer and leaves Input.mousePosition alone, unlike
        /// Unity.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable so the host can choose a size; in Unity Screen.width and height are read-only
        /// and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static readonly object s_lock = new object();
        /// <summary>Stand-in-only: raised for each log line (type, text), after it is written to stdout.</summary>
        public static event Action<LogType, string> LogWritten;

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            // Unity sends these to its own log and console; here the text (an exception's
            // ToString) goes to stdout, prefixed with the type except for plain logs.
            lock (s_lock) Console.Out.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
            LogWritten?.Invoke(type, text);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Settable and Null (no graphics device) by default; Unity's graphicsDeviceType is
        /// read-only and reports the device in use.
        /// </summary>
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = UnityEngine.Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21, Metal = 16 }
}
