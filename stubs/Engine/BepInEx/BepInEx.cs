// Stand-in for BepInEx (plug-in base class, attributes, paths, chainloader, logging): plain; not the real BepInEx.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // As the chainloader does: log source and config file come from the class's [BepInPlugin].
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        static Paths()
        {
            // The root comes from the current working directory, whereas BepInEx derives its
            // folders from the game's install location.
            SetRoot(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"));
        }

        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        // Called by the host, which plays BepInEx's part in choosing the folders.
        public static void SetRoot(string root)
        {
            BepInExRootPath = root;
            ConfigPath = Path.Combine(root, "config");
            PluginPath = Path.Combine(root, "plugins");
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Starts empty and nothing here fills it, while the BepInEx chainloader adds an entry for
        /// each loaded plug-in.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private static readonly object FileLock = new object();
        private static string startedLogPath;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        /// <summary>
        /// Writes straight to the console and a file, where BepInEx instead raises a log event for
        /// its registered listeners.
        /// </summary>
        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            lock (FileLock)
            {
                Console.WriteLine(line);
                string root = Paths.BepInExRootPath;
                if (string.IsNullOrEmpty(root))
                {
                    return;
                }

                try
                {
                    Directory.CreateDirectory(root);
                    string path = Path.Combine(root, "LogOutput.log");
                    // Like BepInEx, each session starts a fresh LogOutput.log.
                    if (startedLogPath != path)
                    {
                        startedLogPath = path;
                        File.WriteAllText(path, "");
                    }

                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
