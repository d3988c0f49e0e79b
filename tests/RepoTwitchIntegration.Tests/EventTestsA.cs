/*
 * Tests one event of each handler kind in a live level: valuable and item rings, timed player
 * effects, slowing zones, a gnome group, grenade drops, a hunting Loom, a held gumball machine,
 * and a random event that must choose only enabled events. Each test enters a level and uses Set
 * to shorten or narrow the event's config. Set returns the previous value so a finally can restore
 * it. The test then sends the rti-redeem command and waits for the plug-in's success line. Spawned
 * objects are found as root GameObjects by exact name, distance from the player is measured
 * horizontally, and Shown matches the on-screen trigger message in full.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RepoTwitchIntegration.Tests;

// Events eventspeed … eventhypnosis and eventrandom, one test per handler kind, each in a fresh level.
[Collection("game")]
public sealed class EventTestsA(GameFixture game)
{
    /// <summary>
    /// Sets a typed entry on the main thread and returns its previous value for the finally block
    /// to pass back. T must exactly match the entry's type, or the cast throws.
    /// </summary>
    private T Set<T>(string section, string key, T value) => game.Main(() =>
    {
        ConfigEntry<T> entry = (ConfigEntry<T>)Chainloader.PluginInfos["dalvino.repo.twitchintegration"].Instance.Config[new ConfigDefinition(section, key)];
        T old = entry.Value;
        entry.Value = value;
        return old;
    });

    // src's player list is refreshed every 0.25 s, so a trigger right after the rebuild could still see the old avatar.
    private void EnterLevel()
    {
        game.EnterLevel();
        Thread.Sleep(300);
    }

    // Triggers as the console does and waits for src's success line; each further part must be in it.
    private void Redeem(string command, string user, string success, params string[] parts)
    {
        int mark = game.Mark;
        game.Host.Send("rti-redeem " + command + " " + user);
        // If the wait fails, the assertion message is all the log written since the mark.
        Assert.True(game.WaitForOutput("Event execution success:\n  " + success, mark), game.Since(mark));
        string log = game.Since(mark);
        // The checked text starts at the first success line and runs to the end of the log, so the
        // extra parts may appear anywhere after it.
        string line = log.Substring(log.IndexOf("Event execution success:"));
        Assert.All(parts, p => Assert.Contains(p, line));
    }

    /// <summary>
    /// Only parentless objects with exactly this name count, so child objects with the same name
    /// are ignored.
    /// </summary>
    private List<GameObject> Roots(string name) => game.Main(() => Object.FindObjectsByType<GameObject>(FindObjectsSortMode.InstanceID)
        .Where(g => g.name == name && g.transform.parent == null).ToList());

    /// <summary>
    /// Measures distance on the ground plane and ignores height. An offset of (3, 2, 4) gives 5.
    /// </summary>
    private float FlatDistance(GameObject g) => game.Main(() =>
    {
        Vector3 d = g.transform.position - PlayerAvatar.instance.transform.position;
        return new Vector2(d.x, d.z).magnitude;
    });

    /// <summary>
    /// Tests pass the event name in lower case. The whole text must match, with the event's name in
    /// red.
    /// </summary>
    private bool Shown(string user, string eventName) => game.Main(() => Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
        .Any(t => t.text == "<color=#C77DFF>" + user + "</color> triggered the <color=#FF0000>" + eventName + "</color> event"));

    [Fact]
    public void ValuableRingSpawnsActiveFrogsAroundThePlayerAndBreaksThemAtTheEnd()
    {
        EnterLevel();
        // A 1 s duration lets the frogs break within the 5-unit wait below.
        float duration = Set("Event - Frog Party", "Duration", 1f);
        try
        {
            // The success line must report 8 spawn attempts, a radius of 3 and 8 spawned frogs.
            Redeem("eventfrog", "a9frog", "Processed targeted valuable ring event: Frog Party, asset: Valuable Manor Frog, spawn attempts per target: 8, radius: 3, spawned objects: 8");
            List<GameObject> frogs = Roots("Valuable Manor Frog(Clone)");
            Assert.Equal(8, frogs.Count);
            // Around the radius of 3, any horizontal distance from 0.5 to 6.5 m is accepted.
            Assert.All(frogs, f => Assert.InRange(FlatDistance(f), 0.5f, 6.5f));
            // Every frog's Trap must be switched on.
            Assert.True(game.WaitFor(() => game.Main(() => frogs.All(f => f.GetComponent<Trap>().trapActive))), "frogs not activated");
            Assert.True(Shown("a9frog", "frog party"));
            // Once the duration is over, no frog roots may remain.
            Assert.True(game.WaitFor(() => Roots("Valuable Manor Frog(Clone)").Count == 0, 5), "frogs not broken after the duration");
        }
        finally
        {
            Set("Event - Frog Party", "Duration", duration);
        }
    }

    [Fact]
    public void ItemRingSpawnsLiveDuctTapedGrenadesThatExplode()
    {
        EnterLevel();
        // The item ring must report 3 attempts and 3 grenades spawned.
        Redeem("eventgrenade", "a9boom", "Spawned targeted item ring event: Explosive, asset: Duct Taped Grenade, spawn attempts per target: 3, spawned objects: 3");
        List<GameObject> grenades = Roots("Item Grenade Duct Taped(Clone)");
        Assert.Equal(3, grenades.Count);
        Assert.All(grenades, g => Assert.InRange(FlatDistance(g), 0.5f, 6.5f));
        // Not equippable: the toggle is locked for players, yet the event's own toggle starts the fuse.
        Assert.True(game.WaitFor(() => game.Main(() => grenades.All(g => g.GetComponent<ItemToggle>().disabled && g.GetComponent<ItemGrenade>().isActive))), "grenades not live");
        Assert.True(Shown("a9boom", "explosive"));
        // The grenades must be gone and at least one explosion root must be present, within 6
        // units.
        Assert.True(game.WaitFor(() => Roots("Item Grenade Duct Taped(Clone)").Count == 0 && Roots("Part Prefab Explosion(Clone)").Count > 0, 6), "grenades did not explode");
    }

    [Fact]
    public void PlayerEffectsApplyToTheLocalPlayerAndWearOff()
    {
        EnterLevel();
        // Both durations are cut to 1 s, so both effects should wear off within the final wait.
        float speedDuration = Set("Event - Accelerate", "Duration", 1f);
        float confuseDuration = Set("Event - Discombobulate", "Duration", 1f);
        try
        {
            Redeem("eventspeed", "a9fast", "Applied targeted player effect event: Accelerate, duration: 1 seconds, strength: 20, target count: 1");
            // While the effect is active, sprint and move speed must both read 25.
            Assert.True(game.WaitFor(() => game.Main(() => PlayerController.instance.SprintSpeed == 25f && PlayerController.instance.MoveSpeed == 25f)), "speed not applied");
            Redeem("eventdiscombobulate", "a9dizzy", "Applied targeted player effect event: Discombobulate, duration: 1 seconds");
            // Discombobulate shows as a pupil size override different from 1.
            Assert.True(game.WaitFor(() => game.Main(() => PlayerAvatar.instance.pupilSizeOverride != 1f)), "pupils not overridden");
            Assert.True(Shown("a9fast", "accelerate") && Shown("a9dizzy", "discombobulate"));
            // Worn off means sprint speed 3, move speed 1 and a pupil override of 1.
            Assert.True(game.WaitFor(() => game.Main(() => PlayerController.instance.SprintSpeed == 3f && PlayerController.instance.MoveSpeed == 1f && PlayerAvatar.instance.pupilSizeOverride == 1f), 5), "effects did not wear off");
        }
        finally
        {
            Set("Event - Accelerate", "Duration", speedDuration);
            Set("Event - Discombobulate", "Duration", confuseDuration);
        }
    }

    [Fact]
    public void ChronoshiftersSlowThePlayerInsideAZoneUntilItShrinksAway()
    {
        EnterLevel();
        const string section = "Event - Chronoshifters";
        (string key, float value)[] settings = { ("Duration", 1f), ("Spawn Radius Minimum", 0f), ("Spawn Radius Maximum", 0f), ("Maximum Vertical Offset", 0f), ("Zone Grow Seconds", 0.1f), ("Zone Linger Seconds", 0.5f), ("Zone Shrink Seconds", 0.1f) };
        // Stores the old values in the same order as settings, so the finally block restores them
        // by index.
        float[] old = settings.Select(s => Set(section, s.key, s.value)).ToArray();
        try
        {
            Redeem("eventchronoshifters", "a9time", "Chronoshifters started.\n  Duration: 1");
            Assert.NotEmpty(Roots("RTI Timezones Zone - Custom Purple Sphere"));
            // Inside the zone, the player's time scale must be 0.1 and the speed multiplier 0.5.
            Assert.True(game.WaitFor(() => game.Main(() => PlayerController.instance.overrideTimeScale == 0.1f && PlayerController.instance.overrideSpeedMultiplier == 0.5f)), "player not slowed in the zone");
            Assert.True(Shown("a9time", "chronoshifters"));
            // The zone and camera vignette roots must be gone and the time scale back to 1, within
            // 6 units.
            Assert.True(game.WaitFor(() => Roots("RTI Timezones Zone - Custom Purple Sphere").Count == 0 && Roots("RTI Timezones Camera Vignette").Count == 0
                && game.Main(() => PlayerController.instance.overrideTimeScale == 1f), 6), "zones not cleaned up");
        }
        finally
        {
            for (int i = 0; i < settings.Length; i++) Set(section, settings[i].key, old[i]);
        }
    }

    [Fact]
    public void GnomestormSendsANamedGnomeGroupAfterThePlayer()
    {
        EnterLevel();
        // Limits the event to a single group, so the counts below are fixed.
        int groups = Set("Event - Gnomestorm", "Number of Gnome Groups", 1);
        try
        {
            // One group means 4 gnomes spawned and 4 directed.
            Redeem("eventgnomestorm", "a9gnome", "Started Gnomestorm event:", "Enemy: Gnome\n  Spawned objects: 4\n  Directed objects: 4\n  Groups per target: 1");
            List<GameObject> gnomes = Roots("Enemy - Gnome(Clone)");
            Assert.Equal(4, gnomes.Count);
            // The gnomes must appear between 19 and 31 m from the player, measured horizontally.
            Assert.All(gnomes, g => Assert.InRange(FlatDistance(g), 19f, 31f));
            Assert.True(game.WaitFor(() => game.Main(() => gnomes.All(g => g.GetComponentsInChildren<TextMeshProUGUI>(true).Any(t => t.text == "a9gnome")))), "nameplates missing");
            // The gnome director must be attacking, with the local player as its target.
            Assert.True(game.WaitFor(() => game.Main(() => EnemyGnomeDirector.instance != null && EnemyGnomeDirector.instance.currentState == EnemyGnomeDirector.State.AttackPlayer
                && EnemyGnomeDirector.instance.playerTarget == PlayerAvatar.instance)), "gnomes not sent after the player");
            Assert.True(Shown("a9gnome", "gnomestorm"));
        }
        finally
        {
            Set("Event - Gnomestorm", "Number of Gnome Groups", groups);
            // Leaves the level so the gnomes do not carry over.
            game.Type("menu", "Now in");
        }
    }

    [Fact]
    public void GrenadeArrheaDropsALiveGrenadeAtThePlayersFeet()
    {
        EnterLevel();
        // One grenade keeps the single-grenade checks below exact.
        int count = Set("Event - Grenade-arrhea", "Number of Grenades", 1);
        try
        {
            int mark = game.Mark;
            Redeem("eventgrenadepoop", "a9poop", "Started Grenade-arrhea event:", "Grenade item: Grenade\n  Grenades per target: 1");
            GameObject grenade = Assert.Single(Roots("Item Grenade Explosive(Clone)"));
            // A horizontal distance under 0.1 m means it landed at the player's feet.
            Assert.True(FlatDistance(grenade) < 0.1f);
            // A null grenade is accepted, because it may already have exploded and been destroyed.
            Assert.True(game.WaitFor(() => game.Main(() => grenade == null || grenade.GetComponent<ItemGrenade>().isActive)), "grenade not live");
            Assert.True(Shown("a9poop", "grenade-arrhea"));
            // The finish line must report the user, one grenade spawned and no spawns skipped.
            Assert.True(game.WaitForOutput("Grenade-arrhea finished:\n  User: a9poop\n  Grenades spawned: 1\n  Skipped spawns: 0", mark, 6));
            Assert.True(game.WaitFor(() => Roots("Item Grenade Explosive(Clone)").Count == 0 && Roots("Part Prefab Explosion(Clone)").Count > 0, 5), "grenade did not explode");
        }
        finally
        {
            Set("Event - Grenade-arrhea", "Number of Grenades", count);
        }
    }

    [Fact]
    public void HuntedLoomFollowsThePlayerAndGoesAtLevelEnd()
    {
        EnterLevel();
        Redeem("eventhunted", "a9hunt", "Started Hunted event:", "Enemy: Loom\n  Spawned objects: 1\n  Controlled Looms: 1");
        GameObject loom = Assert.Single(Roots("Enemy - Loom(Clone)"));
        // The Loom must appear between 17 and 31 m from the player, measured horizontally.
        Assert.InRange(FlatDistance(loom), 17f, 31f);
        // Its EnemyShadow must target the local player, and its nameplate must show the user.
        Assert.True(game.WaitFor(() => game.Main(() => loom.GetComponentInChildren<EnemyShadow>(true).playerTarget == PlayerAvatar.instance
            && loom.GetComponentsInChildren<TextMeshProUGUI>(true).Any(t => t.text == "a9hunt"))), "loom not hunting the player with its nameplate");
        Assert.True(game.Main(() => loom.GetComponent<EnemyParent>().Spawned && loom.GetComponentInChildren<EnemyShadow>() != null), "loom not spawned and active");
        Assert.True(Shown("a9hunt", "hunted"));
        int mark = game.Mark;
        // Entering a new level ends the current one. The Loom must be gone, and its controller
        // must log that it finished.
        game.EnterLevel();
        Assert.Empty(Roots("Enemy - Loom(Clone)"));
        Assert.True(game.WaitForOutput("Hunted Loom controller finished:\n  Object: destroyed/despawned", mark));
    }

    [Fact]
    public void HypnosisSpawnsAHeldGumballMachineThatBreaksAtTheEnd()
    {
        EnterLevel();
        // A 1 s duration lets the gumball break within the 6-unit wait below.
        float duration = Set("Event - Hypnosis", "Duration", 1f);
        try
        {
            Redeem("eventhypnosis", "a9hypno", "Started Hypnosis event:", "Asset: Valuable Museum Gumball\n  Duration: 1\n  Spawned objects: 1");
            GameObject gumball = Assert.Single(Roots("Valuable Museum Gumball(Clone)"));
            // The gumball machine must spawn between 1.4 and 3.6 m from the player, measured
            // horizontally.
            Assert.InRange(FlatDistance(gumball), 1.4f, 3.6f);
            // It counts as held when its PhysGrabObject reports grabbed.
            Assert.True(game.WaitFor(() => game.Main(() => gumball.GetComponent<PhysGrabObject>().grabbed)), "gumball not held");
            Assert.True(Shown("a9hypno", "hypnosis"));
            Assert.True(game.WaitFor(() => Roots("Valuable Museum Gumball(Clone)").Count == 0, 6), "gumball not broken after the duration");
        }
        finally
        {
            Set("Event - Hypnosis", "Duration", duration);
        }
    }

    [Fact]
    public void RandomEventPicksOnlyFromEnabledEvents()
    {
        EnterLevel();
        // Hungry Books is the only event left enabled, so the random pick is known in advance.
        EventDefinition book = EventRegistry.Events.First(e => e.Command == "eventbook");
        List<ConfigEntry<bool>> others = game.Main(() =>
        {
            // The config section is "Event - " plus ConfigName, or plus Name when ConfigName is
            // empty. Only entries that are currently on are collected and switched off, so the
            // finally turns the same ones back on and leaves already-disabled events off.
            List<ConfigEntry<bool>> entries = EventRegistry.Events.Where(e => e != book)
                .Select(e => (ConfigEntry<bool>)Chainloader.PluginInfos["dalvino.repo.twitchintegration"].Instance.Config[new ConfigDefinition("Event - " + (e.ConfigName == "" ? e.Name : e.ConfigName), "Enabled")])
                .Where(entry => entry.Value).ToList();
            entries.ForEach(entry => entry.Value = false);
            return entries;
        });
        try
        {
            // Waits until the selection reflects the config: the book is selectable and it is the
            // only selectable event.
            Assert.True(game.WaitFor(() => game.Main(() => EventRegistry.IsEventSelectable(book) && EventRegistry.Events.Count(EventRegistry.IsEventSelectable) == 1)), "selection not republished");
            int mark = game.Mark;
            Assert.Equal(202, game.Get("/redeem?effect=eventrandom&user=a9rand").Status);
            // The random event must resolve to Hungry Books.
            Assert.True(game.WaitForOutput("Event execution success:\n  Processed targeted valuable ring event: Hungry Books", mark), game.Since(mark));
            Assert.Single(Roots("Valuable Wizard Chomp Book(Clone)"));
            Assert.True(Shown("a9rand", "hungry books"));
        }
        finally
        {
            game.Main(() => { others.ForEach(entry => entry.Value = true); return 0; });
            // Waits until every event's command resolves again. The result of this wait is not
            // checked.
            game.WaitFor(() => game.Main(() => EventRegistry.Events.All(e => EventRegistry.GetEventByCommand(e.Command) != null)));
            game.Type("menu", "Now in");
        }
    }
}
