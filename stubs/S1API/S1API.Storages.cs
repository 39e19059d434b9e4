// Stand-in for S1API's storage namespace (S1API.Storages): a storage container, as a wrapper over
// the game's StorageEntity (Il2CppScheduleOne.Storage).
using System.Linq;
using S1API.Items;
using UnityEngine;
using GameStorage = Il2CppScheduleOne.Storage.StorageEntity;

namespace S1API.Storages;

/// <summary>A storage container in the world.</summary>
public class StorageInstance
{
    private readonly GameStorage _storage;

    private StorageInstance(GameStorage storage)
    {
        _storage = storage;
    }

    /// <summary>The storage on that object, or null when it has none.</summary>
    public static StorageInstance? FromGameObject(GameObject gameObject)
    {
        var storage = gameObject == null ? null : gameObject.GetComponent<GameStorage>();
        return storage == null ? null : new StorageInstance(storage);
    }

    /// <summary>The storage's slots in order, read when asked.</summary>
    public ItemSlotInstance[] Slots =>
        _storage.ItemSlots == null
            ? System.Array.Empty<ItemSlotInstance>()
            : _storage.ItemSlots.Select(slot => new ItemSlotInstance(slot)).ToArray();
}
