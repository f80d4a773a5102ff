// Stand-in for the one member the plugin uses from HarmonyX, BepInEx's fork of Harmony, which no registry here
// serves: not the real thing. The plugin otherwise runs on the real Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes every patch this Harmony instance made.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
