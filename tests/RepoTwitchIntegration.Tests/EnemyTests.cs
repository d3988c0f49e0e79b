/*
 * Tests enemy spawns triggered by viewers: where the enemies appear, their nameplates and message,
 * their removal when the level ends, random picks by tier, the config and aliases generated for a
 * modded enemy, and the respawn and spawn-as-despawned options. Redeem types the rti-redeem
 * command, waits for the spawn success line and returns only the EnemyParent objects that were not
 * there before, so each check sees just what that redeem added. SetOption writes typed entries in
 * the "Enemy Spawn Trigger Options" section on the main thread.
 */
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RepoTwitchIntegration.Tests;

[Collection("game")]
public sealed class EnemyTests(GameFixture game)
{
    /// <summary>
    /// Lists the expected enemy names for each tier, where tier n is at index n - 1. Random picks
    /// are checked against these lists.
    /// </summary>
    private static readonly string[][] Tiers =
    {
        new[] { "Apex Predator", "Bella", "Birthday Boy", "Elsa", "Gnome", "Peeper", "Shadow Child", "Spewer", "Tick", "Big Slime" },
        new[] { "Animal", "Banger", "Bowtie", "Chef", "Gambit", "Headgrab", "Heart Hugger", "Hidden", "Mentalist", "Oogly", "Rugrat", "Upscream" },
        new[] { "Cleanup Crew", "Clown", "Headman", "Huntsman", "Loom", "Reaper", "Robe", "Snatcher", "Trudge" }
    };

    private List<EnemyParent> Enemies() => game.Main(() => Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None).ToList());

    private List<EnemyParent> Redeem(string command, string user)
    {
        List<EnemyParent> before = Enemies();
        Assert.True(game.Type("rti-redeem " + command + " " + user, "Enemy spawn success"), command + " did not spawn");
        // Compares by reference with the earlier list, so enemies that already existed are left
        // out.
        return Enemies().Where(e => !before.Contains(e)).ToList();
    }

    /// <summary>
    /// The cast only works if T exactly matches the entry's declared type. Otherwise it throws
    /// InvalidCastException.
    /// </summary>
    private void SetOption<T>(string key, T value) => game.Main(() =>
    {
        Plugin plugin = Object.FindObjectsByType<Plugin>(FindObjectsSortMode.None).First();
        ((ConfigEntry<T>)plugin.Config[new ConfigDefinition("Enemy Spawn Trigger Options", key)]).Value = value;
        return true;
    });

    [Fact]
    public void EnemySpawnsAwayFromThePlayerWithNameplateAndMessageAndGoesAtLevelEnd()
    {
        game.EnterLevel();
        int mark = game.Mark;
        Assert.Equal((202, "Queued effect: enemygnome"), game.Get("/redeem?effect=enemygnome&user=GnomeFan"));
        Assert.True(game.WaitForOutput("Enemy spawn success", mark), "no success log line");
        Assert.Contains("enemy: Gnome, user: GnomeFan", game.Since(mark));

        var gnomes = game.Main(() =>
        {
            Vector3 player = PlayerAvatar.instance.transform.position;
            return Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None).Select(e => (e.enemyName, e.Spawned,
                Distance: Vector3.Distance(player, e.transform.position),
                Plate: e.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.text).FirstOrDefault())).ToList();
        });
        // One gnome redeem gives four enemies, and every EnemyParent in the fresh level must be
        // one of them.
        Assert.Equal(4, gnomes.Count);
        Assert.All(gnomes, g =>
        {
            Assert.Equal("Gnome", g.enemyName);
            Assert.True(g.Spawned);
            // Every gnome must spawn between 25 and 250 m from the player.
            Assert.InRange(g.Distance, 25f, 250f);
            Assert.Equal("GnomeFan", g.Plate);
        });
        Assert.True(game.WaitFor(() => game.Main(() => Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
            .Any(t => t.text != null && t.text.Contains("GnomeFan") && t.text.Contains("spawned")))), "no trigger message");

        game.Host.Send("menu");
        // Back at the menu, neither the enemies nor the gnome director may remain.
        Assert.True(game.WaitFor(() => game.Main(() => SemiFunc.MenuLevel() && Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None).Length == 0
            && Object.FindObjectsByType<EnemyGnomeDirector>(FindObjectsSortMode.None).Length == 0)), "enemies outlived the level");
    }

    [Fact]
    public void RandomPicksComeFromTheirTier()
    {
        game.EnterLevel();
        // Redeems three times per tier, and each spawned enemy's name must belong to that tier's
        // list.
        for (int tier = 1; tier <= 3; tier++)
        {
            for (int i = 0; i < 3; i++)
            {
                List<EnemyParent> spawned = Redeem("enemytier" + tier + "random", "Picker");
                Assert.NotEmpty(spawned);
                Assert.All(spawned, e => Assert.Contains(e.enemyName, Tiers[tier - 1]));
            }
        }
        List<EnemyParent> any = Redeem("enemyrandom", "Picker");
        // The untiered random pick may come from any tier's list.
        Assert.Contains(any[0].enemyName, Tiers.SelectMany(t => t));
        game.Host.Send("menu");
    }

    [Fact]
    public void ModdedEnemyGetsItsCommandAliasesAndConfig()
    {
        // Waits until the generated config contains the modded enemy's entries before checking its
        // aliases.
        Assert.True(game.WaitFor(() => game.Cfg.Contains("Big Slime Enabled = true")), "no modded enemy config");
        Assert.Contains("Big Slime Trigger Aliases = enemybigslime;bigslime", game.Cfg);
        game.EnterLevel();
        // The generated command and the configured alias must each spawn exactly one Big Slime.
        Assert.Equal("Big Slime", Assert.Single(Redeem("enemymoddedbigslime", "Slimer")).enemyName);
        Assert.Equal("Big Slime", Assert.Single(Redeem("bigslime", "Slimer")).enemyName);
        game.Host.Send("menu");
    }

    [Fact]
    public void RespawnAndSpawnDespawnedOptionsAreHonoured()
    {
        game.EnterLevel();
        try
        {
            // Respawn off (default): a killed RTI enemy is removed for good.
            EnemyParent killed = Redeem("enemytick", "Killer").Single();
            // 1000 damage is used to kill the tick outright.
            game.Main(() => { killed.Enemy.Health.Hurt(1000, Vector3.zero); return true; });
            // Unity's overloaded == treats a destroyed object as null, which is how removal is
            // detected.
            Assert.True(game.WaitFor(() => game.Main(() => killed == null)), "killed enemy not removed");

            // Respawn on: it only despawns and waits to come back.
            SetOption("RTI Enemies Respawn", true);
            EnemyParent respawning = Redeem("enemytick", "Killer").Single();
            game.Main(() => { respawning.Enemy.Health.Hurt(1000, Vector3.zero); return true; });
            Thread.Sleep(300);
            // With respawn on, the enemy still exists, is not spawned, and has a positive
            // countdown to come back.
            Assert.True(game.Main(() => respawning != null && !respawning.Spawned && respawning.DespawnedTimer > 0f));

            // Spawn as despawned: it arrives in its despawned state, with its time to spawn set.
            SetOption("Spawn as Despawned", true);
            EnemyParent late = Redeem("enemybella", "Late").Single();
            // It arrives with its enabled body inactive and its spawn timer already running.
            Assert.True(game.WaitFor(() => game.Main(() => !late.Spawned && !late.EnableObject.activeSelf && late.DespawnedTimer > 0f)));
        }
        finally
        {
            // Sets both options back to false, whatever the test did before it failed.
            SetOption("RTI Enemies Respawn", false);
            SetOption("Spawn as Despawned", false);
            game.Host.Send("menu");
        }
    }
}
