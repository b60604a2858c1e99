using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    /// <summary>
    /// The public seam. Every call here is safe to invoke while the mod is off,
    /// before the world is loaded, against a culled carcass, or for a ZDO this
    /// client does not even own – a mod that only wants to glow near a carcass
    /// must never have to think about any of that.
    /// </summary>
    public static class DeadRemainApi
    {
        /// <summary>
        /// Bump this when a public signature or meaning changes, so callers can check it before
        /// relying on newer behaviour.
        /// </summary>
        public const int ApiVersion = 1;

        /// <summary>The four life-stages, in story order.</summary>
        public const int StageFresh = 0;
        public const int StagePicked = 1;
        public const int StageBones = 2;
        public const int StageGone = 3;

        // How close together in time a death and an existing carcass must be for
        // them to be judged the same carcass; under network load a create can
        // arrive late, so the window is generous.
        private const float DeathMatchSeconds = 10f;

        /// <summary>
        /// Fired once per carcass that was created here. De-duplicate by Id if a
        /// once-per-carcass guarantee across peers matters to you.
        /// </summary>
        public static event Action<CarcassHandle> CarcassCreated;

        /// <summary>Fired whenever a carcass' stage advances here.</summary>
        public static event Action<CarcassHandle> CarcassStageChanged;

        private static bool Ready
        {
            // Every member of the API gates on this. With the config entry missing or disabled, or
            // before the network and scene managers exist, calls answer with their "nothing" value
            // instead of throwing.
            get { return TdrConfig.Enabled != null && TdrConfig.Enabled.Value && ZNet.instance != null && ZDOMan.instance != null && ZNetScene.instance != null; }
        }

        // ------------------------------------------------------------------
        // Carcasses
        // ------------------------------------------------------------------

        /// <summary>
        /// Register a death carcass for a creature. Registering twice for the same
        /// death merely returns the carcass that is already there, so a defensive
        /// call from several mods cannot stack two models on one body. When this
        /// client does not own the creature, an existing matching death carcass is
        /// returned instead. Returns null when the request is refused (mod off,
        /// unknown prefab, unsafe conditions, creature already dead).
        /// </summary>
        public static CarcassHandle RegisterCarcass(Character c)
        {
            try
            {
                if (!Ready || c == null) return null;

                // Ours already (this mod's own death patch beat a mod's call, or
                // vice versa), or a recent death of the same creature: hand back
                // theirs rather than growing a second carcass on the same body.
                ZDOID existing;
                // The ZDO lookup discards a recent entry whose object has already been destroyed.
                // A dead id is then not handed back, and a fresh carcass can be created.
                if (CarcassFactory.TryGetRecent(c, out existing) && ZDOMan.instance.GetZDO(existing) != null)
                    return new CarcassHandle(existing);

                if (c == null) return null;
                ZNetView view = Reflect.NView(c);
                // A client that does not own the creature must not create a carcass for it. It may
                // only adopt one that the owner already made.
                bool owns = view != null && view.IsValid() && view.IsOwner();

                // Another client already claimed a death carcass for this prefab
                // and spot: hand back their carcass instead of racing them into a
                // second stack.
                if (!owns) return FindDeathCarcass(c, view);

                // This runs after the duplicate checks on purpose. A creature that is already dead
                // still gets its existing carcass back, and only a new creation is refused.
                if (c.IsDead() || c.GetHealth() <= 0f) return null;

                string reason;
                // The creature is passed along so the factory can read it. The prefab overload
                // passes null instead.
                Carcass carcass = CarcassFactory.CreateFromPrefab(Utils.GetPrefabName(c.gameObject), c.transform.position, c.transform.rotation, c, out reason);
                if (carcass == null) Plugin.Verbose("The Dead Remain API: RegisterCarcass(" + c.name + ") refused: " + reason);
                return carcass != null ? new CarcassHandle(carcass.Id) : null;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("api-register", "The Dead Remain API: RegisterCarcass threw (" + e.Message + ").");
                return null;
            }
        }

        /// <summary>Prefab-centric registration, for mods that know the species and spot without holding a live object.</summary>
        public static CarcassHandle RegisterCarcass(string creaturePrefab, Vector3 pos, Quaternion rot)
        {
            try
            {
                if (!Ready) return null;
                string reason;
                Carcass carcass = CarcassFactory.CreateFromPrefab(creaturePrefab, pos, rot, null, out reason);
                if (carcass == null) Plugin.Verbose("The Dead Remain API: RegisterCarcass(" + creaturePrefab + ") refused: " + reason);
                return carcass != null ? new CarcassHandle(carcass.Id) : null;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("api-register-prefab", "The Dead Remain API: RegisterCarcass(prefab) threw (" + e.Message + ").");
                return null;
            }
        }

        /// <summary>Every carcass that has not yet faded within a radius, as stable handles safe to hold across frames.</summary>
        public static List<CarcassHandle> GetCarcassesInRange(Vector3 p, float r)
        {
            // The list is created before the try block, so a throw partway through still returns
            // the handles gathered so far rather than null.
            List<CarcassHandle> result = new List<CarcassHandle>();
            try
            {
                if (!Ready) return result;
                double now = GameTime.NowDay;
                // ZdoBuffer is one static list shared by every query here. It is cleared before
                // and after each use, so calls must not nest or run on another thread while it is
                // being filled.
                ZdoBuffer.Clear();
                CarcassRegistry.CarcassZdosInRange(p, r, ZdoBuffer);
                for (int i = 0; i < ZdoBuffer.Count; i++)
                {
                    // A clock-behind client still holds culled carcasses: do not resurrect them as live handles.
                    if (CarcassRegistry.PredictedProgress(ZdoBuffer[i], now) >= StageGone) continue;
                    result.Add(new CarcassHandle(ZdoBuffer[i].m_uid));
                }
                ZdoBuffer.Clear();
            }
            catch (Exception e)
            {
                Plugin.LogOnce("api-range", "The Dead Remain API: GetCarcassesInRange threw (" + e.Message + ").");
            }
            return result;
        }

        /// <summary>The nearest carcass within a radius, or null; faded ones are left out.</summary>
        public static CarcassHandle FindNearestCarcass(Vector3 p, float r)
        {
            try
            {
                if (!Ready) return null;
                double now = GameTime.NowDay;
                ZdoBuffer.Clear();
                CarcassRegistry.CarcassZdosInRange(p, r, ZdoBuffer);
                ZDO best = null;
                float bestD = float.MaxValue;
                for (int i = 0; i < ZdoBuffer.Count; i++)
                {
                    ZDO z = ZdoBuffer[i];
                    if (CarcassRegistry.PredictedProgress(z, now) >= StageGone) continue;
                    // Squared distance is enough for picking the minimum and avoids a square root
                    // per carcass.
                    float d = (CarcassRegistry.CenterOf(z) - p).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = z; }
                }
                ZdoBuffer.Clear();
                return best != null ? new CarcassHandle(best.m_uid) : null;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("api-nearest", "The Dead Remain API: FindNearestCarcass threw (" + e.Message + ").");
                return null;
            }
        }

        /// <summary>
        /// The carcass' current stage (0 Fresh, 1 Picked, 2 Bones, 3 Gone; Gone
        /// also for ids that are not carcasses at all – so a ritual keyed on it
        /// naturally turns off once a carcass fades).
        /// </summary>
        public static int GetStage(CarcassHandle h)
        {
            float p = ProgressOf(h);
            if (p < 0f) return StageGone;
            // The floor turns the continuous progress into a stage index. For example, 1.7 gives 1
            // (Picked). The Min caps any overshoot at Gone.
            return Mathf.Min(StageGone, (int)Mathf.Floor(p));
        }

        /// <summary>
        /// How strongly the carcass draws scavengers: 1.0→0.6 over Fresh,
        /// 0.5→0.2 over Picked, 0 from Bones on.
        /// </summary>
        public static float GetScentStrength(CarcassHandle h)
        {
            float p = ProgressOf(h);
            // Bones and anything unreadable give no scent at all. For example, progress 0.5 gives
            // 0.8, progress 1.5 gives 0.35, and the jump at 1 drops scent from 0.6 to 0.5.
            if (p < 0f || p >= StageBones) return 0f;
            if (p < 1f) return Mathf.Lerp(1f, 0.6f, p);
            return Mathf.Lerp(0.5f, 0.2f, p - 1f);
        }

        /// <summary>True when the carcass still has meat and no feeder currently holds it.</summary>
        public static bool IsFeedingSlotFree(CarcassHandle h)
        {
            try
            {
                if (!Ready || h == null) return false;
                Carcass carcass;
                // A carcass resident on this client has live slot state. Elsewhere only the decay
                // stage is known, so a slot held by another peer's feeder still reads as free.
                if (CarcassRegistry.TryGet(h.Id, out carcass)) return FeedingSlots.IsSlotFree(carcass);
                // Not resident here: judge by the predicted stage alone.
                float p = ProgressOf(h);
                return p >= 0f && p < StageBones;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("api-slot", "The Dead Remain API: IsFeedingSlotFree threw (" + e.Message + ").");
                return false;
            }
        }

        /// <summary>
        /// Take the carcass for a creature for as long as it is working on it, so
        /// several scavengers cannot pile onto the same meat. False means taken or
        /// unavailable.
        /// </summary>
        public static bool ClaimFeedingSlot(CarcassHandle h, Character c)
        {
            try
            {
                if (!Ready || h == null || c == null) return false;
                Carcass carcass;
                // Claims can only be made on a carcass resident here. A handle that is only known
                // through its ZDO always gets false.
                return CarcassRegistry.TryGet(h.Id, out carcass) && FeedingSlots.Claim(carcass, c);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("api-claim", "The Dead Remain API: ClaimFeedingSlot threw (" + e.Message + ").");
                return false;
            }
        }

        /// <summary>Let a creature's claim on a carcass go.</summary>
        public static void ReleaseFeedingSlot(CarcassHandle h, Character c)
        {
            try
            {
                // This deliberately skips the Ready check, so a claim can still be released after
                // the mod is disabled. Otherwise a feeder would stay stuck holding its slot.
                if (h == null || c == null || ZNet.instance == null) return;
                FeedingSlots.Release(h.Id, c);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("api-release", "The Dead Remain API: ReleaseFeedingSlot threw (" + e.Message + ").");
            }
        }

        /// <summary>
        /// Where to aim: the carcass' center. False when the id is no carcass or
        /// the carcass is already fading.
        /// </summary>
        public static bool TryGetCarcassCenter(CarcassHandle h, out Vector3 center)
        {
            // The out value is assigned first so every early return and the catch path yield
            // Vector3.zero.
            center = Vector3.zero;
            try
            {
                if (!Ready || h == null) return false;
                Carcass carcass;
                if (CarcassRegistry.TryGet(h.Id, out carcass))
                {
                    // A carcass that is being removed is treated like a faded one, so aiming stops
                    // before the object disappears.
                    if (carcass.Removing) return false;
                    center = carcass.Center;
                    return true;
                }
                ZDO z = ZDOMan.instance.GetZDO(h.Id);
                if (z == null || !CarcassRegistry.IsCarcassZdo(z)) return false;
                // Progress is predicted from the clock rather than read as stored, so a carcass
                // this client has not updated still drops out once its time is up.
                if (CarcassRegistry.PredictedProgress(z, GameTime.NowDay) >= StageGone) return false;
                center = CarcassRegistry.CenterOf(z);
                return true;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("api-center", "The Dead Remain API: TryGetCarcassCenter threw (" + e.Message + ").");
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Ties: attach your own objects to a carcass so they are removed when
        // it is gone. Safe to call before the world is up (it reports no and
        // does nothing).
        // ------------------------------------------------------------------

        /// <summary>Tie a mod's own object to a carcass near the given point within radius. Returns false when nothing was tied.</summary>
        public static bool TieToCarcass(GameObject go, Vector3 near, float radius)
        {
            try
            {
                if (!Ready || go == null) return false;
                return TiedObjects.Tie(go, near, radius);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("api-tie", "The Dead Remain API: TieToCarcass threw (" + e.Message + ").");
                return false;
            }
        }

        /// <summary>Tie a mod's own object to an existing source object. Returns false when nothing valid was tied.</summary>
        public static bool TieToCarcassOf(GameObject go, GameObject source)
        {
            try
            {
                if (!Ready || go == null || source == null) return false;
                return TiedObjects.TieToSource(go, source);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("api-tie-of", "The Dead Remain API: TieToCarcassOf threw (" + e.Message + ").");
                return false;
            }
        }

        /// <summary>The recent death carcass of this exact creature, if it already has one.</summary>
        private static CarcassHandle FindDeathCarcass(Character c, ZNetView view)
        {
            string species = Utils.GetPrefabName(c.gameObject);
            Vector3 pos = c.transform.position;
            // 0 means the owner is unknown. In that case the owner filter below is skipped and
            // only species, time and distance decide the match.
            long owner = view != null && view.IsValid() ? view.GetZDO().GetOwner() : 0L;
            double now = GameTime.NowDay;
            // The 10-second match window is converted to game days so it can be compared directly
            // with the stored DeathDay.
            double window = GameTime.RealSecondsToDays(DeathMatchSeconds);
            ZdoBuffer.Clear();
            // The search radius is at least 4 units, and grows with the creature's size so large
            // bodies still find their own carcass.
            CarcassRegistry.CarcassZdosInRange(pos, Mathf.Max(4f, CarcassFactory.SizeOf(c)), ZdoBuffer);
            ZDO best = null;
            float bestD = float.MaxValue;
            for (int i = 0; i < ZdoBuffer.Count; i++)
            {
                ZDO z = ZdoBuffer[i];
                if (z.GetString(ZdoKeys.Species, "") != species) continue;
                // Same death only: the carcass must belong to the creature's current owner.
                if (owner != 0L && z.GetOwner() != owner) continue;
                // The default of -1000 days puts a ZDO with no death day far outside any window,
                // so it is never matched.
                if (Math.Abs(now - z.GetFloat(ZdoKeys.DeathDay, -1000f)) > window) continue;
                float d = (CarcassRegistry.CenterOf(z) - pos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = z; }
            }
            ZdoBuffer.Clear();
            return best != null ? new CarcassHandle(best.m_uid) : null;
        }

        // Shared ZDO read: negative means "no usable progress" (not a carcass,
        // being removed, or faded).
        private static float ProgressOf(CarcassHandle h)
        {
            try
            {
                if (!Ready || h == null) return -1f;
                Carcass carcass;
                // A resident carcass reports its live progress. Only non-resident ones fall back
                // to the ZDO prediction below.
                if (CarcassRegistry.TryGet(h.Id, out carcass)) return carcass.Removing ? -1f : carcass.Progress;
                ZDO z = ZDOMan.instance.GetZDO(h.Id);
                if (z == null || !CarcassRegistry.IsCarcassZdo(z)) return -1f;
                float p = CarcassRegistry.PredictedProgress(z, GameTime.NowDay);
                return p >= StageGone ? -1f : p;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("api-progress", "The Dead Remain API: reading a carcass threw (" + e.Message + ").");
                return -1f;
            }
        }

        // Event plumbing: one handle per shot, one guarded call per handler.
        internal static void RaiseCreated(ZDOID id) { Raise(CarcassCreated, id, "CarcassCreated"); }
        internal static void RaiseStageChanged(ZDOID id) { Raise(CarcassStageChanged, id, "CarcassStageChanged"); }

        private static readonly List<ZDO> ZdoBuffer = new List<ZDO>();

        private static void Raise(Action<CarcassHandle> handlers, ZDOID id, string name)
        {
            if (handlers == null) return;
            // All handlers share one handle instance for this raise.
            CarcassHandle h = new CarcassHandle(id);
            Delegate[] invocation = handlers.GetInvocationList();
            for (int i = 0; i < invocation.Length; i++)
            {
                // Each handler runs in its own try block, so a throwing subscriber neither stops
                // the later ones nor escapes into the carcass code that raised the event.
                try { ((Action<CarcassHandle>)invocation[i])(h); }
                catch (Exception e)
                {
                    // The log key includes the handler's method name, so each faulty handler is
                    // logged once without hiding a different one.
                    Plugin.LogOnce("api-event-" + name + "-" + invocation[i].Method.Name, "The Dead Remain API: a " + name + " handler (" + invocation[i].Method.DeclaringType + "." + invocation[i].Method.Name + ") threw (" + e.Message + ").");
                }
            }
        }
    }
}
