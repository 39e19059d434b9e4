/*
 * Turns the Chapter 3 state into one presentation plan: pager messages not yet acknowledged, at
 * most one decision with up to four buttons, and the quest rows for the current job, demand,
 * capacity offer and protection. Build checks the phase and the chapter day first. It then
 * collects the decision options and picks one prompt scope. It walks PendingScopes in a fixed
 * order, turning each scope into a correlation and dropping any already in PresentationReceipts.
 * TextFor rebuilds every scope string from the same state to choose its text, so PendingScopes,
 * PickPromptScope and TextFor must agree on each scope format.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Model;

/// <summary>The small, compulsory set of Chapter 3 player decisions. The pager is never a menu or quest log.</summary>
public static class Chapter3PresentationPlanner
{
    /// <summary>
    /// Caps the deduplicated option list in DecisionOptions; options past the fourth are dropped in
    /// list order.
    /// </summary>
    public const int MaxButtons = 4;

    /// <summary>
    /// Returns Empty when the chapter is not active or the last processed day has no chapter day;
    /// otherwise the plan always has a message list and may have a null decision or quest.
    /// demandReceiptReady only gates the demand receipt scope in PendingScopes.
    /// </summary>
    public static Chapter3PresentationPlan Build(
        Chapter3State state,
        bool release1HasNellDecision,
        bool warehouseOwned,
        Release1ChiefProtectionSnapshot? protection = null,
        bool demandReceiptReady = true)
    {
        // A null state is a caller error, unlike a non-active phase, which just yields an empty
        // plan.
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (state.Phase != Chapter3Phase.Active) return Chapter3PresentationPlan.Empty;
        // Every day-based rule below, such as deadline-close and buy time, uses this chapter day
        // rather than the raw elapsed day.
        int? chapterDay = state.ChapterDayAt(state.LastProcessedElapsedDay);
        if (!chapterDay.HasValue) return Chapter3PresentationPlan.Empty;

        // Receipts are matched by correlation ID only, so a scope acknowledged once never produces
        // a message again while its scope string stays the same.
        var acknowledged = new HashSet<string>(state.PresentationReceipts.Select(r => r.CorrelationId));
        // When release 1 already shows a decision, keep the pager silent rather than stacking a
        // second choice beside it.
        List<Chapter3DecisionOption> options = release1HasNellDecision
            ? new List<Chapter3DecisionOption>()
            : DecisionOptions(state, chapterDay.Value);
        // Only picked when there are buttons to show. The chosen scope becomes the decision text
        // instead of a message, so the same line is not sent twice.
        string promptScope = options.Count == 0 ? null : PickPromptScope(state, chapterDay.Value);
        var messages = new List<Chapter3DesiredMessage>();

        // A completed raid outranks a waiting follow-up receipt.
        var raid = state.Raid;
        // The notice needs a finished raid with cooling applied, at least one unit taken and no
        // stored receipt. Because it is added before the loop, it is always first in the message
        // list.
        if (raid is { Completed: true, CoolingApplied: true, ActualUnits: > 0, NoticeReceipt: null }
            && !acknowledged.Contains(raid.NoticeCorrelation(state.PlayerId)))
        {
            messages.Add(new Chapter3DesiredMessage(
                raid.NoticeCorrelation(state.PlayerId), raid.NoticeText));
        }

        // Messages follow the order in which PendingScopes yields scopes, so reordering that
        // iterator reorders the pager.
        foreach (string scope in PendingScopes(state, chapterDay.Value, warehouseOwned, demandReceiptReady))
        {
            // PickPromptScope only returns scopes that PendingScopes also yields, so this skip
            // always takes effect when a prompt scope exists.
            if (scope == promptScope) continue;
            // The correlation combines player and scope, so the acknowledged check is per player.
            string correlation = Chapter3PresentationReceipt.Correlation(state.PlayerId, scope);
            if (acknowledged.Contains(correlation)) continue;
            messages.Add(new Chapter3DesiredMessage(correlation, TextFor(state, scope)));
        }

        // The quest objective mirrors the active job, demand, capacity offer and protection rows.
        var desiredQuest = DesiredQuest(state.JobBoard.ActiveJob, state.ActiveDemand,
            CapacityOfferTier(state), DesiredProtectionEntries(state, protection));

        // With no options, the decision is null even when the messages and the quest are not
        // empty.
        if (options.Count == 0) return new Chapter3PresentationPlan(messages, null, desiredQuest);
        // The key changes whenever the set or order of buttons changes. For example, a make-good
        // with ID 7 and a cut for week 2 give "mg7+cut2", and the decision ID becomes
        // "ch3-nell:mg7+cut2".
        string optionKey = string.Join("+", options.Select(option => KeyFor(state.JobBoard, option)));
        // Without a prompt scope, the decision text falls back to the reprompt for the first
        // option and carries no correlation. The final argument is always that reprompt text.
        return new Chapter3PresentationPlan(
            messages,
            new Chapter3DesiredDecision("ch3-nell:" + optionKey, promptScope == null
                ? Chapter3NellCopy.RepromptText(options[0].Command)
                : TextFor(state, promptScope), options,
                promptScope == null ? null : Chapter3PresentationReceipt.Correlation(state.PlayerId, promptScope),
                Chapter3NellCopy.RepromptText(options[0].Command)),
            desiredQuest);
    }

    /// <summary>
    /// Rows are concatenated as job, demand, capacity, protection, all under one quest ID and
    /// title. Null is returned only when all four sources are null.
    /// </summary>
    private static Release1DesiredQuest? DesiredQuest(Chapter3ActiveJob? job, Chapter3ProductionDemand? demand,
        int? capacityOfferTier, IReadOnlyList<Release1DesiredEntry>? protectionEntries)
    {
        // The job's own quest ID and title are discarded here; only its entries are kept.
        Release1DesiredQuest? jobQuest = DesiredJobQuest(job);
        IReadOnlyList<Release1DesiredEntry>? demandEntries = DesiredDemandEntries(demand);
        IReadOnlyList<Release1DesiredEntry>? capacityEntries = DesiredCapacityEntries(capacityOfferTier);
        if (jobQuest == null && demandEntries == null && capacityEntries == null && protectionEntries == null) return null;
        var entries = (jobQuest?.Entries ?? Array.Empty<Release1DesiredEntry>()).Concat(demandEntries ?? Array.Empty<Release1DesiredEntry>())
            .Concat(capacityEntries ?? Array.Empty<Release1DesiredEntry>())
            .Concat(protectionEntries ?? Array.Empty<Release1DesiredEntry>()).ToArray();
        return new Release1DesiredQuest("chapter3.job", "Family Work", entries);
    }

    /// <summary>
    /// A null tier means no open capacity offer, so no row. Otherwise one active row shows the
    /// tier's capacity and its price.
    /// </summary>
    private static IReadOnlyList<Release1DesiredEntry>? DesiredCapacityEntries(int? capacityOfferTier)
    {
        if (!capacityOfferTier.HasValue) return null;
        return new[]
        {
            new Release1DesiredEntry(
                Chapter3QuestCopy.WarehouseCapacityOfferLine(
                    Chapter3WarehouseCapacityTiers.CapacityForTier(capacityOfferTier.Value),
                    Chapter3PaymentTuning.CapacityPriceForTier(capacityOfferTier.Value)),
                Release1DesiredEntryState.Active)
        };
    }

    // The protection note only exists as a live row until it counts down.
    private static IReadOnlyList<Release1DesiredEntry>? DesiredProtectionEntries(Chapter3State state,
        Release1ChiefProtectionSnapshot? protection)
    {
        // For example, with ProtectedUntilDay 12, a last processed day of 11 still shows the row,
        // while day 12 removes it.
        if (protection?.ProtectedUntilDay is not { } until || state.LastProcessedElapsedDay >= until)
            return null;
        // The row shows the chapter day of the end of protection, and it is dropped if that day
        // cannot be mapped.
        int? chapterDay = state.ChapterDayAt(until);
        return chapterDay.HasValue
            ? new[] { new Release1DesiredEntry(Chapter3QuestCopy.ProtectionLine(chapterDay.Value), Release1DesiredEntryState.Active) }
            : null;
    }

    /// <summary>
    /// This single source decides whether a capacity offer is open. The quest row, the expand
    /// button, the prompt scope and the capacity-offer message all call it, so they appear or
    /// vanish together.
    /// </summary>
    private static int? CapacityOfferTier(Chapter3State state)
        => Chapter3WarehouseCapacityTiers.OpenOfferTier(
            state.WarehouseOffer?.Purchased == true, state.WarehouseCapacityTier, state.DemandsCompleted);

    /// <summary>
    /// All three door coordinates must be present. Missing any one hides all three demand rows
    /// rather than showing them without a map point.
    /// </summary>
    private static IReadOnlyList<Release1DesiredEntry>? DesiredDemandEntries(Chapter3ProductionDemand? demand)
    {
        if (demand == null || !demand.HqDoorX.HasValue || !demand.HqDoorY.HasValue || !demand.HqDoorZ.HasValue)
            return null;
        // The three rows share this HQ door point. They show the order, the fresh count made and
        // the delivered count, each against the demand quantity.
        var point = new Release1WorldPoint((float)demand.HqDoorX.Value, (float)demand.HqDoorY.Value, (float)demand.HqDoorZ.Value);
        return new[]
        {
            new Release1DesiredEntry(Chapter3QuestCopy.DemandEntryTitle(demand.Quantity, demand.ProductName),
                Release1DesiredEntryState.Active, point),
            new Release1DesiredEntry(Chapter3QuestCopy.DemandMadeLine(demand.FreshCount, demand.Quantity),
                Release1DesiredEntryState.Active, point),
            new Release1DesiredEntry(Chapter3QuestCopy.DemandHandedLine(demand.Delivered, demand.Quantity),
                Release1DesiredEntryState.Active, point)
        };
    }

    /// <summary>
    /// Job kinds are checked in a fixed order: shutdown, cash movement, storage run, recovery, then
    /// dead-drop delivery. The first one present decides the rows, and any later kinds on the same
    /// job are ignored.
    /// </summary>
    private static Release1DesiredQuest? DesiredJobQuest(Chapter3ActiveJob? job)
    {
        var shutdown = job?.Shutdown;
        if (shutdown != null)
        {
            // Each row's state comes from a separate flag: QuietSince for the stop, QuietComplete
            // for the twelve hours, and Paid for the reward.
            var entries = new[]
            {
                new Release1DesiredEntry($"Stop staff and finish monitored batches at {shutdown.PropertyName}",
                    shutdown.QuietSince.HasValue ? Release1DesiredEntryState.Complete : Release1DesiredEntryState.Active)
                {
                    // job is not null here because shutdown was read from it. The scope strings
                    // give each row a stable identity tied to the job ID.
                    Scope = $"chapter3.shutdown:{job!.JobId}:stop"
                },
                new Release1DesiredEntry($"Keep {shutdown.PropertyName} quiet for twelve hours",
                    shutdown.QuietComplete ? Release1DesiredEntryState.Complete : Release1DesiredEntryState.Active)
                {
                    Scope = $"chapter3.shutdown:{job!.JobId}:quiet"
                },
                new Release1DesiredEntry($"Receive ${job!.Reward:N0}",
                    shutdown.Paid ? Release1DesiredEntryState.Complete : Release1DesiredEntryState.Active)
                {
                    Scope = $"chapter3.shutdown:{job.JobId}:payment"
                }
            };
            return new Release1DesiredQuest("chapter3.job", "Family Work", entries);
        }
        var cashMovement = job?.CashMovement;
        if (cashMovement != null)
        {
            // The deposit row completes only when ConfirmedSlots equals Stacks exactly. The N0
            // format prints an advance of 5000 as "$5,000".
            return new Release1DesiredQuest("chapter3.job", "Family Work", new[]
            {
                new Release1DesiredEntry(
                    $"Front ${cashMovement.Advance:N0} as {cashMovement.Stacks} full $1,000 stacks in the HQ family locker",
                    cashMovement.ConfirmedSlots == cashMovement.Stacks
                        ? Release1DesiredEntryState.Complete : Release1DesiredEntryState.Active)
                {
                    Scope = Chapter3QuestCopy.CashDepositScope(job.JobId)
                },
                new Release1DesiredEntry(
                    $"Receive ${cashMovement.Advance:N0} reimbursement plus ${job.Reward:N0}",
                    cashMovement.Paid ? Release1DesiredEntryState.Complete : Release1DesiredEntryState.Active)
                {
                    Scope = Chapter3QuestCopy.CashPaymentScope(job.JobId)
                }
            });
        }
        var storageRun = job?.StorageRun;
        if (storageRun != null)
        {
            // Pickup completes on Custody and the hold completes on Released, while the handoff
            // row stays Active. HoldMinutes is shown in whole hours, so 720 prints as "12".
            var route = storageRun.Route;
            return new Release1DesiredQuest("chapter3.job", "Family Work", new[]
            {
                new Release1DesiredEntry(Chapter3QuestCopy.RecoveryPickupEntryText(route.Pickup.Name),
                    route.Custody ? Release1DesiredEntryState.Complete : Release1DesiredEntryState.Active,
                    new Release1WorldPoint((float)route.Pickup.X, (float)route.Pickup.Y, (float)route.Pickup.Z)),
                new Release1DesiredEntry($"Hold the whole {route.BrickCount}-brick stack in a player closet at HQ for {storageRun.HoldMinutes / 60.0:0} hours (keep it out of the family locker)",
                    storageRun.Released ? Release1DesiredEntryState.Complete : Release1DesiredEntryState.Active),
                new Release1DesiredEntry(Chapter3QuestCopy.RecoveryHandoffEntryText(route.Handoff.Name),
                    Release1DesiredEntryState.Active,
                    new Release1WorldPoint((float)route.Handoff.X, (float)route.Handoff.Y, (float)route.Handoff.Z))
            });
        }
        // A recovery job uses its own builder, and unlike the storage run it has no hold row.
        if (job?.Recovery != null) return DesiredRecoveryQuest(job.Recovery);
        Chapter3DeadDropDelivery? delivery = job?.Delivery;
        // Delivery fields are read only after this check passes; otherwise there is no job row.
        if (!Chapter3QuestCopy.HasMappablePosition(delivery)) return null;
        return new Release1DesiredQuest("chapter3.job", "Family Work", new[]
        {
            new Release1DesiredEntry(Chapter3QuestCopy.DeadDropEntryText(
                    delivery.BrickCount, delivery.ProductName, delivery.DropName),
                Release1DesiredEntryState.Active,
                new Release1WorldPoint((float)delivery.DropX, (float)delivery.DropY, (float)delivery.DropZ))
        });
    }

    /// <summary>
    /// Both rows carry map points from the pickup and handoff coordinates. Only the pickup row can
    /// become Complete, on Custody.
    /// </summary>
    private static Release1DesiredQuest? DesiredRecoveryQuest(Chapter3PackageRecovery? recovery)
    {
        if (!Chapter3QuestCopy.HasMappablePosition(recovery)) return null;
        return new Release1DesiredQuest("chapter3.job", "Family Work", new[]
        {
            new Release1DesiredEntry(Chapter3QuestCopy.RecoveryPickupEntryText(recovery.Pickup.Name),
                recovery.Custody ? Release1DesiredEntryState.Complete : Release1DesiredEntryState.Active,
                new Release1WorldPoint((float)recovery.Pickup.X, (float)recovery.Pickup.Y, (float)recovery.Pickup.Z)),
            new Release1DesiredEntry(Chapter3QuestCopy.RecoveryHandoffEntryText(recovery.Handoff.Name),
                Release1DesiredEntryState.Active,
                new Release1WorldPoint((float)recovery.Handoff.X, (float)recovery.Handoff.Y, (float)recovery.Handoff.Z))
        });
    }

    /// <summary>
    /// Options are built in a fixed order: pay make-good, pay cut, accept and decline, buy
    /// warehouse, expand capacity, buy time. Because of the four-button cap, later ones drop out
    /// first. For example, debt, a due cut and an open offer fill all four slots, so expand and buy
    /// time are not shown.
    /// </summary>
    private static List<Chapter3DecisionOption> DecisionOptions(Chapter3State state, int chapterDay)
    {
        var actions = new List<Chapter3DecisionOption>();
        // Only the single most urgent make-good gets a button, even when several are open.
        var makeGood = MostUrgentMakeGood(state);
        if (makeGood != null) actions.Add(new Chapter3DecisionOption(
            Chapter3NellCopy.PayLabel(makeGood.Amount), new Chapter3PayMakeGoodCommand(makeGood.Id)));
        // Only the oldest due cut is payable from the pager.
        var cut = OldestDueCut(state);
        if (cut != null) actions.Add(new Chapter3DecisionOption(
            Chapter3NellCopy.PayLabel(cut.Amount), new Chapter3PayCutCommand(cut.WeekIndex)));
        if (state.JobBoard.OpenOffer != null)
        {
            actions.Add(new Chapter3DecisionOption("Accept", new Chapter3AcceptCommand()));
            actions.Add(new Chapter3DecisionOption("Decline", new Chapter3DeclineCommand()));
        }
        // The buy button is hidden while any make-good is opened or overdue, so debt is settled
        // before the purchase. The label shows the same price as the offer text.
        if (IsWarehouseButtonShown(state))
            actions.Add(new Chapter3DecisionOption(
                Chapter3NellCopy.BuyWarehouseLabel(Chapter3PaymentTuning.WarehousePrice),
                new Chapter3BuyWarehouseCommand()));
        // The tier decides both the price on the label and whether the button exists.
        int? capacityTier = CapacityOfferTier(state);
        if (capacityTier.HasValue)
            actions.Add(new Chapter3DecisionOption(
                Chapter3NellCopy.ExpandWarehouseLabel(Chapter3PaymentTuning.CapacityPriceForTier(capacityTier.Value)),
                new Chapter3BuyWarehouseCapacityCommand()));
        // Needs an active job that the scheduler allows extending on this chapter day; the label
        // shows the extension cost derived from the job's reward.
        if (state.JobBoard.ActiveJob is { } activeJob
            && Chapter3JobScheduler.CanExtendDeadline(state.JobBoard, chapterDay))
            actions.Add(new Chapter3DecisionOption(
                Chapter3NellCopy.BuyTimeLabel(Chapter3JobScheduler.ExtensionCost(activeJob.Reward)),
                new Chapter3BuyTimeCommand()));
        // Duplicate labels keep only their first option. PayLabel takes only an amount, so a
        // make-good and a cut of the same amount collapse to the make-good button.
        var seen = new HashSet<string>();
        return actions.Where(option => seen.Add(option.Label)).Take(MaxButtons).ToList();
    }

    /// <summary>
    /// Priority differs from button order: open offer, warehouse, capacity, make-good, cut, then
    /// deadline-close. Each returned scope is also yielded by PendingScopes, and null means the
    /// decision uses reprompt text.
    /// </summary>
    private static string PickPromptScope(Chapter3State state, int chapterDay)
    {
        if (state.JobBoard.OpenOffer is { } offer) return $"offer-{offer.OfferId}";
        string? warehouse = WarehousePromptScope(state);
        if (warehouse != null) return warehouse;
        int? capacityTier = CapacityOfferTier(state);
        if (capacityTier.HasValue) return $"capacity-{capacityTier.Value}-offer";
        var makeGood = MostUrgentMakeGood(state);
        if (makeGood != null) return makeGood.Status == Chapter3MakeGoodStatus.Overdue
            ? $"mg-{makeGood.Id}-overdue" : $"mg-{makeGood.Id}-opened";
        var cut = OldestDueCut(state);
        if (cut != null) return $"cut-{cut.WeekIndex}-due";
        if (state.JobBoard.ActiveJob is { } job)
        {
            // The window is inclusive. With DeadlineDay 9, chapter days 8 and 9 count as close,
            // while day 10 gives -1 and does not.
            int remaining = job.DeadlineDay - chapterDay;
            if (remaining is >= 0 and <= 1) return $"job-{job.JobId}-deadline-close";
        }
        return null;
    }

    /// <summary>
    /// Yields every scope that may still need a message, in pager order. Counters yield one
    /// numbered scope per occurrence. For example, PaymentShortfallCount 3 yields short-1 through
    /// short-3, and if the first two are acknowledged, only short-3 becomes a message.
    /// </summary>
    private static IEnumerable<string> PendingScopes(Chapter3State state, int chapterDay,
        bool warehouseOwned, bool demandReceiptReady)
    {
        for (int n = 1; n <= state.PaymentShortfallCount; n++) yield return $"short-{n}";
        Chapter3JobBoard board = state.JobBoard;
        // The shutdown notice applies while an offer or an active job has a shutdown.
        bool shutdownFlow = board.OpenOffer?.Shutdown != null || board.ActiveJob?.Shutdown != null;
        if (shutdownFlow)
            yield return $"offer-{board.OpenOffer?.OfferId ?? board.ActiveJob!.OfferId}-shutdown-monitoring";
        if (board.OpenOffer != null) yield return $"offer-{board.OpenOffer.OfferId}";
        if (board.ActiveJob != null) yield return $"job-{board.ActiveJob.JobId}-accepted";
        if (board.ActiveJob?.Recovery?.Custody == true) yield return $"job-{board.ActiveJob.JobId}-custody";
        if (board.LastDeclinedOfferId.HasValue) yield return $"offer-{board.LastDeclinedOfferId}-declined";
        if (board.LastExpiredOfferId.HasValue) yield return $"offer-{board.LastExpiredOfferId}-expired";
        if (board.ActiveJob?.StorageRun?.Released == true)
            yield return $"job-{board.ActiveJob.JobId}-storage-released";
        if (board.LastCompletedJob != null) yield return $"job-{board.LastCompletedJob.JobId}-completed";
        if (board.OpenOffer != null && board.LastRefusedOfferId == board.OpenOffer.OfferId)
            yield return $"offer-{board.OpenOffer.OfferId}-refused";
        if (board.NellHintIssued) yield return "nell-hint";
        if (board.ActiveJob is { } deadlineJob)
        {
            int remaining = deadlineJob.DeadlineDay - chapterDay;
            if (remaining is >= 0 and <= 1) yield return $"job-{deadlineJob.JobId}-deadline-close";
        }
        if (board.ActiveJob is { ExtensionUsed: true }) yield return $"job-{board.ActiveJob.JobId}-extended";
        // Both trust scopes are yielded once five jobs succeed, and acknowledgement keeps each
        // from repeating.
        if (board.SuccessfulJobs >= 3) yield return "trust-3";
        if (board.SuccessfulJobs >= 5) yield return "trust-5";
        // Every ledger entry yields its opened scope whatever its status, so an entry paid before
        // being shown still gets its opened message.
        foreach (Chapter3MakeGood entry in state.Ledger.Entries) yield return $"mg-{entry.Id}-opened";
        foreach (Chapter3MakeGood entry in state.Ledger.Entries.Where(e => e.Status == Chapter3MakeGoodStatus.Overdue)) yield return $"mg-{entry.Id}-overdue";
        // Every cut yields its due scope regardless of status; paid cuts also yield a paid scope
        // just below.
        foreach (Chapter3WeeklyCut entry in state.Cuts.Entries) yield return $"cut-{entry.WeekIndex}-due";
        foreach (Chapter3MakeGood entry in state.Ledger.Entries.Where(e => e.Status == Chapter3MakeGoodStatus.Paid)) yield return $"mg-{entry.Id}-paid";
        foreach (Chapter3WeeklyCut entry in state.Cuts.Entries.Where(e => e.Status == Chapter3WeeklyCutStatus.Paid)) yield return $"cut-{entry.WeekIndex}-paid";
        // The warehouse path: the offer, its reminders and the fell-through and not-ready notices.
        Chapter3WarehouseOffer? warehouse = state.WarehouseOffer;
        // Reminder scopes run from 1 to LastReminderWeek, so each new week adds exactly one new
        // scope.
        if (warehouse != null && !warehouse.Purchased)
        {
            yield return "warehouse-offer";
            for (int n = 1; n <= warehouse.LastReminderWeek; n++) yield return $"warehouse-reminder-{n}";
            for (int n = 1; n <= warehouse.FellThroughCount; n++) yield return $"warehouse-fell-through-{n}";
            for (int n = 1; n <= warehouse.NotReadyCount; n++) yield return $"warehouse-not-ready-{n}";
        }
        // Bought is yielded on purchase, but built also needs the caller to report that the
        // warehouse is owned.
        if (warehouse is { Purchased: true }) yield return "warehouse-bought";
        if (warehouse?.Purchased == true && warehouseOwned) yield return "warehouse-built";
        for (int n = 1; n <= state.ArthurWarningFollowups; n++) yield return $"arthur-warning-followup-{n}";
        for (int n = 1; n <= state.ArthurBeatings; n++) yield return $"arthur-beating-{n}";
        for (int n = 1; n <= state.ArthurRanOffs; n++) yield return $"arthur-ran-off-{n}";
        Chapter3ProductionDemand? demand = state.ActiveDemand;
        if (demand != null) yield return $"demand-{demand.DemandId}-issued";
        // The hand-over count is part of the scope, so each hand-over gets its own receipt
        // message.
        if (demand != null && demandReceiptReady && demand.HandOverCount >= 1)
            yield return $"demand-{demand.DemandId}-receipt-{demand.HandOverCount}";
        Chapter3DemandOutcome? outcome = state.LastDemandOutcome;
        // Only the last outcome is kept, and its Completed flag picks the completed or missed
        // scope.
        if (outcome is { Completed: true }) yield return $"demand-{outcome.DemandId}-completed";
        if (outcome is { Completed: false }) yield return $"demand-{outcome.DemandId}-missed";
        int? capacityTier = CapacityOfferTier(state);
        if (capacityTier.HasValue) yield return $"capacity-{capacityTier.Value}-offer";
        // These are cumulative, so tier 3 yields both paid scopes.
        if (state.WarehouseCapacityTier >= 2) yield return "capacity-2-paid";
        if (state.WarehouseCapacityTier >= 3) yield return "capacity-3-paid";
    }

    /// <summary>
    /// Needs an unpurchased offer and no open or overdue make-good. The buy button and the
    /// warehouse prompt scope both use this check.
    /// </summary>
    private static bool IsWarehouseButtonShown(Chapter3State state)
        => state.WarehouseOffer is { Purchased: false }
           && MostUrgentMakeGood(state) == null;

    /// <summary>
    /// The debt version of the text is used only once a ledger entry records a delivered beating.
    /// The amount is the sum of every entry not marked Paid. For example, 2,000 open, 3,000 overdue
    /// and 1,000 paid give 5,000.
    /// </summary>
    private static string BeatingText(Chapter3State state)
    {
        if (!state.Ledger.Entries.Any(entry => entry.BeatingDeliveredDay != null))
            return "You swung at Arthur? Don't be fucking stupid.";
        return Chapter3NellCopy.ArthurBeatingDebtsText(
            state.Ledger.Entries.Where(entry => entry.Status != Chapter3MakeGoodStatus.Paid).Sum(entry => entry.Amount));
    }

    /// <summary>
    /// Prompts with the latest reminder if one exists, so the decision repeats the newest text, not
    /// the first offer.
    /// </summary>
    private static string? WarehousePromptScope(Chapter3State state)
    {
        if (!IsWarehouseButtonShown(state)) return null;
        // The offer cannot be null here because IsWarehouseButtonShown requires it.
        Chapter3WarehouseOffer offer = state.WarehouseOffer!;
        return offer.LastReminderWeek > 0 ? $"warehouse-reminder-{offer.LastReminderWeek}" : "warehouse-offer";
    }

    /// <summary>
    /// Scopes with fixed text or a fixed prefix are tested first. The rest are matched by
    /// rebuilding each scope string from the current state. A scope that matches nothing throws, so
    /// every scope PendingScopes can yield needs a branch here.
    /// </summary>
    private static string TextFor(Chapter3State state, string scope)
    {
        if (scope.StartsWith("short-", StringComparison.Ordinal))
            return "You're short. Don't waste my fucking time.";
        // The exact match must stay separate from the reminder prefix test below, since
        // "warehouse-offer" does not start with "warehouse-reminder-".
        if (scope == "warehouse-offer")
            return "You've been pulling your weight. There's a warehouse on the docks, right next to the Docks Warehouse. $300,000 and it's fucking yours. No rush, this one stays open, and I'll check in every week.";
        if (scope.StartsWith("warehouse-reminder-", StringComparison.Ordinal))
            return "That warehouse is still sitting there. $300,000 whenever you're ready.";
        if (scope == "warehouse-built")
            return "Your place is ready. Go take a look, and don't fuck it up.";
        if (scope.StartsWith("warehouse-fell-through-", StringComparison.Ordinal))
            return "Deal fell through. Your money's back. I'll sort it out.";
        if (scope == "warehouse-bought")
            return "Keys are yours. Place'll be ready in the morning. Welcome to the fucking big leagues. The family takes $30,000 a week, and don't make me chase it.";
        if (scope.StartsWith("warehouse-not-ready-", StringComparison.Ordinal))
            return "Hold on, the place isn't ready. Try me again in a minute.";
        if (scope == "capacity-2-offer")
            return "The family liked that delivery. They'll let you run sixteen people out of the Syndicate Warehouse. $50,000 and it's done. Offer stays open.";
        if (scope == "capacity-3-offer")
            return "Three clean orders. The family says you can run twenty out of the warehouse. $100,000. It stays open, don't make me fucking ask twice.";
        if (scope == "capacity-2-paid")
            return Chapter3NellCopy.WarehouseCapacityPaidText(Chapter3WarehouseCapacityTiers.CapacityForTier(2));
        if (scope == "capacity-3-paid")
            return Chapter3NellCopy.WarehouseCapacityPaidText(Chapter3WarehouseCapacityTiers.CapacityForTier(3));
        if (scope == "nell-hint") return "You keep passing. People are starting to fucking notice.";
        if (scope == "trust-3") return "Look at you. The family's starting to know your name.";
        if (scope == "trust-5") return "The family's noticed. Don't let it go to your fucking head.";
        if (scope.StartsWith("arthur-warning-followup-", StringComparison.Ordinal))
            return "Arthur came by. Pay the family, and do it fast.";
        if (scope.StartsWith("arthur-beating-", StringComparison.Ordinal)) return BeatingText(state);
        if (scope.StartsWith("arthur-ran-off-", StringComparison.Ordinal))
            return "Arthur says you walked off on him. Don't fucking do that again.";
        Chapter3JobBoard board = state.JobBoard;
        // Matches only while a shutdown is still on the board, using the same ID choice as
        // PendingScopes.
        if ((board.OpenOffer?.Shutdown != null || board.ActiveJob?.Shutdown != null)
            && scope == $"offer-{board.OpenOffer?.OfferId ?? board.ActiveJob!.OfferId}-shutdown-monitoring")
            return "For this one I'm watching staff and the running stations. Manual pressing, packaging and laundering aren't detected. Brief work can slip past the checks.";
        // The offer text follows the first kind present: shutdown, cash, storage, then emergency
        // supply, then the generic offer text.
        if (board.OpenOffer != null && scope == $"offer-{board.OpenOffer.OfferId}")
            return board.OpenOffer.Shutdown is { } shutdown
                ? Chapter3NellCopy.ShutdownOfferText(shutdown, board.OpenOffer.Reward)
                : board.OpenOffer.CashMovement != null
                    ? Chapter3NellCopy.CashOfferText(board.OpenOffer.CashMovement, board.OpenOffer.Reward)
                : board.OpenOffer.StorageRun != null
                    ? Chapter3NellCopy.StorageOfferText(board.OpenOffer.StorageRun, board.OpenOffer.Reward)
                    : board.OpenOffer.JobType == Chapter3JobType.EmergencySupply
                        ? Chapter3NellCopy.EmergencySupplyOfferText(
                            board.OpenOffer.ProductName, Chapter3JobTuning.BricksForReward(board.OpenOffer.Reward))
                        : Chapter3NellCopy.OfferText(board.OpenOffer.JobType, board.OpenOffer.Reward, Chapter3JobTuning.CompletionDeadlineDays);
        // Emergency supply text also needs a delivery. An accepted job with none of these parts
        // gets the plain fallback line.
        if (board.ActiveJob != null && scope == $"job-{board.ActiveJob.JobId}-accepted")
            return board.ActiveJob.Shutdown != null
                ? "Good. Nobody works there until I call. Don't trash product, just stop the fucking operation."
                : board.ActiveJob.CashMovement != null
                    ? "Whole amount in the family locker, a thousand to a stack. Don't spread it around."
                    : board.ActiveJob.StorageRun != null
                        ? Chapter3NellCopy.StorageAcceptedText(board.ActiveJob.StorageRun)
                        : board.ActiveJob.JobType == Chapter3JobType.EmergencySupply
                              && board.ActiveJob.Delivery != null
                            ? Chapter3NellCopy.EmergencySupplyAcceptedText(board.ActiveJob.Delivery)
                            : board.ActiveJob.Delivery != null
                                ? Chapter3NellCopy.DeadDropAcceptedText(board.ActiveJob.Delivery, board.ActiveJob.Reward)
                                : board.ActiveJob.Recovery != null
                                    ? Chapter3NellCopy.PackageRecoveryAcceptedText(
                                        board.ActiveJob.Recovery, board.ActiveJob.Reward)
                                    : "Good. I'll send the details.";
        if (board.LastDeclinedOfferId != null && scope == $"offer-{board.LastDeclinedOfferId}-declined")
            return "Your fucking call.";
        if (board.LastExpiredOfferId != null && scope == $"offer-{board.LastExpiredOfferId}-expired")
            return "No answer? I'll take that as a fuck no.";
        if (board.LastCompletedJob != null && scope == $"job-{board.LastCompletedJob.JobId}-completed")
            return board.LastCompletedJob.Shutdown != null
                ? Chapter3NellCopy.ShutdownCompletedText(board.LastCompletedJob.Reward)
                : board.LastCompletedJob.CashMovement is { } cashMovement
                    ? Chapter3NellCopy.CashCompletedText(cashMovement, board.LastCompletedJob.Reward)
                    : Chapter3NellCopy.JobCompletedText(board.LastCompletedJob.JobType,
                        board.LastCompletedJob.Reward);
        // Refusal text matches only while the refused offer is still the open one.
        if (board.OpenOffer != null && board.LastRefusedOfferId == board.OpenOffer.OfferId
            && scope == $"offer-{board.OpenOffer.OfferId}-refused") return "You've got nothing I can move right now.";
        Chapter3StorageRun? storage = board.ActiveJob?.StorageRun;
        if (storage is { Released: true } && scope == $"job-{board.ActiveJob!.JobId}-storage-released")
            return Chapter3NellCopy.StorageReleasedText(storage);
        if (board.ActiveJob?.Recovery is { Custody: true } && scope == $"job-{board.ActiveJob.JobId}-custody")
            return Chapter3NellCopy.CustodyText(board.ActiveJob.Recovery);
        if (board.ActiveJob != null && scope == $"job-{board.ActiveJob.JobId}-deadline-close")
            return "Clock's running on that job. Move your ass.";
        if (board.ActiveJob != null && scope == $"job-{board.ActiveJob.JobId}-extended")
            return "Fine. One more day. Don't make a fucking habit of it.";
        // Scopes are compared against each entry in turn, and a paid make-good uses the same
        // "Received." text as a paid cut.
        foreach (Chapter3MakeGood entry in state.Ledger.Entries)
        {
            if (scope == $"mg-{entry.Id}-opened") return Chapter3NellCopy.MakeGoodOpenedText(entry.Source, entry.Amount);
            if (scope == $"mg-{entry.Id}-overdue") return "You're late. Arthur's been told, and he is not a patient man.";
            if (scope == $"mg-{entry.Id}-paid") return "Received.";
        }
        foreach (Chapter3WeeklyCut entry in state.Cuts.Entries)
        {
            if (scope == $"cut-{entry.WeekIndex}-due") return Chapter3NellCopy.CutDueText(entry.Amount);
            if (scope == $"cut-{entry.WeekIndex}-paid") return "Received.";
        }
        Chapter3ProductionDemand? demand = state.ActiveDemand;
        if (demand != null && scope == $"demand-{demand.DemandId}-issued")
            return Chapter3NellCopy.DemandIssuedText(demand.Quantity, demand.ProductName, demand.DueDay);
        // The receipt shows the last take and what is still owed. For example, a quantity of 20
        // with 12 delivered reports 8 left.
        if (demand != null && demand.HandOverCount >= 1 && scope == $"demand-{demand.DemandId}-receipt-{demand.HandOverCount}")
            return Chapter3NellCopy.DemandReceiptText(demand.LastTakeUnits, demand.Quantity - demand.Delivered);
        Chapter3DemandOutcome? outcome = state.LastDemandOutcome;
        if (outcome is { Completed: true } && scope == $"demand-{outcome.DemandId}-completed")
            return Chapter3NellCopy.DemandCompleteText();
        if (outcome is { Completed: false } && scope == $"demand-{outcome.DemandId}-missed")
            return Chapter3NellCopy.DemandMissedText(outcome.LeftUnits, outcome.ProductName, outcome.Amount);
        // Reached when a scope no longer matches current state, for example when it names an offer
        // that is no longer open.
        throw new ArgumentException("Chapter 3 message scope was unknown: " + scope + ".", nameof(scope));
    }

    /// <summary>
    /// Considers only Open and Overdue entries, with overdue first, then the earliest DueDay, then
    /// the lowest Id. An overdue entry due on day 5 beats an open one due on day 3.
    /// </summary>
    private static Chapter3MakeGood? MostUrgentMakeGood(Chapter3State state)
        => state.Ledger.Entries.Where(entry => entry.Status is Chapter3MakeGoodStatus.Open or Chapter3MakeGoodStatus.Overdue)
            .OrderBy(entry => entry.Status == Chapter3MakeGoodStatus.Overdue ? 0 : 1).ThenBy(entry => entry.DueDay).ThenBy(entry => entry.Id).FirstOrDefault();

    /// <summary>
    /// Among due cuts, the lowest week index is the oldest.
    /// </summary>
    private static Chapter3WeeklyCut? OldestDueCut(Chapter3State state)
        => state.Cuts.Entries.Where(entry => entry.Status == Chapter3WeeklyCutStatus.Due)
            .OrderBy(entry => entry.WeekIndex).FirstOrDefault();

    /// <summary>
    /// Short keys for the decision ID. The offer and job keys use the open offer and the active
    /// job, which exist whenever those buttons were added. Any other command maps to "x".
    /// </summary>
    private static string KeyFor(Chapter3JobBoard board, Chapter3DecisionOption option) => option.Command switch
    {
        Chapter3PayMakeGoodCommand makeGood => $"mg{makeGood.MakeGoodId}",
        Chapter3PayCutCommand cut => $"cut{cut.WeekIndex}",
        Chapter3AcceptCommand => $"offer{board.OpenOffer!.OfferId}a",
        Chapter3DeclineCommand => $"offer{board.OpenOffer!.OfferId}d",
        Chapter3BuyTimeCommand => $"buy{board.ActiveJob!.JobId}",
        Chapter3BuyWarehouseCommand => "warehouse",
        Chapter3BuyWarehouseCapacityCommand => "capacity",
        _ => "x"
    };
}
