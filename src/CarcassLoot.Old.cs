using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    /// <summary>
    /// The routes by which a carcass produces items. Every route clears the stored drops, so the same items are
    /// never paid out twice.
    /// </summary>
    internal static class CarcassLoot
    {
        private const float DropRadius = 0.5f;

        private static readonly List<KeyValuePair<GameObject, int>> Buffer = new List<KeyValuePair<GameObject, int>>();

        /// <summary>
        /// The drops still waiting at a carcass ZDO. Zero means everything has been taken.
        /// </summary>
        internal static int DropCount(ZDO zdo)
        {
            return zdo == null ? 0 : zdo.GetInt(ZDOVars.s_drops, 0);
        }

        /// <summary>
        /// Butcher the carcass on its owner, dropping the remaining items at the factor its stage allows.
        /// </summary>
        internal static bool Butcher(Carcass carcass)
        {
            if (carcass == null || !carcass.IsOwner)
            {
                return false;
            }

            ZDO zdo = carcass.NView.GetZDO();

            // A looted carcass, or one at stage 2 or later, cannot be butchered.
            if (zdo.GetInt(ZdoKeys.Looted, 0) != 0 || carcass.Stage >= 2)
            {
                return false;
            }

            int dropped = Drop(carcass, FactorFor(carcass.Stage));

            // Looted is set even when nothing dropped, so DropRemaining later pays nothing out.
            zdo.Set(ZdoKeys.Looted, 1, false);

            carcass.PlayRemoveEffect();

            if (Plugin.LogEvents)
            {
                Plugin.Event("butcher " + carcass.Species + " " + carcass.Id + " stage=" + Stages.Name(carcass.Stage) +
                    " items=" + dropped);
            }

            return true;
        }

        /// <summary>
        /// Drop all of the creature's stored items at full value.
        /// </summary>
        internal static void DropVanilla(Carcass carcass)
        {
            if (carcass == null || !carcass.IsOwner)
            {
                return;
            }

            int dropped = Drop(carcass, 1f);

            if (dropped > 0 && Plugin.LogEvents)
            {
                Plugin.Event("loot " + carcass.Species + " " + carcass.Id + " items=" + dropped);
            }
        }

        /// <summary>
        /// The items still waiting on a carcass that has not been looted. With loot switched off, the stage
        /// decides the factor and a stage 2 carcass drops nothing; otherwise everything drops.
        /// </summary>
        internal static void DropRemaining(Carcass carcass)
        {
            if (carcass == null || !carcass.IsOwner)
            {
                return;
            }

            if (carcass.NView.GetZDO().GetInt(ZdoKeys.Looted, 0) != 0)
            {
                return;
            }

            // With loot off, a stage 2 or later carcass drops nothing; the Min to 2 maps later
            // stages onto stage 2's factor of zero.
            if (TdrConfig.Loot.Value == TdrConfig.LootMode.Off && carcass.Stage >= 2)
            {
                return;
            }

            int stage = Math.Min(carcass.Stage, 2);
            float factor = TdrConfig.Loot.Value == TdrConfig.LootMode.Off ? FactorFor(stage) : 1f;
            Drop(carcass, factor);
        }

        /// <summary>
        /// Drop the stored items at the given factor.
        /// </summary>
        internal static void DropAll(Carcass carcass, float factor)
        {
            if (carcass == null || !carcass.IsOwner)
            {
                return;
            }

            Drop(carcass, factor);
        }

        /// <summary>
        /// Stage 0 yields everything, stage 1 a fraction, later stages nothing.
        /// </summary>
        private static float FactorFor(int stage)
        {
            if (stage == 0)
            {
                return 1f;
            }

            if (stage == 1)
            {
                return TdrConfig.PickedLootFactor.Value;
            }

            return 0f;
        }

        private static int Drop(Carcass carcass, float factor)
        {
            ZDO zdo = carcass.NView.GetZDO();

            int count = zdo.GetInt(ZDOVars.s_drops, 0);
            if (count <= 0 || ZNetScene.instance == null)
            {
                return 0;
            }

            Buffer.Clear();
            int dropped = 0;
            for (int i = 0; i < count; i++)
            {
                // Drop records are indexed 0..count-1; a missing prefab or an amount scaled to
                // zero is skipped, not paid later.
                int hash = zdo.GetInt("drop_hash" + i, 0);
                int amount = zdo.GetInt("drop_amount" + i, 0);

                var prefab = ZNetScene.instance.GetPrefab(hash);
                if (prefab == null)
                {
                    continue;
                }

                int scaled = Scale(amount, factor);
                if (scaled <= 0)
                {
                    continue;
                }

                Buffer.Add(new KeyValuePair<GameObject, int>(prefab, scaled));
                dropped += scaled;
            }

            // Clear the record so nothing downstream can pay out the same items a second time.
            zdo.Set(ZDOVars.s_drops, 0, false);

            if (Buffer.Count > 0)
            {
                // A cheated value of 2 is passed straight on to DropItems.
                bool cheated = zdo.GetInt(ZDOVars.s_cheated, 0) == 2;
                CharacterDrop.DropItems(Buffer, carcass.LootDropCenter(DropRadius), DropRadius, cheated);
            }

            Buffer.Clear();
            return dropped;
        }

        /// <summary>
        /// A fractional amount becomes a whole count, carrying the remainder as a chance so a factor of 0.25
        /// yields the configured share on average rather than always zero.
        /// </summary>
        private static int Scale(int amount, float factor)
        {
            // Factors of 0.999 and above count as whole, so float error never shaves an item off.
            if (factor >= 0.999f)
            {
                return amount;
            }

            if (factor <= 0f || amount <= 0)
            {
                return 0;
            }

            float value = amount * factor;
            int whole = (int)Math.Floor(value);
            // 3 items at 0.25 give 0.75, so none or one, one with 75% chance; 7 at 0.5 give 3,
            // plus one half the time.
            if (UnityEngine.Random.value < value - whole)
            {
                whole++;
            }

            return whole;
        }
    }
}
