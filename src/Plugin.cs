/*
 * BepInEx entry point for the client and the dedicated server: Awake binds config, installs the
 * Harmony and scavenging hooks and registers commands, and Update then drives the subsystems while
 * a world is loaded. Update watches ZNet.instance: while it exists, Update sets up the RPC, runs
 * each Ticks entry in order, prunes every 10 seconds and can log counts; once it disappears after
 * having existed, ResetWorldState clears per-world state one time. Every stage catches its own
 * exceptions and reports through LogOnce, which warns only the first time a given key appears.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TheDeadRemain
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "bradatro.valheim.thedeadremain";
        public const string Name = "The Dead Remain";
        public const string Version = "0.2.1";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object;
        /// PersistentRoot reads it.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// Keys already warned about; never cleared, so each key warns at most once for the
        /// process, across worlds.
        /// </summary>
        private static readonly HashSet<string> LoggedOnce = new HashSet<string>();

        // Every runtime subsystem, by the name its failure logs under, in tick order.
        private static readonly KeyValuePair<string, Action>[] Ticks = new KeyValuePair<string, Action>[]
        {
            new KeyValuePair<string, Action>("carcasses", CarcassRegistry.Tick),
            new KeyValuePair<string, Action>("drag", DragSession.Tick),
            new KeyValuePair<string, Action>("server index", ServerCarcassIndex.Tick),
            new KeyValuePair<string, Action>("cap removals", CarcassFactory.Tick),
            new KeyValuePair<string, Action>("tied objects", TiedObjects.Tick),
            new KeyValuePair<string, Action>("birds", BirdFlocks.Tick),
            new KeyValuePair<string, Action>("scavengers", Scavenging.Tick),
        };

        private Harmony harmony;
        /// <summary>
        /// True once ZNet has been seen, so leaving a world runs ResetWorldState once rather than
        /// on every frame with no world.
        /// </summary>
        private bool worldLoaded;
        /// <summary>
        /// Time.time deadlines; both start at 0, so the first loaded frame prunes and, if enabled,
        /// logs counts.
        /// </summary>
        private float nextPrune;
        private float nextCountLog;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            TdrConfig.Bind(Config);
            harmony = new Harmony(Guid);
            TdrPatches.Install(harmony);
            Scavenging.Install(harmony);
            TdrCommands.Register();
            Logger.LogInfo(Name + " " + Version + " loaded. Patches: " + TdrPatches.Summary());
        }

        private void OnDestroy()
        {
            try
            {
                // A failure here is only logged, so the Instance cleanup below still runs.
                if (harmony != null) harmony.UnpatchSelf();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Shutdown: " + e.Message);
            }
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            if (ZNet.instance == null)
            {
                if (worldLoaded)
                {
                    worldLoaded = false;
                    ResetWorldState();
                }
                return;
            }
            worldLoaded = true;

            try
            {
                // Called on every loaded frame; a throw is logged once and the ticks below still
                // run.
                ServerCarcassIndex.EnsureRpc();
            }
            catch (Exception e)
            {
                LogOnce("rpc", "The Dead Remain: RPC setup threw (" + e.Message + ").");
            }

            // Isolated per subsystem: one throw is logged under its own name and the
            // other subsystems still run.
            for (int i = 0; i < Ticks.Length; i++)
            {
                try { Ticks[i].Value(); }
                catch (Exception e)
                {
                    // The key carries the subsystem name, so each subsystem's first failure is
                    // logged on its own, with exception type and stack trace.
                    LogOnce("tick-" + Ticks[i].Key, "The Dead Remain: " + Ticks[i].Key + " tick threw (" + e.GetType().Name + ": " + e.Message + "); it may stop updating.\n" + e.StackTrace);
                }
            }

            float now = Time.time;
            if (now >= nextPrune)
            {
                // Scheduled from now rather than from the old deadline, so a long stall does not
                // cause back-to-back prunes.
                nextPrune = now + 10f;
                try
                {
                    // If FeedingSlots.Prune throws, CarcassFactory.Prune is skipped for that
                    // round.
                    FeedingSlots.Prune();
                    CarcassFactory.Prune();
                }
                catch (Exception e)
                {
                    LogOnce("prune", "The Dead Remain: pruning threw (" + e.Message + ").");
                }
            }

            if (TdrConfig.LogCarcassCounts.Value && now >= nextCountLog)
            {
                // The interval is clamped to at least half a minute: a config of 0 or less gives
                // 30 s, and 5 gives 300 s.
                nextCountLog = now + Mathf.Max(0.5f, TdrConfig.CountLogMinutes.Value) * 60f;
                try
                {
                    Log.LogInfo("[tdr] counts " + ServerCarcassIndex.CountsLine());
                }
                catch (Exception e)
                {
                    LogOnce("counts", "The Dead Remain: the count logger threw (" + e.Message + ").");
                }
            }
        }

        // Leaving a world drops everything that holds references into it.
        internal static void ResetWorldState()
        {
            // Birds, scavengers and drag are reset in separate try blocks, so a throw in one still
            // lets the later ones run; the remaining resets share one block, where a throw skips
            // the rest of it.
            try
            {
                BirdFlocks.ClearAll();
            }
            catch (Exception e)
            {
                LogOnce("reset-birds", "The Dead Remain: clearing the birds threw: " + e.Message);
            }

            try
            {
                Scavenging.ClearAll();
            }
            catch (Exception e)
            {
                LogOnce("reset-scavengers", "The Dead Remain: clearing the scavengers threw: " + e.Message);
            }

            try
            {
                DragSession.Reset();
            }
            catch (Exception e)
            {
                LogOnce("reset-drag", "The Dead Remain: clearing the drag threw: " + e.Message);
            }

            try
            {
                TiedObjects.ClearAll();
                FeedingSlots.Reset();
                ServerCarcassIndex.Reset();
                CarcassFactory.Reset();
                CarcassVisuals.Reset();
                JointRest.Clear();
                CarcassRegistry.Clear();
                // Also drops a pending death context, so no Character from the old world stays
                // referenced.
                CarcassHooks.DyingCharacter = null;
            }
            catch (Exception e)
            {
                LogOnce("reset", "The Dead Remain: clearing world state threw: " + e.Message);
            }
        }

        internal static Transform PersistentRoot
        {
            // Null before Awake or after this plugin object is destroyed.
            get { return Instance != null ? Instance.transform : null; }
        }

        internal static void LogOnce(string key, string message)
        {
            if (LoggedOnce.Add(key) && Log != null)
            {
                Log.LogWarning(message);
            }
        }

        internal static void Verbose(string message)
        {
            // Null checks on the config entry mean calls made before TdrConfig.Bind are dropped
            // instead of throwing.
            if (Log != null && TdrConfig.VerboseLogging != null && TdrConfig.VerboseLogging.Value) Log.LogInfo(message);
        }

        internal static bool LogEvents
        {
            get { return TdrConfig.LogEvents != null && TdrConfig.LogEvents.Value; }
        }

        internal static void Event(string message)
        {
            // Writes whatever LogEvents says; callers check that property themselves.
            if (Log != null) Log.LogInfo("[tdr] " + message);
        }
    }
}
