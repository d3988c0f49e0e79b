/*
 * Binds the Twitch trigger settings to a BepInEx ConfigFile through ConfigFileOrderManager and
 * exposes them as static properties and tier-count getters. The settings cover the integration
 * switch, subs, gift subs, cheers, raids and first-time chatters. BindConfigs must run first:
 * until then every ConfigEntry field is null, and each accessor returns its own hard-coded
 * fallback. Output modes are stored as display strings limited by an AcceptableValueList and are
 * turned back into TwitchTriggerOutputMode on every read. Tier counts are 'tier1;tier2;tier3'
 * strings that are re-parsed on each call. Raid and cooldown numbers are clamped in their getters,
 * not when they are bound.
 */
using System;
using System.Security.Cryptography;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static class RepoTwitchTriggerOptions
    {
        /// <summary>
        /// Every entry below stays null until its Bind method assigns it, which is why each getter
        /// uses ?. with a fallback value.
        /// </summary>
        private static ConfigEntry<bool> twitchIntegrationEnabledConfig;
        private static ConfigEntry<bool> subEnabledConfig;
        /// <summary>
        /// Mode entries hold the dropdown label text rather than the enum itself;
        /// FormatTriggerOutputMode writes those labels and GetTriggerOutputMode reads them back.
        /// </summary>
        private static ConfigEntry<string> subModeConfig;
        private static ConfigEntry<bool> subRandomEventsConfig;
        private static ConfigEntry<bool> subRandomEnemiesConfig;
        private static ConfigEntry<bool> subRandomBoonsConfig;
        /// <summary>
        /// Tier-count entries hold raw 'tier 1;tier 2;tier 3' text and are parsed by
        /// ParseTierCounts only when a Get...Count method is called.
        /// </summary>
        private static ConfigEntry<string> subEnemySpawnsConfig;
        private static ConfigEntry<string> subEventTriggersConfig;
        private static ConfigEntry<string> subBoonTriggersConfig;
        private static ConfigEntry<bool> giftSubEnabledConfig;
        private static ConfigEntry<string> giftSubModeConfig;
        private static ConfigEntry<bool> giftSubRandomEventsConfig;
        private static ConfigEntry<bool> giftSubRandomEnemiesConfig;
        private static ConfigEntry<bool> giftSubRandomBoonsConfig;
        private static ConfigEntry<string> giftSubEnemySpawnsConfig;
        private static ConfigEntry<string> giftSubEventTriggersConfig;
        private static ConfigEntry<string> giftSubBoonTriggersConfig;
        private static ConfigEntry<bool> cheerEnabledConfig;
        private static ConfigEntry<string> cheerModeConfig;
        private static ConfigEntry<bool> cheerRandomEventsConfig;
        private static ConfigEntry<bool> cheerRandomEnemiesConfig;
        private static ConfigEntry<bool> cheerRandomBoonsConfig;
        /// <summary>
        /// Holds 'every x bits;maximum' text that is handed to TriggerRateLimit.Parse on each read
        /// of CheerTriggerRate.
        /// </summary>
        private static ConfigEntry<string> cheerTriggerPerBitsConfig;
        private static ConfigEntry<bool> raidEnabledConfig;
        private static ConfigEntry<int> raidMaximumLivingConfig;
        private static ConfigEntry<float> raidDurationConfig;
        private static ConfigEntry<float> raidMessageDurationExtensionConfig;
        private static ConfigEntry<float> raidEnemyMinSpawnDistanceConfig;
        private static ConfigEntry<float> raidEnemyMaxSpawnDistanceConfig;
        private static ConfigEntry<bool> firstTimeChatterEnabledConfig;
        private static ConfigEntry<string> firstTimeChatterModeConfig;
        private static ConfigEntry<bool> firstTimeChatterRandomEventsConfig;
        private static ConfigEntry<bool> firstTimeChatterRandomEnemiesConfig;
        private static ConfigEntry<bool> firstTimeChatterRandomBoonsConfig;
        private static ConfigEntry<int> firstTimeChatterCooldownMinutesConfig;

        /// <summary>
        /// Binds every section of this class and then the TTS trigger section. Call it once with
        /// the plugin's ConfigFile before any property is read, or the fallbacks are returned
        /// instead of user values.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            BindTwitchIntegrationConfigs(config);
            BindSubTriggerConfigs(config);
            BindGiftSubTriggerConfigs(config);
            BindCheerTriggerConfigs(config);
            BindRaidTriggerConfigs(config);
            BindFirstTimeChatTriggerConfigs(config);
            // TTS trigger settings live in their own class but are bound from here, so one
            // BindConfigs call covers them too.
            RtiTwitchTtsTriggerOptions.BindConfigs(config);
        }

        public static void BindTwitchIntegrationConfigs(ConfigFile config)
        {
            twitchIntegrationEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Integration",
                "Enabled",
                true,
                "If enabled, RTI will listen for TwitchChatAPI events (Requires TwitchChatAPI) and Redeem Events (Requires active OAuth).");
        }

        public static void BindSubTriggerConfigs(ConfigFile config)
        {
            subEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Sub Triggers",
                "Enabled",
                true,
                "If enabled, Twitch subscription events will trigger the below configured events, enemies, or boons. (Does not require active OAuth)");

            // Subs default to RandomPerTrigger and offer all three mode labels, because each sub
            // can be evaluated on its own.
            subModeConfig = BindTriggerOutputMode(
                config,
                "Twitch Sub Triggers",
                "Mode",
                TwitchTriggerOutputMode.RandomPerTrigger,
                allowRandomPerTrigger: true,
                "Random = choose one enabled output category for the subscription and apply that category's configured tier count.\nRandom per trigger = evaluate each subscription trigger independently and choose one enabled output category for it.\nAll = fire every enabled output category using its configured tier count.");

            subRandomEventsConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Sub Triggers",
                "Random Events",
                false,
                "If enabled, Twitch subscription events will trigger random event effects.");

            subRandomEnemiesConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Sub Triggers",
                "Random Enemies",
                true,
                "If enabled, Twitch subscription events will spawn random enemies.");

            subRandomBoonsConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Sub Triggers",
                "Random Boons",
                false,
                "If enabled, Twitch subscription events will trigger random boon effects.");

            subEnemySpawnsConfig = BindTierCounts(
                config,
                "Twitch Sub Triggers",
                "Sub Enemy Spawns",
                "1;3;10",
                "Number of random enemy spawns for Tier 1, Tier 2, and Tier 3 subs.\nFormat: 'tier 1;tier 2;tier 3'.");

            subEventTriggersConfig = BindTierCounts(
                config,
                "Twitch Sub Triggers",
                "Sub Event Triggers",
                "1;2;3",
                "Number of random event triggers for Tier 1, Tier 2, and Tier 3 subs.\nFormat: 'tier 1;tier 2;tier 3'.");

            subBoonTriggersConfig = BindTierCounts(
                config,
                "Twitch Sub Triggers",
                "Sub Boon Triggers",
                "1;2;3",
                "Number of random boon triggers for Tier 1, Tier 2, and Tier 3 subs.\nFormat: 'tier 1;tier 2;tier 3'.");
        }

        public static void BindGiftSubTriggerConfigs(ConfigFile config)
        {
            giftSubEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Gift Sub Triggers",
                "Enabled",
                true,
                "If enabled, Twitch gift subscription events will trigger the below configured events, enemies, or boons. (Does not require active OAuth)");

            // Gift subs get the same three labels as subs. The description explains that Random
            // picks one category for the whole gift batch.
            giftSubModeConfig = BindTriggerOutputMode(
                config,
                "Twitch Gift Sub Triggers",
                "Mode",
                TwitchTriggerOutputMode.RandomPerTrigger,
                allowRandomPerTrigger: true,
                "Random = choose one enabled output category for the entire gift-sub batch and apply that category's configured per-gift tier count to every gifted sub.\nRandom per trigger = evaluate each gifted sub independently and choose one enabled output category for each gift.\nAll = fire every enabled output category for every gifted sub.");

            giftSubRandomEventsConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Gift Sub Triggers",
                "Random Events",
                false,
                "If enabled, Twitch gift subscription events will trigger random event effects.");

            giftSubRandomEnemiesConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Gift Sub Triggers",
                "Random Enemies",
                true,
                "If enabled, Twitch gift subscription events will spawn random enemies.");

            giftSubRandomBoonsConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Gift Sub Triggers",
                "Random Boons",
                false,
                "If enabled, Twitch gift subscription events will trigger random boon effects.");

            giftSubEnemySpawnsConfig = BindTierCounts(
                config,
                "Twitch Gift Sub Triggers",
                "Gift Sub Enemy Spawns",
                "1;3;10",
                "Number of random enemy spawns per gifted sub for Tier 1, Tier 2, and Tier 3 gift subs. Format: 'tier 1;tier 2;tier 3'. Example: 1;3;10.");

            giftSubEventTriggersConfig = BindTierCounts(
                config,
                "Twitch Gift Sub Triggers",
                "Gift Sub Event Triggers",
                "1;2;3",
                "Number of random event triggers per gifted sub for Tier 1, Tier 2, and Tier 3 gift subs. Format: 'tier 1;tier 2;tier 3'. Example: 1;2;3.");

            giftSubBoonTriggersConfig = BindTierCounts(
                config,
                "Twitch Gift Sub Triggers",
                "Gift Sub Boon Triggers",
                "1;2;3",
                "Number of random boon triggers per gifted sub for Tier 1, Tier 2, and Tier 3 gift subs. Format: 'tier 1;tier 2;tier 3'. Example: 1;2;3.");
        }

        public static void BindCheerTriggerConfigs(ConfigFile config)
        {
            cheerEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Cheer Triggers",
                "Enabled",
                true,
                "If enabled, Twitch cheer events will trigger the below configured events, enemies, or boons. (Does not require active OAuth)");

            // Cheers pass allowRandomPerTrigger false, so the dropdown offers only "Random" and
            // "All".
            cheerModeConfig = BindTriggerOutputMode(
                config,
                "Twitch Cheer Triggers",
                "Mode",
                TwitchTriggerOutputMode.Random,
                allowRandomPerTrigger: false,
                "Random = choose one enabled output category and apply all calculated Cheer triggers to it.\nAll = fire every enabled output category for each calculated Cheer trigger.");

            cheerRandomEventsConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Cheer Triggers",
                "Random Events",
                true,
                "If enabled, Twitch cheer events will trigger random event effects.");

            cheerRandomEnemiesConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Cheer Triggers",
                "Random Enemies",
                false,
                "If enabled, Twitch cheer events will spawn random enemies.");

            cheerRandomBoonsConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Cheer Triggers",
                "Random Boons",
                true,
                "If enabled, Twitch cheer events will trigger random boon effects.");

            // Bound as plain text through BindRateLimit, so a malformed value is only dealt with
            // later by TriggerRateLimit.Parse.
            cheerTriggerPerBitsConfig = BindRateLimit(
                config,
                "Twitch Cheer Triggers",
                "Trigger Per X Bits / Maximum",
                "100;1",
                "Format: 'trigger every x bits;maximum number of triggers'.\nSet the first value to 0 to disable.\nSet the second value to 0 for no maximum on triggers.");
        }

        public static void BindRaidTriggerConfigs(ConfigFile config)
        {
            raidEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Raid Triggers",
                "Enabled",
                true,
                "Host-Authoritative. Enables Gnome attacks for Twitch raids. Each group contains 4 Gnomes.");

            raidMessageDurationExtensionConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Raid Triggers",
                "Message duration extension",
                10f,
                "Host-Authoritative. Extra seconds added to the normal on-screen message duration for executed and queued raids. Set to 0 for no extension. Negative values are treated as 0.");

            // The raw integer is stored unchanged; RaidMaximumLivingGnomes applies the 4 to 80
            // clamp and the multiple-of-4 rounding when it is read.
            raidMaximumLivingConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Raid Triggers",
                "Maximum Living Raid Gnomes",
                20,
                "Host-Authoritative. (Minimum 4,rounded down to a multiple of 4). Raids that spawn gnomes beyond this number will wait for other raid gnomes to die before spawning.");

            raidDurationConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Raid Triggers",
                "Raid Duration",
                300f,
                "Host-Authoritative. Seconds during which an accepted raid can receive reinforcements. Pending groups expire afterward; living Gnomes remain until defeated.");

            raidEnemyMinSpawnDistanceConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Raid Triggers",
                "Minimum Spawn Distance",
                8f,
                "Host-Authoritative. Minimum spawn distance from the selected player for raid Gnomes.");

            raidEnemyMaxSpawnDistanceConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch Raid Triggers",
                "Maximum Spawn Distance",
                12f,
                "Host-Authoritative. Maximum spawn distance from the selected player for raid Gnomes.");
        }

        public static void BindFirstTimeChatTriggerConfigs(ConfigFile config)
        {
            firstTimeChatterEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch First Time Chat Triggers",
                "Enabled",
                true,
                "If enabled, first-time chatters will trigger the configured random trigger categories.");

            // First-time chatters, like cheers, restrict the dropdown to "Random" and "All".
            firstTimeChatterModeConfig = BindTriggerOutputMode(
                config,
                "Twitch First Time Chat Triggers",
                "Mode",
                TwitchTriggerOutputMode.Random,
                allowRandomPerTrigger: false,
                "Random = choose one enabled output category.\nAll = fire every enabled output category.");

            firstTimeChatterRandomEventsConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch First Time Chat Triggers",
                "Random Events",
                false,
                "If enabled, first-time chatters will trigger one random event.");

            firstTimeChatterRandomEnemiesConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch First Time Chat Triggers",
                "Random Enemies",
                true,
                "If enabled, first-time chatters will spawn one random enabled enemy.");

            firstTimeChatterRandomBoonsConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch First Time Chat Triggers",
                "Random Boons",
                false,
                "If enabled, first-time chatters will trigger one random boon.");

            // Uses the ConfigDescription overload with no acceptable range, so negative minutes
            // can be saved; FirstTimeChatterCooldownMinutes raises them to 0.
            firstTimeChatterCooldownMinutesConfig = ConfigFileOrderManager.Bind(
                config,
                "Twitch First Time Chat Triggers",
                "Cooldown (mins)",
                0,
                new ConfigDescription(
                    "Cooldown in minutes between first-time chatter triggers. Set to 0 to disable this cooldown."));
        }

        /// <summary>
        /// Binds a string entry whose allowed values are the mode labels. The enum default is
        /// converted to its label first, so the default is always one of the listed options.
        /// </summary>
        private static ConfigEntry<string> BindTriggerOutputMode(
            ConfigFile config,
            string section,
            string key,
            TwitchTriggerOutputMode defaultValue,
            bool allowRandomPerTrigger,
            string description)
        {
            // When allowRandomPerTrigger is false, "Random per trigger" is left out of the list.
            var options = allowRandomPerTrigger
                ? new[] { "Random", "All", "Random per trigger" }
                : new[] { "Random", "All" };

            return ConfigFileOrderManager.Bind(
                config,
                section,
                key,
                FormatTriggerOutputMode(defaultValue),
                new ConfigDescription(
                    description,
                    new AcceptableValueList<string>(options)));
        }

        /// <summary>
        /// Maps the enum to the exact label text used in the options list. Any value other than All
        /// or RandomPerTrigger becomes "Random".
        /// </summary>
        private static string FormatTriggerOutputMode(TwitchTriggerOutputMode mode)
        {
            if (mode == TwitchTriggerOutputMode.All)
            {
                return "All";
            }

            if (mode == TwitchTriggerOutputMode.RandomPerTrigger)
            {
                return "Random per trigger";
            }

            return "Random";
        }

        /// <summary>
        /// Converts the stored label back to the enum by ordinal, case-insensitive comparison. Text
        /// it does not recognise yields the caller's fallback. For example, "all" gives All, and
        /// "Everything" gives the fallback.
        /// </summary>
        private static TwitchTriggerOutputMode GetTriggerOutputMode(
            ConfigEntry<string> config,
            TwitchTriggerOutputMode fallback)
        {
            // An unbound entry becomes the empty string, which matches no label and so returns the
            // fallback.
            var value = config?.Value ?? string.Empty;

            if (string.Equals(value, "All", StringComparison.OrdinalIgnoreCase))
            {
                return TwitchTriggerOutputMode.All;
            }

            // Both the spaced label and the enum-style name "RandomPerTrigger" are accepted.
            if (string.Equals(value, "Random per trigger", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(value, "RandomPerTrigger", StringComparison.OrdinalIgnoreCase))
            {
                return TwitchTriggerOutputMode.RandomPerTrigger;
            }

            return string.Equals(value, "Random", StringComparison.OrdinalIgnoreCase)
                ? TwitchTriggerOutputMode.Random
                : fallback;
        }

        /// <summary>
        /// Passes the default and description through unchanged; all parsing and range handling
        /// happen in GetRateLimit.
        /// </summary>
        private static ConfigEntry<string> BindRateLimit(
            ConfigFile config,
            string section,
            string key,
            string defaultValue,
            string description)
        {
            return ConfigFileOrderManager.Bind(
                config,
                section,
                key,
                defaultValue,
                description);
        }

        /// <summary>
        /// Binds like BindRateLimit but appends the shared sentence about 0 disabling a tier, so
        /// each tier-count description carries it without repeating it.
        /// </summary>
        private static ConfigEntry<string> BindTierCounts(
            ConfigFile config,
            string section,
            string key,
            string defaultValue,
            string description)
        {
            return ConfigFileOrderManager.Bind(
                config,
                section,
                key,
                defaultValue,
                description + "\nSet a tier value to 0 to disable triggers for that tier.");
        }

        // ---- Twitch Integration ----

        public static bool TwitchIntegrationEnabled
        {
            // Defaults to true when unbound. RtiTwitchTtsTriggerOptions checks this as a master
            // switch before its own flags.
            get => twitchIntegrationEnabledConfig?.Value ?? true;
        }

        // ---- Subs ----

        public static bool SubEnabled
        {
            get => subEnabledConfig?.Value ?? true;
        }

        public static TwitchTriggerOutputMode SubMode
        {
            // Each read re-converts the stored label. RandomPerTrigger is returned when the entry
            // is unbound or holds unknown text.
            get => GetTriggerOutputMode(subModeConfig, TwitchTriggerOutputMode.RandomPerTrigger);
        }

        public static bool SubRandomEventsEnabled
        {
            get => subRandomEventsConfig?.Value ?? false;
        }

        public static bool SubRandomEnemiesEnabled
        {
            get => subRandomEnemiesConfig?.Value ?? true;
        }

        public static bool SubRandomBoonsEnabled
        {
            get => subRandomBoonsConfig?.Value ?? false;
        }

        // ---- Gift Subs ----

        public static bool GiftSubEnabled
        {
            get => giftSubEnabledConfig?.Value ?? true;
        }

        public static TwitchTriggerOutputMode GiftSubMode
        {
            get => GetTriggerOutputMode(giftSubModeConfig, TwitchTriggerOutputMode.RandomPerTrigger);
        }

        public static bool GiftSubRandomEventsEnabled
        {
            get => giftSubRandomEventsConfig?.Value ?? false;
        }

        public static bool GiftSubRandomEnemiesEnabled
        {
            get => giftSubRandomEnemiesConfig?.Value ?? true;
        }

        public static bool GiftSubRandomBoonsEnabled
        {
            get => giftSubRandomBoonsConfig?.Value ?? false;
        }

        public static bool CheerEnabled
        {
            get => cheerEnabledConfig?.Value ?? true;
        }

        public static TwitchTriggerOutputMode CheerMode
        {
            get => GetTriggerOutputMode(cheerModeConfig, TwitchTriggerOutputMode.Random);
        }

        public static bool CheerRandomEventsEnabled
        {
            get => cheerRandomEventsConfig?.Value ?? true;
        }

        public static bool CheerRandomEnemiesEnabled
        {
            get => cheerRandomEnemiesConfig?.Value ?? false;
        }

        public static bool CheerRandomBoonsEnabled
        {
            get => cheerRandomBoonsConfig?.Value ?? false;
        }

        public static bool RaidEnabled
        {
            get => raidEnabledConfig?.Value ?? true;
        }

        /// <summary>
        /// The 1, 3 and 10 fallbacks equal the bound default "1;3;10", so a missing or unparsable
        /// tier gives the same number as an untouched config.
        /// </summary>
        public static int GetSubEnemyCount(int tier)
        {
            return GetTierCount(subEnemySpawnsConfig, tier, 1, 3, 10);
        }

        /// <summary>
        /// Event and boon counts use 1, 2 and 3 as per-tier fallbacks, matching their bound default
        /// "1;2;3".
        /// </summary>
        public static int GetSubEventCount(int tier)
        {
            return GetTierCount(subEventTriggersConfig, tier, 1, 2, 3);
        }

        public static int GetSubBoonCount(int tier)
        {
            return GetTierCount(subBoonTriggersConfig, tier, 1, 2, 3);
        }

        public static int GetGiftSubEnemyCount(int tier)
        {
            return GetTierCount(giftSubEnemySpawnsConfig, tier, 1, 3, 10);
        }

        public static int GetGiftSubEventCount(int tier)
        {
            return GetTierCount(giftSubEventTriggersConfig, tier, 1, 2, 3);
        }

        public static int GetGiftSubBoonCount(int tier)
        {
            return GetTierCount(giftSubBoonTriggersConfig, tier, 1, 2, 3);
        }

        public static TriggerRateLimit CheerTriggerRate
        {
            // TriggerRateLimit.Parse receives 50 and 0 as its defaults, together with the entry's
            // text, or the empty string when unbound.
            get => GetRateLimit(cheerTriggerPerBitsConfig, 50, 0);
        }

        public static int RaidMaximumLivingGnomes
        {
            get
            {
                // Clamps to the range 4 to 80, using 20 when unbound. For example, 3 becomes 4 and
                // 100 becomes 80.
                var rawValue = Math.Max(4, Math.Min(80, raidMaximumLivingConfig?.Value ?? 20));
                // Integer division rounds down to a multiple of 4, the gnome group size. For
                // example, 22 / 4 = 5, and 5 * 4 = 20.
                return (rawValue / 4) * 4;
            }
        }

        public static float RaidMessageDurationExtension
        {
            get
            {
                var value = raidMessageDurationExtensionConfig?.Value ?? 10f;
                // NaN or infinite input returns 10 seconds. A negative value becomes 0, so the
                // extension never shortens the message.
                return float.IsNaN(value) || float.IsInfinity(value) ? 10f : Math.Max(0f, value);
            }
        }

        public static float RaidDuration
        {
            get
            {
                var value = raidDurationConfig?.Value ?? 180f;
                // NaN or infinity gives 180 seconds, and other values are held between 1 and 3600.
                // For example, 5000 becomes 3600 and 0 becomes 1.
                return float.IsNaN(value) || float.IsInfinity(value) ? 180f : Math.Max(1f, Math.Min(3600f, value));
            }
        }

        public static float RaidEnemyMinSpawnDistance
        {
            // Only negatives are corrected, to 0. The minimum and maximum are clamped
            // independently of each other.
            get => Math.Max(0f, raidEnemyMinSpawnDistanceConfig?.Value ?? 8f);
        }

        public static float RaidEnemyMaxSpawnDistance
        {
            get => Math.Max(0f, raidEnemyMaxSpawnDistanceConfig?.Value ?? 12f);
        }

        public static bool FirstTimeChatterEnabled
        {
            get => firstTimeChatterEnabledConfig?.Value ?? true;
        }

        public static TwitchTriggerOutputMode FirstTimeChatterMode
        {
            get => GetTriggerOutputMode(firstTimeChatterModeConfig, TwitchTriggerOutputMode.Random);
        }

        public static bool FirstTimeChatterRandomEventsEnabled
        {
            get => firstTimeChatterRandomEventsConfig?.Value ?? false;
        }

        public static bool FirstTimeChatterRandomEnemiesEnabled
        {
            get => firstTimeChatterRandomEnemiesConfig?.Value ?? true;
        }

        public static bool FirstTimeChatterRandomBoonsEnabled
        {
            get => firstTimeChatterRandomBoonsConfig?.Value ?? false;
        }

        public static int FirstTimeChatterCooldownMinutes
        {
            // Negative minutes are treated as 0, and 0 is the value described as no cooldown.
            get => Math.Max(0, firstTimeChatterCooldownMinutesConfig?.Value ?? 0);
        }

        private static TriggerRateLimit GetRateLimit(
            ConfigEntry<string> config,
            int defaultEvery,
            int defaultMaximum)
        {
            // A null entry passes the empty string, so Parse gets no user text and only the
            // supplied defaults.
            return TriggerRateLimit.Parse(config?.Value ?? string.Empty, defaultEvery, defaultMaximum);
        }

        /// <summary>
        /// Picks one element of the parsed tier array. Tier 2 and tier 3 map to their own slots,
        /// and every other value, such as 0, 4 or -1, falls to the tier 1 count.
        /// </summary>
        private static int GetTierCount(
            ConfigEntry<string> config,
            int tier,
            int defaultTier1,
            int defaultTier2,
            int defaultTier3)
        {
            // No parsed result is cached, so every call re-reads the entry's current Value and
            // splits it again.
            var counts = ParseTierCounts(config?.Value ?? string.Empty, defaultTier1, defaultTier2, defaultTier3);
            if (tier == 2)
            {
                return counts[1];
            }

            if (tier == 3)
            {
                return counts[2];
            }

            return counts[0];
        }

        /// <summary>
        /// Turns 'a;b;c' text into a three-element array of non-negative counts. Each position that
        /// is missing or not an integer keeps its default.
        /// </summary>
        private static int[] ParseTierCounts(
            string rawValue,
            int defaultTier1,
            int defaultTier2,
            int defaultTier3)
        {
            // The defaults are clamped too, so the result never holds a negative count even if a
            // caller passes one.
            var counts = new[]
            {
                Math.Max(0, defaultTier1),
                Math.Max(0, defaultTier2),
                Math.Max(0, defaultTier3)
            };

            // Null, empty or whitespace text returns the clamped defaults untouched.
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return counts;
            }

            // RemoveEmptyEntries drops blank fields, so positions shift. For example, "5;;7"
            // splits into ["5","7"], which gives tier 1 = 5, tier 2 = 7 and tier 3 = the default.
            var values = rawValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Each slot is parsed on its own. A bad token such as "x" keeps that tier's default,
            // and a negative number such as -2 becomes 0.
            if (values.Length >= 1 && int.TryParse(values[0].Trim(), out var tier1))
            {
                counts[0] = Math.Max(0, tier1);
            }

            if (values.Length >= 2 && int.TryParse(values[1].Trim(), out var tier2))
            {
                counts[1] = Math.Max(0, tier2);
            }

            // Anything after a third entry is ignored.
            if (values.Length >= 3 && int.TryParse(values[2].Trim(), out var tier3))
            {
                counts[2] = Math.Max(0, tier3);
            }

            return counts;
        }
    }
}
