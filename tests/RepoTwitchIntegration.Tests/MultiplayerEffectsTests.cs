using System.Text.RegularExpressions;

namespace RepoTwitchIntegration.Tests;

/// <summary>One room for the tests below; its .cfg text holds the host's options they use (the guest gets it too).</summary>
public sealed class EffectsRoom : IDisposable
{
    public RoomFixture Room { get; } = new RoomFixture("\n[Global Options]\nExtended Logging = true\n\n[Multiplayer Options]\nDefault Boon Spawn Handling = TargetPlayer\n\n" +
        "[Event - Discombobulate]\nMultiplayer Handling = TargetPlayer\nDuration = 4\n\n[Paused Trigger Queuing]\nEnabled = false\n");

    public void Dispose() => Room.Dispose();
}

[Collection("game")]
public sealed class MultiplayerEffectsTests(EffectsRoom fixture) : IClassFixture<EffectsRoom>
{
    private readonly GameProcess host = fixture.Room.Host, guest = fixture.Room.Guest;

    [Fact]
    public void TargetingFollowsTheHostsMultiplayerOptions()
    {
        // Boon, TargetPlayer: the guest's stats change in its own process, its icon shows on its screen only.
        int h = host.Mark, g = guest.Mark;
        Assert.Equal(202, guest.Get("/redeem?effect=celerity&user=Tia"));
        Assert.True(guest.WaitFor("Source: network sync\n  Target: Gabe (actor:2)", g), "not applied in the guest's process");
        Assert.Contains("PlayerController.SprintSpeed 3 -> 4.2", guest.Since(g));
        Assert.True(guest.Type("screen", "RTI StatusEffect Icon - Celerity"), "no icon on the guest's screen");
        host.Send("screen");
        Assert.True(host.Type("rti-targets", "Known players:"));
        Assert.DoesNotContain("RTI StatusEffect Icon - Celerity", host.Since(h));

        // Event, AllPlayers (Protected AllPlayers Distance 10): together they share one spawn, apart each gets one.
        h = host.Mark;
        Assert.Equal(202, guest.Get("/redeem?effect=frog&user=Tia"));
        Assert.True(host.WaitFor("target count: 1, targets: Gabe (actor 2", h), "not one shared spawn");
        Assert.True(guest.Type("goto Extraction Point", "Player now at"));
        Thread.Sleep(600); // the guest's position reaches the host a few times a second
        h = host.Mark;
        Assert.Equal(202, guest.Get("/redeem?effect=eventcelebrate&user=Tia"));
        Assert.True(host.WaitFor("target count: 2, targets: Gabe (actor 2", h), "not a spawn at each player");

        // Enemy Spawn Handling RandomPlayer (the default): the guest's spawns land at either player.
        h = host.Mark;
        for (int i = 0; i < 12 && !(host.Since(h).Contains("target: Hana (actor 1") && host.Since(h).Contains("target: Gabe (actor 2")); i++)
        {
            Assert.Equal(202, guest.Get("/redeem?effect=gnome&user=Ned" + i));
            Assert.True(host.WaitFor("user: Ned" + i + ", target: ", h), "no enemy spawned");
        }
        Assert.Contains("target: Hana (actor 1", host.Since(h));
        Assert.Contains("target: Gabe (actor 2", host.Since(h));
    }

    [Fact]
    public void GuestsPlayerEffectRunsAndEndsInTheGuestsProcess()
    {
        int h = host.Mark, g = guest.Mark;
        Assert.Equal(202, guest.Get("/redeem?effect=discombobulate&user=Dora"));
        Assert.True(guest.WaitFor("RTI Discombobulate local player effect started:\n  User: Dora", g), "not started in the guest's process");
        Assert.Matches(@"User: Dora\n  Trigger ID: \w+\n  Source: network sync", guest.Since(g));
        Assert.True(guest.WaitFor("RTI Discombobulate local player effect ended:", g), "not ended in the guest's process");
        Assert.DoesNotContain("RTI Discombobulate local player effect started", host.Since(h));
    }

    [Fact]
    public void HostsSettingsReachTheGuestAndAreUsedThere()
    {
        // Set on the host only: Cursed Messages and the paused trigger queue.
        File.WriteAllText(host.Cfg, Regex.Replace(File.ReadAllText(host.Cfg).Replace("Cursed Messages = false", "Cursed Messages = true"),
            @"(\[Paused Trigger Queuing\][^\[]*?Enabled = )false", "${1}true"));
        Thread.Sleep(2500); // the plug-in picks the change up while running
        int g = guest.Mark;
        Assert.Equal(202, guest.Get("/redeem?effect=lovepotionmessages&user=Lu"));
        Assert.True(guest.WaitFor("Love Potion Messages line spoken.", g), "no line spoken by the guest");
        Assert.Matches(@"Source: network sync\n  Line: (Lu is watching|Lu, I hear|Let me in, Lu|I will never leave you, Lu|Lu, we will)", guest.Since(g));

        Assert.True(host.Type("shop", "The host moves the game to Service Station", guest), "the guest stayed behind");
        int h = host.Mark;
        Assert.Equal(202, guest.Get("/redeem?effect=frog&user=Lu")); // the guest's own queue is off: 429 with it
        Assert.True(host.WaitFor("RTI network trigger request was received but not queued by host", h), "not passed to the host");
        File.WriteAllText(host.Cfg, Regex.Replace(File.ReadAllText(host.Cfg), @"(\[Paused Trigger Queuing\][^\[]*?Enabled = )true", "${1}false"));
        Thread.Sleep(2500);
        Assert.Equal(429, guest.Get("/redeem?effect=frog&user=Lu"));

        // Back into a level for the other tests.
        Assert.True(host.Type("next", "The host moves the game to Truck", guest), "no lobby");
        h = host.Mark;
        g = guest.Mark;
        Assert.True(host.Type("next", "The host moves the game to Manor", guest), "no level");
        Assert.True(host.WaitFor("RTI event asset warmup completed", h) && guest.WaitFor("RTI event asset warmup completed", g), "no level start");
    }
}
