namespace OrganizedCrime.Persistence;

/// <summary>
/// Outcome of <see cref="Chapter3SavePath.TryCreate"/>. On success the
/// reason is <see cref="Chapter3SavePathFailureReason.None"/> and the
/// message is empty.
/// </summary>
public sealed record Chapter3SavePathResult(
    bool Succeeded,
    Chapter3SavePathFailureReason Reason,
    string Message)
{
    /// <summary>
    /// Success always carries reason None and an empty message, so callers can branch on Succeeded
    /// alone.
    /// </summary>
    public static Chapter3SavePathResult Success() =>
        new(true, Chapter3SavePathFailureReason.None, string.Empty);

    /// <summary>
    /// Failure always sets Succeeded to false; the caller supplies the reason and message.
    /// </summary>
    public static Chapter3SavePathResult Failure(Chapter3SavePathFailureReason reason, string message) =>
        new(false, reason, message);
}
