/*
 * Lays a blood trail while a carcass moves. BloodTrailStep is called every move frame but works at
 * most every BloodCheckInterval. It sets a per-move drop budget from freshness and size, then
 * keeps one anchor per separated piece, or one for the whole carcass. BloodStep places a drop
 * through CrimsonBloodLink once a piece has travelled far enough horizontally since its last drop.
 * Per-move state lives in the fields in CarcassTrail.cs; it is reset when a move begins and
 * summarised by EndBloodTrail when the move stops.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        private void BloodTrailStep(float now)
        {
            // Stopping or removal ends the current trail; the next move starts a fresh budget.
            if (!Moving || Removing)
            {
                if (bloodMove)
                {
                    EndBloodTrail();
                }
                return;
            }
            // First frame of a move: budget and island count are set to -1 so both are recomputed
            // below.
            if (!bloodMove)
            {
                bloodMove = true;
                bloodDrops = 0;
                bloodBudget = -1;
                bloodMoved = 0f;
                bloodIslands = -1;
                nextBloodCheck = now;
            }
            if (now < nextBloodCheck)
            {
                return;
            }
            nextBloodCheck = now + BloodCheckInterval;
            // The check timer still advances when trails are disabled, so the early returns cost
            // nothing each frame.
            if (!TdrConfig.DragBloodTrail.Value || CarcassVisuals.Headless || Stage >= Stages.Bones || Visual.Bones)
            {
                return;
            }
            // Wetness falls linearly from 1 at progress 0 to 0 at progress 2, so progress 0.5
            // gives 0.75. From about progress 1.9 on, wet is under 0.05 and no drops are laid.
            float wet = 1f - Mathf.Clamp01(Progress / 2f);
            if (wet < 0.05f || !CrimsonBloodLink.Ready)
            {
                return;
            }
            // Size factor: sqrt(Size / 1.5) clamped to 0.7..1.6. Size 1.5 gives 1, size 6 gives 2,
            // which clamps to 1.6, and size 0.5 gives 0.58, which clamps to 0.7.
            float mass = Mathf.Clamp(Mathf.Sqrt(Size / 1.5f), 0.7f, 1.6f);
            // Fixed once per move: cap × wet^1.5 × mass, limited to 2 × cap minus all drops this
            // component has already laid. With cap 40, wet 0.75 and mass 1 that is 40 × 0.65 ≈ 26;
            // if bloodTotal is already 70, the limit is 10.
            if (bloodBudget < 0)
            {
                int cap = TdrConfig.DragBloodMaxDrops.Value;
                bloodBudget = Mathf.Clamp(Mathf.RoundToInt(cap * Mathf.Pow(wet, 1.5f) * mass), 0, Mathf.Max(0, 2 * cap - bloodTotal));
            }
            // One slot per body index, used only by island roots. A change in island or body count
            // reallocates the arrays, which clears every anchor.
            int slots = islandOf != null && islandOf.Length == bodies.Length ? islandCount : 0;
            int count = Mathf.Max(1, bodies.Length);
            if (slots != bloodIslands || bloodAnchor == null || bloodAnchor.Length != count)
            {
                bloodIslands = slots;
                bloodAnchor = new Vector3[count];
                bloodAnchorSet = new bool[count];
                bloodLast = new Vector3[count];
            }
            // With one piece, or no island data, slot 0 follows the whole carcass's live centre.
            if (slots <= 1)
            {
                BloodStep(0, LiveCenter(), wet, mass);
                return;
            }
            // Only island roots (islandOf[i] == i) own a slot, so each separated piece leaves its
            // own trail under its root's index.
            for (int i = 0; i < bodies.Length; i++)
            {
                Vector3 c;
                if (islandOf[i] == i && IslandCenter(i, out c))
                {
                    BloodStep(i, c, wet, mass);
                }
            }
        }

        /// <summary>
        /// The first sample of a slot only sets its anchor. A horizontal jump over 3 m between
        /// checks resets the anchor without a drop. Otherwise a drop is due once the piece is
        /// `needed` metres from the anchor: Lerp(1.2, 0.4, wet) × DripDistance / 1.2 × (1 + 1.5 ×
        /// drops / budget). With wet 1, DripDistance 1.2 and half the budget used, that is 0.4 × 1
        /// × 1.75 = 0.7 m.
        /// </summary>
        private void BloodStep(int slot, Vector3 center, float wet, float mass)
        {
            if (!bloodAnchorSet[slot])
            {
                bloodAnchor[slot] = center;
                bloodLast[slot] = center;
                bloodAnchorSet[slot] = true;
                return;
            }
            Vector3 step = center - bloodLast[slot];
            step.y = 0f;
            bloodLast[slot] = center;
            if (step.sqrMagnitude > BloodJumpSqr)
            {
                bloodAnchor[slot] = center;
                return;
            }
            Vector3 travel = center - bloodAnchor[slot];
            travel.y = 0f;
            float distanceSqr = travel.sqrMagnitude;
            float needed = Mathf.Lerp(1.2f, 0.4f, wet) * (CrimsonBloodLink.DripDistance / 1.2f) * (1f + BloodSpacingGrowth * bloodDrops / Mathf.Max(1f, bloodBudget));
            if (distanceSqr < needed * needed)
            {
                return;
            }
            float distance = Mathf.Sqrt(distanceSqr);
            // The anchor moves and distance is counted even once the budget is spent, so the final
            // log reports the full distance travelled.
            bloodAnchor[slot] = center;
            bloodMoved += distance;
            if (bloodDrops >= bloodBudget)
            {
                return;
            }
            // travel / distance is the unit horizontal direction, which PlaceBloodDrop uses to
            // jitter along and across the path.
            if (!PlaceBloodDrop(center, travel / distance, wet, mass))
            {
                return;
            }
            // Only a successful drop counts against the budget and the lifetime total.
            bloodDrops++;
            bloodTotal++;
        }

        /// <summary>
        /// Places one drop only when a local player is within CrimsonBloodLink.VisualDistance. The
        /// point is jittered up to 0.12 × mass sideways and 0.1 m along the travel direction, then
        /// ground is found by casting down from 0.5 m above it. The drop is refused on slopes
        /// steeper than about 57° (normal.y &lt; 0.55), on ground more than max(1.2, 0.9 × Size)
        /// below the centre, and under liquid. Returns what CrimsonBloodLink.Drop reports.
        /// </summary>
        private bool PlaceBloodDrop(Vector3 center, Vector3 travel, float wet, float mass)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }
            float range = CrimsonBloodLink.VisualDistance;
            if ((center - player.transform.position).sqrMagnitude > range * range)
            {
                return false;
            }
            Vector3 across = new Vector3(-travel.z, 0f, travel.x);
            Vector3 at = center + across * (UnityEngine.Random.Range(-0.12f, 0.12f) * mass) + travel * UnityEngine.Random.Range(-0.1f, 0.1f) + Vector3.up * 0.5f;
            RaycastHit hit;
            if (!BloodGround(at, 0.5f + Mathf.Max(1.5f, Size), out hit) || hit.normal.y < 0.55f)
            {
                return false;
            }
            if (center.y - hit.point.y > Mathf.Max(1.2f, Size * 0.9f))
            {
                return false;
            }
            if (Floating.GetLiquidLevel(hit.point, 1f, LiquidType.All) > hit.point.y + 0.02f)
            {
                return false;
            }
            // Random base 0.13..0.32 scaled by the configured drip size, by wetness from 0.55 to
            // 1.7, and by mass, then clamped to 0.045..MaxSplatSize.
            float size = UnityEngine.Random.Range(0.13f, 0.32f) * CrimsonBloodLink.DripSize * Mathf.Lerp(0.55f, 1.7f, wet) * mass;
            return CrimsonBloodLink.Drop(hit.point, hit.normal, Mathf.Clamp(size, 0.045f, CrimsonBloodLink.MaxSplatSize), wet, BlackBlood);
        }

        /// <summary>
        /// Nearest downward hit on restMask, skipping colliders with a rigidbody and the carcass's
        /// own colliders, so drops land on static ground. Returns false when nothing qualifies.
        /// </summary>
        private bool BloodGround(Vector3 from, float distance, out RaycastHit best)
        {
            best = default(RaycastHit);
            int count = Physics.RaycastNonAlloc(from, Vector3.down, BloodHits, distance, restMask, QueryTriggerInteraction.Ignore);
            float bestDistance = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Collider col = BloodHits[i].collider;
                if (col == null || col.attachedRigidbody != null || col.transform.IsChildOf(transform) || BloodHits[i].distance >= bestDistance)
                {
                    continue;
                }
                bestDistance = BloodHits[i].distance;
                best = BloodHits[i];
            }
            return bestDistance < float.MaxValue;
        }

        /// <summary>
        /// Any species containing "skeleton" or "ghost", ignoring case, bleeds black.
        /// </summary>
        private bool BlackBlood
        {
            get { return Species.IndexOf("skeleton", StringComparison.OrdinalIgnoreCase) >= 0 || Species.IndexOf("ghost", StringComparison.OrdinalIgnoreCase) >= 0; }
        }

        /// <summary>
        /// Logs a summary only when at least one drop was placed.
        /// </summary>
        private void EndBloodTrail()
        {
            bloodMove = false;
            if (Plugin.LogEvents && bloodDrops > 0)
            {
                Plugin.Event("blood trail " + Species + " " + Id + ": " + bloodDrops + " mark(s) over " + bloodMoved.ToString("0.0", CultureInfo.InvariantCulture) + " m (budget " + bloodBudget + ")");
            }
        }
    }
}
