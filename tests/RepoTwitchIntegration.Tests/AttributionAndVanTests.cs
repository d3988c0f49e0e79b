/*
 * Checks features built on top of the running game through the shared fixture: enemy nameplates
 * for a viewer's spawned enemies, the viewer's name in the death message, a plaque in the truck
 * that opens a link when grabbed, and an Easy Mode starting weapon. Tests trigger effects over the
 * fixture's HTTP redeem endpoint or console commands. They read game state on the main thread
 * through game.Main and use game.Mark so that only log output written after a given point counts.
 * Config changes go through Set, which returns an undo action that each test calls in a finally,
 * and most tests end by sending "menu" to leave the level.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RepoTwitchIntegration.Tests;

/// <summary>
/// Puts this class in the xUnit "game" collection, so it shares the one game fixture with the other
/// test classes and xUnit runs them one after another instead of in parallel.
/// </summary>
[Collection("game")]
public sealed class AttributionAndVanTests(GameFixture game)
{
    /// <summary>
    /// Looks up the plug-in's config entry on the main thread, writes the new boxed value and
    /// returns an action that writes the earlier value back, also on the main thread. For example,
    /// calling it with Easy Mode set to false gives an action that sets Easy Mode to false again.
    /// </summary>
    private Action Set(string section, string key, object value) => game.Main(() =>
    {
        ConfigEntryBase entry = Chainloader.PluginInfos["dalvino.repo.twitchintegration"].Instance.Config[new ConfigDefinition(section, key)];
        // The value is read before it is overwritten, so the undo restores what was there before
        // this call and not a default.
        object old = entry.BoxedValue;
        entry.BoxedValue = value;
        // game.Main is used here with lambdas that return a value, so the undo lambda returns a
        // dummy 0.
        return (Action)(() => game.Main(() => { entry.BoxedValue = old; return 0; }));
    });

    // Into a fresh level, and one frame on so the plug-in has seen it as playable.
    private void EnterLevel()
    {
        game.EnterLevel();
        Thread.Sleep(100);
    }

    /// <summary>
    /// Queues an effect over HTTP, then waits for its log line after a mark taken before the
    /// request, so matching lines left by earlier tests do not count. The 202 status only means the
    /// effect was queued, so the log line is what shows it actually ran.
    /// </summary>
    private void Redeem(string effect, string user, string expectedLog)
    {
        int mark = game.Mark;
        // The effect and user are added to the query string without encoding, so callers must pass
        // plain tokens.
        Assert.Equal(202, game.Get("/redeem?effect=" + effect + "&user=" + user).Status);
        Assert.True(game.WaitForOutput(expectedLog, mark), "no '" + expectedLog + "' for " + effect);
    }

    // Each enemy nameplate as the player sees it: its text and how visible it is.
    private (string Text, float Alpha)[] Plates() => game.Main(() => Object.FindObjectsByType<CanvasGroup>(FindObjectsSortMode.InstanceID)
        .Where(c => c.name == "RTI Enemy Nameplate")
        .Select(c => (c.GetComponentInChildren<TextMeshProUGUI>(true).text, c.alpha)).ToArray());

    /// <summary>
    /// The position is passed as a function and evaluated inside game.Main, so it is computed on
    /// the main thread just before the transform is written.
    /// </summary>
    private void PlacePlayer(Func<Vector3> position) => game.Main(() =>
    {
        PlayerAvatar.instance.transform.position = position();
        return 0;
    });

    [Fact]
    public void EnemyNameplatesNameTheViewerGroupTheirEnemiesAndFadeWithRange()
    {
        // Starts as a no-op so the finally block can always call it, even if the test fails before
        // grouping is switched off.
        Action restore = () => { };
        try
        {
            EnterLevel();
            Redeem("enemygnome", "PlateFan", "Enemy spawn success");
            // The first nameplate's position is the reference point that the range checks below
            // measure from.
            Vector3 gnome = game.Main(() => Object.FindObjectsByType<RepoEnemyNameplate>(FindObjectsSortMode.InstanceID)[0].transform.position);
            // One gnome redeem spawns four gnomes, and each has its own nameplate showing the
            // viewer's name.
            Assert.Equal(4, Plates().Count(p => p.Text == "PlateFan"));

            // Beyond the view range (15 m) no plate shows.
            PlacePlayer(() => gnome + new Vector3(20f, 0f, 0f));
            // The test waits until every plate's alpha is exactly zero. At 20 m the player is
            // beyond the 15 m view range.
            Assert.True(game.WaitFor(() => Plates().All(p => p.Alpha == 0f)), "a plate shows out of range");

            // 3 m away, inside the fade range: the four gnomes of one viewer show one plate, partly faded.
            PlacePlayer(() => gnome + new Vector3(3f, 0f, 0f));
            // Exactly one plate may have a non-zero alpha, which shows that the four plates have
            // merged into one, and that plate must be brighter than 0.7.
            Assert.True(game.WaitFor(() => Plates().Count(p => p.Alpha > 0f) == 1 && Plates().Max(p => p.Alpha) > 0.7f), "no single grouped plate");
            // The upper bound of 0.9 checks that the plate is partly faded at 3 m and not fully
            // opaque.
            Assert.InRange(Plates().Max(p => p.Alpha), 0.7f, 0.9f);

            // With grouping off, every gnome shows its own plate.
            restore = Set("Enemy Nameplate Options", "Grouping Enabled", false);
            // The player is still 3 m away, so with grouping off all four plates should be
            // brighter than 0.7.
            Assert.True(game.WaitFor(() => Plates().Count(p => p.Alpha > 0.7f) == 4), "grouping off still hides plates");
        }
        finally
        {
            restore();
            game.Host.Send("menu");
        }
    }

    [Fact]
    public void AViewersEnemyThatKillsThePlayerIsNamedInTheDeathMessageAfterItsDelay()
    {
        EnterLevel();
        // The mark is taken before the redeem, so the attribution log line must come from this
        // test.
        int mark = game.Mark;
        Redeem("enemyhuntsman", "Reaper", "Enemy spawn success");
        // The enemy attacks through the game's hurt path: the hurt collider on its body, which the player walks into.
        game.Main(() =>
        {
            // In a fresh level after a single redeem, the first nameplate belongs to the huntsman.
            // The test takes its EnemyParent from it.
            EnemyParent enemy = Object.FindObjectsByType<RepoEnemyNameplate>(FindObjectsSortMode.InstanceID)[0].GetComponent<EnemyParent>();
            // Placing the player 1 m from the enemy's enabled body puts them inside its hurt
            // collider, so the game's own damage kills them.
            PlayerAvatar.instance.transform.position = enemy.EnableObject.transform.position + new Vector3(1f, 0f, 0f);
            return 0;
        });
        // Searches every TMP text in the scene for the viewer's coloured possessive, so the
        // message is found wherever it is displayed.
        Func<string[]> messages = () => game.Main(() => Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.InstanceID)
            .Select(t => t.text).Where(t => t != null && t.Contains(">Reaper</color>'s")).ToArray());
        Assert.True(game.WaitForOutput("RTI death attribution matched", mark), "death not attributed");
        Assert.True(game.Main(() => PlayerAvatar.instance.deadSet));
        // The death has been attributed and the player is dead, but no message is shown yet, which
        // proves the message is delayed.
        Assert.Empty(messages());
        // The third argument limits the wait. After the delay, exactly one matching message must
        // appear.
        Assert.True(game.WaitFor(() => messages().Length == 1, 3), "no death message after the delay");
        // Checks the full rich-text format: the viewer's name in purple, then the enemy's name in
        // red.
        Assert.Equal("<color=#C77DFF>Reaper</color>'s <color=#FF0000>Huntsman</color> killed you", messages()[0]);
        // The dead-ally scan nameplate needs another living player to see the head: none in singleplayer.
        Assert.False(game.Main(() => GameObject.Find("RTI Dead Ally Scan Nameplate") != null));
        game.Host.Send("menu");
    }

    [Fact]
    public void TheVanPlaqueSitsInTheTruckAndOpensItsLinkOnlyWhenGrabbed()
    {
        // This is the exact output line the test looks for in the log to detect that the link was
        // opened.
        const string opened = "[Application.OpenURL] https://www.twitch.tv/example_streamer";
        // The mark is taken before the level is entered, so an open during level entry would also
        // fail the later checks.
        int mark = game.Mark;
        EnterLevel();
        Assert.True(game.WaitFor(() => game.Main(() => GameObject.Find("RTI Van Plaque") != null)), "no plaque");
        // The plaque must be a child of the truck's back interior object.
        Assert.Equal("Truck Interior Back", game.Main(() => GameObject.Find("RTI Van Plaque").transform.parent.name));

        // Grabbing while looking elsewhere opens nothing.
        game.Host.Send("grab");
        // Gives the grab 300 ms to take effect before checking that nothing was opened.
        Thread.Sleep(300);
        Assert.DoesNotContain(opened, game.Since(mark));

        // Standing in front of it and looking at it, a grab opens the link once.
        game.Main(() =>
        {
            Transform plaque = GameObject.Find("RTI Van Plaque").transform;
            // Places the player at floor height 1.3 m along +z from the plaque, and sets aimX to
            // 180 so the view turns back toward it.
            PlayerAvatar.instance.transform.position = new Vector3(plaque.position.x, 0f, plaque.position.z + 1.3f);
            CameraAim.Instance.aimX = 180f;
            return 0;
        });
        // Gives the new position and aim time to apply before the grab is sent.
        Thread.Sleep(100);
        game.Host.Send("grab");
        Assert.True(game.WaitForOutput(opened, mark), "grab did not open the link");
        Thread.Sleep(200);
        // Counts how many times the line appears. Splitting on it and skipping the first piece
        // leaves one piece per occurrence: "a X b" splits into two pieces, which leaves one.
        Assert.Single(game.Since(mark).Split(opened).Skip(1));
        game.Main(() => CameraAim.Instance.aimX = 0f);
    }

    [Fact]
    public void EasyModeSpawnsOneUnownedSoldierWeaponAtLevelStartThatGoesAtLevelEnd()
    {
        // The party owns every Soldier weapon of the game but the sword.
        string[] owned = { "Item Melee Baseball Bat", "Item Melee Frying Pan", "Item Melee Inflatable Hammer", "Item Cart Cannon Prodzap",
            "Item Gun Handgun", "Item Gun Tranq", "Item Melee Sledge Hammer", "Item Gun Shotgun" };
        // Lists the names of every item object in the scene, used to show that only the spawned
        // weapon exists and that it later disappears.
        Func<string[]> items = () => game.Main(() => Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.InstanceID).Select(i => i.name).ToArray());
        Action restore = Set("Global Options", "Easy Mode", true);
        // Records each listed weapon as bought once, so the sword is the only unowned Soldier
        // weapon and the pick becomes predictable.
        game.Main(() => { foreach (string item in owned) StatsManager.instance.itemsPurchased[item] = 1; return 0; });
        try
        {
            int mark = game.Mark;
            EnterLevel();
            Assert.True(game.WaitForOutput("Easy Mode starting weapon spawned", mark, 5), "no starting weapon");
            Assert.Contains("Weapon: Sword", game.Since(mark));
            // The whole level must contain exactly one item, the sword clone.
            Assert.Equal(new[] { "Item Melee Sword(Clone)" }, items());

            // Going to the shop ends the level. After 1200 ms, the level-bound weapon must be
            // gone.
            game.Host.Send("shop");
            Assert.True(game.WaitFor(() => game.Main(() => SemiFunc.RunIsShop())));
            Thread.Sleep(1200);
            Assert.Empty(items());
        }
        finally
        {
            restore();
            // Deletes the purchase entries that this test added.
            game.Main(() => { foreach (string item in owned) StatsManager.instance.itemsPurchased.Remove(item); return 0; });
            game.Host.Send("menu");
        }
    }
}
