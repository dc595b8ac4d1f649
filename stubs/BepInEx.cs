// Stand-in for the BepInEx mod loader, which cannot be had from any registry here. As the loader
// does, it gives each plug-in a Logger named after the plug-in and a Config file named after its
// GUID, and Chainloader.Load lets a host load a plug-in into the engine stand-in. The settings file
// does the real work: values are read from it and defaults are written to it with their
// descriptions, so a player can edit it before the next start.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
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
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Where plug-in settings files go; a host may point it elsewhere.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Host: loads a plug-in as the loader does, on an object kept across scene loads.
        /// </summary>
        public static T Load<T>() where T : BaseUnityPlugin
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<T>();
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Writes straight to the console with a fixed prefix. In BepInEx a log source passes each
        /// message to the registered log listeners, and those decide where the message goes.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{SourceName}] {data}");

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : (v.CompareTo(MaxValue) > 0 ? MaxValue : v);
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;
        internal object Default;
        internal abstract object Boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public T Value
        {
            get => _value;
            // Setting Value here only clamps and stores it. In BepInEx, setting Value also raises
            // SettingChanged and, while SaveOnConfigSet is on (its default), writes the file at
            // once.
            set => _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        internal override object Boxed => _value;
    }

    public class ConfigFile
    {
        private readonly string _path;
        // Raw values read from the file, by section and key; kept for keys not bound yet.
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>
        /// saveOnInit is ignored, so a missing file is first written by the first Bind. BepInEx
        /// saves at once on creation when the file is missing and saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = configPath;
            if (!File.Exists(_path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, Default = defaultValue };
            entry.Value = defaultValue;
            if (_saved.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = (T)Read(text, typeof(T));
                }
                catch (Exception)
                {
                    // A value that does not parse leaves the default in place.
                }
            }
            // A second Bind of the same section and key replaces the first entry with a new one.
            // BepInEx instead returns the entry already bound when the type matches, and throws
            // when it does not.
            _entries.RemoveAll(e => e.Section == section && e.Key == key);
            _entries.Add(entry);
            Save();
            return entry;
        }

        private static object Read(string text, Type type)
        {
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string Write(object value)
        {
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
        }

        private void Save()
        {
            var sections = new SortedDictionary<string, StringBuilder>(StringComparer.Ordinal);
            foreach (ConfigEntryBase e in _entries)
            {
                StringBuilder sb = SectionText(sections, e.Section);
                sb.AppendLine($"## {e.Description.Description}");
                sb.AppendLine($"# Setting type: {e.Default.GetType().Name}");
                sb.AppendLine($"# Default value: {Write(e.Default)}");
                if (e.Description.AcceptableValues != null)
                {
                    sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                }
                sb.AppendLine($"{e.Key} = {Write(e.Boxed)}");
                sb.AppendLine();
            }
            foreach (KeyValuePair<(string, string), string> kv in _saved)
            {
                if (!_entries.Exists(e => e.Section == kv.Key.Item1 && e.Key == kv.Key.Item2))
                {
                    SectionText(sections, kv.Key.Item1).AppendLine($"{kv.Key.Item2} = {kv.Value}").AppendLine();
                }
            }

            var file = new StringBuilder();
            foreach (KeyValuePair<string, StringBuilder> s in sections)
            {
                file.AppendLine($"[{s.Key}]").AppendLine().Append(s.Value);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, file.ToString());
        }

        private static StringBuilder SectionText(SortedDictionary<string, StringBuilder> sections, string section)
        {
            if (!sections.TryGetValue(section, out StringBuilder sb))
            {
                sb = new StringBuilder();
                sections[section] = sb;
            }
            return sb;
        }
    }
}
