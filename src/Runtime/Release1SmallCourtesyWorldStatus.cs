namespace OrganizedCrime.Runtime;

/// <summary>
/// Outcome of a read of the Release 1 world. Ready is the only success, so a value read under any
/// other status is never used.
/// </summary>
public enum Release1SmallCourtesyWorldReadStatus
{
    Ready,
    Unavailable
}

/// <summary>
/// Outcome of a change to the Release 1 world. Ambiguous means the change may or may not have
/// happened, so a caller holds rather than repeating or paying it.
/// </summary>
public enum Release1SmallCourtesyWorldMutationStatus
{
    Applied,
    Rejected,
    Ambiguous,
    Unavailable
}
