/*
 * Replacement for BepInEx's configuration file (BepInEx is not here): a .cfg file of "[Section]"
 * headings and "key = value" lines. Bind returns a typed entry holding the stored value (or the
 * default), values read that no Bind claimed are kept as orphans and written back, and every
 * change to an entry saves the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A setting's place: its section and key, compared by value.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }
        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>A setting's help text, allowed values and free-form tags.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    /// <summary>The values a setting accepts.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        /// <summary>The nearest accepted value.</summary>
        public abstract object Clamp(object value);
        /// <summary>The comment line written above the setting.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Accepts values from MinValue to MaxValue.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue is larger than maxValue.");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString()
            => $"# Acceptable value range: From {Convert.ToString(MinValue, CultureInfo.InvariantCulture)} to {Convert.ToString(MaxValue, CultureInfo.InvariantCulture)}";
    }

    /// <summary>A bound setting, untyped.</summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as written in the file.</summary>
        public string GetSerializedValue() => Serialize(BoxedValue, SettingType);
        internal string SerializedDefault => Serialize(DefaultValue, SettingType);
        /// <summary>Parses the text into the value; unreadable text keeps the current value.</summary>
        public void SetSerializedValue(string value)
        {
            if (TryParse(value, SettingType, out var parsed)) BoxedValue = parsed;
        }

        /// <summary>bool as "true"/"false", float round-trip and numbers in invariant culture, enums by name.</summary>
        protected static string Serialize(object value, Type type)
            => value switch
            {
                null => "",
                bool b => b ? "true" : "false",
                float f => f.ToString("R", CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture),
            };

        /// <summary>Reads bool, float, int, string and enum text; false when it can't.</summary>
        protected static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            if (text == null) return false;
            text = text.Trim();
            if (type == typeof(string)) value = text;
            else if (type == typeof(bool) && bool.TryParse(text, out var b)) value = b;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) value = f;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) value = i;
            else if (type.IsEnum && Enum.TryParse(type, text, true, out var e)
                && (Enum.IsDefined(type, e) || type.IsDefined(typeof(FlagsAttribute), false))) value = e;
            return value != null;
        }
    }

    /// <summary>A bound setting of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
            => _value = Clamp(defaultValue);

        /// <summary>Raised (sender: this entry) after Value changes.</summary>
        public event EventHandler SettingChanged;

        /// <summary>The setting; a new value is clamped to the acceptable values, and a change saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>Takes the stored text quietly (no event, no save); unreadable text keeps the value.</summary>
        internal void Load(string raw)
        {
            if (TryParse(raw, typeof(T), out var parsed)) _value = Clamp((T)parsed);
        }

        private T Clamp(T value)
            => Description.AcceptableValues is { } range && value is not null ? (T)range.Clamp(value) : value;
    }

    /// <summary>A plugin's settings file.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<string> _sections = new List<string>();

        /// <summary>Opens the file, reading it when it exists; otherwise writes it now when saveOnInit.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Values read from the file that no Bind has claimed; written back by Save.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>The bound entry at section and key; KeyNotFoundException when not bound.</summary>
        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        /// <summary>
        /// Binds a setting: the same entry when already bound, else a new one holding the file's
        /// value (or the default), which stops being an orphan. Saves the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (OrphanedEntries.TryGetValue(definition, out var raw))
            {
                entry.Load(raw);
                OrphanedEntries.Remove(definition);
            }
            _entries.Add(definition, entry);
            Seen(section);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes a header, then each section in name order: its bound entries with
        /// their description, type, default and range comments, then its orphans.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("## Settings file for " + Path.GetFileNameWithoutExtension(ConfigFilePath)).AppendLine();
            foreach (var section in _sections.OrderBy(s => s, StringComparer.Ordinal))
            {
                var entries = _entries.Values.Where(e => e.Definition.Section == section).ToList();
                var orphans = OrphanedEntries.Where(o => o.Key.Section == section).ToList();
                if (entries.Count == 0 && orphans.Count == 0) continue;
                text.AppendLine($"[{section}]");
                foreach (var e in entries)
                {
                    text.AppendLine();
                    if (e.Description.Description.Length > 0)
                        foreach (var line in e.Description.Description.Replace("\r", "").Split('\n'))
                            text.AppendLine("## " + line);
                    text.AppendLine("# Setting type: " + e.SettingType.Name);
                    text.AppendLine("# Default value: " + e.SerializedDefault);
                    if (e.Description.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{e.Definition.Key} = {e.GetSerializedValue()}");
                }
                foreach (var o in orphans)
                    text.AppendLine().AppendLine($"{o.Key.Key} = {o.Value}");
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>Reads "[Section]" headings and "key = value" lines into the orphans; '#' lines are comments.</summary>
        private void Read()
        {
            var section = "";
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                Seen(section);
            }
        }

        private void Seen(string section)
        {
            if (!_sections.Contains(section)) _sections.Add(section);
        }
    }
}
