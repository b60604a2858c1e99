/*
 * Picks the point where a drag grips a carcass body. RayGrip casts the camera's forward ray
 * against one body's own colliders, and NearestBody finds the live, colliding body closest to a
 * point. Both fill one static collider list, cleared before each fill and at the end.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        private static readonly List<Collider> GripColliders = new List<Collider>();

        /// <summary>
        /// Tests only colliders whose attachedRigidbody is this body, so child bodies' colliders
        /// are skipped, within 50 m, and keeps the nearest hit. Returns false with point at zero
        /// when nothing is hit.
        /// </summary>
        internal bool RayGrip(Rigidbody body, out Vector3 point)
        {
            point = Vector3.zero;
            if (body == null || GameCamera.instance == null)
            {
                return false;
            }
            Transform cam = GameCamera.instance.transform;
            Ray ray = new Ray(cam.position, cam.forward);
            float bestDistance = float.MaxValue;
            bool found = false;
            GripColliders.Clear();
            body.GetComponentsInChildren<Collider>(false, GripColliders);
            for (int i = 0; i < GripColliders.Count; i++)
            {
                Collider col = GripColliders[i];
                RaycastHit hit;
                if (col == null || !col.enabled || col.isTrigger || col.attachedRigidbody != body)
                {
                    continue;
                }
                if (!col.Raycast(ray, out hit, 50f) || hit.distance >= bestDistance)
                {
                    continue;
                }
                bestDistance = hit.distance;
                point = hit.point;
                found = true;
            }
            GripColliders.Clear();
            return found;
        }

        /// <summary>
        /// For each live, colliding body, takes the closest point on each of its own colliders; a
        /// body without usable colliders falls back to its world centre of mass. Returns null with
        /// point equal to from when no body qualifies.
        /// </summary>
        internal Rigidbody NearestBody(Vector3 from, out Vector3 point)
        {
            point = from;
            Rigidbody nearest = null;
            float bestSqr = float.MaxValue;
            foreach (Rigidbody body in LiveBodies())
            {
                if (body == null || !body.detectCollisions)
                {
                    continue;
                }
                GripColliders.Clear();
                body.GetComponentsInChildren<Collider>(false, GripColliders);
                bool hadCollider = false;
                for (int i = 0; i < GripColliders.Count; i++)
                {
                    Collider col = GripColliders[i];
                    if (col == null || !col.enabled || col.isTrigger || col.attachedRigidbody != body)
                    {
                        continue;
                    }
                    hadCollider = true;
                    Vector3 closest = col.ClosestPoint(from);
                    float distanceSqr = (closest - from).sqrMagnitude;
                    if (distanceSqr < bestSqr)
                    {
                        bestSqr = distanceSqr;
                        nearest = body;
                        point = closest;
                    }
                }
                if (!hadCollider)
                {
                    Vector3 com = body.worldCenterOfMass;
                    float distanceSqr = (com - from).sqrMagnitude;
                    if (distanceSqr < bestSqr)
                    {
                        bestSqr = distanceSqr;
                        nearest = body;
                        point = com;
                    }
                }
            }
            GripColliders.Clear();
            return nearest;
        }
    }
}
