// Stand-in for the BepInEx mod loader: plug-in attributes, BaseUnityPlugin with its Logger and Config,
// in-memory settings, a console log, and the Chainloader that starts plug-ins in dependency order.
using System;
using System.Collections.Generic;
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
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ManualLogSource Logger { get; }
        /// <summary>
        /// Settings live only in memory here; BepInEx keeps them in a .cfg file named after the
        /// GUID.
        /// </summary>
        public ConfigFile Config { get; } = new ConfigFile();

        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        /// The started plug-ins by GUID.
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();

        /// Starts the plug-in classes of these assemblies, as from the plugins folder: each one after
        /// the plug-ins it depends on, on a game object of its own (Awake runs here; Start and Update
        /// with the frames). A plug-in whose hard dependency is missing is not started.
        public static void Start(IEnumerable<Assembly> assemblies)
        {
            List<Type> waiting = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin))).ToList();
            HashSet<string> present = new HashSet<string>(waiting.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID));
            while (waiting.Count > 0)
            {
                Type next = waiting.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>()
                    .All(d => Plugins.ContainsKey(d.DependencyGUID) || !present.Contains(d.DependencyGUID)));
                if (next == null)
                {
                    Log.LogError("Circular plug-in dependencies: " + string.Join(", ", waiting.Select(t => t.Name)));
                    return;
                }
                waiting.Remove(next);
                BepInPlugin meta = next.GetCustomAttribute<BepInPlugin>();
                BepInDependency missing = next.GetCustomAttributes<BepInDependency>().FirstOrDefault(d =>
                    d.Flags == BepInDependency.DependencyFlags.HardDependency && !Plugins.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    present.Remove(meta.GUID);
                    Log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it needs " + missing.DependencyGUID);
                    continue;
                }
                Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                // Each plug-in gets a game object of its own here, while BepInEx 5 adds every
                // plug-in to one shared manager object.
                GameObject holder = new GameObject(meta.GUID);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                Plugins[meta.GUID] = (BaseUnityPlugin)holder.AddComponent(next);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // The description and acceptable range are dropped, so values are never clamped as
            // BepInEx does.
            if (!entries.TryGetValue((section, key), out object entry))
                entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }
    }

    public class ConfigEntry<T>
    {
        T value;

        public ConfigEntry(T value) { this.value = value; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                // Raised on every set, even when the value is unchanged; BepInEx clamps the value
                // and skips the event when it is equal.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags) { }
    }

    public abstract class AcceptableValueBase { }

    public class AcceptableValueRange<T> : AcceptableValueBase
    {
        public AcceptableValueRange(T minValue, T maxValue) { }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string sourceName) { source = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }
        public void LogDebug(object data) { Write("Debug", data); }

        /// <summary>
        /// Writes straight to the console; BepInEx routes messages through its log listeners.
        /// </summary>
        void Write(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + source.PadLeft(10) + "] " + data); }
    }
}
