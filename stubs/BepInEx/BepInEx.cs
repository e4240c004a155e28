// Stand-in for BepInEx, the game's plugin loader: the plugin base class with its settings and log,
// and the attributes that name a plugin and what it needs. Plain and in memory, for running the
// plugin without the loader.
using System;
using System.Collections.Generic;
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            this.MinimumDependencyVersion = MinimumDependencyVersion;
        }

        public string DependencyGUID { get; }
        public string MinimumDependencyVersion { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = info;
            Config = new ConfigFile();
            // Without a BepInPlugin attribute the stub still builds the plugin, leaving Info null
            // and naming the log after the type; real BepInEx throws instead.
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
        }

        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Settings stay only in memory and always start at their defaults; real BepInEx reads and
    /// saves the plugin's .cfg file.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);
            entries[(section, key)] = entry;
            return entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            DefaultValue = defaultValue;
            Value = defaultValue;
        }

        public T DefaultValue { get; }

        public T Value
        {
            get => value;
            set => this.value = Description?.AcceptableValues is AcceptableValueBase acceptable
                ? (T)acceptable.Clamp(value) : value;
        }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// Tags are dropped here; the real class keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that the minimum lies below the maximum, which the real constructor enforces by
        /// throwing.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogError(object data) => Write("Error  ", data);

        void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}
