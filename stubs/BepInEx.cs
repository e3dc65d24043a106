// Stand-in for the BepInEx plug-in loader: the plug-in's attributes, its base class, its settings
// file and its log.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    public class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored here, so the plug-in loads in any process; BepInEx loads a
        /// plug-in marked with it only in the named process.
        /// </summary>
        public BepInProcess(string processName) { }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> m_values = new Dictionary<string, string>();

        // Reads "[section]" headers and "key = value" lines; "#" starts a comment line.
        public ConfigFile(string path)
        {
            // A missing file leaves every setting at its default, and this stub never writes a
            // file. The real ConfigFile writes the file, with each bound setting, when Bind is
            // called.
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && eq > 0)
                    m_values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = m_values.TryGetValue(section + "\n" + key, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : defaultValue;
            if (configDescription.AcceptableValues != null) value = (T)configDescription.AcceptableValues.Clamp(value);
            return new ConfigEntry<T> { Value = value };
        }
    }

    public class ConfigEntry<T> { public T Value { get; set; } }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            AcceptableValues = acceptableValues;
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T m_min, m_max;

        public AcceptableValueRange(T min, T max) { m_min = min; m_max = max; }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(m_min) < 0 ? m_min : v.CompareTo(m_max) > 0 ? m_max : v;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_name;

        public ManualLogSource(string name) { m_name = name; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        // The line BepInEx's console shows, e.g. "[Info   :Dump Chest Sort] text".
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{m_name}] {data}");
    }
}
