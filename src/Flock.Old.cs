using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    /// <summary>
    /// All the birds over one carcass, and the day they have together. They leave
    /// together, come back together, and scatter together.
    /// </summary>
    internal sealed class Flock
    {
        private const float FlushCheckSeconds = 0.25f;
        private const float SpotSpacing = 0.7f;
        private const float AmbientCawMin = 25f;
        private const float AmbientCawMax = 60f;
        private const float TwoPi = Mathf.PI * 2f;

        /// <summary>How much further than ShowDistance a bird may still be before it gives up.</summary>
        internal const float VanishMargin = 40f;

        internal readonly ZDOID Id;
        internal readonly BirdKind Kind;
        internal readonly List<Bird> Birds = new List<Bird>();

        /// <summary>The carcass the flock is over.</summary>
        internal Carcass Carcass;
        internal Vector3 Center;
        internal float Size;
        /// <summary>Seconds this flock has existed, for the slow circling.</summary>
        internal float Clock;
        internal bool Leaving;
        internal bool Visible;

        /// <summary>How long the birds on the ground still have left to break cover and fly off.</summary>
        internal float AlarmLeft;
        /// <summary>0 when the circling birds fly the slow way, 1 when they are in a hurry. Eases between the two.</summary>
        internal float AlarmBlend;

        private readonly System.Random rng;
        private readonly float driftPhase;

        private bool intruderNear;
        /// <summary>
        /// Set once the flock has called for the current approach, so a creature standing nearby
        /// gets one caw, not one every quarter second.
        /// </summary>
        private bool cawedThisFlush;
        private float nextFlushCheck;
        private float nextAmbientCaw;

        /// <summary>
        /// Shared buffer for ground rays; only one lookup may use it at a time, and it holds at
        /// most 16 hits.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        /// <summary>
        /// -1 marks the masks as not yet built; they are looked up on first use.
        /// </summary>
        private static int groundMask = -1;
        private static int skyMask;

        internal Flock(Carcass carcass, BirdKind kind, uint seed, int count, bool arrive)
        {
            Id = carcass.Id;
            Kind = kind;
            Carcass = carcass;
            Center = carcass.Center;
            Size = carcass.Size;
            SpeciesName = carcass.Species;
            // Seeded from the caller, so the same seed gives the same bearings, phases and landing
            // choices every time the flock is built.
            rng = new System.Random((int)seed);
            // The lowest bit of the seed picks the direction, so neighbouring seeds circle
            // opposite ways.
            Dir = (seed & 1u) == 0 ? 1 : -1;
            ArrivalBearing = Range(0f, TwoPi);
            driftPhase = Range(0f, TwoPi);
            // Staggers the first check so flocks built in the same frame do not all search for
            // characters on the same frame.
            nextFlushCheck = Range(0f, FlushCheckSeconds);
            nextAmbientCaw = Range(8f, 30f);

            float firstPhase = Range(0f, TwoPi);
            float delay = Range(2f, 5f);
            int landedSoFar = 0;
            for (int i = 0; i < count; i++)
            {
                Bird bird = new Bird(this);
                Birds.Add(bird);
                // Spreads the birds evenly round the circle with a little jitter, e.g. 4 birds sit
                // about a quarter turn apart.
                float phase = firstPhase + i * TwoPi / count + Range(-0.3f, 0.3f);
                if (arrive)
                {
                    // They come down one at a time, over what they are feeding on.
                    bird.State = BirdState.Waiting;
                    bird.Delay = delay;
                    // Each bird waits 1.5 to 6 seconds longer than the one before, so they arrive
                    // one by one.
                    delay += Range(1.5f, 6f);
                }
                else if (landedSoFar * 2 + 2 <= count && Range(0f, 1f) < 0.5f && bird.PlaceLanded(this, phase))
                    landedSoFar++;
                else
                    bird.PlaceOnCircle(this, phase);
            }
        }

        /// <summary>Species name, cached off the carcass for the log line on a flush.</summary>
        internal readonly string SpeciesName;
        /// <summary>Which way round the flock circles: 1 or -1.</summary>
        internal readonly int Dir;
        /// <summary>The compass direction the flock comes in from, kept so a bird that leaves and comes
        /// back arrives from the same direction.</summary>
        internal readonly float ArrivalBearing;

        #region Queries

        internal float Range(float min, float max)
        {
            return min + (float)rng.NextDouble() * (max - min);
        }

        internal float BaseRadius
        {
            // The circle never comes closer than 4 metres beyond the carcass size, whatever the
            // setting says.
            get { return Mathf.Max(TdrConfig.CircleRadius.Value, Size + 4f); }
        }
        internal float BaseHeight
        {
            get { return Mathf.Max(TdrConfig.CircleHeight.Value, Size + 4f); }
        }

        /// <summary>Where the circle is centred right now: the carcass, drifting a little.</summary>
        internal Vector3 CircleCentre
        {
            get
            {
                // Two slow, slightly different frequencies make the drift a wandering loop of up
                // to 2.5 metres rather than a plain circle.
                return Center + new Vector3(
                    Mathf.Sin(Clock * 0.031f + driftPhase) * 2.5f,
                    0f,
                    Mathf.Cos(Clock * 0.027f + driftPhase * 1.3f) * 2.5f);
            }
        }

        /// <summary>How far down a bird drops between the circle and the ground, so it lands instead
        /// of falling. Scales with the birds.</summary>
        internal float TouchdownDrop
        {
            get { return Kind.FlyLift * TdrConfig.BirdScale.Value * 0.8f; }
        }

        /// <summary>How close to the carcass a bird may come down.</summary>
        internal float MinLandRadius
        {
            // Never less than a metre; a carcass of size 2 gives 1.3 metres.
            get { return Mathf.Max(1f, Size * 0.45f + 0.4f); }
        }

        /// <summary>The wedge close to the carcass a bird actually picks from.</summary>
        internal float MaxLandRadius
        {
            // The landing ring is at least 1.2 metres wide and reaches out at least 2.5 metres.
            get { return Mathf.Max(2.5f, MinLandRadius + 1.2f); }
        }

        /// <summary>
        /// How far out a bird picks its own spot, between <see cref="MinLandRadius"/> and
        /// <see cref="MaxLandRadius"/>. Otherwise every bird computes the identical point going
        /// down, and the whole flock drops on top of that one spot.
        /// </summary>
        internal float LandingRadius()
        {
            return Range(MinLandRadius, MaxLandRadius);
        }

        /// <summary>True once every bird has gone, so the flock itself may be dropped.</summary>
        internal bool Finished
        {
            get { return Birds.Count == 0; }
        }

        /// <summary>True while <paramref name="cameraPos"/> is within <paramref name="distance"/> of the flock.</summary>
        internal bool WithinView(Vector3 cameraPos, float distance)
        {
            // Measured from the carcass, not from the birds, which may be far off while leaving.
            return (Center - cameraPos).sqrMagnitude < distance * distance;
        }

        /// <summary>True if any bird in the flock is within <paramref name="distance"/> of the camera.</summary>
        internal bool AnyBirdWithin(Vector3 cameraPos, float distance)
        {
            float threshold = distance * distance;
            for (int i = 0; i < Birds.Count; i++)
            {
                Bird bird = Birds[i];
                // Waiting and gone birds have no position worth counting.
                if (bird.State == BirdState.Waiting || bird.State == BirdState.Gone)
                    continue;
                if ((bird.Pos - cameraPos).sqrMagnitude < threshold)
                    return true;
            }
            return false;
        }

        internal int LandedCount
        {
            get
            {
                int n = 0;
                for (int i = 0; i < Birds.Count; i++)
                    if (Birds[i].State == BirdState.Feeding) n++;
                return n;
            }
        }
        #endregion

        internal void Update(float dt, Vector3 cameraPos, float showDistance)
        {
            Clock += dt;

            // The carcass may move; the flock follows it while it is still valid.
            if (!Leaving && Carcass != null && Carcass.IsValid)
                Center = Carcass.Center;

            // The alarm runs down, and the hurry eases toward it.
            AlarmLeft = Mathf.Max(0f, AlarmLeft - dt);
            // Takes five seconds to ease fully from calm to hurried or back.
            AlarmBlend = Mathf.MoveTowards(AlarmBlend, AlarmLeft > 0f ? 1f : 0f, dt / 5f);

            if (!Leaving)
            {
                nextFlushCheck -= dt;
                if (nextFlushCheck <= 0f)
                {
                    nextFlushCheck = FlushCheckSeconds;
                    CheckFlush();
                }

                // Every now and then somebody calls.
                nextAmbientCaw -= dt;
                if (nextAmbientCaw <= 0f)
                {
                    nextAmbientCaw = Range(AmbientCawMin, AmbientCawMax);
                    AmbientCaw();
                }
            }

            float cutOff = (showDistance + VanishMargin) * (showDistance + VanishMargin);
            bool kindReady = BirdKinds.IsReady(Kind);

            // Runs backwards so removing a gone bird does not skip the next one.
            for (int i = Birds.Count - 1; i >= 0; i--)
            {
                Bird bird = Birds[i];
                bird.Update(this, dt);

                // Going away for good, and gone too far for anyone to see: give the views back now.
                if (bird.State == BirdState.Leaving && (bird.Pos - cameraPos).sqrMagnitude > cutOff)
                    bird.Vanish();

                if (bird.State == BirdState.Gone)
                {
                    // The view goes back to the pool before the bird is dropped, so none leak.
                    BirdKinds.Release(bird.View);
                    bird.View = null;
                    Birds.RemoveAt(i);
                    continue;
                }
                if (bird.State == BirdState.Waiting)
                    continue;

                if (bird.View == null)
                {
                    // Without ready views the bird keeps moving but is not drawn until they are.
                    if (!kindReady)
                        continue;
                    bird.View = BirdKinds.Take(Kind);
                }
                bird.ApplyView(this);
            }
        }

        #region Leaving, coming back, going

        internal void SetVisible(bool visible)
        {
            Visible = visible;
            // Hiding returns every view to the pool; Update takes them back once birds are drawn
            // again.
            if (!visible)
                ReleaseAll();
        }

        internal void ReleaseAll()
        {
            for (int i = 0; i < Birds.Count; i++)
            {
                if (Birds[i].View != null)
                {
                    BirdKinds.Release(Birds[i].View);
                    Birds[i].View = null;
                }
            }
        }

        private void CheckFlush()
        {
            Character intruder = NearestCharacter(Center, TdrConfig.FlushRange.Value);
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

            Vector3 lookAt = intruder.transform.position;
            int flushed = 0;
            Vector3 caller = Center;
            for (int i = 0; i < Birds.Count; i++)
            {
                Bird bird = Birds[i];
                if (!bird.IsDown)
                    continue;
                // The first bird on the ground found is the one heard calling.
                if (flushed == 0)
                    caller = bird.State == BirdState.Feeding ? bird.Spot + Vector3.up * 0.3f : bird.Pos;
                bird.BeginScatter(this, lookAt);
                flushed++;
            }
            if (flushed == 0)
                return;

            // Anybody still back up has to know to get on with it too.
            AlarmLeft = Mathf.Max(AlarmLeft, Range(20f, 40f));

            if (!cawedThisFlush)
            {
                cawedThisFlush = true;
                BirdKinds.Caw(Kind, caller);
            }
            if (Plugin.LogEvents)
                Plugin.Event("birds flushed " + flushed + " at " + SpeciesName + " " + Id + " by " + Utils.GetPrefabName(intruder.gameObject));
        }
        #endregion

        private static Character NearestCharacter(Vector3 point, float range)
        {
            List<Character> all = Character.GetAllCharacters();
            Character best = null;
            // Starts at the range so only characters inside it can win.
            float bestSqr = range * range;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                // Any living character counts, players and creatures alike.
                if (c == null || c.IsDead())
                    continue;
                float d = (c.transform.position - point).sqrMagnitude;
                if (d < bestSqr)
                {
                    bestSqr = d;
                    best = c;
                }
            }
            return best;
        }

        // Another bird may come down only while fewer than half of the flock are on the ground.
        internal bool MayDescend()
        {
            // No bird comes down during an alarm, while something is near, or while leaving.
            if (Leaving || intruderNear || AlarmLeft > 0f)
                return false;
            if (Carcass == null || !Carcass.IsFeedable)
                return false;

            int alive = 0;
            int onTheGround = 0;
            for (int i = 0; i < Birds.Count; i++)
            {
                Bird bird = Birds[i];
                if (bird.State == BirdState.Waiting || bird.State == BirdState.Gone)
                    continue;
                alive++;
                if (bird.IsDown)
                    onTheGround++;
            }
            // Strictly fewer than half: with 4 in the air or down, a third may not land while 2
            // are already down.
            return onTheGround * 2 < alive;
        }

        private void AmbientCaw()
        {
            if (Birds.Count == 0)
                return;
            // Start at a random bird so it is not always the same one calling.
            int start = rng.Next(Birds.Count);
            for (int i = 0; i < Birds.Count; i++)
            {
                // Wraps round the list so every bird is tried once.
                Bird bird = Birds[(start + i) % Birds.Count];
                if (bird.State == BirdState.Circling)
                {
                    BirdKinds.Caw(Kind, bird.Pos);
                    break;
                }
            }
        }

        #region Leaving together, coming back together

        /// <summary>Every bird off for good, together, the way a flock goes, on a bearing taken
        /// from the camera when there is one.</summary>
        internal void Leave()
        {
            if (Leaving)
                return;
            Leaving = true;
            intruderNear = false;

            float away = Range(0f, TwoPi);
            if (BirdFlocks.HaveCamera)
            {
                Vector3 offset = Center - BirdFlocks.CameraPos;
                // 25 is 5 metres squared: within 5 metres of the
                // camera the bearing stays random.
                if (offset.x * offset.x + offset.z * offset.z > 25f)
                    away = Mathf.Atan2(offset.z, offset.x) + Range(-0.5f, 0.5f);
            }
            for (int i = 0; i < Birds.Count; i++)
                Birds[i].BeginLeaving(this, away);
        }

        /// <summary>The carcass is back within view: the same flock flies back in.</summary>
        internal void Rejoin(Carcass carcass)
        {
            Leaving = false;
            Carcass = carcass;
            Center = carcass.Center;
            Size = carcass.Size;
            for (int i = 0; i < Birds.Count; i++)
                Birds[i].Rejoin(this);
        }
        #endregion

        #region Where a bird may come down

        /// <summary>
        /// Whether <paramref name="self"/> may come down near <paramref name="near"/>: ground it can
        /// stand on, clear sky overhead, and not too close to another bird on the ground.
        /// </summary>
        internal bool FindSpot(Bird self, Vector3 near, out Vector3 spot)
        {
            spot = near;
            Vector3 ground;
            if (!GroundAt(near, out ground))
                return false;

            // Anything within 18 metres above the ground, starting just clear of it, counts as a
            // roof.
            if (Physics.Raycast(ground + Vector3.up * 0.6f, Vector3.up, 18f, skyMask, QueryTriggerInteraction.Ignore))
                return false;

            for (int i = 0; i < Birds.Count; i++)
            {
                Bird other = Birds[i];
                if (other == self || !other.IsDown)
                    continue;
                // Only the distance across the ground is compared, so birds on uneven ground still
                // keep 0.7 metres apart.
                if (Utils.DistanceXZ(other.Spot, ground) < SpotSpacing)
                    return false;
            }
            spot = ground;
            return true;
        }

        /// <summary>The ground (terrain, a floor, a rock) beneath <paramref name="near"/>, or false
        /// over liquid, on steep ground, or where nothing is hit.</summary>
        internal bool GroundAt(Vector3 near, out Vector3 ground)
        {
            ground = near;
            EnsureMasks();
            // Casts down from 2.5 metres above the carcass height over 6 metres, so only ground
            // within 3.5 metres below the carcass is found.
            int hits = Physics.RaycastNonAlloc(new Vector3(near.x, Center.y + 2.5f, near.z),
                Vector3.down, Hits, 6f, groundMask, QueryTriggerInteraction.Ignore);

            float best = float.MaxValue;
            bool found = false;
            Vector3 up = Vector3.up;
            for (int i = 0; i < hits; i++)
            {
                Collider c = Hits[i].collider;
                // Takes the nearest static hit; anything with a rigidbody, like a moving object,
                // is skipped.
                if (c == null || c.attachedRigidbody != null || Hits[i].distance >= best)
                    continue;
                best = Hits[i].distance;
                ground = Hits[i].point;
                up = Hits[i].normal;
                found = true;
            }
            // A normal with y under 0.6 is ground steeper than roughly 53 degrees.
            if (!found || up.y < 0.6f)
                return false;

            // Dry land only: the ground has to sit above the liquid level.
            return Floating.GetLiquidLevel(ground, 1f) <= ground.y - 0.05f;
        }

        private static void EnsureMasks()
        {
            if (groundMask != -1)
                return;
            // Built once and kept for the life of the game.
            groundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
            skyMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }
        #endregion
    }
}
