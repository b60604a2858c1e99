using UnityEngine;

namespace TheDeadRemain
{
    // The hold's anchor: a kinematic body of its own, between the hand and
    // the joint that pulls the carcass. It is moved toward the player's hand
    // in FixedUpdate by a capped step, so the distance covered per second is
    // the same whatever the frame rate is.
    internal sealed class DragAnchor : MonoBehaviour
    {
        internal Player Player;
        internal Rigidbody Body;
        internal Carcass Carcass;

        internal float   WorstGap;
        internal string  WorstGapAt;

        private void FixedUpdate()
        {
            try
            {
                if (Body == null || Player == null)
                {
                    return;
                }
                Vector3 hand = DragSession.HandTarget(Player);
                // The step is AnchorSpeed × fixedDeltaTime; at 3 m/s and a 0.02 s step the anchor
                // moves at most 0.06 m per physics step.
                Body.MovePosition(Vector3.MoveTowards(Body.position, hand,
                    DragSession.AnchorSpeed * Time.fixedDeltaTime));
                // The gap is measured only when events are logged, since it feeds only the
                // end-of-drag line.
                if (!Plugin.LogEvents || Carcass == null || !Carcass.IsValid)
                {
                    return;
                }
                // What the end-of-drag line reports: the largest joint gap
                // while held, and where it was seen.
                string at;
                float gap = Carcass.WorstJointGap(true, out at);
                if (gap <= WorstGap)
                {
                    return;
                }
                WorstGap = gap;
                WorstGapAt = at;
            }
            catch (System.Exception e)
            {
                // Logged once and swallowed, so a fault does not flood the log every physics step.
                Plugin.LogOnce("drag-anchor", "The Dead Remain: the drag anchor threw (" + e.Message + ").");
            }
        }
    }
}
