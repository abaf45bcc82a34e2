// Stand-in for UnityEngine's Time: game time advanced by EngineLoop, real time from the wall clock.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; } = 0.02f;

        public static float fixedDeltaTime { get; internal set; } = 0.02f;

        public static int frameCount { get; internal set; }

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }
}
