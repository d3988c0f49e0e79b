/*
 * Turns Twitch sub, gift sub, cheer, raid and first-time-chat events into trigger requests and
 * hands them to Plugin.QueueTrigger. Each public entry point checks its options, then builds a
 * small list of TriggerCandidate entries: an effect, a count and a category of "event", "enemy" or
 * "boon". QueueGroupedCandidates then checks the kill switch and expands random event picks into
 * distinct events. It queues one colored summary chat message, then one request per execution, all
 * tagged with one shared activity id. A shared Random behind RandomLock serves every random
 * choice, and a locked timestamp holds the first-time chatter cooldown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RepoTwitchIntegration;
namespace RepoTwitchIntegration
{
    public static class RepoTwitchTriggerResolver
    {
        
        /// <summary>
        /// Queues one request with Effect "message" that carries only the summary text built from
        /// the candidates. It returns early when the list is empty, or when no candidate gives a
        /// consequence and the text comes back empty.
        /// </summary>
        private static void QueueGroupedMessage(
            string user,
            string triggerKind,
            int bits,
            int giftCount,
            int raidViewers,
            int subTier,
            List<TriggerCandidate> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return;
            }

            string message = BuildGroupedMessage(
                user,
                triggerKind,
                bits,
                giftCount,
                raidViewers,
                subTier,
                candidates);

            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            // The effect requests themselves are queued with SuppressIndividualMessage set, so
            // this single request is the chat line the viewer sees for the whole batch.
            Plugin.QueueTrigger(new TriggerRequest
            {
                Effect = "message",
                User = GetSafeUser(user),
                Source = "twitch",
                TriggerKind = triggerKind,
                BitsAmount = bits,
                GiftCount = giftCount,
                RaidViewers = raidViewers,
                SubTier = subTier,
                MessageOnlyText = message,
                ReceivedAt = DateTime.Now
            });
        }

        /// <summary>
        /// Sorts the candidates into enemy, event and boon phrases and joins them behind the user
        /// name and the trigger phrase. For example, a tier 2 sub with two random enemies and one
        /// event reads "&lt;user&gt; Subbed at Tier 2 and spawned x2 Random Enemies and triggered
        /// the &lt;event name&gt; event".
        /// </summary>
        private static string BuildGroupedMessage(
            string user,
            string triggerKind,
            int bits,
            int giftCount,
            int raidViewers,
            int subTier,
            List<TriggerCandidate> candidates)
        {
            List<string> enemyParts = new List<string>();
            List<string> eventParts = new List<string>();
            List<string> boonParts = new List<string>();

            foreach (TriggerCandidate candidate in candidates)
            {
                // Null entries, zero-count entries and entries in any other category add nothing
                // to the text.
                if (candidate == null || candidate.Count <= 0)
                {
                    continue;
                }

                if (candidate.Category == "enemy")
                {
                    enemyParts.Add(FormatEnemyCandidateSummary(candidate));
                }
                else if (candidate.Category == "event")
                {
                    eventParts.Add(FormatEventCandidateSummary(candidate));
                }
                else if (candidate.Category == "boon")
                {
                    boonParts.Add(FormatBoonCandidateSummary(candidate));
                }
            }

            // The groups are always added in the order enemies, events, boons, whatever order the
            // candidates came in.
            List<string> consequences = new List<string>();

            if (enemyParts.Count > 0)
            {
                consequences.Add("spawned " + JoinMessageParts(enemyParts));
            }

            if (eventParts.Count > 0)
            {
                // The singular or plural noun follows the number of distinct event phrases, not
                // their counts: one phrase "a and b" has two parts, so it reads "events".
                string suffix = eventParts.Count == 1 ? " event" : " events";
                consequences.Add("triggered the " + JoinMessageParts(eventParts) + suffix);
            }

            if (boonParts.Count > 0)
            {
                string suffix = boonParts.Count == 1 ? " boon" : " boons";
                consequences.Add("triggered the " + JoinMessageParts(boonParts) + suffix);
            }

            // An empty result tells QueueGroupedMessage to queue nothing.
            if (consequences.Count == 0)
            {
                return "";
            }

            return HighlightUser(GetSafeUser(user)) + " " + GetGroupedTriggerPhrase(triggerKind, bits, giftCount, raidViewers, subTier) + " and " + JoinMessageParts(consequences);
        }

        /// <summary>
        /// Builds the highlighted verb phrase for a trigger kind, matched after trimming and
        /// lower-casing. A gift sub with giftCount 0 is treated as 1 and gives "Gifted a Sub", and
        /// 5 gives "Gifted 5 Subs". A raid with 0 viewers gives plain "Raided". Any unknown kind is
        /// shown as its own normalized text.
        /// </summary>
        private static string GetGroupedTriggerPhrase(string triggerKind, int bits, int giftCount, int raidViewers, int subTier)
        {
            string normalized = (triggerKind ?? "").Trim().ToLowerInvariant();

            if (normalized == "firsttimechatter")
            {
                return HighlightTrigger("First-Time Chatted");
            }

            if (normalized == "sub")
            {
                // Tier 1 and any tier value below it read as plain "Subbed"; only tiers 2 and 3
                // are named.
                if (subTier > 1)
                {
                    return HighlightTrigger("Subbed at Tier " + subTier);
                }

                return HighlightTrigger("Subbed");
            }

            if (normalized == "giftsub")
            {
                int count = Math.Max(1, giftCount);
                if (count == 1)
                {
                    return HighlightTrigger("Gifted a Sub");
                }

                return HighlightTrigger("Gifted " + count + " Subs");
            }

            // Both "bits" and "cheer" take this branch; negative bits are shown as 0.
            if (normalized == "bits" || normalized == "cheer")
            {
                return "cheered " + HighlightTrigger(Math.Max(0, bits) + " Bits");
            }

            if (normalized == "raid")
            {
                int viewers = Math.Max(0, raidViewers);
                if (viewers > 0)
                {
                    return "raided with " + HighlightTrigger(viewers + " Viewers");
                }

                return HighlightTrigger("Raided");
            }

            return HighlightTrigger(normalized);
        }

        /// <summary>
        /// Formats an enemy entry as "x&lt;count&gt; &lt;name&gt;" in the result color. A count of
        /// 0 or less is shown as 1. Only names that are "Random Enemy" or end in " Enemy" are
        /// pluralised, so "Danger Level 3 Enemy" x2 becomes "x2 Danger Level 3 Enemies" while a
        /// named enemy keeps its name.
        /// </summary>
        private static string FormatEnemyCandidateSummary(TriggerCandidate candidate)
        {
            int count = Math.Max(1, candidate.Count);
            string displayName = GetGroupedEnemyDisplayName(candidate);
            if (count > 1 && (displayName == "Random Enemy" || displayName.EndsWith(" Enemy", StringComparison.OrdinalIgnoreCase)))
            {
                displayName = PluraliseGroupedDisplayName(displayName);
            }

            return HighlightResult("x" + count + " " + displayName);
        }

        /// <summary>
        /// Event names are lower-cased and carry no count, because random events are resolved into
        /// separate count-1 entries before the message is built.
        /// </summary>
        private static string FormatEventCandidateSummary(TriggerCandidate candidate)
        {
            string displayName = GetGroupedEventDisplayName(candidate);
            return HighlightResult(displayName.ToLowerInvariant());
        }

        /// <summary>
        /// A boon with count 1 has no "x1" prefix; larger counts read "x&lt;count&gt;
        /// &lt;name&gt;", both in lower case.
        /// </summary>
        private static string FormatBoonCandidateSummary(TriggerCandidate candidate)
        {
            int count = Math.Max(1, candidate.Count);
            string displayName = GetGroupedBoonDisplayName(candidate);
            if (count <= 1)
            {
                return HighlightBoon(displayName.ToLowerInvariant());
            }

            return HighlightBoon("x" + count + " " + displayName.ToLowerInvariant());
        }

        /// <summary>
        /// The gnome storm effect is checked before the null check and before the detail setting,
        /// so it is always shown as "Gnome Group".
        /// </summary>
        private static string GetGroupedEnemyDisplayName(TriggerCandidate candidate)
        {
            if (candidate != null && string.Equals(candidate.Effect, "eventgnomestorm", StringComparison.OrdinalIgnoreCase))
            {
                return "Gnome Group";
            }

            if (candidate == null)
            {
                return "Enemy";
            }

            // With detailed enemy spawns turned off, a named enemy is shown only by its danger
            // level, and one with no positive danger level is shown as "Enemy".
            if (!Plugin.MessageDetailedEnemySpawns.Value)
            {
                if (candidate.Effect == "enemytier1random")
                {
                    return "Danger Level 1 Enemy";
                }
                if (candidate.Effect == "enemytier2random")
                {
                    return "Danger Level 2 Enemy";
                }
                if (candidate.Effect == "enemytier3random")
                {
                    return "Danger Level 3 Enemy";
                }
                if (candidate.Effect == "enemyrandom")
                {
                    return "Random Enemy";
                }

                var specificEnemy = EnemyRegistry.GetEnemyByCommand(candidate.Effect);
                if (specificEnemy != null && specificEnemy.DangerLevel > 0)
                {
                    return "Danger Level " + specificEnemy.DangerLevel + " Enemy";
                }

                return "Enemy";
            }

            // With details on, a registry match wins. The fixed random effect names are only
            // reached when the registry has no entry for them.
            EnemyDefinition enemy = EnemyRegistry.GetEnemyByCommand(candidate.Effect);
            if (enemy != null)
            {
                return enemy.Name;
            }

            if (candidate.Effect == "enemyrandom")
            {
                return "Random Enemy";
            }

            if (candidate.Effect == "enemytier1random")
            {
                return "Danger Level 1 Enemy";
            }

            if (candidate.Effect == "enemytier2random")
            {
                return "Danger Level 2 Enemy";
            }

            if (candidate.Effect == "enemytier3random")
            {
                return "Danger Level 3 Enemy";
            }

            return "Enemy";
        }

        /// <summary>
        /// Uses the registry name for a known event command. Otherwise "eventrandom" shows as
        /// "Random", so the full phrase reads "triggered the random event", and anything else shows
        /// as "Event".
        /// </summary>
        private static string GetGroupedEventDisplayName(TriggerCandidate candidate)
        {
            EventDefinition evt = EventRegistry.GetEventByCommand(candidate.Effect);
            if (evt != null)
            {
                return evt.Name;
            }

            if (candidate.Effect == "eventrandom")
            {
                return "Random";
            }

            return "Event";
        }

        /// <summary>
        /// Same lookup pattern as events: the registry name, then "Random" for "boonrandom", then
        /// "Boon".
        /// </summary>
        private static string GetGroupedBoonDisplayName(TriggerCandidate candidate)
        {
            BoonDefinition boon = BoonRegistry.GetBoonByCommand(candidate.Effect);
            if (boon != null)
            {
                return boon.Name;
            }

            if (candidate.Effect == "boonrandom")
            {
                return "Random";
            }

            return "Boon";
        }

        /// <summary>
        /// Joins phrases in English list form: one part stays as it is, two give "a and b", and
        /// three or more use a serial comma, so ["a","b","c"] gives "a, b, and c". Null or empty
        /// input gives an empty string.
        /// </summary>
        private static string JoinMessageParts(List<string> parts)
        {
            if (parts == null || parts.Count == 0)
            {
                return "";
            }

            if (parts.Count == 1)
            {
                return parts[0];
            }

            if (parts.Count == 2)
            {
                return parts[0] + " and " + parts[1];
            }

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < parts.Count; i++)
            {
                if (i > 0)
                {
                    if (i == parts.Count - 1)
                    {
                        builder.Append(", and ");
                    }
                    else
                    {
                        builder.Append(", ");
                    }
                }

                builder.Append(parts[i]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Pluralises a display name by its ending. "Random Enemy" gives "Random Enemies", a name
        /// ending in "y" changes it to "ies", a name ending in "s" is left as it is, and other
        /// names get "s". A blank name gives "Triggers".
        /// </summary>
        private static string PluraliseGroupedDisplayName(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return "Triggers";
            }

            if (displayName.EndsWith("Enemy", StringComparison.OrdinalIgnoreCase))
            {
                // Only the last five characters are replaced, so the case of the rest of the name
                // is kept.
                return displayName.Substring(0, displayName.Length - "Enemy".Length) + "Enemies";
            }

            if (displayName.EndsWith("Event", StringComparison.OrdinalIgnoreCase))
            {
                return displayName + "s";
            }

            if (displayName.EndsWith("y", StringComparison.OrdinalIgnoreCase))
            {
                return displayName.Substring(0, displayName.Length - 1) + "ies";
            }

            if (displayName.EndsWith("s", StringComparison.OrdinalIgnoreCase))
            {
                return displayName;
            }

            return displayName + "s";
        }

        /// <summary>
        /// Each Highlight helper wraps sanitized text in a fixed rich-text color tag, with one
        /// color per role: user, trigger, result and boon.
        /// </summary>
        private static string HighlightUser(string value)
        {
            return "<color=#C77DFF>" + SanitizeRichText(value) + "</color>";
        }

        private static string HighlightTrigger(string value)
        {
            return "<color=#FFD84D>" + SanitizeRichText(value) + "</color>";
        }

        /// <summary>
        /// Uses the result color, the same as HighlightResult.
        /// </summary>
        private static string Highlight(string value)
        {
            return HighlightResult(value);
        }

        private static string HighlightResult(string value)
        {
            return "<color=#FF0000>" + SanitizeRichText(value) + "</color>";
        }

        private static string HighlightBoon(string value)
        {
            return "<color=#7CFF7C>" + SanitizeRichText(value) + "</color>";
        }

        /// <summary>
        /// Swaps angle brackets for look-alike characters, so text such as a user name cannot open
        /// or close a rich-text tag. Line breaks become spaces so the message stays on one line.
        /// Blank input is replaced with "Someone", so a highlight is never empty.
        /// </summary>
        private static string SanitizeRichText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Someone";
            }

            return value
                .Replace("<", "‹")
                .Replace(">", "›")
                .Replace("\n", " ")
                .Replace("\r", " ");
        }

        /// <summary>
        /// Queues one request per execution of a candidate, up to 1024, and returns how many
        /// Plugin.QueueTrigger accepted. It stops at the first rejection, so later executions are
        /// dropped and the return value can be less than the count. All requests from one call
        /// share the caller's activity id.
        /// </summary>
        private static int QueueCandidate(
            TriggerCandidate candidate,
            string user,
            string triggerKind,
            int bits,
            int giftCount,
            int raidViewers,
            int subTier,
            bool suppressIndividualMessage = false,
            System.Action onAccepted = null,
            string queueActivityId = "")
        {
            if (candidate == null)
            {
                return 0;
            }

            // A negative count becomes 0, so the loop does not run and the method returns 0.
            int executionCount = Math.Max(0, candidate.Count);
            int originActorNumber = 0;
            string originPlayerName = "";

            // Only a raid records the local player as the origin; for every other kind the actor
            // number stays 0 and the name stays empty.
            if (string.Equals(triggerKind, "raid", StringComparison.OrdinalIgnoreCase))
            {
                originActorNumber = GetLocalRaidTargetActorNumber();
                originPlayerName = GetLocalRaidTargetPlayerName();
            }

            int queued = 0;

            for (int i = 0; i < Math.Min(executionCount, 1024); i++)
            {
                TriggerRequest request = new TriggerRequest
                {
                    QueueActivityId = queueActivityId,
                    Effect = candidate.Effect,
                    User = GetSafeUser(user),
                    Source = "twitch",
                    TriggerKind = triggerKind,
                    BitsAmount = bits,
                    GiftCount = giftCount,
                    RaidViewers = raidViewers,
                    SubTier = subTier,
                    SuppressIndividualMessage = suppressIndividualMessage,
                    OriginActorNumber = originActorNumber,
                    OriginPlayerName = originPlayerName,
                    ReceivedAt = DateTime.Now
                };

                if (!Plugin.QueueTrigger(request))
                {
                    break;
                }

                queued++;
                // The callback is registered only for requests the queue accepted, so a caller's
                // commit action follows actual admission and not mere selection.
                if (onAccepted != null) RtiAdmissionReceipts.Commit(request, onAccepted);

            }

            return queued;
        }

        private static int GetLocalRaidTargetActorNumber()
        {
            return RtiTargetPlayerResolver.GetLocalActorNumberForDiagnostics();
        }

        /// <summary>
        /// Looks for the first local player with a name. Any exception from the resolver is
        /// swallowed, and the method falls back to "Local Player" as it does when no local player
        /// is found.
        /// </summary>
        private static string GetLocalRaidTargetPlayerName()
        {
            try
            {
                List<RtiTargetPlayerInfo> allPlayers = RtiTargetPlayerResolver.GetAllPlayers();
                foreach (RtiTargetPlayerInfo player in allPlayers)
                {
                    if (player != null && player.IsLocal && !string.IsNullOrWhiteSpace(player.PlayerName))
                    {
                        return player.PlayerName;
                    }
                }
            }
            catch
            {
            }

            return "Local Player";
        }

        /// <summary>
        /// Decides whether an enemy effect can be queued. When local triggers are forwarded to the
        /// host, the random and per-tier random effects are accepted without checking the local
        /// registry. A specific enemy command is always checked against the local enabled list.
        /// </summary>
        private static bool IsEnemyEffectValid(string enemyEffect)
        {
            bool forwardingToHost = RtiNetworkManager.ShouldForwardLocalTriggerToHost();

            if (enemyEffect == "enemytier1random")
            {
                return forwardingToHost || EnemyRegistry.HasAnyEnabledEnemyByDangerLevel(1);
            }

            if (enemyEffect == "enemytier2random")
            {
                return forwardingToHost || EnemyRegistry.HasAnyEnabledEnemyByDangerLevel(2);
            }

            if (enemyEffect == "enemytier3random")
            {
                return forwardingToHost || EnemyRegistry.HasAnyEnabledEnemyByDangerLevel(3);
            }

            if (enemyEffect == "enemyrandom")
            {
                return forwardingToHost || EnemyRegistry.HasAnyEnabledEnemy();
            }

            return EnemyRegistry.IsEnemyEnabled(enemyEffect);
        }

        /// <summary>
        /// Turns an amount into repeat units: amount divided by Every, capped by Maximum when
        /// Maximum is positive. For example, 550 bits with Every 100 gives 5, and with Maximum 3
        /// gives 3. Zero or negative amounts, a null limit, or Every of 0 or less give 0.
        /// </summary>
        private static int CountPerAmount(int amount, TriggerRateLimit rateLimit)
        {
            if (amount <= 0 || rateLimit == null || rateLimit.Every <= 0)
            {
                return 0;
            }

            int repeatCount = amount / rateLimit.Every;

            if (repeatCount <= 0)
            {
                return 0;
            }

            if (rateLimit.Maximum > 0)
            {
                repeatCount = Math.Min(repeatCount, rateLimit.Maximum);
            }

            return Math.Max(0, repeatCount);
        }

        /// <summary>
        /// More than one gift always counts as a gift sub; otherwise the sub type text must contain
        /// "gift" in any case.
        /// </summary>
        private static bool IsGiftSub(string subType, int giftCount)
        {
            if (giftCount > 1)
            {
                return true;
            }

            string normalized = (subType ?? "").Trim().ToLowerInvariant();
            return normalized.Contains("gift");
        }

        /// <summary>
        /// Maps tier text to 1, 2 or 3 by substring, checking tier 3 first. "3000" and "Tier 3"
        /// give 3, "2000" gives 2, and any other text, including empty or null, falls back to 1.
        /// </summary>
        private static int GetSubTier(string tierText)
        {
            string normalized = (tierText ?? "").Trim().ToLowerInvariant();

            if (normalized.Contains("3000") || normalized.Contains("tier 3") || normalized.Contains("tier3") || normalized == "3" || normalized == "three")
            {
                return 3;
            }

            if (normalized.Contains("2000") || normalized.Contains("tier 2") || normalized.Contains("tier2") || normalized == "2" || normalized == "two")
            {
                return 2;
            }

            return 1;
        }
        /// <summary>
        /// A blank user becomes "TwitchViewer"; other names are trimmed. Every request and message
        /// in this class takes its user through here.
        /// </summary>
        private static string GetSafeUser(string user)
        {
            if (string.IsNullOrWhiteSpace(user))
            {
                return "TwitchViewer";
            }

            return user.Trim();
        }

        /// <summary>
        /// System.Random is not thread-safe, so every use, here and in
        /// AddRandomUniqueEventCandidates, goes through RandomLock.
        /// </summary>
        private static readonly Random Random = new Random();
        private static readonly object RandomLock = new object();
        /// <summary>
        /// The list must be non-empty: with zero entries Random.Next(0) returns 0 and the index
        /// throws. Every caller checks the count first.
        /// </summary>
        private static TriggerCandidate PickRandom(List<TriggerCandidate> candidates)
        {
            lock (RandomLock)
            {
                return candidates[Random.Next(candidates.Count)];
            }
        }

        /// <summary>
        /// An immutable pairing of an effect command, an execution count clamped to 0 or more, and
        /// a category of "enemy", "event" or "boon". To change a count, a new instance is built.
        /// </summary>
        private sealed class TriggerCandidate
        {
            public TriggerCandidate(string effect, int count, string category)
            {
                Effect = effect;
                Count = Math.Max(0, count);
                Category = category;
            }

            public string Effect { get; }
            public int Count { get; }
            public string Category { get; }
        }

        /// <summary>
        /// Guards the cooldown timestamp, which the cooldown check reads and the mark method
        /// writes.
        /// </summary>
        private static readonly object FirstTimeChatterCooldownLock = new object();
        /// <summary>
        /// DateTime.MinValue means no first-time chatter trigger has been marked yet, so the first
        /// one is never held back.
        /// </summary>
        private static DateTime lastFirstTimeChatterTriggerUtc = DateTime.MinValue;

        /// <summary>
        /// Tier and gift detection come before the sub switch, so a gift sub depends only on
        /// GiftSubEnabled and not on SubEnabled. A normal sub is always one unit, with per-unit
        /// counts taken from the tier.
        /// </summary>
        public static void QueueSubTriggers(string user, int giftCount, string subType, string tierText)
        {
            if (!RepoTwitchTriggerOptions.TwitchIntegrationEnabled)
            {
                return;
            }

            int tier = GetSubTier(tierText);

            bool isGiftSub = IsGiftSub(subType, giftCount);

            if (isGiftSub)
            {
                QueueGiftSubTriggers(user, Math.Max(1, giftCount), tier);
                return;
            }

            if (!RepoTwitchTriggerOptions.SubEnabled)
            {
                return;
            }

            QueueConfiguredOutputTriggers(
                user: user,
                triggerKind: "sub",
                bits: 0,
                giftCount: 1,
                raidViewers: 0,
                subTier: tier,
                mode: RepoTwitchTriggerOptions.SubMode,
                triggerUnitCount: 1,
                randomEventsEnabled: RepoTwitchTriggerOptions.SubRandomEventsEnabled,
                eventCountPerUnit: RepoTwitchTriggerOptions.GetSubEventCount(tier),
                randomEnemiesEnabled: RepoTwitchTriggerOptions.SubRandomEnemiesEnabled,
                enemyEffect: "enemyrandom",
                enemyCountPerUnit: RepoTwitchTriggerOptions.GetSubEnemyCount(tier),
                randomBoonsEnabled: RepoTwitchTriggerOptions.SubRandomBoonsEnabled,
                boonCountPerUnit: RepoTwitchTriggerOptions.GetSubBoonCount(tier));
        }

        /// <summary>
        /// Each gifted sub is one unit, so in All mode 5 gifts with 2 enemies per unit give one
        /// "enemyrandom" candidate with count 10.
        /// </summary>
        private static void QueueGiftSubTriggers(string user, int giftCount, int tier)
        {
            if (!RepoTwitchTriggerOptions.GiftSubEnabled)
            {
                return;
            }

            int safeGiftCount = Math.Max(1, giftCount);

            QueueConfiguredOutputTriggers(
                user: user,
                triggerKind: "giftsub",
                bits: 0,
                giftCount: safeGiftCount,
                raidViewers: 0,
                subTier: tier,
                mode: RepoTwitchTriggerOptions.GiftSubMode,
                triggerUnitCount: safeGiftCount,
                randomEventsEnabled: RepoTwitchTriggerOptions.GiftSubRandomEventsEnabled,
                eventCountPerUnit: RepoTwitchTriggerOptions.GetGiftSubEventCount(tier),
                randomEnemiesEnabled: RepoTwitchTriggerOptions.GiftSubRandomEnemiesEnabled,
                enemyEffect: "enemyrandom",
                enemyCountPerUnit: RepoTwitchTriggerOptions.GetGiftSubEnemyCount(tier),
                randomBoonsEnabled: RepoTwitchTriggerOptions.GiftSubRandomBoonsEnabled,
                boonCountPerUnit: RepoTwitchTriggerOptions.GetGiftSubBoonCount(tier));
        }

        /// <summary>
        /// The bits go through the cheer rate limit to give the unit count; each unit asks for one
        /// event, one enemy and one boon. A cheer below one rate step queues nothing at all, not
        /// even a message.
        /// </summary>
        public static void QueueCheerTriggers(string user, int bits)
        {
            if (!RepoTwitchTriggerOptions.TwitchIntegrationEnabled)
            {
                return;
            }

            if (!RepoTwitchTriggerOptions.CheerEnabled)
            {
                return;
            }

            int safeBits = Math.Max(0, bits);
            TriggerRateLimit rateLimit = RepoTwitchTriggerOptions.CheerTriggerRate;
            int count = CountPerAmount(safeBits, rateLimit);

            if (count <= 0)
            {
                return;
            }

            QueueConfiguredOutputTriggers(
                user: user,
                triggerKind: "cheer",
                bits: safeBits,
                giftCount: 0,
                raidViewers: 0,
                subTier: 0,
                mode: RepoTwitchTriggerOptions.CheerMode,
                triggerUnitCount: count,
                randomEventsEnabled: RepoTwitchTriggerOptions.CheerRandomEventsEnabled,
                eventCountPerUnit: 1,
                randomEnemiesEnabled: RepoTwitchTriggerOptions.CheerRandomEnemiesEnabled,
                enemyEffect: "enemyrandom",
                enemyCountPerUnit: 1,
                randomBoonsEnabled: RepoTwitchTriggerOptions.CheerRandomBoonsEnabled,
                boonCountPerUnit: 1);
        }

        public static void QueueRaidTriggers(string user, int viewers)
        {
            // A raid needs raids enabled and at least 4 viewers. It then queues a single
            // "raidgnomes" request directly, bypassing the configured rules, the kill-switch check
            // in this class and the grouped message.
            if (!RepoTwitchTriggerOptions.TwitchIntegrationEnabled || !RepoTwitchTriggerOptions.RaidEnabled || viewers < 4)
                return;

            Plugin.QueueTrigger(new TriggerRequest
            {
                Effect = "raidgnomes",
                User = GetSafeUser(user),
                Source = "twitch",
                TriggerKind = "raid",
                RaidViewers = viewers,
                ReceivedAt = DateTime.Now
            });
        }


        /// <summary>
        /// Handles a chat message tagged as the viewer's first. It builds one unit of candidates
        /// and queues them with a callback that starts the cooldown. It skips quietly when the
        /// feature is off, the tag is missing, the cooldown is active or nothing is enabled.
        /// </summary>
        public static void QueueFirstTimeChatterTriggers(
            string user,
            string message,
            Dictionary<string, string> tags)
        {
            if (!RepoTwitchTriggerOptions.TwitchIntegrationEnabled)
            {
                return;
            }

            if (!RepoTwitchTriggerOptions.FirstTimeChatterEnabled)
            {
                return;
            }

            if (!IsFirstTimeChatterMessage(tags))
            {
                return;
            }

            if (!CanQueueFirstTimeChatterByCooldown())
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("First-time chatter trigger skipped because cooldown is active. User: " + GetSafeUser(user));
                }

                return;
            }

            List<TriggerCandidate> candidates = BuildConfiguredOutputCandidates(
                RepoTwitchTriggerOptions.FirstTimeChatterMode,
                1,
                RepoTwitchTriggerOptions.FirstTimeChatterRandomEventsEnabled,
                1,
                RepoTwitchTriggerOptions.FirstTimeChatterRandomEnemiesEnabled,
                "enemyrandom",
                1,
                RepoTwitchTriggerOptions.FirstTimeChatterRandomBoonsEnabled,
                1);

            if (candidates.Count == 0)
            {
                return;
            }

            // The kill switch is checked here as well, so the disabled message goes out and no
            // cooldown callback is ever registered.
            if (TriggerSafetyManager.IsGlobalTriggerKillSwitchActive())
            {
                QueueKillSwitchMessage(user, "firsttimechatter", 0, 0, 0, 0);
            }
            else
            {
                // Several requests from one message may each be accepted. The Interlocked exchange
                // lets only the first call that finds 0 set the cooldown, so it is marked once per
                // message.
                int cooldownCommitted = 0;
                QueueGroupedCandidates(user, "firsttimechatter", 0, 0, 0, 0, candidates, () =>
                {
                    if (System.Threading.Interlocked.Exchange(ref cooldownCommitted, 1) == 0) MarkFirstTimeChatterCooldown();
                });

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("Queued first-time chatter trigger:" + "\n  User: " + GetSafeUser(user) + "\n  Categories: " + FormatCandidateCategories(candidates) + "\n  Message: " + message);
                }
            }
        }

        /// <summary>
        /// Reads the IRC "first-msg" tag and accepts only "1" or "true" in any case. A null
        /// dictionary, a missing tag or a blank value all count as not first.
        /// </summary>
        private static bool IsFirstTimeChatterMessage(Dictionary<string, string> tags)
        {
            if (tags == null)
            {
                return false;
            }

            string firstMessageValue;
            if (!tags.TryGetValue("first-msg", out firstMessageValue))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(firstMessageValue))
            {
                return false;
            }

            return firstMessageValue == "1" || firstMessageValue.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blocks a new first-time chatter trigger while the cooldown is positive and an earlier
        /// one still has pending admission receipts. Otherwise it allows one when the cooldown is 0
        /// or less, none has been marked, or the marked time plus the cooldown minutes has passed.
        /// </summary>
        private static bool CanQueueFirstTimeChatterByCooldown()
        {
            if (RepoTwitchTriggerOptions.FirstTimeChatterCooldownMinutes > 0
                && RtiAdmissionReceipts.HasPending("firsttimechatter", null))
                return false;

            int cooldownMinutes = RepoTwitchTriggerOptions.FirstTimeChatterCooldownMinutes;
            if (cooldownMinutes <= 0)
            {
                return true;
            }

            lock (FirstTimeChatterCooldownLock)
            {
                if (lastFirstTimeChatterTriggerUtc == DateTime.MinValue)
                {
                    return true;
                }

                DateTime nextAllowedUtc = lastFirstTimeChatterTriggerUtc.AddMinutes(cooldownMinutes);
                return DateTime.UtcNow >= nextAllowedUtc;
            }
        }

        /// <summary>
        /// Records the current UTC time as the cooldown start. It does nothing when the cooldown is
        /// off, so the timestamp keeps its old value.
        /// </summary>
        private static void MarkFirstTimeChatterCooldown()
        {
            int cooldownMinutes = RepoTwitchTriggerOptions.FirstTimeChatterCooldownMinutes;
            if (cooldownMinutes <= 0)
            {
                return;
            }

            lock (FirstTimeChatterCooldownLock)
            {
                lastFirstTimeChatterTriggerUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Builds candidates from the mode and per-unit counts and queues them as one group. An
        /// empty candidate list queues nothing, not even the summary message.
        /// </summary>
        private static void QueueConfiguredOutputTriggers(
            string user,
            string triggerKind,
            int bits,
            int giftCount,
            int raidViewers,
            int subTier,
            TwitchTriggerOutputMode mode,
            int triggerUnitCount,
            bool randomEventsEnabled,
            int eventCountPerUnit,
            bool randomEnemiesEnabled,
            string enemyEffect,
            int enemyCountPerUnit,
            bool randomBoonsEnabled,
            int boonCountPerUnit)
        {
            List<TriggerCandidate> candidates = BuildConfiguredOutputCandidates(
                mode,
                triggerUnitCount,
                randomEventsEnabled,
                eventCountPerUnit,
                randomEnemiesEnabled,
                enemyEffect,
                enemyCountPerUnit,
                randomBoonsEnabled,
                boonCountPerUnit);

            if (candidates.Count == 0)
            {
                return;
            }

            QueueGroupedCandidates(
                user,
                triggerKind,
                bits,
                giftCount,
                raidViewers,
                subTier,
                candidates);
        }

        /// <summary>
        /// Builds the candidate list for one Twitch event. Unit count and per-unit counts are
        /// clamped to 0 to 1024. All mode returns every enabled category with count per unit times
        /// units. RandomPerTrigger picks one category per unit and adds up repeats. Any other mode
        /// picks one category for the whole event, using the total counts.
        /// </summary>
        private static List<TriggerCandidate> BuildConfiguredOutputCandidates(
            TwitchTriggerOutputMode mode,
            int triggerUnitCount,
            bool randomEventsEnabled,
            int eventCountPerUnit,
            bool randomEnemiesEnabled,
            string enemyEffect,
            int enemyCountPerUnit,
            bool randomBoonsEnabled,
            int boonCountPerUnit)
        {
            int safeUnitCount = Math.Min(1024, Math.Max(0, triggerUnitCount));
            eventCountPerUnit = Math.Min(1024, Math.Max(0, eventCountPerUnit));
            enemyCountPerUnit = Math.Min(1024, Math.Max(0, enemyCountPerUnit));
            boonCountPerUnit = Math.Min(1024, Math.Max(0, boonCountPerUnit));
            if (safeUnitCount <= 0)
            {
                return new List<TriggerCandidate>();
            }

            // Example: 3 units with 1 event and 2 enemies per unit give eventrandom x3 and
            // enemyrandom x6.
            if (mode == TwitchTriggerOutputMode.All)
            {
                return BuildConfiguredRandomCandidates(
                    randomEventsEnabled: randomEventsEnabled,
                    eventCount: eventCountPerUnit * safeUnitCount,
                    randomEnemiesEnabled: randomEnemiesEnabled,
                    enemyEffect: enemyEffect,
                    enemyCount: enemyCountPerUnit * safeUnitCount,
                    randomBoonsEnabled: randomBoonsEnabled,
                    boonCount: boonCountPerUnit * safeUnitCount);
            }

            // Example: 3 units drawing enemy, enemy, boon, with 2 enemies and 1 boon per unit,
            // give enemyrandom x4 and boonrandom x1, because each pick adds its per-unit count.
            if (mode == TwitchTriggerOutputMode.RandomPerTrigger)
            {
                List<TriggerCandidate> eachTriggerPool = BuildConfiguredRandomCandidates(
                    randomEventsEnabled: randomEventsEnabled,
                    eventCount: eventCountPerUnit,
                    randomEnemiesEnabled: randomEnemiesEnabled,
                    enemyEffect: enemyEffect,
                    enemyCount: enemyCountPerUnit,
                    randomBoonsEnabled: randomBoonsEnabled,
                    boonCount: boonCountPerUnit);

                if (eachTriggerPool.Count == 0)
                {
                    return new List<TriggerCandidate>();
                }

                List<TriggerCandidate> result = new List<TriggerCandidate>();
                for (int i = 0; i < safeUnitCount; i++)
                {
                    AddOrAccumulateCandidate(result, PickRandom(eachTriggerPool));
                }

                return result;
            }

            // For the remaining mode, totals are computed first and then a single category is
            // drawn, so 3 units may all become enemyrandom x6.
            List<TriggerCandidate> perMessagePool = BuildConfiguredRandomCandidates(
                randomEventsEnabled: randomEventsEnabled,
                eventCount: eventCountPerUnit * safeUnitCount,
                randomEnemiesEnabled: randomEnemiesEnabled,
                enemyEffect: enemyEffect,
                enemyCount: enemyCountPerUnit * safeUnitCount,
                randomBoonsEnabled: randomBoonsEnabled,
                boonCount: boonCountPerUnit * safeUnitCount);

            if (perMessagePool.Count == 0)
            {
                return perMessagePool;
            }

            return new List<TriggerCandidate>
            {
                PickRandom(perMessagePool)
            };
        }

        /// <summary>
        /// Merges a candidate into the list by effect and category, ignoring case, by replacing the
        /// match with a summed copy. A new entry is appended as a copy only when no match exists.
        /// Null or zero-count input is ignored.
        /// </summary>
        private static void AddOrAccumulateCandidate(List<TriggerCandidate> candidates, TriggerCandidate candidate)
        {
            if (candidates == null || candidate == null || candidate.Count <= 0)
                return;

            for (int i = 0; i < candidates.Count; i++)
            {
                TriggerCandidate existing = candidates[i];
                if (existing == null)
                    continue;

                if (!string.Equals(existing.Effect, candidate.Effect, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(existing.Category, candidate.Category, StringComparison.OrdinalIgnoreCase))
                    continue;

                candidates[i] = new TriggerCandidate(existing.Effect, existing.Count + candidate.Count, existing.Category);
                return;
            }

            candidates.Add(new TriggerCandidate(candidate.Effect, candidate.Count, candidate.Category));
        }

        /// <summary>
        /// Adds at most one candidate per category, in the order event, enemy, boon, and this order
        /// is also the pool order the random picks draw from. While selection is deferred, the
        /// registry checks are skipped, so candidates are built even if nothing is enabled locally.
        /// </summary>
        private static List<TriggerCandidate> BuildConfiguredRandomCandidates(
            bool randomEventsEnabled,
            int eventCount,
            bool randomEnemiesEnabled,
            string enemyEffect,
            int enemyCount,
            bool randomBoonsEnabled,
            int boonCount)
        {
            List<TriggerCandidate> candidates = new List<TriggerCandidate>();

            if (randomEventsEnabled && eventCount > 0 && (RtiPausedTriggerQueue.ShouldDeferSelection || EventRegistry.HasAnyEnabledEvent()))
            {
                candidates.Add(new TriggerCandidate("eventrandom", eventCount, "event"));
            }

            if (randomEnemiesEnabled && enemyCount > 0 && (RtiPausedTriggerQueue.ShouldDeferSelection || IsEnemyEffectValid(enemyEffect)))
            {
                candidates.Add(new TriggerCandidate(enemyEffect, enemyCount, "enemy"));
            }

            if (randomBoonsEnabled && boonCount > 0 && (RtiPausedTriggerQueue.ShouldDeferSelection || BoonRegistry.HasAnyEnabledBoon()))
            {
                candidates.Add(new TriggerCandidate("boonrandom", boonCount, "boon"));
            }

            return candidates;
        }

        /// <summary>
        /// Formats candidates as "category=effect xcount" for the extended log, or "none" when
        /// there are no non-null entries.
        /// </summary>
        private static string FormatCandidateCategories(List<TriggerCandidate> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return "none";
            }

            StringBuilder builder = new StringBuilder();

            foreach (TriggerCandidate candidate in candidates)
            {
                if (candidate == null)
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }

                builder.Append(candidate.Category);
                builder.Append("=");
                builder.Append(candidate.Effect);
                builder.Append(" x");
                builder.Append(candidate.Count);
            }

            return builder.Length == 0 ? "none" : builder.ToString();
        }
        /// <summary>
        /// Queues an enemy and an event choice according to a pair mode. Both availability flags
        /// are worked out first. hasEvent only checks that some event is enabled, not the given
        /// event effect. Event and Enemy modes queue only their own side, and do nothing when that
        /// side is unavailable.
        /// </summary>
        private static void QueuePairTriggers(
string user,
string triggerKind,
int bits,
int giftCount,
int raidViewers,
int subTier,
TwitchPairTriggerMode mode,
string enemyEffect,
int enemyCount,
string eventEffect,
int eventCount)
        {
            bool hasEnemy = enemyCount > 0 && IsEnemyEffectValid(enemyEffect);
            bool hasEvent = eventCount > 0 && EventRegistry.HasAnyEnabledEvent();

            if (!hasEnemy && !hasEvent)
            {
                return;
            }

            TriggerCandidate enemyCandidate = new TriggerCandidate(enemyEffect, enemyCount, "enemy");
            TriggerCandidate eventCandidate = new TriggerCandidate(eventEffect, eventCount, "event");

            switch (mode)
            {
                case TwitchPairTriggerMode.Event:
                    if (hasEvent)
                    {
                        QueueGroupedCandidates(user, triggerKind, bits, giftCount, raidViewers, subTier, new List<TriggerCandidate>
                        {
                            eventCandidate
                        });
                    }
                    return;

                case TwitchPairTriggerMode.Enemy:
                    if (hasEnemy)
                    {
                        QueueGroupedCandidates(user, triggerKind, bits, giftCount, raidViewers, subTier, new List<TriggerCandidate>
                        {
                            enemyCandidate
                        });
                    }
                    return;

                // Random draws one of the available sides; the list is never empty here, because
                // the early return already handled the case with neither side available.
                case TwitchPairTriggerMode.Random:
                    List<TriggerCandidate> available = new List<TriggerCandidate>();
                    if (hasEvent) available.Add(eventCandidate);
                    if (hasEnemy) available.Add(enemyCandidate);

                    if (available.Count > 0)
                    {
                        QueueGroupedCandidates(user, triggerKind, bits, giftCount, raidViewers, subTier, new List<TriggerCandidate>
                        {
                            PickRandom(available)
                        });
                    }
                    return;

                // Both, and any unknown mode, queues the available sides together, enemy first, so
                // one summary message covers both.
                case TwitchPairTriggerMode.Both:
                default:
                    List<TriggerCandidate> both = new List<TriggerCandidate>();

                    if (hasEnemy)
                    {
                        both.Add(enemyCandidate);
                    }

                    if (hasEvent)
                    {
                        both.Add(eventCandidate);
                    }

                    QueueGroupedCandidates(user, triggerKind, bits, giftCount, raidViewers, subTier, both);
                    return;
            }
        }

        /// <summary>
        /// Merges candidates that share the same category and effect into one entry with the summed
        /// count, keeping first-seen order, for the summary text only. The key is case-sensitive,
        /// unlike AddOrAccumulateCandidate, so "Enemy|a" and "enemy|a" stay separate. Example:
        /// enemyrandom x2 and enemyrandom x1 give one enemyrandom x3.
        /// </summary>
        private static List<TriggerCandidate> AggregateCandidatesForMessage(List<TriggerCandidate> candidates)
        {
            List<TriggerCandidate> result = new List<TriggerCandidate>();
            Dictionary<string, int> counts = new Dictionary<string, int>();
            Dictionary<string, string> effectByKey = new Dictionary<string, string>();
            Dictionary<string, string> categoryByKey = new Dictionary<string, string>();
            List<string> order = new List<string>();

            if (candidates == null)
            {
                return result;
            }

            foreach (TriggerCandidate candidate in candidates)
            {
                if (candidate == null || candidate.Count <= 0)
                {
                    continue;
                }

                string key = candidate.Category + "|" + candidate.Effect;

                if (!counts.ContainsKey(key))
                {
                    counts[key] = 0;
                    effectByKey[key] = candidate.Effect;
                    categoryByKey[key] = candidate.Category;
                    order.Add(key);
                }

                counts[key] += candidate.Count;
            }

            foreach (string key in order)
            {
                int count = counts[key];
                if (count <= 0)
                {
                    continue;
                }

                result.Add(new TriggerCandidate(effectByKey[key], count, categoryByKey[key]));
            }

            return result;
        }

        /// <summary>
        /// Queues only a chat message saying the trigger happened while triggers are disabled,
        /// using the same phrase as the summary. No effect requests are queued.
        /// </summary>
        private static void QueueKillSwitchMessage(
            string user,
            string triggerKind,
            int bits,
            int giftCount,
            int raidViewers,
            int subTier)
        {
            string phrase = GetGroupedTriggerPhrase(triggerKind, bits, giftCount, raidViewers, subTier);
            string message = HighlightUser(GetSafeUser(user)) + " " + phrase + ", but RTI triggers are currently disabled";
            Plugin.QueueTrigger(new TriggerRequest
            {
                Effect = "message",
                User = GetSafeUser(user),
                Source = "twitch",
                TriggerKind = triggerKind,
                BitsAmount = bits,
                GiftCount = giftCount,
                RaidViewers = raidViewers,
                SubTier = subTier,
                MessageOnlyText = message,
                ReceivedAt = DateTime.Now
            });

        }

        /// <summary>
        /// Central queueing path, and it returns the number of effect requests accepted. The kill
        /// switch yields only the disabled message and 0. Deferred selection queues the unresolved
        /// candidates with individual messages on and no summary. Otherwise random events are
        /// resolved, the summary message is queued first, and then each effect is queued with its
        /// own message suppressed.
        /// </summary>
        private static int QueueGroupedCandidates(
            string user,
            string triggerKind,
            int bits,
            int giftCount,
            int raidViewers,
            int subTier,
            List<TriggerCandidate> candidates,
            System.Action onAccepted = null)
        {
            // One id per call ties every request from this trigger together, across all candidates
            // and all executions.
            string queueActivityId = Guid.NewGuid().ToString("N");

            if (TriggerSafetyManager.IsGlobalTriggerKillSwitchActive())
            {
                QueueKillSwitchMessage(user, triggerKind, bits, giftCount, raidViewers, subTier);
                return 0;
            }

            // While selection is deferred, "eventrandom" and the other random effects are queued
            // as they are, so the choice happens later rather than here.
            if (RtiPausedTriggerQueue.ShouldDeferSelection)
            {
                int deferredQueued = 0;
                foreach (TriggerCandidate candidate in candidates)
                    deferredQueued += QueueCandidate(
                        candidate,
                        user,
                        triggerKind,
                        bits,
                        giftCount,
                        raidViewers,
                        subTier,
                        suppressIndividualMessage: false,
                        onAccepted: onAccepted,
                        queueActivityId: queueActivityId);

                return deferredQueued;
            }

            List<TriggerCandidate> resolvedCandidates = ResolveCandidatesForExecution(candidates);

            if (resolvedCandidates.Count == 0)
            {
                return 0;
            }

            // The message is built from aggregated counts, while execution still uses the
            // unaggregated resolved list.
            List<TriggerCandidate> messageCandidates = AggregateCandidatesForMessage(resolvedCandidates);
            QueueGroupedMessage(user, triggerKind, bits, giftCount, raidViewers, subTier, messageCandidates);

            int queued = 0;
            foreach (TriggerCandidate candidate in resolvedCandidates)
            {
                queued += QueueCandidate(
                    candidate,
                    user,
                    triggerKind,
                    bits,
                    giftCount,
                    raidViewers,
                    subTier,
                    suppressIndividualMessage: true,
                    onAccepted: onAccepted,
                    queueActivityId: queueActivityId);
            }

            return queued;
        }

        /// <summary>
        /// Expands each "eventrandom" candidate into distinct concrete events, each with count 1,
        /// and passes all other candidates through in order. The first pass collects concrete event
        /// commands already in the list, so random picks never repeat them.
        /// </summary>
        private static List<TriggerCandidate> ResolveCandidatesForExecution(List<TriggerCandidate> candidates)
        {
            List<TriggerCandidate> resolvedCandidates = new List<TriggerCandidate>();
            HashSet<string> usedEventCommands = new HashSet<string>();

            if (candidates == null)
            {
                return resolvedCandidates;
            }

            foreach (TriggerCandidate candidate in candidates)
            {
                if (candidate == null || candidate.Count <= 0)
                {
                    continue;
                }

                if (IsConcreteEventEffect(candidate.Effect))
                {
                    usedEventCommands.Add(candidate.Effect);
                }
            }

            foreach (TriggerCandidate candidate in candidates)
            {
                if (candidate == null || candidate.Count <= 0)
                {
                    continue;
                }

                // If eventrandom x3 meets only two selectable, unused events, just two event
                // candidates are produced and the missing execution is dropped.
                if (candidate.Category == "event" && candidate.Effect == "eventrandom")
                {
                    AddRandomUniqueEventCandidates(candidate.Count, usedEventCommands, resolvedCandidates);
                    continue;
                }

                if (candidate.Category == "event")
                {
                    resolvedCandidates.Add(candidate);
                    continue;
                }

                if (candidate.Category == "enemy" && IsConcreteEventEffect(candidate.Effect))
                {
                    resolvedCandidates.Add(candidate);
                    continue;
                }

                resolvedCandidates.Add(candidate);
            }

            return resolvedCandidates;
        }

        /// <summary>
        /// True only for a non-blank command other than "eventrandom" that starts with "event", in
        /// any case, and that the event registry knows.
        /// </summary>
        private static bool IsConcreteEventEffect(string effect)
        {
            if (string.IsNullOrWhiteSpace(effect))
            {
                return false;
            }

            if (string.Equals(effect, "eventrandom", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return effect.StartsWith("event", StringComparison.OrdinalIgnoreCase)
                && EventRegistry.GetEventByCommand(effect) != null;
        }

        /// <summary>
        /// Draws up to count events without replacement from the selectable events not yet used,
        /// and adds each as a count-1 candidate. It also adds each drawn command to the used set,
        /// so later random candidates in the same resolution avoid it.
        /// </summary>
        private static void AddRandomUniqueEventCandidates(
            int count,
            HashSet<string> usedEventCommands,
            List<TriggerCandidate> resolvedCandidates)
        {
            if (count <= 0)
            {
                return;
            }

            List<EventDefinition> available = new List<EventDefinition>();
            foreach (EventDefinition evt in EventRegistry.Events)
            {
                if (evt == null)
                {
                    continue;
                }

                if (!EventRegistry.IsEventSelectable(evt))
                {
                    continue;
                }

                if (usedEventCommands.Contains(evt.Command))
                {
                    continue;
                }

                available.Add(evt);
            }

            int remaining = count;

            // The loop ends early when the pool runs out, so the number added can be less than
            // count.
            while (remaining > 0 && available.Count > 0)
            {
                int index;

                lock (RandomLock)
                {
                    index = Random.Next(available.Count);
                }

                EventDefinition evt = available[index];
                available.RemoveAt(index);

                usedEventCommands.Add(evt.Command);
                resolvedCandidates.Add(new TriggerCandidate(evt.Command, 1, "event"));
                remaining--;
            }
        }
    }
}
