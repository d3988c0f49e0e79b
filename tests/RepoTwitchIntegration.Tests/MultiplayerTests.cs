/*
 * Runs the host example as separate dotnet processes and joins two of them, a host and a guest, in
 * one local room, driving each through redirected standard input and output and through its own
 * web port. GameProcess collects stdout and stderr into one buffer; a test takes a Mark (the
 * buffer length) and waits only for text written after it, so older matches are never counted.
 * RoomFixture builds the room by a fixed sequence of console clicks and waits until both report
 * level warmup. The tests check that a guest redeem is forwarded to and run on the host, that a
 * host setting refuses guest redeems, and that the host leaving ends the guest's room.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RepoTwitchIntegration.Tests;

/// <summary>One host example process (Host.dll, as the README starts it), with its own BepInEx root and web port.</summary>
public sealed class GameProcess : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new StringBuilder();

    /// <summary>
    /// A port the OS handed out and released just before, written into this process's .cfg.
    /// </summary>
    public int WebPort { get; } = FreePort();
    public string Cfg { get; }

    public GameProcess(string playerName, int roomPort, string cfg = "")
    {
        string root = Path.Combine(Path.GetTempPath(), "rti-room-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "config"));
        Cfg = Path.Combine(root, "config", "dalvino.repo.twitchintegration.cfg");
        // Debug commands and the web port come first; the caller's extra sections are appended
        // after, so that text should begin with a newline.
        File.WriteAllText(Cfg, "[Global Options]\nDebug Test Commands Enabled = true\n\n[Web Request Config]\nWeb Request Port = " + WebPort + "\n" + cfg);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        start.ArgumentList.Add(root);
        // Both processes of a room get the same room port; the player name tells the two apart in
        // logs and target lists.
        start.Environment["PHOTON_ROOM_PORT"] = roomPort.ToString();
        start.Environment["GAME_PLAYER_NAME"] = playerName;
        // The test process sets this variable for the in-process fixture, and child processes
        // inherit the environment unless it is removed.
        start.Environment.Remove("RTI_TWITCH_BASE_URL");
        process = Process.Start(start)!;
        // Both handlers run off the test thread, so every append takes the same lock as Mark and
        // Since; a null line at end of stream adds just a newline.
        process.OutputDataReceived += (_, e) => { lock (output) output.Append(e.Data).Append('\n'); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.Append(e.Data).Append('\n'); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Mark 0 searches all output since launch; startup gets 60 s.
        Assert.True(WaitFor("Game running", 0, 60), "the game did not start");
    }

    public int Mark { get { lock (output) return output.Length; } }

    public string Since(int mark) { lock (output) return output.ToString(mark, output.Length - mark); }

    /// <summary>
    /// Checks the text every 50 ms and returns false once the deadline passes without a match.
    /// </summary>
    public bool WaitFor(string expected, int mark, double seconds = 15)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!Since(mark).Contains(expected))
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    public void Send(string line) => process.StandardInput.WriteLine(line);

    /// <summary>Types a line and waits for the text expected in the output (of this or the watched process) since.</summary>
    public bool Type(string line, string expected, GameProcess watched = null)
    {
        // The mark is taken on the watched process before sending, so only output that follows the
        // typed line can match.
        int mark = (watched ?? this).Mark;
        Send(line);
        return (watched ?? this).WaitFor(expected, mark);
    }

    public int Get(string pathAndQuery)
    {
        using var http = new HttpClient();
        // Only the status code is returned; each call uses a fresh client.
        return (int)http.GetAsync("http://127.0.0.1:" + WebPort + pathAndQuery).GetAwaiter().GetResult().StatusCode;
    }

    /// <summary>Ends its input (the player quits) and waits for the process to end.</summary>
    public void Quit()
    {
        // Closing standard input is the quit signal; waits up to 20 s for the exit.
        process.StandardInput.Close();
        process.WaitForExit(20000);
    }

    public void Dispose()
    {
        // Quits only if still running, then kills it if it has not exited by then.
        if (!process.HasExited) Quit();
        if (!process.HasExited) process.Kill();
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>Two processes in one room as the README walks through: the host hosts, the guest joins, the host starts.</summary>
public sealed class RoomFixture : IDisposable
{
    public GameProcess Host { get; }
    public GameProcess Guest { get; }

    public RoomFixture() : this("")
    {
    }

    internal RoomFixture(string cfg)
    {
        // Both processes use this room port to meet.
        int roomPort = GameProcess.FreePort();
        Host = new GameProcess("Hana", roomPort, cfg);
        Guest = new GameProcess("Gabe", roomPort, cfg);
        Host.Send("click Host Game"); // the plug-in's launch confirmation first
        // Opening the room is confirmed in the host's own output.
        Assert.True(Host.Type("click CONTINUE", "Photon: room open"), "no room");
        Guest.Send("click Play Random");
        // Joining is confirmed when the guest sees the host move the game to the lobby.
        Assert.True(Guest.Type("click CONTINUE", "The host moves the game to Lobby Menu"), "the guest did not join");
        // The move into the level is watched in the guest's output, proving the guest followed.
        Assert.True(Host.Type("click Start Game", "The host moves the game to Manor", Guest), "the guest did not follow into the level");
        // Mark 0 so a warmup logged before this point still counts.
        Assert.True(Guest.WaitFor("RTI event asset warmup completed", 0) && Host.WaitFor("RTI event asset warmup completed", 0), "no level start");
    }

    public void Dispose()
    {
        // The guest is stopped before the host.
        Guest.Dispose();
        Host.Dispose();
    }
}

// In the game collection so that the child processes do not crowd the in-process tests' timings.
[Collection("game")]
public sealed class MultiplayerTests(RoomFixture room) : IClassFixture<RoomFixture>
{
    [Fact]
    public void GuestRedeemRunsOnTheHostAndIsShownToBoth()
    {
        int host = room.Host.Mark, guest = room.Guest.Mark;
        Assert.Equal(202, room.Guest.Get("/redeem?effect=frog&user=Gus"));
        Assert.True(room.Guest.WaitFor("RTI trigger request forwarded to host", guest), "not forwarded");
        // The host must name the guest as origin and run the frog event.
        Assert.True(room.Host.WaitFor("Origin Player: Gabe", host) && room.Host.WaitFor("Frog Party, asset: Valuable Manor Frog", host), "not run on the host");
        // The viewer name travels with the forwarded request.
        Assert.True(room.Host.WaitFor("user: Gus", host), "the host ran it for someone else");
        Assert.True(room.Guest.WaitFor("Sync Type: triggerResult", guest), "the guest got no trigger message");

        host = room.Host.Mark;
        // Turning the mode off is a text replace on the host's .cfg, and only the host's file is
        // edited.
        File.WriteAllText(room.Host.Cfg, File.ReadAllText(room.Host.Cfg).Replace("Multiple Streamer Mode = true", "Multiple Streamer Mode = false"));
        Thread.Sleep(2500); // the plug-in picks the change up while running
        try
        {
            Assert.Equal(202, room.Guest.Get("/redeem?effect=frog&user=Gus"));
            // With the mode off the guest still gets 202; the refusal shows only in the host's
            // log.
            Assert.True(room.Host.WaitFor("RTI network trigger request rejected because Multiple Streamer Mode is disabled.", host), "not refused");
        }
        finally
        {
            // Restored in finally so the shared room fixture keeps the mode on for the other
            // tests.
            File.WriteAllText(room.Host.Cfg, File.ReadAllText(room.Host.Cfg).Replace("Multiple Streamer Mode = false", "Multiple Streamer Mode = true"));
        }
    }

    [Fact]
    public void NetworkCommandsReachTheOtherPlayer()
    {
        // The ping typed on the guest is looked for in the host's output.
        Assert.True(room.Guest.Type("rti-net-ping-host hello from Gabe", "Message: hello from Gabe", room.Host), "the host got no ping");
        int guest = room.Guest.Mark;
        Assert.True(room.Host.Type("rti-net-popup-all hi from Hana", "Origin player: Hana", room.Guest), "the guest got no popup");
        // The guest lists the host as remote and host, and itself as local and not host.
        Assert.True(room.Guest.Type("rti-targets", "Name: Hana, Local: False, Host: True"), "the host is not listed");
        Assert.Contains("Name: Gabe, Local: True, Host: False", room.Guest.Since(guest));
    }
}

/// <summary>
/// Builds its own room instead of the shared fixture, since ending the room would break the other
/// tests.
/// </summary>
[Collection("game")]
public sealed class MultiplayerEndTests
{
    [Fact]
    public void HostLeavingEndsTheRoomForTheGuest()
    {
        // The extra section enables queuing of web-request triggers while paused.
        using var room = new RoomFixture("\n[Paused Trigger Queuing]\nWeb Request Trigger = true\n");
        Assert.True(room.Host.Type("shop", "The host moves the game to Service Station", room.Guest), "the guest stayed behind");
        Thread.Sleep(1500); // the host's paused queue starts capturing on its next tick
        int host = room.Host.Mark, guest = room.Guest.Mark;
        Assert.Equal(202, room.Guest.Get("/redeem?effect=frog&user=Finn"));
        // The guest's redeem is queued on the host while the game sits in the shop.
        Assert.True(room.Host.WaitFor("RTI network trigger request accepted by host", host), "the host queued nothing");
        // Leaving to the menu clears the one queued action.
        Assert.True(room.Host.Type("menu", "Cleared 1 paused actions: left lobby"), "the host's queue was not cleared");
        Assert.True(room.Guest.WaitFor("The room has ended: back to the main menu.", guest), "the guest is still in the room");
        // Quits the host while the guest is still running; the guest and then the host are
        // disposed when the using scope ends.
        room.Host.Quit();
    }
}
