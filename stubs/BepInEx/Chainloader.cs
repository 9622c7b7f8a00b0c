/*
 * Replacement for BepInEx's plugin loader (BepInEx is not here): finds the plugin classes in the
 * given assemblies (or in the DLLs of BepInEx/plugins) and adds each one to a persistent manager
 * game object, which makes the Unity stand-in run its Awake and OnEnable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plugins onto the "BepInEx_Manager" game object.</summary>
    public static class Chainloader
    {
        /// <summary>The game object every plugin component lives on.</summary>
        public static GameObject ManagerObject;
        /// <summary>Every plugin loaded so far and still alive.</summary>
        public static List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();

        /// <summary>
        /// Adds every non-abstract [BepInPlugin] class of the assemblies (none given: each *.dll under
        /// Paths.PluginPath) to ManagerObject, creating it if missing or destroyed. A plugin that
        /// fails is logged and skipped. Returns the plugins added by this call.
        /// </summary>
        public static List<BaseUnityPlugin> LoadPlugins(params Assembly[] assemblies)
        {
            var log = new ManualLogSource("BepInEx");
            if (assemblies == null || assemblies.Length == 0)
                assemblies = Directory.Exists(Paths.PluginPath)
                    ? Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).Select(f => Load(f, log)).Where(a => a != null).ToArray()
                    : Array.Empty<Assembly>();

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            Plugins.RemoveAll(p => p == null);

            var added = new List<BaseUnityPlugin>();
            foreach (var type in assemblies.SelectMany(Types))
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type) || info == null) continue;
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                try
                {
                    var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                    added.Add(plugin);
                    Plugins.Add(plugin);
                }
                catch (Exception e)
                {
                    log.LogError($"Error loading [{info.Name} {info.Version}]: {(e is TargetInvocationException { InnerException: { } inner } ? inner : e)}");
                }
            }
            return added;
        }

        private static Assembly Load(string file, ManualLogSource log)
        {
            try { return Assembly.LoadFrom(file); }
            catch (Exception e) { log.LogError($"Couldn't load {file}: {e.Message}"); return null; }
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
