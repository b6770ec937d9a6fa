/*
 * Stand-in for the BepInEx mod loader (assembly BepInEx): the plug-in attribute, the base class with
 * Config and Logger, a config file saved as "[Section]" and "key = value" lines to
 * <Paths.ConfigPath>/<GUID>.cfg, and a logger writing to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>Set by the loader before any plug-in is made.</summary>
    public static class Paths { public static string ConfigPath { get; set; } }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :{0}] {1}", source, data); }
        public void LogWarning(object data) { Console.WriteLine("[Warning:{0}] {1}", source, data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string file;
        private readonly Dictionary<string, string> read = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            file = configPath;
            if (!File.Exists(file)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) read[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry and writes that key twice in
        /// the file, whereas BepInEx hands back the entry it already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string saved;
            // A saved text that Convert.ChangeType can't turn into T throws here, whereas BepInEx
            // keeps the default and logs a warning.
            T value = read.TryGetValue(section + "\n" + key, out saved) ? (T)Convert.ChangeType(saved, typeof(T)) : defaultValue;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, description, value);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so values read from the file but never bound are lost on
        /// the next save, whereas BepInEx writes such unbound values back.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            List<string> lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase e in section) lines.AddRange(new[] { "", "## " + e.Description, e.Key + " = " + e.Text, "" });
            }
            File.WriteAllLines(file, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key, Description;
        internal abstract string Text { get; }
    }

    /// <summary>Setting Value saves the file.</summary>
    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile owner;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value)
        {
            owner = file; Section = section; Key = key; Description = description; this.value = value;
        }

        public T Value { get { return value; } set { this.value = value; owner.Save(); } }
        internal override string Text { get { return Convert.ToString(value); } }
    }
}
