/*
 * Reads and adjusts game state for Chapter 3 production demand. It scans owned warehouse stations
 * into snapshots, looks up discovered products and packaging sizes, reads and mutates one named HQ
 * locker through the injected hold-room storage, and reads the HQ door position. Reads report
 * failure through a status or a false result, and leave their out values zeroed or empty. Writes
 * first pass a host check, a storage presence check and a locker definition lookup before they
 * reach storage. Every constructor dependency is optional, and a missing one makes the methods
 * that need it report Unavailable or false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime
{
    public sealed class S1ApiChapter3ProductionDemandWorld : IChapter3ProductionDemandWorld
    {
        /// <summary>
        /// The locker is found by matching this name ordinally against
        /// SyndicateHqStorageContract.Definitions; both TryReadFamilyLockerSlots and
        /// FamilyLockerGuid look it up this way.
        /// </summary>
        private const string FamilyLockerDefinitionName = "HQ_PlayerLocker_J";
        /// <summary>
        /// Optional; when it is null, every locker read and write returns Unavailable.
        /// </summary>
        private readonly ISyndicateHqStorageRuntime _holdRoomStorage;
        /// <summary>
        /// Optional supplier of the HQ door point; when it is null, TryReadHqDoor returns false.
        /// </summary>
        private readonly Func<Release1WorldPoint> _hqDoor;
        /// <summary>
        /// Optional host check, consulted through IsHost before any locker mutation; null counts as
        /// not host.
        /// </summary>
        private readonly Func<bool> _isHost;
        private readonly Action<string> _log;

        public S1ApiChapter3ProductionDemandWorld(
            ISyndicateHqStorageRuntime holdRoomStorage = null,
            Func<Release1WorldPoint> hqDoor = null,
            Func<bool> isHost = null,
            Action<string> log = null)
        {
            _holdRoomStorage = holdRoomStorage;
            _hqDoor = hqDoor;
            _isHost = isHost;
            // The no-op default lets every catch block call _log without a null check.
            _log = log ?? (_ => { });
        }

        /// <summary>
        /// Builds one snapshot for each recognised, non-destroyed station inside owned properties
        /// whose code is oc_fishwarehouse. The only status it returns is Ready, so an empty list
        /// means no stations were found rather than a failed read.
        /// </summary>
        public Release1SmallCourtesyWorldReadStatus TryReadWarehouseStations(
            out IReadOnlyList<Chapter3DemandStationSnapshot> stations)
        {
            stations = Array.Empty<Chapter3DemandStationSnapshot>();
            var results = new List<Chapter3DemandStationSnapshot>();
            // Ordinal GUID set that keeps one snapshot per item even if the scan reaches the same
            // item twice, for example through a property that appears in both owned sequences.
            var guids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in OwnedProperties())
            {
                if (property == null
                    || !string.Equals(
                        property.PropertyCode,
                        "oc_fishwarehouse",
                        StringComparison.Ordinal))
                {
                    continue;
                }

                var buildables = property.BuildableItems;
                if (buildables == null)
                {
                    continue;
                }

                foreach (var item in buildables)
                {
                    if (item == null || item.IsDestroyed)
                    {
                        continue;
                    }

                    // Blank GUID strings are skipped, and Add returning false means this GUID has
                    // already produced a snapshot.
                    var guid = item.GUID.ToString();
                    if (string.IsNullOrWhiteSpace(guid) || !guids.Add(guid))
                    {
                        continue;
                    }

                    var station = ReadStation(item, guid);
                    if (station == null)
                    {
                        // An item that is not a known station type gives its GUID back. The set
                        // then holds only GUIDs that produced a snapshot, and a later item with
                        // the same GUID can still be read.
                        guids.Remove(guid);
                        continue;
                    }

                    results.Add(station);
                }
            }

            stations = results;
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }

        /// <summary>
        /// Yields owned properties first and then owned businesses, skipping either sequence when
        /// it is null; entries may themselves be null and are filtered by the caller.
        /// </summary>
        private static IEnumerable<Il2CppScheduleOne.Property.Property> OwnedProperties()
        {
            var properties = Il2CppScheduleOne.Property.Property.OwnedProperties;
            if (properties != null)
            {
                foreach (var property in properties)
                {
                    yield return property;
                }
            }

            var businesses = Il2CppScheduleOne.Property.Business.OwnedBusinesses;
            if (businesses != null)
            {
                foreach (var business in businesses)
                {
                    yield return business;
                }
            }
        }

        /// <summary>
        /// Tries each station type in turn (chemistry, oven, mixer, cauldron, drying rack) and
        /// returns a snapshot for the first cast that succeeds, or null when the item matches none.
        /// In each branch, a station with no work present is reported idle, with identity idle,
        /// progress 0 and finishing false.
        /// </summary>
        private static Chapter3DemandStationSnapshot ReadStation(
            Il2CppScheduleOne.EntityFramework.BuildableItem item,
            string guid)
        {
            var chemistry = item.TryCast<Il2CppScheduleOne.ObjectScripts.ChemistryStation>();
            if (chemistry != null)
            {
                // A running chemistry station uses the recipe ID as its identity and the
                // operation's current time, floored at zero, as its progress.
                var operation = chemistry.CurrentCookOperation;
                return operation == null
                    ? Station(
                        guid,
                        Release1ProductionStationKind.ChemistryStation,
                        false,
                        "idle",
                        0,
                        false,
                        chemistry.OutputSlots)
                    : Station(
                        guid,
                        Release1ProductionStationKind.ChemistryStation,
                        true,
                        Identity(operation.RecipeID),
                        Math.Max(0, operation.CurrentTime),
                        operation.IsComplete(),
                        chemistry.OutputSlots);
            }

            // For an oven, the identity is the operation's product ID and the progress is its cook
            // progress, floored at zero.
            var oven = item.TryCast<Il2CppScheduleOne.ObjectScripts.LabOven>();
            if (oven != null)
            {
                var operation = oven.CurrentOperation;
                return operation == null
                    ? Station(
                        guid,
                        Release1ProductionStationKind.LabOven,
                        false,
                        "idle",
                        0,
                        false,
                        oven.OutputSlots)
                    : Station(
                        guid,
                        Release1ProductionStationKind.LabOven,
                        true,
                        Identity(operation.ProductID),
                        Math.Max(0, operation.CookProgress),
                        operation.IsComplete(),
                        oven.OutputSlots);
            }

            // Mixer progress and completion come from the station itself (CurrentMixTime,
            // IsMixingDone); the operation supplies only the product ID.
            var mixer = item.TryCast<Il2CppScheduleOne.ObjectScripts.MixingStation>();
            if (mixer != null)
            {
                var operation = mixer.CurrentMixOperation;
                return operation == null
                    ? Station(
                        guid,
                        Release1ProductionStationKind.MixingStation,
                        false,
                        "idle",
                        0,
                        false,
                        mixer.OutputSlots)
                    : Station(
                        guid,
                        Release1ProductionStationKind.MixingStation,
                        true,
                        Identity(operation.ProductID),
                        Math.Max(0, mixer.CurrentMixTime),
                        mixer.IsMixingDone,
                        mixer.OutputSlots);
            }

            var cauldron = item.TryCast<Il2CppScheduleOne.ObjectScripts.Cauldron>();
            if (cauldron != null)
            {
                // A cauldron has no operation object here; its isCooking flag alone decides idle
                // versus running.
                if (!cauldron.isCooking)
                {
                    return Station(
                        guid,
                        Release1ProductionStationKind.Cauldron,
                        false,
                        "idle",
                        0,
                        false,
                        cauldron.OutputSlots);
                }

                // Release1ProductionStationProgress derives progress from total and remaining cook
                // time. A running cauldron always reports the fixed identity cauldron-cook and
                // finishing false.
                var progress = Release1ProductionStationProgress.CauldronProgress(
                    cauldron.CookTime,
                    cauldron.RemainingCookTime,
                    true);
                return Station(
                    guid,
                    Release1ProductionStationKind.Cauldron,
                    true,
                    "cauldron-cook",
                    progress,
                    false,
                    cauldron.OutputSlots);
            }

            var rack = item.TryCast<Il2CppScheduleOne.ObjectScripts.DryingRack>();
            if (rack != null)
            {
                // A null or empty operation list counts as idle.
                var operations = rack.DryingOperations;
                if (operations == null || operations.Count == 0)
                {
                    return Station(
                        guid,
                        Release1ProductionStationKind.DryingRack,
                        false,
                        "idle",
                        0,
                        false,
                        rack.OutputSlots);
                }

                // A sorted ordinal set collapses duplicate item IDs and makes the joined identity
                // independent of operation order; for example, operations with IDs b, a, b give
                // a|b.
                var identities = new SortedSet<string>(StringComparer.Ordinal);
                foreach (var operation in operations)
                {
                    if (operation != null && !string.IsNullOrWhiteSpace(operation.ItemID))
                    {
                        identities.Add(operation.ItemID);
                    }
                }

                // If every operation lacked an item ID, the rack is reported idle. A running rack
                // always reports progress 0 and finishing false.
                return identities.Count == 0
                    ? Station(
                        guid,
                        Release1ProductionStationKind.DryingRack,
                        false,
                        "idle",
                        0,
                        false,
                        rack.OutputSlots)
                    : Station(
                        guid,
                        Release1ProductionStationKind.DryingRack,
                        true,
                        string.Join("|", identities),
                        0,
                        false,
                        rack.OutputSlots);
            }

            return null;
        }

        /// <summary>
        /// Builds the snapshot, reading the output slots at the moment of the call.
        /// </summary>
        private static Chapter3DemandStationSnapshot Station(
            string guid,
            Release1ProductionStationKind kind,
            bool running,
            string identity,
            int progress,
            bool finishing,
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> outputs)
        {
            return new Chapter3DemandStationSnapshot(
                guid,
                kind,
                running,
                identity,
                progress,
                finishing,
                ReadOutputs(outputs));
        }

        /// <summary>
        /// Returns one entry per output slot and keeps each slot's index. Empty, unset or
        /// unidentifiable slots become blank entries with quantity 0, so callers can rely on
        /// position. Example: slots [empty, 3 of item x] give (0, empty string, 0) and (1, x, 3).
        /// </summary>
        private static IReadOnlyList<Chapter3DemandOutputSlot> ReadOutputs(
            Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> outputs)
        {
            if (outputs == null)
            {
                return Array.Empty<Chapter3DemandOutputSlot>();
            }

            var results = new List<Chapter3DemandOutputSlot>(outputs.Count);
            for (var index = 0; index < outputs.Count; index++)
            {
                var slot = outputs[index];
                // A quantity at or below zero is treated as empty even when an item instance is
                // present.
                if (slot == null || slot.Quantity <= 0 || slot.ItemInstance == null)
                {
                    results.Add(new Chapter3DemandOutputSlot(index, string.Empty, 0));
                    continue;
                }

                var definition = slot.ItemInstance.Definition;
                var id = definition == null ? null : definition.ID;
                // A slot whose definition or definition ID is missing or blank is reported like an
                // empty slot, even when it holds a positive quantity.
                results.Add(string.IsNullOrWhiteSpace(id)
                    ? new Chapter3DemandOutputSlot(index, string.Empty, 0)
                    : new Chapter3DemandOutputSlot(index, id, Math.Max(0, slot.Quantity)));
            }

            return results;
        }

        /// <summary>
        /// Substitutes unnamed for a null or blank ID, so a running station never reports an empty
        /// identity.
        /// </summary>
        private static string Identity(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "unnamed" : value;
        }

        /// <summary>
        /// Looks up a discovered product by exact ordinal ID and returns its ID, name, primary drug
        /// type and whole-number price. Only the first product with that ID is examined; if it is
        /// invalid or throws, the method returns Unavailable without checking later entries.
        /// </summary>
        public Release1SmallCourtesyWorldReadStatus TryReadProductInfo(
            string productId,
            out Chapter3DemandWorldProductInfo info)
        {
            info = null;
            if (string.IsNullOrWhiteSpace(productId))
            {
                return Release1SmallCourtesyWorldReadStatus.Unavailable;
            }

            // A null discovered list is treated as empty, which ends in Unavailable.
            var products = S1API.Products.ProductManager.DiscoveredProducts
                ?? Array.Empty<S1API.Products.ProductDefinition>();
            foreach (var product in products)
            {
                if (product == null)
                {
                    continue;
                }

                // The try covers each entry's property reads, including the ID read on entries
                // that do not match; any throwing property ends the whole lookup with Unavailable.
                try
                {
                    if (!string.Equals(product.ID, productId, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // A blank name, or a NaN, infinite or negative price, makes the product
                    // unusable.
                    if (string.IsNullOrWhiteSpace(product.Name)
                        || !float.IsFinite(product.Price)
                        || product.Price < 0f)
                    {
                        return Release1SmallCourtesyWorldReadStatus.Unavailable;
                    }

                    var drugType = product.PrimaryDrugType.ToString();
                    if (string.IsNullOrWhiteSpace(drugType))
                    {
                        return Release1SmallCourtesyWorldReadStatus.Unavailable;
                    }

                    // The int cast truncates toward zero, so a price of 12.9 becomes 12, and
                    // Math.Max keeps the stored price at or above zero.
                    info = new Chapter3DemandWorldProductInfo(
                        product.ID,
                        product.Name,
                        drugType,
                        Math.Max(0, (int)product.Price));
                    return Release1SmallCourtesyWorldReadStatus.Ready;
                }
                catch (Exception error)
                {
                    _log("Chapter 3 demand product read held: " + error.GetType().Name);
                    return Release1SmallCourtesyWorldReadStatus.Unavailable;
                }
            }

            return Release1SmallCourtesyWorldReadStatus.Unavailable;
        }

        /// <summary>
        /// Reads the Quantity of the packaging definition registered under packagingId. A lookup
        /// that throws, finds nothing, finds a non-packaging item or finds a Quantity below 1 gives
        /// Unavailable with units 0.
        /// </summary>
        public Release1SmallCourtesyWorldReadStatus TryReadPackagingUnits(
            string packagingId,
            out int units)
        {
            units = 0;
            if (string.IsNullOrWhiteSpace(packagingId))
            {
                return Release1SmallCourtesyWorldReadStatus.Unavailable;
            }

            try
            {
                var item = Il2CppScheduleOne.Registry.GetItem(packagingId);
                var packaging = item == null
                    ? null
                    : item.TryCast<Il2CppScheduleOne.Product.Packaging.PackagingDefinition>();
                if (packaging == null || packaging.Quantity < 1)
                {
                    return Release1SmallCourtesyWorldReadStatus.Unavailable;
                }

                units = packaging.Quantity;
                return Release1SmallCourtesyWorldReadStatus.Ready;
            }
            catch (Exception error)
            {
                _log("Chapter 3 demand packaging read held: " + error.GetType().Name);
                return Release1SmallCourtesyWorldReadStatus.Unavailable;
            }
        }

        /// <summary>
        /// Reads the hold-room snapshot, finds the closet whose GUID matches the locker definition,
        /// and maps each non-null slot to a locker slot with a candidate unit count. If storage,
        /// the definition, a ready snapshot or the closet is missing, the result is Unavailable
        /// with an empty list.
        /// </summary>
        public Release1SmallCourtesyWorldReadStatus TryReadFamilyLockerSlots(
            out IReadOnlyList<Chapter3DemandLockerSlot> slots)
        {
            slots = Array.Empty<Chapter3DemandLockerSlot>();
            if (_holdRoomStorage == null)
            {
                return Release1SmallCourtesyWorldReadStatus.Unavailable;
            }

            var definition = SyndicateHqStorageContract.Definitions.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, FamilyLockerDefinitionName, StringComparison.Ordinal));
            if (definition == null)
            {
                return Release1SmallCourtesyWorldReadStatus.Unavailable;
            }

            Release1HoldRoomSnapshot snapshot;
            try
            {
                snapshot = _holdRoomStorage.ReadHoldRoom();
            }
            catch (Exception error)
            {
                _log("Chapter 3 demand locker read held: " + error.GetType().Name);
                return Release1SmallCourtesyWorldReadStatus.Unavailable;
            }

            // Only a Ready hold room is used; any other readiness stops the read.
            if (snapshot.Readiness != Release1HoldRoomReadiness.Ready)
            {
                return Release1SmallCourtesyWorldReadStatus.Unavailable;
            }

            // The definition GUID is formatted in D form (hyphenated, no braces) and compared
            // ignoring case, so a snapshot GUID written in upper case still matches.
            var closet = snapshot.Closets.FirstOrDefault(candidate =>
                string.Equals(
                    candidate.ClosetGuid,
                    definition.Guid.ToString("D"),
                    StringComparison.OrdinalIgnoreCase));
            if (closet == null)
            {
                return Release1SmallCourtesyWorldReadStatus.Unavailable;
            }

            var results = new List<Chapter3DemandLockerSlot>(closet.Slots.Count);
            foreach (var slot in closet.Slots)
            {
                if (slot == null)
                {
                    continue;
                }

                // candidateUnits stays 0 for a slot with no product or no positive quantity. An
                // unpackaged product slot counts as 1, and a packaged one takes its packaging
                // definition's Quantity, or 0 if that read fails. The value is not multiplied by
                // the slot quantity: 5 packaged items whose packaging Quantity is 20 give
                // candidateUnits 20.
                var candidateUnits = 0;
                var physicalCandidate = !string.IsNullOrWhiteSpace(slot.ProductId)
                    && slot.Quantity > 0;
                if (physicalCandidate)
                {
                    if (!slot.IsPackaged)
                    {
                        candidateUnits = 1;
                    }
                    else if (TryReadPackagingUnits(
                        slot.PackagingId ?? string.Empty,
                        out var readUnits)
                        == Release1SmallCourtesyWorldReadStatus.Ready)
                    {
                        candidateUnits = readUnits;
                    }
                }

                // Nulls become empty strings and the quantity is floored at zero, so consumers
                // never see null IDs or negative counts.
                results.Add(new Chapter3DemandLockerSlot(
                    slot.SlotIndex,
                    slot.ProductId ?? string.Empty,
                    Math.Max(0, slot.Quantity),
                    slot.IsPackaged,
                    slot.PackagingId ?? string.Empty,
                    candidateUnits));
            }

            slots = results;
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }

        /// <summary>
        /// Locks or unlocks one locker slot through storage. Only the host may mutate; missing
        /// storage or a missing locker definition also gives Unavailable. The slot index is passed
        /// to storage as given.
        /// </summary>
        public Release1SmallCourtesyWorldMutationStatus TrySetFamilyLockerSlotLocked(
            int slotIndex,
            bool locked)
        {
            if (!IsHost() || _holdRoomStorage == null)
            {
                return Release1SmallCourtesyWorldMutationStatus.Unavailable;
            }

            var guid = FamilyLockerGuid();
            if (guid == null)
            {
                return Release1SmallCourtesyWorldMutationStatus.Unavailable;
            }

            // A thrown exception reports Ambiguous rather than Unavailable, because the storage
            // call was already attempted and its effect is not known.
            try
            {
                return _holdRoomStorage.TrySetClosetSlotLocked(guid, slotIndex, locked);
            }
            catch (Exception error)
            {
                _log("Chapter 3 demand locker lock held: " + error.GetType().Name);
                return Release1SmallCourtesyWorldMutationStatus.Ambiguous;
            }
        }

        /// <summary>
        /// Adds amount to one locker slot's quantity through storage, under the same host and
        /// locker checks as locking; amount is passed on as given.
        /// </summary>
        public Release1SmallCourtesyWorldMutationStatus TryChangeFamilyLockerSlotQuantity(
            int slotIndex,
            int amount)
        {
            if (!IsHost() || _holdRoomStorage == null)
            {
                return Release1SmallCourtesyWorldMutationStatus.Unavailable;
            }

            var guid = FamilyLockerGuid();
            if (guid == null)
            {
                return Release1SmallCourtesyWorldMutationStatus.Unavailable;
            }

            try
            {
                return _holdRoomStorage.TryChangeClosetSlotQuantity(guid, slotIndex, amount);
            }
            catch (Exception error)
            {
                _log("Chapter 3 demand locker change held: " + error.GetType().Name);
                return Release1SmallCourtesyWorldMutationStatus.Ambiguous;
            }
        }

        /// <summary>
        /// Sets the locker's storage name to Family locker; repeated calls pass the same name each
        /// time.
        /// </summary>
        public Release1SmallCourtesyWorldMutationStatus TryEnsureFamilyLockerName()
        {
            if (!IsHost() || _holdRoomStorage == null)
            {
                return Release1SmallCourtesyWorldMutationStatus.Unavailable;
            }

            var guid = FamilyLockerGuid();
            if (guid == null)
            {
                return Release1SmallCourtesyWorldMutationStatus.Unavailable;
            }

            try
            {
                return _holdRoomStorage.TrySetClosetStorageName(guid, "Family locker");
            }
            catch (Exception error)
            {
                _log("Chapter 3 demand locker rename held: " + error.GetType().Name);
                return Release1SmallCourtesyWorldMutationStatus.Ambiguous;
            }
        }

        /// <summary>
        /// Copies the supplied HQ door point into x, y and z only when all three coordinates are
        /// finite. On a null supplier, a null point, a non-finite coordinate or an exception, all
        /// three stay 0 and it returns false.
        /// </summary>
        public bool TryReadHqDoor(out float x, out float y, out float z)
        {
            x = 0f;
            y = 0f;
            z = 0f;
            try
            {
                var point = _hqDoor == null ? null : _hqDoor();
                if (point == null
                    || !float.IsFinite(point.X)
                    || !float.IsFinite(point.Y)
                    || !float.IsFinite(point.Z))
                {
                    return false;
                }

                x = point.X;
                y = point.Y;
                z = point.Z;
                return true;
            }
            catch (Exception error)
            {
                _log("Chapter 3 demand HQ door read held: " + error.GetType().Name);
                return false;
            }
        }

        /// <summary>
        /// Returns the locker definition GUID in D form, the same form TryReadFamilyLockerSlots
        /// compares against, or null when no definition carries the locker name.
        /// </summary>
        private static string FamilyLockerGuid()
        {
            var definition = SyndicateHqStorageContract.Definitions.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, FamilyLockerDefinitionName, StringComparison.Ordinal));
            return definition == null ? null : definition.Guid.ToString("D");
        }

        /// <summary>
        /// A missing or throwing host check counts as not host, so every locker mutation is
        /// refused.
        /// </summary>
        private bool IsHost()
        {
            try
            {
                return _isHost == null ? false : _isHost();
            }
            catch
            {
                return false;
            }
        }
    }
}
