#nullable enable annotations
#nullable disable warnings
// The story's own boundaries: its sidecar repository and the post-Benzies unlock facts. Kept
// apart from the other Release 1 interfaces so the story builds without the types those name.
namespace OrganizedCrime.Runtime
{
    using OrganizedCrime.Model;
    using OrganizedCrime.Persistence;

    public interface IRelease1StoryRepository
    {
        Release1StoryStoreLoadResult Load();
        Release1StoryStoreUpdateResult Update(Release1StoryState state);
    }

    public interface IRelease1StoryRepositoryFactory
    {
        /// <summary>
        /// One repository per save folder, as with Chapter 3.
        /// </summary>
        IRelease1StoryRepository Create(string activeSaveFolder);
    }

    public interface IRelease1StorySaveFolderBoundRepository
    {
        string BoundSaveFolder { get; }
    }

    public interface IRelease1StoryRawContentPreservingRepository
    {
        /// <summary>
        /// An optional capability reached by a type test, like the bound-folder interface above.
        /// </summary>
        Release1StoryStoreUpdateResult PreserveRawContents(string rawContents);
    }

    public interface IRelease1PostBenziesUnlockReader
    {
        Release1PostBenziesUnlockReadStatus TryRead(out Release1PostBenziesUnlockSnapshot snapshot);
    }

    // The shared-world cartel facts Chapter 3 asks of the post-Benzies layer.
    public interface IRelease1CartelStatusSource
    {
        Release1CartelStatusReadStatus TryRead(out Release1CartelStatus status);
    }
}
