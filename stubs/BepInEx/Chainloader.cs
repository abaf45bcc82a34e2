// Stand-in for BepInEx's Chainloader: loads plugin assemblies as the game does, Jotunn first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The plugin whose component is being added; its constructor takes Info from here.
        internal static PluginInfo Loading;

        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Loads every plugin of the assembly and returns the first one.
        public static BaseUnityPlugin LoadPlugin(string assemblyPath)
        {
            // Jotunn is every Jotunn mod's hard dependency, so it comes first.
            Load(typeof(Jotunn.Main), typeof(Jotunn.Main).Assembly.Location);

            var path = Path.GetFullPath(assemblyPath);
            BaseUnityPlugin first = null;
            foreach (var type in Assembly.LoadFrom(path).GetTypes())
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                if (type.GetCustomAttribute<BepInPlugin>() == null) continue;
                var plugin = Load(type, path);
                if (first == null) first = plugin;
            }
            return first;
        }

        private static BaseUnityPlugin Load(Type type, string location)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            // A plugin is loaded once; asking again gives the running one.
            if (PluginInfos.TryGetValue(meta.GUID, out var known) && known.Instance != null) return known.Instance;

            var missing = type.GetCustomAttributes<BepInDependency>()
                .Where(d => d.Flags != BepInDependency.DependencyFlags.SoftDependency && !PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToList();
            if (missing.Count > 0)
            {
                Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it needs {string.Join(", ", missing)}");
                return null;
            }

            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            var info = new PluginInfo { Metadata = meta, Location = location };
            PluginInfos[meta.GUID] = info;
            Loading = info;
            try { new GameObject(meta.Name).AddComponent(type); }
            finally { Loading = null; }
            return info.Instance;
        }
    }
}
