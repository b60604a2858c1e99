/*
 * Decay progress and pose storage. Once a second the owner's OwnerTick adds time-based decay and
 * feeding to progress, and ApplyProgress turns it into a stage, writes it to the ZDO and removes
 * the carcass at Stages.Gone. Non-owners predict progress from the ZDO in FollowZdo. Freeze makes
 * all bodies kinematic and puts non-interactable colliders on the item layer. WritePose and
 * ReadPose store poses as a versioned package of one position and rotation per body, which every
 * restore and follow path reads.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        /// <summary>
        /// The first tick after gaining ownership recomputes progress from the ZDO and forces a
        /// write. Later ticks add elapsed days × base rate × biome multiplier, plus feeding.
        /// Example: two feeders at rate r and three birds at weight 0.5 feed at 3.5r, applied over
        /// at most 10 real seconds.
        /// </summary>
        private void OwnerTick(float now)
        {
            ZDO zdo = NView.GetZDO();
            double day = GameTime.NowDay;
            if (Settled && !zdo.Distant)
            {
                zdo.SetDistant(true);
            }
            if (!caughtUp)
            {
                caughtUp = true;
                progress = CarcassRegistry.ProgressFromZdo(zdo, day);
                lastTickDay = day;
                ApplyProgress(zdo, now, day, true);
                return;
            }
            double elapsed = Math.Max(0.0, day - lastTickDay);
            lastTickDay = day;
            int feeders = 0;
            int birds = 0;
            // Feeders and birds count only on a settled carcass below bone stage; otherwise both
            // are zero.
            if (Settled && Stage < Stages.Bones)
            {
                feeders = FeedingSlots.CountFeeders(this);
                birds = BirdFlocks.LandedBirdCount(this);
            }
            if (feeders != Feeders || zdo.GetInt(ZdoKeys.FeederCount, 0) != feeders)
            {
                Feeders = feeders;
                zdo.Set(ZdoKeys.FeederCount, feeders, false);
            }
            float perFeeder = TdrConfig.FeedRatePerFeeder.Value;
            float feedRate = feeders * perFeeder;
            if (TdrConfig.BirdsAffectDecay.Value)
            {
                feedRate += birds * TdrConfig.BirdFeedWeight.Value * perFeeder;
            }
            double feedSeconds = Math.Min(elapsed, GameTime.RealSecondsToDays(FeedSecondsCap));
            progress += (float)(GameTime.BaseRatePerDay * biomeMultiplier * elapsed + feedRate * feedSeconds);
            // In vanilla loot mode, loot drops once when the carcass's age in real seconds reaches
            // the ragdoll's m_ttl, or when the ragdoll is gone.
            if (TdrConfig.Loot.Value == LootMode.Vanilla && !vanillaLootDone)
            {
                double age = GameTime.DaysToRealSeconds(day - zdo.GetFloat(ZdoKeys.DeathDay, (float)day));
                if (Ragdoll == null || age >= Ragdoll.m_ttl)
                {
                    vanillaLootDone = true;
                    CarcassLoot.DropVanilla(this);
                }
            }
            ApplyProgress(zdo, now, day, false);
        }

        /// <summary>
        /// At or past Stages.Gone the carcass is removed. Otherwise progress is floored into a
        /// stage clamped Fresh..Bones, with the fraction as feed progress: 1.4 gives stage 1 and
        /// 0.4. The ZDO is written on a stage change, when forced, or every 5 s.
        /// </summary>
        private void ApplyProgress(ZDO zdo, float now, double nowDay, bool forceWrite)
        {
            if (progress >= Stages.Gone)
            {
                Gone("decayed", TdrConfig.Loot.Value == LootMode.Vanilla);
                return;
            }
            if (progress < 0f)
            {
                progress = 0f;
            }
            int newStage = Mathf.Clamp((int)Math.Floor(progress), Stages.Fresh, Stages.Bones);
            bool stageChanged = newStage != Stage;
            Stage = newStage;
            FeedProgress = Mathf.Clamp01(progress - newStage);
            if (stageChanged || forceWrite || now >= nextWrite)
            {
                nextWrite = now + WriteInterval;
                zdo.Set(ZdoKeys.Stage, Stage, false);
                zdo.Set(ZdoKeys.FeedProgress, FeedProgress);
                zdo.Set(ZdoKeys.LastUpdate, (float)nowDay);
            }
            if (stageChanged)
            {
                OnStageChanged();
            }
        }

        /// <summary>
        /// A prediction can dip when the owner's written values correct it. If it falls below the
        /// shown stage by less than 0.01, say from stage 2 to a prediction of 1.995, the stage is
        /// kept at its start rather than stepping back; larger drops are accepted.
        /// </summary>
        private void FollowZdo()
        {
            ZDO zdo = NView.GetZDO();
            int oldStage = Stage;
            ReadPredicted(zdo);
            if (Stage < oldStage && progress > oldStage - SkewMargin)
            {
                Stage = oldStage;
                FeedProgress = 0f;
                progress = oldStage;
            }
            Feeders = zdo.GetInt(ZdoKeys.FeederCount, 0);
            if (Stage != oldStage)
            {
                OnStageChanged();
            }
        }

        private void ReadStage(ZDO zdo)
        {
            Stage = Mathf.Clamp(zdo.GetInt(ZdoKeys.Stage, 0), Stages.Fresh, Stages.Bones);
            FeedProgress = Mathf.Clamp01(zdo.GetFloat(ZdoKeys.FeedProgress, 0f));
        }

        /// <summary>
        /// Progress predicted from the stored values and the current day, clamped to 0..2.999.
        /// </summary>
        private void ReadPredicted(ZDO zdo)
        {
            float predicted = Mathf.Clamp(CarcassRegistry.ProgressFromZdo(zdo, GameTime.NowDay), 0f, MaxShownProgress);
            Stage = Mathf.Clamp((int)Math.Floor(predicted), Stages.Fresh, Stages.Bones);
            FeedProgress = Mathf.Clamp01(predicted - Stage);
            progress = predicted;
        }

        /// <summary>
        /// Before deferred visuals have run only the event fires, because ApplyDeferredVisuals
        /// applies the current stage itself.
        /// </summary>
        private void OnStageChanged()
        {
            if (!visualsPending)
            {
                CarcassVisuals.Apply(this, Stage);
            }
            CarcassEvents.RaiseStageChanged(this);
            if (Plugin.LogEvents)
            {
                Plugin.Event("stage " + Species + " " + Id + " -> " + Stages.Name(Stage) + " P=" + Progress.ToString("0.00", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Owner-only. A value at or past Stages.Gone removes the carcass. Otherwise it marks
        /// progress as caught up, so the next tick does not recompute it from the ZDO, and forces a
        /// write.
        /// </summary>
        internal bool SetProgress(float value, string reason)
        {
            if (!IsOwner || Removing)
            {
                return false;
            }
            if (value >= Stages.Gone)
            {
                Gone(reason, TdrConfig.Loot.Value == LootMode.Vanilla);
                return true;
            }
            caughtUp = true;
            lastTickDay = GameTime.NowDay;
            progress = Mathf.Max(0f, value);
            ApplyProgress(NView.GetZDO(), Time.time, lastTickDay, true);
            return true;
        }

        internal bool AddProgress(float delta, string reason)
        {
            return SetProgress(progress + delta, reason);
        }

        /// <summary>
        /// The held and drag flags are always cleared; the rest runs only on the first freeze. Move
        /// tuning is restored before bodies turn kinematic, and continuous modes become Discrete.
        /// Colliders on layers outside interactMask are moved to the item layer and recorded so
        /// UnfreezeBodies can undo this.
        /// </summary>
        private void Freeze()
        {
            held = false;
            heldBodies = null;
            Dragging = false;
            if (frozen)
            {
                return;
            }
            frozen = true;
            RestoreMoveTuning();
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null)
                {
                    continue;
                }
                if (!body.isKinematic)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                }
                if (body.collisionDetectionMode == CollisionDetectionMode.Continuous ||
                    body.collisionDetectionMode == CollisionDetectionMode.ContinuousDynamic)
                {
                    body.collisionDetectionMode = CollisionDetectionMode.Discrete;
                }
                body.isKinematic = true;
            }
            if (Ragdoll != null)
            {
                Ragdoll.m_float = false;
            }
            CarcassRegistry.MarkFrozen(ragdollInstanceId);
            if (hoverLayer >= 0)
            {
                frozenLayers.Clear();
                foreach (Collider col in GetComponentsInChildren<Collider>(true))
                {
                    if (col == null)
                    {
                        continue;
                    }
                    int layer = col.gameObject.layer;
                    if ((interactMask & (1 << layer)) == 0)
                    {
                        frozenLayers.Add(new KeyValuePair<GameObject, int>(col.gameObject, layer));
                        col.gameObject.layer = hoverLayer;
                    }
                }
            }
        }

        /// <summary>
        /// Format: version 1, body count, then one position and one rotation per body. A missing
        /// body writes zero and identity to keep indices aligned.
        /// </summary>
        private void WritePose(ZDO zdo, int key)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(bodies.Length);
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null)
                {
                    pkg.Write(Vector3.zero);
                    pkg.Write(Quaternion.identity);
                    continue;
                }
                pkg.Write(body.transform.position);
                pkg.Write(body.transform.rotation);
            }
            zdo.Set(key, pkg.GetArray());
        }

        private bool TryRestorePose(ZDO zdo)
        {
            return ApplyPose(zdo.GetByteArray(ZdoKeys.Pose, null));
        }

        /// <summary>
        /// Freezes before placing the bodies so physics does not act on the restored pose.
        /// </summary>
        private bool ApplyPose(byte[] data)
        {
            if (!ReadPose(data, PoseBufferPositions(), PoseBufferRotations()))
            {
                return false;
            }
            Freeze();
            SetBodies(poseBufferPositions, poseBufferRotations);
            return true;
        }

        /// <summary>
        /// Places all transforms first and then copies each transform's pose into its Rigidbody.
        /// </summary>
        private void SetBodies(Vector3[] positions, Quaternion[] rotations)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] != null)
                {
                    bodies[i].transform.SetPositionAndRotation(positions[i], rotations[i]);
                }
            }
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null)
                {
                    continue;
                }
                body.position = body.transform.position;
                body.rotation = body.transform.rotation;
            }
        }

        /// <summary>
        /// Accepts only version 1 with a body count equal to this ragdoll's. A count mismatch logs
        /// once per prefab and returns false, so the carcass settles again. A malformed package is
        /// caught and logged.
        /// </summary>
        private bool ReadPose(byte[] data, Vector3[] positions, Quaternion[] rotations)
        {
            if (data == null || data.Length < 8)
            {
                return false;
            }
            try
            {
                ZPackage pkg = new ZPackage(data);
                if (pkg.ReadInt() != 1)
                {
                    return false;
                }
                int count = pkg.ReadInt();
                if (count != bodies.Length)
                {
                    Plugin.LogOnce("pose-count-" + global::Utils.GetPrefabName(gameObject), "The Dead Remain: stored pose of " + global::Utils.GetPrefabName(gameObject) + " has " + count + " bodies, the ragdoll " + bodies.Length + "; it settles again instead.");
                    return false;
                }
                for (int i = 0; i < count; i++)
                {
                    positions[i] = pkg.ReadVector3();
                    rotations[i] = pkg.ReadQuaternion();
                }
                return true;
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("pose-read", "The Dead Remain: a stored pose could not be read (" + ex.Message + ").");
                return false;
            }
        }

        /// <summary>
        /// The ragdoll's own average when it still lists physical bodies, otherwise the root
        /// position.
        /// </summary>
        internal Vector3 AverageBodyPosition()
        {
            if (Ragdoll != null)
            {
                Rigidbody[] physical = Reflect.Bodies(Ragdoll);
                if (physical != null && physical.Length > 0)
                {
                    return Ragdoll.GetAverageBodyPosition();
                }
            }
            return transform.position;
        }

        internal Vector3 LootPoint
        {
            get
            {
                return Ragdoll != null && Ragdoll.m_lootSpawnJoint != null ? Ragdoll.m_lootSpawnJoint.transform.position : Center;
            }
        }

        /// <summary>
        /// Starts 0.75 m above the loot point. On a frozen carcass the point is raised to clear its
        /// highest collider by the drop radius plus 0.2: with a top at 12 and radius 0.5, the point
        /// ends at 12.7 or higher.
        /// </summary>
        internal Vector3 LootDropCenter(float dropRadius)
        {
            Vector3 p = LootPoint + Vector3.up * 0.75f;
            if (!frozen)
            {
                return p;
            }
            float topY = float.MinValue;
            ColliderBuffer.Clear();
            GetComponentsInChildren<Collider>(false, ColliderBuffer);
            for (int i = 0; i < ColliderBuffer.Count; i++)
            {
                Collider col = ColliderBuffer[i];
                if (col != null && col.enabled && !col.isTrigger)
                {
                    topY = Mathf.Max(topY, col.bounds.max.y);
                }
            }
            ColliderBuffer.Clear();
            if (topY > float.MinValue)
            {
                p.y = Mathf.Max(p.y, topY + dropRadius + 0.2f);
            }
            return p;
        }
    }
}
