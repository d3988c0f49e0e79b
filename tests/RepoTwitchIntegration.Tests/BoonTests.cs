/*
 * Tests the plug-in's boons in a live level: temporary stat upgrades, invisibility to enemies, a
 * zero-gravity fairy, valuables, van charge, item spawns, and a random pick from the web endpoint.
 * Most tests trigger a boon by typing the rti-redeem console command as alice and waiting for the
 * plug-in's log text, then inspect objects on the main thread through game.Main. WithDurations
 * shortens the timed boons for a single test and restores their saved values in a finally. Named
 * and HasMessage find spawned objects by name prefix and on-screen trigger messages by exact text.
 */
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RepoTwitchIntegration.Tests;

[Collection("game")]
public sealed class BoonTests(GameFixture game)
{
    /// <summary>
    /// These are the boons whose Duration Seconds entry WithDurations changes. A timed boon missing
    /// from this list would keep its configured length.
    /// </summary>
    private static readonly string[] TimedBoons = { "Celerity", "Cloudstrider", "Fairy", "Invisibility", "Protein" };

    [Fact]
    public void TemporaryUpgradeBoonsRaiseUpgradesWithIconsThenRestoreThem()
    {
        game.EnterLevel();
        // A duration of 1.5 s lets every restore happen within the five-unit waits below.
        WithDurations(1.5f, () =>
        {
            int mark = game.Mark;
            // One mark is taken before all three boons, so each restore line is searched for from
            // this point.
            foreach (string boon in new[] { "Celerity", "Cloudstrider", "Protein" })
            {
                Redeem("boon" + boon.ToLowerInvariant(), "RTI temporary upgrade boon applied:\n  Effect: " + boon);
                Assert.True(HasMessage(boon), boon + " message");
            }
            // Protein enlarges the avatar's visuals, so a scale above 1.2 within the bounded wait
            // shows it has taken effect.
            Assert.True(game.WaitFor(() => game.Main(() => PlayerAvatar.instance.playerAvatarVisuals.transform.localScale.x) > 1.2f, 3), "Protein scale");
            game.Main(() =>
            {
                PlayerAvatar avatar = PlayerAvatar.instance;
                // These are the boosted values. Compare them with the restored values checked
                // later: sprint 4.2 against 3, energy 100 against 40, and extra jumps 10 against
                // 0.
                Assert.Equal(4.2f, PlayerController.instance.SprintSpeed, 3);
                Assert.Equal(100f, PlayerController.instance.EnergyStart);
                Assert.Equal(10, PlayerController.instance.JumpExtra);
                Assert.Equal(3f, avatar.upgradeTumbleWings);
                Assert.True(avatar.physGrabber.grabStrength > 1f);
                // There is one status icon per active boon, so three in total.
                Assert.Equal(3, Named("RTI StatusEffect Icon - ").Length);
                return 0;
            });
            foreach (string boon in new[] { "Celerity", "Cloudstrider", "Protein" })
            {
                // Each boon logs its own restore line once its 1.5 s duration has ended.
                Assert.True(game.WaitForOutput("RTI temporary upgrade boon restore completed:\n  Effect: " + boon, mark, 5), boon + " restore");
            }
            // Both the icons and the scale must return, with the scale back to exactly 1.
            Assert.True(game.WaitFor(() => game.Main(() => Named("RTI StatusEffect Icon - ").Length == 0 && PlayerAvatar.instance.playerAvatarVisuals.transform.localScale.x == 1f), 3), "icons and scale back");
            game.Main(() =>
            {
                Assert.Equal(3f, PlayerController.instance.SprintSpeed);
                Assert.Equal(40f, PlayerController.instance.EnergyStart);
                Assert.Equal(0, PlayerController.instance.JumpExtra);
                Assert.Equal(0f, PlayerAvatar.instance.upgradeTumbleWings);
                Assert.Equal(1f, PlayerAvatar.instance.physGrabber.grabStrength);
                return 0;
            });
        });
    }

    [Fact]
    public void InvisibilityHidesThePlayerFromEnemiesUntilItEnds()
    {
        game.EnterLevel();
        WithDurations(1.5f, () =>
        {
            Redeem("booninvisibility", "Boon: Invisibility");
            Assert.True(HasMessage("Invisibility"));
            string steamId = game.Main(() => PlayerAvatar.instance.steamID);
            // Invisibility adds the player's steam ID to the enemy director's no-vision list. The
            // test checks that the ID is present now and removed later.
            Assert.Contains(steamId, game.Main(() => EnemyDirector.instance.debugNoVision.ToList()));
            Assert.Single(game.Main(() => Named("RTI StatusEffect Icon - Invisibility")));
            // The ID and the icon must both be gone within the bounded wait.
            Assert.True(game.WaitFor(() => game.Main(() => !EnemyDirector.instance.debugNoVision.Contains(steamId) && Named("RTI StatusEffect Icon - ").Length == 0), 5), "no-vision and icon removed");
        });
    }

    [Fact]
    public void FairyFollowsThePlayerWithZeroGravityUntilItsTimerEnds()
    {
        game.EnterLevel();
        WithDurations(2f, () =>
        {
            Redeem("boonfairy", "Fairy host-authoritative native Zero Gravity Staff affect started.");
            Assert.True(HasMessage("Fairy"));
            game.Main(() =>
            {
                // There must be exactly one fairy object, with a zero-gravity affect bound to the
                // local player.
                GameObject fairy = Assert.Single(Named("RTI Fairy - Native Zero Gravity Staff Affect"));
                Assert.Same(PlayerAvatar.instance, fairy.GetComponent<SemiAffect>().playerAvatar);
                Assert.NotNull(fairy.GetComponent<SemiAffectZeroGravity>());
                return 0;
            });
            // A prefix match counts every fairy object, and all of them must be gone after the 2 s
            // timer.
            Assert.True(game.WaitFor(() => game.Main(() => Named("RTI Fairy - ").Length == 0), 5), "fairy ended");
        });
    }

    [Fact]
    public void ValuableBoonsSpawnTheGoldenBananaAndADonationBagWithItsValue()
    {
        game.EnterLevel();
        Redeem("boongold", "Gold banana replacement applied.");
        // Redeem returns the mark taken before the donation command, so the checks below read only
        // the donation's log.
        int mark = Redeem("boondonation", "Executed Donation boon:");
        Assert.True(HasMessage("Gold") && HasMessage("Donation"));
        Assert.True(game.WaitForOutput("Spawned bag records: 1", mark));
        // Parses the number from the first "Applied value: N" line after the mark.
        int value = int.Parse(Regex.Match(game.Since(mark), @"Applied value: (\d+)").Groups[1].Value);
        // ScalingExtract: 0.20-0.75 of the level's haul goal, to the nearest thousand.
        int goal = game.Main(() => RoundDirector.instance.haulGoal);
        // The log must show the current haul goal as the base for the calculation.
        Assert.Contains("Calculation base label: Current extraction requirement\n  Calculation base value: " + goal + "\n", game.Since(mark));
        // The ±500 margin covers rounding to the nearest thousand. For a goal of 10000, the
        // accepted range is 1500 to 8000.
        Assert.InRange(value, goal / 5 - 500, goal * 3 / 4 + 500);
        game.Main(() =>
        {
            // The gold banana is a golden swirl valuable with an extra visual child attached.
            GameObject gold = Assert.Single(Named("Valuable Museum Golden Swirl(Clone)"));
            Assert.NotNull(gold.transform.Find("RTI Gold Banana Visual"));
            GameObject bag = Assert.Single(Named("Surplus Valuable - "));
            // The donation bag's current dollar value must equal the value that was logged.
            Assert.Equal(value, bag.GetComponent<ValuableObject>().dollarValueCurrent);
            return 0;
        });
    }

    [Fact]
    public void EnergizeTheVanAddsChargeToTheChargingStation()
    {
        game.EnterLevel();
        // Sets the charge to a known 0.5 so the boon's increase can be measured.
        game.Main(() => Object.FindFirstObjectByType<ChargingStation>().chargeFloat = 0.5f);
        Redeem("boonenergizethevan", "Executed Energize the Van boon:");
        Assert.True(HasMessage("Energize the Van"));
        // Charge goes from 0.5 to 0.7, so here the boon adds 0.2, compared to three decimal
        // places.
        Assert.Equal(0.7f, game.Main(() => Object.FindFirstObjectByType<ChargingStation>().chargeFloat), 3);
    }

    [Fact]
    public void ItemBoonsSpawnNearThePlayerAndLevelBoundWeaponsGoAtLevelEnd()
    {
        game.EnterLevel();
        // Takes a copy of the purchase counts, so later changes to the live dictionary do not
        // alter the snapshot.
        Dictionary<string, int> owned = game.Main(() => new Dictionary<string, int>(StatsManager.instance.itemsPurchased));
        Redeem("boonmedkit", "Executed Medkit boon:");
        Redeem("boonupgrade", "Boon: Upgrade");
        Redeem("boonsoldier", "Boon: Soldier");
        Assert.True(HasMessage("Soldier"));
        game.Main(() =>
        {
            Assert.Single(Named("Item Health Pack "));
            ItemAttributes upgrade = Assert.Single(Named("Item Upgrade ")).GetComponent<ItemAttributes>();
            // The upgrade boon records one extra purchase of its item. GetValueOrDefault counts an
            // item not yet in the dictionary as 0.
            Assert.Equal(owned.GetValueOrDefault(upgrade.item.name) + 1, StatsManager.instance.itemsPurchased.GetValueOrDefault(upgrade.item.name));
            // Only one equippable item exists in the level: the Soldier weapon.
            Assert.Single(Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None));
            Vector3 player = PlayerAvatar.instance.transform.position;
            // Every item, including the medkit and the upgrade, must be within 4 m of the player.
            Assert.All(Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None), item => Assert.InRange(Vector3.Distance(item.transform.position, player), 0f, 4f));
            return 0;
        });
        // "next" moves on to another level, and the test waits for the "Now in" output.
        Assert.True(game.Type("next", "Now in"));
        Assert.True(game.WaitFor(() => game.Main(() => Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None).Length == 0)), "weapon left");
    }

    [Fact]
    public void RandomBoonFromTheWebEndpointRunsAnEnabledBoon()
    {
        game.EnterLevel();
        WithDurations(1f, () =>
        {
            int mark = game.Mark;
            var (status, body) = game.Get("/redeem?effect=boonrandom&user=carol");
            // Compares status and trimmed body as a single tuple.
            Assert.Equal((202, "Queued effect: boonrandom"), (status, body.Trim()));
            Assert.True(game.WaitForOutput("Boon execution success", mark), "no boon ran");
            // The boon's name is taken from the log's "Random boon selected: X." line.
            string name = Regex.Match(game.Since(mark), @"Random boon selected: (.+)\.").Groups[1].Value;
            Assert.Contains(name, game.Main(() => BoonRegistry.Boons.Select(b => b.Name).ToList()));
            // The message must name the web user, carol, rather than the default alice.
            Assert.True(HasMessage(name, "carol"), name);
            // If a timed boon was chosen, this waits for its icon or fairy to go. For any other
            // boon, the count is zero straight away.
            Assert.True(game.WaitFor(() => game.Main(() => Named("RTI StatusEffect Icon - ").Length + Named("RTI Fairy - ").Length == 0), 5), "timed boon ended");
        });
    }

    /// <summary>
    /// Types the redeem command for user alice, asserts that the expected text appears, and returns
    /// the mark taken before typing.
    /// </summary>
    private int Redeem(string command, string expected)
    {
        int mark = game.Mark;
        Assert.True(game.Type("rti-redeem " + command + " alice", expected), command + ": " + expected);
        return mark;
    }

    /// <summary>
    /// Calls Unity directly without game.Main, so every caller here wraps it in game.Main. By
    /// default only active objects are found.
    /// </summary>
    private static GameObject[] Named(string prefix) =>
        Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject).Where(g => g.name.StartsWith(prefix)).ToArray();

    // The in-game trigger message: "<viewer> triggered the <boon> boon".
    private bool HasMessage(string boon, string user = "alice") =>
        game.WaitFor(() => game.Main(() => Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
            .Any(t => t.text == "<color=#C77DFF>" + user + "</color> triggered the <color=#7CFF7C>" + boon + "</color> boon")), 3);

    // Shortens the timed boons' durations for one test and puts them back.
    private void WithDurations(float seconds, Action test)
    {
        // Reads the Duration Seconds entry of each timed boon from the "Boon - <name>" section on
        // the main thread.
        ConfigEntryBase[] entries = game.Main(() => TimedBoons.Select(b => Object.FindFirstObjectByType<Plugin>().Config[new ConfigDefinition("Boon - " + b, "Duration Seconds")]).ToArray());
        object[] saved = entries.Select(e => e.BoxedValue).ToArray();
        // Writes the same boxed float to every entry, so all five boons share one duration during
        // the test.
        game.Main(() => { foreach (ConfigEntryBase e in entries) e.BoxedValue = seconds; return 0; });
        try
        {
            test();
        }
        finally
        {
            game.Main(() => { for (int i = 0; i < entries.Length; i++) entries[i].BoxedValue = saved[i]; return 0; });
        }
    }
}
