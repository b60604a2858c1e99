using System;

using UnityEngine;

namespace TheDeadRemain
{
    // Puts a dragging player's right hand on the grip of the carcass she is dragging.
    //
    // The drag is read from the player's ZDO (the dragged carcass, the body index and the grip in that
    // body's space), so every peer can place the hand. The hand is pulled by limb IK toward the grip,
    // limited to an arm's reach from the shoulder, and the weight eases in and out.
    internal sealed class HandIk : MonoBehaviour
    {
        private Animator animator;
        private Player player;
        private ZNetView nview;
        private Transform target;    // the transform the grip hangs off once resolved; null = no IK at all
        private Vector3 grip;        // the grip, in that transform's own space
        private Vector3 lastPoint;   // where that was last
        private float weight;        // how much of it this frame is yes: eases in and out
        private float nextResolve;
        private bool applied;        // was last OnAnimatorIK given an answer for the hand

        // How far the hand reaches for a grip, measured from the shoulder, per unit of her scale.
        private const float Reach = 0.62f;

        // How fast the weight moves, so the hand does not pop to the grip or off it.
        private const float BlendPerSecond = 4f;
        // How often a FOREIGN hand re-reads the drag (the owner's own drag is followed every frame).
        private const float ResolveEvery = 0.2f;

        /// <summary>
        /// A missing drag, an unknown carcass or a body index out of range leaves target null, and
        /// OnAnimatorIK then eases the hand off.
        /// </summary>
        private void Resolve(ZDO zdo)
        {
            ZDOID carcassId = zdo.GetZDOID(ZdoKeys.DragCarcass);
            Carcass carcass;
            if (carcassId.IsNone() || !CarcassRegistry.TryGet(carcassId, out carcass))
            {
                target = null;
                return;
            }

            int index = zdo.GetInt(ZdoKeys.DragBody, -1);
            Rigidbody[] bodies = carcass.AllBodies;
            Rigidbody body = bodies != null && index >= 0 && index < bodies.Length ? bodies[index] : null;
            target = body != null ? body.transform : null;
            grip = zdo.GetVec3(ZdoKeys.DragGrip, Vector3.zero);
        }

        private void Update()
        {
            try
            {
                if (player == null) return;
                if (nview == null) nview = Reflect.NView(player);
                // A view that is gone clears the target, so the hand lets go instead of holding
                // on.
                if (nview == null || !nview.IsValid()) { target = null; return; }

                float now = Time.time;
                // Only foreign players are throttled. The owner resolves every frame; nextResolve
                // is still written for it but never read.
                if (!nview.IsOwner() && now < nextResolve) return;
                nextResolve = now + ResolveEvery;

                Resolve(nview.GetZDO());
            }
            catch (Exception e)
            {
                // After a failure the target is cleared, so the weight eases out rather than
                // holding a stale grip.
                target = null;
                Plugin.LogOnce("hand-ik-resolve", "The Dead Remain: the drag hand IK could not find its grip ("
                    + e.Message + ").");
            }
        }

        private void OnAnimatorIK(int layerIndex)
        {
            try
            {
                // IK is applied on the base layer only. Rigs that are not humanoid have no hand
                // goals to set.
                if (layerIndex != 0 || animator == null || !animator.isHuman) return;

                bool wanted = target != null && player != null && !player.IsDead();
                // At 4 per second, going from 0 to full weight, or back, takes 0.25 s.
                weight = Mathf.MoveTowards(weight, wanted ? 1f : 0f, BlendPerSecond * Time.deltaTime);
                // Zero weights are written once when the hand lets go, not every frame.
                if (weight <= 0f)
                {
                    if (!applied) return;
                    applied = false;
                    animator.SetIKPositionWeight(AvatarIKGoal.RightHand, 0f);
                    animator.SetIKRotationWeight(AvatarIKGoal.RightHand, 0f);
                    animator.SetIKHintPositionWeight(AvatarIKHint.RightElbow, 0f);
                    return;
                }

                Transform shoulder = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                if (shoulder == null) return;

                // lastPoint keeps the grip's last world position, so the hand fades out from where
                // it was after the target is lost.
                if (target != null) lastPoint = target.TransformPoint(grip);
                Vector3 toGrip = lastPoint - shoulder.position;
                // Reach scales with height, floored at 0.1. At scale 1 the hand reaches 0.62 from
                // the shoulder; at scale 1.5 it reaches 0.93.
                float maxReach = Reach * Mathf.Max(0.1f, transform.lossyScale.y);
                float distance = toGrip.magnitude;
                // With the grip on the shoulder there is no direction to divide out, so the body's
                // forward is used.
                Vector3 dir = distance > 0.0001f ? toGrip / distance : transform.forward;
                // Past the reach the hand stops at the end of the arm, pointed at the grip.
                Vector3 point = distance > maxReach ? shoulder.position + dir * maxReach : lastPoint;

                applied = true;
                animator.SetIKPositionWeight(AvatarIKGoal.RightHand, weight);
                animator.SetIKPosition(AvatarIKGoal.RightHand, point);
                // The rotation follows at 40% of the position weight, so the wrist only partly
                // turns toward the grip.
                animator.SetIKRotationWeight(AvatarIKGoal.RightHand, weight * 0.4f);
                animator.SetIKRotation(AvatarIKGoal.RightHand, Quaternion.LookRotation(dir, transform.up));
                // the elbow is hinted out to the side and slightly back of the line from shoulder to hand
                animator.SetIKHintPositionWeight(AvatarIKHint.RightElbow, weight * 0.5f);
                animator.SetIKHintPosition(AvatarIKHint.RightElbow, (shoulder.position + point) * 0.5f
                    + transform.right * 0.2f - transform.forward * 0.1f);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("hand-ik", "The Dead Remain: the drag hand IK threw (" + e.Message + ").");
            }
        }

        internal static void AddTo(Player player)
        {
            if (player == null) return;

            Animator animator = player.GetComponentInChildren<Animator>();
            if (animator == null) return;
            // One component per animator, so calling this again is a no-op.
            if (animator.GetComponent<HandIk>() != null) return;

            // Added on the Animator's own object, because Unity sends OnAnimatorIK only to scripts
            // on that object.
            HandIk ik = animator.gameObject.AddComponent<HandIk>();
            ik.animator = animator;
            ik.player = player;
        }
    }
}
