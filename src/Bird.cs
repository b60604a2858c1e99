/*
 * Simulates one bird of a flock as a state machine that moves through these states: waiting,
 * arriving from out of view, circling the flock, descending to a ground spot, feeding, climbing
 * back, scattering and leaving. The Flock supplies shared values and all randomness through Range,
 * such as the centre, radius, height, turn direction, clock and alarm level. Each frame a caller
 * runs Update to advance the current state and then ApplyView to push the resulting pose to the
 * BirdView. Free flight in every airborne state uses the same chain: SampleGround, then
 * SteerHeading and SteerClimb, then Integrate, with Orient deriving bank and pitch from the
 * motion. Read-only jitter drawn in the constructor makes each bird's orbit, speed, size and
 * timing differ.
 */
using UnityEngine;

namespace TheDeadRemain
{
	internal sealed class Bird
	{
		/// <summary>
		/// Change this through SetState, which also zeroes stateTime; the ascending, scatter and
		/// leaving timers read stateTime.
		/// </summary>
		internal BirdState State;

		internal BirdView View;

		/// <summary>
		/// Counted down only while Waiting; at zero or below the bird calls BeginArriving.
		/// </summary>
		internal float Delay;

		internal Vector3 Pos;

		/// <summary>
		/// Heading in degrees, where 0 faces +Z, matching Integrate's (sin, cos) step.
		/// </summary>
		internal float Yaw;

		/// <summary>
		/// Degrees per second added to Yaw by SteerHeading; Orient also reads it to compute the
		/// bank angle.
		/// </summary>
		private float yawRate;

		private float speed;

		private float vy;

		private float pitch;

		private float roll;

		private float stateTime;

		/// <summary>
		/// nextGround and groundY cache SolidHeight, refreshed every 0.4 s; NoGround means FlightY
		/// falls back to CircleY alone.
		/// </summary>
		private float nextGround = 0f;

		private float groundY = NoGround;

		/// <summary>
		/// Per-bird jitter, fixed at construction.
		/// </summary>
		private readonly float radiusOffset;

		private readonly float heightOffset;

		private readonly float speedFactor;

		private readonly float bobPhase;

		private readonly float bobRate;

		private readonly float breathePhase;

		private readonly float breatheRate;

		private readonly float noiseSeed;

		private readonly float sizeJitter;

		private readonly float animJitter;

		private const float Gravity = 9.81f;

		private const float CruiseSpeed = 8f;

		private const float ArriveSpeed = 11f;

		private const float GlideSpeed = 9.5f;

		private const float ApproachSpeed = 6.5f;

		private const float TouchdownSpeed = 1f;

		private const float ScatterSpeed = 10f;

		private const float LeaveSpeed = 11f;

		private const float ApproachRadius = 4.5f;

		private const float ApproachAngle = 0.75f;

		private const float ApproachHeight = 2.2f;

		private const float Clearance = 6f;

		private const float TreeAllowance = 20f;

		private const float MaxArriveDistance = 400f;

		private const float FlarePitch = 38f;

		private const float PeckSeconds = 0.38f;

		private const float HopSeconds = 0.32f;

		private const float HopHeight = 0.18f;

		/// <summary>
		/// Sentinel returned by SolidHeight when no world height source exists.
		/// </summary>
		private const float NoGround = -10000f;

		private float flapLeft;

		private bool flapping = true;

		private float animSpeed = 1f;

		/// <summary>
		/// Seconds left before the next descent attempt while Circling.
		/// </summary>
		private float nextDescent;

		/// <summary>
		/// Segment 0 is the spiral and 1 is the Bézier; pathU is progress from 0 to 1 within the
		/// current segment.
		/// </summary>
		private int segment;

		private float pathU;

		private float startSpeed;

		private Vector3 pathCenter;

		/// <summary>
		/// Spiral start (a0, r0, y0) and approach end (aA, rA, yA) as angle, radius and height
		/// around pathCenter.
		/// </summary>
		private float a0;

		private float aA;

		private float r0;

		private float rA;

		private float y0;

		private float yA;

		/// <summary>
		/// Control points of the cubic Bézier that runs from the spiral end to touchdown.
		/// </summary>
		private Vector3 b0;

		private Vector3 b1;

		private Vector3 b2;

		private Vector3 b3;

		/// <summary>
		/// 0 to 1; Orient blends pitch toward -FlarePitch (nose up) by this amount.
		/// </summary>
		private float flare;

		/// <summary>
		/// The ground point the bird lands or feeds on; it moves to hopTo when a hop completes.
		/// </summary>
		internal Vector3 Spot;

		private float feedLeft;

		private float nextLook;

		private float lookYaw;

		private float nextPeck;

		/// <summary>
		/// A negative value means no peck or hop is running; otherwise it holds seconds elapsed.
		/// </summary>
		private float peckTime = -1f;

		private float hopTime = -1f;

		private Vector3 hopFrom;

		private Vector3 hopTo;

		private Vector3 target;

		private float scatterWide;

		private Vector3 leaveDir;

		private float leaveY;

		internal bool IsDown
		{
			get
			{
				return State == BirdState.Descending || State == BirdState.Feeding;
			}
		}

		/// <summary>
		/// bobRate and breatheRate are angular rates of 2π over a period of 9–16 s and 11–19 s; a
		/// period of 12.57 s gives 0.5 rad/s. The random flapLeft gives each bird a different first
		/// flap/sail switch time.
		/// </summary>
		internal Bird(Flock flock)
		{
			radiusOffset = flock.Range(-4f, 4f);
			heightOffset = flock.Range(-4f, 4f);
			speedFactor = flock.Range(0.9f, 1.1f);
			bobPhase = flock.Range(0f, 6.283f);
			bobRate = 6.283f / flock.Range(9f, 16f);
			breathePhase = flock.Range(0f, 6.283f);
			breatheRate = 6.283f / flock.Range(11f, 19f);
			noiseSeed = flock.Range(0f, 100f);
			sizeJitter = flock.Range(0.92f, 1.08f);
			animJitter = flock.Range(0.9f, 1.12f);
			flapLeft = flock.Range(0.2f, 2f);
		}

		private void SetState(BirdState state)
		{
			State = state;
			stateTime = 0f;
		}

		/// <summary>
		/// Puts the bird on its orbit with its yaw already set to the circle tangent. yawRate is
		/// set to the steady turn of speed/radius converted to degrees, with the opposite sign to
		/// Dir. For example, 8 m/s on a 20 m radius gives 0.4 rad/s, about 22.9°/s.
		/// </summary>
		internal void PlaceOnCircle(Flock flock, float angle)
		{
			Vector3 circleCentre = flock.CircleCentre;
			float radius = CircleRadius(flock);
			Pos = new Vector3(circleCentre.x + Mathf.Cos(angle) * radius, CircleY(flock), circleCentre.z + Mathf.Sin(angle) * radius);
			Yaw = TangentYaw(flock, angle);
			speed = CruiseSpeed * speedFactor;
			vy = 0f;
			yawRate = -flock.Dir * (speed / radius) * Mathf.Rad2Deg;
			SetState(BirdState.Circling);
			nextDescent = flock.Range(2f, 20f);
		}

		/// <summary>
		/// Returns false, and changes nothing, when FindSpot finds no spot near the ring point. The
		/// bird faces the centre within ±60°. Land sets feedLeft first, and that value is then
		/// replaced with 2–15 s.
		/// </summary>
		internal bool PlaceLanded(Flock flock, float angle)
		{
			float radius = flock.LandingRadius();
			Vector3 center = flock.Center;
			if (!flock.FindSpot(this, new Vector3(center.x + Mathf.Cos(angle) * radius, center.y, center.z + Mathf.Sin(angle) * radius), out var spot))
			{
				return false;
			}
			Spot = spot;
			Pos = spot;
			Yaw = YawTo(Spot, center) + flock.Range(-60f, 60f);
			Land(flock);
			feedLeft = flock.Range(2f, 15f);
			return true;
		}

		/// <summary>
		/// Starts 90–120 m out, near the flock's arrival bearing, and 6–16 m above base height. If
		/// that point can be seen, the opposite bearing is tried. If both can be seen, the bearing
		/// needing the shorter push past the view is chosen and the distance is capped at
		/// MaxArriveDistance, so that point may still be visible.
		/// </summary>
		internal void BeginArriving(Flock flock)
		{
			Vector3 center = flock.Center;
			float bearing = flock.ArrivalBearing + flock.Range(-0.7f, 0.7f);
			float distance = flock.Range(90f, 120f);
			float height = center.y + flock.BaseHeight + flock.Range(6f, 16f);
			Pos = ArrivalPoint(center, bearing, distance, height);
			if (!BirdFlocks.Unseen(Pos))
			{
				Vector3 opposite = ArrivalPoint(center, bearing + Mathf.PI, distance, height);
				if (BirdFlocks.Unseen(opposite))
				{
					Pos = opposite;
				}
				else
				{
					float pastView = DistancePastView(center, bearing, distance);
					float oppositePastView = DistancePastView(center, bearing + Mathf.PI, distance);
					if (oppositePastView < pastView)
					{
						bearing += Mathf.PI;
						pastView = oppositePastView;
					}
					Pos = ArrivalPoint(center, bearing, Mathf.Min(pastView, MaxArriveDistance), height);
				}
			}
			Yaw = YawTo(Pos, center);
			speed = ArriveSpeed * speedFactor;
			vy = 0f;
			yawRate = 0f;
			SetState(BirdState.Arriving);
		}

		private static Vector3 ArrivalPoint(Vector3 c, float bearing, float distance, float height)
		{
			Vector3 result = new Vector3(c.x + Mathf.Cos(bearing) * distance, height, c.z + Mathf.Sin(bearing) * distance);
			// Lifts the point to at least Clearance + 8 = 14 m above the solid height.
			result.y = Mathf.Max(result.y, SolidHeight(result) + Clearance + 8f);
			return result;
		}

		/// <summary>
		/// Projects the camera's horizontal offset onto the bearing ray; offRaySqr is its squared
		/// distance from the ray. If the unseen circle around the camera misses the ray, the
		/// distance is returned unchanged. Otherwise the far crossing plus 1 m is returned, never
		/// less than the distance. For example, with the camera at the centre and UnseenDistance
		/// 150, max(100, 151) = 151.
		/// </summary>
		private static float DistancePastView(Vector3 c, float bearing, float distance)
		{
			Vector3 cameraPos = BirdFlocks.CameraPos;
			float dx = cameraPos.x - c.x;
			float dz = cameraPos.z - c.z;
			float along = dx * Mathf.Cos(bearing) + dz * Mathf.Sin(bearing);
			float offRaySqr = dx * dx + dz * dz - along * along;
			float unseenDistance = BirdFlocks.UnseenDistance;
			if (offRaySqr >= unseenDistance * unseenDistance)
			{
				return distance;
			}
			return Mathf.Max(distance, along + Mathf.Sqrt(unseenDistance * unseenDistance - offRaySqr) + 1f);
		}

		/// <summary>
		/// Gone and other unlisted states do nothing. Waiting and Feeding return early, so Orient
		/// is skipped for them.
		/// </summary>
		internal void Update(Flock flock, float dt)
		{
			stateTime += dt;
			switch (State)
			{
			default:
				return;
			case BirdState.Waiting:
				Delay -= dt;
				if (Delay <= 0f)
				{
					BeginArriving(flock);
				}
				return;
			case BirdState.Arriving:
				UpdateArriving(flock, dt);
				break;
			case BirdState.Circling:
				UpdateCircling(flock, dt);
				break;
			case BirdState.Descending:
				UpdateDescending(flock, dt);
				break;
			case BirdState.Feeding:
				UpdateFeeding(flock, dt);
				return;
			case BirdState.Ascending:
				UpdateAscending(flock, dt);
				break;
			case BirdState.Scatter:
				UpdateScatter(flock, dt);
				break;
			case BirdState.Leaving:
				UpdateLeaving(flock, dt);
				break;
			}
			// Checked again because Descending can switch to Feeding through Land during this
			// frame.
			if (State != BirdState.Feeding)
			{
				Orient(flock, dt);
			}
		}

		/// <summary>
		/// Does nothing without a view. A feeding bird is drawn at Spot, or along the hop arc,
		/// where 0.72·u·(1−u) peaks at 0.18 m at u = 0.5. It pitches nose-down up to 30° as a sine
		/// over one peck.
		/// </summary>
		internal void ApplyView(Flock flock)
		{
			if (!(View == null))
			{
				View.SetScale(TdrConfig.BirdScale.Value * sizeJitter);
				if (State == BirdState.Feeding)
				{
					View.SetLanded(value: true);
					Vector3 position = Spot;
					if (hopTime >= 0f)
					{
						float hopU = Mathf.Clamp01(hopTime / HopSeconds);
						position = Vector3.Lerp(hopFrom, hopTo, hopU) + Vector3.up * (0.72f * hopU * (1f - hopU));
					}
					float peckPitch = ((peckTime >= 0f) ? (Mathf.Sin(Mathf.Clamp01(peckTime / PeckSeconds) * Mathf.PI) * 30f) : 0f);
					View.T.SetPositionAndRotation(position, Quaternion.Euler(peckPitch, Yaw, 0f));
				}
				else
				{
					View.SetLanded(value: false);
					View.T.SetPositionAndRotation(Pos, Quaternion.Euler(pitch, Yaw, roll));
					View.SetFlapping(flapping);
					View.SetAnimSpeed(animSpeed * animJitter);
				}
			}
		}

		/// <summary>
		/// Switches to Circling once within 5 m of its orbit radius horizontally and within 5 m of
		/// FlightY vertically.
		/// </summary>
		private void UpdateArriving(Flock flock, float dt)
		{
			FlyCircle(flock, ArriveSpeed * speedFactor, 3f, 3f, 3f, dt);
			Flap(flock, vy > 1.2f, dt);
			animSpeed = 1f;
			Vector3 offset = Pos - flock.CircleCentre;
			offset.y = 0f;
			if (Mathf.Abs(offset.magnitude - CircleRadius(flock)) < 5f && Mathf.Abs(Pos.y - FlightY(flock)) < 5f)
			{
				SetState(BirdState.Circling);
				nextDescent = flock.Range(6f, 20f);
			}
		}

		/// <summary>
		/// When the timer runs out and the flock refuses a descent or no spot is found, the bird
		/// retries 3–9 s later.
		/// </summary>
		private void UpdateCircling(Flock flock, float dt)
		{
			FlyCircle(flock, CruiseSpeed * speedFactor, 3f, 3f, 2.5f, dt);
			Flap(flock, vy > 1.2f, dt);
			animSpeed = 1f;
			nextDescent -= dt;
			if (!(nextDescent > 0f))
			{
				if (flock.MayDescend() && TryStartDescent(flock))
				{
					return;
				}
				nextDescent = flock.Range(3f, 9f);
			}
		}

		private void UpdateAscending(Flock flock, float dt)
		{
			// Climb rate is capped at 2 m/s for the first 0.4 s, then at 3.5 m/s.
			float climbMax = ((stateTime < 0.4f) ? 2f : 3.5f);
			FlyCircle(flock, CruiseSpeed * speedFactor, 4.5f, climbMax, 1.5f, dt);
			Flap(flock, force: true, dt);
			animSpeed = ((stateTime < 1.5f) ? 1.25f : 1f);
			// Returns to Circling only after 2 s and once within 2.5 m of flight height.
			if (!(stateTime <= 2f) && !(Mathf.Abs(Pos.y - FlightY(flock)) >= 2.5f))
			{
				SetState(BirdState.Circling);
				animSpeed = 1f;
				nextDescent = flock.Range(6f, 20f);
			}
		}

		/// <summary>
		/// Steers onto the bird's orbit around CircleCentre in the flock's direction. pull is the
		/// radial error divided by 6 and clamped to ±1.5, so from 9 m outside, desired becomes the
		/// tangent minus 1.5 times the outward direction. feedForward is the turn rate needed for
		/// circular motion at the current distance. It fades linearly to zero at 12 m off the
		/// circle.
		/// </summary>
		private void FlyCircle(Flock flock, float cruise, float accel, float climbMax, float sinkMax, float dt)
		{
			SampleGround(dt);
			Vector3 circleCentre = flock.CircleCentre;
			float radius = CircleRadius(flock);
			float targetY = FlightY(flock);
			Vector3 offset = Pos - circleCentre;
			offset.y = 0f;
			float distance = offset.magnitude;
			Vector3 outward = ((distance > 0.01f) ? (offset / distance) : Vector3.right);
			Vector3 tangent = ((flock.Dir > 0) ? new Vector3(-outward.z, 0f, outward.x) : new Vector3(outward.z, 0f, -outward.x));
			float pull = Mathf.Clamp((distance - radius) / 6f, -1.5f, 1.5f);
			Vector3 desired = tangent - outward * pull;
			float onCircle = 1f - Mathf.Clamp01(Mathf.Abs(distance - radius) / 12f);
			float feedForward = -flock.Dir * (speed / Mathf.Max(distance, 3f)) * Mathf.Rad2Deg * onCircle;
			SteerHeading(desired, feedForward, dt);
			speed = Mathf.MoveTowards(speed, cruise, accel * dt);
			SteerClimb(targetY, climbMax, sinkMax, dt);
			Integrate(dt);
		}

		/// <summary>
		/// Base radius plus jitter, plus a ±1.5 m breathing term, plus an alarm widening, floored
		/// at 3 + flock.Size. For example, base 20, offset 2, sine 0 and AlarmBlend 1 give 22 + 16
		/// = 38.
		/// </summary>
		private float CircleRadius(Flock flock)
		{
			return Mathf.Max(flock.BaseRadius + radiusOffset + 1.5f * Mathf.Sin(flock.Clock * breatheRate + breathePhase) + flock.AlarmBlend * (flock.BaseRadius * 0.6f + 4f), 3f + flock.Size);
		}

		private float CircleY(Flock flock)
		{
			// Adds a ±1.8 m bob and up to 10 m extra height when alarmed.
			return flock.Center.y + flock.BaseHeight + heightOffset + 1.8f * Mathf.Sin(flock.Clock * bobRate + bobPhase) + flock.AlarmBlend * 10f;
		}

		private float FlightY(Flock flock)
		{
			// Keeps the flight height at least Clearance above the last ground sample.
			return Mathf.Max(CircleY(flock), groundY + Clearance);
		}

		private static float TangentYaw(Flock flock, float angle)
		{
			Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
			Vector3 tangent = ((flock.Dir > 0) ? new Vector3(-outward.z, 0f, outward.x) : new Vector3(outward.z, 0f, -outward.x));
			return Mathf.Atan2(tangent.x, tangent.z) * Mathf.Rad2Deg;
		}

		/// <summary>
		/// The sweep angle grows with height above the approach level: π·(0.8 + h/22), clamped to
		/// about 2.36–6.91 rad. At h = 22 it gives 1.8π ≈ 5.65 rad. Up to six tries jitter the turn
		/// by 0.8–1.25 and seek a spot 0.75 rad beyond it. The first success builds the spiral and
		/// Bézier path and enters Descending; if no spot is found, it returns false and the state
		/// is unchanged.
		/// </summary>
		private bool TryStartDescent(Flock flock)
		{
			Vector3 center = flock.Center;
			Vector3 offset = Pos - center;
			offset.y = 0f;
			float radius = Mathf.Max(offset.magnitude, 3f);
			float bearing = Mathf.Atan2(offset.z, offset.x);
			float dir = flock.Dir;
			float aboveApproach = Mathf.Max(0f, Pos.y - (center.y + ApproachHeight));
			float sweep = Mathf.Clamp(Mathf.PI * (0.8f + aboveApproach / 22f), 2.3561945f, 6.911504f);
			for (int i = 0; i < 6; i++)
			{
				float turn = sweep * flock.Range(0.8f, 1.25f);
				float spotBearing = bearing + dir * (turn + ApproachAngle);
				float landRadius = flock.LandingRadius();
				Vector3 candidate = new Vector3(center.x + Mathf.Cos(spotBearing) * landRadius, center.y, center.z + Mathf.Sin(spotBearing) * landRadius);
				if (flock.FindSpot(this, candidate, out var spot))
				{
					pathCenter = center;
					a0 = bearing;
					r0 = radius;
					y0 = Pos.y;
					aA = bearing + dir * turn;
					rA = landRadius + ApproachRadius;
					yA = spot.y + ApproachHeight;
					// The approach point is raised to 1.5 m above the ground there when that
					// ground is within 1 m of the planned approach height.
					if (flock.GroundAt(new Vector3(center.x + Mathf.Cos(aA) * rA, center.y, center.z + Mathf.Sin(aA) * rA), out var ground) && ground.y > yA - 1f)
					{
						yA = ground.y + 1.5f;
					}
					// Touchdown sits TouchdownDrop below Spot; TakeOff starts from that same
					// offset.
					Vector3 touchdown = spot - Vector3.up * flock.TouchdownDrop;
					Vector3 spiralEnd = SpiralPoint(1f);
					Vector3 outward = new Vector3(Mathf.Cos(aA), 0f, Mathf.Sin(aA));
					Vector3 tangent = ((dir > 0f) ? new Vector3(-outward.z, 0f, outward.x) : new Vector3(outward.z, 0f, -outward.x));
					Vector3 span = touchdown - spiralEnd;
					span.y = 0f;
					float gap = Mathf.Max(span.magnitude, 1f);
					// Smooth01 has zero slope at 1, so the spiral ends moving purely along the
					// tangent, and placing b1 on that tangent keeps the heading continuous. b2
					// backs off 0.3 of the gap along the inward direction and sits 0.5 m up.
					b0 = spiralEnd;
					b1 = spiralEnd + tangent * (gap * 0.45f);
					Vector3 inward = touchdown - b1;
					inward.y = 0f;
					inward = ((inward.sqrMagnitude > 0.0001f) ? inward.normalized : tangent);
					b2 = touchdown - inward * (gap * 0.3f) + Vector3.up * 0.5f;
					b3 = touchdown;
					Spot = spot;
					segment = 0;
					pathU = 0f;
					startSpeed = speed;
					flare = 0f;
					SetState(BirdState.Descending);
					return true;
				}
			}
			return false;
		}

		private void UpdateDescending(Flock flock, float dt)
		{
			float pathSpeed;
			if (segment == 0)
			{
				pathSpeed = Mathf.Lerp(startSpeed, GlideSpeed, Smooth01(pathU / 0.3f));
				pathSpeed = Mathf.Lerp(pathSpeed, ApproachSpeed, Smooth01((pathU - 0.7f) / 0.3f));
			}
			else
			{
				pathSpeed = Mathf.Lerp(ApproachSpeed, TouchdownSpeed, Smooth01(pathU));
			}
			// The 0.6 m/s floor keeps pathU advancing, so the path always finishes.
			Vector3 next = AdvancePath(Mathf.Max(pathSpeed, 0.6f), dt);
			FollowPath(next, dt);
			if (segment == 0)
			{
				flare = 0f;
				flapping = false;
				animSpeed = 1f;
				if (pathU >= 1f)
				{
					segment = 1;
					pathU = 0f;
				}
			}
			else
			{
				// Flare ramps in over u from 0.35 to 0.8, then eases back to 40% over the last
				// 15%; flapping starts after u = 0.4.
				flare = Smooth01((pathU - 0.35f) / 0.45f) * (1f - 0.6f * Smooth01((pathU - 0.85f) / 0.15f));
				flapping = pathU > 0.4f;
				animSpeed = (flapping ? 1.25f : 1f);
				if (pathU >= 1f)
				{
					Land(flock);
				}
			}
		}

		private Vector3 PathPoint(float u)
		{
			if (segment == 0)
			{
				return SpiralPoint(u);
			}
			float rest = 1f - u;
			// Cubic Bézier in Bernstein form.
			return rest * rest * rest * b0 + 3f * rest * rest * u * b1 + 3f * rest * u * u * b2 + u * u * u * b3;
		}

		private Vector3 SpiralPoint(float u)
		{
			float eased = Smooth01(u);
			float angle = Mathf.Lerp(a0, aA, u);
			float radius = Mathf.Lerp(r0, rA, eased);
			return new Vector3(pathCenter.x + Mathf.Cos(angle) * radius, Mathf.Lerp(y0, yA, eased), pathCenter.z + Mathf.Sin(angle) * radius);
		}

		/// <summary>
		/// Estimates metres per unit u by a central difference of ±0.01, then converts the metres
		/// to travel into a u step. For example, 0.5 m over 0.02 u is 25 m per u, so 6.5 m/s for
		/// 0.02 s gives Δu ≈ 0.0052. The 0.05 floor bounds the step and u is clamped to 1.
		/// </summary>
		private Vector3 AdvancePath(float metresPerSecond, float dt)
		{
			float behind = Mathf.Max(0f, pathU - 0.01f);
			float ahead = Mathf.Min(1f, pathU + 0.01f);
			float lengthPerU = (PathPoint(ahead) - PathPoint(behind)).magnitude / Mathf.Max(ahead - behind, 0.0001f);
			pathU = Mathf.Min(1f, pathU + metresPerSecond * dt / Mathf.Max(lengthPerU, 0.05f));
			return PathPoint(pathU);
		}

		/// <summary>
		/// Position is set directly. speed, vy, Yaw and yawRate are derived from the step with
		/// exponential smoothing, so Orient and later free flight continue from matching values.
		/// The dt guard avoids dividing by zero.
		/// </summary>
		private void FollowPath(Vector3 next, float dt)
		{
			Vector3 step = next - Pos;
			Pos = next;
			if (!(dt <= 1E-05f))
			{
				Vector3 flat = new Vector3(step.x, 0f, step.z);
				float moved = flat.magnitude;
				float t = 1f - Mathf.Exp(-10f * dt);
				speed = Mathf.Lerp(speed, moved / dt, t);
				vy = Mathf.Lerp(vy, step.y / dt, t);
				if (!(moved < 0.0001f))
				{
					float lastYaw = Yaw;
					Yaw = Mathf.LerpAngle(Yaw, Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg, t);
					yawRate = Mathf.Lerp(yawRate, Mathf.DeltaAngle(lastYaw, Yaw) / dt, 1f - Mathf.Exp(-6f * dt));
				}
			}
		}

		/// <summary>
		/// Zeroes all motion and pose, cancels peck and hop, then draws the feeding length, the
		/// first look direction and the first peck time.
		/// </summary>
		private void Land(Flock flock)
		{
			SetState(BirdState.Feeding);
			Pos = Spot;
			speed = 0f;
			vy = 0f;
			yawRate = 0f;
			pitch = 0f;
			roll = 0f;
			flare = 0f;
			peckTime = -1f;
			hopTime = -1f;
			lookYaw = YawTo(Spot, flock.Center) + flock.Range(-45f, 45f);
			feedLeft = flock.Range(5f, 15f);
			nextLook = flock.Range(0.6f, 2f);
			nextPeck = flock.Range(0.3f, 1.2f);
		}

		private void UpdateFeeding(Flock flock, float dt)
		{
			feedLeft -= dt;
			// Take-off waits for any running hop to finish.
			if (feedLeft <= 0f && hopTime < 0f)
			{
				TakeOff(flock, panic: false);
				SetState(BirdState.Ascending);
				return;
			}
			// Turns toward lookYaw at 160°/s.
			Yaw = Mathf.MoveTowardsAngle(Yaw, lookYaw, 160f * dt);
			if (hopTime >= 0f)
			{
				hopTime += dt;
				if (hopTime >= HopSeconds)
				{
					hopTime = -1f;
					Spot = hopTo;
				}
			}
			if (peckTime >= 0f)
			{
				peckTime += dt;
				if (peckTime >= PeckSeconds)
				{
					peckTime = -1f;
				}
			}
			else if (hopTime < 0f)
			{
				nextPeck -= dt;
				if (nextPeck <= 0f)
				{
					peckTime = 0f;
					nextPeck = flock.Range(0.4f, 1.8f);
				}
			}
			nextLook -= dt;
			if (!(nextLook > 0f))
			{
				nextLook = flock.Range(0.8f, 2.6f);
				lookYaw = YawTo(Spot, flock.Center) + flock.Range(-70f, 70f);
				// Every 0.8–2.6 s the bird picks a new look direction, with a 30% chance to try a
				// hop when idle.
				if (peckTime < 0f && hopTime < 0f && flock.Range(0f, 1f) < 0.3f)
				{
					TryHop(flock);
				}
			}
		}

		/// <summary>
		/// Tries a random direction and then the opposite one. A target is accepted when it stays
		/// within the landing ring (allowing 0.6 m beyond the outer edge) and has ground within 0.6
		/// m of the current height. If neither is accepted, nothing happens.
		/// </summary>
		private void TryHop(Flock flock)
		{
			float yaw = flock.Range(0f, 360f);
			float length = flock.Range(0.25f, 0.55f);
			for (int i = 0; i < 2; i++)
			{
				Vector3 step = Quaternion.Euler(0f, yaw + i * 180f, 0f) * Vector3.forward * length;
				Vector3 candidate = Spot + step;
				float fromCenter = Utils.DistanceXZ(candidate, flock.Center);
				if (!(fromCenter < flock.MinLandRadius) && !(fromCenter > flock.MaxLandRadius + 0.6f) && flock.GroundAt(candidate, out var ground) && !(Mathf.Abs(ground.y - Spot.y) > 0.6f))
				{
					hopFrom = Spot;
					hopTo = ground;
					hopTime = 0f;
					lookYaw = Mathf.Atan2(step.x, step.z) * Mathf.Rad2Deg;
					break;
				}
			}
		}

		/// <summary>
		/// Does not change State; callers set it. A running hop is committed first. Resetting
		/// groundY and nextGround makes the next SampleGround sample immediately.
		/// </summary>
		private void TakeOff(Flock flock, bool panic)
		{
			if (hopTime >= 0f)
			{
				Spot = hopTo;
			}
			hopTime = -1f;
			peckTime = -1f;
			Pos = Spot - Vector3.up * flock.TouchdownDrop;
			speed = (panic ? 1.5f : 0.8f);
			vy = (panic ? 5f : 3f);
			yawRate = 0f;
			roll = 0f;
			pitch = -20f;
			flapping = true;
			flapLeft = flock.Range(1f, 1.6f);
			groundY = NoGround;
			nextGround = 0f;
		}

		/// <summary>
		/// Heading is outward from the centre plus 0.8 × away from `from`. A random direction is
		/// used when the bird sits on the centre, and the outward direction is used if the two
		/// terms cancel. The target lies scatterWide out, 10 m above base height plus this bird's
		/// height offset.
		/// </summary>
		internal void BeginScatter(Flock flock, Vector3 from)
		{
			if (State == BirdState.Feeding)
			{
				TakeOff(flock, panic: true);
			}
			else
			{
				vy = Mathf.Max(vy, 2.5f);
			}
			Vector3 center = flock.Center;
			Vector3 outward = Pos - center;
			outward.y = 0f;
			if (outward.sqrMagnitude < 0.01f)
			{
				outward = Quaternion.Euler(0f, flock.Range(0f, 360f), 0f) * Vector3.forward;
			}
			Vector3 away = Pos - from;
			away.y = 0f;
			Vector3 heading = outward.normalized + ((away.sqrMagnitude > 0.01f) ? (away.normalized * 0.8f) : Vector3.zero);
			if (heading.sqrMagnitude < 0.01f)
			{
				heading = outward;
			}
			heading.Normalize();
			scatterWide = flock.BaseRadius * 1.6f + 6f + flock.Range(0f, 6f);
			target = center + heading * scatterWide;
			target.y = center.y + flock.BaseHeight + 10f + heightOffset;
			flare = 0f;
			SetState(BirdState.Scatter);
		}

		private void UpdateScatter(Flock flock, float dt)
		{
			SampleGround(dt);
			SteerHeading(target - Pos, 0f, dt);
			speed = Mathf.MoveTowards(speed, ScatterSpeed * speedFactor, 6f * dt);
			SteerClimb(Mathf.Max(target.y, groundY + Clearance), 7f, 2f, dt);
			Integrate(dt);
			flapping = true;
			animSpeed = 1.35f;
			// Ends after 7 s, or after 2 s once within 4 m of target height or beyond scatterWide
			// horizontally.
			if (stateTime > 7f || (stateTime > 2f && (Pos.y > target.y - 4f || Utils.DistanceXZ(Pos, flock.Center) > scatterWide)))
			{
				SetState(BirdState.Circling);
				animSpeed = 1f;
				nextDescent = flock.Range(6f, 20f);
			}
		}

		internal void BeginLeaving(Flock flock, float bearing)
		{
			// Birds not yet arrived or already gone simply become Gone.
			if (State == BirdState.Waiting || State == BirdState.Gone)
			{
				SetState(BirdState.Gone);
				return;
			}
			if (State == BirdState.Feeding)
			{
				TakeOff(flock, panic: false);
			}
			float heading = bearing + flock.Range(-0.9f, 0.9f);
			leaveDir = new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading));
			leaveY = flock.Center.y + flock.BaseHeight + flock.Range(25f, 40f);
			flare = 0f;
			animSpeed = 1f;
			SetState(BirdState.Leaving);
		}

		internal void Vanish()
		{
			SetState(BirdState.Gone);
		}

		internal void Rejoin(Flock flock)
		{
			// Only a leaving bird returns to the circle.
			if (State == BirdState.Leaving)
			{
				SetState(BirdState.Circling);
				nextDescent = flock.Range(6f, 20f);
			}
		}

		private void UpdateLeaving(Flock flock, float dt)
		{
			SampleGround(dt);
			SteerHeading(leaveDir, 0f, dt);
			speed = Mathf.MoveTowards(speed, LeaveSpeed * speedFactor, 3f * dt);
			SteerClimb(Mathf.Max(leaveY, groundY + Clearance), 4f, 2f, dt);
			Integrate(dt);
			Flap(flock, vy > 1.2f || stateTime < 1.5f, dt);
			// Gone after the time needed to cover twice the visible distance plus 120 m at
			// LeaveSpeed; a distance of 300 gives 720/11 ≈ 65.5 s.
			if (stateTime > (2f * TdrConfig.BirdsVisibleDistance.Value + 120f) / LeaveSpeed)
			{
				SetState(BirdState.Gone);
			}
		}

		/// <summary>
		/// Proportional steering at 2.5°/s per degree of error plus feedForward, capped from 300°/s
		/// when slow down to 75°/s at cruise speed or faster. yawRate eases toward that rate, and
		/// Yaw is wrapped into [0, 360).
		/// </summary>
		private void SteerHeading(Vector3 desired, float feedForward, float dt)
		{
			desired.y = 0f;
			if (!(desired.sqrMagnitude < 1E-06f))
			{
				float wantedYaw = Mathf.Atan2(desired.x, desired.z) * Mathf.Rad2Deg;
				float maxRate = Mathf.Lerp(300f, 75f, Mathf.Clamp01(speed / CruiseSpeed));
				float rate = Mathf.Clamp(feedForward + Mathf.DeltaAngle(Yaw, wantedYaw) * 2.5f, -maxRate, maxRate);
				yawRate = Mathf.Lerp(yawRate, rate, 1f - Mathf.Exp(-4f * dt));
				Yaw = Mathf.Repeat(Yaw + yawRate * dt, 360f);
			}
		}

		private void SteerClimb(float targetY, float climbMax, float sinkMax, float dt)
		{
			// Asks for 0.7 m/s per metre of height error, clamped to [−sinkMax, climbMax].
			float wantedVy = Mathf.Clamp((targetY - Pos.y) * 0.7f, -sinkMax, climbMax);
			vy = Mathf.Lerp(vy, wantedVy, 1f - Mathf.Exp(-2.5f * dt));
		}

		private void Integrate(float dt)
		{
			float radians = Yaw * Mathf.Deg2Rad;
			Pos += new Vector3(Mathf.Sin(radians) * speed * dt, vy * dt, Mathf.Cos(radians) * speed * dt);
		}

		private void SampleGround(float dt)
		{
			nextGround -= dt;
			if (!(nextGround > 0f))
			{
				nextGround = 0.4f;
				// Refreshed at most every 0.4 s.
				groundY = SolidHeight(Pos);
			}
		}

		/// <summary>
		/// Prefers ZoneSystem's solid height. Otherwise it uses WorldGenerator terrain height plus
		/// TreeAllowance (20 m), and NoGround if neither exists.
		/// </summary>
		private static float SolidHeight(Vector3 point)
		{
			if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(point, out var height, 1000))
			{
				return height;
			}
			if (WorldGenerator.instance != null)
			{
				return WorldGenerator.instance.GetHeight(point.x, point.z) + TreeAllowance;
			}
			return NoGround;
		}

		/// <summary>
		/// While forced, the bird flaps and keeps at least 0.3 s left, so flapping lasts briefly
		/// after forcing stops. Otherwise it toggles between flapping and sailing for the Kind's
		/// durations scaled by 0.75–1.3.
		/// </summary>
		private void Flap(Flock flock, bool force, float dt)
		{
			flapLeft -= dt;
			if (force)
			{
				flapping = true;
				if (flapLeft < 0.3f)
				{
					flapLeft = 0.3f;
				}
			}
			else if (!(flapLeft > 0f))
			{
				flapping = !flapping;
				flapLeft = (flapping ? flock.Kind.FlapSeconds : flock.Kind.SailSeconds) * flock.Range(0.75f, 1.3f);
			}
		}

		private void Orient(Flock flock, float dt)
		{
			// Bank angle for a coordinated turn is atan(v·ω/g). For example, 8 m/s at 0.4 rad/s
			// gives atan(3.2/9.81) ≈ 18°, negated, then clamped to ±55°.
			float bankTo = -Mathf.Atan(speed * yawRate * Mathf.Deg2Rad / Gravity) * Mathf.Rad2Deg;
			bankTo = Mathf.Clamp(bankTo, -55f, 55f);
			// Climbing gives negative pitch, which is nose-up with Unity's X rotation; flare
			// blends toward −38°.
			float pitchTo = -Mathf.Atan2(vy, Mathf.Max(speed, 1f)) * Mathf.Rad2Deg * 0.8f;
			pitchTo = Mathf.Clamp(pitchTo, -55f, 45f) * (1f - flare) - flare * FlarePitch;
			float noiseTime = flock.Clock * 0.35f;
			// Perlin noise adds up to ±5° of bank and ±2.5° of pitch wobble.
			bankTo += (Mathf.PerlinNoise(noiseSeed, noiseTime) - 0.5f) * 10f;
			pitchTo += (Mathf.PerlinNoise(noiseTime, noiseSeed) - 0.5f) * 5f;
			float t = 1f - Mathf.Exp(-3.5f * dt);
			roll = Mathf.Lerp(roll, bankTo, t);
			pitch = Mathf.Lerp(pitch, pitchTo, t);
		}

		private static float YawTo(Vector3 from, Vector3 to)
		{
			return Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
		}

		/// <summary>
		/// Smoothstep with its input clamped to [0, 1]; the slope is zero at both ends.
		/// </summary>
		private static float Smooth01(float x)
		{
			x = Mathf.Clamp01(x);
			return x * x * (3f - 2f * x);
		}
	}
}
