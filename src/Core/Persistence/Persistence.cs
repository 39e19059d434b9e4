using System.Text.Json;

namespace OrganizedCrime.Core.Persistence;

/// <summary>
/// Idempotent is kept apart from Updated so callers can tell a no-change request from an actual
/// write.
/// </summary>
public enum SidecarUpdateStatus
{
    Updated,
    Idempotent,
    Rejected
}

/// <summary>
/// None is the only success value. The others separate an empty path from a missing or unresolvable
/// one.
/// </summary>
public enum SidecarPathFailureReason
{
    None,
    Empty,
    Missing,
    Unresolvable
}

/// <summary>
/// Listed in the order a write passes through them: directory, temporary path, temporary write,
/// then replacement.
/// </summary>
public enum SidecarIoStage
{
    None,
    Read,
    CreateDirectory,
    CreateTemporaryPath,
    WriteTemporary,
    ReplaceAtomically
}

public enum SidecarLoadStatus
{
    Loaded,
    /// <summary>
    /// Empty is distinct from Failed, so having no sidecar yet is not reported as an error.
    /// </summary>
    Empty,
    Failed
}

public enum SidecarExceptionPolicy
{
    CatchAll,
    StorageFailures
}

public enum SidecarPathWording
{
    Short,
    ScheduleI
}

/// <summary>
/// The complete sidecar storage capability. Implementations must preserve
/// no durable state other than the exact UTF-8 bytes supplied. The
/// replacement step is required to be atomic; a mechanism that can expose a
/// missing or partially written final file is not a valid implementation.
/// Storage exceptions remain typed store diagnostics rather than rollback
/// signals.
/// </summary>
public interface ISidecarFileSystem
{
    bool FileExists(string path);
    string ReadAllText(string path);
    void CreateDirectory(string path);
    string CreateTemporaryPath(string directory, string targetPath);
    void WriteAllTextAndFlush(string path, string contents);
    void ReplaceAtomically(string temporaryPath, string targetPath);
    void DeleteFile(string path);
}
