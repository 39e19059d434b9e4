/*
 * Owner-only QA proofs that read or change dead drops, hold-room closets, production activity and
 * the game's registries, and report what they did as printable lines with a status. A proof
 * returns Unavailable when its first world read is not Ready. It is Refused when it finds nothing
 * to act on or the world does not apply its change, and Succeeded otherwise. Release1HarnessResult
 * holds the shared pieces: mapping a mutation status, the one-line unavailable result, and the
 * stocked-slot listing used by the dumps. Changing proofs act on the first matching drop, closet
 * or slot and stop there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Unavailable means the world could not be read, and Refused means there was nothing to act on or
/// the world did not apply the change.
/// </summary>
public enum Release1HarnessStatus
{
    Succeeded,
    Unavailable,
    Refused
}

/// <summary>What an owner QA proof did, and the lines it prints.</summary>
public sealed record Release1HarnessResult(Release1HarnessStatus Status, IReadOnlyList<string> Lines)
{
    /// <summary>
    /// Copies the list into an array, so later additions to the list do not appear in the result.
    /// </summary>
    internal static Release1HarnessResult Of(Release1HarnessStatus status, List<string> lines) => new(status, lines.ToArray());

    /// <summary>A proof that changed the world succeeded only where the world applied the change.</summary>
    internal static Release1HarnessResult Of(Release1SmallCourtesyWorldMutationStatus status, List<string> lines)
        => Of(status == Release1SmallCourtesyWorldMutationStatus.Applied ? Release1HarnessStatus.Succeeded : Release1HarnessStatus.Refused, lines);

    /// <summary>A proof whose world could not be read prints only that.</summary>
    internal static Release1HarnessResult Unavailable(string line) => new(Release1HarnessStatus.Unavailable, new[] { line });

    /// <summary>Lists the slots that hold anything, each after the place it is in, for the dump proofs.</summary>
    internal static void AddStockedSlots(List<string> lines, string place, IEnumerable<Release1SmallCourtesySlotSnapshot> slots)
        => lines.AddRange(slots.Where(slot => slot.Quantity > 0)
            .Select(slot => $"{place} slot {slot.SlotIndex} product {slot.ProductId} packaging {slot.PackagingId ?? "none"} quantity {slot.Quantity}"));
}

/// <summary>
/// Owner QA (F9/F10): stages one packaged unit of the priciest discovered product in the
/// first empty dead drop, the way Wrong Address stages its package, and dumps every drop's slots.
/// </summary>
public static class Release1WrongAddressStagingHarness
{
    public static Release1HarnessResult TryStage(IDeliveryMissionWorld world)
    {
        var lines = new List<string>();
        // Products, drops and packaging come from one catalog read; a failed read returns before
        // any line is gathered.
        if (!Release1MissionSteps.ReadCatalog(world, out var products, out var drops, out var packaging))
        {
            return Release1HarnessResult.Unavailable("the catalog could not be read.");
        }

        // The unit staged is always one unit of the priciest product, put into slot 0 of the first
        // empty drop.
        var product = Release1MissionSteps.Priciest(products);
        var drop = drops.FirstOrDefault(candidate => candidate.IsEmpty);
        lines.Add($"dead drops read: {drops.Count}");
        // Only one shortage is reported: with no product, a missing empty drop goes unmentioned.
        if (product is null || drop is null)
        {
            lines.Add(product is null ? "no discovered product." : "no empty dead drop.");
            return Release1HarnessResult.Of(Release1HarnessStatus.Refused, lines);
        }

        var status = world.TryInsertPackagedProduct(drop.Guid, 0, product.ProductId, packaging.PackagingId, 1, out var message);
        lines.Add($"stage {product.ProductId} in {packaging.PackagingId} at {drop.Name} ({drop.Guid}) slot 0: {status}: {message}");
        // Succeeded only when the insert reports Applied; every other mutation status maps to
        // Refused.
        return Release1HarnessResult.Of(status, lines);
    }

    public static Release1HarnessResult TryDump(IDeliveryMissionWorld world)
    {
        var lines = new List<string>();
        if (world.TryReadDeadDrops(out var drops) != Release1SmallCourtesyWorldReadStatus.Ready)
            return Release1HarnessResult.Unavailable("dead drops could not be read.");

        lines.Add($"dead drops read: {drops.Count}");
        foreach (var drop in drops)
        {
            // A drop whose slots cannot be read is noted and skipped, and the dump still succeeds.
            if (world.TryReadDeadDropSlots(drop.Guid, out var slots) != Release1SmallCourtesyWorldMutationStatus.Applied)
            {
                lines.Add($"drop {drop.Name} ({drop.Guid}) slots unreadable");
                continue;
            }

            // Only slots with a positive quantity are listed, so an empty drop prints nothing
            // after the count line.
            Release1HarnessResult.AddStockedSlots(lines, $"drop {drop.Name} ({drop.Guid})", slots);
        }

        return Release1HarnessResult.Of(Release1HarnessStatus.Succeeded, lines);
    }
}

/// <summary>Owner QA (F11): the HQ hold room's closets and what each slot holds.</summary>
public static class Release1RoomWithNoNameHoldRoomHarness
{
    public static Release1HarnessResult TryDump(IHoldRoomWorld world)
    {
        var lines = new List<string>();
        if (world.TryReadHoldRoom(out var room) != Release1SmallCourtesyWorldReadStatus.Ready)
            return Release1HarnessResult.Unavailable("the hold room could not be read.");

        // The room's readiness is printed, not checked, so the dump proceeds whatever it reports.
        lines.Add($"hold room {room.Readiness} with {room.Closets.Count} closets");
        foreach (var closet in room.Closets)
        {
            // Each closet prints its slot count first, then only its stocked slots.
            lines.Add($"closet {closet.ClosetGuid} slots {closet.SlotCount}");
            Release1HarnessResult.AddStockedSlots(lines, $"closet {closet.ClosetGuid}", closet.Slots);
        }

        return Release1HarnessResult.Of(Release1HarnessStatus.Succeeded, lines);
    }
}

/// <summary>
/// Owner QA (F6): takes two units from the first dead drop slot holding at least two
/// packaged units, as a player short-changing a Short Notice drop would.
/// </summary>
public static class Release1ShortNoticeQuantityHarness
{
    public static Release1HarnessResult TryDecrementByTwo(IDeliveryMissionWorld world)
    {
        var lines = new List<string>();
        if (world.TryReadDeadDrops(out var drops) != Release1SmallCourtesyWorldReadStatus.Ready)
            return Release1HarnessResult.Unavailable("dead drops could not be read.");

        foreach (var drop in drops)
        {
            // Unlike the dump, unreadable drops are skipped here without a line.
            if (world.TryReadDeadDropSlots(drop.Guid, out var slots) != Release1SmallCourtesyWorldMutationStatus.Applied) continue;
            // Only a packaged slot with at least two units qualifies, so the printed result never
            // goes below zero; a quantity of 5 prints as 5 -> 3.
            var slot = slots.FirstOrDefault(candidate => candidate.IsPackaged && candidate.Quantity >= 2);
            if (slot is null) continue;
            var status = world.TryChangeSlotQuantity(drop.Guid, slot.SlotIndex, -2);
            // Before and after come from the snapshot, not a re-read, so the line shows the
            // intended change whatever status follows.
            lines.Add($"drop {drop.Name} slot {slot.SlotIndex} {slot.ProductId} quantity {slot.Quantity} -> {slot.Quantity - 2}: {status}");
            return Release1HarnessResult.Of(status, lines);
        }

        // Reached when no readable drop has a qualifying slot, including when every drop failed to
        // read.
        lines.Add("no dead drop slot held two packaged units.");
        return Release1HarnessResult.Of(Release1HarnessStatus.Refused, lines);
    }
}

/// <summary>Owner QA (F1): cash in dead drop slots, dumped or the first one taken down by one dollar.</summary>
public static class Release1TheEnvelopeCashGateHarness
{
    public static Release1HarnessResult TryDumpCashSlots(IRelease1ProductionWorld world) => Run(world, decrement: false);

    public static Release1HarnessResult TryDecrementFirstCashSlot(IRelease1ProductionWorld world) => Run(world, decrement: true);

    private static Release1HarnessResult Run(IRelease1ProductionWorld world, bool decrement)
    {
        var lines = new List<string>();
        if (world.TryReadDeadDrops(out var drops) != Release1SmallCourtesyWorldReadStatus.Ready)
            return Release1HarnessResult.Unavailable("dead drops could not be read.");

        foreach (var drop in drops)
        {
            if (world.TryReadDeadDropSlots(drop.Guid, out var slots) != Release1SmallCourtesyWorldMutationStatus.Applied) continue;
            foreach (var slot in slots)
            {
                // A slot whose balance cannot be read is skipped; a zero balance is still listed
                // in a dump, and in a decrement the first readable slot is used whatever its
                // balance.
                if (world.TryReadDeadDropSlotCashBalance(drop.Guid, slot.SlotIndex, out var balance) != Release1SmallCourtesyWorldReadStatus.Ready) continue;
                if (!decrement)
                {
                    // The format 0.## with the invariant culture prints at most two decimals with
                    // a dot, e.g. 12.5 for 12.50 and 3 for 3.00.
                    lines.Add($"drop {drop.Name} slot {slot.SlotIndex} cash {balance.ToString("0.##", CultureInfo.InvariantCulture)}");
                    continue;
                }

                var status = world.TryChangeDeadDropSlotCashBalance(drop.Guid, slot.SlotIndex, -1f);
                // The line prints the requested change of -1 rather than the new balance.
                lines.Add($"drop {drop.Name} slot {slot.SlotIndex} cash {balance.ToString("0.##", CultureInfo.InvariantCulture)} -> -1: {status}");
                return Release1HarnessResult.Of(status, lines);
            }
        }

        if (decrement) lines.Add("no dead drop slot held cash.");
        // A dump succeeds even with no lines, while a decrement that found no readable slot is
        // Refused.
        return Release1HarnessResult.Of(decrement ? Release1HarnessStatus.Refused : Release1HarnessStatus.Succeeded, lines);
    }
}

/// <summary>Owner QA (F2): cash in the hold room's closet slots, dumped or the first one taken down by one dollar.</summary>
public static class Release1TheEnvelopeClosetCashGateHarness
{
    public static Release1HarnessResult TryDumpClosetCashSlots(IHoldRoomWorld world) => Run(world, decrement: false);

    public static Release1HarnessResult TryDecrementFirstClosetCashSlot(IHoldRoomWorld world) => Run(world, decrement: true);

    private static Release1HarnessResult Run(IHoldRoomWorld world, bool decrement)
    {
        var lines = new List<string>();
        if (world.TryReadHoldRoom(out var room) != Release1SmallCourtesyWorldReadStatus.Ready)
            return Release1HarnessResult.Unavailable("the hold room could not be read.");

        foreach (var closet in room.Closets)
        {
            // Slots are probed by index from 0 to SlotCount - 1, not from a slot snapshot, so
            // every closet slot is asked for its cash.
            for (var slot = 0; slot < closet.SlotCount; slot++)
            {
                if (world.TryReadHoldRoomSlotCashBalance(closet.ClosetGuid, slot, out var balance) != Release1SmallCourtesyWorldReadStatus.Ready) continue;
                if (!decrement)
                {
                    lines.Add($"closet {closet.ClosetGuid} slot {slot} cash {balance.ToString("0.##", CultureInfo.InvariantCulture)}");
                    continue;
                }

                var status = world.TryChangeHoldRoomSlotCashBalance(closet.ClosetGuid, slot, -1f);
                lines.Add($"closet {closet.ClosetGuid} slot {slot} cash {balance.ToString("0.##", CultureInfo.InvariantCulture)} -> -1: {status}");
                return Release1HarnessResult.Of(status, lines);
            }
        }

        // The same outcome rule as the dead-drop version: an empty dump succeeds and an unmet
        // decrement is Refused.
        if (decrement) lines.Add("no closet slot held cash.");
        return Release1HarnessResult.Of(decrement ? Release1HarnessStatus.Refused : Release1HarnessStatus.Succeeded, lines);
    }
}

/// <summary>
/// Owner QA (Home): the production Keep the Lights Off watches, and a cross-check of
/// employees not paid today against whether they are working.
/// </summary>
public static class Release1KeepTheLightsOffProductionGateHarness
{
    public static Release1HarnessResult TryDumpProductionActivity(IProductionActivityWorld world)
    {
        var lines = new List<string>();
        if (world.TryReadProductionActivity(out var activity) != Release1SmallCourtesyWorldReadStatus.Ready)
            return Release1HarnessResult.Unavailable("production activity could not be read.");

        lines.Add($"owned properties: {activity.Properties.Count}");
        foreach (var property in activity.Properties)
        {
            // Running stations are counted per property before each station gets its own line.
            lines.Add($"property {property.PropertyCode} employees {property.Employees.Count} stations {property.Stations.Count} running {property.Stations.Count(station => station.Running)}");
            lines.AddRange(property.Stations.Select(station => $"property {property.PropertyCode} station {station.Kind} {station.StationGuid} running {station.Running}"));
        }

        return Release1HarnessResult.Of(Release1HarnessStatus.Succeeded, lines);
    }

    public static Release1HarnessResult TryCrossCheckUnpaidEmployees(IProductionActivityWorld world)
    {
        var lines = new List<string>();
        if (world.TryReadProductionActivity(out var activity) != Release1SmallCourtesyWorldReadStatus.Ready)
            return Release1HarnessResult.Unavailable("production activity could not be read.");

        // Built from the world read and keyed by employee id with ordinal comparison; ToDictionary
        // requires those ids to be distinct.
        var working = activity.Properties.SelectMany(property => property.Employees).ToDictionary(employee => employee.EmployeeId, employee => employee.IsAnyWorkInProgress, StringComparer.Ordinal);
        try
        {
            // The unpaid list comes from the game's owned properties directly, not from the world
            // read; any failure turns into Unavailable carrying the lines gathered so far.
            foreach (var property in Il2CppScheduleOne.Property.Property.OwnedProperties)
            {
                foreach (var employee in property.Employees.OfType<Il2CppScheduleOne.Employees.Employee>().Where(employee => !employee.PaidForToday))
                {
                    // An unpaid employee absent from the map prints working False, the same as one
                    // who is not working.
                    lines.Add($"property {property.PropertyCode} employee {employee.FirstName} ({employee.BakedGUID}) unpaid, working {(working.TryGetValue(employee.BakedGUID, out var busy) && busy)}");
                }
            }
        }
        catch (Exception exception)
        {
            lines.Add("employees could not be read: " + exception.Message);
            return Release1HarnessResult.Of(Release1HarnessStatus.Unavailable, lines);
        }

        // No lines means no unpaid employee was found, so success prints a single all-paid line.
        if (lines.Count == 0) lines.Add("every employee was paid today.");
        return Release1HarnessResult.Of(Release1HarnessStatus.Succeeded, lines);
    }
}

/// <summary>Owner QA (Insert): every NPC in the game's registry with its id and name.</summary>
public static class Release1NpcRegistryDumpHarness
{
    public static Release1HarnessResult TryDump()
    {
        var lines = new List<string>();
        try
        {
            foreach (var npc in Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry)
            {
                // Null registry entries are skipped and left out of the count.
                if (npc == null) continue;
                // TrimEnd drops the trailing space left by an empty or null last name.
                lines.Add($"npc {npc.ID} {npc.FirstName} {npc.LastName}".TrimEnd());
            }
        }
        catch (Exception exception)
        {
            lines.Add("the NPC registry could not be read: " + exception.Message);
            return Release1HarnessResult.Of(Release1HarnessStatus.Unavailable, lines);
        }

        // The count is taken before the header goes in, so it counts only npc lines; a failed read
        // never gets the header.
        lines.Insert(0, $"registered npcs: {lines.Count}");
        return Release1HarnessResult.Of(Release1HarnessStatus.Succeeded, lines);
    }
}
