/*
 * Per-frame driver for one carcass. It runs the deferred visuals when their frame arrives,
 * advances any move, handles settling or hold release while unsettled, and once a second runs the
 * owner's decay tick or a non-owner's ZDO follow. After every step that can remove the carcass it
 * rechecks Removing and IsValid before continuing.
 */
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        internal void Tick(float now)
        {
            if (!IsValid || Removing)
            {
                return;
            }
            if (visualsPending && Time.frameCount >= visualsFrame)
            {
                ApplyDeferredVisuals();
                if (Removing || !IsValid)
                {
                    return;
                }
            }
            // A non-owner drops any pending butcher and must catch up again if ownership returns.
            bool owner = NView.IsOwner();
            if (!owner)
            {
                caughtUp = false;
                butcherPending = false;
            }
            MoveFrame(now, owner);
            if (Removing || !IsValid)
            {
                return;
            }
            if (!Settled)
            {
                if (held)
                {
                    TryReleaseHold(now);
                }
                if (owner)
                {
                    // The owner does not sample for settling while bodies are held or being
                    // dragged.
                    if (!held && !Dragging)
                    {
                        UpdateSettle(now);
                    }
                }
                else if (!Moving && now >= nextSettleCheck)
                {
                    // A non-owner at rest tries the owner's settled pose once a second, reusing
                    // QuietSecondsToSettle as the interval. When one exists it settles locally on
                    // that pose and heals it.
                    nextSettleCheck = now + QuietSecondsToSettle;
                    Center = AverageBodyPosition();
                    lastSettleCheck = now;
                    centerSpeed = float.MaxValue;
                    slowChecks = 0;
                    ZDO zdo = NView.GetZDO();
                    if (TryRestorePose(zdo))
                    {
                        Settled = true;
                        Center = zdo.GetVec3(ZdoKeys.Center, Center);
                        CloseJointGaps("restore");
                    }
                }
                if (Removing || !IsValid)
                {
                    return;
                }
            }
            if (now < nextTick)
            {
                return;
            }
            nextTick = now + TickInterval;
            if (owner)
            {
                OwnerTick(now);
            }
            else
            {
                FollowZdo();
            }
            // Props of a bone-stage carcass are grounded on a later tick until PropsGrounded is
            // set.
            if (!Removing && Visual.Bones && !Visual.PropsGrounded)
            {
                CarcassVisuals.GroundProps(this);
            }
        }
    }
}
