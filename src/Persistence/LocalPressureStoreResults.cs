using OrganizedCrime.Model;

namespace OrganizedCrime.Persistence;

/// <summary>The unit a heat update writes: one player's state.</summary>
public sealed record LocalPressurePlayerRecord(LocalPressureState State);

/// <summary>
/// Succeeded is true for Loaded and for Empty (no sidecar yet); Players is empty unless loaded.
/// </summary>
public sealed record LocalPressureStoreLoadResult(
    bool Succeeded,
    LocalPressureStoreLoadStatus Status,
    IReadOnlyList<LocalPressureState> Players,
    LocalPressureCodecFailureReason FailureReason,
    string Message);

/// <summary>Idempotent means the same record was already stored; Rejected carries its reason.</summary>
public sealed record LocalPressureStoreUpdateResult(
    bool Succeeded,
    LocalPressureStoreUpdateStatus Status,
    LocalPressureCodecFailureReason FailureReason,
    string Message);

/// <summary>The sidecar's content: every player's heat at one schema version.</summary>
public sealed record LocalPressureSaveEnvelope(int SchemaVersion, IReadOnlyList<LocalPressureState> Players)
    : OrganizedCrime.Core.Persistence.SidecarEnvelope(SchemaVersion)
{
    public const int CurrentSchema = 1;

    public static LocalPressureSaveEnvelope CreateEmpty() => new(CurrentSchema, Array.Empty<LocalPressureState>());
}
