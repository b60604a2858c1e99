/*
 * Walks the list from Reflect.AllWards and answers true at the first ward whose ZDO is enabled and
 * whose radius, measured flat on X and Z, contains the point.
 */
using UnityEngine;

namespace TheDeadRemain
{
    // Whether a point lies inside any enabled privateArea ward bubble.
    internal static class WardCheck
    {
        internal static bool InsideEnabledWard(Vector3 point)
        {
            System.Collections.Generic.List<PrivateArea> wards = Reflect.AllWards();
            if (wards == null) return false; // no ward list available
            for (int i = 0; i < wards.Count; i++)
            {
                PrivateArea area = wards[i];
                if (area == null) continue;
                if (!IsEnabled(area)) continue;
                // Height is ignored, and a point exactly on the radius is outside.
                if (Utils.DistanceXZ(area.transform.position, point) < area.m_radius) return true;
            }
            return false;
        }

        private static bool IsEnabled(PrivateArea area)
        {
            // A ward without a valid network view counts as disabled.
            ZNetView nview = area.GetComponent<ZNetView>();
            return nview != null && nview.IsValid()
                && nview.GetZDO().GetBool(ZDOVars.s_enabled, false);
        }
    }
}
