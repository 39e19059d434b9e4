namespace OrganizedCrime.Persistence;

/// <summary>
/// Shared outcome record for <c>IChapter3SaveRepository.Save</c> and
/// <c>IChapter3SaveRepository.Clear</c>. Keeping one type keeps the
/// repository unit tests' assertion code uniform across the two operations.
/// </summary>
public sealed record Chapter3StoreUpdateResult(
    bool Succeeded,
    Chapter3StoreUpdateStatus Status,
    Chapter3SaveEnvelope? Envelope,
    Chapter3StoreFailureReason FailureReason,
    string Message);
