// A small working replacement for BepInEx 5's configuration types (BepInEx.Configuration), for this
// project's tests and example: a ConfigFile that reads and writes BepInEx's .cfg format, typed
// entries clamped by their range, and change events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>A setting's section and key; two definitions are equal when both match.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public override string ToString() => Section + "." + Key;
    }

    /// <summary>What a setting is for: its text, acceptable values and tags (for config managers).</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    /// <summary>The values a setting may take.</summary>
    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value.</summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>The comment line that describes the acceptable values in the file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>The values from MinValue to MaxValue, both included.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue is below minValue", nameof(maxValue));
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigText.Write(MinValue) + " to " + ConfigText.Write(MaxValue);
    }

    /// <summary>Tells which setting changed.</summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>A setting of a config file, whatever its type.</summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue,
            ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        /// <summary>The value as an object; setting it is setting the typed Value.</summary>
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as written in the file.</summary>
        public string GetSerializedValue() => ConfigText.Write(BoxedValue);

        /// <summary>Sets the value from its text in the file; text that does not parse is ignored.</summary>
        public void SetSerializedValue(string value)
        {
            if (TryParse(value, out object parsed))
            {
                BoxedValue = parsed;
            }
        }

        /// <summary>Takes the value stored in the file when the entry is bound, raising nothing.</summary>
        internal abstract void Load(string value);

        internal bool TryParse(string value, out object parsed)
        {
            if (ConfigText.TryRead(value, SettingType, out parsed))
            {
                return true;
            }
            ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: "
                + value);
            return false;
        }

        /// <summary>Writes the entry's comment lines and its "Key = value" line.</summary>
        internal void WriteTo(StringBuilder text)
        {
            if (Description.Description.Length > 0)
            {
                text.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            }
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + ConfigText.Write(DefaultValue));
            if (Description.AcceptableValues != null)
            {
                text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
            text.AppendLine(Definition.Key + " = " + GetSerializedValue());
        }
    }

    /// <summary>A typed setting of a config file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>Raised when the value changes, before the file's SettingChanged.</summary>
        public event EventHandler SettingChanged;

        /// <summary>
        /// The value. A new one is clamped into the range; a real change raises the entry's, then
        /// the file's SettingChanged, then saves the file.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                SettingChangedEventArgs args = new SettingChangedEventArgs(this);
                ConfigFile.Raise(SettingChanged, handler => ((EventHandler)handler)(this, args));
                ConfigFile.OnSettingChanged(this, args);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void Load(string value)
        {
            if (TryParse(value, out object parsed))
            {
                _value = Clamp((T)parsed);
            }
        }

        private T Clamp(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>A settings file in BepInEx's .cfg format: read when created, saved after each Bind and change.</summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly BepInPlugin _owner;

        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _byDefinition =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values in the file that no Bind has asked for yet, kept and written back.</summary>
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        /// <summary>Reads the file if it exists; otherwise, with saveOnInit, writes it at once.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath))
            {
                Read();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>Raised for a changed value, after the entry's own SettingChanged.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public string ConfigFilePath { get; }

        /// <summary>Whether Bind and value changes save the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>The definitions of the bound entries, in order of binding.</summary>
        public IEnumerable<ConfigDefinition> Keys => _entries.Select(e => e.Definition).ToList();

        /// <summary>The bound entry of that definition.</summary>
        public ConfigEntryBase this[ConfigDefinition key] => _byDefinition[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry: its value from the file (clamped) or the default; the same entry when bound again.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (_byDefinition.TryGetValue(definition, out ConfigEntryBase bound))
            {
                return (ConfigEntry<T>)bound;
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (_orphans.Remove(definition, out string stored))
            {
                entry.Load(stored);
            }
            _entries.Add(entry);
            _byDefinition.Add(definition, entry);
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>Writes the header, then each section in order of first bind: its entries, its unbound values.</summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                text.AppendLine("## Plugin GUID: " + _owner.GUID);
                text.AppendLine();
            }
            IEnumerable<string> sections = _entries.Select(e => e.Definition.Section).Concat(_orphans.Keys.Select(d => d.Section));
            foreach (string section in sections.Distinct())
            {
                text.AppendLine("[" + section + "]");
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Definition.Section == section))
                {
                    text.AppendLine();
                    entry.WriteTo(text);
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans.Where(o => o.Key.Section == section))
                {
                    text.AppendLine();
                    text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                }
                text.AppendLine();
            }

            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>Raises the file's SettingChanged for a changed entry, then saves.</summary>
        internal void OnSettingChanged(ConfigEntryBase entry, SettingChangedEventArgs args)
        {
            Raise(SettingChanged, handler => ((EventHandler<SettingChangedEventArgs>)handler)(entry, args));
            if (SaveOnConfigSet)
            {
                Save();
            }
        }

        /// <summary>Calls each handler; as in BepInEx, one that throws is logged and the rest still run.</summary>
        internal static void Raise(Delegate handlers, Action<Delegate> call)
        {
            foreach (Delegate handler in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    call(handler);
                }
                catch (Exception e)
                {
                    Log.LogError(e);
                }
            }
        }

        /// <summary>Keeps each "Key = value" of the file, under the "[Section]" above it, until bound.</summary>
        private void Read()
        {
            string section = string.Empty;
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#", StringComparison.Ordinal) && line.IndexOf('=') > 0)
                {
                    int split = line.IndexOf('=');
                    ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    _orphans[definition] = line.Substring(split + 1).Trim();
                }
            }
        }
    }

    /// <summary>How values are written in the file and read back: invariant culture, lower-case bools.</summary>
    internal static class ConfigText
    {
        internal static string Write(object value)
        {
            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }
            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }
            return value?.ToString() ?? string.Empty;
        }

        /// <summary>Reads strings, enums (by name, any case), bools and numbers; false for text that doesn't fit.</summary>
        internal static bool TryRead(string text, Type type, out object value)
        {
            try
            {
                if (type == typeof(string))
                {
                    value = text;
                }
                else if (type.IsEnum)
                {
                    value = Enum.Parse(type, text, true);
                }
                else if (type == typeof(bool))
                {
                    value = bool.Parse(text);
                }
                else
                {
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException
                || e is OverflowException)
            {
                value = null;
                return false;
            }
        }
    }
}
