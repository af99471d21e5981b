// Stand-in for Unity's player loop, Time, Input, Application and Mathf. Engine is the stand-in's
// own driver that the host calls: it sends the MonoBehaviour messages (Awake, OnEnable, Update,
// LateUpdate), steps frames of 1/60 s of game time, and holds the keys of the frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Numbered from 0 in this order, so the values differ from Unity's KeyCode numbers, where
    /// Backspace is 8.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();

        // One frame: the keys held in it, Update, then LateUpdate, on every live behaviour.
        public static void Step(params KeyCode[] held)
        {
            // No Start or FixedUpdate message is ever sent here, unlike Unity's player loop.
            Input.Begin(held);
            Time.frameCount++;
            // Advances by a fixed 1/60 s per Step whatever the wall clock does, unlike Unity's
            // real time.
            Time.realtimeSinceStartup += FrameSeconds;
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (GameObject go in GameObject.All.ToArray())
                    foreach (Component c in go.Components.ToArray())
                        if (c is Behaviour b && b.isActiveAndEnabled) Send(b, message);
        }

        public static void Run(float seconds, params KeyCode[] held)
        {
            for (int i = 0; i < Math.Round(seconds / FrameSeconds); i++) Step(held);
        }

        public static void Quit()
        {
            Application.Quit();
        }

        internal static void Added(Component c)
        {
            if (!c.gameObject.activeInHierarchy) return;
            Send(c, "Awake");
            if (c is Behaviour b && b.enabled) Send(c, "OnEnable");
        }

        // The enabled behaviours below an object that has just become active.
        internal static void Enabled(GameObject go)
        {
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(false))
                if (b.enabled) Send(b, "OnEnable");
        }

        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            string key = type.AssemblyQualifiedName + ":" + message;
            if (!Messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(type.Name + "." + message + ": " + e.InnerException); }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Input
    {
        private static HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _before = new HashSet<KeyCode>();

        internal static void Begin(KeyCode[] held)
        {
            _before = _held;
            _held = new HashSet<KeyCode>(held);
        }

        public static bool GetKey(KeyCode key) { return _held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return _held.Contains(key) && !_before.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return !_held.Contains(key) && _before.Contains(key); }
    }

    public static class Application
    {
        public static string unityVersion { get { return "2022.3 (stand-in)"; } }
        public static event Action quitting;

        /// <summary>
        /// Only raises quitting; Unity's Application.Quit also ends the player.
        /// </summary>
        public static void Quit() { quitting?.Invoke(); }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
    }
}
