// Stand-in for the host: HarmonyX's UnpatchSelf, which BepInEx's Harmony has and Lib.Harmony
// lacks. Harmony itself is the real package.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch this Harmony instance made.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
