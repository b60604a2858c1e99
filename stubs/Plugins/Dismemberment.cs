// Stand-in for the optional Dismemberment plug-in's API (another author's), written from its caller src/DragSession.cs,
// which finds the type by name. Not the real plug-in. The type is always findable here; Carrying (false by default)
// answers as an absent plug-in would.
namespace Dismemberment
{
    public static partial class DismembermentApi
    {
        /// <summary>Whether the local player carries a limb (stand-in control).</summary>
        public static bool Carrying;

        public static bool IsLocalPlayerCarrying() => Carrying;
    }
}
