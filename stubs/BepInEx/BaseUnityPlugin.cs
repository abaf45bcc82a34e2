// Stand-in for BepInEx's BaseUnityPlugin: a MonoBehaviour with its Info, Config and Logger.
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        // AddComponent calls Awake at once, so all three are set here, from the plugin the
        // Chainloader is loading.
        protected BaseUnityPlugin()
        {
            Info = Chainloader.Loading;
            Info.Instance = this;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(Info.Metadata.Name);
        }
    }
}
