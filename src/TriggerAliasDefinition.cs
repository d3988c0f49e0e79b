/*
 * Maps one trigger's config key and default alias list to a single internal effect command, then
 * decides whether a normalized effect string from chat or a redeem names that command. The
 * constructor resolves the internal command once. It looks first in a hardcoded table keyed by the
 * normalized config key, then takes the first usable default alias token, and finally falls back
 * to the normalized key itself. BindConfig creates two entries under "Trigger Aliases": the
 * editable alias list and a chat-command toggle. Until BindConfig runs, the alias set and the
 * toggle fall back to their defaults. The toggle's key is built lazily, either from recognised
 * sentence patterns in the description or from the internal command.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Configuration;

namespace RepoTwitchIntegration
{
    public class TriggerAliasDefinition
    {
        private readonly string aliasConfigKey;
        private readonly string internalCommand;
        private readonly string defaultAliases;
        private readonly string description;
        private ConfigEntry<string> aliasesConfig;
        private ConfigEntry<bool> chatCommandEnabledConfig;
        /// <summary>
        /// Starts empty so the ChatCommandConfigKey getter knows it has not been built yet.
        /// </summary>
        private string chatCommandConfigKey = "";

        public TriggerAliasDefinition(string aliasConfigKey, string defaultAliases, string description)
        {
            // A blank key is replaced with a fixed placeholder, so the config entry and the
            // internal-command lookup always get a non-blank name.
            this.aliasConfigKey = string.IsNullOrWhiteSpace(aliasConfigKey)
                ? "Unnamed Trigger Aliases"
                : aliasConfigKey.Trim();

            this.defaultAliases = defaultAliases ?? "";
            // Must run after defaultAliases is assigned, because ResolveInternalCommand falls back
            // to those tokens; internalCommand is fixed from here on and never follows later
            // config edits.
            internalCommand = ResolveInternalCommand(this.aliasConfigKey, this.defaultAliases);
            this.description = description ?? "";
        }

        public string AliasConfigKey => aliasConfigKey;

        public string InternalCommand => internalCommand;

        public string ChatCommandConfigKey
        {
            get
            {
                // Built on first read and cached. description and internalCommand are readonly, so
                // rebuilding would give the same key; BindConfig reads this property to name the
                // toggle entry.
                if (string.IsNullOrWhiteSpace(chatCommandConfigKey))
                    chatCommandConfigKey = BuildChatCommandConfigKey();

                return chatCommandConfigKey;
            }
        }

        /// <summary>
        /// Before BindConfig, or if binding left the entry null, the per-command default applies:
        /// on for the six random commands and off for every other command.
        /// </summary>
        public bool ChatCommandEnabled => chatCommandEnabledConfig?.Value ?? IsDefaultChatCommandEnabled();

        public void BindConfig(ConfigFile config)
        {
            // The alias entry defaults to the constructor's alias list, or to the internal command
            // when that list is blank, so a fresh config always shows at least one working trigger
            // word.
            aliasesConfig = ConfigFileOrderManager.Bind(
                config,
                "Trigger Aliases",
                aliasConfigKey,
                string.IsNullOrWhiteSpace(defaultAliases) ? internalCommand : defaultAliases,
                description +
                " Optional custom aliases which can be used to trigger this effect, separated by semicolon or comma. This config entry always resolves to the hardcoded RTI effect command: " +
                internalCommand +
                ".");

            // Reading ChatCommandConfigKey here builds and caches the derived key; for example, a
            // description "Triggers the Frog Party event." yields the key "Frog Party ! chat
            // command".
            chatCommandEnabledConfig = ConfigFileOrderManager.Bind(
                config,
                "Trigger Aliases",
                ChatCommandConfigKey,
                IsDefaultChatCommandEnabled(),
                "If enabled, this trigger can be activated by Twitch chat through Chat Commands Triggers. Specific trigger aliases are disabled by default; random trigger aliases are enabled by default.");
        }

        public bool IsInternalCommand(string normalizedEffect)
        {
            // Exact ordinal comparison, so the caller must pass an already normalized string; this
            // is stricter than the case-insensitive alias set used by MatchesEffect.
            return normalizedEffect == internalCommand;
        }

        /// <summary>
        /// Checks the internal command first as a quick path, then rebuilds the full alias set;
        /// blank input never matches, even if an alias token normalized to blank would otherwise
        /// have been present.
        /// </summary>
        public bool MatchesEffect(string normalizedEffect)
        {
            if (string.IsNullOrWhiteSpace(normalizedEffect))
                return false;

            if (IsInternalCommand(normalizedEffect))
                return true;

            return GetAliases().Contains(normalizedEffect);
        }

        /// <summary>
        /// On failure the out value is an empty string rather than null, so callers can use it
        /// without a null check.
        /// </summary>
        public bool TryResolveAlias(string normalizedEffect, out string resolvedInternalCommand)
        {
            resolvedInternalCommand = "";

            if (!MatchesEffect(normalizedEffect))
                return false;

            resolvedInternalCommand = internalCommand;
            return true;
        }

        /// <summary>
        /// Rebuilt on every call rather than cached, so edits to the bound alias entry take effect
        /// without rebinding. Matching ignores case, repeated aliases collapse, and the internal
        /// command is always included even if the user removes it from the config.
        /// </summary>
        private HashSet<string> GetAliases()
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            result.Add(internalCommand);

            // Before binding, the constructor's default aliases stand in for the config value.
            string rawAliases = aliasesConfig?.Value ?? defaultAliases;
            if (string.IsNullOrWhiteSpace(rawAliases))
                return result;

            string[] aliasTokens = SplitAliasTokens(rawAliases);
            foreach (string aliasToken in aliasTokens)
            {
                // Each token goes through the same registry normalization as incoming effects, so
                // configured aliases and incoming effects are compared in the same form; tokens
                // that normalize to blank are dropped.
                string normalizedAlias = TriggerAliasRegistry.NormalizeKey(aliasToken);
                if (string.IsNullOrWhiteSpace(normalizedAlias))
                    continue;

                result.Add(normalizedAlias);
            }

            return result;
        }

        /// <summary>
        /// Precedence is hardcoded table, then the first usable default alias, then the normalized
        /// key; a table hit ignores defaultAliases entirely.
        /// </summary>
        private static string ResolveInternalCommand(string aliasConfigKey, string defaultAliases)
        {
            string normalizedAliasConfigKey = TriggerAliasRegistry.NormalizeKey(aliasConfigKey);
            if (TryGetHardcodedInternalCommand(normalizedAliasConfigKey, out string internalCommand))
                return internalCommand;

            // Tokens are tried in order, and one that normalizes to blank is skipped; with
            // defaultAliases "; ,foo;bar" the split gives " ", "foo" and "bar", so "foo" wins
            // whenever " " normalizes to blank.
            foreach (string token in SplitAliasTokens(defaultAliases))
            {
                string normalizedToken = TriggerAliasRegistry.NormalizeKey(token);
                if (!string.IsNullOrWhiteSpace(normalizedToken))
                    return normalizedToken;
            }

            // Reached only when no table entry and no usable default alias exist, so the command
            // is simply the normalized config key.
            return normalizedAliasConfigKey;
        }

        /// <summary>
        /// Lookup keyed by the normalized config key, including its "aliases" suffix. Several
        /// commands differ from the key wording, for example eventaccelerate maps to eventspeed and
        /// eventquack maps to eventrubberduck, so the key text cannot be used to derive the
        /// command.
        /// </summary>
        private static bool TryGetHardcodedInternalCommand(string normalizedAliasConfigKey, out string internalCommand)
        {
            internalCommand = "";

            switch (normalizedAliasConfigKey)
            {
            case "enemyrandomaliases":
                internalCommand = "enemyrandom";
                return true;
            case "enemyrandomtier1aliases":
                internalCommand = "enemytier1random";
                return true;
            case "enemyrandomtier2aliases":
                internalCommand = "enemytier2random";
                return true;
            case "enemyrandomtier3aliases":
                internalCommand = "enemytier3random";
                return true;
            case "eventrandomaliases":
                internalCommand = "eventrandom";
                return true;
            case "boonrandomaliases":
                internalCommand = "boonrandom";
                return true;
            case "eventacceleratealiases":
                internalCommand = "eventspeed";
                return true;
            case "eventairconditioningaliases":
                internalCommand = "eventfan";
                return true;
            case "eventbigmistakealiases":
                internalCommand = "eventclown";
                return true;
            case "eventcelebratealiases":
                internalCommand = "eventcelebrate";
                return true;
            case "eventchronoshiftersaliases":
                internalCommand = "eventchronoshifters";
                return true;
            case "eventdiscombobulatealiases":
                internalCommand = "eventdiscombobulate";
                return true;
            case "eventexplosivealiases":
                internalCommand = "eventgrenade";
                return true;
            case "eventexplosivecratealiases":
                internalCommand = "eventcrate";
                return true;
            case "eventfrogpartyaliases":
                internalCommand = "eventfrog";
                return true;
            case "eventgrenadearrheaaliases":
                internalCommand = "eventgrenadepoop";
                return true;
            case "eventhungrybooksaliases":
                internalCommand = "eventbook";
                return true;
            case "eventhypnosisaliases":
                internalCommand = "eventhypnosis";
                return true;
            case "eventmagicalmishapaliases":
                internalCommand = "eventstaff";
                return true;
            case "eventminefieldaliases":
                internalCommand = "eventminefield";
                return true;
            case "eventmimicaliases":
                internalCommand = "eventmimic";
                return true;
            case "eventmoshpitaliases":
                internalCommand = "eventmoshpit";
                return true;
            case "eventpropaneaccessoriesaliases":
                internalCommand = "eventpropane";
                return true;
            case "eventpyromaniaaliases":
                internalCommand = "eventpyromania";
                return true;
            case "eventquackaliases":
                internalCommand = "eventrubberduck";
                return true;
            case "eventspiderjaraliases":
                internalCommand = "eventspiderjar";
                return true;
            case "eventvortexaliases":
                internalCommand = "eventvortex";
                return true;
            case "eventzerogaliases":
                internalCommand = "eventzerogravity";
                return true;
            case "booncelerityaliases":
                internalCommand = "booncelerity";
                return true;
            case "booncloudstrideraliases":
                internalCommand = "booncloudstrider";
                return true;
            case "boondonationaliases":
                internalCommand = "boondonation";
                return true;
            case "boonenergizethevanaliases":
                internalCommand = "boonenergizethevan";
                return true;
            case "boonfairyaliases":
                internalCommand = "boonfairy";
                return true;
            case "boongoldaliases":
                internalCommand = "boongold";
                return true;
            case "booninvisibilityaliases":
                internalCommand = "booninvisibility";
                return true;
            case "boonmedkitaliases":
                internalCommand = "boonmedkit";
                return true;
            case "boonproteinaliases":
                internalCommand = "boonprotein";
                return true;
            case "boonupgradealiases":
                internalCommand = "boonupgrade";
                return true;
            case "boonsapperaliases":
                internalCommand = "boonsapper";
                return true;
            case "boonsoldieraliases":
                internalCommand = "boonsoldier";
                return true;
            case "boonwizardaliases":
                internalCommand = "boonwizard";
                return true;
            case "enemyapexpredatoraliases":
                internalCommand = "enemyapexpredator";
                return true;
            case "enemybellaaliases":
                internalCommand = "enemybella";
                return true;
            case "enemybirthdayboyaliases":
                internalCommand = "enemybirthdayboy";
                return true;
            case "enemyelsaaliases":
                internalCommand = "enemyelsa";
                return true;
            case "enemygnomesaliases":
                internalCommand = "enemygnome";
                return true;
            case "enemypeeperaliases":
                internalCommand = "enemypeeper";
                return true;
            case "enemyshadowchildaliases":
                internalCommand = "enemyshadowchild";
                return true;
            case "enemyspeweraliases":
                internalCommand = "enemyspewer";
                return true;
            case "enemytickaliases":
                internalCommand = "enemytick";
                return true;
            case "enemyanimalaliases":
                internalCommand = "enemyanimal";
                return true;
            case "enemybangersaliases":
                internalCommand = "enemybanger";
                return true;
            case "enemybowtiealiases":
                internalCommand = "enemybowtie";
                return true;
            case "enemychefaliases":
                internalCommand = "enemychef";
                return true;
            case "enemygambitaliases":
                internalCommand = "enemygambit";
                return true;
            case "enemyheadgrabaliases":
                internalCommand = "enemyheadgrab";
                return true;
            case "enemyhearthuggeraliases":
                internalCommand = "enemyhearthugger";
                return true;
            case "enemyhiddenaliases":
                internalCommand = "enemyhidden";
                return true;
            case "enemymentalistaliases":
                internalCommand = "enemymentalist";
                return true;
            case "enemyooglyaliases":
                internalCommand = "enemyoogly";
                return true;
            case "enemyrugrataliases":
                internalCommand = "enemyrugrat";
                return true;
            case "enemyupscreamaliases":
                internalCommand = "enemyupscream";
                return true;
            case "enemycleanupcrewaliases":
                internalCommand = "enemycleanupcrew";
                return true;
            case "enemyclownaliases":
                internalCommand = "enemyclown";
                return true;
            case "enemyheadmanaliases":
                internalCommand = "enemyheadman";
                return true;
            case "enemyhuntsmanaliases":
                internalCommand = "enemyhuntsman";
                return true;
            case "enemyloomaliases":
                internalCommand = "enemyloom";
                return true;
            case "enemyreaperaliases":
                internalCommand = "enemyreaper";
                return true;
            case "enemyrobealiases":
                internalCommand = "enemyrobe";
                return true;
            case "enemysnatcheraliases":
                internalCommand = "enemysnatcher";
                return true;
            case "enemytrudgealiases":
                internalCommand = "enemytrudge";
                return true;
            case "lovepotionmessagealiases":
                internalCommand = "lovepotionmessages";
                return true;
            // No table entry: the out value stays empty and ResolveInternalCommand moves on to the
            // default aliases.
            default:
                return false;
            }
        }

        /// <summary>
        /// Splits on semicolon, comma, pipe, newline, carriage return and tab, and drops empty
        /// pieces; spaces are not separators, so "a;;b" gives "a" and "b" while "big mistake" stays
        /// one token.
        /// </summary>
        private static string[] SplitAliasTokens(string rawAliases)
        {
            if (string.IsNullOrWhiteSpace(rawAliases))
                return new string[0];

            return rawAliases.Split(new[] { ';', ',', '|', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Only the six random commands start with the chat toggle on; every specific effect starts
        /// off. The comparison ignores case, although internalCommand normally comes out of
        /// normalization already.
        /// </summary>
        private bool IsDefaultChatCommandEnabled()
        {
            return string.Equals(internalCommand, "enemyrandom", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(internalCommand, "enemytier1random", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(internalCommand, "enemytier2random", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(internalCommand, "enemytier3random", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(internalCommand, "eventrandom", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(internalCommand, "boonrandom", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The display name comes from the description first, then from the internal command. Runs
        /// of whitespace are then collapsed, and the raw internal command is the last fallback
        /// before the fixed suffix is added.
        /// </summary>
        private string BuildChatCommandConfigKey()
        {
            string displayName = GetDisplayNameFromDescription();

            if (string.IsNullOrWhiteSpace(displayName))
                displayName = BuildDisplayNameFromInternalCommand();

            // Collapses tabs, newlines and repeated spaces into single spaces so that the config
            // key stays on one line.
            displayName = Regex.Replace(displayName, @"\s+", " ").Trim();

            if (string.IsNullOrWhiteSpace(displayName))
                displayName = internalCommand;

            return displayName + " ! chat command";
        }

        /// <summary>
        /// Patterns are tried in order and the first match wins; the lazy captures take the
        /// shortest text that completes a pattern. An empty result tells the caller to derive the
        /// name from the internal command instead.
        /// </summary>
        private string GetDisplayNameFromDescription()
        {
            if (string.IsNullOrWhiteSpace(description))
                return "";

            Match randomEnemyMatch = Regex.Match(
                description,
                @"Spawns a random enabled enemy\.",
                RegexOptions.IgnoreCase);
            if (randomEnemyMatch.Success)
                return "Random Enemy";

            Match randomEnemyTierMatch = Regex.Match(
                description,
                @"Spawns a random enabled Danger Level ([0-9]+) enemy\.",
                RegexOptions.IgnoreCase);
            // The captured digits are kept as written, so "Spawns a random enabled Danger Level 2
            // enemy." gives "Random Danger Level 2 Enemy".
            if (randomEnemyTierMatch.Success)
                return "Random Danger Level " + randomEnemyTierMatch.Groups[1].Value + " Enemy";

            Match randomEventMatch = Regex.Match(
                description,
                @"Triggers a random enabled event\.",
                RegexOptions.IgnoreCase);
            if (randomEventMatch.Success)
                return "Random Event";

            Match randomBoonMatch = Regex.Match(
                description,
                @"Triggers a random enabled boon\.",
                RegexOptions.IgnoreCase);
            if (randomBoonMatch.Success)
                return "Random Boon";

            // The capture stops at the first " boon." or " event." that follows, so "Triggers the
            // Hungry Books event." gives "Hungry Books".
            Match effectTriggerMatch = Regex.Match(
                description,
                @"Triggers the (.+?) (boon|event)\.",
                RegexOptions.IgnoreCase);
            if (effectTriggerMatch.Success)
            {
                return effectTriggerMatch.Groups[1].Value.Trim();
            }

            // Catches descriptions that are not phrased as "the ... boon/event"; the name is
            // everything before the first " as ".
            Match genericTriggerMatch = Regex.Match(
                description,
                @"Triggers (.+?) as ",
                RegexOptions.IgnoreCase);
            if (genericTriggerMatch.Success)
                return genericTriggerMatch.Groups[1].Value.Trim();

            // Only the literal count 1 matches here; larger counts fall through to the group
            // pattern below.
            Match spawnOneMatch = Regex.Match(
                description,
                @"Spawns 1 (.+?)\.",
                RegexOptions.IgnoreCase);
            if (spawnOneMatch.Success)
                return spawnOneMatch.Groups[1].Value.Trim();

            // The number is skipped and only the name is kept, so "Spawns a group of 3 Gnomes."
            // gives "Gnomes".
            Match spawnGroupMatch = Regex.Match(
                description,
                @"Spawns a group of [0-9]+ (.+?)\.",
                RegexOptions.IgnoreCase);
            if (spawnGroupMatch.Success)
                return spawnGroupMatch.Groups[1].Value.Trim();

            return "";
        }

        /// <summary>
        /// Strips at most one category prefix, then title-cases what remains. A non-alphanumeric
        /// character becomes a space and capitalizes the next character. Only the first character
        /// of each run is changed, so "enemyapexpredator" becomes "Apexpredator" and not "Apex
        /// Predator".
        /// </summary>
        private string BuildDisplayNameFromInternalCommand()
        {
            string workingName = internalCommand;

            // The prefixes are checked in the order enemy, event, boon, and only the first one
            // that matches is removed.
            if (workingName.StartsWith("enemy", StringComparison.OrdinalIgnoreCase))
                workingName = workingName.Substring("enemy".Length);
            else if (workingName.StartsWith("event", StringComparison.OrdinalIgnoreCase))
                workingName = workingName.Substring("event".Length);
            else if (workingName.StartsWith("boon", StringComparison.OrdinalIgnoreCase))
                workingName = workingName.Substring("boon".Length);

            // A command that is only a prefix, such as "event", would leave nothing, so the full
            // command is returned unchanged.
            if (string.IsNullOrWhiteSpace(workingName))
                return internalCommand;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool capitalizeNext = true;

            foreach (char ch in workingName)
            {
                // Separators such as "_" or "-" become spaces and start a new capitalized word;
                // BuildChatCommandConfigKey later collapses any repeated spaces.
                if (!char.IsLetterOrDigit(ch))
                {
                    sb.Append(' ');
                    capitalizeNext = true;
                    continue;
                }

                if (capitalizeNext)
                {
                    sb.Append(char.ToUpperInvariant(ch));
                    capitalizeNext = false;
                }
                else
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }
    }
}
