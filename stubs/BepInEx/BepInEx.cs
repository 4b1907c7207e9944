// Small working replacement for the part of BepInEx 5 that the plug-in calls: the plug-in
// attribute, the base class with its config file and logger, and the config file itself.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is accepted and dropped here; BepInEx keeps it as the plug-in's Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }

        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The folder of the plug-ins' config files; the host may point it elsewhere.
        /// </summary>
        public static string ConfigPath { get; set; } =
            Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogWarning(object data)
        {
            // Writes straight to the console, where BepInEx raises a log event for its listeners.
            Console.WriteLine("[Warning:" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that the minimum is below the maximum, unlike BepInEx, which throws
        /// ArgumentException then.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }

            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public object DefaultValue { get; }

        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, defaultValue, description)
        {
            value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>
        /// A new value is held to the acceptable range; an unchanged one is ignored, any other
        /// raises SettingChanged and saves the file.
        /// </summary>
        public T Value
        {
            get
            {
                return value;
            }

            set
            {
                T clamped = ClampValue(value);

                if (Equals(this.value, clamped))
                {
                    return;
                }

                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Saves on every change; BepInEx saves only while the file's SaveOnConfigSet is
                // on.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        internal void Load(string text)
        {
            value = ClampValue((T)ConfigFile.Parse(text, typeof(T)));
        }

        private T ClampValue(T candidate)
        {
            AcceptableValueBase range = Description.AcceptableValues;
            return range != null ? (T)range.Clamp(candidate) : candidate;
        }
    }

    /// <summary>
    /// A [Section] per category and a "Key = value" line per setting under its "## description"
    /// comment. Values are text in the invariant culture; colours are hex RRGGBBAA.
    /// </summary>
    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;

            if (!File.Exists(configPath))
            {
                return;
            }

            string section = string.Empty;

            foreach (string rawLine in File.ReadAllLines(configPath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Gives the setting the file's value when the file holds a readable one, else the
        /// default, and writes the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(
                this,
                new ConfigDefinition(section, key),
                defaultValue,
                configDescription ?? new ConfigDescription(string.Empty));
            string text;

            if (fileValues.TryGetValue(section + "\n" + key, out text))
            {
                try
                {
                    entry.Load(text);
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
                {
                    Console.WriteLine("[Warning:BepInEx] " + key + ": unreadable value \"" + text + "\", the default is used");
                }
            }

            // Binding the same section and key again adds a second entry here, whereas BepInEx
            // returns the entry already bound, or throws if the type differs.
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            List<string> lines = new List<string>();

            // Only bound settings are written, so file values that were never bound are lost.
            // BepInEx keeps such orphaned entries and also writes each setting's type and
            // acceptable values.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Definition.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add(string.Empty);

                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("## " + entry.Description.Description);
                    lines.Add("# Default value: " + Format(entry.DefaultValue));
                    lines.Add(entry.Definition.Key + " = " + Format(entry.BoxedValue));
                    lines.Add(string.Empty);
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static string Format(object value)
        {
            if (value is bool)
            {
                return (bool)value ? "true" : "false";
            }

            if (value is Color)
            {
                Color c = (Color)value;
                return string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2")));
            }

            IFormattable formattable = value as IFormattable;
            return formattable != null ? formattable.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value);
        }

        internal static object Parse(string text, Type type)
        {
            if (type != typeof(Color))
            {
                // Convert.ChangeType does not turn text into an enum, so an enum setting always
                // falls back to its default here; BepInEx's converter reads enums by name.
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }

            if (text.Length != 8)
            {
                throw new FormatException("a colour is RRGGBBAA");
            }

            float[] v = Enumerable.Range(0, 4)
                .Select(i => int.Parse(text.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f)
                .ToArray();
            return new Color(v[0], v[1], v[2], v[3]);
        }
    }
}
