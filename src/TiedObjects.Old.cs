using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    // Objects tied to a carcass get destroyed when the carcass ends. Ties are
    // weak -- the carcass does not keep the object alive; the object being
    // destroyed ends the tie.
    internal static class TiedObjects
    {
        private const int MaxTied = 32;
        private const float CheckSeconds = 0.5f;

        private static readonly List<Link> Ties = new List<Link>();
        private static float nextCheck;

        internal static int Count { get { return Ties.Count; } }

        // Ties the object to the nearest still-alive carcass within the radius.
        internal static bool Tie(GameObject go, Vector3 near, float radius)
        {
            if (go == null) return false;
            return TieTo(go, CarcassRegistry.FindNearest(near, radius, IsAlive));
        }

        // Ties the object to the carcass the source belongs to, if that carcass is still alive.
        internal static bool TieToSource(GameObject go, GameObject source)
        {
            if (go == null || source == null) return false;
            Carcass carcass = source.GetComponentInParent<Carcass>();
            if (carcass == null || !carcass.IsValid || carcass.Removing || !IsAlive(carcass)) return false;
            return TieTo(go, carcass);
        }

        private static bool TieTo(GameObject go, Carcass carcass)
        {
            if (carcass == null) return false;
            // An object already tied is re-tied instead of being added twice.
            for (int i = 0; i < Ties.Count; i++)
            {
                if (Ties[i].Go != go) continue;
                // A re-tie keeps the entry in its original position, so it keeps its age in the
                // full-list eviction order.
                Ties[i] = new Link { Go = go, Carcass = carcass };
                return true;
            }
            // When the list is full, the oldest tied object is destroyed rather than just
            // forgotten, so at most MaxTied objects exist.
            while (Ties.Count >= MaxTied)
            {
                // Full: retire the oldest.
                if (Ties[0].Go != null) Object.Destroy(Ties[0].Go);
                Ties.RemoveAt(0);
            }
            Ties.Add(new Link { Go = go, Carcass = carcass });
            return true;
        }

        // Only carcasses below stage 2 can take a tie.
        private static bool IsAlive(Carcass carcass)
        {
            // Stage 2 and above count as no longer alive. Tick destroys a tied object once its
            // carcass reaches this stage.
            return carcass.Stage < Stages.Bones;
        }

        internal static void Tick()
        {
            if (Ties.Count == 0) return;
            float now = Time.time;
            if (now < nextCheck) return;
            nextCheck = now + CheckSeconds;

            // The loop walks backward so RemoveAt does not skip the next entry.
            for (int i = Ties.Count - 1; i >= 0; i--)
            {
                Link link = Ties[i];
                // An object destroyed elsewhere ends its tie without affecting the carcass.
                if (link.Go == null) { Ties.RemoveAt(i); continue; }
                // A carcass that is gone, being removed, or at stage 2 or above takes its tied
                // object with it.
                if (link.Carcass == null || link.Carcass.Removing || link.Carcass.Stage >= Stages.Bones)
                {
                    Object.Destroy(link.Go);
                    Ties.RemoveAt(i);
                }
            }
        }

        internal static void ClearAll()
        {
            for (int i = 0; i < Ties.Count; i++)
            {
                if (Ties[i].Go != null) Object.Destroy(Ties[i].Go);
            }
            Ties.Clear();
        }

        private struct Link
        {
            internal GameObject Go;
            internal Carcass Carcass;
        }
    }
}
