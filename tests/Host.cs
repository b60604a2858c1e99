using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using TheDeadRemain;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheDeadRemain.Tests
{
    /// <summary>Loads the plug-in once, as the loader does; the patches and commands stay for the whole run.</summary>
    internal static class Host
    {
        internal static Plugin Plugin;

        internal static Plugin Load()
        {
            if (Plugin != null) return Plugin;
            Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "test-config");
            if (Directory.Exists(Paths.ConfigPath)) Directory.Delete(Paths.ConfigPath, true);
            BepInEx.Logging.Logger.WriteToConsole = false;
            Plugin = (Plugin)Chainloader.LoadPlugin(typeof(Plugin));
            return Plugin;
        }

        /// <summary>A new stand-in world with the plug-in loaded and every setting at its default.</summary>
        internal static void NewWorld()
        {
            Load();
            foreach (FieldInfo f in typeof(TdrConfig).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.GetValue(null) is ConfigEntryBase e && !Equals(e.BoxedValue, e.DefaultValue)) e.BoxedValue = e.DefaultValue;
            UnityEngine.Random.InitState(7); // each world's rolls the same from run to run
            GameWorld.Start();
        }

        internal static string LogLine(string startsWith) =>
            BepInEx.Logging.Logger.Lines.LastOrDefault(l => l.Contains(startsWith));
    }
}
