// Stand-in for BepInEx (BepInEx.Configuration): settings bound in memory with their defaults, a
// value saved in the .cfg winning, and written back to that file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for settings not bound yet.
        private readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        /// <summary>
        /// BepInEx throws an ArgumentException when it has no converter for T, but this stub binds
        /// any type and falls back on Convert in TypeConverter.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(configDefinition, out var existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphaned.Remove(configDefinition, out var saved))
                entry.SetSerializedValue(saved);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            // A setting bound with another type gives false here, whereas BepInEx casts the stored
            // entry and throws InvalidCastException.
            entry = entries.TryGetValue(new ConfigDefinition(section, key), out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        /// <summary>
        /// Unlike BepInEx, this stub does not clear values orphaned by an earlier load first, and
        /// raises no ConfigReloaded event after the file is read.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                var split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2)
                    continue;
                var definition = new ConfigDefinition(section, split[0].Trim());
                if (entries.TryGetValue(definition, out var entry))
                    entry.SetSerializedValue(split[1].Trim());
                else
                    orphaned[definition] = split[1].Trim();
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            var values = entries.ToDictionary(pair => pair.Key, pair => pair.Value.GetSerializedValue());
            foreach (var pair in orphaned)
                values.TryAdd(pair.Key, pair.Value);
            foreach (var section in values.GroupBy(pair => pair.Key.Section).OrderBy(group => group.Key))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (var pair in section.OrderBy(pair => pair.Key.Key))
                {
                    if (entries.TryGetValue(pair.Key, out var entry))
                    {
                        if (!string.IsNullOrEmpty(entry.Description.Description))
                            text.Append("## ").AppendLine(entry.Description.Description.Replace("\n", "\n## "));
                        text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                        text.Append("# Default value: ").AppendLine(TypeConverter.ToString(entry.DefaultValue, entry.SettingType));
                    }
                    text.Append(pair.Key.Key).Append(" = ").AppendLine(pair.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>
        /// Here the handlers run before the save, so an exception from one skips the rest and the
        /// save; BepInEx saves first, then calls each handler and logs any exception it throws.
        /// </summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet)
                Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
        public bool Remove(ConfigDefinition key) => entries.Remove(key);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// This stub does no check of section or key, whereas BepInEx throws for a null name, for
        /// one with leading or trailing whitespace, or for one holding characters such as '=', '[',
        /// ']' or a newline.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        /// <summary>
        /// A null description becomes an empty one here, whereas BepInEx throws
        /// ArgumentNullException.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => TypeConverter.ToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TypeConverter.ToValue(value, SettingType);
            }
            catch (Exception e)
            {
                Logging.Logger.Write(Logging.LogLevel.Warning, "BepInEx", $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value))
                    return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            if (MaxValue.CompareTo(value) < 0)
                return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
    }

    public struct KeyboardShortcut
    {
        // The main key first, then the modifiers.
        private readonly KeyCode[] _allKeys;

        /// <summary>
        /// Keys are stored as given here; BepInEx drops duplicates and any repeat of the main key
        /// and sorts the modifiers.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _allKeys = new[] { mainKey }.Concat(modifiers).ToArray();
        }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _allKeys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        // The main key went down this frame while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>
        /// A shortcut with no main key reads "None" here, whereas BepInEx shows "Not set".
        /// </summary>
        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", _allKeys);
    }

    // How a setting's value is written to and read from the .cfg file.
    internal static class TypeConverter
    {
        internal static string ToString(object value, Type type)
        {
            // Strings are written unescaped here; BepInEx escapes backslashes, quotes, tabs and
            // newlines and unescapes them when reading.
            if (type == typeof(string))
                return (string)value ?? "";
            if (type == typeof(bool))
                return value.ToString().ToLowerInvariant();
            if (value is Color color)
                return string.Concat(new[] { color.r, color.g, color.b, color.a }.Select(part => ((byte)Math.Round(Math.Clamp(part, 0f, 1f) * 255)).ToString("X2")));
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object ToValue(string value, Type type)
        {
            if (type == typeof(string))
                return value;
            if (type.IsEnum)
                return Enum.Parse(type, value, true);
            if (type == typeof(Color))
            {
                var parts = Convert.FromHexString(value.TrimStart('#'));
                return new Color(parts[0] / 255f, parts[1] / 255f, parts[2] / 255f, parts.Length > 3 ? parts[3] / 255f : 1f);
            }
            if (type == typeof(KeyboardShortcut))
            {
                var keys = value.Split('+').Select(key => (KeyCode)Enum.Parse(typeof(KeyCode), key.Trim(), true)).ToArray();
                return keys[0] == KeyCode.None ? new KeyboardShortcut() : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
