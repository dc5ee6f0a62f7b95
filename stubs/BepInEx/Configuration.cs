// Stand-in for BepInEx's settings file, doing the real work: values are read from the user's file under
// [section] and key, parsed in the invariant culture (enums by name), clamped to their range, and the file is
// written back with every bound entry, its description, default and range.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx's constructor throws unless the minimum is below the maximum, but this stub
        /// accepts any pair, including reversed bounds.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToString() =>
            $"From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        internal abstract Type SettingType { get; }
        internal abstract string Text(bool defaultValue);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value = default!;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            _file = file;
            DefaultValue = defaultValue;
        }

        public T DefaultValue { get; }

        /// <summary>Setting it clamps the value to the range and saves the file.</summary>
        public T Value
        {
            get => _value;
            // This stub saves on every set, even when the value is unchanged, and raises no
            // SettingChanged event. BepInEx returns early when the new value equals the old one.
            set
            {
                _value = Description.AcceptableValues is { } range ? (T)range.Clamp(value!) : value;
                _file.Save();
            }
        }

        internal override Type SettingType => typeof(T);
        internal override string Text(bool defaultValue) => ConfigFile.Format(defaultValue ? DefaultValue : _value);
    }

    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && eq > 0) _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry holds what the file has under [section] for key, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // If the same section and key are bound twice, this stub adds a second entry, and Save
            // then writes that key twice. BepInEx instead returns the entry that is already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            entry.Value = _read.TryGetValue((section, key), out string? text) && Parse(text, typeof(T)) is T v
                ? v : defaultValue;
            return entry;
        }

        private static object? Parse(string text, Type type)
        {
            var ci = CultureInfo.InvariantCulture;
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.TryParse(text, out bool b) ? b : null;
            if (type == typeof(int)) return int.TryParse(text, NumberStyles.Integer, ci, out int i) ? i : null;
            if (type == typeof(float)) return float.TryParse(text, NumberStyles.Float, ci, out float f) ? f : null;
            return type.IsEnum && Enum.TryParse(type, text, true, out object? e) ? e : null;
        }

        internal static string Format(object? value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// This stub writes back only the bound entries, so keys that were read from the file but
        /// never bound are lost. BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var e in section)
                {
                    sb.AppendLine("## " + e.Description.Description);
                    sb.AppendLine("# Default value: " + e.Text(true));
                    if (e.Description.AcceptableValues != null)
                        sb.AppendLine("# Acceptable value range: " + e.Description.AcceptableValues);
                    if (e.SettingType.IsEnum)
                        sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                    sb.AppendLine(e.Key + " = " + e.Text(false)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, sb.ToString());
        }
    }
}
