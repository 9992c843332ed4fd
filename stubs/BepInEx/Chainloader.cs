// Stand-in for the loader (BepInEx): finds the plug-ins in the given assemblies and starts each on its
// own GameObject (the engine then calls its Awake), dependencies first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The plug-ins started so far, by GUID.</summary>
        public static Dictionary<string, BaseUnityPlugin> Plugins { get; } = new Dictionary<string, BaseUnityPlugin>();

        public static void Start(params Assembly[] assemblies)
        {
            var found = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var started = new HashSet<string>();
            foreach (var guid in found.Keys.ToList()) Load(guid, found, started, new HashSet<string>());
        }

        static bool Load(string guid, Dictionary<string, Type> found, HashSet<string> started, HashSet<string> visiting)
        {
            if (started.Contains(guid)) return Plugins.ContainsKey(guid);
            if (!found.TryGetValue(guid, out var type) || !visiting.Add(guid)) return false;
            foreach (var dep in type.GetCustomAttributes<BepInDependency>())
            {
                bool ok = Load(dep.DependencyGUID, found, started, visiting);
                // MinimumVersion is ignored here, while BepInEx skips a plug-in whose hard
                // dependency is too old.
                if (!ok && (dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                {
                    Console.WriteLine("[Error : BepInEx] Skipping " + guid + ": missing hard dependency " + dep.DependencyGUID);
                    started.Add(guid);
                    return false;
                }
            }
            started.Add(guid);
            var meta = type.GetCustomAttribute<BepInPlugin>();
            Console.WriteLine("[Info : BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
            // Here each plug-in gets its own GameObject; BepInEx puts all plug-ins on one manager
            // object.
            var host = new GameObject(meta.GUID);
            UnityEngine.Object.DontDestroyOnLoad(host);
            Plugins[guid] = (BaseUnityPlugin)host.AddComponent(type);
            return true;
        }
    }
}
