// Stands in for the BepInEx 5 mod loader (namespaces BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Bootstrap): a plain stand-in written from the callers in src/. It holds only what src/ calls
// (see ../../shared/surface.txt) plus the few members the host's part needs to drive it:
// Paths.SetRoot, the settable PluginInfo members, ManualLogSource.LogEvent / Log and the
// LogLevel / LogEventArgs types. ConfigFile really reads and writes its .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a plug-in class: its unique id, its visible name and its version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version v;
            this.Version = System.Version.TryParse(Version, out v) ? v : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        /// <summary>Null when the string given is not a plain dotted version.</summary>
        public Version Version { get; protected set; }
    }

    /// <summary>
    /// The base of every plug-in. The constructor reads the class's BepInPlugin attribute, opens the
    /// plug-in's config file (&lt;GUID&gt;.cfg under Paths.ConfigPath) and names the log source after it.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>(false);
            if (metadata == null)
                throw new InvalidOperationException(GetType().FullName + " is not loadable: a plug-in class needs its BepInPlugin attribute.");

            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }

    /// <summary>The loader's folders. The host sets the root; the default is ./BepInEx.</summary>
    public static class Paths
    {
        private static string _root = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");

        public static string BepInExRootPath { get { return _root; } }

        public static string ConfigPath { get { return Path.Combine(_root, "config"); } }

        /// <summary>Host: sets the BepInEx folder (made absolute; created when first written to).</summary>
        public static void SetRoot(string root)
        {
            _root = Path.GetFullPath(root);
        }
    }

    /// <summary>What the loader knows about one loaded plug-in.</summary>
    public class PluginInfo
    {
        public PluginInfo() { }

        public PluginInfo(BepInPlugin metadata) { Metadata = metadata; }

        public BepInPlugin Metadata { get; set; }

        /// <summary>The plug-in's component once it exists.</summary>
        public BaseUnityPlugin Instance { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>The loader. Its list of plug-ins, keyed by GUID, is filled by the host's part.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    /// <summary>One written log line: its level, its source and what was logged.</summary>
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        /// <summary>The console line, e.g. "[Info   :EXTRA SHOP ITEMS] text" (level padded to 7, name to 10).</summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "[{0,-7}:{1,10}] {2}", Level, Source.SourceName, Data);
        }
    }

    /// <summary>A named log source. Each line goes to Console.Out and to the static LogEvent.</summary>
    public class ManualLogSource
    {
        private static readonly object Gate = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>Raised for every line written by any source (sender: the source).</summary>
        public static event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            string line = args.ToString();
            EventHandler<LogEventArgs> handlers;
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                handlers = LogEvent;
            }
            if (handlers != null) handlers(this, args);
        }

        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Section and key of one setting; equal when both are equal.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] InvalidChars = { '=', '\n', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        private static void Check(string value, string name)
        {
            if (value == null) throw new ArgumentNullException(name);
            if (value != value.Trim())
                throw new ArgumentException("\"" + value + "\" starts or ends with a blank, which the file would not keep", name);
            if (value.IndexOfAny(InvalidChars) >= 0)
                throw new ArgumentException("\"" + value + "\" holds a character that would break its line in the file", name);
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            if (ReferenceEquals(other, null)) return false;
            return string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }

        public override int GetHashCode()
        {
            unchecked { return (Section.GetHashCode() * 397) ^ Key.GetHashCode(); }
        }

        public override string ToString() { return Section + "." + Key; }
    }

    /// <summary>The text written above a setting and its accepted values.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        internal static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    /// <summary>What values a setting accepts.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        /// <summary>The comment line written above the setting in the file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>Values from MinValue to MaxValue, both included.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0)
                throw new ArgumentException("a range of " + minValue + " to " + maxValue + " is empty: the least must come first");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TomlText.ToText(MinValue, typeof(T)) +
                   " to " + TomlText.ToText(MaxValue, typeof(T));
        }
    }

    /// <summary>One bound setting, without its type.</summary>
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException(Definition + " holds " + SettingType.Name + " values, but its range is of " +
                                            Description.AcceptableValues.ValueType.Name);
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        /// <summary>The value as written to the file.</summary>
        public string GetSerializedValue()
        {
            return TomlText.ToText(BoxedValue, SettingType);
        }

        /// <summary>Parses the text as the file holds it; text that does not parse is ignored with a warning.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = TomlText.FromText(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning(Definition + ": \"" + value + "\" is no " + SettingType.Name + " (" + e.Message +
                                          "); the value is left as it was");
                return;
            }
            BoxedValue = parsed;
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        /// <summary>Called after the value changed: raises the event, then saves the file when SaveOnConfigSet.</summary>
        protected void OnSettingChanged(object sender)
        {
            RaiseSettingChanged(sender);
            ConfigFile.EntryChanged(this);
        }

        internal abstract void RaiseSettingChanged(object sender);

        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\r\n", "\n").Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            string def = TomlText.ToText(DefaultValue, SettingType);
            writer.WriteLine(def.Length == 0 ? "# Default value:" : "# Default value: " + def);
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
        }
    }

    /// <summary>One bound setting of type T.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = (T)ClampValue(defaultValue);
        }

        /// <summary>Raised after Value changed (sender: this entry).</summary>
        public event EventHandler SettingChanged;

        /// <summary>
        /// Setting clamps to the acceptable values; an equal value does nothing. A change raises
        /// SettingChanged and then saves the file when the file's SaveOnConfigSet is on.
        /// </summary>
        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        internal override void RaiseSettingChanged(object sender)
        {
            EventHandler handlers = SettingChanged;
            if (handlers == null) return;
            // Each handler runs on its own; one that throws is logged and the others still run.
            foreach (EventHandler h in handlers.GetInvocationList())
            {
                try { h(sender, EventArgs.Empty); }
                catch (Exception e) { ConfigFile.Log.LogError(e); }
            }
        }
    }

    /// <summary>
    /// A .cfg file of settings. Read when created (if it exists); written by Save. Values found on disk
    /// but not bound (orphaned entries) are kept and written back. Sections are written in the order
    /// they were first bound, then sections that hold only orphaned entries, in file order.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object _ioLock = new object();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _byDefinition = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from disk that nothing has bound (yet), in file order.
        private readonly List<KeyValuePair<ConfigDefinition, string>> _orphans = new List<KeyValuePair<ConfigDefinition, string>>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When on (the default), every change of a value and every new Bind writes the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        private ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        {
            if (!TomlText.CanConvert(typeof(T)))
                throw new ArgumentException(typeof(T) + " values cannot be written to a .cfg file.");

            lock (_ioLock)
            {
                ConfigEntryBase existing;
                if (_byDefinition.TryGetValue(definition, out existing))
                {
                    // A second Bind of the same section and key returns the first entry.
                    var typed = existing as ConfigEntry<T>;
                    if (typed == null)
                        throw new InvalidOperationException("Setting " + definition + " is already bound as " +
                                                            existing.SettingType.Name + ", not " + typeof(T).Name + ".");
                    return typed;
                }

                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries.Add(entry);
                _byDefinition.Add(definition, entry);

                int orphan = _orphans.FindIndex(o => o.Key.Equals(definition));
                if (orphan >= 0)
                {
                    string saved = _orphans[orphan].Value;
                    _orphans.RemoveAt(orphan);
                    bool was = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    try { entry.SetSerializedValue(saved); }
                    finally { SaveOnConfigSet = was; }
                }

                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        internal void EntryChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Writes every bound and orphaned setting to ConfigFilePath.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                var sections = new List<string>();
                var bySection = new Dictionary<string, List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>>();
                var orphansBySection = new Dictionary<string, List<KeyValuePair<ConfigDefinition, string>>>();
                foreach (ConfigEntryBase e in _entries)
                {
                    string s = e.Definition.Section;
                    if (!bySection.ContainsKey(s))
                    {
                        sections.Add(s);
                        bySection[s] = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();
                    }
                    bySection[s].Add(new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e));
                }
                foreach (var o in _orphans)
                {
                    string s = o.Key.Section;
                    if (!bySection.ContainsKey(s) && !orphansBySection.ContainsKey(s)) sections.Add(s);
                    if (!orphansBySection.ContainsKey(s)) orphansBySection[s] = new List<KeyValuePair<ConfigDefinition, string>>();
                    orphansBySection[s].Add(o);
                }

                var sb = new StringBuilder();
                using (var w = new StringWriter(sb, CultureInfo.InvariantCulture))
                {
                    w.NewLine = "\n";
                    if (_owner != null)
                    {
                        w.WriteLine("## " + _owner.Name + " " + _owner.Version + " keeps its settings here");
                        w.WriteLine("## Plug-in id: " + _owner.GUID);
                        w.WriteLine();
                    }
                    foreach (string section in sections)
                    {
                        w.WriteLine("[" + section + "]");
                        List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> bound;
                        if (bySection.TryGetValue(section, out bound))
                        {
                            foreach (var kv in bound)
                            {
                                w.WriteLine();
                                kv.Value.WriteDescription(w);
                                w.WriteLine(kv.Key.Key + " = " + kv.Value.GetSerializedValue());
                            }
                        }
                        List<KeyValuePair<ConfigDefinition, string>> orphans;
                        if (orphansBySection.TryGetValue(section, out orphans))
                        {
                            foreach (var kv in orphans)
                            {
                                w.WriteLine();
                                w.WriteLine(kv.Key.Key + " = " + kv.Value);
                            }
                        }
                        w.WriteLine();
                    }
                }

                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        // Reads the file into the orphan list; Bind takes its value from there.
        private void Read()
        {
            lock (_ioLock)
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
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
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    ConfigDefinition def;
                    try { def = new ConfigDefinition(section, key); }
                    catch (ArgumentException) { continue; }
                    int known = _orphans.FindIndex(o => o.Key.Equals(def));
                    if (known >= 0) _orphans[known] = new KeyValuePair<ConfigDefinition, string>(def, value);
                    else _orphans.Add(new KeyValuePair<ConfigDefinition, string>(def, value));
                }
            }
        }

        /// <summary>The bound settings, in bind order.</summary>
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<ConfigEntryBase> copy;
            lock (_ioLock) copy = new List<ConfigEntryBase>(_entries);
            foreach (ConfigEntryBase e in copy)
                yield return new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>Text form of setting values: invariant culture, bools true/false, enums by name.</summary>
    internal static class TomlText
    {
        public static bool CanConvert(Type t)
        {
            return t == typeof(string) || t == typeof(bool) || t.IsEnum || t == typeof(decimal) ||
                   t == typeof(byte) || t == typeof(sbyte) || t == typeof(short) || t == typeof(ushort) ||
                   t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong) ||
                   t == typeof(float) || t == typeof(double);
        }

        public static string ToText(object value, Type t)
        {
            if (value == null) return string.Empty;
            if (t == typeof(string)) return Escape((string)value);
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t.IsEnum) return value.ToString();
            if (t == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (t == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object FromText(string text, Type t)
        {
            if (t == typeof(string)) return Unescape(text);
            if (t == typeof(bool)) return bool.Parse(text);
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(float)) return float.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
            if (t == typeof(double)) return double.Parse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }

        // Only what would break the one-line form is escaped.
        private static string Escape(string s)
        {
            if (s.IndexOfAny(new[] { '\\', '\n', '\r', '\t' }) < 0) return s;
            return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
