/*
 * Drives the plug-in's in-game events inside the one shared game and checks what each leaves in
 * the scene: objects found by clone name, their horizontal distance from the player, how many
 * announcements were shown, and whether they are gone once the configured duration ends. Each test
 * enters a fresh level, redeems through the console command or the web endpoint, and asserts on
 * log text written after a mark. Settings are changed only inside WithSetting, which restores the
 * previous value in a finally block, so a failed assertion cannot leave a short duration set for
 * later tests in the collection. Every read of Unity objects is wrapped in game.Main.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoTwitchIntegration.Tests;

// Events eventstaff … eventzerogravity: one test per handler kind (ValuableRing, ItemRing, GridItem) and per Special event.
[Collection("game")]
public sealed class EventTestsB(GameFixture game)
{
    /// <summary>
    /// Shorthand for WithSetting on the section's Duration key, so a test can shrink an event's
    /// lifetime to 1 or 1.5 seconds and see its cleanup within the wait windows used below.
    /// </summary>
    private T WithDuration<T>(string eventSection, float seconds, Func<T> run) => WithSetting(eventSection, "Duration", seconds, run);

    /// <summary>
    /// Saves the entry's boxed value, sets the new one, runs the body and puts the saved value back
    /// even when the body throws. Nested calls, as in the Minefield test, restore in reverse order,
    /// inner key first. The generic return only lets the body be passed as a Func; tests return 0.
    /// </summary>
    private T WithSetting<T>(string eventSection, string key, float value, Func<T> run)
    {
        // The lookup happens before the try, so if it fails nothing has been changed and nothing
        // is restored.
        ConfigEntryBase entry = game.Main(() => Chainloader.PluginInfos["dalvino.repo.twitchintegration"].Instance.Config[new ConfigDefinition(eventSection, key)]);
        // Read before the overwrite so the finally block has the exact previous value to put back.
        object old = game.Main(() => entry.BoxedValue);
        game.Main(() => entry.BoxedValue = value);
        try
        {
            return run();
        }
        finally
        {
            game.Main(() => entry.BoxedValue = old);
        }
    }

    // The plug-in's playable-level gate refreshes once a frame, so a trigger waits one frame after the level is built.
    private void EnterLevel()
    {
        game.EnterLevel();
        // The two empty round trips are the wait described above; the returned 0 is discarded.
        game.Main(() => 0);
        game.Main(() => 0);
    }

    private void Redeem(string command, string user, string expectedLog)
    {
        // This mark only scopes the failure message to output written after the redeem; game.Type
        // takes its own mark for the match.
        int mark = game.Mark;
        Assert.True(game.Type("rti-redeem " + command + " " + user, expectedLog), command + " did not log: " + expectedLog + "\n" + game.Since(mark));
    }

    /// <summary>
    /// Matches on the exact name, so spawned prefabs must carry Unity's "(Clone)" suffix; sorting
    /// by InstanceID keeps the list order stable between calls, and inactive objects are not
    /// returned.
    /// </summary>
    private List<GameObject> Spawned(string name) => game.Main(() => UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.InstanceID).Where(g => g.name == name).ToList());

    /// <summary>
    /// Counts visible texts holding both the user's name right before "&lt;/color&gt; triggered
    /// the" and the event text. The match is case-sensitive, and tests expect exactly 1, so an
    /// announcement shown twice fails.
    /// </summary>
    private int Messages(string user, string text) => game.Main(() => UnityEngine.Object.FindObjectsByType<TMPro.TextMeshProUGUI>(FindObjectsSortMode.None).Count(t => t.text != null && t.text.Contains(user + "</color> triggered the") && t.text.Contains(text)));

    private Vector3 PlayerPosition => game.Main(() => PlayerAvatar.instance.transform.position);

    /// <summary>
    /// Horizontal distance with height ignored, e.g. (3, 5, 4) against (0, 0, 0) gives 5.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    [Fact]
    public void MagicalMishapFloatsOneStaffBesideThePlayerAnnouncedOnceAndBreaksAfterItsDuration()
    {
        EnterLevel();
        WithDuration("Event - Magical Mishap", 1f, () =>
        {
            // The expected log pins the ring handler's inputs: one attempt per target, radius 2,
            // one object spawned.
            Redeem("eventstaff", "staffviewer", "Processed targeted valuable ring event: Magical Mishap, asset: Valuable Wizard Dumgolfs Staff, spawn attempts per target: 1, radius: 2, spawned objects: 1");
            List<GameObject> staffs = Spawned("Valuable Wizard Dumgolfs Staff(Clone)");
            Assert.Single(staffs);
            Vector3 staff = game.Main(() => staffs[0].transform.position);
            // With radius 2 the staff should land 0.5 to 3 m away horizontally; the y check shows
            // it floats above the floor.
            Assert.InRange(Flat(staff, PlayerPosition), 0.5f, 3f);
            Assert.True(staff.y > 0.3f, "staff not floating: " + staff);
            // Polled rather than read once, so the test passes even if the component is not there
            // on the first read.
            Assert.True(game.WaitFor(() => game.Main(() => staffs[0].GetComponent<ValuableWizardStaff>() != null)));
            Assert.Equal(1, Messages("staffviewer", "magical mishap"));
            // Unity's overloaded == makes a destroyed object compare equal to null; 5 s covers the
            // 1 s duration plus its cleanup.
            Assert.True(game.WaitFor(() => game.Main(() => staffs[0] == null), 5), "staff not broken after its duration");
            return 0;
        });
    }

    [Fact]
    public void QuackLaunchesFiveRubberDucksInARingAndRemovesThemAfterItsDuration()
    {
        EnterLevel();
        WithDuration("Event - Quack!", 1f, () =>
        {
            // Five attempts per target and five objects spawned: every attempt must succeed.
            Redeem("eventrubberduck", "duckviewer", "Spawned targeted item ring event: Quack!, asset: Rubber Duck, spawn attempts per target: 5, spawned objects: 5");
            List<GameObject> ducks = Spawned("Item Rubber Duck(Clone)");
            Assert.Equal(5, ducks.Count);
            // Read once, so the ring distances below are measured from where the player stood at
            // spawn time.
            Vector3 player = PlayerPosition;
            // A launch counts once every duck's rigidbody speed reaches 10; polled until then or
            // until the default timeout.
            Assert.True(game.WaitFor(() => game.Main(() => ducks.All(d => d.GetComponent<Rigidbody>().linearVelocity.magnitude >= 10f))), "ducks not launched");
            Assert.All(game.Main(() => ducks.Select(d => d.transform.position).ToList()), p => Assert.InRange(Flat(p, player), 2f, 4f));
            Assert.Equal(1, Messages("duckviewer", "quack!"));
            Assert.True(game.WaitFor(() => game.Main(() => ducks.All(d => d == null)), 5), "ducks not removed after the duration");
            return 0;
        });
    }

    [Fact]
    public void MinefieldLaysArmedMinesOnAGridWithinItsRadiusAroundThePlayerAndClearsThemAfterItsDuration()
    {
        EnterLevel();
        // Radius 4 together with duration 1.5; the inner Duration override is restored first, then
        // Radius.
        WithSetting("Event - Minefield", "Radius", 4f, () => WithDuration("Event - Minefield", 1.5f, () =>
        {
            // The cap of 10 is not reached: with radius 4 only 8 grid points fit, as traced below.
            Redeem("eventminefield", "mineviewer", "Spawned targeted grid item event: Minefield, asset: Explosive Mine, max spawn count per target: 10, spawned objects: 8");
            List<GameObject> mines = Spawned("Item Mine Explosive(Clone)");
            Assert.Equal(8, mines.Count);
            Vector3 player = PlayerPosition;
            foreach (Vector3 p in game.Main(() => mines.Select(m => m.transform.position).ToList()))
            {
                // Each offset divided by the 2.7 spacing must be within 0.05 of a whole number;
                // e.g. offset 5.4 gives 2.0 and passes, 4.0 gives 1.48 and fails.
                float gx = (p.x - player.x) / 2.7f;
                float gz = (p.z - player.z) / 2.7f;
                Assert.True(Math.Abs(gx - Math.Round(gx)) < 0.05f && Math.Abs(gz - Math.Round(gz)) < 0.05f, "mine off the 2.7 grid: " + p);
                // Within 1 to 4 m only the four axis points at 2.7 m and the four diagonals at
                // 3.82 m fit, which gives the 8 mines; the player's own cell (0 m) and 5.4 m
                // points fall outside.
                Assert.InRange(Flat(p, player), 1f, 4f);
            }
            // A mine counts as armed when its ItemToggle state is on.
            Assert.True(game.WaitFor(() => game.Main(() => mines.All(m => m.GetComponent<ItemToggle>().toggleState))), "mines not armed");
            Assert.Equal(1, Messages("mineviewer", "minefield"));
            Assert.True(game.WaitFor(() => game.Main(() => mines.All(m => m == null)), 5), "mines not cleared after the duration");
            return 0;
        }));
    }

    [Fact]
    public void MimicDropsAFusedBagShownAsADonationThatGoesWithTheLevel()
    {
        EnterLevel();
        int mark = game.Mark;
        // No duration override here; the bag is expected to last until the level changes.
        Redeem("eventmimic", "mimicviewer", "Executed Mimic event as Donation presentation");
        // The bag count is logged separately from the presentation line, so it is awaited from the
        // same earlier mark.
        Assert.True(game.WaitForOutput("Spawned mimic bags: 1", mark));
        // Bags are picked among valuables by the controller's type name as a string.
        List<GameObject> bags = game.Main(() => UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.InstanceID).Select(v => v.gameObject).Where(g => g.GetComponents<Component>().Any(c => c.GetType().Name == "RtiMimicBagController")).ToList());
        Assert.Single(bags);
        // The bag is named like an ordinary surplus valuable, and the announcement below presents
        // it as a Donation boon.
        Assert.StartsWith("Surplus Valuable - ", game.Main(() => bags[0].name));
        Assert.InRange(Flat(game.Main(() => bags[0].transform.position), PlayerPosition), 0.5f, 4f);
        Assert.Equal(1, Messages("mimicviewer", "Donation</color> boon"));
        // Entering a new level must remove the bag within the default 10 s.
        EnterLevel();
        Assert.True(game.WaitFor(() => game.Main(() => bags[0] == null)), "mimic bag outlived its level");
    }

    [Fact]
    public void MoshpitBoomboxMakesThePlayerMoshInItsZoneUntilItEnds()
    {
        EnterLevel();
        WithDuration("Event - Moshpit", 1f, () =>
        {
            Redeem("eventmoshpit", "moshviewer", "Spawned Moshpit boombox zone event: Moshpit, spawned boomboxes: 1");
            List<GameObject> boxes = Spawned("Valuable Museum Boombox(Clone)");
            Assert.Single(boxes);
            Assert.InRange(Flat(game.Main(() => boxes[0].transform.position), PlayerPosition), 1f, 4f);
            // Moshing is detected by the three overrides set on the local player: grab distance 1,
            // rotation controls disabled and expression 4.
            Assert.True(game.WaitFor(() => game.Main(() => PlayerAvatar.instance.physGrabber.overrideGrabDistance == 1f && PlayerAvatar.instance.physGrabber.overrideDisableRotationControls && PlayerAvatar.instance.playerExpression.overrideExpression == 4)), "player not moshing");
            Assert.Single(Spawned("RTI Moshpit Boombox Zone Player Lights"));
            Assert.Equal(1, Messages("moshviewer", "moshpit"));
            // The end shows as grab distance back at 0 with the zone's lights object gone.
            Assert.True(game.WaitFor(() => game.Main(() => PlayerAvatar.instance.physGrabber.overrideGrabDistance == 0f) && Spawned("RTI Moshpit Boombox Zone Player Lights").Count == 0, 5), "moshing did not end");
            // The boombox breaks after the zone ends, hence the longer 6 s wait.
            Assert.True(game.WaitFor(() => game.Main(() => boxes[0] == null), 6), "boombox not broken after the zone");
            return 0;
        });
    }

    [Fact]
    public void SpiderJarDropsThePotionAboveTheViewerTargetWhereItBreaksAtOnce()
    {
        EnterLevel();
        int mark = game.Mark;
        Redeem("eventspiderjar", "spiderviewer", "Started Spiders event:");
        // This is the last line of the event's log block, so waiting for it makes the whole block
        // available to parse.
        Assert.True(game.WaitForOutput("Cleanup delay after break: 10", mark));
        string log = game.Since(mark);
        Assert.Contains("Asset: Valuable Wizard Spider Potion\n  Spawned objects: 1", log);
        // 15 is the length of "Air position: (", and the coordinates run up to the next ')'.
        // Splitting on ", " and parsing with the invariant culture turns "(1.20, 2.40, -0.80)"
        // into 1.2, 2.4 and -0.8 regardless of the machine's culture.
        string air = log.Substring(log.IndexOf("Air position: (") + 15).Split(')')[0];
        float[] xyz = air.Split(", ").Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // The potion starts 2.4 m high and 1 to 3.5 m away horizontally.
        Assert.Equal(2.4f, xyz[1], 0.01f);
        Assert.InRange(Flat(new Vector3(xyz[0], 0f, xyz[2]), PlayerPosition), 1f, 3.5f);
        // The player stands inside the 8 m activation radius src sets, so the potion breaks at once.
        Assert.True(game.WaitFor(() => Spawned("Valuable Wizard Spider Potion(Clone)").Count == 0, 3), "spider potion not broken");
        Assert.Equal(1, Messages("spiderviewer", "spider jar"));
    }

    [Fact]
    public void TeleportFromTheWebEndpointMovesThePlayerOntoTheGroundFarAway()
    {
        EnterLevel();
        Vector3 before = PlayerPosition;
        int mark = game.Mark;
        (int status, string body) = game.Get("/redeem?effect=eventteleport&user=televiewer");
        // 202 means the endpoint accepted the request; the effect itself runs later, so the log is
        // awaited.
        Assert.Equal(202, status);
        // The response body is the failure message if the teleport never logs.
        Assert.True(game.WaitForOutput("Teleport local movement applied.", mark), body);
        Assert.Contains("Successful teleports: 1", game.Since(mark));
        Vector3 after = PlayerPosition;
        Assert.True(Flat(after, before) >= 3f, "player not moved: " + after);
        // At least 3 m away and at height 0.35, which the test treats as standing on the ground.
        Assert.Equal(0.35f, after.y, 0.01f);
        Assert.Equal(1, Messages("televiewer", "teleport"));
    }

    [Fact]
    public void TetherIsRefusedQuietlyWithOnlyOneLivingPlayer()
    {
        EnterLevel();
        // The expected log shows the refusal and the count of 1 alive player.
        Redeem("eventtether", "tetherviewer", "Tether ignored because fewer than two alive players were available.\n  Alive players: 1");
        // An absence cannot be polled for, so a fixed pause gives any announcement time to appear
        // before counting.
        Thread.Sleep(300);
        Assert.Equal(0, Messages("tetherviewer", "tether"));
    }

    [Fact]
    public void VortexOpensAheadOfThePlayerTumblesThemAndCloses()
    {
        EnterLevel();
        WithDuration("Event - Vortex", 1f, () =>
        {
            // The vortex log block names its resource path and one spawned object.
            Redeem("eventvortex", "vortexviewer", "Started Vortex event:\n  Resource Path: Slow Walker Attack Void Staff Edition\n  Spawned objects: 1");
            List<GameObject> vortex = Spawned("Slow Walker Attack Void Staff Edition(Clone)");
            Assert.Single(vortex);
            Vector3 at = game.Main(() => vortex[0].transform.position);
            // Placed 5 m (±0.1) from the player horizontally and 1.5 m up.
            Assert.Equal(5f, Flat(at, PlayerPosition), 0.1f);
            Assert.Equal(1.5f, at.y, 0.01f);
            Assert.True(game.WaitFor(() => game.Main(() => PlayerAvatar.instance.tumble.isTumbling), 2), "player not tumbled");
            Assert.Equal(1, Messages("vortexviewer", "vortex"));
            // The vortex is gone and the tumble over within 4 s of the 1 s duration.
            Assert.True(game.WaitFor(() => game.Main(() => vortex[0] == null && !PlayerAvatar.instance.tumble.isTumbling), 4), "vortex not closed");
            return 0;
        });
    }

    [Fact]
    public void ZeroGravityOrbTumblesThePlayerInItsRadiusAndGoesAfterItsDuration()
    {
        EnterLevel();
        WithDuration("Event - Zero-G", 1.5f, () =>
        {
            Redeem("eventzerogravity", "orbviewer", "Spawned targeted Zero-G event: Zero-G, asset: Zero Gravity Orb, spawned objects: 1");
            List<GameObject> orbs = Spawned("Item Orb Zero Gravity(Clone)");
            Assert.Single(orbs);
            Assert.InRange(Flat(game.Main(() => orbs[0].transform.position), PlayerPosition), 0.5f, 3f);
            // The orb must become active with radius 10 before the tumble check.
            Assert.True(game.WaitFor(() => game.Main(() => orbs[0].GetComponent<ItemOrb>().itemActive && orbs[0].GetComponent<ItemOrb>().orbRadius == 10f)), "orb not active");
            Assert.True(game.WaitFor(() => game.Main(() => PlayerAvatar.instance.tumble.isTumbling)), "player not tumbled");
            Assert.Equal(1, Messages("orbviewer", "zero-g"));
            Assert.True(game.WaitFor(() => game.Main(() => orbs[0] == null), 5), "orb not removed after the duration");
            return 0;
        });
    }
}
