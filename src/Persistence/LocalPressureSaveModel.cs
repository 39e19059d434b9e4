/*
 * Status and failure enums for local pressure persistence: save path resolution, load status,
 * codec failures and update results.
 */
namespace OrganizedCrime.Persistence;

public enum LocalPressureSavePathFailureReason
{
    None,
    ActiveSaveFolderMissing,
    InvalidActiveSaveFolder
}

public enum LocalPressureStoreLoadStatus
{
    Loaded,
    Empty,
    Failed
}

/// <summary>
/// Codec failures include player-level checks such as missing, invalid or duplicate player ids, as
/// well as heat, game time, revision and context validation.
/// </summary>
public enum LocalPressureCodecFailureReason
{
    None,
    EmptyJson,
    MalformedJson,
    InvalidRoot,
    MissingRequiredField,
    InvalidJsonType,
    InvalidSchemaVersion,
    MissingPlayers,
    UnsupportedSchema,
    InvalidPlayerId,
    DuplicatePlayerId,
    InvalidHeat,
    InvalidGameTime,
    InvalidRevision,
    InvalidContext,
    UnknownField,
    InvalidEnvelope,
    SerializationFailed
}

public enum LocalPressureStoreUpdateStatus
{
    Updated,
    Idempotent,
    Rejected
}
