using System;
using HarmonyLib;
using UnityEngine;

namespace TheDeadRemain {
    // The game side. Each patch is installed through a guarded helper so one failing
    // target does not lose the others:
    //   - Character.OnDeath prefix and finalizer: remember the dying character.
    //   - Ragdoll.Setup postfix: a new ragdoll may become a carcass.
    //   - Ragdoll.Awake postfix: a ragdoll carrying our marker gets the Carcass behaviour.
    //   - Ragdoll.DestroyNow prefix: the vanilla destroy is cancelled for a carcass.
    //   - Ragdoll.FixedUpdate and Start prefixes: skipped for a frozen carcass.
    //   - Player.FindHoverObject postfix: carcass hover.
    internal static class CarcassHooks {

        // The character whose OnDeath is running: set by the prefix, cleared by the finalizer.
        internal static Character DyingCharacter;

        /// <summary>
        /// Each target is looked up by its exact parameter list. If a lookup returns null, TryPatch
        /// logs it and only that feature is turned off.
        /// </summary>
        internal static void Install(Harmony harmony) {
            TdrPatches.TryPatch(harmony, "death context", AccessTools.Method(typeof(Character), "OnDeath", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(CarcassHooks), "OnDeathPrefix"),
                postfix: null,
                finalizer: new HarmonyMethod(typeof(CarcassHooks), "OnDeathFinalizer"));
            TdrPatches.TryPatch(harmony, "carcass create",
                AccessTools.Method(typeof(Ragdoll), "Setup", new Type[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(CharacterDrop), typeof(int), typeof(bool) }, null),
                prefix: null,
                postfix: new HarmonyMethod(typeof(CarcassHooks), "SetupPostfix"));
            TdrPatches.TryPatch(harmony, "carcass load", AccessTools.Method(typeof(Ragdoll), "Awake", Type.EmptyTypes),
                prefix: null,
                postfix: new HarmonyMethod(typeof(CarcassHooks), "AwakePostfix"));
            TdrPatches.TryPatch(harmony, "carcass keep", AccessTools.Method(typeof(Ragdoll), "DestroyNow", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(CarcassHooks), "DestroyNowPrefix"),
                postfix: null);
            TdrPatches.TryPatch(harmony, "frozen physics", AccessTools.Method(typeof(Ragdoll), "FixedUpdate", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(CarcassHooks), "FrozenPrefix"),
                postfix: null);
            TdrPatches.TryPatch(harmony, "frozen start", AccessTools.Method(typeof(Ragdoll), "Start", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(CarcassHooks), "FrozenPrefix"),
                postfix: null);
            TdrPatches.TryPatch(harmony, "fresh hover", AccessTools.Method(typeof(Player), "FindHoverObject", new[] { typeof(GameObject).MakeByRefType(), typeof(Character).MakeByRefType() }),
                prefix: null,
                postfix: new HarmonyMethod(typeof(CarcassHooks), "FindHoverPostfix"));
        }

        /// <summary>
        /// The finalizer runs even if OnDeath throws, so DyingCharacter never outlives the death
        /// call it was set for.
        /// </summary>
        private static void OnDeathPrefix(Character __instance) { DyingCharacter = __instance; }
        private static void OnDeathFinalizer() { DyingCharacter = null; }

        private static void SetupPostfix(Ragdoll __instance, CharacterDrop characterDrop) {
            // An exception here leaves the ragdoll as it was, a normal vanilla one, and does not
            // break the game's death handling.
            try { CarcassFactory.OnRagdollSetup(__instance, characterDrop); }
            catch (Exception e) { Plugin.LogOnce("ragdoll-setup", "The Dead Remain: making a carcass threw (" + e.GetType().Name + ": " + e.Message + "); that death stays a vanilla ragdoll.\n" + e.StackTrace); }
        }

        private static void AwakePostfix(Ragdoll __instance) {
            try {
                if (__instance == null) return;
                ZNetView view = Reflect.NView(__instance);
                if (view == null || !view.IsValid()) return;
                // Only ragdolls whose ZDO carries a positive marker are carcasses. Everything else
                // keeps vanilla behaviour.
                if (view.GetZDO().GetInt(ZdoKeys.Marker, 0) <= 0) return;
                Carcass carcass = __instance.GetComponent<Carcass>();
                // Reuses an existing Carcass component so the same ragdoll is not given two. Init
                // runs either way.
                if (carcass == null) carcass = __instance.gameObject.AddComponent<Carcass>();
                carcass.Init(__instance);
            } catch (Exception e) {
                Plugin.LogOnce("ragdoll-awake", "The Dead Remain: loading a carcass threw (" + e.GetType().Name + ": " + e.Message + ").\n" + e.StackTrace);
            }
        }

        // Our carcasses: the vanilla destroy is off. A non-carcass ragdoll destroys the way
        // it always did.
        private static bool DestroyNowPrefix(Ragdoll __instance) {
            try {
                if (__instance == null) return true;
                ZNetView view = Reflect.NView(__instance);
                if (view == null || !view.IsValid()) return true;
                if (view.GetZDO().GetInt(ZdoKeys.Marker, 0) <= 0) return true;
                // Removes the pending DestroyNow invoke so vanilla does not try to destroy the
                // carcass again. Returning false skips the original destroy.
                __instance.CancelInvoke("DestroyNow");
                return false;
            } catch (Exception e) {
                Plugin.LogOnce("ragdoll-destroynow", "The Dead Remain: DestroyNow check threw (" + e.Message + ").");
                // Returning true on error falls back to the vanilla destroy, so a check failure
                // never leaves a ragdoll that cannot be destroyed.
                return true;
            }
        }

        // A frozen carcass skips the ragdoll's own physics step and Start; any other ragdoll
        // runs as usual.
        private static bool FrozenPrefix(Ragdoll __instance) {
            try {
                return __instance == null || !CarcassRegistry.IsFrozen(__instance);
            } catch (Exception e) {
                Plugin.LogOnce("ragdoll-frozen", "The Dead Remain: frozen check threw (" + e.Message + ").");
                // On error the original method runs, so physics and Start carry on as in vanilla.
                return true;
            }
        }

        // Lets CarcassHover adjust the player's hover target.
        private static void FindHoverPostfix(Player __instance, ref GameObject hover, ref Character hoverCreature) {
            try { CarcassHover.Find(__instance, ref hover, ref hoverCreature); }
            catch (Exception e) { Plugin.LogOnce("hover-find", "The Dead Remain: hover check threw (" + e.Message + ")."); }
        }
    }
}
