/*
 * Keeps a BepInEx config file in a fixed section order and removes or renames obsolete sections
 * and keys. There are two paths. MigrateLegacySections edits the raw text on disk: it splits the
 * file into a header and section blocks, applies renames and removals, and rewrites the file only
 * if something changed. For ordered saving, the Bind wrappers record the order in which entries
 * are first bound, and InstallOrderedSaving hooks SettingChanged so that each change schedules a
 * debounced save. When a main-thread TickPendingSave finds the save due, it regenerates the whole
 * file from the bound entries. InstallOrderedSaving clears every recorded bind order, so it has to
 * run before the Bind calls whose order should be kept.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Static class, so every member, including the recorded bind order and the pending-save state,
    /// is shared by all config files the process passes in.
    /// </summary>
    public static class ConfigFileOrderManager
    {
        /// <summary>
        /// Sections written first, in exactly this order, by both the migration rewrite and the
        /// generated file. Names are matched case-insensitively, and any listed section that has no
        /// block or entries is skipped.
        /// </summary>
        private static readonly string[] ExactSectionOrder = new string[]
        {
            "Global Options",
            "Web Request Config",
            "Twitch Integration",
            "Multiplayer Options",
            "Paused Trigger Queuing",
            "Twitch Redeem Triggers",
            "Twitch Sub Triggers",
            "Twitch Gift Sub Triggers",
            "Twitch Cheer Triggers",
            "Twitch Raid Triggers",
            "Twitch First Time Chat Triggers",
            "Love Potion Messages",
            "Trigger SFX Options",
            "Trigger Message Options",
            "Death Message Options",
            "Status Effect Overlay",
            "Widget Options",
            "Enemy Nameplate Options",
            "Enemy Spawn Trigger Options",
            "Danger Level 1 Enemy Toggles",
            "Danger Level 2 Enemy Toggles",
            "Danger Level 3 Enemy Toggles",
            "Modded Enemy Options"
        };

        /// <summary>
        /// Whole sections that migration deletes outright, both from the block dictionary (through
        /// its case-insensitive comparer) and from the remembered section order.
        /// </summary>
        private static readonly string[] LegacySectionsToRemove = new string[]
        {
            "Boon - Love",
            "Boon - Love Potion",
            "Event - Love Potion",
            "Status Effect Overlays",
            "Enemy Spawn Warmup Options"
        };

        /// <summary>
        /// Keys deleted from the "Event - Discombobulate" section during migration. Each name is
        /// matched case-insensitively against the text before '=', and each removal also takes the
        /// comment and blank lines directly above the key.
        /// </summary>
        private static readonly string[] LegacyDiscombobulateKeysToRemove = new string[]
        {
            "Light Base Intensity",
            "Camera Look Drag",
            "Zoom Pulse Strength",
            "Zoom Pulse Speed",
            "Lens Distortion Pulse Strength",
            "Lens Distortion Pulse Speed",
            "Light Pulse Strength",
            "Light Pulse Speed",
            "Color Cycle Speed",
            "Colour Cycle Speed",
            "Zoom Base",
            "Saturation Base",
            "Saturation Pulse Strength",
            "Chromatic Aberration",
            "Lens Distortion Base",
            "Lense Distortion Base",
            "Motion Blur Strength",
            "Blur Strength",
            "Pupil Minimum Size",
            "Pupil Maximum Size",
            "Pupil Pulse Speed",
            "Voice Pitch Minimum",
            "Voice Pitch Maximum",
            "Head Tilt Strength",
            "Head Tilt Speed",
            "Cursor Arrows Enabled",
            "Cursor Arrow Left Asset Name",
            "Cursor Arrow Right Asset Name",
            "Cursor Arrows Follow Mouse Position",
            "Cursor Arrows Centre Offset X",
            "Cursor Arrows Centre Offset Y",
            "Cursor Arrow Horizontal Offset",
            "Cursor Arrow Vertical Offset",
            "Cursor Arrow Size",
            "Cursor Arrow Base Opacity",
            "Cursor Arrow Active Opacity",
            "Cursor Arrow Active Scale",
            "Cursor Arrow Mouse Velocity For Full Pulse",
            "Cursor Arrow Ease In Seconds",
            "Cursor Arrow Ease Out Seconds",
            "Cursor Arrow Accent Red",
            "Cursor Arrow Accent Green",
            "Cursor Arrow Accent Blue",
            "Cursor Arrow Glow Opacity",
            "Cursor Arrow Glow Scale",
            "Cursor Arrow Scanline Opacity",
            "Cursor Arrow Scanline Speed"
        };

        /// <summary>
        /// Keys deleted from the "Love Potion Messages" section during migration.
        /// </summary>
        private static readonly string[] LegacyLovePotionMessagesKeysToRemove = new string[]
        {
            "Multiplayer Handling",
            "Duration Seconds"
        };

        /// <summary>
        /// Keys deleted from the "Boon - Fairy" section during migration.
        /// </summary>
        private static readonly string[] LegacyFairyKeysToRemove = new string[]
        {
            "Play VFX"
        };

        /// <summary>
        /// Keys deleted from the "Event - Hunted" section during migration.
        /// </summary>
        private static readonly string[] LegacyHuntedKeysToRemove = new string[]
        {
            "Grabber Overload"
        };

        /// <summary>
        /// Keys deleted from the "Event - Moshpit" section during migration.
        /// </summary>
        private static readonly string[] LegacyMoshpitKeysToRemove = new string[]
        {
            "Music Range",
            "Banana Songs Enabled",
            "Banana Song Asset Names"
        };

        /// <summary>
        /// Keys deleted from the "Event - Mimic" section during migration.
        /// </summary>
        private static readonly string[] HiddenMimicKeysToRemove = new string[]
        {
            "Knockback Radius",
            "Knockback Strength",
            "Knockback Lift"
        };

        /// <summary>
        /// Keys deleted from the "Global Options" section during migration.
        /// </summary>
        private static readonly string[] LegacyGlobalOptionsKeysToRemove = new string[]
        {
            "Banana Mode"
        };

        /// <summary>
        /// Keys deleted from the "Boon - Invisibility" section during migration.
        /// </summary>
        private static readonly string[] LegacyInvisibilityKeysToRemove = new string[]
        {
            "Overlay Opacity"
        };

        /// <summary>
        /// Keys deleted from "Status Effect Overlay". This removal runs after "Status Effect Icons"
        /// has been renamed to that section, so keys that were in the old-named section are removed
        /// as well.
        /// </summary>
        private static readonly string[] LegacyStatusEffectIconKeysToRemove = new string[]
        {
            "Holographic Effect",
            "Chromatic Split Strength",
            "Chromatic Split Opacity",
            "Scanline Opacity",
            "Scanline Speed",
            "Glow Effect",
            "Glow Opacity",
            "Glow Scale",
            "Opacity",
            "Overlays Enabled",
            "Default Overlay Opacity",
            "Particles Enabled",
            "Invisibility Particles Per Side",
            "Invisibility Particle Opacity",
            "Invisibility Particle Speed Multiplier",
            "Celerity Particle Opacity",
            "Celerity Particle Area Left",
            "Celerity Particle Area Top",
            "Celerity Particle Area Width",
            "Celerity Particle Area Height",
            "Cloudstrider Particle Opacity",
            "Protein Particle Opacity",
            "Celerity Particle Count",
            "Celerity Particle Speed Multiplier",
            "Celertiry Particle Speed Multiplier",
            "Cloudstrider Particle Count",
            "Cloudstrider Particle Speed Multiplier",
            "Particle Size Multiplier",
            "Protein Particle Count",
            "Protein Particle Speed Multiplier",
            "Protein Particle Speed Modifier",
            "Pulse Hold Seconds",
            "Pulse Lower Opacity Multiplier",
            "Pulse Upper Opacity Multiplier",
            "Pulse Seconds"
        };

        /// <summary>
        /// Keys deleted from the "Twitch Raid Triggers" section during migration.
        /// </summary>
        private static readonly string[] LegacyRaidKeysToRemove = new string[]
        {
            "Apex Predator Every X Raiders",
            "Rugrat Every X Raiders"
        };

        /// <summary>
        /// Guards both BindOrderByDefinition and nextBindOrder, so a number is assigned and the
        /// counter advanced as one step even when Bind runs on several threads.
        /// </summary>
        private static readonly object BindOrderLock = new object();

        /// <summary>
        /// Maps a path/section/key string from BuildBindOrderKey to the sequence number of its
        /// first bind. The comparer ignores case, so two definitions that differ only in case share
        /// one slot.
        /// </summary>
        private static readonly Dictionary<string, int> BindOrderByDefinition =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Last config given to InstallOrderedSaving. OnConfigSettingChanged falls back to it when
        /// the event sender is not a ConfigFile.
        /// </summary>
        private static ConfigFile orderedSaveConfig;
        /// <summary>
        /// Config waiting for a debounced save. It is null when nothing is pending, and
        /// FlushPendingSave resets it to null.
        /// </summary>
        private static ConfigFile pendingSaveConfig;
        /// <summary>
        /// UTC tick count before which TickPendingSave will not flush. Every new change pushes it
        /// forward by the debounce interval.
        /// </summary>
        private static long pendingSaveDueUtcTicks;
        /// <summary>
        /// 1 while a save is requested and 0 otherwise. It is an int so it can be used with
        /// Interlocked.Exchange and Volatile.Read.
        /// </summary>
        private static int pendingSaveRequested;

        /// <summary>
        /// Next bind sequence number to hand out. It starts at 0 and InstallOrderedSaving resets it
        /// to 0.
        /// </summary>
        private static int nextBindOrder;
        /// <summary>
        /// Quiet period, in milliseconds, that must pass after the last setting change before
        /// TickPendingSave writes the file.
        /// </summary>
        private const int OrderedSaveDebounceMilliseconds = 350;

        /// <summary>
        /// Plain-string copy of one entry, taken when the file is written, so that sorting and
        /// formatting never touch the live entry again. BindOrder defaults to int.MaxValue so
        /// entries never recorded by Bind sort after recorded ones. FallbackOrder is the entry's
        /// position among the snapshots built from config.Keys.
        /// </summary>
        private sealed class OrderedConfigEntrySnapshot
        {
            public string Section { get; set; } = "";
            public string Key { get; set; } = "";
            public string Description { get; set; } = "";
            public string SettingType { get; set; } = "";
            public string DefaultValue { get; set; } = "";
            public string AcceptableValues { get; set; } = "";
            public string Value { get; set; } = "";
            public int BindOrder { get; set; } = int.MaxValue;
            public int FallbackOrder { get; set; }
        }

        /// <summary>
        /// Returns false for a null config. Otherwise it migrates the file at ConfigFilePath rather
        /// than the in-memory entries, and returns true only when that file was rewritten.
        /// </summary>
        public static bool MigrateLegacySections(ConfigFile config)
        {
            if (config == null)
            {
                return false;
            }

            return MigrateLegacySections(config.ConfigFilePath);
        }

        /// <summary>
        /// A missing or blank path returns false without reading anything. Renames are applied
        /// before removals, so removal lists can target the new section names. Any exception is
        /// logged as a warning and reported as false.
        /// </summary>
        private static bool MigrateLegacySections(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            try
            {
                List<string> allLines = new List<string>(File.ReadAllLines(path));
                List<string> headerLines = new List<string>();
                Dictionary<string, List<string>> sectionBlocks = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                List<string> existingSectionOrder = new List<string>();
                // Fills the three collections. Lines before the first section header go to
                // headerLines, and each block starts with its own "[Name]" line.
                SplitConfigFile(allLines, headerLines, sectionBlocks, existingSectionOrder);

                bool changedLayout = false;

                // Inline rename of the chatter section. If "Twitch First Time Chat Triggers"
                // already exists, the old block is simply dropped and its values are not merged.
                // Either way the old name is removed and the file is marked for rewrite.
                if (sectionBlocks.ContainsKey("Twitch First Time Chatter Triggers"))
                {
                    if (!sectionBlocks.ContainsKey("Twitch First Time Chat Triggers"))
                    {
                        List<string> renamedSectionLines = new List<string>(sectionBlocks["Twitch First Time Chatter Triggers"]);
                        if (renamedSectionLines.Count > 0)
                        {
                            // Only the header line is replaced. The key, value and comment lines
                            // of the old block are carried over unchanged.
                            renamedSectionLines[0] = "[Twitch First Time Chat Triggers]";
                        }

                        sectionBlocks["Twitch First Time Chat Triggers"] = renamedSectionLines;
                        // Puts the new name at the old name's position so that
                        // existingSectionOrder lists the same sections as sectionBlocks. The name
                        // is appended only if the old one is not found.
                        int legacyIndex = existingSectionOrder.FindIndex(sectionName =>
                            string.Equals(sectionName, "Twitch First Time Chatter Triggers", StringComparison.OrdinalIgnoreCase));
                        if (legacyIndex >= 0)
                        {
                            existingSectionOrder[legacyIndex] = "Twitch First Time Chat Triggers";
                        }
                        else
                        {
                            existingSectionOrder.Add("Twitch First Time Chat Triggers");
                        }
                    }

                    sectionBlocks.Remove("Twitch First Time Chatter Triggers");
                    existingSectionOrder.RemoveAll(sectionName =>
                        string.Equals(sectionName, "Twitch First Time Chatter Triggers", StringComparison.OrdinalIgnoreCase));
                    changedLayout = true;
                }

                // Runs before the two key renames and the "Status Effect Overlay" removals, so
                // they see the keys that came from the old-named section.
                if (RenameLegacySection(sectionBlocks, existingSectionOrder, "Status Effect Icons", "Status Effect Overlay"))
                {
                    changedLayout = true;
                }

                // For example, a line "Enabled = true" becomes "Icons Enabled = true". If "Icons
                // Enabled" is already present, the old line and the comments above it are deleted
                // instead.
                if (RenameKeyInSection(sectionBlocks, "Status Effect Overlay", "Enabled", "Icons Enabled"))
                {
                    changedLayout = true;
                }

                if (RenameKeyInSection(sectionBlocks, "Status Effect Overlay", "Location", "Icon Location"))
                {
                    changedLayout = true;
                }

                // Dictionary.Remove uses the case-insensitive comparer, so "boon - love" also
                // matches. The order list is then cleaned with the same case-insensitive test.
                foreach (string legacySection in LegacySectionsToRemove)
                {
                    if (!sectionBlocks.Remove(legacySection))
                    {
                        continue;
                    }

                    existingSectionOrder.RemoveAll(sectionName =>
                        string.Equals(sectionName, legacySection, StringComparison.OrdinalIgnoreCase));
                    changedLayout = true;
                }

                // Each removal call reports whether it deleted anything, and one true result is
                // enough to force the rewrite below.
                if (RemoveKeysFromSection(sectionBlocks, "Event - Discombobulate", LegacyDiscombobulateKeysToRemove))
                {
                    changedLayout = true;
                }

                if (RemoveKeysFromSection(sectionBlocks, "Love Potion Messages", LegacyLovePotionMessagesKeysToRemove))
                {
                    changedLayout = true;
                }

                if (RemoveKeysFromSection(sectionBlocks, "Boon - Fairy", LegacyFairyKeysToRemove))
                {
                    changedLayout = true;
                }

                if (RemoveKeysFromSection(sectionBlocks, "Event - Hunted", LegacyHuntedKeysToRemove))
                {
                    changedLayout = true;
                }

                if (RemoveKeysFromSection(sectionBlocks, "Event - Moshpit", LegacyMoshpitKeysToRemove))
                {
                    changedLayout = true;
                }

                if (RemoveKeysFromSection(sectionBlocks, "Event - Mimic", HiddenMimicKeysToRemove))
                {
                    changedLayout = true;
                }

                if (RemoveKeysFromSection(sectionBlocks, "Global Options", LegacyGlobalOptionsKeysToRemove))
                {
                    changedLayout = true;
                }

                if (RemoveKeysFromSection(sectionBlocks, "Boon - Invisibility", LegacyInvisibilityKeysToRemove))
                {
                    changedLayout = true;
                }

                if (RemoveKeysFromSection(sectionBlocks, "Status Effect Overlay", LegacyStatusEffectIconKeysToRemove))
                {
                    changedLayout = true;
                }

                if (RemoveKeysFromSection(sectionBlocks, "Twitch Raid Triggers", LegacyRaidKeysToRemove))
                {
                    changedLayout = true;
                }

                // When nothing matched, the file is left untouched, so its existing formatting and
                // section order stay as they are.
                if (!changedLayout)
                {
                    return false;
                }

                // The rewrite reorders every section, not only the ones that changed, using the
                // same priority as the ordered save.
                WriteOrderedLegacySectionBlocks(path, headerLines, sectionBlocks, existingSectionOrder);

                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to migrate legacy config sections: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Binds through BepInEx and then records the bind position, which later decides the
        /// entry's place within its section. A null config throws ArgumentNullException before
        /// anything is bound.
        /// </summary>
        public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue, string description)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, description);
            RegisterBindOrder(config, entry);
            return entry;
        }

        /// <summary>
        /// Same as the string-description overload, but passes a full ConfigDescription, which may
        /// carry acceptable values that later appear as comments.
        /// </summary>
        public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue, ConfigDescription description)
        {
            if (config == null)
            {
                throw new ArgumentNullException(nameof(config));
            }

            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, description);
            RegisterBindOrder(config, entry);
            return entry;
        }

        /// <summary>
        /// Skips null entries and entries with a blank section or key. Only the first registration
        /// of a path/section/key gets a number. For example, binding A, then B, then A again gives
        /// A=0 and B=1, and A keeps 0.
        /// </summary>
        private static void RegisterBindOrder<T>(ConfigFile config, ConfigEntry<T> entry)
        {
            if (config == null || entry == null || entry.Definition == null)
            {
                return;
            }

            string section = entry.Definition.Section ?? "";
            string key = entry.Definition.Key ?? "";
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            string definitionKey = BuildBindOrderKey(config, section, key);
            lock (BindOrderLock)
            {
                if (BindOrderByDefinition.ContainsKey(definitionKey))
                {
                    return;
                }

                BindOrderByDefinition[definitionKey] = nextBindOrder;
                nextBindOrder++;
            }
        }

        /// <summary>
        /// Returns int.MaxValue for definitions that were never registered, so their order falls to
        /// FallbackOrder in SortEntriesForSection.
        /// </summary>
        private static int GetBindOrder(ConfigFile config, string section, string key)
        {
            string definitionKey = BuildBindOrderKey(config, section, key);
            lock (BindOrderLock)
            {
                if (BindOrderByDefinition.TryGetValue(definitionKey, out int bindOrder))
                {
                    return bindOrder;
                }
            }

            return int.MaxValue;
        }

        /// <summary>
        /// Joins the trimmed path, section and key with U+001F, a control character, so that parts
        /// cannot run together. For example, section "a b" with key "c" and section "a" with key "b
        /// c" produce different strings. A null config contributes an empty path.
        /// </summary>
        private static string BuildBindOrderKey(ConfigFile config, string section, string key)
        {
            string path = config == null ? "" : config.ConfigFilePath ?? "";
            return path.Trim() + "\u001F" + (section ?? "").Trim() + "\u001F" + (key ?? "").Trim();
        }

        /// <summary>
        /// Clears the bind order for every path, not only this config's, so Bind calls made earlier
        /// lose their positions. Turning off SaveOnConfigSet stops BepInEx from writing its own
        /// layout on every change, which leaves saving to the debounced ordered writer.
        /// </summary>
        public static void InstallOrderedSaving(ConfigFile config)
        {
            if (config == null)
            {
                return;
            }

            orderedSaveConfig = config;

            lock (BindOrderLock)
            {
                BindOrderByDefinition.Clear();
                nextBindOrder = 0;
            }

            // Any exception from setting the property is swallowed, and the handler is still
            // attached below.
            try
            {
                config.SaveOnConfigSet = false;
            }
            catch
            {
            }

            // Removing the handler before adding it keeps repeated installs from subscribing
            // twice, which would otherwise schedule the save twice per change.
            config.SettingChanged -= OnConfigSettingChanged;
            config.SettingChanged += OnConfigSettingChanged;
        }

        /// <summary>
        /// Same effect as InstallOrderedSaving, including clearing the recorded bind order.
        /// </summary>
        public static void AttachAutoReorder(ConfigFile config)
        {
            InstallOrderedSaving(config);
        }

        /// <summary>
        /// Runs on every setting change. It first invalidates the boon item cache and then
        /// schedules the ordered save, so a burst of changes results in a single write.
        /// </summary>
        private static void OnConfigSettingChanged(object sender, SettingChangedEventArgs args)
        {
            RepoBoonExecutor.InvalidateConfiguredBoonItemCache();

            ConfigFile config = sender as ConfigFile ?? orderedSaveConfig;
            if (config == null)
            {
                return;
            }

            SchedulePendingSave(config);
        }

        /// <summary>
        /// Meant to be polled. It does nothing off the main thread, when no save is requested, or
        /// before the due time. For example, a change at t and another at t+200 ms push the due
        /// time to t+550 ms, so a tick at t+400 ms waits.
        /// </summary>
        public static void TickPendingSave()
        {
            if (!MainThreadDispatcher.IsMainThread || Volatile.Read(ref pendingSaveRequested) == 0)
            {
                return;
            }

            if (DateTime.UtcNow.Ticks < Interlocked.Read(ref pendingSaveDueUtcTicks))
            {
                return;
            }

            FlushPendingSave();
        }

        /// <summary>
        /// Takes the pending config and clears the pending state before writing, so a change that
        /// arrives during the write schedules a fresh save. Unlike TickPendingSave, it checks
        /// neither the thread nor the due time.
        /// </summary>
        public static void FlushPendingSave()
        {
            ConfigFile config = pendingSaveConfig;
            pendingSaveConfig = null;
            Interlocked.Exchange(ref pendingSaveRequested, 0);

            if (config != null)
            {
                SaveOrdered(config);
            }
        }

        /// <summary>
        /// The due time is stored before the flag is raised, so a tick that sees the flag set
        /// compares against the new due time. The last caller's config wins if several configs
        /// report changes.
        /// </summary>
        private static void SchedulePendingSave(ConfigFile config)
        {
            if (config == null)
            {
                return;
            }

            pendingSaveConfig = config;
            Interlocked.Exchange(ref pendingSaveDueUtcTicks, DateTime.UtcNow.AddMilliseconds(OrderedSaveDebounceMilliseconds).Ticks);
            Interlocked.Exchange(ref pendingSaveRequested, 1);
        }

        /// <summary>
        /// Debounced save: the file is written by a later TickPendingSave or FlushPendingSave, not
        /// during this call.
        /// </summary>
        public static void ScheduleReorder(ConfigFile config)
        {
            SchedulePendingSave(config);
        }

        /// <summary>
        /// Immediate save that skips the debounce. A pending save stays scheduled.
        /// </summary>
        public static void Reorder(ConfigFile config)
        {
            SaveOrdered(config);
        }

        /// <summary>
        /// Immediate full rewrite from the bound entries. A null config is ignored.
        /// </summary>
        public static void SaveOrdered(ConfigFile config)
        {
            if (config == null)
            {
                return;
            }

            WriteOrderedConfigFileFromBoundEntries(config);
        }

        /// <summary>
        /// Builds the file entirely from snapshots of config.Keys, so any text in the existing file
        /// that these steps do not produce is replaced. A blank path writes nothing. Errors are
        /// logged and not rethrown, and because FlushPendingSave has already cleared the pending
        /// state, a failed write is not retried until the next change.
        /// </summary>
        private static void WriteOrderedConfigFileFromBoundEntries(ConfigFile config)
        {
            string path = config.ConfigFilePath;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                // Creates the missing folder first so that WriteAllLines does not fail on a fresh
                // install.
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                List<OrderedConfigEntrySnapshot> snapshots = BuildSnapshots(config);
                Dictionary<string, List<OrderedConfigEntrySnapshot>> entriesBySection = BuildEntriesBySection(snapshots);
                List<string> orderedSections = BuildOrderedSectionNames(entriesBySection.Keys);
                List<string> output = new List<string>();

                // Fixed header lines. Because output is never empty after them, a blank line is
                // added before the first section.
                output.Add("## Settings file was generated by RTI to keep BepInEx config sections in a stable order.");
                output.Add("## Changes made in-game are saved back into this ordered file.");

                foreach (string sectionName in orderedSections)
                {
                    if (!entriesBySection.TryGetValue(sectionName, out List<OrderedConfigEntrySnapshot> sectionEntries)
                        || sectionEntries == null || sectionEntries.Count == 0)
                    {
                        continue;
                    }

                    // Adds one blank line between blocks, and never a second one when the previous
                    // line is already blank.
                    if (output.Count > 0 && !string.IsNullOrWhiteSpace(output[output.Count - 1]))
                    {
                        output.Add("");
                    }

                    output.Add("[" + sectionName + "]");

                    // Sorts the section's list in place right before it is written, so the order
                    // comes from SortEntriesForSection and not from dictionary enumeration.
                    SortEntriesForSection(sectionName, sectionEntries);

                    foreach (OrderedConfigEntrySnapshot entry in sectionEntries)
                    {
                        // Every entry, including the first one under a header, is preceded by a
                        // blank line.
                        output.Add("");
                        AppendDescriptionComments(output, entry.Description);

                        if (!string.IsNullOrWhiteSpace(entry.SettingType))
                        {
                            output.Add("# Setting type: " + entry.SettingType);
                        }

                        if (!string.IsNullOrWhiteSpace(entry.DefaultValue))
                        {
                            output.Add("# Default value: " + entry.DefaultValue);
                        }

                        if (!string.IsNullOrWhiteSpace(entry.AcceptableValues))
                        {
                            AppendAcceptableValuesComment(output, entry.AcceptableValues);
                        }

                        // The value comes from FormatConfigValue, which uses the invariant
                        // culture, so the file reads the same under any system locale.
                        output.Add(entry.Key + " = " + entry.Value);
                    }
                }

                File.WriteAllLines(path, output.ToArray());
                Plugin.NotifyConfigFileWritten(path);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to write ordered config file: " + ex.Message);
            }
        }

        /// <summary>
        /// An entry whose indexer throws, or whose definition is missing or has a blank section or
        /// key, is skipped. fallbackOrder grows only for entries that were added, so the snapshots
        /// get consecutive numbers 0, 1, 2 and so on.
        /// </summary>
        private static List<OrderedConfigEntrySnapshot> BuildSnapshots(ConfigFile config)
        {
            List<OrderedConfigEntrySnapshot> snapshots = new List<OrderedConfigEntrySnapshot>();
            int fallbackOrder = 0;

            foreach (ConfigDefinition definition in config.Keys)
            {
                if (definition == null)
                {
                    continue;
                }

                ConfigEntryBase entry;
                try
                {
                    entry = config[definition];
                }
                catch
                {
                    continue;
                }

                if (entry == null || entry.Definition == null)
                {
                    continue;
                }

                string section = entry.Definition.Section ?? "";
                string key = entry.Definition.Key ?? "";
                if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                ConfigDescription description = entry.Description;
                Type settingType = entry.SettingType;
                string acceptableValues = string.Empty;
                // If ToDescriptionString throws, the entry is still written, just without the
                // acceptable-values comment.
                try
                {
                    if (description != null && description.AcceptableValues != null)
                    {
                        acceptableValues = description.AcceptableValues.ToDescriptionString();
                    }
                }
                catch
                {
                    acceptableValues = string.Empty;
                }

                snapshots.Add(new OrderedConfigEntrySnapshot
                {
                    Section = section,
                    Key = key,
                    Description = description == null ? "" : description.Description ?? "",
                    SettingType = settingType == null ? "" : GetFriendlyTypeName(settingType),
                    DefaultValue = FormatConfigValue(entry.DefaultValue),
                    AcceptableValues = acceptableValues,
                    Value = FormatConfigValue(entry.BoxedValue),
                    BindOrder = GetBindOrder(config, section, key),
                    FallbackOrder = fallbackOrder
                });
                fallbackOrder++;
            }

            return snapshots;
        }

        /// <summary>
        /// "Trigger Aliases" is ordered by TriggerAliasRegistry's key comparison. Every other
        /// section is ordered by BindOrder, then FallbackOrder, then key ignoring case. For
        /// example, bound entries with orders 7 and 5 come out as 5 then 7, and two unbound entries
        /// (both int.MaxValue) fall back to their FallbackOrder. List.Sort is unstable, but
        /// FallbackOrder is unique per snapshot, so the result is deterministic.
        /// </summary>
        private static void SortEntriesForSection(string sectionName, List<OrderedConfigEntrySnapshot> entries)
        {
            if (entries == null)
            {
                return;
            }

            if (string.Equals(sectionName, "Trigger Aliases", StringComparison.OrdinalIgnoreCase))
            {
                entries.Sort((left, right) =>
                {
                    return TriggerAliasRegistry.CompareConfigEntryKeys(left == null ? "" : left.Key, right == null ? "" : right.Key);
                });
                return;
            }

            entries.Sort((left, right) =>
            {
                int leftOrder = left == null ? int.MaxValue : left.BindOrder;
                int rightOrder = right == null ? int.MaxValue : right.BindOrder;
                int compare = leftOrder.CompareTo(rightOrder);
                if (compare != 0)
                {
                    return compare;
                }

                int leftFallback = left == null ? int.MaxValue : left.FallbackOrder;
                int rightFallback = right == null ? int.MaxValue : right.FallbackOrder;
                compare = leftFallback.CompareTo(rightFallback);
                if (compare != 0)
                {
                    return compare;
                }

                return string.Compare(left == null ? "" : left.Key, right == null ? "" : right.Key, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Groups snapshots by section, ignoring case. The first snapshot's spelling becomes the
        /// dictionary key, and that spelling is used for the written "[Name]" header.
        /// </summary>
        private static Dictionary<string, List<OrderedConfigEntrySnapshot>> BuildEntriesBySection(List<OrderedConfigEntrySnapshot> snapshots)
        {
            Dictionary<string, List<OrderedConfigEntrySnapshot>> entriesBySection = new Dictionary<string, List<OrderedConfigEntrySnapshot>>(StringComparer.OrdinalIgnoreCase);

            foreach (OrderedConfigEntrySnapshot snapshot in snapshots)
            {
                if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.Section))
                {
                    continue;
                }

                if (!entriesBySection.TryGetValue(snapshot.Section, out List<OrderedConfigEntrySnapshot> sectionEntries))
                {
                    sectionEntries = new List<OrderedConfigEntrySnapshot>();
                    entriesBySection[snapshot.Section] = sectionEntries;
                }

                sectionEntries.Add(snapshot);
            }

            return entriesBySection;
        }

        /// <summary>
        /// Order of the output: the exact list, then "Event - " and "Boon - " sections sorted
        /// alphabetically, then the TTS and chat command sections, then all remaining sections
        /// sorted alphabetically, and finally "Trigger Aliases". For example, sections {Zeta, Boon
        /// - A, Global Options, Event - B} give Global Options, Event - B, Boon - A, Zeta.
        /// </summary>
        private static List<string> BuildOrderedSectionNames(IEnumerable<string> sectionNames)
        {
            List<string> remainingSections = new List<string>();
            List<string> orderedSections = new List<string>();
            HashSet<string> writtenSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string sectionName in sectionNames)
            {
                if (string.IsNullOrWhiteSpace(sectionName))
                {
                    continue;
                }

                // Removes duplicates that differ only in case, keeping the first spelling seen.
                if (!ListContainsIgnoreCase(remainingSections, sectionName))
                {
                    remainingSections.Add(sectionName);
                }
            }

            foreach (string sectionName in ExactSectionOrder)
            {
                AddSectionIfPresent(sectionName, remainingSections, orderedSections, writtenSections);
            }

            AddPrefixSections("Event - ", remainingSections, orderedSections, writtenSections);
            AddPrefixSections("Boon - ", remainingSections, orderedSections, writtenSections);
            AddSectionIfPresent("Twitch TTS Trigger", remainingSections, orderedSections, writtenSections);
            AddSectionIfPresent("Chat Commands Triggers", remainingSections, orderedSections, writtenSections);

            // Leftover sections are sorted here. Sections already placed are skipped through
            // writtenSections, and "Trigger Aliases" is held back for the end.
            remainingSections.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string sectionName in remainingSections)
            {
                if (writtenSections.Contains(sectionName) || string.Equals(sectionName, "Trigger Aliases", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                orderedSections.Add(sectionName);
                writtenSections.Add(sectionName);
            }

            // "Trigger Aliases" is added last whenever it has entries, after all other sections.
            AddSectionIfPresent("Trigger Aliases", remainingSections, orderedSections, writtenSections);

            return orderedSections;
        }

        /// <summary>
        /// Linear search that ignores case. A null list or a blank value returns false.
        /// </summary>
        private static bool ListContainsIgnoreCase(List<string> values, string value)
        {
            if (values == null || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            foreach (string existing in values)
            {
                if (string.Equals(existing, value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks the name up in remainingSections and adds that spelling rather than the requested
        /// one, so the header keeps the case that appeared in the entries. It does nothing if the
        /// section is absent or already written.
        /// </summary>
        private static void AddSectionIfPresent(string sectionName, List<string> remainingSections, List<string> orderedSections, HashSet<string> writtenSections)
        {
            if (string.IsNullOrWhiteSpace(sectionName) || writtenSections.Contains(sectionName))
            {
                return;
            }

            string actualSectionName = null;
            foreach (string candidate in remainingSections)
            {
                if (string.Equals(candidate, sectionName, StringComparison.OrdinalIgnoreCase))
                {
                    actualSectionName = candidate;
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(actualSectionName))
            {
                return;
            }

            orderedSections.Add(actualSectionName);
            writtenSections.Add(actualSectionName);
        }

        /// <summary>
        /// Collects every unwritten section whose name starts with the prefix (ignoring case),
        /// sorts them alphabetically, and marks each one as written.
        /// </summary>
        private static void AddPrefixSections(string prefix, List<string> remainingSections, List<string> orderedSections, HashSet<string> writtenSections)
        {
            List<string> matchingSections = new List<string>();
            foreach (string candidate in remainingSections)
            {
                if (writtenSections.Contains(candidate))
                {
                    continue;
                }

                if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                matchingSections.Add(candidate);
            }

            matchingSections.Sort(StringComparer.OrdinalIgnoreCase);
            foreach (string sectionName in matchingSections)
            {
                orderedSections.Add(sectionName);
                writtenSections.Add(sectionName);
            }
        }

        /// <summary>
        /// Splits the text from ToDescriptionString into lines, strips any leading '#' characters,
        /// and skips blank lines. A line that already starts with "Acceptable value" gets only "#
        /// ", and any other line gets "# Acceptable values: ". For example, "A, B" becomes "#
        /// Acceptable values: A, B".
        /// </summary>
        private static void AppendAcceptableValuesComment(List<string> output, string acceptableValues)
        {
            if (output == null || string.IsNullOrWhiteSpace(acceptableValues))
            {
                return;
            }

            string normalized = acceptableValues.Replace("\r\n", "\n").Replace("\r", "\n");
            string[] lines = normalized.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string text = (line ?? "").Trim();
                while (text.StartsWith("#", StringComparison.Ordinal))
                {
                    text = text.Substring(1).TrimStart();
                }

                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (text.StartsWith("Acceptable value", StringComparison.OrdinalIgnoreCase))
                {
                    output.Add("# " + text);
                }
                else
                {
                    output.Add("# Acceptable values: " + text);
                }
            }
        }

        /// <summary>
        /// Writes each description line with a "## " prefix. Empty lines become a bare "##" with no
        /// trailing space. StringSplitOptions.None keeps those empty lines, so blank lines inside a
        /// description survive.
        /// </summary>
        private static void AppendDescriptionComments(List<string> output, string description)
        {
            if (output == null || string.IsNullOrWhiteSpace(description))
            {
                return;
            }

            string normalized = description.Replace("\r\n", "\n").Replace("\r", "\n");
            string[] lines = normalized.Split(new[] { '\n' }, StringSplitOptions.None);
            foreach (string line in lines)
            {
                string text = line ?? "";
                if (text.Length == 0)
                {
                    output.Add("##");
                    continue;
                }

                output.Add("## " + text);
            }
        }

        /// <summary>
        /// Bools are written as lower-case "true"/"false", and numbers use the invariant culture,
        /// so 0.5f is written "0.5" even under a comma-decimal culture. Enums are IFormattable, so
        /// they are written by name. Strings skip that branch and go through Convert.ToString
        /// unchanged. Null becomes an empty string.
        /// </summary>
        private static string FormatConfigValue(object value)
        {
            if (value == null)
            {
                return "";
            }

            if (value is bool boolValue)
            {
                return boolValue ? "true" : "false";
            }

            if (value is float floatValue)
            {
                return floatValue.ToString(CultureInfo.InvariantCulture);
            }

            if (value is double doubleValue)
            {
                return doubleValue.ToString(CultureInfo.InvariantCulture);
            }

            if (value is decimal decimalValue)
            {
                return decimalValue.ToString(CultureInfo.InvariantCulture);
            }

            if (value is IFormattable formattable && !(value is string))
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Returns CLR names such as Boolean, Int32, Single and String for the common types, and
        /// Type.Name for every other type, enums included.
        /// </summary>
        private static string GetFriendlyTypeName(Type type)
        {
            if (type == null)
            {
                return "";
            }

            if (type == typeof(bool))
            {
                return "Boolean";
            }

            if (type == typeof(int))
            {
                return "Int32";
            }

            if (type == typeof(float))
            {
                return "Single";
            }

            if (type == typeof(string))
            {
                return "String";
            }

            if (type.IsEnum)
            {
                return type.Name;
            }

            return type.Name;
        }

        /// <summary>
        /// Returns false unless the legacy section exists and has lines. If the new name is free,
        /// the same line list is reused with only its header replaced. If the new name is taken,
        /// the legacy block is dropped without merging. Either way the legacy name is removed and
        /// the result is true.
        /// </summary>
        private static bool RenameLegacySection(Dictionary<string, List<string>> sectionBlocks, List<string> existingSectionOrder, string legacySectionName, string newSectionName)
        {
            if (sectionBlocks == null || existingSectionOrder == null ||
                string.IsNullOrWhiteSpace(legacySectionName) || string.IsNullOrWhiteSpace(newSectionName) ||
                !sectionBlocks.TryGetValue(legacySectionName, out List<string> sectionLines) || sectionLines == null ||
                sectionLines.Count == 0)
            {
                return false;
            }

            if (!sectionBlocks.ContainsKey(newSectionName))
            {
                sectionLines[0] = "[" + newSectionName + "]";
                sectionBlocks[newSectionName] = sectionLines;

                int legacyIndex = existingSectionOrder.FindIndex(sectionName =>
                    string.Equals(sectionName, legacySectionName, StringComparison.OrdinalIgnoreCase));
                if (legacyIndex >= 0)
                {
                    existingSectionOrder[legacyIndex] = newSectionName;
                }
                else if (!ListContainsIgnoreCase(existingSectionOrder, newSectionName))
                {
                    existingSectionOrder.Add(newSectionName);
                }
            }

            sectionBlocks.Remove(legacySectionName);
            existingSectionOrder.RemoveAll(sectionName =>
                string.Equals(sectionName, legacySectionName, StringComparison.OrdinalIgnoreCase));
            return true;
        }

        /// <summary>
        /// First checks whether the new key already exists. It then walks bottom-up and renames the
        /// legacy key, or deletes it with its comments when the new key is already there. After one
        /// rename newKeyExists becomes true, so any further legacy duplicates above it are deleted
        /// rather than renamed.
        /// </summary>
        private static bool RenameKeyInSection(Dictionary<string, List<string>> sectionBlocks, string sectionName, string legacyKeyName, string newKeyName)
        {
            if (sectionBlocks == null || string.IsNullOrWhiteSpace(sectionName) || string.IsNullOrWhiteSpace(legacyKeyName) ||
                string.IsNullOrWhiteSpace(newKeyName) ||
                !sectionBlocks.TryGetValue(sectionName, out List<string> sectionLines) || sectionLines == null || sectionLines.Count == 0)
            {
                return false;
            }

            bool changed = false;
            bool newKeyExists = false;

            for (int i = 0; i < sectionLines.Count; i++)
            {
                if (!TryGetConfigKeyName(sectionLines[i], out string keyName))
                {
                    continue;
                }

                if (string.Equals(keyName, newKeyName, StringComparison.OrdinalIgnoreCase))
                {
                    newKeyExists = true;
                    break;
                }
            }

            for (int i = sectionLines.Count - 1; i >= 0; i--)
            {
                string line = sectionLines[i];
                if (!TryGetConfigKeyName(line, out string keyName) ||
                    !string.Equals(keyName, legacyKeyName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (newKeyExists)
                {
                    // Walks up over blank and '#' lines that belong to this key. It stops at index
                    // 1, so the section header at index 0 is never removed.
                    int removeStart = i;
                    while (removeStart > 1)
                    {
                        string previousLine = sectionLines[removeStart - 1];
                        string trimmedPreviousLine = previousLine.Trim();
                        if (string.IsNullOrWhiteSpace(trimmedPreviousLine) || trimmedPreviousLine.StartsWith("#", StringComparison.Ordinal))
                        {
                            removeStart--;
                        }
                        else
                        {
                            break;
                        }
                    }

                    int removeCount = i - removeStart + 1;
                    // Also removes one blank line after the key, so that deleting a key does not
                    // leave a double gap.
                    if (i + 1 < sectionLines.Count && string.IsNullOrWhiteSpace(sectionLines[i + 1]))
                    {
                        removeCount++;
                    }

                    sectionLines.RemoveRange(removeStart, removeCount);
                    // The loop's decrement then resumes at the line just above the removed range,
                    // which has not been visited yet.
                    i = removeStart;
                    changed = true;
                    continue;
                }

                int equalSignIndex = line.IndexOf('=');
                if (equalSignIndex <= 0)
                {
                    continue;
                }

                // Rebuilt from the raw line from '=' onward, so the value and its spacing are
                // kept. Any indentation before the old key is dropped.
                sectionLines[i] = newKeyName + " " + line.Substring(equalSignIndex);
                newKeyExists = true;
                changed = true;
            }

            return changed;
        }

        private static bool RemoveKeysFromSection(Dictionary<string, List<string>> sectionBlocks, string sectionName, string[] keysToRemove)
        {
            if (sectionBlocks == null || string.IsNullOrWhiteSpace(sectionName) || keysToRemove == null || keysToRemove.Length == 0)
            {
                return false;
            }

            if (!sectionBlocks.TryGetValue(sectionName, out List<string> sectionLines) || sectionLines == null || sectionLines.Count == 0)
            {
                return false;
            }

            bool changed = false;
            for (int i = sectionLines.Count - 1; i >= 0; i--)
            {
                string line = sectionLines[i];
                if (!TryGetConfigKeyName(line, out string keyName))
                {
                    continue;
                }

                if (!ContainsKeyName(keysToRemove, keyName))
                {
                    continue;
                }

                int removeStart = i;
                // Same walk-back as in RenameKeyInSection. It stops at a previous key line or at
                // index 1, which keeps the header.
                while (removeStart > 1)
                {
                    string previousLine = sectionLines[removeStart - 1];
                    string trimmedPreviousLine = previousLine.Trim();
                    if (string.IsNullOrWhiteSpace(trimmedPreviousLine) || trimmedPreviousLine.StartsWith("#", StringComparison.Ordinal))
                    {
                        removeStart--;
                    }
                    else
                    {
                        break;
                    }
                }

                int removeCount = i - removeStart + 1;
                if (i + 1 < sectionLines.Count && string.IsNullOrWhiteSpace(sectionLines[i + 1]))
                {
                    removeCount++;
                }

                sectionLines.RemoveRange(removeStart, removeCount);
                i = removeStart;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Case-insensitive linear search. A null list or a blank key returns false.
        /// </summary>
        private static bool ContainsKeyName(string[] keyNames, string keyName)
        {
            if (keyNames == null || string.IsNullOrWhiteSpace(keyName))
            {
                return false;
            }

            foreach (string candidate in keyNames)
            {
                if (string.Equals(candidate, keyName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rejects blank lines, '#' comments, '[' headers, and lines where '=' is missing or is the
        /// first character. For example, "  Zoom Base = 1.5" yields "Zoom Base".
        /// </summary>
        private static bool TryGetConfigKeyName(string line, out string keyName)
        {
            keyName = "";
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            string trimmed = line.Trim();
            if (trimmed.StartsWith("#", StringComparison.Ordinal) || trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                return false;
            }

            int equalSignIndex = trimmed.IndexOf('=');
            if (equalSignIndex <= 0)
            {
                return false;
            }

            keyName = trimmed.Substring(0, equalSignIndex).Trim();
            return !string.IsNullOrWhiteSpace(keyName);
        }

        /// <summary>
        /// Each header opens a new block that includes the header line, and the block is stored
        /// when the next header or the end of the file is reached. If a section name repeats
        /// (ignoring case), the later block replaces the earlier one in the dictionary, while the
        /// name appears twice in the order list.
        /// </summary>
        private static void SplitConfigFile(
            List<string> lines,
            List<string> headerLines,
            Dictionary<string, List<string>> sectionBlocks,
            List<string> existingSectionOrder)
        {
            string currentSectionName = "";
            List<string> currentSectionLines = null;

            foreach (string line in lines)
            {
                if (TryGetSectionName(line, out string sectionName))
                {
                    if (currentSectionLines != null && !string.IsNullOrWhiteSpace(currentSectionName))
                    {
                        sectionBlocks[currentSectionName] = currentSectionLines;
                        existingSectionOrder.Add(currentSectionName);
                    }

                    currentSectionName = sectionName;
                    currentSectionLines = new List<string> { line };
                    continue;
                }

                if (currentSectionLines == null)
                {
                    headerLines.Add(line);
                    continue;
                }

                currentSectionLines.Add(line);
            }

            if (currentSectionLines != null && !string.IsNullOrWhiteSpace(currentSectionName))
            {
                sectionBlocks[currentSectionName] = currentSectionLines;
                existingSectionOrder.Add(currentSectionName);
            }
        }

        /// <summary>
        /// Keeps the header lines as they are and writes blocks in the same priority as
        /// BuildOrderedSectionNames. The difference is that leftover sections keep their order from
        /// the file instead of being sorted alphabetically.
        /// </summary>
        private static void WriteOrderedLegacySectionBlocks(
            string path,
            List<string> headerLines,
            Dictionary<string, List<string>> sectionBlocks,
            List<string> existingSectionOrder)
        {
            List<string> output = new List<string>();
            HashSet<string> writtenSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            output.AddRange(headerLines);

            AppendExactLegacySections(output, sectionBlocks, writtenSections);
            AppendPrefixLegacySections("Event - ", output, sectionBlocks, existingSectionOrder, writtenSections);
            AppendPrefixLegacySections("Boon - ", output, sectionBlocks, existingSectionOrder, writtenSections);
            AppendLegacySection("Twitch TTS Trigger", output, sectionBlocks, writtenSections);
            AppendLegacySection("Chat Commands Triggers", output, sectionBlocks, writtenSections);

            // Repeated names and sections already placed are skipped through writtenSections.
            // "Trigger Aliases" is held back so it is written last.
            foreach (string sectionName in existingSectionOrder)
            {
                if (writtenSections.Contains(sectionName) || string.Equals(sectionName, "Trigger Aliases", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                AppendLegacySection(sectionName, output, sectionBlocks, writtenSections);
            }

            AppendLegacySection("Trigger Aliases", output, sectionBlocks, writtenSections);

            File.WriteAllLines(path, output.ToArray());
        }

        /// <summary>
        /// Writes each section from ExactSectionOrder that has a block, in list order.
        /// </summary>
        private static void AppendExactLegacySections(
            List<string> output,
            Dictionary<string, List<string>> sectionBlocks,
            HashSet<string> writtenSections)
        {
            foreach (string sectionName in ExactSectionOrder)
            {
                AppendLegacySection(sectionName, output, sectionBlocks, writtenSections);
            }
        }

        /// <summary>
        /// Picks unwritten sections from the file's order whose names start with the prefix, then
        /// writes them in alphabetical order.
        /// </summary>
        private static void AppendPrefixLegacySections(
            string prefix,
            List<string> output,
            Dictionary<string, List<string>> sectionBlocks,
            List<string> existingSectionOrder,
            HashSet<string> writtenSections)
        {
            List<string> matchingSections = new List<string>();
            foreach (string sectionName in existingSectionOrder)
            {
                if (writtenSections.Contains(sectionName))
                {
                    continue;
                }

                if (!sectionName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                matchingSections.Add(sectionName);
            }

            matchingSections.Sort(StringComparer.OrdinalIgnoreCase);

            foreach (string sectionName in matchingSections)
            {
                AppendLegacySection(sectionName, output, sectionBlocks, writtenSections);
            }
        }

        /// <summary>
        /// Does nothing for sections already written or without a block. The lookup ignores case,
        /// and the written header is the block's own first line, so its original spelling is kept.
        /// </summary>
        private static void AppendLegacySection(
            string sectionName,
            List<string> output,
            Dictionary<string, List<string>> sectionBlocks,
            HashSet<string> writtenSections)
        {
            if (writtenSections.Contains(sectionName))
            {
                return;
            }

            if (!sectionBlocks.TryGetValue(sectionName, out List<string> sectionLines))
            {
                return;
            }

            if (output.Count > 0 && !string.IsNullOrWhiteSpace(output[output.Count - 1]))
            {
                output.Add("");
            }

            output.AddRange(sectionLines);
            writtenSections.Add(sectionName);
        }

        /// <summary>
        /// Accepts a trimmed line that starts with '[', ends with ']', and is at least three
        /// characters long. The name is the text between the brackets, without trimming, so "[ A ]"
        /// yields " A ", while "[ ]" is rejected as blank.
        /// </summary>
        private static bool TryGetSectionName(string line, out string sectionName)
        {
            sectionName = "";
            if (string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            string trimmed = line.Trim();
            if (!(trimmed.StartsWith("[") && trimmed.EndsWith("]")) || trimmed.Length < 3)
            {
                return false;
            }

            sectionName = trimmed.Substring(1, trimmed.Length - 2);
            return !string.IsNullOrWhiteSpace(sectionName);
        }
    }
}
