// Stand-in for the mod loader (BepInEx): the plug-in attributes, the plug-in base class with its
// config file and logger, and the UnpatchSelf of the loader's own Harmony build. Finding and loading
// plug-ins is the host's part: example/ adds the plug-in to a GameObject as the loader does.
namespace BepInEx
{
    using System;
    using System.IO;
    using System.Reflection;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using UnityEngine;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string dependencyGuid) : Attribute
    {
        public string DependencyGUID { get; } = dependencyGuid;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// The game's folder is the working directory; the config file is named by the plug-in's GUID.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var plugin = this.GetType().GetCustomAttribute<BepInPlugin>()!;
            this.Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", plugin.GUID + ".cfg"));
            this.Logger = new ManualLogSource(plugin.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = [];
        private Dictionary<string, string> values = [];

        public ConfigFile(string path)
        {
            this.ConfigFilePath = path;
            if (File.Exists(path)) this.Reload();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// Takes the value that the file holds for the section and key, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            this.entries.Add(entry);
            if (this.values.TryGetValue(entry.Id, out var text)) entry.Parse(text);
            if (this.SaveOnConfigSet) this.Save();
            return entry;
        }

        public void Reload()
        {
            var section = "";
            this.values = [];
            foreach (var line in File.ReadAllLines(this.ConfigFilePath).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var at) this.values[$"[{section}]{line[..at].Trim()}"] = line[(at + 1)..].Trim();
            }
            foreach (var entry in this.entries) if (this.values.TryGetValue(entry.Id, out var text)) entry.Parse(text);
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in this.entries.GroupBy(e => e.Section))
            {
                text.Append($"[{section.Key}]\n");
                foreach (var entry in section) text.Append($"\n## {entry.Description}\n{entry.Key} = {entry.Text}\n");
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(this.ConfigFilePath)!);
            File.WriteAllText(this.ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, string description)
    {
        protected ConfigFile File { get; } = file;
        internal string Section { get; } = section;
        internal string Key { get; } = key;
        internal string Description { get; } = description;
        internal string Id => $"[{this.Section}]{this.Key}";
        internal abstract string Text { get; }
        /// <summary>
        /// Text that doesn't parse as the entry's type leaves the entry as it was.
        /// </summary>
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T>(ConfigFile file, string section, string key, T value, string description) : ConfigEntryBase(file, section, key, description)
    {
        private T value = value;

        public T Value
        {
            get => this.value;
            set
            {
                this.value = value;
                if (this.File.SaveOnConfigSet) this.File.Save();
            }
        }

        internal override string Text => Convert.ToString(this.value, CultureInfo.InvariantCulture) ?? "";

        internal override void Parse(string text)
        {
            try { this.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception exception) when (exception is FormatException or OverflowException or InvalidCastException) { }
        }
    }
}

namespace BepInEx.Logging
{
    using System;

    /// <summary>
    /// Prints each message with its level and the plug-in's name.
    /// </summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => this.Log("Info", data);
        public void LogWarning(object data) => this.Log("Warning", data);
        public void LogError(object data) => this.Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes only this instance's patches, never those of other plug-ins.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
