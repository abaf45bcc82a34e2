// Stand-in for BepInEx's Paths: where the plugins' config files live (the host may point it elsewhere).
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
