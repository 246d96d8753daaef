// Stand-in for BepInEx, the plugin loader: plugin attributes, the settings file of each plugin
// (BepInEx/config/<GUID>.cfg), its log on standard output, and the loader that starts the plugins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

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
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// The flags are dropped here, and Chainloader never checks or orders dependencies. BepInEx
        /// keeps the flags, loads a plugin's dependencies before the plugin and skips a plugin
        /// whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        internal static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        // Every plugin DLL of the folder, each plugin on the manager object, Awake run at once.
        internal static void Start(string folder)
        {
            var log = new ManualLogSource("BepInEx");
            var manager = new GameObject("BepInEx_Manager");
            if (!Directory.Exists(folder)) { log.LogInfo("no plugins folder " + folder); return; }
            // Plugins load in file-name order, then in type order within each assembly; BepInEx
            // sorts them by their declared dependencies instead.
            foreach (string dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f))
                foreach (Type t in Assembly.LoadFrom(Path.GetFullPath(dll)).GetTypes())
                {
                    var info = t.GetCustomAttribute<BepInPlugin>();
                    if (info == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    Plugins.Add((BaseUnityPlugin)manager.AddComponent(t));
                }
            log.LogInfo("Chainloader startup complete: " + Plugins.Count + " plugin(s)");
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        void Log(string level, object data) { lock (Console.Out) Console.WriteLine($"[{level,-7}:{source,10}] {data}"); }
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
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        internal ConfigFile File;
        internal abstract object Boxed { get; set; }
        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        internal void SetSerializedValue(string text)
        {
            Type t = DefaultValue.GetType();
            Boxed = t.IsEnum ? Enum.Parse(t, text.Trim(), true) : t == typeof(string) ? text : Convert.ChangeType(text.Trim(), t, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public T Value
        {
            get => value;
            set
            {
                T clamped = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                File.Changed(this);
            }
        }
        internal override object Boxed { get => value; set => Value = (T)value; }
        internal void Init(T v) => value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        internal readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        internal static readonly List<ConfigFile> All = new List<ConfigFile>();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path;
            this.owner = owner;
            All.Add(this);
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                    saved[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key twice makes a second entry here, and Set only
            // reaches the first one; BepInEx returns the entry that is already bound.
            var entry = new ConfigEntry<T> { Definition = new ConfigDefinition(section, key), Description = description, DefaultValue = defaultValue, File = this };
            entry.Init(defaultValue);
            if (saved.TryGetValue((section, key), out string text))
                try { entry.SetSerializedValue(text); } catch (Exception) { entry.Init(defaultValue); }
            Entries.Add(entry);
            Save();
            return entry;
        }

        // `set SECTION.KEY VALUE` of the stand-in game: false when no such setting.
        internal bool Set(string section, string key, string text)
        {
            ConfigEntryBase entry = Entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            entry?.SetSerializedValue(text);
            return entry != null;
        }

        internal void Changed(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        void Save()
        {
            var text = new StringBuilder($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            // Only bound entries are written, so a saved line whose key no plugin has bound yet is
            // lost at the next Save; BepInEx writes such orphaned values back too.
            foreach (var section in Entries.GroupBy(e => e.Definition.Section))
            {
                text.Append($"\n[{section.Key}]\n");
                foreach (ConfigEntryBase e in section)
                {
                    foreach (string line in e.Description.Description.Split('\n')) text.Append("\n## ").Append(line);
                    text.Append($"\n# Setting type: {e.DefaultValue.GetType().Name}\n# Default value: {ConfigEntryBase.Write(e.DefaultValue)}\n");
                    if (e.DefaultValue.GetType().IsEnum) text.Append("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.DefaultValue.GetType())) + "\n");
                    if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.Describe() + "\n");
                    text.Append($"{e.Definition.Key} = {ConfigEntryBase.Write(e.Boxed)}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            System.IO.File.WriteAllText(path, text.ToString());
        }
    }
}
