/*
 * Parses prefixed chat commands, resolves an alias to an effect and queues it as a trigger,
 * subject to global, per-category and per-user cooldowns. The host or singleplayer checks every
 * cooldown locally. A client checks only a local per-user cooldown, unless the per-user cooldown
 * is shared. The host stamps forwarded commands with CanAcceptForwardedChatCommandOnHost and
 * MarkForwardedChatCommandAcceptedOnHost, then broadcasts the resulting times. Clients apply those
 * times through the two ApplyFromNetwork methods. All cooldown state lives in static collections
 * guarded by CooldownLock. Cooldown durations of 0.001 seconds or less count as disabled
 * throughout.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RepoTwitchIntegration;

internal static class RtiChatCommandTriggerManager
{
    /// <summary>
    /// Returns false only when the message is not a prefixed command, so the caller can pass it on
    /// to TTS. Once the prefix matches, the message is claimed and the method returns true, even
    /// when the command is ignored, rejected or fails to queue.
    /// </summary>
    public static bool TryQueueFromChatMessage(string user, string message, Dictionary<string, string> tags)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        string commandPrefix = RtiChatCommandTriggerOptions.CommandPrefix;
        if (string.IsNullOrWhiteSpace(commandPrefix))
            return false;

        if (!TryExtractCommandText(message, commandPrefix, out string commandText))
            return false;

        // The TTS chat command (default "!rti tts") shares the prefix; it is handed to the TTS manager and claimed.
        if (RtiTwitchTtsTriggerOptions.CommandEnabled && message.TrimStart().StartsWith(RtiTwitchTtsTriggerOptions.ChatCommandName, StringComparison.OrdinalIgnoreCase))
        {
            // The TTS manager's result is ignored. Any message starting with the TTS command name
            // is claimed here, so it is not handled a second time by the caller's TTS step.
            RtiTwitchTtsTriggerManager.TryQueueFromChatMessage(user, message, tags);
            return true;
        }

        // Disabled commands are still claimed, so a prefixed message never falls through into TTS
        // or first-time-chatter handling.
        if (!RepoTwitchTriggerOptions.TwitchIntegrationEnabled || !RtiChatCommandTriggerOptions.Enabled)
        {
            LogIgnored("Ignored RTI chat command because Twitch Integration or Chat Commands Triggers are disabled.", user, message);
            return true;
        }

        if (string.IsNullOrWhiteSpace(commandText))
        {
            LogIgnored("Ignored RTI chat command because no alias was supplied.", user, message, "Usage: " + commandPrefix + " alias");
            return true;
        }

        if (!TriggerAliasRegistry.TryResolveChatCommandEffect(commandText, out string resolvedEffect, out string rejectionReason))
        {
            LogIgnored("Ignored RTI chat command because the alias is not enabled for chat commands.", user, message, rejectionReason);
            return true;
        }

        RtiTargetCategory category;
        // An effect with no known category is treated as Event for the category cooldown.
        if (!TriggerAliasRegistry.TryGetResolvedEffectCategory(resolvedEffect, out category))
            category = RtiTargetCategory.Event;

        string viewerName = GetViewerName(user);
        string chatUserId = GetChatUserId(tags);

        // With a local, non-zero per-user cooldown, a viewer who already has an admission pending
        // is dropped silently. The per-user record is written only when the earlier request
        // commits, so without this check repeated messages could all pass the cooldown check
        // before any record exists.
        if (!RtiChatCommandTriggerOptions.SharedUserCooldown
            && RtiChatCommandTriggerOptions.PerUserCooldownSeconds > 0.001f
            && RtiAdmissionReceipts.HasPending("chatcommand", viewerName))
            return true;

        string userKey = GetUserCooldownKey(viewerName, chatUserId);
        DateTime now = DateTime.UtcNow;
        bool hostAuthority = RtiHostAuthoritativeModeSettings.IsHostOrSingleplayer();

        // Host or singleplayer checks global, category and per-user cooldowns here. The per-user
        // check is told whether the shared record kind applies, so the record kind matches what
        // will later be written.
        if (hostAuthority)
        {
            // Both checks write to the same reason variable, and it holds whichever check failed
            // first.
            if (!CanUseHostGlobalAndCategoryCooldown(category, now, out string globalCategoryReason)
                || !CanUsePerUserCooldown(userKey, now, RtiChatCommandTriggerOptions.SharedUserCooldown, out globalCategoryReason))
            {
                LogIgnored("Ignored RTI chat command because a host-authoritative cooldown is active.", viewerName, message, globalCategoryReason);
                return true;
            }
        }
        else
        {
            // A client checks only its local per-user cooldown. When the per-user cooldown is
            // shared, no local check runs here.
            if (!RtiChatCommandTriggerOptions.SharedUserCooldown
                && !CanUsePerUserCooldown(userKey, now, false, out string perUserReason))
            {
                LogIgnored("Ignored RTI chat command because the local per-user cooldown is active.", viewerName, message, perUserReason);
                return true;
            }
        }

        TriggerRequest request = new TriggerRequest
        {
            Effect = resolvedEffect,
            User = viewerName,
            QueueDisplayName = commandPrefix + " " + commandText,
            Source = "twitchchatcommand",
            TriggerKind = "chatcommand",
            ChatUserId = chatUserId,
            ReceivedAt = DateTime.Now
        };

        // A failed queue marks no cooldown, so the viewer can retry straight away.
        if (!Plugin.QueueTrigger(request, out string queueResponse))
        {
            LogIgnored("RTI chat command resolved but could not be queued.", viewerName, message, queueResponse);
            return true;
        }

        // Cooldowns are not stamped here but inside a callback passed to
        // RtiAdmissionReceipts.Commit. DateTime.UtcNow and request.TriggerId are read inside the
        // lambda, so they reflect the moment the callback runs, not the earlier now.
        if (hostAuthority)
        {
            RtiAdmissionReceipts.Commit(request, () =>
                MarkHostOriginatedCooldown(viewerName, chatUserId, userKey, category, DateTime.UtcNow, request.TriggerId));
        }
        else if (!RtiChatCommandTriggerOptions.SharedUserCooldown)
        {
            RtiAdmissionReceipts.Commit(request, () =>
                MarkClientLocalPerUserCooldown(viewerName, userKey, DateTime.UtcNow));
        }

        if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
        {
            Plugin.Log.LogInfo(
                "Queued RTI chat command trigger.\n" +
                "  User: " + request.User + "\n" +
                "  Message: " + message + "\n" +
                "  Alias: " + commandText + "\n" +
                "  Effect: " + resolvedEffect + "\n" +
                "  Category: " + category.ToString() + "\n" +
                "  Cooldown authority: " + (hostAuthority ? "host/singleplayer" : (RtiChatCommandTriggerOptions.SharedUserCooldown ? "host after forwarding" : "host global/category plus client-local per-user")) + "\n" +
                "  Queue response: " + queueResponse);
        }

        return true;
    }

    /// <summary>
    /// Example: "  !RTI  boom " with prefix "!rti" gives true and "boom". A bare "!rti" gives true
    /// with empty text, and the caller logs the usage hint for it. "!rtiboom" gives false, because
    /// the prefix must be followed by whitespace or the end of the message.
    /// </summary>
    private static bool TryExtractCommandText(string message, string commandPrefix, out string commandText)
    {
        commandText = "";

        if (string.IsNullOrWhiteSpace(message) || string.IsNullOrWhiteSpace(commandPrefix))
            return false;

        string trimmed = message.Trim();
        string prefix = commandPrefix.Trim();

        if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;

        if (trimmed.Length > prefix.Length)
        {
            char afterPrefix = trimmed[prefix.Length];
            if (!char.IsWhiteSpace(afterPrefix))
                return false;
        }

        commandText = trimmed.Length <= prefix.Length
            ? ""
            : trimmed.Substring(prefix.Length).Trim();

        return true;
    }

    /// <summary>
    /// Checks the global cooldown first and the category cooldown second, reporting the first one
    /// still running. A never-set timestamp (MinValue or no dictionary entry) passes. Example:
    /// global 30 s, last trigger 12.6 s ago, 17.4 s left, rounded up and reported as 18.
    /// </summary>
    private static bool CanUseHostGlobalAndCategoryCooldown(
        RtiTargetCategory category,
        DateTime nowUtc,
        out string reason)
    {
        reason = "";

        lock (CooldownLock)
        {
            float globalCooldownSeconds = RtiChatCommandTriggerOptions.GlobalCooldownSeconds;

            if (globalCooldownSeconds > 0.001f
                && lastGlobalTriggerUtc != DateTime.MinValue)
            {
                double secondsSinceGlobal = (nowUtc - lastGlobalTriggerUtc).TotalSeconds;

                if (secondsSinceGlobal < globalCooldownSeconds)
                {
                    reason = "Global chat command cooldown has " +
                             Math.Ceiling(globalCooldownSeconds - secondsSinceGlobal).ToString("0") +
                             " second(s) remaining.";
                    return false;
                }
            }

            float categoryCooldownSeconds = GetCategoryCooldownSeconds(category);

            if (categoryCooldownSeconds > 0.001f
                && LastCategoryTriggerUtc.TryGetValue(category, out DateTime lastCategoryTriggerUtc))
            {
                double secondsSinceCategory = (nowUtc - lastCategoryTriggerUtc).TotalSeconds;

                if (secondsSinceCategory < categoryCooldownSeconds)
                {
                    reason = category.ToString() + " chat command cooldown has " +
                             Math.Ceiling(categoryCooldownSeconds - secondsSinceCategory).ToString("0") +
                             " second(s) remaining.";
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Also prunes as it reads. A record of the other kind (shared or local), a disabled cooldown
    /// or an expired record is removed and the check passes. Only a matching, unexpired record
    /// blocks.
    /// </summary>
    private static bool CanUsePerUserCooldown(
        string userKey,
        DateTime nowUtc,
        bool sharedAuthority,
        out string reason)
    {
        reason = "";

        float perUserCooldownSeconds = RtiChatCommandTriggerOptions.PerUserCooldownSeconds;

        lock (CooldownLock)
        {
            if (!PerUserCooldowns.TryGetValue(userKey, out PerUserCooldownRecord record))
                return true;

            // Do not let a client-local cooldown block a shared/host-authoritative
            // command, and do not let a shared cooldown block a local-only command.
            if (record.IsShared != sharedAuthority)
            {
                PerUserCooldowns.Remove(userKey);
                return true;
            }

            // A zeroed per-user setting clears any leftover record instead of honoring it.
            if (perUserCooldownSeconds <= 0.001f)
            {
                PerUserCooldowns.Remove(userKey);
                return true;
            }

            double secondsRemaining = (record.AvailableAtUtc - nowUtc).TotalSeconds;

            if (secondsRemaining <= 0)
            {
                PerUserCooldowns.Remove(userKey);
                return true;
            }

            reason = record.ViewerName + "'s " +
                     (sharedAuthority ? "shared " : "") +
                     "chat command cooldown has " +
                     Math.Ceiling(secondsRemaining).ToString("0") +
                     " second(s) remaining.";
            return false;
        }
    }

    /// <summary>
    /// Stamps the global and category times, sets or clears the per-user record, then reschedules
    /// every off-cooldown notification. When the per-user cooldown is shared and still in the
    /// future, it also broadcasts that per-user time.
    /// </summary>
    private static void MarkHostOriginatedCooldown(
        string viewerName,
        string chatUserId,
        string userKey,
        RtiTargetCategory category,
        DateTime nowUtc,
        string triggerId)
    {
        float perUserCooldownSeconds = RtiChatCommandTriggerOptions.PerUserCooldownSeconds;
        bool sharedUserCooldown = RtiChatCommandTriggerOptions.SharedUserCooldown;
        DateTime sharedAvailableAtUtc = DateTime.MinValue;

        lock (CooldownLock)
        {
            lastGlobalTriggerUtc = nowUtc;
            LastCategoryTriggerUtc[category] = nowUtc;

            if (perUserCooldownSeconds > 0.001f)
            {
                sharedAvailableAtUtc = SetPerUserCooldownLocked(
                    viewerName,
                    userKey,
                    nowUtc.AddSeconds(perUserCooldownSeconds),
                    sharedUserCooldown);
            }
            else if (PerUserCooldowns.TryGetValue(userKey, out PerUserCooldownRecord existing)
                     && existing.IsShared == sharedUserCooldown)
            {
                PerUserCooldowns.Remove(userKey);
            }
        }

        RefreshOffCooldownNotifications(viewerName, userKey, sharedAvailableAtUtc, nowUtc);

        if (sharedUserCooldown && sharedAvailableAtUtc > nowUtc)
            RtiNetworkManager.BroadcastChatCommandUserCooldownSync(viewerName, chatUserId, sharedAvailableAtUtc, triggerId, out _);
    }

    /// <summary>
    /// Re-reads the shared setting because it may have changed between the check and the commit
    /// callback. When it is now shared, nothing local is recorded.
    /// </summary>
    private static void MarkClientLocalPerUserCooldown(
        string viewerName,
        string userKey,
        DateTime nowUtc)
    {
        if (RtiChatCommandTriggerOptions.SharedUserCooldown)
            return;

        float perUserCooldownSeconds = RtiChatCommandTriggerOptions.PerUserCooldownSeconds;
        DateTime localAvailableAtUtc = DateTime.MinValue;

        lock (CooldownLock)
        {
            if (perUserCooldownSeconds > 0.001f)
            {
                localAvailableAtUtc = SetPerUserCooldownLocked(
                    viewerName,
                    userKey,
                    nowUtc.AddSeconds(perUserCooldownSeconds),
                    false);
            }
            else if (PerUserCooldowns.TryGetValue(userKey, out PerUserCooldownRecord existing)
                     && !existing.IsShared)
            {
                PerUserCooldowns.Remove(userKey);
            }
        }

        RefreshPerUserOffCooldownNotification(viewerName, userKey, localAvailableAtUtc, nowUtc);
    }

    /// <summary>
    /// Returns the end times for the network sync, with DateTime.MinValue meaning that cooldown is
    /// disabled. The timestamps themselves are stamped even when the durations are zero.
    /// </summary>
    private static void MarkHostGlobalAndCategoryCooldown(
        RtiTargetCategory category,
        DateTime nowUtc,
        out DateTime globalAvailableAtUtc,
        out DateTime categoryAvailableAtUtc)
    {
        float globalCooldownSeconds = RtiChatCommandTriggerOptions.GlobalCooldownSeconds;
        float categoryCooldownSeconds = GetCategoryCooldownSeconds(category);

        lock (CooldownLock)
        {
            lastGlobalTriggerUtc = nowUtc;
            LastCategoryTriggerUtc[category] = nowUtc;
        }

        globalAvailableAtUtc = globalCooldownSeconds > 0.001f
            ? nowUtc.AddSeconds(globalCooldownSeconds)
            : DateTime.MinValue;

        categoryAvailableAtUtc = categoryCooldownSeconds > 0.001f
            ? nowUtc.AddSeconds(categoryCooldownSeconds)
            : DateTime.MinValue;
    }

    /// <summary>
    /// The host-side check for a command sent by another player. The per-user cooldown is checked
    /// here only when it is shared, because otherwise the client already applied it locally.
    /// </summary>
    public static bool CanAcceptForwardedChatCommandOnHost(
        string viewerName,
        string chatUserId,
        RtiTargetCategory category,
        DateTime nowUtc,
        out string reason)
    {
        reason = "";

        if (!CanUseHostGlobalAndCategoryCooldown(category, nowUtc, out reason))
            return false;

        if (!RtiChatCommandTriggerOptions.SharedUserCooldown)
            return true;

        string name = GetViewerName(viewerName);
        string userKey = GetUserCooldownKey(name, chatUserId);
        return CanUsePerUserCooldown(userKey, nowUtc, true, out reason);
    }

    /// <summary>
    /// Stamps global and category cooldowns for an accepted forwarded command. When the per-user
    /// cooldown is shared, it sets the shared record, schedules that notification and broadcasts
    /// the user sync. It then sends the global and category end times in an authority sync that
    /// carries originActorNumber.
    /// </summary>
    public static void MarkForwardedChatCommandAcceptedOnHost(
        string viewerName,
        string chatUserId,
        RtiTargetCategory category,
        DateTime nowUtc,
        string triggerId,
        int originActorNumber)
    {
        MarkHostGlobalAndCategoryCooldown(
            category,
            nowUtc,
            out DateTime globalAvailableAtUtc,
            out DateTime categoryAvailableAtUtc);

        DateTime sharedUserAvailableAtUtc = DateTime.MinValue;

        if (RtiChatCommandTriggerOptions.SharedUserCooldown)
        {
            float perUserCooldownSeconds = RtiChatCommandTriggerOptions.PerUserCooldownSeconds;
            string name = GetViewerName(viewerName);
            string userKey = GetUserCooldownKey(name, chatUserId);

            lock (CooldownLock)
            {
                if (perUserCooldownSeconds > 0.001f)
                {
                    sharedUserAvailableAtUtc = SetPerUserCooldownLocked(
                        name,
                        userKey,
                        nowUtc.AddSeconds(perUserCooldownSeconds),
                        true);
                }
                else if (PerUserCooldowns.TryGetValue(userKey, out PerUserCooldownRecord existing)
                         && existing.IsShared)
                {
                    PerUserCooldowns.Remove(userKey);
                }
            }

            RefreshPerUserOffCooldownNotification(name, userKey, sharedUserAvailableAtUtc, nowUtc);

            if (sharedUserAvailableAtUtc > nowUtc)
                RtiNetworkManager.BroadcastChatCommandUserCooldownSync(name, chatUserId, sharedUserAvailableAtUtc, triggerId, out _);
        }

        RtiNetworkManager.BroadcastChatCommandAuthorityCooldownSync(
            originActorNumber,
            category,
            globalAvailableAtUtc,
            categoryAvailableAtUtc,
            triggerId,
            out _);
    }

    /// <summary>
    /// Turns host-sent end times into local notifications only; no cooldown state is changed.
    /// Non-UTC times are converted, except MinValue, which stays as the disabled marker. A category
    /// notice is scheduled only when it ends after the global one. Example: global ends at :30 and
    /// category at :20, so the category notice is cancelled, because the global notice comes later.
    /// </summary>
    public static void ApplyAuthoritativeCooldownNotificationFromNetwork(
        RtiTargetCategory category,
        DateTime globalAvailableAtUtc,
        DateTime categoryAvailableAtUtc)
    {
        DateTime nowUtc = DateTime.UtcNow;

        if (globalAvailableAtUtc.Kind != DateTimeKind.Utc && globalAvailableAtUtc != DateTime.MinValue)
            globalAvailableAtUtc = globalAvailableAtUtc.ToUniversalTime();

        if (categoryAvailableAtUtc.Kind != DateTimeKind.Utc && categoryAvailableAtUtc != DateTime.MinValue)
            categoryAvailableAtUtc = categoryAvailableAtUtc.ToUniversalTime();

        string commandPrefix = RtiChatCommandTriggerOptions.CommandPrefix;

        if (globalAvailableAtUtc > nowUtc)
        {
            RtiOffCooldownNotificationManager.Schedule(
                GlobalNotificationKey,
                globalAvailableAtUtc,
                commandPrefix + " chat commands are off global cooldown.",
                () => RtiChatCommandTriggerOptions.Enabled && RtiChatCommandTriggerOptions.OffCooldownNotificationsEnabled);
        }
        else
        {
            RtiOffCooldownNotificationManager.Cancel(GlobalNotificationKey);
        }

        string categoryKey = CategoryNotificationKeyPrefix + category.ToString();

        if (categoryAvailableAtUtc > nowUtc
            && (globalAvailableAtUtc == DateTime.MinValue || categoryAvailableAtUtc > globalAvailableAtUtc))
        {
            RtiOffCooldownNotificationManager.Schedule(
                categoryKey,
                categoryAvailableAtUtc,
                commandPrefix + " " + category.ToString().ToLowerInvariant() + " commands are off cooldown.",
                () => RtiChatCommandTriggerOptions.Enabled && RtiChatCommandTriggerOptions.OffCooldownNotificationsEnabled);
        }
        else
        {
            RtiOffCooldownNotificationManager.Cancel(categoryKey);
        }
    }

    /// <summary>
    /// Already-expired times are ignored. Otherwise the shared record is set, but an existing later
    /// shared time is kept, and the notification uses whichever time actually remains.
    /// </summary>
    public static void ApplySharedUserCooldownFromNetwork(
        string viewerName,
        string chatUserId,
        DateTime availableAtUtc)
    {
        DateTime nowUtc = DateTime.UtcNow;

        if (availableAtUtc.Kind != DateTimeKind.Utc)
            availableAtUtc = availableAtUtc.ToUniversalTime();

        if (availableAtUtc <= nowUtc)
            return;

        string name = GetViewerName(viewerName);
        string userKey = GetUserCooldownKey(name, chatUserId);
        DateTime normalized;

        lock (CooldownLock)
        {
            normalized = SetPerUserCooldownLocked(name, userKey, availableAtUtc, true);
        }

        RefreshPerUserOffCooldownNotification(name, userKey, normalized, nowUtc);
    }

    /// <summary>
    /// Caller must hold CooldownLock. A same-kind record that ends later wins. Example: an existing
    /// shared record ends at :50 and a new time of :40 returns :50. Any other case overwrites,
    /// including a record of the other kind. Returns the end time now in effect.
    /// </summary>
    private static DateTime SetPerUserCooldownLocked(
        string viewerName,
        string userKey,
        DateTime availableAtUtc,
        bool isShared)
    {
        if (PerUserCooldowns.TryGetValue(userKey, out PerUserCooldownRecord existing)
            && existing.IsShared == isShared
            && existing.AvailableAtUtc > availableAtUtc)
        {
            return existing.AvailableAtUtc;
        }

        PerUserCooldowns[userKey] = new PerUserCooldownRecord
        {
            ViewerName = viewerName,
            AvailableAtUtc = availableAtUtc,
            IsShared = isShared
        };

        return availableAtUtc;
    }

    /// <summary>
    /// Rebuilds the global and per-category end times from the stored timestamps under the lock,
    /// then schedules or cancels notifications outside it. Each category follows the same
    /// later-than-global rule as ApplyAuthoritativeCooldownNotificationFromNetwork.
    /// </summary>
    private static void RefreshOffCooldownNotifications(
        string viewerName,
        string userKey,
        DateTime perUserAvailableAtUtc,
        DateTime nowUtc)
    {
        float globalCooldownSeconds = RtiChatCommandTriggerOptions.GlobalCooldownSeconds;
        DateTime globalAvailableAtUtc = DateTime.MinValue;
        Dictionary<RtiTargetCategory, DateTime> categoryAvailableByCategory = new Dictionary<RtiTargetCategory, DateTime>();

        lock (CooldownLock)
        {
            if (globalCooldownSeconds > 0.001f && lastGlobalTriggerUtc != DateTime.MinValue)
                globalAvailableAtUtc = lastGlobalTriggerUtc.AddSeconds(globalCooldownSeconds);

            RtiTargetCategory[] categories =
            {
                RtiTargetCategory.Boon,
                RtiTargetCategory.Enemy,
                RtiTargetCategory.Event
            };

            foreach (RtiTargetCategory category in categories)
            {
                float cooldownSeconds = GetCategoryCooldownSeconds(category);

                if (cooldownSeconds <= 0.001f)
                    continue;

                if (!LastCategoryTriggerUtc.TryGetValue(category, out DateTime lastCategoryTriggerUtc))
                    continue;

                categoryAvailableByCategory[category] = lastCategoryTriggerUtc.AddSeconds(cooldownSeconds);
            }
        }

        string commandPrefix = RtiChatCommandTriggerOptions.CommandPrefix;

        if (globalAvailableAtUtc > nowUtc)
        {
            RtiOffCooldownNotificationManager.Schedule(
                GlobalNotificationKey,
                globalAvailableAtUtc,
                commandPrefix + " chat commands are off global cooldown.",
                () => RtiChatCommandTriggerOptions.Enabled && RtiChatCommandTriggerOptions.OffCooldownNotificationsEnabled);
        }
        else
        {
            RtiOffCooldownNotificationManager.Cancel(GlobalNotificationKey);
        }

        RtiTargetCategory[] orderedCategories =
        {
            RtiTargetCategory.Boon,
            RtiTargetCategory.Enemy,
            RtiTargetCategory.Event
        };

        foreach (RtiTargetCategory category in orderedCategories)
        {
            string key = CategoryNotificationKeyPrefix + category.ToString();

            if (categoryAvailableByCategory.TryGetValue(category, out DateTime availableAtUtc)
                && availableAtUtc > nowUtc
                && (globalAvailableAtUtc == DateTime.MinValue || availableAtUtc > globalAvailableAtUtc))
            {
                RtiOffCooldownNotificationManager.Schedule(
                    key,
                    availableAtUtc,
                    commandPrefix + " " + category.ToString().ToLowerInvariant() + " commands are off cooldown.",
                    () => RtiChatCommandTriggerOptions.Enabled && RtiChatCommandTriggerOptions.OffCooldownNotificationsEnabled);
            }
            else
            {
                RtiOffCooldownNotificationManager.Cancel(key);
            }
        }

        RefreshPerUserOffCooldownNotification(viewerName, userKey, perUserAvailableAtUtc, nowUtc);
    }

    /// <summary>
    /// The second callback clears the record once the notice fires, so expired entries do not build
    /// up in PerUserCooldowns.
    /// </summary>
    private static void RefreshPerUserOffCooldownNotification(
        string viewerName,
        string userKey,
        DateTime perUserAvailableAtUtc,
        DateTime nowUtc)
    {
        string key = PerUserNotificationKeyPrefix + userKey;

        if (perUserAvailableAtUtc > nowUtc)
        {
            RtiOffCooldownNotificationManager.Schedule(
                key,
                perUserAvailableAtUtc,
                viewerName + "'s commands are off cooldown",
                () => RtiChatCommandTriggerOptions.Enabled && RtiChatCommandTriggerOptions.PerUserOffCooldownNotificationsEnabled,
                () => ClearExpiredPerUserCooldown(userKey, perUserAvailableAtUtc));
        }
        else
        {
            RtiOffCooldownNotificationManager.Cancel(key);
        }
    }

    /// <summary>
    /// Removes the record only if it still has the expected end time and that time has passed. A
    /// newer cooldown set in the meantime survives the older notification's callback.
    /// </summary>
    private static void ClearExpiredPerUserCooldown(
        string userKey,
        DateTime expectedAvailableAtUtc)
    {
        if (string.IsNullOrWhiteSpace(userKey))
            return;

        lock (CooldownLock)
        {
            if (!PerUserCooldowns.TryGetValue(userKey, out PerUserCooldownRecord record))
                return;

            if (record.AvailableAtUtc != expectedAvailableAtUtc)
                return;

            if (DateTime.UtcNow < record.AvailableAtUtc)
                return;

            PerUserCooldowns.Remove(userKey);
        }
    }

    /// <summary>
    /// A blank user name is recorded under the shared name "chat".
    /// </summary>
    private static string GetViewerName(string user)
    {
        return string.IsNullOrWhiteSpace(user) ? "chat" : user.Trim();
    }

    /// <summary>
    /// A Twitch user id is preferred, so a renamed viewer keeps the same key, for example
    /// "twitch-user-id:123". Otherwise the key falls back to "viewer-name:" plus the trimmed name.
    /// </summary>
    private static string GetUserCooldownKey(string viewerName, string chatUserId)
    {
        if (!string.IsNullOrWhiteSpace(chatUserId))
            return "twitch-user-id:" + chatUserId.Trim();

        return "viewer-name:" + GetViewerName(viewerName);
    }

    /// <summary>
    /// Like the tag lookup in the event handler, it tries an exact key first and then a
    /// case-insensitive scan. Blank values are skipped, so it returns an empty string rather than a
    /// blank id.
    /// </summary>
    private static string GetChatUserId(Dictionary<string, string> tags)
    {
        if (tags == null)
            return "";

        if (tags.TryGetValue("user-id", out string userId) && !string.IsNullOrWhiteSpace(userId))
            return userId.Trim();

        foreach (KeyValuePair<string, string> tag in tags)
        {
            if (!string.Equals(tag.Key, "user-id", StringComparison.OrdinalIgnoreCase))
                continue;

            if (string.IsNullOrWhiteSpace(tag.Value))
                continue;

            return tag.Value.Trim();
        }

        return "";
    }

    /// <summary>
    /// Any category other than Boon or Enemy uses the Event duration.
    /// </summary>
    private static float GetCategoryCooldownSeconds(RtiTargetCategory category)
    {
        if (category == RtiTargetCategory.Boon)
            return RtiChatCommandTriggerOptions.BoonCooldownSeconds;

        if (category == RtiTargetCategory.Enemy)
            return RtiChatCommandTriggerOptions.EnemyCooldownSeconds;

        return RtiChatCommandTriggerOptions.EventCooldownSeconds;
    }

    private static void LogIgnored(string message, string user, string chatMessage, string reason = "")
    {
        if (Plugin.ExtendedLogging == null || !Plugin.ExtendedLogging.Value)
            return;

        Plugin.Log.LogInfo(
            message + "\n" +
            "  User: " + (string.IsNullOrWhiteSpace(user) ? "unknown" : user) + "\n" +
            "  Chat message: " + chatMessage +
            (string.IsNullOrWhiteSpace(reason) ? "" : "\n  Reason: " + reason));
    }

    private const string GlobalNotificationKey = "chat-command-global";
    private const string CategoryNotificationKeyPrefix = "chat-command-category-";
    private const string PerUserNotificationKeyPrefix = "chat-command-user-";

    /// <summary>
    /// One viewer's per-user cooldown. IsShared separates host-synchronised records from
    /// client-local ones under the same key.
    /// </summary>
    private sealed class PerUserCooldownRecord
    {
        public string ViewerName { get; set; } = "";
        public DateTime AvailableAtUtc { get; set; }
        public bool IsShared { get; set; }
    }

    /// <summary>
    /// Guards lastGlobalTriggerUtc, LastCategoryTriggerUtc and PerUserCooldowns. Every read and
    /// write of them takes this lock.
    /// </summary>
    private static readonly object CooldownLock = new object();
    /// <summary>
    /// DateTime.MinValue means no chat command has been stamped yet, so the global check passes.
    /// </summary>
    private static DateTime lastGlobalTriggerUtc = DateTime.MinValue;

    private static readonly Dictionary<RtiTargetCategory, DateTime> LastCategoryTriggerUtc =
        new Dictionary<RtiTargetCategory, DateTime>();

    /// <summary>
    /// Keys compare case-insensitively, so name-based keys that differ only in case share one
    /// record.
    /// </summary>
    private static readonly Dictionary<string, PerUserCooldownRecord> PerUserCooldowns =
        new Dictionary<string, PerUserCooldownRecord>(StringComparer.OrdinalIgnoreCase);
}
