/*
 * Describes one chat-triggerable event as a set of default settings plus optional BepInEx config
 * entries, and exposes effective values that prefer a bound entry and fall back to the matching
 * Default property. BindConfig decides which entries to create by asking private predicates that
 * inspect the Expose flags, SpawnKind, the Command string and whether certain defaults are above
 * zero. Until BindConfig runs, or for any setting it skipped, the effective getters return the
 * clamped defaults. All entries for one event share a section named "Event - " plus ConfigName, or
 * Name when ConfigName is blank.
 */
using System;
using BepInEx.Configuration;

namespace RepoTwitchIntegration;

public class EventDefinition
{
    /// <summary>
    /// Also serves as the config section suffix when ConfigName is blank.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Matched against fixed command strings by the predicates below; most matches ignore case, but
    /// UsesRadius and UsesLevitationSettings compare with ==, which is case-sensitive.
    /// </summary>
    public string Command { get; set; } = "";
    public string ConfigName { get; set; } = "";
    public string EnabledConfigDescription { get; set; } = "";

    /// <summary>
    /// Steers binding: the ring and grid kinds get spawn attempts and radius, ItemRing alone adds
    /// Equippable, and PlayerEffect turns the Protected AllPlayers default off.
    /// </summary>
    public EventSpawnKind SpawnKind { get; set; } = EventSpawnKind.None;
    public string AssetName { get; set; } = "";

    /// <summary>
    /// Each Default value is used twice: as the default handed to the config binder, and as the
    /// fallback when the entry was never bound.
    /// </summary>
    public bool DefaultEnabled { get; set; } = true;
    public int DefaultSpawnAttempts { get; set; } = 1;
    public bool ExposeSpawnAttempts { get; set; } = false;
    public string SpawnAttemptsConfigName { get; set; } = "Number of Spawns";
    public string SpawnAttemptsConfigDescription { get; set; } = "How many spawns should this trigger attempt to make.";
    public float DefaultRadius { get; set; } = 3f;
    public bool ExposeRadius { get; set; } = false;
    public float DefaultDuration { get; set; } = 15f;
    public bool ExposeDuration { get; set; } = true;
    public bool DefaultGrabbable { get; set; } = true;
    public bool ExposeGrabbable { get; set; } = false;
    public bool DefaultEquippable { get; set; } = true;
    public bool ExposeEquippable { get; set; } = false;
    public MultiplayerHandlingOption DefaultMultiplayerHandling { get; set; } = MultiplayerHandlingOption.Default;
    public bool ExposeMultiplayerHandling { get; set; } = false;
    public bool DefaultProtectedAllPlayersHandling { get; set; } = true;
    /// <summary>
    /// These four defaults also act as switches: only a value above zero makes BindConfig create
    /// the matching entry, so at the default of 0 the entry stays null.
    /// </summary>
    public float DefaultSpacing { get; set; } = 0f;
    public float DefaultInitialForce { get; set; } = 0f;
    public float DefaultMinVelocity { get; set; } = 0f;
    public float DefaultSpeedUpgradeLevel { get; set; } = 0f;
    public bool DefaultLevitation { get; set; } = true;
    public float DefaultLevitationDuration { get; set; } = 0f;
    public float DefaultLevitationForce { get; set; } = 0f;
    public bool DefaultLevitationTumblePlayer { get; set; } = true;

    /// <summary>
    /// Each stays null until BindConfig binds it; a null entry makes the matching getter use its
    /// Default property instead.
    /// </summary>
    private ConfigEntry<bool>? enabledConfig;
    private ConfigEntry<int>? spawnAttemptsConfig;
    private ConfigEntry<float>? radiusConfig;
    private ConfigEntry<float>? durationConfig;
    private ConfigEntry<bool>? grabbableConfig;
    private ConfigEntry<bool>? equippableConfig;
    private RtiDropdownEnumConfig<MultiplayerHandlingOption>? multiplayerHandlingConfig;
    private ConfigEntry<bool>? protectedAllPlayersHandlingConfig;
    private ConfigEntry<float>? spacingConfig;
    private ConfigEntry<float>? initialForceConfig;
    private ConfigEntry<float>? minVelocityConfig;
    private ConfigEntry<float>? speedUpgradeLevelConfig;
    private ConfigEntry<bool>? levitationConfig;
    private ConfigEntry<float>? levitationDurationConfig;
    private ConfigEntry<float>? levitationForceConfig;
    private ConfigEntry<bool>? levitationTumblePlayerConfig;

    public bool Enabled => enabledConfig?.Value ?? DefaultEnabled;
    /// <summary>
    /// Never below 1; a configured 0 or -3 both give one attempt.
    /// </summary>
    public int SpawnAttempts => Math.Max(1, spawnAttemptsConfig?.Value ?? DefaultSpawnAttempts);
    /// <summary>
    /// Negative config values are clamped to 0 here and in the other float getters below that use
    /// Math.Max(0f, ...).
    /// </summary>
    public float Radius => Math.Max(0f, radiusConfig?.Value ?? DefaultRadius);
    public float Duration => Math.Max(0f, durationConfig?.Value ?? DefaultDuration);
    public bool Grabbable => grabbableConfig?.Value ?? DefaultGrabbable;
    public bool Equippable => equippableConfig?.Value ?? DefaultEquippable;
    public MultiplayerHandlingOption MultiplayerHandling => multiplayerHandlingConfig?.Value ?? DefaultMultiplayerHandling;
    /// <summary>
    /// With no entry it falls back to the computed default, not the raw
    /// DefaultProtectedAllPlayersHandling property.
    /// </summary>
    public bool ProtectedAllPlayersHandling => protectedAllPlayersHandlingConfig?.Value ?? GetDefaultProtectedAllPlayersHandling();
    public float Spacing
    {
        get
        {
            float value = spacingConfig?.Value ?? DefaultSpacing;
            // A zero or negative value means "use 2.5"; since the entry is only bound when
            // DefaultSpacing is above zero, an event left at DefaultSpacing 0 always reports 2.5.
            if (value <= 0f) return 2.5f;
            // Positive values are floored at 0.25: 0.1 gives 0.25, 1 gives 1.
            return Math.Max(0.25f, value);
        }
    }

    public float InitialForce => Math.Max(0f, initialForceConfig?.Value ?? DefaultInitialForce);
    public float MinVelocity => Math.Max(0f, minVelocityConfig?.Value ?? DefaultMinVelocity);
    /// <summary>
    /// Floored at 1, so an event whose entry is unbound (default 0) reports level 1.
    /// </summary>
    public float SpeedUpgradeLevel => Math.Max(1f, speedUpgradeLevelConfig?.Value ?? DefaultSpeedUpgradeLevel);
    public bool Levitation => levitationConfig?.Value ?? DefaultLevitation;
    public float LevitationDuration => Math.Max(0f, levitationDurationConfig?.Value ?? DefaultLevitationDuration);
    public float LevitationForce => Math.Max(0f, levitationForceConfig?.Value ?? DefaultLevitationForce);
    public bool LevitationTumblePlayer => levitationTumblePlayerConfig?.Value ?? DefaultLevitationTumblePlayer;

    /// <summary>
    /// Appends the trimmed event description to the shared text only when one is set, separated by
    /// a blank line.
    /// </summary>
    private string GetEnabledConfigDescription()
    {
        if (string.IsNullOrWhiteSpace(EnabledConfigDescription))
            return "If enabled, this event can be triggered directly and can be selected by random event triggers.";

        return "If enabled, this event can be triggered directly and can be selected by random event triggers.\n\nEvent description: " + EnabledConfigDescription.Trim();
    }

    public void BindConfig(ConfigFile config)
    {
        // For example Name "Gnome Storm" with a blank ConfigName yields the section "Event - Gnome
        // Storm".
        string configName = string.IsNullOrWhiteSpace(ConfigName) ? Name : ConfigName;
        string groupName = "Event - " + configName;

        enabledConfig = ConfigFileOrderManager.Bind(
            config,
            groupName,
            "Enabled",
            DefaultEnabled,
            GetEnabledConfigDescription());

        // Every event except eventmimic gets a multiplayer dropdown; the trailing arguments of
        // each Bind list the options the dropdown offers.
        if (UsesMultiplayerHandling())
        {
            // eventgnomestorm is offered only TargetPlayer and RandomPlayer; all other events get
            // all four options.
            if (UsesSingleDirectorMultiplayerHandling())
            {
                multiplayerHandlingConfig = RtiDropdownEnumConfig<MultiplayerHandlingOption>.Bind(
                    config,
                    groupName,
                    "Multiplayer Handling",
                    DefaultMultiplayerHandling,
                    "TargetPlayer = use the player who received the trigger. RandomPlayer = use a random valid player. This event uses one shared native enemy director, so Default and AllPlayers are not supported.",
                    MultiplayerHandlingOption.TargetPlayer,
                    MultiplayerHandlingOption.RandomPlayer);
            }
            else
            {
                multiplayerHandlingConfig = RtiDropdownEnumConfig<MultiplayerHandlingOption>.Bind(
                    config,
                    groupName,
                    "Multiplayer Handling",
                    DefaultMultiplayerHandling,
                    "Default = use the global Default Event Spawn Handling. TargetPlayer = use the player who received the trigger. RandomPlayer = use a random valid player. AllPlayers = apply to all valid players where supported.",
                    MultiplayerHandlingOption.Default,
                    MultiplayerHandlingOption.TargetPlayer,
                    MultiplayerHandlingOption.RandomPlayer,
                    MultiplayerHandlingOption.AllPlayers);
            }

            // The Protected AllPlayers toggle is skipped for eventtether and eventgnomestorm; its
            // default comes from GetDefaultProtectedAllPlayersHandling, not the raw property.
            if (UsesProtectedAllPlayersHandling())
            {
                protectedAllPlayersHandlingConfig = ConfigFileOrderManager.Bind(
                    config,
                    groupName,
                    "Protected AllPlayers Handling",
                    GetDefaultProtectedAllPlayersHandling(),
                    "If enabled, AllPlayers uses the global Protected AllPlayers Distance and skips nearby players. If disabled, AllPlayers applies to every valid player.");
            }
        }

        if (UsesSpawnAttempts())
        {
            // A blank custom key or description falls back to the stock "Number of Spawns" text.
            spawnAttemptsConfig = ConfigFileOrderManager.Bind(
                config,
                groupName,
                string.IsNullOrWhiteSpace(SpawnAttemptsConfigName) ? "Number of Spawns" : SpawnAttemptsConfigName,
                DefaultSpawnAttempts,
                string.IsNullOrWhiteSpace(SpawnAttemptsConfigDescription)
                    ? "How many spawns should this trigger attempt to make."
                    : SpawnAttemptsConfigDescription);
        }

        if (UsesRadius())
        {
            // eventfan renames the key to "Inner Ring Radius" and binds its extra options into the
            // same section; moshpit and chronoshifters get their own descriptions, everything else
            // the generic one.
            bool isAirConditioningEvent = string.Equals(Command, "eventfan", StringComparison.OrdinalIgnoreCase);
            radiusConfig = ConfigFileOrderManager.Bind(
                config,
                groupName,
                isAirConditioningEvent ? "Inner Ring Radius" : "Radius",
                DefaultRadius,
                isAirConditioningEvent
                    ? "Radius around each selected target player used to place the inner ring of fans."
                    : string.Equals(Command, "eventmoshpit", StringComparison.OrdinalIgnoreCase)
                    ? "Radius around the spawned boombox where players are affected by Moshpit. This does not control where the boombox spawns."
                    : string.Equals(Command, "eventchronoshifters", StringComparison.OrdinalIgnoreCase)
                    ? "Radius around each target player's current position used when attempting to place Chronoshifter spheres."
                    : "Radius around the player used when placing spawned event objects.");
            if (isAirConditioningEvent)
            {
                RtiAirConditioningEventOptions.BindConfigs(config, groupName);
            }
        }

        // Requires both ExposeDuration and an eligible spawn kind.
        if (UsesDuration())
        {
            durationConfig = ConfigFileOrderManager.Bind(
                config,
                groupName,
                "Duration",
                DefaultDuration,
                "How long the event should last.");
        }

        // Grabbable and Equippable are never bound for the four hard-coded commands, whatever the
        // Expose flags say.
        if (UsesGrabbable())
        {
            grabbableConfig = ConfigFileOrderManager.Bind(
                config,
                groupName,
                "Grabbable",
                DefaultGrabbable,
                "Whether spawned objects should be grabbable.");
        }

        if (UsesEquippable())
        {
            equippableConfig = ConfigFileOrderManager.Bind(
                config,
                groupName,
                "Equippable",
                DefaultEquippable,
                "Whether spawned items should be equippable.");
        }

        if (UsesSpacing())
        {
            spacingConfig = ConfigFileOrderManager.Bind(
                config,
                groupName,
                "Spacing",
                DefaultSpacing,
                "Spacing between spawned grid items.");
        }

        if (UsesInitialForce())
        {
            initialForceConfig = ConfigFileOrderManager.Bind(
                config,
                groupName,
                "Initial Force",
                DefaultInitialForce,
                "Initial launch force applied when this event activates.");
        }

        if (UsesMinVelocity())
        {
            minVelocityConfig = ConfigFileOrderManager.Bind(
                config,
                groupName,
                "Minimum Velocity",
                DefaultMinVelocity,
                "Minimum velocity maintained while this event is active.");
        }

        if (UsesSpeedUpgradeLevel())
        {
            speedUpgradeLevelConfig = ConfigFileOrderManager.Bind(
                config,
                groupName,
                "Speed Upgrade Level",
                DefaultSpeedUpgradeLevel,
                "Player speed upgrade level used by this event.");
        }

        // All four levitation entries are bound together and only for eventzerogravity.
        if (UsesLevitationSettings())
        {
            levitationConfig = ConfigFileOrderManager.Bind(
                config,
                groupName,
                "Levitation",
                DefaultLevitation,
                "If enabled, the Zero Gravity Orb applies RTI levitation behaviour.");

            levitationDurationConfig = ConfigFileOrderManager.Bind(
                config,
                groupName,
                "Levitation Duration",
                DefaultLevitationDuration,
                "How long the Zero Gravity Orb levitation behaviour remains active.");

            levitationForceConfig = ConfigFileOrderManager.Bind(
                config,
                groupName,
                "Levitation Force",
                DefaultLevitationForce,
                "Force applied to physics objects caught by the Zero Gravity Orb.");

            levitationTumblePlayerConfig = ConfigFileOrderManager.Bind(
                config,
                groupName,
                "Levitation Tumble Player",
                DefaultLevitationTumblePlayer,
                "If enabled, players caught by the Zero Gravity Orb are tumbled.");
        }
    }

    /// <summary>
    /// Bound when exposed explicitly or when the kind is ValuableRing, ItemRing or GridItem.
    /// </summary>
    private bool UsesSpawnAttempts()
    {
        return ExposeSpawnAttempts
            || SpawnKind == EventSpawnKind.ValuableRing
            || SpawnKind == EventSpawnKind.ItemRing
            || SpawnKind == EventSpawnKind.GridItem;
    }

    /// <summary>
    /// Besides the Expose flag and the ring and grid kinds, eventzerogravity and
    /// eventchronoshifters always get a radius; these two command checks are case-sensitive.
    /// </summary>
    private bool UsesRadius()
    {
        return ExposeRadius
            || SpawnKind == EventSpawnKind.ValuableRing
            || SpawnKind == EventSpawnKind.ItemRing
            || SpawnKind == EventSpawnKind.GridItem
            || Command == "eventzerogravity"
            || Command == "eventchronoshifters";
    }

    /// <summary>
    /// The hard-coded exclusion is checked first, so it overrides ExposeGrabbable.
    /// </summary>
    private bool UsesGrabbable()
    {
        if (UsesHardCodedNoGrabNoEquip())
            return false;

        return ExposeGrabbable
            || SpawnKind == EventSpawnKind.ValuableRing
            || SpawnKind == EventSpawnKind.ItemRing;
    }

    /// <summary>
    /// Only ItemRing, or an explicit ExposeEquippable, qualifies once the exclusion passes.
    /// </summary>
    private bool UsesEquippable()
    {
        if (UsesHardCodedNoGrabNoEquip())
            return false;

        return ExposeEquippable
            || SpawnKind == EventSpawnKind.ItemRing;
    }

    /// <summary>
    /// Shared exclusion list for both Grabbable and Equippable.
    /// </summary>
    private bool UsesHardCodedNoGrabNoEquip()
    {
        return string.Equals(Command, "eventrubberduck", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Command, "eventhypnosis", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Command, "eventgrenadepoop", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Command, "eventgrenade", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true for every command except eventmimic.
    /// </summary>
    private bool UsesMultiplayerHandling()
    {
        if (string.Equals(Command, "eventmimic", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    private bool UsesSingleDirectorMultiplayerHandling()
    {
        return string.Equals(Command, "eventgnomestorm", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// False for eventtether and for any single-director event; true otherwise.
    /// </summary>
    private bool UsesProtectedAllPlayersHandling()
    {
        if (string.Equals(Command, "eventtether", StringComparison.OrdinalIgnoreCase)
            || UsesSingleDirectorMultiplayerHandling())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// PlayerEffect events and eventteleport always default to false; for example a PlayerEffect
    /// event with DefaultProtectedAllPlayersHandling true still gets false.
    /// </summary>
    private bool GetDefaultProtectedAllPlayersHandling()
    {
        if (SpawnKind == EventSpawnKind.PlayerEffect)
            return false;

        if (string.Equals(Command, "eventteleport", StringComparison.OrdinalIgnoreCase))
            return false;

        return DefaultProtectedAllPlayersHandling;
    }

    /// <summary>
    /// For example ExposeDuration true with SpawnKind None binds nothing, so Duration returns
    /// DefaultDuration (15 unless changed).
    /// </summary>
    private bool UsesDuration()
    {
        if (!ExposeDuration)
            return false;

        return SpawnKind == EventSpawnKind.ValuableRing
            || SpawnKind == EventSpawnKind.ItemRing
            || SpawnKind == EventSpawnKind.GridItem
            || SpawnKind == EventSpawnKind.PlayerEffect
            || SpawnKind == EventSpawnKind.Special;
    }

    /// <summary>
    /// Spacing, initial force, minimum velocity and speed level are bound only when their default
    /// is above zero.
    /// </summary>
    private bool UsesSpacing()
    {
        return DefaultSpacing > 0f;
    }

    private bool UsesInitialForce()
    {
        return DefaultInitialForce > 0f;
    }

    private bool UsesMinVelocity()
    {
        return DefaultMinVelocity > 0f;
    }

    private bool UsesSpeedUpgradeLevel()
    {
        return DefaultSpeedUpgradeLevel > 0f;
    }

    /// <summary>
    /// Case-sensitive match, unlike most command checks here.
    /// </summary>
    private bool UsesLevitationSettings()
    {
        return Command == "eventzerogravity";
    }
}
