// Stand-in for BepInEx 5 (BepInEx.dll): the chainloader. It reads every plugin's [BepInPlugin] and
// [BepInDependency] from BepInEx/plugins/**/*.dll with Mono.Cecil, without loading the assemblies,
// orders the plugins by GUID and then after their dependencies, and only then loads each assembly in
// turn and adds its plugin component to one manager GameObject.
// Initialize and Start stand in for BepInEx's preloader entry; their signatures are the stand-in's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static bool _initialized;
        private static bool _loaded;
        private static ManualLogSource Log;

        // GUID -> plugin; an entry is added just before its component is created.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The GameObject that holds every plugin component ("BepInEx_Manager", DontDestroyOnLoad).
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// Not BepInEx API (stand-in only): sets Paths from the game folder, opens
        /// BepInEx/LogOutput.log (DiskLogListener), the console listener when startConsole is true,
        /// and forwards the engine's log messages (UnityLogSource, source "Unity Log").
        /// Once per process.
        /// </summary>
        public static void Initialize(string gameRoot, bool startConsole = true)
        {
            if (_initialized)
                throw new InvalidOperationException("Chainloader cannot be initialized multiple times");
            _initialized = true;

            Paths.SetRoot(gameRoot);
            Directory.CreateDirectory(Paths.BepInExRootPath);

            const LogLevel shown = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;
            Logger.Listeners.Add(new DiskLogListener("LogOutput.log", shown));
            if (startConsole)
                Logger.Listeners.Add(new ConsoleLogListener(shown));
            Logger.Sources.Add(new UnityLogSource());

            Log = Logger.CreateLogSource("Chainloader");
            Log.LogMessage("BepInEx 5 (stand-in) - " + Application.productName);
            Log.LogInfo("Chainloader ready");
        }

        /// <summary>
        /// Not BepInEx API (stand-in only): creates the manager object, finds the plugins and loads
        /// them in order (each one's Awake runs during its AddComponent). Once, after Initialize.
        /// </summary>
        public static void Start()
        {
            if (!_initialized)
                throw new InvalidOperationException("Chainloader.Initialize must be called first");
            if (_loaded)
                return;
            _loaded = true;

            try
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

                Log.LogInfo("Chainloader started");
                Directory.CreateDirectory(Paths.PluginPath);

                List<PluginInfo> pluginInfos = FindPlugins(Paths.PluginPath);
                Log.LogInfo($"{pluginInfos.Count} plugin{(pluginInfos.Count == 1 ? "" : "s")} to load");
                LoadPlugins(pluginInfos);
                Log.LogMessage("Chainloader startup complete");
            }
            catch (Exception ex)
            {
                Log.LogError("Error occurred loading plugins: " + ex);
            }
        }

        // Reads the plugin types of every DLL without loading it.
        private static List<PluginInfo> FindPlugins(string directory)
        {
            var result = new List<PluginInfo>();
            var resolver = new DefaultAssemblyResolver();
            resolver.AddSearchDirectory(directory);
            resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(Chainloader).Assembly.Location));
            resolver.AddSearchDirectory(AppContext.BaseDirectory);
            foreach (string dir in Directory.GetDirectories(directory, "*", SearchOption.AllDirectories))
                resolver.AddSearchDirectory(dir);

            string[] files = Directory.GetFiles(directory, "*.dll", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            try
            {
                foreach (string dll in files)
                {
                    try
                    {
                        using (AssemblyDefinition ass = AssemblyDefinition.ReadAssembly(dll, new ReaderParameters { AssemblyResolver = resolver }))
                        {
                            foreach (TypeDefinition type in ass.MainModule.Types)
                            {
                                PluginInfo info = ToPluginInfo(type);
                                if (info == null)
                                    continue;
                                info.Location = Path.GetFullPath(dll);
                                result.Add(info);
                            }
                        }
                    }
                    catch (BadImageFormatException e)
                    {
                        Log.LogDebug($"Skipping loading {dll} because it's not a valid .NET assembly. Full error: {e.Message}");
                    }
                    catch (Exception e)
                    {
                        Log.LogError($"Failed to read {dll}: {e.Message}");
                    }
                }
            }
            finally
            {
                resolver.Dispose();
            }
            return result;
        }

        private static PluginInfo ToPluginInfo(TypeDefinition type)
        {
            if (type.IsInterface || type.IsAbstract)
                return null;
            if (!IsSubtypeOf(type, typeof(BaseUnityPlugin).FullName))
                return null;

            BepInPlugin metadata = BepInPlugin.FromCecilType(type);
            if (metadata == null)
            {
                Log.LogWarning($"Skipping over type [{type.FullName}] as no metadata attribute is specified");
                return null;
            }
            if (string.IsNullOrEmpty(metadata.GUID))
            {
                Log.LogWarning($"Skipping type [{type.FullName}] because its GUID [{metadata.GUID}] is of an illegal format.");
                return null;
            }
            if (metadata.Version == null)
            {
                Log.LogWarning($"Skipping type [{type.FullName}] because its version is invalid.");
                return null;
            }
            if (metadata.Name == null)
            {
                Log.LogWarning($"Skipping type [{type.FullName}] because its name is null.");
                return null;
            }

            return new PluginInfo
            {
                Metadata = metadata,
                Dependencies = BepInDependency.FromCecilType(type),
                TypeName = type.FullName
            };
        }

        // Walks the base types by name, resolving through the resolver where needed.
        private static bool IsSubtypeOf(TypeDefinition type, string baseFullName)
        {
            TypeReference current = type.BaseType;
            for (int depth = 0; current != null && depth < 64; depth++)
            {
                if (current.FullName == baseFullName)
                    return true;
                TypeDefinition def;
                try
                {
                    def = current.Resolve();
                }
                catch (Exception)
                {
                    return false;
                }
                if (def == null)
                    return false;
                current = def.BaseType;
            }
            return false;
        }

        private static void LoadPlugins(List<PluginInfo> pluginInfos)
        {
            // GUIDs in ordinal order, for a load order that does not depend on the file system.
            var dependencyDict = new SortedDictionary<string, IEnumerable<string>>(StringComparer.Ordinal);
            var pluginsByGuid = new Dictionary<string, PluginInfo>();

            foreach (IGrouping<string, PluginInfo> group in pluginInfos.GroupBy(info => info.Metadata.GUID))
            {
                PluginInfo loadedVersion = null;
                foreach (PluginInfo info in group.OrderByDescending(x => x.Metadata.Version))
                {
                    if (loadedVersion != null)
                    {
                        Log.LogWarning($"Skipping [{info}] because a newer version exists ({loadedVersion})");
                        continue;
                    }
                    loadedVersion = info;
                    dependencyDict[info.Metadata.GUID] = info.Dependencies.Select(d => d.DependencyGUID);
                    pluginsByGuid[info.Metadata.GUID] = info;
                }
            }

            // A missing dependency has no dependencies of its own, so it sorts first and is skipped.
            List<string> sortedPlugins = TopologicalSort(dependencyDict.Keys,
                x => dependencyDict.TryGetValue(x, out IEnumerable<string> deps) ? deps : Enumerable.Empty<string>());

            var invalidPlugins = new HashSet<string>();
            var processedPlugins = new Dictionary<string, Version>();
            var loadedAssemblies = new Dictionary<string, Assembly>();

            foreach (string guid in sortedPlugins)
            {
                if (!pluginsByGuid.TryGetValue(guid, out PluginInfo info))
                    continue;

                bool dependsOnInvalidPlugin = false;
                var missingDependencies = new List<BepInDependency>();
                foreach (BepInDependency dependency in info.Dependencies)
                {
                    bool hard = (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                    bool exists = processedPlugins.TryGetValue(dependency.DependencyGUID, out Version version);
                    if (!exists || version < dependency.MinimumVersion)
                    {
                        if (hard)
                            missingDependencies.Add(dependency);
                        continue;
                    }
                    if (invalidPlugins.Contains(dependency.DependencyGUID) && hard)
                    {
                        dependsOnInvalidPlugin = true;
                        break;
                    }
                }

                processedPlugins.Add(guid, info.Metadata.Version);

                if (dependsOnInvalidPlugin)
                {
                    Log.LogWarning($"Skipping [{info}] because it has a dependency that was not loaded. See previous errors for details.");
                    invalidPlugins.Add(guid);
                    continue;
                }

                if (missingDependencies.Count != 0)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: "
                        + string.Join(", ", missingDependencies.Select(d => IsEmptyVersion(d.MinimumVersion)
                            ? d.DependencyGUID
                            : $"{d.DependencyGUID} (v{d.MinimumVersion} or newer)")));
                    invalidPlugins.Add(guid);
                    continue;
                }

                try
                {
                    Log.LogInfo($"Loading [{info}]");
                    if (!loadedAssemblies.TryGetValue(info.Location, out Assembly ass))
                        loadedAssemblies[info.Location] = ass = LoadAssembly(info.Location);
                    Type type = ass.GetType(info.TypeName, true);
                    // Filled before the component exists, so its constructor and Awake see it.
                    PluginInfos[guid] = info;
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (Exception ex)
                {
                    invalidPlugins.Add(guid);
                    PluginInfos.Remove(guid);
                    Log.LogError($"Error loading [{info}] : {ex.Message}");
                    Log.LogDebug(ex);
                }
            }
        }

        // An assembly of the same name already in the process (a host that references it) is used
        // as it is, as Mono's LoadFrom does; otherwise it is loaded from the plugin folder, which
        // raises AppDomain.AssemblyLoad.
        private static Assembly LoadAssembly(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => !a.IsDynamic && a.GetName().Name == name);
            return loaded ?? Assembly.LoadFrom(path);
        }

        private static bool IsEmptyVersion(Version v) => v.Major == 0 && v.Minor == 0 && v.Build <= 0 && v.Revision <= 0;

        // Depth-first: each node comes after the nodes it depends on; a cycle is an error.
        private static List<string> TopologicalSort(IEnumerable<string> nodes, Func<string, IEnumerable<string>> dependencySelector)
        {
            var sorted = new List<string>();
            var visited = new HashSet<string>();
            var visiting = new HashSet<string>();

            void Visit(string node, Stack<string> stack)
            {
                if (visited.Contains(node))
                    return;
                if (!visiting.Add(node))
                    throw new InvalidOperationException("Cyclic Dependency:\r\n" + string.Join("\r\n", stack.Reverse().Concat(new[] { node })));
                stack.Push(node);
                foreach (string dep in dependencySelector(node))
                    Visit(dep, stack);
                stack.Pop();
                visiting.Remove(node);
                visited.Add(node);
                sorted.Add(node);
            }

            foreach (string node in nodes)
                Visit(node, new Stack<string>());
            return sorted;
        }
    }
}
