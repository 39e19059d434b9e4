namespace OrganizedCrime.Model;

/// <summary>
/// A plain float position, free of Unity, so the HQ model can be saved, compared and tested.
/// </summary>
public readonly record struct SyndicateHqVector3(float X, float Y, float Z)
{
    /// <summary>
    /// A NaN or infinite axis means the position was never read properly and must not be used as
    /// a marker or a place to move the player to.
    /// </summary>
    public bool IsFinite => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
}

/// <summary>
/// What identifies the HQ door in a scene: the Nightclub shell it belongs to, the door object's
/// path under that shell, and where it stands. Two reads of the same door compare equal.
/// </summary>
public sealed record SyndicateHqDoorFingerprint(
    string ShellPath,
    string DoorPath,
    SyndicateHqVector3 Position);
