/*
 * Builds, pools and drives the bird bodies that flocks display. BirdKinds picks a kind for each
 * carcass and builds it once from a game prefab, then caches it. Building copies the prefab's
 * flying model, and its landed model when the prefab has one, under an inactive holder, then
 * strips each copy down to transforms, meshes and animators. Take hands out a BirdView
 * instantiated from those templates or popped from the kind's free stack, and Release deactivates
 * it and pushes it back. BirdView caches the last landed, flap, speed and scale values so repeated
 * calls leave Unity untouched. ClearAll destroys every body and template and forgets all kinds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    // One bird as the player sees it, swapping its two body shells (flying and landed).
    internal sealed class BirdView
    {
        internal BirdKind Kind;
        internal GameObject Root;
        /// <summary>
        /// Set to Root's transform in Take; SetScale writes through it.
        /// </summary>
        internal Transform T;
        internal GameObject Fly;
        internal GameObject Land;
        /// <summary>
        /// Found under the flying copy, so it may be null if that shell has none.
        /// </summary>
        internal Animator Animator;
        private bool landed;
        /// <summary>
        /// -1 means no value applied yet, so the next call always writes.
        /// </summary>
        private int flapping = -1;     // dedupes the animator switch.
        private float animSpeed = -1f; // dedupes the animator flap speed.
        private float scale = -1f;

        /// <summary>
        /// Clears every cache so a recycled body gets all values written again, and shows the
        /// flying shell.
        /// </summary>
        internal void Reset()
        {
            landed = false;
            flapping = -1;
            animSpeed = -1f;
            scale = -1f;
            if (Fly != null)
            {
                Fly.SetActive(true);
            }
            if (Land != null)
            {
                Land.SetActive(false);
            }
        }

        internal void SetLanded(bool value)
        {
            if (landed == value)
            {
                return;
            }
            landed = value;
            // With no landed shell only the flag changes, and the flying body stays on show.
            if (Land == null)
            {
                return;
            }
            Land.SetActive(value);
            if (Fly != null)
            {
                Fly.SetActive(!value);
            }
            if (!value)
            {
                // the animator went to sleep with the flying body; wake its flap again.
                flapping = -1;
                animSpeed = -1f;
            }
        }

        internal void SetFlapping(bool value)
        {
            int wanted = value ? 1 : 0;
            // A landed bird's flying animator is inactive, so it is not driven; a kind without a
            // landed shell keeps its flying body, and that body's flap is still set.
            if (flapping == wanted || landed && Land != null || Animator == null)
            {
                return;
            }
            // While HasFlapping cannot yet tell, flapping stays unchanged, so a later call tries
            // again.
            if (!BirdKinds.HasFlapping(Kind, Animator))
            {
                return;
            }
            flapping = wanted;
            Animator.SetBool(BirdKinds.FlappingHash, value);
        }

        internal void SetAnimSpeed(float value)
        {
            // Skipped while landed; changes under 0.01 are ignored.
            if (Animator == null || landed || Mathf.Abs(animSpeed - value) < 0.01f)
            {
                return;
            }
            animSpeed = value;
            Animator.speed = value;
        }

        internal void SetScale(float value)
        {
            // Uniform scale, ignoring changes under 0.001.
            if (Mathf.Abs(scale - value) < 0.001f)
            {
                return;
            }
            scale = value;
            T.localScale = new Vector3(value, value, value);
        }
    }

    // One genus, as lifted out of the game's own prefabs.
    internal sealed class BirdKind
    {
        internal string Name;
        internal GameObject FlyTemplate;
        internal GameObject LandTemplate;
        internal EffectList Caw;
        /// <summary>
        /// Build takes these from the prefab, raised to at least 0.3.
        /// </summary>
        internal float FlapSeconds = 2f;
        internal float SailSeconds = 1.5f;
        internal float FlyLift;  // how far the template's own transform lifts the flying mesh above its pivot.
        /// <summary>
        /// Two frames after Build; IsReady is false until then.
        /// </summary>
        internal int ReadyFrame;
        // Whether the copied flying animator has the "flapping" bool; without it the birds only glide.
        internal int FlapParam = -1; // -1 unknown, 0 absent, 1 present.
        /// <summary>
        /// Released views of this kind, kept inactive for Take to reuse.
        /// </summary>
        internal readonly Stack<BirdView> Free = new Stack<BirdView>();
    }

    // Prefab access, model templates and the recycled body pool.
    internal static class BirdKinds
    {
        /// <summary>
        /// Prefab names looked up in ZNetScene; Crow is also the fallback kind.
        /// </summary>
        internal const string Crow = "Crow";
        internal const string Seagull = "Seagal";
        internal const string AshCrow = "AshCrow";

        /// <summary>
        /// Hashed once and shared by every BirdView.SetFlapping call.
        /// </summary>
        internal static readonly int FlappingHash = Animator.StringToHash("flapping");

        /// <summary>
        /// Stores null for a failed build as well, so a missing prefab is not looked up again until
        /// ClearAll.
        /// </summary>
        private static readonly Dictionary<string, BirdKind> Kinds = new Dictionary<string, BirdKind>();
        private static readonly List<Component> ComponentBuffer = new List<Component>();
        private static readonly List<BirdView> Live = new List<BirdView>();

        private static GameObject holder; // inactive parent of the templates, so the copies do not Awake twice.
        private static GameObject root;   // parent of the live bodies.

        internal static int LiveCount { get { return Live.Count; } }

        // Crow over land, gull over the ocean or near the waterline outside the swamp, ash crow over the ash lands.
        internal static BirdKind For(Carcass carcass)
        {
            string wanted = Crow;
            if (carcass.Biome == Heightmap.Biome.AshLands)
            {
                wanted = AshCrow;
            }
            else if (carcass.Biome == Heightmap.Biome.Ocean || carcass.Biome != Heightmap.Biome.Swamp && carcass.Center.y < WaterLevel + 2f)
            {
                wanted = Seagull;
            }
            BirdKind kind = Get(wanted);
            // no such prefab in this world's scene: plain crows instead.
            if (kind == null && wanted != Crow)
            {
                kind = Get(Crow);
            }
            return kind;
        }

        internal static float WaterLevel
        {
            // Falls back to 30 when there is no ZoneSystem.
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        internal static bool IsReady(BirdKind kind)
        {
            return kind != null && Time.frameCount >= kind.ReadyFrame;
        }

        private static BirdKind Get(string name)
        {
            if (Kinds.TryGetValue(name, out BirdKind cached))
            {
                return cached;
            }
            if (ZNetScene.instance == null)
            {
                return null; // not cached: a later world may have the prefab.
            }
            BirdKind built;
            try
            {
                built = Build(name);
            }
            catch (Exception error)
            {
                // A throwing build is cached as null like a missing prefab, so it is not retried.
                built = null;
                Plugin.LogOnce("bird-build-" + name, "The Dead Remain: copying the " + name + " models threw (" + error.Message + ").");
            }
            Kinds[name] = built;
            if (built == null)
            {
                Plugin.LogOnce("bird-kind-" + name, "The Dead Remain: bird prefab '" + name + "' is missing or has no models; no " + name + " flocks.");
            }
            return built;
        }

        private static BirdKind Build(string name)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null)
            {
                return null;
            }
            RandomFlyingBird ai = prefab.GetComponent<RandomFlyingBird>();
            // Needs the prefab's RandomFlyingBird with a flying model; anything else yields no
            // kind.
            if (ai == null || ai.m_flyingModel == null)
            {
                return null;
            }
            if (holder == null)
            {
                holder = new GameObject("TDR_BirdTemplates");
                // Created inactive once, so copies parented to it stay inactive in the hierarchy.
                holder.SetActive(false);
            }
            BirdKind kind = new BirdKind
            {
                Name = name,
                Caw = ai.m_randomNoise,
                FlapSeconds = Mathf.Max(0.3f, ai.m_flapDuration),
                SailSeconds = Mathf.Max(0.3f, ai.m_sailDuration)
            };
            kind.FlyTemplate = Template(ai.m_flyingModel, prefab.transform, name + "_flying");
            // The copied flying template's local height, never below 0.
            kind.FlyLift = Mathf.Max(0f, kind.FlyTemplate.transform.localPosition.y);
            // A single-model prefab gets no landed template, so its birds keep the flying body
            // when landed.
            if (!ai.m_singleModel && ai.m_landedModel != null)
            {
                kind.LandTemplate = Template(ai.m_landedModel, prefab.transform, name + "_landed");
            }
            kind.ReadyFrame = Time.frameCount + 2;
            Plugin.Verbose("The Dead Remain: bird models copied from " + name + " (landed model " + (kind.LandTemplate != null) + ").");
            return kind;
        }

        // A detached copy of one shell, in the prefab's own space, stripped down to its meshes and animator.
        private static GameObject Template(GameObject model, Transform prefabRoot, string label)
        {
            // worldPositionStays false; the pose is then rebuilt relative to the prefab root, so
            // the copy sits in the prefab's own space.
            GameObject copy = UnityEngine.Object.Instantiate(model, holder.transform, false);
            copy.name = label;
            Transform source = model.transform;
            Transform target = copy.transform;
            target.localPosition = prefabRoot.InverseTransformPoint(source.position);
            target.localRotation = Quaternion.Inverse(prefabRoot.rotation) * source.rotation;
            Vector3 us = source.lossyScale;
            Vector3 them = prefabRoot.lossyScale;
            // Each axis divides the model's world scale by the prefab root's, e.g. 0.5 over 2
            // gives 0.25.
            target.localScale = new Vector3(Ratio(us.x, them.x), Ratio(us.y, them.y), Ratio(us.z, them.z));
            // The copy is still inactive in the hierarchy because its holder is.
            copy.SetActive(true);
            Strip(copy);
            return copy;
        }

        // Joints reference the prefab's other bodies, so they go before rigidbodies.
        private static void Strip(GameObject copy)
        {
            ComponentBuffer.Clear();
            copy.GetComponentsInChildren(true, ComponentBuffer);
            // Joints go in pass 0, unkept components in pass 1 and rigidbodies in pass 2.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < ComponentBuffer.Count; i++)
                {
                    Component component = ComponentBuffer[i];
                    if (component == null || Keep(component) || StripPass(component) != pass)
                    {
                        continue;
                    }
                    UnityEngine.Object.Destroy(component);
                }
            }
            ComponentBuffer.Clear();
        }

        private static bool Keep(Component component)
        {
            return component is Transform || component is Animator || component is MeshFilter || component is MeshRenderer || component is SkinnedMeshRenderer;
        }

        private static int StripPass(Component component)
        {
            if (component is Joint)
            {
                return 0;
            }
            return component is Rigidbody ? 2 : 1;
        }

        private static float Ratio(float a, float b)
        {
            // A near-zero divisor returns the model's own scale unchanged.
            return Mathf.Abs(b) > 1e-6f ? a / b : a;
        }

        // Does the copied flying model's animator have the "flapping" bool; checked once per kind.
        internal static bool HasFlapping(BirdKind kind, Animator animator)
        {
            if (kind.FlapParam < 0)
            {
                // The answer is cached only once the animator is active, so the parameter list is
                // read once per kind.
                if (!animator.isActiveAndEnabled)
                {
                    return false; // inactive animator: retry once it can say.
                }
                kind.FlapParam = 0;
                AnimatorControllerParameter[] list = animator.parameters;
                for (int i = 0; i < list.Length; i++)
                {
                    if (list[i].type == AnimatorControllerParameterType.Bool && list[i].name == "flapping")
                    {
                        kind.FlapParam = 1;
                        break;
                    }
                }
                if (kind.FlapParam == 0)
                {
                    Plugin.LogOnce("bird-flap-" + kind.Name, "The Dead Remain: the " + kind.Name + " animator has no 'flapping' switch; its birds only glide.");
                }
            }
            return kind.FlapParam == 1;
        }

        // ---- Pooled bodies --------------------------------------------------------------------------

        internal static BirdView Take(BirdKind kind)
        {
            while (kind.Free.Count > 0)
            {
                BirdView recycled = kind.Free.Pop();
                if (recycled.Root == null)
                {
                    // Destroyed bodies are dropped from the pool and the next one is tried.
                    continue; // its body was destroyed.
                }
                recycled.Root.SetActive(true);
                recycled.Reset();
                Live.Add(recycled);
                return recycled;
            }
            if (root == null)
            {
                root = new GameObject("TDR_Birds");
            }
            // New bodies go under one shared root created on demand.
            GameObject rootObject = new GameObject("TDR_Bird_" + kind.Name);
            rootObject.transform.SetParent(root.transform, false);
            BirdView view = new BirdView
            {
                Kind = kind,
                Root = rootObject,
                T = rootObject.transform
            };
            view.Fly = UnityEngine.Object.Instantiate(kind.FlyTemplate, rootObject.transform, false);
            view.Animator = view.Fly.GetComponentInChildren<Animator>(true);
            if (kind.LandTemplate != null)
            {
                view.Land = UnityEngine.Object.Instantiate(kind.LandTemplate, rootObject.transform, false);
            }
            view.Reset();
            Live.Add(view);
            return view;
        }

        internal static void Release(BirdView view)
        {
            if (view == null)
            {
                return;
            }
            // A destroyed body leaves Live but is not pooled again.
            Live.Remove(view);
            if (view.Root == null)
            {
                return;
            }
            view.Root.SetActive(false);
            view.Kind.Free.Push(view);
        }

        // Plays the kind's own noise effect at a point.
        internal static void Caw(BirdKind kind, Vector3 position)
        {
            if (kind == null || kind.Caw == null || !kind.Caw.HasEffects())
            {
                return;
            }
            // A failure is logged and swallowed, so a caw never breaks the caller's update.
            try
            {
                kind.Caw.Create(position, Quaternion.identity, null, 1f);
            }
            catch (Exception error)
            {
                Plugin.LogOnce("bird-caw", "The Dead Remain: a bird caw threw (" + error.Message + ").");
            }
        }

        /// <summary>
        /// Destroys live and pooled bodies and both containers; the next Get rebuilds kinds from
        /// the prefabs.
        /// </summary>
        internal static void ClearAll()
        {
            for (int i = 0; i < Live.Count; i++)
            {
                if (Live[i].Root != null)
                {
                    UnityEngine.Object.Destroy(Live[i].Root);
                }
            }
            Live.Clear();
            foreach (KeyValuePair<string, BirdKind> pair in Kinds)
            {
                if (pair.Value == null)
                {
                    continue;
                }
                while (pair.Value.Free.Count > 0)
                {
                    BirdView view = pair.Value.Free.Pop();
                    if (view.Root != null)
                    {
                        UnityEngine.Object.Destroy(view.Root);
                    }
                }
            }
            Kinds.Clear();
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
            root = null;
            if (holder != null)
            {
                UnityEngine.Object.Destroy(holder);
            }
            holder = null;
        }
    }
}
