/*
 * Stores the story state as a JSON sidecar by plugging the story codec and a revision-based merge
 * rule into the generic sidecar store, then turning the store's generic statuses into story
 * results. A load succeeds when the file is found or absent. A failed load carries either the read
 * error or the refused file's text, which TryPreserveRawContents can later write back unchanged.
 * Updates wrap the state in an envelope at the current schema version and let Merge choose to
 * write, replay or refuse. Codec failure reasons travel through the store as enum names and
 * MapReason parses them back.
 */
using OrganizedCrime.Core.Persistence;
using OrganizedCrime.Model;

namespace OrganizedCrime.Persistence;

/// <summary>
/// The story sidecar store: the shared sidecar store with the story codec and the story's merge
/// rule. A write for another player, or at an older revision, is refused; the same revision is a
/// replay only when the stories are equal.
/// </summary>
public sealed class Release1StoryStateStore
{
    /// <summary>
    /// The generic store does the reading, merging and writing; this class only supplies its
    /// callbacks and maps its outcomes.
    /// </summary>
    private readonly SidecarStore<Release1StoryEnvelope> _store;

    public Release1StoryStateStore(Release1StorySavePath savePath, ISidecarFileSystem? fileSystem = null)
    {
        SavePath = savePath ?? throw new ArgumentNullException(nameof(savePath));
        // When no file system is given, the default one is used. Serialize serves both for
        // validation and for the write, so both see the same encoding.
        _store = new SidecarStore<Release1StoryEnvelope>(
            savePath.Inner,
            fileSystem ?? new SidecarDefaultFileSystem(),
            new SidecarStoreOptions<Release1StoryEnvelope>
            {
                CreateEmpty = Release1StoryEnvelope.CreateEmpty,
                Deserialize = Deserialize,
                SerializeForValidation = Serialize,
                MergeCurrent = Merge,
                SerializeForWrite = Serialize
            });
    }

    public Release1StorySavePath SavePath { get; }

    public bool TryLoad(out Release1StoryStoreLoadResult result)
    {
        // The store's returned bool is ignored; only the load status decides the mapped result.
        _store.TryLoad(out var load);
        if (load.Status == SidecarLoadStatus.Loaded)
        {
            result = new(true, Release1StoryStoreLoadStatus.Loaded, load.Envelope, Release1StoryStoreFailureReason.None, "Story sidecar was loaded.");
        }
        else if (load.Status == SidecarLoadStatus.Empty)
        {
            result = new(true, Release1StoryStoreLoadStatus.Empty, load.Envelope, Release1StoryStoreFailureReason.None, "Story sidecar was absent; a new story starts.");
        }
        else
        {
            // A read failure has no bytes to keep; a refused file keeps its text for quarantine.
            var ioFailed = load.IoFailure.Stage != SidecarIoStage.None;
            // A failed load never carries an envelope; the last argument is the raw file text, or
            // null after an I/O failure.
            result = new(
                false,
                Release1StoryStoreLoadStatus.Failed,
                null,
                ioFailed ? Release1StoryStoreFailureReason.SidecarReadFailed : MapReason(load.FailureKind),
                ioFailed ? load.IoFailure.Detail : load.Message,
                ioFailed ? null : load.RawContents);
        }

        // Loaded and Empty both count as success, so callers start a new story on a missing file.
        return result.Succeeded;
    }

    public bool TryUpdate(Release1StoryState state, out Release1StoryStoreUpdateResult result)
    {
        // A null state is refused here, before the store is called, and is reported as an invalid
        // story.
        if (state is null)
        {
            result = new(false, Release1StoryStoreUpdateStatus.Rejected, null, Release1StoryStoreFailureReason.InvalidStory, "Story state was null.");
            return false;
        }

        // Every write is stamped with the current schema version, whatever the stored file had.
        _store.TryUpdate(new Release1StoryEnvelope(Release1StoryEnvelope.CurrentSchemaVersion, state), out var update);
        result = MapUpdate(update, "Story was stored.");
        return result.Succeeded;
    }

    /// <summary>Writes a quarantined file's text back unchanged, without decoding it.</summary>
    public bool TryPreserveRawContents(string rawContents, out Release1StoryStoreUpdateResult result)
    {
        _store.TryPreserveRawContents(rawContents, out var update);
        result = MapUpdate(update, "Quarantined story sidecar bytes were preserved.");
        return result.Succeeded;
    }

    /// <summary>
    /// The caller's message is used only for Updated. On failure an I/O stage other than None wins
    /// over the store's failure kind.
    /// </summary>
    private static Release1StoryStoreUpdateResult MapUpdate(SidecarUpdateResult<Release1StoryEnvelope> update, string stored)
    {
        return update.Status switch
        {
            SidecarUpdateStatus.Updated => new(true, Release1StoryStoreUpdateStatus.Updated, update.Envelope, Release1StoryStoreFailureReason.None, stored),
            SidecarUpdateStatus.Idempotent => new(true, Release1StoryStoreUpdateStatus.Idempotent, update.Envelope, Release1StoryStoreFailureReason.None, "Story was already stored."),
            _ => new(
                false,
                Release1StoryStoreUpdateStatus.Rejected,
                null,
                update.IoFailure.Stage != SidecarIoStage.None ? MapIoReason(update.IoFailure.Stage) : MapReason(update.FailureKind),
                update.IoFailure.Stage != SidecarIoStage.None ? update.IoFailure.Detail : update.Message)
        };
    }

    /// <summary>
    /// On failure the kind is a store reason name from MapKind, and the message joins the codec
    /// reason and its text, as in "MalformedJson: …".
    /// </summary>
    private static SidecarDecodeOutcome<Release1StoryEnvelope> Deserialize(string json)
        => Release1StoryCodec.TryDeserialize(json, out var envelope, out var result)
            ? SidecarDecodeOutcome<Release1StoryEnvelope>.Succeeded(envelope!)
            : SidecarDecodeOutcome<Release1StoryEnvelope>.Failed(MapKind(result.Reason), $"{result.Reason}: {result.Message}");

    private static SidecarEncodeOutcome Serialize(Release1StoryEnvelope envelope)
        => Release1StoryCodec.TrySerialize(envelope, out var json, out var result)
            ? SidecarEncodeOutcome.Succeeded(json)
            : SidecarEncodeOutcome.Failed(MapKind(result.Reason), $"{result.Reason}: {result.Message}");

    /// <summary>
    /// A side with no state counts as revision -1, so any stored revision from 0 up outranks it.
    /// Example with current at 5: incoming 4 is stale, incoming 5 is a replay only if the envelopes
    /// are equal and a conflict otherwise, and incoming 6 is written.
    /// </summary>
    private static SidecarMergeOutcome<Release1StoryEnvelope> Merge(Release1StoryEnvelope current, Release1StoryEnvelope incoming)
    {
        var currentRevision = current.State?.Revision ?? -1L;
        var incomingRevision = incoming.State?.Revision ?? -1L;
        // The player check runs first, and only when both sides have a state; a mismatch is
        // reported as a revision conflict.
        if (current.State is not null && incoming.State is not null && incoming.State.PlayerId != current.State.PlayerId)
            return SidecarMergeOutcome<Release1StoryEnvelope>.Reject(nameof(Release1StoryStoreFailureReason.RevisionConflict), "Story player identity conflicted.");
        if (incomingRevision < currentRevision)
            return SidecarMergeOutcome<Release1StoryEnvelope>.Reject(nameof(Release1StoryStoreFailureReason.StaleRevision), "Incoming story revision was stale.");
        if (incomingRevision == currentRevision)
        {
            // Equality is the envelope's own Equals, so the schema version is compared along with
            // the state.
            return current.Equals(incoming)
                ? SidecarMergeOutcome<Release1StoryEnvelope>.ReplayCurrent(current)
                : SidecarMergeOutcome<Release1StoryEnvelope>.Reject(nameof(Release1StoryStoreFailureReason.RevisionConflict), "Incoming story revision conflicted with the stored story.");
        }

        return SidecarMergeOutcome<Release1StoryEnvelope>.ProceedWith(incoming);
    }

    /// <summary>
    /// Returns reason names rather than values, because the store carries kinds as strings;
    /// MapReason turns them back into enum values.
    /// </summary>
    private static string MapKind(Release1StoryCodecFailureReason reason) => reason switch
    {
        Release1StoryCodecFailureReason.SerializationFailed => nameof(Release1StoryStoreFailureReason.SerializationFailed),
        Release1StoryCodecFailureReason.EmptyJson or Release1StoryCodecFailureReason.MalformedJson => nameof(Release1StoryStoreFailureReason.EmptyOrMalformedJson),
        _ => nameof(Release1StoryStoreFailureReason.InvalidStory)
    };

    /// <summary>
    /// A kind that names no store reason falls back to InvalidStory.
    /// </summary>
    private static Release1StoryStoreFailureReason MapReason(string kind) =>
        Enum.TryParse<Release1StoryStoreFailureReason>(kind, out var reason) ? reason : Release1StoryStoreFailureReason.InvalidStory;

    /// <summary>
    /// Called only when the stage is not None. Every stage without its own case, including any
    /// added later, maps to a temporary-file write failure.
    /// </summary>
    private static Release1StoryStoreFailureReason MapIoReason(SidecarIoStage stage) => stage switch
    {
        SidecarIoStage.Read => Release1StoryStoreFailureReason.SidecarReadFailed,
        SidecarIoStage.CreateDirectory => Release1StoryStoreFailureReason.DirectoryCreationFailed,
        SidecarIoStage.ReplaceAtomically => Release1StoryStoreFailureReason.AtomicReplacementFailed,
        _ => Release1StoryStoreFailureReason.TemporaryFileWriteFailed
    };
}
