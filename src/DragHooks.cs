/*
 * Changes the local player's movement, pose and actions while a drag is live: speed is capped
 * during walking, running, jumping and crouching are blocked, an attack or teleport ends the drag,
 * the encumbered animation bool is held on, and every player gets hand IK on Awake. Most hooks
 * first check a DragSession flag (Capping, Active or ForcesEncumbered), then compare the instance
 * by reference with the local player, its SEMan or its ZSyncAnimation, so other characters pass
 * through. The speed cap depends on call order: UpdateWalkingPrefix arms walkSpeedArmed,
 * SpeedPostfix acts only while it is armed, and UpdateWalkingPostfix disarms it. Each hook catches
 * its own exceptions, logs once under its own key, and lets vanilla run where it decides.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TheDeadRemain
{
    // The game-side hooks for dragging. They only act while a DragSession is live and
    // only on the local player; everything outside a drag passes through untouched.
    internal static class DragHooks
    {
        /// <summary>
        /// Animator hash of the "encumbered" bool, computed once; SetBoolPrefix compares each
        /// incoming hash against it.
        /// </summary>
        internal static readonly int EncumberedHash = ZSyncAnimation.GetHash("encumbered");
        // Set while the local player's UpdateWalking runs during a capped drag, so the
        // speed cap applies to that call only.
        private static bool walkSpeedArmed;

        /// <summary>
        /// Installs nine guarded patches; one that cannot be found or applied is recorded by
        /// TdrPatches and turns off only that behavior.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            // The prefix and postfix pair bracket UpdateWalking, so walkSpeedArmed can be true
            // only while that call's body runs.
            TdrPatches.TryPatch(harmony, "drag walk speed",
                AccessTools.Method(typeof(Character), "UpdateWalking", new[] { typeof(float) }),
                prefix: new HarmonyMethod(typeof(DragHooks), nameof(UpdateWalkingPrefix)),
                postfix: new HarmonyMethod(typeof(DragHooks), nameof(UpdateWalkingPostfix)));
            // The speed argument is passed by reference, so the postfix can lower the final value
            // in place.
            TdrPatches.TryPatch(harmony, "drag speed cap",
                AccessTools.Method(typeof(SEMan), "ApplyStatusEffectSpeedMods", new[] { typeof(float).MakeByRefType(), typeof(Vector3) }),
                prefix: null,
                postfix: new HarmonyMethod(typeof(DragHooks), nameof(SpeedPostfix)));

            TdrPatches.TryPatch(harmony, "drag no run",
                AccessTools.Method(typeof(Player), "CheckRun", new[] { typeof(Vector3), typeof(float) }),
                prefix: new HarmonyMethod(typeof(DragHooks), nameof(CheckRunPrefix)),
                postfix: null);

            TdrPatches.TryPatch(harmony, "drag no jump",
                AccessTools.Method(typeof(Character), "Jump", new[] { typeof(bool) }),
                prefix: new HarmonyMethod(typeof(DragHooks), nameof(JumpPrefix)),
                postfix: null);

            TdrPatches.TryPatch(harmony, "drag no crouch",
                AccessTools.Method(typeof(Player), "SetCrouch", new[] { typeof(bool) }),
                prefix: new HarmonyMethod(typeof(DragHooks), nameof(SetCrouchPrefix)),
                postfix: null);

            TdrPatches.TryPatch(harmony, "drag attack drop",
                AccessTools.Method(typeof(Humanoid), "StartAttack", new[] { typeof(Character), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(DragHooks), nameof(StartAttackPrefix)),
                postfix: null);

            TdrPatches.TryPatch(harmony, "drag teleport drop",
                AccessTools.Method(typeof(Player), "TeleportTo", new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(DragHooks), nameof(TeleportToPrefix)),
                postfix: null);

            // Anything that would clear the encumbered pose during a drag is turned back on here.
            TdrPatches.TryPatch(harmony, "drag pose",
                AccessTools.Method(typeof(ZSyncAnimation), "SetBool", new[] { typeof(int), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(DragHooks), nameof(SetBoolPrefix)),
                postfix: null);

            TdrPatches.TryPatch(harmony, "drag hand", AccessTools.Method(typeof(Player), "Awake", Type.EmptyTypes),
                prefix: null,
                postfix: new HarmonyMethod(typeof(DragHooks), nameof(PlayerAwakePostfix)));
        }

        /// <summary>
        /// Arms only while DragSession.Capping; when Capping is false the flag is left as the last
        /// postfix or SpeedPostfix set it, which is false.
        /// </summary>
        private static void UpdateWalkingPrefix(Character __instance)
        {
            if (!DragSession.Capping) return;
            try
            {
                // For any character other than the local player this writes false, so a remote
                // character's UpdateWalking disarms the cap.
                walkSpeedArmed = object.ReferenceEquals(__instance, Player.m_localPlayer);
            }
            catch (Exception e)
            {
                walkSpeedArmed = false;
                Plugin.LogOnce("drag-walk", "The Dead Remain: drag walk check threw (" + e.Message + ").");
            }
        }

        /// <summary>
        /// Runs after every UpdateWalking, so a SpeedPostfix call from outside that window never
        /// sees the flag set.
        /// </summary>
        private static void UpdateWalkingPostfix()
        {
            walkSpeedArmed = false;
        }

        private static void SpeedPostfix(SEMan __instance, ref float speed)
        {
            // Consumes the flag, so at most one speed adjustment happens per armed UpdateWalking.
            if (!walkSpeedArmed) return;
            walkSpeedArmed = false;
            try
            {
                // Re-checks Capping and that this SEMan is the local player's, and only ever
                // lowers speed. Example: with SpeedCap 2 and speed 5 the result is 2; with speed
                // 1.5 it stays 1.5.
                if (DragSession.Capping && object.ReferenceEquals(__instance, DragSession.LocalSEMan)
                    && speed > DragSession.SpeedCap)
                {
                    speed = DragSession.SpeedCap;
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-speed", "The Dead Remain: drag speed cap threw (" + e.Message + ").");
            }
        }

        /// <summary>
        /// Returning false with __result false skips vanilla CheckRun and reports the local player
        /// as not running.
        /// </summary>
        private static bool CheckRunPrefix(Player __instance, ref bool __result)
        {
            if (!DragSession.Capping) return true;
            try
            {
                if (!object.ReferenceEquals(__instance, Player.m_localPlayer)) return true;
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-run", "The Dead Remain: drag run check threw (" + e.Message + ").");
                return true;
            }
        }

        private static bool JumpPrefix(Character __instance)
        {
            if (!DragSession.Capping) return true;
            try
            {
                // False skips Jump for the local player; true lets every other character jump as
                // usual.
                return !object.ReferenceEquals(__instance, Player.m_localPlayer);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-jump", "The Dead Remain: drag jump check threw (" + e.Message + ").");
                return true;
            }
        }

        private static void SetCrouchPrefix(Player __instance, ref bool crouch)
        {
            // Only a request to crouch is rewritten; a call with crouch false always passes, so
            // standing up is never blocked.
            if (!crouch || !DragSession.Capping) return;
            try
            {
                if (object.ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    // The argument is rewritten instead of skipping the call, so vanilla SetCrouch
                    // still runs, with false.
                    crouch = false;
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-crouch", "The Dead Remain: drag crouch check threw (" + e.Message + ").");
            }
        }

        // An attack by the local player ends the drag.
        private static void StartAttackPrefix(Humanoid __instance)
        {
            // Gated on Active; the attack itself is never skipped, the drag just ends before
            // vanilla StartAttack runs.
            if (!DragSession.Active) return;
            try
            {
                if (object.ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    DragSession.End("attack");
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-attack", "The Dead Remain: drag attack check threw (" + e.Message + ").");
            }
        }

        // A teleport of the local player ends the drag.
        private static void TeleportToPrefix(Player __instance)
        {
            // The drag ends before vanilla TeleportTo runs; the teleport itself goes ahead.
            if (!DragSession.Active) return;
            try
            {
                if (object.ReferenceEquals(__instance, Player.m_localPlayer))
                {
                    DragSession.End("teleport");
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-teleport", "The Dead Remain: drag teleport check threw (" + e.Message + ").");
            }
        }

        private static void SetBoolPrefix(ZSyncAnimation __instance, int hash, ref bool value)
        {
            // Cheap filters first: only a false write to the encumbered hash while
            // ForcesEncumbered is considered, and only on the local player's ZSyncAnimation is it
            // flipped to true; true writes and other bools pass unchanged.
            if (value || hash != EncumberedHash || !DragSession.ForcesEncumbered) return;
            try
            {
                if (object.ReferenceEquals(__instance, DragSession.LocalZanim))
                {
                    value = true;
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-pose", "The Dead Remain: drag pose check threw (" + e.Message + ").");
            }
        }

        private static void PlayerAwakePostfix(Player __instance)
        {
            try
            {
                // Runs for every Player that wakes, not only the local one, so each player object
                // is handed to HandIk.AddTo.
                HandIk.AddTo(__instance);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-hand", "The Dead Remain: adding the drag hand IK threw (" + e.Message + ").");
            }
        }
    }
}
