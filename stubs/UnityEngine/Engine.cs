// Stand-in for the Unity engine: plain code that lets the project's scripts run; not Unity.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>
    /// The host's side of the engine. Objects live in the scene of the thread that made them (one
    /// main thread per scene, so tests can run side by side); frames run on that thread.
    /// </summary>
    public static class Engine
    {
        [ThreadStatic]
        private static List<GameObject> s_Objects;

        [ThreadStatic]
        private static HashSet<Key> s_Keys;

        [ThreadStatic]
        private static long s_LastFrame;

        internal static List<GameObject> objects => s_Objects ??= new List<GameObject>();

        /// <summary>
        /// The key reads as pressed during the next frame only.
        /// </summary>
        public static void PressKey(Key key) => (s_Keys ??= new HashSet<Key>()).Add(key);

        internal static bool IsPressed(Key key) => s_Keys != null && s_Keys.Contains(key);

        /// <summary>
        /// Start for behaviours not yet started, then Update, coroutines and LateUpdate on every
        /// active, enabled behaviour.
        /// </summary>
        public static void RunFrame()
        {
            var now = Stopwatch.GetTimestamp();
            Time.s_DeltaTime = s_LastFrame == 0 ? 0f : (float)Stopwatch.GetElapsedTime(s_LastFrame, now).TotalSeconds;
            s_LastFrame = now;

            foreach (var behaviour in Live())
            {
                if (!behaviour.m_Started)
                {
                    behaviour.m_Started = true;
                    behaviour.Send("Start");
                }
            }

            foreach (var behaviour in Live())
            {
                if (behaviour.m_Started)
                {
                    behaviour.Send("Update");
                }
            }

            foreach (var behaviour in Live())
            {
                behaviour.StepCoroutines();
            }

            foreach (var behaviour in Live())
            {
                if (behaviour.m_Started)
                {
                    behaviour.Send("LateUpdate");
                }
            }

            s_Keys?.Clear();
        }

        /// <summary>
        /// Runs frames at the given rate until Application.Quit, then destroys every object.
        /// </summary>
        public static void Run(int frameRate)
        {
            var period = TimeSpan.FromSeconds(1.0 / frameRate);
            do
            {
                var start = Stopwatch.GetTimestamp();
                RunFrame();
                var rest = period - Stopwatch.GetElapsedTime(start);
                if (rest > TimeSpan.Zero)
                {
                    Thread.Sleep(rest);
                }
            }
            while (!Application.s_Quit);

            DestroyAll();
        }

        /// <summary>
        /// What quitting does: destroys every object of this thread's scene and resets the frame clock.
        /// </summary>
        public static void DestroyAll()
        {
            foreach (var gameObject in objects.ToArray())
            {
                if (gameObject.transform.parent == null)
                {
                    gameObject.Kill();
                }
            }

            Application.s_Quit = false;
            s_LastFrame = 0;
            s_Keys?.Clear();
        }

        private static IEnumerable<MonoBehaviour> Live()
        {
            var behaviours = new List<MonoBehaviour>();
            foreach (var gameObject in objects)
            {
                foreach (var component in gameObject.m_Components)
                {
                    if (component is MonoBehaviour behaviour)
                    {
                        behaviours.Add(behaviour);
                    }
                }
            }

            foreach (var behaviour in behaviours)
            {
                if (behaviour.m_Live)
                {
                    yield return behaviour;
                }
            }
        }
    }

    public static class Application
    {
        [ThreadStatic]
        internal static bool s_Quit;

        /// <summary>
        /// Ends Engine.Run after the current frame.
        /// </summary>
        public static void Quit() => s_Quit = true;
    }

    public static class Time
    {
        [ThreadStatic]
        internal static float s_DeltaTime;

        /// <summary>
        /// Real seconds between the starts of the previous and the current frame.
        /// </summary>
        public static float deltaTime => s_DeltaTime;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Enum.TryParse(key.ToString(), out Key pressed) && Engine.IsPressed(pressed);
    }

    public enum KeyCode
    {
        None,
        H
    }

    public struct DisplayInfo
    {
        public int width;
        public int height;
    }

    /// <summary>
    /// One display of a fixed size.
    /// </summary>
    public static class Screen
    {
        private static readonly DisplayInfo s_Display = new DisplayInfo { width = 1920, height = 1080 };

        [ThreadStatic]
        private static bool s_FullScreen;

        public static bool fullScreen
        {
            get => s_FullScreen;
            set => s_FullScreen = value;
        }

        public static DisplayInfo mainWindowDisplayInfo => s_Display;

        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.Add(s_Display);
        }

        /// <summary>
        /// There is no window to size; only the full-screen state is kept.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) => s_FullScreen = fullscreen;
    }

    public class WaitForSecondsRealtime
    {
        private readonly long m_Until;

        public WaitForSecondsRealtime(float time)
        {
            m_Until = Stopwatch.GetTimestamp() + (long)(time * Stopwatch.Frequency);
        }

        internal bool keepWaiting => Stopwatch.GetTimestamp() < m_Until;
    }

    /// <summary>
    /// Kept in memory for the life of the process.
    /// </summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, string> s_Values = new Dictionary<string, string>();

        public static bool HasKey(string key)
        {
            lock (s_Values)
            {
                return s_Values.ContainsKey(key);
            }
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (s_Values)
            {
                return s_Values.TryGetValue(key, out var value) ? value : defaultValue;
            }
        }

        public static void SetString(string key, string value)
        {
            lock (s_Values)
            {
                s_Values[key] = value;
            }
        }
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), s_Options);

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, s_Options);
    }

    public static class Debug
    {
        public static void Log(object message, Object context = null) => Console.Out.WriteLine(message);

        public static void LogError(object message, Object context = null) => Console.Error.WriteLine(message);

        public static void LogException(Exception exception, Object context = null) => Console.Error.WriteLine(exception);

        /// <summary>
        /// There is no scene view to draw in.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color)
        {
        }
    }
}
