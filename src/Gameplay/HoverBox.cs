using UnityEngine;

namespace WolfRiding.Gameplay;

internal sealed class HoverBox
{
    public readonly GameObject Target;
    public readonly Transform Frame;
    public readonly Bounds Box;

    public HoverBox(GameObject target, Transform frame, Bounds box) { Target = target; Frame = frame; Box = box; }
    public float Hit(Ray world)
    {
        if (Target == null || Frame == null || !Target.activeInHierarchy) return -1f;
        var m = Frame.worldToLocalMatrix;
        Vector3 d = m.MultiplyVector(world.direction);
        float scale = d.magnitude;
        // A degenerate scale would make the later division blow up, so it counts as a miss.
        if (scale < 1e-6f) return -1f;
        var r = new Ray(m.MultiplyPoint3x4(world.origin), d);
        // Ray normalizes d, so distance is in local units; dividing by scale converts it to world distance
        // along the view ray.
        return Box.IntersectRay(r, out float distance) ? distance / scale : -1f;
    }
}
