// Stand-in for BepInEx (the mod loader): the plug-in attribute and base class, the loader, log sources and
// config files. Plain code written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// Version stays a string here; BepInEx parses it into a System.Version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        // Runs inside AddComponent, before Awake.
        protected BaseUnityPlugin()
        {
            // Without [BepInPlugin] this stub fails with a null reference; BepInEx throws an
            // InvalidOperationException instead.
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static List<BaseUnityPlugin> LoadPlugins(string dllPath) => LoadPlugins(Assembly.LoadFrom(dllPath));

        // Gives each [BepInPlugin] class its own kept-alive object; AddComponent runs its Awake.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var plugins = new List<BaseUnityPlugin>();
            // Each plug-in gets its own object, with no dependency checks; BepInEx puts all of
            // them on one manager object, sorted by their dependencies.
            foreach (var type in assembly.GetExportedTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                var go = new GameObject(info.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                plugins.Add((BaseUnityPlugin)go.AddComponent(type));
            }
            return plugins;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    // Reads "[Section]" and "Key = value" lines when made; never writes the file.
    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A new entry on each call; BepInEx returns the entry already bound to that section
            // and key.
            var entry = new ConfigEntry<T>(defaultValue, description);
            if (values.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // Unparsable: the default stays.
                }
            }
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value raises no SettingChanged event and saves nothing, unlike BepInEx.
        /// </summary>
        public T Value { get; set; }
        public T DefaultValue { get; }
        public string Description { get; }

        internal ConfigEntry(T defaultValue, string description)
        {
            Value = DefaultValue = defaultValue;
            Description = description;
        }
    }
}
