/*
 * Maps free-form effect names and chat-command aliases onto canonical trigger commands, using a
 * fixed, ordered table of alias definitions plus a fallback to EnemyRegistry for modded enemies.
 * BindConfigs hands every definition the same ConfigFile, and the resolving methods then ask each
 * definition in table order whether the input matches. Inputs are first passed through
 * NormalizeKey, so matching ignores case, whitespace and punctuation. The table's order matters
 * twice: it decides which definition wins when several match, and it drives the sort order of
 * configuration entries. Category lookup, by contrast, looks only at the normalized string's
 * prefix and never consults the table.
 */
using System;
using System.Text;
using BepInEx.Configuration;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Static registry with no instance state; all shared data lives in the definition table below.
    /// </summary>
    public static class TriggerAliasRegistry
    {
        /// <summary>
        /// Order is significant: a definition's index sets its configuration sort position (index
        /// times ten), and earlier entries win when more than one definition matches the same
        /// input. Inserting an entry in the middle therefore shifts the sort index of every later
        /// entry and can change which definition an ambiguous alias resolves to. Each entry is
        /// built from three strings: a section-style name, a list of names and aliases, and a
        /// description.
        /// </summary>
        private static readonly TriggerAliasDefinition[] TriggerDefinitions =
        {
            new TriggerAliasDefinition("Enemy - Random Aliases", "REPO Monster - Random;enemyrandom;enemy;randomenemy", "Spawns a random enabled enemy."),
            new TriggerAliasDefinition("Enemy - Random Tier 1 Aliases", "REPO Monster - Random Tier 1;enemytier1random;tier1enemy,t1enemy", "Spawns a random enabled Danger Level 1 enemy."),
            new TriggerAliasDefinition("Enemy - Random Tier 2 Aliases", "REPO Monster - Random Tier 2;enemytier2random;tier2enemy,t2enemy", "Spawns a random enabled Danger Level 2 enemy."),
            new TriggerAliasDefinition("Enemy - Random Tier 3 Aliases", "REPO Monster - Random Tier 3;enemytier3random;tier3enemy,t3enemy", "Spawns a random enabled Danger Level 3 enemy."),
            new TriggerAliasDefinition("Event - Random Aliases", "REPO Event - Random;eventrandom;event;randomevent", "Triggers a random enabled event."),
            new TriggerAliasDefinition("Boon - Random Aliases", "REPO Boon - Random;boonrandom;boon;randomboon", "Triggers a random enabled boon."),
            new TriggerAliasDefinition("Event - Accelerate Aliases", "REPO Event - Accelerate;eventaccelerate;accelerate,eventspeed;speed", "Triggers the Accelerate event."),
            new TriggerAliasDefinition("Event - Air Conditioning Aliases", "REPO Event - Air Conditioning;eventairconditioning;airconditioning;eventac;ac;eventfans;fans", "Triggers the Air Conditioning event."),
            new TriggerAliasDefinition("Event - Big Mistake Aliases", "REPO Event - Big Mistake;eventbigmistake;bigmistake;eventmistake;mistake;eventclowns;clowns", "Triggers the Big Mistake event."),
            new TriggerAliasDefinition("Event - Celebrate Aliases", "REPO Event - Celebrate;eventcelebrate;celebrate;eventbottles;bottles", "Triggers the Celebrate event."),
            new TriggerAliasDefinition("Event - Chronoshifters Aliases", "REPO Event - Chronoshifters;eventchronoshifters;chronoshifters,eventtimezones;timezones", "Triggers the Chronoshifters event."),
            new TriggerAliasDefinition("Event - Discombobulate Aliases", "REPO Event - Discombobulate;eventdiscombobulate;discombobulate;eventreverse;reverse;eventconfuse;confuse", "Triggers the Discombobulate event."),
            new TriggerAliasDefinition("Event - Explosive Aliases", "REPO Event - Explosive;eventexplosive;explosive", "Triggers the Explosive event."),
            new TriggerAliasDefinition("Event - Explosive Crate Aliases", "REPO Event - Explosive Crate;eventexplosivecrate;explosivecrate;eventcrate;crate", "Triggers the Explosive Crate event."),
            new TriggerAliasDefinition("Event - Frog Party Aliases", "REPO Event - Frog Party;eventfrogparty;frogparty;eventfrog;frog", "Triggers the Frog Party event."),
            new TriggerAliasDefinition("Event - Grenade-arrhea Aliases", "REPO Event - Grenade-arrhea;eventgrenade-arrhea;grenade-arrhea;eventgrenadearrhea;grenadearrhea;eventgrenadepoop;grenadepoop", "Triggers the Grenade-arrhea event."),
            new TriggerAliasDefinition("Event - Hungry Books Aliases", "REPO Event - Hungry Books;eventhungrybooks;hungrybooks;eventbooks;books;eventbook;book", "Triggers the Hungry Books event."),
            new TriggerAliasDefinition("Event - Hypnosis Aliases", "REPO Event - Hyponsis;eventhypnosis;hypnosis;REPO Event - Hypnosis", "Triggers the Hypnosis event."),
            new TriggerAliasDefinition("Event - Magical Mishap Aliases", "REPO Event - Magical Mishap;eventmagicalmishap;magicalmishap;eventstaff;staff", "Triggers the Magical Mishap event."),
            new TriggerAliasDefinition("Event - Minefield Aliases", "REPO Event - Minefield;eventminefield;minefield", "Triggers the Minefield event."),
            new TriggerAliasDefinition("Event - Mimic Aliases", "REPO Event - Mimic;eventmimic;mimic", "Triggers the Mimic event."),
            new TriggerAliasDefinition("Event - Moshpit Aliases", "REPO Event - Moshpit;eventmoshpit;moshpit", "Triggers the Moshpit event."),
            new TriggerAliasDefinition("Event - Propane Accessories Aliases", "REPO Event - Propane Accessories;eventpropane;propane", "Triggers the Propane Accessories event."),
            new TriggerAliasDefinition("Event - Pyromania Aliases", "REPO Event - Pyromania;eventpyromania;pyromania;pyro;eventflamethrower;flamethrower;flame", "Triggers the Pyromania event."),
            new TriggerAliasDefinition("Event - Quack! Aliases", "REPO Event - Quack!;eventquack;quack;eventrubberducks;rubberducks;eventrubberduck;rubberduck;eventducks;ducks", "Triggers the Quack! event."),
            new TriggerAliasDefinition("Event - Spider Jar Aliases", "REPO Event - Spider Jar;eventspiderjar;spiderjar;eventspiders;spiders", "Triggers the Spider Jar event."),
            new TriggerAliasDefinition("Event - Vortex Aliases", "REPO Event - Vortex;eventvortex;vortex", "Triggers the Vortex event."),
            new TriggerAliasDefinition("Event - Zero-G Aliases", "REPO Event - Zero-G;eventzerog;zerog;eventzero-g;zero-g;eventzerogravity;zerogravity", "Triggers the Zero-G event."),
            new TriggerAliasDefinition("Boon - Celerity Aliases", "REPO Boon - Celerity;booncelerity;celerity", "Triggers the Celerity boon."),
            new TriggerAliasDefinition("Boon - Cloudstrider Aliases", "REPO Boon - Cloudstrider;booncloudstrider;cloudstrider;boonjump;jump", "Triggers the Cloudstrider boon."),
            new TriggerAliasDefinition("Boon - Donation Aliases", "REPO Boon - Donation;boondonation;donation", "Triggers the Donation boon."),
            new TriggerAliasDefinition("Boon - Energize The Van Aliases", "REPO Boon - Energize the Van;boonenergizethevan;energizethevan;boonenergize;energize", "Triggers the Energize the Van boon."),
            new TriggerAliasDefinition("Boon - Fairy Aliases", "REPO Boon - Fairy;boonfairy;fairy", "Triggers the Fairy boon."),
            new TriggerAliasDefinition("Boon - Gold Aliases", "REPO Boon - Gold;boongold;gold", "Triggers the Gold boon."),
            new TriggerAliasDefinition("Boon - Invisibility Aliases", "REPO Boon - Invisibility;booninvisibility;invisibility;booncloak;cloak", "Triggers the Invisibility boon."),
            new TriggerAliasDefinition("Boon - Medkit Aliases", "REPO Boon - Medkit;boonmedkit;medkit", "Triggers the Medkit boon."),
            new TriggerAliasDefinition("Boon - Protein Aliases", "REPO Boon - Protein;boonprotein;protein;boonstrength;strength", "Triggers the Protein boon."),
            new TriggerAliasDefinition("Boon - Upgrade Aliases", "REPO Boon - Upgrade;boonupgrade;upgrade;boonrandomupgrade;randomupgrade", "Triggers the Upgrade boon."),
            new TriggerAliasDefinition("Boon - Sapper Aliases", "REPO Boon - Sapper;boonsapper;sapper", "Triggers the Sapper boon."),
            new TriggerAliasDefinition("Boon - Soldier Aliases", "REPO Boon - Solider;boonsoldier;soldier;boonweapon;weapon;REPO Boon - Soldier", "Triggers the Soldier boon."),
            new TriggerAliasDefinition("Boon - Wizard Aliases", "REPO Boon - Wizard;boonwizard;wizard", "Triggers the Wizard boon."),
            new TriggerAliasDefinition("Enemy - Apex Predator Aliases", "REPO Monster - Apex Predator;enemyapexpredator;apexpredator;enemyduck;duck", "Spawns 1 Apex Predator."),
            new TriggerAliasDefinition("Enemy - Bella Aliases", "REPO Monster - Bella;enemybella;bella", "Spawns 1 Bella."),
            new TriggerAliasDefinition("Enemy - Birthday Boy Aliases", "REPO Monster - Birthday Boy;enemybirthdayboy;birthdayboy", "Spawns 1 Birthday Boy."),
            new TriggerAliasDefinition("Enemy - Elsa Aliases", "REPO Monster - Elsa;enemyelsa;elsa", "Spawns 1 Elsa."),
            new TriggerAliasDefinition("Enemy - Gnomes Aliases", "REPO Monster - Gnomes;enemygnome;gnome;enemygnomes;gnomes", "Spawns a group of 4 Gnomes."),
            new TriggerAliasDefinition("Enemy - Peeper Aliases", "REPO Monster - Peeper;enemypeeper;peeper", "Spawns 1 Peeper."),
            new TriggerAliasDefinition("Enemy - Shadow Child Aliases", "REPO Monster - Shadow Child;enemyshadowchild;shadowchild", "Spawns 1 Shadow Child."),
            new TriggerAliasDefinition("Enemy - Spewer Aliases", "REPO Monster - Spewer;enemyspewer;spewer", "Spawns 1 Spewer."),
            new TriggerAliasDefinition("Enemy - Tick Aliases", "REPO Monster - Tick;enemytick;tick", "Spawns 1 Tick."),
            new TriggerAliasDefinition("Enemy - Animal Aliases", "REPO Monster - Animal;enemyanimal;animal", "Spawns 1 Animal."),
            new TriggerAliasDefinition("Enemy - Bangers Aliases", "REPO Monster - Bangers;enemybanger;banger;enemybangers;bangers", "Spawns a group of 3 Bangers."),
            new TriggerAliasDefinition("Enemy - Bowtie Aliases", "REPO Monster - Bowtie;enemybowtie;bowtie", "Spawns 1 Bowtie."),
            new TriggerAliasDefinition("Enemy - Chef Aliases", "REPO Monster - Chef;enemychef;chef", "Spawns 1 Chef."),
            new TriggerAliasDefinition("Enemy - Gambit Aliases", "REPO Monster - Gambit;enemygambit;gambit", "Spawns 1 Gambit."),
            new TriggerAliasDefinition("Enemy - Headgrab Aliases", "REPO Monster - Headgrab;enemyheadgrab;headgrab", "Spawns 1 Head Grab."),
            new TriggerAliasDefinition("Enemy - Heart Hugger Aliases", "REPO Monster - Heart Hugger;enemyhearthugger;hearthugger", "Spawns 1 Heart Hugger."),
            new TriggerAliasDefinition("Enemy - Hidden Aliases", "REPO Monster - Hidden;enemyhidden;hidden", "Spawns 1 Hidden."),
            new TriggerAliasDefinition("Enemy - Mentalist Aliases", "REPO Monster - Mentalist;enemymentalist;mentalist", "Spawns 1 Mentalist."),
            new TriggerAliasDefinition("Enemy - Oogly Aliases", "REPO Monster - Oogly;enemyoogly;oogly", "Spawns 1 Oogly."),
            new TriggerAliasDefinition("Enemy - Rugrat Aliases", "REPO Monster - Rugrat;enemyrugrat;rugrat", "Spawns 1 Rugrat."),
            new TriggerAliasDefinition("Enemy - Upscream Aliases", "REPO Monster - Upscream;enemyupscream;upscream", "Spawns 1 Upscream."),
            new TriggerAliasDefinition("Enemy - Cleanup Crew Aliases", "REPO Monster - Cleanup Crew;enemycleanupcrew;cleanupcrew", "Spawns 1 Cleanup Crew."),
            new TriggerAliasDefinition("Enemy - Clown Aliases", "REPO Monster - Clown;enemyclown;clownenemy", "Spawns 1 Clown."),
            new TriggerAliasDefinition("Enemy - Headman Aliases", "REPO Monster - Headman;enemyheadman;headman", "Spawns 1 Headman."),
            new TriggerAliasDefinition("Enemy - Huntsman Aliases", "REPO Monster - Huntsman;enemyhuntsman;huntsman", "Spawns 1 Huntsman."),
            new TriggerAliasDefinition("Enemy - Loom Aliases", "REPO Monster - Loom;enemyloom;loom", "Spawns 1 Loom."),
            new TriggerAliasDefinition("Enemy - Reaper Aliases", "REPO Monster - Reaper;enemyreaper;reaper", "Spawns 1 Reaper."),
            new TriggerAliasDefinition("Enemy - Robe Aliases", "REPO Monster - Robe;enemyrobe;robe", "Spawns 1 Robe."),
            new TriggerAliasDefinition("Enemy - Snatcher Aliases", "REPO Monster - Snatcher;enemysnatcher;snatcher", "Spawns 1 Snatcher."),
            new TriggerAliasDefinition("Enemy - Trudge Aliases", "REPO Monster - Trudge;enemytrudge;trudge", "Spawns 1 Trudge."),
            new TriggerAliasDefinition("Love Potion Message Aliases", "REPO - Love Potion Message;lovepotionmessage;lovemessage;lovepotion;love", "Triggers Love Potion Messages as a standalone message effect.")
        };

        /// <summary>
        /// Exposes only the table length, so callers can size or check against it without reaching
        /// the array itself.
        /// </summary>
        public static int DefinitionCount => TriggerDefinitions.Length;

        /// <summary>
        /// Binds every definition against the same ConfigFile. The resolving methods below ask the
        /// definitions what they match, so this is expected to run before lookups.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            foreach (TriggerAliasDefinition definition in TriggerDefinitions)
            {
                definition.BindConfig(config);
            }
        }

        /// <summary>
        /// Comparison suited to sorting configuration keys. Keys owned by a definition sort by
        /// table position, and a definition's alias key comes just before its chat-command key.
        /// Example: the alias key of the entry at index 3 gets 30, its chat-command key gets 31,
        /// and the next entry's alias key gets 40, giving the order 30, 31, 40. Unknown keys all
        /// share int.MaxValue, so they come after every known key.
        /// </summary>
        public static int CompareConfigEntryKeys(string leftKey, string rightKey)
        {
            int leftSortIndex = GetConfigEntrySortIndex(leftKey);
            int rightSortIndex = GetConfigEntrySortIndex(rightKey);
            if (leftSortIndex != rightSortIndex)
            {
                return leftSortIndex.CompareTo(rightSortIndex);
            }

            // Only reached when both keys share a sort index, which in practice means both are
            // unknown (or both are the same key). These are then ordered alphabetically, ignoring
            // case.
            return string.Compare(leftKey, rightKey, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns index times ten for a definition's alias key and index times ten plus one for
        /// its chat-command key. The gap of ten keeps each definition's pair of keys together and
        /// ahead of the next definition.
        /// </summary>
        private static int GetConfigEntrySortIndex(string key)
        {
            // A null key is treated as empty, so it matches no definition and sorts as unknown
            // instead of throwing.
            string normalizedKey = key ?? "";
            for (int i = 0; i < TriggerDefinitions.Length; i++)
            {
                TriggerAliasDefinition definition = TriggerDefinitions[i];
                // Skips null slots so a missing entry does not stop the search for later
                // definitions.
                if (definition == null)
                {
                    continue;
                }

                // Unlike the effect resolvers, this is an exact match that only ignores case. The
                // key is not passed through NormalizeKey, so spaces and punctuation must match
                // exactly.
                if (string.Equals(normalizedKey, definition.AliasConfigKey, StringComparison.OrdinalIgnoreCase))
                {
                    return i * 10;
                }

                if (string.Equals(normalizedKey, definition.ChatCommandConfigKey, StringComparison.OrdinalIgnoreCase))
                {
                    return i * 10 + 1;
                }
            }

            // Unknown keys go to the end; CompareConfigEntryKeys then orders them among themselves
            // by name.
            return int.MaxValue;
        }

        /// <summary>
        /// Never fails. Known inputs come back as the canonical command, and anything else comes
        /// back in normalized form. Example: an unrecognized "Frog Party!" returns "frogparty".
        /// </summary>
        public static string ResolveEffect(string effect)
        {
            if (TryResolveKnownEffect(effect, out string resolved))
            {
                return resolved;
            }

            return NormalizeKey(effect);
        }

        /// <summary>
        /// Resolves in three passes over decreasing precedence: exact internal command names across
        /// the whole table, then aliases across the whole table, then modded enemy aliases. Because
        /// the first pass covers every definition before any alias is tried, a later definition's
        /// internal command beats an earlier definition's alias that happens to be spelled the
        /// same. Chat-command toggles are not checked here.
        /// </summary>
        public static bool TryResolveKnownEffect(string effect, out string resolvedEffect)
        {
            // Set before any early return so the out value is an empty string, never null, when
            // nothing resolves.
            resolvedEffect = "";
            string normalized = NormalizeKey(effect);
            // Null, blank, or punctuation-only input (for example "--!") normalizes to empty and
            // fails without searching.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            foreach (TriggerAliasDefinition definition in TriggerDefinitions)
            {
                if (definition.IsInternalCommand(normalized))
                {
                    resolvedEffect = definition.InternalCommand;
                    return true;
                }
            }

            // Second pass, reached only when no internal command matched exactly.
            foreach (TriggerAliasDefinition definition in TriggerDefinitions)
            {
                if (definition.TryResolveAlias(normalized, out string resolved))
                {
                    resolvedEffect = resolved;
                    return true;
                }
            }

            // Modded enemies are tried last, so static aliases always take precedence over them.
            if (EnemyRegistry.TryResolveModdedEnemyAlias(normalized, out string moddedEnemyEffect))
            {
                resolvedEffect = moddedEnemyEffect;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Single pass in table order where the first definition that matches decides the outcome.
        /// If that definition's chat toggle is off, the method fails with a reason at once and does
        /// not try later definitions or modded enemies. On failure, reason explains why; on success
        /// it stays empty.
        /// </summary>
        public static bool TryResolveChatCommandEffect(string effect, out string resolvedEffect, out string reason)
        {
            resolvedEffect = "";
            reason = "";
            string normalized = NormalizeKey(effect);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                reason = "The chat command alias did not contain any usable letters or numbers.";
                return false;
            }

            // Unlike TryResolveKnownEffect, internal commands and aliases are not split into
            // separate passes here; precedence is simply table order as decided by MatchesEffect.
            foreach (TriggerAliasDefinition definition in TriggerDefinitions)
            {
                if (definition == null)
                {
                    continue;
                }

                if (!definition.MatchesEffect(normalized))
                {
                    continue;
                }

                // Disabled definitions still claim the match. Returning here keeps a disabled
                // alias from falling through to a modded enemy with the same normalized name.
                if (!definition.ChatCommandEnabled)
                {
                    reason = "Alias matched " + definition.InternalCommand + ", but its ! chat command toggle is disabled.";
                    return false;
                }

                resolvedEffect = definition.InternalCommand;
                return true;
            }

            // Only reached when no static definition matched at all.
            if (EnemyRegistry.TryResolveModdedEnemyChatCommandAlias(
                normalized,
                out string resolvedEnemyEffect,
                out bool enemyMatched,
                out string enemyReason))
            {
                resolvedEffect = resolvedEnemyEffect;
                return true;
            }

            // enemyMatched separates an enemy alias that matched but was rejected from no match at
            // all, so EnemyRegistry's own reason reaches the caller instead of the generic
            // message.
            if (enemyMatched)
            {
                reason = enemyReason;
                return false;
            }

            reason = "No static or modded trigger alias matched this chat command.";
            return false;
        }

        /// <summary>
        /// Classifies by the normalized string's prefix alone and does not check that the effect
        /// exists. Example: "Enemy - Bella" normalizes to "enemybella" and yields Enemy. Prefixes
        /// are tested in the order enemy, boon, event.
        /// </summary>
        public static bool TryGetResolvedEffectCategory(string effect, out RtiTargetCategory category)
        {
            // The out value defaults to Event even when the method returns false, so callers must
            // check the return value rather than the category.
            category = RtiTargetCategory.Event;
            string normalized = NormalizeKey(effect);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            if (normalized.StartsWith("enemy", StringComparison.OrdinalIgnoreCase))
            {
                category = RtiTargetCategory.Enemy;
                return true;
            }

            if (normalized.StartsWith("boon", StringComparison.OrdinalIgnoreCase))
            {
                category = RtiTargetCategory.Boon;
                return true;
            }

            // The love-potion effect has no category prefix, so it is listed by its exact
            // normalized name and grouped with events.
            if (normalized.StartsWith("event", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "lovepotionmessages", StringComparison.OrdinalIgnoreCase))
            {
                category = RtiTargetCategory.Event;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Produces the form used for all lookups: null or whitespace becomes empty; otherwise the
        /// value is trimmed, lowercased with the invariant culture, and stripped of every character
        /// that is not a letter or digit. Example: "REPO Event - Quack!" becomes "repoeventquack".
        /// </summary>
        internal static string NormalizeKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            var builder = new StringBuilder();
            // The invariant culture keeps lowercasing the same on every machine regardless of the
            // user's locale.
            string normalized = value.Trim().ToLowerInvariant();
            for (int i = 0; i < normalized.Length; i++)
            {
                char c = normalized[i];
                // char.IsLetterOrDigit is Unicode-aware, so accented and non-Latin letters are
                // kept while spaces, hyphens and symbols are dropped.
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }
    }
}
