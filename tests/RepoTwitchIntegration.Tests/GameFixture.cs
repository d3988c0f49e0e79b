using System.Net;
using System.Net.Sockets;
using System.Text;
using Host;

namespace RepoTwitchIntegration.Tests;

/// <summary>
/// One boot of the plug-in for the whole test run, exactly as the host example boots it, with the
/// web port moved to a free one and the debug test commands enabled in the .cfg before start.
/// </summary>
public sealed class GameFixture : IDisposable
{
    private readonly RecordingWriter output;

    public GameHost Host { get; }
    public int Port { get; }
    public string TwitchUrl { get; }
    public HttpClient Http { get; } = new HttpClient();

    public GameFixture()
    {
        string root = Path.Combine(Path.GetTempPath(), "rti-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "config"));
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        File.WriteAllText(Path.Combine(root, "config", "dalvino.repo.twitchintegration.cfg"),
            "[Global Options]\nDebug Test Commands Enabled = true\n\n[Web Request Config]\nWeb Request Port = " + Port + "\n\n" +
            "[Twitch Raid Triggers]\n## An older setting, removed at start.\n# Setting type: Int32\nRugrat Every X Raiders = 5\n\n");
        // The Twitch stand-in, in-process on a free port, and TwitchChatAPI in the plug-in folder (read once at start).
        probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int twitchPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        new Thread(() => TwitchServer.Program.Main(new[] { "--port", twitchPort.ToString() })) { IsBackground = true }.Start();
        TwitchUrl = "http://127.0.0.1:" + twitchPort;
        Environment.SetEnvironmentVariable("RTI_TWITCH_BASE_URL", TwitchUrl);
        Directory.CreateDirectory(Path.Combine(root, "plugins"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "TwitchChatAPI.dll"), Path.Combine(root, "plugins", "TwitchChatAPI.dll"));
        WaitFor(() => { try { using TcpClient c = new TcpClient("127.0.0.1", twitchPort); return true; } catch (SocketException) { return false; } });
        output = new RecordingWriter(Console.Out);
        Console.SetOut(output);
        Host = GameHost.Start(root);
    }

    /// <summary>Everything written to the console (the log and the game's console replies) since start.</summary>
    public string Output => output.Text;

    public string Cfg => File.ReadAllText(Path.Combine(Host.Root, "config", "dalvino.repo.twitchintegration.cfg"));

    public bool WaitFor(Func<bool> condition, double seconds = 10)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (condition()) return true;
            Thread.Sleep(50);
        }
        return condition();
    }

    /// <summary>Types a line as the player does and waits until the console shows the text expected.</summary>
    public bool Type(string line, string expected, double seconds = 10)
    {
        int mark = output.Length;
        Host.Send(line);
        return WaitFor(() => output.Since(mark).Contains(expected), seconds);
    }

    public bool WaitForOutput(string expected, int mark, double seconds = 10) => WaitFor(() => output.Since(mark).Contains(expected), seconds);

    public int Mark => output.Length;

    public string Since(int mark) => output.Since(mark);

    public T Main<T>(Func<T> f) => Host.OnMain(f);

    public (int Status, string Body) Get(string pathAndQuery)
    {
        HttpResponseMessage response = Http.GetAsync("http://127.0.0.1:" + Port + pathAndQuery).GetAwaiter().GetResult();
        return ((int)response.StatusCode, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    /// <summary>Into a fresh singleplayer level, through the game's console.</summary>
    public void EnterLevel()
    {
        LevelGenerator old = Main(() => LevelGenerator.Instance);
        Host.Send("play");
        // The old level stays for a frame after the change, as a scene load keeps it.
        Assert.True(WaitFor(() => Main(() => SemiFunc.RunIsLevel() && LevelGenerator.Instance != null && LevelGenerator.Instance != old && LevelGenerator.Instance.Generated)), "level not generated");
        Thread.Sleep(500); // the plug-in refreshes its player list every 0.25 s
    }

    public void Dispose()
    {
        Host.Stop();
        Http.Dispose();
    }

    private sealed class RecordingWriter : TextWriter
    {
        private readonly TextWriter inner;
        private readonly StringBuilder text = new StringBuilder();

        public RecordingWriter(TextWriter inner) { this.inner = inner; }
        public override Encoding Encoding => Encoding.UTF8;
        public int Length { get { lock (text) return text.Length; } }
        public string Text { get { lock (text) return text.ToString(); } }
        public string Since(int mark) { lock (text) return text.ToString(mark, text.Length - mark); }
        public override void Write(char value) { lock (text) text.Append(value); }
        public override void Write(string value) { lock (text) text.Append(value); }
        public override void WriteLine(string value) { lock (text) text.Append(value).Append('\n'); }
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
}
