/*
 * Scans owned properties and the syndicate HQ closets for raid-eligible product stock, then locks,
 * reads back and removes whole packages from individual slots, and judges whether the single local
 * player is inside, near or away from each site. Read and ReadForPoll go through ReadCore, which
 * lists owned properties and businesses, drops repeats by property code, and hands each site to
 * the scan cache with a factory that scans storage buildables or the HQ hold room, plus a presence
 * value. Slot operations send HQ closets to the hold-room storage and property slots through
 * ResolvePropertySlot. The reading, locking and taking paths first require IsRestored. Reset
 * releases property locks held in _locks before clearing the caches, and ReadCore prunes the
 * caches to the site codes it just produced.
 */
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using MelonLoader;
using OrganizedCrime.Core.Diagnostics;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Platform;
using UnityEngine;

namespace OrganizedCrime.Runtime.Chapter3
{
    internal sealed partial class Il2CppChapter3RaidWorld : IChapter3RaidWorld, IChapter3RaidSeizureWorld, IChapter3RaidPollingWorld, IChapter3RaidLoadWorld, IChapter3RaidStorageReader
    {
        /// <summary>
        /// Hold-room storage for the HQ. It serves as the readiness gate for every site and handles
        /// HQ closet reads, locks and quantity changes.
        /// </summary>
        private readonly ISyndicateHqStorageRuntime _hqStorage;
        /// <summary>
        /// Optional gate. While it is unset, IsRestored returns false and every read, lock and take
        /// is refused.
        /// </summary>
        internal Func<bool>? RestorationReady { get; set; }
        private readonly Func<bool> _host;
        /// <summary>
        /// Supplies the HQ door position. HqPresence measures the player's distance to it.
        /// </summary>
        private readonly Func<Release1WorldPoint> _hqDoor;
        /// <summary>
        /// Per-site scan results keyed by site code. ReadCore trims it to the codes of the current
        /// scan.
        /// </summary>
        private readonly Chapter3RaidScanCache _stock = new Chapter3RaidScanCache();
        /// <summary>
        /// S1API storage wrappers keyed by storage guid and native pointer. ReadCore keeps only the
        /// guids still listed in _storageGuids.
        /// </summary>
        private readonly Chapter3RaidWrapperCache<S1API.Storages.StorageInstance> _wrappers = new Chapter3RaidWrapperCache<S1API.Storages.StorageInstance>();
        /// <summary>
        /// For each property code, the storage guids gathered during that property's last scan.
        /// Entries for codes that no longer appear are dropped in ReadCore.
        /// </summary>
        private readonly Dictionary<string, HashSet<Guid>> _storageGuids = new Dictionary<string, HashSet<Guid>>(StringComparer.Ordinal);
        /// <summary>
        /// Property slots that this instance removal-locked. Unlock releases only slots listed
        /// here. HQ locks are not recorded here and are managed by the hold-room storage.
        /// </summary>
        private readonly Dictionary<Chapter3RaidSlotIdentity, ItemSlot> _locks = new Dictionary<Chapter3RaidSlotIdentity, ItemSlot>();
        /// <summary>
        /// Bound entrance for each property code. It stores the host property, the point in the
        /// property's local space, the world point and how the point was found. The local point
        /// lets a cached entrance follow the property transform if it moves.
        /// </summary>
        private readonly Dictionary<string, (Property Host, Vector3 Local, Vector3 World, Chapter3RaidEntranceSource Source)> _entrances = new Dictionary<string, (Property, Vector3, Vector3, Chapter3RaidEntranceSource)>(StringComparer.Ordinal);
        /// <summary>
        /// Earliest Environment.TickCount64 value at which a property's entrance may be bound
        /// again. The entry only throttles while its host is the same live property.
        /// </summary>
        private readonly Dictionary<string, (Property Host, long Retry)> _entranceRetries = new Dictionary<string, (Property, long)>(StringComparer.Ordinal);
        /// <summary>
        /// Thirty seconds. The text in ReportEntranceUnavailable states this interval, so change
        /// both together.
        /// </summary>
        private const long EntranceRetryMilliseconds = 30000;
        /// <summary>
        /// Entrance warnings keyed by property code. OnPreLoad clears them.
        /// </summary>
        private readonly OnceLog _entranceWarnings;
        private readonly SyndicateHqRuntimeService _hq;
        /// <summary>
        /// When no warning sink is passed, entrance warnings go to OrganizedCrimeLog.Warning.
        /// </summary>
        internal Il2CppChapter3RaidWorld(ISyndicateHqStorageRuntime storage, Func<bool> host, Func<Release1WorldPoint> hqDoor, SyndicateHqRuntimeService hq, Action<string>? warning = null)
        {
            _hqStorage = storage;
            _host = host;
            _hqDoor = hqDoor;
            _hq = hq;
            _entranceWarnings = new OnceLog(warning ?? OrganizedCrimeLog.Warning);
        }
        public void OnPreLoad()
        {
            _entranceWarnings.ClearAll();
        }

        /// <summary>
        /// Called from TryEntrance's finally block whenever a binding attempt leaves no cached
        /// entrance for the code.
        /// </summary>
        internal void ReportEntranceUnavailable(string code)
        {
            _entranceWarnings.Report(code, "Chapter 3 raid entrance unavailable for " + code + "; occupancy blocked, retrying every 30 seconds.");
        }
        /// <summary>
        /// A host delegate that throws counts as not host, so callers get a plain false instead of
        /// an exception.
        /// </summary>
        public bool IsHost { get { try { return _host(); } catch { return false; } } }
        /// <summary>
        /// Unlocks every tracked property slot before the caches are cleared. The empty code is not
        /// the HQ code, so Unlock takes the _locks path. ToArray is needed because Unlock removes
        /// entries while the loop runs.
        /// </summary>
        public void Reset()
        {
            foreach (var l in _locks.ToArray()) Unlock("", l.Key);
            _entrances.Clear();
            _entranceRetries.Clear();
            _stock.Reset();
            _wrappers.Reset();
            _storageGuids.Clear();
        }
        /// <summary>
        /// True only on the host, with RestorationReady returning true and the HQ hold room
        /// reporting Ready. This holds for property sites as well, so property slots are also
        /// blocked until the HQ storage is ready. Any exception counts as not restored.
        /// </summary>
        public bool IsRestored(string siteCode)
        {
            try
            {
                return IsHost
                    && (RestorationReady?.Invoke() ?? false)
                    && _hqStorage.ReadHoldRoom().Readiness == Release1HoldRoomReadiness.Ready;
            }
            catch
            {
                return false;
            }
        }
        private static bool IsHq(string code) => code == "oc_syndicatehq";

        /// <summary>
        /// The guid is formatted with "D", meaning hyphenated with no braces, and must appear in
        /// that form in PlayerClosetIds. Only those closets are ever read, locked or taken at the
        /// HQ.
        /// </summary>
        private static bool Personal(Chapter3RaidSlotIdentity id) =>
            Chapter3StorageRun.PlayerClosetIds.Contains(id.StorageGuid.ToString("D"));

        /// <summary>
        /// Finds the one native slot for a property code and slot identity. The owned property and
        /// the storage must both be unambiguous. On any failure all out values stay null and the
        /// method returns false.
        /// </summary>
        private bool ResolvePropertySlot(
            string code,
            Chapter3RaidSlotIdentity id,
            out BuildableItem? owner,
            out Il2CppScheduleOne.Storage.StorageEntity? storage,
            out ItemSlot? native)
        {
            owner = null;
            storage = null;
            native = null;
            var properties = Il2CppScheduleOne.Property.Property.OwnedProperties;
            var businesses = Il2CppScheduleOne.Property.Business.OwnedBusinesses;
            if (properties == null || businesses == null)
            {
                return false;
            }

            // A business can also appear in OwnedProperties. The reference comparison on the
            // business loop keeps the same object from being counted twice.
            var owned = new List<Il2CppScheduleOne.Property.Property>();
            foreach (var ownedProperty in properties)
            {
                if (ownedProperty.IsAlive() && ownedProperty.PropertyCode == code)
                {
                    owned.Add(ownedProperty);
                }
            }
            foreach (var business in businesses)
            {
                if (business.IsAlive()
                    && business.PropertyCode == code
                    && !owned.Any(c => c == (Il2CppScheduleOne.Property.Property)business))
                {
                    owned.Add(business);
                }
            }
            // Zero matches, two different objects sharing the code, or a property that is no
            // longer owned all fail. A duplicated code is never resolved by picking one.
            if (owned.Count != 1 || !owned[0].IsOwned)
            {
                return false;
            }

            var property = owned[0];
            var buildables = property.BuildableItems;
            if (buildables == null)
            {
                return false;
            }

            var candidates =
                new List<(BuildableItem Owner, Il2CppScheduleOne.Storage.StorageEntity Storage)>();
            foreach (var candidate in buildables)
            {
                if (candidate.IsAlive())
                {
                    Guid candidateGuid;
                    // The native GUID is compared through its string form, parsed into a
                    // System.Guid. Beds are skipped even when their GUID matches.
                    if (Guid.TryParse(candidate.GUID.ToString(), out candidateGuid)
                        && candidateGuid == id.StorageGuid
                        && !candidate.TryCast<Il2CppScheduleOne.ObjectScripts.BedItem>().IsAlive())
                    {
                        var placeable = candidate.TryCast<Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity>();
                        var surface = candidate.TryCast<Il2CppScheduleOne.ObjectScripts.SurfaceStorageEntity>();
                        var entity = placeable.IsAlive()
                                         ? placeable.StorageEntity
                                         : surface.IsAlive() ? surface.StorageEntity : null;
                        // A matching buildable that is neither placeable nor surface storage, or
                        // that has no slot list, fails the whole lookup immediately.
                        if (!entity.IsAlive() || entity.ItemSlots == null)
                        {
                            return false;
                        }
                        candidates.Add((candidate, entity));
                    }
                }
            }
            // Two storage buildables sharing one GUID make the slot ambiguous, so the lookup
            // fails.
            if (candidates.Count != 1 || id.SlotIndex < 0)
            {
                return false;
            }
            var selected = candidates[0].Storage;
            // The slot index must be inside the slot list. For example, SlotIndex 4 on a storage
            // with 4 slots (indices 0 to 3) returns false.
            if (!selected.gameObject.IsAlive() || selected.ItemSlots == null || id.SlotIndex >= selected.ItemSlots.Count)
            {
                return false;
            }
            owner = candidates[0].Owner;
            storage = selected;
            native = selected.ItemSlots[id.SlotIndex];
            return native != null;
        }

        /// <summary>
        /// HQ reads require a player closet and a hold-room storage that also implements
        /// IChapter3RaidHqSlotReader. Property reads resolve the native slot first and then
        /// fingerprint it.
        /// </summary>
        public bool TryReadSlot(string code, Chapter3RaidSlotIdentity id, out Chapter3RaidSlotRead? read)
        {
            read = null;
            if (!IsRestored(code)) return false;
            if (IsHq(code))
            {
                if (!Personal(id)) return false;
                return _hqStorage is IChapter3RaidHqSlotReader hqReader
                    && hqReader.TryReadRaidSlot(id.StorageGuid.ToString("D"), id.SlotIndex, out read);
            }
            if (!ResolvePropertySlot(code, id, out _, out _, out var native))
            {
                return false;
            }
            return TryReadNativeSlot(native!, out read);
        }

        /// <summary>
        /// Adds up the stock in one whole storage that matches the fingerprint, across all of its
        /// slots. Any exception yields false with quantity 0.
        /// </summary>
        public bool TryReadStorageQuantity(
            string code,
            Guid guid,
            string fingerprint,
            out long quantity)
        {
            quantity = 0;
            try
            {
                if (!IsRestored(code))
                {
                    return false;
                }
                if (IsHq(code))
                {
                    // Slot index 0 only builds an identity for the closet check. The quantity
                    // covers every slot of the closet.
                    if (!Personal(new Chapter3RaidSlotIdentity(guid, 0))
                        || !(_hqStorage is IChapter3RaidHqSlotReader reader))
                    {
                        return false;
                    }
                    var hold = _hqStorage.ReadHoldRoom();
                    if (hold.Readiness != Release1HoldRoomReadiness.Ready)
                    {
                        return false;
                    }
                    hold.Validate();
                    // Closets are matched by their "D" guid string. SingleOrDefault throws if two
                    // closets share the guid, and the outer catch turns that into false.
                    var closet = hold.Closets.SingleOrDefault(c => c.ClosetGuid == guid.ToString("D"));
                    if (closet == null)
                    {
                        return false;
                    }
                    return Chapter3RaidStorageQuantity.TrySum(
                        closet.Slots.Count,
                        i => reader.TryReadRaidSlot(closet.ClosetGuid, i, out var read) ? read : null,
                        fingerprint,
                        out quantity);
                }
                // Resolving slot 0 also checks that the storage is unique and live. A storage with
                // no slots fails here, because index 0 is not below a count of 0.
                if (!ResolvePropertySlot(code, new Chapter3RaidSlotIdentity(guid, 0), out _, out var storage, out _))
                {
                    return false;
                }
                var slots = storage!.ItemSlots;
                if (slots == null)
                {
                    return false;
                }
                return Chapter3RaidStorageQuantity.TrySum(
                    slots.Count,
                    i =>
                    {
                        // A null slot, or one TryReadNativeSlot cannot read, is passed to TrySum
                        // as null.
                        var slot = slots[i];
                        return slot != null && TryReadNativeSlot(slot, out var read) ? read : null;
                    },
                    fingerprint,
                    out quantity);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a slot read from a native slot. The fingerprint has the same
        /// "id|packaging|amount|quality=" format as ReadProperty's, so the two must be kept in
        /// step.
        /// </summary>
        private static bool TryReadNativeSlot(
            ItemSlot slot,
            out Chapter3RaidSlotRead? read)
        {
            read = null;
            int quantity = slot.Quantity;
            // An empty slot reads as quantity 0 with no fingerprints and still counts as success,
            // whatever item instance it still holds.
            if (quantity == 0) { read = new Chapter3RaidSlotRead(0, null, null); return true; }
            var item = slot.ItemInstance;
            if (quantity < 0 || item == null) return false;
            var product = item.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>();
            // Any item that is not a product reads as "non-product" in both fingerprint fields, so
            // it can never equal a product fingerprint.
            if (product == null) { read = new Chapter3RaidSlotRead(quantity, "non-product", "non-product"); return true; }
            if (!product.Definition.IsAlive()) return false;
            string id = product.Definition.ID;
            var wrapper = product.AppliedPackaging;
            // A live applied packaging with an ID wins, and the stored PackagingID is the
            // fallback. A blank result means unpackaged, or "none".
            string packagingId = wrapper.IsAlive() && !string.IsNullOrWhiteSpace(wrapper.ID)
                ? wrapper.ID
                : product.PackagingID;
            if (string.IsNullOrWhiteSpace(packagingId)) packagingId = "none";
            // Amount is the number of units per package. Unpackaged stock counts 1 per item.
            int amount = 1;
            if (packagingId != "none")
            {
                var definition = Il2CppScheduleOne.Registry.GetItem(packagingId);
                var packaging = definition.IsAlive()
                    ? definition.TryCast<Il2CppScheduleOne.Product.Packaging.PackagingDefinition>() : null;
                if (!packaging.IsAlive() || packaging.Quantity < 1) return false;
                amount = packaging.Quantity;
            }
            if (string.IsNullOrWhiteSpace(id)) return false;
            // Example: product id "x" in packaging "p" whose definition has Quantity 5 gives
            // "x|p|5|quality=" followed by the product's Quality value.
            string fp = $"{id}|{packagingId}|{amount}|quality={product.Quality}";
            read = new Chapter3RaidSlotRead(quantity, fp, fp);
            return true;
        }
        /// <summary>
        /// HQ locks go through the hold-room storage. Anything other than Applied, or an exception,
        /// triggers a best-effort unlock of the same slot before returning false.
        /// </summary>
        public bool TryLock(string code, Chapter3RaidSlotIdentity id)
        {
            if (!IsRestored(code)) return false;
            if (IsHq(code))
            {
                if (!Personal(id)) return false;
                try
                {
                    if (_hqStorage.TrySetClosetSlotLocked(id.StorageGuid.ToString("D"), id.SlotIndex, true) == Release1SmallCourtesyWorldMutationStatus.Applied) return true;
                }
                catch { }
                _hqStorage.TrySetClosetSlotLocked(id.StorageGuid.ToString("D"), id.SlotIndex, false);
                return false;
            }
            // The lock is refused when this instance already holds it, when the slot cannot be
            // resolved, or when the slot is already removal-locked by something else.
            if (_locks.ContainsKey(id) || !ResolvePropertySlot(code, id, out _, out _, out var slot) || slot!.IsRemovalLocked) return false;
            // The slot is recorded before the lock is set, so the rollback through Unlock below
            // can find and release it.
            _locks.Add(id, slot);
            // The lock counts only if IsRemovalLocked reads true afterwards. Otherwise the slot is
            // rolled back and false is returned.
            try { slot.SetIsRemovalLocked(true); if (slot.IsRemovalLocked) return true; }
            catch { }
            Unlock(code, id); return false;
        }
        public void Unlock(string code, Chapter3RaidSlotIdentity id)
        {
            // HQ unlocks apply to any player closet slot, whether or not this instance locked it.
            if (IsHq(code)) { if (Personal(id)) _hqStorage.TrySetClosetSlotLocked(id.StorageGuid.ToString("D"), id.SlotIndex, false); return; }
            if (!_locks.TryGetValue(id, out var slot)) return;
            // The entry is removed only once the slot really reads as unlocked. A failed release
            // stays in _locks, so a later Unlock or Reset tries again.
            try { slot.SetIsRemovalLocked(false); if (!slot.IsRemovalLocked) _locks.Remove(id); }
            catch { }
        }
        /// <summary>
        /// Issues the removal of whole packages from one claimed slot. HQ closets go through the
        /// hold-room storage; property slots through the shared native deduct, which leaves a slot
        /// that cannot cover the count untouched. The caller re-reads the slot to learn the result.
        /// </summary>
        public bool Take(string code, Chapter3RaidSlotIdentity id, int packages)
        {
            // Zero or negative package counts are refused before any world access.
            if (packages < 1 || !IsRestored(code)) return false;
            try
            {
                if (IsHq(code))
                {
                    return Personal(id)
                        && _hqStorage.TryChangeClosetSlotQuantity(id.StorageGuid.ToString("D"), id.SlotIndex, -packages)
                            == Release1SmallCourtesyWorldMutationStatus.Applied;
                }
                if (!ResolvePropertySlot(code, id, out _, out var storage, out var slot)) return false;
                // The helper receives read, change, set and mark-dirty access to the slot. Setting
                // HasChanged on the storage entity flags it as modified after the change. The
                // internal flag is passed through unchanged.
                Chapter3RaidNativeQuantity.Take(
                    packages,
                    () => slot!.Quantity,
                    (delta, _internal) => slot!.ChangeQuantity(delta, _internal),
                    quantity => slot!.SetQuantity(quantity, false),
                    () => storage!.HasChanged = true);
                // Returning true means the take was issued, not that it removed stock.
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// A full read at the current game minute. It passes force as true and hands the caller's
        /// exclusions to each scan.
        /// </summary>
        public IReadOnlyList<Chapter3RaidSite> Read(Chapter3RaidExclusions exclusions) =>
            ReadCore(exclusions, ReadMinutes(), true);

        /// <summary>
        /// A poll read with caller-supplied minutes and force false. The scan factories get empty
        /// exclusions, but the real exclusions still go to the scan cache.
        /// </summary>
        public IReadOnlyList<Chapter3RaidSite> ReadForPoll(Chapter3RaidExclusions exclusions, double? minutes) =>
            ReadCore(exclusions, minutes, false);
        /// <summary>
        /// Converts game time to an absolute minute count as days times 1440 plus the minute of the
        /// day. For example, 3 days and minute 810 give 5130. A negative value, or a minute outside
        /// 0 to 1439, gives null.
        /// </summary>
        private static double? ReadMinutes()
        {
            try
            {
                int days = S1API.GameTime.TimeManager.ElapsedDays;
                int minute = S1API.GameTime.TimeManager.GetMinutesFrom24HourTime(S1API.GameTime.TimeManager.CurrentTime);
                return days < 0 || minute < 0 || minute >= 24 * 60 ? null : days * 1440.0 + minute;
            }
            catch { return null; }
        }
        /// <summary>
        /// On a non-host this returns an empty list. Missing registries, unreadable properties,
        /// blank codes and two distinct objects sharing one code throw to the caller instead of
        /// producing a partial list.
        /// </summary>
        private IReadOnlyList<Chapter3RaidSite> ReadCore(Chapter3RaidExclusions exclusions, double? minutes, bool force)
        {
            if (!IsHost) return Array.Empty<Chapter3RaidSite>();
            var sites = new List<Chapter3RaidSite>();
            var properties = Il2CppScheduleOne.Property.Property.OwnedProperties
                ?? throw new InvalidOperationException("Owned property registry unavailable.");
            var candidates = new List<Il2CppScheduleOne.Property.Property>();
            foreach (var c in properties)
            {
                candidates.Add(c);
            }
            var businesses = Il2CppScheduleOne.Property.Business.OwnedBusinesses
                ?? throw new InvalidOperationException("Owned business registry unavailable.");
            foreach (var b in businesses)
            {
                candidates.Add(b);
            }
            var seen = new Dictionary<string, Il2CppScheduleOne.Property.Property>(StringComparer.Ordinal);
            foreach (var candidate in candidates)
            {
                // Every registry entry must be a live Property. A single unreadable entry aborts
                // the whole read.
                var property = candidate.IsAlive() ? candidate.TryCast<Il2CppScheduleOne.Property.Property>() : null;
                if (!property.IsAlive()) throw new InvalidOperationException("Owned property unreadable.");
                if (!property.IsOwned) continue;
                var code = property.PropertyCode;
                if (string.IsNullOrWhiteSpace(code))
                {
                    throw new InvalidOperationException("Property identity unavailable.");
                }
                // The same object listed both as a property and as a business is skipped the
                // second time. A different object with the same code is an error.
                if (seen.TryGetValue(code, out var prior))
                {
                    if (!prior.IsAlive() || prior != property) throw new InvalidOperationException("Duplicate property identity.");
                    continue;
                }
                seen.Add(code, property);
                // Presence is worked out on every call, even when the cache reuses an earlier
                // stock scan.
                var presence = PropertyPresence(property);
                // The cache is given the site code and the native pointer. Force decides whether
                // the factory applies the real exclusions.
                sites.Add(_stock.Read(code, property.Pointer.ToInt64(), minutes, force,
                    () => new Chapter3RaidSite(code, property.PropertyName, true, ReadProperty(property, force ? exclusions : new Chapter3RaidExclusions()), presence), presence, exclusions));
            }
            // The HQ always adds one site, with pointer 0, whether or not its hold room could be
            // read.
            sites.Add(_stock.Read("oc_syndicatehq", 0, minutes, force,
                () => ReadHq(force ? exclusions : new Chapter3RaidExclusions()), HqPresence(), exclusions));
            // Anything not produced in this pass is pruned. That covers the stock cache, the guid
            // sets of vanished properties, and the wrappers whose guids no longer appear in any
            // set.
            var codes = sites.Select(s => s.Code).ToHashSet(StringComparer.Ordinal);
            _stock.Retain(codes);
            foreach (var stale in _storageGuids.Keys.Where(code => !codes.Contains(code)).ToArray())
            {
                _storageGuids.Remove(stale);
            }
            _wrappers.Retain(_storageGuids.Values.SelectMany(guids => guids).ToHashSet());
            return sites.ToArray();
        }
        /// <summary>
        /// Routes the scan through Chapter3RaidScanCache.ScanGuids with _storageGuids and the
        /// property code. The set handed in as seen collects the storage guids of this scan.
        /// </summary>
        private IReadOnlyList<Chapter3RaidSlot> ReadProperty(Property property, Chapter3RaidExclusions exclusions) =>
            Chapter3RaidScanCache.ScanGuids(_storageGuids, property.PropertyCode,
                seen => ReadProperty(property, exclusions, seen));

        /// <summary>
        /// Scans one property's storage buildables into eligible product slots. Unreadable state
        /// throws rather than being skipped, so a half-read property never yields a partial slot
        /// list.
        /// </summary>
        private IReadOnlyList<Chapter3RaidSlot> ReadProperty(
            Property property,
            Chapter3RaidExclusions exclusions,
            HashSet<Guid> seen)
        {
            var buildables = property.BuildableItems ?? throw new InvalidOperationException("Buildables unavailable.");
            var scanned = new List<Chapter3RaidSlot>();
            foreach (var candidate in buildables)
            {
                if (!candidate.IsAlive()) throw new InvalidOperationException("Buildable unreadable.");
                // Beds are left out, and so is any buildable that is neither placeable nor surface
                // storage.
                if (candidate.TryCast<Il2CppScheduleOne.ObjectScripts.BedItem>().IsAlive()) continue;
                var placeable = candidate.TryCast<Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity>();
                var surface = candidate.TryCast<Il2CppScheduleOne.ObjectScripts.SurfaceStorageEntity>();
                bool placeableStorage = placeable.IsAlive();
                if (!(placeableStorage || surface.IsAlive())) continue;
                // Each storage needs a parseable, non-empty guid that is unique within this scan.
                // A repeat throws rather than counting the same stock twice.
                if (!Guid.TryParse(candidate.GUID.ToString(), out var guid) || guid == Guid.Empty
                    || !seen.Add(guid))
                    throw new InvalidOperationException("Storage GUID is absent or duplicated.");
                // An excluded storage is skipped as a whole, before its slots are read.
                if (exclusions.Storage.Contains(guid)) continue;
                var storage = placeableStorage ? placeable.StorageEntity : surface.StorageEntity;
                if (!storage.IsAlive()) throw new InvalidOperationException("Storage unavailable.");
                var storageObject = storage.gameObject;
                if (!storageObject.IsAlive())
                {
                    throw new InvalidOperationException("Storage object unavailable.");
                }
                // The S1API wrapper is reused per guid and native pointer. It is rebuilt from the
                // storage's game object only when the cache has none.
                var slots = _wrappers.Get(guid, storage.Pointer.ToInt64(),
                    () => S1API.Storages.StorageInstance.FromGameObject(storageObject)).Slots;
                for (int s = 0; s < slots.Length; s++)
                {
                    var occupant = slots[s] ?? throw new InvalidOperationException("Slot unavailable.");
                    // Empty slots and items that are not products are passed over without error.
                    if (occupant.Quantity == 0) continue;
                    if ((occupant.ItemInstance ?? throw new InvalidOperationException("Occupied slot unreadable.")) is not S1API.Products.ProductInstance product) continue;
                    // Packaging comes from the wrapper's applied packaging when the product is
                    // packaged.
                    var directPackaging = product.IsPackaged ? product.AppliedPackaging : null;
                    var pkg = directPackaging?.ID ?? "none";
                    var amount = directPackaging?.Quantity ?? 1;
                    // Otherwise the native item's PackagingID is looked up in the registry. This
                    // assumes the wrapper slot s and the native ItemSlots[s] are the same slot.
                    if (directPackaging == null)
                    {
                        var native = storage.ItemSlots[s].ItemInstance?.TryCast<Il2CppScheduleOne.Product.ProductItemInstance>()
                            ?? throw new InvalidOperationException("Product projection unreadable.");
                        var packagingId = native.PackagingID;
                        if (!string.IsNullOrWhiteSpace(packagingId) && packagingId != "none")
                        {
                            var definition = Il2CppScheduleOne.Registry.GetItem(packagingId);
                            var packaging = definition.IsAlive()
                                ? definition.TryCast<Il2CppScheduleOne.Product.Packaging.PackagingDefinition>()
                                : null;
                            if (!packaging.IsAlive() || packaging.Quantity < 1)
                            {
                                throw new InvalidOperationException("Product packaging unavailable.");
                            }
                            pkg = packagingId;
                            amount = packaging.Quantity;
                        }
                    }
                    var productId = product.Definition.ID;
                    // Uses the same layout as TryReadNativeSlot's fingerprint, with quality rather
                    // than value as the last part.
                    var fingerprint = $"{productId}|{pkg}|{amount}|quality={product.Quality}";
                    var observed = new Chapter3RaidSlot(new Chapter3RaidSlotIdentity(guid, s),
                        fingerprint,
                        productId,
                        pkg,
                        occupant.Quantity,
                        amount);
                    // The amount and product id are checked after the slot record is built. Either
                    // problem fails the whole property.
                    if (amount < 1 || string.IsNullOrWhiteSpace(productId))
                    {
                        throw new InvalidOperationException("Product packaging unreadable.");
                    }
                    // Capture applies the exclusions and returns null for a slot that is not
                    // eligible.
                    var eligible = Chapter3RaidEligibility.Capture(
                        observed,
                        exclusions);
                    if (eligible != null)
                    {
                        scanned.Add(eligible);
                    }
                }
            }
            return scanned.ToArray();
        }
        /// <summary>
        /// Reads player closets from the HQ hold room. Any failure gives a site with false in its
        /// third argument and no slots, and still includes presence.
        /// </summary>
        private Chapter3RaidSite ReadHq(Chapter3RaidExclusions exclusions)
        {
            var slots = new List<Chapter3RaidSlot>();
            try
            {
                var hold = _hqStorage.ReadHoldRoom();
                if (hold.Readiness != Release1HoldRoomReadiness.Ready) throw new InvalidOperationException("HQ storage unavailable.");
                hold.Validate();
                foreach (var closet in hold.Closets)
                {
                    // A closet guid that does not parse throws, and the catch below turns that
                    // into the unreadable-site result.
                    var guid = Guid.Parse(closet.ClosetGuid);
                    if (!Chapter3StorageRun.PlayerClosetIds.Contains(guid.ToString("D")))
                        continue;
                    foreach (var slot in closet.Slots)
                    {
                        // Empty slots and excluded slot identities are skipped before any registry
                        // lookup.
                        if (slot.Quantity == 0
                            || exclusions.Slots.Contains(new Chapter3RaidSlotIdentity(guid, slot.SlotIndex)))
                        {
                            continue;
                        }
                        var definition = Il2CppScheduleOne.Registry.GetItem(slot.ProductId);
                        // A missing definition throws and fails the whole HQ site. A definition
                        // that is not a product is only skipped.
                        if (!definition.IsAlive()) throw new InvalidOperationException("HQ item definition unreadable.");
                        var product = definition.TryCast<Il2CppScheduleOne.Product.ProductDefinition>();
                        if (!product.IsAlive()) continue;
                        // Packaged HQ slots take their unit count from the registry packaging
                        // definition. A missing definition or a Quantity below 1 throws.
                        var packageId = slot.IsPackaged ? slot.PackagingId : "none";
                        int amount = 1;
                        if (slot.IsPackaged)
                        {
                            var packageDefinition = Il2CppScheduleOne.Registry.GetItem(packageId);
                            var package = packageDefinition.IsAlive()
                                ? packageDefinition.TryCast<Il2CppScheduleOne.Product.Packaging.PackagingDefinition>()
                                : null;
                            if (!package.IsAlive() || package.Quantity < 1) throw new InvalidOperationException("HQ packaging unreadable.");
                            amount = package.Quantity;
                        }
                        // HQ fingerprints end in value= rather than quality=. The "R" format with
                        // the invariant culture gives the same text for the same value on any
                        // locale.
                        var fingerprint = $"{slot.ProductId}|{packageId}|{amount}|value={slot.MonetaryValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}";
                        var eligible = Chapter3RaidEligibility.Capture(
                            new Chapter3RaidSlot(new Chapter3RaidSlotIdentity(guid, slot.SlotIndex), fingerprint, slot.ProductId, packageId, slot.Quantity, amount),
                            exclusions);
                        if (eligible != null) slots.Add(eligible);
                    }
                }
                return new Chapter3RaidSite("oc_syndicatehq", "Syndicate HQ", true, slots.ToArray(), HqPresence());
            }
            catch { return new Chapter3RaidSite("oc_syndicatehq", "Syndicate HQ", false, Array.Empty<Chapter3RaidSlot>(), HqPresence()); }
        }
        /// <summary>
        /// Returns a player only when SupportsCensus accepts the player, client and lobby counts.
        /// The first listed player must also be live, server-initialized, local and connected.
        /// Otherwise it returns null and presence reads as Unknown.
        /// </summary>
        private static Il2CppScheduleOne.PlayerScripts.Player? SinglePlayer()
        {
            var players = Il2CppScheduleOne.PlayerScripts.Player.PlayerList;
            var manager = InstanceFinder.ServerManager;
            var lobby = Singleton<Il2CppScheduleOne.Networking.Lobby>.Instance;
            if (players == null
                || !manager.IsAlive()
                || manager.Clients == null
                || !lobby.IsAlive()
                || !Chapter3RaidOccupancy.SupportsCensus(
                    players.Count,
                    manager.Clients.Count,
                    lobby.PlayerCount))
            {
                return null;
            }
            var wrapper = players[0];
            var player = wrapper.IsAlive() ? wrapper.TryCast<Il2CppScheduleOne.PlayerScripts.Player>() : null;
            if (!player.IsAlive()
                || !player.IsServerInitialized
                || !player.IsLocalPlayer
                || player.Connection == null)
            {
                return null;
            }
            return player;
        }
        /// <summary>
        /// Presence at a property is Unknown without a readable player, with a non-finite position,
        /// or when CurrentProperty is non-null but no longer alive. Any exception also gives
        /// Unknown.
        /// </summary>
        private Chapter3RaidPresence PropertyPresence(Il2CppScheduleOne.Property.Property property)
        {
            try
            {
                var player = SinglePlayer();
                if (!player.IsAlive() || !player.transform.IsAlive()) return Chapter3RaidPresence.Unknown;
                var position = player.transform.position;
                var current = player.CurrentProperty;
                bool currentKnown = current.IsAlive();
                if (!Finite(position) || (!currentKnown && current != null))
                {
                    return Chapter3RaidPresence.Unknown;
                }
                // Being inside the property according to the game outranks every geometric test.
                if (currentKnown && current == property)
                {
                    return Chapter3RaidPresence.Inside;
                }
                var bounds = ReadBounds(property);
                bool hasEntrance = TryEntrance(property, bounds, out var entrance, out var source);
                bool boundaryContains = false;
                // A failing bounds check is treated as not contained rather than Unknown.
                try { boundaryContains = property.DoBoundsContainPoint(position); }
                catch { }
                // The geometry check combines the position, boundary containment, the optional
                // entrance and the collider bounds. The entrance and its source are passed as null
                // when no entrance could be bound.
                return Chapter3RaidEntranceGeometry.PropertyPresence(
                    Point(position), false, boundaryContains, hasEntrance ? Point(entrance) : (Chapter3RaidPoint?)null, bounds, hasEntrance ? source : (Chapter3RaidEntranceSource?)null);
            }
            catch { return Chapter3RaidPresence.Unknown; }
        }
        /// <summary>
        /// HQ presence is Unknown without a player or door, or while the HQ service is disposed or
        /// blocked by teardown.
        /// </summary>
        private Chapter3RaidPresence HqPresence()
        {
            try
            {
                var player = SinglePlayer();
                var door = _hqDoor();
                if (!player.IsAlive()
                    || !player.transform.IsAlive()
                    || door == null
                    || _hq.IsDisposed
                    || _hq.IsTeardownBlocked)
                {
                    return Chapter3RaidPresence.Unknown;
                }
                var position = player.transform.position;
                if (!Finite(position))
                {
                    return Chapter3RaidPresence.Unknown;
                }
                var state = _hq.State;
                // Entering, Exiting and Inside count as an active entry role. The last argument to
                // Classify is true only when none of these applies.
                bool hasActiveEntryRole = state is SyndicateHqEntryState.Entering or SyndicateHqEntryState.Exiting or SyndicateHqEntryState.Inside;
                // One player record, carrying the straight-line distance from the player to the
                // door, is classified together with the HQ service's inside flag.
                return Chapter3RaidOccupancy.Classify(
                    true,
                    new[]
                    {
                        new Chapter3RaidPlayer(
                            true,
                            false,
                            false,
                            Vector3.Distance(position, new Vector3(
                                door.X,
                                door.Y,
                                door.Z)))
                    },
                    _hq.IsInside,
                    !hasActiveEntryRole);
            }
            catch { return Chapter3RaidPresence.Unknown; }
        }
        /// <summary>
        /// A cached entrance is reused when its host is this same live property. Otherwise a new
        /// binding is tried at most once per 30 seconds for each code.
        /// </summary>
        private bool TryEntrance(Property property, IReadOnlyList<Chapter3RaidBounds> bounds, out Vector3 entrance, out Chapter3RaidEntranceSource source)
        {
            entrance = default; source = Chapter3RaidEntranceSource.Bounds;
            if (!property.IsAlive() || !property.IsOwned) return false;
            string code = property.PropertyCode;
            if (_entrances.TryGetValue(code, out var cached) && cached.Host.IsAlive() && cached.Host == property)
            {
                Chapter3RaidPoint? currentLocal = null;
                try
                {
                    // The stored local point is transformed again with the current property
                    // transform, so a moved property carries its entrance along. Rebind then
                    // decides between this point and the cached world point, checked against the
                    // bounds.
                    if (property.transform.IsAlive()) currentLocal = Point(property.transform.TransformPoint(cached.Local));
                }
                catch { }
                var rebound = Chapter3RaidEntranceGeometry.Rebind(currentLocal, Point(cached.World), bounds);
                if (rebound != null)
                {
                    entrance = Vector(rebound.Value);
                    source = cached.Source;
                    return true;
                }
                // A cached entrance that no longer fits is discarded, and the code falls through
                // to a fresh binding.
                _entrances.Remove(code);
            }
            long now = Environment.TickCount64;
            // While the retry time is pending for the same property, this returns false without
            // binding. For example, a failure at tick 100000 blocks further attempts until tick
            // 130000.
            if (_entranceRetries.TryGetValue(code, out var retry) && retry.Host.IsAlive() && retry.Host == property && now < retry.Retry) return false;
            _entrances.Remove(code);
            // The next retry time is set before binding, so a success, a failure and an exception
            // all start a new 30-second window.
            _entranceRetries[code] = (property, now + EntranceRetryMilliseconds);
            try
            {
                bool bound = TryBindEntrance(property, bounds, out entrance);
                // TryBindEntrance stores the entry in _entrances on success, and the source is
                // read back from it.
                if (bound) source = _entrances[code].Source;
                return bound;
            }
            catch
            {
                return false;
            }
            finally
            {
                // The warning is raised only after a real binding attempt fails, not on throttled
                // calls.
                if (!_entrances.ContainsKey(code)) ReportEntranceUnavailable(code);
            }
        }
        /// <summary>
        /// Gathers candidate entrance points and lets Chapter3RaidEntranceGeometry.Bind choose one,
        /// using the spawn point as a center when it is available. On success it caches the world
        /// point, the local point and the source.
        /// </summary>
        private bool TryBindEntrance(Property property, IReadOnlyList<Chapter3RaidBounds> bounds, out Vector3 entrance)
        {
            entrance = default;
            string code = property.PropertyCode;
            Chapter3RaidPoint? center = null;
            try
            {
                if (property.SpawnPoint.IsAlive()) center = Point(property.SpawnPoint.position);
            }
            catch { }
            var candidates = new List<Chapter3RaidPoint>();
            // For this one property code, the only candidate is a fixed offset in the property's
            // local space. It is used only while the property transform is live.
            if (code == RuntimePropertyDefinition.FishWarehouse.PropertyCode && property.transform.IsAlive())
                candidates.Add(Point(property.transform.TransformPoint(new Vector3(-10.96f, 0f, 6.9f))));
            else
            {
                try
                {
                    // Elsewhere, each door controller belonging to this property contributes the
                    // center of its player blocker's bounds. Doors whose bounds are invalid, or
                    // whose reads throw, are skipped one by one.
                    foreach (var door in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.Building.Doors.PropertyDoorController>())
                    {
                        try
                        {
                            if (!door.IsAlive()
                                || !door.Property.IsAlive()
                                || door.Property != property
                                || !door.PlayerBlocker.IsAlive())
                            {
                                continue;
                            }
                            var box = door.PlayerBlocker.bounds;
                            if (!Box(box).Valid)
                            {
                                continue;
                            }
                            candidates.Add(Point(box.center));
                        }
                        catch { }
                    }
                }
                catch { }
            }
            var resolved = Chapter3RaidEntranceGeometry.Bind(candidates, center, bounds);
            if (resolved == null) return false;
            entrance = Vector(resolved.Point);
            // A NaN local point is stored when the transform cannot express the entrance in local
            // space.
            var local = new Vector3(float.NaN, float.NaN, float.NaN);
            try
            {
                if (property.transform.IsAlive())
                {
                    local = property.transform.InverseTransformPoint(entrance);
                }
            }
            catch { }
            _entrances[code] = (property, local, entrance, resolved.Source);
            return true;
        }
        private static Chapter3RaidPoint Point(Vector3 p) => new Chapter3RaidPoint(p.x, p.y, p.z);
        /// <summary>
        /// Narrows the coordinates from double to float.
        /// </summary>
        private static Vector3 Vector(Chapter3RaidPoint p) => new Vector3((float)p.X, (float)p.Y, (float)p.Z);
        private static Chapter3RaidBounds Box(Bounds b) => new Chapter3RaidBounds(Point(b.min), Point(b.max));
        /// <summary>
        /// Collects world-space boxes for a property. The bounds colliders come first. Only when
        /// there are none are all child box colliders of BoundingBox used, inactive ones included.
        /// </summary>
        private static IReadOnlyList<Chapter3RaidBounds> ReadBounds(Property property)
        {
            var boxes = new List<BoxCollider>();
            var native = property.propertyBoundsColliders;
            if (native != null)
                foreach (var collider in native) boxes.Add(collider);
            if (boxes.Count == 0 && property.BoundingBox.IsAlive())
                foreach (var collider in property.BoundingBox.GetComponentsInChildren<BoxCollider>(true)) boxes.Add(collider);
            var output = new List<Chapter3RaidBounds>();
            foreach (var boxCollider in boxes)
            {
                // One dead collider or invalid box empties the whole result, so a partial boundary
                // is never returned.
                if (!boxCollider.IsAlive()) return Array.Empty<Chapter3RaidBounds>();
                var box = Box(boxCollider.bounds);
                // When the collider's world bounds are invalid, the box is rebuilt from its 8
                // local corners. The center plus or minus the half-size on each axis is
                // transformed to world space.
                if (!box.Valid && boxCollider.transform.IsAlive())
                {
                    var c = boxCollider.center;
                    var h = boxCollider.size * 0.5f;
                    var corners = new List<Chapter3RaidPoint>();
                    for (int x = -1; x <= 1; x += 2)
                        for (int y = -1; y <= 1; y += 2)
                            for (int z = -1; z <= 1; z += 2)
                                corners.Add(Point(boxCollider.transform.TransformPoint(
                                    c + new Vector3(x * h.x, y * h.y, z * h.z))));
                    // A null FromCorners result becomes the default bounds, which the Valid check
                    // that follows then decides on.
                    box = Chapter3RaidEntranceGeometry.FromCorners(corners) ?? default;
                }
                if (!box.Valid) return Array.Empty<Chapter3RaidBounds>();
                output.Add(box);
            }
            return output;
        }

        /// <summary>
        /// Rejects positions containing NaN or infinity. Both presence methods return Unknown for
        /// such positions.
        /// </summary>
        private static bool Finite(Vector3 p) => float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z);
    }
}
