// Stand-in for UnityEngine's Bounds: an axis-aligned box kept as centre and half size.
using System;

namespace UnityEngine;

public struct Bounds
{
    private Vector3 _center;
    private Vector3 _extents;

    public Bounds(Vector3 center, Vector3 size) { _center = center; _extents = size * 0.5f; }

    public Vector3 center { get => _center; set => _center = value; }
    public Vector3 extents { get => _extents; set => _extents = value; }
    public Vector3 size { get => _extents * 2f; set => _extents = value * 0.5f; }
    public Vector3 min => _center - _extents;
    public Vector3 max => _center + _extents;

    private void SetMinMax(Vector3 lo, Vector3 hi)
    {
        _extents = (hi - lo) * 0.5f;
        _center = lo + _extents;
    }

    public void Encapsulate(Vector3 point)
    {
        Vector3 lo = min, hi = max;
        SetMinMax(new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z)),
                  Vector3.Max(hi, point));
    }

    public void Encapsulate(Bounds other)
    {
        Encapsulate(other.min);
        Encapsulate(other.max);
    }

    /// <summary>
    /// Whether the ray meets the box ahead of its origin; distance is where it enters, along the
    /// ray's unit direction (zero when the origin is inside).
    /// </summary>
    public bool IntersectRay(Ray ray, out float distance)
    {
        float near = 0f, far = float.MaxValue;
        Vector3 o = ray.origin, d = ray.direction, lo = min, hi = max;
        distance = 0f;
        for (int axis = 0; axis < 3; axis++)
        {
            float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
            float da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
            float la = axis == 0 ? lo.x : axis == 1 ? lo.y : lo.z;
            float ha = axis == 0 ? hi.x : axis == 1 ? hi.y : hi.z;
            if (Math.Abs(da) < 1e-12f)
            {
                // Parallel to this slab: a miss unless the origin lies between its faces.
                if (oa < la || oa > ha) return false;
                continue;
            }
            float t1 = (la - oa) / da, t2 = (ha - oa) / da;
            if (t1 > t2) (t1, t2) = (t2, t1);
            near = Math.Max(near, t1);
            far = Math.Min(far, t2);
            if (near > far) return false;
        }
        distance = near;
        return true;
    }
}
