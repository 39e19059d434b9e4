/*
 * Stores a fish warehouse's owned flag and replay checkpoint as a JSON sidecar file in a save
 * folder. Each read or write first validates the folder path and then builds a fresh SidecarStore
 * that carries this file's empty envelope, decoder, encoder and merge rule; no store is kept
 * between calls. TryRead turns a missing file into the unowned state. TryWrite converts the state
 * to an Envelope and lets the store merge it with what is on disk.
 */
using System.Text.Json;
using OrganizedCrime.Core.Persistence;

namespace OrganizedCrime.Persistence;

/// <summary>
/// The warehouse sidecar, OrganizedCrime/fish-warehouse.json in the save folder, written through
/// the shared sidecar store (temporary file, atomic replace, per-path lock). The newest save always
/// wins; writing the stored state again is idempotent.
/// </summary>
public sealed class FishWarehouseSaveStore : IFishWarehouseSaveStore
{
    public const string FileName = "fish-warehouse.json";
    private const int Schema = 1;

    private readonly ISidecarFileSystem _fileSystem;

    public FishWarehouseSaveStore(ISidecarFileSystem? fileSystem = null)
    {
        // When no file system is passed in, the default sidecar file system is used.
        _fileSystem = fileSystem ?? new SidecarDefaultFileSystem();
    }

    public bool TryRead(string saveFolder, out FishWarehouseSaveState state, out string failureReason)
    {
        // The unowned state is set first, so both the Empty status and every failure path return
        // it.
        state = FishWarehouseSaveState.UnownedState();
        if (!TryOpen(saveFolder, out var store, out failureReason))
        {
            return false;
        }

        // The boolean result is ignored; the load status alone chooses the outcome.
        store!.TryLoad(out var load);
        switch (load.Status)
        {
            case SidecarLoadStatus.Loaded:
                state = load.Envelope!.ToState();
                return true;
            case SidecarLoadStatus.Empty:
                // An empty or missing sidecar counts as success, and the unowned state set above
                // is kept.
                return true;
            default:
                failureReason = load.Message;
                return false;
        }
    }

    public bool TryWrite(string saveFolder, FishWarehouseSaveState state, out string failureReason)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!TryOpen(saveFolder, out var store, out failureReason))
        {
            return false;
        }

        if (!store!.TryUpdate(Envelope.From(state), out var update))
        {
            failureReason = update.Message;
            return false;
        }

        return true;
    }

    private bool TryOpen(string saveFolder, out SidecarStore<Envelope>? store, out string failureReason)
    {
        store = null;
        failureReason = string.Empty;
        if (!SidecarPath.TryValidate(saveFolder, FileName, SidecarPathWording.Short, out var path, out var failure))
        {
            failureReason = failure.Message;
            return false;
        }

        store = new SidecarStore<Envelope>(path!, _fileSystem, new SidecarStoreOptions<Envelope>
        {
            CreateEmpty = () => new Envelope(Schema, false, FishWarehouseReplayPhase.Inactive),
            Deserialize = Deserialize,
            SerializeForValidation = Serialize,
            MergeCurrent = (current, incoming) => current == incoming
                ? SidecarMergeOutcome<Envelope>.ReplayCurrent(current)
                : SidecarMergeOutcome<Envelope>.ProceedWith(incoming),
            SerializeForWrite = Serialize,
        });
        return true;
    }

    private static SidecarDecodeOutcome<Envelope> Deserialize(string json)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(json);
            // The schema must be 1 and the checkpoint a defined enum member. A JSON null
            // deserializes to null, fails the pattern and is reported as InvalidEnvelope.
            return envelope is { SchemaVersion: Schema } && Enum.IsDefined(envelope.ReplayCheckpoint)
                ? SidecarDecodeOutcome<Envelope>.Succeeded(envelope)
                : SidecarDecodeOutcome<Envelope>.Failed("InvalidEnvelope", "Fish Warehouse sidecar had an unknown schema or checkpoint.");
        }
        catch (JsonException error)
        {
            return SidecarDecodeOutcome<Envelope>.Failed("MalformedJson", "Fish Warehouse sidecar was not valid JSON: " + error.Message);
        }
    }

    private static SidecarEncodeOutcome Serialize(Envelope envelope) =>
        SidecarEncodeOutcome.Succeeded(JsonSerializer.Serialize(envelope));

    /// <summary>
    /// The file's shape; the checkpoint is written by name so the file stays readable.
    /// </summary>
    internal sealed record Envelope(
        int SchemaVersion,
        bool Owned,
        [property: System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<FishWarehouseReplayPhase>))]
        FishWarehouseReplayPhase ReplayCheckpoint)
    {
        /// <summary>
        /// The current schema number is always written, whatever file was read.
        /// </summary>
        public static Envelope From(FishWarehouseSaveState state) => new(Schema, state.Owned, state.ReplayCheckpoint);

        public FishWarehouseSaveState ToState() => new(Owned) { ReplayCheckpoint = ReplayCheckpoint };
    }
}
