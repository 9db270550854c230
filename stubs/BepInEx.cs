// Stand-in for the BepInEx 5 plug-in loader: the plug-in attribute and base class, its config file and log,
// and host side, the chainloader that loads the plug-ins of an assembly file as BepInEx loads BepInEx/plugins.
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
        /// <summary>BepInEx/config under the game's folder (the current one); a test may point it elsewhere.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Host side: creates each [BepInPlugin] class of the file on the manager object that map loads keep.</summary>
        public static void LoadPlugins(string assemblyFile)
        {
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
            }
            // Types are created in the order GetTypes gives, with none of BepInEx's sorting of
            // plug-ins by their declared dependencies.
            foreach (var type in Assembly.LoadFrom(assemblyFile).GetTypes())
            {
                var plugin = type.GetCustomAttribute<BepInPlugin>();
                if (plugin != null)
                {
                    PluginInfos[plugin.GUID] = new PluginInfo { Instance = (BaseUnityPlugin)manager.AddComponent(type) };
                }
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here changes only memory. In BepInEx a new value is written to the file at
        /// once while SaveOnConfigSet is on, as it is by default.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>A file of [Section] headers, Key = value lines and # comments; what no Bind claims is kept as an orphan.</summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<(ConfigDefinition Definition, string Description, Func<object> Value)> bound = new List<(ConfigDefinition, string, Func<object>)>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    OrphanedEntries[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>
        /// Binding the same section and key twice adds a second entry and a second line here, while
        /// BepInEx returns the entry it already holds.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (OrphanedEntries.Remove(definition, out var text))
            {
                // Convert.ChangeType cannot make an enum from text, so an enum setting found in
                // the file throws here, while BepInEx reads enums by name.
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            bound.Add((definition, description, () => entry.Value));
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            var entries = bound.Select(b => (b.Definition, b.Description, Text: Text(b.Value())))
                .Concat(OrphanedEntries.Select(o => (Definition: o.Key, Description: (string)null, Text: o.Value)));
            foreach (var section in entries.GroupBy(e => e.Definition.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var e in section)
                {
                    lines.Add("");
                    if (e.Description != null)
                    {
                        lines.Add("# " + e.Description);
                    }
                    lines.Add(e.Definition.Key + " = " + e.Text);
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllLines(path, lines);
        }

        private static string Text(object value) => value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info: " + sourceName + "] " + data);
    }
}
