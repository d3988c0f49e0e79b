/*
 * Describes one enemy's trigger settings and links them to a BepInEx config file. Each setting
 * property reads its bound entry when one exists and falls back to the in-memory default
 * otherwise. BindConfig binds through ConfigFileOrderManager.Bind: unmodded enemies get only an
 * enable toggle, placed in a section chosen by danger level, while modded enemies get enable,
 * danger-level, alias and chat-command entries in one shared section. TryResolveTriggerAlias
 * checks a normalized effect name against the generated command and the configured aliases.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using RepoTwitchIntegration;

namespace RepoTwitchIntegration
{
    public class EnemyDefinition
    {
        public bool IsModded { get; set; }

        public bool NativeDangerLevelFound { get; set; }

        /// <summary>
        /// Default danger level used until a config entry is bound; the setter clamps assigned
        /// values into 1 to 3.
        /// </summary>
        private int dangerLevel = 1;

        private ConfigEntry<bool> enabledConfig;
        private ConfigEntry<int> dangerLevelConfig;
        private ConfigEntry<string> triggerAliasesConfig;
        private ConfigEntry<bool> chatCommandEnabledConfig;

        public int DangerLevel
        {
            get
            {
                // A bound config value takes priority over the field and is clamped too, so a user
                // value of 7 reads as 3 and 0 reads as 1.
                int configuredDangerLevel = dangerLevelConfig?.Value ?? dangerLevel;
                return UnityEngine.Mathf.Clamp(configuredDangerLevel, 1, 3);
            }

            set
            {
                dangerLevel = UnityEngine.Mathf.Clamp(value, 1, 3);
            }
        }

        public int DefaultDangerLevel
        {
            get
            {
                // Ignores the config entry, which is why it serves as the default when the modded
                // danger-level entry is bound.
                return UnityEngine.Mathf.Clamp(dangerLevel, 1, 3);
            }
        }

        public bool Enabled
        {
            get
            {
                return enabledConfig?.Value ?? DefaultEnabled;
            }
        }

        public string TriggerAliases
        {
            get
            {
                return triggerAliasesConfig?.Value ?? DefaultTriggerAliases;
            }
        }

        public bool ChatCommandEnabled
        {
            get
            {
                // Without a bound entry (unmodded enemies, or before BindConfig runs), chat
                // commands stay off.
                return chatCommandEnabledConfig?.Value ?? false;
            }
        }

        public int SpawnAttempts
        {
            get
            {
                return 1;
            }
        }

        public void BindConfig(ConfigFile config)
        {
            if (config == null)
            {
                return;
            }

            // Unmodded enemies bind only the enable toggle, so their danger level, aliases and
            // chat flag always come from the in-memory defaults.
            if (IsModded)
            {
                BindModdedConfig(config);
            }
            else
            {
                // The section depends on DangerLevel at bind time; for unmodded enemies that is
                // the clamped field, so DangerLevel must be set before BindConfig is called.
                string sectionName = GetEnemyToggleSectionName();

                enabledConfig = ConfigFileOrderManager.Bind(
                    config,
                    sectionName,
                    GetSafeConfigKey(Name),
                    DefaultEnabled,
                    "If enabled, this enemy can be triggered directly and can be selected by random enemy triggers.");
            }
        }

        private void BindModdedConfig(ConfigFile config)
        {
            // Binding is skipped only when all four entries already exist; if any one is missing,
            // all four are bound again.
            if (
                enabledConfig != null
                && dangerLevelConfig != null
                && triggerAliasesConfig != null
                && chatCommandEnabledConfig != null
            )
            {
                return;
            }

            // The key falls back from ConfigKeyName to Name, then Command, then a fixed label; for
            // example "[Boss]" becomes "Boss".
            string safeConfigKeyName = GetSafeConfigKey(ConfigKeyName);

            if (string.IsNullOrWhiteSpace(safeConfigKeyName))
            {
                safeConfigKeyName = GetSafeConfigKey(Name);
            }

            if (string.IsNullOrWhiteSpace(safeConfigKeyName))
            {
                safeConfigKeyName = GetSafeConfigKey(Command);
            }

            if (string.IsNullOrWhiteSpace(safeConfigKeyName))
            {
                safeConfigKeyName = "Unknown Modded Enemy";
            }

            enabledConfig = ConfigFileOrderManager.Bind(

                config,
                "Modded Enemy Options",
                safeConfigKeyName + " Enabled",
                DefaultEnabled,
                "If enabled, this detected modded enemy can be triggered directly and can be selected by random enemy triggers. "
                    + "Generated command: " + Command + ".");

            dangerLevelConfig = ConfigFileOrderManager.Bind(

                config,
                "Modded Enemy Options",
                safeConfigKeyName + " Danger Level",
                DefaultDangerLevel,
                new ConfigDescription(
                    "Danger level used by RTI random danger-level triggers for this detected modded enemy. "
                    + "Set this to 1, 2, or 3. RTI will use 1 if it cannot infer a native danger level from the registered enemy."));

            triggerAliasesConfig = ConfigFileOrderManager.Bind(

                config,
                "Modded Enemy Options",
                safeConfigKeyName + " Trigger Aliases",
                DefaultTriggerAliases,
                "Optional custom aliases which can be used to trigger this detected modded enemy, "
                    + "separated by semicolon. Generated command: " + Command + ".");

            chatCommandEnabledConfig = ConfigFileOrderManager.Bind(

                config,
                "Modded Enemy Options",
                safeConfigKeyName + " ! chat command",
                false,
                "If enabled, this detected modded enemy can be activated by Twitch chat through Chat Commands Triggers. "
                    + "Modded enemy chat commands are disabled by default.");
        }

        public bool TryResolveTriggerAlias(string normalizedEffect)
        {
            if (string.IsNullOrWhiteSpace(normalizedEffect))
            {
                return false;
            }

            // The generated command is normalized here, but normalizedEffect is compared as given,
            // so callers must normalize it the same way; matching ignores case.
            string generatedCommand = TriggerAliasRegistry.NormalizeKey(Command);

            if (string.Equals(normalizedEffect, generatedCommand, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string aliases = TriggerAliases;

            if (string.IsNullOrWhiteSpace(aliases))
            {
                return false;
            }

            // Aliases may be separated by semicolons or newlines and empty pieces are dropped, so
            // "a; b;;c" yields "a", " b" and "c", and each is normalized before comparing.
            string[] aliasParts = aliases.Split(
                new[] { ';', '\n' },
                StringSplitOptions.RemoveEmptyEntries);

            foreach (string aliasPart in aliasParts)
            {
                string normalizedAlias = TriggerAliasRegistry.NormalizeKey(aliasPart);

                // An alias that normalizes to nothing is skipped, so it never counts as a match.
                if (string.IsNullOrWhiteSpace(normalizedAlias))
                {
                    continue;
                }

                if (string.Equals(normalizedEffect, normalizedAlias, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private string GetEnemyToggleSectionName()
        {
            if (DangerLevel == 1)
            {
                return "Danger Level 1 Enemy Toggles";
            }

            if (DangerLevel == 2)
            {
                return "Danger Level 2 Enemy Toggles";
            }

            if (DangerLevel == 3)
            {
                return "Danger Level 3 Enemy Toggles";
            }

            // Only reachable if DangerLevel leaves 1 to 3, which its clamp prevents.
            return "Enemy Toggles";
        }

        /// <summary>
        /// Replaces characters that BepInEx does not allow in config keys with spaces.
        /// </summary>
        private static string GetSafeConfigKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            StringBuilder builder = new StringBuilder();


            string trimmedValue = value.Trim();

            for (int i = 0; i < trimmedValue.Length; i++)
            {
                char character = trimmedValue[i];

                if (
                    character == '='
                    || character == '\n'
                    || character == '\r'
                    || character == '\t'
                    || character == '\\'
                    || character == '"'
                    || character == '\''
                    || character == '['
                    || character == ']')
                {
                    builder.Append(' ');
                    continue;
                }

                builder.Append(character);
            }

            // Collapses runs of whitespace left by the replacements, so "Big [Boss]" becomes "Big
            // Boss " and then "Big Boss".
            string result = Regex.Replace(
                builder.ToString(),
                "\\s+",
                " ");

            result = result.Trim();

            // Blank input gives an empty string, never null, which the IsNullOrWhiteSpace
            // fallbacks in BindModdedConfig depend on.
            return string.IsNullOrWhiteSpace(result)
                ? ""
                : result;
        }

        public string Name { get; set; } = "";
        public string Command { get; set; } = "";

        public string SourceDescription { get; set; } = "";

        /// <summary>
        /// Used as the bound entry's default, and returned by Enabled when no entry is bound.
        /// </summary>
        public bool DefaultEnabled { get; set; } = true;

        public string ConfigKeyName { get; set; } = "";

        public string DefaultTriggerAliases { get; set; } = "";
    }
}
