// Stand-in for the BepInEx mod loader: the plug-in attribute, the plug-in base class, its config file
// and its log. Saving the config to a .cfg file is the loader's and is not rebuilt.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        // The loader keys plug-ins by GUID and checks the version; only the name is read here.
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries =
            new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigEntryBase this[string section, string key] => _entries[(section, key)];

        /// <summary>Binding a key again returns the entry already bound.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (!_entries.TryGetValue((section, key), out ConfigEntryBase entry))
                _entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        public object DefaultValue { get; protected set; }

        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(T defaultValue)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public T Value { get; set; }

        public override object BoxedValue => Value;
    }

    /// <summary>The description and range go into the .cfg file, which is not rebuilt.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
        }
    }

    public abstract class AcceptableValueBase
    {
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
