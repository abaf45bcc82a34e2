// Stand-in for UnityEngine's yield instructions: what a coroutine waits for (EngineLoop reads them).
namespace UnityEngine
{
    // Counts wall-clock time (Time.realtimeSinceStartup), not game time.
    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;

        public WaitForSecondsRealtime(float time) => Seconds = time;
    }

    public sealed class WaitForFixedUpdate
    {
    }

    public sealed class WaitForEndOfFrame
    {
    }
}
