// Stand-in for Jotunn's plugin (Main), its Logger, and the Jotunn.Extensions namespace src/Dev imports.
using HarmonyLib;
using Jotunn.Managers;
using BepInEx;
using BepInEx.Logging;

namespace Jotunn
{
    // The Chainloader loads it before the mods that depend on it.
    [BepInPlugin(ModGuid, "Jotunn", "1.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private void Awake()
        {
            // The custom items reach the game when its ObjectDB wakes.
            new Harmony(ModGuid).Patch(AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.Awake)),
                prefix: new HarmonyMethod(typeof(ItemManager), "RegisterItems"));
        }
    }

    public static class Logger
    {
        private static readonly ManualLogSource Log = new ManualLogSource("Jotunn");

        public static void LogError(object data) => Log.LogError(data);
    }
}

namespace Jotunn.Extensions
{
    // Nothing of it is called; src/Dev only imports the namespace.
    internal static class NamespaceHolder
    {
    }
}
