/*
 * Adapts a LocalPressureStateStore to ILocalPressureStateRepository for one save folder. Loads
 * pass straight through to the store, and updates hand the store only the record's State, never
 * the rest of the record.
 */
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime;

/// <summary>The heat repository for one save folder, over its sidecar store.</summary>
public sealed class LocalPressureStateStoreRepository : ILocalPressureStateRepository
{
    private readonly LocalPressureStateStore _store;

    public LocalPressureStateStoreRepository(LocalPressureStateStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public LocalPressureStoreLoadResult Load()
    {
        // The bool from TryLoad is dropped, so callers learn the outcome from the returned result
        // alone.
        _store.TryLoad(out var result);
        return result;
    }

    public LocalPressureStoreUpdateResult Update(LocalPressurePlayerRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        _store.TryUpdate(record.State, out var result);
        return result;
    }
}
