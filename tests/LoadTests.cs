/*
 * Loads the plugin once through the loader and checks, in one pass, that every named patch
 * applied, that the config file holds the expected settings and that each console command is
 * registered.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Xunit;

namespace TheDeadRemain.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoaderStartsThePlugin_HooksConfigAndCommandsAreInPlace()
        {
            Host.Load();
            string line = Host.LogLine("The Dead Remain 0.2.1 loaded. Patches: ");
            Assert.NotNull(line);
            // The load line must have no "(off:" part and must name each hook below.
            Assert.DoesNotContain("(off:", line);
            foreach (string hook in new[] { "death context", "carcass create", "carcass load", "carcass keep", "frozen physics",
                "frozen start", "fresh hover", "drag walk speed", "drag speed cap", "drag no run", "drag no jump", "drag no crouch",
                "drag attack drop", "drag teleport drop", "drag pose", "drag hand", "scavengers", "scavenger contests",
                "contest damage", "contest aftermath" })
                Assert.Contains(hook, line);

            // The settings file sits in BepInEx's config folder, named after Plugin.Guid.
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
            foreach (string key in new[] { "Enabled", "LifespanDays", "LootMode", "MaxPerZone", "MaxWorld", "FeedRatePerFeeder",
                "EnableBirds", "BirdsKillable", "EnableScavengers", "ScavengerRanks", "EnableContests", "EnableDragging",
                "DragMaxSize", "DragBloodMaxDrops", "ButcherKey", "PickUpKey", "VerboseLogging", "LogEvents" })
                Assert.Contains("\n" + key + " = ", cfg);
            // Counts lines holding " = " that are not "#" comments; exactly 55 settings are
            // expected, so adding or removing one changes this number.
            Assert.Equal(55, cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));

            foreach (string command in new[] { "tdr_status", "tdr_list", "tdr_stage", "tdr_age", "tdr_spawn", "tdr_clear",
                "tdr_reload", "tdr_drag", "tdr_drop", "tdr_joints" })
                Assert.True(Terminal.commands.ContainsKey(command), command);
        }
    }
}
