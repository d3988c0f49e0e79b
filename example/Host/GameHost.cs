// The host example: plays BepInEx (folders, chainloader) and the player (typed lines) around the
// game stand-in, and runs its frames on one thread, the main thread. Tests boot through it too.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using RepoTwitchIntegration;
using UnityEngine;

namespace Host
{
    public sealed class GameHost
    {
        private readonly ConcurrentQueue<Action> work = new ConcurrentQueue<Action>();
        private readonly ManualResetEventSlim booted = new ManualResetEventSlim();
        private readonly Thread frameThread;
        private volatile bool stopping;
        private Exception bootError;

        public string Root { get; }

        private GameHost(string root)
        {
            Root = Path.GetFullPath(root);
            frameThread = new Thread(RunFrames) { Name = "Main thread", IsBackground = true };
        }

        /// <summary>Sets the BepInEx folders under root, loads the plug-in, opens the main menu and runs frames.</summary>
        public static GameHost Start(string root)
        {
            GameHost host = new GameHost(root);
            host.frameThread.Start();
            host.booted.Wait();
            if (host.bootError != null) throw new InvalidOperationException("Boot failed.", host.bootError);
            return host;
        }

        private void Boot()
        {
            Directory.CreateDirectory(Root);
            Paths.SetRoot(Root);
            // The chainloader's part: the plug-in is listed with its metadata, then added to the manager object.
            BepInPlugin metadata = typeof(Plugin).GetCustomAttribute<BepInPlugin>();
            foreach (BepInDependency dependency in typeof(Plugin).GetCustomAttributes<BepInDependency>())
            {
                Console.WriteLine("[Host] " + metadata.Name + " depends on " + dependency.DependencyGUID + " (" + dependency.Flags + ")");
            }
            PluginInfo info = new PluginInfo { Metadata = metadata };
            Chainloader.PluginInfos[metadata.GUID] = info;
            // The soft dependency TwitchChatAPI is loaded first when its DLL is in the plug-in folder.
            string chatApi = Path.Combine(Paths.PluginPath, "TwitchChatAPI.dll");
            if (File.Exists(chatApi))
            {
                Assembly assembly = Assembly.LoadFrom(chatApi);
                Chainloader.PluginInfos["TwitchChatAPI"] = new PluginInfo { Metadata = new BepInPlugin("TwitchChatAPI", assembly.GetName().Name, assembly.GetName().Version?.ToString()) };
                Console.WriteLine("[Host] Loaded " + chatApi);
            }
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            info.Instance = manager.AddComponent<Plugin>();
            GameStandIn.Start();
        }

        private void RunFrames()
        {
            try
            {
                Boot();
            }
            catch (Exception e)
            {
                bootError = e;
                booted.Set();
                return;
            }
            booted.Set();
            Stopwatch clock = Stopwatch.StartNew();
            const double frame = 1.0 / 60.0;
            double next = 0;
            while (!stopping)
            {
                while (work.TryDequeue(out Action action))
                {
                    try { action(); }
                    catch (Exception e) { Console.WriteLine("[Host] " + e); }
                }
                EngineLoop.RunFrame((float)frame);
                next += frame;
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                else if (wait < -1) next = clock.Elapsed.TotalSeconds;
            }
            EngineLoop.Shutdown();
        }

        /// <summary>What the player does: `click &lt;label&gt;` presses that button; any other line goes to the console.</summary>
        public void Send(string line)
        {
            line = (line ?? string.Empty).Trim();
            if (line.Length == 0) return;
            work.Enqueue(() =>
            {
                if (line.StartsWith("click ", StringComparison.OrdinalIgnoreCase))
                {
                    string label = line.Substring(6).Trim();
                    if (!GameStandIn.Click(label)) Console.WriteLine("[Host] No visible button labelled '" + label + "'.");
                }
                else
                {
                    GameStandIn.Type(line);
                }
            });
        }

        /// <summary>Runs f on the main thread between frames and waits for its result.</summary>
        public T OnMain<T>(Func<T> f)
        {
            if (Thread.CurrentThread == frameThread) return f();
            T result = default;
            Exception error = null;
            using ManualResetEventSlim done = new ManualResetEventSlim();
            work.Enqueue(() =>
            {
                try { result = f(); }
                catch (Exception e) { error = e; }
                done.Set();
            });
            done.Wait();
            if (error != null) throw new InvalidOperationException("Main-thread call failed.", error);
            return result;
        }

        /// <summary>Quits the game: the last frame ends, then OnApplicationQuit runs.</summary>
        public void Stop()
        {
            // Queued behind the lines already sent, so they still run before the game quits.
            work.Enqueue(() => stopping = true);
            frameThread.Join();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            GameHost host = GameHost.Start(args.Length > 0 ? args[0] : "run");
            Console.WriteLine("[Host] Game running. BepInEx root: " + host.Root + ". Type `click <label>` or a console command; end input to quit.");
            string line;
            while ((line = Console.ReadLine()) != null && !line.Trim().Equals("quit", StringComparison.OrdinalIgnoreCase))
            {
                host.Send(line);
            }
            host.Stop();
        }
    }
}
