/*
 * Holds the integer keys under which carcass, pose, drag, feeding, fight and bird data are stored
 * on networked ZDOs. Each key is a stable hash of a short string, so every peer computes the same
 * integer for it. Renaming a string leaves any values already saved under the old hash unread. The
 * KeyValuePair fields come from ZDO.GetHashZDOID and are used to store a reference to another
 * object.
 */
using System.Collections.Generic;

namespace TheDeadRemain
{
    internal static class ZdoKeys
    {
        internal const int SchemaVersion = 1;
        internal const int PoseVersion = 1;

        /// <summary>
        /// Each hash is computed once, when the class is initialized, rather than on every lookup.
        /// </summary>
        internal static readonly int Marker = "tdr_c".GetStableHashCode();
        internal static readonly int Species = "tdr_sp".GetStableHashCode();
        internal static readonly int DeathDay = "tdr_dd".GetStableHashCode();
        internal static readonly int Stage = "tdr_st".GetStableHashCode();
        internal static readonly int FeedProgress = "tdr_fp".GetStableHashCode();
        internal static readonly int FeederCount = "tdr_fc".GetStableHashCode();
        internal static readonly int LastUpdate = "tdr_lu".GetStableHashCode();
        internal static readonly int BiomeMultiplier = "tdr_bm".GetStableHashCode();
        internal static readonly int Size = "tdr_sz".GetStableHashCode();

        internal static readonly int Pose = "tdr_pose".GetStableHashCode();
        internal static readonly int Center = "tdr_ctr".GetStableHashCode();

        internal static readonly int Looted = "tdr_lt".GetStableHashCode();
        internal static readonly int LastContest = "tdr_lc".GetStableHashCode();

        internal static readonly int Scale = "tdr_scl".GetStableHashCode();

        internal static readonly int Drag = "tdr_drag".GetStableHashCode();

        internal static readonly int LivePose = "tdr_dpose".GetStableHashCode();
        internal static readonly int PoseRev = "tdr_prv".GetStableHashCode();
        /// <summary>
        /// A pair of keys rather than one, because a ZDOID reference is stored as two values.
        /// </summary>
        internal static readonly KeyValuePair<int, int> DragCarcass = ZDO.GetHashZDOID("tdr_drag_c");

        internal static readonly int BirdKills = "tdr_bk".GetStableHashCode();
        internal static readonly int BirdKillAt = "tdr_bkp".GetStableHashCode();
        internal static readonly int BirdFlockSize = "tdr_bn".GetStableHashCode();

        internal static readonly int DismembermentCutNormal = "dm_cutn".GetStableHashCode();
        internal static readonly int DismembermentBone = "dm_bone".GetStableHashCode();

        internal static readonly int DragBody = "tdr_drag_b".GetStableHashCode();
        internal static readonly int DragGrip = "tdr_drag_g".GetStableHashCode();

        internal static readonly KeyValuePair<int, int> Feed = ZDO.GetHashZDOID("tdr_feed");
        internal static readonly int FeedState = "tdr_fs".GetStableHashCode();

        internal static readonly KeyValuePair<int, int> FightOpponent = ZDO.GetHashZDOID("tdr_fo");
        internal static readonly int FightEnd = "tdr_fe".GetStableHashCode();
    }
}
