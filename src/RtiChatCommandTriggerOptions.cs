/*
 * Holds the BepInEx config entries for the Twitch chat command trigger section and exposes them as
 * static read-only properties with fallback defaults. BindConfigs must run with a non-null
 * ConfigFile before any entry exists. Until then every property returns its fallback: Enabled
 * false, prefix "!rti", global cooldown 0, the other cooldowns 600 seconds, and every other
 * boolean flag true. Cooldown values are clamped to 0 through 86400 seconds on each read, so
 * out-of-range numbers typed into the config file are bounded before any caller sees them.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace RepoTwitchIntegration
{
    internal static class RtiChatCommandTriggerOptions
    {
        /// <summary>
        /// Every entry bound in BindConfigs uses this section, so renaming it moves all keys to a
        /// new section and values already saved under the old name are no longer read.
        /// </summary>
        private const string SectionName = "Chat Commands Triggers";

        /// <summary>
        /// Reads false when BindConfigs has not run or was given a null config, so chat triggers
        /// stay off until the entry is bound and set.
        /// </summary>
        public static bool Enabled => enabledConfig?.Value ?? false;

        /// <summary>
        /// Returns the trimmed prefix, with blank input falling back to "!rti". For example "  !cmd
        /// " gives "!cmd", while "   " or an empty string gives "!rti".
        /// </summary>
        public static string CommandPrefix
        {
            get
            {
                // The ?? covers an entry that was never bound as well as a null Value; both end in
                // the "!rti" fallback.
                string prefix = commandPrefixConfig?.Value ?? "!rti";

                if (string.IsNullOrWhiteSpace(prefix))
                    return "!rti";

                return prefix.Trim();
            }
        }

        /// <summary>
        /// These stay null until BindConfigs assigns them, which is why each property reads through
        /// ?. with a fallback instead of dereferencing directly.
        /// </summary>
        private static ConfigEntry<bool> enabledConfig;
        private static ConfigEntry<string> commandPrefixConfig;
        private static ConfigEntry<float> globalCooldownSecondsConfig;
        private static ConfigEntry<float> boonCooldownSecondsConfig;
        private static ConfigEntry<float> enemyCooldownSecondsConfig;
        private static ConfigEntry<float> eventCooldownSecondsConfig;
        private static ConfigEntry<float> perUserCooldownSecondsConfig;
        private static ConfigEntry<bool> sharedUserCooldownConfig;
        private static ConfigEntry<bool> offCooldownNotificationsEnabledConfig;
        private static ConfigEntry<bool> perUserOffCooldownNotificationsEnabledConfig;

        public static bool PerUserOffCooldownNotificationsEnabled
            => perUserOffCooldownNotificationsEnabledConfig?.Value ?? true;

        /// <summary>
        /// The clamp bounds both ends: -5 reads as 0 and 100000 reads as 86400. Unlike the category
        /// and per-user cooldowns, the global fallback is 0.
        /// </summary>
        public static float GlobalCooldownSeconds
            => Mathf.Clamp(globalCooldownSecondsConfig?.Value ?? 0f, 0f, 86400f);

        /// <summary>
        /// Boon, enemy, event and per-user cooldowns share the same 0 to 86400 range and the same
        /// 600-second fallback.
        /// </summary>
        public static float BoonCooldownSeconds
            => Mathf.Clamp(boonCooldownSecondsConfig?.Value ?? 600f, 0f, 86400f);

        public static float EnemyCooldownSeconds
            => Mathf.Clamp(enemyCooldownSecondsConfig?.Value ?? 600f, 0f, 86400f);

        public static float EventCooldownSeconds
            => Mathf.Clamp(eventCooldownSecondsConfig?.Value ?? 600f, 0f, 86400f);

        public static float PerUserCooldownSeconds
            => Mathf.Clamp(perUserCooldownSecondsConfig?.Value ?? 600f, 0f, 86400f);

        /// <summary>
        /// Fallback true matches the default passed to Bind below, so behavior is the same whether
        /// or not the entry is bound.
        /// </summary>
        public static bool SharedUserCooldown => sharedUserCooldownConfig?.Value ?? true;

        public static bool OffCooldownNotificationsEnabled
            => offCooldownNotificationsEnabledConfig?.Value ?? true;

        /// <summary>
        /// A null config returns at once and leaves every entry null, so all properties keep their
        /// fallbacks. Otherwise the entries are bound one after another and stored in the static
        /// fields.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            if (config == null)
                return;

            // The default false here matches the Enabled fallback, so an unbound entry and a
            // freshly created config both leave chat triggers off.
            enabledConfig = ConfigFileOrderManager.Bind(
                config,
                SectionName,
                "Enabled",
                false,
                "If enabled, Twitch chat messages will trigger RTI effects by using the configured command prefix followed by an enabled trigger alias. Example: !rti celerity.");

            commandPrefixConfig = ConfigFileOrderManager.Bind(
                config,
                SectionName,
                "Command Prefix",
                "!rti",
                "Chat command prefix to listen for. Usage is: prefix alias. Example: !rti celerity.");

            // The cooldown entries use a ConfigDescription with null acceptable values, so BepInEx
            // enforces no range on them. The 0 to 86400 bound comes only from Mathf.Clamp in the
            // getters.
            globalCooldownSecondsConfig = ConfigFileOrderManager.Bind(
                config,
                SectionName,
                "Global Cooldown Seconds",
                0f,
                new ConfigDescription(
                    "Host-authoritative global cooldown in seconds shared by all RTI chat command triggers. In multiplayer, forwarded client commands are evaluated against the host value. This cooldown is checked before category and per-user cooldowns. 0 disables the global cooldown.",
                    null));

            // The 600 default here matches BoonCooldownSeconds' fallback, and the same pairing
            // holds for the enemy, event and per-user entries.
            boonCooldownSecondsConfig = ConfigFileOrderManager.Bind(
                config,
                SectionName,
                "Boon Cooldown Seconds",
                600f,
                new ConfigDescription(
                    "Host-authoritative cooldown in seconds shared by RTI chat command boon triggers. In multiplayer, forwarded client commands are evaluated against the host value. This cooldown is checked after the global cooldown and before the per-user cooldown. 0 disables the boon cooldown.",
                    null));

            enemyCooldownSecondsConfig = ConfigFileOrderManager.Bind(
                config,
                SectionName,
                "Enemy Cooldown Seconds",
                600f,
                new ConfigDescription(
                    "Host-authoritative cooldown in seconds shared by RTI chat command enemy triggers. In multiplayer, forwarded client commands are evaluated against the host value. This cooldown is checked after the global cooldown and before the per-user cooldown. 0 disables the enemy cooldown.",
                    null));

            eventCooldownSecondsConfig = ConfigFileOrderManager.Bind(
                config,
                SectionName,
                "Event Cooldown Seconds",
                600f,
                new ConfigDescription(
                    "Host-authoritative cooldown in seconds shared by RTI chat command event triggers. In multiplayer, forwarded client commands are evaluated against the host value. This cooldown is checked after the global cooldown and before the per-user cooldown. 0 disables the event cooldown.",
                    null));

            perUserCooldownSecondsConfig = ConfigFileOrderManager.Bind(
                config,
                SectionName,
                "Per-User Cooldown Seconds",
                600f,
                new ConfigDescription(
                    "Cooldown in seconds applied separately to each viewer across all RTI event, enemy, and boon chat commands. With Shared User Cooldown disabled, each originating streamer uses their own local value. With Shared User Cooldown enabled, the host value and host-maintained shared state are authoritative. 0 disables the applicable per-user cooldown.",
                    null));

            // The default true matches the SharedUserCooldown fallback.
            sharedUserCooldownConfig = ConfigFileOrderManager.Bind(
                config,
                SectionName,
                "Shared User Cooldown",
                true,
                "If enabled, the host is authoritative for RTI chat command per-user cooldown timing in Multiple Streamer Mode. The host uses its own Per-User Cooldown Seconds value, maintains the shared state, and synchronizes the resulting expiry to participating clients, preventing a viewer from bypassing the cooldown by moving between participating chats.");

            // Both notification flags default to true here and in their property fallbacks.
            offCooldownNotificationsEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                SectionName,
                "Off-Cooldown Notifications",
                true,
                "Client-local presentation setting. If enabled, the Trigger Message UI shows global and category off-cooldown notifications for Twitch chat commands using host-authoritative cooldown expiry timing. Trigger Message Options must also be enabled.");

            perUserOffCooldownNotificationsEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                SectionName,
                "Per-User Off-Cooldown Notifications",
                true,
                "Client-local presentation setting. If enabled, the Trigger Message UI shows a notification when an individual viewer's RTI chat commands become available after their applicable local or host-shared per-user cooldown. Trigger Message Options must also be enabled.");
        }
    }
}
