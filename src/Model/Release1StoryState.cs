namespace OrganizedCrime.Model;

/// <summary>
/// The fixed order of the Release 1 missions. Story state keeps one record per key in this order,
/// so a mission's index is the same in every save.
/// </summary>
public static class Release1MissionCatalog
{
    public static IReadOnlyList<string> Keys { get; } =
    [
        "release1.small-courtesy",
        "release1.wrong-address",
        "release1.room-with-no-name",
        "release1.short-notice",
        "release1.keep-the-lights-off",
        "release1.the-envelope",
        "release1.chief-campbell"
    ];

    /// <summary>Returns -1 for a key that is not in the catalog, so callers bounds-check it.</summary>
    public static int IndexOf(string missionKey)
    {
        for (var index = 0; index < Keys.Count; index++)
        {
            if (string.Equals(Keys[index], missionKey, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }
}

/// <summary>
/// One mission's place on the story path. Attempt starts at 1 and grows with each reoffer,
/// make-good and recovery, so receipts and assignments of earlier attempts stay apart.
/// </summary>
public sealed record Release1MissionRecord(
    string MissionKey,
    Release1MissionState State,
    int Attempt,
    Release1MissionOutcome Outcome,
    Release1RecoveryMode RecoveryMode)
{
    public static Release1MissionRecord Initial(string missionKey) =>
        new(missionKey, Release1MissionState.Locked, 1, Release1MissionOutcome.None, Release1RecoveryMode.None);
}

/// <summary>
/// A receipt of an applied story command. A command replayed with the same receipt and the same
/// correlation is idempotent; the same receipt with anything else is a duplicate.
/// </summary>
public sealed record Release1StoryReceipt(
    string ReceiptId,
    string CorrelationId,
    string MissionKey,
    int Attempt,
    Release1TransitionKind Kind);

/// <summary>
/// The whole Release 1 story of one player: mission records, applied receipts, and each mission's
/// assignments and per-attempt progress. Revision grows with every change, so the sidecar store
/// can refuse a stale write.
/// </summary>
public sealed record Release1StoryState(
    string PlayerId,
    long Revision,
    bool Recognized,
    Release1RelationshipState Relationship,
    IReadOnlyList<Release1MissionRecord> Missions,
    IReadOnlyList<Release1StoryReceipt> Receipts)
{
    public IReadOnlyList<Release1SmallCourtesyAssignment> SmallCourtesyAssignments { get; init; } = [];
    public IReadOnlyList<Release1WrongAddressAssignment> WrongAddressAssignments { get; init; } = [];
    public IReadOnlyList<Release1RoomWithNoNameAssignment> RoomWithNoNameAssignments { get; init; } = [];
    public IReadOnlyList<Release1ShortNoticeAssignment> ShortNoticeAssignments { get; init; } = [];
    public IReadOnlyList<Release1KeepTheLightsOffAssignment> KeepTheLightsOffAssignments { get; init; } = [];
    public IReadOnlyList<Release1TheEnvelopeAssignment> TheEnvelopeAssignments { get; init; } = [];
    public IReadOnlyList<Release1WrongAddressProgress> WrongAddressProgress { get; init; } = [];
    public IReadOnlyList<Release1RoomWithNoNameProgress> RoomWithNoNameProgress { get; init; } = [];
    public IReadOnlyList<Release1ShortNoticeProgress> ShortNoticeProgress { get; init; } = [];
    public IReadOnlyList<Release1KeepTheLightsOffProgress> KeepTheLightsOffProgress { get; init; } = [];
    public IReadOnlyList<Release1TheEnvelopeProgress> TheEnvelopeProgress { get; init; } = [];

    /// <summary>A new story: every mission Locked at attempt 1, nothing recognized yet.</summary>
    public static Release1StoryState CreateInitial(string playerId) =>
        new(
            playerId,
            0,
            false,
            Release1RelationshipState.Unstarted,
            Release1MissionCatalog.Keys.Select(Release1MissionRecord.Initial).ToArray(),
            []);

    /// <summary>
    /// Throws ArgumentException for a state that must never be stored: a missing player, missions
    /// out of catalog order, a repeated receipt, an invalid assignment or progress, or two entries
    /// for one attempt.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(PlayerId)) throw new ArgumentException("Story state had no player id.");
        if (Revision < 0) throw new ArgumentException("Story revision was negative.");
        if (Missions is null || Missions.Count != Release1MissionCatalog.Keys.Count)
            throw new ArgumentException("Story state did not hold one record per catalog mission.");
        for (var index = 0; index < Missions.Count; index++)
        {
            var mission = Missions[index] ?? throw new ArgumentException("Story mission record was null.");
            if (!string.Equals(mission.MissionKey, Release1MissionCatalog.Keys[index], StringComparison.Ordinal))
                throw new ArgumentException($"Story mission {index} was not {Release1MissionCatalog.Keys[index]}.");
            if (mission.Attempt < 1) throw new ArgumentException($"Story mission {mission.MissionKey} had attempt {mission.Attempt}.");
            if (!Enum.IsDefined(mission.State)) throw new ArgumentException($"Story mission {mission.MissionKey} had an unknown state.");
        }

        if (Receipts is null) throw new ArgumentException("Story receipts were null.");
        if (Receipts.Any(receipt => receipt is null || string.IsNullOrWhiteSpace(receipt.ReceiptId)))
            throw new ArgumentException("Story receipt had no id.");
        if (Receipts.Select(receipt => receipt.ReceiptId).Distinct(StringComparer.Ordinal).Count() != Receipts.Count)
            throw new ArgumentException("Story receipt ids were repeated.");

        ValidateAttempts(SmallCourtesyAssignments, "release1.small-courtesy", a => a.MissionKey, a => a.Attempt, a => a.Validate());
        ValidateAttempts(WrongAddressAssignments, "release1.wrong-address", a => a.MissionKey, a => a.Attempt, a => a.Validate());
        ValidateAttempts(RoomWithNoNameAssignments, "release1.room-with-no-name", a => a.MissionKey, a => a.Attempt, a => a.Validate());
        ValidateAttempts(ShortNoticeAssignments, "release1.short-notice", a => a.MissionKey, a => a.Attempt, a => a.Validate());
        ValidateAttempts(KeepTheLightsOffAssignments, "release1.keep-the-lights-off", a => a.MissionKey, a => a.Attempt, a => a.Validate());
        ValidateAttempts(TheEnvelopeAssignments, "release1.the-envelope", a => a.MissionKey, a => a.Attempt, a => a.Validate());
        ValidateAttempts(WrongAddressProgress, null, _ => null, p => p.Attempt, p => p.Validate());
        ValidateAttempts(RoomWithNoNameProgress, null, _ => null, p => p.Attempt, p => p.Validate());
        ValidateAttempts(ShortNoticeProgress, null, _ => null, p => p.Attempt, p => p.Validate());
        ValidateAttempts(KeepTheLightsOffProgress, null, _ => null, p => p.Attempt, p => p.Validate());
        ValidateAttempts(TheEnvelopeProgress, null, _ => null, p => p.Attempt, p => p.Validate());
    }

    private static void ValidateAttempts<T>(
        IReadOnlyList<T> items,
        string? missionKey,
        Func<T, string?> key,
        Func<T, int> attempt,
        Action<T> validate)
    {
        if (items is null) throw new ArgumentException("Story list was null.");
        var seen = new HashSet<int>();
        foreach (var item in items)
        {
            if (item is null) throw new ArgumentException("Story list held a null entry.");
            validate(item);
            if (missionKey is not null && !string.Equals(key(item), missionKey, StringComparison.Ordinal))
                throw new ArgumentException($"Assignment for {key(item)} was stored under {missionKey}.");
            if (!seen.Add(attempt(item)))
                throw new ArgumentException($"Attempt {attempt(item)} was stored twice.");
        }
    }

    /// <summary>
    /// Lists compare by content, so a state read back from the sidecar equals the state that was
    /// written, and the store can tell a replay from a conflict.
    /// </summary>
    public bool Equals(Release1StoryState? other) =>
        other is not null
        && PlayerId == other.PlayerId
        && Revision == other.Revision
        && Recognized == other.Recognized
        && Relationship == other.Relationship
        && Missions.SequenceEqual(other.Missions)
        && Receipts.SequenceEqual(other.Receipts)
        && SmallCourtesyAssignments.SequenceEqual(other.SmallCourtesyAssignments)
        && WrongAddressAssignments.SequenceEqual(other.WrongAddressAssignments)
        && RoomWithNoNameAssignments.SequenceEqual(other.RoomWithNoNameAssignments)
        && ShortNoticeAssignments.SequenceEqual(other.ShortNoticeAssignments)
        && KeepTheLightsOffAssignments.SequenceEqual(other.KeepTheLightsOffAssignments)
        && TheEnvelopeAssignments.SequenceEqual(other.TheEnvelopeAssignments)
        && WrongAddressProgress.SequenceEqual(other.WrongAddressProgress)
        && RoomWithNoNameProgress.SequenceEqual(other.RoomWithNoNameProgress)
        && ShortNoticeProgress.SequenceEqual(other.ShortNoticeProgress)
        && KeepTheLightsOffProgress.SequenceEqual(other.KeepTheLightsOffProgress)
        && TheEnvelopeProgress.SequenceEqual(other.TheEnvelopeProgress);

    public override int GetHashCode() => HashCode.Combine(PlayerId, Revision);
}
