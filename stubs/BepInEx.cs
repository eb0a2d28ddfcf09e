/*
 * Stand-in for BepInEx, the loader that hosts the plugin: the plugin attributes, the base class
 * that gives a plugin its config file and log, the folders, the list of loaded plugins, and the
 * config file itself (read at bind, written on save, SettingChanged on a changed value).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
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
            this.Version = new System.Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    // Set by whoever starts the loader.
    public static class Paths
    {
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string ProcessName { get; set; } = "valheim";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = new ManualLogSource(metadata.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string sourceName) => _name = sourceName;

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        /// <summary>
        /// Writes straight to standard output, unlike BepInEx, which passes log entries to its log
        /// listeners.
        /// </summary>
        private void Write(string level, object data) => System.Console.WriteLine($"[{level}:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }

    public class ConfigDescription
    {
        /// <summary>
        /// The acceptable values and tags are dropped, so no bound value is ever clamped. BepInEx
        /// keeps them and clamps entries that have a range.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) => Description = description;
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                _file.OnSettingChanged(this);
            }
        }

        internal override string Text
        {
            get => TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(_value);
            set => _value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The changed entry is discarded here, unlike BepInEx, whose ChangedSetting property
        /// returns it.
        /// </summary>
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { }
    }

    // The file: [section] headers, "## description" comments and "Key = value" lines.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            foreach (var line in File.Exists(configPath) ? File.ReadAllLines(configPath) : new string[0])
            {
                var text = line.Trim();
                if (text.StartsWith("[") && text.EndsWith("]")) section = text.Substring(1, text.Length - 2);
                else if (!text.StartsWith("#") && text.Contains("="))
                    _read[section + "/" + text.Substring(0, text.IndexOf('=')).Trim()] = text.Substring(text.IndexOf('=') + 1).Trim();
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each Bind makes a new entry, even for a section and key already bound. BepInEx
            // instead hands back the existing entry.
            var entry = new ConfigEntry<T>(this, defaultValue) { Section = section, Key = key, Description = configDescription?.Description };
            if (_read.TryGetValue(section + "/" + key, out var text))
            {
                try { entry.Text = text; }
                catch (Exception) { }
            }
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, _entries.GroupBy(e => e.Section).SelectMany(g =>
                new[] { "[" + g.Key + "]", "" }.Concat(g.SelectMany(e => new[] { "## " + e.Description, e.Key + " = " + e.Text, "" }))));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }
}
