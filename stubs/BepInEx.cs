// Stand-in for the mod loader (BepInEx): the plug-in attributes, the plug-in base class with its
// settings and log, and the loader's Harmony fork's UnpatchSelf, handed on to Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are dropped here; the BepInEx attribute keeps both as properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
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
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        /// <summary>
        /// Entries live only in memory and the description is ignored; BepInEx's ConfigFile also
        /// reads and saves a .cfg file on disk.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!entries.TryGetValue((section, key), out ConfigEntryBase entry))
            {
                entry = new ConfigEntry<T>(section, key, defaultValue);
                entries.Add((section, key), entry);
            }

            return (ConfigEntry<T>)entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public abstract object BoxedValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue) : base(section, key)
        {
            Value = defaultValue;
        }

        public T Value { get; set; }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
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

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
