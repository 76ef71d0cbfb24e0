// Stand-in for BepInEx, the mod loader that loads the plugin in the game: only the members that
// the plugin calls. Config is read from BepInEx/config/<guid>.cfg under the working folder.
using System;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            // The version argument is dropped here, whereas BepInEx parses it and keeps it as the
            // plugin's Version.
            Guid = guid;
            Name = name;
        }

        public string Guid { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.Guid + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string[] _lines;

        public ConfigFile(string path)
        {
            // This only reads an existing file, whereas BepInEx also creates the file and saves
            // the bound defaults into it.
            _lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// The value under [section] as "key = value" in the file, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            string current = null;
            foreach (string raw in _lines)
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0 && current == section && line.Substring(0, eq).Trim() == key)
                    entry.Value = (T)Convert.ChangeType(line.Substring(eq + 1).Trim(), typeof(T), CultureInfo.InvariantCulture);
            }
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The description and acceptable values are ignored, so values are never clamped to a
        /// range or checked against a list, unlike BepInEx.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
        }
    }

    public abstract class AcceptableValueBase
    {
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
        }
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string name)
        {
            _name = name;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + _name + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  :" + _name + "] " + data);
        }
    }
}
