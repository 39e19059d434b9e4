using OrganizedCrime.Core.Persistence;

namespace OrganizedCrime.Persistence;

/// <summary>
/// The story sidecar's path under a save folder: the shared sidecar path with the story's own
/// file name, so the story file sits beside Chapter 3's in the save's OrganizedCrime folder.
/// </summary>
public sealed class Release1StorySavePath
{
    private Release1StorySavePath(SidecarPath inner)
    {
        Inner = inner;
    }

    public string ActiveSaveFolder => Inner.ActiveSaveFolder;

    public string SidecarFilePath => Inner.SidecarFilePath;

    internal SidecarPath Inner { get; }

    public static bool TryCreate(
        string? activeSaveFolder,
        out Release1StorySavePath? path,
        out Release1StorySavePathResult result)
    {
        path = null;
        if (!SidecarPath.TryValidate(
                activeSaveFolder,
                "release1-story.json",
                SidecarPathWording.ScheduleI,
                out var inner,
                out var failure))
        {
            result = new Release1StorySavePathResult(
                false,
                failure.Reason == SidecarPathFailureReason.Missing
                    ? Release1StorySavePathFailureReason.ActiveSaveFolderMissing
                    : Release1StorySavePathFailureReason.InvalidActiveSaveFolder,
                failure.Message);
            return false;
        }

        path = new Release1StorySavePath(inner!);
        result = new Release1StorySavePathResult(true, Release1StorySavePathFailureReason.None, string.Empty);
        return true;
    }
}

/// <summary>Outcome of <see cref="Release1StorySavePath.TryCreate"/>; the message is empty on success.</summary>
public sealed record Release1StorySavePathResult(
    bool Succeeded,
    Release1StorySavePathFailureReason Reason,
    string Message);
