// Stand-in for the BepInEx mod loader, which needs the game: the plugin attributes and base class,
// the config path, a logger that writes to the console, and a config file that binds typed entries,
// clamps them to their acceptable range, raises SettingChanged and keeps them in a .cfg file. The loader
// ships its own Harmony build, which has Harmony.UnpatchSelf; the served Harmony gets it as an extension.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    /// <summary>
    /// ConfigPath has a public setter in this stub so the host can choose the folder; in BepInEx
    /// only the loader sets it.
    /// </summary>
    public static class Paths
    {
        /// <summary>The loader's config folder; the host sets it before it loads a plugin.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// This stub writes straight to the console; BepInEx instead hands each message to its
        /// registered log listeners.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString()
            => string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public event EventHandler SettingChanged;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        protected void OnSettingChanged()
        {
            ConfigFile.Save();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        public string GetSerializedValue()
            => SettingType == typeof(bool) ? BoxedValue.ToString().ToLowerInvariant() : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        /// <summary>
        /// In this stub, a value that does not convert throws here, and only Bind and Reload catch
        /// a FormatException. BepInEx's own SetSerializedValue catches the failure and logs a
        /// warning instead.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { _value = Clamp(defaultValue); }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly BepInPlugin _owner;
        private readonly Dictionary<(string, string), string> _orphans;
        private bool _loading;
        public string ConfigFilePath { get; }
        public IEnumerable<ConfigEntryBase> Entries => _entries;

        public ConfigFile(string configPath, BepInPlugin owner) { ConfigFilePath = configPath; _owner = owner; _orphans = ReadFile(); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(entry);
            _loading = true;
            try { if (_orphans.Remove((section, key), out var raw)) entry.SetSerializedValue(raw); }
            catch (FormatException) { }
            finally { _loading = false; }
            Save();
            return entry;
        }

        /// <summary>Reads the file again; entries whose stored value changed raise SettingChanged.</summary>
        public void Reload()
        {
            var values = ReadFile();
            foreach (var entry in _entries)
                if (values.TryGetValue((entry.Definition.Section, entry.Definition.Key), out var raw))
                {
                    try { entry.SetSerializedValue(raw); } catch (FormatException) { }
                }
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        public void Save()
        {
            if (_loading) return;
            var text = new StringBuilder();
            text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
            text.AppendLine("## Plugin GUID: " + _owner.GUID);
            foreach (var group in _entries.GroupBy(e => e.Definition.Section))
            {
                text.AppendLine().AppendLine("[" + group.Key + "]");
                foreach (var e in group)
                {
                    text.AppendLine().AppendLine("## " + e.Description.Description);
                    text.AppendLine("# Setting type: " + e.SettingType.Name);
                    text.AppendLine("# Default value: " + Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture));
                    if (e.Description.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(e.Definition.Key + " = " + e.GetSerializedValue());
                }
            }
            foreach (var orphan in _orphans) text.AppendLine().AppendLine("[" + orphan.Key.Item1 + "]").AppendLine(orphan.Key.Item2 + " = " + orphan.Value);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
