/*
 * Keeps one player's Chief ledger in a JSON sidecar file beside the save, using a generic sidecar
 * store that is given this class's encode, decode and merge callbacks. TryCreate checks the save
 * folder first and returns no store if that fails. TryLoad and TrySave then both go through the
 * same store. Both directions compare player ids: the merge rejects a write when the file already
 * holds another player's ledger, and a load is refused when the stored ledger names a different
 * player.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using OrganizedCrime.Core.Persistence;
using OrganizedCrime.Runtime;

namespace OrganizedCrime.Chief;

/// <summary>The Chief's sidecar content: whose ledger it is and the ledger itself.</summary>
public sealed record Release1ChiefSaveEnvelope(int SchemaVersion, string PlayerId, Release1ChiefRecord? Record)
    : SidecarEnvelope(SchemaVersion)
{
    /// <summary>
    /// This is schema 1 with an empty player id and no ledger. The merge and TryLoad compare player
    /// ids only when a ledger is present, so this empty form never counts as another player's.
    /// </summary>
    public static Release1ChiefSaveEnvelope CreateEmpty() => new(1, string.Empty, null);
}

/// <summary>
/// The Chief's ledger on disk, beside the save. The story keeps only the payment receipts, so the
/// ledger has its own file; a file written for another player is refused rather than adopted.
/// </summary>
internal sealed class Release1ChiefStateStore
{
    /// <summary>
    /// Enums are written and read as their names rather than as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    private readonly SidecarStore<Release1ChiefSaveEnvelope> _store;

    private Release1ChiefStateStore(SidecarPath path)
    {
        _store = new SidecarStore<Release1ChiefSaveEnvelope>(path, new SidecarDefaultFileSystem(), new SidecarStoreOptions<Release1ChiefSaveEnvelope>
        {
            CreateEmpty = Release1ChiefSaveEnvelope.CreateEmpty,
            Deserialize = Deserialize,
            SerializeForValidation = Serialize,
            MergeCurrent = (current, incoming) =>
                current.Record is not null && current.PlayerId != incoming.PlayerId
                    ? SidecarMergeOutcome<Release1ChiefSaveEnvelope>.Reject("PlayerMismatch", "The Chief's ledger belongs to another player.")
                    : SidecarMergeOutcome<Release1ChiefSaveEnvelope>.ProceedWith(incoming),
            SerializeForWrite = Serialize,
        });
    }

    /// <summary>
    /// Returns null when the folder fails validation, and the validation message is discarded.
    /// </summary>
    public static Release1ChiefStateStore? TryCreate(string? saveFolder) =>
        SidecarPath.TryValidate(saveFolder, "chief-campbell.json", SidecarPathWording.Short, out var path, out _)
            ? new Release1ChiefStateStore(path!)
            : null;

    public bool TryLoad(string playerId, out Release1ChiefRecord? record, out string message)
    {
        record = null;
        if (!_store.TryLoad(out var load))
        {
            message = load.Message;
            return false;
        }

        // An envelope with no ledger loads as success with a null record, whatever player id it
        // carries.
        if (load.Envelope?.Record is not null && load.Envelope.PlayerId != playerId)
        {
            message = "The Chief's ledger belongs to another player.";
            return false;
        }

        record = load.Envelope?.Record;
        // On success the message is the name of the load status, not a sentence.
        message = load.Status.ToString();
        return true;
    }

    public bool TrySave(string playerId, Release1ChiefRecord record, out string message)
    {
        // Always writes schema 1. Whether another player's ledger stops the write is decided by
        // MergeCurrent, not here.
        bool saved = _store.TryUpdate(new Release1ChiefSaveEnvelope(1, playerId, record), out var result);
        message = result.Message;
        return saved;
    }

    private static SidecarDecodeOutcome<Release1ChiefSaveEnvelope> Deserialize(string json)
    {
        try
        {
            var envelope = JsonSerializer.Deserialize<Release1ChiefSaveEnvelope>(json, Json);
            // A null result, any other schema version or a null player id makes the envelope
            // invalid. An empty player id still passes.
            return envelope is { SchemaVersion: 1, PlayerId: not null }
                ? SidecarDecodeOutcome<Release1ChiefSaveEnvelope>.Succeeded(envelope)
                : SidecarDecodeOutcome<Release1ChiefSaveEnvelope>.Failed("InvalidEnvelope", "The Chief's ledger had no schema 1 envelope.");
        }
        catch (JsonException error)
        {
            return SidecarDecodeOutcome<Release1ChiefSaveEnvelope>.Failed("MalformedJson", error.Message);
        }
    }

    private static SidecarEncodeOutcome Serialize(Release1ChiefSaveEnvelope envelope) =>
        SidecarEncodeOutcome.Succeeded(JsonSerializer.Serialize(envelope, Json));
}
