// Stand-in for the BepInEx mod loader: the plugin base class with its settings file and log,
// the plugin attribute and the config folder. Plain code written from what the plugin calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped and no Version property is kept, unlike BepInEx, which
        /// parses it into a System.Version and exposes it.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config under the game folder, the working directory.</summary>
        public static string ConfigPath
        {
            // This rests on the working directory, whereas BepInEx builds the config folder from
            // the game's root folder.
            get { return Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"); }
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal string Description;
        internal abstract string Serialized { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

        public T Value
        {
            get { return value; }
            // This saves on every set, even of an equal value, and raises no event; BepInEx
            // returns early on an unchanged value and raises SettingChanged.
            set
            {
                this.value = value;
                if (file.SaveOnConfigSet) file.Save();
            }
        }

        internal override string Serialized
        {
            // A bool is written as True or False here, whereas BepInEx writes it in lowercase.
            get { return Convert.ToString(value, CultureInfo.InvariantCulture); }
        }
    }

    /// <summary>
    /// Settings kept in an INI-style file: [Section] lines, '#' description lines and
    /// 'Key = Value' lines. A value that does not parse keeps the default.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;

            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    fileValues[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            string text;
            if (fileValues.TryGetValue(section + "." + key, out text))
            {
                try
                {
                    value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    value = defaultValue;
                }
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description };
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Entries go out in bind order, with no setting type or default value lines, and file
        /// values that no Bind claimed are lost; BepInEx groups sections alphabetically and keeps
        /// such values as orphaned entries.
        /// </summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase entry in entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.AppendLine().Append('[').Append(section).AppendLine("]");
                }
                text.AppendLine().Append("# ").AppendLine(entry.Description);
                text.Append(entry.Key).Append(" = ").AppendLine(entry.Serialized);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString().TrimStart());
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level: source] message" lines to standard output.</summary>
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        public void LogDebug(object data) { Write("Debug", data); }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + sourceName + "] " + data);
        }
    }
}

namespace HarmonyLib
{
    /// <summary>
    /// The one member the loader's own Harmony build adds that the plugin calls: removes the
    /// patches made under this instance's id only.
    /// </summary>
    public static class HarmonyUnpatchSelfExtension
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
