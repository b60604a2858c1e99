// Stand-in for HarmonyX's Harmony.UnpatchSelf (BepInEx's Harmony fork), missing from Lib.Harmony 2.4.3. Not HarmonyX.
namespace HarmonyLib
{
    public static partial class HarmonyXCompat
    {
        /// <summary>Removes only the patches made under this instance's own id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
