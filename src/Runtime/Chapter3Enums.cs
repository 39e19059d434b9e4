/*
 * Defines the int-backed state and status enums the Chapter 3 runtime reports through, plus one
 * class of pursuit-level int constants. Every enum value is numbered explicitly, so the zero
 * member is what an unassigned field or default(T) holds.
 */
#nullable enable annotations
#nullable disable warnings
namespace OrganizedCrime.Runtime
{
    public enum Chapter3ArthurVisitState
    {
        Parked = 0,
        Coming = 1,
        Arrived = 2,
        Leaving = 3,
        AtHq = 4,
    }

    public enum Chapter3BeatingKind
    {
        Scheduled = 0,
        Attack = 1,
    }

    public enum Chapter3BindState
    {
        Binding = 0,
        Bound = 1,
    }

    public enum Chapter3CheckpointWorldStatus
    {
        Ok = 0,
        NotHost = 1,
        NotReady = 2,
        Failed = 3,
        InvalidHandle = 4,
    }

    public enum Chapter3MoneyOutcome
    {
        Applied = 0,
        Short = 1,
        Unavailable = 2,
        NotPayable = 3,
    }

    /// <summary>
    /// This is a static class of int constants rather than an enum, so its values compare directly
    /// with the plain int levels that IChapter3PursuitHold.TryRead and
    /// IChapter3WantedWriter.TrySetArresting hand back.
    /// </summary>
    public static class Chapter3PursuitLevels
    {
        public const int None = 0;
        public const int Arresting = 2;
    }

    public enum Chapter3RuntimePhase
    {
        Detached = 0,
        AwaitingLoad = 1,
        Active = 2,
        Saving = 3,
        Quarantined = 4,
        Disposed = 5,
    }

    /// <summary>
    /// None is zero, so a freshly defaulted reason reads as no rejection.
    /// </summary>
    public enum Chapter3RuntimeRejectReason
    {
        None = 0,
        Inactive = 1,
        ContextPending = 2,
        NotAuthoritative = 3,
        UnsupportedMultiplayer = 4,
        AmbiguousIdentity = 5,
        ContextFaulted = 6,
        IdentityMismatch = 7,
        SidecarLoadFailed = 8,
        SidecarSaveFailed = 9,
        Quarantined = 10,
        Disposed = 11,
        RepositoryUnbound = 12,
        RepositoryPathMismatch = 13,
        RepositoryFaulted = 14,
    }

    public enum Chapter3WalletCredit
    {
        Credited = 0,
        Unavailable = 1,
    }

    public enum Chapter3WalletDebit
    {
        Debited = 0,
        Short = 1,
        Unavailable = 2,
    }
}
