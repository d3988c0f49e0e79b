namespace RepoTwitchIntegration.Tests;

[Collection("game")]
public sealed class StartTests(GameFixture game)
{
    [Fact]
    public void StartUpLoadsPatchesAndWritesTheConfigInOrder()
    {
        Assert.Contains("Harmony patches applied.", game.Output);
        Assert.Contains("loaded successfully", game.Output);
        string cfg = game.Cfg;
        int global = cfg.IndexOf("[Global Options]");
        int web = cfg.IndexOf("[Web Request Config]");
        Assert.True(global >= 0 && web > global, "sections out of order");
        Assert.Contains("Web Request Port = " + game.Port, cfg);
    }
}
