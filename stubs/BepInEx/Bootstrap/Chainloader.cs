// Stand-in for BepInEx's Chainloader: finds plug-in classes in the assemblies of a folder, orders them by their
// dependencies and starts each one as a component of one GameObject. PluginInfos lists the loaded plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        [ThreadStatic] private static PluginBeingCreated pending;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // What BaseUnityPlugin's constructor takes while the Chainloader adds that plug-in.
        internal sealed class PluginBeingCreated
        {
            internal Type Type;
            internal PluginInfo Info;
            internal ConfigFile Config;
            internal ManualLogSource Logger;
        }

        internal static PluginBeingCreated TakePending(Type type)
        {
            PluginBeingCreated p = pending;
            if (p == null || p.Type != type) return null;
            pending = null;
            return p;
        }

        // Stand-in only (the host's call): loads every assembly (*.dll) under pluginsDir and starts
        // the plug-ins in them. Config files go to configDir/<GUID>.cfg. Returns the plug-ins started.
        public static List<PluginInfo> LoadPlugins(string pluginsDir, string configDir, GameObject manager)
        {
            Paths.Set(pluginsDir, configDir);
            List<Assembly> assemblies = new List<Assembly>();
            if (Directory.Exists(Paths.PluginPath))
            {
                ResolveFrom(Paths.PluginPath);
                foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
                {
                    try
                    {
                        Assembly assembly = LoadAssembly(path);
                        if (assembly != null && !assemblies.Contains(assembly)) assemblies.Add(assembly);
                    }
                    catch (Exception e) { log.LogWarning("Could not load " + path + ": " + e.Message); }
                }
            }
            return LoadPlugins(assemblies, configDir, manager);
        }

        // Stand-in only: starts the plug-ins found in assemblies that are already loaded.
        public static List<PluginInfo> LoadPlugins(IEnumerable<Assembly> assemblies, string configDir, GameObject manager)
        {
            HarmonyLib.HarmonyXRuntime.Install();
            Paths.Set(null, configDir);
            Directory.CreateDirectory(Paths.ConfigPath);

            // Every plug-in class with its metadata; the first of a GUID wins.
            Dictionary<string, Type> byGuid = new Dictionary<string, Type>();
            List<string> order = new List<string>();
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in SafeTypes(assembly))
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    BepInPlugin meta = MetadataHelper.GetMetadata(type);
                    if (meta == null || string.IsNullOrEmpty(meta.GUID)) continue;
                    // BepInEx keeps the highest version among plug-ins that share a GUID; this
                    // stub keeps the first one found and skips the rest.
                    if (byGuid.ContainsKey(meta.GUID) || PluginInfos.ContainsKey(meta.GUID))
                    {
                        log.LogWarning("Skipping " + type.FullName + ": a plug-in with GUID " + meta.GUID + " is already loaded");
                        continue;
                    }
                    byGuid[meta.GUID] = type;
                    order.Add(meta.GUID);
                }
            }

            // Dependencies first (hard or soft, when present); otherwise in the order found.
            List<string> sorted = new List<string>();
            HashSet<string> visiting = new HashSet<string>();
            HashSet<string> done = new HashSet<string>();
            Action<string> visit = null;
            visit = guid =>
            {
                if (done.Contains(guid)) return;
                if (!visiting.Add(guid)) { log.LogWarning("Dependency cycle through " + guid); return; }
                foreach (BepInDependency dep in MetadataHelper.GetDependencies(byGuid[guid]))
                    if (byGuid.ContainsKey(dep.DependencyGUID)) visit(dep.DependencyGUID);
                visiting.Remove(guid);
                done.Add(guid);
                sorted.Add(guid);
            };
            foreach (string guid in order) visit(guid);

            List<PluginInfo> started = new List<PluginInfo>();
            foreach (string guid in sorted)
            {
                Type type = byGuid[guid];
                BepInPlugin meta = MetadataHelper.GetMetadata(type);
                // Only dependencies are checked here; unlike BepInEx, a BepInProcess or
                // BepInIncompatibility attribute does not stop a plug-in from starting in this
                // stub.
                string missing = MissingDependency(type);
                if (missing != null)
                {
                    log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it has a missing dependency: " + missing);
                    continue;
                }
                PluginInfo info = new PluginInfo { Metadata = meta, Location = type.Assembly.Location };
                PluginInfos[guid] = info;
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                pending = new PluginBeingCreated
                {
                    Type = type,
                    Info = info,
                    Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"), false, meta),
                    Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name),
                };
                try
                {
                    manager.AddComponent(type);
                    if (info.Instance == null) throw new InvalidOperationException("the plug-in was not created");
                    started.Add(info);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    log.LogError("Error loading [" + meta.Name + " " + meta.Version + "]: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                }
                finally { pending = null; }
            }
            return started;
        }

        // A hard dependency that is not loaded, or is older than asked; null when all are there.
        private static string MissingDependency(Type type)
        {
            foreach (BepInDependency dep in MetadataHelper.GetDependencies(type))
            {
                if ((dep.Flags & BepInDependency.DependencyFlags.HardDependency) == 0) continue;
                PluginInfo loaded;
                if (!PluginInfos.TryGetValue(dep.DependencyGUID, out loaded))
                    return dep.DependencyGUID;
                if (loaded.Metadata.Version != null && loaded.Metadata.Version < dep.MinimumVersion)
                    return dep.DependencyGUID + " (version " + dep.MinimumVersion + " or newer)";
            }
            return null;
        }

        // An assembly already loaded under the same name is used as it is.
        private static Assembly LoadAssembly(string path)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            return loaded ?? Assembly.LoadFrom(path);
        }

        private static readonly HashSet<string> resolveDirs = new HashSet<string>();

        private static void ResolveFrom(string dir)
        {
            lock (resolveDirs)
            {
                if (!resolveDirs.Add(dir)) return;
            }
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                string file = new AssemblyName(args.Name).Name + ".dll";
                string found = Directory.GetFiles(dir, file, SearchOption.AllDirectories).FirstOrDefault();
                return found == null ? null : Assembly.LoadFrom(found);
            };
        }

        private static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
