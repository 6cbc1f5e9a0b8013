// Stands in for Unity's UnityEngine, which cannot run here: only the members that src/ and the
// example call, behaving the way those scripts rely on. The host (example/) builds the objects,
// reports keys to Input and calls FrameLoop.RunFrame once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        internal bool destroyed;

        public string name { get; set; }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroys at once, running OnDisable and OnDestroy during the call, whereas Unity defers
        /// the destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) {
            if (obj is GameObject gameObject) {
                foreach (var component in gameObject.components.ToList()) {
                    Destroy(component);
                }
                FrameLoop.gameObjects.Remove(gameObject);
            }

            if (obj is Behaviour behaviour && behaviour.awake) {
                if (behaviour.isActiveAndEnabled) {
                    behaviour.Send("OnDisable");
                }
                behaviour.Send("OnDestroy");
            }

            (obj as Component)?.gameObject.components.Remove((Component)obj);
            obj.destroyed = true;
        }

        // One scene only: there is no scene load to survive.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();

        public bool activeSelf { get; private set; } = true;

        public GameObject(string name) {
            this.name = name;
            FrameLoop.gameObjects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new() {
            var component = new T { gameObject = this };
            components.Add(component);
            if (activeSelf && component is Behaviour behaviour) {
                behaviour.Awaken();
            }
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value) {
            if (activeSelf == value) {
                return;
            }

            activeSelf = value;
            foreach (var behaviour in components.OfType<Behaviour>().ToList()) {
                if (!behaviour.awake) {
                    behaviour.Awaken();
                } else if (behaviour.enabled) {
                    behaviour.Send(value ? "OnEnable" : "OnDisable");
                }
            }
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component {
        bool _enabled = true;
        internal bool awake;
        internal bool started;

        internal bool isActiveAndEnabled => _enabled && gameObject.activeSelf && !destroyed;

        public bool enabled {
            get => _enabled;
            set {
                if (_enabled == value) {
                    return;
                }

                _enabled = value;
                if (awake && gameObject.activeSelf) {
                    Send(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        internal void Awaken() {
            awake = true;
            Send("Awake");
            if (_enabled) {
                Send("OnEnable");
            }
        }

        // Unity's messages are found by name, public or not.
        internal void Send(string message) {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Behaviour {
        // Runs the routine to its first yield; it resumes at the end of each frame after that.
        public void StartCoroutine(IEnumerator routine) {
            // Returns nothing and ignores what the routine yields: it always resumes at the end of
            // the next frame, whereas Unity returns a Coroutine, resumes after a yielded null in
            // the next Update, and waits for any other yield instruction.
            if (routine.MoveNext()) {
                FrameLoop.endOfFrame.Add((this, routine));
            }
        }
    }

    public class WaitForEndOfFrame { }

    /// <summary>
    /// The frame loop that the host calls once a frame, timing its phases under Unity's marker names.
    /// </summary>
    public static class FrameLoop {
        public static readonly string[] markers = {
            "FixedUpdate.ScriptRunBehaviourFixedUpdate",
            "Update.ScriptRunBehaviourUpdate",
            "PreLateUpdate.ScriptRunBehaviourLateUpdate",
        };

        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static List<(MonoBehaviour, IEnumerator)> endOfFrame = new List<(MonoBehaviour, IEnumerator)>();
        internal static readonly Dictionary<string, long> lastFrameNanoseconds = new Dictionary<string, long>();
        internal static readonly Stopwatch clock = Stopwatch.StartNew();
        static double _lastFrameStart;

        public static void RunFrame() {
            double now = clock.Elapsed.TotalSeconds;
            Time.unscaledDeltaTime = (float)(now - _lastFrameStart);
            _lastFrameStart = now;
            Input.NextFrame();

            foreach (var behaviour in Running().Where(b => !b.started)) {
                behaviour.started = true;
                behaviour.Send("Start");
            }

            // FixedUpdate runs exactly once per frame here, whereas Unity runs it zero or more
            // times per frame at a fixed time step.
            RunPhase(markers[0], "FixedUpdate");
            RunPhase(markers[1], "Update");
            RunPhase(markers[2], "LateUpdate");

            var waiting = endOfFrame;
            endOfFrame = new List<(MonoBehaviour, IEnumerator)>();
            foreach (var (owner, routine) in waiting) {
                // A routine stops with its object's deactivation or destruction.
                if (owner != null && owner.gameObject.activeSelf && routine.MoveNext()) {
                    endOfFrame.Add((owner, routine));
                }
            }
        }

        static void RunPhase(string marker, string message) {
            long start = Stopwatch.GetTimestamp();
            foreach (var behaviour in Running()) {
                if (behaviour.isActiveAndEnabled) {
                    behaviour.Send(message);
                }
            }
            lastFrameNanoseconds[marker] = Stopwatch.GetElapsedTime(start).Ticks * 100;
        }

        static List<Behaviour> Running() => gameObjects.Where(o => o.activeSelf).SelectMany(o => o.components).OfType<Behaviour>().Where(b => b.enabled).ToList();
    }

    public static class Time {
        public static float realtimeSinceStartup => (float)FrameLoop.clock.Elapsed.TotalSeconds;

        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode {
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        BackQuote = 96,
        W = 119,
        UpArrow = 273,
        DownArrow = 274,
    }

    public static class Input {
        static HashSet<KeyCode> _reported = new HashSet<KeyCode>();
        static HashSet<KeyCode> _down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        /// <summary>
        /// Called by the host when a key goes down; GetKeyDown reports it during the next frame.
        /// </summary>
        public static void ReportKeyDown(KeyCode key) => _reported.Add(key);

        internal static void NextFrame() {
            (_down, _reported) = (_reported, _down);
            _reported.Clear();
        }
    }

    public enum LogType {
        Error,
        Assert,
        Warning,
        Log,
        Exception,
    }

    public static class Application {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// The game's data folder, set by the host.
        /// </summary>
        public static string dataPath { get; set; } = ".";

        internal static void Log(string message, string stackTrace, LogType type) => logMessageReceived?.Invoke(message, stackTrace, type);
    }

    public static class Debug {
        public static void Log(object message) => Send(message, LogType.Log);

        public static void LogWarning(object message) => Send(message, LogType.Warning);

        public static void LogWarningFormat(string format, params object[] args) => Send(string.Format(format, args), LogType.Warning);

        public static void LogError(object message) => Send(message, LogType.Error);

        public static void LogException(Exception exception) => Application.Log(exception.GetType().Name + ": " + exception.Message, exception.StackTrace, LogType.Exception);

        static void Send(object message, LogType type) => Application.Log(message?.ToString() ?? "Null", new StackTrace(2, true).ToString(), type);
    }

    public static class Mathf {
        public static int Min(int a, int b) => Math.Min(a, b);

        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public class Font : Object {
        static readonly string[] FontFolders = {
            "/usr/share/fonts",
            "/usr/local/share/fonts",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts"),
        };

        public Font(string name) {
            this.name = name;
        }

        public static string[] GetPathsToOSFonts() => FontFolders
            .Where(Directory.Exists)
            .SelectMany(folder => Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            .Where(path => path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class SpaceAttribute : Attribute { }
}
