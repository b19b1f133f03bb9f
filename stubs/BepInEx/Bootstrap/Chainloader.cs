// Stand-in for the mod loader (BepInEx): `Bootstrap.Chainloader`, which finds the [BepInPlugin]
// classes, orders them by [BepInDependency] and adds each one to the one manager GameObject.
// The loading calls (LoadAssembly, Load) are stand-in only: the real loader does this by itself
// while the game starts.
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
        private const string ManagerName = "BepInEx_Manager";
        private static ManualLogSource _log;

        /// <summary>Every loaded plugin by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The GameObject that carries every plugin component.</summary>
        public static GameObject ManagerObject { get; private set; }

        private static ManualLogSource Log => _log ?? (_log = Logging.Logger.CreateLogSource("BepInEx"));

        /// <summary>
        /// Stand-in only: loads the assembly at <paramref name="dllPath"/> (or takes the one already
        /// loaded under the same name) and loads its plugins as <see cref="Load"/> does.
        /// </summary>
        public static List<PluginInfo> LoadAssembly(string dllPath)
        {
            string full = Path.GetFullPath(dllPath);
            string name = AssemblyName.GetAssemblyName(full).FullName;
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name)
                ?? Assembly.LoadFrom(full);
            return LoadFrom(new[] { (assembly, string.IsNullOrEmpty(assembly.Location) ? full : assembly.Location) });
        }

        /// <summary>
        /// Stand-in only: finds every [BepInPlugin] class in the assemblies, orders them so that
        /// dependencies come first, skips (with a log line) a plugin whose hard dependency is
        /// missing or failed, registers each plugin in PluginInfos and then adds it to the manager
        /// GameObject, which runs its Awake. Returns the plugins that loaded, in load order.
        /// Plugins loaded by earlier calls count as present.
        /// </summary>
        public static List<PluginInfo> Load(params Assembly[] assemblies)
        {
            return LoadFrom(assemblies.Select(a => (a, a.Location)).ToArray());
        }

        internal static BepInPlugin MetadataOf(Type type)
        {
            return (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin), false);
        }

        private sealed class Candidate
        {
            public Type Type;
            public BepInPlugin Metadata;
            public BepInDependency[] Dependencies;
            public string Location;
        }

        private static List<PluginInfo> LoadFrom((Assembly Assembly, string Location)[] sources)
        {
            Logging.Logger.ListenToEngine();
            var loaded = new List<PluginInfo>();
            var byGuid = new Dictionary<string, Candidate>(StringComparer.Ordinal);
            foreach (var (assembly, location) in sources)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    BepInPlugin metadata = MetadataOf(type);
                    if (metadata == null) continue;
                    byGuid[metadata.GUID] = new Candidate
                    {
                        Type = type,
                        Metadata = metadata,
                        Dependencies = (BepInDependency[])Attribute.GetCustomAttributes(type, typeof(BepInDependency), true),
                        Location = location,
                    };
                }
            }

            Log.LogInfo(byGuid.Count + " plugin" + (byGuid.Count == 1 ? "" : "s") + " to load");
            foreach (Candidate candidate in Order(byGuid))
            {
                string[] missing = candidate.Dependencies
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID)
                    .ToArray();
                PluginInfo info = new PluginInfo { Metadata = candidate.Metadata, Location = candidate.Location };
                if (missing.Length > 0)
                {
                    Log.LogError("Could not load [" + info + "]: missing or failed hard dependencies: " + string.Join(", ", missing));
                    continue;
                }
                if (LoadOne(candidate, info)) loaded.Add(info);
            }
            Log.LogInfo(loaded.Count + " plugin" + (loaded.Count == 1 ? "" : "s") + " loaded");
            return loaded;
        }

        private static bool LoadOne(Candidate candidate, PluginInfo info)
        {
            Log.LogInfo("Loading [" + info + "]");
            PluginInfos[candidate.Metadata.GUID] = info;
            try
            {
                if (ManagerObject == null)
                {
                    ManagerObject = new GameObject(ManagerName);
                    UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
                }
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(candidate.Type);
                return true;
            }
            catch (Exception e)
            {
                PluginInfos.Remove(candidate.Metadata.GUID);
                Exception shown = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Log.LogError("Error loading [" + info + "]: " + shown);
                return false;
            }
        }

        // Dependencies (hard or soft) that are in this batch come first; otherwise GUID order.
        private static List<Candidate> Order(Dictionary<string, Candidate> byGuid)
        {
            var result = new List<Candidate>();
            var done = new HashSet<string>(StringComparer.Ordinal);
            foreach (string guid in byGuid.Keys.OrderBy(g => g, StringComparer.Ordinal))
                Visit(guid, byGuid, done, result);
            return result;
        }

        private static void Visit(string guid, Dictionary<string, Candidate> byGuid, HashSet<string> done, List<Candidate> result)
        {
            if (!done.Add(guid)) return;
            Candidate candidate = byGuid[guid];
            foreach (BepInDependency dependency in candidate.Dependencies.OrderBy(d => d.DependencyGUID, StringComparer.Ordinal))
                if (byGuid.ContainsKey(dependency.DependencyGUID)) Visit(dependency.DependencyGUID, byGuid, done, result);
            result.Add(candidate);
        }
    }
}
