// A small working replacement for BepInEx 5's chainloader (BepInEx.Bootstrap.Chainloader), for this
// project's tests and example: it loads the plug-ins of a folder, each on a GameObject of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    /// <summary>Finds the plug-ins in a folder's assemblies and creates them.</summary>
    public static class Chainloader
    {
        private static readonly ManualLogSource s_log = Logger.CreateLogSource("BepInEx");

        /// <summary>The plug-ins loaded so far, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads every *.dll of the folder in file name order and creates each plug-in in it on a
        /// GameObject kept across scenes, each after the plug-ins its [BepInDependency] names. One whose
        /// dependency is neither in the folder nor loaded (or that depends on itself through others) is
        /// left out with an error.
        /// </summary>
        public static void Start(string pluginFolder)
        {
            List<KeyValuePair<Type, string>> found = new List<KeyValuePair<Type, string>>();
            foreach (string path in Directory.GetFiles(pluginFolder, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly assembly = Load(path);
                if (assembly == null)
                {
                    continue;
                }
                foreach (Type type in PluginTypes(assembly))
                {
                    found.Add(new KeyValuePair<Type, string>(type, path));
                }
            }

            Dictionary<string, KeyValuePair<Type, string>> byGuid = new Dictionary<string, KeyValuePair<Type, string>>();
            foreach (KeyValuePair<Type, string> plugin in found)
            {
                byGuid.TryAdd(Metadata(plugin.Key).GUID, plugin);
            }
            Dictionary<string, bool?> visited = new Dictionary<string, bool?>();
            List<KeyValuePair<Type, string>> ordered = new List<KeyValuePair<Type, string>>();
            foreach (KeyValuePair<Type, string> plugin in found)
            {
                Visit(plugin, byGuid, visited, ordered);
            }
            foreach (KeyValuePair<Type, string> plugin in ordered)
            {
                Create(plugin.Key, plugin.Value);
            }
        }

        private static BepInPlugin Metadata(Type type) => (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));

        /// <summary>
        /// Adds the plug-in to the order after its dependencies; false when one can't be had. A
        /// plug-in being visited (null) is a cycle.
        /// </summary>
        private static bool Visit(KeyValuePair<Type, string> plugin, Dictionary<string, KeyValuePair<Type, string>> byGuid,
            Dictionary<string, bool?> visited, List<KeyValuePair<Type, string>> ordered)
        {
            string guid = Metadata(plugin.Key).GUID;
            if (visited.TryGetValue(guid, out bool? done))
            {
                return done == true;
            }

            visited[guid] = null;
            bool loadable = true;
            foreach (BepInDependency dependency in plugin.Key.GetCustomAttributes<BepInDependency>())
            {
                string needed = dependency.DependencyGUID;
                bool present = byGuid.TryGetValue(needed, out KeyValuePair<Type, string> other)
                    ? Visit(other, byGuid, visited, ordered)
                    : PluginInfos.TryGetValue(needed, out PluginInfo loaded) && loaded.Instance != null;
                if (!present)
                {
                    s_log.LogError("Could not load [" + Metadata(plugin.Key).Name + "]: it needs " + needed
                        + ", which is missing or can't load");
                    loadable = false;
                    break;
                }
            }

            visited[guid] = loadable;
            if (loadable)
            {
                ordered.Add(plugin);
            }
            return loadable;
        }

        /// <summary>The file's assembly (the loaded one of that name, if any); null if not .NET.</summary>
        private static Assembly Load(string path)
        {
            try
            {
                string name = AssemblyName.GetAssemblyName(path).Name;
                Assembly loaded = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
                return loaded ?? Assembly.LoadFrom(path);
            }
            catch (Exception e) when (e is BadImageFormatException || e is FileLoadException)
            {
                return null;
            }
        }

        /// <summary>The public or internal, non-abstract BaseUnityPlugin types with [BepInPlugin].</summary>
        private static IEnumerable<Type> PluginTypes(Assembly assembly)
        {
            // A plug-in derives from BaseUnityPlugin, so its assembly references this one or is this
            // one (Jotunn's stand-in lives here).
            Assembly stubs = typeof(BaseUnityPlugin).Assembly;
            if (assembly != stubs && !assembly.GetReferencedAssemblies().Any(r => r.Name == stubs.GetName().Name))
            {
                return Enumerable.Empty<Type>();
            }
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types;
            }
            return types.Where(t => t != null && !t.IsAbstract && !t.ContainsGenericParameters
                && (t.IsPublic || t.IsNotPublic || t.IsNestedPublic || t.IsNestedAssembly)
                && typeof(BaseUnityPlugin).IsAssignableFrom(t) && Attribute.IsDefined(t, typeof(BepInPlugin)));
        }

        /// <summary>Creates one plug-in; a failure is logged and leaves it out.</summary>
        private static void Create(Type type, string path)
        {
            BepInPlugin metadata = Metadata(type);
            PluginInfo info = new PluginInfo { Metadata = metadata, Location = path };
            // A plug-in still alive from an earlier Start is not created twice.
            if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo existing) && existing.Instance != null)
            {
                s_log.LogWarning("Skipping [" + info + "]: it is already loaded");
                return;
            }

            s_log.LogInfo("Loading [" + info + "]");
            PluginInfos[metadata.GUID] = info;
            try
            {
                UnityEngine.GameObject go = new UnityEngine.GameObject(metadata.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent(type);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(metadata.GUID);
                s_log.LogError("Error loading [" + info + "]: " + e);
            }
        }
    }
}
