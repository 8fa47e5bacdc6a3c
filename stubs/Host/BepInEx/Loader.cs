// Stand-in for the mod loader: plug-in attributes, the plug-in base class with its logger, info and
// config, and a loader that creates plug-ins in dependency order on game objects, so Awake runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            this.MinimumDependencyVersion = MinimumDependencyVersion;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public string MinimumDependencyVersion { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; internal set; }
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; } = new ConfigFile();

        internal void Attach(PluginInfo info)
        {
            Info = info;
            Logger = new ManualLogSource(info.Metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>
        /// Creates each plug-in after the ones it depends on, each on its own game object. The modding
        /// API a plug-in may name is part of this host, so a dependency not among them is taken as met.
        /// </summary>
        public static List<BaseUnityPlugin> Load(params Type[] pluginTypes)
        {
            var byGuid = pluginTypes.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var loaded = new List<BaseUnityPlugin>();
            var done = new HashSet<string>();
            void Visit(Type type)
            {
                string guid = type.GetCustomAttribute<BepInPlugin>().GUID;
                if (!done.Add(guid)) return;
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>())
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out Type needed)) Visit(needed);
                var holder = new GameObject(guid);
                holder.SetActive(false);
                // The plug-in is added while its game object is inactive and gets its info and
                // logger before the object is activated, so Awake already sees them. In BepInEx
                // the plug-in's own constructor sets these; here a field initializer or
                // constructor still sees a null Info and Logger.
                var plugin = (BaseUnityPlugin)holder.AddComponent(type);
                plugin.Attach(new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Location = type.Assembly.Location });
                holder.SetActive(true);
                loaded.Add(plugin);
            }
            foreach (Type type in pluginTypes) Visit(type);
            Plugins.AddRange(loaded);
            return loaded;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line written by any source, for checks.</summary>
        public static readonly List<string> Written = new List<string>();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogMessage(object data) => Write("Message", data);
        public void LogDebug(object data) => Write("Debug  ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data)
        {
            string line = $"[{level}:{SourceName}] {data}";
            Written.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        /// <summary>
        /// Values live only in memory and the description is ignored, unlike BepInEx, which saves
        /// each entry with its description to a config file on disk.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "." + key;
            if (!entries.TryGetValue(id, out object entry)) entries[id] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }
    }
}
