/*
 * Builds bird templates from the game's own bird prefabs when first needed, and hands out pooled
 * bird views made from them. For picks a kind name from a carcass's biome and height. Get caches
 * what Build returns, including null, and Build copies the flying model and an optional landed
 * model under an inactive holder, stripped down to transforms, animators and renderers. Take
 * reuses a view from the kind's Free stack or instantiates fresh copies under a shared root, and
 * Release deactivates a view and pushes it back; Live holds the views handed out. ClearAll
 * destroys views, templates and the cache, so the next Get builds again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    /// <summary>Copies the models of Valheim's own birds into hidden templates, picks the kind for a carcass and pools
    ///     the bird views built from those templates.</summary>
    internal static class BirdKinds
    {
        internal const string Crow = "Crow";
        internal const string Seagull = "Seagal";
        internal const string AshCrow = "AshCrow";

        private static GameObject holder;
        private static GameObject root;

        internal static readonly int FlappingHash = Animator.StringToHash("flapping");
        private static readonly Dictionary<string, BirdKind> Kinds = new Dictionary<string, BirdKind>();
        private static readonly List<Component> ComponentBuffer = new List<Component>();
        private static readonly List<BirdView> Live = new List<BirdView>();
        /// <summary>
        /// -2 means the layer has not been looked up yet; NameToLayer returns -1 for a missing
        /// layer, which is kept and logged.
        /// </summary>
        private static int hitboxLayer = -2;

        internal static int LiveCount { get { return Live.Count; } }

        /// <summary>Ash crows in the Ashlands, gulls over the ocean or low by the shore (not in the swamp), crows
        ///     everywhere else; falls back to crows when the wanted kind is missing.</summary>
        internal static BirdKind For(Carcass carcass)
        {
            // Example with water at 30: a Meadows carcass at y 31 gets gulls because 31 < 32,
            // while a Swamp carcass at the same height keeps crows.
            string name = Crow;
            if (carcass.Biome == Heightmap.Biome.AshLands)
            {
                name = AshCrow;
            }
            else if (carcass.Biome == Heightmap.Biome.Ocean
                     || (carcass.Biome != Heightmap.Biome.Swamp && carcass.Center.y < WaterLevel + 2f))
            {
                name = Seagull;
            }

            BirdKind kind = Get(name);
            // If the crow kind itself fails, this returns null.
            if (kind == null && name != Crow) kind = Get(Crow);
            return kind;
        }

        internal static float WaterLevel
        {
            // 30 is used while no ZoneSystem exists.
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        internal static bool IsReady(BirdKind kind)
        {
            // Build sets ReadyFrame two frames ahead. Strip removes components with
            // Object.Destroy, which Unity carries out only at the end of the frame.
            return kind != null && Time.frameCount >= kind.ReadyFrame;
        }

        private static BirdKind Get(string name)
        {
            BirdKind kind;
            // A failed build is cached as null, so it is not retried until ClearAll empties the
            // cache.
            if (Kinds.TryGetValue(name, out kind)) return kind;
            // Nothing is cached here, so a later call after the scene exists builds the kind.
            if (ZNetScene.instance == null) return null;

            try
            {
                kind = Build(name);
            }
            catch (System.Exception e)
            {
                kind = null;
                Plugin.LogOnce("bird-build-" + name, "The Dead Remain: copying the " + name + " models threw (" + e.Message + ").");
            }

            Kinds[name] = kind;
            if (kind == null)
                Plugin.LogOnce("bird-kind-" + name, "The Dead Remain: bird prefab '" + name + "' is missing or has no models; no " + name + " flocks.");
            return kind;
        }

        private static BirdKind Build(string name)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) return null;
            RandomFlyingBird flyer = prefab.GetComponent<RandomFlyingBird>();
            if (flyer == null || flyer.m_flyingModel == null) return null;

            // Templates live under this inactive holder, so their animators and renderers never
            // run and nothing is drawn.
            if (holder == null)
            {
                holder = new GameObject("TDR_BirdTemplates");
                holder.SetActive(false);
            }

            // Flap and sail times are floored at 0.3 seconds.
            BirdKind kind = new BirdKind
            {
                Name = name,
                Caw = flyer.m_randomNoise,
                FlapSeconds = Mathf.Max(0.3f, flyer.m_flapDuration),
                SailSeconds = Mathf.Max(0.3f, flyer.m_sailDuration)
            };
            kind.FlyTemplate = Template(flyer.m_flyingModel, prefab.transform, name + "_flying");
            // The flying model's height under the prefab root, never below zero.
            kind.FlyLift = Mathf.Max(0f, kind.FlyTemplate.transform.localPosition.y);
            // Single-model birds get no landed template, and Take then builds views without a Land
            // object.
            if (!flyer.m_singleModel && flyer.m_landedModel != null)
                kind.LandTemplate = Template(flyer.m_landedModel, prefab.transform, name + "_landed");

            Destructible destructible = prefab.GetComponent<Destructible>();
            if (destructible != null) kind.Death = destructible.m_destroyedEffect;

            DropOnDestroyed drops = prefab.GetComponent<DropOnDestroyed>();
            if (drops != null)
            {
                kind.Drops = drops.m_dropWhenDestroyed;
                kind.DropYOffset = drops.m_spawnYOffset;
                kind.DropYStep = drops.m_spawnYStep;
            }

            SphereCollider sphere = prefab.GetComponent<SphereCollider>();
            // A tiny or absent prefab sphere leaves HitCenter and HitRadius as they were.
            if (sphere != null && sphere.radius > 0.05f)
            {
                kind.HitCenter = sphere.center;
                kind.HitRadius = sphere.radius;
            }

            kind.ReadyFrame = Time.frameCount + 2;
            Plugin.Verbose("The Dead Remain: bird models copied from " + name + " (landed model " + (kind.LandTemplate != null) + ").");
            return kind;
        }

        /// <summary>A copy of one model under the hidden holder, placed as it sits under the prefab's root.</summary>
        private static GameObject Template(GameObject model, Transform prefabRoot, string label)
        {
            GameObject copy = UnityEngine.Object.Instantiate(model, holder.transform, false);
            copy.name = label;
            Transform source = model.transform;
            Transform t = copy.transform;
            // The copy is parented to the holder, so its local pose is set from the model's world
            // pose taken relative to the prefab root. This keeps the same offset the model had
            // under that root.
            t.localPosition = prefabRoot.InverseTransformPoint(source.position);
            t.localRotation = Quaternion.Inverse(prefabRoot.rotation) * source.rotation;
            Vector3 scale = source.lossyScale;
            Vector3 rootScale = prefabRoot.lossyScale;
            // Example: a model with lossy scale 0.5 under a root of scale 2 gets local scale 0.25.
            t.localScale = new Vector3(Ratio(scale.x, rootScale.x), Ratio(scale.y, rootScale.y), Ratio(scale.z, rootScale.z));
            // The copy's own active flag is switched on, but it stays inactive in the hierarchy
            // under the holder. Instances made by Take under an active parent come out active.
            copy.SetActive(true);
            Strip(copy);
            return copy;
        }

        /// <summary>Removes everything but transforms, animators and renderers: joints first, rigidbodies last.</summary>
        private static void Strip(GameObject copy)
        {
            ComponentBuffer.Clear();
            copy.GetComponentsInChildren(true, ComponentBuffer);
            // Destroy calls are queued in three passes: joints, then every other component, then
            // rigidbodies. This way no rigidbody is removed before a joint that needs it.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < ComponentBuffer.Count; i++)
                {
                    Component c = ComponentBuffer[i];
                    // A component can already be null in the buffer once destroyed; kept types are
                    // skipped in every pass.
                    if (c == null || Keep(c) || StripPass(c) != pass) continue;
                    UnityEngine.Object.Destroy(c);
                }
            }
            ComponentBuffer.Clear();
        }

        private static bool Keep(Component component)
        {
            return component is Transform || component is Animator || component is MeshFilter
                   || component is MeshRenderer || component is SkinnedMeshRenderer;
        }

        private static int StripPass(Component component)
        {
            if (component is Joint) return 0;
            if (component is Rigidbody) return 2;
            return 1;
        }

        private static float Ratio(float a, float b)
        {
            // A near-zero root scale would divide by zero, so the model's scale is used unchanged
            // instead.
            return Mathf.Abs(b) > 1e-06f ? a / b : a;
        }

        /// <summary>Whether the kind's animator has a bool "flapping" parameter; looked up once per kind.</summary>
        internal static bool HasFlapping(BirdKind kind, Animator animator)
        {
            // FlapParam below zero means not yet checked, 0 means the parameter is absent, and 1
            // means it is present. An inactive animator returns false without recording anything,
            // so the check runs again later.
            if (kind.FlapParam < 0)
            {
                if (!animator.isActiveAndEnabled) return false;
                kind.FlapParam = 0;
                AnimatorControllerParameter[] parameters = animator.parameters;
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].type == AnimatorControllerParameterType.Bool && parameters[i].name == "flapping")
                    {
                        kind.FlapParam = 1;
                        break;
                    }
                }
                if (kind.FlapParam == 0)
                    Plugin.LogOnce("bird-flap-" + kind.Name, "The Dead Remain: the " + kind.Name + " animator has no 'flapping' switch; its birds only glide.");
            }
            return kind.FlapParam == 1;
        }

        internal static BirdView Take(BirdKind kind)
        {
            // Pooled views whose root has been destroyed are dropped rather than reused.
            while (kind.Free.Count > 0)
            {
                BirdView pooled = kind.Free.Pop();
                if (pooled.Root == null) continue;
                pooled.Root.SetActive(true);
                pooled.Reset();
                Live.Add(pooled);
                return pooled;
            }

            // The shared parent for all live and pooled views is created once; ClearAll destroys
            // it.
            if (root == null) root = new GameObject("TDR_Birds");

            GameObject go = new GameObject("TDR_Bird_" + kind.Name);
            go.transform.SetParent(root.transform, false);
            BirdView view = new BirdView { Kind = kind, Root = go, T = go.transform };
            view.Fly = UnityEngine.Object.Instantiate(kind.FlyTemplate, go.transform, false);
            // The animator is searched only in the flying copy; the landed copy's animator is not
            // stored.
            view.Animator = view.Fly.GetComponentInChildren<Animator>(true);
            if (kind.LandTemplate != null)
                view.Land = UnityEngine.Object.Instantiate(kind.LandTemplate, go.transform, false);
            AddHitbox(kind, view);
            view.Reset();
            Live.Add(view);
            return view;
        }

        /// <summary>A kinematic sphere on the "hitbox" layer, so weapons and arrows can hit the bird.</summary>
        private static void AddHitbox(BirdKind kind, BirdView view)
        {
            try
            {
                // The layer name is looked up only on the first call; later calls reuse the stored
                // value.
                if (hitboxLayer == -2) hitboxLayer = LayerMask.NameToLayer("hitbox");
                if (hitboxLayer < 0)
                {
                    Plugin.LogOnce("bird-hitbox-layer", "The Dead Remain: this Valheim has no 'hitbox' layer; carcass birds cannot be hit.");
                    return;
                }

                GameObject go = view.Root;
                // Only the view's root moves to the hitbox layer; the model copies keep their own
                // layers.
                go.layer = hitboxLayer;

                Rigidbody body = go.AddComponent<Rigidbody>();
                // Kinematic, so physics never moves the bird; it follows its transform.
                body.isKinematic = true;
                body.useGravity = false;
                body.interpolation = RigidbodyInterpolation.None;
                body.collisionDetectionMode = CollisionDetectionMode.Discrete;

                SphereCollider sphere = go.AddComponent<SphereCollider>();
                sphere.isTrigger = false;
                sphere.center = kind.HitCenter;
                // While flying, the sphere is at least BirdHitbox.FlyingRadius. LandedRadius keeps
                // the prefab's own radius.
                sphere.radius = Mathf.Max(kind.HitRadius, BirdHitbox.FlyingRadius);
                // Every layer bit is set in excludeLayers, so this collider makes no contacts with
                // other colliders.
                sphere.excludeLayers = ~0;

                view.Hitbox = go.AddComponent<BirdHitbox>();
                view.Hitbox.Collider = sphere;
                view.Hitbox.LandedRadius = kind.HitRadius;
            }
            catch (System.Exception e)
            {
                Plugin.LogOnce("bird-hitbox", "The Dead Remain: giving a bird a hitbox threw (" + e.Message + "); those birds cannot be hit.");
            }
        }

        internal static void Release(BirdView view)
        {
            if (view == null) return;
            // Removed from Live even when its root is gone, so LiveCount stays correct.
            Live.Remove(view);
            if (view.Hitbox != null) view.Hitbox.Unbind();
            // A view with a destroyed root is not returned to the pool.
            if (view.Root == null) return;
            view.Root.SetActive(false);
            view.Kind.Free.Push(view);
        }

        internal static void Caw(BirdKind kind, Vector3 position)
        {
            if (kind == null || kind.Caw == null || !kind.Caw.HasEffects()) return;
            try
            {
                // Played at the given point with no parent and default scale and variant.
                kind.Caw.Create(position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
            catch (System.Exception e)
            {
                Plugin.LogOnce("bird-caw", "The Dead Remain: a bird caw threw (" + e.Message + ").");
            }
        }

        internal static void ClearAll()
        {
            for (int i = 0; i < Live.Count; i++)
            {
                // Live views are destroyed outright, not returned to their pools.
                if (Live[i].Root != null) UnityEngine.Object.Destroy(Live[i].Root);
            }
            Live.Clear();

            foreach (KeyValuePair<string, BirdKind> pair in Kinds)
            {
                if (pair.Value == null) continue;
                // Pooled views can hold roots that are already destroyed, so each root is checked
                // before Destroy.
                while (pair.Value.Free.Count > 0)
                {
                    BirdView view = pair.Value.Free.Pop();
                    if (view.Root != null) UnityEngine.Object.Destroy(view.Root);
                }
            }
            // Clearing also drops cached null kinds, so missing birds are looked up again after
            // this.
            Kinds.Clear();

            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
            // Destroying the holder takes every template with it; the kinds that pointed at them
            // are already gone from the cache.
            if (holder != null) UnityEngine.Object.Destroy(holder);
            holder = null;
        }
    }
}
