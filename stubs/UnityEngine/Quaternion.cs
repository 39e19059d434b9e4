// Stand-in for UnityEngine.Quaternion (CoreModule): rotations with real math, Unity's Euler order
// (z, then x, then y, in degrees).
namespace UnityEngine;

/// <summary>A unit quaternion rotation.</summary>
public struct Quaternion
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    /// <summary>Rotation of z degrees about z, then x about x, then y about y (Unity's order).</summary>
    public static Quaternion Euler(float x, float y, float z)
    {
        var half = Mathf.Deg2Rad * 0.5f;
        var qx = new Quaternion(MathF.Sin(x * half), 0f, 0f, MathF.Cos(x * half));
        var qy = new Quaternion(0f, MathF.Sin(y * half), 0f, MathF.Cos(y * half));
        var qz = new Quaternion(0f, 0f, MathF.Sin(z * half), MathF.Cos(z * half));
        return qy * qx * qz;
    }

    /// <summary>The Euler angles (degrees, each in [0, 360)) that <see cref="Euler(float, float, float)"/> maps back to this rotation.</summary>
    public Vector3 eulerAngles
    {
        get
        {
            var sinX = Math.Clamp(2f * (w * x - y * z), -1f, 1f);
            float ex, ey, ez;
            ex = MathF.Asin(sinX);
            if (MathF.Abs(sinX) < 0.99999f)
            {
                ey = MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y));
                ez = MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z));
            }
            else
            {
                // Gimbal lock: fold the whole turn about the vertical into y.
                ey = MathF.Atan2(-2f * (x * z - w * y), 1f - 2f * (y * y + z * z));
                ez = 0f;
            }
            return new Vector3(Wrap(ex * Mathf.Rad2Deg), Wrap(ey * Mathf.Rad2Deg), Wrap(ez * Mathf.Rad2Deg));
        }
    }

    private static float Wrap(float degrees)
    {
        var wrapped = degrees % 360f;
        return wrapped < 0f ? wrapped + 360f : wrapped + 0f;
    }

    public static Quaternion Inverse(Quaternion q)
    {
        var norm = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        if (norm < 1e-12f) return identity;
        return new Quaternion(-q.x / norm, -q.y / norm, -q.z / norm, q.w / norm);
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    /// <summary>Rotates a point by this rotation.</summary>
    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        var t = 2f * Cross(u, v);
        return v + q.w * t + Cross(u, t);
    }

    private static Vector3 Cross(Vector3 a, Vector3 b) =>
        new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public override string ToString() =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
}
