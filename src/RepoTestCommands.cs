/*
 * Registers developer chat and console commands through REPOLib and implements their handlers.
 * Each handler reads positional arguments with per-argument defaults, then hands the work to the
 * trigger queue, the redeem handler, the EventSub manager, the OAuth manager, the network manager
 * or a diagnostic report builder. RegisterOAuthCommands and Register must both be called for the
 * full set to exist, and each picks an enable check per command. Handlers call CommandSuccess once
 * the forwarded call returns, or only when it reports success, and that plays the debug console's
 * success effect through reflection. The argument helpers return the supplied default instead of
 * throwing on missing, blank or unparsable input.
 */
using REPOLib.Modules;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static class RepoTestCommands
    {
        /// <summary>
        /// OAuth and EventSub commands use AlwaysEnabled, so unlike the commands in Register they
        /// can be run from the splash screen, the main menu or the lobby, and by non-host clients.
        /// </summary>
        public static void RegisterOAuthCommands()
        {
            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-oauth-new",
                "Starts a new Twitch OAuth browser authentication flow. Existing stored OAuth is cleared first.",
                ExecuteOAuthNew,
                NoSuggestions,
                AlwaysEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-oauth-clear",
                "Clears locally stored Twitch OAuth data.",
                ExecuteOAuthClear,
                NoSuggestions,
                AlwaysEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-oauth-status",
                "Shows RTI Twitch OAuth status.",
                ExecuteOAuthStatus,
                NoSuggestions,
                AlwaysEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-eventsub-restart",
                "Restarts the RTI Twitch EventSub WebSocket connection.",
                ExecuteEventSubRestart,
                NoSuggestions,
                AlwaysEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-eventsub-stop",
                "Stops the RTI Twitch EventSub WebSocket connection.",
                ExecuteEventSubStop,
                NoSuggestions,
                AlwaysEnabled,
                false
            ));

            Plugin.Log.LogInfo("RTI OAuth commands registered.");
        }

        /// <summary>
        /// Trigger, redeem and attribution commands use IsEnabled, which also requires the master
        /// client or singleplayer. The rti-net-* commands and rti-targets use
        /// IsNetworkCommandEnabled, which drops that host check so clients can run them.
        /// SuggestEffects is attached wherever the first argument is an effect, reward title or
        /// power-up title.
        /// </summary>
        public static void Register()
        {
            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-redeem",
                "Usage: rti-redeem <effect> [user]",
                ExecuteRedeem,
                SuggestEffects,
                IsEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-bits",
                "Usage: rti-bits <effect> <bits> [user]",
                ExecuteBits,
                SuggestEffects,
                IsEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-sub",
                "Usage: rti-sub <effect> [giftCount] [user]",
                ExecuteSub,
                SuggestEffects,
                IsEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-raid",
                "Usage: rti-raid <effect> <viewers> [user]",
                ExecuteRaid,
                SuggestEffects,
                IsEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-test-cheer",
                "Usage: rti-test-cheer <bits> [user]",
                ExecuteTestCheer,
                NoSuggestions,
                IsEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-test-sub",
                "Usage: rti-test-sub [tier] [user]",
                ExecuteTestSub,
                NoSuggestions,
                IsEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-test-giftsub",
                "Usage: rti-test-giftsub <giftCount> [tier] [user]",
                ExecuteTestGiftSub,
                NoSuggestions,
                IsEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-test-raid",
                "Usage: rti-test-raid <viewers> [user]",
                ExecuteTestRaid,
                NoSuggestions,
                IsEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-test-firstchatter",
                "Usage: rti-test-firstchatter [user]",
                ExecuteTestFirstTimeChatter,
                NoSuggestions,
                IsEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-test-channelpoint",
                "Usage: rti-test-channelpoint <rewardTitleOrAlias> [user]",
                ExecuteTestChannelPointRedeem,
                SuggestEffects,
                IsEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-test-powerup",
                "Usage: rti-test-powerup <powerUpTitleOrAlias> [bits] [user]",
                ExecuteTestCustomPowerUpRedeem,
                SuggestEffects,
                IsEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-test-eventsub-channelpoint",
                "Usage: rti-test-eventsub-channelpoint <rewardTitleOrAlias> [user]",
                ExecuteTestEventSubChannelPointRedeem,
                SuggestEffects,
                IsEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-test-eventsub-powerup",
                "Usage: rti-test-eventsub-powerup <powerUpTitleOrAlias> [bits] [user]",
                ExecuteTestEventSubCustomPowerUpRedeem,
                SuggestEffects,
                IsEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-net-ping-host",
                "Usage: rti-net-ping-host [message]",
                ExecuteNetworkPingHost,
                NoSuggestions,
                IsNetworkCommandEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-net-popup-all",
                "Usage: rti-net-popup-all [message]",
                ExecuteNetworkPopupAll,
                NoSuggestions,
                IsNetworkCommandEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-targets",
                "Usage: rti-targets [enemy|event|boon] [default|target|random|all] [originActorNumber]",
                ExecuteTargetDiagnostic,
                NoSuggestions,
                IsNetworkCommandEnabled,
                false
            ));

            Commands.RegisterCommand(new DebugCommandHandler.ChatCommand(
                "rti-attribution",
                "Usage: rti-attribution [radius] [maxResults]",
                ExecuteAttributionLookup,
                NoSuggestions,
                IsEnabled,
                false
            ));

            Plugin.Log.LogInfo("Repo test commands registered.");
        }

        private static void ExecuteNetworkPingHost(bool isDebugConsole, string[] args)
        {
            // Starting at index 0 makes every argument part of the message, so "rti-net-ping-host
            // hello there" sends "hello there". With no usable argument the default text is sent.
            string message = JoinArgs(args, 0, "RTI network ping");
            Plugin.Log.LogInfo("RTI network ping-host command executed locally.");

            // The status text explains the outcome either way: it is logged as info and followed
            // by CommandSuccess on success, and logged as a warning with no success effect on
            // failure.
            if (RtiNetworkManager.SendDebugTriggerRequestToHost(message, out string status))
            {
                Plugin.Log.LogInfo(status);
                CommandSuccess();
            }
            else
            {
                Plugin.Log.LogWarning(status);
            }
        }

        private static void ExecuteNetworkPopupAll(bool isDebugConsole, string[] args)
        {
            string message = JoinArgs(args, 0, "RTI network popup broadcast");
            Plugin.Log.LogInfo("RTI network popup-all command executed locally.");

            if (RtiNetworkManager.BroadcastDebugPopupToAll(message, out string status))
            {
                Plugin.Log.LogInfo(status);
                CommandSuccess();
            }
            else
            {
                Plugin.Log.LogWarning(status);
            }
        }

        /// <summary>
        /// Joins the non-blank arguments from startIndex onward with single spaces. Example: args
        /// {"a", " ", "b"} with startIndex 0 gives "a b", because the blank entry is dropped. A
        /// null array, one too short, or one whose remaining entries are all blank returns the
        /// fallback. A negative startIndex is clamped to 0 by the loop.
        /// </summary>
        private static string JoinArgs(string[] args, int startIndex, string fallback)
        {
            if (args == null || args.Length <= startIndex)
            {
                return fallback;
            }

            List<string> values = new List<string>();

            for (int i = Math.Max(0, startIndex); i < args.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(args[i]))
                {
                    values.Add(args[i]);
                }
            }

            if (values.Count == 0)
            {
                return fallback;
            }

            return string.Join(" ", values.ToArray());
        }

        /// <summary>
        /// All three arguments are optional. Example: "rti-targets boons all 2" gives Boon,
        /// AllPlayers and actor 2. A bare "rti-targets" gives Event, Default and the local actor
        /// number. A non-numeric third argument also falls back to the local actor.
        /// </summary>
        private static void ExecuteTargetDiagnostic(bool isDebugConsole, string[] args)
        {
            var category = ParseTargetCategory(GetArg(args, 0, "event"));
            var handling = ParseTargetHandling(GetArg(args, 1, "default"));
            int originActorNumber = GetIntArg(args, 2, RtiTargetPlayerResolver.GetLocalActorNumberForDiagnostics());

            string report = RtiTargetPlayerResolver.BuildDiagnosticReport(category, handling, originActorNumber);

            Plugin.Log.LogInfo(report);
            CommandSuccess();
        }

        private static RtiTargetCategory ParseTargetCategory(string value)
        {
            // Null becomes empty and matching ignores case and surrounding spaces, so " Enemies "
            // maps to Enemy. Any unrecognised word, including a typo, silently becomes Event.
            string normalized = (value ?? "").Trim().ToLowerInvariant();

            switch (normalized)
            {
                case "enemy":
                case "enemies":
                    return RtiTargetCategory.Enemy;

                case "boon":
                case "boons":
                    return RtiTargetCategory.Boon;

                case "event":
                case "events":
                default:
                    return RtiTargetCategory.Event;
            }
        }

        private static MultiplayerHandlingOption ParseTargetHandling(string value)
        {
            // Accepts short, joined and hyphenated spellings of each option. Anything
            // unrecognised, including null, maps to Default without a warning.
            string normalized = (value ?? "").Trim().ToLowerInvariant();

            switch (normalized)
            {
                case "target":
                case "targetplayer":
                case "target-player":
                    return MultiplayerHandlingOption.TargetPlayer;

                case "random":
                case "randomplayer":
                case "random-player":
                    return MultiplayerHandlingOption.RandomPlayer;

                case "all":
                case "allplayers":
                case "all-players":
                    return MultiplayerHandlingOption.AllPlayers;

                case "default":
                default:
                    return MultiplayerHandlingOption.Default;
            }
        }

        private static void ExecuteOAuthNew(bool isDebugConsole, string[] args)
        {
            // No result is checked here, so the success effect only means StartNewOAuth returned,
            // not that authentication completed.
            RepoTwitchOAuthManager.StartNewOAuth();
            CommandSuccess();
        }

        private static void ExecuteOAuthClear(bool isDebugConsole, string[] args)
        {
            RepoTwitchOAuthManager.ClearOAuth();
            CommandSuccess();
        }

        private static void ExecuteOAuthStatus(bool isDebugConsole, string[] args)
        {
            // Console commands can also change/remove these files, so
            // refresh the cached state before reporting it.
            Plugin.ReloadConfigFromDisk("OAuth status command");
            // Validation runs after the reload so that it checks the freshly loaded state. The
            // report and popup then reflect that validated state and not stale cached values.
            RepoTwitchOAuthManager.ValidateStoredOAuthNow("OAuth status command");

            Plugin.Log.LogInfo(RepoTwitchOAuthManager.GetStatusReport());
            RepoTwitchOAuthManager.ShowStatusPopup();
            CommandSuccess();
        }

        private static void ExecuteEventSubRestart(bool isDebugConsole, string[] args)
        {
            // Restart and Stop return nothing, so CommandSuccess runs unconditionally after them.
            RepoTwitchRedeemEventSubManager.Restart();
            CommandSuccess();
        }

        private static void ExecuteEventSubStop(bool isDebugConsole, string[] args)
        {
            RepoTwitchRedeemEventSubManager.Stop();
            CommandSuccess();
        }

        private static bool AlwaysEnabled()
        {
            return true;
        }

        private static void ExecuteRedeem(bool isDebugConsole, string[] args)
        {
            // Argument order is effect, then user. Example: "rti-redeem Staff Bob" queues effect
            // "staff" (QueueTestTrigger lowercases it) for user "Bob". With no arguments it queues
            // "eventrandom" for "TestViewer".
            string effect = GetArg(args, 0, "eventrandom");
            string user = GetArg(args, 1, "TestViewer");

            QueueTestTrigger(effect, user, "testcommand", "redeem");

            CommandSuccess();
        }

        private static void ExecuteBits(bool isDebugConsole, string[] args)
        {
            string effect = GetArg(args, 0, "eventrandom");
            // The bits amount sits between the effect and the user, so the user is read from index
            // 2. Example: "rti-bits grenade abc" fails to parse "abc" and uses 100 bits.
            int bits = GetIntArg(args, 1, 100);
            string user = GetArg(args, 2, "TestViewer");

            QueueTestTrigger(effect, user, "testcommand", "bits", bits);

            CommandSuccess();
        }

        private static void ExecuteSub(bool isDebugConsole, string[] args)
        {
            string effect = GetArg(args, 0, "enemyrandom");
            int giftCount = GetIntArg(args, 1, 1);
            string user = GetArg(args, 2, "TestViewer");

            // Only giftCount is meaningful for a sub, so bits and raid viewers are passed as 0.
            QueueTestTrigger(effect, user, "testcommand", "sub", 0, giftCount, 0);

            CommandSuccess();
        }

        private static void ExecuteRaid(bool isDebugConsole, string[] args)
        {
            string effect = GetArg(args, 0, "eventrandom");
            int viewers = GetIntArg(args, 1, 25);
            string user = GetArg(args, 2, "TestViewer");

            // Raid viewers go in the last slot, with bits and gift count zeroed.
            QueueTestTrigger(effect, user, "testcommand", "raid", 0, 0, viewers);

            CommandSuccess();
        }

        private static void ExecuteTestCheer(bool isDebugConsole, string[] args)
        {
            int bits = GetIntArg(args, 0, 100);
            string user = GetArg(args, 1, "TestViewer");

            // The simulated cheer goes through the optional chat API bridge instead of the trigger
            // queue. The success effect plays only when the bridge reports that it handled the
            // cheer.
            if (OptionalTwitchChatApiBridge.SimulateCheer(bits, user))
            {
                CommandSuccess();
            }
        }

        private static void ExecuteTestSub(bool isDebugConsole, string[] args)
        {
            // The tier is passed on as text without parsing, so any word given is forwarded
            // unchanged.
            string tier = GetArg(args, 0, "1");
            string user = GetArg(args, 1, "TestViewer");

            if (OptionalTwitchChatApiBridge.SimulateSub(tier, user))
            {
                CommandSuccess();
            }
        }

        private static void ExecuteTestGiftSub(bool isDebugConsole, string[] args)
        {
            // Argument order differs from rti-test-sub: the gift count comes first, then tier,
            // then user. A bare command simulates 5 tier "1" gifts from TestViewer.
            int giftCount = GetIntArg(args, 0, 5);
            string tier = GetArg(args, 1, "1");
            string user = GetArg(args, 2, "TestViewer");

            if (OptionalTwitchChatApiBridge.SimulateGiftSub(giftCount, tier, user))
            {
                CommandSuccess();
            }
        }

        private static void ExecuteTestRaid(bool isDebugConsole, string[] args)
        {
            int viewers = GetIntArg(args, 0, 25);
            string user = GetArg(args, 1, "TestViewer");

            if (OptionalTwitchChatApiBridge.SimulateRaid(viewers, user))
            {
                CommandSuccess();
            }
        }

        private static void ExecuteTestFirstTimeChatter(bool isDebugConsole, string[] args)
        {
            string user = GetArg(args, 0, "FirstTimeViewer");

            // Feeds the chat message handler directly, with a tag dictionary holding only
            // first-msg set to "1". The test message therefore takes the same path as a real chat
            // message carrying that tag.
            RepoTwitchEventHandler.HandleMessage(
                user,
                "Test first-time chatter message",
                new Dictionary<string, string>
                {
                    { "first-msg", "1" }
                });

            CommandSuccess();
        }

        private static void ExecuteTestChannelPointRedeem(bool isDebugConsole, string[] args)
        {
            string title = GetArg(args, 0, "eventrandom");
            string user = GetArg(args, 1, "TestViewer");

            // A fresh GUID in "N" format (32 hex digits without dashes) gives every test redeem a
            // distinct id. The login is the lowercased user name, and a channel point test carries
            // a cost of 0.
            TwitchRedeemEvent redeem = new TwitchRedeemEvent
            {
                RedeemId = Guid.NewGuid().ToString("N"),
                Kind = TwitchRedeemKind.ChannelPointRedeem,
                RewardTitle = title,
                UserName = user,
                UserLogin = user.ToLowerInvariant(),
                UserInput = "",
                Cost = 0,
                RedeemedAtUtc = DateTime.UtcNow
            };

            // A refusal is not an error. The reason from TryQueueRedeem is logged as a warning and
            // no success effect plays.
            if (TwitchRedeemHandler.TryQueueRedeem(redeem, out string reason))
            {
                CommandSuccess();
            }
            else
            {
                Plugin.Log.LogWarning("Test Channel point redeem was not queued: " + reason);
            }
        }

        private static void ExecuteTestCustomPowerUpRedeem(bool isDebugConsole, string[] args)
        {
            string title = GetArg(args, 0, "enemyrandom");
            int cost = GetIntArg(args, 1, 100);
            string user = GetArg(args, 2, "TestViewer");

            TwitchRedeemEvent redeem = new TwitchRedeemEvent
            {
                RedeemId = Guid.NewGuid().ToString("N"),
                Kind = TwitchRedeemKind.CustomPowerUpRedeem,
                RewardTitle = title,
                UserName = user,
                UserLogin = user.ToLowerInvariant(),
                UserInput = "",
                Cost = Math.Max(0, cost),
                RedeemedAtUtc = DateTime.UtcNow
            };

            if (TwitchRedeemHandler.TryQueueRedeem(redeem, out string reason))
            {
                CommandSuccess();
            }
            else
            {
                Plugin.Log.LogWarning("Test Custom power-up redeem was not queued: " + reason);
            }
        }

        private static void ExecuteTestEventSubChannelPointRedeem(bool isDebugConsole, string[] args)
        {
            string title = GetArg(args, 0, "eventrandom");
            string user = GetArg(args, 1, "TestViewer");

            // This path goes through the EventSub manager's notification simulation instead of
            // building a TwitchRedeemEvent here. The out text is logged as info on success and as
            // a warning on failure.
            if (RepoTwitchRedeemEventSubManager.SimulateChannelPointRedeemNotification(title, user, out string reason))
            {
                Plugin.Log.LogInfo(reason);
                CommandSuccess();
            }
            else
            {
                Plugin.Log.LogWarning(reason);
            }
        }

        private static void ExecuteTestEventSubCustomPowerUpRedeem(bool isDebugConsole, string[] args)
        {
            string title = GetArg(args, 0, "enemyrandom");
            int cost = GetIntArg(args, 1, 100);
            string user = GetArg(args, 2, "TestViewer");

            // The cost is passed through unclamped here, unlike ExecuteTestCustomPowerUpRedeem, so
            // a negative value reaches the EventSub simulation as given.
            if (RepoTwitchRedeemEventSubManager.SimulateCustomPowerUpRedeemNotification(title, cost, user, out string reason))
            {
                Plugin.Log.LogInfo(reason);
                CommandSuccess();
            }
            else
            {
                Plugin.Log.LogWarning(reason);
            }
        }

        private static void ExecuteAttributionLookup(bool isDebugConsole, string[] args)
        {
            // The defaults are a radius of 20 and 20 results. The radius parses with
            // float.TryParse under the current culture, so an unparsable value falls back to 20.
            float radius = GetFloatArg(args, 0, 20f);
            int maxResults = GetIntArg(args, 1, 20);

            // The local player's position is the search centre, so the command logs a warning and
            // returns without the success effect when no local avatar exists.
            if (PlayerAvatar.instance == null)
            {
                Plugin.Log.LogWarning("Cannot run attribution lookup because PlayerAvatar.instance is null.");
                return;
            }

            string report = TriggerAttributionManager.BuildNearbyAttributionReport(
                PlayerAvatar.instance.transform.position,
                radius,
                maxResults
            );

            Plugin.Log.LogInfo(report);
            CommandSuccess();
        }

        /// <summary>
        /// Shared by the rti-redeem, rti-bits, rti-sub and rti-raid handlers. The effect is trimmed
        /// and lowercased and the user is trimmed, so " Staff " and "staff" queue the same effect.
        /// Amounts not relevant to triggerKind stay 0. ReceivedAt uses local time, unlike the UTC
        /// timestamp on redeem events. Both strings come from GetArg, which never returns null or
        /// blank, so the Trim calls are not reached with null.
        /// </summary>
        private static void QueueTestTrigger(
            string effect,
            string user,
            string source,
            string triggerKind,
            int bits = 0,
            int giftCount = 0,
            int raidViewers = 0
        )
        {
            Plugin.QueueTrigger(new TriggerRequest
            {
                Effect = effect.Trim().ToLowerInvariant(),
                User = user.Trim(),
                Source = source,
                TriggerKind = triggerKind,
                BitsAmount = bits,
                GiftCount = giftCount,
                RaidViewers = raidViewers,
                ReceivedAt = DateTime.Now
            });
        }

        /// <summary>
        /// Ignores the partial text and prior arguments and returns a new list with the same fixed
        /// entries on every call. Filtering, if any, is left to the caller.
        /// </summary>
        private static List<string> SuggestEffects(bool isDebugConsole, string partial, string[] args)
        {
            return new List<string>
            {
                "eventrandom",
                "enemyrandom",
                "eventstaff",
                "eventchronoshifters",
                "eventzerogravity",
                "eventminefield",
                "eventgrenade",
                "eventrubberduck",
                "enemyreaper",
                "enemygnome",

                "staff",
                "orb",
                "mines",
                "reaper"
            };
        }

        private static List<string> NoSuggestions(bool isDebugConsole, string partial, string[] args)
        {
            return new List<string>();
        }

        /// <summary>
        /// True only inside an actual run (not the splash screen, main menu, lobby menu or
        /// tutorial) and only on the master client or in singleplayer, so clients cannot queue
        /// triggers locally.
        /// </summary>
        private static bool IsEnabled()
        {
            return !SemiFunc.IsSplashScreen()
                && !SemiFunc.IsMainMenu()
                && !SemiFunc.RunIsLobbyMenu()
                && !SemiFunc.RunIsTutorial()
                && SemiFunc.IsMasterClientOrSingleplayer();
        }

        private static bool IsNetworkCommandEnabled()
        {
            // The same run-state checks as IsEnabled but without the master-client requirement, so
            // network commands also work on clients.
            return !SemiFunc.IsSplashScreen()
                && !SemiFunc.IsMainMenu()
                && !SemiFunc.RunIsLobbyMenu()
                && !SemiFunc.RunIsTutorial();
        }

        /// <summary>
        /// Treats a blank or whitespace-only argument like a missing one. Example: args {"", "Bob"}
        /// at index 0 returns the fallback, not "".
        /// </summary>
        private static string GetArg(string[] args, int index, string fallback)
        {
            if (args == null || args.Length <= index)
            {
                return fallback;
            }

            if (string.IsNullOrWhiteSpace(args[index]))
            {
                return fallback;
            }

            return args[index];
        }

        /// <summary>
        /// Missing, blank, non-numeric or out-of-range text such as "99999999999" returns the
        /// fallback. Negative numbers are accepted as parsed.
        /// </summary>
        private static int GetIntArg(string[] args, int index, int fallback)
        {
            if (args == null || args.Length <= index)
            {
                return fallback;
            }

            if (int.TryParse(args[index], out int value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// The same rules as GetIntArg but for floats.
        /// </summary>
        private static float GetFloatArg(string[] args, int index, float fallback)
        {
            if (args == null || args.Length <= index)
            {
                return fallback;
            }

            if (float.TryParse(args[index], out float value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Looks up CommandSuccessEffect on the live DebugCommandHandler by reflection on every
        /// call, public or not, and invokes it with no arguments. A missing handler instance, a
        /// missing method or an exception thrown by the call is silently ignored. A command
        /// therefore never fails just because the success effect could not be played.
        /// </summary>
        private static void CommandSuccess()
        {
            if (DebugCommandHandler.instance == null)
            {
                return;
            }

            var commandSuccessEffectMethod = DebugCommandHandler.instance.GetType()
                .GetMethod("CommandSuccessEffect", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

            if (commandSuccessEffectMethod == null)
            {
                return;
            }

            try
            {
                commandSuccessEffectMethod.Invoke(DebugCommandHandler.instance, null);
            }
            catch
            {
            }
        }
    }
}
