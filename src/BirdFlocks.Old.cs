/*
 * Keeps one bird flock over each qualifying carcass, creating flocks as remains load and sending
 * them away when the remains go, reach bones, or birds stop being allowed. Tick runs every frame
 * in a fixed order: it attaches the carcass event handlers once, then updates the day/night
 * allowance, then takes a camera snapshot. Next it runs Maintain every half second, or on the next
 * tick when an event or an allowance change zeroes nextMaintain. Last, it walks the flocks
 * backwards to show, hide, update or remove each one. Flocks and ById hold the same flock objects,
 * and RemoveAt keeps the two in step. ClearAll resets every static field and empties the shared
 * bird body pool.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace TheDeadRemain
{
    // One flock per "flock carcass", created and dissolved around it.
    internal static class BirdFlocks
    {
        /// <summary>
        /// When this many flocks exist, a new carcass gets one only if MakeRoom can evict a hidden
        /// flock that lies farther from the camera.
        /// </summary>
        private const int MaxFlocks = 40;
        /// <summary>
        /// Events and allowance changes set nextMaintain to 0, so Maintain can also run sooner than
        /// this interval.
        /// </summary>
        private const float MaintainSeconds = 0.5f;
        // A flock stays this far past the visibility radius once it is shown, so it does not flicker at the boundary.
        private const float HideMargin = 10f;
        // A carcass that died less than this many real seconds ago draws arriving birds; older remains
        // already have them.
        private const float FreshArrivalSeconds = 180f;
        /// <summary>
        /// For this long after birds become allowed, new flocks fly in; allowedSince starts at
        /// -1000, so on load this window has already passed.
        /// </summary>
        private const float ArrivalWindowSeconds = 90f;
        /// <summary>
        /// Seconds of unbroken not-allowed readings before birds are sent away, unless birds are
        /// disabled outright.
        /// </summary>
        private const float NightGraceSeconds = 5f;
        /// <summary>
        /// A carcass found under liquid is skipped for this long before its liquid level is read
        /// again.
        /// </summary>
        private const float WaterRecheckSeconds = 20f;
        /// <summary>
        /// A carcass within this 3D distance of a staying flock's center gets no flock of its own.
        /// </summary>
        private const float ClusterRadius = 15f;
        /// <summary>
        /// Added to the configured visible distance: with 80 configured, Unseen treats points past
        /// 100 horizontally as unseen.
        /// </summary>
        private const float UnseenMargin = 20f;
        /// <summary>
        /// Points closer than this, in full 3D, count as seen whatever way the camera faces.
        /// </summary>
        private const float OffScreenMinDistance = 60f;
        // Widens the camera's view cone a little so a point just past the edge of the screen still counts as seen.
        private const float ScreenMargin = 1.15f;

        /// <summary>
        /// Iteration order for Tick and Maintain; RemoveAt must be used so ById stays in step.
        /// </summary>
        private static readonly List<Flock> Flocks = new List<Flock>();
        /// <summary>
        /// Keyed by carcass id, so each id has at most one mapped flock.
        /// </summary>
        private static readonly Dictionary<ZDOID, Flock> ById = new Dictionary<ZDOID, Flock>();
        /// <summary>
        /// Time until which a carcass id is treated as wet without checking the liquid level again.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> WetUntil = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Scratch list, so PruneWet does not remove entries from WetUntil while enumerating it.
        /// </summary>
        private static readonly List<ZDOID> Stale = new List<ZDOID>();

        /// <summary>
        /// ClearAll does not reset this, so the handlers are attached only once per session.
        /// </summary>
        private static bool hooked;
        // Last decided "birds may be here", and since when it has been set (-1000 at start so flocks found
        // on load are already there rather than arriving).
        private static bool allowedKnown;
        private static bool allowed;
        private static float allowedSince = -1000f;
        /// <summary>
        /// Accumulated seconds of not-allowed readings; reset whenever birds should be allowed.
        /// </summary>
        private static float darkFor;
        /// <summary>
        /// Time EnvMan was first seen; -1 while there is none.
        /// </summary>
        private static float envSeen = -1f;
        private static float nextMaintain;

        // Camera data for this frame (taken once per tick).
        private static Vector3 cameraPos;
        /// <summary>
        /// Turns a world offset into camera space for the view-cone test in Unseen.
        /// </summary>
        private static Quaternion cameraToLocal = Quaternion.identity;
        private static float tanHalfWidth = 1f;
        private static float tanHalfHeight = 1f;
        private static bool haveCamera;

        internal static bool HaveCamera { get { return haveCamera; } }
        internal static Vector3 CameraPos { get { return cameraPos; } }
        /// <summary>
        /// Unseen uses it for its first check, against the horizontal distance only.
        /// </summary>
        internal static float UnseenDistance { get { return TdrConfig.BirdsVisibleDistance.Value + UnseenMargin; } }

        // Whether a point is out of the camera's sight or too far away to matter.
        internal static bool Unseen(Vector3 point)
        {
            // Without a camera every point counts as unseen.
            if (!haveCamera)
            {
                return true;
            }
            Vector3 offset = point - cameraPos;
            float unseen = UnseenDistance;
            // Only x and z are compared here, so height does not change this cut-off.
            if (offset.x * offset.x + offset.z * offset.z >= unseen * unseen)
            {
                return true;
            }
            if (offset.sqrMagnitude < OffScreenMinDistance * OffScreenMinDistance)
            {
                return false;
            }
            // In camera space z is depth, so z <= 0 is behind the camera; e.g. local (30, 0, 70)
            // with tanHalfWidth 1 passes the width test, since 30 <= 70.
            Vector3 local = cameraToLocal * offset;
            if (local.z <= 0f)
            {
                return true;
            }
            return Mathf.Abs(local.x) > local.z * tanHalfWidth || Mathf.Abs(local.y) > local.z * tanHalfHeight;
        }

        internal static void Tick()
        {
            if (CarcassVisuals.Headless)
            {
                return;
            }
            Hook();
            float now = Time.time;
            // The cap keeps a long frame hitch from adding more than 0.1 to darkFor or flock
            // motion.
            float delta = Mathf.Min(Time.deltaTime, 0.1f);

            // This runs before Maintain so Maintain reads the current allowance; the camera
            // snapshot follows, because MakeRoom needs it.
            UpdateAllowed(now, delta);
            Camera camera = Utils.GetMainCamera();
            haveCamera = camera != null;
            if (haveCamera)
            {
                Transform cameraTransform = camera.transform;
                cameraPos = cameraTransform.position;
                cameraToLocal = Quaternion.Inverse(cameraTransform.rotation);
                tanHalfHeight = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * ScreenMargin;
                tanHalfWidth = tanHalfHeight * camera.aspect;
            }

            if (now >= nextMaintain)
            {
                nextMaintain = now + MaintainSeconds;
                Maintain(now);
            }
            if (Flocks.Count == 0)
            {
                return;
            }

            float visibleDistance = TdrConfig.BirdsVisibleDistance.Value;
            // Iterating backwards lets RemoveAt(i) drop the current flock without skipping the
            // next one.
            for (int i = Flocks.Count - 1; i >= 0; i--)
            {
                if (i >= Flocks.Count)
                {
                    continue; // a teardown inside the pass can remove several flocks.
                }
                Flock flock = Flocks[i];
                bool shown;
                if (!haveCamera)
                {
                    // With no camera every flock is hidden, and leaving ones are dropped below.
                    shown = false;
                }
                else if (flock.Leaving && flock.Visible)
                {
                    // A leaving flock stays shown while any of its birds is still near.
                    shown = flock.AnyBirdWithin(cameraPos, visibleDistance + Flock.VanishMargin);
                }
                else
                {
                    // Hysteresis: with a visible distance of 80, a hidden flock appears inside 80
                    // and a shown one hides only past 90.
                    shown = flock.WithinView(cameraPos, visibleDistance + (flock.Visible ? HideMargin : 0f));
                }
                if (shown != flock.Visible)
                {
                    flock.SetVisible(shown);
                }
                if (!shown)
                {
                    // Nobody sees a hidden flock leave, so it is removed at once instead of
                    // finishing its departure.
                    if (flock.Leaving)
                    {
                        RemoveAt(i);
                    }
                    continue;
                }
                try
                {
                    flock.Update(delta, cameraPos, visibleDistance);
                }
                catch (Exception error)
                {
                    // The flock that threw is dropped so the same failure does not come back every
                    // frame.
                    Plugin.LogOnce("bird-flock", "The Dead Remain: a bird flock threw (" + error.GetType().Name + ": " + error.Message + "); that flock is removed.\n" + error.StackTrace);
                    RemoveAt(i);
                    continue;
                }
                if (flock.Finished)
                {
                    RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Releases every flock's bodies before BirdKinds.ClearAll destroys the pool and templates;
        /// allowedKnown false makes the next reading set the allowance directly, so no arrival
        /// window opens.
        /// </summary>
        internal static void ClearAll()
        {
            for (int i = 0; i < Flocks.Count; i++)
            {
                Flocks[i].ReleaseAll();
            }
            Flocks.Clear();
            ById.Clear();
            WetUntil.Clear();
            BirdKinds.ClearAll();
            allowedKnown = false;
            allowed = false;
            allowedSince = -1000f;
            darkFor = 0f;
            envSeen = -1f;
            nextMaintain = 0f;
            haveCamera = false;
        }

        // Number of birds feeding on a carcass, counted only for a visible flock that is staying.
        internal static int LandedBirdCount(Carcass carcass)
        {
            if (carcass == null)
            {
                return 0;
            }
            // Returns 0 for an unknown id, a hidden flock or one that is leaving.
            if (!ById.TryGetValue(carcass.Id, out Flock flock) || !flock.Visible || flock.Leaving)
            {
                return 0;
            }
            return flock.LandedCount;
        }

        internal static string StatusLine()
        {
            int shown = 0;
            int landed = 0;
            for (int i = 0; i < Flocks.Count; i++)
            {
                if (Flocks[i].Visible)
                {
                    shown++;
                    landed += Flocks[i].LandedCount;
                }
            }
            StringBuilder text = new StringBuilder();
            // "birds" is every live body in the pool, while "feeding" sums only shown flocks.
            text.Append("flocks ").Append(Flocks.Count).Append(" (").Append(shown).Append(" shown), birds ").Append(BirdKinds.LiveCount)
                .Append(", feeding ").Append(landed).Append(allowed ? "" : ", birds away (night or off)");
            return text.ToString();
        }

        // Bring the set of flocks in line with the remains that exist now.
        private static void Maintain(float now)
        {
            // Flocks whose remains are gone or swallowed.
            for (int i = 0; i < Flocks.Count; i++)
            {
                Flock flock = Flocks[i];
                if (flock.Leaving)
                {
                    continue;
                }
                // A flock whose carcass was unloaded has a null Carcass and so fails StillWanted;
                // "night" is also the reason when birds are disabled.
                if (!allowed || !StillWanted(flock.Carcass))
                {
                    LeaveFlock(flock, allowed ? "carcass" : "night");
                }
            }
            if (!allowed)
            {
                return;
            }

            IReadOnlyList<Carcass> carcasses = CarcassRegistry.Loaded;
            for (int i = 0; i < carcasses.Count; i++)
            {
                Carcass carcass = carcasses[i];
                if (!StillWanted(carcass))
                {
                    continue;
                }
                if (ById.TryGetValue(carcass.Id, out Flock existing))
                {
                    // Same id again: a leaving flock turns back, and a staying one takes the
                    // current carcass object, which can be a new instance after a reload.
                    if (existing.Leaving)
                    {
                        existing.Rejoin(carcass);
                    }
                    else
                    {
                        existing.Carcass = carcass;
                    }
                    continue;
                }
                // Checked before clustering and the cap, so a wet carcass never evicts another
                // flock.
                if (IsWet(carcass, now))
                {
                    continue;
                }
                if (CoveredByFlock(carcass.Center))
                {
                    continue; // a pile, or two deaths on the same spot.
                }
                // MakeRoom removes a flock itself, so Create then keeps the count at the cap.
                if (Flocks.Count >= MaxFlocks && !MakeRoom(carcass.Center))
                {
                    continue;
                }
                Create(carcass, now);
            }

            // Expired entries are only swept once the map grows past 64.
            if (WetUntil.Count > 64)
            {
                PruneWet(now);
            }
        }

        private static bool CoveredByFlock(Vector3 center)
        {
            float radiusSq = ClusterRadius * ClusterRadius;
            for (int i = 0; i < Flocks.Count; i++)
            {
                // Leaving flocks do not block, so a new flock can form where one is departing.
                if (Flocks[i].Leaving)
                {
                    continue;
                }
                if ((Flocks[i].Center - center).sqrMagnitude < radiusSq)
                {
                    return true;
                }
            }
            return false;
        }

        // Still a flock's business: the birds stop at stage 2, and at anything being removed or not yet settled.
        private static bool StillWanted(Carcass carcass)
        {
            return carcass != null && carcass.IsValid && !carcass.Removing && carcass.Settled && carcass.Stage < Stages.Bones;
        }

        private static void Create(Carcass carcass, float now)
        {
            BirdKind kind = BirdKinds.For(carcass);
            if (kind == null)
            {
                return;
            }
            // Same id gives the same hash, and so the same bird count, each time its flock is
            // created.
            uint hash = Hash(carcass.Id);
            // Configured count shifted by -1, 0 or +1 from the hash: config 5 with hash % 3 == 2
            // gives 6, and the result is clamped to 1..13.
            int count = Mathf.Clamp(TdrConfig.BirdsPerFlock.Value + (int)(hash % 3u) - 1, 1, 13);
            bool arriving = Arrives(carcass, now);
            Flock flock = new Flock(carcass, kind, hash >> 2, count, arriving);
            Flocks.Add(flock);
            ById[carcass.Id] = flock;
            if (Plugin.LogEvents)
            {
                Plugin.Event("flock " + kind.Name + " x" + count + " over " + carcass.Species + " " + carcass.Id + (arriving ? " (arriving)" : " (already there)"));
            }
        }

        // Birds fly in only shortly after they became allowed or over a fresh death; otherwise they are
        // already there.
        private static bool Arrives(Carcass carcass, float now)
        {
            // Any flock created within 90 s of birds becoming allowed flies in, whatever the age
            // of the death.
            if (now - allowedSince < ArrivalWindowSeconds)
            {
                return true;
            }
            return GameTime.DaysToRealSeconds(GameTime.NowDay - carcass.DeathDay) < FreshArrivalSeconds;
        }

        // A carcass has to win a place from a flock the player cannot see.
        private static bool MakeRoom(Vector3 candidate)
        {
            if (!haveCamera)
            {
                return false;
            }
            int drop = -1;
            // Starts at the candidate's own distance, so only a hidden flock farther from the
            // camera than the candidate can be dropped; the farthest one is chosen.
            float dropSq = (candidate - cameraPos).sqrMagnitude;
            for (int i = 0; i < Flocks.Count; i++)
            {
                if (Flocks[i].Visible)
                {
                    continue;
                }
                float distanceSq = (Flocks[i].Center - cameraPos).sqrMagnitude;
                if (distanceSq > dropSq)
                {
                    dropSq = distanceSq;
                    drop = i;
                }
            }
            if (drop < 0)
            {
                return false;
            }
            RemoveAt(drop);
            return true;
        }

        private static void LeaveFlock(Flock flock, string reason)
        {
            // Repeat calls do nothing, so a flock is only left and logged once.
            if (flock.Leaving)
            {
                return;
            }
            flock.Leave();
            if (Plugin.LogEvents)
            {
                Plugin.Event("flock leaves " + flock.SpeciesName + " " + flock.Id + " (" + reason + ")");
            }
        }

        private static void RemoveAt(int index)
        {
            Flock flock = Flocks[index];
            flock.ReleaseAll();
            // Removes the id only if it still maps to this very flock.
            if (ById.TryGetValue(flock.Id, out Flock mapped) && ReferenceEquals(mapped, flock))
            {
                ById.Remove(flock.Id);
            }
            Flocks.RemoveAt(index);
        }

        private static bool IsWet(Carcass carcass, float now)
        {
            if (WetUntil.TryGetValue(carcass.Id, out float until) && now < until)
            {
                return true;
            }
            Vector3 point = carcass.Center;
            // Wet means the liquid surface is more than 0.25 above the carcass center; a dry
            // result is not cached.
            if (Floating.GetLiquidLevel(point, 1f, LiquidType.All) <= point.y + 0.25f)
            {
                WetUntil.Remove(carcass.Id);
                return false;
            }
            // Caches the wet result for 20 s, which keeps Maintain from reading the liquid level
            // every half second.
            WetUntil[carcass.Id] = now + WaterRecheckSeconds;
            return true;
        }

        private static void PruneWet(float now)
        {
            Stale.Clear();
            foreach (KeyValuePair<ZDOID, float> pair in WetUntil)
            {
                if (now >= pair.Value)
                {
                    Stale.Add(pair.Key);
                }
            }
            for (int i = 0; i < Stale.Count; i++)
            {
                WetUntil.Remove(Stale[i]);
            }
            Stale.Clear();
        }

        // ---- Day/night ------------------------------------------------------------------------------

        private static void UpdateAllowed(float now, float delta)
        {
            if (EnvMan.instance == null)
            {
                // Each new EnvMan gets its own one-second wait before the first reading.
                envSeen = -1f; // restart the wait when a world is reloaded.
                return;
            }
            if (envSeen < 0f)
            {
                envSeen = now;
            }
            if (now - envSeen < 1f)
            {
                return; // let the environment settle before reading it.
            }
            bool enabled = TdrConfig.EnableBirds.Value;
            bool shouldAllow = enabled && (TdrConfig.BirdsAtNight.Value || EnvMan.IsDaylight());

            // The first reading sets the allowance with no arrival window, so flocks found on load
            // appear already settled.
            if (!allowedKnown)
            {
                allowedKnown = true;
                allowed = shouldAllow;
                allowedSince = -1000f;
                darkFor = 0f;
                return;
            }

            if (shouldAllow)
            {
                darkFor = 0f;
                if (!allowed)
                {
                    allowed = true;
                    // Opens the arrival window and forces Maintain on the next tick.
                    allowedSince = now;
                    nextMaintain = 0f;
                }
                return;
            }

            // A brief dark reading is ignored; a few seconds of darkness is taken as the real thing.
            darkFor += delta;
            // Disabling birds takes effect at once; darkness needs 5 s, e.g. about 50 ticks at the
            // 0.1 delta cap.
            if (allowed && (darkFor >= NightGraceSeconds || !enabled))
            {
                allowed = false;
                nextMaintain = 0f;
            }
        }

        // ---- Carcass events -------------------------------------------------------------------------

        private static void Hook()
        {
            // Called from every Tick, so handlers are attached lazily on the first non-headless
            // tick.
            if (hooked)
            {
                return;
            }
            hooked = true;
            CarcassEvents.Loaded += OnLoaded;
            CarcassEvents.Unloaded += OnUnloaded;
            CarcassEvents.StageChanged += OnStageChanged;
        }

        private static void OnLoaded(Carcass carcass)
        {
            // A newly loaded carcass is picked up on the next tick instead of waiting for the
            // half-second interval.
            nextMaintain = 0f;
        }

        private static void OnUnloaded(Carcass carcass)
        {
            // Acts only if the flock still holds this exact carcass object, so unloading a stale
            // instance leaves a reloaded flock alone.
            if (carcass == null || !ById.TryGetValue(carcass.Id, out Flock flock) || !ReferenceEquals(flock.Carcass, carcass))
            {
                return;
            }
            flock.Carcass = null;
            LeaveFlock(flock, "unloaded");
        }

        private static void OnStageChanged(Carcass carcass)
        {
            // Only a change to Bones or later sends the flock away, with the stage name as the
            // reason.
            if (carcass == null || carcass.Stage < Stages.Bones || !ById.TryGetValue(carcass.Id, out Flock flock))
            {
                return;
            }
            LeaveFlock(flock, Stages.Name(carcass.Stage));
        }

        // ---- Random helpers -------------------------------------------------------------------------

        private static uint Hash(ZDOID id)
        {
            int seed = id.GetHashCode();
            // Integer mixing of the id's hash code; unchecked lets the multiplications wrap, and
            // the uint casts make the shifts unsigned.
            unchecked
            {
                int mixed = (seed ^ (int)((uint)seed >> 16)) * 0x7FEB352D;
                mixed = (mixed ^ (int)((uint)mixed >> 15)) * unchecked((int)0x846CA68B);
                return (uint)(mixed ^ (int)((uint)mixed >> 16));
            }
        }
    }
}
