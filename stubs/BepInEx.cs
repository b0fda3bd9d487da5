// Stand-in for the BepInEx 5 mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): the plug-in
// base class with its Config and Logger, the plug-in attribute, Paths.ConfigPath (set by the host),
// config entries kept in a plain "[Section] Key = value" file under that path, and keyboard shortcuts.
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
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, unlike BepInEx, which keeps it as the
        /// plug-in's Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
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
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Console.WriteLine($"[Info   :{source}] {data}"); }
        public void LogWarning(object data) { Console.WriteLine($"[Warning:{source}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(text => text.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    saved[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Every Bind adds a new entry and nothing is written. BepInEx returns the existing entry
        /// for the same section and key, and saves the file after binding.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, configDescription?.AcceptableValues, defaultValue);
            if (saved.TryGetValue((section, key), out var text)) entry.SetText(text);
            entries.Add(entry);
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(entry => entry.Section)
                .SelectMany(group => new[] { $"[{group.Key}]" }.Concat(group.Select(entry => $"{entry.Key} = {entry.Text}")).Concat(new[] { "" })));
        }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The description is dropped here, unlike BepInEx, which keeps it and writes it as a
        /// comment above the key in the file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase { internal abstract object Clamp(object value); }

    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        readonly T[] values;
        public AcceptableValueList(params T[] acceptableValues) { values = acceptableValues; }
        internal override object Clamp(object value) => values.Contains((T)value) ? value : values[0];
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value) => min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal abstract string Text { get; }
    }

    /// <summary>
    /// Setting Value clamps it to the acceptable values and saves the file at once.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        readonly AcceptableValueBase acceptable;
        T current;
        internal ConfigEntry(ConfigFile file, string section, string key, AcceptableValueBase acceptable, T value)
        {
            this.file = file; Section = section; Key = key; this.acceptable = acceptable;
            current = acceptable == null ? value : (T)acceptable.Clamp(value);
        }
        public T Value
        {
            get => current;
            // The file is saved on every set, even when the clamped value is unchanged; BepInEx
            // returns early when the value is equal and saves only on a change.
            set { current = acceptable == null ? value : (T)acceptable.Clamp(value); file.Save(); }
        }
        internal override string Text => Convert.ToString(current, CultureInfo.InvariantCulture);
        internal void SetText(string text)
        {
            try
            {
                object value = typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                current = acceptable == null ? (T)value : (T)acceptable.Clamp(value);
            }
            catch (FormatException) { }
        }
    }

    /// <summary>
    /// A main key and its modifiers, written "L + LeftShift".
    /// </summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { keys = new[] { mainKey }.Concat(modifiers).ToArray(); }
        public KeyCode MainKey => keys == null ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1);
        /// <summary>
        /// True in the frame the main key goes down while every modifier is held.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", keys);
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (var part in text.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), out KeyCode key)) return Empty;
                keys.Add(key);
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
