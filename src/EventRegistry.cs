/*
 * Holds the static catalogue of command-triggered events and the calls that bind their settings
 * and choose among them. Each EventDefinition in Events carries a display name, a command string
 * and default values. BindConfigs hands every non-null entry the BepInEx ConfigFile in sort-name
 * order. The selection calls don't check Enabled flags themselves; they read snapshot managers.
 * GetRandomEvent and IsEventSelectable use RtiEventSelectionSnapshotManager, and GetEventByCommand
 * uses RtiTriggerSelectionSnapshotManager's EnabledEvents. HasAnyEnabledEvent goes through the
 * trigger manager, which itself reads the event-selection snapshot.
 */
using BepInEx.Configuration;
using System;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// The Events array reference is readonly and built once at type initialization. Its entries
    /// are shared by every caller, including RtiTriggerSelectionSnapshotManager.TickMainThread,
    /// which scans them on each rebuild.
    /// </summary>
    public static class EventRegistry
    {
        /// <summary>
        /// Array order is the order TickMainThread scans, so it fixes the order of event commands
        /// in that manager's EnabledEvents and in its change signature. It also decides which entry
        /// a command lookup finds first. Fields left out of an initializer keep whatever
        /// EventDefinition gives them by default. The 26 commands here are distinct. Lookup returns
        /// the first case-insensitive match, so a later entry reusing a command would never be
        /// found by command.
        /// </summary>
        public static readonly EventDefinition[] Events = new EventDefinition[]
        {
            #region AAA
            new EventDefinition
            {
                // Entries differ in which defaults they set. Each ValuableRing, ItemRing and
                // GridItem entry gives an AssetName, a spawn count and a radius. This PlayerEffect
                // entry has no asset and sets just a duration and a speed upgrade level. Only
                // Chronoshifters and Magical Mishap set ConfigName, and both equal their Name, so
                // the binding order in BindConfigs follows Name.
                Name = "Accelerate",
                Command = "eventspeed",
                EnabledConfigDescription = "Applies a cursed temporary speed boost to the selected target player which will tumble them if they hit a wall at high speed.",
                SpawnKind = EventSpawnKind.PlayerEffect,
                DefaultDuration = 10f,
                DefaultSpeedUpgradeLevel = 20f,
                DefaultProtectedAllPlayersHandling = false
            },
            new EventDefinition
            {
                Name = "Air Conditioning",
                Command = "eventfan",
                EnabledConfigDescription = "Spawns configurable inner and outer rings of active floating fans around the selected target player.",
                SpawnKind = EventSpawnKind.ValuableRing,
                AssetName = "Valuable Arctic Fan",
                DefaultSpawnAttempts = 4,
                SpawnAttemptsConfigName = "Inner Ring Fan Count",
                SpawnAttemptsConfigDescription = "Number of fans spawned in the inner ring around each selected target player.",
                DefaultRadius = 3f,
                DefaultDuration = 30f,
                DefaultGrabbable = true,
                DefaultProtectedAllPlayersHandling = true
            },
            new EventDefinition
            {
                Name = "Big Mistake",
                Command = "eventclown",
                EnabledConfigDescription = "Spawns the clown valuable near the selected target player.",
                SpawnKind = EventSpawnKind.ValuableRing,
                AssetName = "Valuable Manor Clown",
                DefaultSpawnAttempts = 3,
                DefaultRadius = 3.5f,
                DefaultDuration = 60f,
                ExposeDuration = false,
                DefaultGrabbable = true,
                DefaultProtectedAllPlayersHandling = true
            },
            #endregion
            #region BCD
            new EventDefinition
            {
                Name = "Celebrate",
                Command = "eventcelebrate",
                EnabledConfigDescription = "Spawns a burst of bottles around the selected target player which tumble players on contact.",
                SpawnKind = EventSpawnKind.ValuableRing,
                AssetName = "Valuable Manor Bottle",
                DefaultSpawnAttempts = 13,
                DefaultRadius = 3f,
                DefaultDuration = 15f,
                DefaultGrabbable = true,
                DefaultProtectedAllPlayersHandling = true
            },
            new EventDefinition
            {
                Name = "Chronoshifters",
                ConfigName = "Chronoshifters",
                Command = "eventchronoshifters",
                EnabledConfigDescription = "Creates time-distortion zones around selected players.",
                SpawnKind = EventSpawnKind.Special,
                DefaultDuration = 60f,
                ExposeDuration = true,
                ExposeRadius = false,
                ExposeMultiplayerHandling = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.Default,
                DefaultProtectedAllPlayersHandling = false
            },
            new EventDefinition
            {
                Name = "Discombobulate",
                Command = "eventdiscombobulate",
                EnabledConfigDescription = "Applies confusing camera, voice, pupil, and movement effects to selected players.",
                SpawnKind = EventSpawnKind.PlayerEffect,
                DefaultDuration = 30f,
                ExposeDuration = true,
                ExposeMultiplayerHandling = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.Default,
                DefaultProtectedAllPlayersHandling = false
            },
            new EventDefinition
            {
                Name = "Explosive",
                Command = "eventgrenade",
                EnabledConfigDescription = "Spawns active duct tape grenades around the selected target player.",
                SpawnKind = EventSpawnKind.ItemRing,
                AssetName = "Duct Taped Grenade",
                DefaultSpawnAttempts = 3,
                DefaultRadius = 3f,
                DefaultDuration = 60f,
                ExposeDuration = false,
                DefaultGrabbable = false,
                DefaultEquippable = false,
                DefaultProtectedAllPlayersHandling = true
            },
            new EventDefinition
            {
                Name = "Explosive Crate",
                Command = "eventcrate",
                EnabledConfigDescription = "Spawns active animal crates around the selected target player which explode when the duration ends.",
                SpawnKind = EventSpawnKind.ValuableRing,
                AssetName = "Valuable Manor Animal Crate",
                DefaultSpawnAttempts = 1,
                DefaultRadius = 3f,
                DefaultDuration = 6f,
                DefaultGrabbable = true,
                DefaultProtectedAllPlayersHandling = true
            },
            #endregion
            #region FG
            new EventDefinition
            {
                Name = "Frog Party",
                Command = "eventfrog",
                EnabledConfigDescription = "Spawns active frog valuables around the selected target player which will tumble the player on contact.",
                SpawnKind = EventSpawnKind.ValuableRing,
                AssetName = "Valuable Manor Frog",
                DefaultSpawnAttempts = 8,
                DefaultRadius = 3f,
                DefaultDuration = 15f,
                DefaultGrabbable = true,
                DefaultProtectedAllPlayersHandling = true
            },
            new EventDefinition
            {
                Name = "Gnomestorm",
                Command = "eventgnomestorm",
                EnabledConfigDescription = "Spawns groups of gnomes which focus on attacking the targeted player until killed. (These do not respawn.)",
                SpawnKind = EventSpawnKind.Special,
                AssetName = "Gnome",
                DefaultSpawnAttempts = 3,
                ExposeSpawnAttempts = true,
                SpawnAttemptsConfigName = "Number of Gnome Groups",
                SpawnAttemptsConfigDescription = "Number of Gnome groups to spawn for each selected target player.",
                DefaultDuration = 8f,
                ExposeDuration = true,
                ExposeMultiplayerHandling = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.RandomPlayer,
                DefaultProtectedAllPlayersHandling = true
            },
            new EventDefinition
            {
                Name = "Grenade-arrhea",
                Command = "eventgrenadepoop",
                EnabledConfigDescription = "Drops active grenades at the feet of the selected target player every 2 seconds.",
                SpawnKind = EventSpawnKind.Special,
                AssetName = "Grenade",
                ExposeDuration = false,
                ExposeSpawnAttempts = true,
                SpawnAttemptsConfigName = "Number of Grenades",
                SpawnAttemptsConfigDescription = "Number of active grenades to spawn at the target player, one every two seconds.",
                DefaultSpawnAttempts = 5,
                DefaultGrabbable = false,
                DefaultEquippable = false,
                ExposeMultiplayerHandling = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.Default,
                DefaultProtectedAllPlayersHandling = false
            },
            #endregion
            #region HI
            new EventDefinition
            {
                Name = "Hungry Books",
                Command = "eventbook",
                EnabledConfigDescription = "Spawns chomp books around the selected target player.",
                SpawnKind = EventSpawnKind.ValuableRing,
                AssetName = "Valuable Wizard Chomp Book",
                DefaultSpawnAttempts = 1,
                DefaultRadius = 6f,
                DefaultDuration = 7f,
                DefaultGrabbable = true,
                DefaultProtectedAllPlayersHandling = false
            },
            new EventDefinition
            {
                Name = "Hunted",
                Command = "eventhunted",
                EnabledConfigDescription = "Summons a a 'super-loom' which is faster and near-impossible to kill focuses on a selected player for the duration of the event",
                SpawnKind = EventSpawnKind.Special,
                AssetName = "Loom",
                DefaultSpawnAttempts = 1,
                ExposeSpawnAttempts = false,
                DefaultDuration = 90f,
                ExposeDuration = true,
                ExposeMultiplayerHandling = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.RandomPlayer,
                DefaultProtectedAllPlayersHandling = false
            },
            new EventDefinition
            {
                Name = "Hypnosis",
                Command = "eventhypnosis",
                EnabledConfigDescription = "Spawns a gumball machine that forces all nearby players to look at it if they are in line-of-sight. If Event - Hypnosis Banana Mode is enabled, RTI replaces the native visual with the HypnoBanana visual.",
                SpawnKind = EventSpawnKind.Special,
                AssetName = "Valuable Museum Gumball",
                DefaultDuration = 20f,
                DefaultGrabbable = false,
                DefaultEquippable = false,
                ExposeMultiplayerHandling = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.Default,
                DefaultProtectedAllPlayersHandling = true
            },
            new EventDefinition
            {
                Name = "Magical Mishap",
                ConfigName = "Magical Mishap",
                Command = "eventstaff",
                EnabledConfigDescription = "Spawns an active floating Dumgolf's staff near the selected target player.",
                SpawnKind = EventSpawnKind.ValuableRing,
                AssetName = "Valuable Wizard Dumgolfs Staff",
                DefaultSpawnAttempts = 1,
                DefaultRadius = 2f,
                DefaultDuration = 15f,
                DefaultGrabbable = true,
                DefaultProtectedAllPlayersHandling = true
            },
            new EventDefinition
            {
                Name = "Mimic",
                Command = "eventmimic",
                EnabledConfigDescription = "Turns a donation-style spawned valuable into a dangerous mimic bag event which explodes when held for too long or placed in the extraction.",
                SpawnKind = EventSpawnKind.Special,
                ExposeDuration = false,
                ExposeSpawnAttempts = false,
                ExposeRadius = false,
                ExposeMultiplayerHandling = false,
                DefaultProtectedAllPlayersHandling = true
            },
            new EventDefinition
            {
                Name = "Minefield",
                Command = "eventminefield",
                EnabledConfigDescription = "Places a minefield around the selected target player.",
                SpawnKind = EventSpawnKind.GridItem,
                AssetName = "Explosive Mine",
                DefaultSpawnAttempts = 10,
                DefaultRadius = 10f,
                DefaultDuration = 60f,
                DefaultSpacing = 2.7f,
                DefaultProtectedAllPlayersHandling = true
            },
            new EventDefinition
            {
                Name = "Moshpit",
                Command = "eventmoshpit",
                EnabledConfigDescription = "Spawns a boombox that forces nearby players to mosh for the event duration.",
                SpawnKind = EventSpawnKind.Special,
                AssetName = "Valuable Museum Boombox",
                DefaultDuration = 60f,
                ExposeDuration = true,
                DefaultRadius = 18f,
                ExposeRadius = true,
                DefaultGrabbable = false,
                DefaultEquippable = true,
                ExposeMultiplayerHandling = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.RandomPlayer,
                DefaultProtectedAllPlayersHandling = true
            },
            #endregion
            #region PQR
            new EventDefinition
            {
                Name = "Propane Accessories",
                Command = "eventpropane",
                EnabledConfigDescription = "Spawns active propane tanks around the selected target player.",
                SpawnKind = EventSpawnKind.ValuableRing,
                AssetName = "Valuable Arctic Propane Tank",
                DefaultSpawnAttempts = 5,
                DefaultRadius = 3f,
                DefaultDuration = 15f,
                DefaultGrabbable = true,
                DefaultProtectedAllPlayersHandling = true
            },
            new EventDefinition
            {
                Name = "Pyromania",
                Command = "eventpyromania",
                EnabledConfigDescription = "Spawns floating active flamethrowers around the selected target player.",
                SpawnKind = EventSpawnKind.ValuableRing,
                AssetName = "Valuable Arctic Flamethrower",
                DefaultSpawnAttempts = 3,
                DefaultRadius = 3f,
                DefaultDuration = 15f,
                DefaultGrabbable = true,
                DefaultProtectedAllPlayersHandling = true
            },
            new EventDefinition
            {
                Name = "Quack!",
                Command = "eventrubberduck",
                EnabledConfigDescription = "Launches rubber ducks around the selected target player.",
                SpawnKind = EventSpawnKind.ItemRing,
                AssetName = "Rubber Duck",
                DefaultSpawnAttempts = 5,
                DefaultRadius = 3f,
                DefaultDuration = 30f,
                DefaultGrabbable = false,
                DefaultEquippable = false,
                DefaultInitialForce = 35f,
                DefaultMinVelocity = 10f,
                DefaultProtectedAllPlayersHandling = true
            },
            #endregion
            #region S
            new EventDefinition
            {
                Name = "Spider Jar",
                Command = "eventspiderjar",
                EnabledConfigDescription = "Spawns a spider potion event near the selected target player.",
                SpawnKind = EventSpawnKind.Special,
                AssetName = "Valuable Wizard Spider Potion",
                DefaultSpawnAttempts = 1,
                DefaultRadius = 3.25f,
                ExposeDuration = false,
                ExposeSpawnAttempts = false,
                ExposeRadius = false,
                ExposeMultiplayerHandling = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.Default,
                DefaultProtectedAllPlayersHandling = true
            },
            #endregion
            #region TUVWXYZ
            new EventDefinition
            {
                Name = "Teleport",
                Command = "eventteleport",
                EnabledConfigDescription = "Teleports selected players to a nearby destination.",
                SpawnKind = EventSpawnKind.Special,
                DefaultDuration = 1f,
                ExposeDuration = false,
                ExposeMultiplayerHandling = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.Default,
                DefaultProtectedAllPlayersHandling = false
            },
            new EventDefinition
            {
                Name = "Tether",
                Command = "eventtether",
                EnabledConfigDescription = "Links players together and punishes them when they move too far apart by launching them toward each other.",
                SpawnKind = EventSpawnKind.Special,
                DefaultDuration = 90f,
                ExposeDuration = true,
                ExposeMultiplayerHandling = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.Default,
                DefaultProtectedAllPlayersHandling = false
            },
            new EventDefinition
            {
                Name = "Vortex",
                Command = "eventvortex",
                EnabledConfigDescription = "Creates a vortex effect that pulls and affects nearby players.",
                SpawnKind = EventSpawnKind.Special,
                DefaultDuration = 8f,
                DefaultRadius = 8f,
                ExposeDuration = true,
                ExposeRadius = true,
                ExposeMultiplayerHandling = true,
                DefaultMultiplayerHandling = MultiplayerHandlingOption.Default,
                DefaultProtectedAllPlayersHandling = true
            },
            new EventDefinition
            {
                Name = "Zero-G",
                Command = "eventzerogravity",
                EnabledConfigDescription = "Spawns a zero-gravity orb that levitates objects and players caught in its radius.",
                SpawnKind = EventSpawnKind.Special,
                AssetName = "Zero Gravity Orb",
                DefaultRadius = 10f,
                DefaultDuration = 30f,
                DefaultLevitation = true,
                DefaultLevitationDuration = 4f,
                DefaultLevitationForce = 10f,
                DefaultLevitationTumblePlayer = true,
                DefaultGrabbable = false,
                DefaultEquippable = false,
                DefaultProtectedAllPlayersHandling = true
            }
            #endregion
        };

        /// <summary>
        /// Binds settings in alphabetical order of config name, independent of how Events is laid
        /// out. Only the binding order is sorted; Events itself is left in its declared order.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            // Clone makes a shallow copy: the new array holds the same EventDefinition objects.
            // Sorting reorders only the copy, and Events keeps the order that TickMainThread uses
            // for its signature and lookups.
            EventDefinition[] sortedEvents = (EventDefinition[])Events.Clone();
            // Compares sort names ordinally, ignoring case. For example, "Hungry Books" precedes
            // "Hunted" because at the fourth character 'g' sorts before 't'. "Explosive" precedes
            // "Explosive Crate" because it is a prefix of it. Array.Sort is not stable, so two
            // entries with equal sort names may bind in either order.
            Array.Sort(
                sortedEvents,
                (left, right) => string.Compare(
                    GetEventConfigSortName(left),
                    GetEventConfigSortName(right),
                    StringComparison.OrdinalIgnoreCase));

            // Each entry is visited once in sorted order, so its settings are created in that
            // order within the ConfigFile.
            foreach (EventDefinition eventDefinition in sortedEvents)
            {
                // A null entry gets an empty sort name, so it sorts first, and it is skipped here.
                // A gap in Events never reaches BindConfig.
                if (eventDefinition == null)
                {
                    continue;
                }

                // Each definition binds its own settings against the one shared ConfigFile passed
                // in.
                eventDefinition.BindConfig(config);
            }
        }

        /// <summary>
        /// Returns the key that orders binding. It uses ConfigName when that has non-whitespace
        /// text, otherwise Name. It returns an empty string for a null entry or a null Name, so
        /// every entry gets a string key.
        /// </summary>
        private static string GetEventConfigSortName(EventDefinition eventDefinition)
        {
            if (eventDefinition == null)
            {
                return "";
            }

            // A ConfigName of "   " counts as unset and falls back to Name.
            if (!string.IsNullOrWhiteSpace(eventDefinition.ConfigName))
            {
                return eventDefinition.ConfigName;
            }

            return eventDefinition.Name ?? "";
        }

        /// <summary>
        /// Delegates to the trigger-selection manager, which reads
        /// RtiEventSelectionSnapshotManager's SelectableEvents and reports whether that array has
        /// any elements. It is the same array GetRandomEvent draws from, provided no new snapshot
        /// is published between the two calls.
        /// </summary>
        public static bool HasAnyEnabledEvent()
        {
            return RtiTriggerSelectionSnapshotManager.HasAnyEnabledEvent();
        }

        /// <summary>
        /// One shared System.Random for GetRandomEvent, created once so that successive picks
        /// continue a single sequence instead of reseeding on each call.
        /// </summary>
        private static readonly Random Random = new Random();
        /// <summary>
        /// Picks an event uniformly from the current event-selection snapshot. It returns null when
        /// nothing is selectable, so callers must handle null. The optional request only adds a
        /// crash breadcrumb and has no effect on which event is chosen.
        /// </summary>
        public static EventDefinition GetRandomEvent(TriggerRequest request = null)
        {
            // The snapshot is read once into a local, so the logged details and the array drawn
            // from come from the same snapshot even if another is published meanwhile.
            RtiEventSelectionSnapshot snapshot = RtiEventSelectionSnapshotManager.GetCurrentSnapshot();
            // A null SelectableEvents is treated as an empty array, which leads to the null return
            // below.
            EventDefinition[] enabled = snapshot.SelectableEvents ?? Array.Empty<EventDefinition>();
            // A breadcrumb is written only when a request is supplied, and it records the snapshot
            // details before the draw, including when the draw then finds nothing.
            if (request != null)
            {
                RtiCrashBreadcrumbs.MarkRequest(
                    "RANDOM_EVENT_SELECTION_SNAPSHOT_READ",
                    request,
                    snapshot.BuildLogDetails(),
                    includeSnapshot: true);
            }

            // Random.Next(0) returns 0, which would index past an empty array. The empty case
            // therefore returns null first.
            if (enabled.Length <= 0) return null;
            // Next(n) yields 0 through n-1. With 3 selectable events, index 0, 1 or 2 is chosen
            // with equal chance.
            return enabled[Random.Next(enabled.Length)];
        }

        /// <summary>
        /// Searches the trigger-selection snapshot's EnabledEvents, which TickMainThread fills with
        /// the entries whose Enabled was true at its last rebuild. Matching is exact apart from
        /// case: "EventFrog" finds eventfrog, but " eventfrog" finds nothing. A null or blank
        /// command returns null.
        /// </summary>
        public static EventDefinition GetEventByCommand(string command)
        {
            return RtiTriggerSelectionSnapshotManager.GetEventDefinitionByCommand(command);
        }

        /// <summary>
        /// Answers from RtiEventSelectionSnapshotManager, the same source GetRandomEvent uses,
        /// rather than from the trigger-selection snapshot that GetEventByCommand reads.
        /// </summary>
        public static bool IsEventSelectable(EventDefinition eventDefinition)
        {
            return RtiEventSelectionSnapshotManager.IsEventSelectable(eventDefinition);
        }
    }
}
