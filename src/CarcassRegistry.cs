/*
 * Keeps the corpses loaded in this process in a list and a ZDOID map, ticks them, and answers
 * queries about corpses that exist only as world ZDOs by scanning the ZDO sector lists. A ZDO
 * counts as a corpse when its prefab carries a Ragdoll, it has a positive Marker, and
 * CarcassFactory does not report it as going. Prefab answers are cached in two hash-keyed
 * collections built lazily from ZNetScene. Clear resets every collection, including the prefab
 * caches, so they rebuild against the next scene.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    /// <summary>The loaded corpses, and the world scan that finds the ones that are not.</summary>
    internal static class CarcassRegistry
    {
        /// <summary>
        /// Add rejects duplicates with a linear Contains, so each carcass appears at most once.
        /// </summary>
        private static readonly List<Carcass> LoadedList = new List<Carcass>();
        /// <summary>
        /// A later carcass with the same Id overwrites the entry; Remove checks identity before
        /// deleting.
        /// </summary>
        private static readonly Dictionary<ZDOID, Carcass> ById = new Dictionary<ZDOID, Carcass>();
        /// <summary>
        /// Holds ragdoll instance ids, not carcass Ids.
        /// </summary>
        private static readonly HashSet<int> Frozen = new HashSet<int>();

        private static readonly HashSet<int> RagdollPrefabs = new HashSet<int>();
        /// <summary>
        /// Caches either answer by hash, so a hash missing from RagdollPrefabs needs no second
        /// prefab lookup.
        /// </summary>
        private static readonly Dictionary<int, bool> OtherPrefabs = new Dictionary<int, bool>();
        private static bool prefabsBuilt;

        internal static IReadOnlyList<Carcass> Loaded { get { return LoadedList; } }

        internal static int Count { get { return LoadedList.Count; } }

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

        internal static void Remove(Carcass carcass, int ragdollInstanceId)
        {
            LoadedList.Remove(carcass);
            Carcass held;
            // Deletes the map entry only if it still points at this carcass, so removing an old
            // carcass keeps a newer one registered under the same Id.
            if (ById.TryGetValue(carcass.Id, out held) && (object)held == (object)carcass)
            {
                ById.Remove(carcass.Id);
            }
            Frozen.Remove(ragdollInstanceId);
        }

        internal static bool TryGet(ZDOID id, out Carcass carcass)
        {
            // A destroyed or invalid carcass returns false with a null result.
            if (ById.TryGetValue(id, out carcass) && carcass != null && carcass.IsValid)
            {
                return true;
            }
            carcass = null;
            return false;
        }

        /// <summary>The nearest loaded corpse to a point, or null. Linear, so keep it off per-frame paths.</summary>
        internal static Carcass FindNearest(Vector3 point, float maxDistance, System.Func<Carcass, bool> filter)
        {
            Carcass best = null;
            // Starts at the squared limit so nothing farther can win. With maxDistance 4 the bar
            // is 16; a carcass 3 m away scores 9 and becomes best. The filter runs only for
            // candidates no farther than the current best, and an equal distance replaces it.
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

        internal static void Tick()
        {
            if (LoadedList.Count == 0)
            {
                return;
            }
            float now = Time.time;
            // Walking backwards keeps RemoveAt from skipping entries; the bounds check covers
            // ticks that shrink the list by more than one.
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
                // A carcass whose tick throws is logged once rather than every frame.
                try
                {
                    carcass.Tick(now);
                }
                catch (System.Exception exception)
                {
                    Plugin.LogOnce("carcass-tick", "The Dead Remain: a carcass tick threw (" + exception.GetType().Name
                        + ": " + exception.Message + ").\n" + exception.StackTrace);
                }
            }
        }

        /// <summary>
        /// Ors the layers of every loose carcass; 0 when none is loose.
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
            // The count test skips hashing while nothing is frozen.
            return Frozen.Count > 0 && Frozen.Contains(ragdoll.GetInstanceID());
        }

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
            // Without a scene the flag stays unset, so the build is retried on a later call.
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
        /// A marked corpse that is not being removed.
        /// The prefab test runs first so an unrelated world ZDO is not read further.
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
            // Without a scene the answer is false and is not cached.
            if (ZNetScene.instance == null)
            {
                return false;
            }
            // Cached either way: a ZDO is scanned across every sector it overlaps.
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
            // Falls back to the ZDO's position when no centre was stored.
            return zdo.GetVec3(ZdoKeys.Center, zdo.GetPosition());
        }

        /// <summary>
        /// The corpse's progress: the owner's live value, otherwise predicted from its ZDO.
        /// </summary>
        internal static float PredictedProgress(ZDO zdo, double nowDay)
        {
            Carcass carcass;
            // The owner's live carcass is preferred; everyone else predicts from the synced
            // values.
            if (TryGet(zdo.m_uid, out carcass) && carcass.IsOwner)
            {
                return carcass.Progress;
            }
            return ProgressFromZdo(zdo, nowDay);
        }

        /// <summary>
        /// The same arithmetic as <see cref="Carcass.Progress"/>, read straight off a ZDO.
        /// </summary>
        internal static float ProgressFromZdo(ZDO zdo, double nowDay)
        {
            // Stage 1 with feed 0.4, multiplier 1 and a LastUpdate two days back gives 1.4 plus
            // twice BaseRatePerDay. A missing LastUpdate defaults to now, and a LastUpdate in the
            // future adds nothing.
            float stage = Mathf.Clamp(zdo.GetInt(ZdoKeys.Stage, 0), 0, 2);
            float feed = Mathf.Clamp01(zdo.GetFloat(ZdoKeys.FeedProgress, 0f));
            float lastUpdate = zdo.GetFloat(ZdoKeys.LastUpdate, (float)nowDay);
            double days = GameTime.BaseRatePerDay * zdo.GetFloat(ZdoKeys.BiomeMultiplier, 1f)
                * System.Math.Max(0d, nowDay - lastUpdate);
            return stage + feed + (float)days;
        }

        internal static void CarcassZdosInSector(ZoneSystem.SectorIndex sector, List<ZDO> into, ZDO exclude)
        {
            // Appends without clearing into; an out-of-range sector adds nothing, and exclude lets
            // the caller leave out one ZDO.
            List<ZDO>[] bySector = Reflect.ObjectsBySector();
            if (bySector == null || sector.Sector >= bySector.Length)
            {
                return;
            }
            List<ZDO> objects = bySector[sector.Sector];
            if (objects == null)
            {
                return;
            }
            for (int i = 0; i < objects.Count; i++)
            {
                ZDO zdo = objects[i];
                if (zdo == exclude || !IsCarcassZdo(zdo))
                {
                    continue;
                }
                into.Add(zdo);
            }
        }

        internal static void CarcassZdosInRange(Vector3 point, float radius, List<ZDO> into)
        {
            List<ZDO>[] bySector = Reflect.ObjectsBySector();
            if (bySector == null)
            {
                return;
            }
            // A negative radius is treated as 0. The zones under the circle's bounding square are
            // scanned, sector 0 is skipped, and each candidate is then checked by exact XZ
            // distance from its centre.
            radius = Mathf.Max(0f, radius);
            Vector2s min = ZoneSystem.GetZone(point - new Vector3(radius, 0f, radius));
            Vector2s max = ZoneSystem.GetZone(point + new Vector3(radius, 0f, radius));
            for (int zy = min.y; zy <= max.y; zy++)
            {
                for (int zx = min.x; zx <= max.x; zx++)
                {
                    ZoneSystem.SectorIndex sector = ZoneSystem.SectorToIndex(zx, zy);
                    if (sector.Sector == 0 || sector.Sector >= bySector.Length)
                    {
                        continue;
                    }
                    List<ZDO> objects = bySector[sector.Sector];
                    if (objects == null)
                    {
                        continue;
                    }
                    for (int i = 0; i < objects.Count; i++)
                    {
                        ZDO zdo = objects[i];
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
