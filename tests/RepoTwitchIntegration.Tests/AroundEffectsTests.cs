/*
 * Integration tests that drive a running game through a shared fixture and check what it does.
 * Each test changes plugin config entries, sends host commands or HTTP requests, and then polls
 * the game log and the Unity scene for the expected result. Set writes config values on the main
 * thread and returns an undo action, which every test runs in finally so no setting leaks into the
 * next test. Find and Texts look up scene objects by GameObject name on the main thread, and Go
 * sends a command and waits for a condition. Timing checks compare the wall-clock moments at which
 * log entries were first seen while polling.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace RepoTwitchIntegration.Tests;

/// <summary>
/// Every test in the "game" collection shares one fixture, and xUnit runs tests in the same
/// collection one at a time, so these tests never drive the game at the same moment.
/// </summary>
[Collection("game")]
public sealed class AroundEffectsTests(GameFixture game)
{
    /// <summary>
    /// GameObject name of each trigger message box; Texts matches it against the parent of each
    /// text object.
    /// </summary>
    private const string Message = "RepoTwitchIntegration Message";
    /// <summary>
    /// GameObject name of the popup that carries the inactive-redeems warning.
    /// </summary>
    private const string Warning = "RepoTwitchIntegration Redeems Inactive Warning";

    // Sets config entries (section, key, value) and gives back an action that restores them.
    private Action Set(params (string Section, string Key, object Value)[] entries) => game.Main(() =>
    {
        // The lookup throws if no plugin with this GUID is loaded, so the test fails before any
        // setting is changed.
        ConfigFile config = Chainloader.PluginInfos["dalvino.repo.twitchintegration"].Instance.Config;
        // Old values are captured before any entry is written. If a key appears twice, both saved
        // values are the original one, so restoring still returns to the state before the call.
        var old = entries.Select(e => (Entry: config[new ConfigDefinition(e.Section, e.Key)], Value: config[new ConfigDefinition(e.Section, e.Key)].BoxedValue)).ToList();
        foreach (var e in entries) config[new ConfigDefinition(e.Section, e.Key)].BoxedValue = e.Value;
        // The undo action goes back to the main thread by itself, so it can be called from the
        // test thread. Several undo actions combined with += run in the order they were added.
        return (Action)(() => game.Main(() => { foreach (var o in old) o.Entry.BoxedValue = o.Value; return 0; }));
    });

    /// <summary>
    /// This FindObjectsByType overload skips inactive objects, so a hidden object counts the same
    /// as a destroyed one. Sorting by InstanceID keeps the result order stable between calls.
    /// </summary>
    private T[] Find<T>(string name) where T : Component => game.Main(() => Object.FindObjectsByType<T>(FindObjectsSortMode.InstanceID).Where(c => c.gameObject.name == name).ToArray());

    /// <summary>
    /// Only texts whose direct parent has the popup's name are returned, in InstanceID order. The
    /// exact-order check on message texts relies on that order.
    /// </summary>
    private string[] Texts(string popup) => game.Main(() => Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.InstanceID)
        .Where(t => t.transform.parent != null && t.transform.parent.name == popup).Select(t => t.text).ToArray());

    /// <summary>
    /// The condition is evaluated on the main thread each time the fixture polls.
    /// </summary>
    private void Go(string line, Func<bool> arrived)
    {
        game.Host.Send(line);
        Assert.True(game.WaitFor(() => game.Main(arrived)), "did not arrive after " + line);
    }

    /// <summary>
    /// Counts non-overlapping occurrences by removing them and dividing the lost length. For
    /// example, "ab ab" with part "ab" gives (5 - 1) / 2 = 2. The part must not be empty, because
    /// its length is the divisor.
    /// </summary>
    private static int Count(string text, string part) => (text.Length - text.Replace(part, "").Length) / part.Length;

    [Fact]
    public void PausedQueueHoldsShopTriggersAndReleasesThemOneByOneInTheNextLevel()
    {
        // Capture is on for subs but off for web requests. Released triggers start 0.5 s after the
        // level begins and come 1 s apart.
        Action restore = Set(("Paused Trigger Queuing", "Enabled", true), ("Paused Trigger Queuing", "Web Request Trigger", false), ("Paused Trigger Queuing", "Twitch Subs", true),
            ("Paused Trigger Queuing", "Delay After Level Start", 0.5f), ("Paused Trigger Queuing", "Time Between Triggers", 1f));
        try
        {
            game.EnterLevel();
            Go("shop", () => SemiFunc.RunIsShop());
            Thread.Sleep(200);
            // Web requests are not a captured category by default: refused with the reason.
            Assert.Contains("Paused capture is disabled for this trigger category.", game.Get("/redeem?effect=boonmedkit&user=dave").Body);
            // Mark is the current end of the game log; Since(mark) returns only what was logged
            // after it.
            int mark = game.Mark;
            game.Host.Send("rti-sub boonmedkit 1 alice");
            game.Host.Send("rti-sub boonmedkit 1 bob");
            Assert.True(game.WaitFor(() => Texts(Message).Count(t => t.Contains("Trigger queued for the next level.")) == 2), "no queued notices");
            Assert.Contains("alice subscribed at Tier 0! Trigger queued for the next level.", Texts(Message));
            Thread.Sleep(300);
            // Queued triggers must not run while still in the shop.
            Assert.DoesNotContain("Boon execution", game.Since(mark));

            var seen = new List<DateTime>();
            game.Host.Send("play");
            Assert.True(game.WaitFor(() =>
            {
                // Each time the count rises, the current time is recorded. This is accurate only
                // to the polling interval.
                int n = Count(game.Since(mark), "Boon execution success");
                if (n > seen.Count) seen.Add(DateTime.UtcNow);
                return n == 2;
            }), "queued triggers were not released");
            string log = game.Since(mark);
            // IndexOf finds the first occurrence, so alice's release must be logged before bob's.
            Assert.True(log.IndexOf("User: alice") < log.IndexOf("User: bob"), "released out of order");
            // Releases are set 1 s apart, and the 0.7 s bound leaves room for polling delay.
            Assert.True(seen[1] - seen[0] > TimeSpan.FromSeconds(0.7), "not released one by one");
            // dave's request was refused earlier, so it must not be released with the queue.
            Assert.DoesNotContain("User: dave", log);
        }
        finally
        {
            restore();
        }
    }

    [Fact]
    public void EventSlotsHoldEventsBeyondTheLimitAndNeverRunOneTypeTwice()
    {
        // Only two events may run at once. Accelerate and Discombobulate last 1 s each, and
        // Hypnosis lasts 2 s.
        Action restore = Set(("Global Options", "Concurrent Event Limit Enabled", true), ("Global Options", "Maximum Concurrent Events", 2),
            ("Event - Accelerate", "Duration", 1f), ("Event - Discombobulate", "Duration", 1f), ("Event - Hypnosis", "Duration", 2f));
        try
        {
            game.EnterLevel();
            int mark = game.Mark;
            var started = new Dictionary<string, DateTime>();
            // All five redeems are sent back to back, so any spacing between their starts comes
            // from the slot and per-type limits.
            foreach (string line in new[] { "rti-redeem eventspeed alice", "rti-redeem eventspeed bob", "rti-redeem eventdiscombobulate carol", "rti-redeem eventhypnosis dan", "rti-redeem eventhypnosis erin" })
            {
                game.Host.Send(line);
            }
            Assert.True(game.WaitFor(() =>
            {
                string log = game.Since(mark);
                foreach (string user in new[] { "alice", "bob", "carol", "dan", "erin" })
                {
                    // The regex matches an executor header followed by indented lines up to "User:
                    // <name>". The first poll that finds this for a user records that user's start
                    // time, and a recorded user is not checked again.
                    if (!started.ContainsKey(user) && log.Contains("Effect executor running on game thread:") && System.Text.RegularExpressions.Regex.IsMatch(log, "Effect executor running on game thread:(\\n  .*)*\\n  User: " + user))
                    {
                        started[user] = DateTime.UtcNow;
                    }
                }
                // Staggered starts take several seconds, so this wait gets a longer limit than the
                // default.
                return started.Count == 5;
            }, 20), "not all events started: " + string.Join(",", started.Keys));
            // carol's event starts while bob's (the same type as alice's) waits; dan's waits for a free slot;
            // erin's Hypnosis waits until dan's gumball is gone.
            Assert.True(started["bob"] - started["alice"] > TimeSpan.FromSeconds(1.5), "the same event type ran twice at once");
            Assert.True(started["carol"] < started["bob"], "a free slot was not used");
            Assert.True(started["dan"] - started["carol"] > TimeSpan.FromSeconds(1.5), "more events ran than the limit");
            Assert.True(started["erin"] - started["dan"] > TimeSpan.FromSeconds(2.5), "Hypnosis ran twice at once");
        }
        finally
        {
            restore();
        }
    }

    [Fact]
    public void TriggerMessagesFollowTheirOptionsAndTheShopShowsTheInactiveWarning()
    {
        // Message boxes go in the lower-left corner with 30 px padding, 20 pt text and 0.8 alpha,
        // and at most two are shown at once. A cheer gives one random boon per 100 bits, up to 3,
        // and paused capture is off so redeems run at once.
        Action restore = Set(("Trigger Message Options", "Location", MessageLocationOption.LowerLeft), ("Trigger Message Options", "Maximum Active Messages", 2),
            ("Trigger Message Options", "Font Size", 20), ("Trigger Message Options", "Transparency", 0.8f), ("Trigger Message Options", "Maximum Width Percent", 10f),
            ("Trigger Message Options", "Padding", 30f), ("Trigger Message Options", "Single Message Duration", 2f), ("Trigger Message Options", "Grouped Message Duration", 2f),
            ("Paused Trigger Queuing", "Enabled", false), ("Twitch Cheer Triggers", "Trigger Per X Bits / Maximum", "100;3"),
            ("Twitch Cheer Triggers", "Random Events", false), ("Twitch Cheer Triggers", "Random Enemies", false), ("Twitch Cheer Triggers", "Random Boons", true));
        try
        {
            game.EnterLevel();
            // The inactive warning must not appear inside a level.
            Assert.Empty(Find<RectTransform>(Warning));
            game.Host.Send("rti-redeem boonmedkit alice");
            game.Host.Send("rti-redeem boonmedkit bob");
            Assert.True(game.WaitFor(() => Texts(Message).Contains("<color=#C77DFF>bob</color> triggered the <color=#7CFF7C>Medkit</color> boon")), "no message for bob");
            // A cheer worth three triggers is announced once, grouped; the oldest message gives way.
            game.Host.Send("rti-test-cheer 300 carol");
            Assert.True(game.WaitFor(() => Texts(Message).Any(t => t.Contains("carol"))), "no message for carol");
            Thread.Sleep(500);
            // Three messages were posted but only two may be active, so alice's, the oldest, has
            // already been dropped.
            Assert.Equal(new[] { "<color=#C77DFF>bob</color> triggered the <color=#7CFF7C>Medkit</color> boon",
                "<color=#C77DFF>carol</color> cheered <color=#FFD84D>300 Bits</color> and triggered the <color=#7CFF7C>x3 random</color> boon" }, Texts(Message));
            RectTransform[] boxes = Find<RectTransform>(Message);
            // RectTransform and component reads must happen on the main thread.
            game.Main(() =>
            {
                // A zero anchorMin anchors the box to the lower-left corner, so the padding shows
                // up directly as its anchored position.
                Assert.Equal(Vector2.zero, boxes[0].anchorMin);
                Assert.True((boxes[0].anchoredPosition - new Vector2(30f, 30f)).magnitude < 0.5f, "not at the padding: " + boxes[0].anchoredPosition);
                Assert.True(boxes[1].anchoredPosition.y > boxes[0].anchoredPosition.y, "newer message not stacked above");
                // The width must stay in this range with the width limit set to 10 percent.
                Assert.InRange(boxes[0].sizeDelta.x, 120f, 192f);
                Assert.Equal(0.8f, boxes[0].GetComponent<Image>().color.a, 3);
                Assert.Equal(20f, boxes[0].GetComponentInChildren<TextMeshProUGUI>().fontSize);
                return 0;
            });
            // Both message durations are 2 s, so a 3 s wait is enough for every box to go.
            Assert.True(game.WaitFor(() => Texts(Message).Length == 0, 3), "messages outlived their duration");

            Go("shop", () => SemiFunc.RunIsShop());
            Assert.True(game.WaitFor(() => Texts(Warning).Length == 1), "no inactive warning in the shop");
            Assert.StartsWith("Twitch redeems are inactive in the shop and van.", Texts(Warning)[0]);
        }
        finally
        {
            restore();
        }
    }

    [Fact]
    public void TimedBoonShowsItsStatusIconAndOverlayUntilItEnds()
    {
        // Celerity lasts 2 s. Icon opacity 80 is read as a percentage and should appear as a
        // CanvasGroup alpha of 0.8.
        Action restore = Set(("Boon - Celerity", "Duration Seconds", 2f), ("Status Effect Overlay", "Icons Enabled", true), ("Status Effect Overlay", "Overlay", true), ("Status Effect Overlay", "Icon Size", 64), ("Status Effect Overlay", "Icon Opacity", 80), ("Status Effect Overlay", "Flash Start Seconds", 0f));
        try
        {
            game.EnterLevel();
            game.Host.Send("rti-redeem booncelerity alice");
            Assert.True(game.WaitFor(() => Find<RectTransform>("RTI StatusEffect Icon - Celerity").Length == 1), "no Celerity icon");
            Assert.Single(Find<RectTransform>("RTI StatusEffect Overlay - booncelerity"));
            Thread.Sleep(400);
            game.Main(() =>
            {
                RectTransform icon = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None).Single(t => t.name == "RTI StatusEffect Icon - Celerity");
                Assert.Equal(new Vector2(64f, 64f), icon.sizeDelta);
                Assert.Equal(0.8f, icon.GetComponent<CanvasGroup>().alpha, 2);
                return 0;
            });
            // The icon and overlay must both be removed once the 2 s boon has ended.
            Assert.True(game.WaitFor(() => Find<RectTransform>("RTI StatusEffect Icon - Celerity").Length == 0 && Find<RectTransform>("RTI StatusEffect Overlay - booncelerity").Length == 0, 6), "icon or overlay outlived the boon");
        }
        finally
        {
            restore();
        }
    }

    [Fact]
    public void BitsWidgetShowsTheCheerThresholdInLevelsOnly()
    {
        // With one trigger per 250 bits, the widget should show "250". Opacity 70 should become a
        // 0.7 alpha.
        Action restore = Set(("Twitch Cheer Triggers", "Trigger Per X Bits / Maximum", "250;1"), ("Widget Options", "Enabled", true), ("Widget Options", "Opacity", 70));
        try
        {
            game.EnterLevel();
            Assert.True(game.WaitFor(() => Find<TextMeshProUGUI>("RTI Widget Bits Threshold").Any(t => t.text == "250")), "no widget with the bits threshold");
            game.Main(() =>
            {
                GameObject root = Object.FindObjectsByType<CanvasGroup>(FindObjectsSortMode.None).Single(g => g.name == "RTI Widget Root").gameObject;
                Assert.Equal(0.7f, root.GetComponent<CanvasGroup>().alpha, 3);
                // The widget must sit directly under the game HUD object.
                Assert.Equal("Game Hud", root.transform.parent.name);
                return 0;
            });
            // Hidden while the escape menu is open, and in the shop.
            game.Host.Send("esc");
            // Find skips inactive objects, so this passes whether the widget is destroyed or only
            // deactivated.
            Assert.True(game.WaitFor(() => Find<RectTransform>("RTI Widget Root").Length == 0), "widget shown under the escape menu");
            game.Host.Send("click Continue");
            Assert.True(game.WaitFor(() => Find<RectTransform>("RTI Widget Root").Length == 1), "widget not back after the escape menu");
            Go("shop", () => SemiFunc.RunIsShop());
            Assert.True(game.WaitFor(() => Find<RectTransform>("RTI Widget Root").Length == 0), "widget shown in the shop");
        }
        finally
        {
            restore();
        }
    }

    [Fact]
    public void LeavingTheLevelDiscardsPendingTriggersAndEndsLevelBoundWork()
    {
        // A Soldier spawn count of 1 lets the test expect exactly one spawned item.
        Action restore = Set(("Boon - Soldier", "Spawn Count", 1));
        try
        {
            game.EnterLevel();
            // Reads the local player's stamina upgrade level, or 0 when the player has no entry
            // yet.
            Func<int> stamina = () => game.Main(() => StatsManager.instance.dictionaryOfDictionaries["playerUpgradeStamina"].GetValueOrDefault(PlayerAvatar.instance.steamID));
            int staminaBefore = stamina();
            int mark = game.Mark;
            game.Host.Send("rti-redeem booncelerity alice");
            game.Host.Send("rti-redeem boonsoldier bob");
            Assert.True(game.WaitFor(() => Count(game.Since(mark), "Boon execution success") == 2), "boons did not run");
            // The spawned item's name is taken from the log, so the count below only covers that
            // item type.
            string item = System.Text.RegularExpressions.Regex.Match(game.Since(mark), "Resolved last item: (.*)").Groups[1].Value.Trim();
            Func<int> items = () => game.Main(() => Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Count(i => i.item != null && i.item.itemName == item));
            Assert.Equal(1, items());
            Assert.Single(Find<RectTransform>("RTI StatusEffect Icon - Celerity"));
            // A 2 s global cooldown keeps carol's and dave's redeems pending when the level ends.
            // Its undo action is added to the same restore chain.
            restore += Set(("Global Options", "Global Cooldown (Seconds)", 2f));
            game.Host.Send("rti-redeem boonmedkit carol");
            game.Host.Send("rti-redeem boonmedkit dave");
            Thread.Sleep(300);
            mark = game.Mark;
            Go("next", () => SemiFunc.RunIsShop());
            // Waiting 2.5 s, longer than the cooldown, gives any trigger that survived the level
            // change time to log a result.
            Thread.Sleep(2500);
            Assert.DoesNotContain("Trigger result:", game.Since(mark));
            Assert.Empty(Find<RectTransform>("RTI StatusEffect Icon - Celerity"));
            Assert.Empty(Find<RectTransform>("RTI StatusEffect Overlay - booncelerity"));
            // The item spawned by the Soldier boon must be gone once the level is left.
            Assert.Equal(0, items());
            // Celerity's temporary upgrade is restored on the player before the level goes.
            Assert.Equal(staminaBefore, stamina());
        }
        finally
        {
            restore();
        }
    }
}
