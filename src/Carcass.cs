/*
 * Turns a game ragdoll into a persistent carcass that is stored in the network ZDO. Init reads
 * species, size, stage and any stored pose, then does one of three things: it restores a mid-move
 * pose, restores a settled frozen pose, or leaves the bodies simulating where they spawned. After
 * that it registers the RPCs and adds the carcass to the registry. Work that needs other
 * components to have started waits VisualsDelayFrames frames and runs once in
 * ApplyDeferredVisuals, which Tick calls. Layer masks are built lazily into static fields shared
 * by every carcass. The static ColliderBuffer and RayHits scratch collections are reused by
 * several methods, so each caller clears them before filling and again before returning.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// RPC names registered on the carcass's network view in Init. Peers address the handlers
        /// by these exact strings, so every peer must use the same values.
        /// </summary>
        internal const string RpcButcher = "TDR_Butcher";
        internal const string RpcContest = "TDR_Contest";
        internal const string RpcGone = "TDR_Gone";
        internal const string RpcDrag = "TDR_Drag";
        internal const string RpcDragDenied = "TDR_DragDenied";
        internal const string RpcBirdKill = "TDR_BirdKill";
        /// <summary>
        /// Upper bound for both the stored bird kill count and the stored flock size; RPC_BirdKill
        /// clamps both to it.
        /// </summary>
        internal const int MaxBirdKills = 13;

        /// <summary>
        /// Settle sampling runs every 0.25 s. A carcass counts as quiet after 1 s of consecutive
        /// quiet samples, which is four samples. A sample is quiet when no simulating body exceeds
        /// 0.05 m/s linear (0.0025 squared) or 0.1 rad/s angular (0.01 squared).
        /// </summary>
        private const float SettleCheckInterval = 0.25f;
        private const float QuietSecondsToSettle = 1f;
        /// <summary>
        /// Decay ticks once a second. The owner writes stage and progress to the ZDO at most every
        /// 5 s, unless the stage changed or the write is forced.
        /// </summary>
        private const float TickInterval = 1f;
        private const float WriteInterval = 5f;
        private const float SettledSpeedSqr = 0.0025f;
        private const float SettledSpinSqr = 0.01f;
        /// <summary>
        /// Feeding counts at most 10 real seconds of elapsed time per tick, so a long gap between
        /// ticks does not grant a burst of feeding progress.
        /// </summary>
        private const double FeedSecondsCap = 10.0;
        private const int VisualsDelayFrames = 2;

        /// <summary>
        /// Non-owner predictions are clamped just under 3, the stage Gone assigns, so flooring them
        /// gives at most stage 2. SkewMargin is the tolerance FollowZdo uses before it accepts a
        /// one-stage drop in the prediction.
        /// </summary>
        private const float MaxShownProgress = 2.999f;
        private const float SkewMargin = 0.01f;
        /// <summary>
        /// A pending butcher may settle the carcass early. This needs the centre to have moved at
        /// most 0.4 m/s for two consecutive samples, at least 1 s since spawn, with the lowest
        /// collider within 0.25 m of ground below it.
        /// </summary>
        private const float ButcherCenterSpeed = 0.4f;
        private const int ButcherSlowChecks = 2;
        private const float ButcherMinSeconds = 1f;
        private const float GroundContactGap = 0.25f;
        /// <summary>
        /// Masks shared by all carcasses and filled once by EnsureMasks. interactMask stays -1
        /// until then and also serves as the "not built yet" flag; hoverLayer is the item layer
        /// Freeze moves colliders onto.
        /// </summary>
        private static int vehicleMask;
        private static int groundMask;
        private static int restMask;
        private static int interactMask = -1;
        private static int hoverLayer = -1;

        /// <summary>
        /// Static scratch buffers, valid only inside a single call; every user clears them so no
        /// stale colliders or hits leak into the next caller.
        /// </summary>
        private static readonly List<Collider> ColliderBuffer = new List<Collider>();
        private static readonly RaycastHit[] RayHits = new RaycastHit[16];

        /// <summary>
        /// Every Rigidbody under the carcass, inactive ones included, captured once in Init. Their
        /// indices are the body indices used by stored poses, islands, heal arrays and puppet
        /// buffers, so the array must not be rebuilt or reordered.
        /// </summary>
        internal Rigidbody[] AllBodies { get { return bodies; } }
        private Rigidbody[] bodies;
        /// <summary>
        /// Kept separately because the registry's freeze and removal calls are keyed by this id
        /// rather than by the carcass.
        /// </summary>
        private int ragdollInstanceId;
        private bool initialised;
        private bool frozen;
        private float loadedTime;
        /// <summary>
        /// Seconds since Init. loadedTime is never moved, unlike spawnTime, which hold release and
        /// ResetSettleTimers push forward to restart the settle timeout.
        /// </summary>
        internal float SecondsLoaded { get { return Time.time - loadedTime; } }
        private float spawnTime;
        private float nextSettleCheck;
        private float lastSettleCheck;
        /// <summary>
        /// Consecutive settle samples with centre speed at or below ButcherCenterSpeed; any faster
        /// sample resets it to 0.
        /// </summary>
        private int slowChecks;
        private float quietFor;
        private bool butcherPending;
        private float nextTick;
        private float nextWrite;
        /// <summary>
        /// False until the owner's first tick recomputes progress from the ZDO. Tick clears it
        /// whenever this peer is not the owner, so regaining ownership catches up again.
        /// </summary>
        private bool caughtUp;
        private double lastTickDay;
        /// <summary>
        /// Total decay: the integer part is the stage and the fraction is the feed progress, so 1.4
        /// means stage 1 with FeedProgress 0.4.
        /// </summary>
        private float progress;
        /// <summary>
        /// Makes OwnerTick drop vanilla-mode loot only once per loaded instance.
        /// </summary>
        private bool vanillaLootDone;
        /// <summary>
        /// Set in Init and cleared by ApplyDeferredVisuals; while set, OnStageChanged skips
        /// applying visuals.
        /// </summary>
        private bool visualsPending;
        private int visualsFrame;
        /// <summary>
        /// Set by ApplyDeferredVisuals. Joint healing, loose-skin swapping and hold release all
        /// wait for it.
        /// </summary>
        private bool afterStart;
        /// <summary>
        /// Renderers hidden in Init for a carcass already at stage 2 or later, shown again once
        /// deferred visuals have applied the stage look.
        /// </summary>
        private Renderer[] forcedOff;
        /// <summary>
        /// While held, the bodies that were simulating are kinematic. heldBodies remembers each
        /// one's collision mode so TryReleaseHold can restore it.
        /// </summary>
        private bool held;
        private List<KeyValuePair<Rigidbody, CollisionDetectionMode>> heldBodies;
        /// <summary>
        /// Per-day decay factor read from the ZDO; OwnerTick multiplies the base decay rate by it.
        /// </summary>
        private float biomeMultiplier = 1f;
        /// <summary>
        /// Starts at MaxValue so nothing reads as slow until a real speed has been measured.
        /// </summary>
        private float centerSpeed = float.MaxValue;
        /// <summary>
        /// Colliders whose layer Freeze switched to hoverLayer, paired with their previous layer;
        /// UnfreezeBodies puts them back.
        /// </summary>
        private readonly List<KeyValuePair<GameObject, int>> frozenLayers = new List<KeyValuePair<GameObject, int>>();

        /// <summary>
        /// Guard used by nearly every entry point: a carcass whose Init bailed out, or whose
        /// network view is gone, does nothing.
        /// </summary>
        internal bool IsValid { get { return initialised && NView != null && NView.IsValid(); } }
        internal bool IsOwner { get { return IsValid && NView.IsOwner(); } }
        /// <summary>
        /// Feeders may only use a carcass that is settled, still, not being removed and below stage
        /// 2.
        /// </summary>
        internal bool IsFeedable { get { return IsValid && !Removing && Settled && !Moving && Stage < 2; } }
        internal bool IsLoose { get { return IsValid && !Removing && !frozen; } }
        internal float Progress { get { return Stage + FeedProgress; } }
        /// <summary>
        /// A missing value reads as day -1000, far enough in the past to count as never contested.
        /// </summary>
        internal float LastContestDay { get { return IsValid ? NView.GetZDO().GetFloat(ZdoKeys.LastContest, -1000f) : -1000f; } }
        internal float DeathDay { get { return IsValid ? NView.GetZDO().GetFloat(ZdoKeys.DeathDay, 0f) : 0f; } }

        /// <summary>
        /// Binds this component to a ragdoll, once. If the ragdoll or its view is missing or
        /// invalid it returns before setting anything, so initialised stays false and Tick and
        /// OnDestroy ignore the component.
        /// </summary>
        internal void Init(Ragdoll ragdoll)
        {
            if (initialised || ragdoll == null)
            {
                return;
            }
            ZNetView view = Reflect.NView(ragdoll);
            if (view == null || !view.IsValid())
            {
                return;
            }
            initialised = true;
            EnsureMasks();

            Ragdoll = ragdoll;
            ragdollInstanceId = ragdoll.GetInstanceID();
            NView = view;
            ZDO zdo = view.GetZDO();

            Id = zdo.m_uid;
            Species = zdo.GetString(ZdoKeys.Species, "");
            // A stored size outside 0.2..20 is pulled to the nearest limit: 0 reads as 0.2 and 50
            // as 20.
            Size = Mathf.Clamp(zdo.GetFloat(ZdoKeys.Size, 1f), 0.2f, 20f);
            biomeMultiplier = zdo.GetFloat(ZdoKeys.BiomeMultiplier, 1f);
            // The owner trusts the stored stage. Other peers predict from stored progress and the
            // current day, so their stage keeps advancing between owner writes.
            if (view.IsOwner())
            {
                ReadStage(zdo);
                progress = Progress;
            }
            else
            {
                ReadPredicted(zdo);
            }
            Feeders = zdo.GetInt(ZdoKeys.FeederCount, 0);
            bodies = GetComponentsInChildren<Rigidbody>(true);
            OwnRenderers = GetComponentsInChildren<Renderer>(true);
            // Computed before any Freeze changes layers, so it reflects the prefab's own collider
            // layers.
            LooseLayers = LayersOutsideInteractMask();
            spawnTime = Time.time;
            loadedTime = spawnTime;
            nextSettleCheck = spawnTime + SettleCheckInterval;
            lastSettleCheck = spawnTime;
            // Setting nextTick to the spawn time makes the first Tick run the decay step at once.
            nextTick = spawnTime;

            Vector3 savedScale;
            // A stored scale is applied only when it is not near zero.
            if (zdo.GetVec3(ZdoKeys.Scale, out savedScale) && savedScale.sqrMagnitude > 1e-6f)
            {
                transform.localScale = savedScale;
            }
            // Both steps must come after the scale restore because they read scaled joints and
            // bone transforms. Each is wrapped so a throwing step logs once and Init carries on.
            TryInitStep("joint frames", ReframeJointsIfScaled);
            TryInitStep("loose skin bones", RecordLooseSkinBones);

            InitMove(zdo);
            // Restore order: a live mid-move pose wins; otherwise a settled pose; otherwise the
            // ragdoll keeps simulating from its spawn pose.
            if (!TryRestoreLivePose(zdo))
            {
                if (TryRestorePose(zdo))
                {
                    Settled = true;
                    Center = zdo.GetVec3(ZdoKeys.Center, AverageBodyPosition());
                    // The ZDO distant flag follows the carcass state: the owner sets it for a
                    // settled carcass and clears it for a falling one.
                    if (view.IsOwner() && !zdo.Distant)
                    {
                        zdo.SetDistant(true);
                    }
                    // Joint gaps cannot be healed before deferred visuals run, so this flag makes
                    // HealAfterLoad do it then.
                    healAfterStart = true;
                }
                else
                {
                    Center = AverageBodyPosition();
                    if (view.IsOwner() && zdo.Distant)
                    {
                        zdo.SetDistant(false);
                    }
                    if (view.IsOwner())
                    {
                        TuneLiveBodies(MoveTuning.Death);
                    }
                    // With the zone around the centre not loaded, the bodies are made kinematic
                    // until TryReleaseHold sees the zone loaded.
                    if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(Center))
                    {
                        Hold("zone not loaded");
                    }
                }
            }

            Biome = CarcassFactory.BiomeAt(Center);
            // CancelInvoke stops the ragdoll's pending DestroyNow call, so the ragdoll is not
            // removed by its own timer.
            ragdoll.CancelInvoke("DestroyNow");

            view.Register(RpcButcher, RPC_Butcher);
            view.Register(RpcContest, RPC_Contest);
            view.Register<string, bool>(RpcGone, RPC_Gone);
            view.Register(RpcDrag, RPC_Drag);
            view.Register<string>(RpcDragDenied, RPC_DragDenied);
            view.Register<Vector3, int>(RpcBirdKill, RPC_BirdKill);

            // Registered only after the state above is complete; OnDestroy removes it again under
            // the same ragdoll id.
            CarcassRegistry.Add(this);

            visualsPending = true;
            visualsFrame = Time.frameCount + VisualsDelayFrames;
            // Nothing is hidden when running headless.
            if (Stage >= 2 && !CarcassVisuals.Headless)
            {
                ForceOff(OwnRenderers);
            }
            CarcassEvents.RaiseLoaded(this);
        }

        /// <summary>
        /// Shared visual state read by the drag and bleeding code, for example Visual.Bones.
        /// </summary>
        internal readonly VisualState Visual = new VisualState();

        /// <summary>
        /// Runs one load step and logs a throw once per step name instead of letting it abort Init.
        /// </summary>
        private void TryInitStep(string what, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("init-" + what, "The Dead Remain: " + what + " threw at load (" + ex.GetType().Name + ": " + ex.Message + ").");
            }
        }

        /// <summary>
        /// Keeps the array so ApplyDeferredVisuals can switch exactly these renderers back on.
        /// </summary>
        private void ForceOff(Renderer[] renderers)
        {
            forcedOff = renderers;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].forceRenderingOff = true;
                }
            }
        }

        /// <summary>
        /// Runs once from Tick when Time.frameCount reaches visualsFrame. The joint and skin fixes
        /// and the piece scan sit in separate try blocks, so a failure in one does not stop the
        /// other or the stage visuals. Hidden renderers are shown only after CarcassVisuals.Apply
        /// has set the stage look.
        /// </summary>
        private void ApplyDeferredVisuals()
        {
            visualsPending = false;
            afterStart = true;
            try
            {
                KeepInertBodiesStill();
                SwapLooseSkinBones();
                HealAfterLoad();
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("carcass-heal-load", "The Dead Remain: checking a carcass's joints after load threw (" + ex.Message + ").");
            }
            try
            {
                RefreshPieces();
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("carcass-pieces", "The Dead Remain: reading a carcass's pieces after load threw (" + ex.Message + ").");
            }
            // Read again because the hierarchy may have changed since Init.
            OwnRenderers = GetComponentsInChildren<Renderer>(true);
            CarcassVisuals.Apply(this, Stage);
            if (forcedOff == null)
            {
                return;
            }
            for (int i = 0; i < forcedOff.Length; i++)
            {
                if (forcedOff[i] != null)
                {
                    forcedOff[i].forceRenderingOff = false;
                }
            }
            forcedOff = null;
        }

        /// <summary>
        /// Components whose Init bailed were never registered, so there is nothing to remove.
        /// </summary>
        private void OnDestroy()
        {
            if (!initialised)
            {
                return;
            }
            CarcassRegistry.Remove(this, ragdollInstanceId);
            CarcassEvents.RaiseUnloaded(this);
        }

        /// <summary>
        /// Builds all masks on first use; later calls return at once because interactMask is no
        /// longer -1.
        /// </summary>
        private static void EnsureMasks()
        {
            if (interactMask != -1)
            {
                return;
            }
            interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle", "character_ghost");
            hoverLayer = LayerMask.NameToLayer("item");
            vehicleMask = LayerMask.GetMask("vehicle");
            groundMask = LayerMask.GetMask("terrain", "static_solid", "Default");
            restMask = LayerMask.GetMask("Default", "piece", "terrain", "static_solid", "Default_small");
        }

        internal static int GroundMask
        {
            get
            {
                EnsureMasks();
                return groundMask;
            }
        }

        internal static int InteractMask
        {
            get
            {
                EnsureMasks();
                return interactMask;
            }
        }

        /// <summary>
        /// Returns a bit mask of the layers of non-trigger colliders that the interact mask misses.
        /// For example, one collider on layer 9, which is outside the mask, with all others inside
        /// gives 1 &lt;&lt; 9 = 512.
        /// </summary>
        private int LayersOutsideInteractMask()
        {
            int layers = 0;
            ColliderBuffer.Clear();
            GetComponentsInChildren<Collider>(true, ColliderBuffer);
            for (int i = 0; i < ColliderBuffer.Count; i++)
            {
                Collider col = ColliderBuffer[i];
                if (col == null || col.isTrigger)
                {
                    continue;
                }
                int bit = 1 << col.gameObject.layer;
                if ((interactMask & bit) == 0)
                {
                    layers |= bit;
                }
            }
            ColliderBuffer.Clear();
            return layers;
        }
    }
}
