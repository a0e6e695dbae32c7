// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging): plugin attributes, BaseUnityPlugin,
// a console logger, and a ConfigFile kept in BepInEx/config/<GUID>.cfg under the working folder.
using System;
using System.Collections;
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
        public readonly string GUID, Name;
        /// <summary>
        /// Version is accepted but dropped here; BepInEx keeps it as the plugin's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The arguments are ignored here; BepInEx's chainloader uses them to order plugins and
        /// refuse loading when a hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }

    public static class Paths
    {
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public readonly string SourceName;
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to the console, whereas BepInEx passes messages to its log listeners.
        /// </summary>
        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public readonly string Section, Key;
        /// <summary>
        /// Section and key go unchecked here; BepInEx rejects names containing characters such as
        /// '=' or newlines.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
    }

    public class ConfigDescription
    {
        public readonly string Description;
        public readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public readonly T MinValue, MaxValue;
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    // Saved as its main key, then its modifiers: "Mouse2 + LeftAlt".
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => keys = new[] { mainKey }.Concat(modifiers).ToArray();
        public KeyCode MainKey => keys?.Length > 0 ? keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
        public override string ToString() => MainKey == KeyCode.None ? "None" : string.Join(" + ", keys);

        public static KeyboardShortcut Deserialize(string text)
        {
            var parsed = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => BoxedValue switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var v => v.ToString(),
        };

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = SettingType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value)
                    : SettingType.IsEnum ? Enum.Parse(SettingType, value, true) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
                System.Console.WriteLine($"[Warning:    Config] {Definition.Section} / {Definition.Key}: \"{value}\" is not valid, keeping {GetSerializedValue()}.");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => value = Clamp(defaultValue);

        private T Clamp(T v) => Description?.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    // BepInEx's layout: [Section], "## description", "Key = Value". Settings read but not bound yet are kept and saved again.
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        private readonly Dictionary<ConfigDefinition, string> orphans = new();
        private bool loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.TryGetValue(definition, out var text))
            {
                orphans.Remove(definition);
                loading = true;
                entry.SetSerializedValue(text);
                loading = false;
            }
            Changed();
            return entry;
        }

        public void Reload()
        {
            orphans.Clear();
            loading = true;
            var section = "";
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                var split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                var value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else orphans[definition] = value;
            }
            loading = false;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            var all = entries.Select(e => (e.Key, Text: e.Value.GetSerializedValue(), e.Value.Description?.Description))
                .Concat(orphans.Select(o => (o.Key, Text: o.Value, Description: (string)null)));
            foreach (var section in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{section.Key}]");
                lines.Add("");
                foreach (var (definition, text, description) in section)
                {
                    // Only the description is written here; BepInEx also writes the setting type,
                    // default value and acceptable values as comments.
                    if (description != null) lines.Add("## " + description);
                    lines.Add($"{definition.Key} = {text}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void Changed()
        {
            if (!loading) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
