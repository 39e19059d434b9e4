/*
 * Keeps the heat sidecar on disk through a SidecarStore at the path the save path wraps. The store
 * uses the heat codec to decode and encode, and a merge that works one player at a time. TryLoad
 * and TryUpdate turn the store's general statuses and failure kinds into heat-specific results.
 * Every update sends an envelope holding one player, and Merge adds or replaces that player in the
 * stored list.
 */
using OrganizedCrime.Core.Persistence;
using OrganizedCrime.Model;

namespace OrganizedCrime.Persistence;

/// <summary>
/// The heat sidecar on disk. An update carries one player; the merge puts it into the stored
/// list by revision, so an older state never overwrites a newer one.
/// </summary>
public sealed class LocalPressureStateStore
{
    private readonly SidecarStore<LocalPressureSaveEnvelope> _store;

    public LocalPressureStateStore(LocalPressureSavePath savePath, ISidecarFileSystem? fileSystem = null)
    {
        // The wrapped path is checked only for null here; the store is given savePath.Inner as its
        // file location.
        SavePath = savePath ?? throw new ArgumentNullException(nameof(savePath));
        _store = new SidecarStore<LocalPressureSaveEnvelope>(
            savePath.Inner,
            fileSystem ?? new SidecarDefaultFileSystem(),
            new SidecarStoreOptions<LocalPressureSaveEnvelope>
            {
                CreateEmpty = LocalPressureSaveEnvelope.CreateEmpty,
                Deserialize = Deserialize,
                SerializeForValidation = Serialize,
                MergeCurrent = Merge,
                SerializeForWrite = Serialize,
            });
    }

    public LocalPressureSavePath SavePath { get; }

    public bool TryLoad(out LocalPressureStoreLoadResult result)
    {
        // The store's boolean is returned unchanged. A missing file counts as success with no
        // players.
        bool loaded = _store.TryLoad(out var load);
        result = load.Status switch
        {
            SidecarLoadStatus.Loaded => new(true, LocalPressureStoreLoadStatus.Loaded, load.Envelope!.Players, LocalPressureCodecFailureReason.None, "Heat sidecar was loaded."),
            SidecarLoadStatus.Empty => new(true, LocalPressureStoreLoadStatus.Empty, Array.Empty<LocalPressureState>(), LocalPressureCodecFailureReason.None, "Heat sidecar was absent."),
            _ => new(false, LocalPressureStoreLoadStatus.Failed, Array.Empty<LocalPressureState>(), Reason(load.FailureKind), load.Message),
        };
        return loaded;
    }

    public bool TryUpdate(LocalPressureState state, out LocalPressureStoreUpdateResult result)
    {
        ArgumentNullException.ThrowIfNull(state);
        bool updated = _store.TryUpdate(
            new LocalPressureSaveEnvelope(LocalPressureSaveEnvelope.CurrentSchema, new[] { state }),
            out var update);
        // Rejected means the store refused the update, Idempotent means the stored state was
        // replayed, and anything else is Updated. The store's message is passed on in every case.
        result = new LocalPressureStoreUpdateResult(
            updated,
            !updated ? LocalPressureStoreUpdateStatus.Rejected
                : update.Status == SidecarUpdateStatus.Idempotent ? LocalPressureStoreUpdateStatus.Idempotent
                : LocalPressureStoreUpdateStatus.Updated,
            updated ? LocalPressureCodecFailureReason.None : Reason(update.FailureKind),
            update.Message);
        return updated;
    }

    private static SidecarDecodeOutcome<LocalPressureSaveEnvelope> Deserialize(string json) =>
        LocalPressureSaveCodec.TryDeserialize(json, out var envelope, out var reason, out var message)
            ? SidecarDecodeOutcome<LocalPressureSaveEnvelope>.Succeeded(envelope!)
            : SidecarDecodeOutcome<LocalPressureSaveEnvelope>.Failed(reason.ToString(), message);

    private static SidecarEncodeOutcome Serialize(LocalPressureSaveEnvelope envelope) =>
        LocalPressureSaveCodec.TrySerialize(envelope, out var json, out var message)
            ? SidecarEncodeOutcome.Succeeded(json)
            : SidecarEncodeOutcome.Failed(nameof(LocalPressureCodecFailureReason.SerializationFailed), message);

    /// <summary>
    /// An equal state at the same revision replays as idempotent; an older revision, or a
    /// different state at the same revision, is refused.
    /// </summary>
    private static SidecarMergeOutcome<LocalPressureSaveEnvelope> Merge(
        LocalPressureSaveEnvelope current, LocalPressureSaveEnvelope incoming)
    {
        // The stored list is copied, so a refusal partway through leaves the current envelope
        // untouched.
        var players = current.Players.ToList();
        foreach (LocalPressureState state in incoming.Players)
        {
            // Players are matched by ordinal id. An unknown player is added at the end of the
            // list.
            int index = players.FindIndex(p => p.PlayerId == state.PlayerId);
            if (index < 0)
            {
                players.Add(state);
                continue;
            }

            LocalPressureState stored = players[index];
            // With a stored revision of 5, for example: an equal state at 5 replays, a different
            // state at 5 or any state at 4 is refused as stale, and a state at 6 replaces the
            // stored one. A replay is returned only when the envelope holds exactly one player,
            // which is what TryUpdate always sends.
            if (state.Revision == stored.Revision && state.Equals(stored) && incoming.Players.Count == 1)
                return SidecarMergeOutcome<LocalPressureSaveEnvelope>.ReplayCurrent(current);
            if (state.Revision <= stored.Revision)
                return SidecarMergeOutcome<LocalPressureSaveEnvelope>.Reject(
                    nameof(LocalPressureCodecFailureReason.InvalidRevision), $"Heat revision {state.Revision} for '{state.PlayerId}' was stale.");
            players[index] = state;
        }

        // The stored schema version and the players' order are kept.
        return SidecarMergeOutcome<LocalPressureSaveEnvelope>.ProceedWith(new LocalPressureSaveEnvelope(current.SchemaVersion, players));
    }

    private static LocalPressureCodecFailureReason Reason(string kind) =>
        Enum.TryParse(kind, out LocalPressureCodecFailureReason reason) ? reason : LocalPressureCodecFailureReason.InvalidEnvelope;
}
