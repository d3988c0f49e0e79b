// Stand-in for the Unity engine (Debug, Application, Input, Screen, SystemInfo, LayerMask, attributes): plain values; not the real engine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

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

    public static class Debug
    {
        public static void Log(object message) => Application.Emit(Convert.ToString(message), "", LogType.Log);
        public static void LogWarning(object message) => Application.Emit(Convert.ToString(message), "", LogType.Warning);
        public static void LogError(object message) => Application.Emit(Convert.ToString(message), "", LogType.Error);
        public static void LogException(Exception exception) => Application.Emit(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static readonly ConcurrentQueue<(string, string, LogType)> pendingLogs = new ConcurrentQueue<(string, string, LogType)>();

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        /// <summary>
        /// Unlike Unity, where these report the running player, isPlaying is always true here and
        /// version and unityVersion are fixed strings.
        /// </summary>
        public static bool isPlaying => true;
        public static string version => "0.1.0";
        public static string unityVersion => "2022.3.21f1";

        /// <summary>
        /// Unity hands the URL to the system's default handler, but this stub only writes it to the
        /// console.
        /// </summary>
        public static void OpenURL(string url)
        {
            Console.WriteLine("[Application.OpenURL] " + url);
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
        E = 101,
        F = 102,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    // Input reports the keys the host sets with SetKey; a key pressed in frame N reads "down" during frame N.
    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        public static void SetKey(KeyCode key, bool pressed)
        {
            lock (held)
            {
                if (pressed && held.Add(key)) downFrame[key] = Time.frameCount + 1;
                else if (!pressed) held.Remove(key);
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

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read-only and report the real screen. Here they can
        /// be set and start at 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class SystemInfo
    {
        public static string operatingSystem => Environment.OSVersion.VersionString;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        /// <summary>
        /// Unity reports the real graphics device, but this stub gives a fixed name and 0 for its
        /// memory.
        /// </summary>
        public static string graphicsDeviceName => "Stand-in Graphics Device";
        public static int graphicsMemorySize => 0;
        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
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

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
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

}
