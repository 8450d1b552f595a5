// Stand-in for the BepInEx plugin loader's API: BaseUnityPlugin with Config and Logger, the BepInPlugin and
// BepInIncompatibility attributes, Paths.ConfigPath, a ConfigFile that reads and writes
// <config dir>/<plugin GUID>.cfg, and log sources that write to the console. The chainloader is the host.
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
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public Version Version { get; } = new(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility(string IncompatibilityGUID) : Attribute
    {
        public string IncompatibilityGUID { get; } = IncompatibilityGUID;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Logger = Logging.Logger.CreateLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> saved = new();
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        public string ConfigFilePath { get; }

        // An existing file is read at once; its values are taken up by the entries bound later.
        public ConfigFile(string path)
        {
            ConfigFilePath = Path.GetFullPath(path);
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is var split and > 0)
                    saved[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Bind never writes the file here. BepInEx's ConfigFile saves after each Bind while
        /// SaveOnConfigSet is on, which it is by default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (saved.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            entries[(section, key)] = entry;
            return entry;
        }

        // Writes every bound entry with its description, type, default and range, section by section.
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            using var writer = new StreamWriter(ConfigFilePath);
            // No header lines come before the first section here. BepInEx's Save first writes
            // lines naming the plugin, its version and its GUID.
            foreach (var section in entries.Values.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + section.Key + "]");
                writer.WriteLine();
                foreach (ConfigEntryBase entry in section)
                {
                    writer.WriteLine("## " + entry.Description.Description);
                    writer.WriteLine("# Setting type: " + entry.SettingType.Name);
                    writer.WriteLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                    if (entry.Description.AcceptableValues is { } range) writer.WriteLine("# " + range.ToDescriptionString());
                    writer.WriteLine(entry.Key + " = " + ConfigEntryBase.Serialize(entry.BoxedValue));
                    writer.WriteLine();
                }
            }
        }
    }

    public abstract class ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public object DefaultValue { get; } = defaultValue;
        public ConfigDescription Description { get; } = description;
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        // An unreadable value in the file leaves the default in place.
        internal void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = SettingType == typeof(string) ? text
                    : SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { }
        }

        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };
    }

    public sealed class ConfigEntry<T>(string section, string key, T defaultValue, ConfigDescription description)
        : ConfigEntryBase(section, key, defaultValue, description)
    {
        private T value = defaultValue;
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        // A value outside the acceptable range is clamped into it.
        public T Value
        {
            get => value;
            // Setting a value neither raises SettingChanged nor saves the file. BepInEx does both
            // when SaveOnConfigSet is on.
            set => this.value = Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
        }
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>
    /// Nothing checks that the minimum is below the maximum. BepInEx's constructor throws an
    /// ArgumentException in that case.
    /// </summary>
    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString()
            => "Acceptable value range: From " + ConfigEntryBase.Serialize(MinValue) + " to " + ConfigEntryBase.Serialize(MaxValue);
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
