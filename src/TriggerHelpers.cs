/*
 * Provides two configuration helpers. RtiDropdownEnumConfig binds an enum setting as a string
 * entry restricted to a list of names. On read it returns a name only if it is in that list and is
 * a defined member; otherwise it returns the default. TriggerRateLimit parses an "every;maximum"
 * string into two non-negative integers, falling back to defaults for missing or unparsable parts.
 */
using System;

namespace RepoTwitchIntegration
{
    internal sealed class RtiDropdownEnumConfig<TEnum> where TEnum : struct, Enum
    {
        private readonly BepInEx.Configuration.ConfigEntry<string> entry;
        private readonly TEnum defaultValue;
        /// <summary>
        /// Copied case-insensitively, so entries differing only in letter case still count as
        /// listed.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> validNames;

        private RtiDropdownEnumConfig(BepInEx.Configuration.ConfigEntry<string> entry, TEnum defaultValue, System.Collections.Generic.IEnumerable<string> validNames)
        {
            this.entry = entry;
            this.defaultValue = defaultValue;
            this.validNames = new System.Collections.Generic.HashSet<string>(
                validNames ?? Array.Empty<string>(),
                StringComparer.OrdinalIgnoreCase
            );
        }

        /// <summary>
        /// The value is trimmed, then it must appear in the bound list, parse case-insensitively,
        /// and be a defined member. For example, " fast " can match a listed member Fast. A numeric
        /// string such as "2" is rejected because it is not in the name list. Anything rejected
        /// yields defaultValue.
        /// </summary>
        public TEnum Value
        {
            get
            {
                string raw = entry.Value;

                if (!string.IsNullOrWhiteSpace(raw) &&
                    validNames.Contains(raw.Trim()) &&
                    Enum.TryParse(raw.Trim(), true, out TEnum parsed) &&
                    Enum.IsDefined(typeof(TEnum), parsed))
                {
                    return parsed;
                }

                return defaultValue;
            }
            set
            {
                // Stores the member's name; setting a member outside the bound list reads back as
                // defaultValue.
                entry.Value = value.ToString();
            }
        }

        public static RtiDropdownEnumConfig<TEnum> Bind(
            BepInEx.Configuration.ConfigFile config,
            string section,
            string key,
            TEnum defaultValue,
            string description,
            params TEnum[] values)
        {
            // A null or empty params array means every value of the enum is offered.
            TEnum[] actualValues = values != null && values.Length > 0
                ? values
                : GetAllValues();

            string[] valueNames = GetValueNames(actualValues);

            BepInEx.Configuration.ConfigEntry<string> configEntry = ConfigFileOrderManager.Bind(
                config,
                section,
                key,
                defaultValue.ToString(),
                new BepInEx.Configuration.ConfigDescription(
                    description,
                    new BepInEx.Configuration.AcceptableValueList<string>(valueNames)
                )
            );

            return new RtiDropdownEnumConfig<TEnum>(configEntry, defaultValue, valueNames);
        }

        /// <summary>
        /// Copies Enum.GetValues into a typed array in declaration order.
        /// </summary>
        private static TEnum[] GetAllValues()
        {
            Array enumValues = Enum.GetValues(typeof(TEnum));
            TEnum[] result = new TEnum[enumValues.Length];

            for (int i = 0; i < enumValues.Length; i++)
            {
                object raw = enumValues.GetValue(i);

                if (raw is TEnum typed)
                {
                    result[i] = typed;
                }
            }

            return result;
        }

        /// <summary>
        /// Falls back to all enum names when no values are supplied.
        /// </summary>
        private static string[] GetValueNames(TEnum[] values)
        {
            if (values == null || values.Length == 0)
            {
                return Enum.GetNames(typeof(TEnum));
            }

            string[] names = new string[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                names[i] = values[i].ToString();
            }

            return names;
        }
    }

    /// <summary>
    /// Both values are clamped to at least 0 in the constructor, so negative defaults or negative
    /// parsed numbers become 0.
    /// </summary>
    public class TriggerRateLimit
    {
        public int Every { get; private set; }
        public int Maximum { get; private set; }

        public TriggerRateLimit(int every, int maximum)
        {
            Every = Math.Max(0, every);
            Maximum = Math.Max(0, maximum);
        }

        /// <summary>
        /// Examples: "5;2" gives 5 and 2; "5" keeps the default maximum; "x;3" keeps the default
        /// every and takes 3. For ";3", the empty entry is removed, so 3 becomes every and maximum
        /// keeps its default. "-4;1" gives every 0.
        /// </summary>
        public static TriggerRateLimit Parse(string rawValue, int defaultEvery, int defaultMaximum)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return new TriggerRateLimit(defaultEvery, defaultMaximum);
            }

                string[] parts = rawValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            int every = defaultEvery;
            int maximum = defaultMaximum;

            if (parts.Length >= 1 && int.TryParse(parts[0].Trim(), out int parsedEvery))
            {
                every = parsedEvery;
            }

            if (parts.Length >= 2 && int.TryParse(parts[1].Trim(), out int parsedMaximum))
            {
                maximum = parsedMaximum;
            }

            return new TriggerRateLimit(every, maximum);
        }
    }
}
