/*
 * Decides whether a carcass has a free feeding slot and records or clears a character's claim.
 * Claim and Release write only through a character view this client owns, and Claim checks the
 * slot first. Bump shifts an existing cached count at once so later checks inside the cache window
 * see the claim or release. Prune drops counts older than ten seconds and Reset empties
 * everything.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    // A feeder's claim lives on its own ZDO (Feed = carcass id), so every client reads it
    // without an RPC. Counting scans characters near the carcass and is cached for a second.
    internal static class FeedingSlots
    {
        /// <summary>
        /// A feeder count with the Time.time it was taken.
        /// </summary>
        private struct Cached
        {
            internal int Count;
            internal float Time;
        }

        private const float CacheSeconds = 1f;

        /// <summary>
        /// Keyed by carcass id; entries stay until Prune or Reset.
        /// </summary>
        private static readonly Dictionary<ZDOID, Cached> Cache = new Dictionary<ZDOID, Cached>();
        private static readonly List<Character> Buffer = new List<Character>();
        private static readonly List<ZDOID> Stale = new List<ZDOID>();

        /// <summary>
        /// An invalid carcass gives 0 and leaves the cache alone. A count is reused while strictly
        /// under a second old: taken at 10.0, it is reused at 10.9 and rescanned at 11.0.
        /// </summary>
        internal static int CountFeeders(Carcass carcass)
        {
            if (carcass == null || !carcass.IsValid)
            {
                return 0;
            }
            float now = Time.time;
            Cached cached;
            if (Cache.TryGetValue(carcass.Id, out cached) && now - cached.Time < CacheSeconds)
            {
                return cached.Count;
            }
            int count = Count(carcass);
            Cache[carcass.Id] = new Cached { Count = count, Time = now };
            return count;
        }

        private static int Count(Carcass carcass)
        {
            Buffer.Clear();
            // Search radius is Size + 3, so a Size 2 carcass scans 5 units.
            Character.GetCharactersInRange(carcass.Center, carcass.Size + 3f, Buffer);
            int count = 0;
            for (int i = 0; i < Buffer.Count; i++)
            {
                Character character = Buffer[i];
                if (character == null || character.IsDead() || !IsFeedingAt(character, carcass.Id))
                {
                    continue;
                }
                count++;
            }
            Buffer.Clear();
            return count;
        }

        /// <summary>
        /// Needs both FeedState Feeding and Feed equal to this id; a missing state reads as None.
        /// </summary>
        internal static bool IsFeedingAt(Character character, ZDOID carcassId)
        {
            ZNetView view = Reflect.NView(character);
            if (view == null || !view.IsValid())
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            return zdo.GetInt(ZdoKeys.FeedState, FeedStates.None) == FeedStates.Feeding &&
                   zdo.GetZDOID(ZdoKeys.Feed) == carcassId;
        }

        internal static bool IsSlotFree(Carcass carcass)
        {
            // Compares the possibly cached count with MaxFeeders; a limit of 3 with 3 counted
            // means no slot.
            return carcass != null && carcass.IsFeedable && CountFeeders(carcass) < TdrConfig.MaxFeeders.Value;
        }

        internal static bool Claim(Carcass carcass, Character character)
        {
            if (carcass == null || character == null || !carcass.IsFeedable)
            {
                return false;
            }
            ZNetView view = Reflect.NView(character);
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return false;
            }
            // An existing feeder here returns true before the slot check, so it is not refused
            // when full and not counted twice.
            if (IsFeedingAt(character, carcass.Id))
            {
                return true;
            }
            if (!IsSlotFree(carcass))
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            zdo.Set(ZdoKeys.Feed, carcass.Id);
            zdo.Set(ZdoKeys.FeedState, FeedStates.Feeding);
            // Only adjusts a cache entry that exists; without one the next CountFeeders scans.
            Bump(carcass.Id, 1);
            if (Plugin.LogEvents)
            {
                Plugin.Event("feed " + Species.PrefabName(character) + " at " + carcass.Species + " " + carcass.Id);
            }
            return true;
        }

        // Frees the character's slot so another feeder can take it.
        internal static void Release(Carcass carcass, Character character)
        {
            if (carcass == null)
            {
                return;
            }
            Release(carcass.Id, character);
        }

        /// <summary>
        /// Clears only when Feed points at this carcass, so a stale release cannot wipe a newer
        /// claim. Both fields are cleared even if the state was not Feeding, but the count drops
        /// only when it was.
        /// </summary>
        internal static void Release(ZDOID carcassId, Character character)
        {
            if (character == null)
            {
                return;
            }
            ZNetView view = Reflect.NView(character);
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            if (zdo.GetZDOID(ZdoKeys.Feed) != carcassId)
            {
                return;
            }
            bool feeding = zdo.GetInt(ZdoKeys.FeedState, FeedStates.None) == FeedStates.Feeding;
            zdo.Set(ZdoKeys.Feed, ZDOID.None);
            zdo.Set(ZdoKeys.FeedState, FeedStates.None);
            if (feeding)
            {
                Bump(carcassId, -1);
                if (Plugin.LogEvents)
                {
                    Plugin.Event("unfeed " + Species.PrefabName(character) + " from " + carcassId);
                }
            }
        }

        /// <summary>
        /// Clamps at zero and does nothing for a carcass with no cached entry.
        /// </summary>
        private static void Bump(ZDOID carcassId, int delta)
        {
            Cached cached;
            if (!Cache.TryGetValue(carcassId, out cached))
            {
                return;
            }
            cached.Count = Mathf.Max(0, cached.Count + delta);
            Cache[carcassId] = cached;
        }

        /// <summary>
        /// Removes entries older than ten times CacheSeconds; keys are gathered first because the
        /// dictionary cannot change during the foreach.
        /// </summary>
        internal static void Prune()
        {
            if (Cache.Count == 0)
            {
                return;
            }
            float now = Time.time;
            Stale.Clear();
            foreach (KeyValuePair<ZDOID, Cached> pair in Cache)
            {
                if (now - pair.Value.Time > CacheSeconds * 10f)
                {
                    Stale.Add(pair.Key);
                }
            }
            for (int i = 0; i < Stale.Count; i++)
            {
                Cache.Remove(Stale[i]);
            }
            Stale.Clear();
        }

        internal static void Reset()
        {
            Cache.Clear();
            Buffer.Clear();
        }
    }
}
