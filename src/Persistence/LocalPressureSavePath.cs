using OrganizedCrime.Core.Persistence;

namespace OrganizedCrime.Persistence;

/// <summary>
/// The heat sidecar's file path under a save folder: the shared sidecar path with its own file
/// name, so heat never shares a file with Chapter 3 or the story.
/// </summary>
public sealed class LocalPressureSavePath
{
    private LocalPressureSavePath(SidecarPath inner)
    {
        Inner = inner;
    }

    public string SidecarFilePath => Inner.SidecarFilePath;

    internal SidecarPath Inner { get; }

    public static bool TryCreate(
        string? folder,
        out LocalPressureSavePath? path,
        out LocalPressureSavePathFailureReason reason)
    {
        path = null;
        if (!SidecarPath.TryValidate(folder, "local-pressure.json", SidecarPathWording.Short, out var inner, out var failure))
        {
            reason = failure.Reason == SidecarPathFailureReason.Missing
                ? LocalPressureSavePathFailureReason.ActiveSaveFolderMissing
                : LocalPressureSavePathFailureReason.InvalidActiveSaveFolder;
            return false;
        }

        path = new LocalPressureSavePath(inner!);
        reason = LocalPressureSavePathFailureReason.None;
        return true;
    }
}
