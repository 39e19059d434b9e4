using OrganizedCrime.Core.Persistence;

namespace OrganizedCrime.Persistence;

/// <summary>
/// Computes the chapter3 store's sidecar file path under a save folder.
///
/// <para>Thin wrapper around <see cref="SidecarPath"/>: the only
/// chapter3-specific part is hard-coding the sidecar file name.</para>
/// </summary>
public sealed class Chapter3SavePath
{
    private Chapter3SavePath(SidecarPath inner)
    {
        Inner = inner;
    }

    /// <summary>The active save folder this path is rooted at.</summary>
    public string ActiveSaveFolder => Inner.ActiveSaveFolder;

    /// <summary>The sidecar folder.</summary>
    public string SidecarDirectory => Inner.SidecarDirectory;

    /// <summary>The <c>chapter3.json</c> file path inside <see cref="SidecarDirectory"/>.</summary>
    public string SidecarFilePath => Inner.SidecarFilePath;

    /// <summary>Underlying shared helper instance.</summary>
    internal SidecarPath Inner { get; }

    public static bool TryCreate(
        string? folder,
        out Chapter3SavePath? path,
        out Chapter3SavePathResult result)
    {
        // The out path is set to null first so every failure return leaves it null.
        path = null;
        // Validation and path building are delegated to the shared helper; only the file name and
        // short wording are chapter-specific here.
        if (!SidecarPath.TryValidate(
                folder,
                "chapter3.json",
                SidecarPathWording.Short,
                out var inner,
                out var failure))
        {
            // The failure's reason is translated into this store's own enum.
            result = Chapter3SavePathResult.Failure(Map(failure.Reason), failure.Message);
            return false;
        }

        path = new Chapter3SavePath(inner!);
        result = Chapter3SavePathResult.Success();
        return true;
    }

    /// <summary>
    /// Empty and unresolvable folders both map to InvalidActiveSaveFolder; any unlisted reason
    /// falls through to None.
    /// </summary>
    private static Chapter3SavePathFailureReason Map(SidecarPathFailureReason reason) => reason switch
    {
        SidecarPathFailureReason.Missing => Chapter3SavePathFailureReason.ActiveSaveFolderMissing,
        SidecarPathFailureReason.Empty => Chapter3SavePathFailureReason.InvalidActiveSaveFolder,
        SidecarPathFailureReason.Unresolvable => Chapter3SavePathFailureReason.InvalidActiveSaveFolder,
        _ => Chapter3SavePathFailureReason.None,
    };
}
