// Stand-in for UnityEngine's Random: one shared generator with a fixed seed, so runs repeat.
namespace UnityEngine;

public static class Random
{
    private static readonly System.Random Generator = new System.Random(1);

    public static float value => (float)Generator.NextDouble();

    // The int form excludes max, the float form includes it, as in Unity.
    public static int Range(int min, int max) => max > min ? Generator.Next(min, max) : min;
    public static float Range(float min, float max) => min + (max - min) * value;

    public static Vector3 insideUnitSphere
    {
        get
        {
            Vector3 p;
            do p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
            while (p.sqrMagnitude > 1f);
            return p;
        }
    }
}
