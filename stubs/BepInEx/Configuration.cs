// Stand-in for BepInEx.Configuration (BepInEx): config files, entries, ranges, keyboard shortcuts. Not the real BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract partial class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal minimum and maximum values are accepted here. BepInEx's own range throws
            // unless the minimum is strictly lower than the maximum.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlTypeConverter.ToText(MinValue)
            + " to " + TomlTypeConverter.ToText(MaxValue);
    }

    public sealed partial class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = ClampValue(defaultValue);
        }

        public string GetSerializedValue() => TomlTypeConverter.ToText(BoxedValue);

        /// <summary>Text that does not convert leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            if (TomlTypeConverter.TryParse(value, SettingType, out object parsed)) BoxedValue = parsed;
        }

        protected object ClampValue(object value)
        {
            var range = Description.AcceptableValues;
            return range != null && value != null ? range.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile?.OnSettingChanged(sender, this);
        }

        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                text.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(TomlTypeConverter.ToText(DefaultValue)).Append('\n');
            if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
                text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        /// <summary>Raised when Value changes.</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = (T)DefaultValue;
        }

        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(clamped, this.value)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>Takes the file's text as the starting value, raising nothing.</summary>
        internal void Init(string text)
        {
            if (TomlTypeConverter.TryParse(text, typeof(T), out object parsed)) value = (T)ClampValue(parsed);
        }
    }

    /// <summary>A .cfg file: "[Section]" headers and "Key = value" lines, with "#" comments.</summary>
    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> order = new List<ConfigEntryBase>();
        /// <summary>Values read from the file for keys not bound (yet).</summary>
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private bool loading;

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        /// <summary>Save after any entry's Value changes.</summary>
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, description);

        /// <summary>The entry bound before under this definition, or a new one holding the file's value if it has one.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            if (entries.TryGetValue(definition, out var old))
                return old as ConfigEntry<T> ?? throw new InvalidOperationException(definition + " is bound as " + old.SettingType.Name);
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            entries[definition] = entry;
            order.Add(entry);
            if (orphans.TryGetValue(definition, out string text))
            {
                orphans.Remove(definition);
                entry.Init(text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
            => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public bool TryGetEntry<T>(ConfigDefinition definition, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(definition, out var found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        /// <summary>Re-reads the file: bound entries take its values (raising SettingChanged where they change), others are kept for later binds.</summary>
        public void Reload()
        {
            bool was = loading;
            loading = true;
            try
            {
                orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                    else orphans[def] = value;
                }
            }
            finally { loading = was; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every entry (and every unbound value read from the file), sections sorted, keys in bind order.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            if (OwnerMetadata != null)
                text.Append("## Settings file was created by plugin ").Append(OwnerMetadata.Name).Append(" v").Append(OwnerMetadata.Version)
                    .Append('\n').Append("## Plugin GUID: ").Append(OwnerMetadata.GUID).Append("\n\n");
            var sections = order.Select(e => e.Definition.Section).Concat(orphans.Keys.Select(d => d.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (var entry in order.Where(e => e.Definition.Section == section))
                {
                    text.Append('\n');
                    entry.WriteDescription(text);
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                }
                foreach (var orphan in orphans.Where(o => o.Key.Section == section))
                    text.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                text.Append('\n');
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !loading) Save();
        }
    }

    /// <summary>Text form of the supported setting types: bool, numbers (invariant culture), string, enums, KeyboardShortcut.</summary>
    public static partial class TomlTypeConverter
    {
        /// <summary>
        /// Only strings, booleans, primitive numbers, decimal, enums and KeyboardShortcut convert
        /// here. Binding a Color, Vector2, Vector3, Vector4 or Quaternion therefore throws in this
        /// stub, although BepInEx converts those types.
        /// </summary>
        public static bool CanConvert(Type type) => type == typeof(string) || type == typeof(bool) || type.IsEnum
            || type == typeof(KeyboardShortcut) || (type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type)) || type == typeof(decimal);

        public static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case IFormattable f when !(value is Enum): return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            text = text?.Trim() ?? "";
            try
            {
                if (type == typeof(string)) value = Unescape(text);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                return false;
            }
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                char n = text[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }

    /// <summary>A main key plus modifier keys that must be held with it.</summary>
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Enumerable.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        /// <summary>"B", or "LeftShift + B": modifiers first, joined by " + ".</summary>
        public override string ToString() => string.Join(" + ", Modifiers.Concat(new[] { MainKey }));

        /// <summary>Parses ToString's text (case ignored); text that does not parse gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                var keys = (text ?? "").Split('+').Select(s => s.Trim()).Where(s => s.Length > 0)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
            }
            catch (ArgumentException) { return Empty; }
        }

        public bool Equals(KeyboardShortcut o) => MainKey == o.MainKey && Modifiers.SequenceEqual(o.Modifiers);
        public override bool Equals(object o) => o is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}
