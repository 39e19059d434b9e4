// Stand-in for UnityEngine.Bounds (CoreModule): an axis-aligned box.
namespace UnityEngine;

/// <summary>An axis-aligned box given by its centre and half-size.</summary>
public struct Bounds
{
    public Bounds(Vector3 center, Vector3 size)
    {
        this.center = center;
        extents = size * 0.5f;
    }

    public Vector3 center { get; set; }

    public Vector3 extents { get; set; }

    public Vector3 size => extents * 2f;

    public Vector3 min => center - extents;

    public Vector3 max => center + extents;

    /// <summary>Grows this box to hold both itself and <paramref name="other"/>.</summary>
    public void Encapsulate(Bounds other)
    {
        Encapsulate(other.min);
        Encapsulate(other.max);
    }

    internal void Encapsulate(Vector3 point)
    {
        var low = new Vector3(MathF.Min(min.x, point.x), MathF.Min(min.y, point.y), MathF.Min(min.z, point.z));
        var high = new Vector3(MathF.Max(max.x, point.x), MathF.Max(max.y, point.y), MathF.Max(max.z, point.z));
        center = (low + high) * 0.5f;
        extents = (high - low) * 0.5f;
    }

    /// <summary>The box holding the given points; an empty box at zero when there are none.</summary>
    internal static Bounds Around(IEnumerable<Vector3> points)
    {
        var first = true;
        var bounds = default(Bounds);
        foreach (var point in points)
        {
            if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
            else bounds.Encapsulate(point);
        }
        return bounds;
    }

    /// <summary>The eight corners of a local box taken to world space by a transform.</summary>
    internal static Bounds ToWorld(Transform transform, Vector3 localCenter, Vector3 localSize)
    {
        var half = localSize * 0.5f;
        var corners = new List<Vector3>(8);
        for (var i = 0; i < 8; i++)
        {
            var corner = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
            corners.Add(transform.TransformPoint(localCenter + corner));
        }
        return Around(corners);
    }

    /// <summary>Distance along a ray to where it enters this box (slab test); false when it misses within reach.</summary>
    internal bool IntersectRay(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
    {
        distance = 0f;
        normal = Vector3.zero;
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        var low = min;
        var high = max;
        for (var axis = 0; axis < 3; axis++)
        {
            var o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
            var d = axis == 0 ? direction.x : axis == 1 ? direction.y : direction.z;
            var lo = axis == 0 ? low.x : axis == 1 ? low.y : low.z;
            var hi = axis == 0 ? high.x : axis == 1 ? high.y : high.z;
            if (MathF.Abs(d) < 1e-8f)
            {
                if (o < lo || o > hi) return false;
                continue;
            }
            var t1 = (lo - o) / d;
            var t2 = (hi - o) / d;
            var entryNormal = AxisNormal(axis, d > 0f ? -1f : 1f);
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > near) { near = t1; normal = entryNormal; }
            if (t2 < far) far = t2;
            if (near > far) return false;
        }
        if (far < 0f) return false;
        distance = MathF.Max(near, 0f);
        return distance <= maxDistance;
    }

    private static Vector3 AxisNormal(int axis, float sign) =>
        axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
}
