/*
 * Status and failure enums for chapter-three persistence: save path resolution, load status, codec
 * failures, store failures and update results.
 */
namespace OrganizedCrime.Persistence;

public enum Chapter3SavePathFailureReason
{
    None,
    ActiveSaveFolderMissing,
    InvalidActiveSaveFolder
}

public enum Chapter3StoreLoadStatus
{
    Loaded,
    Empty,
    Failed
}

public enum Chapter3CodecFailureReason
{
    None,
    EmptyJson,
    MalformedJson,
    InvalidRoot,
    UnknownField,
    MissingRequiredField,
    InvalidJsonType,
    InvalidSchemaVersion,
    UnsupportedSchema,
    InvalidState,
    SerializationFailed
}

/// <summary>
/// Store failures cover decoding, revision checks and each write stage from creating the directory
/// to the atomic replacement.
/// </summary>
public enum Chapter3StoreFailureReason
{
    None,
    SidecarReadFailed,
    EmptyOrMalformedJson,
    InvalidState,
    StaleRevision,
    RevisionConflict,
    SerializationFailed,
    DirectoryCreationFailed,
    TemporaryFileWriteFailed,
    AtomicReplacementFailed
}

/// <summary>
/// Has the same members as SidecarUpdateStatus but is a distinct type, so converting between them
/// needs a cast or a mapping.
/// </summary>
public enum Chapter3StoreUpdateStatus
{
    Updated,
    Idempotent,
    Rejected
}
