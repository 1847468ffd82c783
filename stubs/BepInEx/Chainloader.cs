// Stand-in for the mod loader's chainloader: creates each plug-in's component, dependencies first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static GameObject _manager;

        /// <summary>Loads every plug-in class of the given assemblies onto one manager object, as the loader does.</summary>
        public static void LoadPlugins(IEnumerable<Assembly> assemblies)
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            var pending = types.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            void Load(string guid)
            {
                if (!pending.TryGetValue(guid, out Type type)) return;
                pending.Remove(guid);
                foreach (var dep in type.GetCustomAttributes<BepInDependency>()) Load(dep.DependencyGUID);
                // Only hard dependencies stop a load in this stub. BepInEx also checks each
                // dependency's minimum version and skips plug-ins that are marked incompatible.
                foreach (var dep in type.GetCustomAttributes<BepInDependency>())
                    if (dep.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(dep.DependencyGUID))
                    {
                        Console.Out.WriteLine("[Error  :BepInEx] " + guid + " is missing its dependency " + dep.DependencyGUID);
                        return;
                    }
                var plugin = (BaseUnityPlugin)_manager.AddComponent(type);
                PluginInfos[guid] = plugin.Info;
            }
            foreach (string guid in pending.Keys.ToList()) Load(guid);
        }
    }
}
