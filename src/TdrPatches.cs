using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace TheDeadRemain
{
    // Installs the hooks and keeps track of which ones took, so the load log can say
    // which hooks are missing.
    internal static class TdrPatches
    {
        /// <summary>
        /// Both lists are keyed by feature label, and IsInstalled looks up that exact string.
        /// </summary>
        private static readonly List<string> Installed = new List<string>();
        private static readonly List<string> Failed = new List<string>();

        public static void Install(Harmony harmony)
        {
            CarcassHooks.Install(harmony);
            DragHooks.Install(harmony);
        }

        // One guarded patch: a missing method (game update) or a signature change costs
        // only this feature, never the load, never a throw into the game.
        internal static bool TryPatch(Harmony harmony, string feature, MethodBase target, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod finalizer = null)
        {
            // A failed lookup is recorded as off without calling Patch.
            if (target == null)
            {
                Failed.Add(feature);
                Plugin.Log.LogWarning("The Dead Remain: hook for '" + feature + "' not found in this Valheim build; that feature is off.");
                return false;
            }
            try
            {
                harmony.Patch(target, prefix: prefix, postfix: postfix, finalizer: finalizer);
                Installed.Add(feature);
                return true;
            }
            catch (Exception e)
            {
                // A throw from Patch is caught here, so the load continues with the other hooks.
                Failed.Add(feature);
                Plugin.Log.LogWarning("The Dead Remain: could not patch " + target.DeclaringType + "." + target.Name + " for '" + feature + "': " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The match is exact and case-sensitive against the label passed to TryPatch.
        /// </summary>
        internal static bool IsInstalled(string feature)
        {
            return Installed.Contains(feature);
        }

        /// <summary>
        /// Example: "drag no run, drag no jump (off: fresh hover)".
        /// </summary>
        public static string Summary()
        {
            string result = string.Join(", ", Installed.ToArray());
            if (Failed.Count > 0)
            {
                result += " (off: " + string.Join(", ", Failed.ToArray()) + ")";
            }
            return result;
        }
    }
}
