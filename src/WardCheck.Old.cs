using UnityEngine;

namespace TheDeadRemain
{
    // Answers one question -- "does any enabled ward contain this point?" --
    // by scanning every known ward and reading its enabled flag from the ZDO.
    // The answer is deliberately not cached.
    internal static class WardCheck
    {
        internal static bool InsideEnabledWard(Vector3 point)
        {
            // With no ward list available, every point counts as outside a ward.
            var all = Reflect.AllWards();
            if (all == null) return false;
            for (int i = 0; i < all.Count; i++)
            {
                PrivateArea area = all[i];
                if (area == null || !IsEnabled(area)) continue;
                // The distance is horizontal only, so height makes no difference to whether a
                // point is inside. The boundary is exclusive.
                if (Utils.DistanceXZ(area.transform.position, point) < area.m_radius) return true;
            }
            return false;
        }

        private static bool IsEnabled(PrivateArea area)
        {
            ZNetView nview = area.GetComponent<ZNetView>();
            return nview != null && nview.IsValid()
                && nview.GetZDO().GetBool(ZDOVars.s_enabled, false);
        }
    }
}
