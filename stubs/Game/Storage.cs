// Stand-in for the game's Il2CppScheduleOne.Storage: storage entities (item slots in a named
// container) and world storage entities (storage placed in the world, saved by GUID).
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Storage;

/// <summary>A container of item slots.</summary>
public class StorageEntity : MonoBehaviour
{
    public string StorageEntityName = "Storage";
    public bool HasChanged;
    public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots = new();
    public bool IsOpened;

    /// <summary>Fired when the player closes this storage.</summary>
    public UnityEngine.Events.UnityEvent onClosed = new();

    /// <summary>The player opens the storage to look inside.</summary>
    public void Open() => IsOpened = true;

    /// <summary>The player closes the storage; <see cref="onClosed"/> fires.</summary>
    public void Close()
    {
        IsOpened = false;
        onClosed.Invoke();
    }

    /// <summary>Sets the slot count (existing slots keep their contents).</summary>
    public void SetSlotCount(int count)
    {
        while (ItemSlots.Count < count) ItemSlots.Add(new ItemSlot());
        while (ItemSlots.Count > count) ItemSlots.RemoveAt(ItemSlots.Count - 1);
    }

    /// <summary>Save and load: the contents of the non-empty slots, by slot index.</summary>
    internal System.Collections.Generic.List<Persistence.Datas.SlotItemData> GetContents()
    {
        var contents = new System.Collections.Generic.List<Persistence.Datas.SlotItemData>();
        for (var i = 0; i < ItemSlots.Count; i++)
        {
            var instance = ItemSlots[i].ItemInstance;
            if (instance != null) contents.Add(Persistence.Datas.SlotItemData.From(i, instance));
        }
        return contents;
    }

    /// <summary>Save and load: replaces the contents with the saved ones.</summary>
    internal void LoadContents(System.Collections.Generic.IEnumerable<Persistence.Datas.SlotItemData> contents)
    {
        foreach (var slot in ItemSlots) slot.ClearStoredInstance();
        foreach (var item in contents)
        {
            if (item == null || item.SlotIndex < 0 || item.SlotIndex >= ItemSlots.Count) continue;
            ItemSlots[item.SlotIndex].SetStoredItem(item.ToInstance());
        }
        HasChanged = false;
    }

    /// <summary>Puts the instance in the first empty slot; false when every slot is taken.</summary>
    public bool InsertItem(ItemInstance instance)
    {
        foreach (var slot in ItemSlots)
        {
            if (slot.ItemInstance != null) continue;
            slot.SetStoredItem(instance);
            return true;
        }
        return false;
    }
}

/// <summary>
/// Storage placed in the world (dead drop boxes, closets), saved and loaded by <see cref="GUID"/>.
/// Every awake one is in <see cref="All"/>.
/// </summary>
public class WorldStorageEntity : StorageEntity
{
    public static Il2CppSystem.Collections.Generic.List<WorldStorageEntity> All { get; set; } = new();

    public System.Guid GUID = System.Guid.NewGuid();

    private void Awake()
    {
        if (!All.Contains(this)) All.Add(this);
    }

    private void OnDestroy()
    {
        All.Remove(this);
    }

    /// <summary>Gives the entity its identity, slot count and name.</summary>
    public void Initialize(System.Guid guid, int slotCount, string name)
    {
        GUID = guid;
        StorageEntityName = name ?? string.Empty;
        SetSlotCount(slotCount);
    }

    /// <summary>Replaces the contents with the saved ones.</summary>
    public void Load(Persistence.Datas.WorldStorageEntityData data)
    {
        if (data != null) LoadContents(data.Contents);
    }

    /// <summary>The saveable contents of this entity.</summary>
    public Persistence.Datas.WorldStorageEntityData GetSaveData() =>
        new() { GUID = GUID.ToString("D"), Contents = GetContents() };
}
