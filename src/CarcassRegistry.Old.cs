/*
 * Keeps client-side indexes of loaded carcass components and answers carcass questions straight
 * from ZDO data. Add and Remove keep a list and an id map in step, Tick drives every loaded
 * carcass each frame, and a set of frozen ragdoll instance ids is kept alongside. The ZDO-side
 * helpers (IsCarcassZdo, the sector and range scans, ProgressFromZdo) read only ZDO fields, so
 * they also see carcasses that have no loaded object here. Which prefab hashes carry a Ragdoll
 * component is scanned lazily once ZNetScene exists and cached; Clear drops that cache with the
 * rest, so it is rebuilt on next use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    // Everything pointing at live carcasses. Nothing here is authoritative: the ZDO is.
    internal static class CarcassRegistry
    {
        /// <summary>
        /// Iteration order of this list is the tick order; Add rejects a carcass already present by
        /// reference, so each one appears once.
        /// </summary>
        private static readonly List<Carcass> LoadedList = new List<Carcass>();
        /// <summary>
        /// A later Add with the same id overwrites the entry, which is why Remove checks the
        /// reference before deleting.
        /// </summary>
        private static readonly Dictionary<ZDOID, Carcass> ById = new Dictionary<ZDOID, Carcass>();
        /// <summary>
        /// Unity instance ids of ragdolls, filled by MarkFrozen and emptied by Unfreeze, Remove or
        /// Clear.
        /// </summary>
        private static readonly HashSet<int> Frozen = new HashSet<int>();

        /// <summary>
        /// Stable name hashes of prefabs that have a Ragdoll component, compared against
        /// ZDO.GetPrefab values.
        /// </summary>
        private static readonly HashSet<int> RagdollPrefabs = new HashSet<int>();
        /// <summary>
        /// Results for hashes missed by the initial scan, positive and negative, so each is looked
        /// up in ZNetScene only once.
        /// </summary>
        private static readonly Dictionary<int, bool> OtherPrefabs = new Dictionary<int, bool>();
        private static bool prefabsBuilt;

        internal static IReadOnlyList<Carcass> Loaded
        {
            get { return LoadedList; }
        }

        internal static int Count
        {
            get { return LoadedList.Count; }
        }

        /// <summary>
        /// Runs the prefab scan first, so this is zero while ZNetScene.instance is null.
        /// </summary>
        internal static int RagdollPrefabCount
        {
            get
            {
                EnsurePrefabSet();
                return RagdollPrefabs.Count;
            }
        }

        internal static void Add(Carcass carcass)
        {
            if (carcass == null || LoadedList.Contains(carcass))
            {
                return;
            }
            LoadedList.Add(carcass);
            ById[carcass.Id] = carcass;
        }

        /// <summary>
        /// The map entry is removed only if it still points at this carcass, so a newer carcass
        /// registered under the same id survives the older one's removal; the frozen id is dropped
        /// regardless.
        /// </summary>
        internal static void Remove(Carcass carcass, int ragdollInstanceId)
        {
            LoadedList.Remove(carcass);
            Carcass mapped;
            if (ById.TryGetValue(carcass.Id, out mapped) && ReferenceEquals(mapped, carcass))
            {
                ById.Remove(carcass.Id);
            }
            Frozen.Remove(ragdollInstanceId);
        }

        /// <summary>
        /// A map entry whose carcass is null or no longer IsValid yields false with a null out
        /// value.
        /// </summary>
        internal static bool TryGet(ZDOID id, out Carcass carcass)
        {
            if (ById.TryGetValue(id, out carcass) && carcass != null && carcass.IsValid)
            {
                return true;
            }
            carcass = null;
            return false;
        }

        /// <summary>
        /// Compares squared distances; the bound starts at maxDistance squared and shrinks to each
        /// accepted candidate, e.g. maxDistance 5 gives 25, and a carcass at distance 3 lowers it
        /// to 9. The filter runs only on candidates that already pass the distance test, and at
        /// equal distance the later carcass wins.
        /// </summary>
        internal static Carcass FindNearest(Vector3 point, float maxDistance, Func<Carcass, bool> filter)
        {
            Carcass best = null;
            float bestSqr = maxDistance * maxDistance;
            for (int i = 0; i < LoadedList.Count; i++)
            {
                Carcass carcass = LoadedList[i];
                if (carcass == null || !carcass.IsValid || carcass.Removing)
                {
                    continue;
                }
                float sqr = (carcass.Center - point).sqrMagnitude;
                if (sqr > bestSqr)
                {
                    continue;
                }
                if (filter != null && !filter(carcass))
                {
                    continue;
                }
                bestSqr = sqr;
                best = carcass;
            }
            return best;
        }

        /// <summary>
        /// Each carcass gets the same timestamp for the pass, and an exception from one is logged
        /// once under a shared key without stopping the others.
        /// </summary>
        internal static void Tick()
        {
            if (LoadedList.Count == 0)
            {
                return;
            }
            float now = Time.time;
            // Walking backwards keeps RemoveAt and removals made inside a carcass Tick from
            // skipping entries; the bound check covers a tick that removed more than one.
            for (int i = LoadedList.Count - 1; i >= 0; i--)
            {
                if (i >= LoadedList.Count)
                {
                    continue;
                }
                Carcass carcass = LoadedList[i];
                if (carcass == null)
                {
                    LoadedList.RemoveAt(i);
                    continue;
                }
                try
                {
                    carcass.Tick(now);
                }
                catch (Exception e)
                {
                    Plugin.LogOnce("carcass-tick", "The Dead Remain: a carcass tick threw (" + e.GetType().Name + ": " + e.Message + ").\n" + e.StackTrace);
                }
            }
        }

        /// <summary>
        /// ORs the layer masks of every loose carcass; zero when none is loose.
        /// </summary>
        internal static int LooseHoverMask()
        {
            int mask = 0;
            for (int i = 0; i < LoadedList.Count; i++)
            {
                Carcass carcass = LoadedList[i];
                if (carcass != null && carcass.IsLoose)
                {
                    mask |= carcass.LooseLayers;
                }
            }
            return mask;
        }

        internal static void MarkFrozen(int ragdollInstanceId)
        {
            Frozen.Add(ragdollInstanceId);
        }

        internal static void Unfreeze(int ragdollInstanceId)
        {
            Frozen.Remove(ragdollInstanceId);
        }

        internal static bool IsFrozen(Ragdoll ragdoll)
        {
            // The count check skips the instance-id call and hash lookup when nothing is frozen.
            return Frozen.Count > 0 && Frozen.Contains(ragdoll.GetInstanceID());
        }

        /// <summary>
        /// Also forgets the prefab scan, so the next IsRagdollPrefab or RagdollPrefabCount rescans
        /// ZNetScene.
        /// </summary>
        internal static void Clear()
        {
            LoadedList.Clear();
            ById.Clear();
            Frozen.Clear();
            RagdollPrefabs.Clear();
            OtherPrefabs.Clear();
            prefabsBuilt = false;
        }

        private static void EnsurePrefabSet()
        {
            // Returning without setting the flag while ZNetScene is missing lets a later call
            // retry the scan.
            if (prefabsBuilt || ZNetScene.instance == null)
            {
                return;
            }
            prefabsBuilt = true;
            List<GameObject> prefabs = ZNetScene.instance.m_prefabs;
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject prefab = prefabs[i];
                if (prefab != null && prefab.GetComponent<Ragdoll>() != null)
                {
                    RagdollPrefabs.Add(prefab.name.GetStableHashCode());
                }
            }
        }

        /// <summary>
        /// A ZDO counts as a carcass only if it is valid, its prefab carries a Ragdoll, its Marker
        /// int is above zero and CarcassFactory.IsGoing is false for its uid.
        /// </summary>
        internal static bool IsCarcassZdo(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid())
            {
                return false;
            }
            if (!IsRagdollPrefab(zdo.GetPrefab()))
            {
                return false;
            }
            return zdo.GetInt(ZdoKeys.Marker, 0) > 0 && !CarcassFactory.IsGoing(zdo.m_uid);
        }

        /// <summary>
        /// Checks the scanned set, then the cached verdict, then asks ZNetScene; the answer is
        /// cached and positives join RagdollPrefabs. With no ZNetScene the answer is false and is
        /// not cached, so it is asked again later.
        /// </summary>
        private static bool IsRagdollPrefab(int hash)
        {
            EnsurePrefabSet();
            if (RagdollPrefabs.Contains(hash))
            {
                return true;
            }
            bool known;
            if (OtherPrefabs.TryGetValue(hash, out known))
            {
                return known;
            }
            if (ZNetScene.instance == null)
            {
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            known = prefab != null && prefab.GetComponent<Ragdoll>() != null;
            OtherPrefabs[hash] = known;
            if (known)
            {
                RagdollPrefabs.Add(hash);
            }
            return known;
        }

        internal static Vector3 CenterOf(ZDO zdo)
        {
            // Falls back to the ZDO's position when no Center has been stored.
            return zdo.GetVec3(ZdoKeys.Center, zdo.GetPosition());
        }

        // Where a carcass's progress will be by `nowDay`: the owner's live value, else predicted from the ZDO.
        internal static float PredictedProgress(ZDO zdo, double nowDay)
        {
            Carcass carcass;
            if (TryGet(zdo.m_uid, out carcass) && carcass.IsOwner)
            {
                return carcass.Progress;
            }
            return ProgressFromZdo(zdo, nowDay);
        }

        /// <summary>
        /// Sums the stage clamped to 0..2, feed progress clamped to 0..1, and accrual since
        /// LastUpdate. A missing LastUpdate defaults to nowDay and a negative gap is clamped to
        /// zero, both giving no accrual. Example: stage 1, feed 0.25, multiplier 2, half a day
        /// elapsed gives 1.25 plus BaseRatePerDay.
        /// </summary>
        internal static float ProgressFromZdo(ZDO zdo, double nowDay)
        {
            int stage = Mathf.Clamp(zdo.GetInt(ZdoKeys.Stage, 0), 0, 2);
            float feed = Mathf.Clamp01(zdo.GetFloat(ZdoKeys.FeedProgress, 0f));
            float lastUpdate = zdo.GetFloat(ZdoKeys.LastUpdate, (float) nowDay);
            double accrued = GameTime.BaseRatePerDay * zdo.GetFloat(ZdoKeys.BiomeMultiplier, 1f) * Math.Max(0.0, nowDay - lastUpdate);
            return stage + feed + (float) accrued;
        }

        /// <summary>
        /// Appends to into without clearing it; exclude is skipped by reference and an out-of-range
        /// sector index returns nothing.
        /// </summary>
        internal static void CarcassZdosInSector(ZoneSystem.SectorIndex sector, List<ZDO> into, ZDO exclude)
        {
            List<ZDO>[] objectsBySector = Reflect.ObjectsBySector();
            if (objectsBySector == null || sector.Sector >= (uint) objectsBySector.Length)
            {
                return;
            }
            List<ZDO> list = objectsBySector[sector.Sector];
            if (list == null)
            {
                return;
            }
            for (int i = 0; i < list.Count; i++)
            {
                ZDO zdo = list[i];
                if (zdo == exclude)
                {
                    continue;
                }
                if (!IsCarcassZdo(zdo))
                {
                    continue;
                }
                into.Add(zdo);
            }
        }

        /// <summary>
        /// Scans every zone in the square of side 2·radius around point, then keeps carcasses whose
        /// CenterOf lies within radius on the XZ plane. A negative radius acts as zero, and results
        /// are appended without clearing into.
        /// </summary>
        internal static void CarcassZdosInRange(Vector3 point, float radius, List<ZDO> into)
        {
            List<ZDO>[] objectsBySector = Reflect.ObjectsBySector();
            if (objectsBySector == null)
            {
                return;
            }
            radius = Mathf.Max(0f, radius);
            Vector2s min = ZoneSystem.GetZone(point - new Vector3(radius, 0f, radius));
            Vector2s max = ZoneSystem.GetZone(point + new Vector3(radius, 0f, radius));
            for (int y = min.y; y <= max.y; y++)
            {
                for (int x = min.x; x <= max.x; x++)
                {
                    ZoneSystem.SectorIndex index = ZoneSystem.SectorToIndex(x, y);
                    // Index zero is skipped along with indices past the array.
                    if (index.Sector == 0 || index.Sector >= (uint) objectsBySector.Length)
                    {
                        continue;
                    }
                    List<ZDO> list = objectsBySector[index.Sector];
                    if (list == null)
                    {
                        continue;
                    }
                    for (int i = 0; i < list.Count; i++)
                    {
                        ZDO zdo = list[i];
                        if (!IsCarcassZdo(zdo))
                        {
                            continue;
                        }
                        if (Utils.DistanceXZ(CenterOf(zdo), point) > radius)
                        {
                            continue;
                        }
                        into.Add(zdo);
                    }
                }
            }
        }
    }
}
