/*
 * Exposes a Chapter3StateStore through the repository interfaces, turning each of its try-and-out
 * calls into a plain return value.
 */
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime
{
    public sealed class Chapter3StateStoreRepository
        : IChapter3Repository,
            IChapter3SaveFolderBoundRepository,
            IChapter3RawContentPreservingRepository
    {
        private readonly Chapter3StateStore _store;

        public Chapter3StateStoreRepository(Chapter3StateStore store)
        {
            _store = store;
        }

        public string? BoundSaveFolder => _store.SavePath.ActiveSaveFolder;

        public Chapter3StoreLoadResult Load()
        {
            // The try method's boolean is discarded, and only the result object tells callers
            // whether loading worked. The update and preserve methods below follow the same
            // pattern.
            _store.TryLoad(out var result);
            return result;
        }

        public Chapter3StoreUpdateResult Update(Chapter3State state)
        {
            _store.TryUpdate(state, out var result);
            return result;
        }

        public Chapter3StoreUpdateResult PreserveRawContents(string rawContents)
        {
            _store.TryPreserveRawContents(rawContents, out var result);
            return result;
        }
    }
}
