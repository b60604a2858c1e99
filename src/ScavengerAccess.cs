/*
 * Binds private MonsterAI and BaseAI fields and methods through Harmony's AccessTools, storing
 * field refs and delegates in static readonly fields that are filled when the class is first used.
 * The accessors check their binding and fall back to a default when it is absent: null, false,
 * 99999, true or doing nothing. Ready and Missing report the four bindings that MoveTo, LookAt,
 * SetAlerted and the target field need. MoveTo, LookAt, SetAlerted and CircleAround call their
 * delegates without a null check, so they depend on Ready or CanCircle. The warnings go through
 * Plugin.LogOnce, so any that occur before Plugin.Log is set are not shown.
 */
using System;
using HarmonyLib;

namespace TheDeadRemain
{
    // The game's private AI fields and methods, each bound once by name. One that cannot be found is logged once and
    // left null, so callers can do without it instead of throwing every frame.
    internal static class ScavengerAccess
    {
        /// <summary>
        /// HavePath, circling, SetTarget and the consume fields are left out; each of their
        /// accessors has its own fallback.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                return MoveToFn != null && LookAtFn != null && SetAlertedFn != null && TargetCreatureRef != null;
            }
        }

        internal static string Missing
        {
            get
            {
                // Example: with MoveTo and m_targetCreature unbound the result is "MoveTo
                // m_targetCreature"; when all four are bound it is empty.
                string missing = "";
                if (MoveToFn == null) missing += " MoveTo";
                if (LookAtFn == null) missing += " LookAt";
                if (SetAlertedFn == null) missing += " SetAlerted";
                if (TargetCreatureRef == null) missing += " m_targetCreature";
                return missing.Trim();
            }
        }

        private static AccessTools.FieldRef<TObject, TField> Field<TObject, TField>(string field) where TObject : class
        {
            // FieldRefAccess throws when the field is absent or of another type; the log key
            // combines the type name and the field name.
            try { return AccessTools.FieldRefAccess<TObject, TField>(field); }
            catch (Exception ex)
            {
                Plugin.LogOnce("field-" + typeof(TObject).Name + "." + field,
                    "The Dead Remain: field " + typeof(TObject).Name + "." + field + " not found (" + ex.Message + "); scavengers do without it.");
                return null;
            }
        }

        private static TDelegate Method<TDelegate>(Type type, string name, Type[] parameters) where TDelegate : Delegate
        {
            try
            {
                // The lookup is by name and parameter types, so the overload with exactly these
                // parameters is chosen.
                System.Reflection.MethodInfo method = AccessTools.Method(type, name, parameters, null);
                if (method != null) return AccessTools.MethodDelegate<TDelegate>(method);
            }
            catch (Exception ex)
            {
                // A throw while binding and a failed lookup share the same key, so only the first
                // of the two messages is ever logged for a method.
                Plugin.LogOnce("method-" + type.Name + "." + name,
                    "The Dead Remain: " + type.Name + "." + name + " could not be bound (" + ex.Message + "); scavengers do without it.");
                return null;
            }

            Plugin.LogOnce("method-" + type.Name + "." + name,
                "The Dead Remain: " + type.Name + "." + name + " not found in this Valheim build; scavengers do without it.");
            return null;
        }

        internal static Character TargetCreature(MonsterAI ai)
        {
            return TargetCreatureRef == null ? null : TargetCreatureRef(ai);
        }

        internal static StaticTarget TargetStatic(MonsterAI ai)
        {
            return TargetStaticRef == null ? null : TargetStaticRef(ai);
        }

        internal static bool HasConsumeTarget(MonsterAI ai)
        {
            // Also false when the field is unbound.
            return ConsumeTargetRef != null && ConsumeTargetRef(ai) != null;
        }

        internal static bool CanFindFood
        {
            // Needs both bindings; FindFood and SetConsumeTarget each check only their own.
            get { return FindFoodFn != null && ConsumeTargetRef != null; }
        }

        internal static ItemDrop FindFood(MonsterAI ai, float range)
        {
            return FindFoodFn == null ? null : FindFoodFn(ai, range);
        }

        internal static void SetConsumeTarget(MonsterAI ai, ItemDrop item)
        {
            if (ConsumeTargetRef != null) ConsumeTargetRef(ai) = item;
        }

        // Advances the consume search timer; returns true, and restarts the timer, when the search is due.
        internal static bool ConsumeSearchDue(MonsterAI ai, float dt)
        {
            // With the timer unbound, the search is never reported as due.
            if (ConsumeSearchTimerRef == null) return false;
            float next = ConsumeSearchTimerRef(ai) + dt;
            // Example: with an interval of 10, a timer of 9.5 and a dt of 0.7, the sum 10.2 resets
            // the timer to 0 and returns true, dropping the 0.2 overshoot; from 9.0 it stores 9.7
            // and returns false.
            if (next > ai.m_consumeSearchInterval) { ConsumeSearchTimerRef(ai) = 0f; return true; }
            ConsumeSearchTimerRef(ai) = next;
            return false;
        }

        internal static ZSyncAnimation Animator(BaseAI ai)
        {
            return AnimatorRef == null ? null : AnimatorRef(ai);
        }

        internal static float TimeSinceHurt(BaseAI ai)
        {
            // When unbound, 99999 is returned, so the creature reads as not hurt for a long time.
            return TimeSinceHurtRef == null ? 99999f : TimeSinceHurtRef(ai);
        }

        internal static void SetTimeSinceHurt(BaseAI ai, float value)
        {
            if (TimeSinceHurtRef != null) TimeSinceHurtRef(ai) = value;
        }

        // Clears the target, then sets it through SetTarget, writing the field directly if SetTarget left it empty.
        internal static void ForceTarget(MonsterAI ai, Character target)
        {
            if (TargetCreatureRef == null) return;

            // The target is cleared before the null check, so passing null simply clears it.
            TargetCreatureRef(ai) = null;
            if (target == null) return;

            if (SetTargetFn != null) SetTargetFn(ai, target);
            // When SetTarget is unbound or leaves the field empty, the field is written directly.
            if (TargetCreatureRef(ai) == null) TargetCreatureRef(ai) = target;
        }

        internal static void OfferTarget(MonsterAI ai, Character target)
        {
            // Only an empty target is filled; an existing target is kept.
            if (TargetCreatureRef == null || target == null || TargetCreatureRef(ai) != null) return;

            if (SetTargetFn != null) SetTargetFn(ai, target);
            if (TargetCreatureRef(ai) == null) TargetCreatureRef(ai) = target;
        }

        // Clears the field directly.
        internal static void ClearTarget(MonsterAI ai, Character onlyIf)
        {
            if (TargetCreatureRef == null) return;
            // A null onlyIf clears any target; otherwise the target is cleared only when it is
            // that same reference.
            if (onlyIf == null || ReferenceEquals(TargetCreatureRef(ai), onlyIf)) TargetCreatureRef(ai) = null;
        }

        internal static bool MoveTo(BaseAI ai, float dt, UnityEngine.Vector3 point, float distance, bool run)
        {
            // No null check is made here; Ready covers this binding.
            return MoveToFn(ai, dt, point, distance, run);
        }

        internal static void LookAt(BaseAI ai, UnityEngine.Vector3 point)
        {
            LookAtFn(ai, point);
        }

        internal static void SetAlerted(BaseAI ai, bool alerted)
        {
            // The call is made only when the state would change.
            if (ai.IsAlerted() != alerted) SetAlertedFn(ai, alerted);
        }

        internal static bool HavePath(BaseAI ai, UnityEngine.Vector3 point)
        {
            // When unbound, this returns true, so every point counts as reachable.
            return HavePathFn == null || HavePathFn(ai, point);
        }

        internal static bool CanCircle
        {
            get { return CircleFn != null; }
        }

        internal static void CircleAround(BaseAI ai, float dt, UnityEngine.Vector3 point, float distance)
        {
            // The final argument is always passed as false; CanCircle reports whether this binding
            // exists.
            CircleFn(ai, dt, point, distance, false);
        }

        /// <summary>
        /// These initializers run in the order written when the class is first used, each calling
        /// Field or Method once.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreatureRef = Field<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> TargetStaticRef = Field<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly AccessTools.FieldRef<MonsterAI, ItemDrop> ConsumeTargetRef = Field<MonsterAI, ItemDrop>("m_consumeTarget");
        private static readonly AccessTools.FieldRef<MonsterAI, float> ConsumeSearchTimerRef = Field<MonsterAI, float>("m_consumeSearchTimer");
        private static readonly AccessTools.FieldRef<BaseAI, ZSyncAnimation> AnimatorRef = Field<BaseAI, ZSyncAnimation>("m_animator");
        private static readonly AccessTools.FieldRef<BaseAI, float> TimeSinceHurtRef = Field<BaseAI, float>("m_timeSinceHurt");

        private static readonly Func<BaseAI, float, UnityEngine.Vector3, float, bool, bool> MoveToFn = Method<Func<BaseAI, float, UnityEngine.Vector3, float, bool, bool>>(
            typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(UnityEngine.Vector3), typeof(float), typeof(bool) });
        private static readonly Action<BaseAI, UnityEngine.Vector3> LookAtFn = Method<Action<BaseAI, UnityEngine.Vector3>>(
            typeof(BaseAI), "LookAt", new[] { typeof(UnityEngine.Vector3) });
        private static readonly Action<BaseAI, bool> SetAlertedFn = Method<Action<BaseAI, bool>>(
            typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
        private static readonly Func<BaseAI, UnityEngine.Vector3, bool> HavePathFn = Method<Func<BaseAI, UnityEngine.Vector3, bool>>(
            typeof(BaseAI), "HavePath", new[] { typeof(UnityEngine.Vector3) });
        private static readonly Action<BaseAI, float, UnityEngine.Vector3, float, bool> CircleFn = Method<Action<BaseAI, float, UnityEngine.Vector3, float, bool>>(
            typeof(BaseAI), "RandomMovementArroundPoint", new[] { typeof(float), typeof(UnityEngine.Vector3), typeof(float), typeof(bool) });

        private static readonly Action<MonsterAI, Character> SetTargetFn = Method<Action<MonsterAI, Character>>(
            typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
        private static readonly Func<MonsterAI, float, ItemDrop> FindFoodFn = Method<Func<MonsterAI, float, ItemDrop>>(
            typeof(MonsterAI), "FindClosestConsumableItem", new[] { typeof(float) });
    }
}
