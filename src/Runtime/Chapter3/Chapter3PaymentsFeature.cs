/*
 * Spends Chapter 3 cash on make-goods, weekly cuts and the active job's deadline extension, and
 * moves the cut schedule forward when a week passes. The three paying methods run their steps in
 * the same order. They check that the runtime can act, find the item, and refuse amounts above
 * Chapter3PaymentTuning.MaximumPayment. A zero amount settles without a debit; any other amount is
 * debited through the context before its pure transition is applied and published. All mutable
 * state lives on the shared Chapter3FeatureContext, so every method reads and replaces _ctx.State
 * rather than holding its own copy.
 */
using System.Linq;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Chapter3;

// Spending Chapter 3 cash: make-goods, the weekly debt cut, and the optional deadline time buy.
// Each TryPay*/TryBuy* method is a read-modify-publish transition over `State`. Every one
// shares `_ctx.DebitLocked`, which turns a failed wallet debit into a Short/Unavailable refusal.
internal sealed class Chapter3PaymentsFeature
{
    private readonly Chapter3FeatureContext _ctx;

    public Chapter3PaymentsFeature(Chapter3FeatureContext ctx)
    {
        // A null context throws here, so later methods can dereference _ctx without checks.
        _ctx = ctx ?? throw new System.ArgumentNullException(nameof(ctx));
    }

    // Prepared-amount-only: the player never names an amount. A zero-value make-good settles
    // without touching the wallet; a positive one must pass the debit facade.
    internal Chapter3MoneyResult TryPayMakeGoodLocked(int id)
    {
        // Any one of these conditions refuses with NotPayable and amount 0 before anything is read
        // or changed.
        if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State == null)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }
        // Lookup is by Id; if several entries shared an Id, FirstOrDefault would pick the first.
        var entry = _ctx.State.Ledger.Entries.FirstOrDefault(candidate => candidate.Id == id);
        // A Paid entry refuses, so a repeated call for the same id returns NotPayable instead of
        // debiting twice.
        if (entry == null || entry.Status == Chapter3MakeGoodStatus.Paid)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }
        // The bound is checked before the debit, so an oversized amount never reaches the wallet;
        // it is logged and refused with State unchanged.
        if (entry.Amount > Chapter3PaymentTuning.MaximumPayment)
        {
            _ctx.Log($"Chapter 3 payment refused: make-good {id} asks ${entry.Amount:N0}, past the ${Chapter3PaymentTuning.MaximumPayment:N0} bound.");
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }
        // Negative amounts also take this branch, so they settle like zero: no debit, and Applied
        // reports 0 paid.
        if (entry.Amount <= 0)
        {
            var settled = Chapter3MakeGoods.Pay(_ctx.State.Ledger, id);
            _ctx.State = _ctx.State with { Ledger = settled.Ledger, Revision = _ctx.State.Revision + 1 };
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Applied, 0);
        }
        // The wallet is charged before the ledger transition runs, so every later branch runs
        // after the money has moved.
        var debit = _ctx.DebitLocked(entry.Amount);
        // Unavailable leaves State untouched: no shortfall count, no Revision bump, no log.
        if (debit == Chapter3WalletDebit.Unavailable)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Unavailable, 0);
        }
        if (debit == Chapter3WalletDebit.Short)
        {
            // A short wallet still publishes a new State, incrementing PaymentShortfallCount and
            // Revision even though the ledger is unchanged.
            _ctx.State = _ctx.State with { PaymentShortfallCount = _ctx.State.PaymentShortfallCount + 1, Revision = _ctx.State.Revision + 1 };
            _ctx.Log($"Chapter 3 make-good {id} short: the wallet cannot cover ${entry.Amount:N0}.");
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Short, 0);
        }
        var transition = Chapter3MakeGoods.Pay(_ctx.State.Ledger, id);
        // If Pay hands back the same ledger instance, nothing was settled. The debit has already
        // happened, so the method warns and still reports Applied with the full amount, leaving
        // State as it was.
        if (ReferenceEquals(transition.Ledger, _ctx.State.Ledger))
        {
            OrganizedCrimeLog.Warning($"Chapter 3 make-good {id} debit succeeded but the ledger no longer shows it payable.");
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Applied, entry.Amount);
        }
        _ctx.State = _ctx.State with { Ledger = transition.Ledger, Revision = _ctx.State.Revision + 1 };
        // Effects are logged only after the new State is published, in the order the transition
        // returned them.
        foreach (var effect in transition.Effects)
        {
            _ctx.Log(Chapter3FeatureContext.FormatLedgerEffect(effect));
        }
        return new Chapter3MoneyResult(Chapter3MoneyOutcome.Applied, entry.Amount);
    }

    // Prepared-amount-only. A zero-value cut settles without touching the wallet;
    // a positive one must pass the debit facade.
    internal Chapter3MoneyResult TryPayCutLocked(int weekIndex)
    {
        // PresentationCommandReady supplies the chapter day that Pay needs. After this point
        // the code reads State with no null check, so the guard has to stand in for one.
        if (!_ctx.PresentationCommandReady(out var chapterDay))
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }
        // Cuts are matched by WeekIndex, not by an Id.
        var cut = _ctx.State.Cuts.Entries.FirstOrDefault(candidate => candidate.WeekIndex == weekIndex);
        // Only a Due cut is payable; every other status refuses, including one already paid.
        if (cut == null || cut.Status != Chapter3WeeklyCutStatus.Due)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }
        if (cut.Amount > Chapter3PaymentTuning.MaximumPayment)
        {
            // As with make-goods, the oversized cut is logged and refused before any debit.
            _ctx.Log($"Chapter 3 payment refused: week {weekIndex} cut asks ${cut.Amount:N0}, past the ${Chapter3PaymentTuning.MaximumPayment:N0} bound.");
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }
        if (cut.Amount <= 0)
        {
            // Even a zero cut goes through Pay with the chapter day, so its status changes like a
            // paid one.
            var settled = Chapter3WeeklyCutTransitions.Pay(_ctx.State.Cuts, weekIndex, chapterDay);
            _ctx.State = _ctx.State with { Cuts = settled.Cuts, Revision = _ctx.State.Revision + 1 };
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Applied, 0);
        }
        var debit = _ctx.DebitLocked(cut.Amount);
        if (debit == Chapter3WalletDebit.Unavailable)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Unavailable, 0);
        }
        if (debit == Chapter3WalletDebit.Short)
        {
            // Short bumps the shortfall count and Revision while the cut stays Due.
            _ctx.State = _ctx.State with { PaymentShortfallCount = _ctx.State.PaymentShortfallCount + 1, Revision = _ctx.State.Revision + 1 };
            _ctx.Log($"Chapter 3 week {weekIndex} cut short: the wallet cannot cover ${cut.Amount:N0}.");
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Short, 0);
        }
        var transition = Chapter3WeeklyCutTransitions.Pay(_ctx.State.Cuts, weekIndex, chapterDay);
        // Same reference check as for make-goods: the debit stands, a warning is logged and State
        // is left alone.
        if (ReferenceEquals(transition.Cuts, _ctx.State.Cuts))
        {
            OrganizedCrimeLog.Warning($"Chapter 3 week {weekIndex} cut debit succeeded but the cuts no longer show it due.");
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Applied, cut.Amount);
        }
        _ctx.State = _ctx.State with { Cuts = transition.Cuts, Revision = _ctx.State.Revision + 1 };
        foreach (var effect in transition.Effects)
        {
            _ctx.Log(Chapter3FeatureContext.FormatCutEffect(effect));
        }
        return new Chapter3MoneyResult(Chapter3MoneyOutcome.Applied, cut.Amount);
    }

    // The optional deadline time buy. The board prices it and owns the exactly-once rule; the
    // wallet debit runs through the shared facade and a refused debit leaves the board exactly
    // as it was, so a short wallet never consumes the extension.
    internal Chapter3MoneyResult TryBuyTimeLocked()
    {
        if (!_ctx.PresentationCommandReady(out var chapterDay))
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }
        // Only the board's active job can be extended; with no active job the call refuses.
        var active = _ctx.State.JobBoard.ActiveJob;
        if (active == null)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }
        // TryExtendDeadline returns a candidate board and its cost without committing anything;
        // State changes only when that board is assigned below.
        var extension = Chapter3JobScheduler.TryExtendDeadline(_ctx.State.JobBoard, active.JobId, chapterDay);
        // When the board declines the extension, nothing is debited and NotPayable is returned.
        if (!extension.Extended)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }
        if (extension.Cost > Chapter3PaymentTuning.MaximumPayment)
        {
            _ctx.Log($"Chapter 3 payment refused: job {active.JobId} extension asks ${extension.Cost:N0}, past the ${Chapter3PaymentTuning.MaximumPayment:N0} bound.");
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }
        if (extension.Cost <= 0)
        {
            // A zero-value extension still mutates the board, so it commits like any other payment.
            _ctx.State = _ctx.State with { JobBoard = extension.Board, Revision = _ctx.State.Revision + 1 };
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Applied, 0);
        }
        var debit = _ctx.DebitLocked(extension.Cost);
        if (debit == Chapter3WalletDebit.Unavailable)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Unavailable, 0);
        }
        if (debit == Chapter3WalletDebit.Short)
        {
            // On Short the candidate board from extension is dropped, so the deadline stays as it
            // was.
            _ctx.State = _ctx.State with { PaymentShortfallCount = _ctx.State.PaymentShortfallCount + 1, Revision = _ctx.State.Revision + 1 };
            _ctx.Log($"Chapter 3 job {active.JobId} extension short: the wallet cannot cover ${extension.Cost:N0}.");
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Short, 0);
        }
        // Only after a successful debit does the extended board replace the current one.
        _ctx.State = _ctx.State with { JobBoard = extension.Board, Revision = _ctx.State.Revision + 1 };
        foreach (var effect in extension.Effects)
        {
            _ctx.Log(Chapter3FeatureContext.FormatEffect(effect));
        }
        return new Chapter3MoneyResult(Chapter3MoneyOutcome.Applied, extension.Cost);
    }

    /// <summary>
    /// Reads _ctx.State.Cuts directly with no readiness guard, so State must be non-null when this
    /// is called. The current ownership from ReadOwnership is passed to the transition alongside
    /// the week and day.
    /// </summary>
    internal void ProcessWeekPassLocked(int weekIndex, int chapterDay)
    {
        var transition = Chapter3WeeklyCutTransitions.OnWeekPass(_ctx.State.Cuts, weekIndex, chapterDay, _ctx.ReadOwnership());
        // An unchanged Cuts instance means the week pass did nothing, so there is no Revision bump
        // and no log.
        if (ReferenceEquals(transition.Cuts, _ctx.State.Cuts))
        {
            return;
        }
        // A changed schedule is published first, then each cut effect is logged.
        _ctx.State = _ctx.State with { Cuts = transition.Cuts, Revision = _ctx.State.Revision + 1 };
        foreach (var effect in transition.Effects)
        {
            _ctx.Log(Chapter3FeatureContext.FormatCutEffect(effect));
        }
    }
}
