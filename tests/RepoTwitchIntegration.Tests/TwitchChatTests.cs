/*
 * Sends viewer actions (chat messages, cheers, subs, gift subs, raids, first-time chats and TTS)
 * to the fixture's Twitch server. It then checks what the plug-in queues, shows on screen and
 * spawns. The static helpers come from TwitchLoginTests and set config entries, enter a ready
 * level and read visible text. Chat wraps Viewer and asserts that exactly one chat client received
 * the action. Queued splits the log since a mark into per-trigger blocks, so each test can count
 * triggers per viewer. Config changes are undone in finally, since later tests share the same
 * game.
 */
using Strobotnik.Klattersynth;
using TMPro;
using UnityEngine;
using static RepoTwitchIntegration.Tests.TwitchLoginTests;

namespace RepoTwitchIntegration.Tests;

// Chat, cheers, subs, raids, first-time chatters and TTS from the Twitch stand-in's chat,
// through the TwitchChatAPI stand-in the host loads from the plug-in folder.
[Collection("game")]
public sealed class TwitchChatTests(GameFixture game)
{
    [Fact]
    public void ChatCommandRunsTheEffectThenHoldsTheViewerUntilTheCooldownNotice()
    {
        // The 2 s cooldowns keep the off-cooldown notice inside the 5 s wait below; the alias
        // enables the frog chat command.
        SetCfg(game, "Chat Commands Triggers", "Enabled", true);
        SetCfg(game, "Chat Commands Triggers", "Event Cooldown Seconds", 2f);
        SetCfg(game, "Chat Commands Triggers", "Per-User Cooldown Seconds", 2f);
        SetCfg(game, "Trigger Aliases", "Frog Party ! chat command", true);
        try
        {
            EnterReadyLevel(game);
            // With the master switch off, a chat command is claimed and ignored.
            SetCfg(game, "Twitch Integration", "Enabled", false);
            SetCfg(game, "Global Options", "Extended Logging", true);
            // Each phase takes its own mark, so log checks see only what followed the matching
            // message.
            int mark = game.Mark;
            Chat("user=Oscar&message=!rti frog");
            Assert.True(game.WaitForOutput("Ignored RTI chat command because Twitch Integration or Chat Commands Triggers are disabled.\n  User: Oscar", mark), "chat command not ignored with Twitch Integration off");
            SetCfg(game, "Twitch Integration", "Enabled", true);
            mark = game.Mark;
            // Two identical commands back to back: the first runs, the second falls inside the
            // per-user cooldown, so exactly one queued block is expected.
            Chat("user=Carol&message=!rti frog");
            Chat("user=Carol&message=!rti frog");
            Assert.True(game.WaitFor(() => ShownText(game).Any(t => t.StartsWith("Carol triggered the frog party event"))), "no Frog Party message naming Carol");
            // The wait is 5 s, longer than the 2 s cooldown, so the notice has time to appear.
            Assert.True(game.WaitFor(() => ShownText(game).Contains("Carol's commands are off cooldown"), 5), "no off-cooldown notice");
            Assert.Single(Queued(mark, "Carol"));
        }
        finally
        {
            // The switches go back to off and the cooldowns back to 600 s, so later tests do not
            // see chat commands enabled or short cooldowns.
            SetCfg(game, "Twitch Integration", "Enabled", true);
            SetCfg(game, "Global Options", "Extended Logging", false);
            SetCfg(game, "Chat Commands Triggers", "Enabled", false);
            SetCfg(game, "Chat Commands Triggers", "Event Cooldown Seconds", 600f);
            SetCfg(game, "Chat Commands Triggers", "Per-User Cooldown Seconds", 600f);
            SetCfg(game, "Trigger Aliases", "Frog Party ! chat command", false);
            game.Host.Send("menu");
        }
    }

    [Fact]
    public void CheerQueuesItsConfiguredTrigger()
    {
        EnterReadyLevel(game);
        int mark = game.Mark;
        Chat("cheer", "user=Erin&bits=250");
        // The check matches only the start of the message, because the chosen trigger is not
        // fixed.
        Assert.True(game.WaitFor(() => ShownText(game).Any(t => t.StartsWith("Erin cheered 250 Bits and triggered the "))), "no cheer message");
        // 100 bits per trigger, at most 1.
        Assert.Contains("Trigger Kind: cheer\n  Bits: 250\n", Assert.Single(Queued(mark, "Erin")));
        game.Host.Send("menu");
    }

    [Fact]
    public void SubsAndGiftSubsSpawnTheirConfiguredEnemies()
    {
        EnterReadyLevel(game);
        int mark = game.Mark;
        // The wait below requires 3 queued triggers for the tier-2 sub and 2 for the gift of two
        // subs.
        Chat("sub", "user=Frank&tier=2");
        Chat("giftsub", "user=Gina&count=2&tier=1");
        Assert.True(game.WaitFor(() => ShownText(game).Any(t => t.StartsWith("Gina Gifted 2 Subs and spawned "))), "no gift sub message");
        Assert.True(game.WaitFor(() => Queued(mark, "Frank").Count == 3 && Queued(mark, "Gina").Count == 2), "wrong number of queued triggers");
        // Subscriber attribution is read from enemy nameplates whose text equals the viewer's
        // name.
        Assert.True(game.WaitFor(() => NamedEnemies("Gina") > 0 && NamedEnemies("Frank") > 0), "no enemies with the subscribers' names");
        game.Host.Send("menu");
    }

    [Fact]
    public void RaidOfFourOrMoreViewersSendsRaidGnomes()
    {
        EnterReadyLevel(game);
        int mark = game.Mark;
        // The 3-viewer raid is below the threshold and must queue nothing. The 8-viewer raid must
        // name at least one group of four gnomes.
        Chat("raid", "user=Tiny&viewers=3");
        Chat("raid", "user=Hank&viewers=8");
        Assert.True(game.WaitForOutput("Raid of 8: up to 8 Gnomes will arrive in groups of four", mark), "no raid gnomes");
        Assert.True(game.WaitFor(() => game.Main(() => UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None)
            .Count(e => e.enemyName == "Gnome" && e.GetComponentsInChildren<TextMeshProUGUI>(true).Any(t => t.text == "Hank")) >= 4)), "no gnomes named Hank");
        // This is checked after the second raid's gnomes have appeared, although the small raid
        // was sent first.
        Assert.Empty(Queued(mark, "Tiny"));
        game.Host.Send("menu");
    }

    [Fact]
    public void FirstTimeChatterTriggersOnlyOnTheirFirstMessage()
    {
        EnterReadyLevel(game);
        int mark = game.Mark;
        // Without first=true the message is plain chat and queues nothing. Ivy's message carries
        // the first-time flag and must queue exactly one trigger.
        Chat("user=Regular&message=hello again");
        Chat("user=Ivy&message=hi all&first=true");
        Assert.True(game.WaitFor(() => ShownText(game).Any(t => t.StartsWith("Ivy First-Time Chatted and spawned "))), "no first-time chatter message");
        Assert.Single(Queued(mark, "Ivy"));
        Assert.Empty(Queued(mark, "Regular"));
        game.Host.Send("menu");
    }

    [Fact]
    public void TtsChatCommandAndRedeemSpeakOnThePlayer()
    {
        // The TTS redeem arrives through an EventSub session, which needs the login;
        // rti-oauth-clear in finally logs out again.
        LogIn(game);
        SetCfg(game, "Twitch TTS Trigger", "TTS Command", true);
        SetCfg(game, "Twitch TTS Trigger", "TTS Redeem", true);
        try
        {
            EnterReadyLevel(game);
            int mark = game.Mark;
            // The bare command with no text comes first, then the one with text; both carry the
            // first-time flag.
            Chat("user=Dave&message=!rti tts&first=true");
            Chat("user=Dave&message=!rti tts hello there&first=true");
            Assert.True(game.WaitFor(() => Spoken("hello there")), "the chat command's text was not spoken");
            // The TTS command is claimed: no first-time chatter trigger, and the bare command queues nothing.
            Assert.Single(Queued(mark, "Dave"));
            // "sessions":1 means one EventSub session received the redeem, whose input text is
            // then expected to be spoken.
            Assert.Contains("\"sessions\":1", Viewer(game, "/viewer/redeem?title=Speak&user=Jill&cost=10&input=hello from jill"));
            Assert.True(game.WaitFor(() => Spoken("hello from jill")), "the redeem's text was not spoken");
        }
        finally
        {
            SetCfg(game, "Twitch TTS Trigger", "TTS Command", false);
            SetCfg(game, "Twitch TTS Trigger", "TTS Redeem", false);
            game.Host.Send("rti-oauth-clear");
            game.Host.Send("menu");
        }
    }

    [Fact]
    public void LaunchConfirmationShowsTheChatConnection()
    {
        game.Host.Send("menu");
        // The main menu counts as reached when the menu level is loaded, no level generator exists
        // and menu buttons are present.
        Assert.True(game.WaitFor(() => game.Main(() => SemiFunc.MenuLevel() && LevelGenerator.Instance == null && UnityEngine.Object.FindObjectsByType<MenuLib.MonoBehaviors.REPOButton>(FindObjectsSortMode.None).Length > 0)), "not at the main menu");
        // The confirmation text reflects the chat connection, so the page is opened only after the
        // bridge reports it is connected.
        Assert.True(game.WaitFor(() => OptionalTwitchChatApiBridge.IsConnected(out _, out _, out _)), "TwitchChatAPI did not connect");
        game.Host.Send("click Singleplayer");
        Assert.True(game.WaitFor(() => game.Main(() => UnityEngine.Object.FindObjectsByType<MenuPageTwoOptions>(FindObjectsSortMode.None)
            .Any(p => p.bodyTextMesh.text.Contains("Twitch API is <color=") && p.bodyTextMesh.text.Contains(">connected</color> (streamer).")))), "the confirmation does not show the chat as connected");
        game.Host.Send("click CONTINUE");
        game.Host.Send("menu");
    }

    private void Chat(string query) => Chat("chat", query);

    /// <summary>
    /// Viewer retries while no client is joined. The assertion then requires exactly one, so each
    /// action reaches the host's chat connection once.
    /// </summary>
    private void Chat(string kind, string query) => Assert.Contains("\"clients\":1", Viewer(game, "/viewer/" + kind + "?" + query));

    // The "Queued trigger" log blocks for this viewer since mark.
    private List<string> Queued(int mark, string user) =>
        game.Since(mark).Split("Queued trigger:\n").Skip(1).Where(b => b.StartsWith("  User: " + user + "\n")).ToList();

    /// <summary>
    /// Inactive children are included, so a nameplate counts even while hidden.
    /// </summary>
    private int NamedEnemies(string user) => game.Main(() => UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None)
        .Count(e => e.GetComponentsInChildren<TextMeshProUGUI>(true).Any(t => t.text == user)));

    /// <summary>
    /// Either speech path counts: a TTSVoice with the text, or a Klattersynth Speech that spoke it.
    /// </summary>
    private bool Spoken(string text) => game.Main(() =>
        UnityEngine.Object.FindObjectsByType<TTSVoice>(FindObjectsSortMode.None).Any(v => v.voiceText == text) ||
        UnityEngine.Object.FindObjectsByType<Speech>(FindObjectsSortMode.None).Any(s => s.spokenText == text));
}
