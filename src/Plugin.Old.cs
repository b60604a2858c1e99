/*
 * A BepInEx plugin for the Valheim client and server. It installs its Harmony patches and console
 * commands on load. After that, every frame with a running network instance, it sets up the RPC
 * and runs a fixed list of subsystem ticks. Each time the network instance disappears after a
 * world was seen, it clears all static trackers once. Every 10 seconds it prunes feeding slots and
 * the carcass factory, and it can also log carcass counts. FightPairs keeps a map of which
 * non-player characters are fighting whom, rebuilt from their ZDO fields, plus a list of declines
 * that hide a pair until its fight ends.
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
        public const string Version = "0.1.1";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        private Harmony harmony;

        // Each tick runs alone: one that throws costs only itself, and the rest still run.
        private static readonly KeyValuePair<string, Action>[] Ticks =
        {
            new KeyValuePair<string, Action>("carcasses", CarcassRegistry.Tick),
            new KeyValuePair<string, Action>("server index", ServerCarcassIndex.Tick),
            new KeyValuePair<string, Action>("cap removals", CarcassFactory.Tick),
            new KeyValuePair<string, Action>("tied objects", TiedObjects.Tick),
            new KeyValuePair<string, Action>("birds", BirdFlocks.Tick),
            new KeyValuePair<string, Action>("scavengers", Scavenging.Tick),
        };

        /// <summary>
        /// Keys are kept for the life of the process and are not cleared by ResetWorldState, so
        /// each key logs at most one warning, even across worlds.
        /// </summary>
        private static readonly HashSet<string> LoggedOnce = new HashSet<string>();

        /// <summary>
        /// Set on every frame with a world, so the reset below runs once on the frame after the
        /// transition, not on every menu frame.
        /// </summary>
        private bool worldLoaded;
        /// <summary>
        /// Both timers start at 0, so the first prune and the first count log happen on the first
        /// frame with a world.
        /// </summary>
        private float nextPrune;
        private float nextCountLog;

        private void Awake()
        {
            // Instance and Log are assigned before the installs, so LogOnce, Verbose and Event,
            // which skip when Log is null, work during them.
            Instance = this;
            Log = Logger;
            TdrConfig.Bind(Config);

            harmony = new Harmony(Guid);
            TdrPatches.Install(harmony);
            Scavenging.Install(harmony);
            TdrCommands.Register();
            Log.LogInfo(Name + " " + Version + " loaded. Patches: " + TdrPatches.Summary());
        }

        private void OnDestroy()
        {
            try
            {
                // An unpatch failure is only warned about, so the Instance cleanup below still
                // runs.
                if (harmony != null) harmony.UnpatchSelf();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Shutdown: " + ex.Message);
            }

            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            if (ZNet.instance == null)
            {
                // The reset fires only on the loaded-to-unloaded edge.
                if (worldLoaded)
                {
                    worldLoaded = false;
                    ResetWorldState();
                }
                return;
            }

            worldLoaded = true;

            // Called every frame; only its first failure is logged, under the key "rpc".
            try { ServerCarcassIndex.EnsureRpc(); }
            catch (Exception ex) { LogOnce("rpc", "The Dead Remain: RPC setup threw (" + ex.Message + ")."); }

            for (int i = 0; i < Ticks.Length; i++)
            {
                try { Ticks[i].Value(); }
                catch (Exception ex)
                {
                    // The key carries the tick's name, so each tick warns once, and later throws
                    // from the same tick go unlogged.
                    LogOnce("tick-" + Ticks[i].Key, "The Dead Remain: " + Ticks[i].Key + " tick threw ("
                        + ex.GetType().Name + ": " + ex.Message + "); it may stop updating.\n" + ex.StackTrace);
                }
            }

            float now = Time.time;
            if (now >= nextPrune)
            {
                // The next time is set from now, not from the old deadline, so a long stall causes
                // one prune rather than a backlog.
                nextPrune = now + 10f;
                // Both prunes share one try block, so if FeedingSlots.Prune throws,
                // CarcassFactory.Prune is skipped for that round.
                try { FeedingSlots.Prune(); CarcassFactory.Prune(); }
                catch (Exception ex) { LogOnce("prune", "The Dead Remain: pruning threw (" + ex.Message + ")."); }
            }

            if (TdrConfig.LogCarcassCounts.Value && now >= nextCountLog)
            {
                // The interval has a floor of 0.5 minutes: a setting of 0 or below gives 30 s, and
                // a setting of 5 gives 300 s.
                nextCountLog = now + Mathf.Max(0.5f, TdrConfig.CountLogMinutes.Value) * 60f;
                try { Log.LogInfo("[tdr] counts " + ServerCarcassIndex.CountsLine()); }
                catch (Exception ex) { LogOnce("counts", "The Dead Remain: the count logger threw (" + ex.Message + ")."); }
            }
        }

        // The trackers are static and outlive the world, so they are cleared when the world unloads.
        internal static void ResetWorldState()
        {
            try { BirdFlocks.ClearAll(); }
            catch (Exception ex) { LogOnce("reset-birds", "The Dead Remain: clearing the birds threw: " + ex.Message); }

            try { Scavenging.ClearAll(); }
            catch (Exception ex) { LogOnce("reset-scavengers", "The Dead Remain: clearing the scavengers threw: " + ex.Message); }

            // These clears share one try block, so a throw stops the later ones; if
            // ServerCarcassIndex.Reset throws, the factory, visuals, registry and DyingCharacter
            // keep their old state.
            try
            {
                TiedObjects.ClearAll();
                FeedingSlots.Reset();
                ServerCarcassIndex.Reset();
                CarcassFactory.Reset();
                CarcassVisuals.Reset();
                CarcassRegistry.Clear();
                CarcassHooks.DyingCharacter = null;
            }
            catch (Exception ex) { LogOnce("reset", "The Dead Remain: clearing world state threw: " + ex.Message); }
        }

        /// <summary>
        /// Null before Awake or once Instance has been cleared in OnDestroy, so callers must handle
        /// null.
        /// </summary>
        internal static Transform PersistentRoot
        {
            get { return Instance != null ? Instance.transform : null; }
        }

        internal static void LogOnce(string key, string message)
        {
            // The key is recorded even when Log is null, so a warning raised before Log exists is
            // never shown later.
            if (LoggedOnce.Add(key) && Log != null) Log.LogWarning(message);
        }

        internal static void Verbose(string message)
        {
            // The null checks let this run before TdrConfig.Bind has created the entries.
            if (Log != null && TdrConfig.VerboseLogging != null && TdrConfig.VerboseLogging.Value)
                Log.LogInfo(message);
        }

        internal static bool LogEvents
        {
            // False until the config is bound; Event below does not consult it.
            get { return TdrConfig.LogEvents != null && TdrConfig.LogEvents.Value; }
        }

        internal static void Event(string message)
        {
            if (Log != null) Log.LogInfo("[tdr] " + message);
        }
    }

    // Which characters are fighting which, rebuilt from the fighters' ZDOs.
    internal static class FightPairs
    {
        /// <summary>
        /// End is in game-time ticks; the record counts only while End is later than the current
        /// game time.
        /// </summary>
        private struct Record
        {
            internal int Opponent;
            internal long End;
        }

        /// <summary>
        /// Keyed by the fighter's Unity instance ID, so a fighter has one opponent, and a later Add
        /// or Rebuild overwrites it.
        /// </summary>
        private static readonly Dictionary<int, Record> Partner = new Dictionary<int, Record>();

        // The game time, read once per frame.
        private static long nowTicks;
        /// <summary>
        /// The value -1 forces a fresh read on the first call; Clear restores it.
        /// </summary>
        private static int nowFrame = -1;

        internal static int Count
        {
            get { return Partner.Count; }
        }

        /// <summary>
        /// Both directions are checked because Rebuild records only the attacker's side. Example:
        /// with A→B ending at 500 and a game time of 400, both (A,B) and (B,A) return true; at 500
        /// both return false. Expired entries are skipped but stay until the next Rebuild.
        /// </summary>
        internal static bool AreFighting(Character a, Character b)
        {
            if (Partner.Count == 0 || a is null || b is null) return false;
            int ia = a.GetInstanceID();
            int ib = b.GetInstanceID();
            Record record;
            if (Partner.TryGetValue(ia, out record) && record.Opponent == ib && record.End > NowTicks()) return true;
            return Partner.TryGetValue(ib, out record) && record.Opponent == ia && record.End > NowTicks();
        }

        private static long NowTicks()
        {
            int frame = Time.frameCount;
            if (frame != nowFrame)
            {
                nowFrame = frame;
                // Without a network instance the time reads as long.MaxValue, so every record
                // counts as expired.
                nowTicks = (ZNet.instance != null) ? ZNet.instance.GetTime().Ticks : long.MaxValue;
            }
            return nowTicks;
        }

        internal static void Add(Character fighter, Character opponent, long endTicks)
        {
            if (fighter == null || opponent == null) return;
            Partner[fighter.GetInstanceID()] = new Record { Opponent = opponent.GetInstanceID(), End = endTicks };
        }

        internal static void Remove(Character fighter)
        {
            if (fighter is null) return;
            Partner.Remove(fighter.GetInstanceID());
        }

        // Forgets the pair both ways and records that the fighter declined this opponent for the fight ending at endTicks.
        internal static void Decline(Character fighter, ZDOID fighterId, Character opponent, ZDOID opponentId, long endTicks)
        {
            // Only the opponent's record that points back at this fighter is removed; one aimed at
            // someone else stays.
            Remove(fighter);
            if (!(fighter is null) && !(opponent is null))
            {
                int opposite = opponent.GetInstanceID();
                Record record;
                if (Partner.TryGetValue(opposite, out record) && record.Opponent == fighter.GetInstanceID())
                    Partner.Remove(opposite);
            }

            // A decline is stored only with both IDs set and a positive end tick.
            if (fighterId.IsNone() || opponentId.IsNone() || endTicks <= 0) return;
            Declines.Add(new Declined { Me = fighterId, Opponent = opponentId, End = endTicks });
        }

        // Whether "by" has declined "attacker" for the fight ending at "end".
        private static bool IsDeclined(ZDOID by, ZDOID attacker, long end)
        {
            // End must match exactly, so a new fight with another end tick is not suppressed by an
            // old decline.
            for (int i = 0; i < Declines.Count; i++)
            {
                Declined declined = Declines[i];
                if (declined.End == end && declined.Me == by && declined.Opponent == attacker) return true;
            }
            return false;
        }

        private struct Declined
        {
            internal ZDOID Me;
            internal ZDOID Opponent;
            internal long End;
        }

        /// <summary>
        /// Entries are dropped in Rebuild once their End is no longer after the game time.
        /// </summary>
        private static readonly List<Declined> Declines = new List<Declined>();

        internal static void Clear()
        {
            Partner.Clear();
            IncomingBuffer.Clear();
            Declines.Clear();
            nowFrame = -1;
        }

        internal struct Incoming
        {
            internal Character Attacker;
            internal Character Defender;
            internal ZDO AttackerZdo;
        }

        /// <summary>
        /// Rebuild returns this same list each time, so its contents change at the next Rebuild or
        /// Clear, and callers must not keep it.
        /// </summary>
        private static readonly List<Incoming> IncomingBuffer = new List<Incoming>();

        // One pass over the loaded characters: the fights on record, and the attacks on defenders owned here.
        internal static List<Incoming> Rebuild()
        {
            // Entries made with Add last only until this clear.
            Partner.Clear();
            IncomingBuffer.Clear();

            // Without a network instance or scene, both the map and the returned list stay empty.
            if (ZNet.instance == null || ZNetScene.instance == null) return IncomingBuffer;

            long now = ZNet.instance.GetTime().Ticks;
            // The loop runs backwards so RemoveAt does not skip the element after each removal.
            for (int i = Declines.Count - 1; i >= 0; i--)
                if (Declines[i].End <= now) Declines.RemoveAt(i);

            List<Character> characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; i++)
            {
                Character c = characters[i];
                if (c == null || c.IsPlayer() || c.IsDead()) continue;

                ZNetView cView = Reflect.NView(c);
                if (cView == null || !cView.IsValid()) continue;

                ZDO zdo = cView.GetZDO();
                // Only characters whose FeedState equals 4 are considered.
                if (zdo.GetInt(ZdoKeys.FeedState) != 4) continue;
                long end = zdo.GetLong(ZdoKeys.FightEnd);
                if (end <= now) continue;
                ZDOID opponentId = zdo.GetZDOID(ZdoKeys.FightOpponent);
                if (opponentId.IsNone()) continue;
                // Skipped when the opponent has declined this attacker for this end tick.
                if (Declines.Count > 0 && IsDeclined(opponentId, zdo.m_uid, end)) continue;

                // The opponent must be loaded on this peer as a living Character, or the pair is
                // skipped.
                GameObject obj = ZNetScene.instance.FindInstance(opponentId);
                if (obj == null) continue;
                Character opponent = obj.GetComponent<Character>();
                if (opponent == null || opponent.IsDead()) continue;

                Partner[c.GetInstanceID()] = new Record { Opponent = opponent.GetInstanceID(), End = end };

                ZNetView oppView = Reflect.NView(opponent);
                // Only attacks on defenders owned by this peer go into the returned list.
                if (oppView != null && oppView.IsValid() && oppView.IsOwner())
                    IncomingBuffer.Add(new Incoming { Attacker = c, Defender = opponent, AttackerZdo = zdo });
            }

            return IncomingBuffer;
        }
    }
}
