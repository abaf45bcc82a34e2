// Stand-in for HarmonyX's one extra member that the plugin calls: UnpatchSelf on a Harmony instance.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // Removes only the patches made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
