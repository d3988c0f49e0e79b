/*
 * Turns two kinds of Twitch input into TriggerRequests queued through Plugin.QueueTrigger: chat
 * messages that begin with the configured TTS command name, and channel-point or custom power-up
 * redeems that carry user input. BuildTriggerResult later turns a queued request into a
 * TriggerResult, and TryExecute applies it as a "lovepotionmessages" player effect locally and
 * broadcasts it over the network. Both intake paths share one cooldown. CanUseCooldown reads
 * lastTtsTriggerUtc under CooldownLock, and MarkCooldown writes it through a callback handed to
 * RtiAdmissionReceipts.Commit after a successful queue. SanitizeTtsMessage runs at intake, in
 * BuildTriggerResult and in TryExecute, so each stage sees single-spaced text of at most 280
 * characters.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Queues and executes Twitch TTS requests through the existing Love Potion custom-message receiver pipeline.
    /// </summary>
    public static class RtiTwitchTtsTriggerManager
    {
        /// <summary>
        /// Used both as the request's Effect and as the result's SelectedCommand.
        /// </summary>
        public const string EffectKey = "twitchtts";
        public const string EffectName = "Twitch TTS";
        /// <summary>
        /// The cut is made after line breaks, tabs and doubled spaces are collapsed, so it counts
        /// visible characters.
        /// </summary>
        private const int MaximumTtsMessageLength = 280;
        /// <summary>
        /// MarkCooldown passes this same key to both Schedule and Cancel.
        /// </summary>
        private const string OffCooldownNotificationKey = "twitch-tts-command";


        /// <summary>
        /// Guards lastTtsTriggerUtc across callers. DateTime.MinValue means no TTS has been marked
        /// yet, and CanUseCooldown treats that as ready.
        /// </summary>
        private static readonly object CooldownLock = new object();
        private static DateTime lastTtsTriggerUtc = DateTime.MinValue;

        /// <summary>
        /// Returns false when the message is not a usable TTS command: integration off, command
        /// disabled, no name match, or empty text. It returns true when the cooldown blocks the
        /// command, and otherwise the result of queueing.
        /// </summary>
        public static bool TryQueueFromChatMessage(string user, string message, Dictionary<string, string> tags)
        {
            if (!RepoTwitchTriggerOptions.TwitchIntegrationEnabled)
                return false;

            if (!RtiTwitchTtsTriggerOptions.CommandEnabled)
                return false;

            if (!TryExtractChatCommandText(message, out string ttsMessage))
                return false;

            // Chat supplies no login, so an empty user name falls straight through to
            // "TwitchViewer".
            string viewerName = GetSafeViewerName(user, "");

            if (!CanUseCooldown(DateTime.UtcNow, out string cooldownReason))
            {
                Plugin.Log.LogInfo(
                    "Twitch TTS chat command ignored because cooldown is active:\n" +
                    $"  User: {viewerName}\n" +
                    $"  Reason: {cooldownReason}");

                // Returning true marks the command as handled even though nothing was queued.
                return true;
            }

            // ReceivedAt uses local time, while cooldown checks and marks use DateTime.UtcNow.
            TriggerRequest request = new TriggerRequest
            {
                Effect = EffectKey,
                User = viewerName,
                Source = "twitch",
                QueueDisplayName = RtiTwitchTtsTriggerOptions.ChatCommandName,
                TriggerKind = "ttscommand",
                TtsMessage = ttsMessage,
                ReceivedAt = DateTime.Now
            };

            bool queued = Plugin.QueueTrigger(request, out string queueMessage);

            if (queued)
            {
                // The cooldown is marked only through this callback after a successful queue, so a
                // rejected queue leaves the next command free to try again.
                RtiAdmissionReceipts.Commit(request, () => MarkCooldown(DateTime.UtcNow));

                Plugin.Log.LogInfo(
                    "Queued Twitch TTS chat command:\n" +
                    $"  User: {viewerName}\n" +
                    $"  Command: {RtiTwitchTtsTriggerOptions.ChatCommandName}\n" +
                    $"  Message: {ttsMessage}");
            }
            else
            {
                Plugin.Log.LogWarning(
                    "Twitch TTS chat command was received but not queued:\n" +
                    $"  User: {viewerName}\n" +
                    $"  Reason: {queueMessage}");
            }

            return queued;
        }

        /// <summary>
        /// Returns false only for a null redeem, disabled settings or blank input. Past those
        /// checks it returns true whether the redeem was queued, blocked by cooldown or rejected,
        /// and responseText carries the cooldown reason or QueueTrigger's message.
        /// </summary>
        public static bool TryHandleRedeem(TwitchRedeemEvent redeem, string kindDisplayName, out string responseText)
        {
            responseText = "";

            if (redeem == null)
                return false;

            if (!RepoTwitchTriggerOptions.TwitchIntegrationEnabled)
                return false;

            if (!RtiTwitchTtsTriggerOptions.RedeemEnabled)
                return false;

            // Input is sanitized before the blank check, so a redeem containing only whitespace or
            // line breaks is not treated as TTS.
            string ttsMessage = SanitizeTtsMessage(redeem.UserInput);

            if (string.IsNullOrWhiteSpace(ttsMessage))
                return false;

            string viewerName = GetSafeViewerName(redeem.UserName, redeem.UserLogin);

            if (!CanUseCooldown(DateTime.UtcNow, out string cooldownReason))
            {
                responseText = cooldownReason;

                Plugin.Log.LogInfo(
                    $"Twitch TTS {kindDisplayName} ignored because cooldown is active:\n" +
                    $"  User: {viewerName}\n" +
                    $"  Title: {redeem.RewardTitle}\n" +
                    $"  Reason: {cooldownReason}");

                return true;
            }

            TriggerRequest request = new TriggerRequest
            {
                Effect = EffectKey,
                User = viewerName,
                Source = "twitch",
                QueueDisplayName = redeem.RewardTitle ?? "",
                TriggerKind = redeem.Kind == TwitchRedeemKind.CustomPowerUpRedeem
                    ? "ttscustompowerup"
                    : "ttschannelpoint",
                BitsAmount = redeem.Kind == TwitchRedeemKind.CustomPowerUpRedeem
                    ? Math.Max(0, redeem.Cost)
                    : 0,
                TtsMessage = ttsMessage,
                ReceivedAt = DateTime.Now
            };

            // responseText is overwritten with QueueTrigger's message, and that message is what
            // the warning below logs on failure.
            bool queued = Plugin.QueueTrigger(request, out responseText);

            if (queued)
            {
                RtiAdmissionReceipts.Commit(request, () => MarkCooldown(DateTime.UtcNow));

                Plugin.Log.LogInfo(
                    $"Accepted Twitch TTS {kindDisplayName}:\n" +
                    $"  User: {viewerName}\n" +
                    $"  Title: {redeem.RewardTitle}\n" +
                    $"  Message: {ttsMessage}\n" +
                    $"  Cost: {Math.Max(0, redeem.Cost)}");
            }
            else
            {
                Plugin.Log.LogWarning(
                    $"Twitch TTS {kindDisplayName} was received but not queued:\n" +
                    $"  User: {viewerName}\n" +
                    $"  Title: {redeem.RewardTitle}\n" +
                    $"  Reason: {responseText}");
            }

            return true;
        }

        /// <summary>
        /// Sanitizes again so a TtsMessage that reached the request without passing through either
        /// intake method still obeys the length and whitespace rules. A null or blank message
        /// yields "Ignored"; otherwise the result is "Success" and carries the cleaned text.
        /// </summary>
        public static TriggerResult BuildTriggerResult(TriggerRequest request)
        {
            if (request == null)
            {
                return new TriggerResult
                {
                    Status = "Ignored",
                    Effect = EffectKey,
                    User = "unknown",
                    Message = "Twitch TTS request was null.",
                    ResultType = "twitchTts",
                    SelectedName = EffectName,
                    SelectedCommand = EffectKey
                };
            }

            string ttsMessage = SanitizeTtsMessage(request.TtsMessage);

            if (string.IsNullOrWhiteSpace(ttsMessage))
            {
                return new TriggerResult
                {
                    Status = "Ignored",
                    Effect = request.Effect,
                    User = request.User,
                    Message = "Twitch TTS message was blank.",
                    ResultType = "twitchTts",
                    SelectedName = EffectName,
                    SelectedCommand = EffectKey
                };
            }

            return new TriggerResult
            {
                Status = "Success",
                Effect = request.Effect,
                User = request.User,
                Message = "Twitch TTS selected.",
                ResultType = "twitchTts",
                SelectedName = EffectName,
                SelectedCommand = EffectKey,
                TtsMessage = ttsMessage
            };
        }

        /// <summary>
        /// Sanitizes the result's text once more. A blank message or an empty target list makes it
        /// return false before anything is applied.
        /// </summary>
        public static bool TryExecute(TriggerResult result, out string message)
        {
            message = "";

            if (result == null)
            {
                message = "TriggerResult was null.";
                return false;
            }

            string ttsMessage = SanitizeTtsMessage(result.TtsMessage);

            if (string.IsNullOrWhiteSpace(ttsMessage))
            {
                message = "Twitch TTS message was blank.";
                return false;
            }

            // Targets are resolved under the Boon category with the TTS multiplayer setting,
            // relative to the result's OriginActorNumber. The resolver's reason is kept for both
            // the failure message and the success log.
            List<RtiTargetPlayerInfo> targets = RtiTargetPlayerResolver.ResolveTargets(
                RtiTargetCategory.Boon,
                RtiTwitchTtsTriggerOptions.MultiplayerHandling,
                result.OriginActorNumber,
                false,
                out string targetReason);

            if (targets.Count == 0)
            {
                message =
                    "No valid Twitch TTS targets were found.\n" +
                    $"  Reason: {targetReason}";

                return false;
            }

            // Duration and effect data come from RtiLoveManager, so TTS reuses the love potion
            // message effect's timing and data format.
            float duration = RtiLoveManager.DurationSeconds;
            string effectData = RtiLoveManager.BuildCustomMessageEffectData(ttsMessage);

            bool applied = RtiPlayerEffectManager.ApplyLocalIfTargeted(
                "lovepotionmessages",
                EffectName,
                duration,
                1f,
                targets,
                result.User,
                result.TriggerId,
                out string localApplyReason,
                effectData);

            // The broadcast receives the same effect id, duration, 1f value, targets and effect
            // data as the local apply, so the effect is built from the same parameters on both
            // sides.
            bool sentToClients = RtiNetworkManager.BroadcastPlayerEffectSync(
                result,
                "lovepotionmessages",
                EffectName,
                duration,
                1f,
                targets,
                effectData);

            message =
                "Twitch TTS executed:\n" +
                $"  User: {result.User}\n" +
                $"  Trigger ID: {result.TriggerId}\n" +
                $"  Duration: {duration.ToString("0.###")}\n" +
                $"  Multiplayer handling: {RtiTwitchTtsTriggerOptions.MultiplayerHandling}\n" +
                $"  Targets: {FormatTargetsForLog(targets)}\n" +
                $"  Target reason: {targetReason}\n" +
                $"  Applied locally: {applied}\n" +
                $"  Local apply reason: {localApplyReason}\n" +
                $"  Network sync sent: {sentToClients}\n" +
                $"  Message: {ttsMessage}";

            // Counts as executed if either step succeeded; false only when the local apply and the
            // network sync both failed.
            return applied || sentToClients;
        }

        /// <summary>
        /// Blocks while a "tts" admission receipt is still pending, then compares the time elapsed
        /// since lastTtsTriggerUtc against the cooldown. Both checks are skipped when the cooldown
        /// is 0.001 seconds or less.
        /// </summary>
        private static bool CanUseCooldown(DateTime nowUtc, out string reason)
        {
            reason = "";

            if (RtiTwitchTtsTriggerOptions.CooldownSeconds > 0.001f
                && RtiAdmissionReceipts.HasPending("tts"))
            {
                reason = "A Twitch TTS request is awaiting host acceptance.";
                return false;
            }

            float cooldown = RtiTwitchTtsTriggerOptions.CooldownSeconds;

            // The 0.001 threshold treats zero and near-zero configured values as disabled.
            if (cooldown <= 0.001f)
                return true;

            lock (CooldownLock)
            {
                if (lastTtsTriggerUtc == DateTime.MinValue)
                    return true;

                double secondsSinceLast = (nowUtc - lastTtsTriggerUtc).TotalSeconds;

                if (secondsSinceLast >= cooldown)
                    return true;

                // Example: with a cooldown of 30 and 12.4 seconds since the last trigger, 17.6
                // seconds remain and Math.Ceiling reports "18 second(s) remaining".
                double secondsRemaining = cooldown - secondsSinceLast;
                reason = $"Twitch TTS cooldown has {Math.Ceiling(secondsRemaining).ToString("0")} second(s) remaining.";
                return false;
            }
        }


        private static void MarkCooldown(DateTime nowUtc)
        {
            float cooldown = RtiTwitchTtsTriggerOptions.CooldownSeconds;

            // With the cooldown disabled, the timestamp is not recorded and any scheduled
            // off-cooldown notice under this key is cancelled.
            if (cooldown <= 0.001f)
            {
                RtiOffCooldownNotificationManager.Cancel(OffCooldownNotificationKey);
                return;
            }

            lock (CooldownLock)
            {
                lastTtsTriggerUtc = nowUtc;
            }

            string commandName = RtiTwitchTtsTriggerOptions.ChatCommandName;

            // The notice is due at nowUtc plus the cooldown. The lambda rereads CommandEnabled and
            // OffCooldownNotificationsEnabled each time it is invoked, not at scheduling time.
            RtiOffCooldownNotificationManager.Schedule(
                OffCooldownNotificationKey,
                nowUtc.AddSeconds(cooldown),
                commandName + " is off cooldown.",
                () => RtiTwitchTtsTriggerOptions.CommandEnabled
                    && RtiChatCommandTriggerOptions.OffCooldownNotificationsEnabled);
        }

        /// <summary>
        /// Matches the command name case-insensitively at the start of the message and sanitizes
        /// the remainder. For example, "  !TTS hello   world" with the name "!tts" yields "hello
        /// world". The result is false if nothing is left after sanitizing.
        /// </summary>
        private static bool TryExtractChatCommandText(string message, out string ttsMessage)
        {
            ttsMessage = "";

            if (string.IsNullOrWhiteSpace(message))
                return false;

            string commandName = RtiTwitchTtsTriggerOptions.ChatCommandName;

            if (string.IsNullOrWhiteSpace(commandName))
                return false;

            // Only leading whitespace is trimmed before matching; the text after the name is
            // trimmed later by SanitizeTtsMessage.
            string cleanMessage = message.TrimStart();

            if (!cleanMessage.StartsWith(commandName, StringComparison.OrdinalIgnoreCase))
                return false;

            ttsMessage = SanitizeTtsMessage(
                cleanMessage.Substring(commandName.Length));

            return !string.IsNullOrWhiteSpace(ttsMessage);
        }

        /// <summary>
        /// Replaces line breaks and tabs with spaces, trims, collapses runs of spaces and cuts the
        /// text to 280 characters. For example, " hi\n\n there" becomes "hi there". Null or
        /// whitespace input returns "".
        /// </summary>
        private static string SanitizeTtsMessage(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";

            string clean = value
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\t", " ")
                .Trim();

            // One Replace pass is not enough, because four spaces become two, so the loop repeats
            // until no double space remains.
            while (clean.Contains("  "))
            {
                clean = clean.Replace("  ", " ");
            }

            if (clean.Length > MaximumTtsMessageLength)
            {
                // Trimming after the cut drops a trailing space, so the result can end up shorter
                // than 280 characters.
                clean = clean
                    .Substring(0, MaximumTtsMessageLength)
                    .Trim();
            }

            return clean;
        }

        /// <summary>
        /// The display name wins over the login, and "TwitchViewer" is used when both are blank.
        /// Whichever value is chosen comes back trimmed.
        /// </summary>
        private static string GetSafeViewerName(string displayName, string login)
        {
            if (!string.IsNullOrWhiteSpace(displayName))
                return displayName.Trim();

            if (!string.IsNullOrWhiteSpace(login))
                return login.Trim();

            return "TwitchViewer";
        }

        /// <summary>
        /// Null entries are skipped, so a list holding only nulls also formats as "none".
        /// </summary>
        private static string FormatTargetsForLog(List<RtiTargetPlayerInfo> targets)
        {
            if (targets == null || targets.Count == 0)
                return "none";

            StringBuilder sb = new StringBuilder();

            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null)
                    continue;

                if (sb.Length > 0)
                    sb.Append(", ");

                sb.Append(target.PlayerName);
                sb.Append(" (actor ");
                sb.Append(target.ActorNumber);
                sb.Append(")");
            }

            return sb.Length == 0 ? "none" : sb.ToString();
        }

        private static bool IsMultiplayer()
        {
            try
            {
                return SemiFunc.IsMultiplayer();
            }
            catch
            {
                return false;
            }
        }
    }
}
