// Stand-in for BepInEx (plug-in loader): plug-in base class, attributes, paths and the loader. Not the real BepInEx.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static partial class Paths
    {
        /// <summary>Folder of the plug-ins' .cfg files; settable (stand-in).</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "config");
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    /// <summary>A plug-in: a MonoBehaviour whose constructor reads its [BepInPlugin] and makes Info, Logger and Config.</summary>
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException("Plugin " + GetType().FullName + " has no [BepInPlugin] attribute.");
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var known) && known != null
                && (UnityEngine.Object)known.Instance == null
                ? known : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Stand-in loader: a GameObject "BepInEx_Manager" per plug-in, its PluginInfo registered under the GUID,
        /// the component added (its Awake runs). A GUID whose plug-in is still alive returns that plug-in.</summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin))
                ?? throw new ArgumentException(pluginType.FullName + " has no [BepInPlugin] attribute.");
            if (PluginInfos.TryGetValue(meta.GUID, out var old) && (UnityEngine.Object)old.Instance != null)
                return old.Instance;
            var info = new PluginInfo { Metadata = meta, Location = pluginType.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            var go = new GameObject("BepInEx_Manager");
            try
            {
                info.Instance = (BaseUnityPlugin)go.AddComponent(pluginType);
                return info.Instance;
            }
            catch (Exception e)
            {
                PluginInfos.Remove(meta.GUID);
                UnityEngine.Object.DestroyImmediate(go);
                if (e is TargetInvocationException && e.InnerException != null) throw e.InnerException;
                throw;
            }
        }

        /// <summary>Stand-in: destroys the plug-in's GameObject (its OnDestroy runs) and forgets it. False if unknown.</summary>
        public static bool UnloadPlugin(string guid)
        {
            if (!PluginInfos.TryGetValue(guid, out var info)) return false;
            PluginInfos.Remove(guid);
            if ((UnityEngine.Object)info.Instance != null)
                UnityEngine.Object.DestroyImmediate(info.Instance.gameObject);
            return true;
        }
    }
}
