// Stand-in for BepInEx's plug-in base (BepInEx.dll): the [BepInPlugin] attribute, the
// BaseUnityPlugin script that a plug-in derives from (set up with its config file, log source
// and plug-in info in its constructor, before Awake), the plug-in info record and the game
// folder layout (Paths), which the start sets once with Paths.SetGamePath.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>Marks a class as a plug-in and names it: its unique id, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            if (string.IsNullOrWhiteSpace(GUID)) throw new ArgumentException("a plug-in needs a GUID", nameof(GUID));
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    /// <summary>What the loader knows about one plug-in.</summary>
    public class PluginInfo
    {
        /// <summary>The running plug-in; null until it has been created.</summary>
        public BaseUnityPlugin Instance { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>The path of the assembly the plug-in came from.</summary>
        public string Location { get; internal set; }
    }

    /// <summary>The game folder and BepInEx's folders inside it.</summary>
    public static class Paths
    {
        /// <summary>&lt;game&gt;/BepInEx</summary>
        public static string BepInExRootPath { get; private set; }
        /// <summary>&lt;game&gt;/BepInEx/config, where each plug-in's &lt;GUID&gt;.cfg lives.</summary>
        public static string ConfigPath { get; private set; }
        /// <summary>&lt;game&gt;/BepInEx/plugins</summary>
        public static string PluginPath { get; private set; }

        /// <summary>Stand-in API for the start: sets the game folder all the other paths are under.</summary>
        public static void SetGamePath(string gameFolder)
        {
            if (string.IsNullOrEmpty(gameFolder)) throw new ArgumentException("the game folder is empty", nameof(gameFolder));
            string game = Path.GetFullPath(gameFolder);
            BepInExRootPath = Path.Combine(game, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }

    /// <summary>The base of every plug-in: a script with its own config file, log source and info.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin), false);
            if (metadata == null)
                throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");
            if (Paths.ConfigPath == null)
                throw new InvalidOperationException("Paths.SetGamePath must be called before a plug-in is created");

            // The loader lists the plug-in before creating it; a plug-in created some other way
            // gets an info of its own that is not listed.
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out info) || info.Instance != null)
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            info.Instance = this;
            Info = info;

            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }
    }
}
