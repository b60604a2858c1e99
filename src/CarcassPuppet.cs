/*
 * Following another peer's move. OnPoseRevision reads the owner's live pose, or the settled pose
 * once the live one has been cleared, into the puppet target and heals it. FollowPose eases the
 * bodies there each frame until FinishPuppet settles them. TakeOverMove runs when this peer
 * becomes owner mid-move and turns the followed pose back into a simulated fall.
 */
using System;
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        /// <summary>
        /// Easing rate 12 per second; snap when a root is more than 3 m off; done within 1 cm; a
        /// final pose snaps after 2 s.
        /// </summary>
        private const float PuppetSharpness = 12f;
        private const float PuppetSnapSqr = 9f;
        private const float PuppetDoneSqr = 0.0001f;
        private const float PuppetFinalSeconds = 2f;
        /// <summary>
        /// A body must move more than 1 cm before the owner streams again.
        /// </summary>
        private const float StreamMoveSqr = 0.0001f;

        private Vector3[] puppetPositions;
        private Quaternion[] puppetRotations;
        private Vector3[] sentPositions;
        /// <summary>
        /// Last pose revision and ZDO data revision this peer has acted on.
        /// </summary>
        private int poseRev;
        private uint seenDataRevision;

        private bool puppet;
        private bool puppetFinal;
        private float puppetFinalSince;

        private float nextStream;

        private int[] followParent;
        private Vector3[] followFromPositions;
        private Quaternion[] followFromRotations;

        /// <summary>
        /// A live pose under 8 bytes means the move has ended and the settled Pose is the final
        /// target. An unreadable pose leaves the current target unchanged.
        /// </summary>
        private void OnPoseRevision(ZDO zdo, float now)
        {
            byte[] live = zdo.GetByteArray(ZdoKeys.LivePose, null);
            bool final = live == null || live.Length < 8;
            byte[] data = final ? zdo.GetByteArray(ZdoKeys.Pose, null) : live;
            EnsurePuppetBuffers();
            if (!ReadPose(data, PoseBufferPositions(), PoseBufferRotations()))
            {
                return;
            }
            if (!puppet)
            {
                StartPuppet(true);
            }
            Array.Copy(poseBufferPositions, puppetPositions, bodies.Length);
            Array.Copy(poseBufferRotations, puppetRotations, bodies.Length);
            HealFollowTarget();
            // The final clock starts only on the first final revision, so later final revisions do
            // not restart the 2 s snap timer.
            if (final && !puppetFinal)
            {
                puppetFinalSince = now;
            }
            puppetFinal = final;
            Center = zdo.GetVec3(ZdoKeys.Center, Center);
        }

        /// <summary>
        /// Freezes, marks the carcass moving and unsettled, and rebuilds islands. With fromCurrent,
        /// the target is set to the current pose, so nothing jumps before data arrives.
        /// </summary>
        private void StartPuppet(bool fromCurrent)
        {
            if (!frozen)
            {
                Freeze();
            }
            puppet = true;
            puppetFinal = false;
            heldBody = -1;
            moveFromUnset = false;
            followHeals = 0;
            followHealWorst = 0f;
            if (!Moving)
            {
                moveStart = Time.time;
                moveFrom = Center;
            }
            Moving = true;
            Settled = false;
            BuildIslands();
            BeginMoveVisuals();
            if (!fromCurrent)
            {
                return;
            }
            EnsurePuppetBuffers();
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] == null)
                {
                    continue;
                }
                puppetPositions[i] = bodies[i].transform.position;
                puppetRotations[i] = bodies[i].transform.rotation;
            }
        }

        private void StartPuppetFromHere()
        {
            StartPuppet(true);
        }

        /// <summary>
        /// Snaps to the target, heals it and marks the carcass settled. The root is re-centred on
        /// the ZDO position.
        /// </summary>
        private void FinishPuppet(ZDO zdo)
        {
            SetBodies(puppetPositions, puppetRotations);
            CloseJointGaps("follow");
            puppet = false;
            puppetFinal = false;
            Moving = false;
            Settled = true;
            Center = zdo.GetVec3(ZdoKeys.Center, LiveCenter());
            Biome = CarcassFactory.BiomeAt(Center);
            EndMoveVisuals(zdo.GetPosition());
            if (Plugin.LogEvents)
            {
                Plugin.Event("settled " + Species + " " + Id + " after a drag (following its owner), " + MovedLine(Center) +
                    (followHeals > 0 ? "; " + followHeals + " pose(s) healed before following, largest " + Metres(followHealWorst) : ""));
            }
        }

        /// <summary>
        /// A readable live pose is applied, healed and simulated with fall tuning. The bodies are
        /// held if start has not run or the zone is unloaded. Otherwise a stored settled pose ends
        /// the move as settled; with neither, the carcass simply simulates from where it is.
        /// </summary>
        private void TakeOverMove(ZDO zdo, float now)
        {
            puppet = false;
            byte[] live = zdo.GetByteArray(ZdoKeys.LivePose, null);
            if (live != null && live.Length >= 8 && ReadPose(live, PoseBufferPositions(), PoseBufferRotations()))
            {
                SetBodies(poseBufferPositions, poseBufferRotations);
                CloseJointGaps("take over");
                UnfreezeBodies(MoveTuning.Fall);
                ResetSettleTimers(now);
                if (!afterStart)
                {
                    Hold("until Dismemberment's Start");
                }
                else if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(Center))
                {
                    Hold("zone not loaded");
                }
                if (Plugin.LogEvents)
                {
                    Plugin.Event("take over " + Species + " " + Id + " mid-move; it settles here");
                }
                return;
            }
            if (puppetPositions != null && ReadPose(zdo.GetByteArray(ZdoKeys.Pose, null), puppetPositions, puppetRotations))
            {
                FinishPuppet(zdo);
                return;
            }
            UnfreezeBodies(MoveTuning.Fall);
            ResetSettleTimers(now);
        }
    }
}
