using Object = UnityEngine.Object;

namespace OrganizedCrime.Runtime.Platform;

// Unity life checks: a destroyed Unity object is not reference-null but
// compares equal to null.
public static class UnityLife
{
    // Alive only when the reference is set and Unity does not report it
    // destroyed; any failure counts as not alive.
    public static bool IsAlive(this Object value)
    {
        try
        {
            // The cast makes != use Unity's overloaded operator, which reports destroyed objects
            // as null.
            return value is not null && value != (Object)null;
        }
        catch
        {
            return false;
        }
    }

    // Plain reference-null check for interface and proxy references.
    public static bool IsUnityNull(object value)
    {
        // Typed as object, == is reference equality here, so destroyed Unity objects are not
        // detected.
        return value is null || value == null;
    }

    public static bool IsUnityNull(Object value)
    {
        return value == (Object)null;
    }
}
