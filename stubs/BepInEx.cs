// Stand-in for the BepInEx plug-in loader, which cannot be had here: the plug-in attribute, the
// plug-in base class with its Config and Logger, the config folder, the .cfg file of bound
// settings and the log. The loader itself is the host's part: it adds the plug-in with
// GameObject.AddComponent.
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

    /// <summary>A plug-in: its Config and Logger are made from its <see cref="BepInPlugin"/> when it is created.</summary>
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

    public static class Paths
    {
        /// <summary>BepInEx/config under the game's folder, the working directory.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file: "[Section]" heads, "## description" lines and "Key = value" lines. A bound
    /// setting takes the file's value when it holds the key; the file is written again with every
    /// bound setting.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<(string section, string key, string description, Func<string> value)> bound = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var at = line.IndexOf('=');
                    saved[section + "." + line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (saved.TryGetValue(section + "." + key, out var text))
            {
                try { entry.Value = (T)Parse(typeof(T), text); }
                catch (FormatException) { }
            }
            bound.Add((section, key, description, () => Format(entry.Value)));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in bound.GroupBy(setting => setting.section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var setting in group)
                {
                    lines.Add("");
                    lines.Add("## " + setting.description);
                    lines.Add($"{setting.key} = {setting.value()}");
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }

        private static object Parse(Type type, string text)
        {
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return text;
        }

        private static string Format(object value) => value switch
        {
            float number => number.ToString(CultureInfo.InvariantCulture),
            bool flag => flag ? "true" : "false",
            _ => value?.ToString() ?? "",
        };
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>A key with the modifiers held with it; in the file, the modifiers then the key, joined by " + ".</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));

        internal static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(name => Enum.TryParse(name.Trim(), out KeyCode key) ? key
                : throw new FormatException("No key is named " + name.Trim())).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log: one line a message, with its level and source, on standard output.</summary>
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source) => this.source = source;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}
