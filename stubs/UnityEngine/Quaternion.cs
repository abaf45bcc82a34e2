// Stand-in for UnityEngine's Quaternion: rotations in Unity's left-handed frame, Euler in Z-X-Y order.
using System;

namespace UnityEngine;

public struct Quaternion
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    internal static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        Vector3 n = axis.normalized;
        float h = angle * Mathf.Deg2Rad * 0.5f;
        float s = (float)Math.Sin(h);
        return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(h));
    }

    // Z first, then X, then Y (each about the fixed world axes).
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

    /// <summary>
    /// Angles in degrees (0..360) that Euler turns back into this rotation; pitch stays within
    /// ±90 and, facing straight up or down, the roll is folded into the yaw.
    /// </summary>
    public Vector3 eulerAngles
    {
        get
        {
            Matrix4x4 m = Matrix4x4.Rotate(this);
            // The pitch from its sine and cosine together stays exact near ±90.
            float cx = (float)Math.Sqrt(m.m02 * m.m02 + m.m22 * m.m22);
            float ax = (float)Math.Atan2(-m.m12, cx);
            float ay, az;
            if (cx > 1e-4f)
            {
                ay = (float)Math.Atan2(m.m02, m.m22);
                az = (float)Math.Atan2(m.m10, m.m11);
            }
            else
            {
                ay = (float)Math.Atan2(-m.m20, m.m00);
                az = 0f;
            }
            return new Vector3(Wrap(ax * Mathf.Rad2Deg), Wrap(ay * Mathf.Rad2Deg), Wrap(az * Mathf.Rad2Deg));
        }
    }

    private static float Wrap(float degrees)
    {
        degrees %= 360f;
        if (degrees < 0f) degrees += 360f;
        // A tiny negative angle rounds up to 360, and adding zero turns -0 into 0.
        return degrees >= 360f ? 0f : degrees + 0f;
    }

    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

    /// <summary>
    /// The rotation whose +z is forward and whose +y leans toward up; a zero forward gives identity,
    /// and an up along forward picks some other up.
    /// </summary>
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        Vector3 f = forward.normalized;
        if (f.sqrMagnitude < 0.5f) return identity;
        Vector3 r = Vector3.Cross(upwards, f);
        if (r.sqrMagnitude < 1e-12f) r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.forward, f);
        r = r.normalized;
        Vector3 u = Vector3.Cross(f, r);
        var m = Matrix4x4.identity;
        m.m00 = r.x; m.m10 = r.y; m.m20 = r.z;
        m.m01 = u.x; m.m11 = u.y; m.m21 = u.z;
        m.m02 = f.x; m.m12 = f.y; m.m22 = f.z;
        return m.rotation;
    }

    public static Quaternion Inverse(Quaternion q)
    {
        float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        return n > 0f ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
    }

    internal static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

    /// <summary>The angle in degrees of the turn from a to b.</summary>
    public static float Angle(Quaternion a, Quaternion b)
    {
        float d = Math.Min(Math.Abs(Dot(a, b)), 1f);
        return d > 0.999999f ? 0f : (float)Math.Acos(d) * 2f * Mathf.Rad2Deg;
    }

    // Turns from toward to by at most maxDegreesDelta, stopping on it.
    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
    {
        float angle = Angle(from, to);
        return angle == 0f ? to : Slerp(from, to, Math.Min(1f, maxDegreesDelta / angle));
    }

    /// <summary>Turns from a toward b by the share t (clamped to 0..1), the short way round.</summary>
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
    {
        t = Mathf.Clamp01(t);
        float d = Dot(a, b);
        if (d < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
        float wa, wb;
        if (d > 0.9995f)
        {
            wa = 1f - t;
            wb = t;
        }
        else
        {
            float theta = (float)Math.Acos(d);
            float s = (float)Math.Sin(theta);
            wa = (float)Math.Sin((1f - t) * theta) / s;
            wb = (float)Math.Sin(t * theta) / s;
        }
        var q = new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
        float n = (float)Math.Sqrt(Dot(q, q));
        return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
    }

    // a * b applies b first, then a.
    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        // v + 2w(u × v) + 2u × (u × v), with u the vector part.
        var u = new Vector3(q.x, q.y, q.z);
        Vector3 t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }
}
