using System.Collections.Generic;
using System.Text;

using UnityEngine;

namespace TheDeadRemain;

internal static class BirdFlocks
{
    // At most this many flocks at once; past it, a new one only takes the place of a hidden flock
    // further from the camera than the new carcass.
    private const int MaxFlocks = 40;

    // The idle checks run at this rate: flocks whose carcass is gone, kills from elsewhere, new carcasses.
    private const float MaintainSeconds = 0.5f;

    // How far past the visible distance a shown flock stays shown before it is hidden.
    private const float HideMargin = 10f;

    // A carcass counts as fresh for this long after it died: its flock arrives rather than being there already.
    private const float FreshArrivalSeconds = 180f;

    // For this long after birds are allowed again, every new flock arrives rather than being there already.
    private const float ArrivalWindowSeconds = 90f;

    // Birds stay for this long after night falls before they leave.
    private const float NightGraceSeconds = 5f;

    // A carcass found in water is not checked again for this long.
    private const float WaterRecheckSeconds = 20f;

    // Carcasses closer together than this share one flock.
    private const float ClusterRadius = 15f;

    private const float LateMemberSeconds = 10f;

    // How far past the visible distance a point counts as certainly unseen.
    private const float UnseenMargin = 20f;

    // Within this distance of the camera a point always counts as seen.
    private const float OffScreenMinDistance = 60f;

    // The view cone is taken a little wider than the camera's field of view.
    private const float ScreenMargin = 1.15f;

    private static readonly List<Flock> Flocks = new();
    private static readonly Dictionary<ZDOID, Flock> ById = new();

    // Carcasses found in water, and until when that finding holds.
    private static readonly Dictionary<ZDOID, float> WetUntil = new();
    private static readonly List<ZDOID> Stale = new();
    private static readonly List<Carcass> Counted = new();

    private static bool hooked;

    // Whether the first decision on allowing birds has been made.
    private static bool allowedKnown;

    // Whether birds are allowed right now, since when, and for how long it has been dark.
    private static bool allowed;
    private static float allowedSince = -1000f;
    private static float darkFor;

    private static float nextMaintain;
    private static float envSeen = -1f;

    // The camera as of the current frame, read once.
    private static Vector3 cameraPos;
    private static Quaternion cameraToLocal = Quaternion.identity;
    private static bool haveCamera;
    private static float tanHalfWidth = 1f;
    private static float tanHalfHeight = 1f;
    internal static bool HaveCamera => haveCamera;
    internal static Vector3 CameraPos => cameraPos;

    internal static float UnseenDistance => TdrConfig.BirdsVisibleDistance.Value + UnseenMargin;

    // Whether a point is certain to be outside the player's view: too far away in plan, or, beyond the
    // near distance, outside the widened view cone.
    internal static bool Unseen(Vector3 point)
    {
        // Without a camera every point counts as unseen, and Tick hides every flock.
        if (!haveCamera) return true;

        var offset = point - cameraPos;
        float unseenDistance = UnseenDistance;

        // Plan distance ignores height: with a visible distance of 100, anything 120 m or more
        // away across the ground is unseen.
        if (offset.x * offset.x + offset.z * offset.z >= unseenDistance * unseenDistance) return true;

        // Near the camera a point always counts as seen.
        if (offset.sqrMagnitude < OffScreenMinDistance * OffScreenMinDistance) return false;

        // In camera space z points forward, x sideways and y up.
        var p = cameraToLocal * offset;

        // Behind the camera, or outside the widened cone.
        if (p.z <= 0f) return true;
        // At depth z the cone reaches z times each tangent: at a 60° field of view and 16:9, about
        // 0.66 z up and 1.18 z sideways.
        return Mathf.Abs(p.x) > p.z * tanHalfWidth || Mathf.Abs(p.y) > p.z * tanHalfHeight;
    }

    internal static void Tick()
    {
        if (CarcassVisuals.Headless) return;

        Hook();

        float now = Time.time;
        // Capped at 0.1 s so one long frame does not step the birds far.
        float dt = Mathf.Min(Time.deltaTime, 0.1f);

        UpdateAllowed(now, dt);

        var camera = Utils.GetMainCamera();
        haveCamera = camera != null;
        if (haveCamera)
        {
            var cam = camera.transform;
            cameraPos = cam.position;
            cameraToLocal = Quaternion.Inverse(cam.rotation);
            // Half the vertical field of view widened by 15%: 60° gives tan 30° × 1.15 ≈ 0.66; the
            // width scales that by the aspect.
            tanHalfHeight = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) * ScreenMargin;
            tanHalfWidth = tanHalfHeight * camera.aspect;
        }

        if (now >= nextMaintain)
        {
            // Events set nextMaintain to 0 to force a pass on the next frame; the regular one then
            // follows half a second later.
            nextMaintain = now + MaintainSeconds;
            Maintain(now);
        }

        if (Flocks.Count == 0) return;

        float visibleDistance = TdrConfig.BirdsVisibleDistance.Value;

        // Walk it backwards so a flock removed early cannot shift the one before it out of turn.
        for (int i = Flocks.Count - 1; i >= 0; i--)
        {
            // Skips an index past the end if the list shrank during this walk.
            if (i >= Flocks.Count) continue;

            var flock = Flocks[i];

            // A leaving flock stays shown while any of its birds is still near enough; a shown flock
            // keeps the hide margin before it is hidden.
            bool visible;
            if (!haveCamera)
            {
                visible = false;
            }
            else
            {
                visible = flock.Leaving && flock.Visible
                    ? flock.AnyBirdWithin(cameraPos, visibleDistance + Flock.VanishMargin)
                    : flock.WithinView(cameraPos, visibleDistance + (flock.Visible ? HideMargin : 0f));
            }

            if (visible != flock.Visible) flock.SetVisible(visible);

            if (!visible)
            {
                // A hidden flock that is leaving is dropped at once instead of flying off unseen.
                if (flock.Leaving) RemoveAt(i);
                continue;
            }

            try
            {
                flock.Update(dt, cameraPos, visibleDistance);
            }
            catch (System.Exception e)
            {
                Plugin.LogOnce("bird-flock", "The Dead Remain: a bird flock threw ("
                    + e.GetType().Name + ": " + e.Message + "); that flock is removed.\n" + e.StackTrace);
                // Only the throwing flock goes; the rest keep updating.
                RemoveAt(i);
                continue;
            }

            // A leaving flock stays until it reports finished.
            if (flock.Finished && flock.Leaving) RemoveAt(i);
        }
    }

    // Drop every flock and the recorded settling of every carcass: a new world, or birds switched off.
    internal static void ClearAll()
    {
        for (int i = 0; i < Flocks.Count; i++) Flocks[i].ReleaseAll();
        Flocks.Clear();
        ById.Clear();
        WetUntil.Clear();
        Flock.ClearSneakers();
        BirdKinds.ClearAll();

        // The next world's first state counts as found, not arrived. hooked stays set, so the
        // carcass events stay subscribed.
        allowedKnown = false;
        allowed = false;
        allowedSince = -1000f;
        darkFor = 0f;
        envSeen = -1f;
        nextMaintain = 0f;
        haveCamera = false;
    }

    // The birds sitting on a carcass right now, for the inspect message: birds arrive and leave over
    // seconds, so this reads live rather than being remembered on the carcass.
    internal static int LandedBirdCount(Carcass carcass)
    {
        if (carcass == null) return 0;

        // Hidden or leaving flocks report no birds, so the count matches what is on screen.
        if (!ById.TryGetValue(carcass.Id, out var flock) || !flock.Visible || flock.Leaving) return 0;

        return flock.LandedCount;
    }

    // One line for the debug probe: flocks alive and shown right now, how many birds are in them, and
    // the birds killed here and by other players.
    internal static string StatusLine()
    {
        int visible = 0;
        int feeding = 0;
        for (int i = 0; i < Flocks.Count; i++)
            if (Flocks[i].Visible) { visible++; feeding += Flocks[i].LandedCount; }

        var text = new StringBuilder();
        text.Append("flocks ").Append(Flocks.Count)
            .Append(" (").Append(visible).Append(" shown), birds ").Append(BirdKinds.LiveCount)
            .Append(", feeding ").Append(feeding)
            .Append(allowed ? "" : ", birds away (night or off)")
            .Append("; killed here ").Append(BirdKills.KilledHere)
            .Append(", by other players ").Append(BirdKills.KilledElsewhere)
            .Append(TdrConfig.BirdsKillable.Value ? "" : " (BirdsKillable off)");
        return text.ToString();
    }

    private static void Maintain(float now)
    {
        // Flocks whose carcass is gone, or that should not have one.
        for (int i = 0; i < Flocks.Count; i++)
        {
            var flock = Flocks[i];
            if (flock.Leaving) continue;
            // With birds not allowed every standing flock leaves, logged as night even when birds
            // were switched off.
            if (!allowed || !StillWanted(flock.Carcass, existing: true))
                LeaveFlock(flock, allowed ? "carcass" : "night");
        }

        // Kills are applied after leaving flocks are marked, so a carcass whose own flock just
        // left is credited to none.
        ApplyKills(now);

        if (!allowed) return;

        // A carcass that already has a flock keeps it: a leaving flock rejoins it.
        var carcasses = CarcassRegistry.Loaded;
        // Runs before creation so a rejoined flock already covers its neighbours in CoveredByFlock
        // below.
        for (int i = 0; i < carcasses.Count; i++)
        {
            var carcass = carcasses[i];
            if (carcass == null) continue;
            if (!ById.TryGetValue(carcass.Id, out var flock)) continue;
            if (!StillWanted(carcass, existing: true)) continue;

            if (flock.Leaving) flock.Rejoin(carcass);
            else flock.Carcass = carcass;
        }

        for (int i = 0; i < carcasses.Count; i++)
        {
            var carcass = carcasses[i];
            if (carcass == null) continue;
            if (ById.ContainsKey(carcass.Id)) continue;
            if (!StillWanted(carcass, existing: false)) continue;

            if (IsWet(carcass, now)) continue;

            // A carcass next to a flock already there is covered by that one.
            if (CoveredByFlock(carcass.Center)) continue;

            // At the cap a carcass gets a flock only if a further hidden one can be cut; otherwise
            // it is tried again next pass.
            if (Flocks.Count >= MaxFlocks && !MakeRoom(carcass.Center)) continue;

            Create(carcass, now);
        }

        // Expired wet entries are swept only once there are more than 64.
        if (WetUntil.Count > 64) PruneWet(now);
    }

    // Two carcasses whose flocks stand within a bird's notice of each other are birds over one thing.
    private static bool CoveredByFlock(Vector3 center)
    {
        // The same 15 m as the cluster radius; leaving flocks cover nothing.
        const float farSq = ClusterRadius * ClusterRadius;
        for (int i = 0; i < Flocks.Count; i++)
        {
            var flock = Flocks[i];
            if (flock.Leaving) continue;
            if ((flock.Center - center).sqrMagnitude < farSq) return true;
        }
        return false;
    }

    private static bool StillWanted(Carcass carcass, bool existing)
    {
        if (carcass == null || !carcass.IsValid || carcass.Removing) return false;

        // A carcass that is still moving keeps a flock it already has, but gets no new one.
        if (!carcass.Settled && !(existing && carcass.Moving)) return false;

        // Bones and later get no birds.
        return carcass.Stage < Stages.Bones;
    }

    private static void Create(Carcass carcass, float now)
    {
        var kind = BirdKinds.For(carcass);
        if (kind == null) return;

        uint seed = Hash(carcass.Id);
        // The configured size shifted by -1, 0 or +1 from the seed and kept within 1 to 13. With 5
        // configured, flocks have 4, 5 or 6 birds.
        int startCount = Mathf.Clamp(TdrConfig.BirdsPerFlock.Value + (int)(seed % 3u) - 1, 1, 13);

        // Birds already shot over the carcasses nearby come off this flock; if they cover it whole,
        // no flock is made.
        int largest;
        int shotsBefore = ClusterKills(carcass.Center, out largest);
        // No flock when the earlier shots reach this flock's size or the largest size recorded
        // among those carcasses. 3 shots over a carcass recorded at size 3 leave nothing; 2 shots
        // against a start of 5 give 3 birds.
        if (shotsBefore > 0 && (shotsBefore >= startCount || largest > 0 && shotsBefore >= largest))
        {
            // Counted was filled by ClusterKills and must be emptied on every way out of Create.
            Counted.Clear();
            return;
        }

        int count = startCount - shotsBefore;

        // A carcass that died just now gets birds arriving over it; an older one has them there already.
        bool arriving = Arrives(carcass, now);

        var flock = new Flock(carcass, kind, seed >> 2, count, arriving)
        {
            StartCount = startCount,
            CreatedAt = now,
        };

        // The shots already on the carcasses counted above start as seen.
        for (int i = 0; i < Counted.Count; i++)
            flock.SeenKills[Counted[i].Id] = Counted[i].NView.GetZDO().GetInt(ZdoKeys.BirdKills, 0);
        // Taking the current tallies as the baseline keeps ApplyKills from taking these shots off
        // the flock a second time.
        flock.SeenKills[carcass.Id] = carcass.NView.GetZDO().GetInt(ZdoKeys.BirdKills, 0);
        Counted.Clear();

        Flocks.Add(flock);
        ById[carcass.Id] = flock;

        if (Plugin.LogEvents)
            Plugin.Event("flock " + kind.Name + " x" + count + " over " + carcass.Species
                + " " + carcass.Id + (arriving ? " (arriving)" : " (already there)")
                + (shotsBefore > 0 ? ", " + shotsBefore + " shot before" : ""));
    }

    // The flock a carcass is credited to: its own if it has one, otherwise the nearest one within
    // the cluster radius.
    private static Flock CreditedFlock(Carcass carcass)
    {
        // A carcass whose own flock is leaving is credited to none, not to a neighbour.
        if (ById.TryGetValue(carcass.Id, out var own)) return own.Leaving ? null : own;

        Flock best = null;
        // Starting at the radius squared admits only flocks closer than 15 m.
        float bestSq = ClusterRadius * ClusterRadius;
        for (int i = 0; i < Flocks.Count; i++)
        {
            var flock = Flocks[i];
            if (flock.Leaving) continue;
            float sq = (flock.Center - carcass.Center).sqrMagnitude;
            if (sq >= bestSq) continue;
            bestSq = sq;
            best = flock;
        }
        return best;
    }

    private static bool CountsKills(Carcass carcass)
    {
        return carcass != null && carcass.IsValid && !carcass.Removing && carcass.Stage < Stages.Bones;
    }

    // The birds already shot over the carcasses near this spot that no closer flock is credited with.
    private static int ClusterKills(Vector3 center, out int largest)
    {
        int shots = 0;
        largest = 0;
        Counted.Clear();

        float farSq = ClusterRadius * ClusterRadius;
        var loaded = CarcassRegistry.Loaded;

        for (int i = 0; i < loaded.Count; i++)
        {
            var carcass = loaded[i];
            if (!CountsKills(carcass)) continue;

            float sq = (carcass.Center - center).sqrMagnitude;
            if (sq >= farSq) continue;
            // A carcass with its own flock keeps its kills there.
            if (ById.ContainsKey(carcass.Id)) continue;

            var own = CreditedFlock(carcass);
            // Left to the flock credited with it when that flock is at least as close to it as
            // this spot is.
            if (own != null && (own.Center - carcass.Center).sqrMagnitude <= sq) continue;

            // Added even with no kills, so Create records its tally of zero as seen.
            Counted.Add(carcass);
            var zdo = carcass.NView.GetZDO();
            int killed = zdo.GetInt(ZdoKeys.BirdKills, 0);
            if (killed <= 0) continue;

            shots += killed;
            largest = Mathf.Max(largest, zdo.GetInt(ZdoKeys.BirdFlockSize, 0));
        }

        return shots;
    }

    // Kills recorded on a carcass that this flock has not seen yet, by this client or by another:
    // taken off the flock here.
    private static void ApplyKills(float now)
    {
        var carcasses = CarcassRegistry.Loaded;
        for (int i = 0; i < carcasses.Count; i++)
        {
            var carcass = carcasses[i];
            if (!CountsKills(carcass)) continue;

            var flock = CreditedFlock(carcass);
            if (flock == null) continue;

            var zdo = carcass.NView.GetZDO();
            int killed = zdo.GetInt(ZdoKeys.BirdKills, 0);

            // The first sight of a carcass records its tally as this flock's baseline; later rises
            // above it are what come off the flock.
            if (!flock.SeenKills.TryGetValue(carcass.Id, out int seen))
            {
                flock.SeenKills[carcass.Id] = killed;

                // A carcass first seen with kills already on it takes them off the flock quietly.
                float loadedAt = now - carcass.SecondsLoaded;
                if (killed > 0 && loadedAt >= flock.CreatedAt && carcass.SecondsLoaded <= LateMemberSeconds)
                {
                    int applied = flock.ApplyRemoteKills(killed, flock.Center, loud: false);
                    if (applied > 0 && Plugin.LogEvents)
                        Plugin.Event("bird(s) shot before: " + applied + " off " + flock.Kind.Name
                            + " flock over " + flock.SpeciesName + " " + flock.Id
                            + " (" + carcass.Species + " " + carcass.Id + " loaded after it), "
                            + flock.AliveCount + " left here");
                }
                continue;
            }

            if (killed <= seen) continue;
            flock.SeenKills[carcass.Id] = killed;

            // Only the rise since the last look is applied, placed at the recorded kill spot, or
            // at the flock's centre when none is stored.
            int lost = flock.ApplyRemoteKills(killed - seen,
                zdo.GetVec3(ZdoKeys.BirdKillAt, flock.Center), loud: true);
            if (lost <= 0) continue;

            // Counts only the birds the flock actually lost, which can be fewer than the rise.
            BirdKills.KilledElsewhere += lost;

            if (Plugin.LogEvents)
                Plugin.Event("bird(s) killed elsewhere: " + lost + " off " + flock.Kind.Name
                    + " flock over " + flock.SpeciesName + " " + flock.Id
                    + ", " + flock.AliveCount + " left here");
        }
    }

    private static bool Arrives(Carcass carcass, float now)
    {
        // Birds were allowed again only a short while ago: every flock arrives.
        if (now - allowedSince < ArrivalWindowSeconds) return true;

        // Game days since death in real seconds; under 180 counts as fresh.
        return GameTime.DaysToRealSeconds(GameTime.NowDay - carcass.DeathDay) < FreshArrivalSeconds;
    }

    // Making room for a fresh arrival by cutting a hidden flock further from the camera than it.
    private static bool MakeRoom(Vector3 candidate)
    {
        // Without a camera there are no distances to compare, so nothing is cut.
        if (!haveCamera) return false;

        int worst = -1;
        // Starts at the new carcass's own distance, so only a hidden flock further out than it can
        // be cut.
        float worstSq = (candidate - cameraPos).sqrMagnitude;
        for (int i = 0; i < Flocks.Count; i++)
        {
            var flock = Flocks[i];
            if (flock.Visible) continue;

            float sq = (flock.Center - cameraPos).sqrMagnitude;
            if (sq <= worstSq) continue;

            worstSq = sq;
            worst = i;
        }

        if (worst < 0) return false;

        RemoveAt(worst);
        return true;
    }

    private static void LeaveFlock(Flock flock, string reason)
    {
        if (flock.Leaving) return;

        flock.Leave();

        if (Plugin.LogEvents)
            Plugin.Event("flock leaves " + flock.SpeciesName + " " + flock.Id + " (" + reason + ")");
    }

    private static void RemoveAt(int index)
    {
        var flock = Flocks[index];
        flock.ReleaseAll();
        // A re-covered carcass can have a newer flock, so only forget the mapping that is this one's.
        if (ById.TryGetValue(flock.Id, out var mapped) && ReferenceEquals(mapped, flock))
            ById.Remove(flock.Id);
        Flocks.RemoveAt(index);
    }

    // A carcass lying in liquid gets no flock; a positive finding is cached for a while.
    private static bool IsWet(Carcass carcass, float now)
    {
        if (WetUntil.TryGetValue(carcass.Id, out float cached) && now < cached) return true;

        var center = carcass.Center;
        const float minDepth = 0.25f;
        float liquid = Floating.GetLiquidLevel(center, 1f, LiquidType.All);
        // Wet means liquid more than 0.25 m above the carcass centre.
        if (liquid <= center.y + minDepth)
        {
            // A dry finding is not cached: the carcass is looked at again each pass.
            WetUntil.Remove(carcass.Id);
            return false;
        }

        WetUntil[carcass.Id] = now + WaterRecheckSeconds;
        return true;
    }

    private static void PruneWet(float now)
    {
        Stale.Clear();
        foreach (var entry in WetUntil)
            if (now >= entry.Value) Stale.Add(entry.Key);
        for (int i = 0; i < Stale.Count; i++) WetUntil.Remove(Stale[i]);
        Stale.Clear();
    }

    private static void UpdateAllowed(float now, float dt)
    {
        if (EnvMan.instance == null)
        {
            envSeen = -1f;
            return;
        }

        // The first second after the environment appears is waited out before anything is decided.
        if (envSeen < 0f) envSeen = now;
        if (now - envSeen < 1f) return;

        bool enabled = TdrConfig.EnableBirds.Value
                       && (TdrConfig.BirdsAtNight.Value || EnvMan.IsDaylight());

        if (!allowedKnown)
        {
            // The state found at the start was not waited through, so it is not "arriving".
            allowedKnown = true;
            allowed = enabled;
            // -1000 keeps the arrival window shut, since Time.time starts near zero.
            allowedSince = -1000f;
            darkFor = 0f;
            return;
        }

        if (enabled)
        {
            // Any enabled moment restarts the grace.
            darkFor = 0f;
            if (!allowed)
            {
                allowed = true;
                allowedSince = now;
                // Forces a maintenance pass next frame so flocks form without waiting.
                nextMaintain = 0f;
            }
        }
        else
        {
            darkFor += dt;
            // Birds switched off in config leave at once; nightfall waits out the 5 s grace.
            if (allowed && (!TdrConfig.EnableBirds.Value || darkFor >= NightGraceSeconds))
            {
                allowed = false;
                nextMaintain = 0f;
            }
        }
    }

    private static void Hook()
    {
        // Subscribed once; ClearAll leaves the handlers in place.
        if (hooked) return;
        hooked = true;

        CarcassEvents.Loaded += OnLoaded;
        CarcassEvents.Unloaded += OnUnloaded;
        CarcassEvents.StageChanged += OnStageChanged;
    }

    private static void OnLoaded(Carcass carcass)
    {
        // Looked for on the next maintenance pass instead of immediately.
        nextMaintain = 0f;
    }

    // The flock over a carcass that unloads leaves with it.
    private static void OnUnloaded(Carcass carcass)
    {
        if (carcass == null || !ById.TryGetValue(carcass.Id, out var flock)) return;
        // Only when the unloading object is the one this flock holds; a flock already moved to
        // another object for the id stays.
        if (!ReferenceEquals(flock.Carcass, carcass)) return;

        // Cleared first so the leaving flock holds no unloaded carcass.
        flock.Carcass = null;
        LeaveFlock(flock, "unloaded");
    }

    // A carcass gone to bones sends its flock away.
    private static void OnStageChanged(Carcass carcass)
    {
        if (carcass == null || carcass.Stage < Stages.Bones) return;
        if (!ById.TryGetValue(carcass.Id, out var flock)) return;

        LeaveFlock(flock, Stages.Name(carcass.Stage));
    }

    /// <summary>
    /// Mixes the id's hash so the low bits vary from id to id: Create takes seed % 3 for the size
    /// offset and hands the rest, seed &gt;&gt; 2, to the flock.
    /// </summary>
    private static uint Hash(ZDOID id)
    {
        unchecked
        {
            int x = id.GetHashCode();
            x = (x ^ (int)((uint)x >> 16)) * 0x7feb352d;
            x = (x ^ (int)((uint)x >> 15)) * -2073254261;
            return (uint)(x ^ (int)((uint)x >> 16));
        }
    }
}
