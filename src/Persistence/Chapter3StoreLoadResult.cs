namespace OrganizedCrime.Persistence;

/// <summary>
/// Outcome of <c>IChapter3SaveRepository.Load</c>. Distinguishes "no sidecar
/// yet" from "loaded", "empty", "invalid", "unreadable", and unexpected-bug
/// paths. <see cref="Succeeded"/> is <c>true</c> when the file read
/// successfully and the envelope parsed at the current supported schema
/// version. A missing or empty file is <see cref="Succeeded"/> too — those
/// are valid "no prior state" responses.
/// </summary>
public sealed record Chapter3StoreLoadResult(
    bool Succeeded,
    Chapter3StoreLoadStatus Status,
    Chapter3SaveEnvelope? Envelope,
    Chapter3StoreFailureReason FailureReason,
    string Message,
    string? RawContents = null);
