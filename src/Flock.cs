/*
 * Keeps one flock of birds around a carcass and drives it once per frame through Update. Update
 * advances the clock, follows the carcass, runs the alarm down, looks for intruders four times a
 * second, makes an occasional call, then steps each bird, removes the gone ones and hands pooled
 * views from BirdKinds out or back. Birds call back into the flock through MayDescend, FindSpot,
 * GroundAt and LandingRadius, so the landing rules live here. Leave and Rejoin switch the whole
 * flock between departing and returning, while Alarm and ApplyRemoteKills let outside callers
 * scatter or remove birds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    /// <summary>One flock of Valheim's own birds (crows, gulls or ash crows) around one carcass: the birds circle,
    ///     land to feed, scatter from intruders and alarms, and leave when the flock is told to.</summary>
    internal sealed class Flock
    {
        /// <summary>
        /// Intruder checks run at most every quarter second, not every frame. The constructor
        /// starts the countdown at a random point below this, so flocks made on the same frame do
        /// not check in step.
        /// </summary>
        private const float FlushCheckSeconds = 0.25f;
        /// <summary>
        /// Least XZ distance in metres between the spots of two birds on the ground; FindSpot
        /// refuses anything closer.
        /// </summary>
        private const float SpotSpacing = 0.7f;
        /// <summary>
        /// Seconds between ambient calls, drawn fresh after each call. The first call comes after 8
        /// to 30 s instead.
        /// </summary>
        private const float AmbientCawMin = 25f;
        private const float AmbientCawMax = 60f;
        private const float TwoPi = 6.2831855f;
        /// <summary>
        /// A bird in the Leaving state that is further than showDistance plus this from the camera
        /// is vanished at once. For example, showDistance 200 gives 240 m.
        /// </summary>
        internal const float VanishMargin = 40f;

        internal readonly ZDOID Id;
        internal readonly BirdKind Kind;
        /// <summary>
        /// Set from the low bit of the seed: even seeds give +1 and odd seeds give -1.
        /// </summary>
        internal readonly int Dir;                    // +1/-1: the circling direction
        internal readonly float ArrivalBearing;       // radians
        internal readonly string SpeciesName;         // for log lines only
        internal Carcass Carcass;                     // re-pointed when the carcass comes back (Rejoin)
        internal readonly List<Bird> Birds = new List<Bird>();
        internal readonly Dictionary<ZDOID, int> SeenKills = new Dictionary<ZDOID, int>();

        // Where the carcass was last seen; not followed while the flock is leaving, re-taken on Rejoin.
        internal Vector3 Center;
        /// <summary>
        /// The carcass size, which widens BaseRadius, BaseHeight and the landing band.
        /// </summary>
        internal float Size;

        internal float Clock;                 // seconds since the flock was created
        internal bool Leaving;

        internal bool Visible;                // this flock's birds are drawn

        internal float AlarmLeft;             // seconds the flock stays alarmed; no descending meanwhile
        internal float AlarmBlend;            // eased 0..1 towards the alarm

        internal int StartCount;
        internal float CreatedAt;

        /// <summary>
        /// Every random draw the flock makes comes from this one generator, through Range and
        /// AmbientCaw.
        /// </summary>
        private readonly System.Random rng;
        /// <summary>
        /// Offsets the sine and cosine wander in CircleCentre, so different flocks do not drift in
        /// step.
        /// </summary>
        private readonly float driftPhase;

        /// <summary>
        /// Set by the first CheckFlush that finds a character and cleared by one that finds none.
        /// While set, MayDescend refuses, and a fresh encounter re-arms the single caw.
        /// </summary>
        private bool intruderNear;
        private bool cawedThisFlush;
        private float nextFlushCheck;
        private float nextAmbientCaw;

        /// <summary>
        /// Filled lazily by EnsureMasks. groundMask starting at -1 marks that neither mask has been
        /// built yet.
        /// </summary>
        private static int skyMask;
        private static int groundMask = -1;
        /// <summary>
        /// One hit buffer shared by every flock for GroundAt. At most 16 hits are seen per ray.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];

        internal Flock(Carcass carcass, BirdKind kind, uint seed, int count, bool arrive)
        {
            Id = carcass.Id;
            Kind = kind;
            Carcass = carcass;
            Center = carcass.Center;
            Size = carcass.Size;
            SpeciesName = carcass.Species;
            // The unchecked cast lets seeds above int.MaxValue wrap to negative ints instead of
            // throwing in a checked build.
            rng = new System.Random(unchecked((int)seed));

            Dir = (seed & 1u) == 0u ? 1 : -1;
            ArrivalBearing = Range(0f, TwoPi);
            driftPhase = Range(0f, TwoPi);
            nextFlushCheck = Range(0f, FlushCheckSeconds);
            nextAmbientCaw = Range(8f, 30f);

            // One shared starting bearing. Each bird is offset from it by its share of the full
            // turn.
            float bearing = Range(0f, TwoPi);
            // The first arrival waits 2 to 5 s and each later one 1.5 to 6 s more, so delays run
            // like 3, 5.5, 9.
            float delay = Range(2f, 5f);
            int landed = 0;
            for (int i = 0; i < count; i++)
            {
                Bird bird = new Bird(this);
                Birds.Add(bird);

                // Evenly fanned over the circle, each with a bearing of its own.
                float ownBearing = bearing + i * TwoPi / count + Range(-0.3f, 0.3f);
                // With arrive, every bird waits offstage. Otherwise a bird may land only while
                // (landed+1)*2 <= count, on a coin flip, and only if PlaceLanded succeeds. With
                // count 5, landing stops at 2, since 3*2 = 6 > 5.
                if (arrive)
                {
                    bird.State = BirdState.Waiting;
                    bird.Delay = delay;
                    delay += Range(1.5f, 6f);
                }
                else if ((landed + 1) * 2 <= count && Range(0f, 1f) < 0.5f && bird.PlaceLanded(this, ownBearing))
                {
                    // A flock met partway through may already have up to half of its birds down.
                    landed++;
                }
                else
                {
                    // This also takes birds whose PlaceLanded attempt failed.
                    bird.PlaceOnCircle(this, ownBearing);
                }
            }
        }

        /// <summary>
        /// Uniform in [min, max), because NextDouble never returns 1.
        /// </summary>
        internal float Range(float min, float max) { return min + (float)rng.NextDouble() * (max - min); }

        /// <summary>
        /// Never below the configured radius, and growing with the carcass: Size 12 gives at least
        /// 16.
        /// </summary>
        internal float BaseRadius { get { return Mathf.Max(TdrConfig.CircleRadius.Value, Size + 4f); } }

        internal float BaseHeight { get { return Mathf.Max(TdrConfig.CircleHeight.Value, Size + 4f); } }

        /// <summary>The flock's orbit wanders slowly (2.5 m) around the carcass.</summary>
        internal Vector3 CircleCentre
        {
            get
            {
                return Center + new Vector3(
                    Mathf.Sin(Clock * 0.031f + driftPhase) * 2.5f, 0f,
                    Mathf.Cos(Clock * 0.027f + driftPhase * 1.3f) * 2.5f);
            }
        }

        /// <summary>
        /// The bird kind's lift, scaled by the configured bird scale, with 0.8 of it used for the
        /// drop.
        /// </summary>
        internal float TouchdownDrop { get { return Kind.FlyLift * TdrConfig.BirdScale.Value * 0.8f; } }

        /// <summary>The landing band around the carcass: never closer in than MinLandRadius, nor further out than
        ///     MaxLandRadius.</summary>
        internal float MinLandRadius { get { return Mathf.Max(1f, Size * 0.45f + 0.4f); } }
        /// <summary>
        /// Examples: Size 2 gives Min max(1, 1.3) = 1.3 and Max max(2.5, 2.5) = 2.5. Size 6 gives
        /// Min 3.1 and Max 4.3.
        /// </summary>
        internal float MaxLandRadius { get { return Mathf.Max(2.5f, MinLandRadius + 1.2f); } }

        /// <summary>A random radius in the landing band.</summary>
        internal float LandingRadius() { return Range(MinLandRadius, MaxLandRadius); }

        /// <summary>
        /// Becomes true only after Update or ApplyRemoteKills has removed the last bird.
        /// </summary>
        internal bool Finished { get { return Birds.Count == 0; } }

        /// <summary>
        /// Measures from the carcass centre, not from the birds, and compares squared lengths to
        /// avoid a square root.
        /// </summary>
        internal bool WithinView(Vector3 cameraPos, float distance)
        {
            return (Center - cameraPos).sqrMagnitude < distance * distance;
        }

        /// <summary>
        /// Birds still waiting to arrive and gone birds are skipped, so only birds actually in
        /// flight or down count.
        /// </summary>
        internal bool AnyBirdWithin(Vector3 cameraPos, float distance)
        {
            float r2 = distance * distance;
            for (int i = 0; i < Birds.Count; i++)
            {
                Bird b = Birds[i];
                if (b.State == BirdState.Gone || b.State == BirdState.Waiting) continue;
                if ((b.Pos - cameraPos).sqrMagnitude < r2) return true;
            }
            return false;
        }

        /// <summary>
        /// Counts only birds in the Feeding state; a bird that is down in another state is not
        /// counted.
        /// </summary>
        internal int LandedCount { get { int n = 0; for (int i = 0; i < Birds.Count; i++) if (Birds[i].State == BirdState.Feeding) n++; return n; } }

        /// <summary>
        /// Waiting birds count as alive here, unlike in MayDescend.
        /// </summary>
        internal int AliveCount { get { int n = 0; for (int i = 0; i < Birds.Count; i++) if (Birds[i].State != BirdState.Gone) n++; return n; } }

        internal void Update(float dt, Vector3 cameraPos, float showDistance)
        {
            Clock += dt;
            // The centre is frozen while leaving, so departing birds are not pulled along by a
            // carcass that moves.
            if (!Leaving && Carcass != null && Carcass.IsValid) Center = Carcass.Center;
            AlarmLeft = Mathf.Max(0f, AlarmLeft - dt);
            // Moves at most 0.2 per second, so a full swing between calm and hurry takes 5 s.
            AlarmBlend = Mathf.MoveTowards(AlarmBlend, AlarmLeft > 0f ? 1f : 0f, dt / 5f);

            // A leaving or empty flock neither checks for intruders nor calls.
            if (!Leaving && Birds.Count > 0)
            {
                nextFlushCheck -= dt;
                if (nextFlushCheck <= 0f)
                {
                    nextFlushCheck = FlushCheckSeconds;
                    CheckFlush();
                }

                nextAmbientCaw -= dt;
                if (nextAmbientCaw <= 0f)
                {
                    nextAmbientCaw = Range(AmbientCawMin, AmbientCawMax);
                    AmbientCaw();
                }
            }

            float despawnR = showDistance + VanishMargin;
            // Compared against squared distances. For 240 m that is 57600.
            float despawnR2 = despawnR * despawnR;
            bool kindReady = BirdKinds.IsReady(Kind);

            // The loop walks backwards because RemoveAt shifts every later entry down.
            for (int i = Birds.Count - 1; i >= 0; i--)
            {
                Bird b = Birds[i];
                b.Update(this, dt);

                // A far-off leaving bird becomes Gone here, so the block below removes it in this
                // same frame.
                if (b.State == BirdState.Leaving && (b.Pos - cameraPos).sqrMagnitude > despawnR2) b.Vanish();

                if (b.State == BirdState.Gone)
                {
                    BirdKinds.Release(b.View);
                    b.View = null;
                    Birds.RemoveAt(i);
                }
                else
                {
                    // Birds that have not arrived yet get no view.
                    if (b.State == BirdState.Waiting) continue;
                    if (b.View == null)
                    {
                        // Birds stay without a view until the kind is ready; they get one on a
                        // later frame.
                        if (!kindReady) continue;   // the models are copied a couple of frames after the kind is built
                        b.View = BirdKinds.Take(Kind);
                        // Binds the view's hitbox to this flock and this bird whenever a view is
                        // handed out.
                        if (b.View.Hitbox != null) b.View.Hitbox.Bind(this, b);
                    }
                    // Runs each frame after the bird's own update, so the view shows this frame's
                    // state.
                    b.ApplyView(this);
                }
            }
        }

        internal void SetVisible(bool visible)
        {
            Visible = visible;
            // Hiding returns every view to the pool; each bird keeps its state and loses only its
            // View.
            if (!visible) ReleaseAll();
        }

        internal void ReleaseAll()
        {
            for (int i = 0; i < Birds.Count; i++)
            {
                if (Birds[i].View == null) continue;
                BirdKinds.Release(Birds[i].View);
                Birds[i].View = null;
            }
        }

        private void CheckFlush()
        {
            // A non-null intruder keeps intruderNear set, which blocks landing even when no bird
            // is down to scatter.
            Character intruder = NearestIntruder(Center);
            if (intruder == null)
            {
                intruderNear = false;
                return;
            }
            if (!intruderNear)
            {
                intruderNear = true;
                cawedThisFlush = false;
            }

            Vector3 where = intruder.transform.position;
            int scattered = 0;
            Vector3 cawAt = Center;
            for (int i = 0; i < Birds.Count; i++)
            {
                Bird b = Birds[i];
                if (!b.IsDown) continue;
                // The caw comes from the first bird found down: 0.3 m above its spot if it is
                // feeding, otherwise at its current position.
                if (scattered == 0) cawAt = b.State == BirdState.Feeding ? b.Spot + Vector3.up * 0.3f : b.Pos;
                b.BeginScatter(this, where);
                scattered++;
            }
            // If no bird was down, there is no alarm extension, no caw and no log line.
            if (scattered == 0) return;

            // Raises the alarm to at least 20 to 40 s and never shortens a longer one, so circling
            // birds also hold off landing.
            AlarmLeft = Mathf.Max(AlarmLeft, Range(20f, 40f));
            if (!cawedThisFlush)
            {
                cawedThisFlush = true;
                BirdKinds.Caw(Kind, cawAt);
            }
            if (Plugin.LogEvents)
                Plugin.Event("birds flushed " + scattered + " at " + SpeciesName + " " + Id + " by " + Utils.GetPrefabName(intruder.gameObject));
        }

        /// <summary>
        /// Seconds a player still counts as sneaking after standing up.
        /// </summary>
        private const float SneakGraceSeconds = 2f;
        /// <summary>
        /// A ZDO int key read in StillStriking; any nonzero value there counts as striking.
        /// </summary>
        private static readonly int BowAimZdoKey = 438569 + ZSyncAnimation.GetHash("bow_aim");
        /// <summary>
        /// Keyed by instance ID, each entry holding the last time that player crouched or struck.
        /// Entries stay until ClearSneakers.
        /// </summary>
        private static readonly Dictionary<int, float> SneakSeen = new Dictionary<int, float>();

        /// <summary>The nearest living character within the flush range; a sneaking player only counts within the
        ///     (shorter) sneak flush range.</summary>
        private static Character NearestIntruder(Vector3 point)
        {
            float normal = TdrConfig.FlushRange.Value;
            // The sneak range is clamped so it never exceeds the normal range.
            float sneak = Mathf.Min(TdrConfig.SneakFlushRange.Value, normal);
            float now = Time.time;
            var all = Character.GetAllCharacters();
            Character nearest = null;
            float nearestSqr = float.MaxValue;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsDead()) continue;
                float sqr = (c.transform.position - point).sqrMagnitude;
                // Characters beyond the normal range or no nearer than the current best are
                // skipped before Sneaking runs, so sneak times are refreshed only for those
                // candidates.
                if (sqr >= nearestSqr || sqr >= normal * normal) continue;
                // Non-players always use the normal range.
                float range = c.IsPlayer() && Sneaking(c, now) ? sneak : normal;
                if (sqr >= range * range) continue;
                nearestSqr = sqr;
                nearest = c;
            }
            return nearest;
        }

        /// <summary>A crouching player, or one who stopped crouching less than SneakGraceSeconds ago; an attack or a
        ///     drawn bow keeps that grace running.</summary>
        private static bool Sneaking(Character player, float now)
        {
            int id = player.GetInstanceID();
            if (player.IsCrouching())
            {
                SneakSeen[id] = now;
                return true;
            }

            float seen;
            // With no record, or more than 2 s since the last one, the player is not sneaking.
            // Example: crouch until t=10, stand, and the player still counts at 11.5 but not at
            // 12.1 unless a strike refreshed the time.
            if (!SneakSeen.TryGetValue(id, out seen) || now - seen > SneakGraceSeconds) return false;
            // Attacking or aiming keeps refreshing the time, so a crouch-then-shoot player stays
            // sneaking while striking.
            if (StillStriking(player)) SneakSeen[id] = now;
            return true;
        }

        private static bool StillStriking(Character player)
        {
            // Local attack or bow state is checked first, then the synced value on the player's
            // ZDO.
            if (player.InAttack() || player.IsDrawingBow()) return true;
            ZNetView nview = Reflect.NView(player);
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            return zdo != null && zdo.GetInt(BowAimZdoKey, 0) != 0;
        }

        internal static void ClearSneakers()
        {
            // Forgets every record, so nobody counts as sneaking until they crouch again.
            SneakSeen.Clear();
        }

        /// <summary>Scatters every bird that is down, and those in the air within 15 m of the cause.</summary>
        internal void Alarm(Vector3 from)
        {
            // Longer than a flush alarm, and it likewise never shortens a running one.
            AlarmLeft = Mathf.Max(AlarmLeft, Range(45f, 75f));
            for (int i = 0; i < Birds.Count; i++)
            {
                Bird b = Birds[i];
                if (b.State == BirdState.Waiting || b.State == BirdState.Gone || b.State == BirdState.Leaving) continue;
                // 225 is 15 m squared. Airborne birds further than that from the cause keep
                // flying.
                if (!b.IsDown && (b.Pos - from).sqrMagnitude >= 225f) continue;
                b.BeginScatter(this, from);
            }
            // The caw is only played for a visible flock.
            if (Visible) BirdKinds.Caw(Kind, from);
        }

        /// <summary>Removes birds killed elsewhere. A loud kill takes the birds nearest to where it happened and alarms
        ///     the rest; a quiet one prefers birds not yet shown, then birds out of sight.</summary>
        internal int ApplyRemoteKills(int count, Vector3 at, bool loud)
        {
            // Picks one victim per pass by lowest score. Ties go to the lower index because the
            // comparison is strict.
            int removed = 0;
            for (int k = 0; k < count; k++)
            {
                int best = -1;
                float bestScore = float.MaxValue;
                for (int i = 0; i < Birds.Count; i++)
                {
                    Bird b = Birds[i];
                    if (b.State == BirdState.Gone) continue;
                    float score;
                    if (loud)
                        score = b.State == BirdState.Waiting ? 1e12f : (b.Pos - at).sqrMagnitude;
                    else
                        score = b.State == BirdState.Waiting || b.View == null ? 0f : BirdFlocks.Unseen(b.Pos) ? 1f : 2f;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = i;
                    }
                }
                // With no bird left, the loop stops, so the return value can be below count.
                if (best < 0) break;

                Bird victim = Birds[best];
                if (victim.View != null)
                {
                    // A puff plays only for a loud kill on a visible flock and only when OwnPuff
                    // agrees.
                    if (loud && Visible && BirdKills.OwnPuff(victim.View.T.position, at))
                        BirdKills.LocalPuff(Kind, victim.View.T);
                    BirdKinds.Release(victim.View);
                    victim.View = null;
                }
                // The bird is vanished and removed directly, not left for Update to collect.
                victim.Vanish();
                Birds.RemoveAt(best);
                removed++;
            }
            // Survivors scatter from the kill point, but only when something was actually removed.
            if (loud && removed > 0) Alarm(at);
            return removed;
        }

        /// <summary>A bird may land while nothing threatens the flock, the carcass can still be fed on and fewer than
        ///     half of the birds are down.</summary>
        internal bool MayDescend()
        {
            // Any threat, a running alarm, or leaving blocks landing before any counting.
            if (Leaving || intruderNear || AlarmLeft > 0f) return false;
            if (Carcass == null || !Carcass.IsFeedable) return false;

            int alive = 0;
            int down = 0;
            for (int i = 0; i < Birds.Count; i++)
            {
                Bird b = Birds[i];
                if (b.State == BirdState.Waiting || b.State == BirdState.Gone) continue;
                alive++;
                if (b.IsDown) down++;
            }
            // Example: 6 alive with 2 down gives 4 < 6, so a bird may land; with 3 down, 6 < 6
            // fails.
            return down * 2 < alive;
        }

        private void AmbientCaw()
        {
            if (Birds.Count == 0) return;
            // The search starts at a random index so the same bird does not always call.
            int start = rng.Next(Birds.Count);
            for (int i = 0; i < Birds.Count; i++)
            {
                Bird b = Birds[(start + i) % Birds.Count];
                if (b.State == BirdState.Circling)
                {
                    BirdKinds.Caw(Kind, b.Pos);
                    // Only the first circling bird found calls. With none circling, nothing is
                    // heard.
                    return;
                }
            }
        }

        /// <summary>Sends every bird off, away from the camera when it is more than 5 m away.</summary>
        internal void Leave()
        {
            // Repeated calls do nothing until Rejoin clears Leaving.
            if (Leaving) return;
            Leaving = true;
            intruderNear = false;

            float bearing = Range(0f, TwoPi);
            if (BirdFlocks.HaveCamera)
            {
                Vector3 away = Center - BirdFlocks.CameraPos;
                // 25 is 5 m squared in the XZ plane. Beyond it the bearing points from the camera
                // through the centre, with up to half a radian of jitter.
                if (away.x * away.x + away.z * away.z > 25f)
                    bearing = Mathf.Atan2(away.z, away.x) + Range(-0.5f, 0.5f);
            }
            for (int i = 0; i < Birds.Count; i++) Birds[i].BeginLeaving(this, bearing);
        }

        /// <summary>
        /// Clears Leaving and re-points the carcass, but leaves AlarmLeft and AlarmBlend as they
        /// were.
        /// </summary>
        internal void Rejoin(Carcass carcass)
        {
            Leaving = false;
            Carcass = carcass;
            Center = carcass.Center;
            Size = carcass.Size;
            for (int i = 0; i < Birds.Count; i++) Birds[i].Rejoin(this);
        }

        /// <summary>A landing spot on open ground near the given point, under open sky and clear of the other birds'
        ///     spots.</summary>
        internal bool FindSpot(Bird self, Vector3 near, out Vector3 spot)
        {
            // On failure the caller gets the point it passed in.
            spot = near;
            Vector3 ground;
            if (!GroundAt(near, out ground)) return false;
            // Any hit within 18 m above the ground, starting 0.6 m up, means the spot is under
            // cover.
            if (Physics.Raycast(ground + Vector3.up * 0.6f, Vector3.up, 18f, skyMask, QueryTriggerInteraction.Ignore)) return false;

            for (int i = 0; i < Birds.Count; i++)
            {
                Bird b = Birds[i];
                // Only birds that are down keep a spot that blocks this one. The bird asking is
                // ignored.
                if (b != self && b.IsDown && Utils.DistanceXZ(b.Spot, ground) < SpotSpacing) return false;
            }
            spot = ground;
            return true;
        }

        /// <summary>The nearest static ground below the point, if it is not too steep and not under liquid.</summary>
        internal bool GroundAt(Vector3 near, out Vector3 ground)
        {
            ground = near;
            EnsureMasks();
            // The ray starts 2.5 m above the flock centre and runs 6 m down, so ground is found
            // only between Center.y+2.5 and Center.y-3.5.
            int hits = Physics.RaycastNonAlloc(new Vector3(near.x, Center.y + 2.5f, near.z), Vector3.down, Hits, 6f, groundMask, QueryTriggerInteraction.Ignore);

            float nearest = float.MaxValue;
            bool found = false;
            Vector3 normal = Vector3.up;
            for (int i = 0; i < hits; i++)
            {
                Collider c = Hits[i].collider;
                // Colliders on a rigidbody are skipped. Of the rest, the shortest hit wins, which
                // is the highest surface.
                if (c == null || c.attachedRigidbody != null || Hits[i].distance >= nearest) continue;
                nearest = Hits[i].distance;
                ground = Hits[i].point;
                normal = Hits[i].normal;
                found = true;
            }
            // A normal with y below 0.6 is steeper than about 53 degrees.
            if (!found || normal.y < 0.6f) return false;
            // The ground must sit at least 5 cm above the liquid level there.
            return Floating.GetLiquidLevel(ground, 1f, LiquidType.All) <= ground.y - 0.05f;
        }

        private static void EnsureMasks()
        {
            // Masks are built once, on the first GroundAt call, and then reused by every flock.
            if (groundMask != -1) return;
            groundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
            skyMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }
    }

    /// <summary>
    /// Carcass stages as ints with a display name. Any value outside 0 to 2, negatives included, is
    /// named Gone.
    /// </summary>
    internal static class Stages
    {
        internal const int Fresh = 0;
        internal const int Picked = 1;
        internal const int Bones = 2;
        internal const int Gone = 3;

        internal static string Name(int stage)
        {
            switch (stage)
            {
                case Fresh: return "Fresh";
                case Picked: return "Picked";
                case Bones: return "Bones";
                default: return "Gone";
            }
        }
    }
}
