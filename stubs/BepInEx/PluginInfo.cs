// Stand-in for BepInEx's PluginInfo: what the Chainloader knows of a loaded plugin.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        // The plugin's assembly file.
        public string Location { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }
    }
}
