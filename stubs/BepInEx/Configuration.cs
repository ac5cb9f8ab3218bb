// Stand-in for BepInEx.Core configuration (not the real assembly): ConfigFile, ConfigEntry<T>,
// ConfigDefinition/ConfigDescription and the acceptable-value checks. The file is read when it
// exists (a value in the file wins over the bind default), and the whole file is written back in
// the loader's layout on every bind and every value change; entries in the file that nobody bound
// are kept. Values convert with the invariant culture.
// HOST-FACING: ConfigFile.Reload() rereads the file (raising SettingChanged for changed values).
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

    public class ConfigDescription
    {
        /// <summary>
        /// This constructor takes no tags, unlike BepInEx, which also accepts a params array of
        /// tags after the acceptable values.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
            => $"# Acceptable value range: From {TomlConvert.ToString(MinValue, typeof(T))} to {TomlConvert.ToString(MaxValue, typeof(T))}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null) throw new ArgumentNullException(nameof(acceptableValues));
            if (acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));

        public override string ToDescriptionString()
            => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlConvert.ToString(x, typeof(T))));
    }

    /// <summary>
    /// These event args carry nothing, unlike BepInEx, whose SettingChangedEventArgs holds the
    /// changed entry in ChangedSetting. Handlers here must use the sender to learn which setting
    /// changed.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("AcceptableValues has a different type than the setting");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlConvert.ToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlConvert.FromString(value, SettingType); }
            catch (Exception e)
            {
                // A value that fails to parse is written to the console here, where BepInEx logs
                // it as a warning through its own logger. In both, the entry keeps its old value.
                Console.WriteLine($"[Warning:  BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value)
            => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender);

        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlConvert.ToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged(this);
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
        private readonly object _ioLock = new();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly List<ConfigDefinition> _order = new();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new();
        private readonly List<ConfigDefinition> _orphanOrder = new();
        private readonly BepInPlugin _owner;
        private bool _suppressSave, _suppressEvents;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlConvert.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            ConfigEntry<T> entry;
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out var existing))
                    return (ConfigEntry<T>)existing;
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                _order.Add(configDefinition);
                if (_orphans.TryGetValue(configDefinition, out var stored))
                {
                    RemoveOrphan(configDefinition);
                    // Taking the value from the file is not a change: no event, one save below.
                    _suppressSave = _suppressEvents = true;
                    try { entry.SetSerializedValue(stored); }
                    finally { _suppressSave = _suppressEvents = false; }
                }
                Save();
            }
            return entry;
        }

        /// <summary>
        /// No ConfigReloaded event is raised after the reread, unlike BepInEx. Only SettingChanged
        /// fires, and only for bound entries whose value actually changed.
        /// </summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphans.Clear();
                _orphanOrder.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    if (!_orphans.ContainsKey(def)) _orphanOrder.Add(def);
                    _orphans[def] = line.Substring(eq + 1).Trim();
                }

                // A changed value raises SettingChanged, but the file just read is not rewritten.
                _suppressSave = true;
                try
                {
                    foreach (var def in _order)
                    {
                        if (!_orphans.TryGetValue(def, out var stored)) continue;
                        RemoveOrphan(def);
                        _entries[def].SetSerializedValue(stored);
                    }
                }
                finally { _suppressSave = false; }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var writer = new StringWriter(CultureInfo.InvariantCulture) { NewLine = Environment.NewLine };
                if (_owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    writer.WriteLine($"## Plugin GUID: {_owner.GUID}");
                    writer.WriteLine();
                }

                var all = _order.Select(d => (def: d, entry: _entries[d], value: _entries[d].GetSerializedValue()))
                    .Concat(_orphanOrder.Select(d => (def: d, entry: (ConfigEntryBase)null, value: _orphans[d])));
                foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine($"[{section.Key}]");
                    foreach (var item in section)
                    {
                        writer.WriteLine();
                        item.entry?.WriteDescription(writer);
                        writer.WriteLine($"{item.def.Key} = {item.value}");
                    }
                    writer.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, writer.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender)
        {
            if (!_suppressSave) Save();
            var handlers = SettingChanged;
            if (handlers == null || _suppressEvents) return;
            var args = new SettingChangedEventArgs();
            foreach (EventHandler<SettingChangedEventArgs> handler in handlers.GetInvocationList())
            {
                try { handler(sender, args); }
                catch (Exception e) { Console.WriteLine($"[Error  :   BepInEx] SettingChanged handler threw: {e}"); }
            }
        }

        private void RemoveOrphan(ConfigDefinition def)
        {
            _orphans.Remove(def);
            _orphanOrder.Remove(def);
        }
    }

    // The loader's TomlTypeConverter, cut down to the types the plug-in binds.
    internal static class TomlConvert
    {
        /// <summary>
        /// Only these types can be bound in this stub. Binding any other type throws here.
        /// BepInEx's converter also handles the other integral types and decimal, so a bind that
        /// succeeds there can fail here.
        /// </summary>
        public static bool CanConvert(Type type)
            => type == typeof(bool) || type == typeof(string) || type == typeof(float) || type == typeof(double)
               || type == typeof(int) || type == typeof(long) || type.IsEnum;

        public static string ToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object FromString(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(long)) return long.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            throw new InvalidOperationException($"Cannot convert to type {type.Name}");
        }

        private static string Escape(string s)
            => s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
            }
            return sb.ToString();
        }
    }
}
