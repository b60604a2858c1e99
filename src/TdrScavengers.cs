/*
 * Keeps a per-creature scavenging record for each MonsterAI and wires it into the game's AI
 * through Harmony patches. Install patches feeding first, then the enemy check only if feeding
 * hooked, then the damage and hit patches only if the enemy check hooked. Records are keyed by the
 * AI's Unity instance id and are created on demand by StateFor when the feeding prefix runs. Each
 * call to Tick runs three timed jobs against the shared dictionary: answering contest challenges,
 * upkeep of non-idle records, and pruning. ClearAll ends and releases every record and resets all
 * timers.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TheDeadRemain
{
    /// <summary>
    /// One record per MonsterAI passed to StateFor. Key is that AI's instance id, and Create and
    /// Prepare fill the identity and geometry fields.
    /// </summary>
    sealed class ScavengerState
    {
        internal int Key;
        internal MonsterAI Ai;
        internal Character Character;
        internal ZNetView NView;
        internal string Prefab;
        internal int Rank; // current rank of this creature, 0 when not listed
        /// <summary>
        /// Compared with TdrConfig.ListsVersion in StateFor; a mismatch recomputes Rank so edits to
        /// the lists reach creatures already tracked.
        /// </summary>
        internal int RankVersion;
        /// <summary>
        /// At least 0.2 once Prepare has run, so StateFor reads 0 as "never prepared" when a
        /// creature becomes listed after creation.
        /// </summary>
        internal float Radius;
        internal float Reach; // eye distance along its own forward, or just past the radius when there is none
        internal bool HasConsumeTrigger;

        /// <summary>
        /// Holds one of the Idle, Approach, Feeding, Waiting or Fighting constants; while Idle,
        /// UpdateState only restores flee.
        /// </summary>
        internal int Phase;
        internal ZDOID CarcassId;
        internal float PhaseUntil;
        internal float NextSearch;
        internal float NextDecision;
        internal float NextPlayerCheck;
        internal float NextConsume;
        /// <summary>
        /// UpdateState ends a non-fighting phase once more than UndrivenSeconds (3 s) pass after
        /// this time.
        /// </summary>
        internal float LastDriven;
        /// <summary>
        /// Until this time an alerted creature with a target is not interrupted by UpdateState.
        /// </summary>
        internal float CalmUntil;

        internal float SlotAngle;
        internal Vector3 BitePoint;
        internal Vector3 StandPoint;
        /// <summary>
        /// Starts as NaN, so every comparison against it is false until a real angle is stored.
        /// </summary>
        internal float SpotAngle = float.NaN;
        internal ZDOID SpotCarcass;
        internal bool SpotLogged;

        internal float BestDistance;
        internal float ProgressAt;
        internal int SlotTurns;
        internal bool Contender;

        internal float WaitDeadline;
        internal bool RangesReduced;
        internal float ViewRange;
        internal float HearRange;

        internal bool FleeSuppressed;
        internal bool FleeOriginal;
        /// <summary>
        /// Checked by UpdateState in every phase, Idle included, so suppressed flee is restored
        /// even after a phase ends.
        /// </summary>
        internal float FleeRestoreAt;

        internal Character Opponent;
        internal ZDOID OpponentId;
        internal long FightEndTicks;
        internal bool Initiator;
        internal bool OpponentAnswered;
        internal ZDOID DeclinedFrom;
        internal long DeclinedEnd;
        internal float OpponentMissingSince = -1f;

        internal Character FormerOpponent;
        /// <summary>
        /// With FormerOpponent, this bounds InGrace; ClearGrace sets it to 0, so any later time
        /// fails the check.
        /// </summary>
        internal float GraceUntil;
        /// <summary>
        /// Carcass and expiry-time pairs scanned linearly; Ignore keeps at most one entry per
        /// carcass and drops expired ones when it adds.
        /// </summary>
        readonly List<KeyValuePair<ZDOID, float>> ignored = new List<KeyValuePair<ZDOID, float>>();
        /// <summary>
        /// Entries are only added; HasLost tests Count first to skip the hash lookup when empty.
        /// </summary>
        readonly HashSet<ZDOID> lostAt = new HashSet<ZDOID>();

        internal Tameable Tameable;

        internal bool IsOwner
        {
            // False without a valid view, so UpdateState drops and releases such records.
            get { return NView != null && NView.IsValid() && NView.IsOwner(); }
        }

        internal ZDO Zdo
        {
            get { return NView != null && NView.IsValid() ? NView.GetZDO() : null; }
        }

        internal ZDOID MyId
        {
            get
            {
                return NView != null && NView.IsValid() ? NView.GetZDO().m_uid : ZDOID.None;
            }
        }

        // A grace watch is one named attacker against one named prey, so a second assailant
        // still interrupts.
        internal bool InGrace(Character attacker, float now)
        {
            // ReferenceEquals compares true references, bypassing Unity's overloaded null check,
            // so an attacker object already destroyed still matches itself; a real null attacker
            // never matches.
            return now < GraceUntil && !ReferenceEquals(attacker, null) && ReferenceEquals(attacker, FormerOpponent);
        }

        internal void ClearGrace()
        {
            FormerOpponent = null;
            GraceUntil = 0f;
        }

        internal bool IsIgnored(ZDOID carcass, float now)
        {
            for (var i = 0; i < ignored.Count; i++)
                if (ignored[i].Key == carcass) return ignored[i].Value > now;
            return false;
        }

        internal void Ignore(ZDOID carcass, float until)
        {
            // A None id is never stored, so IsIgnored(None) stays false.
            if (carcass.IsNone()) return;
            var now = Time.time;
            // Walks backwards so RemoveAt does not skip the element that shifts into the removed
            // slot.
            for (var i = ignored.Count - 1; i >= 0; i--)
                if (ignored[i].Key == carcass || ignored[i].Value <= now) ignored.RemoveAt(i);
            ignored.Add(new KeyValuePair<ZDOID, float>(carcass, until));
        }

        internal void MarkLost(ZDOID carcass) { if (!carcass.IsNone()) lostAt.Add(carcass); }
        internal bool HasLost(ZDOID carcass) { return lostAt.Count > 0 && lostAt.Contains(carcass); }

        internal int IgnoredCount(float now)
        {
            var count = 0;
            // Counts only unexpired entries; expired ones stay in the list until the next Ignore
            // call clears them.
            for (var i = 0; i < ignored.Count; i++) if (ignored[i].Value > now) count++;
            return count;
        }
    }

    static class Scavenging
    {
        /// <summary>
        /// Local aliases of the FeedStates values, used as Phase values and as the StatusLine
        /// switch labels.
        /// </summary>
        internal const int Idle = FeedStates.None, Approach = FeedStates.Approaching, Feeding = FeedStates.Feeding, Waiting = FeedStates.Waiting, Fighting = FeedStates.Fighting;
        /// <summary>
        /// Intervals are in Time.time seconds and are checked in Tick.
        /// </summary>
        const float StateTickInterval = 0.25f;
        const float FightScanInterval = 0.5f;
        const float PruneInterval = 10f;
        const float UndrivenSeconds = 3f;

        /// <summary>
        /// Gates Tick and StatusLine; stays false when access is missing or the feeding patch
        /// fails.
        /// </summary>
        static bool feedingHooked;
        static bool contestsHooked;
        static readonly Dictionary<int, ScavengerState> States = new Dictionary<int, ScavengerState>();
        /// <summary>
        /// UpdateStates copies records here so the dictionary is not changed while being
        /// enumerated; removals are collected in Dropped and applied afterwards.
        /// </summary>
        static readonly List<ScavengerState> Snapshot = new List<ScavengerState>();
        static readonly List<int> Dropped = new List<int>();
        /// <summary>
        /// Caches per prefab whether the animator has a "consume" trigger, matching names without
        /// regard to case.
        /// </summary>
        static readonly Dictionary<string, bool> ConsumeTriggerByPrefab = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        internal static bool ContestsHooked { get { return contestsHooked; } }

        internal static void Install(Harmony harmony)
        {
            // Returning here patches nothing, so both flags stay false and Tick returns at once.
            if (!ScavengerAccess.Ready)
            {
                Plugin.LogOnce("scavenger-access", "The Dead Remain: scavengers are off: this Valheim build lacks " + ScavengerAccess.Missing + ".");
                return;
            }

            // Feeding is the whole mechanic, so without its hook the disposition changes
            // nothing and the contest is not attempted.
            feedingHooked = TdrPatches.TryPatch(harmony, "scavengers", AccessTools.Method(
                typeof(MonsterAI), "UpdateConsumeItem", new[] { typeof(Humanoid), typeof(float) }), new HarmonyMethod(typeof(Scavenging), "UpdateConsumeItemPrefix"), null);
            if (!feedingHooked) return;

            // Reached only when feeding hooked; the damage and hit patches below are added only
            // when this also hooked.
            contestsHooked = TdrPatches.TryPatch(harmony, "scavenger contests", AccessTools.Method(
                typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) }), null, new HarmonyMethod(typeof(Scavenging), "IsEnemyPostfix"));
            if (!contestsHooked) return;

            TdrPatches.TryPatch(harmony, "contest damage", AccessTools.Method(
                typeof(Character), "Damage", new[] { typeof(HitData) }), new HarmonyMethod(typeof(Scavenging), "ContestDamagePrefix") { priority = Priority.First }, null);
            TdrPatches.TryPatch(harmony, "contest aftermath", AccessTools.Method(
                typeof(MonsterAI), "OnDamaged", new[] { typeof(float), typeof(Character) }),
                new HarmonyMethod(typeof(Scavenging), "OnDamagedPrefix"), new HarmonyMethod(typeof(Scavenging), "OnDamagedPostfix"));
        }

        /// <summary>
        /// Returning true lets the game's method run; returning false skips it and supplies
        /// __result, true only for Verdict.Busy. A thrown exception falls back to the game's
        /// behaviour for that call.
        /// </summary>
        static bool UpdateConsumeItemPrefix(MonsterAI __instance, Humanoid humanoid, float dt, ref bool __result)
        {
            try
            {
                if (!TdrConfig.EnableScavengers.Value) return true;
                var state = StateFor(__instance);
                // Unlisted creatures still get a record, so a later list change can rank them in
                // StateFor.
                if (state == null || state.Rank <= 0) return true;
                var verdict = ScavengerAi.Update(state, humanoid, dt);
                if (verdict == Verdict.Vanilla) return true;
                __result = verdict == Verdict.Busy;
                return false;
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("scavenger-update", "The Dead Remain: a scavenger update threw ("
                    + ex.GetType().Name + ": " + ex.Message + ")"
                    + "; that creature acts as vanilla.\n" + ex.StackTrace);
                return true;
            }
        }

        static void IsEnemyPostfix(Character a, Character b, ref bool __result)
        {
            // Only turns false into true, so it never stops creatures from being enemies; the
            // Unity bool checks on a and b reject destroyed objects.
            if (__result) return;
            try
            {
                if (FightPairs.AreFighting(a, b) && a && b) __result = true;
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("scavenger-isenemy", "The Dead Remain: contest enemy check threw (" + ex.Message + ").");
            }
        }

        static void ContestDamagePrefix(Character __instance, HitData hit)
        {
            // Skips all work on ordinary hits while no contest pairs exist.
            if (FightPairs.Count == 0 || hit == null) return;
            try
            {
                var attacker = hit.GetAttacker();
                if (attacker == null || !FightPairs.AreFighting(attacker, __instance)) return;
                var factor = TdrConfig.ContestDamageMultiplier.Value;
                // Factors of 0.999 or more, including values above 1, leave the hit unchanged; 0.5
                // halves every damage type through Modify.
                if (factor < 0.999f) hit.m_damage.Modify(factor);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("scavenger-damage", "The Dead Remain: contest damage check threw (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Harmony passes __state from the prefix to the postfix of the same OnDamaged call.
        /// </summary>
        struct HitMemory { internal bool Watched, WasAlerted; internal float SinceHurt; }

        // Vanilla would set the struck creature's target and alert it. The prefix records only
        // what the postfix needs, without touching anything.
        static void OnDamagedPrefix(MonsterAI __instance, Character attacker, out HitMemory __state)
        {
            __state = new HitMemory();
            // The default HitMemory has Watched false, which makes the postfix return at once.
            if (ReferenceEquals(attacker, null) || States.Count == 0) return;
            try
            {
                ScavengerState state;
                // During a fight, hits are left to the game's handling.
                if (!States.TryGetValue(__instance.GetInstanceID(), out state) || state.Phase == Fighting) return;
                // Only the latest opponent's late hits within the bound are suppressed; any
                // other attacker is answered as vanilla.
                if (!state.InGrace(attacker, Time.time)) return;
                __state.Watched = true;
                __state.WasAlerted = __instance.IsAlerted();
                __state.SinceHurt = ScavengerAccess.TimeSinceHurt(__instance);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("scavenger-hit", "The Dead Remain: contest aftermath check threw (" + ex.Message + ").");
            }
        }

        static void OnDamagedPostfix(MonsterAI __instance, Character attacker, HitMemory __state)
        {
            // Reverts only when the creature was calm before the hit; an already alerted creature
            // keeps whatever the game's OnDamaged set.
            if (!__state.Watched || __state.WasAlerted) return;
            try
            {
                // Undoes alert, target and hurt timer so the late hit leaves the creature as it
                // was before the call.
                ScavengerAccess.SetAlerted(__instance, false);
                ScavengerAccess.ClearTarget(__instance, attacker);
                ScavengerAccess.SetTimeSinceHurt(__instance, __state.SinceHurt);
                if (Plugin.LogEvents) Plugin.Event("late hit from " + Species.PrefabName(attacker)
                    + " ignored by " + Utils.GetPrefabName(__instance.gameObject));
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("scavenger-hit", "The Dead Remain: contest aftermath check threw (" + ex.Message + ").");
            }
        }

        internal static ScavengerState StateFor(MonsterAI ai)
        {
            // Unity instance id, unique among live objects, used as the dictionary key.
            var key = ai.GetInstanceID();
            ScavengerState state;
            if (States.TryGetValue(key, out state))
            {
                if (state.RankVersion != TdrConfig.ListsVersion)
                {
                    state.RankVersion = TdrConfig.ListsVersion;
                    state.Rank = state.Character != null ? Species.RankOf(state.Prefab) : 0;
                    // Radius 0 means Prepare never ran because the creature was unranked at
                    // creation.
                    if (state.Rank > 0 && state.Radius <= 0f) Prepare(state);
                }
                return state;
            }
            state = Create(ai, key);
            States[key] = state;
            return state;
        }

        static ScavengerState Create(MonsterAI ai, int key)
        {
            var character = ai.GetComponent<Character>();
            var state = new ScavengerState
            {
                Key = key,
                Ai = ai,
                Character = character,
                NView = character != null ? Reflect.NView(character) : ai.GetComponent<ZNetView>(),
                Tameable = ai.GetComponent<Tameable>(),
                Prefab = Utils.GetPrefabName(ai.gameObject),
                RankVersion = TdrConfig.ListsVersion,
                NextSearch = Time.time + UnityEngine.Random.Range(0.5f, 5f)
            };
            state.Rank = character != null ? Species.RankOf(state.Prefab) : 0;
            if (state.Rank > 0) Prepare(state);
            return state;
        }

        static void Prepare(ScavengerState state)
        {
            // The 0.2 floor keeps creatures with tiny or zero radii usable in later geometry.
            state.Radius = Mathf.Max(0.2f, state.Character.GetRadius());
            state.Reach = MuzzleReach(state.Character, state.Radius);
            state.HasConsumeTrigger = HasConsumeTrigger(state.Character, state.Prefab);
            ScavengerAi.Reconcile(state, Time.time);
        }

        // The eye's distance along the creature's own forward, or just past its radius when
        // there is no usable eye.
        static float MuzzleReach(Character character, float radius)
        {
            var tf = character.transform;
            // Projects the eye offset onto the body's forward, ignoring height and sideways
            // offset.
            var muzzle = character.m_eye != null
                ? Vector3.Dot(character.m_eye.position - tf.position, tf.forward)
                : 0f;
            // An eye behind or too near the centre is replaced: radius 1 with eye 0.3 forward
            // gives 1.2, then 1.25 after the margin; an eye 4 forward clamps to 3.
            if (muzzle < radius * 0.5f) muzzle = radius + 0.2f;
            return Mathf.Clamp(muzzle + 0.05f, 0.3f, 3f);
        }

        static bool HasConsumeTrigger(Character character, string prefab)
        {
            bool cached;
            if (ConsumeTriggerByPrefab.TryGetValue(prefab, out cached)) return cached;
            var animator = character.GetComponentInChildren<Animator>();
            // These early exits do not cache, so the animator is checked again on the next call
            // for this prefab.
            if (animator == null || animator.runtimeAnimatorController == null) return false;
            var parameters = animator.parameters;
            if (parameters == null || parameters.Length == 0) return false;
            cached = false;
            for (var i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].type != AnimatorControllerParameterType.Trigger) continue;
                // The parameter name must match exactly and be of trigger type.
                if (parameters[i].name.Equals("consume", StringComparison.Ordinal)) { cached = true; break; }
            }
            ConsumeTriggerByPrefab[prefab] = cached;
            return cached;
        }

        internal static void Tick()
        {
            if (!feedingHooked || ZNet.instance == null) return;
            var now = Time.time;

            // Three independent timers, run in this order: challenges, then upkeep, then pruning.
            if (now >= nextFightScan)
            {
                nextFightScan = now + FightScanInterval;
                AnswerChallenges(now);
            }
            if (now >= nextStateTick)
            {
                nextStateTick = now + StateTickInterval;
                UpdateStates(now);
            }
            if (now >= nextPrune)
            {
                nextPrune = now + PruneInterval;
                Prune(now);
            }
        }

        /// <summary>
        /// Start at 0, so the first Tick runs all three jobs.
        /// </summary>
        static float nextStateTick;
        static float nextFightScan;
        static float nextPrune;

        static void AnswerChallenges(float now)
        {
            // Rebuild runs even when disabled so contests already running stay tracked until they
            // finish.
            var incoming = FightPairs.Rebuild();
            // The feeding switch turns a new contest off; one already running is finished.
            if (!TdrConfig.EnableScavengers.Value) return;
            for (var i = 0; i < incoming.Count; i++)
            {
                // Each challenge has its own try, so one failure does not stop the others.
                try
                {
                    ScavengerAi.Answer(incoming[i].Defender, incoming[i].Attacker, incoming[i].AttackerZdo, now);
                }
                catch (Exception ex)
                {
                    Plugin.LogOnce("scavenger-answer", "The Dead Remain: answering a contest threw ("
                        + ex.GetType().Name + ": " + ex.Message + ").\n" + ex.StackTrace);
                }
            }
        }

        static void UpdateStates(float now)
        {
            if (States.Count == 0) return;
            var enabled = TdrConfig.EnableScavengers.Value;
            Snapshot.Clear();
            foreach (var state in States.Values) Snapshot.Add(state);
            Dropped.Clear();
            for (var i = 0; i < Snapshot.Count; i++)
            {
                var state = Snapshot[i];
                try
                {
                    // False means the record should be discarded; removal waits until the loop
                    // ends.
                    if (!UpdateState(state, now, enabled)) Dropped.Add(state.Key);
                }
                catch (Exception ex)
                {
                    Plugin.LogOnce("scavenger-state", "The Dead Remain: a scavenger state tick threw ("
                        + ex.GetType().Name + ": " + ex.Message + ").\n" + ex.StackTrace);
                    Dropped.Add(state.Key);
                    // A record that threw is released as well as dropped, so it stops affecting
                    // the creature.
                    ScavengerAi.ReleaseLocal(state);
                }
            }
            Snapshot.Clear();
            for (var i = 0; i < Dropped.Count; i++) States.Remove(Dropped[i]);
            Dropped.Clear();
        }

        static bool UpdateState(ScavengerState state, float now, bool enabled)
        {
            // Records of destroyed, dead or no-longer-owned creatures are released and dropped;
            // StateFor builds a fresh one if the feeding prefix sees the AI again.
            if (state.Ai == null || state.Character == null || state.Character.IsDead() || !state.IsOwner)
            {
                ScavengerAi.ReleaseLocal(state);
                return false;
            }
            if (state.FleeSuppressed && now >= state.FleeRestoreAt) ScavengerAi.RestoreFlee(state);

            if (state.Phase == Idle) return true;

            // While disabled, every non-idle record is ended on its next tick.
            if (!enabled)
            {
                ScavengerAi.End(state, now, false, "scavengers disabled");
                return true;
            }

            if (state.Phase == Fighting)
            {
                ScavengerAi.FightTick(state, now);
                return true;
            }

            // Provoked while at the carcass: once the calm ends, the attacker is answered.
            var ai = state.Ai;
            var byCreature = ScavengerAccess.TargetCreature(ai);
            // Interrupts only after the calm period, when the AI is alerted and has a creature or
            // static target.
            if (now >= state.CalmUntil && ai.IsAlerted()
                && (byCreature != null || ScavengerAccess.TargetStatic(ai) != null))
            {
                ScavengerAi.Interrupt(state, byCreature, "attacked", now);
                return true;
            }

            if (now - state.LastDriven > UndrivenSeconds) ScavengerAi.End(state, now, false, "busy elsewhere");
            return true;
        }

        static void Prune(float now)
        {
            Dropped.Clear();
            // Uses Unity's null check, so destroyed AIs are caught here even if they never reached
            // UpdateState.
            foreach (var pair in States)
                if (pair.Value.Ai == null) Dropped.Add(pair.Key);
            for (var i = 0; i < Dropped.Count; i++) States.Remove(Dropped[i]);
            Dropped.Clear();
            ScavengerAi.Prune(now);
        }

        internal static void ClearAll()
        {
            var now = Time.time;
            foreach (var state in States.Values)
            {
                try
                {
                    if (state.Ai == null) continue;
                    // Only owned, non-idle records are ended; every record with a live AI is
                    // released.
                    if (state.Phase != Idle && state.IsOwner) ScavengerAi.End(state, now, false, "reset");
                    ScavengerAi.ReleaseLocal(state);
                }
                catch (Exception ex)
                {
                    Plugin.LogOnce("scavenger-clear", "The Dead Remain: clearing a scavenger threw (" + ex.Message + ").");
                }
            }
            States.Clear();
            Snapshot.Clear();
            Dropped.Clear();
            FightPairs.Clear();
            ScavengerAi.Clear();
            // Zeroed timers make the next Tick run all three jobs at once.
            nextStateTick = 0f;
            nextFightScan = 0f;
            nextPrune = 0f;
        }

        internal static string StatusLine()
        {
            if (!feedingHooked) return "off (hook missing)";
            if (!TdrConfig.EnableScavengers.Value) return "disabled";
            var owned = 0;
            var approaching = 0;
            var feeding = 0;
            var waiting = 0;
            var fighting = 0;
            foreach (var state in States.Values)
            {
                // Unlisted records are skipped; idle ranked ones count as owned only.
                if (state.Rank <= 0) continue;
                owned++;
                switch (state.Phase)
                {
                    case Approach: approaching++; break;
                    // Idle states count as owned but fall in no bucket.
                    case Feeding: feeding++; break;
                    case Waiting: waiting++; break;
                    case Fighting: fighting++; break;
                }
            }
            // Gives text such as "3 owned here: 1 approaching, 1 feeding, 0 waiting, 0 fighting;
            // contest pairs 0".
            return owned + " owned here: " + approaching + " approaching, " + feeding + " feeding, "
                + waiting + " waiting, " + fighting + " fighting; contest pairs " + FightPairs.Count
                + (contestsHooked ? "" : " (contests off: hook missing)");
        }
    }
}
