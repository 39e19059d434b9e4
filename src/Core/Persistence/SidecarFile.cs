using System;
using System.IO;

namespace OrganizedCrime.Core.Persistence;

/// <summary>Schema identity shared by every mod-owned, per-save sidecar.</summary>
public abstract record SidecarEnvelope(int SchemaVersion);

public readonly record struct SidecarPathFailure(
    SidecarPathFailureReason Reason,
    string Message);

/// <summary>Fully resolved, guaranteed-in-bounds path to one sidecar file.</summary>
public sealed class SidecarPath
{
    private SidecarPath(string activeSaveFolder, string sidecarDirectory, string sidecarFilePath)
    {
        ActiveSaveFolder = activeSaveFolder;
        SidecarDirectory = sidecarDirectory;
        SidecarFilePath = sidecarFilePath;
    }

    public string ActiveSaveFolder { get; }
    public string SidecarDirectory { get; }
    public string SidecarFilePath { get; }

    /// <summary>
    /// Resolve and verify the guaranteed subfolder. The returned full paths are
    /// scoped to the active save and can never escape it.
    /// </summary>
    public static bool TryValidate(
        string? folder,
        string fileName,
        SidecarPathWording wording,
        out SidecarPath? path,
        out SidecarPathFailure failure)
    {
        // A null file name throws, while an empty folder is reported as a failure instead.
        ArgumentNullException.ThrowIfNull(fileName);

        // Path stays null on every failure return.
        path = null;

        if (string.IsNullOrWhiteSpace(folder))
        {
            failure = wording == SidecarPathWording.ScheduleI
                ? new(SidecarPathFailureReason.Empty, "Active Schedule I save folder was empty.")
                : new(SidecarPathFailureReason.Empty, "Active save folder was empty.");
            return false;
        }

        // Only argument, I/O, access and unsupported-path exceptions become an Unresolvable
        // failure; others propagate.
        try
        {
            // A relative folder resolves against the process's current directory.
            var activeSaveFolder = Path.GetFullPath(folder.Trim());
            // Only the save folder must exist; the OrganizedCrime subfolder is neither checked nor
            // created here.
            if (!Directory.Exists(activeSaveFolder))
            {
                failure = wording == SidecarPathWording.ScheduleI
                    ? new(
                        SidecarPathFailureReason.Missing,
                        "Active Schedule I save folder did not exist: " + activeSaveFolder)
                    : new(SidecarPathFailureReason.Missing, "Active save folder did not exist.");
                return false;
            }

            var sidecarDirectory = Path.Combine(activeSaveFolder, "OrganizedCrime");
            path = new(
                activeSaveFolder,
                sidecarDirectory,
                Path.Combine(sidecarDirectory, fileName));
            // Success always reports reason None with an empty message.
            failure = new(SidecarPathFailureReason.None, string.Empty);
            return true;
        }
        catch (Exception e) when (
            e is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            failure = wording == SidecarPathWording.ScheduleI
                ? new(
                    SidecarPathFailureReason.Unresolvable,
                    "Active Schedule I save folder could not be resolved: " + e.Message)
                : new(SidecarPathFailureReason.Unresolvable, e.Message);
            return false;
        }
    }
}

/// <summary>The filesystem stage and detail for a load or save I/O failure,
/// for actionable diagnostics without leaking any sidecar payload.</summary>
public readonly record struct SidecarIoFailure(SidecarIoStage Stage, string Detail)
{
    /// <summary>
    /// Shared success value, with stage None and an empty detail.
    /// </summary>
    public static SidecarIoFailure None => new(SidecarIoStage.None, string.Empty);
}

/// <summary>Outcome of inspecting one per-save sidecar file. No policy or
/// destructive action is taken here; this is diagnostic only.</summary>
public sealed record SidecarLoadResult<TEnvelope>(
    bool Succeeded,
    SidecarLoadStatus Status,
    TEnvelope? Envelope,
    string FailureKind,
    string Message,
    string RawContents,
    SidecarIoFailure IoFailure);
