using System;
using HarmonyLib;
using UnityEngine;

namespace TheDeadRemain
{
    // The game-side hooks: where a dying creature becomes a carcass, and the two that
    // keep the vanilla ragdoll's life-support from killing it.
    internal static class CarcassHooks
    {
        // Character.OnDeath has no parameters, so a finalizer cannot get at Ragdoll.Setup's
        // arguments. Instead: note which creature is going down, and let the Setup postfix
        // (which runs right after, inside the same OnDeath) turn it into a carcass.
        internal static Character DyingCharacter;

        internal static void Install(Harmony harmony)
        {
            // The finalizer clears DyingCharacter whether OnDeath returns or throws, so a later
            // Setup never sees a creature left over from an earlier death.
            TdrPatches.TryPatch(harmony, "death context", AccessTools.Method(typeof(Character), "OnDeath", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(CarcassHooks), nameof(OnDeathPrefix)),
                postfix: null,
                finalizer: new HarmonyMethod(typeof(CarcassHooks), nameof(OnDeathFinalizer)));

            // This argument list must match the Setup overload exactly; if it doesn't, the lookup
            // yields null and TryPatch records "carcass create" as off.
            TdrPatches.TryPatch(harmony, "carcass create",
                AccessTools.Method(typeof(Ragdoll), "Setup", new[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(CharacterDrop), typeof(int), typeof(bool) }),
                prefix: null,
                postfix: new HarmonyMethod(typeof(CarcassHooks), nameof(SetupPostfix)));

            TdrPatches.TryPatch(harmony, "carcass load", AccessTools.Method(typeof(Ragdoll), "Awake", Type.EmptyTypes),
                prefix: null,
                postfix: new HarmonyMethod(typeof(CarcassHooks), nameof(AwakePostfix)));

            // A marked carcass cancels its own scheduled removal.
            TdrPatches.TryPatch(harmony, "carcass keep", AccessTools.Method(typeof(Ragdoll), "DestroyNow", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(CarcassHooks), nameof(DestroyNowPrefix)),
                postfix: null);

            // A frozen carcass takes no FixedUpdate at all and stays put until it is moved.
            TdrPatches.TryPatch(harmony, "frozen physics", AccessTools.Method(typeof(Ragdoll), "FixedUpdate", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(CarcassHooks), nameof(FrozenPrefix)),
                postfix: null);

            // Frozen carcasses skip Start as well.
            TdrPatches.TryPatch(harmony, "frozen start", AccessTools.Method(typeof(Ragdoll), "Start", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(CarcassHooks), nameof(FrozenPrefix)),
                postfix: null);

            // The player's hover pick also finds carcasses.
            TdrPatches.TryPatch(harmony, "fresh hover", AccessTools.Method(typeof(Player), "FindHoverObject", new[] { typeof(GameObject).MakeByRefType(), typeof(Character).MakeByRefType() }),
                prefix: null,
                postfix: new HarmonyMethod(typeof(CarcassHooks), nameof(FindHoverPostfix)));
        }

        private static void OnDeathPrefix(Character __instance)
        {
            DyingCharacter = __instance;
        }

        /// <summary>
        /// A void finalizer with no exception parameter leaves any exception from OnDeath as it
        /// was.
        /// </summary>
        private static void OnDeathFinalizer()
        {
            DyingCharacter = null;
        }

        /// <summary>
        /// Harmony binds characterDrop by parameter name, so it has to keep the name Setup uses.
        /// </summary>
        private static void SetupPostfix(Ragdoll __instance, CharacterDrop characterDrop)
        {
            try
            {
                CarcassFactory.OnRagdollSetup(__instance, characterDrop);
            }
            catch (Exception e)
            {
                // A failed carcass is logged once per session, and the death falls back to the
                // vanilla ragdoll.
                Plugin.LogOnce("ragdoll-setup", "The Dead Remain: making a carcass threw (" + e.GetType().Name + ": " + e.Message
                    + "); that death stays a vanilla ragdoll.\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// This re-attaches Carcass to marked ragdolls as they load. An existing component is
        /// reused, so an object never carries two.
        /// </summary>
        private static void AwakePostfix(Ragdoll __instance)
        {
            try
            {
                if (__instance == null) return;
                ZNetView nview = Reflect.NView(__instance);
                // Without a valid view there is no ZDO to read the marker from.
                if (nview == null || !nview.IsValid()) return;
                // The marker survives save/load on the ZDO; a plain ragdoll has none.
                if (nview.GetZDO().GetInt(ZdoKeys.Marker, 0) <= 0) return;

                Carcass carcass = __instance.GetComponent<Carcass>();
                if (carcass == null)
                {
                    carcass = __instance.gameObject.AddComponent<Carcass>();
                }
                carcass.Init(__instance);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("ragdoll-awake", "The Dead Remain: loading a carcass threw (" + e.GetType().Name + ": " + e.Message + ").\n" + e.StackTrace);
            }
        }

        /// <summary>
        /// Returning false skips vanilla DestroyNow. Unmarked ragdolls, a missing view and any
        /// throw all return true, so those are still removed.
        /// </summary>
        private static bool DestroyNowPrefix(Ragdoll __instance)
        {
            try
            {
                if (__instance == null) return true;
                ZNetView nview = Reflect.NView(__instance);
                if (nview == null || !nview.IsValid()) return true;
                if (nview.GetZDO().GetInt(ZdoKeys.Marker, 0) <= 0) return true; // an ordinary ragdoll

                // Ours to keep: cancel the scheduled removal.
                __instance.CancelInvoke("DestroyNow");
                return false; // skip vanilla
            }
            catch (Exception e)
            {
                Plugin.LogOnce("ragdoll-destroynow", "The Dead Remain: DestroyNow check threw (" + e.Message + ").");
                return true;
            }
        }

        /// <summary>
        /// This prefix serves both FixedUpdate and Start. True lets vanilla run, and a throw also
        /// lets it run.
        /// </summary>
        private static bool FrozenPrefix(Ragdoll __instance)
        {
            try
            {
                return __instance == null || !CarcassRegistry.IsFrozen(__instance);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("ragdoll-frozen", "The Dead Remain: frozen check threw (" + e.Message + ").");
                return true;
            }
        }

        /// <summary>
        /// hover and hoverCreature are bound by name to FindHoverObject's by-ref parameters.
        /// </summary>
        private static void FindHoverPostfix(Player __instance, ref GameObject hover, ref Character hoverCreature)
        {
            try
            {
                // During a drag and on the frame it ends, the local player hovers nothing.
                if ((DragSession.Active || DragSession.EndedThisFrame) && object.ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    hover = null;
                    hoverCreature = null;
                    return;
                }
                // This runs after vanilla and may replace the pick vanilla made.
                CarcassHover.Find(__instance, ref hover, ref hoverCreature);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("hover-find", "The Dead Remain: hover check threw (" + e.Message + ").");
            }
        }
    }
}
