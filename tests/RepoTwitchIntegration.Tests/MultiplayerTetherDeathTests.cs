namespace RepoTwitchIntegration.Tests;

/// <summary>The two-player room of MultiplayerTests, with extended logging (session ends and scans log only then) and a Mimic blast that kills.</summary>
public sealed class ExtendedLoggingRoom : IDisposable
{
    public RoomFixture Room { get; } = new RoomFixture("\n[Global Options]\nExtended Logging = true\n\n[Event - Mimic]\nExplosion Damage = 200\n");

    public void Dispose() => Room.Dispose();
}

[Collection("game")]
public sealed class MultiplayerTetherDeathTests(ExtendedLoggingRoom fixture) : IClassFixture<ExtendedLoggingRoom>
{
    private readonly GameProcess host = fixture.Room.Host, guest = fixture.Room.Guest;

    /// <summary>Both players alive in a new level (through the truck lobby), the guest's avatar known in the host's world.</summary>
    private void NewLevel()
    {
        Assert.True(host.Type("lobby", "The host moves the game to Truck", guest), "no lobby");
        Assert.True(host.Type("next", "The host moves the game to", guest), "no level");
        Assert.True(Poll(host, "rti-targets event target 2", "Name: Gabe, Position:"), "the guest is not alive in the host's level");
    }

    /// <summary>Types the line again (for up to 10 s) until its answer holds the expected text.</summary>
    private static bool Poll(GameProcess process, string line, string expected)
    {
        for (int i = 0; i < 20; i++)
        {
            int mark = process.Mark;
            process.Send(line);
            if (process.WaitFor(expected, mark, 0.5)) return true;
        }
        return false;
    }

    [Fact]
    public void TetherLinksBothPlayersAndEndsWhenThePartnerDies()
    {
        NewLevel();
        int h = host.Mark, g = guest.Mark;
        Assert.Equal(202, guest.Get("/redeem?effect=eventtether&user=Tess"));
        Assert.True(host.WaitFor("Tether started.", h), "no tether on the host");
        Assert.Matches(@"Links: (Hana <-> Gabe|Gabe <-> Hana) \(moved actor", host.Since(h));
        Assert.True(host.WaitFor("Tether local session started.", h) && guest.WaitFor("Tether local session started.", g), "not linked in both worlds");
        Assert.Contains("Tether moved local linked player near anchor.", host.Since(h) + guest.Since(g));
        // The guest walks away; the host's world sees it and pulls (after the grace period).
        Assert.True(guest.Type("goto Extraction Point", "tether hard pull", host), "no pull across the link");
        // The host dies; the guest's session ends.
        g = guest.Mark;
        Assert.True(host.Type("rti-redeem enemyreaper Carol", "Enemy spawn success"), "no enemy");
        Assert.True(host.Type("goto Enemy - Reaper", "RTI Tether sessions cancelled."), "the host did not die");
        Assert.True(guest.WaitFor("Tether local session ended.", g), "the guest's tether outlived its partner");
    }

    [Fact]
    public void GuestKilledByAViewersEnemyIsAttributedInBothWorlds()
    {
        NewLevel();
        host.Send("goto Extraction Point"); // away from the guest's death, until it goes to look
        int g = guest.Mark;
        Assert.Equal(202, guest.Get("/redeem?effect=reaper&user=Carol"));
        Assert.True(guest.WaitFor("Registered networked RTI attribution", g), "the host's enemy is not in the guest's world");
        Assert.True(guest.Type("goto Enemy - Reaper", "Player Gabe died"), "the guest did not die");
        Assert.True(Poll(guest, "screen", "<color=#C77DFF>Carol</color>'s <color=#FF0000>Reaper</color> killed you"), "no death message on the guest");
        Assert.True(host.Type("goto Player Death Head", "Dead ally scan message shown."), "the host saw no dead ally");
        Assert.True(Poll(host, "screen", "killed by <color=#A855FF>Carol</color>"), "no scan nameplate"); // RTI Dead Ally Scan Nameplate
    }

    [Fact]
    public void GuestKilledByAViewersEventExplosionSeesWhoKilledIt()
    {
        NewLevel();
        int h = host.Mark, g = guest.Mark;
        Assert.Equal(202, guest.Get("/redeem?effect=mimic&user=Mia"));
        Assert.True(host.WaitFor("Spawned mimic bags: 1", h), "no mimic bag");
        Assert.True(guest.Type("goto Surplus Valuable", "looking at Surplus Valuable"), "the bag is not in the guest's world");
        Assert.True(Poll(host, "goto Surplus Valuable\ngrab", "Mimic fuse started."), "the host's hold lit no fuse");
        Assert.True(guest.WaitFor("Player Gabe died", g), "the blast did not reach the guest");
        Assert.True(Poll(guest, "screen", "<color=#C77DFF>Mia</color>'s <color=#FF0000>Mimic</color> event killed you"), "no death message on the guest");
    }
}
