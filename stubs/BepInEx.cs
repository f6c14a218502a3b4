// Stand-in for BepInEx 6 (IL2CPP), the mod loader that hosts the plugin: the plugin attribute,
// BasePlugin, the .cfg-backed ConfigFile, the plugin paths, a log that prints and keeps its lines,
// and a small chainloader that finds the plugins in an assembly and calls their Load().
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        /// <summary>The game's folder; the host sets it before loading plugins.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line logged, in order.</summary>
        public readonly List<string> Lines = new();
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A .cfg file of "[Section]" and "Key = Value" lines; a value already in the file wins over the default.</summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly Dictionary<(string section, string key), string> values = new();
        private readonly Dictionary<(string section, string key), string> descriptions = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
        }

        /// <summary>
        /// Binding a key that is already bound makes a second entry here, while BepInEx hands back
        /// the entry it already holds for that section and key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var converter = TypeDescriptor.GetConverter(typeof(T));
            var entry = new ConfigEntry<T>(this, section, key, defaultValue);
            descriptions[(section, key)] = description;
            if (values.TryGetValue((section, key), out var text))
            {
                try { entry.value = (T)converter.ConvertFromString(null, CultureInfo.InvariantCulture, text); }
                catch (Exception) { } // an unreadable value keeps the default
            }
            entry.Value = entry.value;
            return entry;
        }

        internal void Set(string section, string key, string text)
        {
            values[(section, key)] = text;
            Save();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in values.GroupBy(kv => kv.Key.section))
            {
                lines.Add($"[{group.Key}]");
                foreach (var kv in group)
                {
                    // Only the description is written above each key here, while BepInEx also
                    // writes the setting's type and its default value as comment lines.
                    if (descriptions.TryGetValue(kv.Key, out var d)) lines.Add("## " + d);
                    lines.Add($"{kv.Key.key} = {kv.Value}");
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        internal T value;
        public string Section { get; }
        public string Key { get; }

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue)
        {
            this.file = file;
            Section = section;
            Key = key;
            value = defaultValue;
        }

        /// <summary>Setting the value saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Set(Section, Key, TypeDescriptor.GetConverter(typeof(T)).ConvertToString(null, CultureInfo.InvariantCulture, value));
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public abstract void Load();

        /// <summary>Puts a new T on a new, hidden GameObject that outlives scene loads.</summary>
        public T AddComponent<T>() where T : UnityEngine.Component
        {
            var go = new GameObject(typeof(T).Name) { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<T>();
        }
    }

    public static class IL2CPPChainloader
    {
        /// <summary>Creates every [BepInPlugin] BasePlugin in the assembly and calls its Load().</summary>
        public static List<BasePlugin> LoadPlugins(Assembly assembly)
        {
            var plugins = new List<BasePlugin>();
            foreach (var type in assembly.GetTypes().Where(t => typeof(BasePlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                // A Load() that throws stops the loading of the remaining plugins here, while
                // BepInEx logs the error and goes on with the others.
                plugin.Load();
                plugins.Add(plugin);
            }
            return plugins;
        }
    }
}
