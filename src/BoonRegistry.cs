/*
 * Holds the fixed table of boon definitions, each pairing a chat command with an execution kind,
 * an asset kind and default values for its settings. BindConfigs hands the config file to every
 * non-null definition. It visits them in case-insensitive name order on a sorted copy, so the
 * table itself keeps its declared order. GetEnabledBoonsForSelectionSnapshot and
 * GetConfiguredBoonByCommand read the table directly. The any-enabled, random and by-command
 * lookups delegate to RtiTriggerSelectionSnapshotManager instead of scanning here.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace RepoTwitchIntegration
{
    public static class BoonRegistry
    {
        /// <summary>
        /// Declaration order here is the order GetEnabledBoonsForSelectionSnapshot returns and the
        /// order GetConfiguredBoonByCommand searches. If two entries ever shared a command,
        /// compared ignoring case, the earlier one would win. The readonly modifier only fixes the
        /// array reference; its slots and the definitions in them can still be changed.
        /// </summary>
        public static readonly BoonDefinition[] Boons = new BoonDefinition[]
        {
            new BoonDefinition
            {
                // Each entry only sets properties on a BoonDefinition; they are read later, for
                // example when BindConfigs calls BindConfig on it. List values such as asset names
                // and the Donation bag split are single semicolon-separated strings, and ranges
                // such as "3000-15000" or "0.15-0.25" stay text at this point. Celerity,
                // Cloudstrider and Protein pair per-upgrade minimum levels with a 300-second
                // default duration. Soldier and Wizard reuse the duration field under the name
                // Cleanup Delay Seconds, with Level as the default cleanup mode. Description texts
                // joined with + become one constant string at compile time.
                Name = "Celerity",
                Command = "booncelerity",
                ExecutionKind = BoonExecutionKind.PlayerEffect,
                AssetKind = BoonAssetKind.PlayerEffect,
                ExposeVfxConfig = true,
                DefaultPlayVfx = true,
                ExposeMultiplayerHandlingConfig = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.Default,
                DefaultDurationSeconds = 300.0f,
                DurationConfigDescription = "How long the Celerity temporary upgrade effect lasts (seconds).",
                DefaultCrouchRestMinimumLevel = 5,
                DefaultSprintSpeedMinimumLevel = 2,
                DefaultStaminaMinimumLevel = 6,
                Description = "Enables the Celerity boon. It temporarily raises Crouch Rest, Sprint Speed, and Stamina upgrade levels to the configured minimums, then restores the previous levels after the duration."
            },

            new BoonDefinition
            {
                Name = "Cloudstrider",
                Command = "booncloudstrider",
                ExecutionKind = BoonExecutionKind.PlayerEffect,
                AssetKind = BoonAssetKind.PlayerEffect,
                ExposeVfxConfig = true,
                DefaultPlayVfx = true,
                ExposeMultiplayerHandlingConfig = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.Default,
                DefaultDurationSeconds = 300.0f,
                DurationConfigDescription = "How long the Cloudstrider temporary upgrade effect lasts (seconds).",
                DefaultExtraJumpsMinimumLevel = 10,
                DefaultTumbleWingsMinimumLevel = 3,
                DefaultStaminaMinimumLevel = 4,
                Description = "Enables the Cloudstrider boon. It temporarily raises Extra Jumps, Tumble Wings, and Stamina upgrade levels to the configured minimums, then restores the previous levels after the duration."
            },

            new BoonDefinition
            {
                Name = "Donation",
                Command = "boondonation",
                ExecutionKind = BoonExecutionKind.Valuable,
                AssetKind = BoonAssetKind.Valuable,
                ExposeVfxConfig = true,
                DefaultPlayVfx = true,
                ExposeDonationConfig = true,
                ExposeMultiplayerHandlingConfig = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.TargetPlayer,
                DefaultDonationMethod = DonationValueMethod.ScalingExtract,
                DefaultDonationStaticValue = "3000-15000",
                DefaultDonationScalingTotalValue = "0.15-0.25",
                DefaultDonationScalingExtractValue = "0.20-0.75",
                DefaultDonationSurplusBagSplit = "40;40;20",
                DefaultAssetNames = "",
                DefaultAssetWeights = "",
                DefaultAmount = -1,
                Description = "Enables the Donation boon. It spawns a bag of cash based on the configured values."
            },

            new BoonDefinition
            {
                Name = "Energize the Van",
                Command = "boonenergizethevan",
                ExecutionKind = BoonExecutionKind.VanEnergy,
                AssetKind = BoonAssetKind.VanEnergy,
                ExposeVfxConfig = true,
                DefaultPlayVfx = true,
                DefaultAmount = 20,
                AmountConfigName = "Energy Amount",
                AmountConfigDescription = "Percentage of energy to add to the extraction truck/van.",
                Description = "Enables the Energize the Van boon. It adds a configured amount of energy to the extraction truck/van."
            },

            new BoonDefinition
            {
                Name = "Fairy",
                Command = "boonfairy",
                ExecutionKind = BoonExecutionKind.PlayerEffect,
                AssetKind = BoonAssetKind.PlayerEffect,
                ExposeVfxConfig = false,
                DefaultPlayVfx = false,
                ExposeMultiplayerHandlingConfig = true,
                DefaultProtectedAllPlayersHandling = false,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.Default,
                DefaultDurationSeconds = 80.0f,
                DurationConfigDescription = "How long the Fairy zero-gravity player effect lasts.",
                Description = "Enables the Fairy boon. It grants effects of the Zero Gravity Staff."

            },

            new BoonDefinition
            {
                Name = "Gold",
                Command = "boongold",
                ExecutionKind = BoonExecutionKind.Valuable,
                AssetKind = BoonAssetKind.Valuable,
                ExposeVfxConfig = true,
                DefaultPlayVfx = true,
                DefaultAssetNames = "Valuable Museum Golden Swirl",
                DefaultAssetWeights = "",
                ExposeAssetNamesConfig = false,
                DefaultAmount = 1,
                ExposeAmountConfig = false,
                ExposeValuableValueConfig = false,
                Description = "Enables the Gold boon. It spawns one golden swirl valuable; when Boon - Gold Banana Mode is enabled, RTI replaces the visual with the golden banana."
            },

            new BoonDefinition
            {
                Name = "Invisibility",
                Command = "booninvisibility",
                ExecutionKind = BoonExecutionKind.PlayerEffect,
                AssetKind = BoonAssetKind.PlayerEffect,
                ExposeVfxConfig = true,
                DefaultPlayVfx = true,
                ExposeMultiplayerHandlingConfig = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.Default,
                DefaultDurationSeconds = 120.0f,
                DurationConfigDescription = "How long the Invisibility boon lasts (seconds). While active, monsters use the native no-vision system for the affected player and the player model becomes translucent.",
                Description = "Enables the Invisibility boon. Affected players become translucent and are added to the native enemy no-vision list for the duration."
            },

            new BoonDefinition
            {
                Name = "Medkit",
                Command = "boonmedkit",
                ExecutionKind = BoonExecutionKind.SpawnItem,
                AssetKind = BoonAssetKind.Item,
                ExposeVfxConfig = true,
                DefaultPlayVfx = true,
                DefaultSmallItemName = "Small Medkit",
                DefaultMediumItemName = "Medium Medkit",
                DefaultLargeItemName = "Large Medkit",
                DefaultMediumChancePercent = 25,
                DefaultLargeChancePercent = 10,
                Description = "Enables the Medkit boon. It spawns a medkit item close to the selected player. Large Medkit Chance is rolled first, then Medium Medkit Chance, then it falls back to the Small Medkit."
            },

            new BoonDefinition
            {
                Name = "Protein",
                Command = "boonprotein",
                ExecutionKind = BoonExecutionKind.PlayerEffect,
                AssetKind = BoonAssetKind.PlayerEffect,
                ExposeVfxConfig = true,
                DefaultPlayVfx = true,
                ExposeMultiplayerHandlingConfig = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.Default,
                DefaultDurationSeconds = 300.0f,
                DurationConfigDescription = "How long the Protein temporary upgrade effect lasts (seconds).",
                DefaultStrengthMinimumLevel = 13,
                DefaultRangeMinimumLevel = 4,
                Description = "Enables the Protein boon. It temporarily raises Strength and Range upgrade levels to the configured minimums, then restores the previous levels after the duration."
            },

            new BoonDefinition
            {
                Name = "Sapper",
                Command = "boonsapper",
                ExecutionKind = BoonExecutionKind.SpawnItem,
                AssetKind = BoonAssetKind.Item,
                ExposeVfxConfig = true,
                DefaultPlayVfx = true,
                DefaultAssetNames = "Grenade;Shockwave Grenade;Stun Grenade;Human Grenade;Duct Taped Grenade;Shockwave Mine;Trapzap;Explosive Mine;Exploding Pumpkin;Explosive Snowball;Nuclear Bomb;Pet Rock (This pet kills monsters easily, but they have short lifetime);Roblox Bomb;Shedletsky Gubby;Slushie Bomb;Subspace Tripmine;Water Balloon",
                DefaultAssetWeights = "",
                DefaultAmount = 1,
                AmountConfigName = "Spawn Count",
                AmountConfigDescription = "Number of sapper items to spawn when this boon is implemented.",
                Description = "Enables the Sapper boon. It spawns one configured grenade, mine, trap, or decoy item near the selected player."
            },

            new BoonDefinition
            {
                Name = "Soldier",
                Command = "boonsoldier",
                ExecutionKind = BoonExecutionKind.SpawnItem,
                AssetKind = BoonAssetKind.Item,
                ExposeVfxConfig = true,
                DefaultPlayVfx = true,
                DefaultCommonAssetNames = "Baseball Bat;Frying Pan;Inflatable Hammer;Prodzap;Gun;Tranq Gun;Boltzap;Human Adventure Cable;Human Gun;Tech Scepter;Baguette;Comic Large Pencil;Crowbar;Energy Pistol;Halloween Hammer;Meowmere;Rainbow Pistol;Roblox Paintball Gun;Spray Can;Stop Sign",
                DefaultRareAssetNames = "Sledgehammer;Sword;Shotgun;Pulse Pistol;Photon Blaster;Plasma Rifle;Rocket Launcher;Beast Minigun;Blerdly's Halberd;Crimson Periastron;Devilsknife;Golden AK47;Golden Deagle;Guts shotgun;Illumina;Keyblade;Lodestone Crossbow;Riff Ripper;Roblox Rocket Launcher;Summit Shaper;The Moonlight Greatsword;True Knife;Ultraviolet Blaster;Venomous Sniper (Press Z to scope)",
                DefaultRareChancePercent = 20,
                DefaultAmount = 1,
                AmountConfigName = "Spawn Count",
                AmountConfigDescription = "Number of weapon items to spawn.",
                DefaultDurationSeconds = 300.0f,
                DurationConfigName = "Cleanup Delay Seconds",
                DurationConfigDescription = "Time in seconds before spawned Soldier items are destroyed when Mode is Timer. " + "Set to 0 to disable timer cleanup.",
                ExposeCleanupModeConfig = true,
                DefaultCleanupMode = BoonSpawnedItemCleanupMode.Level,
                DefaultPermanentModeOverflowFallback = "Small Medkit",
                Description = "Enables the Soldier boon. It rolls against the Rare Weapon Chance first; if the rare roll fails, it selects from the Common Weapon List. " + "In Permanent mode, items that already exist or are already owned are excluded, " + "and the configured overflow fallback is considered when the normal pool is exhausted."
            },

            new BoonDefinition
            {
                Name = "Upgrade",
                Command = "boonupgrade",
                ExecutionKind = BoonExecutionKind.SpawnItem,
                AssetKind = BoonAssetKind.Item,
                ExposeVfxConfig = true,
                DefaultPlayVfx = true,
                DefaultAssetNames = "Map Player Count Upgrade;Health Upgrade;Stamina Upgrade;Strength Upgrade;Sprint Speed Upgrade;Tumble Wings Upgrade;Extra Jump Upgrade;Range Upgrade;Crouch Rest Upgrade;Tumble Climb Upgrade;Tumble Launch Upgrade",
                DefaultAssetWeights = "",
                DefaultAmount = 1,
                AmountConfigName = "Spawn Count",
                AmountConfigDescription = "Number of upgrade items to spawn when this boon is implemented.",
                Description = "Enables the Upgrade boon. It will spawn a random configured upgrade item near the selected player."
            },

            new BoonDefinition
            {
                Name = "Wizard",
                Command = "boonwizard",
                ExecutionKind = BoonExecutionKind.SpawnItem,
                AssetKind = BoonAssetKind.Item,
                ExposeVfxConfig = true,
                DefaultPlayVfx = true,
                DefaultAssetNames = "Roll Staff;Zero Gravity Staff;Void Staff;Ember Wand;Healing Wand;Frost Wand;Moon Stick",
                DefaultAssetWeights = "",
                DefaultAmount = 1,
                AmountConfigName = "Spawn Count",
                AmountConfigDescription = "Number of staff items to spawn.",
                DefaultDurationSeconds = 300.0f,
                DurationConfigName = "Cleanup Delay Seconds",
                DurationConfigDescription = "Time in seconds before spawned Wizard items are destroyed when Mode is Timer. " + "Set to 0 to disable timer cleanup.",
                ExposeCleanupModeConfig = true,
                DefaultCleanupMode = BoonSpawnedItemCleanupMode.Level,
                DefaultPermanentModeOverflowFallback = "Valuable Wizard Star Wand",
                Description = "Enables the Wizard boon. In Permanent mode, configured items that already exist or are already owned are excluded, " + "and the configured overflow fallback is considered when the normal pool is exhausted."
            }
        };
 
        /// <summary>
        /// Binds the settings of every definition to the given BepInEx config file. Sorting a clone
        /// makes binding run alphabetically by Name without disturbing Boons, whose order drives
        /// selection and lookup.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            // Array.Clone copies the slots into a new array, so sorting reorders only the copy;
            // the copy is shallow, so the same definition objects are the ones that get bound.
            BoonDefinition[] sortedBoons = (BoonDefinition[])Boons.Clone();

            System.Array.Sort(sortedBoons, (left, right) =>
            {
                // Null entries or null names compare as the empty string, so they sort ahead of
                // every named entry instead of throwing. With OrdinalIgnoreCase, "Energize the
                // Van" sorts before "Fairy" because E comes before F, whatever the casing.
                string leftName = left?.Name ?? "";
                string rightName = right?.Name ?? "";
                return string.Compare(leftName, rightName, StringComparison.OrdinalIgnoreCase);
            });

            foreach (BoonDefinition boon in sortedBoons)
            {
                // Skips null slots, which the null-safe comparer above may have moved to the
                // front.
                if (boon == null)
                    continue;

                boon.BindConfig(config);
            }
        }

        /// <summary>
        /// Builds a new list on each call, keeping only non-null entries whose Enabled is true.
        /// When nothing is enabled it returns an empty list rather than null, and callers may
        /// change the list without touching Boons.
        /// </summary>
        public static List<BoonDefinition> GetEnabledBoonsForSelectionSnapshot()
        {
            var result = new List<BoonDefinition>();

            // Iterates the unsorted table, so result order matches the declaration order above,
            // not the alphabetical binding order.
            foreach (BoonDefinition boon in Boons)
            {
                if (boon != null && boon.Enabled)
                    result.Add(boon);
            }

            return result;
        }

        /// <summary>
        /// Answers from RtiTriggerSelectionSnapshotManager rather than checking Enabled on the
        /// table here, so the result follows whatever that manager holds.
        /// </summary>
        public static bool HasAnyEnabledBoon()
        {
            return RtiTriggerSelectionSnapshotManager.HasAnyEnabledBoon();
        }

        /// <summary>
        /// The random choice is made entirely by the snapshot manager; this class adds no weighting
        /// or filtering.
        /// </summary>
        public static BoonDefinition GetRandomBoon()
        {
            return RtiTriggerSelectionSnapshotManager.GetRandomBoonDefinition();
        }

        /// <summary>
        /// Unlike GetConfiguredBoonByCommand below, this goes through the snapshot manager rather
        /// than the raw table.
        /// </summary>
        public static BoonDefinition GetBoonByCommand(string command)
        {
            return RtiTriggerSelectionSnapshotManager.GetBoonDefinitionByCommand(command);
        }

        /// <summary>
        /// Searches the full table whatever each boon's enabled state. The match ignores case but
        /// not surrounding spaces: "BoonGold" finds the Gold entry, while " boongold" finds
        /// nothing. Null, empty or whitespace input returns null at once, and so does a command
        /// that no entry has.
        /// </summary>
        public static BoonDefinition GetConfiguredBoonByCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return null;

            foreach (BoonDefinition boon in Boons)
            {
                // The null check covers empty slots; string.Equals with OrdinalIgnoreCase also
                // accepts a null Command without throwing and treats it as no match.
                if (boon != null && string.Equals(boon.Command, command, StringComparison.OrdinalIgnoreCase))
                    return boon;
            }

            return null;
        }
    }
}
