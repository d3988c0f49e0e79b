// Stand-in for BepInEx.Configuration (.cfg config files and entries): plain; not the real BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object sync = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for keys not bound yet; a later Bind picks them up.
        private readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ICollection<ConfigDefinition> Keys
        {
            get
            {
                lock (sync)
                {
                    return new List<ConfigDefinition>(entries.Keys);
                }
            }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get
            {
                lock (sync)
                {
                    return entries[key];
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Any type T is bound here, unlike BepInEx, whose Bind throws an ArgumentException when
        /// the setting type has no registered type converter.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (sync)
            {
                if (entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    return (ConfigEntry<T>)existing;
                }

                entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (orphaned.Remove(definition, out string text))
                {
                    entry.SetSerializedValue(text);
                }

                entries[definition] = entry;
            }

            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        /// <summary>
        /// Unlike BepInEx, this stub raises no ConfigReloaded event after the file has been read.
        /// </summary>
        public void Reload()
        {
            List<ConfigEntryBase> changed = new List<ConfigEntryBase>();
            lock (sync)
            {
                orphaned.Clear();
                string section = "";
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }

                    int equalSign = line.IndexOf('=');
                    if (equalSign <= 0)
                    {
                        continue;
                    }

                    ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, equalSign).Trim());
                    string text = line.Substring(equalSign + 1).Trim();
                    if (!entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        orphaned[definition] = text;
                    }
                    else if (entry.SetSerializedValue(text) && !changed.Contains(entry))
                    {
                        changed.Add(entry);
                    }
                }
            }

            foreach (ConfigEntryBase entry in changed)
            {
                entry.RaiseSettingChanged(false);
            }
        }

        public void Save()
        {
            lock (sync)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                List<string> lines = new List<string> { "## Settings file was created by the BepInEx stand-in" };
                IEnumerable<string> sections = entries.Keys.Concat(orphaned.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    lines.Add("");
                    lines.Add("[" + section + "]");
                    foreach (ConfigEntryBase entry in entries.Values.Where(e => e.Definition.Section == section))
                    {
                        lines.Add("");
                        foreach (string descriptionLine in (entry.Description.Description ?? "").Replace("\r\n", "\n").Split('\n'))
                        {
                            lines.Add(descriptionLine.Length == 0 ? "##" : "## " + descriptionLine);
                        }

                        lines.Add("# Setting type: " + entry.SettingType.Name);
                        lines.Add("# Default value: " + ToText(entry.DefaultValue));
                        if (entry.Description.AcceptableValues != null)
                        {
                            lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                        }

                        lines.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    }

                    foreach (KeyValuePair<ConfigDefinition, string> pair in orphaned.Where(p => p.Key.Section == section))
                    {
                        lines.Add("");
                        lines.Add(pair.Key.Key + " = " + pair.Value);
                    }
                }

                File.WriteAllLines(ConfigFilePath, lines);
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry, bool save)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (save && SaveOnConfigSet)
            {
                Save();
            }
        }

        // Values are written as the .cfg shows them: bools lower case, numbers in invariant culture, enums by name.
        internal static string ToText(object value)
        {
            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }

            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }

            return value == null ? "" : value.ToString();
        }

        /// <summary>
        /// Strings are read back exactly as written, and ToText writes them unchanged, whereas
        /// BepInEx escapes and unescapes special characters such as newlines and quotes in string
        /// values.
        /// </summary>
        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }

            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }

            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal string GetSerializedValue()
        {
            return ConfigFile.ToText(BoxedValue);
        }

        // Sets the value read from the file without raising events; returns whether it changed.
        internal bool SetSerializedValue(string text)
        {
            object value;
            try
            {
                value = ConfigFile.FromText(text, SettingType);
            }
            catch (Exception)
            {
                return false;
            }

            return Assign(value);
        }

        internal abstract bool Assign(object value);
        internal abstract void RaiseSettingChanged(bool save);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get
            {
                return typedValue;
            }
            set
            {
                if (Assign(value))
                {
                    RaiseSettingChanged(true);
                }
            }
        }

        public override object BoxedValue
        {
            get
            {
                return Value;
            }
            set
            {
                Value = (T)value;
            }
        }

        internal override bool Assign(object value)
        {
            T clamped = Clamp((T)value);
            if (EqualityComparer<T>.Default.Equals(typedValue, clamped))
            {
                return false;
            }

            typedValue = clamped;
            return true;
        }

        internal override void RaiseSettingChanged(bool save)
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged(this, save);
        }

        private T Clamp(T value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable == null ? value : (T)acceptable.Clamp(value);
        }
    }

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are stored without checks, unlike BepInEx, which throws an
        /// ArgumentException for names containing characters such as '=', '[' or ']', or starting
        /// or ending with whitespace.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ConfigDefinition);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Section, Key);
        }

        public override string ToString()
        {
            return Section + "." + Key;
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] acceptableValues;

        /// <summary>
        /// The array is kept without checks, unlike BepInEx, which throws when the list of
        /// acceptable values is null or empty.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues)
        {
            this.acceptableValues = acceptableValues;
        }

        // A value outside the list becomes the first acceptable value.
        public override object Clamp(object value)
        {
            return IsValid(value) ? value : acceptableValues[0];
        }

        public override bool IsValid(object value)
        {
            return value is T typed && acceptableValues.Any(v => v.Equals(typed));
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", acceptableValues.Select(v => ConfigFile.ToText(v)));
        }
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T minValue;
        private readonly T maxValue;

        /// <summary>
        /// The bounds are kept without checks, unlike BepInEx, which throws an ArgumentException
        /// when minValue is greater than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (minValue.CompareTo(value) > 0)
            {
                return minValue;
            }

            return maxValue.CompareTo(value) < 0 ? maxValue : value;
        }

        public override bool IsValid(object value)
        {
            return minValue.CompareTo(value) <= 0 && maxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigFile.ToText(minValue) + " to " + ConfigFile.ToText(maxValue);
        }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
