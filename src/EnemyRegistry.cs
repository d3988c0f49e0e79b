/*
 * Keeps the list of enemies that triggers can spawn: a fixed table of built-in enemies, plus
 * modded enemies found at runtime in REPOLib's enemy registries, each bound to BepInEx config
 * entries. BindConfigs binds the built-ins and runs a first discovery pass.
 * InitializeModdedEnemyDiscovery then queues later passes, which run as a main-thread coroutine
 * after a short delay, with repeated requests folded into one. Each pass gathers EnemySetup
 * objects, skips built-in names and setups already seen, infers a danger level by reflection, and
 * builds a command, config key and aliases kept apart from those already known. The modded
 * dictionaries and queue flags are shared state guarded by ModdedEnemyLock, while command lookups,
 * enabled checks and random picks go to RtiTriggerSelectionSnapshotManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Static registry, so all of its state lives for the whole process and is shared by every
    /// caller, including the discovery coroutine.
    /// </summary>
    public static class EnemyRegistry
    {
        /// <summary>
        /// Prepended to the normalized enemy name to form a modded command. This keeps modded
        /// commands in a different namespace from the built-in "enemy..." commands in most cases;
        /// BuildUniqueModdedEnemyCommand still checks for clashes.
        /// </summary>
        private const string ModdedEnemyCommandPrefix = "enemymodded";
        /// <summary>
        /// Used whenever no danger level in the range 1 to 3 can be read from the enemy's own
        /// objects, and as the out value of every failed inference step.
        /// </summary>
        private const int DefaultModdedEnemyDangerLevel = 1;

        /// <summary>
        /// Guards the three modded collections and the discovery queue fields below. Some helpers
        /// read the dictionaries without taking the lock themselves, so they must only be called
        /// while this lock is held.
        /// </summary>
        private static readonly object ModdedEnemyLock = new object();
        /// <summary>
        /// Keyed by the normalized enemy name, with a "#n" suffix when two modded enemies normalize
        /// to the same name. The keys are compared without regard to case.
        /// </summary>
        private static readonly Dictionary<string, EnemyDefinition> ModdedEnemiesByName = new Dictionary<string, EnemyDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the NormalizeKey form of each modded command. IsKnownModdedEnemyCommand reads
        /// it so that no two modded enemies end up with the same command.
        /// </summary>
        private static readonly Dictionary<string, EnemyDefinition> ModdedEnemiesByCommand = new Dictionary<string, EnemyDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds RuntimeHelpers.GetHashCode values, which are identity hashes and not the
        /// overridable GetHashCode. A setup object is recognized as already bound by reference
        /// rather than by name, even when two setups share a name.
        /// </summary>
        private static readonly HashSet<int> DiscoveredModdedEnemySetupIds = new HashSet<int>();

        /// <summary>
        /// Set by BindConfigs. Queued discovery passes prefer this config and fall back to
        /// Plugin.ModConfig only while it is still null.
        /// </summary>
        private static ConfigFile boundConfig;
        /// <summary>
        /// Makes InitializeModdedEnemyDiscovery run only once, so the bundle event handler is never
        /// subscribed twice.
        /// </summary>
        private static bool discoveryInitialized;
        /// <summary>
        /// True from the moment a pass is queued until the coroutine begins its work. While it is
        /// true, further schedule requests only update the reason.
        /// </summary>
        private static bool discoveryPassQueued;
        /// <summary>
        /// Holds the latest non-blank reason passed to ScheduleModdedEnemyDiscovery. The coroutine
        /// consumes it and resets it to empty.
        /// </summary>
        private static string pendingDiscoveryReason = "";

        /// <summary>
        /// Built-in enemies, 30 entries grouped as nine at level 1, twelve at level 2 and nine at
        /// level 3. The array reference is readonly but the definitions inside are not, because
        /// BindConfig is called on each of them. These names and commands are reserved: modded
        /// enemies with a matching name are skipped, and modded commands and aliases are made to
        /// avoid them.
        /// </summary>
        public static readonly EnemyDefinition[] Enemies =
        {
            // Danger level 1: standard / low-threat enemies.
            new EnemyDefinition { Name = "Apex Predator", Command = "enemyapexpredator", DangerLevel = 1 },
            new EnemyDefinition { Name = "Bella", Command = "enemybella", DangerLevel = 1 },
            new EnemyDefinition { Name = "Birthday Boy", Command = "enemybirthdayboy", DangerLevel = 1 },
            new EnemyDefinition { Name = "Elsa", Command = "enemyelsa", DangerLevel = 1 },
            new EnemyDefinition { Name = "Gnome", Command = "enemygnome", DangerLevel = 1 },
            new EnemyDefinition { Name = "Peeper", Command = "enemypeeper", DangerLevel = 1 },
            new EnemyDefinition { Name = "Shadow Child", Command = "enemyshadowchild", DangerLevel = 1 },
            new EnemyDefinition { Name = "Spewer", Command = "enemyspewer", DangerLevel = 1 },
            new EnemyDefinition { Name = "Tick", Command = "enemytick", DangerLevel = 1 },

            // Danger level 2: medium threats.
            new EnemyDefinition { Name = "Animal", Command = "enemyanimal", DangerLevel = 2 },
            new EnemyDefinition { Name = "Banger", Command = "enemybanger", DangerLevel = 2 },
            new EnemyDefinition { Name = "Bowtie", Command = "enemybowtie", DangerLevel = 2 },
            new EnemyDefinition { Name = "Chef", Command = "enemychef", DangerLevel = 2 },
            new EnemyDefinition { Name = "Gambit", Command = "enemygambit", DangerLevel = 2 },
            new EnemyDefinition { Name = "Headgrab", Command = "enemyheadgrab", DangerLevel = 2 },
            new EnemyDefinition { Name = "Heart Hugger", Command = "enemyhearthugger", DangerLevel = 2 },
            new EnemyDefinition { Name = "Hidden", Command = "enemyhidden", DangerLevel = 2 },
            new EnemyDefinition { Name = "Mentalist", Command = "enemymentalist", DangerLevel = 2 },
            new EnemyDefinition { Name = "Oogly", Command = "enemyoogly", DangerLevel = 2 },
            new EnemyDefinition { Name = "Rugrat", Command = "enemyrugrat", DangerLevel = 2 },
            new EnemyDefinition { Name = "Upscream", Command = "enemyupscream", DangerLevel = 2 },

            // Danger level 3: high-threat / hard enemies.
            new EnemyDefinition { Name = "Cleanup Crew", Command = "enemycleanupcrew", DangerLevel = 3 },
            new EnemyDefinition { Name = "Clown", Command = "enemyclown", DangerLevel = 3 },
            new EnemyDefinition { Name = "Headman", Command = "enemyheadman", DangerLevel = 3 },
            new EnemyDefinition { Name = "Huntsman", Command = "enemyhuntsman", DangerLevel = 3 },
            new EnemyDefinition { Name = "Loom", Command = "enemyloom", DangerLevel = 3 },
            new EnemyDefinition { Name = "Reaper", Command = "enemyreaper", DangerLevel = 3 },
            new EnemyDefinition { Name = "Robe", Command = "enemyrobe", DangerLevel = 3 },
            new EnemyDefinition { Name = "Snatcher", Command = "enemysnatcher", DangerLevel = 3 },
            new EnemyDefinition { Name = "Trudge", Command = "enemytrudge", DangerLevel = 3 }
        };

        /// <summary>
        /// Must run before any queued discovery pass that should use this config, because it stores
        /// the config as boundConfig.
        /// </summary>
        public static void BindConfigs(ConfigFile config)
        {
            // Stored before the discovery call below, so that later coroutine passes use the same
            // config file.
            boundConfig = config;

            foreach (EnemyDefinition enemy in Enemies)
            {
                // Built-ins are bound before discovery, so their names and commands are in place
                // when modded clashes are checked.
                enemy.BindConfig(config);
            }

            // First pass is safe if REPOLib has already registered modded enemies.
            // It is intentionally not fatal when the modded enemy count is zero.
            DiscoverAndBindModdedEnemies(config, false, "initial config binding");
        }

        /// <summary>
        /// Safe to call repeatedly; only the first call has any effect. That call subscribes to
        /// REPOLib's all-bundles-loaded event and also queues a pass right away, so enemies already
        /// registered are picked up even if the event has already fired.
        /// </summary>
        public static void InitializeModdedEnemyDiscovery()
        {
            if (discoveryInitialized)
            {
                return;
            }

            discoveryInitialized = true;
            REPOLib.BundleLoader.OnAllBundlesLoaded += HandleRepolibAllBundlesLoaded;
            ScheduleModdedEnemyDiscovery("post-startup REPOLib registry reconciliation");
        }

        /// <summary>
        /// Requests a discovery pass without running it. If a pass is already queued, only the
        /// reason is replaced, so a burst of calls produces one pass that reports the last
        /// non-blank reason given. A blank or null reason leaves the earlier reason in place.
        /// </summary>
        public static void ScheduleModdedEnemyDiscovery(string reason)
        {
            lock (ModdedEnemyLock)
            {
                if (!string.IsNullOrWhiteSpace(reason))
                {
                    pendingDiscoveryReason = reason.Trim();
                }

                if (discoveryPassQueued)
                {
                    return;
                }

                // The flag is set inside the lock, but the enqueue happens after the lock is
                // released. This avoids holding the lock while calling into the dispatcher.
                discoveryPassQueued = true;
            }

            MainThreadDispatcher.Enqueue(StartQueuedModdedEnemyDiscovery);
        }

        /// <summary>
        /// Runs once: the handler removes itself before scheduling. It also calls
        /// RepoBoonExecutor.InvalidateConfiguredBoonItemCache when the bundles finish loading.
        /// </summary>
        private static void HandleRepolibAllBundlesLoaded()
        {
            RepoBoonExecutor.InvalidateConfiguredBoonItemCache();
            REPOLib.BundleLoader.OnAllBundlesLoaded -= HandleRepolibAllBundlesLoaded;
            ScheduleModdedEnemyDiscovery("REPOLib reported that all bundles were loaded");
        }

        /// <summary>
        /// Dispatched through MainThreadDispatcher.Enqueue, so the coroutine is started from that
        /// queue rather than from whichever thread called ScheduleModdedEnemyDiscovery.
        /// </summary>
        private static void StartQueuedModdedEnemyDiscovery()
        {
            MainThreadDispatcher.StartRoutine(QueuedModdedEnemyDiscoveryCoroutine());
        }

        /// <summary>
        /// Waits one frame and then half a second of unscaled time before reading the registries.
        /// WaitForSecondsRealtime ignores Time.timeScale, so a paused game does not hold up
        /// discovery.
        /// </summary>
        private static IEnumerator QueuedModdedEnemyDiscoveryCoroutine()
        {
            // Give REPOLib/content bundles a few realtime frames to finish registering after prefabs load.
            yield return null;
            yield return new WaitForSecondsRealtime(0.50f);

            // The queued flag is cleared only after the wait. Any schedule calls made during the
            // delay therefore join this pass, and calls made after this point queue a new one.
            string reason;
            lock (ModdedEnemyLock)
            {
                // Falls back to a generic reason when every schedule call passed a blank one.
                reason = string.IsNullOrWhiteSpace(pendingDiscoveryReason) ? "scheduled REPOLib registry reconciliation" : pendingDiscoveryReason;
                pendingDiscoveryReason = "";
                discoveryPassQueued = false;
            }

            ConfigFile config = boundConfig ?? Plugin.ModConfig;
            if (config == null)
            {
                Plugin.Log.LogWarning("RTI modded enemy discovery could not run because no config file was available. Reason: " + reason);
                yield break;
            }

            // Queued passes save the config in order after binding new enemies. The first pass
            // made from BindConfigs does not save.
            DiscoverAndBindModdedEnemies(config, true, reason);
        }

        /// <summary>
        /// Runs one discovery pass and returns true only if at least one new modded enemy was
        /// bound. The steps for each setup are: resolve a name, skip blanks and built-in names,
        /// register the setup with RepoEnemyResolver, skip setups whose identity was already bound,
        /// infer a danger level, then build the command, config key and aliases before binding and
        /// storing. When nothing new is found, a log line is written only if extended logging is
        /// on.
        /// </summary>
        private static bool DiscoverAndBindModdedEnemies(ConfigFile config, bool saveOrderedConfig, string reason)
        {
            if (config == null)
            {
                return false;
            }

            // The out counts and summary are used only for logging. Duplicate references across
            // the two registries are already removed here.
            List<EnemySetup> setups = GetModdedEnemyDiscoverySnapshot(out int registeredEnemyCount, out int liveEnemyCount, out string registrySummary);

            int newlyBoundEnemyCount = 0;
            StringBuilder newEnemyReport = new StringBuilder();
            foreach (EnemySetup setup in setups)
            {
                if (setup == null)
                {
                    continue;
                }

                string enemyName = RepoEnemyResolver.GetEnemyNameFromSetup(setup);
                if (string.IsNullOrWhiteSpace(enemyName))
                {
                    continue;
                }

                // Never steal existing native enemy names/aliases.
                if (IsBuiltInEnemyName(enemyName))
                {
                    continue;
                }

                string normalizedName = TriggerAliasRegistry.NormalizeKey(enemyName);
                if (string.IsNullOrWhiteSpace(normalizedName))
                {
                    continue;
                }

                // Called before the already-seen check, so RepoEnemyResolver receives the
                // name-to-setup pairing on every pass, even for setups bound earlier.
                RepoEnemyResolver.RegisterKnownEnemySetup(enemyName, setup);
                // This identity hash must match the one stored at the end of this loop body. Those
                // values are the only record of which setups have already been bound.
                int setupId = RuntimeHelpers.GetHashCode(setup);

                lock (ModdedEnemyLock)
                {
                    // A continue inside the lock leaves the lock before moving to the next setup.
                    if (DiscoveredModdedEnemySetupIds.Contains(setupId))
                    {
                        continue;
                    }
                }

                // Starts at 1 and is replaced only when reflection finds a value in the range 1 to
                // 3.
                int dangerLevel = DefaultModdedEnemyDangerLevel;
                bool nativeDangerLevelFound = TryInferNativeDangerLevel(setup, out int inferredDangerLevel, out string inferredSourceDescription);
                if (nativeDangerLevelFound)
                {
                    dangerLevel = inferredDangerLevel;
                }

                // Built before the config key and aliases. A blank command, which happens only
                // when the name normalizes to blank, drops the setup without adding anything to
                // the registry.
                string command = BuildUniqueModdedEnemyCommand(enemyName);
                if (string.IsNullOrWhiteSpace(command))
                {
                    continue;
                }

                string configKeyName = BuildUniqueModdedEnemyConfigKeyName(enemyName);
                // The config key is passed in so that this enemy's own alias entry in "Modded
                // Enemy Options" is not counted as already taken.
                string defaultAliases = BuildUniqueModdedEnemyDefaultAliases(config, enemyName, configKeyName);

                EnemyDefinition moddedEnemy = new EnemyDefinition
                {
                    Name = enemyName.Trim(),
                    Command = command,
                    DangerLevel = dangerLevel,
                    DefaultEnabled = true,
                    IsModded = true,
                    NativeDangerLevelFound = nativeDangerLevelFound,
                    SourceDescription = string.IsNullOrWhiteSpace(inferredSourceDescription)
                        ? "No native danger level found. Defaulted to danger level 1."
                        : inferredSourceDescription,
                    ConfigKeyName = configKeyName,
                    DefaultTriggerAliases = defaultAliases
                };

                // Bound to config before the enemy is stored. The report line below reads
                // DefaultDangerLevel and TriggerAliases from the bound definition.
                moddedEnemy.BindConfig(config);

                lock (ModdedEnemyLock)
                {
                    // Must run inside this lock, because BuildUniqueModdedEnemyRegistryKey reads
                    // ModdedEnemiesByName without locking.
                    string registryKey = BuildUniqueModdedEnemyRegistryKey(normalizedName);
                    ModdedEnemiesByName[registryKey] = moddedEnemy;
                    ModdedEnemiesByCommand[TriggerAliasRegistry.NormalizeKey(moddedEnemy.Command)] = moddedEnemy;
                    // Adding the identity hash last means a setup that failed on an earlier step
                    // is tried again on the next pass.
                    DiscoveredModdedEnemySetupIds.Add(setupId);
                }

                newlyBoundEnemyCount++;
                // Each report line takes the form "  Name -> command (danger level N,
                // inferred|defaulted; aliases ...)".
                newEnemyReport.AppendLine("  " + moddedEnemy.Name + " -> " + moddedEnemy.Command + " (danger level " + moddedEnemy.DefaultDangerLevel + (nativeDangerLevelFound ? ", inferred" : ", defaulted") + "; aliases " + moddedEnemy.TriggerAliases + ")");
            }

            if (newlyBoundEnemyCount <= 0)
            {
                if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("RTI modded enemy discovery completed with no new enemies. Reason: " + reason + "; REPOLib registered enemies: " + registeredEnemyCount + "; live EnemyDirector enemies: " + liveEnemyCount + "; registry: " + registrySummary);
                }

                return false;
            }

            Plugin.Log.LogInfo("RTI detected " + newlyBoundEnemyCount + " modded enemy/enemies from the REPOLib/game enemy registries. Reason: " + reason + "\n" + newEnemyReport.ToString().TrimEnd());

            if (saveOrderedConfig)
            {
                // Only queued passes reach this point with saving turned on, and only when at
                // least one enemy was added.
                ConfigFileOrderManager.SaveOrdered(config);
            }

            return true;
        }

        /// <summary>
        /// Combines REPOLib's RegisteredEnemies with AllEnemies, keeping the first reference of
        /// each setup. Each registry is read inside its own try, so a failure or null from one
        /// still lets the other contribute. Example summary: "REPOLib registered=3; live
        /// EnemyDirector=40; unique combined setups=41". Built-in enemies that appear here are
        /// filtered out later by name.
        /// </summary>
        private static List<EnemySetup> GetModdedEnemyDiscoverySnapshot(out int registeredEnemyCount, out int liveEnemyCount, out string report)
        {
            registeredEnemyCount = 0;
            liveEnemyCount = 0;

            List<EnemySetup> combined = new List<EnemySetup>();
            HashSet<int> includedSetupIds = new HashSet<int>();
            StringBuilder summary = new StringBuilder();

            try
            {
                IReadOnlyList<EnemySetup> registered = REPOLib.Modules.Enemies.RegisteredEnemies;
                if (registered == null)
                {
                    summary.Append("REPOLib registered registry returned null");
                }
                else
                {
                    registeredEnemyCount = registered.Count;
                    AddUniqueEnemySetups(registered, combined, includedSetupIds);
                    summary.Append("REPOLib registered=" + registeredEnemyCount);
                }
            }
            catch (Exception ex)
            {
                summary.Append("REPOLib registered registry failed: " + ex.Message);
            }

            // Also include enemies registered directly with the game's EnemyDirector.
            try
            {
                IReadOnlyList<EnemySetup> live = REPOLib.Modules.Enemies.AllEnemies;
                // The separator is added only when the first registry wrote something, which it
                // always does, whether it succeeded, returned null or failed.
                if (summary.Length > 0)
                {
                    summary.Append("; ");
                }

                if (live == null)
                {
                    summary.Append("live EnemyDirector registry returned null");
                }
                else
                {
                    liveEnemyCount = live.Count;
                    AddUniqueEnemySetups(live, combined, includedSetupIds);
                    summary.Append("live EnemyDirector=" + liveEnemyCount);
                }
            }
            catch (Exception ex)
            {
                if (summary.Length > 0)
                {
                    summary.Append("; ");
                }

                summary.Append("live EnemyDirector registry failed: " + ex.Message);
            }

            // combined.Count can be smaller than the sum of the two counts, because a setup listed
            // in both registries is added only once.
            summary.Append("; unique combined setups=" + combined.Count);

            report = summary.ToString();
            return combined;
        }

        /// <summary>
        /// Appends each non-null setup from source whose identity hash has not been seen yet. The
        /// hash set is shared across calls, so a setup listed by both registries is kept only once,
        /// in the order it was first seen.
        /// </summary>
        private static void AddUniqueEnemySetups(IReadOnlyList<EnemySetup> source, List<EnemySetup> destination, HashSet<int> includedSetupIds)
        {
            if (source == null || destination == null || includedSetupIds == null)
            {
                return;
            }

            foreach (EnemySetup setup in source)
            {
                if (setup == null)
                {
                    continue;
                }

                int setupId = RuntimeHelpers.GetHashCode(setup);
                if (!includedSetupIds.Add(setupId))
                {
                    continue;
                }

                destination.Add(setup);
            }
        }

        /// <summary>
        /// Answered entirely by RtiTriggerSelectionSnapshotManager, not by the arrays and
        /// dictionaries in this class.
        /// </summary>
        public static bool HasAnyEnabledEnemy()
        {
            return RtiTriggerSelectionSnapshotManager.HasAnyEnabledEnemy();
        }

        public static bool HasAnyEnabledEnemyByDangerLevel(int dangerLevel)
        {
            return RtiTriggerSelectionSnapshotManager.HasAnyEnabledEnemyByDangerLevel(dangerLevel);
        }

        /// <summary>
        /// Here "enabled" means only that the snapshot manager returned a definition for the
        /// command. No flag is read in this method.
        /// </summary>
        public static bool IsEnemyEnabled(string command)
        {
            return GetEnemyByCommand(command) != null;
        }

        public static EnemyDefinition GetEnemyByCommand(string command)
        {
            return RtiTriggerSelectionSnapshotManager.GetEnemyDefinitionByCommand(command);
        }

        /// <summary>
        /// Finds the first modded enemy whose trigger aliases accept the normalized effect and
        /// returns its command. Enabled and chat toggles are not checked here, unlike the chat
        /// variant below. resolvedCommand is empty whenever the result is false.
        /// </summary>
        public static bool TryResolveModdedEnemyAlias(string effect, out string resolvedCommand)
        {
            resolvedCommand = "";
            string normalized = TriggerAliasRegistry.NormalizeKey(effect);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            // A copy taken under the lock, so TryResolveTriggerAlias can be called without holding
            // ModdedEnemyLock.
            List<EnemyDefinition> moddedEnemies = GetModdedEnemiesSnapshot();
            foreach (EnemyDefinition moddedEnemy in moddedEnemies)
            {
                if (moddedEnemy == null)
                {
                    continue;
                }

                if (moddedEnemy.TryResolveTriggerAlias(normalized))
                {
                    resolvedCommand = moddedEnemy.Command;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Stricter form of alias resolution for chat commands. The first enemy whose alias matches
        /// decides the outcome, even when that enemy is disabled; no later enemy is tried.
        /// matchedAlias lets callers tell "no modded alias" apart from "matched but blocked", and
        /// reason carries a message for every false result.
        /// </summary>
        public static bool TryResolveModdedEnemyChatCommandAlias(string effect, out string resolvedCommand, out bool matchedAlias, out string reason)
        {
            resolvedCommand = "";
            matchedAlias = false;
            reason = "";

            string normalized = TriggerAliasRegistry.NormalizeKey(effect);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                reason = "The modded enemy chat alias was blank.";
                return false;
            }

            List<EnemyDefinition> moddedEnemies = GetModdedEnemiesSnapshot();
            foreach (EnemyDefinition moddedEnemy in moddedEnemies)
            {
                if (moddedEnemy == null)
                {
                    continue;
                }

                if (!moddedEnemy.TryResolveTriggerAlias(normalized))
                {
                    continue;
                }

                matchedAlias = true;
                if (!moddedEnemy.Enabled)
                {
                    reason = "Modded enemy alias matched " + moddedEnemy.Name + ", but that enemy is disabled.";
                    return false;
                }

                if (!moddedEnemy.ChatCommandEnabled)
                {
                    reason = "Modded enemy alias matched " + moddedEnemy.Name + ", but its ! chat command toggle is disabled.";
                    return false;
                }

                resolvedCommand = moddedEnemy.Command;
                return true;
            }

            reason = "No modded enemy alias matched this chat command.";
            return false;
        }

        /// <summary>
        /// Passes the requested danger level straight to
        /// RtiTriggerSelectionSnapshotManager.GetRandomEnemyDefinition.
        /// </summary>
        public static EnemyDefinition GetRandomEnemyByDangerLevel(int dangerLevel)
        {
            return RtiTriggerSelectionSnapshotManager.GetRandomEnemyDefinition(dangerLevel);
        }

        /// <summary>
        /// Calls the same method with 0 in place of a danger level.
        /// </summary>
        public static EnemyDefinition GetRandomEnemy()
        {
            return RtiTriggerSelectionSnapshotManager.GetRandomEnemyDefinition(0);
        }

        /// <summary>
        /// Returns a new list that the caller may change: enabled built-ins in table order,
        /// followed by enabled modded enemies in dictionary order if requested. Each enemy's
        /// Enabled value is read at call time.
        /// </summary>
        public static List<EnemyDefinition> GetEnabledEnemiesForWarmupSnapshot(bool includeModdedEnemies)
        {
            List<EnemyDefinition> enabledEnemies = new List<EnemyDefinition>();

            foreach (EnemyDefinition enemy in Enemies)
            {
                if (enemy != null && enemy.Enabled)
                {
                    enabledEnemies.Add(enemy);
                }
            }

            if (includeModdedEnemies)
            {
                lock (ModdedEnemyLock)
                {
                    foreach (EnemyDefinition enemy in ModdedEnemiesByName.Values)
                    {
                        if (enemy != null && enemy.Enabled)
                        {
                            enabledEnemies.Add(enemy);
                        }
                    }
                }
            }

            return enabledEnemies;
        }

        /// <summary>
        /// Builds a fresh list of every non-null built-in followed by every modded definition,
        /// copied under the lock, with no enabled filtering.
        /// </summary>
        private static List<EnemyDefinition> GetAllEnemiesSnapshot()
        {
            List<EnemyDefinition> all = new List<EnemyDefinition>();

            foreach (EnemyDefinition enemy in Enemies)
            {
                if (enemy != null)
                {
                    all.Add(enemy);
                }
            }

            lock (ModdedEnemyLock)
            {
                foreach (EnemyDefinition enemy in ModdedEnemiesByName.Values)
                {
                    if (enemy != null)
                    {
                        all.Add(enemy);
                    }
                }
            }

            return all;
        }

        /// <summary>
        /// Copies the modded definitions under the lock so callers can iterate while discovery adds
        /// new entries on another pass.
        /// </summary>
        private static List<EnemyDefinition> GetModdedEnemiesSnapshot()
        {
            List<EnemyDefinition> moddedEnemies = new List<EnemyDefinition>();
            lock (ModdedEnemyLock)
            {
                foreach (EnemyDefinition enemy in ModdedEnemiesByName.Values)
                {
                    if (enemy != null)
                    {
                        moddedEnemies.Add(enemy);
                    }
                }
            }

            return moddedEnemies;
        }

        /// <summary>
        /// Compares NormalizeKey forms of names only, ignoring case. A modded enemy is treated as
        /// built-in when its name normalizes to the same key as one of the table names. A blank
        /// normalized name is never treated as built-in.
        /// </summary>
        private static bool IsBuiltInEnemyName(string enemyName)
        {
            string normalized = TriggerAliasRegistry.NormalizeKey(enemyName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            foreach (EnemyDefinition enemy in Enemies)
            {
                if (enemy == null)
                {
                    continue;
                }

                if (string.Equals(TriggerAliasRegistry.NormalizeKey(enemy.Name), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Caller must hold ModdedEnemyLock. Worked example: when "abc" is taken the result is
        /// "abc#2", and if that is taken too it becomes "abc#3". A blank name falls back to the
        /// base "moddedenemy".
        /// </summary>
        private static string BuildUniqueModdedEnemyRegistryKey(string normalizedEnemyName)
        {
            string baseKey = string.IsNullOrWhiteSpace(normalizedEnemyName) ? "moddedenemy" : normalizedEnemyName;
            string candidate = baseKey;
            int suffix = 2;

            while (ModdedEnemiesByName.ContainsKey(candidate))
            {
                candidate = baseKey + "#" + suffix;
                suffix++;
            }

            return candidate;
        }

        /// <summary>
        /// Produces a readable config key name that no modded enemy already uses, comparing
        /// NormalizeKey forms. Worked example: "Big Guy" becomes "Big Guy 2" when taken, then "Big
        /// Guy 3". The lock covers the whole search, because IsKnownModdedEnemyConfigKeyName reads
        /// the dictionary without locking.
        /// </summary>
        private static string BuildUniqueModdedEnemyConfigKeyName(string enemyName)
        {
            string baseName = SanitizeModdedEnemyConfigKeyName(enemyName);
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "Unknown Modded Enemy";
            }

            string candidate = baseName;
            int suffix = 2;
            lock (ModdedEnemyLock)
            {
                while (IsKnownModdedEnemyConfigKeyName(candidate))
                {
                    candidate = baseName + " " + suffix;
                    suffix++;
                }
            }

            return candidate;
        }

        /// <summary>
        /// Caller must hold ModdedEnemyLock. Only modded keys are checked; built-in enemies are not
        /// looked at here.
        /// </summary>
        private static bool IsKnownModdedEnemyConfigKeyName(string configKeyName)
        {
            string normalized = TriggerAliasRegistry.NormalizeKey(configKeyName);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            foreach (EnemyDefinition enemy in ModdedEnemiesByName.Values)
            {
                if (enemy == null)
                {
                    continue;
                }

                if (string.Equals(TriggerAliasRegistry.NormalizeKey(enemy.ConfigKeyName), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns two aliases joined by ';': first "enemy" plus the compact name, then the compact
        /// name alone. Both are passed through MakeUniqueAlias against the same set, so the first
        /// one chosen is reserved before the second is picked. Example: "Mr. Big" gives the
        /// candidates "enemymrbig" and "mrbig", each with "alt" added until it is free.
        /// </summary>
        private static string BuildUniqueModdedEnemyDefaultAliases(ConfigFile config, string enemyName, string configKeyName)
        {
            string compactName = BuildCompactModdedEnemyAliasName(enemyName);
            if (string.IsNullOrWhiteSpace(compactName))
            {
                compactName = "moddedenemy";
            }

            // The key name here must match the config key this enemy's aliases will be stored
            // under, in the form configKeyName + " Trigger Aliases". Only that entry is excluded
            // from the taken set.
            HashSet<string> unavailableAliases = BuildUnavailableAliasSet(config, configKeyName + " Trigger Aliases");
            string capitalized = MakeUniqueAlias("enemy" + compactName, unavailableAliases);
            string lowercase = MakeUniqueAlias(compactName, unavailableAliases);
            return capitalized + ";" + lowercase;
        }

        /// <summary>
        /// Collects every alias already in use, in NormalizeKey form and compared without regard to
        /// case. Sources are: each built-in's command, its name and "enemy" plus its normalized
        /// name; each modded enemy's command and trigger aliases; and, from the config, every
        /// "Trigger Aliases" entry and every "Modded Enemy Options" key ending in " Trigger
        /// Aliases", counting both the key text and its ';' or newline separated value.
        /// </summary>
        private static HashSet<string> BuildUnavailableAliasSet(ConfigFile config, string ignoredModdedAliasKey)
        {
            HashSet<string> unavailable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (EnemyDefinition enemy in Enemies)
            {
                if (enemy == null)
                {
                    continue;
                }

                AddAliasToSet(unavailable, enemy.Command);
                AddAliasToSet(unavailable, enemy.Name);
                AddAliasToSet(unavailable, "enemy" + TriggerAliasRegistry.NormalizeKey(enemy.Name));
            }

            lock (ModdedEnemyLock)
            {
                foreach (EnemyDefinition enemy in ModdedEnemiesByName.Values)
                {
                    if (enemy == null)
                    {
                        continue;
                    }

                    AddAliasToSet(unavailable, enemy.Command);
                    AddAliasesFromRawString(unavailable, enemy.TriggerAliases);
                }
            }

            // Include aliases already present in the config file. This prevents a newly discovered enemy
            // from stealing aliases that were hand-edited by the user in another section or another save pass.
            if (config == null)
            {
                return unavailable;
            }

            foreach (ConfigDefinition definition in config.Keys)
            {
                if (definition == null)
                {
                    continue;
                }

                string section = definition.Section ?? "";
                string key = definition.Key ?? "";
                bool isTriggerAliasEntry = string.Equals(section, "Trigger Aliases", StringComparison.OrdinalIgnoreCase);
                bool isModdedAliasEntry = string.Equals(section, "Modded Enemy Options", StringComparison.OrdinalIgnoreCase)
                    && key.EndsWith(" Trigger Aliases", StringComparison.OrdinalIgnoreCase);

                if (!isTriggerAliasEntry && !isModdedAliasEntry)
                {
                    continue;
                }

                // Skips the entry that belongs to the enemy being built, so its own stored aliases
                // are not counted against it.
                if (isModdedAliasEntry && string.Equals(key, ignoredModdedAliasKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The key text itself is reserved too, as well as the aliases in its value.
                AddAliasToSet(unavailable, key);

                try
                {
                    // Any exception while reading the entry is swallowed, so one unreadable entry
                    // cannot stop the set from being built.
                    ConfigEntryBase entry = config[definition];
                    if (entry != null && entry.BoxedValue != null)
                    {
                        AddAliasesFromRawString(unavailable, entry.BoxedValue.ToString());
                    }
                }
                catch
                {
                    // Ignore config values which cannot be read as strings.
                }
            }

            return unavailable;
        }

        /// <summary>
        /// Adds the chosen alias to the set it checked against, so later calls that share the set
        /// will not pick it again. Worked example: "foo" taken gives "fooalt", and if that is taken
        /// too, "fooaltalt". The suffix is added after normalization and is not normalized again.
        /// </summary>
        private static string MakeUniqueAlias(string requestedAlias, HashSet<string> unavailableAliases)
        {
            string normalized = TriggerAliasRegistry.NormalizeKey(requestedAlias);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = "moddedenemy";
            }

            while (unavailableAliases.Contains(normalized))
            {
                normalized = normalized + "alt";
            }

            unavailableAliases.Add(normalized);
            return normalized;
        }

        private static void AddAliasesFromRawString(HashSet<string> aliases, string rawAliases)
        {
            if (aliases == null || string.IsNullOrWhiteSpace(rawAliases))
            {
                return;
            }

            // Splits on semicolons and newlines and drops empty pieces. Pieces that are only
            // whitespace are dropped later by AddAliasToSet.
            string[] parts = rawAliases.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                AddAliasToSet(aliases, part);
            }
        }

        /// <summary>
        /// Stores only the NormalizeKey form, so every check against the set must normalize its
        /// input in the same way.
        /// </summary>
        private static void AddAliasToSet(HashSet<string> aliases, string alias)
        {
            if (aliases == null || string.IsNullOrWhiteSpace(alias))
            {
                return;
            }

            string normalized = TriggerAliasRegistry.NormalizeKey(alias);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            aliases.Add(normalized);
        }

        /// <summary>
        /// Lowercases with the invariant culture and keeps only letters and digits. Example: " Mr.
        /// Big-2 " becomes "mrbig2". Returns an empty string for a null or blank name.
        /// </summary>
        private static string BuildCompactModdedEnemyAliasName(string enemyName)
        {
            if (string.IsNullOrWhiteSpace(enemyName))
            {
                return "";
            }

            StringBuilder builder = new StringBuilder();
            string value = enemyName.Trim().ToLowerInvariant();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Replaces '=', quotes, backslash, square brackets, tabs and line breaks with spaces,
        /// collapses runs of whitespace and trims. Example: "Foo=[Bar]" becomes "Foo Bar". Other
        /// characters and the original case are kept.
        /// </summary>
        private static string SanitizeModdedEnemyConfigKeyName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            StringBuilder builder = new StringBuilder();
            string input = value.Trim();
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                bool invalid = c == '=' || c == '\n' || c == '\r' || c == '\t' || c == '\\' || c == '"' || c == '\'' || c == ']' || c == '[';
                builder.Append(invalid ? ' ' : c);
            }

            string collapsed = System.Text.RegularExpressions.Regex.Replace(builder.ToString(), @"\s+", " ").Trim();
            return string.IsNullOrWhiteSpace(collapsed) ? "" : collapsed;
        }

        /// <summary>
        /// Returns the prefix plus the normalized name, adding a number until the command matches
        /// no built-in or modded command. Example: if NormalizeKey gives "abc", the first candidate
        /// is "enemymoddedabc", followed by "enemymoddedabc2", then "enemymoddedabc3". Returns an
        /// empty string when the name normalizes to blank, and the caller then skips the enemy.
        /// </summary>
        private static string BuildUniqueModdedEnemyCommand(string enemyName)
        {
            string baseName = TriggerAliasRegistry.NormalizeKey(enemyName);
            if (string.IsNullOrWhiteSpace(baseName))
            {
                return "";
            }

            string baseCommand = ModdedEnemyCommandPrefix + baseName;
            string candidate = baseCommand;
            int suffix = 2;

            while (IsBuiltInEnemyCommand(candidate) || IsKnownModdedEnemyCommand(candidate))
            {
                candidate = baseCommand + suffix;
                suffix++;
            }

            return candidate;
        }

        /// <summary>
        /// Compares NormalizeKey forms without regard to case, against the built-in table only.
        /// </summary>
        private static bool IsBuiltInEnemyCommand(string command)
        {
            string normalized = TriggerAliasRegistry.NormalizeKey(command);
            foreach (EnemyDefinition enemy in Enemies)
            {
                if (enemy == null)
                {
                    continue;
                }

                if (string.Equals(TriggerAliasRegistry.NormalizeKey(enemy.Command), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the lock on its own, and ModdedEnemyLock is a reentrant monitor, so calling this
        /// while already holding the lock is allowed.
        /// </summary>
        private static bool IsKnownModdedEnemyCommand(string command)
        {
            string normalized = TriggerAliasRegistry.NormalizeKey(command);
            lock (ModdedEnemyLock)
            {
                return ModdedEnemiesByCommand.ContainsKey(normalized);
            }
        }

        /// <summary>
        /// Tries sources in a fixed order and stops at the first hit: the EnemySetup itself, then
        /// for each spawn object the object, its Prefab GameObject, and that prefab's EnemyParent
        /// component. A spawn object with no readable prefab moves the search to the next spawn
        /// object. When nothing matches, the result is false and dangerLevel is 1.
        /// </summary>
        private static bool TryInferNativeDangerLevel(EnemySetup setup, out int dangerLevel, out string sourceDescription)
        {
            dangerLevel = DefaultModdedEnemyDangerLevel;
            sourceDescription = "";

            if (setup == null)
            {
                return false;
            }

            if (TryReadDangerLevelFromObject(setup, "EnemySetup", out dangerLevel, out sourceDescription))
            {
                return true;
            }

            if (setup.spawnObjects == null)
            {
                return false;
            }

            foreach (object spawnObject in setup.spawnObjects)
            {
                if (spawnObject == null)
                {
                    continue;
                }

                if (TryReadDangerLevelFromObject(spawnObject, "spawn object", out dangerLevel, out sourceDescription))
                {
                    return true;
                }

                GameObject prefab = TryGetPrefabFromSpawnObject(spawnObject);
                if (prefab == null)
                {
                    continue;
                }

                if (TryReadDangerLevelFromObject(prefab, "prefab", out dangerLevel, out sourceDescription))
                {
                    return true;
                }

                EnemyParent enemyParent = prefab.GetComponent<EnemyParent>();
                if (enemyParent != null && TryReadDangerLevelFromObject(enemyParent, "EnemyParent", out dangerLevel, out sourceDescription))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for an instance member named "Prefab", first as a field and then as a non-indexed
        /// property, public or not. If the field exists and reading it throws, the property is
        /// tried next. If the field returns null or a value that is not a GameObject, the method
        /// returns null without trying the property.
        /// </summary>
        private static GameObject TryGetPrefabFromSpawnObject(object spawnObject)
        {
            if (spawnObject == null)
            {
                return null;
            }

            Type type = spawnObject.GetType();
            FieldInfo prefabField = type.GetField("Prefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prefabField != null)
            {
                try
                {
                    return prefabField.GetValue(spawnObject) as GameObject;
                }
                catch
                {
                    // fall through to property lookup
                }
            }

            PropertyInfo prefabProperty = type.GetProperty("Prefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prefabProperty != null && prefabProperty.CanRead && prefabProperty.GetIndexParameters().Length == 0)
            {
                try
                {
                    return prefabProperty.GetValue(spawnObject, null) as GameObject;
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks from the runtime type up through each base type. At each level, fields are checked
        /// before properties, and only members whose names look like a danger level are read. The
        /// first value that converts to a level from 1 to 3 wins, and the description names its
        /// source, for example "Inferred native danger level from prefab.dangerTier.".
        /// </summary>
        private static bool TryReadDangerLevelFromObject(object target, string sourceLabel, out int dangerLevel, out string sourceDescription)
        {
            dangerLevel = DefaultModdedEnemyDangerLevel;
            sourceDescription = "";

            if (target == null)
            {
                return false;
            }

            Type type = target.GetType();
            while (type != null)
            {
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (FieldInfo field in fields)
                {
                    if (field == null || !LooksLikeDangerLevelMember(field.Name))
                    {
                        continue;
                    }

                    try
                    {
                        object value = field.GetValue(target);
                        // A value that fails to convert leaves dangerLevel at the default and the
                        // search goes on to the next member.
                        if (TryConvertDangerLevelValue(value, out dangerLevel))
                        {
                            sourceDescription = "Inferred native danger level from " + sourceLabel + "." + field.Name + ".";
                            return true;
                        }
                    }
                    catch
                    {
                        // Try another field. We deliberately keep this best-effort because modded enemies vary a lot.
                    }
                }

                PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                foreach (PropertyInfo property in properties)
                {
                    // Indexed properties, and properties without a getter, are skipped because
                    // GetValue with null arguments cannot read them.
                    if (property == null || !property.CanRead || property.GetIndexParameters().Length != 0 || !LooksLikeDangerLevelMember(property.Name))
                    {
                        continue;
                    }

                    try
                    {
                        object value = property.GetValue(target, null);
                        if (TryConvertDangerLevelValue(value, out dangerLevel))
                        {
                            sourceDescription = "Inferred native danger level from " + sourceLabel + "." + property.Name + ".";
                            return true;
                        }
                    }
                    catch
                    {
                        // Try another property.
                    }
                }

                type = type.BaseType;
            }

            return false;
        }

        /// <summary>
        /// Uses a case-insensitive substring match. For example, "spawnTier", "ThreatLevel" and
        /// "difficulty" all match, and so do names such as "dangerSound" that merely contain one of
        /// the words.
        /// </summary>
        private static bool LooksLikeDangerLevelMember(string memberName)
        {
            if (string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            string normalized = memberName.ToLowerInvariant();
            return normalized.Contains("danger")
                || normalized.Contains("difficulty")
                || normalized.Contains("threat")
                || normalized.Contains("tier");
        }

        /// <summary>
        /// Checks, in order: int, float, double and in-range long, each rounded where needed and
        /// then range-checked. Other values go through their ToString text, first as an integer
        /// parse and then as words. A numeric value outside 1 to 3 returns false at once, without
        /// trying the word checks.
        /// </summary>
        private static bool TryConvertDangerLevelValue(object value, out int dangerLevel)
        {
            dangerLevel = DefaultModdedEnemyDangerLevel;

            if (value == null)
            {
                return false;
            }

            if (value is int intValue)
            {
                return TryAcceptDangerLevel(intValue, out dangerLevel);
            }

            if (value is float floatValue)
            {
                // Worked example: 2.6f rounds to 3. The double path below uses Math.Round's
                // default round-half-to-even, so 2.5 becomes 2.
                return TryAcceptDangerLevel(Mathf.RoundToInt(floatValue), out dangerLevel);
            }

            if (value is double doubleValue)
            {
                return TryAcceptDangerLevel((int)Math.Round(doubleValue), out dangerLevel);
            }

            if (value is long longValue && longValue >= int.MinValue && longValue <= int.MaxValue)
            {
                return TryAcceptDangerLevel((int)longValue, out dangerLevel);
            }

            // Covers strings and other types by their ToString text, such as an enum whose
            // ToString is a member name.
            string text = value.ToString() ?? "";
            if (int.TryParse(text, out int parsedInt))
            {
                return TryAcceptDangerLevel(parsedInt, out dangerLevel);
            }

            string normalized = TriggerAliasRegistry.NormalizeKey(text);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            // The word groups are tested from level 1 upward, so text that contains words from
            // several groups takes the lowest level. For example, text holding both "low" and
            // "high" yields 1.
            if (normalized.Contains("1") || normalized.Contains("one") || normalized.Contains("low") || normalized.Contains("easy"))
            {
                dangerLevel = 1;
                return true;
            }

            if (normalized.Contains("2") || normalized.Contains("two") || normalized.Contains("medium") || normalized.Contains("moderate") || normalized.Contains("normal"))
            {
                dangerLevel = 2;
                return true;
            }

            if (normalized.Contains("3") || normalized.Contains("three") || normalized.Contains("high") || normalized.Contains("hard") || normalized.Contains("extreme") || normalized.Contains("boss"))
            {
                dangerLevel = 3;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts only 1, 2 or 3. Anything else, including 0, returns false and leaves the out
        /// value at the default of 1.
        /// </summary>
        private static bool TryAcceptDangerLevel(int value, out int dangerLevel)
        {
            dangerLevel = DefaultModdedEnemyDangerLevel;
            if (value < 1 || value > 3)
            {
                return false;
            }

            dangerLevel = value;
            return true;
        }
    }
}
