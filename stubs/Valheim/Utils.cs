// Stand-in for the game's Utils: small helpers on names, distances and the camera.
using UnityEngine;

public static class Utils
{
    private static string s_saveDataPath;

    // "Wolf(Clone)" is a copy of "Wolf".
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    // Where the game keeps its saves.
    public static void SetSaveDataPath(string path) => s_saveDataPath = path;

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static Camera GetMainCamera() => Camera.main;
}
