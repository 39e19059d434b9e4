/*
 * Turns presentation commands into calls on the Chapter 3 runtime service and reduces each call's
 * result to a handled flag and a short detail string. TryInvoke picks a handler by the command's
 * runtime type. Each handler makes exactly one service call and translates its outcome, so the
 * router keeps no state beyond the service reference. Commands it does not recognise, and outcomes
 * it does not map, come back as not handled with the detail "stale".
 */
using System;
using Il2CppInterop.Runtime;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Handled is true only when the service applied the action; Detail names the action and, on
/// failure, adds the reason in parentheses or is just "stale".
/// </summary>
public sealed record Chapter3ReplyResult(bool Handled, string Detail);

public sealed class Chapter3PresentationCommandRouter : IChapter3PresentationCommandSink
{
    private readonly Chapter3RuntimeService _service;

    /// <summary>
    /// The service is required: a null argument throws here, so no handler needs its own null
    /// check.
    /// </summary>
    public Chapter3PresentationCommandRouter(Chapter3RuntimeService service) { _service = service ?? throw new ArgumentNullException(nameof(service)); }

    public Chapter3ReplyResult TryInvoke(Chapter3PresentationCommand command)
    {
        // Only the two payment commands carry data, a make-good id and a week index, which go
        // straight to the service. A null command matches no type pattern, so it falls to the
        // discard arm and is reported as "stale".
        return command switch
        {
            Chapter3AcceptCommand => Accept(), Chapter3DeclineCommand => Decline(), Chapter3BuyTimeCommand => BuyTime(),
            Chapter3BuyWarehouseCommand => BuyWarehouse(), Chapter3BuyWarehouseCapacityCommand => BuyWarehouseCapacity(),
            Chapter3PayMakeGoodCommand p => PayMakeGood(p.MakeGoodId), Chapter3PayCutCommand p => PayCut(p.WeekIndex), _ => new Chapter3ReplyResult(false, "stale"),
        };
    }
    /// <summary>
    /// Success needs both an applied result and a job id. For example, an applied result with no
    /// job id is still reported as "stale".
    /// </summary>
    private Chapter3ReplyResult Accept() { var r = _service.TryAcceptOffer(); return r.Applied && r.JobId is { } id ? new Chapter3ReplyResult(true, $"job {id}") : new Chapter3ReplyResult(false, "stale"); }
    private Chapter3ReplyResult Decline() { var r = _service.TryDeclineOffer(); return r.Applied && r.OfferId is { } id ? new Chapter3ReplyResult(true, $"offer {id} declined") : new Chapter3ReplyResult(false, "stale"); }
    /// <summary>
    /// Short and Unavailable stay distinct in the detail, e.g. "extension (short)" versus
    /// "extension (unavailable)"; any other outcome value, including ones added to the enum later,
    /// becomes "stale".
    /// </summary>
    private Chapter3ReplyResult BuyTime() { var r = _service.TryBuyTime(); return r.Outcome switch { Chapter3MoneyOutcome.Applied => new Chapter3ReplyResult(true, "extension"), Chapter3MoneyOutcome.Short => new Chapter3ReplyResult(false, "extension (short)"), Chapter3MoneyOutcome.Unavailable => new Chapter3ReplyResult(false, "extension (unavailable)"), _ => new Chapter3ReplyResult(false, "stale") }; }
    /// <summary>
    /// The id is echoed in every non-stale detail, e.g. paying make-good 4 when short yields
    /// "make-good 4 (short)".
    /// </summary>
    private Chapter3ReplyResult PayMakeGood(int id) { var r = _service.TryPayMakeGood(id); return r.Outcome switch { Chapter3MoneyOutcome.Applied => new Chapter3ReplyResult(true, $"make-good {id}"), Chapter3MoneyOutcome.Short => new Chapter3ReplyResult(false, $"make-good {id} (short)"), Chapter3MoneyOutcome.Unavailable => new Chapter3ReplyResult(false, $"make-good {id} (unavailable)"), _ => new Chapter3ReplyResult(false, "stale") }; }
    private Chapter3ReplyResult PayCut(int weekIndex) { var r = _service.TryPayCut(weekIndex); return r.Outcome switch { Chapter3MoneyOutcome.Applied => new Chapter3ReplyResult(true, $"cut week {weekIndex}"), Chapter3MoneyOutcome.Short => new Chapter3ReplyResult(false, $"cut week {weekIndex} (short)"), Chapter3MoneyOutcome.Unavailable => new Chapter3ReplyResult(false, $"cut week {weekIndex} (unavailable)"), _ => new Chapter3ReplyResult(false, "stale") }; }
    private Chapter3ReplyResult BuyWarehouse() { var r = _service.TryBuyWarehouse(); return r.Outcome switch { Chapter3MoneyOutcome.Applied => new Chapter3ReplyResult(true, "warehouse bought"), Chapter3MoneyOutcome.Short => new Chapter3ReplyResult(false, "warehouse (short)"), Chapter3MoneyOutcome.Unavailable => new Chapter3ReplyResult(false, "warehouse (unavailable)"), _ => new Chapter3ReplyResult(false, "stale") }; }
    private Chapter3ReplyResult BuyWarehouseCapacity() { var r = _service.TryBuyWarehouseCapacity(); return r.Outcome switch { Chapter3MoneyOutcome.Applied => new Chapter3ReplyResult(true, "warehouse capacity bought"), Chapter3MoneyOutcome.Short => new Chapter3ReplyResult(false, "warehouse capacity (short)"), Chapter3MoneyOutcome.Unavailable => new Chapter3ReplyResult(false, "warehouse capacity (unavailable)"), _ => new Chapter3ReplyResult(false, "stale") }; }
}
