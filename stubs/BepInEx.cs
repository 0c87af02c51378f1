// Stand-in for BepInEx (the plugin loader): plugin metadata, the chainloader that loads plugins, the config file
// and the log. Only the members Verdant and its host's start call; not BepInEx itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = Bootstrap.Chainloader.PluginInfos[GetType().GetCustomAttribute<BepInPlugin>().GUID];
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads the plugins in the order given: each one's info first, then the plugin on the manager object (Unity calls its Awake).
        public static void Load(params Type[] plugins)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Plugins load in the array's order, and BepInDependency is never read; BepInEx itself
            // sorts plugins by their dependencies and skips one whose hard dependency is missing.
            foreach (Type type in plugins)
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
                manager.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that minValue is below maxValue; BepInEx's constructor throws an
        /// ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        // A value that doesn't parse is reported and the setting keeps its value, as BepInEx does.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value.Trim(), true)
                    : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored: {value}");
            }
        }

        internal static string Serialize(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description) { _value = defaultValue; }

        public event EventHandler SettingChanged;
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        // Clamped to the setting's range; SettingChanged only when the value changes.
        public T Value
        {
            get => _value;
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    // `Key = Value` under `[Section]`: read when the file is opened, taken by each setting as it is bound, written
    // whenever a setting is bound or changed.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            // saveOnInit is ignored, so a missing file is first written at the first Bind; BepInEx
            // writes it here when saveOnInit is true.
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    _read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again makes a second entry, which Save writes
            // twice; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            if (_read.TryGetValue(section + "." + key, out string saved)) entry.SetSerializedValue(saved);
            entry.SettingChanged += (_, __) => Save();
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            using var w = new StreamWriter(ConfigFilePath);
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                w.WriteLine("[" + section.Key + "]");
                foreach (ConfigEntryBase e in section)
                {
                    w.WriteLine();
                    w.WriteLine("## " + e.Description?.Description);
                    if (e.Description?.AcceptableValues != null) w.WriteLine(e.Description.AcceptableValues.ToDescriptionString());
                    w.WriteLine("# Default value: " + ConfigEntryBase.Serialize(e.DefaultValue));
                    w.WriteLine(e.Key + " = " + e.GetSerializedValue());
                }
                w.WriteLine();
            }
        }
    }
}
