/*
 * Holds one boon's tunable settings and exposes them through a BepInEx config file. Callers set
 * the Default*, Expose* and label properties first, then call BindConfig. BindConfig creates an
 * entry under the section "Boon - <Name>" only for settings whose default is non-negative or
 * non-blank, or whose flag asks for it. It reads those properties at call time, so later changes
 * neither add nor remove entries. Each public getter reads its bound entry when there is one,
 * otherwise the matching default, and then clamps the result. The remaining methods turn these
 * values into name and weight arrays, an upgrade-threshold string and multi-line log summaries.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using REPOLib.Modules;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Until BindConfig runs, or when BindConfig is given a null ConfigFile, every getter returns
    /// its default value. In that state Enabled returns true.
    /// </summary>
    public class BoonDefinition
    {
        /// <summary>
        /// Name is concatenated into the config section name. Two definitions with the same Name
        /// build the same section string and therefore use the same keys.
        /// </summary>
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        /// <summary>
        /// In this class ExecutionKind is read only by UsesPlayerTargeting. Any value other than
        /// VanEnergy, including the Placeholder default, gets the multiplayer-targeting entries
        /// bound.
        /// </summary>
        public BoonExecutionKind ExecutionKind { get; set; } = BoonExecutionKind.Placeholder;
        /// <summary>
        /// AssetKind is only printed, as the first line of BuildConfigSummaryForLog.
        /// </summary>
        public BoonAssetKind AssetKind { get; set; } = BoonAssetKind.None;
        /// <summary>
        /// Used as the description of the Enabled entry. When it is blank, a generic sentence is
        /// used instead.
        /// </summary>
        public string Description { get; set; } = "";
        /// <summary>
        /// When false, no "Play VFX" entry is bound and PlayVfx returns DefaultPlayVfx, which is
        /// true unless changed.
        /// </summary>
        public bool ExposeVfxConfig { get; set; } = false;
        public bool DefaultPlayVfx { get; set; } = true;

        /// <summary>
        /// This is a semicolon-separated list. The "Asset Names" entry is bound only when this is
        /// non-blank and ExposeAssetNamesConfig is true. A blank default therefore keeps AssetNames
        /// blank and GetAssetNameList empty.
        /// </summary>
        public string DefaultAssetNames { get; set; } = "";
        /// <summary>
        /// Binding "Asset Weights" depends only on this default being non-blank. It does not depend
        /// on ExposeAssetNamesConfig.
        /// </summary>
        public string DefaultAssetWeights { get; set; } = "";
        /// <summary>
        /// When false, a non-blank DefaultAssetNames is still returned by AssetNames, but there is
        /// no entry through which it can be edited.
        /// </summary>
        public bool ExposeAssetNamesConfig { get; set; } = true;
        /// <summary>
        /// Common and rare lists have no expose flag of their own. A non-blank default is what
        /// binds each of them.
        /// </summary>
        public string DefaultCommonAssetNames { get; set; } = "";
        public string DefaultRareAssetNames { get; set; } = "";
        /// <summary>
        /// -1 is the "not used" sentinel shared by the numeric defaults below. BindConfig binds no
        /// entry for a negative default, and the clamping getter turns such a default into 0.
        /// </summary>
        public int DefaultRareChancePercent { get; set; } = -1;
        /// <summary>
        /// Each item-name default binds its own entry when non-blank. A blank one leaves the getter
        /// returning an empty string.
        /// </summary>
        public string DefaultSmallItemName { get; set; } = "";
        public string DefaultMediumItemName { get; set; } = "";
        public string DefaultLargeItemName { get; set; } = "";

        /// <summary>
        /// Both medkit chances follow the same sentinel rule and the same 0..100 clamp as
        /// DefaultRareChancePercent. They are bound independently of each other.
        /// </summary>
        public int DefaultMediumChancePercent { get; set; } = -1;
        public int DefaultLargeChancePercent { get; set; } = -1;

        /// <summary>
        /// Only a default of 0 or more binds an entry. The -1 default leaves DurationSeconds at 0.
        /// </summary>
        public float DefaultDurationSeconds { get; set; } = -1f;
        /// <summary>
        /// These two strings become the key and description of the duration entry, so each boon can
        /// label it differently. BepInEx looks up saved values by section and key, so renaming the
        /// key leaves a value saved under the old key unread.
        /// </summary>
        public string DurationConfigName { get; set; } = "Duration Seconds";
        public string DurationConfigDescription { get; set; } = "Duration of this boon effect in seconds.";

        /// <summary>
        /// Only this flag decides whether the "Mode" entry is bound. DefaultCleanupMode is the
        /// value used when no entry exists.
        /// </summary>
        public bool ExposeCleanupModeConfig { get; set; } = false;
        public BoonSpawnedItemCleanupMode DefaultCleanupMode { get; set; } = BoonSpawnedItemCleanupMode.Timer;
        /// <summary>
        /// A non-blank value binds the "Permanent Mode Overflow Fallback" entry and adds it to both
        /// log summaries.
        /// </summary>
        public string DefaultPermanentModeOverflowFallback { get; set; } = "";

        /// <summary>
        /// Strength and radius follow the -1 sentinel, and their key and description come from the
        /// properties beside them.
        /// </summary>
        public float DefaultStrength { get; set; } = -1f;
        public string StrengthConfigName { get; set; } = "Strength";
        public string StrengthConfigDescription { get; set; } = "Generic strength value for this boon effect.";
        /// <summary>
        /// The Amount entry needs both ExposeAmountConfig and a non-negative DefaultAmount. With
        /// the flag off, Amount still returns Max(0, DefaultAmount), so a hidden default of 5 still
        /// yields 5.
        /// </summary>
        public int DefaultAmount { get; set; } = -1;
        public string AmountConfigName { get; set; } = "Amount";
        public string AmountConfigDescription { get; set; } = "Generic integer amount for this boon effect.";
        public bool ExposeAmountConfig { get; set; } = true;
        public float DefaultRadius { get; set; } = -1f;
        public string RadiusConfigName { get; set; } = "Radius";
        public string RadiusConfigDescription { get; set; } = "Radius used by this boon effect.";

        /// <summary>
        /// These three value settings are bound only when ExposeValuableValueConfig is true and
        /// their own default is non-negative. A boon can therefore expose just one of them by
        /// leaving the others at -1.
        /// </summary>
        public float DefaultValuePercentOfQuota { get; set; } = -1f;
        public int DefaultMinimumValue { get; set; } = -1;
        public int DefaultMaximumValue { get; set; } = -1;
        public bool ExposeValuableValueConfig { get; set; } = true;

        /// <summary>
        /// Read only by BuildConfigSummaryForLog, to decide whether Multiplayer Handling is logged.
        /// Whether that entry is bound is decided by UsesPlayerTargeting instead.
        /// </summary>
        public bool ExposeMultiplayerHandlingConfig { get; set; } = false;
        /// <summary>
        /// Used as the dropdown's initial value and as MultiplayerHandling's result when the
        /// dropdown is not bound.
        /// </summary>
        public MultiplayerHandlingOption DefaultMultiplayerHandling { get; set; } = MultiplayerHandlingOption.Default;
        public bool DefaultProtectedAllPlayersHandling { get; set; } = false;
        /// <summary>
        /// When true, all five donation entries are bound together. Otherwise the donation getters
        /// return the defaults below.
        /// </summary>
        public bool ExposeDonationConfig { get; set; } = false;
        public DonationValueMethod DefaultDonationMethod { get; set; } = DonationValueMethod.ScalingTotal;
        /// <summary>
        /// The donation defaults are range and split strings kept as text. This class stores and
        /// logs them without parsing them.
        /// </summary>
        public string DefaultDonationStaticValue { get; set; } = "3000-15000";
        public string DefaultDonationScalingTotalValue { get; set; } = "0.05-0.15";
        public string DefaultDonationScalingExtractValue { get; set; } = "0.20-0.75";
        public string DefaultDonationSurplusBagSplit { get; set; } = "40;40;20";

        /// <summary>
        /// Each upgrade minimum level binds its own entry when its default is 0 or more. Its value
        /// passes through GetNonNegativeConfigValue, and only levels above 0 reach
        /// BuildUpgradeThresholdPayload.
        /// </summary>
        public int DefaultStrengthMinimumLevel { get; set; } = -1;
        public int DefaultRangeMinimumLevel { get; set; } = -1;
        public int DefaultCrouchRestMinimumLevel { get; set; } = -1;
        public int DefaultSprintSpeedMinimumLevel { get; set; } = -1;
        public int DefaultStaminaMinimumLevel { get; set; } = -1;
        public int DefaultExtraJumpsMinimumLevel { get; set; } = -1;
        public int DefaultTumbleWingsMinimumLevel { get; set; } = -1;
        public int DefaultTumbleLaunchMinimumLevel { get; set; } = -1;

        /// <summary>
        /// Every entry stays null until BindConfig binds it, and entries whose defaults are
        /// sentinels stay null after binding too. The getters use ?. and ??, so a null entry means
        /// "use the default".
        /// </summary>
        private ConfigEntry<bool> enabledConfig;
        private ConfigEntry<bool> playVfxConfig;
        private ConfigEntry<string> assetNamesConfig;
        private ConfigEntry<string> assetWeightsConfig;
        private ConfigEntry<string> commonAssetNamesConfig;
        private ConfigEntry<string> rareAssetNamesConfig;
        private ConfigEntry<int> rareChancePercentConfig;
        private ConfigEntry<string> smallItemNameConfig;
        private ConfigEntry<string> mediumItemNameConfig;
        private ConfigEntry<string> largeItemNameConfig;
        private ConfigEntry<int> mediumChanceConfig;
        private ConfigEntry<int> largeChanceConfig;
        private ConfigEntry<float> durationSecondsConfig;
        private ConfigEntry<BoonSpawnedItemCleanupMode> cleanupModeConfig;
        private ConfigEntry<string> permanentModeOverflowFallbackConfig;
        private ConfigEntry<float> strengthConfig;
        private ConfigEntry<int> amountConfig;
        private ConfigEntry<float> radiusConfig;
        private ConfigEntry<float> valuePercentOfQuotaConfig;
        private ConfigEntry<int> minimumValueConfig;
        private ConfigEntry<int> maximumValueConfig;
        /// <summary>
        /// Multiplayer handling is held in an RtiDropdownEnumConfig rather than a plain
        /// ConfigEntry. MultiplayerHandling reads its Value the same way as the other entries.
        /// </summary>
        private RtiDropdownEnumConfig<MultiplayerHandlingOption> multiplayerHandlingConfig;
        private ConfigEntry<bool> protectedAllPlayersHandlingConfig;
        private ConfigEntry<DonationValueMethod> donationMethodConfig;
        private ConfigEntry<string> donationStaticValueConfig;
        private ConfigEntry<string> donationScalingTotalValueConfig;
        private ConfigEntry<string> donationScalingExtractValueConfig;
        private ConfigEntry<string> donationSurplusBagSplitConfig;
        private ConfigEntry<int> strengthMinimumLevelConfig;
        private ConfigEntry<int> rangeMinimumLevelConfig;
        private ConfigEntry<int> crouchRestMinimumLevelConfig;
        private ConfigEntry<int> sprintSpeedMinimumLevelConfig;
        private ConfigEntry<int> staminaMinimumLevelConfig;
        private ConfigEntry<int> extraJumpsMinimumLevelConfig;
        private ConfigEntry<int> tumbleWingsMinimumLevelConfig;
        private ConfigEntry<int> tumbleLaunchMinimumLevelConfig;

        /// <summary>
        /// Enabled has no default property. With no bound entry it is true, so a definition used
        /// before BindConfig counts as enabled.
        /// </summary>
        public bool Enabled => enabledConfig?.Value ?? true;

        public bool PlayVfx => playVfxConfig?.Value ?? DefaultPlayVfx;
        public string AssetNames => assetNamesConfig?.Value ?? DefaultAssetNames;
        public string AssetWeights => assetWeightsConfig?.Value ?? DefaultAssetWeights;
        public string CommonAssetNames => commonAssetNamesConfig?.Value ?? DefaultCommonAssetNames;
        public string RareAssetNames => rareAssetNamesConfig?.Value ?? DefaultRareAssetNames;
        /// <summary>
        /// Clamps to 0..100 after the fallback. A configured 150 gives 100, and an unbound -1
        /// default gives 0.
        /// </summary>
        public int RareChancePercent
        {
            get
            {
                int value = rareChancePercentConfig?.Value ?? DefaultRareChancePercent;
                return Math.Max(0, Math.Min(100, value));
            }
        }

        /// <summary>
        /// True when either weapon list has any non-whitespace text, whether that text comes from
        /// config or from the defaults.
        /// </summary>
        public bool HasCommonRareAssetSelection
        {
            get { return !string.IsNullOrWhiteSpace(CommonAssetNames) || !string.IsNullOrWhiteSpace(RareAssetNames); }
        }

        /// <summary>
        /// Item names are returned untrimmed, exactly as configured or defaulted.
        /// </summary>
        public string SmallItemName => smallItemNameConfig?.Value ?? DefaultSmallItemName;
        public string MediumItemName => mediumItemNameConfig?.Value ?? DefaultMediumItemName;
        public string LargeItemName => largeItemNameConfig?.Value ?? DefaultLargeItemName;

        /// <summary>
        /// Same 0..100 clamp as RareChancePercent. For example, -5 gives 0 and 40 stays 40.
        /// </summary>
        public int MediumChancePercent
        {
            get
            {
                int value = mediumChanceConfig?.Value ?? DefaultMediumChancePercent;
                return Math.Max(0, Math.Min(100, value));
            }
        }

        public int LargeChancePercent
        {
            get
            {
                int value = largeChanceConfig?.Value ?? DefaultLargeChancePercent;
                return Math.Max(0, Math.Min(100, value));
            }
        }

        /// <summary>
        /// Negative values, including the -1 sentinel, become 0. There is no upper bound.
        /// </summary>
        public float DurationSeconds
        {
            get
            {
                float value = durationSecondsConfig?.Value ?? DefaultDurationSeconds;
                return Math.Max(0f, value);
            }
        }

        /// <summary>
        /// CleanupMode falls back to DefaultCleanupMode (Timer unless changed) when
        /// ExposeCleanupModeConfig was false at binding time.
        /// </summary>
        public BoonSpawnedItemCleanupMode CleanupMode => cleanupModeConfig?.Value ?? DefaultCleanupMode;
        public string PermanentModeOverflowFallback => permanentModeOverflowFallbackConfig?.Value ?? DefaultPermanentModeOverflowFallback;

        /// <summary>
        /// Same floor-at-zero rule: 2.5 stays 2.5 and -1 becomes 0.
        /// </summary>
        public float Strength
        {
            get
            {
                float value = strengthConfig?.Value ?? DefaultStrength;
                return Math.Max(0f, value);
            }
        }

        /// <summary>
        /// Floors at 0 even when the entry was never bound, so both the sentinel and a negative
        /// configured value give 0.
        /// </summary>
        public int Amount
        {
            get
            {
                int value = amountConfig?.Value ?? DefaultAmount;
                return Math.Max(0, value);
            }
        }

        public float Radius
        {
            get
            {
                float value = radiusConfig?.Value ?? DefaultRadius;
                return Math.Max(0f, value);
            }
        }

        /// <summary>
        /// The value is not capped, so 250 stays 250.
        /// </summary>
        public float ValuePercentOfQuota
        {
            get
            {
                float value = valuePercentOfQuotaConfig?.Value ?? DefaultValuePercentOfQuota;
                return Math.Max(0f, value);
            }
        }

        /// <summary>
        /// The config text says 0 disables the minimum. This getter only floors negatives to 0 and
        /// leaves any such meaning to whoever reads the value.
        /// </summary>
        public int MinimumValue
        {
            get
            {
                int value = minimumValueConfig?.Value ?? DefaultMinimumValue;
                return Math.Max(0, value);
            }
        }

        /// <summary>
        /// Same floor-at-zero rule as MinimumValue. Nothing here checks that the maximum is at
        /// least the minimum.
        /// </summary>
        public int MaximumValue
        {
            get
            {
                int value = maximumValueConfig?.Value ?? DefaultMaximumValue;
                return Math.Max(0, value);
            }
        }

        /// <summary>
        /// For VanEnergy the dropdown is never bound, so this returns DefaultMultiplayerHandling.
        /// </summary>
        public MultiplayerHandlingOption MultiplayerHandling => multiplayerHandlingConfig?.Value ?? DefaultMultiplayerHandling;
        public bool ProtectedAllPlayersHandling => protectedAllPlayersHandlingConfig?.Value ?? DefaultProtectedAllPlayersHandling;
        /// <summary>
        /// The donation getters return config values when ExposeDonationConfig was true at binding
        /// time, and the defaults otherwise.
        /// </summary>
        public DonationValueMethod DonationMethod => donationMethodConfig?.Value ?? DefaultDonationMethod;
        public string DonationStaticValue => donationStaticValueConfig?.Value ?? DefaultDonationStaticValue;
        public string DonationScalingTotalValue => donationScalingTotalValueConfig?.Value ?? DefaultDonationScalingTotalValue;
        public string DonationScalingExtractValue => donationScalingExtractValueConfig?.Value ?? DefaultDonationScalingExtractValue;
        public string DonationSurplusBagSplit => donationSurplusBagSplitConfig?.Value ?? DefaultDonationSurplusBagSplit;
        /// <summary>
        /// All eight level getters share GetNonNegativeConfigValue, so an unbound -1 default and a
        /// configured negative both read as 0.
        /// </summary>
        public int StrengthMinimumLevel => GetNonNegativeConfigValue(strengthMinimumLevelConfig, DefaultStrengthMinimumLevel);
        public int RangeMinimumLevel => GetNonNegativeConfigValue(rangeMinimumLevelConfig, DefaultRangeMinimumLevel);
        public int CrouchRestMinimumLevel => GetNonNegativeConfigValue(crouchRestMinimumLevelConfig, DefaultCrouchRestMinimumLevel);
        public int SprintSpeedMinimumLevel => GetNonNegativeConfigValue(sprintSpeedMinimumLevelConfig, DefaultSprintSpeedMinimumLevel);
        public int StaminaMinimumLevel => GetNonNegativeConfigValue(staminaMinimumLevelConfig, DefaultStaminaMinimumLevel);
        public int ExtraJumpsMinimumLevel => GetNonNegativeConfigValue(extraJumpsMinimumLevelConfig, DefaultExtraJumpsMinimumLevel);
        public int TumbleWingsMinimumLevel => GetNonNegativeConfigValue(tumbleWingsMinimumLevelConfig, DefaultTumbleWingsMinimumLevel);
        public int TumbleLaunchMinimumLevel => GetNonNegativeConfigValue(tumbleLaunchMinimumLevelConfig, DefaultTumbleLaunchMinimumLevel);

        /// <summary>
        /// Returns the entry's value if the entry is bound, otherwise the default, floored at 0. An
        /// unbound entry with default -1 returns 0, and a bound entry holding -3 also returns 0.
        /// </summary>
        private static int GetNonNegativeConfigValue(ConfigEntry<int> configEntry, int defaultValue)
        {
            int value = configEntry?.Value ?? defaultValue;
            return Math.Max(0, value);
        }

        /// <summary>
        /// Creates this boon's entries in the given ConfigFile. Only settings whose defaults mark
        /// them as in use get an entry, so each boon's section shows only keys relevant to it.
        /// </summary>
        public void BindConfig(ConfigFile config)
        {
            // With a null ConfigFile nothing is bound and every getter stays on its default.
            if (config == null)
                return;

            // For example, a Name of "X" gives the section "Boon - X". An empty Name gives "Boon -
            // ".
            string section = "Boon - " + Name;

            // Enabled is the one key bound for every boon, always with default true. Its
            // description is Description when that is present.
            enabledConfig = ConfigFileOrderManager.Bind(
                config,
                section,
                "Enabled",
                true,
                string.IsNullOrWhiteSpace(Description)
                    ? "If enabled, this boon can be selected by RTI."
                    : Description);

            // Only the flag decides whether this entry exists. DefaultPlayVfx supplies the value
            // written when the key is first created.
            if (ExposeVfxConfig)
            {
                playVfxConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Play VFX",
                    DefaultPlayVfx,
                    "If enabled, plays the boon VFX when this boon is applied.");
            }

            // Both conditions must hold.
            if (ExposeAssetNamesConfig && !string.IsNullOrWhiteSpace(DefaultAssetNames))
            {
                assetNamesConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Asset Names",
                    DefaultAssetNames,
                    "Semicolon-separated list of item, valuable, or object names this boon may use. These must match in-game names or resolver aliases.");
            }

            if (!string.IsNullOrWhiteSpace(DefaultCommonAssetNames))
            {
                commonAssetNamesConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Common Weapon List",
                    DefaultCommonAssetNames,
                    "Semicolon-separated list of common weapon item names this boon may spawn.");
            }

            // Bound only from a non-blank default, mirroring the common list.
            if (!string.IsNullOrWhiteSpace(DefaultRareAssetNames))
            {
                rareAssetNamesConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Rare Weapon List",
                    DefaultRareAssetNames,
                    "Semicolon-separated list of rare weapon item names this boon may spawn.");
            }

            // A default of 0 still binds the entry, because only negative defaults are treated as
            // unused.
            if (DefaultRareChancePercent >= 0)
            {
                rareChancePercentConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Rare Weapon Chance",
                    DefaultRareChancePercent,
                    new ConfigDescription(
                        "Percentage chance to select from the Rare Weapon List instead of the Common Weapon List."));
            }

            // The description notes that blank weights mean equal weighting. GetAssetWeightList
            // returns an empty array in that case.
            if (!string.IsNullOrWhiteSpace(DefaultAssetWeights))
            {
                assetWeightsConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Asset Weights",
                    DefaultAssetWeights,
                    "Semicolon-separated random weights for Asset Names. Leave blank for equal weighting. Example: 50;30;20.");
            }

            // Small, medium and large names are each bound only when their own default is
            // non-blank.
            if (!string.IsNullOrWhiteSpace(DefaultSmallItemName))
            {
                smallItemNameConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Small Item Name",
                    DefaultSmallItemName,
                    "Item name used for this boon's small/default item spawn. This must match an in-game item name.");
            }

            if (!string.IsNullOrWhiteSpace(DefaultMediumItemName))
            {
                mediumItemNameConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Medium Item Name",
                    DefaultMediumItemName,
                    "Item name used for this boon's medium item spawn. This must match an in-game item name.");
            }

            if (!string.IsNullOrWhiteSpace(DefaultLargeItemName))
            {
                largeItemNameConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Large Item Name",
                    DefaultLargeItemName,
                    "Item name used for this boon's large item spawn. This must match an in-game item name.");
            }

            // Each chance is bound on its own sentinel check.
            if (DefaultMediumChancePercent >= 0)
            {
                mediumChanceConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Medium Medkit Chance",
                    DefaultMediumChancePercent,
                    new ConfigDescription(
                        "Percentage chance to spawn the medium medkit if the large medkit roll fails."));
            }

            if (DefaultLargeChancePercent >= 0)
            {
                largeChanceConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Large Medkit Chance",
                    DefaultLargeChancePercent,
                    new ConfigDescription(
                        "Percentage chance to spawn the large medkit."));
            }

            // The key and description come from properties, so the key name varies by boon. A
            // default of 0 still binds.
            if (DefaultDurationSeconds >= 0f)
            {
                durationSecondsConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    DurationConfigName,
                    DefaultDurationSeconds,
                    new ConfigDescription(DurationConfigDescription));
            }

            // DefaultCleanupMode is the value written when the entry is first created.
            if (ExposeCleanupModeConfig)
            {
                cleanupModeConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Mode",
                    DefaultCleanupMode,
                    "Timer = use Cleanup Delay Seconds and then remove the spawned item. Level = keep the item until the next generated extraction level ends. Permanent = register the spawned item as owned and never clean it up through RTI. Soldier and Wizard also avoid spawning permanent duplicate items.");
            }

            if (!string.IsNullOrWhiteSpace(DefaultPermanentModeOverflowFallback))
            {
                permanentModeOverflowFallbackConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Permanent Mode Overflow Fallback",
                    DefaultPermanentModeOverflowFallback,
                    "Item spawned only in Permanent mode when every configured item already exists, is already owned, cannot be resolved, or was already selected by the same redemption. If this fallback also already exists, RTI skips the spawn rather than creating a permanent duplicate.");
            }

            // Strength uses a configurable key and description like duration and radius.
            if (DefaultStrength >= 0f)
            {
                strengthConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    StrengthConfigName,
                    DefaultStrength,
                    new ConfigDescription(StrengthConfigDescription));
            }

            // Needs both the expose flag and a non-negative default.
            if (ExposeAmountConfig && DefaultAmount >= 0)
            {
                amountConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    AmountConfigName,
                    DefaultAmount,
                    new ConfigDescription(AmountConfigDescription));
            }

            // Radius follows the same pattern as Strength.
            if (DefaultRadius >= 0f)
            {
                radiusConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    RadiusConfigName,
                    DefaultRadius,
                    new ConfigDescription(RadiusConfigDescription));
            }

            // Each valuable setting checks the flag and its own default separately.
            if (ExposeValuableValueConfig && DefaultValuePercentOfQuota >= 0f)
            {
                valuePercentOfQuotaConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Value Percent Of Quota",
                    DefaultValuePercentOfQuota,
                    new ConfigDescription(
                        "Target valuable value as a percentage of the current quota. Used by valuable-spawn boons where supported."));
            }

            if (ExposeValuableValueConfig && DefaultMinimumValue >= 0)
            {
                minimumValueConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Minimum Value",
                    DefaultMinimumValue,
                    new ConfigDescription(
                        "Minimum generated valuable value for this boon where supported. Set to 0 to disable the minimum."));
            }

            if (ExposeValuableValueConfig && DefaultMaximumValue >= 0)
            {
                maximumValueConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Maximum Value",
                    DefaultMaximumValue,
                    new ConfigDescription(
                        "Maximum generated valuable value for this boon where supported. Set to 0 to disable the maximum."));
            }

            // Every ExecutionKind except VanEnergy gets both targeting entries.
            // ExposeMultiplayerHandlingConfig plays no part here.
            if (UsesPlayerTargeting())
            {
                // The four trailing arguments list the options offered, in this order.
                multiplayerHandlingConfig = RtiDropdownEnumConfig<MultiplayerHandlingOption>.Bind(
                    config,
                    section,
                    "Multiplayer Handling",
                    DefaultMultiplayerHandling,
                    "Default = use Default Boon Spawn Handling. TargetPlayer = use the player who received the trigger. RandomPlayer = use a random valid player. AllPlayers = apply this boon to all valid players.",
                    MultiplayerHandlingOption.Default,
                    MultiplayerHandlingOption.TargetPlayer,
                    MultiplayerHandlingOption.RandomPlayer,
                    MultiplayerHandlingOption.AllPlayers);

                // Bound under the same condition as Multiplayer Handling, so either both entries
                // exist or neither does.
                protectedAllPlayersHandlingConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Protected AllPlayers Handling",
                    DefaultProtectedAllPlayersHandling,
                    "If enabled, AllPlayers uses the global Protected AllPlayers Distance and skips nearby players. If disabled, AllPlayers applies to every valid player.");
            }

            // The five donation entries are bound together. Their string values are stored as
            // text, and this class does not parse them.
            if (ExposeDonationConfig)
            {
                donationMethodConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Method",
                    DefaultDonationMethod,
                    "Static = use Value (Static). ScalingTotal = use TotalMoneyAvailableInLevel multiplied by Value (ScalingTotal). ScalingExtract = use the current extraction requirement multiplied by Value (ScalingExtract).");

                donationStaticValueConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Value (Static)",
                    DefaultDonationStaticValue,
                    "Single value or range. Examples: 3000, 3000-15000. The selected value is rounded to the nearest thousand.");

                donationScalingTotalValueConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Value (ScalingTotal)",
                    DefaultDonationScalingTotalValue,
                    "Single value or range. Examples: 0.05, 0.05-0.15, 5, 5-15. Values above 1 are treated as whole percentages, so 5 means 5%.");

                donationScalingExtractValueConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Value (ScalingExtract)",
                    DefaultDonationScalingExtractValue,
                    "Single value or range. Examples: 0.20, 0.20-0.75, 20, 20-75. Values above 1 are treated as whole percentages, so 20 means 20%.");

                donationSurplusBagSplitConfig = ConfigFileOrderManager.Bind(
                    config,
                    section,
                    "Surplus Bag Split",
                    DefaultDonationSurplusBagSplit,
                    "Controls which size surplus bag is used across the selected Donation value range. Format: small;medium;large. Examples: 40;40;20, 4;4;2, or 2;2;1.");
            }

            // Each upgrade minimum is opt-in through its own default.
            if (DefaultStrengthMinimumLevel >= 0)
            {
                strengthMinimumLevelConfig = BindUpgradeMinimumLevel(
                    config,
                    section,
                    "Strength Minimum Level",
                    DefaultStrengthMinimumLevel,
                    "Minimum temporary Strength upgrade level. Set to 0 to leave Strength unchanged.");
            }

            if (DefaultRangeMinimumLevel >= 0)
            {
                rangeMinimumLevelConfig = BindUpgradeMinimumLevel(
                    config,
                    section,
                    "Range Minimum Level",
                    DefaultRangeMinimumLevel,
                    "Minimum temporary Range upgrade level. Set to 0 to leave Range unchanged.");
            }

            if (DefaultCrouchRestMinimumLevel >= 0)
            {
                crouchRestMinimumLevelConfig = BindUpgradeMinimumLevel(
                    config,
                    section,
                    "Crouch Rest Minimum Level",
                    DefaultCrouchRestMinimumLevel,
                    "Minimum temporary Crouch Rest upgrade level. Set to 0 to leave Crouch Rest unchanged.");
            }

            if (DefaultSprintSpeedMinimumLevel >= 0)
            {
                sprintSpeedMinimumLevelConfig = BindUpgradeMinimumLevel(
                    config,
                    section,
                    "Sprint Speed Minimum Level",
                    DefaultSprintSpeedMinimumLevel,
                    "Minimum temporary Sprint Speed upgrade level. Set to 0 to leave Sprint Speed unchanged.");
            }

            if (DefaultStaminaMinimumLevel >= 0)
            {
                staminaMinimumLevelConfig = BindUpgradeMinimumLevel(
                    config,
                    section,
                    "Stamina Minimum Level",
                    DefaultStaminaMinimumLevel,
                    "Minimum temporary Stamina upgrade level. Set to 0 to leave Stamina unchanged.");
            }

            if (DefaultExtraJumpsMinimumLevel >= 0)
            {
                extraJumpsMinimumLevelConfig = BindUpgradeMinimumLevel(
                    config,
                    section,
                    "Extra Jumps Minimum Level",
                    DefaultExtraJumpsMinimumLevel,
                    "Minimum temporary Extra Jump upgrade level. Set to 0 to leave Extra Jumps unchanged.");
            }

            if (DefaultTumbleWingsMinimumLevel >= 0)
            {
                tumbleWingsMinimumLevelConfig = BindUpgradeMinimumLevel(
                    config,
                    section,
                    "Tumble Wings Minimum Level",
                    DefaultTumbleWingsMinimumLevel,
                    "Minimum temporary Tumble Wings upgrade level. Set to 0 to leave Tumble Wings unchanged.");
            }

            if (DefaultTumbleLaunchMinimumLevel >= 0)
            {
                tumbleLaunchMinimumLevelConfig = BindUpgradeMinimumLevel(
                    config,
                    section,
                    "Tumble Launch Minimum Level",
                    DefaultTumbleLaunchMinimumLevel,
                    "Minimum temporary Tumble Launch upgrade level. Set to 0 to leave Tumble Launch unchanged.");
            }
        }


        /// <summary>
        /// Decides whether the player-targeting entries are bound. It returns true for every kind
        /// except VanEnergy.
        /// </summary>
        private bool UsesPlayerTargeting()
        {
            return ExecutionKind != BoonExecutionKind.VanEnergy;
        }

        /// <summary>
        /// Wraps the description in a ConfigDescription so the int overload of
        /// ConfigFileOrderManager.Bind is used.
        /// </summary>
        private static ConfigEntry<int> BindUpgradeMinimumLevel(
            ConfigFile config,
            string sectionName,
            string key,
            int defaultValue,
            string description)
        {
            return ConfigFileOrderManager.Bind(
                config,
                sectionName,
                key,
                defaultValue,
                new ConfigDescription(description));
        }

        /// <summary>
        /// Builds "Id=level" pairs joined by ';' for every upgrade whose level is above 0, in the
        /// fixed order below. For example, StrengthMinimumLevel 2 and StaminaMinimumLevel 3 with
        /// all others 0 gives "Strength=2;Stamina=3". When every level is 0 it returns an empty
        /// string.
        /// </summary>
        public string BuildUpgradeThresholdPayload()
        {
            List<string> parts = new List<string>();

            AppendUpgradeThreshold(parts, "Strength", StrengthMinimumLevel);
            AppendUpgradeThreshold(parts, "Range", RangeMinimumLevel);
            AppendUpgradeThreshold(parts, "CrouchRest", CrouchRestMinimumLevel);
            AppendUpgradeThreshold(parts, "SprintSpeed", SprintSpeedMinimumLevel);
            AppendUpgradeThreshold(parts, "Stamina", StaminaMinimumLevel);
            // The ids in the payload are separate from the config keys. For example, the payload
            // uses "ExtraJump" while the key is "Extra Jumps Minimum Level".
            AppendUpgradeThreshold(parts, "ExtraJump", ExtraJumpsMinimumLevel);
            AppendUpgradeThreshold(parts, "TumbleWings", TumbleWingsMinimumLevel);
            AppendUpgradeThreshold(parts, "TumbleLaunch", TumbleLaunchMinimumLevel);

            return string.Join(";", parts.ToArray());
        }

        /// <summary>
        /// Levels of 0 are skipped, matching the config text that 0 leaves an upgrade unchanged. A
        /// null list or blank id is ignored silently.
        /// </summary>
        private static void AppendUpgradeThreshold(List<string> parts, string upgradeId, int threshold)
        {
            if (parts == null || string.IsNullOrWhiteSpace(upgradeId) || threshold <= 0)
                return;

            parts.Add(upgradeId + "=" + threshold.ToString());
        }

        /// <summary>
        /// Returns trimmed, non-blank names from AssetNames, or an empty array when AssetNames is
        /// blank.
        /// </summary>
        public string[] GetAssetNameList()
        {
            return SplitConfigList(AssetNames);
        }

        /// <summary>
        /// Common and rare lists are split the same way as AssetNames.
        /// </summary>
        public string[] GetCommonAssetNameList()
        {
            return SplitConfigList(CommonAssetNames);
        }

        public string[] GetRareAssetNameList()
        {
            return SplitConfigList(RareAssetNames);
        }

        /// <summary>
        /// Merges the plain, common and rare lists in that order and keeps the first spelling of
        /// each name. For example, "Gun;Knife" plus a common list "gun;Axe" gives
        /// ["Gun","Knife","Axe"].
        /// </summary>
        public string[] GetAllConfiguredAssetNameList()
        {
            List<string> output = new List<string>();
            // OrdinalIgnoreCase makes "Gun" and "GUN" count as one name.
            HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddUniqueConfigNames(output, seenNames, GetAssetNameList());
            AddUniqueConfigNames(output, seenNames, GetCommonAssetNameList());
            AddUniqueConfigNames(output, seenNames, GetRareAssetNameList());

            return output.ToArray();
        }

        /// <summary>
        /// A shorter log summary covering the name lists, rare chance and overflow fallback. It
        /// returns "none" when nothing was appended.
        /// </summary>
        public string BuildItemListSummaryForLog()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            if (!string.IsNullOrWhiteSpace(AssetNames))
            {
                AppendConfigLine(builder, "Asset Names", AssetNames);
            }

            if (!string.IsNullOrWhiteSpace(CommonAssetNames))
            {
                AppendConfigLine(builder, "Common Weapon List", CommonAssetNames);
            }

            if (!string.IsNullOrWhiteSpace(RareAssetNames))
            {
                AppendConfigLine(builder, "Rare Weapon List", RareAssetNames);
            }

            // The check tests the default, not the bound value. The line therefore appears
            // whenever the setting is in use, even when it is configured to 0 ("0%").
            if (DefaultRareChancePercent >= 0)
            {
                AppendConfigLine(builder, "Rare Weapon Chance", RareChancePercent.ToString() + "%");
            }

            // The check uses the default, but AppendConfigLine skips the line if the configured
            // fallback was cleared.
            if (!string.IsNullOrWhiteSpace(DefaultPermanentModeOverflowFallback))
            {
                AppendConfigLine(builder, "Permanent Mode Overflow Fallback", PermanentModeOverflowFallback);
            }

            return builder.Length > 0 ? builder.ToString() : "none";
        }

        /// <summary>
        /// Appends each non-blank, trimmed name not seen yet. seenNames carries across calls, so a
        /// later list cannot re-add a name from an earlier one.
        /// </summary>
        private static void AddUniqueConfigNames(List<string> output, HashSet<string> seenNames, string[] names)
        {
            if (output == null || seenNames == null || names == null)
                return;

            for (int i = 0; i < names.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(names[i]))
                    continue;

                // Trimming before the lookup makes " Gun" and "Gun" the same name, whatever array
                // is passed in.
                string trimmed = names[i].Trim();
                if (seenNames.Contains(trimmed))
                    continue;

                seenNames.Add(trimmed);
                output.Add(trimmed);
            }
        }

        /// <summary>
        /// Parses the AssetWeights entries in order. "50;x;-5;20" yields [50, 0, 20], three weights
        /// against a four-entry name list.
        /// </summary>
        public int[] GetAssetWeightList()
        {
            string[] rawValues = SplitConfigList(AssetWeights);

            List<int> weights = new List<int>();

            foreach (string rawValue in rawValues)
            {
                // Entries that int.TryParse rejects are dropped rather than kept as zero.
                if (int.TryParse(rawValue, out int weight))
                {
                    // Negative weights are kept but raised to 0.
                    weights.Add(Math.Max(0, weight));
                }
            }

            return weights.ToArray();
        }

        /// <summary>
        /// The full log summary: one indented line per setting this boon uses, gated mostly the
        /// same way as BindConfig, showing the effective clamped values.
        /// </summary>
        public string BuildConfigSummaryForLog()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            // Asset Kind is appended unconditionally. An enum's ToString is never blank, so this
            // line always appears.
            AppendConfigLine(builder, "Asset Kind", AssetKind.ToString());

            if (ExposeVfxConfig)
            {
                AppendConfigLine(builder, "Play VFX", PlayVfx.ToString());
            }

            if (!string.IsNullOrWhiteSpace(AssetNames))
            {
                AppendConfigLine(builder, "Asset Names", AssetNames);
            }

            if (!string.IsNullOrWhiteSpace(AssetWeights))
            {
                AppendConfigLine(builder, "Asset Weights", AssetWeights);
            }

            if (!string.IsNullOrWhiteSpace(CommonAssetNames))
            {
                AppendConfigLine(builder, "Common Weapon List", CommonAssetNames);
            }

            if (!string.IsNullOrWhiteSpace(RareAssetNames))
            {
                AppendConfigLine(builder, "Rare Weapon List", RareAssetNames);
            }

            if (DefaultRareChancePercent >= 0)
            {
                AppendConfigLine(builder, "Rare Weapon Chance", RareChancePercent.ToString() + "%");
            }

            // These checks use the current item names rather than the defaults, so a name cleared
            // in config drops its line.
            if (!string.IsNullOrWhiteSpace(SmallItemName))
            {
                AppendConfigLine(builder, "Small Item Name", SmallItemName);
            }

            if (!string.IsNullOrWhiteSpace(MediumItemName))
            {
                AppendConfigLine(builder, "Medium Item Name", MediumItemName);
            }

            if (!string.IsNullOrWhiteSpace(LargeItemName))
            {
                AppendConfigLine(builder, "Large Item Name", LargeItemName);
            }

            if (DefaultMediumChancePercent >= 0)
            {
                AppendConfigLine(builder, "Medium Medkit Chance", MediumChancePercent.ToString() + "%");
            }

            if (DefaultLargeChancePercent >= 0)
            {
                AppendConfigLine(builder, "Large Medkit Chance", LargeChancePercent.ToString() + "%");
            }

            if (DefaultDurationSeconds >= 0f)
            {
                // "0.##" prints at most two decimals and no trailing zeros: 3 gives "3", 2.5 gives
                // "2.5" and 1.234 gives "1.23".
                AppendConfigLine(builder, DurationConfigName, DurationSeconds.ToString("0.##"));
            }

            if (ExposeCleanupModeConfig)
            {
                AppendConfigLine(builder, "Mode", CleanupMode.ToString());
            }

            if (!string.IsNullOrWhiteSpace(DefaultPermanentModeOverflowFallback))
            {
                AppendConfigLine(builder, "Permanent Mode Overflow Fallback", PermanentModeOverflowFallback);
            }

            if (DefaultStrength >= 0f)
            {
                AppendConfigLine(builder, StrengthConfigName, Strength.ToString("0.##"));
            }

            if (ExposeAmountConfig && DefaultAmount >= 0)
            {
                AppendConfigLine(builder, AmountConfigName, Amount.ToString());
            }

            if (DefaultRadius >= 0f)
            {
                AppendConfigLine(builder, RadiusConfigName, Radius.ToString("0.##"));
            }

            if (ExposeValuableValueConfig && DefaultValuePercentOfQuota >= 0f)
            {
                AppendConfigLine(builder, "Value Percent Of Quota", ValuePercentOfQuota.ToString("0.##"));
            }

            if (ExposeValuableValueConfig && DefaultMinimumValue >= 0)
            {
                AppendConfigLine(builder, "Minimum Value", MinimumValue.ToString());
            }

            if (ExposeValuableValueConfig && DefaultMaximumValue >= 0)
            {
                AppendConfigLine(builder, "Maximum Value", MaximumValue.ToString());
            }

            // Gated by ExposeMultiplayerHandlingConfig, not by UsesPlayerTargeting. When the
            // dropdown is unbound, the value shown is DefaultMultiplayerHandling.
            if (ExposeMultiplayerHandlingConfig)
            {
                AppendConfigLine(builder, "Multiplayer Handling", MultiplayerHandling.ToString());
            }

            // Donation lines are appended without individual checks. A blank configured string is
            // skipped inside AppendConfigLine.
            if (ExposeDonationConfig)
            {
                AppendConfigLine(builder, "Method", DonationMethod.ToString());
                AppendConfigLine(builder, "Value (Static)", DonationStaticValue);
                AppendConfigLine(builder, "Value (ScalingTotal)", DonationScalingTotalValue);
                AppendConfigLine(builder, "Value (ScalingExtract)", DonationScalingExtractValue);
                AppendConfigLine(builder, "Surplus Bag Split", DonationSurplusBagSplit);
            }

            // Minimum levels are logged even at 0, because the check tests the default and "0" is
            // not blank.
            if (DefaultStrengthMinimumLevel >= 0)
            {
                AppendConfigLine(builder, "Strength Minimum Level", StrengthMinimumLevel.ToString());
            }

            if (DefaultRangeMinimumLevel >= 0)
            {
                AppendConfigLine(builder, "Range Minimum Level", RangeMinimumLevel.ToString());
            }

            if (DefaultCrouchRestMinimumLevel >= 0)
            {
                AppendConfigLine(builder, "Crouch Rest Minimum Level", CrouchRestMinimumLevel.ToString());
            }

            if (DefaultSprintSpeedMinimumLevel >= 0)
            {
                AppendConfigLine(builder, "Sprint Speed Minimum Level", SprintSpeedMinimumLevel.ToString());
            }

            if (DefaultStaminaMinimumLevel >= 0)
            {
                AppendConfigLine(builder, "Stamina Minimum Level", StaminaMinimumLevel.ToString());
            }

            if (DefaultExtraJumpsMinimumLevel >= 0)
            {
                AppendConfigLine(builder, "Extra Jumps Minimum Level", ExtraJumpsMinimumLevel.ToString());
            }

            if (DefaultTumbleWingsMinimumLevel >= 0)
            {
                AppendConfigLine(builder, "Tumble Wings Minimum Level", TumbleWingsMinimumLevel.ToString());
            }

            if (DefaultTumbleLaunchMinimumLevel >= 0)
            {
                AppendConfigLine(builder, "Tumble Launch Minimum Level", TumbleLaunchMinimumLevel.ToString());
            }

            // Returns the accumulated lines, each already prefixed with a newline.
            return builder.Length > 0 ? builder.ToString() : "none";
        }

        /// <summary>
        /// Splits on ';', trims each piece and drops empty or whitespace-only pieces. " a ;; b ; "
        /// gives ["a","b"], and null or whitespace input gives an empty array.
        /// </summary>
        private static string[] SplitConfigList(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Array.Empty<string>();

            // RemoveEmptyEntries removes only zero-length pieces, so the whitespace check below is
            // still needed for pieces like " ".
            string[] rawValues = value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            List<string> trimmedValues = new List<string>();

            foreach (string rawValue in rawValues)
            {
                string trimmed = rawValue.Trim();
                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    trimmedValues.Add(trimmed);
                }
            }

            return trimmedValues.ToArray();
        }

        /// <summary>
        /// Appends "\n    key: value", so a non-empty summary starts with a newline and each entry
        /// is indented four spaces. A blank key or value adds nothing, which is why callers can
        /// pass values without checking them first.
        /// </summary>
        private static void AppendConfigLine(System.Text.StringBuilder builder, string key, string value)
        {
            if (builder == null || string.IsNullOrWhiteSpace(key))
                return;

            if (string.IsNullOrWhiteSpace(value))
                return;

            builder.Append("\n    ");
            builder.Append(key);
            builder.Append(": ");
            builder.Append(value);
        }
    }
}
