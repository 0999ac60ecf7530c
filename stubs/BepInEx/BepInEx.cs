// Stand-in for BepInEx 5's BepInEx assembly, which no registry serves, with only the members that
// the mod and the example host call: the plugin base class and its attributes, the paths, logging
// to the console, a config file that really reads and writes its .cfg file, and the chainloader's
// Initialize, which the preloader hooks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as the given string in this stub, while BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped in this stub, while BepInEx keeps them as the attribute's
        /// DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    // Config at <config>/<GUID>.cfg and Logger named after the plugin, from its BepInPlugin attribute.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = BepInEx.Logging.Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string ManagedPath { get; private set; }

        // Every path follows from the game's executable, as BepInEx sets them.
        public static void SetExecutablePath(string executablePath)
        {
            GameRootPath = Path.GetDirectoryName(Path.GetFullPath(executablePath));
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            ManagedPath = Path.Combine(GameRootPath, Path.GetFileNameWithoutExtension(executablePath) + "_Data", "Managed");
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Patchers hook this; BepInEx calls it once, before it creates the plugins.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Initialize(string gameExePath = null)
        {
            // In this stub it only sets the paths, while BepInEx's Initialize also sets up its
            // logging.
            if (gameExePath != null) Paths.SetExecutablePath(gameExePath);
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        /// <summary>
        /// These write straight to the console, unlike BepInEx, which hands each message to its log
        /// listeners such as the console and the disk log.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // Reads its file when it is made; a value read there is taken by the setting bound under the
    // same section and key. Saves every setting, with its description, and the values read that
    // nothing bound.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _read = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && equals > 0) _read[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            ConfigEntry<T> entry = new(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_read.TryGetValue((section, key), out string text))
            {
                entry.SetSerializedValue(text);
                _read.Remove((section, key));
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            List<string> lines = new();
            foreach (string section in _entries.Select(e => e.Section).Concat(_read.Keys.Select(k => k.Item1)).Distinct())
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase entry in _entries.Where(e => e.Section == section))
                {
                    if (entry.Description.Description.Length > 0) lines.Add("## " + entry.Description.Description);
                    lines.Add("# Setting type: " + entry.SettingType.Name);
                    lines.Add("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    lines.Add(entry.Key + " = " + entry.GetSerializedValue());
                    lines.Add("");
                }
                foreach (KeyValuePair<(string, string), string> value in _read.Where(r => r.Key.Item1 == section))
                {
                    lines.Add(value.Key.Item2 + " = " + value.Value);
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, while BepInEx keeps them in the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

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
        /// There is no check in this stub, while BepInEx throws an ArgumentException unless
        /// minValue is below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal static string Serialize(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        public string GetSerializedValue() => Serialize(BoxedValue);

        // A value that doesn't parse leaves the setting as it was.
        public void SetSerializedValue(string value)
        {
            try
            {
                // Convert.ChangeType can't turn text into an enum, so here an enum setting never
                // takes its value from the file, unlike with BepInEx's own converter. A value that
                // doesn't parse is also dropped silently, where BepInEx logs a warning.
                BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            Value = defaultValue;
        }

        // Held to the acceptable values.
        public T Value
        {
            get => _value;
            // Setting a value never saves the file in this stub, unlike BepInEx, which saves on
            // each change while SaveOnConfigSet is true and raises SettingChanged.
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}
