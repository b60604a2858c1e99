/*
 * Fields and tuning for the drag blood trail in CarcassBleeding.cs. Checks run every 0.1 s, a
 * horizontal jump of more than 3 m between checks resets the anchor, and drop spacing grows
 * linearly up to 2.5 times as the budget is spent.
 */
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        private const float BloodCheckInterval = 0.1f;
        private const float BloodJumpSqr = 9f;
        private const float BloodSpacingGrowth = 1.5f;

        private static readonly RaycastHit[] BloodHits = new RaycastHit[16];

        private bool bloodMove;
        private float nextBloodCheck;
        private float bloodMoved;
        private int bloodDrops;
        /// <summary>
        /// Counts drops across all moves of this component and limits each new budget to twice the
        /// cap minus this total.
        /// </summary>
        private int bloodTotal;
        private int bloodBudget = -1;
        private int bloodIslands = -1;
        private Vector3[] bloodAnchor;
        private bool[] bloodAnchorSet;
        private Vector3[] bloodLast;
    }
}
