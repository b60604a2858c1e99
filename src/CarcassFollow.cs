/*
 * Non-owner side of a move. Each frame FollowPose eases the bodies toward the last pose received
 * from the owner, held in puppetPositions and puppetRotations. A body whose ancestor body is in
 * the same piece is placed rigidly relative to that parent, using the offset between them in the
 * target pose, so only the top body of each chain is smoothed and limbs keep their shape.
 * BuildFollowParents and BodyAncestor build that parent table, which BuildIslands discards
 * whenever the pieces change.
 */
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        /// <summary>
        /// The blend factor 1 - exp(-12 × dt) is independent of frame rate: at 60 fps it is about
        /// 0.18 of the remaining distance per frame. A root snaps when it is more than 3 m off, or
        /// when the final pose has been known for 2 s. The follow finishes once the pose is final
        /// and every root is within 1 cm, or a snap happened.
        /// </summary>
        private void FollowPose(ZDO zdo, float now)
        {
            int n = bodies.Length;
            if (followParent == null || followParent.Length != n)
            {
                BuildFollowParents();
            }
            if (followFromPositions == null || followFromPositions.Length != n)
            {
                followFromPositions = new Vector3[n];
                followFromRotations = new Quaternion[n];
            }
            // Starting poses are read before anything moves, because placing a parent transform
            // drags its child transforms along.
            for (int i = 0; i < n; i++)
            {
                if (bodies[i] == null)
                {
                    continue;
                }
                Transform t = bodies[i].transform;
                followFromPositions[i] = t.position;
                followFromRotations[i] = t.rotation;
            }
            float blend = 1f - Mathf.Exp(-PuppetSharpness * Time.deltaTime);
            bool snap = puppetFinal && now - puppetFinalSince >= PuppetFinalSeconds;
            float worstSqr = 0f;
            // BodyAncestor only returns lower indices, so a parent is always placed before the
            // children that are positioned relative to it.
            for (int i = 0; i < n; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null)
                {
                    continue;
                }
                Transform t = body.transform;
                int parent = followParent[i];
                Rigidbody parentBody = parent >= 0 ? bodies[parent] : null;
                if (parentBody != null)
                {
                    Transform parentTransform = parentBody.transform;
                    Quaternion inverse = Quaternion.Inverse(puppetRotations[parent]);
                    // Child world pose = parent's current pose combined with the child's pose
                    // relative to the parent in the target.
                    t.SetPositionAndRotation(
                        parentTransform.position + parentTransform.rotation * (inverse * (puppetPositions[i] - puppetPositions[parent])),
                        parentTransform.rotation * (inverse * puppetRotations[i]));
                }
                else
                {
                    Vector3 target = puppetPositions[i];
                    Vector3 from = followFromPositions[i];
                    float distanceSqr = (target - from).sqrMagnitude;
                    if (distanceSqr > worstSqr)
                    {
                        worstSqr = distanceSqr;
                    }
                    if (snap || distanceSqr > PuppetSnapSqr)
                    {
                        t.SetPositionAndRotation(target, puppetRotations[i]);
                    }
                    else
                    {
                        t.SetPositionAndRotation(Vector3.Lerp(from, target, blend), Quaternion.Slerp(followFromRotations[i], puppetRotations[i], blend));
                    }
                }
            }
            // The bodies are kinematic while following, so their physics pose is copied from the
            // transforms by hand.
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
            if (puppetFinal && (snap || worstSqr < PuppetDoneSqr))
            {
                FinishPuppet(zdo);
            }
        }

        /// <summary>
        /// A body follows its nearest ancestor body only when both are in the same island, or when
        /// island data is missing. A body cut off into another piece is smoothed on its own.
        /// </summary>
        private void BuildFollowParents()
        {
            int n = bodies.Length;
            followParent = new int[n];
            bool haveIslands = islandOf != null && islandOf.Length == n;
            for (int i = 0; i < n; i++)
            {
                followParent[i] = -1;
                if (bodies[i] == null)
                {
                    continue;
                }
                int ancestor = BodyAncestor(i);
                if (ancestor < 0)
                {
                    continue;
                }
                if (!haveIslands || islandOf[i] < 0 || islandOf[i] == islandOf[ancestor])
                {
                    followParent[i] = ancestor;
                }
            }
        }

        /// <summary>
        /// Walks up the transform parents until the carcass root and returns the first ancestor
        /// that is a body with a lower index. Returns -1 if none is found. The inner scan makes it
        /// quadratic in the body count, but it only runs when the parent table is rebuilt.
        /// </summary>
        private int BodyAncestor(int index)
        {
            Transform root = transform;
            for (Transform t = bodies[index].transform.parent; t != null; t = t.parent)
            {
                for (int i = 0; i < index; i++)
                {
                    if (bodies[i] != null && bodies[i].transform == t)
                    {
                        return i;
                    }
                }
                if (t == root)
                {
                    break;
                }
            }
            return -1;
        }
    }
}
