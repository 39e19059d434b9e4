using OrganizedCrime.Core.Persistence;
using OrganizedCrime.Model;

namespace OrganizedCrime.Persistence;

/// <summary>
/// What the story sidecar holds: a schema version and the story. The empty envelope of a save
/// without a story file has no state, and the runtime then starts a new story.
/// </summary>
public sealed record Release1StoryEnvelope(int SchemaVersion, Release1StoryState? State)
    : SidecarEnvelope(SchemaVersion)
{
    public const int CurrentSchemaVersion = 1;

    public static Release1StoryEnvelope CreateEmpty() => new(CurrentSchemaVersion, null);
}

/// <summary>
/// Outcome of loading the story sidecar. A missing file is a success with an empty envelope; a
/// refused file keeps its raw text so the runtime can write it back unchanged while quarantined.
/// </summary>
public sealed record Release1StoryStoreLoadResult(
    bool Succeeded,
    Release1StoryStoreLoadStatus Status,
    Release1StoryEnvelope? Envelope,
    Release1StoryStoreFailureReason FailureReason,
    string Message,
    string? RawContents = null);

/// <summary>Outcome of writing the story sidecar, or of writing back a quarantined file's text.</summary>
public sealed record Release1StoryStoreUpdateResult(
    bool Succeeded,
    Release1StoryStoreUpdateStatus Status,
    Release1StoryEnvelope? Envelope,
    Release1StoryStoreFailureReason FailureReason,
    string Message);

/// <summary>Outcome of one codec operation; Reason is None only on success.</summary>
public sealed record Release1StoryCodecResult(bool Succeeded, Release1StoryCodecFailureReason Reason, string Message)
{
    public static Release1StoryCodecResult Success() => new(true, Release1StoryCodecFailureReason.None, string.Empty);

    public static Release1StoryCodecResult Failure(Release1StoryCodecFailureReason reason, string message) =>
        new(false, reason, message);
}
