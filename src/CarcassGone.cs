/*
 * Ends and settles a carcass on its owner. Gone and RevertToVanilla remove it through the network
 * scene, with loot and the remove effect. UpdateSettle samples the simulated bodies until they are
 * quiet, the timeout passes, or a pending butcher can go ahead. Settle then either reverts the
 * carcass (water, ship, ward) or freezes the bodies, heals joint gaps, writes the pose to the ZDO
 * and, after a drag, clears the move. Hold and TryReleaseHold keep bodies kinematic while their
 * zone is unloaded or start has not run; release restarts the settle timers so the timeout counts
 * from then.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        /// <summary>
        /// Removing is set before anything else, so re-entrant calls and every RPC handler stop at
        /// once. Loot and effect errors are logged but do not stop the removal. Stage 3 and the
        /// stage event are raised before the destroy so listeners see the final state.
        /// </summary>
        internal void Gone(string reason, bool dropLoot)
        {
            if (Removing || !IsOwner)
            {
                return;
            }
            Removing = true;
            try
            {
                if (dropLoot)
                {
                    CarcassLoot.DropRemaining(this);
                }
                PlayRemoveEffect();
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("carcass-gone", "The Dead Remain: removing a carcass threw (" + ex.Message + ").");
            }
            Stage = 3;
            FeedProgress = 0f;
            CarcassEvents.RaiseStageChanged(this);
            if (Plugin.LogEvents)
            {
                Plugin.Event("gone " + Species + " " + Id + " (" + reason + ")");
            }
            // Uses the network scene's destroy when a scene exists, and a plain Unity Destroy
            // otherwise.
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
                return;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// Plays the ragdoll's own remove effect at the tracked centre, when the ragdoll has one.
        /// </summary>
        internal void PlayRemoveEffect()
        {
            if (Ragdoll != null && Ragdoll.m_removeEffect != null)
            {
                Ragdoll.m_removeEffect.Create(Center, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
        }

        /// <summary>
        /// Samples every 0.25 s. Centre speed is the distance moved since the last sample divided
        /// by the elapsed time, so 0.05 m in 0.25 s is 0.2 m/s, a slow sample. Kinematic,
        /// non-colliding, inactive and sleeping bodies do not count against quiet. Settles after 1
        /// s of quiet, once SettleTimeoutSeconds has passed since spawn or release, or as soon as a
        /// pending butcher is ready.
        /// </summary>
        private void UpdateSettle(float now)
        {
            if (now < nextSettleCheck)
            {
                return;
            }
            nextSettleCheck = now + SettleCheckInterval;
            Vector3 center = LiveCenter();
            // The 0.01 s floor keeps two samples in the same instant from dividing by zero.
            centerSpeed = Vector3.Distance(center, Center) / Mathf.Max(now - lastSettleCheck, 0.01f);
            slowChecks = centerSpeed <= ButcherCenterSpeed ? slowChecks + 1 : 0;
            lastSettleCheck = now;
            Center = center;
            bool quiet = true;
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null || body.isKinematic || !body.detectCollisions || !body.gameObject.activeInHierarchy || body.IsSleeping())
                {
                    continue;
                }
                if (body.linearVelocity.sqrMagnitude < SettledSpeedSqr && body.angularVelocity.sqrMagnitude < SettledSpinSqr)
                {
                    continue;
                }
                quiet = false;
                break;
            }
            // One moving sample resets the quiet time to zero.
            quietFor = quiet ? quietFor + SettleCheckInterval : 0f;
            if (quietFor >= QuietSecondsToSettle || now - spawnTime >= TdrConfig.SettleTimeoutSeconds.Value || (butcherPending && ReadyToButcher()))
            {
                Settle();
            }
        }

        /// <summary>
        /// Butchering may force a settle only when the carcass is not held or dragged, has had two
        /// slow samples and a second of life, and rests on the ground.
        /// </summary>
        private bool ReadyToButcher()
        {
            return !held && !Dragging && slowChecks >= ButcherSlowChecks && Time.time - spawnTime >= ButcherMinSeconds && RestsOnGround();
        }

        /// <summary>
        /// Takes the active, enabled, non-trigger collider with the lowest bottom, then casts down
        /// from 0.1 m above its top over its height plus 1 m, against restMask. The carcass rests
        /// when the gap between that bottom and the ground is at most 0.25 m: bottom at 10.1 and
        /// ground at 10.0 passes.
        /// </summary>
        private bool RestsOnGround()
        {
            Bounds lowest = default(Bounds);
            bool found = false;
            ColliderBuffer.Clear();
            GetComponentsInChildren<Collider>(false, ColliderBuffer);
            for (int i = 0; i < ColliderBuffer.Count; i++)
            {
                Collider col = ColliderBuffer[i];
                if (col == null || !col.enabled || col.isTrigger)
                {
                    continue;
                }
                Bounds bounds = col.bounds;
                if (!found || bounds.min.y < lowest.min.y)
                {
                    lowest = bounds;
                    found = true;
                }
            }
            ColliderBuffer.Clear();
            if (!found)
            {
                return false;
            }
            Vector3 from = new Vector3(lowest.center.x, lowest.max.y + 0.1f, lowest.center.z);
            Vector3 ground;
            if (!GroundBelow(from, lowest.size.y + 1f, restMask, out ground))
            {
                return false;
            }
            return lowest.min.y - ground.y <= GroundContactGap;
        }

        /// <summary>
        /// Owner-only and runs once. The revert reason is checked first on the live centre; the
        /// ward test applies only to a carcass still moving from a drag, and only when
        /// DragIntoWards is off. Bodies are frozen before healing and before the pose is written,
        /// so the stored pose is the healed, frozen one. A pending butcher runs last, after Settled
        /// is set.
        /// </summary>
        internal void Settle()
        {
            if (Settled || Removing || !IsOwner)
            {
                return;
            }
            Vector3 center = LiveCenter();
            string revert = RevertReason(center);
            if (revert == null && Moving && !TdrConfig.DragIntoWards.Value && WardCheck.InsideEnabledWard(center))
            {
                revert = "dragged into a ward";
            }
            if (revert != null)
            {
                RevertToVanilla(revert);
                return;
            }
            bool wasMoving = Moving;
            // After a drag the root is placed at the held piece's centre rather than at the whole
            // carcass's centre.
            Vector3 position = wasMoving ? MovePosition() : center;
            Freeze();
            CloseJointGaps(wasMoving ? "settle after a drag" : "settle");
            ZDO zdo = NView.GetZDO();
            WritePose(zdo, ZdoKeys.Pose);
            if (wasMoving)
            {
                FinishOwnerMove(zdo, position);
            }
            if (!zdo.Distant)
            {
                zdo.SetDistant(true);
            }
            zdo.Set(ZdoKeys.Center, center);
            Center = center;
            Biome = CarcassFactory.BiomeAt(center);
            Settled = true;
            if (Plugin.LogEvents)
            {
                Plugin.Event("settled " + Species + " " + Id + " after " + (Time.time - spawnTime).ToString("0.0", CultureInfo.InvariantCulture) +
                    " s at " + center.ToString("F1", CultureInfo.InvariantCulture) +
                    (butcherPending ? " (to butcher)" : "") +
                    (wasMoving ? " after a drag, " + MovedLine(position) : ""));
            }
            if (butcherPending)
            {
                butcherPending = false;
                CarcassLoot.Butcher(this);
            }
        }

        /// <summary>
        /// May settle first, which can revert and remove the carcass; in that case no freeze
        /// follows.
        /// </summary>
        internal void EnsureFrozen()
        {
            if (IsOwner && !Settled)
            {
                Settle();
            }
            if (!Removing)
            {
                Freeze();
            }
        }

        /// <summary>
        /// A liquid level above -9000 is treated as liquid present. Underwater means the centre is
        /// 0.6 m or more below the surface. Floating means the centre is less than 0.5 m above the
        /// surface over water deeper than 0.9 m: with the surface at 30 and ground at 28.5 (depth
        /// 1.5), a centre at 30.2 floats. With no ground found within 60 m the depth counts as 60.
        /// Ship means a vehicle-layer collider within 2.5 m below a point 0.5 m above the centre.
        /// </summary>
        private string RevertReason(Vector3 center)
        {
            float liquid = Floating.GetLiquidLevel(center, 1f, LiquidType.All);
            if (liquid > -9000f)
            {
                if (center.y <= liquid - 0.6f)
                {
                    return "underwater";
                }
                Vector3 ground;
                float depth = GroundBelow(center + Vector3.up, 60f, groundMask, out ground) ? liquid - ground.y : 60f;
                if (center.y < liquid + 0.5f && depth > 0.9f)
                {
                    return "floating";
                }
            }
            Vector3 deck;
            if (vehicleMask != 0 && GroundBelow(center + Vector3.up * 0.5f, 2.5f, vehicleMask, out deck))
            {
                return "ship";
            }
            return null;
        }

        /// <summary>
        /// Nearest downward hit that is not part of this carcass. When nothing is hit, point stays
        /// equal to from and the result is false.
        /// </summary>
        internal bool GroundBelow(Vector3 from, float distance, int mask, out Vector3 point)
        {
            point = from;
            int count = Physics.RaycastNonAlloc(from, Vector3.down, RayHits, distance, mask, QueryTriggerInteraction.Ignore);
            float bestDistance = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                Collider col = RayHits[i].collider;
                if (col == null || col.transform.IsChildOf(transform) || RayHits[i].distance >= bestDistance)
                {
                    continue;
                }
                bestDistance = RayHits[i].distance;
                point = RayHits[i].point;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Removes the carcass without going through Gone: it drops loot through DropAll, plays the
        /// effect and destroys the object through the network scene.
        /// </summary>
        private void RevertToVanilla(string reason)
        {
            Removing = true;
            try
            {
                CarcassLoot.DropAll(this, 1f);
                PlayRemoveEffect();
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("carcass-revert", "The Dead Remain: reverting a carcass threw (" + ex.Message + ").");
            }
            if (Plugin.LogEvents)
            {
                Plugin.Event("revert " + Species + " " + Id + " (" + reason + ")");
            }
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Makes every simulating body kinematic with zero velocity and records its collision mode.
        /// Continuous modes are switched to Discrete because Unity does not support them on
        /// kinematic bodies. Bodies that were already kinematic are not recorded, so they stay
        /// kinematic on release.
        /// </summary>
        private void Hold(string why = "zone not loaded")
        {
            held = true;
            heldBodies = new List<KeyValuePair<Rigidbody, CollisionDetectionMode>>(bodies.Length);
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null || body.isKinematic)
                {
                    continue;
                }
                heldBodies.Add(new KeyValuePair<Rigidbody, CollisionDetectionMode>(body, body.collisionDetectionMode));
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                if (body.collisionDetectionMode == CollisionDetectionMode.Continuous ||
                    body.collisionDetectionMode == CollisionDetectionMode.ContinuousDynamic)
                {
                    body.collisionDetectionMode = CollisionDetectionMode.Discrete;
                }
                body.isKinematic = true;
            }
            CarcassRegistry.MarkFrozen(ragdollInstanceId);
            if (Plugin.LogEvents)
            {
                Plugin.Event("hold " + Species + " " + Id + " (" + why + ")");
            }
        }

        /// <summary>
        /// Waits until start has run and the zone at the centre is loaded. Joint gaps are closed
        /// first when mid-move. Only recorded bodies that are still live are made dynamic again, so
        /// a body that went inert while held stays kinematic.
        /// </summary>
        private void TryReleaseHold(float now)
        {
            if (!afterStart)
            {
                return;
            }
            if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(Center))
            {
                return;
            }
            held = false;
            if (Moving)
            {
                CloseJointGaps("release mid-move");
            }
            if (heldBodies != null)
            {
                for (int i = 0; i < heldBodies.Count; i++)
                {
                    Rigidbody body = heldBodies[i].Key;
                    if (body == null || !IsLiveBody(body))
                    {
                        continue;
                    }
                    body.isKinematic = false;
                    body.collisionDetectionMode = heldBodies[i].Value;
                }
                heldBodies = null;
            }
            CarcassRegistry.Unfreeze(ragdollInstanceId);
            // Restarts the settle timeout and speed sampling from the moment of release.
            spawnTime = now;
            quietFor = 0f;
            nextSettleCheck = now + SettleCheckInterval;
            lastSettleCheck = now;
            centerSpeed = float.MaxValue;
            slowChecks = 0;
            if (Plugin.LogEvents)
            {
                Plugin.Event("release " + Species + " " + Id + (Moving ? " mid-move" : "") + " (loaded)");
            }
        }
    }
}
