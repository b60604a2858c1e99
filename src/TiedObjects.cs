using System.Collections.Generic;

using UnityEngine;

namespace TheDeadRemain
{
    // Objects tied to a carcass: each is destroyed when its carcass goes away or starts being removed.
    // The list is capped; past the cap the oldest tied object is destroyed to make room.
    internal static class TiedObjects
    {
        private const int MaxTied = 32;
        private const float CheckSeconds = 0.5f;

        private struct Link { internal GameObject Go; internal Carcass Carcass; }
        private static readonly List<Link> Ties = new List<Link>();

        internal static int Count { get { return Ties.Count; } }

        // Ties the object to the nearest carcass within the radius that is not being removed.
        internal static bool Tie(GameObject go, Vector3 near, float radius)
        {
            if (go == null) return false;
            // Only carcasses below stage 2 are candidates.
            return TieTo(go, CarcassRegistry.FindNearest(near, radius, IsAlive));
        }

        // Ties the object to the carcass the source object belongs to.
        internal static bool TieToSource(GameObject go, GameObject source)
        {
            if (go == null || source == null) return false;
            Carcass c = source.GetComponentInParent<Carcass>();
            if (c == null || !c.IsValid || c.Removing || !IsAlive(c)) return false;
            return TieTo(go, c);
        }

        private static bool TieTo(GameObject go, Carcass carcass)
        {
            if (carcass == null) return false;
            // Tying an object that is already tied moves it to the new carcass and keeps its place
            // in the age order.
            for (int i = 0; i < Ties.Count; i++)
            {
                if (Ties[i].Go != go) continue;
                Ties[i] = new Link { Go = go, Carcass = carcass };
                return true;
            }
            // the oldest tie yields its slot, and its object is destroyed
            while (Ties.Count >= MaxTied)
            {
                if (Ties[0].Go != null) Object.Destroy(Ties[0].Go);
                Ties.RemoveAt(0);
            }
            Ties.Add(new Link { Go = go, Carcass = carcass });
            return true;
        }

        internal static bool Untie(GameObject go)
        {
            if (go == null) return false;
            for (int i = 0; i < Ties.Count; i++)
            {
                // ReferenceEquals still finds an object Unity has already destroyed, which == null
                // would treat as null.
                if (ReferenceEquals(Ties[i].Go, go)) { Ties.RemoveAt(i); return true; }
            }
            return false;
        }

        private static bool IsAlive(Carcass carcass)
        {
            // Stage 2 and above is treated as going away.
            return carcass.Stage < Stages.Bones;
        }

        internal static void Tick()
        {
            if (Ties.Count == 0) return;
            float now = Time.time;
            // Ties are checked at most every 0.5 seconds.
            if (now < nextCheck) return;
            nextCheck = now + CheckSeconds;
            // Walked backwards so that RemoveAt does not skip the next entry.
            for (int i = Ties.Count - 1; i >= 0; i--)
            {
                Link link = Ties[i];
                // The object was destroyed elsewhere; only the tie is dropped.
                if (link.Go == null) { Ties.RemoveAt(i); continue; }
                // A destroyed carcass compares equal to null here, so its objects go too.
                if (link.Carcass == null || link.Carcass.Removing || link.Carcass.Stage >= Stages.Bones)
                {
                    Object.Destroy(link.Go); // the carcass is going; the tied object goes with it
                    Ties.RemoveAt(i);
                }
            }
        }

        private static float nextCheck;

        internal static void ClearAll()
        {
            for (int i = 0; i < Ties.Count; i++)
                if (Ties[i].Go != null) Object.Destroy(Ties[i].Go);
            Ties.Clear();
        }
    }
}
