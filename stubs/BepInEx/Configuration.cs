// Stand-in for BepInEx's configuration (ConfigFile, ConfigEntry, descriptions and ranges): the
// .cfg file is read when it exists, and Save writes every entry with its description, default and
// range. Written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Takes any section and key as given, unlike BepInEx, which throws on null and on
        /// characters that would break the file's lines, such as '=', '[' or a line break.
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
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue,
            ConfigDescription description)
        {
            ConfigFile = file;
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

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);

        /// <summary>
        /// Text that does not parse throws here, unlike BepInEx, which logs a warning and leaves
        /// the value as it was; in this stub only Bind catches it.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = ConfigFile.Read(value, SettingType);

        protected object Clamp(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        // Clamped by the entry's range; a change raises the entry's and the file's SettingChanged.
        public T Value
        {
            get => _value;
            set
            {
                var clamped = (T)Clamp(value);
                if (Equals(_value, clamped))
                    return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _read = new Dictionary<ConfigDefinition, string>();
        private readonly string _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = configPath;
            _owner = owner == null ? "" : "## Settings file was created by plugin " + owner.Name + " v" + owner.Version +
                                          Environment.NewLine + "## Plugin GUID: " + owner.GUID + Environment.NewLine;
            if (File.Exists(configPath))
                Load();
            // Saves even when the file was just read, which rewrites it with only the header
            // because no entry is bound yet; BepInEx saves on init only when the file does not
            // exist.
            if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            // A value read from the file is taken through the entry, so its range clamps it.
            if (_read.TryGetValue(definition, out var text))
            {
                try
                {
                    entry.SetSerializedValue(text);
                }
                catch (Exception)
                {
                }
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(new ConfigDefinition(section, key), out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet)
                Save();
        }

        private void Load()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0)
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var eq = line.IndexOf('=');
                if (eq > 0)
                    _read[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        // Writes every entry, section by section, with its description, type, default and range.
        public void Save()
        {
            var text = new StringBuilder(_owner);
            // Only bound entries are written, so values read from the file for keys that no Bind
            // has asked for are dropped from it; BepInEx keeps such orphaned values and writes
            // them back.
            foreach (var section in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine().Append('[').Append(section.Key).AppendLine("]");
                foreach (var entry in section)
                {
                    text.AppendLine();
                    if (!string.IsNullOrEmpty(entry.Description.Description))
                        text.Append("## ").AppendLine(entry.Description.Description.Replace("\n", "\n## "));
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(Write(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.GetSerializedValue());
                }
            }
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        internal static object Read(string text, Type type) =>
            type == typeof(bool) ? bool.Parse(text) : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
    }
}
