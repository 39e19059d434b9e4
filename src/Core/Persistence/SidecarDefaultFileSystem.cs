using System.Text;

namespace OrganizedCrime.Core.Persistence;

/// <summary>
/// The real file system behind every sidecar store. A write goes to a temporary file in the target's
/// own folder and is then moved over the target, so a reader sees either the old or the new file,
/// never a partly written one.
/// </summary>
public sealed class SidecarDefaultFileSystem : ISidecarFileSystem
{
    public bool FileExists(string path) => File.Exists(path);

    public string ReadAllText(string path) => File.ReadAllText(path, Encoding.UTF8);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    /// <summary>
    /// The temporary file sits beside the target, on the same volume, which is what makes the final
    /// move a rename rather than a copy.
    /// </summary>
    public string CreateTemporaryPath(string directory, string targetPath)
        => Path.Combine(directory, "." + Path.GetFileName(targetPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");

    /// <summary>
    /// Flushed to disk before returning, so the replace never publishes bytes still held in a cache.
    /// </summary>
    public void WriteAllTextAndFlush(string path, string contents)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var bytes = new UTF8Encoding(false).GetBytes(contents);
        stream.Write(bytes, 0, bytes.Length);
        stream.Flush(true);
    }

    public void ReplaceAtomically(string temporaryPath, string targetPath)
        => File.Move(temporaryPath, targetPath, overwrite: true);

    public void DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}
