/*
 * Stand-in for the BepInEx plug-in loader (configuration files), written for this project. A
 * ConfigFile reads its .cfg at construction, keeps values of keys not bound yet, and writes every
 * bound entry back under [Section] headers with its description, type, default and acceptable
 * values as comment lines. Values are bool, int, float or string, in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Section and key are not checked here, while BepInEx's ConfigDefinition throws on characters
    /// such as =, brackets, quotes or line breaks in them.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key)
    {
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // A null description becomes an empty one in this stub, while BepInEx's
            // ConfigDescription throws ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("minValue must not be greater than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigText.Write(MinValue)} to {ConfigText.Write(MaxValue)}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        // A list has no nearest value, so an unlisted value stays invalid and the entry resets it
        // to its default.
        public override object Clamp(object value) => value;
        public override bool IsValid(object value) => value is T v && Array.IndexOf(AcceptableValues, v) >= 0;
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigText.Write(v)));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue,
            ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal abstract void SetValue(object value, bool save);

        internal void SetSerializedValue(string text)
        {
            if (ConfigText.TryRead(text, SettingType, out var value)) SetValue(value, false);
        }

        /// <summary>Clamps a value into range, or gives the default when no clamp can help.</summary>
        protected object Fit(object value)
        {
            var acceptable = Description.AcceptableValues;
            if (acceptable == null) return value;
            value = acceptable.Clamp(value);
            // An unlisted value of an AcceptableValueList falls back to the entry's default here,
            // while in BepInEx that list's Clamp gives its first listed value.
            return acceptable.IsValid(value) ? value : DefaultValue;
        }

        internal void Write(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
                sb.AppendLine("## " + Description.Description.Replace("\r", "").Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + ConfigText.Write(DefaultValue));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            sb.AppendLine(Definition.Key + " = " + ConfigText.Write(BoxedValue));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = (T)Fit(defaultValue);
        }

        public T Value
        {
            get => _value;
            set => SetValue(value, true);
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }

        internal override void SetValue(object value, bool save)
        {
            var fitted = (T)Fit(value);
            if (EqualityComparer<T>.Default.Equals(fitted, _value)) return;
            _value = fitted;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (save && ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }
    }

    public class ConfigFile
    {
        readonly object _lock = new object();
        readonly BepInPlugin _owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = owner;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigText.Supports(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
            var acceptable = configDescription?.AcceptableValues;
            if (acceptable != null && acceptable.ValueType != typeof(T))
                throw new ArgumentException($"Acceptable values of {key} are not of type {typeof(T)}");
            lock (_lock)
            {
                var def = new ConfigDefinition(section, key);
                if (_entries.TryGetValue(def, out var old))
                    return old as ConfigEntry<T> ?? throw new InvalidOperationException($"{def} is already bound with another type");
                var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription ?? new ConfigDescription(""));
                _entries[def] = entry;
                if (_orphans.Remove(def, out var text)) entry.SetSerializedValue(text);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound entries take its values, other keys are kept aside.</summary>
        public void Reload()
        {
            lock (_lock)
            {
                _orphans.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string text = line.Substring(eq + 1).Trim();
                    if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(text);
                    else _orphans[def] = text;
                }
            }
        }

        public void Save()
        {
            lock (_lock)
            {
                var sb = new StringBuilder();
                if (_owner != null)
                {
                    sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                    sb.AppendLine();
                }
                var sections = _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    sb.AppendLine("[" + section + "]");
                    foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                    {
                        sb.AppendLine();
                        entry.Write(sb);
                    }
                    foreach (var orphan in _orphans.Where(o => o.Key.Section == section))
                    {
                        sb.AppendLine();
                        sb.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    }
                    sb.AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }
    }

    /// <summary>Turns values into .cfg text and back; strings escape backslashes and line breaks.</summary>
    static class ConfigText
    {
        /// <summary>
        /// Only these four types can be bound in this stub, so Bind throws for others, such as
        /// enums, double or long, which BepInEx's converter handles.
        /// </summary>
        public static bool Supports(Type t) => t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(string);

        public static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(bool) && bool.TryParse(text, out var b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) value = f;
            else if (type == typeof(string)) value = Unescape(text);
            return value != null;
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    c = s[++i];
                    c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
