/*
 * Keeps a server-side map from carcass ZDO id to the death day and zone read from its ZDO, filled
 * by Announce, the register RPC and a paced scan, and trimmed by Sweep. Tick is the only driver:
 * it starts the timers on the first active call, steps a running scan, retries announced ids whose
 * ZDO had not arrived, and sweeps only after a first full scan has finished. Index, Pending and
 * the shared Keys, Alive and ZoneCounts buffers are static and persist between calls until Reset,
 * which also forgets the registered RPC instance so the next session registers again.
 */
using System;
using System.Collections.Generic;
using System.Text;

using UnityEngine;

namespace TheDeadRemain
{
    // Every carcass the server's own ZDO memory holds, and how far each one is from going away.
    //
    // Runs on the server only. Bodies are indexed when they announce themselves (locally or through the
    // register RPC) and by a periodic full scan of the server's ZDOs, which also starts the index after a
    // restart. A periodic sweep removes bodies that are predicted to have decayed, then the oldest ones
    // past the per-zone and world caps, never a carcass that is being dragged, and at most a bounded
    // number per sweep.
    internal static class ServerCarcassIndex
    {
        internal const string RpcRegister = "TDR_Register";
        // The startup scan and the steady sweep are both bounded per step.
        private const int SectorsPerFrame = 400;
        private const float RescanSeconds = 600f;
        /// <summary>
        /// The first scan starts this long after the first active Tick, and the first sweep
        /// SweepSeconds after that, so with these values at 10 s and 40 s.
        /// </summary>
        private const float FirstScanDelay = 10f;
        private const float SweepSeconds = 30f;
        /// <summary>
        /// An announced id whose ZDO has not appeared within this many seconds is dropped from
        /// Pending.
        /// </summary>
        private const float PendingSeconds = 60f;
        /// <summary>
        /// Only successful removals spend this budget; decayed bodies beyond it stay indexed and
        /// are tried again next sweep.
        /// </summary>
        private const int MaxDestroysPerSweep = 50;

        /// <summary>
        /// A rescan or announcement overwrites entries but never removes them; only Sweep and
        /// RemoveForCap take entries out.
        /// </summary>
        private static readonly Dictionary<ZDOID, Entry> Index = new Dictionary<ZDOID, Entry>();
        /// <summary>
        /// Announced ids whose ZDO was not yet known to ZDOMan, with the Time.time of the
        /// announcement.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> Pending = new Dictionary<ZDOID, float>();
        /// <summary>
        /// A snapshot of dictionary keys, so Index and Pending can lose entries while being walked
        /// without invalidating an enumerator.
        /// </summary>
        private static readonly List<ZDOID> Keys = new List<ZDOID>();
        private static readonly List<Swept> Alive = new List<Swept>();
        private static readonly Dictionary<Vector2s, int> ZoneCounts = new Dictionary<Vector2s, int>();
        /// <summary>
        /// Ascending death day, so the body that died earliest comes first; a missing DeathDay
        /// reads as 0 and sorts first.
        /// </summary>
        private static readonly Comparison<Swept> OldestFirst = delegate (Swept a, Swept b)
        {
            return a.DeathDay.CompareTo(b.DeathDay);
        };

        private static ZRoutedRpc registeredRpc;
        private static bool firstScanDone;
        private static bool timersStarted;
        private static float nextRescan;
        private static float nextSweep;
        private static float nextPending;
        private static int scanCursor = -1; // -1: not scanning; 0.. the next zone row to read

        /// <summary>
        /// Running totals; Reset does not clear them.
        /// </summary>
        internal static int SweepsRun;
        internal static int RemovedBySweep;

        internal static bool Active
        {
            get
            {
                return ZNet.instance != null && ZNet.instance.IsServer()
                    && ZDOMan.instance != null;
            }
        }

        internal static int Count
        {
            get { return Index.Count; }
        }

        internal static bool Scanning
        {
            get { return scanCursor >= 0; }
        }

        // A new ZRoutedRpc instance means a new session, so the register method is registered once per
        // instance.
        internal static void EnsureRpc()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == registeredRpc) return;
            // Recorded before Register, so a registration that throws is not retried for the same
            // instance.
            registeredRpc = rpc;
            try
            {
                rpc.Register<ZDOID>(RpcRegister, RPC_Register);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("rpc-register",
                    "The Dead Remain: could not register " + RpcRegister + " (" + e.Message + ").");
            }
        }

        // A body announces; the server decides. Local when this peer is the server.
        internal static void Announce(ZDOID id)
        {
            if (Active) { AddById(id); return; }
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcRegister, id);
        }

        private static void RPC_Register(long sender, ZDOID id)
        {
            // Re-checks Active, so a peer that is not the server ignores the call.
            try { if (Active) AddById(id); }
            catch (Exception e)
            {
                Plugin.LogOnce("rpc-register-run",
                    "The Dead Remain: " + RpcRegister + " threw (" + e.Message + ").");
            }
        }

        private static void AddById(ZDOID id)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) { Pending[id] = Time.time; return; } // announced before the ZDO reached this peer
            // An id whose ZDO exists but is not a carcass is neither indexed nor kept pending.
            if (CarcassRegistry.IsCarcassZdo(zdo)) Index[id] = MakeEntry(zdo);
        }

        private static Entry MakeEntry(ZDO zdo)
        {
            return new Entry { DeathDay = zdo.GetFloat(ZdoKeys.DeathDay, 0f), Zone = zdo.GetSector() };
        }

        internal static void Tick()
        {
            if (!Active) return;
            float now = Time.time;
            // The deadlines are set on the first Tick that finds the server active, so the delays
            // count from then.
            if (!timersStarted)
            {
                timersStarted = true;
                nextRescan = now + FirstScanDelay;
                nextSweep = now + FirstScanDelay + SweepSeconds;
            }

            // A new scan begins on the rescan deadline; one already running just keeps stepping.
            if (scanCursor < 0 && now >= nextRescan) scanCursor = 0;
            // Runs in the same call that started the scan, and on every later Tick until ScanStep
            // sets the cursor back to -1.
            if (scanCursor >= 0) ScanStep(now);

            // nextPending starts at 0, so the first pending batch is resolved at once and then at
            // most every 2 seconds.
            if (Pending.Count > 0 && now >= nextPending)
            {
                nextPending = now + 2f;
                ResolvePending(now);
            }

            // Sweeps wait for the first complete scan, so the caps are not applied against a
            // partial index.
            if (firstScanDone && now >= nextSweep)
            {
                nextSweep = now + SweepSeconds;
                Sweep();
            }
        }

        // Up to SectorsPerFrame non-empty zone rows of the server's ZDOs per call.
        private static void ScanStep(float now)
        {
            List<ZDO>[] sectors = Reflect.ObjectsBySector();
            // Without the sector array the scan is abandoned and retried a full RescanSeconds
            // later; firstScanDone keeps its value.
            if (sectors == null) { scanCursor = -1; nextRescan = now + RescanSeconds; return; }
            int done = 0;
            while (scanCursor < sectors.Length)
            {
                List<ZDO> list = sectors[scanCursor];
                // Advanced before the row is read, so the next call resumes on the following row.
                scanCursor++;
                if (list == null || list.Count == 0) continue;
                for (int i = 0; i < list.Count; i++)
                {
                    ZDO zdo = list[i];
                    if (CarcassRegistry.IsCarcassZdo(zdo)) Index[zdo.m_uid] = MakeEntry(zdo);
                }
                // Only non-empty rows count toward the limit: a call returns after the 400th row
                // that held ZDOs, however many empty rows lay between.
                if (++done >= SectorsPerFrame) return; // continue next frame
            }
            scanCursor = -1;
            firstScanDone = true;
            nextRescan = now + RescanSeconds;
            Plugin.Verbose("The Dead Remain: server index scan done, " + Index.Count + " carcasses.");
        }

        private static void ResolvePending(float now)
        {
            Keys.Clear();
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
                    Pending.Remove(id);
            }
            Keys.Clear();
        }

        // A carcass whose predicted progress has reached 3 is removed as decayed; the rest are counted
        // per zone and the oldest past the caps are removed.
        private static void Sweep()
        {
            SweepsRun++;
            double day = GameTime.NowDay;
            int budget = MaxDestroysPerSweep;
            // Decay removals drop loot only in vanilla loot mode; cap removals always pass true.
            bool vanillaLoot = TdrConfig.Loot.Value == LootMode.Vanilla;

            Alive.Clear();
            Keys.Clear();
            Keys.AddRange(Index.Keys);
            for (int i = 0; i < Keys.Count; i++)
            {
                ZDOID id = Keys[i];
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !CarcassRegistry.IsCarcassZdo(zdo)) { Index.Remove(id); continue; }
                // Decayed bodies are kept out of Alive, so they never count toward the zone or
                // world caps.
                if (CarcassRegistry.PredictedProgress(zdo, day) >= 3f)
                {
                    if (budget > 0)
                    {
                        if (CarcassFactory.ForceGone(zdo, "decayed", vanillaLoot)) { budget--; RemovedBySweep++; }
                        // The entry goes even when ForceGone fails, though only a success spends
                        // budget; once the budget is spent, decayed bodies stay indexed.
                        Index.Remove(id);
                    }
                }
                else
                {
                    // Refreshes the death day and zone, so a body that has moved to another sector
                    // is counted there.
                    Entry entry = MakeEntry(zdo);
                    Index[id] = entry;
                    Alive.Add(new Swept { Zdo = zdo, DeathDay = entry.DeathDay, Zone = entry.Zone });
                }
            }
            Keys.Clear();

            Alive.Sort(OldestFirst);
            ZoneCounts.Clear();
            for (int i = 0; i < Alive.Count; i++)
            {
                int c;
                ZoneCounts.TryGetValue(Alive[i].Zone, out c);
                ZoneCounts[Alive[i].Zone] = c + 1;
            }

            int perZone = TdrConfig.MaxPerZone.Value;
            for (int i = 0; i < Alive.Count && budget > 0; i++)
            {
                Swept s = Alive[i];
                int c = ZoneCounts[s.Zone];
                // Counts fall as bodies go: with a cap of 3 and 5 bodies in a zone, the two oldest
                // removable ones go and the rest are skipped once the count is 3.
                if (c <= perZone) continue;
                if (Carcass.DragActive(s.Zdo)) continue; // never remove a carcass mid-drag
                // Swept is a struct, so the changed copy is written back to Alive for the world
                // pass to see Removed.
                if (RemoveForCap(s.Zdo, "cap-zone")) { budget--; ZoneCounts[s.Zone] = c - 1; s.Removed = true; Alive[i] = s; }
            }

            int worldCap = TdrConfig.MaxWorld.Value;
            int alive = 0;
            // The world cap counts what survived the zone pass, including dragged bodies, which
            // are skipped rather than removed.
            for (int i = 0; i < Alive.Count; i++) if (!Alive[i].Removed) alive++;
            // Example: with a cap of 100 and 103 left, the three oldest undragged bodies go, if
            // the budget allows.
            for (int i = 0; i < Alive.Count && alive > worldCap && budget > 0; i++)
            {
                Swept s = Alive[i];
                if (s.Removed || Carcass.DragActive(s.Zdo)) continue;
                if (RemoveForCap(s.Zdo, "cap-world")) { budget--; alive--; s.Removed = true; Alive[i] = s; }
            }
            Alive.Clear();
        }

        private static bool RemoveForCap(ZDO zdo, string reason)
        {
            ZDOID id = zdo.m_uid;
            // A failed ForceGone leaves the entry indexed and spends no budget.
            if (!CarcassFactory.ForceGone(zdo, reason, true)) return false;
            Index.Remove(id);
            RemovedBySweep++;
            return true;
        }

        /// <summary>
        /// One status line: loaded count, server index size with scan state, total ZDOs, and the
        /// zone holding the most carcasses.
        /// </summary>
        internal static string CountsLine()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("loaded ").Append(CarcassRegistry.Count);
            sb.Append(", server index ");
            if (Active) sb.Append(Index.Count).Append(Scanning ? " (scanning)"
                : firstScanDone ? "" : " (first scan pending)");
            else sb.Append("n/a (not the server)");
            sb.Append(", total ZDOs ").Append(ZDOMan.instance != null ? ZDOMan.instance.NrOfObjects().ToString() : "?");
            Vector2s fullest;
            int fullestCount = LargestZone(out fullest);
            sb.Append(", fullest zone ").Append(fullestCount);
            if (fullestCount > 0) sb.Append(" at ").Append(fullest.ToString());
            return sb.ToString();
        }

        private static int LargestZone(out Vector2s zone)
        {
            zone = Vector2s.zero;
            ZoneCounts.Clear();
            // On the server the zones come from Index; elsewhere from the loaded carcasses' own
            // ZDOs.
            if (Active)
            {
                Dictionary<ZDOID, Entry>.Enumerator e = Index.GetEnumerator();
                while (e.MoveNext())
                {
                    int c;
                    ZoneCounts.TryGetValue(e.Current.Value.Zone, out c);
                    ZoneCounts[e.Current.Value.Zone] = c + 1;
                }
            }
            else
            {
                // Not the server: count the loaded carcasses instead.
                IReadOnlyList<Carcass> carcasses = CarcassRegistry.Loaded;
                for (int i = 0; i < carcasses.Count; i++)
                {
                    Carcass c = carcasses[i];
                    if (c == null || !c.IsValid) continue;
                    Vector2s z = c.NView.GetZDO().GetSector();
                    int n;
                    ZoneCounts.TryGetValue(z, out n);
                    ZoneCounts[z] = n + 1;
                }
            }
            // Strictly greater keeps the first zone met on a tie; with no carcasses it returns 0
            // and leaves zone at zero, and CountsLine then omits the location.
            int best = 0;
            Dictionary<Vector2s, int>.Enumerator it = ZoneCounts.GetEnumerator();
            while (it.MoveNext())
                if (it.Current.Value > best) { best = it.Current.Value; zone = it.Current.Key; }
            // ZoneCounts is shared with Sweep, so it is emptied after use as well as before.
            ZoneCounts.Clear();
            return best;
        }

        internal static void Reset()
        {
            Index.Clear();
            Pending.Clear();
            Keys.Clear();
            Alive.Clear();
            ZoneCounts.Clear();
            // Forgetting the instance makes the next EnsureRpc register again.
            registeredRpc = null;
            scanCursor = -1;
            firstScanDone = false;
            // Clearing this makes the next active Tick restart the first-scan delay.
            timersStarted = false;
            nextRescan = 0f;
            nextSweep = 0f;
            nextPending = 0f;
        }

        /// <summary>
        /// Per carcass: the DeathDay read from the ZDO, 0 when missing, and its sector.
        /// </summary>
        private struct Entry { internal float DeathDay; internal Vector2s Zone; }
        /// <summary>
        /// A per-sweep copy carrying the ZDO itself and whether this sweep has removed it.
        /// </summary>
        private struct Swept { internal ZDO Zdo; internal float DeathDay; internal Vector2s Zone; internal bool Removed; }
    }
}
