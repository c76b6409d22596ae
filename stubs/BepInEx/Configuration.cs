/*
 * Stand-in for BepInEx 5's configuration (not BepInEx itself): a config file of [Section] and
 * Key = value lines. Values read from the file wait in OrphanedEntries until a setting of that
 * section and key is bound; Save writes the bound settings with their descriptions and the orphans
 * still held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are not checked here, unlike BepInEx, which throws ArgumentException
        /// when either holds characters such as '=', '[', ']' or a newline.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that min is below max, unlike BepInEx, which throws ArgumentException
        /// when minValue is not lower than maxValue.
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

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();

        /// <summary>Sets the value from its text, as the file or a config manager gives it.</summary>
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description) => _value = Clamp(defaultValue);

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value))
                {
                    return;
                }

                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet)
                {
                    ConfigFile.Save();
                }
            }
        }

        public override string GetSerializedValue() =>
            _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);

        /// <summary>
        /// A value that does not convert throws here, unlike BepInEx, which logs a warning and
        /// keeps the old value.
        /// </summary>
        public override void SetSerializedValue(string value) =>
            Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }

            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        // Values in the file that no bound setting holds (yet).
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntryBase this[string section, string key] =>
            Find(new ConfigDefinition(section, key)) ?? throw new KeyNotFoundException($"No setting [{section}] {key}.");

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (Find(definition) is ConfigEntry<T> bound)
            {
                return bound;
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (OrphanedEntries.TryGetValue(definition, out var stored))
            {
                OrphanedEntries.Remove(definition);
                try
                {
                    entry.SetSerializedValue(stored);
                }
                catch (FormatException)
                {
                    // A value that does not read as the setting's type leaves the default.
                }
            }

            _entries.Add(entry);
            return entry;
        }

        private ConfigEntryBase Find(ConfigDefinition definition) => _entries.FirstOrDefault(e => e.Definition.Equals(definition));

        /// <summary>
        /// Every value read goes into OrphanedEntries, even for a bound setting, so a reload
        /// changes no bound value in this stub; BepInEx sets a bound setting's value directly.
        /// </summary>
        public void Reload()
        {
            var section = string.Empty;
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    var split = line.IndexOf('=');
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = _entries.Select(e => e.Definition.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section)).Distinct();
            foreach (var section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in _entries.Where(e => e.Definition.Section == section))
                {
                    // Only description lines are written, unlike BepInEx, which also writes each
                    // setting's type, default value and acceptable range as # lines.
                    foreach (var line in (entry.Description.Description ?? string.Empty).Split('\n'))
                    {
                        text.Append("## ").AppendLine(line);
                    }

                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue()).AppendLine();
                }

                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                {
                    text.Append(orphan.Key.Key).Append(" = ").AppendLine(orphan.Value).AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
