/*
 * Stand-in for the BepInEx plug-in loader (plug-in base class, metadata, folders and the loaded
 * plug-in list), written for this project. A host program sets the game root with
 * Paths.SetGameRoot, fills Chainloader.PluginInfos and adds the plug-in as a component; the
 * BaseUnityPlugin constructor then gives it a logger and its config file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        /// <summary>Path of the plug-in's assembly file.</summary>
        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            if (Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info))
            {
                info.Instance = this;
                Info = info;
            }
            else
            {
                Info = new PluginInfo { Metadata = meta, Instance = this };
            }
            Info.Location ??= GetType().Assembly.Location;
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }

    /// <summary>
    /// The loader's folders, all under GameRootPath, which is the current directory until a host
    /// calls SetGameRoot.
    /// </summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>Host side: puts the BepInEx folder under gameRoot.</summary>
        public static void SetGameRoot(string gameRoot) => GameRootPath = Path.GetFullPath(gameRoot);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Filled by the host, keyed by GUID, as it loads each plug-in.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
