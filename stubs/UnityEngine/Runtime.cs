// Stand-in for the Unity engine (not the engine): Time, Input, Application, Screen, Debug, Cursor, Gizmos.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>The stepped clock: EngineHost.Frame advances it by EngineHost.FrameTime (scaled by timeScale).</summary>
    public static class Time
    {
        internal static double timeD, unscaledTimeD, fixedTimeD;
        internal static float delta;
        internal static int frames;
        internal static bool inFixedStep;
        private static float scale = 1f;
        private static float fixedDelta = 0.02f;

        public static float time => (float)(inFixedStep ? fixedTimeD : timeD);
        public static float deltaTime => inFixedStep ? fixedDelta : delta;
        public static float unscaledTime => (float)unscaledTimeD;
        public static int frameCount => frames;

        public static float fixedDeltaTime
        {
            get => fixedDelta;
            set => fixedDelta = Math.Max(0.0001f, value);
        }

        public static float timeScale
        {
            get => scale;
            set => scale = Math.Max(0f, value);
        }

        internal static void ResetClock()
        {
            timeD = unscaledTimeD = fixedTimeD = 0;
            delta = 0f;
            frames = 0;
            inFixedStep = false;
            scale = 1f;
            fixedDelta = 0.02f;
        }
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>Keys and mouse set by the host (EngineHost.SetMousePosition/SetMouseButton/PressKey).
    /// "Down"/"up" flags are taken at the start of the next frame and cleared at its end.</summary>
    public static class Input
    {
        private static Vector3 mouse;
        private static readonly bool[] held = new bool[3];
        private static readonly bool[] down = new bool[3], up = new bool[3];
        private static readonly bool[] pendingDown = new bool[3], pendingUp = new bool[3];
        private static readonly bool[] pendingHeld = new bool[3];
        private static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>(), pendingKeys = new HashSet<KeyCode>();

        public static Vector3 mousePosition => mouse;
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => throw new ArgumentException("Index out of bounds (no touches on a desktop player).");

        public static bool GetMouseButton(int button) => Valid(button) && held[button];
        public static bool GetMouseButtonDown(int button) => Valid(button) && down[button];
        public static bool GetMouseButtonUp(int button) => Valid(button) && up[button];

        public static bool GetKeyDown(KeyCode key)
        {
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse2) return GetMouseButtonDown(key - KeyCode.Mouse0);
            return keysDown.Contains(key);
        }

        private static bool Valid(int b) => b >= 0 && b < 3;

        internal static void SetMouse(Vector3 screen) { mouse = screen; }

        internal static void SetButton(int button, bool isHeld)
        {
            if (!Valid(button) || pendingHeld[button] == isHeld) return;
            pendingHeld[button] = isHeld;
            if (isHeld) pendingDown[button] = true; else pendingUp[button] = true;
        }

        internal static void PressKey(KeyCode key) { pendingKeys.Add(key); }

        internal static void BeginFrame()
        {
            for (int i = 0; i < 3; i++)
            {
                down[i] = pendingDown[i]; up[i] = pendingUp[i]; held[i] = pendingHeld[i];
                pendingDown[i] = pendingUp[i] = false;
            }
            keysDown.Clear();
            keysDown.UnionWith(pendingKeys);
            pendingKeys.Clear();
        }

        internal static void EndFrame()
        {
            for (int i = 0; i < 3; i++) down[i] = up[i] = false;
            keysDown.Clear();
        }

        internal static void ResetInput()
        {
            mouse = Vector3.zero;
            for (int i = 0; i < 3; i++) held[i] = down[i] = up[i] = pendingDown[i] = pendingUp[i] = pendingHeld[i] = false;
            keysDown.Clear();
            pendingKeys.Clear();
        }
    }

    /// <summary>Unity's key codes (same numeric values).</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17,
    }

    public static class Application
    {
        internal static bool quitRequested;

        public static event Action quitting;

        /// <summary>$PERSISTENT_DATA_PATH when set, else ~/.local/share/MMO (the OS's local app-data folder); created on demand.</summary>
        public static string persistentDataPath
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(p))
                    p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                        Environment.SpecialFolderOption.Create), "MMO");
                Directory.CreateDirectory(p);
                return p;
            }
        }

        /// <summary>A desktop player for the OS we run on.</summary>
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;

        /// <summary>Sends OnApplicationQuit to the live behaviours, raises quitting, and tells the host to stop;
        /// the scene objects are torn down (OnDisable/OnDestroy) at the end of the frame.</summary>
        public static void Quit()
        {
            if (quitRequested) return;
            quitRequested = true;
            EngineHost.SendToAllLive("OnApplicationQuit");
            Action q = quitting;
            if (q != null)
            {
                foreach (Action a in q.GetInvocationList())
                {
                    try { a(); } catch (Exception e) { Debug.LogException(e); }
                }
            }
            EngineHost.OnQuitRequested();
        }

        internal static void ResetApp()
        {
            quitRequested = false;
            quitting = null;
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    /// <summary>Editor drawing: nothing is drawn.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    /// <summary>One line on standard output per call ("[warn] " / "[error] " prefixes).</summary>
    public static class Debug
    {
        public static void Log(object message) { Write("", message); }
        public static void Log(object message, Object context) { Write("", message); }
        public static void LogWarning(object message) { Write("[warn] ", message); }
        public static void LogWarning(object message, Object context) { Write("[warn] ", message); }
        public static void LogError(object message) { Write("[error] ", message); }
        public static void LogError(object message, Object context) { Write("[error] ", message); }

        public static void LogException(Exception exception)
        {
            Exception e = exception;
            while (e is System.Reflection.TargetInvocationException && e.InnerException != null) e = e.InnerException;
            string at = "";
            if (e.StackTrace != null)
            {
                string[] frames = e.StackTrace.Split('\n');
                if (frames.Length > 0) at = " " + frames[0].Trim();
            }
            Write("[error] ", e.GetType().Name + ": " + e.Message + at);
        }

        public static void LogException(Exception exception, Object context) { LogException(exception); }

        private static void Write(string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            text = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
            Console.Out.WriteLine(prefix + text);
        }
    }
}
