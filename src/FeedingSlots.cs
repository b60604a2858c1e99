using System.Collections.Generic;

using UnityEngine;

namespace TheDeadRemain
{
    // Carcass feeding: the max-feeders cap and the per-carcass count.
    //
    // "Feeding" here means FeedState 2 on the feeder's own ZDO together with the carcass's id in Feed.
    // The count is taken over the live characters in range of the carcass and cached for a short while;
    // claiming and releasing keep the cached number in step between recounts.
    internal static class FeedingSlots
    {
        // How long a computed count is trusted.
        private const float CacheSeconds = 1f;

        private struct Cached { internal int Count; internal float Time; }
        private static readonly Dictionary<ZDOID, Cached> Cache =
            new Dictionary<ZDOID, Cached>();

        /// <summary>
        /// Shared scratch list: Count clears it before and after use, so it never holds characters
        /// between calls.
        /// </summary>
        private static readonly List<Character> Buffer = new List<Character>();
        private static readonly List<ZDOID> Stale = new List<ZDOID>();

        internal static int CountFeeders(Carcass carcass)
        {
            if (carcass == null || !carcass.IsValid) return 0;
            float now = Time.time;
            Cached cached;
            // A count is reused for just under a second. Counted at t = 10.0, it is served until t
            // reaches 11.0, and the first call after that recounts.
            if (Cache.TryGetValue(carcass.Id, out cached) && now - cached.Time < CacheSeconds)
                return cached.Count;

            int count = Count(carcass);
            Cache[carcass.Id] = new Cached { Count = count, Time = now };
            return count;
        }

        private static int Count(Carcass carcass)
        {
            Buffer.Clear();
            // The radius is the carcass size plus 3, so a feeder standing up to 3 units past the
            // body's size is still found.
            Character.GetCharactersInRange(carcass.Center, carcass.Size + 3f,
                Buffer);
            int n = 0;
            for (int i = 0; i < Buffer.Count; i++)
            {
                Character c = Buffer[i];
                // Dead characters are skipped even if their ZDO still says they are feeding.
                if (c == null || c.IsDead()) continue;
                if (IsFeedingAt(c, carcass.Id)) n++;
            }
            Buffer.Clear();
            return n;
        }

        internal static bool IsFeedingAt(Character character, ZDOID carcassId)
        {
            ZNetView view = Reflect.NView(character);
            if (view == null || !view.IsValid()) return false;
            ZDO zdo = view.GetZDO();
            // Both fields must agree. A creature whose Feed holds this id but whose state is not 2
            // is not counted.
            return zdo.GetInt(ZdoKeys.FeedState, FeedStates.None) == FeedStates.Feeding
                && zdo.GetZDOID(ZdoKeys.Feed) == carcassId;
        }

        // Whether there is room for one more feeder. Read only: a body is not claimed by being wanted.
        internal static bool IsSlotFree(Carcass carcass)
        {
            return carcass != null && carcass.IsFeedable && CountFeeders(carcass) < TdrConfig.MaxFeeders.Value;
        }

        // Called when a creature decides to eat; only the owner of the creature can claim.
        internal static bool Claim(Carcass carcass, Character character)
        {
            if (carcass == null || character == null || !carcass.IsFeedable) return false;
            ZNetView view = Reflect.NView(character);
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;

            // Returning here keeps a repeated claim from bumping the cached count a second time.
            if (IsFeedingAt(character, carcass.Id)) return true; // already counted; nothing to do
            if (!IsSlotFree(carcass)) return false;              // someone may have taken the last one

            ZDO zdo = view.GetZDO();
            zdo.Set(ZdoKeys.Feed, carcass.Id);
            zdo.Set(ZdoKeys.FeedState, FeedStates.Feeding, false);
            Bump(carcass.Id, +1);
            if (Plugin.LogEvents) Plugin.Event("feed " + Species.PrefabName(character)
                + " at " + carcass.Species + " " + carcass.Id);
            return true;
        }

        // Called wherever a creature gives up on, or finishes with, a carcass.
        internal static void Release(Carcass carcass, Character character)
        {
            if (carcass == null) return;
            Release(carcass.Id, character);
        }

        // The same, keyed on the carcass's id, for when the body itself may already be gone. Only the
        // creature's own fields are looked at.
        internal static void Release(ZDOID carcassId, Character character)
        {
            if (character == null) return;
            ZNetView view = Reflect.NView(character);
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            // the creature may already be feeding on SOMETHING ELSE by now, and that must not be undone
            if (zdo.GetZDOID(ZdoKeys.Feed) != carcassId) return;
            // Read before the fields are cleared. Only a creature that was counted as feeding
            // takes one off the count.
            bool feeding = zdo.GetInt(ZdoKeys.FeedState, FeedStates.None) == FeedStates.Feeding;
            zdo.Set(ZdoKeys.Feed, ZDOID.None);
            zdo.Set(ZdoKeys.FeedState, FeedStates.None, false);
            if (feeding)
            {
                Bump(carcassId, -1);
                if (Plugin.LogEvents) Plugin.Event("unfeed " + Species.PrefabName(character)
                    + " from " + carcassId);
            }
        }

        // Keep the cache coherent between recounts: claiming and releasing are the only things that
        // change a carcass's count between two of them.
        private static void Bump(ZDOID carcassId, int delta)
        {
            Cached cached;
            // With no cached entry there is nothing to adjust; the next CountFeeders recounts.
            if (!Cache.TryGetValue(carcassId, out cached)) return;
            // Clamped at 0, because a release can follow a recount that already left this feeder
            // out.
            cached.Count = Mathf.Max(0, cached.Count + delta);
            Cache[carcassId] = cached;
        }

        internal static void Prune()
        {
            if (Cache.Count == 0) return;
            float now = Time.time;
            Stale.Clear();
            foreach (KeyValuePair<ZDOID, Cached> kv in Cache)
                if (now - kv.Value.Time > CacheSeconds * 10f) Stale.Add(kv.Key);
            for (int i = 0; i < Stale.Count; i++) Cache.Remove(Stale[i]);
            Stale.Clear();
        }

        internal static void Reset()
        {
            Cache.Clear();
            Buffer.Clear();
        }
    }
}
