/*
 * Checks plug-in start-up, the HTTP trigger endpoint, the console commands, the main-menu pages
 * and config hot reload, all on the running game that GameFixture drives. Each test sends console
 * lines or HTTP requests, then polls live scene state through game.Main, which runs the query on
 * the game's main thread, until game.WaitFor succeeds. The fixture is shared by the "game"
 * collection, so tests that enter a level send "menu" at the end. Tests that set the web request
 * key put it back to empty in a finally block. The private helpers Valuables, NewText and Visible
 * each read scene objects on the main thread.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

namespace RepoTwitchIntegration.Tests;

[Collection("game")]
public sealed class StartTests(GameFixture game)
{
    [Fact]
    public void StartUpLoadsPatchesAndWritesTheConfigInOrder()
    {
        // Both lines come from plug-in load, so they are already in the captured output without
        // entering a level.
        Assert.Contains("Harmony patches applied.", game.Output);
        Assert.Contains("loaded successfully", game.Output);
        string cfg = game.Cfg;
        // IndexOf returns -1 for a missing section, so the check below needs both sections
        // present, with Global Options first.
        int global = cfg.IndexOf("[Global Options]");
        int web = cfg.IndexOf("[Web Request Config]");
        Assert.True(global >= 0 && web > global, "sections out of order");
        // The port written to the config must match the fixture's port, or the HTTP calls in the
        // other tests would not reach the listener.
        Assert.Contains("Web Request Port = " + game.Port, cfg);
        // The fixture's legacy raid key ends its section: removing it with its comment lines must not fail the migration.
        Assert.DoesNotContain("Failed to migrate legacy config sections", game.Output);
    }

    [Fact]
    public void WebTriggerRunsFrogPartyReaperAndGold()
    {
        // A level comes first because triggers sent outside a playable level are answered with
        // 429, as the error test shows.
        game.EnterLevel();
        Assert.Equal((200, "RTI listener online"), game.Get("/status"));
        // Instance IDs of every text object that exists before the redeems; NewText skips these,
        // so older messages cannot satisfy the message checks.
        HashSet<int> oldTexts = game.Main(() => UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Select(t => t.GetInstanceID()).ToHashSet());

        // 202 only means the trigger was accepted, and the effect runs later, which is why the
        // spawn is polled with WaitFor.
        Assert.Equal(202, game.Get("/redeem?effect=frog&user=Alice").Status);
        // Frog Party counts as working once at least 8 frog valuables are within 6 units of the
        // local player.
        Assert.True(game.WaitFor(() => Valuables("Valuable Manor Frog", 6f) >= 8), "no frogs spawned near the player");
        Assert.True(game.WaitFor(() => NewText(oldTexts, "RepoTwitchIntegration Message").Any(t => t.Contains("Alice") && t.Contains("frog party"))), "no trigger message naming Alice");

        Assert.Equal(202, game.Get("/redeem?effect=reaper&user=Rita").Status);
        // The attribution is read from the nameplate text under the enemy; passing true to
        // GetComponentsInChildren also includes inactive children.
        Assert.True(game.WaitFor(() => game.Main(() => UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None)
            .Any(e => e.enemyName == "Reaper" && e.GetComponentsInChildren<TextMeshProUGUI>(true).Any(t => t.text == "Rita")))), "no Reaper with Rita's nameplate");

        Assert.Equal(202, game.Get("/redeem?effect=gold&user=Dave").Status);
        Assert.True(game.WaitFor(() => Valuables("Golden Swirl", 6f) >= 1), "Gold boon spawned no valuable");
        Assert.True(game.WaitFor(() => NewText(oldTexts, "RepoTwitchIntegration Message").Any(t => t.Contains("Dave") && t.Contains("Gold"))), "no Gold boon message");
        game.Host.Send("menu");
    }

    [Fact]
    public void WebRequestErrorsAnswerWithTheirCodes()
    {
        game.Host.Send("menu");
        // The test waits for the menu level so that the last, otherwise valid request below is
        // refused for lack of a level.
        Assert.True(game.WaitFor(() => game.Main(() => SemiFunc.MenuLevel())));
        ConfigEntry<string> key = KeyEntry();
        game.Main(() => key.Value = "secret");
        try
        {
            // A missing effect gives 400 even with the right key. A missing or wrong key gives
            // 403. The right key outside a level passes the key check and gets 429.
            Assert.Equal((400, "Missing required parameter: effect"), game.Get("/redeem?key=secret"));
            Assert.Equal(403, game.Get("/redeem?effect=frog&user=Alice").Status);
            Assert.Equal(403, game.Get("/redeem?effect=frog&user=Alice&key=wrong").Status);
            (int status, string body) = game.Get("/redeem?effect=frog&user=Alice&key=secret");
            Assert.Equal(429, status);
            Assert.Contains("Triggers are only accepted during a fully generated playable level", body);
        }
        finally
        {
            // Clearing the key again lets the other tests' keyless requests keep getting 202.
            game.Main(() => key.Value = "");
        }
    }

    [Fact]
    public void ConsoleCommandsReportAndTrigger()
    {
        // This runs before any login in this test, so the status reports no stored token.
        Assert.True(game.Type("rti-oauth-status", "Stored OAuth token: no"), "no OAuth status report");
        game.EnterLevel();
        Assert.True(game.Type("rti-redeem eventfrog Bob", "Processed targeted valuable ring event: Frog Party"), "rti-redeem did not run Frog Party");
        Assert.True(game.WaitFor(() => Valuables("Valuable Manor Frog", 6f) >= 8), "no frogs near the player");
        // The bits, sub and raid commands are checked by a field of their queued-trigger log
        // (Bits, Gift Count, Raid Viewers), then by what they spawn.
        Assert.True(game.Type("rti-bits boongold 500 Erin", "Bits: 500"), "rti-bits not queued as bits");
        Assert.True(game.WaitFor(() => Valuables("Golden Swirl", 6f) >= 1), "rti-bits boongold spawned nothing");
        Assert.True(game.Type("rti-sub enemyreaper 3 Finn", "Gift Count: 3"), "rti-sub not queued as a gift sub");
        Assert.True(game.WaitFor(() => game.Main(() => UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None).Any(e => e.enemyName == "Reaper"))), "rti-sub spawned no Reaper");
        Assert.True(game.Type("rti-raid enemyreaper 40 Gina", "Raid Viewers: 40"), "rti-raid not queued as a raid");
        Assert.True(game.Type("rti-targets", ", Name: Player"), "rti-targets listed no target");
        // The mark is taken before sending, so both report lines must appear after it; the user
        // named there comes from the earlier rti-redeem.
        int mark = game.Mark;
        game.Host.Send("rti-attribution");
        Assert.True(game.WaitForOutput("RTI attribution lookup:", mark), "no attribution report");
        Assert.True(game.WaitForOutput("User: Bob", mark), "attribution report does not name Bob");
        game.Host.Send("menu");
    }

    [Fact]
    public void MenuShowsTheLoginPageAndTheLaunchConfirmation()
    {
        game.Host.Send("menu");
        Assert.True(game.WaitFor(() => Visible("RTI Twitch Login")), "no RTI Twitch Login button on the main menu");
        game.Host.Send("click RTI Twitch Login");
        Assert.True(game.WaitFor(() => Visible("Connect / Reconnect Twitch") && Visible("Clear Twitch Login") && Visible("Back")), "login page buttons missing");
        Assert.True(game.WaitFor(() => game.Main(() => UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
            .Any(t => t.gameObject.name == "RTI Twitch Login Live Status" && t.text.Contains("OAUTH STATUS:") && t.text.Contains("NOT CONNECTED")))), "no status text");
        game.Host.Send("click Back");
        Assert.True(game.WaitFor(() => !Visible("Connect / Reconnect Twitch")), "Back did not close the page");

        // Singleplayer must open the confirmation page first. The level check right after shows
        // that nothing has started before CONTINUE is clicked.
        game.Host.Send("click Singleplayer");
        Assert.True(game.WaitFor(() => game.Main(() => UnityEngine.Object.FindObjectsByType<MenuPageTwoOptions>(FindObjectsSortMode.None)
            .Any(p => p.GetComponent<MenuPage>().menuHeader.text == "TWITCH INTEGRATION CONFIRMATION" && p.bodyTextMesh.text.Contains("RTI OAuth is")))), "no launch confirmation");
        Assert.False(game.Main(() => SemiFunc.RunIsLevel()));
        game.Host.Send("click CONTINUE");
        Assert.True(game.WaitFor(() => game.Main(() => SemiFunc.RunIsLevel())), "CONTINUE did not start the level");
        game.Host.Send("menu");
    }

    [Fact]
    public void ConfigEditsAreHotReloadedAndBreadcrumbsWritten()
    {
        // The config file under the game root's config folder, which is the file the plug-in
        // watches for edits.
        string path = Path.Combine(game.Host.Root, "config", "dalvino.repo.twitchintegration.cfg");
        ConfigEntry<string> key = KeyEntry();
        try
        {
            // The Replace only changes something while the file holds an empty key line; otherwise
            // the file is written unchanged and the wait below fails.
            File.WriteAllText(path, game.Cfg.Replace("Web Request Key = \n", "Web Request Key = hot\n"));
            Assert.True(game.WaitFor(() => game.Main(() => key.Value) == "hot"), "edited key not picked up");
        }
        finally
        {
            game.Main(() => key.Value = "");
        }
        // The breadcrumb log in the game root records start-up stages, and the awake-completed
        // stage must be among them.
        string crumbs = File.ReadAllText(Path.Combine(game.Host.Root, "RTI-CrashBreadcrumbs.log"));
        Assert.Contains("stage=PLUGIN_AWAKE_COMPLETED", crumbs);
    }

    private static ConfigEntry<string> KeyEntry()
    {
        // The live ConfigEntry comes from the loaded plug-in's Config, so value changes act on the
        // running plug-in.
        BaseUnityPlugin plugin = Chainloader.PluginInfos["dalvino.repo.twitchintegration"].Instance;
        return (ConfigEntry<string>)plugin.Config[new ConfigDefinition("Web Request Config", "Web Request Key")];
    }

    private int Valuables(string name, float radius) => game.Main(() =>
    {
        // PlayerAvatar.instance is the local player, so the count is of valuables whose name
        // contains the text and which lie within the radius of that player (6 units in the tests).
        Vector3 player = PlayerAvatar.instance.transform.position;
        return UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
            .Count(v => v.gameObject.name.Contains(name) && Vector3.Distance(v.transform.position, player) <= radius);
    });

    private List<string> NewText(HashSet<int> old, string parentName) => game.Main(() =>
        UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
            .Where(t => !old.Contains(t.GetInstanceID()) && t.transform.parent != null && t.transform.parent.name == parentName)
            .Select(t => t.text).ToList());

    private bool Visible(string label) => game.Main(() =>
        UnityEngine.Object.FindObjectsByType<REPOButton>(FindObjectsSortMode.None)
            .Any(b => b.gameObject.activeInHierarchy && b.labelTMP != null && b.labelTMP.text == label));
}
