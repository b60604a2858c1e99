/*
 * Installs the Harmony patches one target at a time, recording each feature name as installed or
 * failed so that a missing or throwing target leaves the rest in place. Install hands off to
 * CarcassHooks.Install, which calls TryPatch once per target; IsInstalled and Summary read the two
 * lists afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace TheDeadRemain {

    // The Harmony patches, installed through a guarded helper so a game update that moves
    // or renames one target leaves the others installed and the failure logged.
    internal static class TdrPatches {
        private static readonly List<string> Installed = new List<string>();
        private static readonly List<string> Failed = new List<string>();

        public static void Install(Harmony harmony) {
            CarcassHooks.Install(harmony);
        }

        /// <summary>
        /// A null target is logged and counted as failed without calling Harmony. An exception from
        /// Patch is caught the same way. Returns true only when Patch completed.
        /// </summary>
        internal static bool TryPatch(Harmony harmony, string feature, MethodBase target,
            HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod finalizer = null) {
            if (target == null) {
                Failed.Add(feature);
                Plugin.Log.LogWarning("The Dead Remain: hook for '" + feature + "' not found in this Valheim build; that feature is off.");
                return false;
            }
            try {
                // The null argument is the transpiler slot.
                harmony.Patch(target, prefix, postfix, null, finalizer);
                Installed.Add(feature);
                return true;
            } catch (Exception e) {
                Failed.Add(feature);
                Plugin.Log.LogWarning("The Dead Remain: could not patch " + target.DeclaringType?.ToString() + "." + target.Name + " for '" + feature + "': " + e.Message);
                return false;
            }
        }

        internal static bool IsInstalled(string feature) { return Installed.Contains(feature); }

        /// <summary>
        /// Example: installed "death context", "carcass create" and failed "fresh hover" give
        /// "death context, carcass create (off: fresh hover)".
        /// </summary>
        public static string Summary() {
            string text = string.Join(", ", Installed.ToArray());
            if (Failed.Count > 0) text += " (off: " + string.Join(", ", Failed.ToArray()) + ")";
            return text;
        }
    }
}
