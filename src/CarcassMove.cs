/*
 * Drag and move state, shared between the owner and other peers. The owner either drags the
 * carcass with BeginOwnerMove, streaming the live pose into the ZDO while it changes, or lets it
 * fall after release with EndOwnerMove until Settle ends the move through FinishOwnerMove. Other
 * peers notice a pose revision and follow as a puppet. The ZDO's Drag field holds the dragger's
 * session id and counts only while it equals the ZDO owner; OwnerMoveFrame clears stale values and
 * adopts or takes over moves when ownership changes. Body and joint settings are raised while
 * moving, with the originals saved once so RestoreMoveTuning can put them back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        /// <summary>
        /// A freshly loaded, unsettled, still carcass cannot be grabbed for its first 2 s.
        /// </summary>
        internal const float MinSecondsLoadedToDrag = 2f;
        /// <summary>
        /// For 6 s after load, an unsettled carcass with a stored cut refuses drags.
        /// </summary>
        private const float CutBrakeSeconds = 6f;
        /// <summary>
        /// Minimum solver iterations while moving; higher existing values are kept.
        /// </summary>
        private const int MoveSolverIterations = 30;
        private const int MoveVelocityIterations = 10;
        /// <summary>
        /// Joint projection limits: tighter while held (1 cm, 5°) than while falling (2 cm, 10°).
        /// </summary>
        private const float HeldProjectionDistance = 0.01f;
        private const float HeldProjectionAngle = 5f;
        private const float FallProjectionDistance = 0.02f;
        private const float FallProjectionAngle = 10f;

        /// <summary>
        /// Start point and time of the current move, used only for the "moved" log line.
        /// </summary>
        private Vector3 moveFrom;
        private float moveStart;
        /// <summary>
        /// Set by BeginOwnerMove so SetHeldBody can take the start point from the gripped piece
        /// once it is known.
        /// </summary>
        private bool moveFromUnset;
        /// <summary>
        /// Index into bodies of the gripped body, or -1.
        /// </summary>
        private int heldBody = -1;

        /// <summary>
        /// Original settings of each tuned body and joint, one entry per object.
        /// </summary>
        private readonly List<BodyTuning> bodyTuning = new List<BodyTuning>();
        private readonly List<JointTuning> jointTuning = new List<JointTuning>();

        private struct BodyTuning
        {
            internal Rigidbody Body;
            internal RigidbodyInterpolation Interpolation;
            internal CollisionDetectionMode CollisionMode;
            internal int SolverIterations;
            internal int SolverVelocityIterations;
            internal float LinearDamping;
            internal float AngularDamping;
            internal float MaxDepenetration;
        }

        private struct JointTuning
        {
            internal CharacterJoint Joint;
            internal bool Projection;
            internal float Distance;
            internal float Angle;
        }

        /// <summary>
        /// Death only raises solver iterations. Held and Fall also set interpolation, speculative
        /// collision, damping and depenetration. For joints, Held uses the held projection limits,
        /// while Fall and Death both use the fall limits.
        /// </summary>
        private enum MoveTuning
        {
            None = 0,
            Held = 1,
            Fall = 2,
            Death = 3,
        }

        internal ZDOID Id { get; private set; }
        internal ZNetView NView { get; private set; }
        internal Ragdoll Ragdoll { get; private set; }
        internal string Species { get; private set; }
        internal float Size { get; private set; }
        internal Heightmap.Biome Biome { get; private set; }
        internal bool Settled { get; private set; }
        internal int Stage { get; private set; }
        internal float FeedProgress { get; private set; }
        internal Vector3 Center { get; private set; }
        internal int Feeders { get; private set; }
        internal bool Removing { get; private set; }
        internal bool Moving { get; private set; }
        internal bool Dragging { get; private set; }
        internal int PoseRev { get { return poseRev; } }
        internal Renderer[] OwnRenderers { get; private set; }
        internal int LooseLayers { get; private set; }

        /// <summary>
        /// A drag counts only while the recorded dragger is the ZDO's current owner: dragger A with
        /// owner B reads as inactive.
        /// </summary>
        internal static bool DragActive(ZDO zdo)
        {
            if (zdo == null)
            {
                return false;
            }
            long owner = zdo.GetLong(ZdoKeys.Drag, 0L);
            return owner != 0L && owner == zdo.GetOwner();
        }

        /// <summary>
        /// True when a drag is active and another peer owns the carcass.
        /// </summary>
        internal bool DraggedByOther
        {
            get { return IsValid && DragActive(NView.GetZDO()) && !NView.IsOwner(); }
        }

        internal bool CutBraking
        {
            get
            {
                return IsValid && !Settled && SecondsLoaded < CutBrakeSeconds &&
                    NView.GetZDO().GetVec3(ZdoKeys.DismembermentCutNormal, Vector3.zero).sqrMagnitude > 0.5f;
            }
        }

        /// <summary>
        /// Dragging needs the option on, a stage below bones without bone visuals, and Size no
        /// larger than DragMaxSize.
        /// </summary>
        internal bool CanBeDragged
        {
            get { return IsValid && !Removing && TdrConfig.EnableDragging.Value && Stage < Stages.Bones && !Visual.Bones && Size <= TdrConfig.DragMaxSize.Value; }
        }

        /// <summary>
        /// Captures the prefab LOD values before any move changes them, and the pose revision and
        /// data revision as the baseline, so only later changes count as news. The owner clears a
        /// stored dragger at load unless it is this session's own pending drag.
        /// </summary>
        private void InitMove(ZDO zdo)
        {
            lodGroup = GetComponent<LODGroup>();
            if (lodGroup != null)
            {
                prefabLodPoint = lodGroup.localReferencePoint;
                prefabLodSize = lodGroup.size;
            }
            poseRev = zdo.GetInt(ZdoKeys.PoseRev, 0);
            seenDataRevision = zdo.DataRevision;
            if (!NView.IsOwner())
            {
                return;
            }
            long dragger = zdo.GetLong(ZdoKeys.Drag, 0L);
            if (dragger == 0L)
            {
                return;
            }
            if (dragger == ZDOMan.GetSessionID() && DragSession.IsPendingFor(zdo.m_uid))
            {
                return;
            }
            zdo.Set(ZdoKeys.Drag, 0L);
            if (Plugin.LogEvents)
            {
                Plugin.Event("stale drag on " + Species + " " + zdo.m_uid + " cleared at load");
            }
        }

        /// <summary>
        /// The owner applies the live pose and simulates from it with fall tuning, but holds the
        /// bodies until start has run or the zone loads. A non-owner freezes and puppets to the
        /// same pose, so nothing moves until a newer revision arrives. Returns false when no
        /// readable live pose is stored.
        /// </summary>
        private bool TryRestoreLivePose(ZDO zdo)
        {
            byte[] data = zdo.GetByteArray(ZdoKeys.LivePose, null);
            if (data == null || data.Length < 8)
            {
                return false;
            }
            if (!ReadPose(data, PoseBufferPositions(), PoseBufferRotations()))
            {
                return false;
            }
            Moving = true;
            Settled = false;
            moveStart = Time.time;
            if (NView.IsOwner())
            {
                SetBodies(poseBufferPositions, poseBufferRotations);
                BuildIslands();
                Center = LiveCenter();
                moveFrom = Center;
                TuneLiveBodies(MoveTuning.Fall);
                BeginMoveVisuals();
                Hold(ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(Center) ? "zone not loaded" : "until Dismemberment's Start");
                if (Plugin.LogEvents)
                {
                    Plugin.Event("restore " + Species + " " + Id + " mid-move; it settles from there");
                }
            }
            else
            {
                Freeze();
                SetBodies(poseBufferPositions, poseBufferRotations);
                StartPuppet(false);
                EnsurePuppetBuffers();
                Array.Copy(poseBufferPositions, puppetPositions, bodies.Length);
                Array.Copy(poseBufferRotations, puppetRotations, bodies.Length);
                Center = zdo.GetVec3(ZdoKeys.Center, LiveCenter());
                moveFrom = Center;
            }
            return true;
        }

        /// <summary>
        /// The blood trail step runs even when not moving, so it can close a trail that just ended.
        /// </summary>
        private void MoveFrame(float now, bool owner)
        {
            ZDO zdo = NView.GetZDO();
            if (owner)
            {
                OwnerMoveFrame(zdo, now);
            }
            else
            {
                PuppetFrame(zdo, now);
            }
            if (Moving && !Removing)
            {
                UpdateMovingVisuals(now);
            }
            BloodTrailFrame(now);
        }

        /// <summary>
        /// A puppet here means ownership arrived mid-follow. If this session has a pending drag it
        /// stops following; otherwise it takes over the move. Next the Drag field is reconciled:
        /// another session's value is cleared; this session's value without an active drag is
        /// offered to DragSession.OnGranted and cleared if unclaimed; an empty value while dragging
        /// ends the drag. Finally, a new revision with a live pose while at rest is adopted.
        /// </summary>
        private void OwnerMoveFrame(ZDO zdo, float now)
        {
            long dragger = zdo.GetLong(ZdoKeys.Drag, 0L);
            long self = ZDOMan.GetSessionID();
            if (puppet)
            {
                if (dragger == self && DragSession.IsPendingFor(Id))
                {
                    puppet = false;
                }
                else
                {
                    TakeOverMove(zdo, now);
                }
                if (Removing)
                {
                    return;
                }
                dragger = zdo.GetLong(ZdoKeys.Drag, 0L);
            }
            if (dragger != 0L && dragger != self)
            {
                zdo.Set(ZdoKeys.Drag, 0L);
                if (Plugin.LogEvents)
                {
                    Plugin.Event("stale drag on " + Species + " " + Id + " cleared (owner changed)");
                }
                if (Dragging)
                {
                    EndOwnerMove();
                }
            }
            else if (dragger == self && !Dragging)
            {
                if (!DragSession.OnGranted(this))
                {
                    zdo.Set(ZdoKeys.Drag, 0L);
                    if (Plugin.LogEvents)
                    {
                        Plugin.Event("stale drag on " + Species + " " + Id + " cleared (nobody here holds it)");
                    }
                    if (!Removing)
                    {
                        AdoptMove(zdo, now);
                    }
                }
            }
            else if (dragger == 0L && Dragging)
            {
                EndOwnerMove();
            }
            // Another peer wrote a live pose while this peer owns a still carcass.
            if (!Moving && !Dragging && !Removing && zdo.DataRevision != seenDataRevision)
            {
                seenDataRevision = zdo.DataRevision;
                if (HasLivePose(zdo))
                {
                    AdoptMove(zdo, now);
                }
            }
            if (Moving && !puppet)
            {
                StreamPose(zdo, now);
            }
        }

        private static bool HasLivePose(ZDO zdo)
        {
            byte[] data = zdo.GetByteArray(ZdoKeys.LivePose, null);
            return data != null && data.Length >= 8;
        }

        /// <summary>
        /// Does nothing when already moving with simulating bodies. Otherwise it starts move state
        /// from a readable live pose, zeroing velocities on any simulating bodies, and hands on to
        /// TakeOverMove, which applies the pose.
        /// </summary>
        private void AdoptMove(ZDO zdo, float now)
        {
            if (Moving && !frozen)
            {
                return;
            }
            if (!Moving)
            {
                byte[] data = zdo.GetByteArray(ZdoKeys.LivePose, null);
                if (data == null || data.Length < 8 || !ReadPose(data, PoseBufferPositions(), PoseBufferRotations()))
                {
                    return;
                }
                moveStart = now;
                moveFrom = LiveCenter();
                moveFromUnset = false;
                heldBody = -1;
                Moving = true;
                Settled = false;
                BuildIslands();
                BeginMoveVisuals();
                if (!frozen)
                {
                    for (int i = 0; i < bodies.Length; i++)
                    {
                        Rigidbody body = bodies[i];
                        if (body == null || body.isKinematic)
                        {
                            continue;
                        }
                        body.linearVelocity = Vector3.zero;
                        body.angularVelocity = Vector3.zero;
                    }
                }
            }
            // Never lowers the local revision, so the peer's own next bump stays above anything
            // seen.
            poseRev = Mathf.Max(poseRev, zdo.GetInt(ZdoKeys.PoseRev, 0));
            seenDataRevision = zdo.DataRevision;
            if (Plugin.LogEvents)
            {
                Plugin.Event("adopt " + Species + " " + Id + " mid-move (nobody here holds it)");
            }
            TakeOverMove(zdo, now);
        }

        /// <summary>
        /// Non-owner frame: dragging stops; a carcass still simulating mid-move starts puppeting
        /// from its current pose; a new pose revision loads a new target; then the bodies follow.
        /// </summary>
        private void PuppetFrame(ZDO zdo, float now)
        {
            if (Dragging)
            {
                Dragging = false;
            }
            if (Moving && !puppet && !frozen)
            {
                StartPuppetFromHere();
            }
            uint revision = zdo.DataRevision;
            if (revision != seenDataRevision)
            {
                seenDataRevision = revision;
                int rev = zdo.GetInt(ZdoKeys.PoseRev, 0);
                if (rev != poseRev)
                {
                    poseRev = rev;
                    OnPoseRevision(zdo, now);
                    if (Removing || !IsValid)
                    {
                        return;
                    }
                }
            }
            if (puppet)
            {
                FollowPose(zdo, now);
            }
        }

        /// <summary>
        /// If the bodies are frozen or a newer revision exists, the latest live pose (or the
        /// settled pose) is applied and healed before unfreezing, so the drag starts from the
        /// shared state. The live pose is written at once so followers start immediately, and
        /// streaming resumes after one interval.
        /// </summary>
        internal void BeginOwnerMove()
        {
            ZDO zdo = NView.GetZDO();
            float now = Time.time;
            bool revised = zdo.GetInt(ZdoKeys.PoseRev, 0) != poseRev;
            if (frozen || revised)
            {
                byte[] live = zdo.GetByteArray(ZdoKeys.LivePose, null);
                byte[] data = live != null && live.Length >= 8 ? live : zdo.GetByteArray(ZdoKeys.Pose, null);
                if (ReadPose(data, PoseBufferPositions(), PoseBufferRotations()))
                {
                    SetBodies(poseBufferPositions, poseBufferRotations);
                }
                CloseJointGaps("grab");
            }
            puppet = false;
            puppetFinal = false;
            butcherPending = false;
            BuildIslands();
            if (!Moving)
            {
                moveStart = now;
                moveFrom = LiveCenter();
                moveFromUnset = true;
            }
            Moving = true;
            Dragging = true;
            Settled = false;
            UnfreezeBodies(MoveTuning.Held);
            BeginMoveVisuals();
            WriteLivePose(zdo);
            nextStream = now + StreamInterval;
        }

        /// <summary>
        /// Records the gripped body; on the first call of a move it also fixes the move's start
        /// point at that body's piece.
        /// </summary>
        internal void SetHeldBody(Rigidbody body)
        {
            heldBody = body != null ? Array.IndexOf(bodies, body) : -1;
            if (!moveFromUnset)
            {
                return;
            }
            moveFromUnset = false;
            moveFrom = MovePosition();
        }

        /// <summary>
        /// Dragging is cleared even when the view is gone. If the carcass is still moving after
        /// release, the owner writes a final live pose, the settle timeout restarts from release
        /// and joints switch to fall projection.
        /// </summary>
        internal void EndOwnerMove()
        {
            bool wasDragging = Dragging;
            Dragging = false;
            if (!IsValid)
            {
                return;
            }
            if (NView.IsOwner() && !Removing)
            {
                ZDO zdo = NView.GetZDO();
                if (zdo.GetLong(ZdoKeys.Drag, 0L) != 0L)
                {
                    zdo.Set(ZdoKeys.Drag, 0L);
                }
                if (wasDragging && Moving && !Settled)
                {
                    WriteLivePose(zdo);
                }
            }
            if (wasDragging && Moving && !Settled)
            {
                ResetSettleTimers(Time.time);
                TuneJoints(MoveTuning.Fall);
            }
        }

        /// <summary>
        /// Restarts settle sampling from now, so the timeout and slow-sample count start over.
        /// </summary>
        private void ResetSettleTimers(float now)
        {
            spawnTime = now;
            quietFor = 0f;
            nextSettleCheck = now + SettleCheckInterval;
            lastSettleCheck = now;
            centerSpeed = float.MaxValue;
            slowChecks = 0;
            Center = LiveCenter();
        }

        /// <summary>
        /// One over DragSyncHz clamped to 1..50: 10 Hz gives 0.1 s, 0 gives 1 s and 100 gives 0.02
        /// s.
        /// </summary>
        private static float StreamInterval
        {
            get { return 1f / Mathf.Clamp(TdrConfig.DragSyncHz.Value, 1f, 50f); }
        }

        /// <summary>
        /// The timer advances even when nothing is sent, so a still carcass costs no ZDO writes; a
        /// write needs some body to have moved more than 1 cm since the last send.
        /// </summary>
        private void StreamPose(ZDO zdo, float now)
        {
            if (now < nextStream)
            {
                return;
            }
            nextStream = now + StreamInterval;
            if (!MovedSinceSent())
            {
                return;
            }
            WriteLivePose(zdo);
        }

        /// <summary>
        /// Writes the pose, remembers what was sent, and moves the ZDO position to the held piece's
        /// centre. It bumps the revision and then records the new DataRevision, so this peer does
        /// not treat its own write as news.
        /// </summary>
        private void WriteLivePose(ZDO zdo)
        {
            WritePose(zdo, ZdoKeys.LivePose);
            RememberSent();
            Vector3 center = LiveCenter();
            zdo.SetPosition(MovePosition());
            zdo.Set(ZdoKeys.Center, center);
            BumpPoseRev(zdo);
            seenDataRevision = zdo.DataRevision;
            Center = center;
        }

        /// <summary>
        /// One above the larger of the local and stored revisions: local 5 with stored 7 gives 8.
        /// </summary>
        private void BumpPoseRev(ZDO zdo)
        {
            poseRev = Mathf.Max(poseRev, zdo.GetInt(ZdoKeys.PoseRev, 0)) + 1;
            zdo.Set(ZdoKeys.PoseRev, poseRev, false);
        }

        private void RememberSent()
        {
            if (sentPositions == null || sentPositions.Length != bodies.Length)
            {
                sentPositions = new Vector3[bodies.Length];
            }
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] != null)
                {
                    sentPositions[i] = bodies[i].transform.position;
                }
            }
        }

        /// <summary>
        /// True when no baseline exists or any body has moved more than 1 cm from its sent
        /// position.
        /// </summary>
        private bool MovedSinceSent()
        {
            if (sentPositions == null || sentPositions.Length != bodies.Length)
            {
                return true;
            }
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] == null)
                {
                    continue;
                }
                if ((bodies[i].transform.position - sentPositions[i]).sqrMagnitude > StreamMoveSqr)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ends the owner's move. An empty LivePose, under the 8 bytes readers require, marks the
        /// move over, and the revision bump makes followers read the settled Pose as final.
        /// </summary>
        private void FinishOwnerMove(ZDO zdo, Vector3 position)
        {
            Moving = false;
            Dragging = false;
            puppet = false;
            heldBody = -1;
            moveFromUnset = false;
            if (zdo.GetLong(ZdoKeys.Drag, 0L) != 0L)
            {
                zdo.Set(ZdoKeys.Drag, 0L);
            }
            zdo.SetPosition(position);
            zdo.Set(ZdoKeys.LivePose, new byte[0]);
            BumpPoseRev(zdo);
            seenDataRevision = zdo.DataRevision;
            EndMoveVisuals(position);
        }

        private string MovedLine(Vector3 center)
        {
            return "moved " + Vector3.Distance(moveFrom, center).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                " m in " + (Time.time - moveStart).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>
        /// Returns the first refusal that applies, or null to allow. The check order decides the
        /// message: a carcass both too large and held reports "too heavy to drag". The same sender
        /// asking again is not refused by the dragger check.
        /// </summary>
        internal string DragRefusalFor(long sender)
        {
            if (!IsValid || Removing)
            {
                return "it is going";
            }
            if (Stage >= Stages.Bones || Visual.Bones)
            {
                return "nothing left but bones";
            }
            if (Size > TdrConfig.DragMaxSize.Value)
            {
                return "too heavy to drag";
            }
            if (held)
            {
                return "not loaded yet";
            }
            if (butcherPending)
            {
                return "it is being butchered";
            }
            if (!Settled && !Moving && SecondsLoaded < MinSecondsLoadedToDrag)
            {
                return "wait until it lies still";
            }
            if (CutBraking)
            {
                return "wait until it lies still";
            }
            ZDO zdo = NView.GetZDO();
            long dragger = zdo.GetLong(ZdoKeys.Drag, 0L);
            if (dragger != 0L && dragger == zdo.GetOwner() && dragger != sender)
            {
                return "someone else is dragging it";
            }
            return null;
        }

        /// <summary>
        /// A request from another peer while the carcass is moving or unsettled first writes the
        /// live pose, so the new owner starts from the current pose. It then records the sender as
        /// dragger and hands ZDO ownership to that sender.
        /// </summary>
        internal string OwnerAcceptDrag(long sender)
        {
            if (!IsOwner)
            {
                return "no answer";
            }
            string refusal = DragRefusalFor(sender);
            if (refusal != null)
            {
                return refusal;
            }
            ZDO zdo = NView.GetZDO();
            long self = ZDOMan.GetSessionID();
            if (sender != self && (!Settled || Moving))
            {
                WriteLivePose(zdo);
            }
            zdo.Set(ZdoKeys.Drag, sender);
            if (sender != self)
            {
                zdo.SetOwner(sender);
                if (Plugin.LogEvents)
                {
                    Plugin.Event("hand over " + Species + " " + Id + " to " + sender + " for a drag");
                }
            }
            return null;
        }

        /// <summary>
        /// A refusal goes to DragSession directly when the requester is this peer, and back through
        /// the denial RPC otherwise.
        /// </summary>
        private void RPC_Drag(long sender)
        {
            try
            {
                if (!IsOwner)
                {
                    return;
                }
                string refusal = OwnerAcceptDrag(sender);
                if (refusal == null)
                {
                    return;
                }
                if (Plugin.LogEvents)
                {
                    Plugin.Event("denied drag of " + Species + " " + Id + " to " + sender + " (" + refusal + ")");
                }
                if (sender == ZDOMan.GetSessionID())
                {
                    DragSession.OnDenied(this, refusal);
                }
                else
                {
                    NView.InvokeRPC(sender, RpcDragDenied, new object[] { refusal });
                }
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("rpc-drag", "The Dead Remain: a drag request threw (" + ex.Message + ").");
            }
        }

        private void RPC_DragDenied(long sender, string reason)
        {
            try
            {
                DragSession.OnDenied(this, reason);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("rpc-drag-denied", "The Dead Remain: a drag refusal threw (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// The ragdoll's own body list, read through Reflect, which excludes bodies it no longer
        /// simulates. All bodies are used when that list is empty.
        /// </summary>
        private Rigidbody[] LiveBodies()
        {
            Rigidbody[] live = Ragdoll != null ? Reflect.Bodies(Ragdoll) : null;
            if (live == null || live.Length == 0)
            {
                return bodies;
            }
            return live;
        }

        internal bool IsLiveBody(Rigidbody body)
        {
            if (body == null || !body.detectCollisions)
            {
                return false;
            }
            return Array.IndexOf(LiveBodies(), body) >= 0;
        }

        /// <summary>
        /// Restores the layers Freeze changed, then tunes, un-kinematics and wakes only the live,
        /// colliding bodies; inert bodies stay kinematic.
        /// </summary>
        private void UnfreezeBodies(MoveTuning tuning)
        {
            CarcassRegistry.Unfreeze(ragdollInstanceId);
            frozen = false;
            for (int i = 0; i < frozenLayers.Count; i++)
            {
                if (frozenLayers[i].Key != null)
                {
                    frozenLayers[i].Key.layer = frozenLayers[i].Value;
                }
            }
            frozenLayers.Clear();
            foreach (Rigidbody body in LiveBodies())
            {
                if (body == null || !body.detectCollisions)
                {
                    continue;
                }
                TuneBody(body, tuning);
                body.isKinematic = false;
                body.WakeUp();
            }
            TuneJoints(tuning);
        }

        private void TuneLiveBodies(MoveTuning tuning)
        {
            foreach (Rigidbody body in LiveBodies())
            {
                if (body != null && body.detectCollisions)
                {
                    TuneBody(body, tuning);
                }
            }
            TuneJoints(tuning);
        }

        /// <summary>
        /// Originals are saved only on a body's first tuning, so later tunings cannot overwrite
        /// them with tuned values. Values are only raised or lowered toward the limits: linear
        /// damping 0.1 becomes 0.3, while 0.5 stays 0.5.
        /// </summary>
        private void TuneBody(Rigidbody body, MoveTuning tuning)
        {
            if (tuning == MoveTuning.None)
            {
                return;
            }
            if (!HasBodyTuning(body))
            {
                bodyTuning.Add(new BodyTuning
                {
                    Body = body,
                    Interpolation = body.interpolation,
                    CollisionMode = body.collisionDetectionMode,
                    SolverIterations = body.solverIterations,
                    SolverVelocityIterations = body.solverVelocityIterations,
                    LinearDamping = body.linearDamping,
                    AngularDamping = body.angularDamping,
                    MaxDepenetration = body.maxDepenetrationVelocity
                });
            }
            body.solverIterations = Mathf.Max(body.solverIterations, MoveSolverIterations);
            body.solverVelocityIterations = Mathf.Max(body.solverVelocityIterations, MoveVelocityIterations);
            if (tuning == MoveTuning.Death)
            {
                return;
            }
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.linearDamping = Mathf.Max(body.linearDamping, 0.3f);
            body.angularDamping = Mathf.Max(body.angularDamping, 1.5f);
            body.maxDepenetrationVelocity = Mathf.Min(body.maxDepenetrationVelocity, 2f);
        }

        /// <summary>
        /// Applies to every joint, inactive ones included, saving each joint's original projection
        /// once.
        /// </summary>
        private void TuneJoints(MoveTuning tuning)
        {
            if (tuning == MoveTuning.None)
            {
                return;
            }
            float distance = tuning == MoveTuning.Held ? HeldProjectionDistance : FallProjectionDistance;
            float angle = tuning == MoveTuning.Held ? HeldProjectionAngle : FallProjectionAngle;
            foreach (CharacterJoint joint in GetComponentsInChildren<CharacterJoint>(true))
            {
                if (joint == null)
                {
                    continue;
                }
                if (!HasJointTuning(joint))
                {
                    jointTuning.Add(new JointTuning { Joint = joint, Projection = joint.enableProjection, Distance = joint.projectionDistance, Angle = joint.projectionAngle });
                }
                joint.enableProjection = true;
                joint.projectionDistance = distance;
                joint.projectionAngle = angle;
            }
        }

        private bool HasBodyTuning(Rigidbody body)
        {
            for (int i = 0; i < bodyTuning.Count; i++)
            {
                if (ReferenceEquals(bodyTuning[i].Body, body))
                {
                    return true;
                }
            }
            return false;
        }

        private bool HasJointTuning(CharacterJoint joint)
        {
            for (int i = 0; i < jointTuning.Count; i++)
            {
                if (ReferenceEquals(jointTuning[i].Joint, joint))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Puts every saved body and joint setting back and forgets them; Freeze calls it before
        /// making bodies kinematic.
        /// </summary>
        private void RestoreMoveTuning()
        {
            for (int i = 0; i < bodyTuning.Count; i++)
            {
                BodyTuning saved = bodyTuning[i];
                Rigidbody body = saved.Body;
                if (body == null)
                {
                    continue;
                }
                body.interpolation = saved.Interpolation;
                body.collisionDetectionMode = saved.CollisionMode;
                body.solverIterations = saved.SolverIterations;
                body.solverVelocityIterations = saved.SolverVelocityIterations;
                body.linearDamping = saved.LinearDamping;
                body.angularDamping = saved.AngularDamping;
                body.maxDepenetrationVelocity = saved.MaxDepenetration;
            }
            bodyTuning.Clear();
            for (int i = 0; i < jointTuning.Count; i++)
            {
                JointTuning saved = jointTuning[i];
                if (saved.Joint == null)
                {
                    continue;
                }
                saved.Joint.enableProjection = saved.Projection;
                saved.Joint.projectionDistance = saved.Distance;
                saved.Joint.projectionAngle = saved.Angle;
            }
            jointTuning.Clear();
        }
    }
}
