using OrganizedCrime.Model;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The story repository over its sidecar store. Only the returned results tell success from
/// failure, as with Chapter 3's repository.
/// </summary>
public sealed class Release1StoryStateStoreRepository
    : IRelease1StoryRepository,
        IRelease1StorySaveFolderBoundRepository,
        IRelease1StoryRawContentPreservingRepository
{
    private readonly Release1StoryStateStore _store;

    public Release1StoryStateStoreRepository(Release1StoryStateStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>The save folder the store's path was validated against.</summary>
    public string BoundSaveFolder => _store.SavePath.ActiveSaveFolder;

    public Release1StoryStoreLoadResult Load()
    {
        _store.TryLoad(out var result);
        return result;
    }

    public Release1StoryStoreUpdateResult Update(Release1StoryState state)
    {
        _store.TryUpdate(state, out var result);
        return result;
    }

    public Release1StoryStoreUpdateResult PreserveRawContents(string rawContents)
    {
        _store.TryPreserveRawContents(rawContents, out var result);
        return result;
    }
}
