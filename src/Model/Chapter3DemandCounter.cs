using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Model;

// One station's output buffer at one instant. SlotIndex identifies the slot so insertion-by-player is
// distinguishable from progression (a finished batch fills whichever slot it lands in); Quantity is
// that slot's total after the change.
public sealed record Chapter3DemandOutputSlot(int SlotIndex, string ProductId, int Quantity);

// One Production-family station's state at one instant. OperationIdentity stands in for "which batch";
// Progress is the operation's progress and Finishing whether it is finishing. Outputs is the station's
// output contents.
public sealed record Chapter3DemandStationSnapshot(
    string StationGuid,
    Release1ProductionStationKind Kind,
    bool Running,
    string OperationIdentity,
    int Progress,
    bool Finishing,
    IReadOnlyList<Chapter3DemandOutputSlot> Outputs);

// What one render's snapshots yield: how much fresh demand to add, which products newly became
// eligible, and a human-readable line per decision.
public sealed record Chapter3DemandCountResult(
    int FreshGain,
    IReadOnlyList<string> EligibilityAdds,
    IReadOnlyList<string> Verdicts);

/// <summary>
/// Diffs two renders of station snapshots keyed by station id; stations only in the earlier render
/// are ignored.
/// </summary>
public static class Chapter3DemandCounter
{
    public static Chapter3DemandCountResult Process(
        IReadOnlyList<Chapter3DemandStationSnapshot> previous,
        IReadOnlyList<Chapter3DemandStationSnapshot> current,
        string demandedProductId,
        IReadOnlyCollection<string> knownEligible)
    {
        var freshGain = 0;
        var eligibilityAdds = new List<string>();
        var verdicts = new List<string>();

        // No current render means no gain, and nothing is compared.
        if (current == null)
        {
            return new Chapter3DemandCountResult(0, eligibilityAdds, verdicts);
        }

        // Ordinal keys; a later duplicate station id in the earlier list replaces the earlier
        // entry.
        var priorByStation = new Dictionary<string, Chapter3DemandStationSnapshot>(StringComparer.Ordinal);
        if (previous != null)
        {
            foreach (var snapshot in previous)
            {
                if (snapshot != null && !string.IsNullOrWhiteSpace(snapshot.StationGuid))
                {
                    priorByStation[snapshot.StationGuid] = snapshot;
                }
            }
        }

        // Working copy, so the caller's collection is never modified; blank ids are dropped.
        var eligible = knownEligible == null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(knownEligible.Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.Ordinal);

        foreach (var snapshot in current)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.StationGuid))
            {
                continue;
            }

            // A station absent from the earlier render is skipped, so output it already holds on
            // first sight is never counted.
            priorByStation.TryGetValue(snapshot.StationGuid, out var prior);
            if (prior == null)
            {
                // First observation of this source: nothing to diff against.
                continue;
            }

            // The batch counts as ended when either render shows it finishing, so a finish caught
            // only in the earlier render still credits the units that appear now.
            var batchEnded = snapshot.Finishing || prior.Finishing || OperationEnded(prior, snapshot);

            foreach (var slot in snapshot.Outputs ?? Array.Empty<Chapter3DemandOutputSlot>())
            {
                if (slot == null || string.IsNullOrWhiteSpace(slot.ProductId) || slot.Quantity < 0)
                {
                    continue;
                }

                // Slots are matched by index, not product, so a slot whose product changed
                // compares against whatever the earlier slot held.
                var priorQuantity = PriorOutputQuantity(prior, slot.SlotIndex);
                var delta = slot.Quantity - priorQuantity;
                // Drops and unchanged slots are skipped, so unloading never subtracts from the
                // fresh count.
                if (delta <= 0)
                {
                    continue; // nothing new in this slot, or someone unloaded it
                }

                if (!batchEnded)
                {
                    // Outputs rose without a completed batch: the player (or a script) put
                    // outputs in. That is insertion, never production — no count, no eligibility
                    // grant.
                    if (!string.IsNullOrWhiteSpace(demandedProductId) &&
                        string.Equals(slot.ProductId, demandedProductId, StringComparison.Ordinal))
                    {
                        verdicts.Add($"Station {snapshot.StationGuid} output rose by {delta} with no batch finishing; insertion, not counted.");
                    }
                    continue;
                }

                // A batch ended on this source this render. The demanded product's newly finished
                // units count fresh; any product in the finished batch becomes eligible.
                if (!string.IsNullOrWhiteSpace(demandedProductId) &&
                    string.Equals(slot.ProductId, demandedProductId, StringComparison.Ordinal))
                {
                    freshGain += delta;
                    verdicts.Add($"Station {snapshot.StationGuid} finished a batch: +{delta} {slot.ProductId} counted.");
                }

                // Eligibility is granted for every product that rose in an ended batch, not just
                // the demanded one, and each product is reported once even if it is already known
                // or rises in several slots.
                if (eligible.Add(slot.ProductId))
                {
                    eligibilityAdds.Add(slot.ProductId);
                }
            }
        }

        return new Chapter3DemandCountResult(freshGain, eligibilityAdds, verdicts);
    }

    // True when this source's operation was running last render and is not now — finished, aborted,
    // or replaced by a different operation between renders.
    private static bool OperationEnded(Chapter3DemandStationSnapshot prior, Chapter3DemandStationSnapshot current)
    {
        // A station not running in the earlier render cannot have ended an operation, even if it
        // runs now.
        if (prior == null || !prior.Running)
        {
            return false;
        }

        if (!current.Running)
        {
            return true;
        }

        // Null identities compare as empty, so two null identities count as the same operation.
        if (!string.Equals(prior.OperationIdentity ?? string.Empty, current.OperationIdentity ?? string.Empty, StringComparison.Ordinal))
        {
            return true;
        }

        // Progress dropping under the same identity means a new run of the same operation began,
        // so the earlier one ended.
        return current.Progress < prior.Progress;
    }

    private static int PriorOutputQuantity(Chapter3DemandStationSnapshot prior, int slotIndex)
    {
        if (prior?.Outputs == null)
        {
            return 0;
        }

        foreach (var slot in prior.Outputs)
        {
            // A blank-product slot is treated as empty, and a negative earlier quantity clamps to
            // zero; e.g. an earlier -3 and a current 5 give a delta of 5, not 8.
            if (slot != null && slot.SlotIndex == slotIndex && !string.IsNullOrWhiteSpace(slot.ProductId))
            {
                return Math.Max(0, slot.Quantity);
            }
        }

        return 0;
    }
}
