/*
 * Models raid stock at storage sites and plans a raid that takes about a quarter of a site's units
 * in whole packages. A known-stock site validates its slots and totals their units when it is
 * built. The planner picks the site with the most units and fills the quarter budget greedily,
 * walking slots in a fixed order. Exclusions collect the storage, slot and product keys tied to
 * the active job, the open offer, the delivery and the cash plan. Eligibility checks each captured
 * slot against those keys and the family locker.
 */
namespace OrganizedCrime.Model;

internal sealed record Chapter3RaidSlot(
	Chapter3RaidSlotIdentity Identity,
	string Fingerprint,
	string ProductId,
	string Packaging,
	int Quantity,
	int UnitsPerPackage);

internal sealed record Chapter3RaidTake(
	Chapter3RaidSlotIdentity Identity,
	string Fingerprint,
	int PreQuantity,
	int Packages,
	long Units);

internal sealed record Chapter3RaidPlan(
	long TotalUnits,
	long Budget,
	long PlannedUnits,
	IReadOnlyList<Chapter3RaidTake> Takes);

internal sealed record Chapter3RaidSite
{
	internal Chapter3RaidSite(
		string code,
		string name,
		bool stockKnown,
		IReadOnlyList<Chapter3RaidSlot> slots,
		Chapter3RaidPresence presence)
	{
		Code = code;
		Name = name;
		StockKnown = stockKnown;
		Slots = slots;
		Presence = presence;
		// TotalUnits throws on invalid or duplicate slots, so a known-stock site cannot be built
		// from bad slots. Unknown stock skips that check and reports 0.
		TotalUnits = stockKnown ? Chapter3RaidPlanner.TotalUnits(slots) : 0;
	}

	internal string Code { get; }
	internal string Name { get; }
	internal bool StockKnown { get; }
	internal IReadOnlyList<Chapter3RaidSlot> Slots { get; }
	internal Chapter3RaidPresence Presence { get; }
	internal long TotalUnits { get; }
}

internal static class Chapter3RaidPlanner
{
	internal static long TotalUnits(IReadOnlyList<Chapter3RaidSlot> slots)
	{
		long total = 0;
		HashSet<Chapter3RaidSlotIdentity> identities = [];
		foreach (Chapter3RaidSlot slot in slots)
		{
			// A duplicate is caught when HashSet.Add returns false. A quantity of 0 is accepted
			// here, though eligibility rejects it.
			if (slot.Identity.StorageGuid == Guid.Empty
				|| slot.Identity.SlotIndex < 0
				|| slot.Quantity < 0
				|| slot.UnitsPerPackage < 1
				|| string.IsNullOrWhiteSpace(slot.ProductId)
				|| string.IsNullOrWhiteSpace(slot.Packaging)
				|| string.IsNullOrWhiteSpace(slot.Fingerprint)
				|| !identities.Add(slot.Identity))
			{
				throw new ArgumentException("Raid stock is invalid or has duplicate slot identities.", nameof(slots));
			}
			// The product is widened to long so int times int cannot overflow. checked makes a
			// running total past long.MaxValue throw OverflowException.
			total = checked(total + ((long)slot.Quantity * slot.UnitsPerPackage));
		}
		return total;
	}

	internal static Chapter3RaidPlan Plan(IReadOnlyList<Chapter3RaidSlot> slots)
	{
		return Plan(slots, TotalUnits(slots));
	}

	internal static Chapter3RaidPlan Plan(Chapter3RaidSite site)
	{
		// Reuses the total computed in the constructor and returns null when stock is unknown.
		return site.StockKnown ? Plan(site.Slots, site.TotalUnits) : null;
	}

	private static Chapter3RaidPlan Plan(IReadOnlyList<Chapter3RaidSlot> slots, long total)
	{
		// Integer division rounds down: a total of 10 gives a budget of 2. A total of 3 gives 0,
		// so nothing is taken and the plan is null.
		long budget = total / 4;
		long remaining = budget;
		List<Chapter3RaidTake> takes = [];
		// Ordering by the GUID text, then slot index, makes the plan the same whatever order the
		// slots arrive in.
		foreach (Chapter3RaidSlot slot in slots
			.OrderBy(slot => slot.Identity.StorageGuid.ToString("D"), StringComparer.Ordinal)
			.ThenBy(slot => slot.Identity.SlotIndex))
		{
			// With 7 units remaining, 3 units per package and 5 packages stocked, this takes
			// min(5, 7/3=2) = 2 packages, or 6 units, leaving 1. The cast to int fits because the
			// value never exceeds Quantity.
			int packages = (int)Math.Min(slot.Quantity, remaining / slot.UnitsPerPackage);
			if (packages == 0)
			{
				continue;
			}
			long units = (long)packages * slot.UnitsPerPackage;
			takes.Add(new Chapter3RaidTake(slot.Identity, slot.Fingerprint, slot.Quantity, packages, units));
			remaining -= units;
		}
		// PlannedUnits is the part of the budget actually filled, which is at most the budget.
		return takes.Count == 0
			? null
			: new Chapter3RaidPlan(total, budget, budget - remaining, takes.ToArray());
	}

	/// <summary>
	/// Ties on units go to the ordinal-smallest Code. The result is null when no site has known,
	/// positive stock.
	/// </summary>
	internal static Chapter3RaidSite Pick(IReadOnlyList<Chapter3RaidSite> sites)
	{
		return sites
			.Where(site => site.StockKnown && site.TotalUnits > 0)
			.OrderByDescending(site => site.TotalUnits)
			.ThenBy(site => site.Code, StringComparer.Ordinal)
			.FirstOrDefault();
	}
}

internal sealed class Chapter3RaidExclusions
{
	internal HashSet<Guid> Storage { get; } = [];
	internal HashSet<Chapter3RaidSlotIdentity> Slots { get; } = [];
	internal HashSet<(string ProductId, string Packaging)> Products { get; } = [];

	internal static Chapter3RaidExclusions From(Chapter3State state)
	{
		Chapter3RaidExclusions result = new();
		Chapter3ActiveJob job = state?.JobBoard.ActiveJob;
		Exclude(job?.Recovery, result);
		Exclude(job?.StorageRun?.Route, result);
		Exclude(state?.JobBoard.OpenOffer?.StorageRun?.Route, result);
		Chapter3DeadDropDelivery delivery = job?.Delivery;
		if (delivery is not null)
		{
			result.Products.Add((delivery.ProductId, delivery.PackagingId));
			// If the drop GUID does not parse, only the product pair is excluded.
			if (Guid.TryParse(delivery.DropGuid, out Guid storage))
			{
				result.Storage.Add(storage);
			}
		}
		string plan = job?.CashMovement?.Plan;
		if (plan is not null
			&& Release1TheEnvelopeClosetPlan.TryParse(plan, Chapter3CashMovement.FamilyLockerGuid, out Release1TheEnvelopeClosetPlan cashPlan))
		{
			foreach (Release1TheEnvelopePlannedSlot destination in cashPlan.Slots)
			{
				result.Slots.Add(new Chapter3RaidSlotIdentity(Guid.Parse(cashPlan.ClosetGuid), destination.SlotIndex));
			}
		}
		return result;
	}

	private static void Exclude(Chapter3PackageRecovery route, Chapter3RaidExclusions result)
	{
		if (route is null)
		{
			return;
		}
		result.Products.Add((route.ProductId, route.PackagingId));
		if (Guid.TryParse(route.Pickup.Guid, out Guid pickup))
		{
			result.Storage.Add(pickup);
		}
		if (Guid.TryParse(route.Handoff.Guid, out Guid handoff))
		{
			result.Storage.Add(handoff);
		}
	}
}

internal static class Chapter3RaidEligibility
{
	/// <summary>
	/// Single throws during type initialization unless exactly one definition has this name.
	/// </summary>
	private static readonly Guid FamilyLockerGuid = SyndicateHqStorageContract.Definitions
		.Single(definition => definition.Name == "HQ_PlayerLocker_J")
		.Guid;

	internal static Chapter3RaidSlot Capture(Chapter3RaidSlot candidate, Chapter3RaidExclusions exclusions)
	{
		return Allows(candidate, exclusions) ? candidate : null;
	}

	internal static bool Allows(Chapter3RaidSlot slot, Chapter3RaidExclusions exclusions)
	{
		// A slot is refused if its storage, its exact slot, or its product and packaging pair
		// appears in any exclusion set.
		return slot.Identity.StorageGuid != FamilyLockerGuid
			&& slot.Identity.StorageGuid != Guid.Empty
			&& slot.Identity.SlotIndex >= 0
			&& slot.Quantity > 0
			&& slot.UnitsPerPackage > 0
			&& !string.IsNullOrWhiteSpace(slot.ProductId)
			&& !exclusions.Storage.Contains(slot.Identity.StorageGuid)
			&& !exclusions.Slots.Contains(slot.Identity)
			&& !exclusions.Products.Contains((slot.ProductId, slot.Packaging));
	}
}
