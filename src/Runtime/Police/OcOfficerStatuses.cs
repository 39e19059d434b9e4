namespace OrganizedCrime.Runtime;

/// <summary>
/// Result of every officer-world call. Ok is the only success; the others say why the roster should
/// wait (NotReady), give up on a handle (InvalidHandle), or rebuild its template (TemplateFault).
/// </summary>
public enum OcOfficerWorldStatus
{
    Ok = 0,
    Failed = 1,
    InvalidHandle = 2,
    NotReady = 3,
    NotHost = 4,
    Rejected = 5,
    TemplateFault = 6,
}

/// <summary>
/// Where a roster slot is in its life. Requested is the default, because a new slot starts out
/// waiting for its first spawn attempt.
/// </summary>
public enum OcOfficerSlotState
{
    Requested = 0,
    Spawning = 1,
    Active = 2,
    KnockedOut = 3,
    Failed = 4,
}

/// <summary>
/// Answer to a slot request. Only Accepted hands out a handle; the refusals leave the roster as it
/// was. The names travel as text in QA output, so no member is an alias of another.
/// </summary>
public enum OcOfficerRequestStatus
{
    Accepted = 0,
    RefusedInvalid = 1,
    RefusedCap = 2,
    RefusedNotHost = 3,
    RefusedDisposed = 4,
}

/// <summary>Answer to binding a slot's clone to a checkpoint.</summary>
public enum OcOfficerBindStatus
{
    Ok = 0,
    Disposed = 1,
    InvalidCheckpoint = 2,
    SlotNotActive = 3,
    NotHost = 4,
    WorldFailed = 5,
}

/// <summary>
/// Which checkpoint an officer's checkpoint duty points at: none, the OC blockade it was bound to,
/// some other (native) checkpoint, or Unknown when the OC checkpoint could not be compared.
/// </summary>
public enum OcCheckpointKind
{
    Unknown = 0,
    None = 1,
    OwnedBlockade = 2,
    OtherCheckpoint = 3,
}

/// <summary>The checkpoint duty of an officer as read back for diagnostics.</summary>
public sealed record OcOfficerCheckpointDetail(bool Enabled, bool Active, string Assigned, OcCheckpointKind Kind);

/// <summary>
/// The enabled behaviours of an officer, highest first as the stack lists them, the active one's
/// name and its checkpoint duty: enough to tell why a bound officer is not standing its post.
/// </summary>
public sealed record OcOfficerBehaviourDiagnostics(
    System.Collections.Generic.IReadOnlyList<OcOfficerBehaviourInfo> EnabledTopFirst,
    string ActiveName,
    OcOfficerCheckpointDetail Checkpoint);
