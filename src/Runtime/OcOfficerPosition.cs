namespace OrganizedCrime.Runtime;

// Where an officer stands: a world position plus a yaw IN DEGREES. This type has NO game type in it so it stays
// testable without the game assemblies loaded.
public readonly record struct OcOfficerPosition(float X, float Y, float Z, float YawDegrees)
{
    /// <summary>
    /// Yaw defaults to 0 degrees.
    /// </summary>
    public OcOfficerPosition(float x, float y, float z) : this(x, y, z, 0f) { }

    // A single NaN or infinite component makes the position meaningless.
    public bool IsFinite => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z) && float.IsFinite(YawDegrees);

    // Euclidean distance in metres.
    public double DistanceTo(OcOfficerPosition other)
    {
        // Widened to double before subtracting to limit float rounding. Yaw plays no part in the
        // distance.
        var dx = (double)X - other.X;
        var dy = (double)Y - other.Y;
        var dz = (double)Z - other.Z;
        return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }
}
