/*
 * Tests the OAuth login from the menu and from the console, channel-point redeems and power-ups
 * over EventSub, and the EventSub stop and restart commands. All of these run against the Twitch
 * endpoints the fixture serves. CompleteInBrowser does the browser's part of a login: it reads the
 * logged authorize address, requests it without following redirects and hands the callback
 * fragment back to the plug-in. LogIn, Viewer, ShownText, SetCfg and EnterReadyLevel are internal
 * static so that TwitchChatTests can share them. Each test that logs in ends by clearing the
 * login.
 */
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace RepoTwitchIntegration.Tests;

// The Twitch login and EventSub redeems against the Twitch stand-in the fixture starts.
[Collection("game")]
public sealed class TwitchLoginTests(GameFixture game)
{
    [Fact]
    public void LoginFromTheMenuSavesTheTokenAndClearRemovesIt()
    {
        game.Host.Send("menu");
        Assert.True(game.WaitFor(() => game.Main(() => SemiFunc.MenuLevel() && LevelGenerator.Instance == null && UnityEngine.Object.FindObjectsByType<MenuLib.MonoBehaviors.REPOButton>(FindObjectsSortMode.None).Length > 0)), "not at the main menu");
        game.Host.Send("click RTI Twitch Login");
        // StatusPage is empty until the live status text is active, so non-empty means the login
        // page opened.
        Assert.True(game.WaitFor(() => StatusPage(game).Length > 0), "the login page did not open");
        // The mark comes before the click, so CompleteInBrowser reads this login's authorize
        // address and not an earlier one.
        int mark = game.Mark;
        game.Host.Send("click Connect / Reconnect Twitch");
        Assert.Contains("RTI Twitch OAuth Connected", CompleteInBrowser(game, mark));
        // Exactly two subscription lines must follow the mark, one for each redeem type.
        Assert.True(game.WaitFor(() => Regex.Matches(game.Since(mark), "EventSub subscription created").Count == 2), "EventSub did not subscribe both redeem types");
        Assert.True(game.WaitFor(() => StatusPage(game).Contains("CONNECTED</color>") && StatusPage(game).Contains("TWITCH ACCOUNT: streamer")), "status page: " + StatusPage(game));
        Assert.True(game.Type("rti-oauth-status", "validated. Reason: OAuth status command. User: streamer, expires at UTC: "), "rti-oauth-status did not validate the saved token");
        // The saved token lives in the config folder; after the cleared confirmation below the
        // file must be gone.
        string tokenFile = Path.Combine(game.Host.Root, "config", "RepoTwitchIntegration.oauth");
        Assert.True(File.Exists(tokenFile));

        game.Host.Send("click Clear Twitch Login");
        // Clear first asks for confirmation, and nothing is cleared until Yes is clicked.
        Assert.True(game.WaitFor(() => ShownText(game).Contains("Clear Twitch Login?")), "no confirmation");
        Assert.True(game.Type("click Yes", "RTI Twitch OAuth data cleared."), "Clear did not clear");
        Assert.False(File.Exists(tokenFile));
        Assert.True(game.WaitFor(() => StatusPage(game).Contains("NOT CONNECTED")), "status page: " + StatusPage(game));
        game.Host.Send("click Back");
    }

    [Fact]
    public void ViewerRedeemsAndPowerUpsRunTheirEffectWithTheViewersName()
    {
        LogIn(game);
        EnterReadyLevel(game);
        int mark = game.Mark;
        // One session received the redeem; the log then has to report all 8 frogs spawned.
        Assert.Contains("\"sessions\":1", Viewer(game, "/viewer/redeem?title=Frog&user=Alice&cost=100"));
        Assert.True(game.WaitForOutput("Frog Party, asset: Valuable Manor Frog, spawn attempts per target: 8, radius: 3, spawned objects: 8", mark), "no Frog Party for the redeem");
        Assert.True(game.WaitFor(() => ShownText(game).Any(t => t.StartsWith("Alice triggered the frog party event"))), "no message naming Alice");
        Assert.Contains("\"sessions\":1", Viewer(game, "/viewer/powerup?title=Medkit&user=Bob&bits=50"));
        Assert.True(game.WaitFor(() => ShownText(game).Any(t => t.StartsWith("Bob triggered the Medkit boon"))), "no message naming Bob for the power-up");
        // The power-up is queued under its own trigger kind and carries its bits.
        Assert.Contains("Trigger Kind: custompowerupredeem\n  Bits: 50", game.Since(mark));

        // Stopped, the redeem reaches no session; restarted, it subscribes again.
        Assert.True(game.Type("rti-eventsub-stop", "RTI EventSub WebSocket stopped."));
        // After the stop no EventSub session exists, so the redeem reaches no session.
        Assert.Contains("\"sessions\":0", Viewer(game, "/viewer/redeem?title=Frog&user=Alice"));
        mark = game.Mark;
        game.Host.Send("rti-eventsub-restart");
        Assert.True(game.WaitFor(() => Regex.Matches(game.Since(mark), "EventSub subscription created").Count == 2), "EventSub did not subscribe again");
        game.Host.Send("rti-oauth-clear");
        game.Host.Send("menu");
    }

    // Logs in with rti-oauth-new and the stand-in's authorize step, as a browser would.
    internal static void LogIn(GameFixture game)
    {
        int mark = game.Mark;
        game.Host.Send("rti-oauth-new");
        Assert.Contains("RTI Twitch OAuth Connected", CompleteInBrowser(game, mark));
        Assert.True(game.WaitFor(() => Regex.Matches(game.Since(mark), "EventSub subscription created").Count == 2), "EventSub did not subscribe");
    }

    // What the browser does: opens the logged authorize address, then the callback page's script
    // sends the fragment to /oauth/complete.
    private static string CompleteInBrowser(GameFixture game, int mark)
    {
        // The address is the run of non-whitespace after the logged prefix in the output since the
        // mark.
        Assert.True(game.WaitForOutput("Open this URL manually: ", mark), "no authorize address logged");
        string url = Regex.Match(game.Since(mark), "Open this URL manually: (\\S+)").Groups[1].Value;
        using HttpClient browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        Uri callback = browser.GetAsync(url).Result.Headers.Location;
        Assert.Equal("http://localhost:7778/oauth/callback", callback.GetLeftPart(UriPartial.Path));
        // A browser does not send a fragment to the server, so the callback page's script forwards
        // it as a query string; TrimStart drops the leading '#'.
        return browser.GetStringAsync("http://localhost:7778/oauth/complete?" + callback.Fragment.TrimStart('#')).Result;
    }

    // A viewer's action on the stand-in; retried while TwitchChatAPI has not joined the chat yet.
    internal static string Viewer(GameFixture game, string pathAndQuery)
    {
        string body = "";
        // The lambda keeps the latest answer in body. WaitFor's result is not checked: after a
        // timeout, the last answer is returned and the caller's assertion decides.
        game.WaitFor(() => !(body = game.Http.GetStringAsync(game.TwitchUrl + pathAndQuery).Result).Contains("\"clients\":0"));
        return body;
    }

    /// <summary>
    /// Only active texts are returned, with rich-text tags removed, so "&lt;b&gt;Hi&lt;/b&gt;
    /// there" becomes "Hi there".
    /// </summary>
    internal static List<string> ShownText(GameFixture game) => game.Main(() =>
        UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
            .Where(t => t.gameObject.activeInHierarchy && t.text != null)
            .Select(t => Regex.Replace(t.text, "<[^>]+>", "")).ToList());

    // As the player's edit of the .cfg, once it is saved (a reload from disk would undo it before).
    internal static void SetCfg<T>(GameFixture game, string section, string key, T value)
    {
        game.Main(() =>
        {
            BaseUnityPlugin plugin = Chainloader.PluginInfos["dalvino.repo.twitchintegration"].Instance;
            // Main takes a function, so the assignment's value is returned to satisfy it.
            return ((ConfigEntry<T>)plugin.Config[new ConfigDefinition(section, key)]).Value = value;
        });
        // Bools are written in lowercase as in the cfg file. Other values use the invariant
        // culture, so 2f becomes "2" on any locale.
        string text = value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        Assert.True(game.WaitFor(() =>
        {
            string cfg = game.Cfg;
            // The section runs from its header to the next line starting with '[' or to the end of
            // the file. The check needs the whole line "key = value" inside that section, and
            // start >= 0 is tested before Substring is called.
            int start = cfg.IndexOf("[" + section + "]\n");
            int end = cfg.IndexOf("\n[", start + 1);
            return start >= 0 && cfg.Substring(start, (end < 0 ? cfg.Length : end) - start).Contains("\n" + key + " = " + text + "\n");
        }), "config not saved: " + key);
    }

    // Into a fresh level, once the plug-in's event selection (every 0.5 s) and player cache
    // (every 0.25 s) have seen it.
    internal static void EnterReadyLevel(GameFixture game)
    {
        game.EnterLevel();
        // A level is ready once a random event can be picked and the player resolver lists the
        // local avatar as alive.
        Assert.True(game.WaitFor(() => game.Main(() => EventRegistry.GetRandomEvent() != null &&
            RtiTargetPlayerResolver.GetAllPlayers().Any(p => p.Avatar == PlayerAvatar.instance && !p.IsDead))), "level not ready for triggers");
    }

    /// <summary>
    /// The first active status text, or an empty string while the login page is closed.
    /// </summary>
    private static string StatusPage(GameFixture game) => game.Main(() =>
        UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
            .Where(t => t.gameObject.name == "RTI Twitch Login Live Status" && t.gameObject.activeInHierarchy)
            .Select(t => t.text).FirstOrDefault() ?? "");
}
