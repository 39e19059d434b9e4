/*
 * Adapts the game's live singletons and dead-drop storage to the mission world interface, turning
 * every read into Ready or Unavailable and every change into Applied, Rejected, Unavailable or
 * Ambiguous. Drops are never cached: each call parses the GUID string and scans DeadDrop.DeadDrops
 * again. Slot and cash edits work directly on game objects, while hold-room calls pass through the
 * HQ storage runtime with its own status kept. In the slot and wallet methods every guard runs
 * before the game object is touched, so only a throw after that point reports Ambiguous.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The Release 1 world over the game: dead drops and their slots, discovered products and
/// packaging, the player's cash, the HQ hold room (through the HQ storage runtime), production at
/// the owned properties, the clock and the lockdown gate. Every call catches what the game throws
/// and reports Unavailable, or Ambiguous where a change may have half happened, so a mission holds
/// instead of paying or failing on a bad read.
/// </summary>
public sealed class S1ApiRelease1SmallCourtesyWorld : IRelease1SmallCourtesyWorld
{
    /// <summary>
    /// Maps each package kind to a registry item ID; a kind missing here makes TryReadPackaging
    /// report Unavailable without a registry lookup, and only Brick is mapped.
    /// </summary>
    private static readonly Dictionary<Release1SmallCourtesyPackageKind, string> PackagingIds = new()
    {
        [Release1SmallCourtesyPackageKind.Brick] = "brick"
    };

    private readonly IRelease1StoryHostContext _context;
    /// <summary>
    /// Hold-room calls are forwarded here; its statuses are returned unchanged and only its throws
    /// are converted.
    /// </summary>
    private readonly ISyndicateHqStorageRuntime _holdRoom;
    private readonly Action<string> _warn;
    /// <summary>
    /// Handed to the lockdown gate patch when engaging.
    /// </summary>
    private readonly Harmony _harmony;

    public S1ApiRelease1SmallCourtesyWorld(
        IRelease1StoryHostContext context,
        ISyndicateHqStorageRuntime holdRoom,
        Action<string>? warn,
        Harmony harmony)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _holdRoom = holdRoom ?? throw new ArgumentNullException(nameof(holdRoom));
        // A null warn falls back to the shared log warning, while the other three dependencies are
        // required.
        _warn = warn ?? OrganizedCrimeLog.Warning;
        _harmony = harmony ?? throw new ArgumentNullException(nameof(harmony));
    }

    // ----- clock and context -----

    public Release1SmallCourtesyWorldReadStatus TryReadCanonicalTotalMinutes(out double totalMinutes)
    {
        totalMinutes = 0d;
        try
        {
            var clock = NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
            if (clock == null) return Release1SmallCourtesyWorldReadStatus.Unavailable;
            // Each elapsed day contributes 1440 minutes before the time of day is added, so
            // ElapsedDays 2 alone gives 2880 and the total keeps growing across midnight.
            totalMinutes = clock.ElapsedDays * 1440d + S1API.GameTime.TimeManager.GetMinutesFrom24HourTime(clock.CurrentTime);
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }
        catch
        {
            return Release1SmallCourtesyWorldReadStatus.Unavailable;
        }
    }

    public Release1SmallCourtesyWorldReadStatus TryReadContext(out Release1StoryHostContextSnapshot context)
    {
        try
        {
            // Ready needs both a Ready status from the host context and a non-null snapshot; a
            // Ready paired with null is reported as Unavailable.
            return _context.TryRead(out context) == Release1StoryHostContextReadStatus.Ready && context is not null
                ? Release1SmallCourtesyWorldReadStatus.Ready
                : Release1SmallCourtesyWorldReadStatus.Unavailable;
        }
        catch
        {
            // The out value must be assigned on the throw path too, so callers should read it only
            // after Ready.
            context = null!;
            return Release1SmallCourtesyWorldReadStatus.Unavailable;
        }
    }

    // ----- catalog -----

    public Release1SmallCourtesyWorldReadStatus TryReadDeadDrops(out IReadOnlyList<Release1SmallCourtesyDropCandidate> drops)
    {
        drops = Array.Empty<Release1SmallCourtesyDropCandidate>();
        try
        {
            var list = new List<Release1SmallCourtesyDropCandidate>();
            foreach (var drop in DeadDrop.DeadDrops)
            {
                // Null drops and drops without storage are left out, so the list can be shorter
                // than DeadDrops.
                if (drop == null || drop.Storage == null) continue;
                var position = drop.transform.position;
                // The GUID is written in the hyphenated D form that FindDrop parses back; the last
                // flag is true when every slot is null or empty, so a drop with no slots counts as
                // empty.
                list.Add(new Release1SmallCourtesyDropCandidate(
                    drop.GUID.ToString("D"),
                    drop.DeadDropName,
                    drop.Storage.StorageEntityName ?? string.Empty,
                    position.x,
                    position.y,
                    position.z,
                    drop.Storage.ItemSlots.All(slot => slot == null || slot.Quantity <= 0)));
            }

            // The list is published only after the loop ends, so a throw midway leaves the empty
            // array in place.
            drops = list;
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }
        catch
        {
            return Release1SmallCourtesyWorldReadStatus.Unavailable;
        }
    }

    public Release1SmallCourtesyWorldReadStatus TryReadPackaging(Release1SmallCourtesyPackageKind kind, out Release1SmallCourtesyPackagingCandidate packaging)
    {
        packaging = null!;
        try
        {
            // An unmapped kind and a registry item that is not packaging both report Unavailable.
            if (!PackagingIds.TryGetValue(kind, out var id) || Registry.GetItem(id) is not PackagingDefinition definition)
                return Release1SmallCourtesyWorldReadStatus.Unavailable;
            packaging = new Release1SmallCourtesyPackagingCandidate(definition.ID, definition.Name);
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }
        catch
        {
            return Release1SmallCourtesyWorldReadStatus.Unavailable;
        }
    }

    public Release1SmallCourtesyWorldReadStatus TryReadProducts(out IReadOnlyList<Release1SmallCourtesyProductCandidate> products)
    {
        products = Array.Empty<Release1SmallCourtesyProductCandidate>();
        try
        {
            // Null products are dropped and the rest are copied into an array at call time, each
            // passed true as its last argument.
            products = ProductManager.DiscoveredProducts
                .Where(product => product != null)
                .Select(product => new Release1SmallCourtesyProductCandidate(product.ID, product.Name, product.Price, true))
                .ToArray();
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }
        catch
        {
            return Release1SmallCourtesyWorldReadStatus.Unavailable;
        }
    }

    // ----- dead drop slots -----

    public Release1SmallCourtesyWorldMutationStatus TryReadDeadDropSlots(string deadDropGuid, out IReadOnlyList<Release1SmallCourtesySlotSnapshot> slots)
    {
        slots = Array.Empty<Release1SmallCourtesySlotSnapshot>();
        try
        {
            // An unparsable GUID, an unknown drop and a drop without storage all end as
            // Unavailable.
            var storage = FindDrop(deadDropGuid)?.Storage;
            if (storage == null) return Release1SmallCourtesyWorldMutationStatus.Unavailable;
            var read = new List<Release1SmallCourtesySlotSnapshot>();
            // Empty slots get a snapshot too, so snapshot positions line up with the slot indices
            // the insert and change calls take.
            for (var index = 0; index < storage.ItemSlots.Count; index++)
            {
                var item = storage.ItemSlots[index]?.ItemInstance;
                // Only product items carry a packaging ID; other items and empty packaging strings
                // give null and a false packaged flag.
                var packaging = (item as ProductItemInstance)?.PackagingID;
                read.Add(new Release1SmallCourtesySlotSnapshot(
                    index,
                    item?.ID,
                    string.IsNullOrEmpty(packaging) ? null : packaging,
                    item?.Quantity ?? 0,
                    !string.IsNullOrEmpty(packaging)));
            }

            slots = read;
            // A successful read reports Applied because this method shares the mutation status
            // type.
            return Release1SmallCourtesyWorldMutationStatus.Applied;
        }
        catch
        {
            return Release1SmallCourtesyWorldMutationStatus.Unavailable;
        }
    }

    public Release1SmallCourtesyWorldMutationStatus TryInsertPackagedProduct(
        string deadDropGuid,
        int slotIndex,
        string productId,
        string packagingId,
        int quantity,
        out string message)
    {
        try
        {
            // Slot returns null both for an unknown drop and for an index outside the slot list.
            var slot = Slot(deadDropGuid, slotIndex);
            if (slot == null)
            {
                message = "the dead drop slot was not found.";
                return Release1SmallCourtesyWorldMutationStatus.Unavailable;
            }

            // Staging goes only into an empty slot, so an existing stack is never overwritten or
            // merged.
            if (slot.ItemInstance != null || quantity < 1)
            {
                message = "the slot was occupied or the quantity was not positive.";
                return Release1SmallCourtesyWorldMutationStatus.Rejected;
            }

            // Both IDs must resolve to the matching definition type; a product ID that names
            // packaging, for example, is rejected.
            if (Registry.GetItem(productId) is not ProductDefinition product || Registry.GetItem(packagingId) is not PackagingDefinition packaging)
            {
                message = "the product or packaging is not registered.";
                return Release1SmallCourtesyWorldMutationStatus.Rejected;
            }

            // The staged item is always of Standard quality, wrapped in the given packaging with
            // the quantity as passed.
            slot.SetStoredItem(new ProductItemInstance(product, quantity, EQuality.Standard, packaging));
            message = $"staged {quantity} {product.Name} in {packaging.Name}.";
            return Release1SmallCourtesyWorldMutationStatus.Applied;
        }
        catch (Exception exception)
        {
            // A throw here may come after the item was stored, so the result is Ambiguous rather
            // than Rejected.
            message = "staging threw: " + exception.Message;
            return Release1SmallCourtesyWorldMutationStatus.Ambiguous;
        }
    }

    public Release1SmallCourtesyWorldMutationStatus TryChangeSlotQuantity(string deadDropGuid, int slotIndex, int delta)
    {
        try
        {
            var slot = Slot(deadDropGuid, slotIndex);
            if (slot == null) return Release1SmallCourtesyWorldMutationStatus.Unavailable;
            // An empty slot and any change below zero are rejected: with 3 in the slot, delta -3
            // is applied and delta -4 is refused.
            if (slot.ItemInstance == null || slot.Quantity + delta < 0) return Release1SmallCourtesyWorldMutationStatus.Rejected;
            slot.ChangeQuantity(delta);
            return Release1SmallCourtesyWorldMutationStatus.Applied;
        }
        catch
        {
            return Release1SmallCourtesyWorldMutationStatus.Ambiguous;
        }
    }

    public Release1SmallCourtesyWorldMutationStatus TrySetSlotLocked(string deadDropGuid, int slotIndex, bool locked)
    {
        try
        {
            var slot = Slot(deadDropGuid, slotIndex);
            if (slot == null) return Release1SmallCourtesyWorldMutationStatus.Unavailable;
            // Any slot can be locked, empty or not, and setting the value it already has still
            // reports Applied.
            slot.SetIsRemovalLocked(locked);
            return Release1SmallCourtesyWorldMutationStatus.Applied;
        }
        catch
        {
            return Release1SmallCourtesyWorldMutationStatus.Ambiguous;
        }
    }

    public Release1SmallCourtesyWorldMutationStatus TrySubscribeDeadDropClosed(
        string deadDropGuid,
        Action<string> onClosed,
        out IRelease1SmallCourtesyDropSubscription subscription)
    {
        subscription = null!;
        try
        {
            var storage = FindDrop(deadDropGuid)?.Storage;
            // A null callback is reported as Unavailable rather than Rejected.
            if (storage == null || onClosed == null) return Release1SmallCourtesyWorldMutationStatus.Unavailable;
            // The listener is attached in the constructor, so the caller owns the subscription and
            // must dispose it to detach.
            subscription = new DropSubscription(storage, deadDropGuid, onClosed);
            return Release1SmallCourtesyWorldMutationStatus.Applied;
        }
        catch
        {
            return Release1SmallCourtesyWorldMutationStatus.Unavailable;
        }
    }

    public Release1SmallCourtesyWorldReadStatus TryReadDeadDropSlotCashBalance(string deadDropGuid, int slotIndex, out float balance)
    {
        balance = 0f;
        try
        {
            // Only a slot holding a cash item has a balance; an empty slot or any other item
            // reports Unavailable.
            if (Slot(deadDropGuid, slotIndex)?.ItemInstance is not CashInstance cash) return Release1SmallCourtesyWorldReadStatus.Unavailable;
            balance = cash.Balance;
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }
        catch
        {
            return Release1SmallCourtesyWorldReadStatus.Unavailable;
        }
    }

    public Release1SmallCourtesyWorldMutationStatus TryChangeDeadDropSlotCashBalance(string deadDropGuid, int slotIndex, float amount)
    {
        try
        {
            // NaN and infinities are refused before the slot is looked up.
            if (!float.IsFinite(amount)) return Release1SmallCourtesyWorldMutationStatus.Rejected;
            if (Slot(deadDropGuid, slotIndex)?.ItemInstance is not CashInstance cash) return Release1SmallCourtesyWorldMutationStatus.Unavailable;
            // Withdrawals cannot overdraw: with a balance of 50, amount -60 is Rejected while -50
            // leaves 0.
            if (cash.Balance + amount < 0f) return Release1SmallCourtesyWorldMutationStatus.Rejected;
            cash.ChangeBalance(amount);
            return Release1SmallCourtesyWorldMutationStatus.Applied;
        }
        catch
        {
            return Release1SmallCourtesyWorldMutationStatus.Ambiguous;
        }
    }

    // ----- wallet -----

    public Release1SmallCourtesyWorldReadStatus TryReadCashBalance(out float balance)
    {
        balance = 0f;
        try
        {
            var money = NetworkSingleton<MoneyManager>.Instance;
            if (money == null) return Release1SmallCourtesyWorldReadStatus.Unavailable;
            balance = money.cashBalance;
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }
        catch
        {
            return Release1SmallCourtesyWorldReadStatus.Unavailable;
        }
    }

    /// <summary>A debit larger than the maximum, or than the cash in hand, is refused unapplied.</summary>
    public Release1SmallCourtesyWorldMutationStatus TryDebitCashBalance(float signedAmount, int maximum)
    {
        // Only finite amounts of zero or below whose size fits the maximum pass; with maximum 500,
        // -500 passes but -501 and any positive amount are Rejected.
        if (!float.IsFinite(signedAmount) || signedAmount > 0f || -signedAmount > maximum)
            return Release1SmallCourtesyWorldMutationStatus.Rejected;
        // The balance is read first so an overdraft can be refused without touching the wallet.
        if (TryReadCashBalance(out var cash) != Release1SmallCourtesyWorldReadStatus.Ready)
            return Release1SmallCourtesyWorldMutationStatus.Unavailable;
        // With 120 in hand, -100 goes on to TryChangeCashBalance and -130 is Rejected unapplied.
        return cash + signedAmount < 0f ? Release1SmallCourtesyWorldMutationStatus.Rejected : TryChangeCashBalance(signedAmount);
    }

    public Release1SmallCourtesyWorldMutationStatus TryChangeCashBalance(float amount)
    {
        try
        {
            var money = NetworkSingleton<MoneyManager>.Instance;
            if (money == null) return Release1SmallCourtesyWorldMutationStatus.Unavailable;
            // The manager is checked before the amount, so a missing manager reports Unavailable
            // even for a non-finite amount.
            if (!float.IsFinite(amount)) return Release1SmallCourtesyWorldMutationStatus.Rejected;
            // There is no overdraft check here; positive amounts credit, and debits are bounded
            // only when they come through TryDebitCashBalance.
            money.ChangeCashBalance(amount);
            return Release1SmallCourtesyWorldMutationStatus.Applied;
        }
        catch
        {
            return Release1SmallCourtesyWorldMutationStatus.Ambiguous;
        }
    }

    // ----- hold room -----

    public Release1SmallCourtesyWorldReadStatus TryReadHoldRoom(out Release1HoldRoomSnapshot room)
    {
        try
        {
            // A null snapshot from the storage runtime is reported as Unavailable.
            room = _holdRoom.ReadHoldRoom();
            return room is null ? Release1SmallCourtesyWorldReadStatus.Unavailable : Release1SmallCourtesyWorldReadStatus.Ready;
        }
        catch
        {
            room = null!;
            return Release1SmallCourtesyWorldReadStatus.Unavailable;
        }
    }

    public Release1SmallCourtesyWorldReadStatus TryReadHoldRoomSlotCashBalance(string closetGuid, int slotIndex, out float balance)
    {
        balance = 0f;
        try
        {
            // The storage runtime's own status is returned unchanged; only a throw is converted.
            return _holdRoom.TryReadClosetSlotCashBalance(closetGuid, slotIndex, out balance);
        }
        catch
        {
            return Release1SmallCourtesyWorldReadStatus.Unavailable;
        }
    }

    public Release1SmallCourtesyWorldMutationStatus TrySetHoldRoomSlotLocked(string closetGuid, int slotIndex, bool locked)
    {
        try
        {
            return _holdRoom.TrySetClosetSlotLocked(closetGuid, slotIndex, locked);
        }
        catch
        {
            // A throw while changing a closet slot counts as Ambiguous because the slot may
            // already have changed.
            return Release1SmallCourtesyWorldMutationStatus.Ambiguous;
        }
    }

    public Release1SmallCourtesyWorldMutationStatus TryChangeHoldRoomSlotCashBalance(string closetGuid, int slotIndex, float amount)
    {
        try
        {
            return _holdRoom.TryChangeClosetSlotCashBalance(closetGuid, slotIndex, amount);
        }
        catch
        {
            return Release1SmallCourtesyWorldMutationStatus.Ambiguous;
        }
    }

    // ----- production -----

    /// <summary>
    /// One entry per owned property: its employees, each busy when a station of theirs is running,
    /// and its production stations with whether each is running now.
    /// </summary>
    public Release1SmallCourtesyWorldReadStatus TryReadProductionActivity(out Release1ProductionActivitySnapshot activity)
    {
        activity = null!;
        try
        {
            var properties = new List<Release1ProductionPropertySnapshot>();
            // Walks only owned properties; each one yields an entry even when it has no stations
            // or employees.
            foreach (var property in Il2CppScheduleOne.Property.Property.OwnedProperties)
            {
                if (property == null) continue;
                // Unsupported or destroyed buildables give null from ReadStation and are filtered
                // out.
                var stations = property.BuildableItems
                    .Select(ReadStation)
                    .Where(station => station is not null)
                    .Select(station => station!)
                    .ToArray();
                // Only Employee instances are kept; an employee is busy when any assigned station
                // reads as running, and stations ReadStation does not recognise never count.
                var employees = property.Employees
                    .OfType<Employee>()
                    .Select(employee => new Release1ProductionEmployeeSnapshot(
                        employee.BakedGUID,
                        employee.Stations.Any(station => ReadStation(station)?.Running == true)))
                    .ToArray();
                properties.Add(new Release1ProductionPropertySnapshot(property.PropertyCode, property.PropertyName, employees, stations));
            }

            activity = new Release1ProductionActivitySnapshot(properties);
            // If Validate throws on the finished snapshot, the catch clears the out value and
            // reports Unavailable.
            activity.Validate();
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }
        catch
        {
            activity = null!;
            return Release1SmallCourtesyWorldReadStatus.Unavailable;
        }
    }

    /// <summary>
    /// Maps a buildable to a station snapshot by its concrete type, with its running state; a
    /// destroyed item or any other type yields null.
    /// </summary>
    private static Release1ProductionStationSnapshot? ReadStation(Il2CppScheduleOne.EntityFramework.BuildableItem? item)
    {
        if (item == null || item.IsDestroyed) return null;
        var guid = item.GUID.ToString("D");
        // Each type has its own running test: a current operation not yet complete for the
        // chemistry station and oven, a mix operation not yet done for the mixer, the cooking flag
        // for the cauldron, and any drying operation for the rack.
        return item switch
        {
            ChemistryStation chemistry => new(guid, Release1ProductionStationKind.ChemistryStation,
                chemistry.CurrentCookOperation != null && !chemistry.CurrentCookOperation.IsComplete()),
            LabOven oven => new(guid, Release1ProductionStationKind.LabOven,
                oven.CurrentOperation != null && !oven.CurrentOperation.IsComplete()),
            MixingStation mixer => new(guid, Release1ProductionStationKind.MixingStation,
                mixer.CurrentMixOperation != null && !mixer.IsMixingDone),
            Cauldron cauldron => new(guid, Release1ProductionStationKind.Cauldron, cauldron.isCooking),
            DryingRack rack => new(guid, Release1ProductionStationKind.DryingRack, rack.DryingOperations.Count > 0),
            _ => null
        };
    }

    // ----- lockdown -----

    public Release1SmallCourtesyWorldMutationStatus TryEngageLockdown(out string reason)
    {
        try
        {
            // Engaging twice reports Applied without patching again.
            if (Release1LockdownGatePatch.LockdownActive)
            {
                reason = "the lockdown was already engaged.";
                return Release1SmallCourtesyWorldMutationStatus.Applied;
            }

            // Engage reports whether the gate was applied, and false maps to Unavailable.
            var engaged = Release1LockdownGatePatch.Engage(_harmony, _warn);
            reason = engaged ? "checkpoints can no longer be stood down." : "the lockdown gate could not be applied.";
            return engaged ? Release1SmallCourtesyWorldMutationStatus.Applied : Release1SmallCourtesyWorldMutationStatus.Unavailable;
        }
        catch (Exception exception)
        {
            reason = "engaging the lockdown threw: " + exception.Message;
            return Release1SmallCourtesyWorldMutationStatus.Ambiguous;
        }
    }

    public Release1SmallCourtesyWorldMutationStatus TryReleaseLockdown(out string reason)
    {
        // Release's outcome is not checked, so this method always reports Applied.
        Release1LockdownGatePatch.Release();
        reason = "checkpoints may stand down again.";
        return Release1SmallCourtesyWorldMutationStatus.Applied;
    }

    private static DeadDrop? FindDrop(string deadDropGuid)
    {
        // Anything Guid.TryParse rejects, null included, finds no drop.
        if (!Guid.TryParse(deadDropGuid, out var guid)) return null;
        // A linear scan on every call, so a drop that has gone from the list is missing on the
        // next lookup.
        foreach (var drop in DeadDrop.DeadDrops)
        {
            if (drop != null && drop.GUID == guid) return drop;
        }

        return null;
    }

    private static ItemSlot? Slot(string deadDropGuid, int slotIndex)
    {
        var storage = FindDrop(deadDropGuid)?.Storage;
        // Negative and past-the-end indices give null just as a missing drop does; with 4 slots,
        // index 4 is null.
        return storage == null || slotIndex < 0 || slotIndex >= storage.ItemSlots.Count ? null : storage.ItemSlots[slotIndex];
    }

    /// <summary>Calls back with the drop's GUID each time its storage is closed, until disposed.</summary>
    private sealed class DropSubscription : IRelease1SmallCourtesyDropSubscription
    {
        private readonly Il2CppScheduleOne.Storage.WorldStorageEntity _storage;
        /// <summary>
        /// Kept so Dispose removes the same delegate instance that was added.
        /// </summary>
        private readonly UnityEngine.Events.UnityAction _listener;

        public DropSubscription(Il2CppScheduleOne.Storage.WorldStorageEntity storage, string deadDropGuid, Action<string> onClosed)
        {
            _storage = storage;
            DeadDropGuid = deadDropGuid;
            // The closure captures the GUID, so the callback gets it without reading the storage.
            _listener = () => onClosed(deadDropGuid);
            _storage.onClosed.AddListener(_listener);
        }

        public string DeadDropGuid { get; }

        /// <summary>
        /// Dispose only detaches the listener and leaves the storage otherwise untouched.
        /// </summary>
        public void Dispose() => _storage.onClosed.RemoveListener(_listener);
    }
}
