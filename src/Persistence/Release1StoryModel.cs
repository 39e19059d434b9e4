/*
 * Status and failure enums for release-one story persistence: save path resolution, load status,
 * codec and store failures, and update results.
 */
namespace OrganizedCrime.Persistence;

public enum Release1StorySavePathFailureReason
{
    None,
    ActiveSaveFolderMissing,
    InvalidActiveSaveFolder
}

public enum Release1StoryStoreLoadStatus
{
    Loaded,
    Empty,
    Failed
}

public enum Release1StoryCodecFailureReason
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
    InvalidStory,
    InvalidMission,
    InvalidEffect,
    DuplicateId,
    SerializationFailed
}

/// <summary>
/// Unlike the codec enum, store failures add revision checks and the directory, temporary write and
/// atomic replacement stages.
/// </summary>
public enum Release1StoryStoreFailureReason
{
    None,
    SidecarReadFailed,
    EmptyOrMalformedJson,
    InvalidStory,
    StaleRevision,
    RevisionConflict,
    SerializationFailed,
    DirectoryCreationFailed,
    TemporaryFileWriteFailed,
    AtomicReplacementFailed
}

public enum Release1StoryStoreUpdateStatus
{
    Updated,
    Idempotent,
    Rejected
}
