using System;
using System.IO;
using System.Linq;
using BepInEx;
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

        internal static string LogLine(string startsWith) =>
            BepInEx.Logging.Logger.Lines.LastOrDefault(l => l.Contains(startsWith));
    }
}
