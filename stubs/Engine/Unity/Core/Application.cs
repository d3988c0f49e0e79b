// Stand-in for the Unity engine (Debug, Application, Input, Screen, SystemInfo, LayerMask, attributes): plain values; not the real engine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public enum RuntimePlatform
    {
        WindowsPlayer = 2,
        LinuxPlayer = 13
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Emit(Convert.ToString(message), "", LogType.Log);
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Application.Emit(Convert.ToString(message), "", LogType.Warning);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Application.Emit(Convert.ToString(message), "", LogType.Error);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Application.Emit(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
        {
        }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
        {
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static readonly ConcurrentQueue<(string, string, LogType)> pendingLogs = new ConcurrentQueue<(string, string, LogType)>();

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode => false;
        public static string version => "0.1.0";
        public static string unityVersion => "2022.3.21f1";
        public static string productName => "REPO";
        public static string companyName => "semiwork";
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static string dataPath => Path.Combine(Environment.CurrentDirectory, "REPO_Data");
        public static string persistentDataPath => Path.Combine(Environment.CurrentDirectory, "PersistentData");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.GetTempPath();

        public static void OpenURL(string url)
        {
            Console.WriteLine("[Application.OpenURL] " + url);
        }

        public static void Quit()
        {
            EngineLoop.Shutdown();
        }

        internal static void Emit(string message, string stackTrace, LogType type)
        {
            string prefix = type == LogType.Log ? "" : "[" + type + "] ";
            if (type == LogType.Log) Console.WriteLine(message);
            else Console.Error.WriteLine(prefix + message);
            try
            {
                logMessageReceivedThreaded?.Invoke(message, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("logMessageReceivedThreaded handler failed: " + e.Message);
            }
            if (EngineLoop.IsMainThread) RaiseLog(message, stackTrace, type);
            else pendingLogs.Enqueue((message, stackTrace, type));
        }

        private static void RaiseLog(string message, string stackTrace, LogType type)
        {
            try
            {
                logMessageReceived?.Invoke(message, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("logMessageReceived handler failed: " + e.Message);
            }
        }

        internal static void FlushLogs()
        {
            while (pendingLogs.TryDequeue(out (string, string, LogType) entry)) RaiseLog(entry.Item1, entry.Item2, entry.Item3);
        }

        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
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
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F1 = 282,
        LeftShift = 304,
        LeftControl = 306,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    // Input reports the keys the host sets with SetKey; a key pressed in frame N reads "down" during frame N.
    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<KeyCode, int> upFrame = new Dictionary<KeyCode, int>();
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static Vector3 mousePosition { get; set; }
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown
        {
            get
            {
                lock (held)
                {
                    foreach (KeyValuePair<KeyCode, int> pair in downFrame)
                    {
                        if (pair.Value == Time.frameCount) return true;
                    }
                }
                return false;
            }
        }

        public static void SetKey(KeyCode key, bool pressed)
        {
            lock (held)
            {
                if (pressed && held.Add(key)) downFrame[key] = Time.frameCount + 1;
                else if (!pressed && held.Remove(key)) upFrame[key] = Time.frameCount + 1;
            }
        }

        public static void SetAxis(string axisName, float value)
        {
            lock (held)
            {
                axes[axisName] = value;
            }
        }

        public static bool GetKey(KeyCode key)
        {
            lock (held)
            {
                return held.Contains(key);
            }
        }

        public static bool GetKeyDown(KeyCode key)
        {
            lock (held)
            {
                return downFrame.TryGetValue(key, out int f) && f == Time.frameCount;
            }
        }

        public static bool GetKeyUp(KeyCode key)
        {
            lock (held)
            {
                return upFrame.TryGetValue(key, out int f) && f == Time.frameCount;
            }
        }

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        public static float GetAxis(string axisName)
        {
            lock (held)
            {
                return axes.TryGetValue(axisName, out float v) ? v : 0f;
            }
        }

        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
    }

    public static class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.VersionString;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static string graphicsDeviceName => "Stand-in Graphics Device";
        public static int graphicsMemorySize => 0;
        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static string deviceName => Environment.MachineName;
    }

    public struct LayerMask
    {
        private static readonly string[] names = new string[32];

        static LayerMask()
        {
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[8] = "Triggers";
            names[9] = "PhysGrabObject";
        }

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";

        public static int NameToLayer(string layerName)
        {
            int i = Array.IndexOf(names, layerName);
            return i;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public class UnityException : Exception
    {
        public UnityException()
        {
        }

        public UnityException(string message)
            : base(message)
        {
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException()
        {
        }

        public MissingReferenceException(string message)
            : base(message)
        {
        }
    }

    public class MissingComponentException : Exception
    {
        public MissingComponentException(string message)
            : base(message)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public readonly string header;

        public HeaderAttribute(string header)
        {
            this.header = header;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public readonly string tooltip;

        public TooltipAttribute(string tooltip)
        {
            this.tooltip = tooltip;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        public readonly float min;
        public readonly float max;

        public RangeAttribute(float min, float max)
        {
            this.min = min;
            this.max = max;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SpaceAttribute : Attribute
    {
        public SpaceAttribute()
        {
        }

        public SpaceAttribute(float height)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TextAreaAttribute : Attribute
    {
        public TextAreaAttribute()
        {
        }

        public TextAreaAttribute(int minLines, int maxLines)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
            m_Type2 = requiredComponent3;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}
