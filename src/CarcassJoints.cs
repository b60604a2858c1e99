/*
 * Closes gaps that open between jointed bodies by moving each child body so its joint anchor lands
 * on its parent's anchor. CloseJointGaps is the guarded entry point: it defers the work until
 * after start and logs exceptions. CloseJointGapsNow orders bodies parent-first, moves each child
 * by its gap while keeping that child's own child bodies in place, pulls far-off inert bodies back
 * toward their rest spot, and then syncs the rigidbodies. HealFollowTarget runs the same pass on a
 * received pose without disturbing the current bodies. HealAfterLoad, KeepInertBodiesStill and
 * ReframeJointsIfScaled are the load-time steps.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        /// <summary>
        /// Returns the largest distance moved in metres, or 0. Before start it only sets
        /// healAfterStart, so HealAfterLoad heals later.
        /// </summary>
        private float CloseJointGaps(string where)
        {
            int total = bodies != null ? bodies.Length : 0;
            if (total == 0 || !IsValid)
            {
                return 0f;
            }
            if (!afterStart)
            {
                healAfterStart = true;
                return 0f;
            }
            try
            {
                return CloseJointGapsNow(where, total, true);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("joint-heal", "The Dead Remain: closing a carcass's joint gaps threw (" + ex.GetType().Name + ": " + ex.Message + ").\n" + ex.StackTrace);
                return 0f;
            }
        }

        /// <summary>
        /// record false skips session counters, lastHeal and logging, for heals on a pose that is
        /// not shown.
        /// </summary>
        private float CloseJointGapsNow(string where, int n, bool record)
        {
            if (healParent == null || healParent.Length != n)
            {
                healParent = new int[n];
                healOrder = new int[n];
                healChildren = new int[n];
                healLive = new bool[n];
                healJoint = new CharacterJoint[n];
                healChildPositions = new Vector3[n];
                healChildRotations = new Quaternion[n];
            }
            Rigidbody[] live = LiveBodies();
            JointRest rest = JointRest.For(gameObject, bodies);
            for (int i = 0; i < n; i++)
            {
                Rigidbody body = bodies[i];
                // A body is live only when it exists, collides, is active and is in the ragdoll's
                // live set; dead bodies are never healed against.
                healLive[i] = body != null && body.detectCollisions && body.gameObject.activeInHierarchy && Array.IndexOf(live, body) >= 0;
                healParent[i] = -1;
                healJoint[i] = null;
            }
            // Each live body's parent is the first of its joints that connects to another live
            // body; any later joints are ignored.
            for (int i = 0; i < n; i++)
            {
                if (!healLive[i])
                {
                    continue;
                }
                HealJoints.Clear();
                bodies[i].GetComponents<CharacterJoint>(HealJoints);
                for (int j = 0; j < HealJoints.Count; j++)
                {
                    CharacterJoint joint = HealJoints[j];
                    int parent = joint != null && joint.connectedBody != null ? Array.IndexOf(bodies, joint.connectedBody) : -1;
                    if (parent >= 0 && parent != i && healLive[parent])
                    {
                        healParent[i] = parent;
                        healJoint[i] = joint;
                        break;
                    }
                }
            }
            HealJoints.Clear();

            // Breadth-first order from the roots, so every parent is healed before its children
            // measure against it. Bodies whose parents loop without reaching a root are never
            // ordered; ordered < n keeps healOrder in range.
            int ordered = 0;
            for (int i = 0; i < n; i++)
            {
                if (healLive[i] && healParent[i] < 0)
                {
                    healOrder[ordered++] = i;
                }
            }
            // Example: parents [-1, 0, 0, 1] give the order 0, 1, 2, 3.
            for (int k = 0; k < ordered; k++)
            {
                for (int i = 0; i < n; i++)
                {
                    if (healParent[i] == healOrder[k] && ordered < n)
                    {
                        healOrder[ordered++] = i;
                    }
                }
            }

            float worst = 0f;
            string worstName = null;
            int healed = 0;
            for (int k = 0; k < ordered; k++)
            {
                int i = healOrder[k];
                int parent = healParent[i];
                if (parent < 0)
                {
                    continue;
                }
                Vector3 anchor;
                Vector3 connected;
                if (rest == null || !rest.TryGet(i, parent, out anchor, out connected))
                {
                    anchor = healJoint[i].anchor;
                    connected = healJoint[i].connectedAnchor;
                }
                // The gap is the parent's connected anchor in world space minus this body's anchor
                // in world space, and MoveOnto shifts the body by exactly that.
                float gap = MoveOnto(i, bodies[parent].transform.TransformPoint(connected) - bodies[i].transform.TransformPoint(anchor), n);
                if (gap <= 0f)
                {
                    continue;
                }
                healed++;
                if (gap > worst)
                {
                    worst = gap;
                    worstName = bodies[i].name + " -> " + bodies[parent].name;
                }
            }

            // Inert bodies whose rest-table parent is live are moved back only when clearly
            // detached. With Size 2 the limit is 2 m, so a body 3 m off returns and one 1.5 m off
            // stays.
            int inert = 0;
            float inertWorst = 0f;
            if (rest != null)
            {
                float limit = InertRepairSizes * Mathf.Max(1f, Size);
                for (int i = 0; i < n; i++)
                {
                    if (healLive[i] || bodies[i] == null)
                    {
                        continue;
                    }
                    int parent = rest.Parent[i];
                    if (parent < 0 || parent >= n || !healLive[parent])
                    {
                        continue;
                    }
                    Vector3 gap = bodies[parent].transform.TransformPoint(rest.Rest[i]) - bodies[i].transform.TransformPoint(rest.Anchor[i]);
                    if (gap.sqrMagnitude <= limit * limit)
                    {
                        continue;
                    }
                    inertWorst = Mathf.Max(inertWorst, gap.magnitude);
                    MoveOnto(i, gap, n);
                    inert++;
                }
            }
            if (healed == 0 && inert == 0)
            {
                return 0f;
            }
            // Transforms were moved directly, so the physics pose is copied from them; without
            // this the next physics step would put the bodies back.
            for (int i = 0; i < n; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null)
                {
                    continue;
                }
                body.position = body.transform.position;
                body.rotation = body.transform.rotation;
            }
            // Cached gaps are now stale.
            gapJoints = null;
            float largest = Mathf.Max(worst, inertWorst);
            if (!record)
            {
                return largest;
            }
            HealsThisSession++;
            LargestHealThisSession = Mathf.Max(LargestHealThisSession, largest);
            lastHeal = largest;
            lastHealWhere = where;
            if (Plugin.LogEvents && (largest >= HealLogMetres || inert > 0))
            {
                Plugin.Event("heal " + Species + " " + Id + " (" + where + "): " + healed + " joint(s), largest " + Metres(worst) +
                    (worstName != null ? " (" + worstName + ")" : "") +
                    (inert > 0 ? ", " + inert + " inert body(ies) back on the stump (" + Metres(inertWorst) + ")" : "") +
                    (rest == null ? ", live anchors" : ""));
            }
            return largest;
        }

        /// <summary>
        /// Shifts one body by the gap and restores the world pose of every live body below it in
        /// the transform hierarchy, so only this body moves. Those children are then healed against
        /// its new position later in the order. Returns the distance, or 0 for gaps of 1 mm or
        /// less.
        /// </summary>
        private float MoveOnto(int index, Vector3 gap, int n)
        {
            float distance = gap.magnitude;
            if (distance <= HealEpsilon)
            {
                return 0f;
            }
            Transform moved = bodies[index].transform;
            int kids = 0;
            for (int i = 0; i < n; i++)
            {
                if (i == index || !healLive[i] || bodies[i] == null || !bodies[i].transform.IsChildOf(moved))
                {
                    continue;
                }
                healChildren[kids] = i;
                healChildPositions[kids] = bodies[i].transform.position;
                healChildRotations[kids] = bodies[i].transform.rotation;
                kids++;
            }
            moved.position += gap;
            for (int k = 0; k < kids; k++)
            {
                bodies[healChildren[k]].transform.SetPositionAndRotation(healChildPositions[k], healChildRotations[k]);
            }
            return distance;
        }

        /// <summary>
        /// Saves the real pose, applies the puppet target, heals it without recording, copies the
        /// healed result back into the target, and always restores the real pose in finally.
        /// Nothing changes unless a gap was actually closed.
        /// </summary>
        private void HealFollowTarget()
        {
            int total = bodies != null ? bodies.Length : 0;
            if (total == 0 || !afterStart || !IsValid || puppetPositions == null || puppetPositions.Length != total)
            {
                return;
            }
            if (keepPositions == null || keepPositions.Length != total)
            {
                keepPositions = new Vector3[total];
                keepRotations = new Quaternion[total];
            }
            for (int i = 0; i < total; i++)
            {
                if (bodies[i] == null)
                {
                    continue;
                }
                Transform t = bodies[i].transform;
                keepPositions[i] = t.position;
                keepRotations[i] = t.rotation;
            }
            try
            {
                SetBodies(puppetPositions, puppetRotations);
                float gap = CloseJointGapsNow("follow", total, false);
                if (gap <= 0f)
                {
                    return;
                }
                for (int i = 0; i < total; i++)
                {
                    if (bodies[i] == null)
                    {
                        continue;
                    }
                    Transform t = bodies[i].transform;
                    puppetPositions[i] = t.position;
                    puppetRotations[i] = t.rotation;
                }
                followHeals++;
                followHealWorst = Mathf.Max(followHealWorst, gap);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("joint-heal-follow", "The Dead Remain: healing a followed pose threw (" + ex.GetType().Name + ": " + ex.Message + ").\n" + ex.StackTrace);
            }
            finally
            {
                SetBodies(keepPositions, keepRotations);
            }
        }

        /// <summary>
        /// Bodies that no longer collide but still simulate are stopped and made kinematic, so they
        /// do not drift on their own.
        /// </summary>
        private void KeepInertBodiesStill()
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null || body.detectCollisions || body.isKinematic)
                {
                    continue;
                }
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }
        }

        /// <summary>
        /// A puppet heals its follow target every time. The load heal runs once, only for a frozen,
        /// settled, still carcass below bone stage. It is stored back only on the owner when over 2
        /// cm and DismembermentMissedHere is false. Skins are refitted when over 10 cm.
        /// </summary>
        private void HealAfterLoad()
        {
            if (puppet && Moving)
            {
                HealFollowTarget();
            }
            if (!healAfterStart)
            {
                return;
            }
            healAfterStart = false;
            if (!frozen || !Settled || Moving || puppet || Stage >= Stages.Bones)
            {
                return;
            }
            float gap = CloseJointGaps("load");
            if (gap > HealWriteMetres && IsOwner)
            {
                ZDO zdo = NView.GetZDO();
                if (DismembermentMissedHere(zdo))
                {
                    if (Plugin.LogEvents)
                    {
                        Plugin.Event("heal " + Species + " " + Id + " (load) not stored: Dismemberment's cut or sever is not applied on this peer");
                    }
                }
                else
                {
                    WritePose(zdo, ZdoKeys.Pose);
                }
            }
            if (gap > RefitAfterHealMetres)
            {
                RefitSkins();
            }
        }

        /// <summary>
        /// Returns true when the ZDO records a cut, meaning the cut normal's squared length exceeds
        /// 0.5, yet the bodies still form one island. It also returns true when a severed bone name
        /// is stored yet every body is still live. Otherwise it returns false.
        /// </summary>
        private bool DismembermentMissedHere(ZDO zdo)
        {
            bool cut = zdo.GetVec3(ZdoKeys.DismembermentCutNormal, Vector3.zero).sqrMagnitude > 0.5f;
            bool severed = zdo.GetString(ZdoKeys.DismembermentBone, "").Length > 0;
            if (!cut && !severed)
            {
                return false;
            }
            if (cut)
            {
                BuildIslands();
                if (islandCount <= 1)
                {
                    return true;
                }
            }
            if (!severed)
            {
                return false;
            }
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] != null && !IsLiveBody(bodies[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs only when the root scale differs from the prefab scale, or from one when no rest
        /// table exists. Each active joint with a connected body has it cleared and set again;
        /// reframed records whether any joint was touched.
        /// </summary>
        private void ReframeJointsIfScaled()
        {
            JointRest rest = JointRest.For(gameObject, bodies);
            Vector3 prefabScale = rest != null ? rest.RootScale : Vector3.one;
            if ((transform.localScale - prefabScale).sqrMagnitude < 1e-6f)
            {
                return;
            }
            CharacterJoint[] joints = GetComponentsInChildren<CharacterJoint>(false);
            int count = 0;
            for (int i = 0; i < joints.Length; i++)
            {
                CharacterJoint joint = joints[i];
                if (joint == null)
                {
                    continue;
                }
                Rigidbody connected = joint.connectedBody;
                if (connected == null)
                {
                    continue;
                }
                joint.connectedBody = null;
                joint.connectedBody = connected;
                count++;
            }
            reframed = count > 0;
            if (Plugin.LogEvents && reframed)
            {
                Plugin.Event("reframe " + Species + " " + Id + ": " + count + " joint(s) at scale " +
                    transform.localScale.x.ToString("0.###", CultureInfo.InvariantCulture) + " (prefab " +
                    prefabScale.x.ToString("0.###", CultureInfo.InvariantCulture) + ")");
            }
        }
    }
}
