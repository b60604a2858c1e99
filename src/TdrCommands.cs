/*
 * Provides console commands that report on carcasses and change them by hand, for checking the mod
 * in a running game. Register creates every command once, and each one is wrapped in Run, so a
 * command body only has to return its answer text, which Run then logs and prints line by line.
 * Commands that act on one carcass find it through NearestTarget, which searches around the local
 * player or, with no player, around the network reference position. Commands that change stage or
 * age require the carcass to be owned here, and spawn and clear are refused unless this instance
 * is the server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace TheDeadRemain;

/// <summary>
/// Console commands for watching and exercising the carcasses, no more: <c>tdr_status</c>,
/// <c>tdr_list</c>, <c>tdr_stage</c>, <c>tdr_age</c>, <c>tdr_spawn</c>, <c>tdr_clear</c>,
/// <c>tdr_reload</c>, <c>tdr_drag</c>, <c>tdr_drop</c>, <c>tdr_joints</c>.
/// </summary>
internal static class TdrCommands
{
    /// <summary>
    /// Radius in metres for tdr_list, compared inclusively against the distance from the origin to
    /// each carcass Center; the help text of tdr_list spells out 60 m by hand, so the two must
    /// change together.
    /// </summary>
    private const float ListRange = 60f;
    /// <summary>
    /// Search radius used by NearestTarget for tdr_stage, tdr_age and tdr_joints; the help texts
    /// hardcode 15 m as well.
    /// </summary>
    private const float TargetRange = 15f;
    /// <summary>
    /// Reach handed to DragSession.ConsoleGrab; the tdr_drag help text also states 3 m.
    /// </summary>
    private const float DragRange = 3f;

    /// <summary>
    /// Set on the first call whether or not registration succeeds, so a failed attempt is not
    /// retried by later calls.
    /// </summary>
    private static bool registered;

    /// <summary>
    /// Create the console commands. Safe to call more than once, and failures are caught:
    /// commands being absent is a nuisance, commands throwing at attach would be much worse.
    /// </summary>
    internal static void Register()
    {
        if (registered)
        {
            return;
        }

        // Set before the try, so if one constructor throws, the commands already created stay, the
        // rest stay absent, and later calls still return early.
        registered = true;

        try
        {
            // The new command object is not stored here, and its handler sends the body through
            // Run rather than calling it directly.
            new Terminal.ConsoleCommand("tdr_status", "The Dead Remain: version, counts, patches",
                args => Run(args, Status));

            new Terminal.ConsoleCommand("tdr_list", "The Dead Remain: carcasses within 60 m",
                args => Run(args, List));

            new Terminal.ConsoleCommand("tdr_stage", "The Dead Remain: <0|1|2|3> set the stage of the nearest carcass within 15 m (owner only; 3 = Gone)",
                args => Run(args, SetStage));

            new Terminal.ConsoleCommand("tdr_age", "The Dead Remain: <days> age the nearest carcass by that many days of the time floor (owner only)",
                args => Run(args, Age));

            new Terminal.ConsoleCommand("tdr_spawn", "The Dead Remain: <creaturePrefab> make a carcass 4 m in front of you (host only)",
                args => Run(args, Spawn));

            new Terminal.ConsoleCommand("tdr_clear", "The Dead Remain: remove every loaded carcass you own (host only, no loot)",
                args => Run(args, Clear));

            new Terminal.ConsoleCommand("tdr_reload", "The Dead Remain: re-read the creature, rank and biome lists",
                args => Run(args, Reload));

            new Terminal.ConsoleCommand("tdr_drag", "The Dead Remain: grab the nearest carcass within 3 m to drag it (as the PickUpKey would)",
                args => Run(args, DragGrab));

            new Terminal.ConsoleCommand("tdr_drop", "The Dead Remain: let go of the carcass you drag",
                args => Run(args, DragDrop));

            new Terminal.ConsoleCommand("tdr_joints", "The Dead Remain: the largest joint gap (stretch) of the nearest carcass within 15 m, or the one you drag",
                args => Run(args, Joints));
        }
        catch (Exception error)
        {
            Plugin.LogOnce("commands", "The Dead Remain: console commands could not be registered (" + error.Message + ").");
        }
    }

    /// <summary>
    /// Invoke, answer, record. Never rethrows: a command failing at invocation is a diagnostic to
    /// record, not a reason to take the mod down. The text goes to the log, then line by line to
    /// the console the command came from.
    /// </summary>
    private static void Run(Terminal.ConsoleEventArgs args, Command command)
    {
        string text;
        try
        {
            // The body returns the whole answer as one string, with lines separated by '\n'.
            text = command(args);
        }
        catch (Exception error)
        {
            // An exception becomes the answer itself, so it is logged and printed like normal
            // output, for example "failed: NullReferenceException: ..." followed by its message.
            text = "failed: " + error.GetType().Name + ": " + error.Message;
        }

        // A null or empty answer means nothing is logged and nothing is printed.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // args[0] is the command name as typed, so each log entry is tagged, for example
        // "[tdr_list]", followed by the answer on the next line.
        Plugin.Log.LogInfo("[" + args[0] + "]\n" + text);

        // Without a console context the answer only goes to the log.
        if (args.Context == null)
        {
            return;
        }

        // Lines are added one at a time because the console gets each line through a separate
        // AddString call.
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            args.Context.AddString(lines[i]);
        }
    }
    #region Status

    /// <summary>
    /// The first line, with name, version and the Enabled state, is always written; everything
    /// after it needs a loaded world.
    /// </summary>
    private static string Status(Terminal.ConsoleEventArgs args)
    {
        var text = new StringBuilder();
        text.Append(Plugin.Name).Append(' ').Append(Plugin.Version)
            .Append(TdrConfig.Enabled.Value ? " (enabled)" : " (new carcasses DISABLED)")
            .Append('\n');

        if (ZNet.instance == null)
        {
            return text.Append("No world loaded.").ToString();
        }

        text.Append("Counts: ").Append(ServerCarcassIndex.CountsLine()).Append('\n');

        text.Append("Caps: zone ").Append(TdrConfig.MaxPerZone.Value)
            .Append(", world ").Append(TdrConfig.MaxWorld.Value)
            .Append("; this session: made ").Append(CarcassFactory.CreatedThisSession)
            .Append(", capped at creation ").Append(CarcassFactory.CappedThisSession)
            .Append(", removed by the server sweep ").Append(ServerCarcassIndex.RemovedBySweep)
            .Append(" (").Append(ServerCarcassIndex.SweepsRun).Append(" sweeps)\n");

        text.Append("Lifespan ").Append(Format(TdrConfig.LifespanDays.Value)).Append(" days (")
            .Append(Format(GameTime.BaseRatePerDay)).Append(" stages/day), loot ")
            .Append(TdrConfig.Loot.Value)
            .Append(", day length ").Append(Format((float)GameTime.DayLength))
            .Append(" s, now day ").Append(GameTime.NowDay.ToString("0.000", CultureInfo.InvariantCulture))
            .Append('\n');

        // A negative CarcassPatternCount is shown as "all" rather than as a number.
        text.Append("Lists: carcass ")
            .Append(Species.CarcassPatternCount < 0 ? "all" : Species.CarcassPatternCount.ToString())
            .Append(", never ").Append(Species.NeverPatternCount)
            .Append(", ranks ").Append(Species.RankRuleCount)
            .Append(", biome multipliers ").Append(TdrConfig.BiomeMultipliers.Count)
            .Append("; ragdoll prefabs ").Append(CarcassRegistry.RagdollPrefabCount)
            .Append(", tied objects ").Append(TiedObjects.Count)
            .Append('\n');

        text.Append("Birds: ").Append(BirdFlocks.StatusLine()).Append('\n');

        text.Append("Scavengers: ").Append(Scavenging.StatusLine()).Append('\n');
        text.Append("Drag: ").Append(DragSession.StatusLine()).Append("; blood trail ")
            .Append(TdrConfig.DragBloodTrail.Value ? "on" : "off").Append(", Crimson Blood ")
            .Append(CrimsonBloodLink.ReadyStatus()).Append('\n');
        text.Append("Joints: ").Append(Carcass.HealsThisSession).Append(" heal(s) this session, largest ")
            .Append(Carcass.LargestHealThisSession.ToString("0.000", CultureInfo.InvariantCulture))
            .Append(" m (tdr_joints for the nearest carcass)\n");

        text.Append("Patches: ").Append(TdrPatches.Summary());

        return text.ToString();
    }

    #endregion
    #region List

    private static string List(Terminal.ConsoleEventArgs args)
    {
        if (!TryOrigin(out Vector3 origin))
        {
            return "No player and no reference position.";
        }

        // Each distance is kept with its carcass, so the sort and the printed metres reuse the
        // value measured here.
        var found = new List<KeyValuePair<float, Carcass>>();
        IReadOnlyList<Carcass> loaded = CarcassRegistry.Loaded;
        for (int i = 0; i < loaded.Count; i++)
        {
            Carcass carcass = loaded[i];
            // Null and invalid entries in the registry are skipped and not counted as found.
            if (carcass == null || !carcass.IsValid)
            {
                continue;
            }
            float distance = Vector3.Distance(carcass.Center, origin);
            if (distance <= ListRange)
            {
                found.Add(new KeyValuePair<float, Carcass>(distance, carcass));
            }
        }

        if (found.Count == 0)
        {
            // The total loaded count is still reported, so an empty result can be told apart from
            // carcasses that are simply farther away.
            return "No loaded carcass within " + Format(ListRange) + " m (" +
                   loaded.Count.ToString() + " loaded in all).";
        }

        // Nearest first.
        found.Sort((a, b) => a.Key.CompareTo(b.Key));

        var text = new StringBuilder();
        text.Append(found.Count).Append(" carcass(es) within ").Append(Format(ListRange)).Append(" m:");

        for (int i = 0; i < found.Count; i++)
        {
            Carcass c = found[i].Value;
            // The movement tag reads "dragged" when the carcass is moving and dragged by this
            // player or another, "moving" for any other movement, and is left out when it is
            // still.
            text.Append('\n').Append(c.Species).Append("  ").Append(Stages.Name(c.Stage))
                .Append("  P=").Append(c.Progress.ToString("0.00", CultureInfo.InvariantCulture))
                .Append("  feeders ").Append(c.Feeders)
                .Append("  birds ").Append(BirdFlocks.LandedBirdCount(c))
                .Append("  owner ").Append(c.IsOwner ? "yes" : "no")
                .Append("  settled ").Append(c.Settled ? "yes" : "no")
                .Append(c.Moving ? (c.Dragging || c.DraggedByOther ? "  dragged" : "  moving") : "")
                .Append("  ").Append(Format(found[i].Key)).Append(" m  ").Append(c.Id);
        }

        return text.ToString();
    }

    #endregion
    #region Stage and age

    private static string SetStage(Terminal.ConsoleEventArgs args)
    {
        // The stage must parse as an invariant integer from Stages.Fresh to Stages.Gone; "2.5" or
        // "4" gets the usage text.
        if (args.Length < 2 || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
            out int stage) || stage < Stages.Fresh || stage > Stages.Gone)
        {
            return "Usage: tdr_stage <0|1|2|3>  (0 Fresh, 1 Picked, 2 Bones, 3 Gone)";
        }

        Carcass target = NearestTarget();
        if (target == null)
        {
            return "No carcass within " + Format(TargetRange) + " m.";
        }
        // Only the owner may change progress; another player's carcass is refused instead of being
        // changed here.
        if (!target.IsOwner)
        {
            return "Refused: another player owns this carcass.";
        }

        // The name is built before the change and used in both replies.
        string who = target.Species + " " + target.Id;
        target.SetProgress(stage, "console");

        // Stage 3 is answered with "is Gone" instead of a stage name.
        return stage < Stages.Gone ? who + " set to " + Stages.Name(stage) + "." : who + " is Gone.";
    }

    private static string Age(Terminal.ConsoleEventArgs args)
    {
        // Days are read with TdrConfig.TryFloat; negative values are rejected and zero is
        // accepted.
        if (args.Length < 2 || !TdrConfig.TryFloat(args[1], out float days) || days < 0f)
        {
            return "Usage: tdr_age <days>";
        }

        Carcass target = NearestTarget();
        if (target == null)
        {
            return "No carcass within " + Format(TargetRange) + " m.";
        }
        if (!target.IsOwner)
        {
            return "Refused: another player owns this carcass.";
        }

        float before = target.Progress;
        string who = target.Species + " " + target.Id;

        // Days are turned into progress through BaseRatePerDay: for example 2 days at 0.5 stages
        // per day adds 1.0 to the progress.
        target.AddProgress(days * GameTime.BaseRatePerDay, "console");

        // If the added progress leaves the carcass removing, the reply says Gone instead of
        // showing before and after values.
        if (target.Removing)
        {
            return who + " aged " + Format(days) + " days: Gone.";
        }

        return who + " aged " + Format(days) + " days: P " + before.ToString("0.00", CultureInfo.InvariantCulture)
               + " -> " + target.Progress.ToString("0.00", CultureInfo.InvariantCulture)
               + " (" + Stages.Name(target.Stage) + ").";
    }

    #endregion
    #region Spawn, clear, reload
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

        // The facing is flattened onto the ground plane; when the player looks almost straight up
        // or down, the horizontal part is near zero, so world forward is used instead of
        // normalising a near-zero vector.
        Vector3 ahead = player.transform.forward;
        ahead.y = 0f;
        if (ahead.sqrMagnitude < 0.0001f)
        {
            ahead = Vector3.forward;
        }
        ahead.Normalize();

        // Four metres ahead and half a metre up: a player at (10, 0, 10) facing +z gets (10, 0.5,
        // 14).
        Vector3 position = player.transform.position + ahead * 4f + Vector3.up * 0.5f;

        string detail;
        // On failure the factory returns null and fills detail with the reason that ends up in the
        // reply.
        Carcass carcass = CarcassFactory.CreateFromPrefab(args[1], position,
            Quaternion.LookRotation(ahead), null, out detail);

        if (carcass == null)
        {
            return "Refused: " + detail + ".";
        }

        return "Made a " + carcass.Species + " carcass " + carcass.Id + " (" +
               CarcassRegistry.Count + " loaded).";
    }

    /// <summary>
    /// Removes, without loot, every loaded carcass this instance owns; those owned by others are
    /// left alone.
    /// </summary>
    private static string Clear(Terminal.ConsoleEventArgs args)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return "Refused: host only.";
        }

        // Owned carcasses go into a separate list first, so the loop over Loaded is finished
        // before any Gone call runs.
        var owned = new List<Carcass>();
        int others = 0;
        IReadOnlyList<Carcass> loaded = CarcassRegistry.Loaded;
        for (int i = 0; i < loaded.Count; i++)
        {
            Carcass carcass = loaded[i];
            // Null entries and carcasses already removing count toward neither tally.
            if (carcass != null && carcass.IsOwner && !carcass.Removing)
            {
                owned.Add(carcass);
            }
            else if (carcass != null && !carcass.Removing)
            {
                others++;
            }
        }

        for (int i = 0; i < owned.Count; i++)
        {
            owned[i].Gone("console", false);
        }

        return "Removed " + owned.Count + " carcass(es) (" + others + " owned by others left alone).";
    }

    private static string Reload(Terminal.ConsoleEventArgs args)
    {
        // The counts in the reply are read after Reparse, so they show the newly parsed lists.
        TdrConfig.Reparse();

        return "Reloaded: carcass " +
               (Species.CarcassPatternCount < 0 ? "all" : Species.CarcassPatternCount.ToString()) +
               ", never " + Species.NeverPatternCount +
               ", ranks " + Species.RankRuleCount +
               ", biome multipliers " + TdrConfig.BiomeMultipliers.Count + ".";
    }
    #endregion

    #region Drag the carcass
    /// <summary>
    /// Picks up the nearest carcass within reach, as the PickUpKey would.
    /// </summary>
    private static string DragGrab(Terminal.ConsoleEventArgs args)
    {
        if (ZNet.instance == null)
        {
            return "No world loaded.";
        }

        // The grab, its range check and its reply text all come from DragSession.
        return DragSession.ConsoleGrab(DragRange);
    }

    private static string DragDrop(Terminal.ConsoleEventArgs args)
    {
        // Unlike the grab, there is no world check here; the reply comes from
        // DragSession.ConsoleDrop.
        return DragSession.ConsoleDrop();
    }

    /// <summary>
    /// The joint report of whatever you are dragging, or of the nearest carcass when nothing is
    /// being dragged.
    /// </summary>
    private static string Joints(Terminal.ConsoleEventArgs args)
    {
        if (ZNet.instance == null)
        {
            return "No world loaded.";
        }

        // A valid held carcass is preferred even beyond TargetRange; only when nothing valid is
        // held does the nearest carcass within range get used.
        Carcass target = DragSession.Held;
        if (target == null || !target.IsValid)
        {
            target = NearestTarget();
        }
        if (target == null)
        {
            return "No carcass within " + Format(TargetRange) + " m.";
        }

        return target.JointReport();
    }
    #endregion

    #region Shared helpers

    private static bool TryOrigin(out Vector3 origin)
    {
        // The player if there is one, with the network's reference position as the headless
        // fallback.
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            origin = player.transform.position;
            return true;
        }

        // The out value must be assigned even on failure, so it is zero whenever false is
        // returned.
        origin = Vector3.zero;
        if (ZNet.instance == null)
        {
            return false;
        }

        // Fails only when there is neither a local player nor a network instance.
        origin = ZNet.instance.GetReferencePosition();
        return true;
    }

    /// <summary>The nearest carcass within target range of the player.</summary>
    private static Carcass NearestTarget()
    {
        if (!TryOrigin(out Vector3 origin))
        {
            return null;
        }

        // The third argument is passed as null.
        return CarcassRegistry.FindNearest(origin, TargetRange, null);
    }

    /// <summary>
    /// At most two decimals with an invariant decimal point and no trailing zeros: 60 prints "60"
    /// and 2.5 prints "2.5".
    /// </summary>
    private static string Format(float value)
    {
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    #endregion

    /// <summary>A command body: takes the console arguments, returns the answer text.</summary>
    private delegate string Command(Terminal.ConsoleEventArgs args);
}
