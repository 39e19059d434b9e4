using System;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Chapter3;

internal sealed class Chapter3WarehouseFeature
{
    private readonly Chapter3FeatureContext _ctx;

    public Chapter3WarehouseFeature(Chapter3FeatureContext ctx) =>
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));

    // The bare building deal: $300,000 through the shared ledger debit, one take per offer.
    // Ownership settles at the next sleep or load-in window. Every refusal charges nothing.
    internal Chapter3MoneyResult TryBuyWarehouseLocked()
    {
        // A command that arrives while the chapter is not ready to present is refused before any
        // state is read or changed.
        if (!_ctx.PresentationCommandReady(out int currentDay))
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }

        Chapter3WarehouseOffer? offer = _ctx.State.WarehouseOffer;
        // A purchased offer cannot be bought twice; a missing offer means the deal has not opened
        // yet.
        if (offer is null || offer.Purchased)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }

        // A debt freezes the build purchase: the makegood leaves first, and the offer stays
        // open until the standing is clear.
        if (_ctx.State.Ledger.HasOpenMakeGood)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }

        // A warehouse the player already owns before the purchase is adopted, not built or
        // charged: the offer completes at no cost.
        IChapter3WarehouseAcquisition? runtime = _ctx.WarehouseAcquisition;
        if (runtime is not null && runtime.IsOwned())
        {
            _ctx.Log("Chapter 3 warehouse purchase adopted the already-owned warehouse without charging.");
            // Adoption closes the load window as well, so a later poll does not try to build a
            // warehouse that is already owned.
            _ctx.LoadBuildArmed = false;
            _ctx.State = _ctx.State with
            {
                WarehouseOffer = offer with { Purchased = true, PurchasedDay = currentDay },
                Revision = _ctx.State.Revision + 1,
            };
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Applied, 0);
        }

        // A refusal here still bumps NotReadyCount and the revision, so it is recorded in state
        // even though nothing is charged.
        if (runtime is null || !runtime.CanAcquire())
        {
            _ctx.State = _ctx.State with
            {
                WarehouseOffer = offer with { NotReadyCount = offer.NotReadyCount + 1 },
                Revision = _ctx.State.Revision + 1,
            };
            _ctx.Log("Chapter 3 warehouse purchase refused: the warehouse is not ready.");
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Unavailable, 0);
        }

        // The same price is passed twice; Short means the wallet could not cover it and
        // Unavailable means no debit took place, and neither path changes ownership.
        Chapter3WalletDebit debit = _ctx.DebitLocked(
            Chapter3PaymentTuning.WarehousePrice,
            Chapter3PaymentTuning.WarehousePrice);
        if (debit == Chapter3WalletDebit.Unavailable)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Unavailable, 0);
        }

        if (debit == Chapter3WalletDebit.Short)
        {
            _ctx.State = _ctx.State with
            {
                PaymentShortfallCount = _ctx.State.PaymentShortfallCount + 1,
                Revision = _ctx.State.Revision + 1,
            };
            _ctx.Log(
                $"Chapter 3 warehouse purchase short: the wallet cannot cover ${Chapter3PaymentTuning.WarehousePrice:N0}.");
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Short, 0);
        }

        _ctx.Log(
            $"Chapter 3 warehouse purchased day {currentDay} for ${Chapter3PaymentTuning.WarehousePrice:N0}; the build runs behind the next sleep or load.");
        // The load window is disarmed so that only a sleep settles a purchase made in this
        // session; a load-armed poll would otherwise build it at once.
        _ctx.LoadBuildArmed = false;
        _ctx.State = _ctx.State with
        {
            WarehouseOffer = offer with { Purchased = true, PurchasedDay = currentDay },
            Revision = _ctx.State.Revision + 1,
        };
        // Only this path reports the full price as charged, and FailPendingWarehouseBuildLocked
        // refunds that same amount.
        return new Chapter3MoneyResult(Chapter3MoneyOutcome.Applied, Chapter3PaymentTuning.WarehousePrice);
    }

    // The warehouse capacity upgrade tier, gated on ownership and an attached warehouse.
    internal Chapter3MoneyResult TryBuyWarehouseCapacityLocked()
    {
        if (!_ctx.PresentationCommandReady(out int currentDay))
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }

        // A null tier covers every case with no offer open: the warehouse is not purchased, or the
        // next tier is not yet unlocked by DemandsCompleted.
        int? tier = Chapter3WarehouseCapacityTiers.OpenOfferTier(
            _ctx.State.WarehouseOffer?.Purchased ?? false,
            _ctx.State.WarehouseCapacityTier,
            _ctx.State.DemandsCompleted);
        if (tier is null)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }

        if (_ctx.State.Ledger.HasOpenMakeGood)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.NotPayable, 0);
        }

        IChapter3WarehouseAcquisition? acquisition = _ctx.WarehouseAcquisition;
        if (acquisition is null || !acquisition.IsOwned())
        {
            _ctx.Log("Chapter 3 warehouse capacity purchase refused: the warehouse is not owned.");
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Unavailable, 0);
        }

        IChapter3WarehouseCapacity? capacity = _ctx.WarehouseCapacity;
        if (capacity is null || !capacity.IsAttached())
        {
            _ctx.Log("Chapter 3 warehouse capacity purchase refused: the warehouse is not attached.");
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Unavailable, 0);
        }

        int tierAmount = tier.Value;
        int price = Chapter3PaymentTuning.CapacityPriceForTier(tierAmount);
        // Unlike the warehouse purchase, this debit passes the price once.
        Chapter3WalletDebit debit = _ctx.DebitLocked(price);
        if (debit == Chapter3WalletDebit.Unavailable)
        {
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Unavailable, 0);
        }

        if (debit == Chapter3WalletDebit.Short)
        {
            _ctx.State = _ctx.State with
            {
                PaymentShortfallCount = _ctx.State.PaymentShortfallCount + 1,
                Revision = _ctx.State.Revision + 1,
            };
            _ctx.Log($"Chapter 3 warehouse capacity purchase short: the wallet cannot cover ${price:N0}.");
            return new Chapter3MoneyResult(Chapter3MoneyOutcome.Short, 0);
        }

        // The tier is recorded before the live raise is tried, so a failed raise still leaves the
        // purchase paid and held, and the reconcile poll or the next attach applies it.
        int capacityAmount = Chapter3WarehouseCapacityTiers.CapacityForTier(tierAmount);
        _ctx.Log(
            $"Chapter 3 warehouse capacity tier {tierAmount} purchased for ${price:N0}; the warehouse takes {capacityAmount} now.");
        _ctx.State = _ctx.State with
        {
            WarehouseCapacityTier = tierAmount,
            Revision = _ctx.State.Revision + 1,
        };
        // Live only in-session; the tier applies at the next attach, and the reconcile poll
        // closes any drift.
        if (!capacity.TryApplyCapacity(capacityAmount))
        {
            _ctx.Log(
                "Chapter 3 warehouse capacity purchase applied at record time only: the live raise missed, and the tier applies at the next attach.");
        }

        return new Chapter3MoneyResult(Chapter3MoneyOutcome.Applied, price);
    }

    // Reconciliation poll tick for the attached warehouse: read the live capacity and raise
    // it when it is below the held tier's budget.
    internal void ReconcileWarehouseCapacityLocked()
    {
        IChapter3WarehouseCapacity? capacity = _ctx.WarehouseCapacity;
        if (capacity is null
            || !capacity.IsAttached()
            || !capacity.TryReadLive(out int live, out int cap))
        {
            return;
        }

        int tier = _ctx.State.WarehouseCapacityTier;
        int tierCapacity = Chapter3WarehouseCapacityTiers.CapacityForTier(tier);
        // The held tier's translation is the target: a world below it is raised, a world
        // above it is never lowered.
        if (live >= tierCapacity)
        {
            return;
        }

        // A failed raise is silent and is retried on the next tick, because live stays below the
        // target.
        if (capacity.TryApplyCapacity(tierCapacity))
        {
            _ctx.Log(
                $"Chapter 3 warehouse capacity reconciled: live {live} was below tier {tier}, raised to {tierCapacity}.");
        }
    }

    // The capacity of the held warehouse tier; outside an active chapter the default of 12.
    internal int ReadWarehouseTierCapacityLocked()
    {
        if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
        {
            // This default matches the capacity the live warehouse is assumed to have without a
            // chapter tier.
            return Chapter3WarehouseCapacityTiers.Tier1Capacity;
        }

        return Chapter3WarehouseCapacityTiers.CapacityForTier(_ctx.State.WarehouseCapacityTier);
    }

    // Read-only query: a purchased warehouse whose ownership has settled but is not yet owned.
    internal bool ReadHasPendingWarehouseBuildLocked()
    {
        if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
        {
            return false;
        }

        Chapter3WarehouseOffer? offer = _ctx.State.WarehouseOffer;
        IChapter3WarehouseAcquisition? runtime = _ctx.WarehouseAcquisition;
        return offer is not null
               && offer.Purchased
               && runtime is not null
               && runtime.IsOwnershipSettled()
               && !runtime.IsOwned();
    }

    // The settlement point: sleep through the injected seam, or a poll window at or after a
    // load-triggered arm.
    internal void PollPendingWarehouseBuildLocked(Func<bool> sleepEventsRunning)
    {
        if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
        {
            return;
        }

        // A purchased offer counts as pending only once ownership has settled and the warehouse is
        // still not owned.
        if (!HasPendingWarehouseBuildLocked())
        {
            // A purchased offer whose ownership has not settled parks here as a no-op and
            // logs once per unsettled spell rather than once per tick. The spell ends when
            // the ownership settles or the offer drops away.
            if (HasUnsettledWarehouseBuildLocked())
            {
                if (!_ctx.UnsettledBuildNotified)
                {
                    _ctx.UnsettledBuildNotified = true;
                    _ctx.Log(
                        "Chapter 3 warehouse build waits: warehouse ownership is unsettled while persistence recovers.");
                }

                return;
            }

            // The flag is cleared on every non-parked path, so a later unsettled spell logs again.
            _ctx.UnsettledBuildNotified = false;
            return;
        }

        _ctx.UnsettledBuildNotified = false;
        bool sleeping;
        try
        {
            // A throwing seam is treated as not known this tick; the load arm is left as it was,
            // so the next poll tries again.
            sleeping = sleepEventsRunning();
        }
        catch
        {
            return;
        }

        if (sleeping)
        {
            // Sleep takes priority over the load window and disarms it, so one pending build
            // cannot run on both paths.
            _ctx.LoadBuildArmed = false;
            TryBuildPendingWarehouseLocked();
            return;
        }

        if (!_ctx.LoadBuildArmed)
        {
            return;
        }

        // The window is once-only: a play setup saved with a pending offer builds behind its
        // load-in, and a first poll that cannot yet acquire lets the window close rather
        // than guessing later.
        _ctx.LoadBuildArmed = false;
        if (_ctx.WarehouseAcquisition is null || !_ctx.WarehouseAcquisition.CanAcquire())
        {
            _ctx.Log(
                "Chapter 3 load window missed the pending warehouse build: unacquirable on the first poll; it waits for the next sleep.");
            return;
        }

        TryBuildPendingWarehouseLocked();
    }

    // Disarms the load window once sleep starts.
    internal void NotifySleepStartedLocked() => _ctx.LoadBuildArmed = false;

    /// <summary>
    /// This matches ReadHasPendingWarehouseBuildLocked but has no disposed or phase guard, so
    /// callers must make sure State is not null.
    /// </summary>
    internal bool HasPendingWarehouseBuildLocked()
    {
        Chapter3WarehouseOffer? offer = _ctx.State.WarehouseOffer;
        IChapter3WarehouseAcquisition? runtime = _ctx.WarehouseAcquisition;
        return offer is not null
               && offer.Purchased
               && runtime is not null
               && runtime.IsOwnershipSettled()
               && !runtime.IsOwned();
    }

    // The unsettled spell for the once-per-spell park log: a purchased offer whose ownership
    // the seam has not read back yet.
    private bool HasUnsettledWarehouseBuildLocked()
    {
        Chapter3WarehouseOffer? offer = _ctx.State.WarehouseOffer;
        IChapter3WarehouseAcquisition? runtime = _ctx.WarehouseAcquisition;
        return offer is not null
               && offer.Purchased
               && runtime is not null
               && !runtime.IsOwned()
               && !runtime.IsOwnershipSettled();
    }

    // Returns true once the warehouse is owned behind cover.
    internal bool TryBuildPendingWarehouseLocked()
    {
        Chapter3WarehouseOffer? offer = _ctx.State.WarehouseOffer;
        IChapter3WarehouseAcquisition? runtime = _ctx.WarehouseAcquisition;
        // Returns false with no state change when there is nothing to build or the warehouse is
        // already owned, so a repeated call does not refund twice.
        if (offer is null || !offer.Purchased || runtime is null || runtime.IsOwned())
        {
            return false;
        }

        // The build runs only once the ownership has settled; an unsettled offer parks here.
        if (!runtime.IsOwnershipSettled())
        {
            return false;
        }

        // CanAcquire is checked again at build time because acquirability can change between the
        // purchase and the settlement point.
        if (!runtime.CanAcquire())
        {
            FailPendingWarehouseBuildLocked(offer, "the warehouse is not acquirable");
            return false;
        }

        if (!runtime.TryAcquire())
        {
            FailPendingWarehouseBuildLocked(offer, "the acquire failed");
            return false;
        }

        _ctx.Log("Chapter 3 warehouse built behind cover; Nell's built text is queued.");
        return true;
    }

    // A failed build must not strand the purchase: the debit is refunded and the offer
    // reopens for the next acquisition window.
    private void FailPendingWarehouseBuildLocked(Chapter3WarehouseOffer offer, string reason)
    {
        Chapter3WalletCredit credit = _ctx.CreditLocked(
            Chapter3PaymentTuning.WarehousePrice,
            Chapter3PaymentTuning.WarehousePrice);
        // The offer is reopened even when the refund fails, so the player can buy again after a
        // lost refund; the warning is the only record of that.
        if (credit != Chapter3WalletCredit.Credited)
        {
            OrganizedCrimeLog.Warning(
                $"Chapter 3 warehouse build failed ({reason}) AND failed to refund ${Chapter3PaymentTuning.WarehousePrice:N0}; the money is unaccounted.");
        }
        else
        {
            OrganizedCrimeLog.Warning(
                $"Chapter 3 warehouse build failed ({reason}); the ${Chapter3PaymentTuning.WarehousePrice:N0} debit was refunded and the offer is open again.");
        }

        _ctx.State = _ctx.State with
        {
            WarehouseOffer = offer with
            {
                Purchased = false,
                PurchasedDay = null,
                FellThroughCount = offer.FellThroughCount + 1,
            },
            Revision = _ctx.State.Revision + 1,
        };
    }

    // The day tick: open the offer once eligible, advance the reminder week, and let the
    // ownership-aware transition retire the open offer once the warehouse is owned.
    internal void UpdateWarehouseOfferLocked(int? chapterDay)
    {
        IChapter3WarehouseAcquisition? runtime = _ctx.WarehouseAcquisition;
        if (!chapterDay.HasValue || runtime is null)
        {
            return;
        }

        Chapter3WarehouseOffer? previous = _ctx.State.WarehouseOffer;
        Chapter3WarehouseOffer? next = Chapter3WarehouseOfferTransitions.OnDayTick(
            previous,
            chapterDay.Value,
            _ctx.State.IsWarehouseOfferEligible(),
            runtime.IsOwned());
        // The transition returns the same instance when nothing changes, so reference equality is
        // enough to skip the revision bump.
        if (ReferenceEquals(next, previous))
        {
            return;
        }

        _ctx.State = _ctx.State with
        {
            WarehouseOffer = next,
            Revision = _ctx.State.Revision + 1,
        };
        if (previous is null && next is not null)
        {
            _ctx.Log($"Chapter 3 warehouse offer opened day {chapterDay.Value}.");
            return;
        }

        // Here previous is not null, because the null-to-offer case returned above and a null next
        // short-circuits the check.
        if (next is not null && next.LastReminderWeek != previous!.LastReminderWeek)
        {
            _ctx.Log($"Chapter 3 warehouse reminder week {next.LastReminderWeek} due.");
        }
    }
}
