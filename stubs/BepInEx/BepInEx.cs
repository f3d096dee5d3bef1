// Stand-in for BepInEx, the plug-in loader: the plug-in attribute and base class, the config file
// (BepInEx/config/<GUID>.cfg, "[Section]" and "Key = value" lines), config entries with
// SettingChanged, keyboard shortcuts and the log, which writes "[Level: Source] message" lines to
// standard output. Only what Chartroom at Sea and its host use.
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
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx/config folder; the host points it at its game folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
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

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Log(string level, object data) => Console.WriteLine("[" + level + ": " + SourceName + "] " + data);
        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogInfo(object data) => Log("Info", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        // A value not in the list becomes the first listed one.
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }
        /// <summary>
        /// This stub only checks that the listed modifiers are held, while BepInEx also rejects the
        /// press when any other key is held.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey);
        /// <summary>
        /// Modifiers come first here, while BepInEx lists the main key first.
        /// </summary>
        public override string ToString() =>
            MainKey == KeyCode.None ? "Not set" : string.Join(" + ", (Modifiers ?? new KeyCode[0]).Concat(new[] { MainKey }));
        /// <summary>
        /// Here the last key is the main one and an unknown name throws, while BepInEx takes the
        /// first key as main and, on a bad name, logs an error and returns an empty shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        { ConfigFile = file; Section = section; Key = key; Description = description; }

        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        /// <summary>
        /// A value that does not parse throws in this stub, while BepInEx catches it, logs a
        /// warning and keeps the old value.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = ConfigFile.Read(value, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description) { value = defaultValue; }
        public override Type SettingType => typeof(T);
        public T Value
        {
            get { return value; }
            set
            {
                var clamped = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        /// <summary>
        /// saveOnInit is ignored here, so a missing file is first written on Bind, while BepInEx
        /// saves at once when the file is missing and saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int at = line.IndexOf('=');
                    stored[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        public ConfigEntryBase this[string section, string key] => entries[(section, key)];
        public IEnumerable<ConfigEntryBase> Entries => entries.Values;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase known)) return (ConfigEntry<T>)known;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            entries[(section, key)] = entry;
            if (stored.TryGetValue((section, key), out string text))
                try { entry.SetSerializedValue(text); } catch (Exception) { }
            Save();
            return entry;
        }

        /// <summary>
        /// Only each entry's description and value are written here, while BepInEx also writes a
        /// plug-in header and each setting's type and default.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.Values.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var entry in group)
                {
                    text.Append("## ").Append((entry.Description?.Description ?? "").Replace("\n", "\n## ")).Append('\n');
                    text.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath));
            Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object value)
        {
            switch (value)
            {
                case Color c:
                    Color32 c32 = c;
                    return c32.r.ToString("X2") + c32.g.ToString("X2") + c32.b.ToString("X2") + c32.a.ToString("X2");
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Color))
            {
                string hex = text.TrimStart('#');
                byte Part(int i) => i + 2 <= hex.Length ? byte.Parse(hex.Substring(i, 2), NumberStyles.HexNumber) : (byte)255;
                return (Color)new Color32(Part(0), Part(2), Part(4), Part(6));
            }
            // Enums and other types not listed here throw in this stub, while BepInEx's converter
            // reads them.
            throw new NotSupportedException(type.Name);
        }
    }
}
