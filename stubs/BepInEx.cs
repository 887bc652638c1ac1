// Stand-in for BepInEx 5, not BepInEx itself: the plug-in attribute, BaseUnityPlugin with its
// Logger (lines on standard output) and its Config (read from BepInEx/config/<GUID>.cfg under the
// working folder; never written).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is ignored here; BepInEx keeps it as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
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
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        /// <summary>The file's values, keyed "Section" + newline + "Key".</summary>
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();

        /// <summary>Reads "[Section]" lines and "Key = value" lines under them; '#' starts a comment.</summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Each call makes a fresh entry and drops the description; BepInEx reuses the entry for a
        /// repeated key and writes default and description to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = values.TryGetValue(section + "\n" + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            return new ConfigEntry<T> { Value = value };
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value changes only this object; BepInEx also raises SettingChanged and saves the
        /// file by default.
        /// </summary>
        public T Value { get; set; }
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

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        public void LogDebug(object data)
        {
            Log("Debug", data);
        }

        private void Log(string level, object data)
        {
            System.Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
        }
    }
}
