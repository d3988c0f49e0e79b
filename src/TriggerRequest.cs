/*
 * Carries one trigger from intake to playback as a mutable property bag. Public properties
 * describe its source and payload. Internal ones hold the Twitch activity identity set by
 * RtiTwitchActivityScope.Attach and checked by the deduplicator, paused-queue ownership, and the
 * level generation and authority stamped when the paused queue releases it.
 */
using System;
using Photon.Pun;
namespace RepoTwitchIntegration
{
    public class TriggerRequest
    {
        public string TriggerId { get; set; } = "";
        public string Effect { get; set; } = "";
        public string User { get; set; } = "unknown";
        /// <summary>
        /// The default web makes the paused queue's Category treat the request as a web trigger
        /// whatever its kind.
        /// </summary>
        public string Source { get; set; } = "web";

        /// <summary>
        /// An empty key with an empty submission and part 0 is the only form without identity that
        /// the deduplicator accepts.
        /// </summary>
        internal string TwitchActivityKey { get; set; } = "";
        internal string TwitchSubmissionId { get; set; } = "";
        internal int TwitchActivityPart { get; set; }

        internal string QueueActivityId { get; set; } = "";
        internal string QueueDisplayName { get; set; } = "";
        internal bool PausedQueueOwned { get; set; }
        internal bool AwaitingHostAdmission { get; set; }
        internal int HostAdmissionOutcome { get; set; }
        internal Action AdmissionCallback { get; set; }
        /// <summary>
        /// Stamped by the paused queue's TryTake and compared at execution, so a request is not
        /// played into a different level or under a different authority.
        /// </summary>
        internal int LevelGeneration { get; set; }
        internal int AuthorityActorNumber { get; set; }

        public DateTime ReceivedAt { get; set; }
        public string TriggerKind { get; set; } = "redeem";
        public string ChatUserId { get; set; } = "";
        public int BitsAmount { get; set; } = 0;
        public int GiftCount { get; set; } = 0;
        public int RaidViewers { get; set; } = 0;
        public int SubTier { get; set; } = 0;
        public string MessageOnlyText {get; set; } = "";
        public string TtsMessage {get; set;} = "";
        public bool SuppressIndividualMessage {get; set;} = false;
        /// <summary>
        /// Zero or less means no originating client, and the paused queue then skips its presence
        /// checks; its duplicate keys begin with this number.
        /// </summary>
        public int OriginActorNumber { get; set; } = 0;
        public string OriginPlayerName { get; set; } = "";
        public bool ReceivedFromNetwork { get; set; } = false;

        /// <summary>
        /// True for any non-blank message-only text, or for an effect named message or testmessage
        /// in any letter case even without text.
        /// </summary>
        public bool IsMessageOnlyRequest()
        {
            return
                !string.IsNullOrWhiteSpace(MessageOnlyText) ||
                string.Equals(Effect, "message", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Effect, "testmessage", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// User, effect, source, receive time and trigger kind are always written, and other fields
        /// only when non-blank, positive or true, so default values stay out of the log. The time
        /// uses a 24-hour pattern with no time zone.
        /// </summary>
        public string ToLogString()
        {
            var lines = new System.Text.StringBuilder();

            lines.AppendLine("Queued trigger:");
            lines.AppendLine("  User: " + User);

            if (!string.IsNullOrWhiteSpace(TriggerId))
            {
                lines.AppendLine("  Trigger ID: " + TriggerId);
            }

            lines.AppendLine("  Effect: " + Effect);
            lines.AppendLine("  Source: " + Source);
            lines.AppendLine("  Received At: " + ReceivedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            lines.AppendLine("  Trigger Kind: " + TriggerKind);

            if (!string.IsNullOrWhiteSpace(ChatUserId))
            {
                lines.AppendLine("  Twitch User ID: " + ChatUserId);
            }

            if (BitsAmount > 0)
            {
                lines.AppendLine("  Bits: " + BitsAmount);
            }

            if (GiftCount > 0)
            {
                lines.AppendLine("  Gift Count: " + GiftCount);
            }

            if (RaidViewers > 0)
            {
                lines.AppendLine("  Raid Viewers: " + RaidViewers);
            }

            if (SubTier > 0)
            {
                lines.AppendLine("  Sub Tier: " + SubTier);
            }

            if (!string.IsNullOrWhiteSpace(MessageOnlyText))
            {
                lines.AppendLine("  Message Only Text: " + MessageOnlyText);
            }

            if (!string.IsNullOrWhiteSpace(TtsMessage))
            {
                lines.AppendLine("  TTS Message: " + TtsMessage);
            }

            if (SuppressIndividualMessage)
            {
                lines.AppendLine("  Suppress Individual Message: true");
            }

            if (OriginActorNumber > 0)
            {
                lines.AppendLine("  Origin Actor: " + OriginActorNumber);
            }

            if (!string.IsNullOrWhiteSpace(OriginPlayerName))
            {
                lines.AppendLine("  Origin Player: " + OriginPlayerName);
            }

            if (ReceivedFromNetwork)
            {
                lines.AppendLine("  Received From Network: true");
            }

            return lines.ToString();
        }
    }
}
