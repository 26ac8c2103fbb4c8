// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, its logger, and its
// config file at BepInEx/config/<GUID>.cfg under the working directory.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        /// <summary>
        /// The Version argument is ignored in this stub, while BepInEx keeps it as the plug-in's
        /// version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string path;
        readonly List<(string section, Func<string> text)> entries = new List<(string, Func<string>)>();

        public ConfigFile(string path) { this.path = path; }

        /// <summary>
        /// A value already in the file wins over the default; the file is then written.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key again adds a second entry here, so the key is
            // written twice, while BepInEx hands back the entry already bound.
            var entry = new ConfigEntry<T>(this, defaultValue);
            var saved = Read(section, key);
            if (saved != null) entry.value = ConfigEntry<T>.FromText(saved);
            entries.Add((section, () => $"## {description}\n# Default value: {ConfigEntry<T>.ToText(defaultValue)}\n{key} = {ConfigEntry<T>.ToText(entry.Value)}\n"));
            Save();
            return entry;
        }

        string Read(string section, string key)
        {
            if (!File.Exists(path)) return null;
            var current = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && line.Split('=')[0].Trim() == key) return line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return null;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.section).Select(g => $"[{g.Key}]\n\n" + string.Join("\n", g.Select(e => e.text()))));
        }
    }

    public class ConfigEntry<T>
    {
        readonly ConfigFile file;
        internal T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

        // Setting the value saves the file.
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Save();
            }
        }

        internal static string ToText(T value) => value is KeyboardShortcut shortcut ? shortcut.Serialize() : Convert.ToString(value, CultureInfo.InvariantCulture);
        internal static T FromText(string text) => typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Deserialize(text) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        // The main key went down this frame while every modifier is held.
        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public string Serialize() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
