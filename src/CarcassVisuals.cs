/*
 * Applies client-side looks for a carcass's stage and records every change so it can be undone.
 * Stage 1 darkens renderers through one shared MaterialPropertyBlock, saving the prior values;
 * stage 2 and up hides the ragdoll's renderers and colliders and spawns copies of the
 * BoneFragments prefab's meshes near its bodies. Each carcass's VisualState holds the flags and
 * lists that HideBones and SetTint(false) use to restore it. Bone mesh data is read from the
 * prefab once and cached until Reset, and props placed before the area loaded are re-seated later
 * by GroundProps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace TheDeadRemain
{
    /// <summary>
    /// Per-carcass record of applied changes: the flags make repeated calls no-ops, the lists hold
    /// what must be restored, and Props and PropSources are parallel by index.
    /// </summary>
    internal sealed class VisualState
    {
        internal bool Tinted;
        internal bool Bones;
        internal bool PropsGrounded;
        internal readonly List<TintOriginal> Originals = new List<TintOriginal>();
        internal readonly List<Renderer> HiddenRenderers = new List<Renderer>();
        internal readonly List<Collider> DisabledColliders = new List<Collider>();
        internal readonly List<GameObject> Props = new List<GameObject>();
        internal readonly List<Vector3> PropSources = new List<Vector3>();
    }

    // Client-local looks only.
    internal static class CarcassVisuals
    {
        private const string BonePrefab = "BoneFragments";
        /// <summary>
        /// Subtracted from the shader's _Value and _Saturation when tinting; the results are not
        /// clamped.
        /// </summary>
        private const float PickedValueDrop = 0.08f;
        private const float PickedSaturationDrop = 0.15f;

        /// <summary>
        /// Shared scratch buffers; PropHits caps a ground raycast at 16 hits and propMask is -1
        /// until first resolved.
        /// </summary>
        private static readonly List<Renderer> RendererBuffer = new List<Renderer>();
        private static readonly List<Collider> ColliderBuffer = new List<Collider>();
        private static readonly RaycastHit[] PropHits = new RaycastHit[16];
        private static int propMask = -1;

        /// <summary>
        /// Created together with the shader ids by EnsureIds; a non-null block means the ids are
        /// set.
        /// </summary>
        private static MaterialPropertyBlock block;
        private static int valueId;
        private static int saturationId;
        private static int colorId;

        /// <summary>
        /// One mesh of the bone prefab with its materials, layer and transform expressed relative
        /// to the prefab root, so it can be rebuilt under a new root.
        /// </summary>
        private struct BonePart
        {
            internal string Name;
            internal Mesh Mesh;
            internal Material[] Materials;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3 Scale;
            internal int Layer;
        }

        /// <summary>
        /// Null with bonePartsResolved false means the prefab has not been found yet; once resolved
        /// the list is final, even if empty.
        /// </summary>
        private static List<BonePart> boneParts;
        private static bool bonePartsResolved;

        // No graphics device: skip the tint and the decoration.
        internal static bool Headless
        {
            get { return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null; }
        }

        /// <summary>
        /// Stage 2 or above shows bones and leaves the tint flag untouched. Below 2, bones are
        /// removed first and the tint is set on only for stage 1, so going from 2 back to 1
        /// re-enables renderers that still carry the tint, and SetTint returns early because Tinted
        /// is still true.
        /// </summary>
        internal static void Apply(Carcass carcass, int stage)
        {
            if (carcass == null)
            {
                return;
            }
            if (stage >= 2)
            {
                ShowBones(carcass);
                return;
            }
            if (carcass.Visual.Bones)
            {
                HideBones(carcass);
            }
            SetTint(carcass, stage == 1);
        }

        /// <summary>
        /// Makes BoneParts look the prefab up again; the property block and shader ids are kept.
        /// </summary>
        internal static void Reset()
        {
            boneParts = null;
            bonePartsResolved = false;
        }

        /// <summary>
        /// On: snapshots each renderer's current value (block override if set, else material value)
        /// and writes lowered values. Off: writes the snapshots back. Renderers that are null or
        /// lack both property sets are neither changed nor recorded.
        /// </summary>
        private static void SetTint(Carcass carcass, bool on)
        {
            VisualState vs = carcass.Visual;
            if (Headless || vs.Tinted == on)
            {
                return;
            }
            EnsureIds();
            if (on)
            {
                vs.Originals.Clear();
                Renderer[] renderers = carcass.OwnRenderers;
                if (renderers == null)
                {
                    // Returns before Tinted is set, so a later call tries again.
                    return;
                }
                // Never Renderer.material / .color: that instantiates and leaks a material every
                // ragdoll does.
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null)
                    {
                        continue;
                    }
                    Material shared = renderer.sharedMaterial;
                    if (shared == null)
                    {
                        continue;
                    }
                    block.Clear();
                    renderer.GetPropertyBlock(block);
                    // The _Value/_Saturation pair is preferred over _Color when a material has
                    // both.
                    if (shared.HasProperty(valueId) && shared.HasProperty(saturationId))
                    {
                        float origValue = block.HasFloat(valueId) ? block.GetFloat(valueId) : shared.GetFloat(valueId);
                        float origSaturation = block.HasFloat(saturationId) ? block.GetFloat(saturationId) : shared.GetFloat(saturationId);
                        vs.Originals.Add(new TintOriginal { Renderer = renderer, Hsv = true, Value = origValue, Saturation = origSaturation });
                        // For example _Value 0.5 becomes 0.42 and _Saturation 1 becomes 0.85.
                        block.SetFloat(valueId, origValue - PickedValueDrop);
                        block.SetFloat(saturationId, origSaturation - PickedSaturationDrop);
                    }
                    else if (shared.HasProperty(colorId))
                    {
                        Color orig = block.HasColor(colorId) ? block.GetColor(colorId) : shared.GetColor(colorId);
                        vs.Originals.Add(new TintOriginal { Renderer = renderer, Hsv = false, Color = orig });
                        // Red scales by 0.6 and green and blue by 0.5 with alpha kept, so white
                        // becomes (0.6, 0.5, 0.5, 1).
                        block.SetColor(colorId, new Color(orig.r * 0.6f, orig.g * 0.5f, orig.b * 0.5f, orig.a));
                    }
                    else
                    {
                        continue;
                    }
                    // Reached only for renderers recorded above, since the fallthrough case
                    // continues.
                    renderer.SetPropertyBlock(block);
                }
            }
            else
            {
                for (int i = 0; i < vs.Originals.Count; i++)
                {
                    TintOriginal o = vs.Originals[i];
                    if (o.Renderer == null)
                    {
                        continue;
                    }
                    // Re-reading the renderer's block keeps its other overrides; only the tinted
                    // properties are overwritten.
                    block.Clear();
                    o.Renderer.GetPropertyBlock(block);
                    if (o.Hsv)
                    {
                        block.SetFloat(valueId, o.Value);
                        block.SetFloat(saturationId, o.Saturation);
                    }
                    else
                    {
                        block.SetColor(colorId, o.Color);
                    }
                    o.Renderer.SetPropertyBlock(block);
                }
                vs.Originals.Clear();
            }
            vs.Tinted = on;
        }

        private static void EnsureIds()
        {
            if (block != null)
            {
                return;
            }
            block = new MaterialPropertyBlock();
            valueId = Shader.PropertyToID("_Value");
            saturationId = Shader.PropertyToID("_Saturation");
            colorId = Shader.PropertyToID("_Color");
        }

        /// <summary>
        /// The Bones flag is set first so repeat calls are no-ops; if the carcass is Removing after
        /// EnsureFrozen it stops with the flag set and nothing hidden. Only renderers and colliders
        /// enabled right now are disabled and recorded, so HideBones re-enables exactly those.
        /// </summary>
        private static void ShowBones(Carcass carcass)
        {
            VisualState vs = carcass.Visual;
            if (vs.Bones)
            {
                return;
            }
            vs.Bones = true;
            carcass.EnsureFrozen();
            if (carcass.Removing)
            {
                return;
            }

            RendererBuffer.Clear();
            // Includes inactive children, so disabled-but-enabled-component renderers are caught
            // too.
            carcass.GetComponentsInChildren(true, RendererBuffer);
            for (int i = 0; i < RendererBuffer.Count; i++)
            {
                Renderer renderer = RendererBuffer[i];
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }
                renderer.enabled = false;
                vs.HiddenRenderers.Add(renderer);
            }
            RendererBuffer.Clear();

            // The bones are loose on the ground, so the ragdoll's own colliders go.
            ColliderBuffer.Clear();
            carcass.GetComponentsInChildren(true, ColliderBuffer);
            for (int i = 0; i < ColliderBuffer.Count; i++)
            {
                Collider collider = ColliderBuffer[i];
                if (collider == null || !collider.enabled)
                {
                    continue;
                }
                collider.enabled = false;
                vs.DisabledColliders.Add(collider);
            }
            ColliderBuffer.Clear();

            // Without a graphics device the ragdoll is still hidden and its colliders disabled,
            // but no props are made.
            if (!Headless)
            {
                BuildBoneProps(carcass);
            }
        }

        /// <summary>
        /// Destroys the props, clears the parallel lists and the grounded flag so a later set is
        /// grounded afresh, and re-enables the recorded renderers and colliders, skipping entries
        /// already destroyed.
        /// </summary>
        private static void HideBones(Carcass carcass)
        {
            VisualState vs = carcass.Visual;
            vs.Bones = false;
            for (int i = 0; i < vs.Props.Count; i++)
            {
                if (vs.Props[i] != null)
                {
                    UnityEngine.Object.Destroy(vs.Props[i]);
                }
            }
            vs.Props.Clear();
            vs.PropSources.Clear();
            vs.PropsGrounded = false;

            for (int i = 0; i < vs.HiddenRenderers.Count; i++)
            {
                if (vs.HiddenRenderers[i] != null)
                {
                    vs.HiddenRenderers[i].enabled = true;
                }
            }
            vs.HiddenRenderers.Clear();

            for (int i = 0; i < vs.DisabledColliders.Count; i++)
            {
                if (vs.DisabledColliders[i] != null)
                {
                    vs.DisabledColliders[i].enabled = true;
                }
            }
            vs.DisabledColliders.Clear();
        }

        /// <summary>
        /// Prop count is clamp(1 + floor(Size / 0.9), 1, 4) and scale is clamp(Size × 1.5, 1, 4.5);
        /// Size 2 gives 3 props at scale 3, Size 0.5 gives 1 prop at scale 1.
        /// </summary>
        private static void BuildBoneProps(Carcass carcass)
        {
            List<BonePart> parts = BoneParts();
            if (parts == null || parts.Count == 0)
            {
                return;
            }
            int count = Mathf.Clamp(1 + Mathf.FloorToInt(carcass.Size / 0.9f), 1, 4);
            float scale = Mathf.Clamp(carcass.Size * 1.5f, 1f, 4.5f);

            // Uses the ragdoll's bodies when available, else the carcass's AllBodies; with
            // neither, every prop starts at the carcass centre.
            Rigidbody[] bodies = carcass.Ragdoll != null ? Reflect.Bodies(carcass.Ragdoll) : null;
            if (bodies == null || bodies.Length == 0)
            {
                bodies = carcass.AllBodies;
            }
            System.Random random = new System.Random(carcass.Id.GetHashCode());
            // Until the area is loaded the chunks are re-seated later by GroundProps.
            bool grounded = AreaReady(carcass.Center);

            for (int prop = 0; prop < count; prop++)
            {
                Vector3 source = carcass.Center;
                if (bodies != null && bodies.Length > 0)
                {
                    // Spreads props evenly over the bodies: 10 bodies and 3 props pick indices 0,
                    // 3 and 6. The long cast keeps the product from overflowing.
                    Rigidbody body = bodies[(int) ((long) prop * bodies.Length / count)];
                    if (body != null)
                    {
                        source = body.position;
                    }
                }
                Vector3 position = source;
                float groundY;
                // With no ground hit the prop stays at the source height.
                if (PropGround(carcass, source, out groundY))
                {
                    position.y = groundY;
                }
                float yaw = (float) (random.NextDouble() * 360.0);

                GameObject root = new GameObject("TDR_Bones");
                root.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
                root.transform.localScale = Vector3.one * scale;

                List<Renderer> meshRenderers = new List<Renderer>(parts.Count);
                for (int i = 0; i < parts.Count; i++)
                {
                    BonePart part = parts[i];
                    GameObject child = new GameObject(part.Name);
                    child.layer = part.Layer;
                    child.transform.SetParent(root.transform, false);
                    child.transform.localPosition = part.Position;
                    child.transform.localRotation = part.Rotation;
                    child.transform.localScale = part.Scale;
                    child.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                    MeshRenderer renderer = child.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = part.Materials;
                    meshRenderers.Add(renderer);
                }
                // Seated before parenting, using world-space renderer bounds.
                SitOnGround(root.transform, meshRenderers, position.y);

                // World position is kept; as children of the carcass the props follow it and go
                // when it is destroyed.
                root.transform.SetParent(carcass.transform, true);
                carcass.Visual.Props.Add(root);
                // The source is kept so GroundProps can recast from the same point.
                carcass.Visual.PropSources.Add(source);
            }
            // False leaves the props for GroundProps to re-seat once the area is ready.
            carcass.Visual.PropsGrounded = grounded;
        }

        // Once the area has loaded, re-seats the carcass's chunks on the real ground, once per carcass.
        internal static void GroundProps(Carcass carcass)
        {
            // Returns without marking while the area is not ready, so repeated calls wait; an
            // empty prop set counts as grounded at once.
            VisualState vs = carcass.Visual;
            if (!vs.Bones || vs.PropsGrounded)
            {
                return;
            }
            if (vs.Props.Count == 0)
            {
                vs.PropsGrounded = true;
                return;
            }
            if (!AreaReady(carcass.Center))
            {
                return;
            }
            // Marked before the loop, so a prop whose raycast misses is not retried later.
            vs.PropsGrounded = true;
            for (int i = 0; i < vs.Props.Count && i < vs.PropSources.Count; i++)
            {
                GameObject root = vs.Props[i];
                float groundY;
                if (root == null || !PropGround(carcass, vs.PropSources[i], out groundY))
                {
                    continue;
                }
                RendererBuffer.Clear();
                root.GetComponentsInChildren(true, RendererBuffer);
                SitOnGround(root.transform, RendererBuffer, groundY);
                RendererBuffer.Clear();
            }
        }

        /// <summary>
        /// Requires both the zone to be loaded and ZNetScene to report the area ready.
        /// </summary>
        private static bool AreaReady(Vector3 point)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(point) &&
                   ZNetScene.instance != null && ZNetScene.instance.IsAreaReady(point);
        }

        /// <summary>
        /// Casts down from 1.5 above the source for 6 units, ignores the carcass's own hierarchy
        /// and hits more than 0.3 above the source, and takes the highest remaining. Source y 10
        /// with hits at 11, 10.2 and 9.5 picks 10.2. With none, returns false and groundY stays at
        /// the source height.
        /// </summary>
        private static bool PropGround(Carcass carcass, Vector3 source, out float groundY)
        {
            groundY = source.y;
            if (propMask == -1)
            {
                propMask = LayerMask.GetMask("terrain", "static_solid", "Default", "Default_small", "piece");
            }
            // Hits beyond the 16 that PropHits holds are dropped.
            int hits = Physics.RaycastNonAlloc(source + Vector3.up * 1.5f, Vector3.down, PropHits, 6f, propMask, QueryTriggerInteraction.Ignore);
            float best = float.MinValue;
            for (int i = 0; i < hits; i++)
            {
                Collider collider = PropHits[i].collider;
                if (collider == null || collider.transform.IsChildOf(carcass.transform))
                {
                    continue;
                }
                float y = PropHits[i].point.y;
                if (y > source.y + 0.3f || y <= best)
                {
                    continue;
                }
                best = y;
            }
            if (best == float.MinValue)
            {
                return false;
            }
            groundY = best;
            return true;
        }

        /// <summary>
        /// Shifts the root so the lowest renderer bound sits 0.02 below groundY; lowest 10.5 and
        /// ground 10 moves it by −0.52. With no live renderer nothing moves.
        /// </summary>
        private static void SitOnGround(Transform root, List<Renderer> renderers, float groundY)
        {
            float lowest = float.MaxValue;
            for (int i = 0; i < renderers.Count; i++)
            {
                if (renderers[i] != null)
                {
                    lowest = Mathf.Min(lowest, renderers[i].bounds.min.y);
                }
            }
            if (lowest == float.MaxValue)
            {
                return;
            }
            root.position += Vector3.up * (groundY - lowest - 0.02f);
        }

        /// <summary>
        /// Looks in ZNetScene, then ObjectDB items; not found returns null without marking
        /// resolved, so later calls retry. Once found the result is cached even if empty, and only
        /// meshes with an enabled MeshRenderer on an active chain up to the root are copied.
        /// </summary>
        private static List<BonePart> BoneParts()
        {
            if (bonePartsResolved)
            {
                return boneParts;
            }
            GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(BonePrefab) : null;
            if (source == null && ObjectDB.instance != null)
            {
                source = ObjectDB.instance.GetItemPrefab(BonePrefab);
            }
            if (source == null)
            {
                return null;
            }
            bonePartsResolved = true;
            boneParts = new List<BonePart>();

            Transform root = source.transform;
            // Scales are divided by the root's lossy scale so each part matches the prefab at root
            // scale 1; BuildBoneProps then applies its own scale on the new root.
            Vector3 baseScale = root.lossyScale;
            MeshFilter[] filters = source.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter filter = filters[i];
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (renderer == null || !renderer.enabled || !ActiveChain(filter.transform, root))
                {
                    continue;
                }
                Vector3 scale = filter.transform.lossyScale;
                boneParts.Add(new BonePart
                {
                    Name = filter.name,
                    Mesh = filter.sharedMesh,
                    Materials = renderer.sharedMaterials,
                    Position = root.InverseTransformPoint(filter.transform.position),
                    Rotation = Quaternion.Inverse(root.rotation) * filter.transform.rotation,
                    Scale = new Vector3(Ratio(scale.x, baseScale.x), Ratio(scale.y, baseScale.y), Ratio(scale.z, baseScale.z)),
                    Layer = filter.gameObject.layer
                });
            }
            if (boneParts.Count == 0)
            {
                Plugin.LogOnce("bone-parts", "The Dead Remain: BoneFragments has no mesh to copy; Bones carcasses show nothing.");
            }
            return boneParts;
        }

        private static float Ratio(float a, float b)
        {
            // A near-zero divisor returns the numerator unchanged instead of dividing.
            return Mathf.Abs(b) > 0.000001f ? a / b : a;
        }

        /// <summary>
        /// Walks from t up to root; any object with activeSelf false, the root included, gives
        /// false. If root is never reached, true is returned after all ancestors pass.
        /// </summary>
        private static bool ActiveChain(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
                if (t == root)
                {
                    return true;
                }
            }
            return true;
        }
    }
}
