/*
 * Declares a three-way Verdict (Vanilla, Busy, Released) and a public two-option LootMode, Harvest
 * or Vanilla.
 */
using UnityEngine;

namespace TheDeadRemain
{
        internal enum Verdict
        {
                Vanilla,
                Busy,
                Released
        }

        public enum LootMode
        {
                Harvest,
                Vanilla
        }
}
