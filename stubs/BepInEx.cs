// Small working replacement for the BepInEx loader's API that the plugin calls: the plugin attribute, the plugin
// base class, a config file read and written for real under the working folder, and a log source on the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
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
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Builds the log source and the config file, BepInEx/config/GUID.cfg, from the class's BepInPlugin attribute.</summary>
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Sections of `key = value` lines, each after its description as `##` comment lines.</summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    fileValues[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>A value in the file wins over the default; the same section and key give the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var bound = entries.Find(entry => entry.Section == section && entry.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;

            var created = new ConfigEntry<T>(section, key, description, defaultValue);
            if (fileValues.TryGetValue(section + "\n" + key, out string text))
                created.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            entries.Add(created);
            Save();
            return created;
        }

        void Save()
        {
            var text = new StringBuilder();
            foreach (string section in entries.Select(entry => entry.Section).Distinct())
            {
                text.AppendLine("[" + section + "]").AppendLine();
                foreach (var entry in entries.Where(entry => entry.Section == section))
                {
                    text.AppendLine("## " + entry.Description);
                    text.AppendLine(entry.Key + " = " + entry.Text).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;

        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal T value;

        internal ConfigEntry(string section, string key, string description, T defaultValue)
        {
            Section = section;
            Key = key;
            Description = description;
            value = defaultValue;
        }

        public T Value { get { return value; } }

        internal override string Text
        {
            get
            {
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                return value is bool ? text.ToLowerInvariant() : text;
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each message to the console with its level and the source's name.</summary>
    public class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   : " + sourceName + "] " + data);
        }

        public void LogError(object data)
        {
            Console.WriteLine("[Error  : " + sourceName + "] " + data);
        }
    }
}
