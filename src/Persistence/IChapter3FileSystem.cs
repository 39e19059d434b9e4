using OrganizedCrime.Core.Persistence;

namespace OrganizedCrime.Persistence;

/// <summary>
/// The file system the Chapter 3 store writes through: the shared sidecar capability, named for the
/// store so a test or host can hand the store its own.
/// </summary>
public interface IChapter3FileSystem : ISidecarFileSystem
{
}
