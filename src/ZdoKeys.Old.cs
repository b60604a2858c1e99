/*
 * Holds the ZDO key ids, each computed once from a short string name, so every reader and writer
 * of a carcass ZDO uses the same id. Changing a name string changes its hash, so values already
 * saved under the old key are no longer found.
 */
using System.Collections.Generic;

namespace TheDeadRemain {

    // Every ZDO key the carcass uses, in one place. They live on the ragdoll's own ZDO.
    internal static class ZdoKeys {

        /// <summary>
        /// These two are plain version numbers, not keys.
        /// </summary>
        internal const int SchemaVersion = 1;
        internal const int PoseVersion = 1;

        /// <summary>
        /// CarcassHooks treats a Marker value above zero as the sign that a ragdoll is a carcass.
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
        /// <summary>
        /// GetHashZDOID returns a pair of keys because a ZDOID is stored as two values;
        /// FightOpponent uses the same form.
        /// </summary>
        internal static readonly KeyValuePair<int, int> Feed = ZDO.GetHashZDOID("tdr_feed");

        internal static readonly int FeedState = "tdr_fs".GetStableHashCode();
        internal static readonly KeyValuePair<int, int> FightOpponent = ZDO.GetHashZDOID("tdr_fo");
        internal static readonly int FightEnd = "tdr_fe".GetStableHashCode();
    }
}
