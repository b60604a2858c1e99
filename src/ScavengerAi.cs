/*
 * Runs the scavenging behaviour of one creature per call. It searches for a carcass, walks to a
 * bite spot on it, feeds, waits its turn or fights for a place. Each call returns a Verdict saying
 * whether vanilla AI may act. Per-creature progress lives in ScavengerState, and the owning
 * machine mirrors it into the creature's ZDO (Feed, FeedState, FightOpponent, FightEnd). That
 * mirror is what GatherFeeders and Reconcile read, so creatures simulated on other machines take
 * part. A fight runs StartContest, then Answer on the opponent's owner, then KeepFighting and
 * FightTick each tick, and ends in EndFight or End. The static lists and dictionaries are shared
 * scratch space and caches for every creature; Prune trims them and Clear resets them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TheDeadRemain
{
    internal static class ScavengerAi
    {
        /// <summary>
        /// Seconds a carcass is skipped by FindCarcass after an End with ignore set, or after a
        /// lost fight.
        /// </summary>
        private const float IgnoreSeconds = 300f;
        /// <summary>
        /// Shorter skip applied by FindCarcass to a carcass that HavePath says cannot be walked to.
        /// </summary>
        private const float UnreachableIgnoreSeconds = 60f;
        private const float GuardSlack = 4f;
        /// <summary>
        /// Deadline set by StartApproach. Approach only checks it while the creature is still out
        /// of biting reach, so it cannot end a creature already standing at the bite.
        /// </summary>
        private const float ApproachTimeout = 45f;
        /// <summary>
        /// Once a higher-ranked arrival becomes a contender, it waits this long for a feeder to
        /// make room. After that it falls back to waiting.
        /// </summary>
        private const float ContenderTimeout = 30f;
        /// <summary>
        /// Seconds without measurable progress toward the bite before Approach counts the creature
        /// as stuck.
        /// </summary>
        private const float StuckSeconds = 6f;
        /// <summary>
        /// Stuck counts are pre-incremented, so turns 1 to 3 rotate the slot and the fourth ends
        /// the approach. That is four slots tried in all.
        /// </summary>
        private const int MaxSlotTurns = 3;
        /// <summary>
        /// Distance from the stand point within which StepToSpot stops aiming at it and goes for
        /// the bite point.
        /// </summary>
        private const float SpotRadius = 1f;
        /// <summary>
        /// Approach treats the creature as arrived within Reach plus this margin of the bite point.
        /// </summary>
        private const float BiteSlack = 0.1f;
        /// <summary>
        /// Extra margin past Reach: a stuck creature this close counts as arrived, and StepToSpot
        /// heads straight for the bite inside it.
        /// </summary>
        private const float NearEnough = 0.6f;
        /// <summary>
        /// Wider than BiteSlack, so a feeding creature that drifts a little after arriving keeps
        /// eating instead of walking again.
        /// </summary>
        private const float LeashSlack = 0.5f;
        /// <summary>
        /// Base radius for counting approaching creatures as contenders; GatherFeeders adds half
        /// the carcass size.
        /// </summary>
        private const float ContenderRange = 8f;
        private const float FleeHoldSeconds = 10f;
        private const float StandDownGrace = 1.5f;
        private const float CalmSeconds = 2f;
        /// <summary>
        /// Seconds between Arrive and Feed decisions; Wait uses twice this.
        /// </summary>
        private const float DecisionInterval = 0.5f;
        private const float PlayerCheckInterval = 0.2f;
        /// <summary>
        /// Results returned by Reconcile; Search returns Busy for Adopted and Vanilla for External.
        /// </summary>
        private const int ClaimNone = 0;
        private const int ClaimAdopted = 1;
        private const int ClaimExternal = 2;

        /// <summary>
        /// Scratch list for GatherFeeders, cleared before and after each use so no Character
        /// references linger.
        /// </summary>
        private static readonly List<Character> Nearby = new List<Character>();
        /// <summary>
        /// Rank cache keyed by Unity instance id. RankOf clears it when TdrConfig.ListsVersion
        /// changes, and Prune clears it too.
        /// </summary>
        private static readonly Dictionary<int, int> RankByInstance = new Dictionary<int, int>();
        /// <summary>
        /// Carcass id to the Time.time at which this machine started a contest there.
        /// ContestAllowed reads it as a local cooldown, and Prune drops entries older than the
        /// cooldown.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> LocalContests = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Holds keys to remove from LocalContests, since a Dictionary cannot be changed while it
        /// is enumerated.
        /// </summary>
        private static readonly List<ZDOID> StaleContests = new List<ZDOID>();
        /// <summary>
        /// Pair keys whose skipped visit has already been logged, so each pair is logged at most
        /// once until Prune or Clear empties it.
        /// </summary>
        private static readonly HashSet<ulong> SkipLogged = new HashSet<ulong>();
        /// <summary>
        /// Last ListsVersion the rank cache was filled under; Clear resets it to -1.
        /// </summary>
        private static int rankVersion = -1;
        /// <summary>
        /// Scratch list for EnsureSpot's collider lookups, reused to avoid allocating per body.
        /// </summary>
        private static readonly List<Collider> SpotColliders = new List<Collider>();

        /// <summary>
        /// One feeder found by GatherFeeders. The default value, with a null Character and rank 0,
        /// is what callers get when no feeder is counted.
        /// </summary>
        private struct Feeder
        {
            internal Character Character;
            internal int Rank;
            internal ZDOID Id;
        }

        /// <summary>
        /// Entry point for each tick. A dead or missing creature goes to vanilla untouched. Losing
        /// eligibility ends any meal without ignoring the carcass. Idle creatures search. Fighting
        /// creatures go straight to KeepFighting, skipping the interruption and carcass checks
        /// below. The other phases are first checked for interruption, a vanished or spent carcass,
        /// and food on the ground, then dispatched.
        /// </summary>
        internal static Verdict Update(ScavengerState state, Humanoid humanoid, float dt)
        {
            float now = Time.time;
            // Stamped before any early return, so every call counts as driven, even one that hands
            // the creature to vanilla.
            state.LastDriven = now;

            Character self = state.Character;
            if (self == null || self.IsDead())
            {
                return Verdict.Vanilla;
            }

            if (!Eligible(state))
            {
                if (state.Phase != Scavenging.Idle)
                {
                    End(state, now, false, "not eligible");
                }
                return Verdict.Vanilla;
            }

            if (state.Phase == Scavenging.Idle)
            {
                return Search(state, dt, now);
            }

            if (state.Phase == Scavenging.Fighting)
            {
                return KeepFighting(state, now);
            }

            Character hostile;
            string why;
            // Interruption is checked before the carcass, so a threat ends the meal even when the
            // carcass is also gone.
            if (Interrupted(state, now, out hostile, out why))
            {
                return Interrupt(state, hostile, why, now);
            }

            Carcass carcass;
            // A carcass missing from the registry or being removed ends the meal without ignoring
            // it, since there is nothing left to ignore.
            if (!CarcassRegistry.TryGet(state.CarcassId, out carcass) || carcass.Removing)
            {
                End(state, now, false, "carcass gone");
                return Verdict.Vanilla;
            }

            if (!carcass.IsFeedable)
            {
                // A carcass that is no longer feedable is ignored for IgnoreSeconds. Stage 2 or
                // above is only logged differently, as "bones".
                End(state, now, true, carcass.Stage >= 2 ? "bones" : "not feedable");
                return Verdict.Vanilla;
            }

            // EatsFood comes first so ConsumeSearchDue, which is given dt, only runs for creatures
            // with consume items. Finding ground food abandons the carcass without ignoring it,
            // and vanilla walks to the food.
            if (EatsFood(state.Ai) && ScavengerAccess.ConsumeSearchDue(state.Ai, dt) && TakeGroundFood(state))
            {
                End(state, now, false, "food on the ground");
                return Verdict.Vanilla;
            }

            switch (state.Phase)
            {
                case Scavenging.Approach:
                    return Approach(state, carcass, dt, now);
                case Scavenging.Feeding:
                    return Feed(state, carcass, humanoid, dt, now);
                case Scavenging.Waiting:
                    return Wait(state, carcass, dt, now);
                default:
                    End(state, now, false, "unknown phase");
                    return Verdict.Vanilla;
            }
        }

        /// <summary>
        /// Rank 0 or below excludes a creature. So do being tamed, sleeping, being an event
        /// creature, or vanilla's hunt-player mode.
        /// </summary>
        internal static bool Eligible(ScavengerState state)
        {
            MonsterAI ai = state.Ai;
            return state.Rank > 0 && !state.Character.IsTamed() && !ai.IsSleeping()
                && !ai.IsEventCreature() && !ai.HuntPlayer();
        }

        // ----- searching -------------------------------------------------------------------------

        private static Verdict Search(ScavengerState state, float dt, float now)
        {
            // Searches run every 3 to 5 seconds. The next time is set before the checks below, so
            // a search that finds nothing also waits the full interval.
            if (now < state.NextSearch)
            {
                return Verdict.Vanilla;
            }
            state.NextSearch = now + UnityEngine.Random.Range(3f, 5f);

            MonsterAI ai = state.Ai;
            // A creature already alerted, targeting something, or heading for food is left to
            // vanilla.
            if (ai.IsAlerted() || ScavengerAccess.TargetCreature(ai) != null || ScavengerAccess.HasConsumeTarget(ai))
            {
                return Verdict.Vanilla;
            }

            // The ZDO may record a meal from before streaming or an ownership change. Adopting it
            // skips the search, and a record held too far away leaves the creature to vanilla.
            int held = Reconcile(state, now);
            if (held == ClaimAdopted)
            {
                return Verdict.Busy;
            }
            if (held == ClaimExternal)
            {
                return Verdict.Vanilla;
            }

            Vector3 center = state.Character.transform.position;
            // No search while a player is within InterruptRange of the creature itself.
            if (NearestPlayer(center, TdrConfig.InterruptRange.Value) != null)
            {
                return Verdict.Vanilla;
            }

            Carcass carcass = FindCarcass(state, now);
            if (carcass == null)
            {
                return Verdict.Vanilla;
            }

            // Food on the ground is taken over the carcass.
            if (TakeGroundFood(state))
            {
                // The carcass is only looked up first so that ground food is preferred when a
                // carcass is also in range. With food taken, the carcass is not approached.
                return Verdict.Vanilla;
            }

            // Keep walking toward it this same frame; the Approach phase takes over next time.
            StartApproach(state, carcass, now);
            return Approach(state, carcass, dt, now);
        }

        /// <summary>
        /// Returns true only after setting vanilla's consume target. The callers then hand the
        /// creature back to vanilla, which walks to the item.
        /// </summary>
        private static bool TakeGroundFood(ScavengerState state)
        {
            MonsterAI ai = state.Ai;
            if (!ScavengerAccess.CanFindFood || !EatsFood(ai))
            {
                return false;
            }
            // A tame creature that is not hungry does not go for food.
            Tameable pet = state.Tameable;
            // Only creatures with a Tameable component are checked for hunger. One without it
            // always goes for food.
            if (pet != null && !pet.IsHungry())
            {
                return false;
            }
            // Uses vanilla's own consume search range, not ScavengeRange.
            ItemDrop drop = ScavengerAccess.FindFood(ai, ai.m_consumeSearchRange);
            if (drop == null)
            {
                return false;
            }
            ScavengerAccess.SetConsumeTarget(ai, drop);
            if (Plugin.LogEvents)
            {
                Plugin.Event("food " + state.Prefab + " " + state.MyId + " goes for " + drop.m_itemData.m_shared.m_name);
            }
            return true;
        }

        private static bool EatsFood(MonsterAI ai)
        {
            // A creature with no consume list, or an empty one, never takes ground food.
            return ai.m_consumeItems != null && ai.m_consumeItems.Count > 0;
        }

        /// <summary>The feedable carcass nearest to a searching creature, or null.</summary>
        private static Carcass FindCarcass(ScavengerState state, float now)
        {
            // Up to two passes over the loaded carcasses. The nearest candidate is tried, and if
            // no path leads to it, it is ignored for UnreachableIgnoreSeconds. IsIgnored then
            // skips it on the second pass. Example: carcasses at 10 m and 15 m, the first
            // unreachable, so the second pass returns the 15 m one. If the second pick is also
            // unreachable, it is ignored too and null is returned.
            Vector3 at = state.Character.transform.position;
            float range = TdrConfig.ScavengeRange.Value;
            bool anyKind = TdrConfig.ScavengersEatOwnKind.Value;
            // The carcass must be clear of players by 4 m more than the creature-side check.
            // Example: InterruptRange 20 means no player within 24 m of the carcass.
            float clearOfPlayers = TdrConfig.InterruptRange.Value + 4f;

            // A carcass without a path to it is ignored for a while, and the next nearest is tried.
            IReadOnlyList<Carcass> loaded = CarcassRegistry.Loaded;
            // Distances are compared squared. bestDistance starts at range squared, so only
            // carcasses within range qualify, and it shrinks as nearer ones are found.
            for (int pass = 0; pass < 2; pass++)
            {
                Carcass best = null;
                float bestDistance = range * range;
                for (int i = 0; i < loaded.Count; i++)
                {
                    Carcass carcass = loaded[i];
                    if (carcass == null || !carcass.IsFeedable)
                    {
                        continue;
                    }
                    float distance = (carcass.Center - at).sqrMagnitude;
                    // The cheap distance test runs before the species, ignore, visit-roll and
                    // player checks.
                    if (distance > bestDistance)
                    {
                        continue;
                    }
                    // With ScavengersEatOwnKind off, a carcass whose species matches this
                    // creature's prefab name, ignoring case, is skipped.
                    if (!anyKind && string.Equals(carcass.Species, state.Prefab, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // WillVisit is only reached for carcasses nearer than the best so far and not
                    // ignored, so skip logging happens for those alone.
                    if (state.IsIgnored(carcass.Id, now) || !WillVisit(state, carcass))
                    {
                        continue;
                    }
                    if (NearestPlayer(carcass.Center, clearOfPlayers) != null)
                    {
                        continue;
                    }
                    best = carcass;
                    bestDistance = distance;
                }

                if (best == null)
                {
                    return null;
                }
                if (ScavengerAccess.HavePath(state.Ai, best.Center))
                {
                    return best;
                }
                state.Ignore(best.Id, now + UnreachableIgnoreSeconds);
            }
            return null;
        }

        /// <summary>
        /// Whether a searching creature goes for a carcass. The chance belongs to the carcass's biome,
        /// and the roll is fixed per pair of creature and carcass. A miss is logged once per pair.
        /// </summary>
        private static bool WillVisit(ScavengerState state, Carcass carcass)
        {
            // Chance is in percent: 100 or more always visits, 0 or less never does. In between,
            // the fixed pair roll decides. Example: 40% with a roll of 0.3 gives 30 < 40, a visit.
            // A roll of 0.5 skips that carcass on every search, not just this one.
            float percent = TdrConfig.VisitChanceFor(carcass.Biome);
            if (percent >= 100f)
            {
                return true;
            }
            bool visit = percent > 0f && PairRoll(state.MyId, carcass.Id) * 100f < percent;
            // LogEvents is tested before Add, so no keys are stored while logging is off. Add
            // returns false for a pair already logged, so it is logged once.
            if (!visit && Plugin.LogEvents && SkipLogged.Add(PairKey(state.MyId, carcass.Id)))
            {
                Plugin.Event("skip " + state.Prefab + " " + state.MyId + " -> " + carcass.Species + " "
                    + carcass.Id + " (" + carcass.Biome + " "
                    + percent.ToString("0", CultureInfo.InvariantCulture) + "%)");
            }
            return visit;
        }

        /// <summary>
        /// The pair's roll, a number in [0, 1) derived from the two ids: the same on every instance
        /// and every search. A MurmurHash3 finaliser over the pair key scatters neighbouring pairs.
        /// </summary>
        private static float PairRoll(ZDOID scavenger, ZDOID carcass)
        {
            // The final step keeps the top 24 bits of the 64-bit mix and divides by 2^24. Example:
            // a top value of 2^23 gives 0.5, and the largest, 2^24 − 1, stays below 1.
            ulong x = PairKey(scavenger, carcass);
            x = (x ^ (x >> 33)) * 0xff51afd7ed558ccdUL;
            x = (x ^ (x >> 33)) * 0xc4ceb9fe1a85ec53UL;
            x = x ^ (x >> 33);
            return (x >> 40) / (float)(1 << 24);
        }

        /// <summary>
        /// The two ids folded together: the user ids each multiplied by their own odd constant,
        /// the instance ids packed side by side.
        /// </summary>
        private static ulong PairKey(ZDOID scavenger, ZDOID carcass)
        {
            // Roles are not symmetric: the scavenger's instance id goes in the high 32 bits and
            // the carcass's in the low 32. Swapping the two ids gives a different key and a
            // different roll. Example: scavenger ID 5 and carcass ID 7 pack to 0x0000000500000007
            // before the user-id products are XORed in.
            ulong a = (ulong)scavenger.UserID * 0x9e3779b97f4a7c15UL;
            ulong b = (ulong)carcass.UserID * 0xc2b2ae3d27d4eb4fUL;
            return (a ^ b) ^ ((ulong)scavenger.ID << 32 | carcass.ID);
        }

        // ----- reconciliation --------------------------------------------------------------------

        /// <summary>
        /// Rebuilds a creature's state from its ZDO after streaming, death, or a local search.
        /// Returns 0 for "nothing recorded", 1 for "resumed", 2 for "feeding recorded but too far to resume".
        /// </summary>
        internal static int Reconcile(ScavengerState state, float now)
        {
            // Only the owner reads or clears the record; on other machines this always returns
            // ClaimNone.
            ZDO zdo = OwnedZdo(state);
            if (zdo == null)
            {
                return ClaimNone;
            }

            int recorded = zdo.GetInt(ZdoKeys.FeedState, Scavenging.Idle);
            ZDOID carcassId = zdo.GetZDOID(ZdoKeys.Feed);
            // Idle with no carcass and no fight end means nothing to restore. A leftover FightEnd
            // alone is still enough to force the cleanup below.
            if (recorded == Scavenging.Idle && carcassId.IsNone() && zdo.GetLong(ZdoKeys.FightEnd, 0L) == 0L)
            {
                return ClaimNone;
            }

            Carcass carcass;
            // Only a recorded Feeding at a live, feedable carcass is resumed. Approach, Waiting
            // and Fighting records, or a feeding at a carcass no longer usable, fall through and
            // are cleared.
            if (recorded == Scavenging.Feeding && CarcassRegistry.TryGet(carcassId, out carcass)
                && carcass.IsFeedable && !carcass.Removing)
            {
                Vector3 at = state.Character.transform.position;
                // Size + 3 is the same radius GatherFeeders uses to count feeders. Example: size 2
                // and 6 m away gives 6 > 5, so External, and the record is left as it is.
                if (Vector3.Distance(at, carcass.Center) > carcass.Size + 3f)
                {
                    return ClaimExternal;
                }
                state.CarcassId = carcassId;
                // The slot angle is rebuilt from the creature's id, so it matches the one used
                // before the record was written.
                state.SlotAngle = SlotAngle(state.MyId);
                state.WaitDeadline = 0f;
                state.LastDriven = now;
                // A resumed meal gets a fresh random duration and reduced ranges, as a new one
                // does.
                StartFeeding(state, now);
                if (Plugin.LogEvents)
                {
                    Plugin.Event("resume " + state.Prefab + " feeding at " + carcass.Species + " " + carcass.Id);
                }
                return ClaimAdopted;
            }

            // A stale record is wiped completely, including any fight fields, so other machines
            // stop counting this creature.
            zdo.Set(ZdoKeys.Feed, ZDOID.None);
            zdo.Set(ZdoKeys.FeedState, Scavenging.Idle, false);
            zdo.Set(ZdoKeys.FightOpponent, ZDOID.None);
            zdo.Set(ZdoKeys.FightEnd, 0L);
            return ClaimNone;
        }

        // ----- phases ----------------------------------------------------------------------------

        private static void StartApproach(ScavengerState state, Carcass carcass, float now)
        {
            // Compared before CarcassId is overwritten. A return to the same carcass, after
            // waiting or a won fight, keeps its slot and wait deadline.
            bool sameMeal = state.CarcassId == carcass.Id;
            state.Phase = Scavenging.Approach;
            state.CarcassId = carcass.Id;
            state.PhaseUntil = now + ApproachTimeout;
            // NextDecision = now lets Arrive run as soon as the creature first reaches the bite.
            state.NextDecision = now;
            state.Contender = false;
            state.BestDistance = float.MaxValue;
            state.ProgressAt = now;
            state.SlotTurns = 0;

            // Coming back to the same carcass keeps the current slot and wait deadline.
            if (!sameMeal)
            {
                state.SlotAngle = SlotAngle(state.MyId);
                state.WaitDeadline = 0f;
            }
            // Recording Approach lets GatherFeeders on any machine count this creature as a
            // contender.
            WriteFeed(state, carcass.Id, Scavenging.Approach);
            if (Plugin.LogEvents)
            {
                Plugin.Event("approach " + state.Prefab + " -> " + carcass.Species + " " + carcass.Id);
            }
        }

        /// <summary>
        /// While out of reach, it walks and tracks progress against the deadline, rotating its slot
        /// when stuck. Once in reach, or stuck but near enough, it stops, faces the bite, and lets
        /// Arrive decide every DecisionInterval.
        /// </summary>
        private static Verdict Approach(ScavengerState state, Carcass carcass, float dt, float now)
        {
            MonsterAI ai = state.Ai;
            // Recomputed only when the carcass or slot angle changed, so a slot rotation below
            // moves the target on the next call.
            EnsureSpot(state, carcass);

            Vector3 at = state.Character.transform.position;
            float toBite = Utils.DistanceXZ(at, state.BitePoint);
            // Example: Reach 1 counts as arrived within 1.1 m of the bite point.
            if (toBite > state.Reach + BiteSlack)
            {
                if (now > state.PhaseUntil)
                {
                    End(state, now, true, "could not reach it");
                    return Verdict.Vanilla;
                }

                StepToSpot(state, dt, toBite);

                // Close to the bite, smaller steps still count as progress.
                float margin = toBite < state.Reach + 2f ? 0.15f : 0.5f;

                // The margin is 0.15 m within Reach + 2 of the bite and 0.5 m farther out. Example
                // with Reach 1: at 10 m each call must gain half a metre, at 2.5 m only 0.15 m.
                // Any such gain resets the stuck clock.
                if (toBite < state.BestDistance - margin)
                {
                    state.BestDistance = toBite;
                    state.ProgressAt = now;
                    return Verdict.Busy;
                }
                if (now - state.ProgressAt <= StuckSeconds)
                {
                    return Verdict.Busy;
                }
                // A stuck creature within Reach + NearEnough falls through to the arrival path as
                // though it had reached the bite. Example: Reach 1 and 1.4 m away gives 1.4 ≤ 1.6,
                // so it arrives.
                if (toBite > state.Reach + NearEnough)
                {
                    if (++state.SlotTurns > MaxSlotTurns)
                    {
                        End(state, now, true, "stuck");
                        return Verdict.Vanilla;
                    }

                    // It cannot get where it aimed from here; try another place around the carcass.
                    state.SlotAngle += Mathf.PI * 2f / 5f;
                    // The rotation is 2π/5, or 72°. Progress tracking restarts toward the new
                    // spot.
                    state.BestDistance = float.MaxValue;
                    state.ProgressAt = now;
                    return Verdict.Busy;
                }
            }

            ai.StopMoving();
            ScavengerAccess.LookAt(ai, state.BitePoint);

            // Decisions are throttled to DecisionInterval. The creature still holds still and
            // faces the bite between them.
            if (now < state.NextDecision)
            {
                return Verdict.Busy;
            }
            state.NextDecision = now + DecisionInterval;

            return Arrive(state, carcass, now);
        }

        private static Verdict Arrive(ScavengerState state, Carcass carcass, float now)
        {
            // IsSlotFree is checked first, yet Claim may still refuse. Falling through then treats
            // the carcass as occupied.
            if (FeedingSlots.IsSlotFree(carcass) && FeedingSlots.Claim(carcass, state.Character))
            {
                StartFeeding(state, now);
                return Verdict.Busy;
            }

            Feeder occupant;
            int topContender;
            // Occupancy comes from the feeders' ZDO records, and occupant is the lowest-ranked of
            // them. With no recorded feeder but no free slot either, it keeps waiting in place for
            // the next decision.
            int occupants = GatherFeeders(carcass, out occupant, out topContender);
            if (occupants == 0)
            {
                return Verdict.Busy;
            }

            // Outranking the lowest feeder does not evict it. The contender flag shows up as
            // topContender in that feeder's ShouldMakeRoom. The deadline is set only on becoming a
            // contender, so repeated decisions do not extend it.
            if (state.Rank > occupant.Rank)
            {
                if (!state.Contender)
                {
                    state.Contender = true;
                    state.PhaseUntil = now + ContenderTimeout;
                    if (Plugin.LogEvents)
                    {
                        Plugin.Event("contend " + state.Prefab + " (rank " + state.Rank + ") at "
                            + carcass.Species + " " + carcass.Id);
                    }
                }
                return now > state.PhaseUntil ? StartWaiting(state, carcass, now, "no room made") : Verdict.Busy;
            }

            // An equal rank may fight for the place if ContestAllowed permits; otherwise it waits.
            if (state.Rank == occupant.Rank && ContestAllowed(state, carcass, occupant.Character, now))
            {
                return StartContest(state, carcass, occupant, now);
            }

            return StartWaiting(state, carcass, now,
                state.Rank < occupant.Rank ? "outranked" : "waits its turn");
        }

        // ----- feeding ---------------------------------------------------------------------------

        private static void StartFeeding(ScavengerState state, float now)
        {
            // The contender flag is dropped, so this creature no longer pushes feeders aside once
            // it has a place.
            state.Phase = Scavenging.Feeding;
            state.Contender = false;
            // The feeding time is random, between 60 and 120 seconds.
            state.PhaseUntil = now + UnityEngine.Random.Range(60f, 120f);
            // First bite comes 0.5 to 2 seconds in.
            state.NextConsume = now + UnityEngine.Random.Range(0.5f, 2f);
            state.NextDecision = now + DecisionInterval;
            state.SpotLogged = false;
            // Ranges are restored through RestoreRanges when the creature waits, fights or ends.
            ReduceRanges(state);
        }

        private static Verdict Feed(ScavengerState state, Carcass carcass, Humanoid humanoid, float dt, float now)
        {
            // A finished meal ignores the carcass for IgnoreSeconds, so the creature does not come
            // straight back.
            if (now >= state.PhaseUntil)
            {
                End(state, now, true, "had its fill");
                return Verdict.Vanilla;
            }

            MonsterAI ai = state.Ai;
            EnsureSpot(state, carcass);

            float toBite = Utils.DistanceXZ(state.Character.transform.position, state.BitePoint);
            // Example with Reach 1: it arrives within 1.1 m and keeps eating until it drifts past
            // 1.5 m, when it walks back.
            bool atBite = toBite <= state.Reach + LeashSlack;
            if (!atBite)
            {
                StepToSpot(state, dt, toBite);
            }
            else
            {
                ai.StopMoving();
                ScavengerAccess.LookAt(ai, state.BitePoint);
            }

            // Bites happen every 3 to 6 seconds, and only while at the bite point.
            if (atBite && now >= state.NextConsume)
            {
                state.NextConsume = now + UnityEngine.Random.Range(3f, 6f);
                PlayConsume(state, humanoid);

                // Logs where the bite lands once per feeding.
                if (!state.SpotLogged && Plugin.LogEvents)
                {
                    state.SpotLogged = true;
                    Transform t = state.Character.transform;
                    // The muzzle is taken as one reach ahead along the creature's facing, only for
                    // the log line.
                    Vector3 muzzle = t.position + t.forward * state.Reach;
                    Plugin.Event("bite " + state.Prefab + " at " + carcass.Species
                        + " reach=" + state.Reach.ToString("0.00", CultureInfo.InvariantCulture)
                        + " muzzle-to-body=" + Utils.DistanceXZ(muzzle, state.BitePoint)
                            .ToString("0.00", CultureInfo.InvariantCulture)
                        + " m, off its spot " + Utils.DistanceXZ(t.position, state.StandPoint)
                            .ToString("0.00", CultureInfo.InvariantCulture) + " m");
                }
            }

            if (now >= state.NextDecision)
            {
                state.NextDecision = now + DecisionInterval;

                // Someone else may have taken its place.
                if (!FeedingSlots.IsFeedingAt(state.Character, carcass.Id)
                    && !FeedingSlots.Claim(carcass, state.Character))
                {
                    return StartWaiting(state, carcass, now, "lost its place");
                }

                if (ShouldMakeRoom(state, carcass))
                {
                    return StartWaiting(state, carcass, now, "made room");
                }
            }

            return Verdict.Busy;
        }

        /// <summary>Whether this creature, as the lowest-ranked feeder, stands aside for another.</summary>
        private static bool ShouldMakeRoom(ScavengerState state, Carcass carcass)
        {
            Feeder lowest;
            int topContender;
            int occupants = GatherFeeders(carcass, out lowest, out topContender);
            // Only the lowest feeder yields; GatherFeeders breaks rank ties by ZDOID. Example with
            // MaxFeeders 2: two feeders and a contender of rank 3 against own rank 1 yields, and
            // three feeders yield whatever the contenders.
            if (occupants == 0 || lowest.Id != state.MyId)
            {
                return false;
            }

            int max = TdrConfig.MaxFeeders.Value;
            return occupants > max || (occupants >= max && topContender > state.Rank);
        }

        /// <summary>Plays vanilla's eating effect; <c>humanoid</c> is null for a creature without one.</summary>
        private static void PlayConsume(ScavengerState state, Humanoid humanoid)
        {
            // The effect appears at the bite point, not at the creature.
            if (humanoid != null && humanoid.m_consumeItemEffects != null)
            {
                humanoid.m_consumeItemEffects.Create(state.BitePoint, Quaternion.identity);
            }

            // The animation trigger is only sent when the state records a "consume" trigger for
            // this creature.
            if (!state.HasConsumeTrigger)
            {
                return;
            }
            ZSyncAnimation animator = ScavengerAccess.Animator(state.Ai);
            if (animator != null)
            {
                animator.SetTrigger("consume");
            }
        }

        // ----- ranges ----------------------------------------------------------------------------

        /// <summary>Scales down a feeding creature's sight and hearing.</summary>
        private static void ReduceRanges(ScavengerState state)
        {
            // The guard keeps a second call from saving the already reduced values as originals.
            // Example: view 30 with factor 0.5 becomes 15; without the guard a second call would
            // store 15 and shrink it to 7.5.
            if (state.RangesReduced)
            {
                return;
            }

            MonsterAI ai = state.Ai;
            float factor = TdrConfig.FeedingAlertMultiplier.Value;
            // Originals are saved before the flag is set and the fields are scaled.
            state.ViewRange = ai.m_viewRange;
            state.HearRange = ai.m_hearRange;
            state.RangesReduced = true;
            ai.m_viewRange = state.ViewRange * factor;
            ai.m_hearRange = state.HearRange * factor;
        }

        internal static void RestoreRanges(ScavengerState state)
        {
            if (!state.RangesReduced)
            {
                return;
            }
            // The flag is cleared even when Ai is gone, so a later call cannot write the saved
            // values onto anything.
            state.RangesReduced = false;
            if (state.Ai == null)
            {
                return;
            }
            state.Ai.m_viewRange = state.ViewRange;
            state.Ai.m_hearRange = state.HearRange;
        }

        // ----- waiting ---------------------------------------------------------------------------

        private static Verdict StartWaiting(ScavengerState state, Carcass carcass, float now, string reason)
        {
            // A slot is only held while feeding; coming from Approach there is none to release.
            if (state.Phase == Scavenging.Feeding)
            {
                FeedingSlots.Release(carcass, state.Character);
            }
            RestoreRanges(state);

            state.Phase = Scavenging.Waiting;
            state.Contender = false;
            // The deadline is kept across repeated waits at the same carcass. StartApproach keeps
            // it for the same meal too, so waiting cycles share one WaitTimeoutSeconds budget.
            if (state.WaitDeadline <= 0f)
            {
                state.WaitDeadline = now + TdrConfig.WaitTimeoutSeconds.Value;
            }
            // The first decision comes after 1 to 2 seconds, random per creature.
            state.NextDecision = now + 1f + UnityEngine.Random.value;
            // Waiting records are skipped by GatherFeeders, so a waiter counts neither as feeder
            // nor as contender.
            WriteFeed(state, carcass.Id, Scavenging.Waiting);

            if (Plugin.LogEvents)
            {
                Plugin.Event("wait " + state.Prefab + " at " + carcass.Species + " " + carcass.Id + " (" + reason + ")");
            }
            return Verdict.Busy;
        }

        private static Verdict Wait(ScavengerState state, Carcass carcass, float dt, float now)
        {
            // Giving up ignores the carcass for IgnoreSeconds.
            if (now > state.WaitDeadline)
            {
                End(state, now, true, "gave up waiting");
                return Verdict.Vanilla;
            }

            MonsterAI ai = state.Ai;
            float radius = TdrConfig.WaitRadius.Value;
            // Where circling is available, the creature circles at WaitRadius. Otherwise it walks
            // to its own slot angle on that ring and faces the carcass once MoveTo returns true.
            if (ScavengerAccess.CanCircle)
            {
                ScavengerAccess.CircleAround(ai, dt, carcass.Center, radius);
            }
            else
            {
                Vector3 slot = RingPoint(carcass, state.SlotAngle, radius);
                if (ScavengerAccess.MoveTo(ai, dt, slot, 1f, false))
                {
                    ScavengerAccess.LookAt(ai, carcass.Center);
                }
            }

            if (now < state.NextDecision)
            {
                return Verdict.Busy;
            }
            // Waiters decide half as often as feeders.
            state.NextDecision = now + DecisionInterval * 2f;

            // A free slot sends it back to Approach, and Arrive decides again on arrival.
            if (FeedingSlots.IsSlotFree(carcass))
            {
                StartApproach(state, carcass, now);
                return Verdict.Busy;
            }

            Feeder occupant;
            int topContender;
            // It also re-approaches when it now outranks the lowest feeder, or matches its rank
            // with a contest allowed. Otherwise it keeps waiting.
            if (GatherFeeders(carcass, out occupant, out topContender) > 0
                && (state.Rank > occupant.Rank
                    || (state.Rank == occupant.Rank && ContestAllowed(state, carcass, occupant.Character, now))))
            {
                StartApproach(state, carcass, now);
            }
            return Verdict.Busy;
        }

        // ----- contests --------------------------------------------------------------------------

        /// <summary>Whether this specific attempt at this carcass is permitted and affordable.</summary>
        private static bool ContestAllowed(ScavengerState state, Carcass carcass, Character opponent, float now)
        {
            // Contests need the config switch and Scavenging.ContestsHooked.
            if (!TdrConfig.EnableContests.Value || !Scavenging.ContestsHooked)
            {
                return false;
            }
            // A tame feeder is never a contested opponent.
            if (opponent == null || opponent.IsDead() || opponent.IsTamed() || state.HasLost(carcass.Id))
            {
                // A creature marked as having lost at this carcass never contests it again while
                // the mark is held.
                return false;
            }

            float cooldown = TdrConfig.ContestCooldown.Value;
            float startedAt;
            // Local cooldown in real seconds since this machine's last contest at the carcass.
            if (LocalContests.TryGetValue(carcass.Id, out startedAt) && now - startedAt < cooldown)
            {
                return false;
            }

            // Shared cooldown kept on the carcass in game days, with the same cooldown converted
            // to days. Both must have passed.
            return GameTime.NowDay - carcass.LastContestDay >= GameTime.RealSecondsToDays(cooldown);
        }

        /// <summary>
        /// Picks a fight and announces it. The opponent takes it up in <see cref="Answer"/>, on the
        /// machine that owns it.
        /// </summary>
        private static Verdict StartContest(ScavengerState state, Carcass carcass, Feeder opponent, float now)
        {
            // Network time in ticks of 100 ns, 10,000,000 per second. Example: FightSeconds 20
            // adds 200,000,000 ticks.
            long endTicks = ZNet.instance.GetTime().Ticks + (long)(TdrConfig.FightSeconds.Value * 1e7);
            // Stamped before the fight starts, so ContestAllowed refuses another contest here
            // until the cooldown passes.
            LocalContests[carcass.Id] = now;
            EnterFight(state, opponent.Character, opponent.Id, endTicks, true, carcass.Id);

            try
            {
                // A failing RPC is logged once under "contest-rpc" and the contest goes on.
                carcass.NView.InvokeRPC("TDR_Contest");
            }
            catch (Exception e)
            {
                Plugin.LogOnce("contest-rpc", "The Dead Remain: telling the carcass about a contest threw (" + e.Message + ").");
            }

            if (Plugin.LogEvents)
            {
                Plugin.Event("fight " + state.Prefab + " " + state.MyId + " challenges " + Species.PrefabName(opponent.Character)
                    + " " + opponent.Id + " at " + carcass.Species + " " + carcass.Id);
            }

            // When this machine owns the opponent, it answers the challenge here directly.
            ZNetView opponentView = Reflect.NView(opponent.Character);
            // The challenger's ZDO is only available on its owner, and Answer reads the fight end
            // from it.
            ZDO challengerZdo = OwnedZdo(state);
            if (opponentView != null && opponentView.IsValid() && opponentView.IsOwner() && challengerZdo != null)
            {
                Answer(opponent.Character, state.Character, challengerZdo, now);
            }
            // Released hands movement and attacks to vanilla, now aimed at the opponent.
            return Verdict.Released;
        }

        /// <summary>
        /// Called when a creature learns it has just been challenged. Only the machine that owns the
        /// challenged creature does anything here.
        /// </summary>
        internal static void Answer(Character defender, Character attacker, ZDO attackerZdo, float now)
        {
            // The challenger's own ZDO supplies the fight end and carcass, so no other data about
            // the fight is needed.
            if (defender == null || attacker == null || attackerZdo == null)
            {
                return;
            }
            MonsterAI ai = defender.GetBaseAI() as MonsterAI;
            if (ai == null)
            {
                return;
            }
            ScavengerState state = Scavenging.StateFor(ai);
            // Only the owner of an eligible, living defender takes part.
            if (state == null || state.Character == null || state.Character.IsDead()
                || !state.IsOwner || !Eligible(state))
            {
                return;
            }
            // A creature already fighting ignores a new challenge.
            if (state.Phase == Scavenging.Fighting)
            {
                return;
            }

            // A missing or already passed end time means the fight is over or never started.
            long end = attackerZdo.GetLong(ZdoKeys.FightEnd, 0L);
            if (end <= ZNet.instance.GetTime().Ticks)
            {
                return;
            }
            // Already declined this same fight.
            if (attackerZdo.m_uid == state.DeclinedFrom && end == state.DeclinedEnd)
            {
                return;
            }

            // Busy with another target.
            Character hostile = ScavengerAccess.TargetCreature(ai);
            if (hostile != null && hostile != attacker)
            {
                return;
            }

            // The defender fights over the carcass recorded in the challenger's Feed key, with
            // initiator false.
            EnterFight(state, attacker, attackerZdo.m_uid, end, false, attackerZdo.GetZDOID(ZdoKeys.Feed));
            // Set after EnterFight, which clears it: as the answering side, FightTick may doubt
            // the opponent right away.
            state.OpponentAnswered = true;
            if (Plugin.LogEvents)
            {
                Plugin.Event("fight " + state.Prefab + " " + state.MyId + " answers " + Species.PrefabName(attacker)
                    + " " + attackerZdo.m_uid);
            }
        }

        private static void EnterFight(ScavengerState state, Character opponent, ZDOID opponentId, long endTicks,
                                       bool initiator, ZDOID carcassId)
        {
            // A creature that answers can be feeding, or fighting someone else entirely. Both have to be let
            // go before the new fight is taken on.
            if (state.Phase == Scavenging.Feeding)
            {
                FeedingSlots.Release(state.CarcassId, state.Character);
            }
            else if (state.Phase == Scavenging.Fighting)
            {
                StopFight(state, false);
            }
            // Ranges are restored so a fighting creature sees and hears at full range.
            RestoreRanges(state);

            state.Phase = Scavenging.Fighting;
            state.CarcassId = carcassId;
            state.Contender = false;
            state.Opponent = opponent;
            state.OpponentId = opponentId;
            state.FightEndTicks = endTicks;
            state.Initiator = initiator;
            state.OpponentAnswered = false;
            // A negative value means the opponent has not been found missing.
            state.OpponentMissingSince = -1f;
            state.ClearGrace();

            // The record lets the opponent's FightTick confirm this creature is still fighting it,
            // and Reconcile see the fight.
            ZDO zdo = OwnedZdo(state);
            if (zdo != null)
            {
                zdo.Set(ZdoKeys.Feed, carcassId);
                zdo.Set(ZdoKeys.FeedState, Scavenging.Fighting, false);
                zdo.Set(ZdoKeys.FightOpponent, opponentId);
                zdo.Set(ZdoKeys.FightEnd, endTicks);
            }
            // The FightPairs entry is what AreFighting checks and what Interrupted uses to exclude
            // the fight opponent.
            FightPairs.Add(state.Character, opponent, endTicks);
            ScavengerAccess.SetAlerted(state.Ai, true);
            ScavengerAccess.ForceTarget(state.Ai, opponent);
        }

        private static Verdict KeepFighting(ScavengerState state, float now)
        {
            Character opponent = state.Opponent;
            // With the opponent gone or dead this returns Vanilla but leaves the phase as it is;
            // ending is left to FightTick.
            if (opponent == null || opponent.IsDead())
            {
                return Verdict.Vanilla;
            }
            // The reason only picks a log text: time if network time has reached the end,
            // otherwise a stand-down. The result is Busy for this tick even when EndFight sends it
            // back to the carcass.
            if (!FightPairs.AreFighting(state.Character, opponent))
            {
                EndFight(state, now, false, ZNet.instance.GetTime().Ticks >= state.FightEndTicks ? "time" : "opponent stood down");
                return Verdict.Busy;
            }

            // Holds the pair; vanilla's movement and attack handle the actual fighting.
            ScavengerAccess.SetAlerted(state.Ai, true);
            if (ScavengerAccess.TargetCreature(state.Ai) == null)
            {
                ScavengerAccess.ForceTarget(state.Ai, opponent);
            }
            return Verdict.Released;
        }

        internal static void FightTick(ScavengerState state, float now)
        {
            Character opponent = state.Opponent;
            // After streaming, the reference may be lost; the opponent is looked up again by its
            // ZDOID.
            if (opponent == null && ZNetScene.instance != null)
            {
                GameObject instance = ZNetScene.instance.FindInstance(state.OpponentId);
                if (instance != null)
                {
                    state.Opponent = opponent = instance.GetComponent<Character>();
                }
            }

            // A vanished or dead opponent ends the fight with opponentGone set, which skips the
            // health comparison and counts as a win.
            if (opponent == null || opponent.IsDead())
            {
                EndFight(state, now, true, opponent == null ? "opponent gone" : "opponent died");
                return;
            }
            if (ZNet.instance.GetTime().Ticks >= state.FightEndTicks)
            {
                EndFight(state, now, false, "time");
                return;
            }

            // A nearby player interrupts the fight, and through End the fight is recorded as
            // declined.
            Player player = NearestPlayer(state.Character.transform.position, TdrConfig.InterruptRange.Value);
            if (player != null)
            {
                Interrupt(state, player, "player", now);
                return;
            }
            if (!FightPairs.AreFighting(state.Character, opponent))
            {
                EndFight(state, now, false, "opponent stood down");
                return;
            }

            ZNetView opponentView = Reflect.NView(opponent);
            // The opponent counts as still fighting only while its ZDO records Fighting with this
            // creature as the opponent.
            if (opponentView != null && opponentView.IsValid())
            {
                ZDO opponentZdo = opponentView.GetZDO();
                bool stillFighting = opponentZdo.GetInt(ZdoKeys.FeedState, Scavenging.Idle) == Scavenging.Fighting
                    && opponentZdo.GetZDOID(ZdoKeys.FightOpponent) == state.MyId;

                if (stillFighting)
                {
                    state.OpponentAnswered = true;
                    state.OpponentMissingSince = -1f;
                }
                else if (state.OpponentAnswered || !state.Initiator)
                {
                    // The initiator waits for the answer before it is allowed to doubt it, so it never
                    // ends a fight the opponent has yet to hear started.
                    if (state.OpponentMissingSince < 0f)
                    {
                        // Example: first found missing at t = 10, so the fight ends only once t
                        // passes 11.5, not on a single stale read.
                        state.OpponentMissingSince = now;
                    }
                    else if (now - state.OpponentMissingSince > StandDownGrace)
                    {
                        EndFight(state, now, false, "opponent stood down");
                        return;
                    }
                }
            }

            MonsterAI ai = state.Ai;
            // Alert and target are renewed as in KeepFighting.
            ScavengerAccess.SetAlerted(ai, true);
            if (ScavengerAccess.TargetCreature(ai) == null)
            {
                ScavengerAccess.ForceTarget(ai, opponent);
            }
        }

        private static void EndFight(ScavengerState state, float now, bool opponentGone, string reason)
        {
            Character opponent = state.Opponent;
            bool lost = false;
            if (!opponentGone && opponent != null && !opponent.IsDead())
            {
                // Health fractions are compared with a 0.001 tolerance. Example: 0.5 against 0.7
                // loses, 0.7 against 0.5 wins, and 0.6 against 0.6 loses for the initiator but
                // wins for the defender.
                float mine = state.Character.GetHealthPercentage();
                float theirs = opponent.GetHealthPercentage();
                // At equal health the challenger loses.
                lost = mine < theirs - 0.001f
                    || Mathf.Abs(mine - theirs) <= 0.001f && state.Initiator;
            }

            // The carcass id is taken before the state changes below.
            ZDOID carcass = state.CarcassId;
            StopFight(state, true);
            state.Phase = Scavenging.Idle;
            // The former opponent and a two second grace are kept on the state.
            state.FormerOpponent = opponent;
            state.GraceUntil = now + 2f;

            if (Plugin.LogEvents)
            {
                Plugin.Event("fight-end " + state.Prefab + " " + state.MyId
                    + (lost ? " lost" : " won") + " (" + reason + ") at " + carcass);
            }

            Carcass remains;
            if (!lost && CarcassRegistry.TryGet(carcass, out remains) && remains.IsFeedable && !remains.Removing)
            {
                // Back to the meal, calm for a moment so the fight itself does not interrupt it.
                state.CalmUntil = now + CalmSeconds;
                // The winner re-approaches the same carcass, so StartApproach keeps its slot and
                // wait deadline.
                state.LastDriven = now;
                StartApproach(state, remains, now);
            }
            else
            {
                if (lost)
                {
                    // The loser is marked so ContestAllowed refuses further contests here, and
                    // ignores the carcass for IgnoreSeconds.
                    state.MarkLost(carcass);
                    state.Ignore(carcass, now + IgnoreSeconds);
                }
                WriteFeed(state, ZDOID.None, Scavenging.Idle);
                state.CarcassId = ZDOID.None;
                state.WaitDeadline = 0f;
                // With no meal to go back to, the next search comes after 5 to 10 seconds.
                state.NextSearch = now + UnityEngine.Random.Range(5f, 10f);
            }
        }

        /// <summary>Undoes the mutual target and the FightPairs entry. The phase is the caller's.</summary>
        private static void StopFight(ScavengerState state, bool calmDown)
        {
            // Only the fight fields of the ZDO are cleared; Feed and FeedState are left for the
            // caller.
            if (state.Character != null)
            {
                FightPairs.Remove(state.Character);
            }
            ZDO zdo = OwnedZdo(state);
            if (zdo != null)
            {
                zdo.Set(ZdoKeys.FightOpponent, ZDOID.None);
                zdo.Set(ZdoKeys.FightEnd, 0L);
            }
            MonsterAI ai = state.Ai;
            if (ai != null)
            {
                if (state.Opponent != null)
                {
                    ScavengerAccess.ClearTarget(ai, state.Opponent);
                }
                // Only EndFight calms the creature down. End and EnterFight leave it alerted.
                if (calmDown)
                {
                    ScavengerAccess.SetAlerted(ai, false);
                }
            }
            state.Opponent = null;
            state.OpponentId = ZDOID.None;
            state.FightEndTicks = 0L;
            state.Initiator = false;
            state.OpponentAnswered = false;
            state.OpponentMissingSince = -1f;
        }

        // ----- interruptions ---------------------------------------------------------------------

        private static bool Interrupted(ScavengerState state, float now, out Character threat, out string reason)
        {
            MonsterAI ai = state.Ai;

            // A target other than its fight opponent always interrupts.
            threat = ScavengerAccess.TargetCreature(ai);
            // Anything else vanilla targets interrupts, but the fight opponent does not.
            if (threat != null && !FightPairs.AreFighting(state.Character, threat))
            {
                reason = "enemy";
                return true;
            }
            // Hurt and alerted interruptions carry no threat, so Interrupt only ends the meal and
            // does not pick a target.
            threat = null;

            // Just after a won fight, being hurt or alerted does not interrupt it.
            bool calmingDown = now < state.CalmUntil;
            // Hurt within the last second counts, unless the creature is in its calm window after
            // a won fight.
            if (!calmingDown && ScavengerAccess.TimeSinceHurt(ai) < 1f)
            {
                reason = "hurt";
                return true;
            }
            if (!calmingDown && ai.IsAlerted())
            {
                reason = "alerted";
                return true;
            }

            // Player scans are throttled to PlayerCheckInterval through NextPlayerCheck.
            if (now >= state.NextPlayerCheck)
            {
                state.NextPlayerCheck = now + PlayerCheckInterval;
                threat = NearestPlayer(state.Character.transform.position, TdrConfig.InterruptRange.Value);
                if (threat != null)
                {
                    reason = "player";
                    return true;
                }
            }

            reason = null;
            return false;
        }

        internal static Verdict Interrupt(ScavengerState state, Character threat, string reason, float now)
        {
            // An interruption does not ignore the carcass, so the creature may return to it later.
            End(state, now, false, reason);
            // Set after End, replacing End's 3 to 5 second delay with a longer 15 to 25 seconds.
            state.NextSearch = now + UnityEngine.Random.Range(15f, 25f);

            // The creature turns on whatever interrupted it, unless monsters are set not to attack players.
            if (threat == null || threat.IsDead())
            {
                return Verdict.Vanilla;
            }
            if (threat.IsPlayer() && ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey((GlobalKeys)30))
            {
                return Verdict.Vanilla;
            }

            MonsterAI ai = state.Ai;
            ScavengerAccess.SetAlerted(ai, true);
            ScavengerAccess.OfferTarget(ai, threat);
            // Fleeing is held off for FleeHoldSeconds so the creature does turn on the threat.
            SuppressFlee(state, now + FleeHoldSeconds);

            if (Plugin.LogEvents)
            {
                Plugin.Event("attack " + state.Prefab + " " + state.MyId + " -> " + Species.PrefabName(threat) + " (" + reason + ")");
            }
            return Verdict.Released;
        }

        private static void SuppressFlee(ScavengerState state, float until)
        {
            MonsterAI ai = state.Ai;
            // Only the first call saves the setting and clears it; later calls just move the
            // restore time.
            if (!state.FleeSuppressed)
            {
                // Only a creature that flees when not alerted needs holding back.
                if (!ai.m_fleeIfNotAlerted)
                {
                    return;
                }
                // The original is only saved on the path where it was true.
                state.FleeOriginal = true;
                state.FleeSuppressed = true;
                ai.m_fleeIfNotAlerted = false;
            }
            state.FleeRestoreAt = until;
        }

        internal static void RestoreFlee(ScavengerState state)
        {
            if (!state.FleeSuppressed)
            {
                return;
            }
            // The flag is cleared even when Ai is gone, so a later restore does nothing.
            state.FleeSuppressed = false;
            if (state.Ai != null)
            {
                state.Ai.m_fleeIfNotAlerted = state.FleeOriginal;
            }
        }

        // ----- ending ----------------------------------------------------------------------------

        internal static void End(ScavengerState state, float now, bool ignore, string reason)
        {
            // Ranges are restored before the Idle check, so even an idle creature gets its full
            // ranges back.
            RestoreRanges(state);
            int phase = state.Phase;
            if (phase == Scavenging.Idle)
            {
                return;
            }
            ZDOID carcass = state.CarcassId;

            if (phase == Scavenging.Fighting)
            {
                // Remembers the refused fight so it is not answered again.
                state.DeclinedFrom = state.OpponentId;
                state.DeclinedEnd = state.FightEndTicks;
                // OpponentOf resolves the opponent even when the cached reference is lost, so
                // FightPairs can record the decline for both.
                FightPairs.Decline(state.Character, state.MyId, OpponentOf(state), state.OpponentId,
                    state.FightEndTicks);
                StopFight(state, false);
            }
            else if (phase == Scavenging.Feeding && state.Character != null)
            {
                // Only a feeding creature holds a slot to release.
                FeedingSlots.Release(carcass, state.Character);
            }

            WriteFeed(state, ZDOID.None, Scavenging.Idle);
            if (ignore)
            {
                state.Ignore(carcass, now + IgnoreSeconds);
            }

            state.Phase = Scavenging.Idle;
            state.CarcassId = ZDOID.None;
            state.Contender = false;
            state.WaitDeadline = 0f;

            // An already later search time is kept. Example: NextSearch at now + 20 stays, and one
            // due earlier moves to 3 to 5 seconds from now.
            state.NextSearch = Mathf.Max(state.NextSearch, now + UnityEngine.Random.Range(3f, 5f));

            if (Plugin.LogEvents)
            {
                Plugin.Event("leave " + state.Prefab + " " + state.MyId + " from " + carcass + " (" + reason + ")");
            }
        }

        /// <summary>
        /// Drops a creature's local hold of the carcass and of the pair record, without touching its ZDO.
        /// </summary>
        internal static void ReleaseLocal(ScavengerState state)
        {
            // The ZDO record is left as it is; Reconcile reads it when this creature next
            // searches.
            RestoreRanges(state);
            RestoreFlee(state);
            if (state.Character != null)
            {
                FightPairs.Remove(state.Character);
            }
            state.Phase = Scavenging.Idle;
            state.CarcassId = ZDOID.None;
            state.Opponent = null;
            state.OpponentId = ZDOID.None;
            state.Contender = false;
            state.ClearGrace();
        }

        private static Character OpponentOf(ScavengerState state)
        {
            // The cached reference is preferred, with a scene lookup by ZDOID as fallback.
            if (state.Opponent != null)
            {
                return state.Opponent;
            }
            if (ZNetScene.instance == null || state.OpponentId.IsNone())
            {
                return null;
            }
            GameObject instance = ZNetScene.instance.FindInstance(state.OpponentId);
            return instance != null ? instance.GetComponent<Character>() : null;
        }

        private static ZDO OwnedZdo(ScavengerState state)
        {
            // On non-owner machines this is null, so every ZDO write made through it is skipped
            // there.
            if (!state.IsOwner)
            {
                return null;
            }
            return state.NView.GetZDO();
        }

        private static void WriteFeed(ScavengerState state, ZDOID carcass, int feedState)
        {
            ZDO zdo = OwnedZdo(state);
            if (zdo == null)
            {
                return;
            }
            zdo.Set(ZdoKeys.Feed, carcass);
            // FeedState and Feed always change together, so readers never pair one carcass with
            // another's phase.
            zdo.Set(ZdoKeys.FeedState, feedState, false);
        }

        // ----- other feeders ---------------------------------------------------------------------

        /// <summary>
        /// Counts the scavengers feeding at a carcass from their own records, finds the lowest-ranked of
        /// them, and the highest rank among those approaching it.
        /// </summary>
        private static int GatherFeeders(Carcass carcass, out Feeder lowest, out int topContender)
        {
            lowest = default(Feeder);
            topContender = 0;
            // Example: a carcass of size 2 counts feeders within 5 m and contenders within 9 m,
            // and searches 9 m once for both.
            float feederRange = carcass.Size + 3f;
            float contenderRange = ContenderRange + carcass.Size * 0.5f;
            Nearby.Clear();
            Character.GetCharactersInRange(carcass.Center, Mathf.Max(feederRange, contenderRange), Nearby);

            int occupants = 0;
            for (int i = 0; i < Nearby.Count; i++)
            {
                Character character = Nearby[i];
                // Players and dead characters never count.
                if (character == null || character.IsPlayer() || character.IsDead())
                {
                    continue;
                }
                ZNetView view = Reflect.NView(character);
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                ZDO zdo = view.GetZDO();
                // Each creature is read from its own ZDO, so creatures owned by other machines are
                // counted as well.
                int phase = zdo.GetInt(ZdoKeys.FeedState, Scavenging.Idle);
                // Only Feeding and Approach records matter here; Waiting and Fighting creatures
                // are skipped.
                if (phase != Scavenging.Feeding && phase != Scavenging.Approach)
                {
                    continue;
                }
                if (zdo.GetZDOID(ZdoKeys.Feed) != carcass.Id)
                {
                    continue;
                }

                float distance = Vector3.Distance(character.transform.position, carcass.Center);
                int rank = RankOf(character);

                // An approaching creature only raises topContender, and only within
                // contenderRange; it is never an occupant.
                if (phase == Scavenging.Approach)
                {
                    if (distance <= contenderRange && rank > topContender)
                    {
                        topContender = rank;
                    }
                    continue;
                }

                // A feeding record farther out than feederRange is not counted.
                if (distance >= feederRange)
                {
                    continue;
                }

                occupants++;
                ZDOID id = zdo.m_uid;
                // Ties in rank go to the smaller ZDOID, so the choice does not depend on the order
                // characters are listed.
                if (occupants == 1 || rank < lowest.Rank || (rank == lowest.Rank && id.CompareTo(lowest.Id) < 0))
                {
                    lowest = new Feeder { Character = character, Rank = rank, Id = id };
                }
            }

            Nearby.Clear();
            return occupants;
        }

        private static int RankOf(Character character)
        {
            // Cached per instance, cleared when the configured lists change.
            if (rankVersion != TdrConfig.ListsVersion)
            {
                // A changed ListsVersion empties the whole cache before the lookup.
                rankVersion = TdrConfig.ListsVersion;
                RankByInstance.Clear();
            }
            int id = character.GetInstanceID();
            int rank;
            if (RankByInstance.TryGetValue(id, out rank))
            {
                return rank;
            }
            // A miss is ranked by prefab name through Species and stored under the instance id.
            rank = Species.RankOf(Species.PrefabName(character));
            RankByInstance[id] = rank;
            return rank;
        }

        // ----- players ---------------------------------------------------------------------------

        private static Player NearestPlayer(Vector3 point, float range)
        {
            // Players who are dead, in ghost mode or in debug fly mode are skipped.
            List<Player> players = Player.GetAllPlayers();
            Player nearest = null;
            float nearestSqr = range * range;
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null || player.IsDead() || player.InGhostMode() || player.InDebugFlyMode())
                {
                    continue;
                }
                float distance = (player.transform.position - point).sqrMagnitude;
                // Squared distances are compared strictly, so a player exactly at range is not
                // counted.
                if (distance < nearestSqr)
                {
                    nearestSqr = distance;
                    nearest = player;
                }
            }
            return nearest;
        }

        // ----- geometry --------------------------------------------------------------------------

        /// <summary>
        /// A stable angle for a creature's place at a carcass, derived from its id so every instance
        /// computes the same one.
        /// </summary>
        private static float SlotAngle(ZDOID id)
        {
            // Multiplication binds tighter than XOR: the instance id is multiplied first, then the
            // user id is XORed in. The angle is whole degrees. Example: x = 725 gives 725 mod 360
            // = 5°, about 0.087 rad.
            uint x = id.ID * 2654435761u ^ (uint)id.UserID;
            return (x % 360u) * Mathf.Deg2Rad;
        }

        /// <summary>
        /// Where a creature stands to bite a carcass, and which point of the carcass it bites into.
        /// The bite point is the point on the carcass's colliders nearest to a mark out along the
        /// creature's slot angle; the stand point lies one reach back from it, toward that mark.
        /// </summary>
        private static void EnsureSpot(ScavengerState state, Carcass carcass)
        {
            // The spot is cached per carcass and slot angle; changing either recomputes it.
            if (state.SpotCarcass == carcass.Id && state.SpotAngle == state.SlotAngle)
            {
                return;
            }
            state.SpotCarcass = carcass.Id;
            state.SpotAngle = state.SlotAngle;

            Vector3 center = carcass.Center;
            // A unit vector in the XZ plane along the slot angle.
            Vector3 outward = new Vector3(Mathf.Cos(state.SlotAngle), 0f, Mathf.Sin(state.SlotAngle));
            // A mark outside the carcass along the slot angle.
            Vector3 toward = center + outward * (carcass.Size + 2f);

            Vector3 bite = center;
            float best = float.MaxValue;
            Rigidbody[] bodies = carcass.AllBodies;
            // Inactive bodies are skipped, so a carcass part that is switched off gets no bite
            // point.
            for (int i = 0; bodies != null && i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (body == null || !body.gameObject.activeInHierarchy)
                {
                    continue;
                }
                SpotColliders.Clear();
                // GetComponents only reads colliders on the body's own GameObject, not on its
                // children.
                body.GetComponents(SpotColliders);
                for (int c = 0; c < SpotColliders.Count; c++)
                {
                    Collider collider = SpotColliders[c];
                    if (collider == null || !collider.enabled || collider.isTrigger)
                    {
                        continue;
                    }
                    // ClosestPoint works in 3D, but candidates are ranked by horizontal distance
                    // only.
                    Vector3 point = collider.ClosestPoint(toward);
                    float dx = point.x - toward.x;
                    float dz = point.z - toward.z;
                    float sq = dx * dx + dz * dz;
                    if (sq < best)
                    {
                        best = sq;
                        bite = point;
                    }
                }
            }
            SpotColliders.Clear();

            // With no usable collider, the bite is the center and the stand point lies on a ring
            // at RingRadius.
            if (best == float.MaxValue)
            {
                bite = center;
                state.BitePoint = bite;
                state.StandPoint = RingPoint(carcass, state.SlotAngle, RingRadius(state, carcass));
                return;
            }

            Vector3 away = toward - bite;
            away.y = 0f;
            // If the mark itself lies on the nearest collider, the direction is too short to
            // normalise, so the slot direction is used instead.
            if (away.sqrMagnitude < 0.0001f)
            {
                away = outward;
            }
            away.Normalize();

            // One reach out from the bite, but never inside the creature's own radius.
            float strike = Mathf.Max(state.Reach, state.Radius + 0.05f);

            // Example: Reach 0.8 with Radius 1.0 gives a strike distance of 1.05, so the stand
            // point is 1.05 m out from the bite at the bite's height.
            state.BitePoint = bite;
            state.StandPoint = new Vector3(
                bite.x + away.x * strike,
                bite.y,
                bite.z + away.z * strike);
        }

        private static void StepToSpot(ScavengerState state, float dt, float toBite)
        {
            MonsterAI ai = state.Ai;

            // Walk to the stand point first, then close in on the bite point.
            if (Utils.DistanceXZ(state.Character.transform.position, state.StandPoint) > SpotRadius
                && toBite > state.Reach + NearEnough)
            {
                // The stand point is the target only while more than SpotRadius from it and
                // farther than Reach + NearEnough from the bite. Inside either, the creature goes
                // for the bite point and stops at Reach.
                ScavengerAccess.MoveTo(ai, dt, state.StandPoint, 0f, false);
                return;
            }

            ScavengerAccess.MoveTo(ai, dt, state.BitePoint, state.Reach, false);
        }

        private static float RingRadius(ScavengerState state, Carcass carcass)
        {
            // Example: size 2 with radius 0.5 gives 1.4 m. A small carcass, size 0.4 with radius
            // 0.2, gives 0.38 m and is clamped up to 0.7 m.
            return Mathf.Clamp(carcass.Size * 0.45f + state.Radius, 0.7f, carcass.Size + 2f);
        }

        private static Vector3 RingPoint(Carcass carcass, float angle, float radius)
        {
            Vector3 center = carcass.Center;
            // The ring point takes the carcass center's height.
            return new Vector3(
                center.x + Mathf.Cos(angle) * radius,
                center.y,
                center.z + Mathf.Sin(angle) * radius);
        }

        /// <summary>Drops records that can no longer matter.</summary>
        internal static void Prune(float now)
        {
            // The rank cache is emptied on each prune, whatever ListsVersion says.
            RankByInstance.Clear();
            // One entry per logged skip; nothing is removed when a carcass is.
            if (SkipLogged.Count > 4096)
            {
                // Past 4096 logged pairs the set is emptied, so skips may be logged again.
                SkipLogged.Clear();
            }
            if (LocalContests.Count == 0)
            {
                return;
            }
            float cooldown = TdrConfig.ContestCooldown.Value;
            StaleContests.Clear();
            foreach (KeyValuePair<ZDOID, float> pair in LocalContests)
            {
                // An entry older than the cooldown can no longer block ContestAllowed, which only
                // refuses while less than the cooldown has passed.
                if (now - pair.Value > cooldown)
                {
                    StaleContests.Add(pair.Key);
                }
            }
            for (int i = 0; i < StaleContests.Count; i++)
            {
                LocalContests.Remove(StaleContests[i]);
            }
            StaleContests.Clear();
        }

        internal static void Clear()
        {
            Nearby.Clear();
            RankByInstance.Clear();
            LocalContests.Clear();
            StaleContests.Clear();
            SkipLogged.Clear();
            // With rankVersion at -1, the next RankOf compares against ListsVersion afresh.
            rankVersion = -1;
        }
    }
}
