/*
 * Registers seven console commands that report on and change carcasses, each passed through Run so
 * that it shares one path for errors, logging and terminal output. The stage and age commands act
 * on the nearest carcass within 15 m of the local player, or of the server's reference position
 * when there is no player, and only if this peer owns it. Spawning and clearing are refused unless
 * this peer is the server. Status and List only read state from the registry, config, game time,
 * flocks and scavengers, and Reload re-parses the config lists before reporting their counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TheDeadRemain
{
        // Console commands registered through Terminal.ConsoleCommand.
        internal static class TdrCommands
        {
                // What tdr_list covers, in metres.
                private const float ListRange = 60f;

                // How far a command looks for a target carcass, in metres.
                private const float TargetRange = 15f;

                /// <summary>
                /// Set before the try block, so a failed registration still counts as done and a
                /// later call returns without trying again.
                /// </summary>
                private static bool registered;

                /// <summary>
                /// Each lambda binds a command name to one of the Command methods below, so every
                /// command goes through Run.
                /// </summary>
                internal static void Register()
                {
                        if (registered)
                        {
                                return;
                        }
                        registered = true;
                        try
                        {
                                new Terminal.ConsoleCommand("tdr_status", "The Dead Remain: version, counts, patches",
                                        (Terminal.ConsoleEventArgs args) => Run(args, Status));
                                new Terminal.ConsoleCommand("tdr_list", "The Dead Remain: carcasses within 60 m",
                                        (Terminal.ConsoleEventArgs args) => Run(args, List));
                                new Terminal.ConsoleCommand("tdr_stage",
                                        "The Dead Remain: <0|1|2|3> set the stage of the nearest carcass within 15 m (owner only; 3 = Gone)",
                                        (Terminal.ConsoleEventArgs args) => Run(args, SetStage));
                                new Terminal.ConsoleCommand("tdr_age",
                                        "The Dead Remain: <days> age the nearest carcass by that many days of the time floor (owner only)",
                                        (Terminal.ConsoleEventArgs args) => Run(args, Age));
                                new Terminal.ConsoleCommand("tdr_spawn",
                                        "The Dead Remain: <creaturePrefab> make a carcass 4 m in front of you (host only)",
                                        (Terminal.ConsoleEventArgs args) => Run(args, Spawn));
                                new Terminal.ConsoleCommand("tdr_clear",
                                        "The Dead Remain: remove every loaded carcass you own (host only, no loot)",
                                        (Terminal.ConsoleEventArgs args) => Run(args, Clear));
                                new Terminal.ConsoleCommand("tdr_reload",
                                        "The Dead Remain: re-read the creature, rank and biome lists",
                                        (Terminal.ConsoleEventArgs args) => Run(args, Reload));
                        }
                        catch (Exception e)
                        {
                                Plugin.LogOnce("commands", "The Dead Remain: console commands could not be registered ("
                                        + e.Message + ").");
                        }
                }

                /// <summary>
                /// Turns a command into console output. A thrown exception becomes a "failed: Type:
                /// message" result instead of escaping to the terminal. A null or empty result
                /// prints nothing. Any other result goes to the plugin log under the command name,
                /// args[0], and then to the terminal.
                /// </summary>
                private static void Run(Terminal.ConsoleEventArgs args, Command command)
                {
                        string result;
                        try
                        {
                                result = command(args);
                        }
                        catch (Exception e)
                        {
                                // Only the exception type's short name and message are kept, not
                                // the stack trace.
                                result = "failed: " + e.GetType().Name + ": " + e.Message;
                        }
                        if (string.IsNullOrEmpty(result))
                        {
                                return;
                        }
                        Plugin.Log.LogInfo("[" + args[0] + "]\n" + result);
                        // Without a terminal context the result reaches only the log.
                        if (args.Context == null)
                        {
                                return;
                        }
                        // Multi-line results are split on '\n' and added one line at a time.
                        string[] lines = result.Split('\n');
                        for (int i = 0; i < lines.Length; i++)
                        {
                                args.Context.AddString(lines[i]);
                        }
                }

                // ================================================================= commands

                private static string Status(Terminal.ConsoleEventArgs args)
                {
                        // Builds a multi-line report. When no world is loaded it stops after the
                        // version and enabled line.
                        StringBuilder sb = new StringBuilder();
                        sb.Append("The Dead Remain").Append(' ').Append("0.1.1")
                          .Append(TdrConfig.Enabled.Value ? " (enabled)" : " (new carcasses DISABLED)").Append('\n');
                        if (ZNet.instance == null)
                        {
                                return sb.Append("No world loaded.").ToString();
                        }
                        // Everything below reads world and session state, which is why the ZNet
                        // check must come first.
                        sb.Append("Counts: ").Append(ServerCarcassIndex.CountsLine()).Append('\n');
                        sb.Append("Caps: zone ").Append(TdrConfig.MaxPerZone.Value).Append(", world ")
                          .Append(TdrConfig.MaxWorld.Value).Append("; this session: made ").Append(CarcassFactory.CreatedThisSession)
                          .Append(", capped at creation ").Append(CarcassFactory.CappedThisSession)
                          .Append(", removed by the server sweep ").Append(ServerCarcassIndex.RemovedBySweep).Append(" (")
                          .Append(ServerCarcassIndex.SweepsRun).Append(" sweeps)\n");
                        // Lifespan in days sits next to the rate in stages per day. The current
                        // day is fixed to three decimals in invariant culture, so 12.5 prints as
                        // 12.500.
                        sb.Append("Lifespan ").Append(Format(TdrConfig.LifespanDays.Value)).Append(" days (")
                          .Append(Format(GameTime.BaseRatePerDay)).Append(" stages/day), loot ").Append(TdrConfig.Loot.Value)
                          .Append(", day length ").Append(Format((float)GameTime.DayLength))
                          .Append(" s, now day ").Append(GameTime.NowDay.ToString("0.000", CultureInfo.InvariantCulture)).Append('\n');
                        // A negative carcass pattern count is shown as "all". Reload reports these
                        // counts the same way.
                        sb.Append("Lists: carcass ").Append(Species.CarcassPatternCount < 0 ? "all" : Species.CarcassPatternCount.ToString())
                          .Append(", never ").Append(Species.NeverPatternCount).Append(", ranks ").Append(Species.RankRuleCount)
                          .Append(", biome multipliers ").Append(TdrConfig.BiomeMultipliers.Count)
                          .Append("; ragdoll prefabs ").Append(CarcassRegistry.RagdollPrefabCount)
                          .Append(", tied objects ").Append(TiedObjects.Count).Append('\n');
                        sb.Append("Birds: ").Append(BirdFlocks.StatusLine()).Append('\n');
                        sb.Append("Scavengers: ").Append(Scavenging.StatusLine()).Append('\n');
                        sb.Append("Patches: ").Append(TdrPatches.Summary());
                        return sb.ToString();
                }

                /// <summary>
                /// Collects loaded carcasses within ListRange of the origin, sorts them nearest
                /// first, and prints one line each with species, stage, progress, feeders, landed
                /// birds, ownership, settled state, distance and id.
                /// </summary>
                private static string List(Terminal.ConsoleEventArgs args)
                {
                        Vector3 origin;
                        if (!TryOrigin(out origin))
                        {
                                return "No player and no reference position.";
                        }
                        List<KeyValuePair<float, Carcass>> found = new List<KeyValuePair<float, Carcass>>();
                        IReadOnlyList<Carcass> loaded = CarcassRegistry.Loaded;
                        for (int i = 0; i < loaded.Count; i++)
                        {
                                Carcass c = loaded[i];
                                // Null and invalid entries are skipped, but they still count in
                                // the "loaded in all" total below.
                                if (c == null || !c.IsValid)
                                {
                                        continue;
                                }
                                float d = Vector3.Distance(c.Center, origin);
                                if (d <= ListRange)
                                {
                                        found.Add(new KeyValuePair<float, Carcass>(d, c));
                                }
                        }
                        if (found.Count == 0)
                        {
                                return "No loaded carcass within " + Format(ListRange) + " m (" + loaded.Count + " loaded in all).";
                        }
                        // Sorts ascending by the stored distance, so carcasses at 40, 3.5 and 12 m
                        // print in the order 3.5, 12, 40.
                        found.Sort((a, b) => a.Key.CompareTo(b.Key));
                        StringBuilder sb = new StringBuilder();
                        sb.Append(found.Count).Append(" carcass(es) within ").Append(Format(ListRange)).Append(" m:");
                        for (int i = 0; i < found.Count; i++)
                        {
                                Carcass c = found[i].Value;
                                sb.Append('\n').Append(c.Species).Append("  ").Append(Stages.Name(c.Stage))
                                  .Append("  P=").Append(c.Progress.ToString("0.00", CultureInfo.InvariantCulture))
                                  .Append("  feeders ").Append(c.Feeders).Append("  birds ").Append(BirdFlocks.LandedBirdCount(c))
                                  .Append("  owner ").Append(c.IsOwner ? "yes" : "no").Append("  settled ").Append(c.Settled ? "yes" : "no")
                                  .Append("  ").Append(Format(found[i].Key)).Append(" m  ").Append(c.Id);
                        }
                        return sb.ToString();
                }

                /// <summary>
                /// Accepts only an integer 0 to 3 in invariant culture. "2" sets Bones, while "4",
                /// "-1" or "1.5" get the usage text. The refusal checks run in order: a bad
                /// argument, then no carcass within range, then not the owner.
                /// </summary>
                private static string SetStage(Terminal.ConsoleEventArgs args)
                {
                        int target;
                        if (args.Length < 2 || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out target)
                                || target < 0 || target > 3)
                        {
                                return "Usage: tdr_stage <0|1|2|3>  (0 Fresh, 1 Picked, 2 Bones, 3 Gone)";
                        }
                        Carcass c = NearestTarget();
                        if (c == null)
                        {
                                return "No carcass within " + Format(TargetRange) + " m.";
                        }
                        if (!c.IsOwner)
                        {
                                return "Refused: another player owns this carcass.";
                        }
                        // The name is read before the change, so the reply uses the species and id
                        // as they were before SetProgress runs.
                        string name = c.Species + " " + c.Id;
                        // The stage number is passed directly as the progress value, tagged with
                        // the source "console".
                        c.SetProgress(target, "console");
                        // Target 3 gets its own wording because Gone has no stage name to report.
                        return target < 3 ? name + " set to " + Stages.Name(target) + "." : name + " is Gone.";
                }

                /// <summary>
                /// Parses days with TdrConfig.TryFloat and rejects negatives. The same range and
                /// owner checks apply as in SetStage.
                /// </summary>
                private static string Age(Terminal.ConsoleEventArgs args)
                {
                        float days;
                        if (args.Length < 2 || !TdrConfig.TryFloat(args[1], out days) || days < 0f)
                        {
                                return "Usage: tdr_age <days>";
                        }
                        Carcass c = NearestTarget();
                        if (c == null)
                        {
                                return "No carcass within " + Format(TargetRange) + " m.";
                        }
                        if (!c.IsOwner)
                        {
                                return "Refused: another player owns this carcass.";
                        }
                        // Progress is read before aging so the reply can show the change, for
                        // example "P 0.40 -> 1.90".
                        float before = c.Progress;
                        string name = c.Species + " " + c.Id;
                        // Days become progress through the base stage rate. At 0.75 stages per
                        // day, tdr_age 2 adds 1.5 to P.
                        c.AddProgress(days * GameTime.BaseRatePerDay, "console");
                        // If the carcass is being removed after the added progress, the reply says
                        // Gone instead of showing a before and after progress.
                        return c.Removing
                                ? name + " aged " + Format(days) + " days: Gone."
                                : name + " aged " + Format(days) + " days: P " + before.ToString("0.00", CultureInfo.InvariantCulture)
                                        + " -> " + c.Progress.ToString("0.00", CultureInfo.InvariantCulture) + " (" + Stages.Name(c.Stage) + ").";
                }

                /// <summary>
                /// Server only. Makes a carcass from the named creature prefab 4 m in front of the
                /// local player, facing the way the player faces.
                /// </summary>
                private static string Spawn(Terminal.ConsoleEventArgs args)
                {
                        if (ZNet.instance == null || !ZNet.instance.IsServer())
                        {
                                return "Refused: host only.";
                        }
                        if (args.Length < 2)
                        {
                                return "Usage: tdr_spawn <creaturePrefab>  (e.g. Boar, Wolf, Deer)";
                        }
                        Player player = Player.m_localPlayer;
                        if (player == null)
                        {
                                return "No local player.";
                        }
                        // The facing is flattened to the ground plane so looking up or down does
                        // not lift or bury the spawn point.
                        Vector3 forward = player.transform.forward;
                        forward.y = 0f;
                        // A squared length below 0.0001, meaning a horizontal length under 0.01,
                        // happens when looking nearly straight up or down. Normalizing that vector
                        // would be unstable, so world forward is used instead.
                        if (forward.sqrMagnitude < 0.0001f)
                        {
                                forward = Vector3.forward;
                        }
                        forward.Normalize();
                        // A player at (10, 20, 5) facing +x gets a spawn point of (14, 20.5, 5).
                        Vector3 where = player.transform.position + forward * 4f + Vector3.up * 0.5f;
                        string reason;
                        // On refusal CreateFromPrefab returns null and gives its reason through
                        // the out parameter, which becomes the reply.
                        Carcass made = CarcassFactory.CreateFromPrefab(args[1], where, Quaternion.LookRotation(forward), null, out reason);
                        return made != null
                                ? "Made a " + made.Species + " carcass " + made.Id + " (" + CarcassRegistry.Count + " loaded)."
                                : "Refused: " + reason + ".";
                }

                /// <summary>
                /// Server only. Sorts loaded carcasses into ones this peer owns and others, leaving
                /// out any already being removed.
                /// </summary>
                private static string Clear(Terminal.ConsoleEventArgs args)
                {
                        if (ZNet.instance == null || !ZNet.instance.IsServer())
                        {
                                return "Refused: host only.";
                        }
                        // Targets are gathered first so the loop finishes reading Loaded before
                        // any Gone call runs.
                        List<Carcass> targets = new List<Carcass>();
                        int others = 0;
                        IReadOnlyList<Carcass> loaded = CarcassRegistry.Loaded;
                        for (int i = 0; i < loaded.Count; i++)
                        {
                                Carcass c = loaded[i];
                                // Null entries fall into neither group.
                                if (c != null && c.IsOwner && !c.Removing)
                                {
                                        targets.Add(c);
                                }
                                else if (c != null && !c.Removing)
                                {
                                        others++;
                                }
                        }
                        for (int i = 0; i < targets.Count; i++)
                        {
                                // Each owned carcass is removed with the source tag "console" and
                                // false as the second argument.
                                targets[i].Gone("console", false);
                        }
                        // The "left alone" figure is counted before removal, from the others' carcasses
                        // that are not already being removed.
                        return "Removed " + targets.Count + " carcass(es) (" + others + " owned by others left alone).";
                }

                /// <summary>
                /// Re-parses the config lists, then reports the fresh counts in the same form as
                /// the Status Lists line.
                /// </summary>
                private static string Reload(Terminal.ConsoleEventArgs args)
                {
                        TdrConfig.Reparse();
                        return "Reloaded: carcass " + (Species.CarcassPatternCount < 0 ? "all" : Species.CarcassPatternCount.ToString())
                                + ", never " + Species.NeverPatternCount + ", ranks " + Species.RankRuleCount
                                + ", biome multipliers " + TdrConfig.BiomeMultipliers.Count + ".";
                }

                // =================================================================== helpers

                /// <summary>The local player, else the server's reference position.</summary>
                private static bool TryOrigin(out Vector3 origin)
                {
                        // Returns false only when there is no local player and no ZNet. In that
                        // case origin is left at Vector3.zero.
                        Player player = Player.m_localPlayer;
                        if (player != null)
                        {
                                origin = player.transform.position;
                                return true;
                        }
                        origin = Vector3.zero;
                        if (ZNet.instance == null)
                        {
                                return false;
                        }
                        origin = ZNet.instance.GetReferencePosition();
                        return true;
                }

                /// <summary>
                /// Returns null when there is no origin or no carcass within TargetRange. The third
                /// argument to FindNearest is passed as null.
                /// </summary>
                private static Carcass NearestTarget()
                {
                        Vector3 origin;
                        return TryOrigin(out origin) ? CarcassRegistry.FindNearest(origin, TargetRange, null) : null;
                }

                /// <summary>
                /// Gives at most two decimals and drops trailing zeros, in invariant culture: 60
                /// prints as "60", 2.5 as "2.5" and 1.234 as "1.23".
                /// </summary>
                private static string Format(float value)
                {
                        return value.ToString("0.##", CultureInfo.InvariantCulture);
                }

                /// <summary>
                /// The shared signature of every command: it takes the console arguments and
                /// returns the text that Run logs and echoes.
                /// </summary>
                private delegate string Command(Terminal.ConsoleEventArgs args);
        }
}
