/*
 * Sends Twitch cheers, subs and raids straight to RepoTwitchTriggerResolver, and runs chat
 * messages through a staged pipeline. A chat message first passes a Shared Chat room filter. It is
 * then offered to chat commands, and a claimed command stops it there. Otherwise it goes to TTS
 * and then to first-time-chatter triggers.
 */
using System.Collections.Generic;

namespace RepoTwitchIntegration
{
    public static class RepoTwitchEventHandler
    {
        public static void HandleCheer(string user, int bits)
        {
            RepoTwitchTriggerResolver.QueueCheerTriggers(user, bits);
        }

        public static void HandleSub(string user, int giftCount, string subType, string tier)
        {
            RepoTwitchTriggerResolver.QueueSubTriggers(user, giftCount, subType, tier);
        }

        public static void HandleRaid(string user, int viewers)
        {
            RepoTwitchTriggerResolver.QueueRaidTriggers(user, viewers);
        }

        public static void HandleMessage(string user, string message, Dictionary<string, string> tags)
        {
            if (!ShouldProcessMessageForCurrentRoom(user, message, tags))
                return;

            // Chat commands are checked first so command configured names don't accidentally
            // fall through into normal TTS logic if a streamer also uses similar words.
            if (RtiChatCommandTriggerManager.TryQueueFromChatMessage(user, message, tags))
                return;

            // The TTS result is not checked, so first-time-chatter triggers are still queued when
            // TTS also acted on the message.
            RtiTwitchTtsTriggerManager.TryQueueFromChatMessage(user, message, tags);

            RepoTwitchTriggerResolver.QueueFirstTimeChatterTriggers(user, message, tags);
        }

        /// <summary>
        /// Drops a message only when both the source-room-id and room-id tags are present and
        /// non-blank and differ after trimming (ordinal compare). For example, source 111 with room
        /// 222 is dropped. A missing or blank tag on either side lets the message through.
        /// </summary>
        private static bool ShouldProcessMessageForCurrentRoom(string user, string message, Dictionary<string, string> tags)
        {
            if (!TryGetTagValue(tags, "source-room-id", out string sourceRoomId) ||
                string.IsNullOrWhiteSpace(sourceRoomId))
            {
                return true;
            }

            if (!TryGetTagValue(tags, "room-id", out string currentRoomId) ||
                string.IsNullOrWhiteSpace(currentRoomId))
            {
                return true;
            }

            sourceRoomId = sourceRoomId.Trim();
            currentRoomId = currentRoomId.Trim();

            if (string.Equals(sourceRoomId, currentRoomId, System.StringComparison.Ordinal))
                return true;

            // Extended logging may be unset (null), so it is checked before its Value is read.
            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                // A missing id tag leaves the out value as an empty string, so the log line still
                // builds.
                TryGetTagValue(tags, "source-id", out string sourceMessageId);
                TryGetTagValue(tags, "id", out string localMessageId);

                Plugin.Log.LogInfo(
                    "Ignored Twitch Shared Chat message copied from another channel.\n" +
                    "  User: " + ((string.IsNullOrWhiteSpace(user)) ? "unknown" : user) + "\n" +
                    "  Message: " + message + "\n" +
                    "  Source room ID: " + sourceRoomId + "\n" +
                    "  Current room ID: " + currentRoomId + "\n" +
                    "  Source message ID: " + sourceMessageId + "\n" +
                    "  Local message ID: " + localMessageId);
            }

            return false;
        }

        /// <summary>
        /// Tries an exact key lookup first, then a case-insensitive scan. A key that is present
        /// with a null value still returns true with an empty string. On failure the value is an
        /// empty string, never null.
        /// </summary>
        private static bool TryGetTagValue(Dictionary<string, string> tags, string key, out string value)
        {
            value = "";

            if (tags == null || string.IsNullOrWhiteSpace(key))
                return false;

            if (tags.TryGetValue(key, out string directValue))
            {
                value = directValue ?? "";
                return true;
            }

            foreach (KeyValuePair<string, string> tag in tags)
            {
                if (!System.StringComparer.OrdinalIgnoreCase.Equals(tag.Key, key))
                    continue;

                value = tag.Value ?? "";
                return true;
            }

            return false;
        }
    }
}
