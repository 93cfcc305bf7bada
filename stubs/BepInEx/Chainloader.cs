// Stand-in for BepInEx's plug-in loader (BepInEx.Bootstrap.Chainloader): the list of loaded
// plug-ins by GUID, and Load, the stand-in method the start calls for each plug-in assembly.
// Load lists each plug-in class it finds and then adds it to the host object as a script,
// which (as in Unity) runs its Awake at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        /// <summary>Every loaded plug-in, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Stand-in API for the start: loads the assembly at that path and starts every plug-in
        /// in it (a non-abstract class deriving BaseUnityPlugin with [BepInPlugin]) as a script
        /// on the host object. Returns the plug-ins created. An assembly that can't be loaded,
        /// a GUID that is already loaded and a plug-in whose constructor throws are logged and
        /// skipped; a plug-in whose Awake throws is logged by the engine and stays listed.
        /// </summary>
        public static List<BaseUnityPlugin> Load(string assemblyPath, UnityEngine.GameObject host)
        {
            if (host == null) throw new ArgumentNullException(nameof(host));
            var created = new List<BaseUnityPlugin>();

            Assembly assembly;
            Type[] types;
            try
            {
                assembly = Assembly.LoadFrom(assemblyPath);
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                Log.LogError("Some types of " + assemblyPath + " could not be loaded: " + string.Join("; ", e.LoaderExceptions.Select(x => x?.Message)));
                types = e.Types.Where(t => t != null).ToArray();
                assembly = null;
            }
            catch (Exception e)
            {
                Log.LogError("Could not load the plug-in assembly " + assemblyPath + ": " + e.Message);
                return created;
            }

            string location = assembly != null ? assembly.Location : assemblyPath;
            foreach (var type in types)
            {
                if (type.IsAbstract || !type.IsClass || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin), false);
                if (metadata == null) continue;

                if (PluginInfos.TryGetValue(metadata.GUID, out var loaded))
                {
                    Log.LogError("Skipping " + type.FullName + ": a plug-in with the GUID " + metadata.GUID + " is already loaded from " + loaded.Location);
                    continue;
                }

                // Listed before it is created: its constructor finds its info here, and its Awake
                // can already see it.
                var info = new PluginInfo { Metadata = metadata, Location = location };
                PluginInfos.Add(metadata.GUID, info);
                Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");

                BaseUnityPlugin plugin;
                try
                {
                    plugin = (BaseUnityPlugin)host.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(metadata.GUID);
                    Log.LogError("Could not create " + metadata.Name + ": " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e));
                    continue;
                }
                info.Instance = plugin;
                created.Add(plugin);
            }
            return created;
        }
    }
}
