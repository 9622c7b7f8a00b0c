/*
 * Replacement for BepInEx's plugin base and attributes (BepInEx is not here): the game's folders,
 * the [BepInPlugin] and [BepInProcess] attributes, and BaseUnityPlugin, whose constructor gives a
 * plugin its config file and log source before Unity calls its Awake.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>The loader's folders, computed from the current directory on each access.</summary>
    public static class Paths
    {
        /// <summary>The game's folder: the current directory.</summary>
        public static string GameRootPath => Environment.CurrentDirectory;
        /// <summary>&lt;root&gt;/BepInEx/config, where the plugins' .cfg files live.</summary>
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        /// <summary>&lt;root&gt;/BepInEx/plugins, searched for plugin assemblies.</summary>
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
        /// <summary>&lt;root&gt;/BepInEx/LogOutput.log, which every log line is appended to.</summary>
        public static string LogPath => Path.Combine(GameRootPath, "BepInEx", "LogOutput.log");
    }

    /// <summary>Marks a plugin class with its unique id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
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

    /// <summary>Names a game process the plugin is meant for (not enforced here).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;
        public string ProcessName { get; }
    }

    /// <summary>Base of every plugin: a Unity component with its own config file and log source.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Reads the type's [BepInPlugin] and opens &lt;ConfigPath&gt;/&lt;GUID&gt;.cfg and a log source named after the plugin.</summary>
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute.");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        /// <summary>The plugin's settings file.</summary>
        public ConfigFile Config { get; }
        /// <summary>The plugin's log source, named after its Name.</summary>
        public ManualLogSource Logger { get; }
    }
}
