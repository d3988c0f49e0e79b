/*
 * Builds and runs the Love Potion Messages effect: a direct trigger resolves Event targets and
 * goes straight to Apply, while a layered trigger first rolls a per-category percent chance and
 * reuses the triggering effect's affected players when it has any. Apply packs the host's Cursed
 * Messages flag into effect data, applies the effect locally if the local player is targeted and
 * broadcasts a sync, counting either as success. On playback, ResolveCursedMessagesForPlayback
 * picks the line set and the ApplyLocal or ApplyCustomLocal coroutines make the local avatar
 * speak. BindConfigs must run before the config-backed values matter; until then every chance
 * reads as 0 and cursed lines stay off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// "Love Potion Messages": the affected players' avatars speak love-potion lines about the
    /// viewer, as a standalone trigger or layered on a successful enemy, event or boon. It also
    /// carries Twitch TTS custom messages. The host decides Cursed Messages and sends it in the
    /// effect data, as Banana Mode is sent.
    /// </summary>
    internal static class RtiLoveManager
    {
        private const string Section = "Love Potion Messages";
        /// <summary>
        /// Effect key passed to the player-effect manager and the network sync, and the fallback
        /// Effect when a request carries none.
        /// </summary>
        private const string EffectKey = "lovepotionmessages";
        private const string EffectName = "Love Potion Messages";
        /// <summary>
        /// Key of the customMessage=value pair; the value is URL-escaped, so a ';' or '=' inside a
        /// message cannot split or end the pair.
        /// </summary>
        private const string CustomMessageEffectDataKey = "customMessage";
        /// <summary>
        /// Seconds between spoken lines in ApplyLocal; with the fixed 12 s duration this gives
        /// about three lines, near 0, 4 and 8 seconds.
        /// </summary>
        private const float LineIntervalSeconds = 4f;

        /// <summary>
        /// {0} is replaced by the viewer name; ApplyLocal speaks the lines in order from a random
        /// starting index, wrapping around.
        /// </summary>
        private static readonly string[] LoveLines =
        {
            "I love you, {0}!",
            "{0}, you make my heart go boom!",
            "Has anyone told you how wonderful {0} is?",
            "I would carry {0}'s loot anywhere.",
            "{0}, will you be my valuable?"
        };

        private static readonly string[] CursedLines =
        {
            "{0} is watching me. I like it.",
            "{0}, I hear your voice in the walls.",
            "Let me in, {0}. Let me in.",
            "I will never leave you, {0}. Never.",
            "{0}, we will be together forever down here."
        };

        /// <summary>
        /// System.Random is not thread-safe, so every use in this class is inside lock (Random).
        /// </summary>
        private static readonly System.Random Random = new System.Random();
        private static ConfigEntry<bool> cursedMessagesConfig;
        private static ConfigEntry<int> enemyLayerChanceConfig;
        private static ConfigEntry<int> eventLayerChanceConfig;
        private static ConfigEntry<int> boonLayerChanceConfig;

        /// <summary>
        /// Fixed since "Duration Seconds" left the config.
        /// </summary>
        public static float DurationSeconds => 12f;

        /// <summary>
        /// Binds the four entries through ConfigFileOrderManager; the chance values are percentages
        /// that TryExecuteLayered clamps to 0..100.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            cursedMessagesConfig = ConfigFileOrderManager.Bind(config, Section, "Cursed Messages", false, "Host-authoritative. If enabled on the host, Love Potion Messages use cursed lines for every player.");
            enemyLayerChanceConfig = ConfigFileOrderManager.Bind(config, Section, "Enemy Spawn Chance", 0, new ConfigDescription("Chance in percent that a successful viewer enemy spawn also gives the targeted players Love Potion Messages. 0 disables it."));
            eventLayerChanceConfig = ConfigFileOrderManager.Bind(config, Section, "Event Chance", 0, new ConfigDescription("Chance in percent that a successful viewer event also gives the affected players Love Potion Messages. 0 disables it."));
            boonLayerChanceConfig = ConfigFileOrderManager.Bind(config, Section, "Boon Chance", 0, new ConfigDescription("Chance in percent that a successful viewer boon also gives the affected players Love Potion Messages. 0 disables it."));
        }

        /// <summary>
        /// Builds a successful TriggerResult for a direct trigger without executing anything;
        /// missing request fields fall back to the effect key and the user "unknown".
        /// </summary>
        public static TriggerResult BuildDirectTriggerResult(TriggerRequest request)
        {
            return new TriggerResult
            {
                Status = "Success",
                Effect = request?.Effect ?? EffectKey,
                User = request?.User ?? "unknown",
                Message = "Love Potion Messages selected.",
                ResultType = "lovePotionMessages",
                SelectedName = EffectName,
                SelectedCommand = EffectKey
            };
        }

        /// <summary>
        /// Direct execution always resolves targets with the Event category and default multiplayer
        /// handling, passing the trigger's origin actor number; details explains the outcome for
        /// logging.
        /// </summary>
        public static bool TryExecuteDirect(TriggerResult result, out string details)
        {
            if (result == null)
            {
                details = "TriggerResult was null.";
                return false;
            }

            List<RtiTargetPlayerInfo> targets = RtiTargetPlayerResolver.ResolveTargets(
                RtiTargetCategory.Event,
                MultiplayerHandlingOption.Default,
                result.OriginActorNumber,
                out string targetReason);

            return Apply(result, targets, targetReason, out details);
        }

        /// <summary>
        /// Overload with no affected players, so targets are always resolved for the category.
        /// </summary>
        public static bool TryExecuteLayered(TriggerResult result, RtiTargetCategory category, out string details)
        {
            return TryExecuteLayered(result, category, null, out details);
        }

        /// <summary>
        /// Rolls the category's chance. Affected players from the effect, when given, are the
        /// targets; otherwise the targets are resolved for the category as usual.
        /// </summary>
        public static bool TryExecuteLayered(TriggerResult result, RtiTargetCategory category, List<RtiTargetPlayerInfo> affectedPlayers, out string details)
        {
            details = "";
            if (result == null)
            {
                return false;
            }

            // Enemy and Boon have their own chance; any other category, Event included, uses the
            // event chance.
            ConfigEntry<int> chanceConfig = category == RtiTargetCategory.Enemy
                ? enemyLayerChanceConfig
                : (category == RtiTargetCategory.Boon ? boonLayerChanceConfig : eventLayerChanceConfig);
            // A config that was never bound reads as 0, which no roll can pass.
            int chance = Mathf.Clamp(chanceConfig != null ? chanceConfig.Value : 0, 0, 100);
            int roll;
            lock (Random)
            {
                roll = Random.Next(100);
            }

            // Random.Next(100) yields 0..99, so roll < chance succeeds chance% of the time: chance
            // 25 passes rolls 0-24, 0 never passes and 100 always does.
            if (roll >= chance)
            {
                details = "Love Potion Messages layer not rolled for " + category + " (chance " + chance + "%).";
                return false;
            }

            List<RtiTargetPlayerInfo> targets;
            string targetReason;
            // An empty affected list counts as none given, so target resolution still runs.
            if (affectedPlayers != null && affectedPlayers.Count > 0)
            {
                targets = affectedPlayers;
                targetReason = "Players affected by the " + category + " trigger.";
            }
            else
            {
                targets = RtiTargetPlayerResolver.ResolveTargets(category, MultiplayerHandlingOption.Default, result.OriginActorNumber, out targetReason);
            }

            return Apply(result, targets, targetReason, out details);
        }

        /// <summary>
        /// Shared by direct and layered runs; with no targets nothing is applied or broadcast.
        /// </summary>
        private static bool Apply(TriggerResult result, List<RtiTargetPlayerInfo> targets, string targetReason, out string details)
        {
            if (targets == null || targets.Count == 0)
            {
                details = "No valid Love Potion Messages targets were found.\n  Reason: " + targetReason;
                return false;
            }

            // Starts from empty effect data and adds only the cursed flag, taken from this
            // machine's config, so receivers follow the sender's setting through
            // ResolveCursedMessagesForPlayback.
            string effectData = RtiHostAuthoritativeModeSettings.SetBoolEffectData(
                "",
                RtiHostAuthoritativeModeSettings.CursedMessagesEffectDataKey,
                cursedMessagesConfig != null && cursedMessagesConfig.Value);

            // The local apply and the broadcast run independently with the fixed duration and a
            // value of 1; the result is true if either one happened.
            bool applied = RtiPlayerEffectManager.ApplyLocalIfTargeted(EffectKey, EffectName, DurationSeconds, 1f, targets, result.User, result.TriggerId, out string localReason, effectData);
            bool sent = RtiNetworkManager.BroadcastPlayerEffectSync(result, EffectKey, EffectName, DurationSeconds, 1f, targets, effectData);

            details =
                "Love Potion Messages executed:\n" +
                "  User: " + result.User + "\n" +
                "  Trigger ID: " + result.TriggerId + "\n" +
                "  Targets: " + targets.Count + "\n" +
                "  Target reason: " + targetReason + "\n" +
                "  Effect data: " + effectData + "\n" +
                "  Applied locally: " + applied + " (" + localReason + ")\n" +
                "  Network sync sent: " + sent;
            return applied || sent;
        }

        /// <summary>
        /// Example: the message "hi; you" becomes customMessage=hi%3B%20you.
        /// </summary>
        public static string BuildCustomMessageEffectData(string message)
        {
            return CustomMessageEffectDataKey + "=" + Uri.EscapeDataString(message ?? "");
        }

        /// <summary>
        /// Parses effect data as ';'-separated key=value pairs; the first pair whose key matches
        /// customMessage, ignoring case, decides the result, even if its value turns out empty.
        /// </summary>
        public static bool TryGetCustomMessageFromEffectData(string effectData, out string message)
        {
            message = "";
            if (string.IsNullOrWhiteSpace(effectData))
            {
                return false;
            }

            foreach (string rawPart in effectData.Split(';'))
            {
                string part = rawPart.Trim();
                // separator <= 0 skips parts with no '=' and parts whose key is empty.
                int separator = part.IndexOf('=');
                if (separator <= 0 || !string.Equals(part.Substring(0, separator).Trim(), CustomMessageEffectDataKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A UriFormatException from unescaping leaves the message empty, so the method
                // returns false.
                try
                {
                    message = Uri.UnescapeDataString(part.Substring(separator + 1)).Trim();
                }
                catch (UriFormatException)
                {
                    message = "";
                }

                // A whitespace-only message counts as not found.
                return !string.IsNullOrWhiteSpace(message);
            }

            return false;
        }

        /// <summary>
        /// The host's carried value wins; only the host or singleplayer falls back to its own
        /// config, and a client with no carried value uses the normal lines.
        /// </summary>
        public static bool ResolveCursedMessagesForPlayback(string effectData)
        {
            if (RtiHostAuthoritativeModeSettings.TryGetBoolEffectData(effectData, RtiHostAuthoritativeModeSettings.CursedMessagesEffectDataKey, out bool cursed))
            {
                return cursed;
            }

            return RtiHostAuthoritativeModeSettings.IsHostOrSingleplayer() && cursedMessagesConfig != null && cursedMessagesConfig.Value;
        }

        /// <summary>
        /// The local avatar says the custom message once, on the next frame.
        /// </summary>
        public static IEnumerator ApplyCustomLocal(string customMessage, float duration, string user, string triggerId, string source)
        {
            // Yields one frame before reading PlayerAvatar.instance; a missing or dead avatar
            // means nothing is said.
            yield return null;
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar == null || RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(avatar))
            {
                yield break;
            }

            Speak(avatar, customMessage, user, triggerId, source);
        }

        /// <summary>
        /// The local avatar says a line every 4 seconds for the duration (at least one line),
        /// stopping early on death or a player-effect reset.
        /// </summary>
        public static IEnumerator ApplyLocal(float duration, string user, string triggerId, string source, bool cursedMessages)
        {
            // The generation is captured before any yield, so a reset during the first frame's
            // wait already stops the loop at its first check.
            int generation = RtiPlayerEffectLifecycle.CaptureLocalPlayerGeneration();
            // Line breaks are replaced so the name stays inside one spoken line; a blank name
            // becomes TwitchViewer.
            string viewer = string.IsNullOrWhiteSpace(user) ? "TwitchViewer" : user.Replace("\n", " ").Replace("\r", " ").Trim();
            string[] lines = cursedMessages ? CursedLines : LoveLines;
            // Durations under 1 s are raised to 1 s, measured from before the first yield.
            float endTime = Time.time + Mathf.Max(1f, duration);
            int next;
            lock (Random)
            {
                // A random start index keeps repeated triggers from always opening with the same
                // line.
                next = Random.Next(lines.Length);
            }

            yield return null;
            do
            {
                PlayerAvatar avatar = PlayerAvatar.instance;
                if (avatar == null
                    || RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(avatar)
                    || !RtiPlayerEffectLifecycle.IsLocalPlayerGenerationCurrent(generation))
                {
                    yield break;
                }

                // With 5 lines and a start index of 3, the spoken order is 3, 4, 0, 1, and so on.
                Speak(avatar, string.Format(lines[next], viewer), user, triggerId, source);
                next = (next + 1) % lines.Length;

                // The end time is checked only after this wait, so no line starts after endTime;
                // death or a reset during the wait is noticed only before the next line.
                float wakeTime = Time.time + LineIntervalSeconds;
                while (Time.time < wakeTime)
                {
                    yield return null;
                }
            }
            while (Time.time < endTime);
        }

        private static void Speak(PlayerAvatar avatar, string line, string user, string triggerId, string source)
        {
            // Blank lines are dropped, which matters for custom messages passed in from effect
            // data.
            if (string.IsNullOrWhiteSpace(line))
            {
                return;
            }

            avatar.ChatMessageSpeak(line, false);

            // Extra logging only when ExtendedLogging exists and is switched on.
            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("Love Potion Messages line spoken.\n  User: " + user + "\n  Trigger ID: " + triggerId + "\n  Source: " + source + "\n  Line: " + line);
            }
        }
    }
}
