/*
 * Keeps a killed creature's ragdoll as a networked carcass tied to the ragdoll's ZNetView and ZDO.
 * Init reads species, size and stage from the ZDO, then either restores a stored pose or holds and
 * settles the bodies, and registers the RPCs and the instance with CarcassRegistry. Tick is called
 * from outside with the current time: it applies deferred visuals and advances settling every
 * call, and once a second either the owner adds decay and feeding to the progress and writes it
 * back, or a non-owner predicts the progress from the ZDO. Progress runs from 0 to 3: its floor is
 * the stage, its fraction is FeedProgress, and reaching 3 removes the carcass through Gone.
 * Settling freezes the bodies and stores their pose, while a spot in water or on a vehicle drops
 * the loot and destroys the object instead. The static masks and the collider and ray buffers are
 * shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TheDeadRemain {
  // A killed creature's ragdoll kept as a persistent carcass: settles, decays, feeds scavengers, can be butchered.
  internal sealed class Carcass : MonoBehaviour, Hoverable, Interactable {
    /// <summary>
    /// RPC names registered in Init. Interact sends RpcButcher, and each handler acts only on the
    /// owner.
    /// </summary>
    internal const string RpcButcher = "TDR_Butcher";
    internal const string RpcContest = "TDR_Contest";
    internal const string RpcGone = "TDR_Gone";

    /// <summary>
    /// The owner measures motion every 0.25 s, and four quiet checks in a row (1.0 s of quiet)
    /// settle the carcass.
    /// </summary>
    private const float SettleCheckInterval = 0.25f;
    private const float QuietSecondsToSettle = 1.0f;
    /// <summary>
    /// Decay ticks once a second. The owner writes stage and progress to the ZDO at least every 5
    /// s, and sooner when the stage changes or a write is forced.
    /// </summary>
    private const float TickInterval = 1.0f;
    private const float WriteInterval = 5.0f;
    /// <summary>
    /// Squared thresholds compared with sqrMagnitude: 0.05 m/s of linear speed and 0.1 rad/s of
    /// spin.
    /// </summary>
    private const float SettledSpeedSqr = 0.05f * 0.05f;
    private const float SettledSpinSqr = 0.1f * 0.1f;
    /// <summary>
    /// Feeding in one tick covers at most ten real seconds of game time, while base decay uses the
    /// whole elapsed time.
    /// </summary>
    private const double FeedSecondsCap = 10.0;
    private const int VisualsDelayFrames = 2;
    /// <summary>
    /// Predicted progress is clamped below 3, so a non-owner never reaches the removed stage on its
    /// own.
    /// </summary>
    private const float MaxShownProgress = 2.999f;
    private const float SkewMargin = 0.01f;
    /// <summary>
    /// Butchering needs the centre to move at 0.4 m/s or less on two checks in a row, with at least
    /// 1 s since spawn or hold release.
    /// </summary>
    private const float ButcherCenterSpeed = 0.4f;
    private const int ButcherSlowChecks = 2;
    private const float ButcherMinSeconds = 1f;
    private const float GroundContactGap = 0.25f;

    /// <summary>
    /// Set once by EnsureMasks. An interactMask of -1 means the masks are not computed yet.
    /// </summary>
    private static int vehicleMask;
    private static int groundMask;
    private static int restMask;
    private static int interactMask = -1;
    private static int hoverLayer = -1;
    /// <summary>
    /// Shared by all instances and cleared before and after each use. RaycastNonAlloc fills at most
    /// 16 hits.
    /// </summary>
    private static readonly List<Collider> ColliderBuffer = new List<Collider>();
    private static readonly RaycastHit[] RayHits = new RaycastHit[16];

    /// <summary>
    /// Collected in Init, including inactive children. The pose blob stores one entry per slot, in
    /// this order.
    /// </summary>
    private Rigidbody[] bodies;
    private int ragdollInstanceId;
    private bool initialised;
    /// <summary>
    /// Set by Freeze and never cleared in this class.
    /// </summary>
    private bool frozen;
    private float loadedTime;
    /// <summary>
    /// Reset when a hold is released. The settle timeout and the butcher minimum age count from it.
    /// </summary>
    private float spawnTime;
    private float nextSettleCheck;
    private float lastSettleCheck;
    private int slowChecks;
    private float quietFor;
    private bool butcherPending;
    private float nextTick;
    private float nextWrite;
    /// <summary>
    /// False until the first owner tick. It is reset on every non-owner tick, so after an ownership
    /// takeover the first OwnerTick recomputes progress from the ZDO.
    /// </summary>
    private bool caughtUp;
    private double lastTickDay;
    /// <summary>
    /// The owner's raw progress, from 0 up to 3.
    /// </summary>
    private float progress;
    private bool vanillaLootDone;
    private bool visualsPending;
    private int visualsFrame;
    /// <summary>
    /// Renderers hidden in Init, to be shown again by ApplyDeferredVisuals.
    /// </summary>
    private Renderer[] forcedOff;
    private bool held;
    /// <summary>
    /// Each held body paired with its original collision mode, so a release can restore it.
    /// </summary>
    private List<KeyValuePair<Rigidbody, CollisionDetectionMode>> heldBodies;

    internal ZDOID Id { get; private set; }
    internal ZNetView NView { get; private set; }
    internal Ragdoll Ragdoll { get; private set; }
    internal string Species { get; private set; }
    internal float Size { get; private set; }
    internal Heightmap.Biome Biome { get; private set; }

    internal bool Settled { get; private set; }
    /// <summary>
    /// Runs from 0 to 2 while the carcass exists. Gone sets it to 3.
    /// </summary>
    internal int Stage { get; private set; }
    internal float FeedProgress { get; private set; }
    internal Vector3 Center { get; private set; }
    internal int Feeders { get; private set; }
    internal bool Removing { get; private set; }

    // Renderers this carcass shows on its own.
    internal Renderer[] OwnRenderers { get; private set; }

    // The layers of solid colliders that lie outside the interact mask.
    internal int LooseLayers { get; private set; }

    internal bool IsValid => initialised && NView != null && NView.IsValid();
    internal bool IsOwner => IsValid && NView.IsOwner();
    internal bool IsFeedable => IsValid && !Removing && Settled && Stage < 2;
    /// <summary>
    /// True while the bodies have not been frozen.
    /// </summary>
    internal bool IsLoose => IsValid && !Removing && !frozen;
    internal float Progress => Stage + FeedProgress;

    /// <summary>
    /// Stored as a float game day. The default of -1000 means it was never contested.
    /// </summary>
    internal float LastContestDay => IsValid ? NView.GetZDO().GetFloat(ZdoKeys.LastContest, -1000f) : -1000f;
    internal float DeathDay => IsValid ? NView.GetZDO().GetFloat(ZdoKeys.DeathDay, 0f) : 0f;

    internal Rigidbody[] AllBodies { get { return bodies; } }

    internal float SecondsLoaded { get { return Time.time - loadedTime; } }

    /// <summary>
    /// Binds this component to the ragdoll once. A second call, or a ragdoll without a valid view,
    /// does nothing and leaves initialised false, so Tick and OnDestroy skip the instance.
    /// </summary>
    internal void Init(Ragdoll ragdoll) {
      if (initialised || ragdoll == null) {
        return;
      }
      var view = Reflect.NView(ragdoll);
      if (view == null || !view.IsValid()) {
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
      // A stored size of 50 becomes 20, and one of 0.1 becomes 0.2.
      Size = Mathf.Clamp(zdo.GetFloat(ZdoKeys.Size, 1f), 0.2f, 20f);
      biomeMultiplier = zdo.GetFloat(ZdoKeys.BiomeMultiplier, 1f);

      // The owner reads the stored stage; other clients predict it from the ZDO. Only the owner writes back.
      if (view.IsOwner()) {
        ReadStage(zdo);
        // On the owner the starting progress is the stored stage plus the stored fraction. The
        // first OwnerTick recomputes it anyway.
        progress = Progress;
      } else {
        ReadPredicted(zdo);
      }
      Feeders = zdo.GetInt(ZdoKeys.FeederCount, 0);

      bodies = GetComponentsInChildren<Rigidbody>(true);
      OwnRenderers = GetComponentsInChildren<Renderer>(true);
      LooseLayers = LayersOutsideInteractMask();
      spawnTime = Time.time;
      loadedTime = spawnTime;
      nextSettleCheck = spawnTime + SettleCheckInterval;
      lastSettleCheck = spawnTime;
      nextTick = spawnTime;

      Vector3 storedScale;
      // The scale is applied only when it is stored and not zero.
      if (zdo.GetVec3(ZdoKeys.Scale, out storedScale) && storedScale.sqrMagnitude > 1e-6f) {
        transform.localScale = storedScale;
      }

      // A stored pose means an owner already settled this carcass: the bodies are frozen at the
      // pose and the ZDO is marked distant.
      if (TryRestorePose(zdo)) {
        Settled = true;
        Center = zdo.GetVec3(ZdoKeys.Center, AverageBodyPosition());
        if (view.IsOwner() && !zdo.Distant) {
          zdo.SetDistant(true);
        }
      } else {
        // With no pose, settling starts from the current body average and the distant flag is
        // cleared.
        Center = AverageBodyPosition();
        if (view.IsOwner() && zdo.Distant) {
          zdo.SetDistant(false);
        }
        // Held until their ground loads, so the settle checks run against real terrain.
        if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(Center)) {
          Hold();
        }
      }
      // The biome is read at the spawn position; Settle reads it again at the rest position.
      Biome = CarcassFactory.BiomeAt(Center);

      // The vanilla despawn timer is cancelled; removal is managed here.
      ragdoll.CancelInvoke("DestroyNow");

      view.Register(RpcButcher, RPC_Butcher);
      view.Register(RpcContest, RPC_Contest);
      view.Register<string, bool>(RpcGone, RPC_Gone);

      CarcassRegistry.Add(this);
      // Visuals wait two frames and are applied from Tick.
      visualsPending = true;
      visualsFrame = Time.frameCount + VisualsDelayFrames;
      if (Stage >= 2 && !CarcassVisuals.Headless) {
        // Hide before a renderer pass, not after.
        ForceOff(OwnRenderers);
      }
      CarcassEvents.RaiseLoaded(this);
    }

    // Only what was hidden here is restored later.
    private void ForceOff(Renderer[] renderers) {
      // The array is kept so that exactly these renderers are shown again later.
      forcedOff = renderers;
      for (int i = 0; i < renderers.Length; i++) {
        if (renderers[i] != null) {
          renderers[i].forceRenderingOff = true;
        }
      }
    }

    private void ApplyDeferredVisuals() {
      visualsPending = false;
      // Renderers are collected again before CarcassVisuals.Apply runs. The renderers hidden in
      // Init are turned back on only after it.
      OwnRenderers = GetComponentsInChildren<Renderer>(true);
      CarcassVisuals.Apply(this, Stage);
      if (forcedOff == null) {
        return;
      }
      for (int i = 0; i < forcedOff.Length; i++) {
        if (forcedOff[i] != null) {
          forcedOff[i].forceRenderingOff = false;
        }
      }
      forcedOff = null;
    }

    private void OnDestroy() {
      if (!initialised) {
        return;
      }
      // Uses the instance id stored at Init rather than reading it from Ragdoll now.
      CarcassRegistry.Remove(this, ragdollInstanceId);
      CarcassEvents.RaiseUnloaded(this);
    }

    // ---- setup -------------------------------------------------------------

    private static void EnsureMasks() {
      if (interactMask != -1) {
        return;
      }
      interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small",
        "character", "character_net", "terrain", "vehicle", "character_ghost");
      hoverLayer = LayerMask.NameToLayer("item");
      vehicleMask = LayerMask.GetMask("vehicle");
      groundMask = LayerMask.GetMask("terrain", "static_solid", "Default");
      restMask = LayerMask.GetMask("Default", "piece", "terrain", "static_solid", "Default_small");
    }

    internal static int GroundMask {
      get {
        EnsureMasks();
        return groundMask;
      }
    }

    internal static int InteractMask {
      get {
        EnsureMasks();
        return interactMask;
      }
    }

    // Layers of solid colliders outside the interact mask.
    private int LayersOutsideInteractMask() {
      // Builds a layer bitmask. For example, a solid collider on layer 9 that is not in the
      // interact mask sets bit 1 << 9. Trigger colliders are ignored.
      int set = 0;
      ColliderBuffer.Clear();
      GetComponentsInChildren(true, ColliderBuffer);
      for (int i = 0; i < ColliderBuffer.Count; i++) {
        Collider c = ColliderBuffer[i];
        if (c == null || c.isTrigger) {
          continue;
        }
        int bit = 1 << c.gameObject.layer;
        if ((interactMask & bit) == 0) {
          set |= bit;
        }
      }
      ColliderBuffer.Clear();
      return set;
    }

    // ---- lifecycle ---------------------------------------------------------

    internal void Tick(float now) {
      if (!IsValid || Removing) {
        return;
      }
      if (visualsPending && Time.frameCount >= visualsFrame) {
        ApplyDeferredVisuals();
        // Checked again because CarcassVisuals.Apply runs code outside this class.
        if (Removing || !IsValid) {
          return;
        }
      }
      bool owner = NView.IsOwner();
      if (!owner) {
        // On a non-owner these reset, so ownership that later moves here starts from the ZDO and
        // never acts on a stale butcher request.
        caughtUp = false;
        butcherPending = false;
      }

      if (!Settled) {
        if (held) {
          // A hold release also restarts the settle timers. The owner measures settling only when
          // not held, so the first check comes at least one interval after the release.
          TryReleaseHold(now);
        }
        if (owner) {
          if (!held) {
            UpdateSettle(now);
          }
        } else if (now >= nextSettleCheck) {
          // A non-owner copy only waits for the owner's stored pose.
          nextSettleCheck = now + 1f;
          Center = AverageBodyPosition();
          lastSettleCheck = now;
          // Resetting speed and slow checks keeps a later takeover from treating this copy as
          // already slow.
          centerSpeed = float.MaxValue;   // nothing is known about its speed on this copy
          slowChecks = 0;
          ZDO zdo = NView.GetZDO();
          if (TryRestorePose(zdo)) {
            Settled = true;
            Center = zdo.GetVec3(ZdoKeys.Center, Center);
          }
        }
        if (Removing || !IsValid) {
          return;  // settling on a ship removes it through the revert path
        }
      }

      if (now < nextTick) {
        return;
      }
      // Paced from now, not from the previous tick, so missed ticks are not replayed; elapsed game
      // days cover the gap instead.
      nextTick = now + TickInterval;

      if (owner) {
        OwnerTick(now);
      } else {
        FollowZdo();
      }
      // Props are grounded again on each tick while Visual reports bones without grounded props.
      if (!Removing && Visual.Bones && !Visual.PropsGrounded) {
        CarcassVisuals.GroundProps(this);
      }
    }

    // ---- owner: decay, loot, settle, revert --------------------------------

    private void OwnerTick(float now) {
      ZDO zdo = NView.GetZDO();
      double today = GameTime.NowDay;

      if (Settled && !zdo.Distant) {
        zdo.SetDistant(true);
      }

      if (!caughtUp) {
        // One-time after load or takeover: recompute the progress from the saved values.
        caughtUp = true;
        progress = CarcassRegistry.ProgressFromZdo(zdo, today);
        lastTickDay = today;
        ApplyProgress(zdo, now, today, true);
        // Returns here, so elapsed time is not added on top of the recomputed value.
        return;
      }

      // Negative elapsed time is clamped to zero.
      double days = Math.Max(0.0, today - lastTickDay);
      lastTickDay = today;

      int feeders = 0;
      int landedBirds = 0;
      // Feeders and landed birds count only on a settled carcass below stage 2.
      if (Settled && Stage < 2) {
        feeders = FeedingSlots.CountFeeders(this);
        landedBirds = BirdFlocks.LandedBirdCount(this);
      }

      // ZDO writes only when the value changes.
      if (feeders != Feeders || zdo.GetInt(ZdoKeys.FeederCount, 0) != feeders) {
        Feeders = feeders;
        zdo.Set(ZdoKeys.FeederCount, feeders, false);
      }

      float perFeeder = TdrConfig.FeedRatePerFeeder.Value;
      // Example: 2 feeders at 0.5 and 3 birds with weight 0.2 give 1.0 + 3 × 0.2 × 0.5 = 1.3 per
      // day.
      float feedRate = feeders * perFeeder;
      if (TdrConfig.BirdsAffectDecay.Value) {
        feedRate += landedBirds * TdrConfig.BirdFeedWeight.Value * perFeeder;
      }
      double feedDays = Math.Min(days, GameTime.RealSecondsToDays(FeedSecondsCap));
      // The base term scales with the biome multiplier over the full elapsed days. The feeding
      // term uses the capped days.
      progress += (float)(GameTime.BaseRatePerDay * biomeMultiplier * days + feedRate * feedDays);

      if (TdrConfig.Loot.Value == LootMode.Vanilla && !vanillaLootDone) {
        // A missing DeathDay defaults to today, which gives zero seconds dead.
        double secondsDead = GameTime.DaysToRealSeconds(today - zdo.GetFloat(ZdoKeys.DeathDay, (float)today));
        // Loot drops once, when the ragdoll's ttl has passed or the ragdoll is gone.
        if (Ragdoll == null || secondsDead >= Ragdoll.m_ttl) {
          vanillaLootDone = true;
          CarcassLoot.DropVanilla(this);
        }
      }

      ApplyProgress(zdo, now, today, false);
    }

    /// <summary>
    /// Example: progress 1.4 gives stage 1 with FeedProgress 0.4, and progress 3.0 removes the
    /// carcass.
    /// </summary>
    private void ApplyProgress(ZDO zdo, float now, double nowDay, bool forceWrite) {
      if (progress >= 3f) {
        Gone("decayed", TdrConfig.Loot.Value == LootMode.Vanilla);
        return;
      }
      if (progress < 0f) {
        progress = 0f;
      }
      int stage = Mathf.Clamp((int)Math.Floor(progress), 0, 2);
      bool changed = stage != Stage;
      Stage = stage;
      FeedProgress = Mathf.Clamp01(progress - stage);

      // The stage, fraction and day are written together, so ProgressFromZdo can extrapolate from
      // the last write.
      if (changed || forceWrite || now >= nextWrite) {
        nextWrite = now + WriteInterval;
        zdo.Set(ZdoKeys.Stage, Stage, false);
        zdo.Set(ZdoKeys.FeedProgress, FeedProgress);
        zdo.Set(ZdoKeys.LastUpdate, (float)nowDay);
      }
      if (changed) {
        OnStageChanged();
      }
    }

    /// <summary>
    /// A non-owner refreshes from the ZDO. Example: previous stage 2 and predicted 1.995 is above
    /// 1.99, so the copy stays at exactly 2.0 and does not flicker back.
    /// </summary>
    private void FollowZdo() {
      ZDO zdo = NView.GetZDO();
      int previousStage = Stage;
      ReadPredicted(zdo);
      // The prediction fell just short of a stage already shown: keep that stage.
      if (Stage < previousStage && progress > previousStage - SkewMargin) {
        Stage = previousStage;
        FeedProgress = 0f;
        progress = previousStage;
      }
      Feeders = zdo.GetInt(ZdoKeys.FeederCount, 0);
      if (Stage != previousStage) {
        OnStageChanged();
      }
    }

    /// <summary>
    /// Values are clamped, so a stage outside 0..2 or a fraction outside 0..1 cannot pass through.
    /// </summary>
    private void ReadStage(ZDO zdo) {
      Stage = Mathf.Clamp(zdo.GetInt(ZdoKeys.Stage, 0), 0, 2);
      FeedProgress = Mathf.Clamp01(zdo.GetFloat(ZdoKeys.FeedProgress, 0f));
    }

    /// <summary>
    /// Example: a prediction of 3.4 is clamped to 2.999, which gives stage 2 and FeedProgress
    /// 0.999.
    /// </summary>
    private void ReadPredicted(ZDO zdo) {
      float predicted = Mathf.Clamp(CarcassRegistry.ProgressFromZdo(zdo, GameTime.NowDay), 0f, MaxShownProgress);
      Stage = Mathf.Clamp((int)Math.Floor(predicted), 0, 2);
      FeedProgress = Mathf.Clamp01(predicted - Stage);
      progress = predicted;
    }

    private void OnStageChanged() {
      // While visuals are pending, ApplyDeferredVisuals later applies the current stage instead.
      if (!visualsPending) {
        CarcassVisuals.Apply(this, Stage);
      }
      CarcassEvents.RaiseStageChanged(this);
      if (Plugin.LogEvents) {
        Plugin.Event("stage " + Species + " " + Id + " -> " + Stages.Name(Stage) + " P="
          + Progress.ToString("0.00", CultureInfo.InvariantCulture));
      }
    }

    /// <summary>
    /// Owner only. It returns true once handled, including removal. Values of 3 or more remove the
    /// carcass, and negative values become 0. Marking caughtUp and resetting lastTickDay makes the
    /// next tick count time from now instead of reloading the ZDO.
    /// </summary>
    internal bool SetProgress(float value, string reason) {
      if (!IsOwner || Removing) {
        return false;
      }
      if (value >= 3f) {
        Gone(reason, TdrConfig.Loot.Value == LootMode.Vanilla);
        return true;
      }
      caughtUp = true;
      lastTickDay = GameTime.NowDay;
      progress = Mathf.Max(0f, value);
      ApplyProgress(NView.GetZDO(), Time.time, lastTickDay, true);
      return true;
    }

    internal bool AddProgress(float delta, string reason) {
      // Relative to the raw progress, so a delta of 0.5 at progress 1.8 gives 2.3 and stage 2.
      return SetProgress(progress + delta, reason);
    }

    /// <summary>
    /// Owner only, and it runs once because of Removing. Failures in loot or the effect are logged,
    /// and removal goes on. Stage 3 is raised before the destroy so listeners see the removal.
    /// </summary>
    internal void Gone(string reason, bool dropLoot) {
      if (Removing || !IsOwner) {
        return;
      }
      Removing = true;
      try {
        if (dropLoot) {
          CarcassLoot.DropRemaining(this);
        }
        PlayRemoveEffect();
      } catch (Exception e) {
        Plugin.LogOnce("carcass-gone", "The Dead Remain: removing a carcass threw (" + e.Message + ").");
      }
      Stage = 3;
      FeedProgress = 0f;
      CarcassEvents.RaiseStageChanged(this);
      if (Plugin.LogEvents) {
        Plugin.Event("gone " + Species + " " + Id + " (" + reason + ")");
      }
      // Destroys over the network when a scene exists, and otherwise destroys only this local
      // object.
      if (ZNetScene.instance != null) {
        ZNetScene.instance.Destroy(gameObject);
        return;
      }
      Destroy(gameObject);
    }

    internal void PlayRemoveEffect() {
      if (Ragdoll != null && Ragdoll.m_removeEffect != null) {
        Ragdoll.m_removeEffect.Create(Center, Quaternion.identity, null, 1f, -1, default(ZDOID));
      }
    }

    // ---- settling ----------------------------------------------------------

    private void UpdateSettle(float now) {
      if (now < nextSettleCheck) {
        return;
      }
      nextSettleCheck = now + SettleCheckInterval;

      var center = AverageBodyPosition();
      // Speed over the real elapsed time since the last check, which may exceed the check interval.
      centerSpeed = Vector3.Distance(center, Center) / Mathf.Max(now - lastSettleCheck, 0.01f);
      slowChecks = centerSpeed <= ButcherCenterSpeed ? slowChecks + 1 : 0;
      lastSettleCheck = now;
      Center = center;
      bool quiet = true;
      // Kinematic, inactive and sleeping bodies are skipped. The first body over either threshold
      // ends the scan.
      for (int i = 0; i < bodies.Length; i++) {
        var b = bodies[i];
        if (b == null || b.isKinematic || !b.gameObject.activeInHierarchy || b.IsSleeping()) {
          continue;
        }
        if (b.linearVelocity.sqrMagnitude >= SettledSpeedSqr || b.angularVelocity.sqrMagnitude >= SettledSpinSqr) {
          quiet = false;
          break;
        }
      }
      // The nominal interval is added, not the real elapsed time.
      quietFor = quiet ? quietFor + SettleCheckInterval : 0f;

      // A pending butcher request settles as soon as the pile is ready, without waiting for the timeout.
      if (quietFor >= QuietSecondsToSettle
          || now - spawnTime >= TdrConfig.SettleTimeoutSeconds.Value
          || (butcherPending && ReadyToButcher())) {
        Settle();
      }
    }

    // True when butchering may commit: not held, slow for a few checks, past the minimum age,
    // and resting on the ground.
    private bool ReadyToButcher() {
      return !held && slowChecks >= ButcherSlowChecks
          && Time.time - spawnTime >= ButcherMinSeconds && RestsOnGround();
    }

    // True when the ragdoll's lowest collider lies within a short gap of solid ground. Probed from
    // just above that collider's top.
    private bool RestsOnGround() {
      // Picks the active, enabled, solid collider whose bounds reach lowest.
      Bounds box = default(Bounds);
      bool any = false;
      ColliderBuffer.Clear();
      GetComponentsInChildren(false, ColliderBuffer);
      for (int i = 0; i < ColliderBuffer.Count; i++) {
        Collider c = ColliderBuffer[i];
        if (c == null || !c.enabled || c.isTrigger) {
          continue;
        }
        Bounds b = c.bounds;
        if (!any || b.min.y < box.min.y) {
          box = b;
          any = true;
        }
      }
      ColliderBuffer.Clear();
      if (!any) {
        return false;
      }
      // The ray starts 0.1 m above that collider's top and reaches its height plus 1 m. Example: a
      // collider bottom at 10.0 with a hit at 9.8 gives a gap of 0.2, which counts as resting.
      Vector3 probeFrom = new Vector3(box.center.x, box.max.y + 0.1f, box.center.z);
      Vector3 under;
      if (!GroundBelow(probeFrom, box.size.y + 1f, restMask, out under)) {
        return false;
      }
      return box.min.y - under.y <= GroundContactGap;
    }

    /// <summary>
    /// Owner only, and it runs once. The revert check comes before freezing. A pending butcher runs
    /// only after Settled is set, so CarcassLoot sees a settled carcass.
    /// </summary>
    internal void Settle() {
      if (Settled || Removing || !IsOwner) {
        return;
      }
      var center = AverageBodyPosition();

      string revertReason = RevertReason(center);
      if (revertReason != null) {
        RevertToVanilla(revertReason);
        return;
      }

      Freeze();
      ZDO zdo = NView.GetZDO();
      WritePose(zdo);
      if (!zdo.Distant) {
        zdo.SetDistant(true);
      }
      zdo.Set(ZdoKeys.Center, center);
      Center = center;
      Biome = CarcassFactory.BiomeAt(center);   // terrain exists now; the spawn-time reading is a fallback
      Settled = true;
      if (Plugin.LogEvents) {
        Plugin.Event("settled " + Species + " " + Id + " after " + (Time.time - spawnTime).ToString("0.0", CultureInfo.InvariantCulture)
          + " s at " + center.ToString("F1", CultureInfo.InvariantCulture) + (butcherPending ? " (to butcher)" : ""));
      }
      if (butcherPending) {
        butcherPending = false;
        CarcassLoot.Butcher(this);
      }
    }

    internal void EnsureFrozen() {
      // Freezes even on a non-owner or an already settled carcass. After a revert Removing is set
      // and the freeze is skipped.
      if (IsOwner && !Settled) {
        Settle();
      }
      if (!Removing) {
        Freeze();
      }
    }

    // Checked once, at settle time.
    private string RevertReason(Vector3 center) {
      // A liquid level above -9000 is treated as liquid being present.
      float liquid = Floating.GetLiquidLevel(center, 1f, LiquidType.All);
      if (liquid > -9000f) {
        // Example: water at 30 and a centre at 29.3 is at or below 29.4, so the carcass is
        // underwater.
        if (center.y <= liquid - 0.6f) {
          return "underwater";
        }
        Vector3 seabed;
        // With no ground within 60 m, the depth counts as 60.
        float seabedDepth = GroundBelow(center + Vector3.up, 60f, groundMask, out seabed) ? liquid - seabed.y : 60f;
        if (center.y < liquid + 0.5f && seabedDepth > 0.9f) {
          return "floating";
        }
      }
      Vector3 deck;
      // Looks for the vehicle layer from 0.5 m above the centre down to 2 m below it.
      if (vehicleMask != 0 && GroundBelow(center + Vector3.up * 0.5f, 2.5f, vehicleMask, out deck)) {
        return "ship";
      }
      return null;
    }

    // Nearest hit under `from` that is not one of our own colliders. `point` is the hit point, or
    // `from` when nothing under it qualifies.
    internal bool GroundBelow(Vector3 from, float distance, int mask, out Vector3 point) {
      point = from;
      int count = Physics.RaycastNonAlloc(from, Vector3.down, RayHits, distance, mask, QueryTriggerInteraction.Ignore);
      float best = float.MaxValue;
      bool found = false;
      for (int i = 0; i < count; i++) {
        Collider c = RayHits[i].collider;
        if (c == null || c.transform.IsChildOf(transform)) {
          continue;
        }
        if (RayHits[i].distance < best) {
          best = RayHits[i].distance;
          point = RayHits[i].point;
          found = true;
        }
      }
      return found;
    }

    // A carcass that cannot rest here drops its loot and is removed.
    private void RevertToVanilla(string reason) {
      Removing = true;
      try {
        CarcassLoot.DropAll(this, 1f);
        PlayRemoveEffect();
      } catch (Exception e) {
        Plugin.LogOnce("carcass-revert", "The Dead Remain: reverting a carcass threw (" + e.Message + ").");
      }
      if (Plugin.LogEvents) {
        Plugin.Event("revert " + Species + " " + Id + " (" + reason + ")");
      }
      // Destroys only through ZNetScene.
      if (ZNetScene.instance != null) {
        ZNetScene.instance.Destroy(gameObject);
      }
    }

    // ---- hold mode ---------------------------------------------------------
    // A carcass whose rest spot is not loaded on this client: the bodies are made kinematic and
    // left where they are until the zone loads and the settle checks run against real ground.

    private void Hold() {
      // Only bodies that were not already kinematic are recorded, so the release leaves kinematic
      // ones as they were. Continuous modes become Discrete before the body turns kinematic.
      held = true;
      heldBodies = new List<KeyValuePair<Rigidbody, CollisionDetectionMode>>(bodies.Length);
      for (int i = 0; i < bodies.Length; i++) {
        Rigidbody b = bodies[i];
        if (b == null || b.isKinematic) {
          continue;
        }
        heldBodies.Add(new KeyValuePair<Rigidbody, CollisionDetectionMode>(b, b.collisionDetectionMode));
        b.linearVelocity = Vector3.zero;
        b.angularVelocity = Vector3.zero;
        if (b.collisionDetectionMode == CollisionDetectionMode.Continuous || b.collisionDetectionMode == CollisionDetectionMode.ContinuousDynamic) {
          b.collisionDetectionMode = CollisionDetectionMode.Discrete;
        }
        b.isKinematic = true;
      }
      CarcassRegistry.MarkFrozen(ragdollInstanceId);
      if (Plugin.LogEvents) {
        Plugin.Event("hold " + Species + " " + Id + " (zone not loaded)");
      }
    }

    private void TryReleaseHold(float now) {
      // Keeps the hold until the zone at the current centre is loaded.
      if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(Center)) {
        return;
      }
      held = false;
      if (heldBodies != null) {
        for (int i = 0; i < heldBodies.Count; i++) {
          Rigidbody b = heldBodies[i].Key;
          if (b == null) {
            continue;
          }
          b.isKinematic = false;
          b.collisionDetectionMode = heldBodies[i].Value;
        }
        heldBodies = null;
      }
      // Restores each recorded body's physics and original collision mode, then unfreezes it in
      // the registry.
      CarcassRegistry.Unfreeze(ragdollInstanceId);
      // Restart the settle timers instead of settling from stale data.
      spawnTime = now;
      quietFor = 0f;
      nextSettleCheck = now + SettleCheckInterval;
      lastSettleCheck = now;
      centerSpeed = float.MaxValue;
      slowChecks = 0;
      if (Plugin.LogEvents) {
        Plugin.Event("release " + Species + " " + Id + " (zone loaded)");
      }
    }

    // Makes the bodies kinematic and moves out-of-mask colliders to the hover layer; the frozen
    // flag makes it run once.
    private void Freeze() {
      // Hold state is cleared even when the carcass is already frozen, so a later hold release
      // cannot undo the freeze.
      held = false;
      heldBodies = null;
      if (frozen) {
        return;
      }
      frozen = true;
      for (int i = 0; i < bodies.Length; i++) {
        Rigidbody body = bodies[i];
        if (body == null) {
          continue;
        }
        // Velocity is zeroed only on bodies that were still simulating.
        if (!body.isKinematic) {
          body.linearVelocity = Vector3.zero;
          body.angularVelocity = Vector3.zero;
        }
        if (body.collisionDetectionMode == CollisionDetectionMode.Continuous || body.collisionDetectionMode == CollisionDetectionMode.ContinuousDynamic) {
          body.collisionDetectionMode = CollisionDetectionMode.Discrete;
        }
        body.isKinematic = true;
      }
      if (Ragdoll != null) {
        Ragdoll.m_float = false;
      }
      CarcassRegistry.MarkFrozen(ragdollInstanceId);
      if (hoverLayer >= 0) {
        Collider[] colliders = GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++) {
          if (colliders[i] == null) {
            continue;
          }
          int layer = colliders[i].gameObject.layer;
          // Only colliders outside the interact mask move to the item layer, which is the set
          // counted in LooseLayers.
          if ((interactMask & (1 << layer)) == 0) {  // never touch pieces or characters
            colliders[i].gameObject.layer = hoverLayer;
          }
        }
      }
    }

    // ---- pose and config ZDO keys ------------------------------------------

    private void WritePose(ZDO zdo) {
      // Blob version 1:
      //   int version; int count; per body: Vector3 position, Quaternion rotation (identity when null)
      ZPackage pkg = new ZPackage();
      // A missing body still writes a placeholder entry, so entries stay aligned with the slots of
      // bodies.
      pkg.Write(1);
      pkg.Write(bodies.Length);
      for (int i = 0; i < bodies.Length; i++) {
        Rigidbody b = bodies[i];
        if (b == null) {
          pkg.Write(Vector3.zero);
          pkg.Write(Quaternion.identity);
          continue;
        }
        pkg.Write(b.transform.position);
        pkg.Write(b.transform.rotation);
      }
      zdo.Set(ZdoKeys.Pose, pkg.GetArray());
    }

    /// <summary>
    /// Returns true only when a version 1 blob has exactly one entry per body. Any other blob
    /// returns false and the carcass settles again.
    /// </summary>
    private bool TryRestorePose(ZDO zdo) {
      byte[] blob = zdo.GetByteArray(ZdoKeys.Pose, null);
      // Under 8 bytes, the version and count ints cannot both be read.
      if (blob == null || blob.Length < 8) {
        return false;
      }
      try {
        ZPackage pkg = new ZPackage(blob);
        int version = pkg.ReadInt();
        if (version != 1) {
          return false;
        }
        int count = pkg.ReadInt();
        if (count != bodies.Length) {
          Plugin.LogOnce("pose-count-" + Utils.GetPrefabName(gameObject), "The Dead Remain: stored pose of " + Utils.GetPrefabName(gameObject)
            + " has " + count + " bodies, the ragdoll " + bodies.Length + "; it settles again instead.");
          return false;
        }
        Freeze();  // kinematic before the poses land, so nothing simulates in between
        for (int i = 0; i < count; i++) {
          Vector3 position = pkg.ReadVector3();
          Quaternion rotation = pkg.ReadQuaternion();
          if (bodies[i] != null) {
            bodies[i].transform.SetPositionAndRotation(position, rotation);
          }
        }
        // Anything that reads body.position before the next physics step sees the restored pose.
        for (int i = 0; i < count; i++) {
          Rigidbody b = bodies[i];
          if (b != null) {
            // The rigidbody position is set as well as the transform.
            b.position = b.transform.position;
            b.rotation = b.transform.rotation;
          }
        }
        return true;
      } catch (Exception e) {
        Plugin.LogOnce("pose-read", "The Dead Remain: a stored pose could not be read (" + e.Message + ").");
        return false;
      }
    }

    /// <summary>
    /// The ragdoll average is used only when its body array is non-empty. Otherwise this object's
    /// position is returned.
    /// </summary>
    internal Vector3 AverageBodyPosition() {
      if (Ragdoll != null) {
        Rigidbody[] bodies = Reflect.Bodies(Ragdoll);
        if (bodies != null && bodies.Length > 0) {
          return Ragdoll.GetAverageBodyPosition();
        }
      }
      return transform.position;
    }

    /// <summary>
    /// The loot spawn joint when one is set, otherwise the stored centre.
    /// </summary>
    internal Vector3 LootPoint {
      get {
        if (Ragdoll != null && Ragdoll.m_lootSpawnJoint != null) {
          return Ragdoll.m_lootSpawnJoint.transform.position;
        }
        return Center;
      }
    }

    /// <summary>
    /// Example: a loot point at y 5 gives 5.75. On a frozen carcass with a collider top at 6.2 and
    /// a radius of 0.5, the result is max(5.75, 6.9) = 6.9.
    /// </summary>
    internal Vector3 LootDropCenter(float dropRadius) {
      Vector3 center = LootPoint + Vector3.up * 0.75f;
      if (!frozen) {
        return center;
      }
      // A frozen carcass: lift the drop point above the top of its colliders.
      float top = float.MinValue;
      ColliderBuffer.Clear();
      GetComponentsInChildren(false, ColliderBuffer);
      for (int i = 0; i < ColliderBuffer.Count; i++) {
        Collider c = ColliderBuffer[i];
        if (c != null && c.enabled && !c.isTrigger) {
          top = Mathf.Max(top, c.bounds.max.y);
        }
      }
      ColliderBuffer.Clear();
      if (top > float.MinValue) {
        center.y = Mathf.Max(center.y, top + dropRadius + 0.2f);
      }
      return center;
    }

    internal readonly VisualState Visual = new VisualState();

    /// <summary>
    /// Read in Init, and it scales only the base decay term.
    /// </summary>
    private float biomeMultiplier = 1f;
    private float centerSpeed = float.MaxValue;   // m/s over the settle-check interval; unknown until measured

    /// <summary>
    /// The try/catch logs each failure once and does not throw.
    /// </summary>
    private void RPC_Butcher(long sender) {
      try {
        if (!IsOwner || Removing) {
          return;
        }
        // Before settling, the request is kept pending and answered by the settle commit.
        if (!Settled) {
          // Once the request is pending, each later UpdateSettle settles as soon as ReadyToButcher
          // holds.
          butcherPending = true;
          if (ReadyToButcher()) {
            Settle();
          } else if (Plugin.LogEvents) {
            Plugin.Event("butcher " + Species + " " + Id + " waits until it lies still");
          }
          return;
        }
        CarcassLoot.Butcher(this);
      } catch (Exception e) {
        Plugin.LogOnce("rpc-butcher", "The Dead Remain: butchering threw (" + e.Message + ").");
      }
    }

    private void RPC_Gone(long sender, string reason, bool dropLoot) {
      try {
        if (!IsOwner || Removing) {
          return;
        }
        Gone(reason, dropLoot);
      } catch (Exception e) {
        Plugin.LogOnce("rpc-gone", "The Dead Remain: removing a carcass on request threw (" + e.Message + ").");
      }
    }

    private void RPC_Contest(long sender) {
      if (!IsOwner || Removing) {
        return;
      }
      // Records the current game day, which LastContestDay reads back.
      NView.GetZDO().Set(ZdoKeys.LastContest, (float)GameTime.NowDay);
      if (Plugin.LogEvents) {
        Plugin.Event("contest " + Species + " " + Id);
      }
    }

    // ---- Hoverable / Interactable ------------------------------------------

    public string GetHoverText() {
      // In harvest mode below stage 2, the butcher prompt appears only when the carcass is not
      // looted and still has drops.
      try {
        if (!IsValid || Removing) {
          return "";
        }
        ZDO zdo = NView.GetZDO();
        string name = GetHoverName();
        if (TdrConfig.Loot.Value != LootMode.Harvest || Stage >= 2) {
          return name + " (" + Stages.Name(Stage) + ")";
        }
        if (zdo.GetInt(ZdoKeys.Looted, 0) != 0) {
          return name + " (picked clean)";
        }
        if (CarcassLoot.DropCount(zdo) <= 0) {
          return name + " (" + Stages.Name(Stage) + ")";
        }
        // Localization replaces $KEY_Use with the bound key.
        return Localize(name + " (" + Stages.Name(Stage) + ")\n[<color=yellow><b>$KEY_Use</b></color>] Butcher");
      } catch (Exception e) {
        Plugin.LogOnce("hover", "The Dead Remain: hover text threw (" + e.Message + ").");
        return "";
      }
    }

    public string GetHoverName() {
      return CarcassFactory.DisplayName(Species) + " carcass";
    }

    public float GetHoverOffset() {
      return 0f;
    }

    /// <summary>
    /// Uses the same conditions as the hover prompt. A hold press is refused, and the butcher
    /// request goes out as an RPC that only the owner acts on.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) {
      if (hold || !IsValid || Removing) {
        return false;
      }
      if (TdrConfig.Loot.Value != LootMode.Harvest || Stage >= 2) {
        return false;
      }
      ZDO zdo = NView.GetZDO();
      if (zdo.GetInt(ZdoKeys.Looted, 0) != 0 || CarcassLoot.DropCount(zdo) <= 0) {
        return false;
      }
      NView.InvokeRPC(RpcButcher);
      return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
      return false;
    }

    /// <summary>
    /// Returns the text unchanged when no localization instance exists.
    /// </summary>
    private static string Localize(string text) {
      return Localization.instance == null ? text : Localization.instance.Localize(text);
    }
  }
}
