using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Storage;
using OrganizedCrime.Model;
using UnityEngine;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The HQ hold room as the story, Chapter 3 and the raid world see it: closets read as snapshots,
/// and the few slot mutations they make, each answering with a status instead of throwing.
/// </summary>
public interface ISyndicateHqStorageRuntime
{
    Release1HoldRoomSnapshot ReadHoldRoom();

    Release1SmallCourtesyWorldMutationStatus TrySetClosetSlotLocked(string closetGuid, int slotIndex, bool locked);

    Release1SmallCourtesyWorldMutationStatus TryChangeClosetSlotQuantity(string closetGuid, int slotIndex, int amount);

    Release1SmallCourtesyWorldMutationStatus TrySetClosetStorageName(string closetGuid, string name);

    Release1SmallCourtesyWorldReadStatus TryReadClosetSlotCashBalance(string closetGuid, int slotIndex, out float balance);

    Release1SmallCourtesyWorldMutationStatus TryChangeClosetSlotCashBalance(string closetGuid, int slotIndex, float amount);

    /// <summary>
    /// The interior tells the storage where the pocket room stands (null when it is torn down), so
    /// the closets are spawned inside it and vanish with it.
    /// </summary>
    void BindInteriorRoot(Transform? root);
}

/// <summary>
/// Keeps the HQ closets as native storage entities with fixed GUIDs, so the game's own storage
/// save writes their contents. On load the vanilla loader would find no such entity (the closets
/// are spawned by the mod), so the load patch hands their records here and they are applied once
/// the closets exist again.
/// </summary>
public sealed partial class SyndicateHqNativeStorageRuntime : ISyndicateHqStorageRuntime, IDisposable
{
    private readonly SyndicateHqNativeStorageBoundary _boundary;
    private readonly Action<string> _warn;
    private readonly Action<string> _receipt;
    private readonly Dictionary<Guid, WorldStorageEntityData> _captured = new();
    private readonly Dictionary<Guid, WorldStorageEntity> _closets = new();
    private string? _captureFolder;
    private Transform? _root;
    private bool _loadCompleted;
    private bool _teardown;

    public SyndicateHqNativeStorageRuntime(
        SyndicateHqNativeStorageBoundary boundary, Action<string> warn, Action<string> receipt)
    {
        _boundary = boundary ?? throw new ArgumentNullException(nameof(boundary));
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
        _receipt = receipt ?? (_ => { });
    }

    public SyndicateHqStorageStatus Status { get; private set; } = SyndicateHqStorageStatus.NotPrepared;

    public SyndicateHqStorageGridShape GridShape { get; private set; } = SyndicateHqStorageGridShape.Invalid;

    /// <summary>
    /// A new load is starting: records captured for the last one and the closets of the old world
    /// no longer count.
    /// </summary>
    internal void BeginLoadCycle()
    {
        if (Status == SyndicateHqStorageStatus.Disposed)
        {
            return;
        }

        _captured.Clear();
        _captureFolder = null;
        _loadCompleted = false;
        DestroyClosets();
        Status = SyndicateHqStorageStatus.NotPrepared;
        GridShape = SyndicateHqStorageGridShape.Invalid;
    }

    /// <summary>
    /// Called by the load patch for a vanilla storage record. Returns true when the record belongs
    /// to an HQ closet and is now held here, so the vanilla load must be skipped.
    /// </summary>
    internal bool TryCapture(WorldStorageEntityData data, string? saveFolder)
    {
        if (Status == SyndicateHqStorageStatus.Disposed || data is null
            || !Guid.TryParse(data.GUID, out var guid) || SyndicateHqStorageContract.Find(guid) is null)
        {
            return false;
        }

        _captureFolder ??= saveFolder;
        _captured[guid] = data;
        return true;
    }

    /// <summary>
    /// Vanilla loading is over: from now on the closets are spawned (as soon as the interior
    /// exists) and given their captured contents, but only on the canonical host and for the save
    /// the records were captured from.
    /// </summary>
    internal void CompleteLoad(bool isCanonicalHost, string? saveFolder)
    {
        if (Status == SyndicateHqStorageStatus.Disposed)
        {
            return;
        }

        if (!isCanonicalHost)
        {
            Status = SyndicateHqStorageStatus.NotCanonicalHost;
            return;
        }

        if (_captured.Count > 0 && !string.Equals(_captureFolder, saveFolder, StringComparison.Ordinal))
        {
            Status = SyndicateHqStorageStatus.SaveBindingChanged;
            _warn("HQ storage records were captured for another save; the closets stay inert.");
            return;
        }

        _loadCompleted = true;
        TryActivate();
    }

    public void BindInteriorRoot(Transform? root)
    {
        if (root is null)
        {
            // The closets are children of the room and go with it.
            _closets.Clear();
            _root = null;
            if (Status == SyndicateHqStorageStatus.Ready)
            {
                Status = SyndicateHqStorageStatus.NotPrepared;
            }

            return;
        }

        _root = root;
        TryActivate();
    }

    private void TryActivate()
    {
        if (!_loadCompleted || _teardown || Status is SyndicateHqStorageStatus.Disposed or SyndicateHqStorageStatus.Ready)
        {
            return;
        }

        if (_root is null)
        {
            Status = SyndicateHqStorageStatus.GridUnavailable;
            return;
        }

        GridShape = _captured.Count == 0
            ? SyndicateHqStorageGridShape.Current
            : SyndicateHqStorageContract.ClassifySavedShape(_captured.Keys);
        if (GridShape == SyndicateHqStorageGridShape.Invalid)
        {
            Status = SyndicateHqStorageStatus.ValidationFailed;
            return;
        }

        var conflict = SyndicateHqStorageContract.Definitions.FirstOrDefault(definition => _boundary.IsGuidTaken(definition.Guid));
        if (conflict is not null)
        {
            Status = SyndicateHqStorageStatus.IdentityConflict;
            _warn($"HQ closet {conflict.Name} is already registered by another storage entity; the closets stay inert.");
            return;
        }

        try
        {
            foreach (var definition in SyndicateHqStorageContract.Definitions)
            {
                var closet = _boundary.SpawnCloset(_root, definition);
                _closets[definition.Guid] = closet;
                if (_captured.TryGetValue(definition.Guid, out var data))
                {
                    _boundary.Load(closet, data);
                }
            }
        }
        catch (Exception error)
        {
            DestroyClosets();
            Status = SyndicateHqStorageStatus.SpawnUnavailable;
            _warn("HQ closets could not be spawned: " + error.Message);
            return;
        }

        try
        {
            ReadReadyRoom().Validate();
        }
        catch (ArgumentException error)
        {
            DestroyClosets();
            Status = SyndicateHqStorageStatus.ValidationFailed;
            _warn("HQ closets failed validation after restore: " + error.Message);
            return;
        }

        Status = SyndicateHqStorageStatus.Ready;
        _receipt($"HQ hold room ready: closets={_closets.Count} restored={_captured.Count} shape={GridShape}");
    }

    public Release1HoldRoomSnapshot ReadHoldRoom()
    {
        return Status == SyndicateHqStorageStatus.Ready
            ? ReadReadyRoom()
            : new Release1HoldRoomSnapshot(Release1HoldRoomReadiness.NotReady, Array.Empty<Release1HoldRoomClosetSnapshot>());
    }

    private Release1HoldRoomSnapshot ReadReadyRoom()
    {
        var closets = SyndicateHqStorageContract.Definitions
            .Select(definition => _boundary.ReadCloset(definition.Guid, _closets[definition.Guid]))
            .ToArray();
        return new Release1HoldRoomSnapshot(Release1HoldRoomReadiness.Ready, closets);
    }

    public Release1SmallCourtesyWorldMutationStatus TrySetClosetSlotLocked(string closetGuid, int slotIndex, bool locked) =>
        Mutate(closetGuid, slotIndex, slot =>
        {
            slot.SetIsRemovalLocked(locked);
            return slot.IsRemovalLocked == locked;
        });

    public Release1SmallCourtesyWorldMutationStatus TryChangeClosetSlotQuantity(string closetGuid, int slotIndex, int amount) =>
        Mutate(closetGuid, slotIndex, slot =>
        {
            // A change that would take the stack below zero is refused before touching it.
            if (slot.Quantity + amount < 0 || (slot.ItemInstance is null && amount > 0))
            {
                return false;
            }

            var expected = slot.Quantity + amount;
            slot.ChangeQuantity(amount);
            return slot.Quantity == expected;
        });

    public Release1SmallCourtesyWorldMutationStatus TrySetClosetStorageName(string closetGuid, string name)
    {
        if (string.IsNullOrWhiteSpace(name) || !TryResolve(closetGuid, out var closet))
        {
            return Release1SmallCourtesyWorldMutationStatus.Unavailable;
        }

        closet.StorageEntityName = name;
        return closet.StorageEntityName == name
            ? Release1SmallCourtesyWorldMutationStatus.Applied
            : Release1SmallCourtesyWorldMutationStatus.Ambiguous;
    }

    public Release1SmallCourtesyWorldReadStatus TryReadClosetSlotCashBalance(string closetGuid, int slotIndex, out float balance)
    {
        balance = 0f;
        if (!TryResolveSlot(closetGuid, slotIndex, out var slot)
            || slot.ItemInstance?.TryCast<Il2CppScheduleOne.ItemFramework.CashInstance>() is not { } cash)
        {
            return Release1SmallCourtesyWorldReadStatus.Unavailable;
        }

        balance = cash.Balance;
        return Release1SmallCourtesyWorldReadStatus.Ready;
    }

    public Release1SmallCourtesyWorldMutationStatus TryChangeClosetSlotCashBalance(string closetGuid, int slotIndex, float amount) =>
        Mutate(closetGuid, slotIndex, slot =>
        {
            if (slot.ItemInstance?.TryCast<Il2CppScheduleOne.ItemFramework.CashInstance>() is not { } cash
                || cash.Balance + amount < 0f)
            {
                return false;
            }

            var expected = cash.Balance + amount;
            cash.ChangeBalance(amount);
            return Math.Abs(cash.Balance - expected) < 0.001f;
        });

    /// <summary>
    /// A refused precondition is Rejected; a change that threw or did not read back as asked is
    /// Ambiguous, because part of it may have happened.
    /// </summary>
    private Release1SmallCourtesyWorldMutationStatus Mutate(
        string closetGuid, int slotIndex, Func<Il2CppScheduleOne.ItemFramework.ItemSlot, bool> change)
    {
        if (!TryResolveSlot(closetGuid, slotIndex, out var slot))
        {
            return Release1SmallCourtesyWorldMutationStatus.Unavailable;
        }

        try
        {
            return change(slot)
                ? Release1SmallCourtesyWorldMutationStatus.Applied
                : Release1SmallCourtesyWorldMutationStatus.Rejected;
        }
        catch (Exception error)
        {
            _warn("HQ closet change failed: " + error.Message);
            return Release1SmallCourtesyWorldMutationStatus.Ambiguous;
        }
    }

    private bool TryResolve(string closetGuid, out WorldStorageEntity closet)
    {
        closet = null!;
        return Status == SyndicateHqStorageStatus.Ready
            && Guid.TryParse(closetGuid, out var guid)
            && _closets.TryGetValue(guid, out closet!)
            && closet != null;
    }

    internal bool TryResolveSlot(string closetGuid, int slotIndex, out Il2CppScheduleOne.ItemFramework.ItemSlot slot)
    {
        slot = null!;
        if (!TryResolve(closetGuid, out var closet) || slotIndex < 0 || slotIndex >= closet.ItemSlots.Count)
        {
            return false;
        }

        slot = closet.ItemSlots[slotIndex];
        return slot != null;
    }

    /// <summary>
    /// Teardown has begun: nothing is spawned any more, though reads still answer until Dispose.
    /// </summary>
    public void MarkTeardown()
    {
        _teardown = true;
    }

    public void Dispose()
    {
        if (Status == SyndicateHqStorageStatus.Disposed)
        {
            return;
        }

        DestroyClosets();
        _captured.Clear();
        _root = null;
        Status = SyndicateHqStorageStatus.Disposed;
    }

    private void DestroyClosets()
    {
        foreach (var closet in _closets.Values)
        {
            _boundary.Destroy(closet);
        }

        _closets.Clear();
    }
}
