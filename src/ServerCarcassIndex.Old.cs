/*
 * Tick runs only on the server and drives three timed jobs off Time.time. A sector scan starts ten
 * seconds after the first active tick and repeats ten minutes after each finish. Parked ids are
 * retried every two seconds, and a sweep runs every thirty seconds, but only once a scan has
 * completed. Announce and the TDR_Register RPC feed ids in between scans, and Reset returns every
 * timer and collection to its starting state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    // Server-side index of carcass ZDOs. Announced ids are added directly,
    // and a slow scan of ZDOMan.m_objectsBySector picks up the ones already
    // lying in the world. The periodic sweep -- decay check, zone and world
    // caps -- runs off this index instead of walking the whole ZDO table,
    // and removes at most a fixed number of carcasses per sweep.
    internal static class ServerCarcassIndex
    {
        // Routed RPC a client sends to the server when it names or takes a ZDO.
        internal const string RpcRegister = "TDR_Register";

        // Non-empty sectors read per update before yielding.
        private const int SectorsPerFrame = 400;
        /// <summary>
        /// Measured from when a scan finishes or is abandoned, not from when it started.
        /// </summary>
        private const float RescanSeconds = 600f;
        /// <summary>
        /// With this delay, the first sweep can come no earlier than 40 seconds after the first
        /// active Tick, and only if a scan has completed by then.
        /// </summary>
        private const float FirstScanDelay = 10f;
        // How often the caps get re-checked.
        private const float SweepSeconds = 30f;
        /// <summary>
        /// A parked id is checked every two seconds; once its ZDO has stayed unresolved for longer
        /// than this, the id is dropped without being indexed.
        /// </summary>
        private const float PendingSeconds = 60f;
        // Per sweep, not per frame.
        private const int MaxDestroysPerSweep = 50;

        private static readonly Dictionary<ZDOID, ServerEntry> Index = new Dictionary<ZDOID, ServerEntry>();
        /// <summary>
        /// Maps a parked id to the Time.time at which it was parked; parking the same id again
        /// resets that time.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> Pending = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Scratch snapshot of dictionary keys, so ResolvePending and Sweep can remove entries
        /// while looping; each clears it before and after use.
        /// </summary>
        private static readonly List<ZDOID> Keys = new List<ZDOID>();
        private static readonly List<Swept> Alive = new List<Swept>();
        /// <summary>
        /// Scratch per-sector tally shared by Sweep and LargestZone; each clears it before
        /// counting.
        /// </summary>
        private static readonly Dictionary<Vector2s, int> ZoneCounts = new Dictionary<Vector2s, int>();

        /// <summary>
        /// Sorts by ascending death day, so both cap passes remove the carcasses that died earliest
        /// first.
        /// </summary>
        private static readonly System.Comparison<Swept> OldestFirst = (a, b) => a.DeathDay.CompareTo(b.DeathDay);

        private static ZRoutedRpc registeredRpc; // so Register is re-done for a reloaded ZRoutedRpc
        private static bool firstScanDone;
        /// <summary>
        /// -1 when idle; otherwise the index of the next sector ScanStep reads.
        /// </summary>
        private static int scanCursor = -1;
        private static bool timersStarted;
        private static float nextRescan;
        private static float nextSweep;
        private static float nextPending;
        /// <summary>
        /// Running totals; Reset does not clear them.
        /// </summary>
        internal static int SweepsRun;
        internal static int RemovedBySweep;

        internal static bool Active
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null; }
        }

        internal static int Count { get { return Index.Count; } }
        internal static bool Scanning { get { return scanCursor >= 0; } }

        // Registers the RPC once per ZRoutedRpc instance.
        internal static void EnsureRpc()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == registeredRpc) return;
            // Recorded before Register runs, so if Register throws, it is not retried for this
            // same instance until Reset.
            registeredRpc = rpc;
            try
            {
                rpc.Register<ZDOID>(RpcRegister, RPC_Register);
            }
            catch (System.Exception exception)
            {
                Plugin.LogOnce("rpc-register", "The Dead Remain: could not register " + RpcRegister
                    + " (" + exception.Message + ").");
            }
        }

        // On the server the id is indexed directly; a client sends it to the
        // server instead.
        internal static void Announce(ZDOID id)
        {
            // On a client that has no routed RPC instance yet, the id is simply dropped.
            if (Active) AddById(id);
            else if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcRegister, id);
        }

        private static void RPC_Register(long sender, ZDOID id)
        {
            // A client can lie; AddById() re-checks that the ZDO is a
            // carcass before indexing it.
            try { if (Active) AddById(id); }
            catch (System.Exception exception)
            {
                Plugin.LogOnce("rpc-register-run", "The Dead Remain: " + RpcRegister
                    + " threw (" + exception.Message + ").");
            }
        }

        // If the ZDO is not loaded the id is parked and retried; one still
        // unresolved after PendingSeconds is dropped.
        private static void AddById(ZDOID id)
        {
            // Relies on ZDOMan.instance being present, which both callers ensure by checking
            // Active first.
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null)
            {
                Pending[id] = Time.time;
                return;
            }
            // A loaded ZDO that is not a carcass is ignored; an id already in the index has its
            // entry rebuilt from current values.
            if (CarcassRegistry.IsCarcassZdo(zdo)) Index[id] = MakeEntry(zdo);
        }

        private static ServerEntry MakeEntry(ZDO zdo)
        {
            // A ZDO with no stored death day is recorded as day 0, which makes it the oldest in
            // the cap passes.
            return new ServerEntry { DeathDay = zdo.GetFloat(ZdoKeys.DeathDay, 0f), Zone = zdo.GetSector() };
        }

        internal static void Tick()
        {
            if (!Active) return;
            float now = Time.time;
            if (!timersStarted)
            {
                timersStarted = true;
                nextRescan = now + FirstScanDelay;
                nextSweep = now + FirstScanDelay + SweepSeconds;
            }
            // Setting the cursor to 0 starts a new scan; a scan already in progress keeps its
            // place.
            if (scanCursor < 0 && now >= nextRescan) scanCursor = 0;
            if (scanCursor >= 0) ScanStep(now);
            if (Pending.Count > 0 && now >= nextPending)
            {
                nextPending = now + 2f;
                ResolvePending(now);
            }
            // The sweep waits for a completed scan so the caps are not judged against a partly
            // built index.
            if (firstScanDone && now >= nextSweep)
            {
                nextSweep = now + SweepSeconds;
                Sweep();
            }
        }

        private static void ScanStep(float now)
        {
            List<ZDO>[] sectors = Reflect.ObjectsBySector();
            // Without the sector array the scan is abandoned and firstScanDone stays unset, so
            // sweeps stay off until a later scan finishes.
            if (sectors == null)
            {
                scanCursor = -1;
                nextRescan = now + RescanSeconds;
                return;
            }
            int stepped = 0;
            while (scanCursor < sectors.Length)
            {
                List<ZDO> list = sectors[scanCursor];
                scanCursor++;
                // Empty sectors are skipped without counting toward the per-frame budget, so one
                // step may pass over many of them.
                if (list == null || list.Count == 0) continue;
                for (int i = 0; i < list.Count; i++)
                {
                    ZDO zdo = list[i];
                    // The scan only adds or refreshes entries; stale ids are dropped by Sweep.
                    if (CarcassRegistry.IsCarcassZdo(zdo)) Index[zdo.m_uid] = MakeEntry(zdo);
                }
                if (++stepped >= SectorsPerFrame) return;
            }
            scanCursor = -1;
            firstScanDone = true;
            nextRescan = now + RescanSeconds;
            Plugin.Verbose("The Dead Remain: server index scan done, " + Index.Count + " carcasses.");
        }

        private static void ResolvePending(float now)
        {
            Keys.Clear();
            // A snapshot is needed because Pending is modified inside the loop.
            Keys.AddRange(Pending.Keys);
            for (int i = 0; i < Keys.Count; i++)
            {
                ZDOID id = Keys[i];
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null)
                {
                    Pending.Remove(id);
                    if (CarcassRegistry.IsCarcassZdo(zdo)) Index[id] = MakeEntry(zdo);
                }
                else if (now - Pending[id] > PendingSeconds)
                {
                    Pending.Remove(id);
                }
            }
            Keys.Clear();
        }

        private static void Sweep()
        {
            SweepsRun++;
            double now = GameTime.NowDay;
            int budget = MaxDestroysPerSweep;
            // Decay removals follow the loot setting, while RemoveForCap always passes true.
            bool vanillaLoot = TdrConfig.Loot.Value == LootMode.Vanilla;

            // Decay pass. Ids whose ZDO is gone or no longer a carcass are
            // just dropped.
            Alive.Clear();
            Keys.Clear();
            Keys.AddRange(Index.Keys);
            for (int i = 0; i < Keys.Count; i++)
            {
                ZDOID id = Keys[i];
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !CarcassRegistry.IsCarcassZdo(zdo))
                {
                    Index.Remove(id);
                    continue;
                }
                // Progress uses the same three-point scale that GameTime.BaseRatePerDay spreads
                // over the lifespan, so 3 marks the end of decay.
                if (CarcassRegistry.PredictedProgress(zdo, now) >= 3f)
                {
                    // Once the budget is spent, a decayed carcass stays indexed but out of Alive.
                    // It is then neither counted for the caps nor forgotten, and is retried next
                    // sweep.
                    if (budget > 0)
                    {
                        if (CarcassFactory.ForceGone(zdo, "decayed", vanillaLoot))
                        {
                            budget--;
                            RemovedBySweep++;
                        }
                        // Dropped from the index even when ForceGone reports failure; a later scan
                        // can add it back.
                        Index.Remove(id);
                    }
                    continue;
                }
                ServerEntry fresh = MakeEntry(zdo);
                Index[id] = fresh;
                Alive.Add(new Swept { Zdo = zdo, DeathDay = fresh.DeathDay, Zone = fresh.Zone });
            }
            Keys.Clear();
            Alive.Sort(OldestFirst);

            ZoneCounts.Clear();
            for (int i = 0; i < Alive.Count; i++)
            {
                ZoneCounts.TryGetValue(Alive[i].Zone, out int c);
                ZoneCounts[Alive[i].Zone] = c + 1;
            }
            int perZone = TdrConfig.MaxPerZone.Value;
            // Walks oldest first and removes from each over-full zone until its count reaches the
            // limit. With a limit of 5 and 8 carcasses in one zone, the three oldest there go if
            // the budget allows. A failed removal leaves the count unchanged.
            for (int i = 0; i < Alive.Count && budget > 0; i++)
            {
                Swept sweep = Alive[i];
                int inZone = ZoneCounts[sweep.Zone];
                if (inZone <= perZone) continue;
                if (RemoveForCap(sweep.Zdo, "cap-zone"))
                {
                    budget--;
                    ZoneCounts[sweep.Zone] = inZone - 1;
                    sweep.Removed = true;
                    // Swept is a struct, so the changed copy must be written back for the world
                    // pass to see Removed.
                    Alive[i] = sweep;
                }
            }
            int maxWorld = TdrConfig.MaxWorld.Value;
            int worldCount = 0;
            for (int i = 0; i < Alive.Count; i++) if (!Alive[i].Removed) worldCount++;
            // Shares the remaining budget with the zone pass. With a world cap of 100, 130
            // survivors and 20 removals left, the 20 oldest go and the rest wait for later sweeps.
            for (int i = 0; i < Alive.Count && worldCount > maxWorld && budget > 0; i++)
            {
                Swept sweep = Alive[i];
                if (sweep.Removed) continue;
                if (RemoveForCap(sweep.Zdo, "cap-world"))
                {
                    budget--;
                    worldCount--;
                    sweep.Removed = true;
                    Alive[i] = sweep;
                }
            }
            Alive.Clear();
        }

        private static bool RemoveForCap(ZDO zdo, string reason)
        {
            ZDOID id = zdo.m_uid;
            // Only a successful ForceGone drops the id and counts; otherwise the entry stays for
            // the next sweep.
            if (!CarcassFactory.ForceGone(zdo, reason, true)) return false;
            Index.Remove(id);
            RemovedBySweep++;
            return true;
        }

        internal static string CountsLine()
        {
            var text = new System.Text.StringBuilder();
            text.Append("loaded ").Append(CarcassRegistry.Count);
            text.Append(", server index ");
            if (Active) text.Append(Index.Count).Append(Scanning ? " (scanning)" : firstScanDone ? "" : " (first scan pending)");
            else text.Append("n/a (not the server)");
            text.Append(", total ZDOs ").Append(ZDOMan.instance != null ? ZDOMan.instance.NrOfObjects().ToString() : "?");
            Vector2s zone;
            // Finds the sector holding the most carcasses; it reports 0 and no location when
            // nothing is counted.
            int most = LargestZone(out zone);
            text.Append(", fullest zone ").Append(most);
            if (most > 0) text.Append(" at ").Append(zone.ToString());
            return text.ToString();
        }

        private static int LargestZone(out Vector2s zone)
        {
            zone = Vector2s.zero;
            ZoneCounts.Clear();
            // The server counts sectors as last recorded by a scan or sweep; a client counts its
            // loaded carcasses instead.
            if (Active)
            {
                // The server counts from the index's recorded sectors.
                foreach (KeyValuePair<ZDOID, ServerEntry> pair in Index)
                {
                    ZoneCounts.TryGetValue(pair.Value.Zone, out int c);
                    ZoneCounts[pair.Value.Zone] = c + 1;
                }
            }
            else
            {
                IReadOnlyList<Carcass> loaded = CarcassRegistry.Loaded;
                for (int i = 0; i < loaded.Count; i++)
                {
                    Carcass carcass = loaded[i];
                    if (carcass == null || !carcass.IsValid) continue;
                    Vector2s zone2 = carcass.NView.GetZDO().GetSector();
                    ZoneCounts.TryGetValue(zone2, out int c);
                    ZoneCounts[zone2] = c + 1;
                }
            }
            int most = 0;
            foreach (KeyValuePair<Vector2s, int> pair in ZoneCounts)
            {
                // Uses strictly greater, so on a tie the first zone in dictionary order is kept.
                if (pair.Value <= most) continue;
                most = pair.Value;
                zone = pair.Key;
            }
            ZoneCounts.Clear();
            return most;
        }

        internal static void Reset()
        {
            Index.Clear();
            Pending.Clear();
            Keys.Clear();
            Alive.Clear();
            ZoneCounts.Clear();
            // Clearing registeredRpc makes the next EnsureRpc register again, even if the instance is
            // the same one.
            registeredRpc = null;
            scanCursor = -1;
            firstScanDone = false;
            // With timersStarted false, the next active Tick schedules the first scan and sweep
            // afresh.
            timersStarted = false;
            nextRescan = 0f;
            nextSweep = 0f;
            nextPending = 0f;
        }

        /// <summary>
        /// Holds what the index remembers per carcass between sweeps: its death day and sector.
        /// </summary>
        private struct ServerEntry
        {
            internal float DeathDay;
            internal Vector2s Zone;
        }

        /// <summary>
        /// Represents one surviving carcass during a sweep; Removed marks it as taken by a cap
        /// pass, so the world pass skips it.
        /// </summary>
        private struct Swept
        {
            internal ZDO Zdo;
            internal float DeathDay;
            internal Vector2s Zone;
            internal bool Removed;
        }
    }
}
