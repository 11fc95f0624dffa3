// Stand-in for the BepInEx mod loader: the plug-in attribute and base class, settings kept in memory
// (no .cfg file), a log written to the console, and a Chainloader that loads the plug-ins' classes.
using System;
using System.Collections.Generic;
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
            // The Version argument is dropped in this stub; the BepInEx attribute keeps it and
            // exposes it as a Version property.
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }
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
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // As BepInEx does at the game's start: each [BepInPlugin] class goes onto a GameObject of its own.
        public static List<GameObject> Start(params Assembly[] assemblies) =>
            assemblies.SelectMany(assembly => assembly.GetTypes())
                .Where(type => type.GetCustomAttribute<BepInPlugin>() != null)
                .Select(type =>
                {
                    var holder = new GameObject(type.FullName);
                    var plugin = (BaseUnityPlugin)holder.AddComponent(type);
                    // A second class with the same GUID overwrites this entry here, though both
                    // classes still get a GameObject; BepInEx loads just one plug-in per GUID.
                    PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Instance = plugin };
                    return holder;
                })
                .ToList();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public List<ConfigEntryBase> Entries { get; } = new List<ConfigEntryBase>();

        // One entry per section and key: binding it again gives the same entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = Entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry == null)
            {
                Entries.Add(entry = new ConfigEntry<T>(section, key, defaultValue));
            }

            return (ConfigEntry<T>)entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        /// <summary>
        /// Setting Value in this stub raises no SettingChanged event and writes nothing to disk,
        /// unlike the BepInEx ConfigEntry, which does both.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogWarning(object data) => System.Console.WriteLine("[Warning: " + source + "] " + data);
        public void LogError(object data) => System.Console.WriteLine("[Error: " + source + "] " + data);
    }
}
