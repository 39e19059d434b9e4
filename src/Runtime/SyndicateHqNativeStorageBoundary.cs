using System;
using System.Linq;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Storage;
using OrganizedCrime.Model;
using UnityEngine;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Every native call the HQ storage makes goes through here, so the storage runtime keeps only its
/// rules and each native phase is timed.
/// </summary>
public sealed class SyndicateHqNativeStorageBoundary
{
    public OrganizedCrimeTimingReceipts Timing { get; set; } = OrganizedCrimeTimingReceipts.Disabled;

    internal bool IsGuidTaken(Guid guid) =>
        WorldStorageEntity.All.Any(entity => entity != null && entity.GUID == guid);

    /// <summary>
    /// Closets are floor-anchored, so the base of each stands on the floor top at Y 0.
    /// </summary>
    internal WorldStorageEntity SpawnCloset(Transform root, SyndicateHqStorageDefinition definition)
    {
        WorldStorageEntity closet = null!;
        Timing.Measure("hq-storage/spawn", () =>
        {
            var gameObject = new GameObject(definition.Name);
            gameObject.transform.SetParent(root, false);
            gameObject.transform.localPosition = new Vector3(definition.LocalX, 0f, definition.LocalZ);
            gameObject.transform.localRotation = Quaternion.Euler(0f, definition.YawDegrees, 0f);
            closet = gameObject.AddComponent<WorldStorageEntity>();
            closet.Initialize(definition.Guid, definition.SlotCount, definition.Name);
        });
        return closet;
    }

    internal void Load(WorldStorageEntity closet, WorldStorageEntityData data) =>
        Timing.Measure("hq-storage/load", () => closet.Load(data));

    internal void Destroy(WorldStorageEntity closet)
    {
        if (closet != null)
        {
            UnityEngine.Object.Destroy(closet.gameObject);
        }
    }

    internal Release1HoldRoomClosetSnapshot ReadCloset(Guid guid, WorldStorageEntity closet)
    {
        var slots = closet.ItemSlots;
        var read = new Release1SmallCourtesySlotSnapshot[slots.Count];
        for (var i = 0; i < slots.Count; i++)
        {
            read[i] = ReadSlot(i, slots[i]);
        }

        return new Release1HoldRoomClosetSnapshot(guid.ToString("D"), slots.Count, read);
    }

    /// <summary>
    /// Cash reads as the product id "cash" with its stack count; a product reads its definition
    /// and the packaging actually applied, falling back to the stored packaging id.
    /// </summary>
    private static Release1SmallCourtesySlotSnapshot ReadSlot(int index, ItemSlot slot)
    {
        var item = slot?.ItemInstance;
        if (slot is null || item is null || slot.Quantity <= 0)
        {
            return new Release1SmallCourtesySlotSnapshot(index, null, null, 0, false);
        }

        if (item.TryCast<CashInstance>() is not null)
        {
            return new Release1SmallCourtesySlotSnapshot(index, "cash", null, slot.Quantity, false);
        }

        if (item.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>() is { } product)
        {
            var packaging = PackagingId(product);
            return new Release1SmallCourtesySlotSnapshot(
                index, product.Definition?.ID ?? item.ID, packaging, slot.Quantity, packaging is not null, MonetaryValue(product));
        }

        return new Release1SmallCourtesySlotSnapshot(index, item.ID, null, slot.Quantity, false);
    }

    /// <summary>The price of one unit of the product, read alike for the hold-room snapshot and the raid slot read.</summary>
    internal static float MonetaryValue(Il2CppScheduleOne.Product.ProductItemInstance product) =>
        product.Definition?.TryCast<Il2CppScheduleOne.Product.ProductDefinition>()?.Price ?? 0f;

    internal static string? PackagingId(Il2CppScheduleOne.Product.ProductItemInstance product)
    {
        var applied = product.AppliedPackaging;
        var id = applied != null && !string.IsNullOrWhiteSpace(applied.ID) ? applied.ID : product.PackagingID;
        return string.IsNullOrWhiteSpace(id) ? null : id;
    }
}

/// <summary>
/// What the storage load needs to know from the host at load time: whether this process is the
/// canonical host, and which save folder is loading.
/// </summary>
public sealed class SyndicateHqStorageLoadContextAdapter
{
    public bool IsCanonicalHost()
    {
        try
        {
            return OrganizedCrime.Runtime.Platform.FishNetHostGate.IsHostNow();
        }
        catch
        {
            return false;
        }
    }

    public string? ActiveSaveFolder()
    {
        try
        {
            return Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>
                .Instance?.LoadedGameFolderPath;
        }
        catch
        {
            return null;
        }
    }
}
