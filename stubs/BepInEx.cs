// Stand-in for BepInEx (BepInEx, .Configuration, .Logging): the plug-in base with its config file
// and logger. ConfigFile reads an existing .cfg, binds entries, and saves every entry back to it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// A plug-in base that builds its logger and its .cfg-backed config from the BepInPlugin
    /// attribute on the subclass, with ConfigFile reading, binding and saving the entries.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string processName) { ProcessName = processName; }
    }

    public static class Paths
    {
        /// <summary>The folder that holds the plug-ins' .cfg files; the loader sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            string guid = meta?.GUID ?? GetType().FullName;
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), true);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        /// <summary>Where every log line goes; the console by default.</summary>
        public static Action<LogLevel, string, string> Sink = (level, source, text) => Console.WriteLine($"[{level,-7}:{source}] {text}");
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// This stub sends lines only to Sink, which prints to the console by default, unlike
        /// BepInEx, which passes them to its registered log listeners.
        /// </summary>
        public void Log(LogLevel level, object data) => Sink(level, SourceName, data?.ToString());
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description ?? ""; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = description; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
        public void SetSerializedValue(string text)
        {
            // A value that cannot be parsed is dropped silently in this stub, unlike BepInEx,
            // which logs a warning that names the setting.
            try
            {
                object v = SettingType.IsEnum ? Enum.Parse(SettingType, text.Trim(), true)
                    : Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
                BoxedValue = v;
            }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription description)
            : base(file, def, typeof(T), defaultValue, description) { value = defaultValue; }

        public T Value
        {
            get => value;
            // This stub does no acceptable-value clamping and raises no SettingChanged event,
            // unlike BepInEx, whose ConfigEntry clamps the new value and raises SettingChanged on
            // the entry and on its ConfigFile.
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file: [Section] headers and Key = Value lines; values read at Bind, written by Save.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        /// <summary>
        /// This stub accepts any T, unlike BepInEx, which throws ArgumentException at Bind for a
        /// type its TOML converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition def, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(def, out ConfigEntryBase old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
            entries[def] = entry;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (orphans.TryGetValue(def, out string text)) { entry.SetSerializedValue(text); orphans.Remove(def); }
            SaveOnConfigSet = save;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(text);
                else orphans[def] = text;
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = entries.Values.Select(e => e.Definition.Section).Concat(orphans.Keys.Select(k => k.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in entries.Values.Where(e => e.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)).Append('\n');
                    sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
                foreach (var o in orphans.Where(o => o.Key.Section == section)) sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
