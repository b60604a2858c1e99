/*
 * Turns a corpse's stored drop list (a count under s_drops plus drop_hash and drop_amount entries
 * per index) into spawned items, each amount scaled by a factor. Every entry point acts only on
 * the owner; Butcher also refuses corpses already looted or at stage 2 and marks the corpse as
 * looted, while DropRemaining skips looted corpses. Drop zeroes the stored count before spawning,
 * so a later call on the same corpse drops nothing.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TheDeadRemain
{
    /// <summary>
    /// Scales each stored drop's amount at the moment it falls.
    /// </summary>
    internal static class CarcassLoot
    {
        /// <summary>
        /// Used both to pick the drop centre and as the scatter radius.
        /// </summary>
        private const float DropRadius = 0.5f;

        /// <summary>
        /// Reused across calls to avoid allocation; cleared at the start and end of each Drop.
        /// </summary>
        private static readonly List<KeyValuePair<GameObject, int>> Buffer = new List<KeyValuePair<GameObject, int>>();

        internal static int DropCount(ZDO zdo)
        {
            if (zdo == null)
            {
                return 0;
            }
            return zdo.GetInt(ZDOVars.s_drops, 0);
        }

        /// <summary>
        /// Returns true only when it butchered. Stage 0 drops full amounts, stage 1 uses
        /// PickedLootFactor, so with 0.5 a stack of 3 gives 1 or 2.
        /// </summary>
        internal static bool Butcher(Carcass carcass)
        {
            if (carcass == null || !carcass.IsOwner)
            {
                return false;
            }
            ZDO zdo = carcass.NView.GetZDO();
            if (zdo.GetInt(ZdoKeys.Looted, 0) != 0 || carcass.Stage >= 2)
            {
                return false;
            }

            int spawned = Drop(carcass, FactorFor(carcass.Stage));
            // Set after dropping so DropRemaining later skips this corpse.
            zdo.Set(ZdoKeys.Looted, 1, false);
            carcass.PlayRemoveEffect();
            if (Plugin.LogEvents)
            {
                Plugin.Event("butcher " + carcass.Species + " " + carcass.Id + " stage=" + Stages.Name(carcass.Stage)
                    + " items=" + spawned);
            }
            return true;
        }

        internal static void DropVanilla(Carcass carcass)
        {
            if (carcass == null || !carcass.IsOwner)
            {
                return;
            }
            int spawned = Drop(carcass, 1f);
            if (spawned > 0 && Plugin.LogEvents)
            {
                Plugin.Event("loot " + carcass.Species + " " + carcass.Id + " items=" + spawned);
            }
        }

        /// <summary>
        /// Whatever the corpse still has drops now, scaled by its stage in the staged loot mode.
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
            // In vanilla mode a stage-2 corpse drops nothing, so only stages 0 and 1 reach the
            // stage factor below.
            if (TdrConfig.Loot.Value == LootMode.Vanilla && carcass.Stage >= 2)
            {
                return;
            }
            int stage = Mathf.Min(carcass.Stage, 2);
            float factor = TdrConfig.Loot.Value == LootMode.Vanilla ? FactorFor(stage) : 1f;
            Drop(carcass, factor);
        }

        internal static void DropAll(Carcass carcass, float factor)
        {
            if (carcass == null || !carcass.IsOwner)
            {
                return;
            }
            Drop(carcass, factor);
        }

        private static float FactorFor(int stage)
        {
            // Stage 0 drops in full, stage 1 uses the configured factor, and any other stage gives
            // 0.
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
            int spawned = 0;
            // Unknown prefab hashes and amounts scaled to zero are skipped, yet still lost,
            // because the count is zeroed below regardless.
            for (int i = 0; i < count; i++)
            {
                int hash = zdo.GetInt("drop_hash" + i, 0);
                int amount = zdo.GetInt("drop_amount" + i, 0);
                GameObject prefab = ZNetScene.instance.GetPrefab(hash);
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
                spawned += scaled;
            }

            // Clear the list before dropping, so a re-entrant call sees no pending drops.
            zdo.Set(ZDOVars.s_drops, 0, false);
            if (Buffer.Count > 0)
            {
                // Only an s_cheated value of 2 lets DropItems split stacks.
                bool allowStackSplitting = zdo.GetInt(ZDOVars.s_cheated, 0) == 2;
                CharacterDrop.DropItems(Buffer, carcass.LootDropCenter(DropRadius), DropRadius, allowStackSplitting);
            }
            Buffer.Clear();
            return spawned;
        }

        /// <summary>Rounds amount times factor at random so its expected value holds; no random read at whole factors.</summary>
        private static int Scale(int amount, float factor)
        {
            // Factors within 0.001 of one count as whole, so no random roll happens.
            if (factor >= 0.999f)
            {
                return amount;
            }
            if (factor <= 0f || amount <= 0)
            {
                return 0;
            }
            // Amount 3 at factor 0.5 gives 1.5: whole is 1, and a roll below 0.5 raises it to 2,
            // averaging 1.5.
            float expected = amount * factor;
            int whole = (int)System.Math.Floor(expected);
            if (Random.value < expected - whole)
            {
                whole++;
            }
            return whole;
        }
    }
}
