/*
 * Passes carcass lifecycle notifications to in-process subscribers, calling each handler
 * separately so that one which throws is logged and the rest still run. Creation and stage changes
 * are then forwarded by id to DeadRemainApi. Load and unload are not forwarded.
 */
using System;

namespace TheDeadRemain
{
    /// <summary>
    /// In-process events for other mods.
    ///
    /// These are raised before DeadRemainApi's own events: subscribers to those see only a carcass id, and
    /// these hand over the Carcass itself.
    /// </summary>
    internal static class CarcassEvents
    {
        internal static event Action<Carcass> Created;
        internal static event Action<Carcass> Loaded;
        internal static event Action<Carcass> Unloaded;
        internal static event Action<Carcass> StageChanged;

        internal static void RaiseCreated(Carcass carcass)
        {
            Raise(Created, carcass, "created");
            // This runs after the Carcass handlers, so they see the new carcass before API
            // subscribers hear its id.
            DeadRemainApi.RaiseCreated(carcass.Id);
        }

        internal static void RaiseLoaded(Carcass carcass) => Raise(Loaded, carcass, "loaded");

        internal static void RaiseUnloaded(Carcass carcass) => Raise(Unloaded, carcass, "unloaded");

        internal static void RaiseStageChanged(Carcass carcass)
        {
            Raise(StageChanged, carcass, "stage");
            DeadRemainApi.RaiseStageChanged(carcass.Id);
        }

        /// <summary>
        /// Walks the invocation list by hand, because invoking the multicast delegate directly
        /// would stop at the first exception. With no subscribers or a null carcass it does
        /// nothing.
        /// </summary>
        private static void Raise(Action<Carcass> handlers, Carcass carcass, string name)
        {
            if (handlers == null || carcass == null)
            {
                return;
            }

            Delegate[] list = handlers.GetInvocationList();
            for (int i = 0; i < list.Length; i++)
            {
                try
                {
                    ((Action<Carcass>)list[i])(carcass);
                }
                catch (Exception e)
                {
                    // The key joins the event name and the handler's method name, so repeated
                    // failures of one handler share one key.
                    Plugin.LogOnce(
                        "event-" + name + "-" + list[i].Method.Name,
                        "The Dead Remain: a '" + name + "' handler (" + list[i].Method.DeclaringType + "." + list[i].Method.Name +
                        ") threw (" + e.GetType().Name + ": " + e.Message + ").\n" + e.StackTrace);
                }
            }
        }
    }
}
