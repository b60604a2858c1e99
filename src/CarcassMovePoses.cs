/*
 * Keeps a moving carcass drawn correctly. While it moves, skinned meshes update off screen, and
 * every 0.25 s the LODGroup's reference point follows the live centre or grows to cover separated
 * pieces. When the move ends, the root is re-centred on the final position, the LOD returns to its
 * prefab values, and each skin gets fixed local bounds from its bones so off-screen updating can
 * be switched off again. exactSkins records which skins this code switched on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        private const float LodInterval = 0.25f;
        /// <summary>
        /// Skins whose updateWhenOffscreen this code turned on; RefitSkins clears the list.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> exactSkins = new List<SkinnedMeshRenderer>();

        private static readonly List<SkinnedMeshRenderer> SkinBuffer = new List<SkinnedMeshRenderer>();

        private float nextLod;
        private LODGroup lodGroup;
        private Vector3 prefabLodPoint;
        private float prefabLodSize;
        private Vector3 lodBase;
        private Vector3 lodFrom;

        /// <summary>
        /// lodBase and lodFrom record the reference point and the local centre at move start, so
        /// FitLod can shift the point by the centre's displacement since then.
        /// </summary>
        private void BeginMoveVisuals()
        {
            if (lodGroup != null)
            {
                lodBase = lodGroup.localReferencePoint;
                lodFrom = transform.InverseTransformPoint(LiveCenter());
            }
            nextLod = 0f;
            KeepSkinsExact();
            if (afterStart)
            {
                SwapLooseSkinBones();
            }
            gapJoints = null;
        }

        private void UpdateMovingVisuals(float now)
        {
            if (now < nextLod)
            {
                return;
            }
            nextLod = now + LodInterval;
            KeepSkinsExact();
            FitLod(true);
        }

        /// <summary>
        /// Skins already updating off screen are skipped and not recorded, so a failed refit only
        /// turns off skins this code turned on.
        /// </summary>
        private void KeepSkinsExact()
        {
            SkinBuffer.Clear();
            GetComponentsInChildren<SkinnedMeshRenderer>(true, SkinBuffer);
            for (int i = 0; i < SkinBuffer.Count; i++)
            {
                SkinnedMeshRenderer skin = SkinBuffer[i];
                if (skin == null || skin.updateWhenOffscreen)
                {
                    continue;
                }
                skin.updateWhenOffscreen = true;
                if (!exactSkins.Contains(skin))
                {
                    exactSkins.Add(skin);
                }
            }
            SkinBuffer.Clear();
        }

        /// <summary>
        /// When the carcass is split and the spread of its bodies, divided by the largest root
        /// scale, exceeds the prefab LOD size, the point moves to the spread's centre and the size
        /// becomes prefab size plus spread. For example, prefab 2 and a 5 m spread at scale 1 give
        /// 7. Otherwise the prefab size is used, with a point that either follows the centre while
        /// moving or returns to the prefab point.
        /// </summary>
        private void FitLod(bool moving)
        {
            if (lodGroup == null)
            {
                return;
            }
            Bounds span;
            if (islandCount > 1 && LiveBodySpan(out span))
            {
                Vector3 scale = transform.lossyScale;
                float largestScale = Mathf.Max(0.01f, Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z))));
                float size = span.size.magnitude / largestScale;
                if (size > prefabLodSize)
                {
                    lodGroup.localReferencePoint = transform.InverseTransformPoint(span.center);
                    lodGroup.size = prefabLodSize + size;
                    return;
                }
            }
            if (lodGroup.size != prefabLodSize)
            {
                lodGroup.size = prefabLodSize;
            }
            lodGroup.localReferencePoint = moving ? lodBase + (transform.InverseTransformPoint(LiveCenter()) - lodFrom) : prefabLodPoint;
        }

        /// <summary>
        /// Bounds of the positions of bodies that belong to an island; false without island data or
        /// when no such body exists.
        /// </summary>
        private bool LiveBodySpan(out Bounds span)
        {
            span = default(Bounds);
            if (islandOf == null || islandOf.Length != bodies.Length)
            {
                return false;
            }
            bool any = false;
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] == null || islandOf[i] < 0)
                {
                    continue;
                }
                Vector3 p = bodies[i].transform.position;
                if (!any)
                {
                    span = new Bounds(p, Vector3.zero);
                }
                else
                {
                    span.Encapsulate(p);
                }
                any = true;
            }
            return any;
        }

        private void EndMoveVisuals(Vector3 rootAt)
        {
            RecenterRoot(rootAt);
            FitLod(false);
            RefitSkins();
        }

        /// <summary>
        /// Moves the root to the centre while restoring each direct child's world pose, so nothing
        /// visible moves. Rigidbodies are then synced to their transforms.
        /// </summary>
        private void RecenterRoot(Vector3 center)
        {
            Transform root = transform;
            if ((root.position - center).sqrMagnitude < 1e-6f)
            {
                return;
            }
            int count = root.childCount;
            Vector3[] positions = new Vector3[count];
            Quaternion[] rotations = new Quaternion[count];
            for (int i = 0; i < count; i++)
            {
                Transform child = root.GetChild(i);
                positions[i] = child.position;
                rotations[i] = child.rotation;
            }
            root.position = center;
            for (int i = 0; i < count; i++)
            {
                root.GetChild(i).SetPositionAndRotation(positions[i], rotations[i]);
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
        /// Fits each skin's bounds. A skin whose fit fails has off-screen updating switched off
        /// only if this code switched it on.
        /// </summary>
        private void RefitSkins()
        {
            SkinBuffer.Clear();
            GetComponentsInChildren<SkinnedMeshRenderer>(true, SkinBuffer);
            for (int i = 0; i < SkinBuffer.Count; i++)
            {
                SkinnedMeshRenderer skin = SkinBuffer[i];
                if (skin == null)
                {
                    continue;
                }
                try
                {
                    if (!FitBounds(skin) && exactSkins.Contains(skin))
                    {
                        skin.updateWhenOffscreen = false;
                    }
                }
                catch (Exception ex)
                {
                    Plugin.LogOnce("skin-bounds", "The Dead Remain: fitting a skin's bounds after a drag threw (" + ex.Message + ").");
                }
            }
            SkinBuffer.Clear();
            exactSkins.Clear();
        }

        /// <summary>
        /// Boxes the bone positions and grows each side by Size / 2, clamped 0.3..4. The current
        /// bounds are merged in only when their centre lies within 2 × Size + 2 m, so a far-off box
        /// is dropped. The eight corners are moved into root-bone space and the result is padded by
        /// a quarter of its diagonal plus 0.1. With Size 1 that is +0.5 per side and a 4 m merge
        /// distance.
        /// </summary>
        private bool FitBounds(SkinnedMeshRenderer skin)
        {
            Transform[] bones = skin.bones;
            bool any = false;
            Bounds world = default(Bounds);
            for (int i = 0; bones != null && i < bones.Length; i++)
            {
                if (bones[i] == null)
                {
                    continue;
                }
                if (!any)
                {
                    world = new Bounds(bones[i].position, Vector3.zero);
                }
                else
                {
                    world.Encapsulate(bones[i].position);
                }
                any = true;
            }
            if (!any)
            {
                return false;
            }
            world.Expand(Mathf.Clamp(Size * 0.5f, 0.3f, 4f));
            Bounds current = skin.bounds;
            float near = Size * 2f + 2f;
            if ((current.center - world.center).sqrMagnitude < near * near)
            {
                world.Encapsulate(current);
            }
            Transform root = skin.rootBone != null ? skin.rootBone : skin.transform;
            Vector3 center = world.center;
            Vector3 extents = world.extents;
            Bounds local = new Bounds(root.InverseTransformPoint(center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 offset = new Vector3(
                    (corner & 1) == 0 ? -extents.x : extents.x,
                    (corner & 2) == 0 ? -extents.y : extents.y,
                    (corner & 4) == 0 ? -extents.z : extents.z);
                local.Encapsulate(root.InverseTransformPoint(center + offset));
            }
            local.Expand(local.size.magnitude * 0.25f + 0.1f);
            skin.localBounds = local;
            skin.updateWhenOffscreen = false;
            return true;
        }
    }
}
