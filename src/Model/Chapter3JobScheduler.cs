using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Model;

/// <summary>
/// The job board's rules, as pure functions over the immutable board. Every rule that refuses
/// hands back the very board it was given (callers test with ReferenceEquals), so a refusal never
/// bumps the saved revision. Offers are derived from the player id and the offer id only, so a
/// reload or a retry of the same tick produces the same offer.
/// </summary>
public static class Chapter3JobScheduler
{
    private static readonly IReadOnlyList<Chapter3JobEffect> NoEffects = Array.Empty<Chapter3JobEffect>();

    /// <summary>
    /// One chapter day: a job past its deadline fails, an offer past its respond-by day expires,
    /// and an idle board past its cooldown gets a fresh offer. A day already processed changes
    /// nothing.
    /// </summary>
    public static Chapter3JobTransition OnDayTick(Chapter3JobBoard board, string playerId, int chapterDay)
    {
        if (board is null) throw new ArgumentNullException(nameof(board));
        if (chapterDay <= board.LastProcessedDay)
            return new Chapter3JobTransition(board, NoEffects);

        var effects = new List<Chapter3JobEffect>();
        var next = board with { LastProcessedDay = chapterDay };

        // A job whose money or quiet window is mid-settlement is left to its feature, which
        // finishes or reconciles it; failing it here could bill a job the player already did.
        if (next.ActiveJob is { } job && chapterDay > job.DeadlineDay && !IsReconciling(job))
            next = Fail(next, job, chapterDay, effects);

        if (next.OpenOffer is { } offer && chapterDay > offer.RespondByDay)
        {
            int streak = next.RefusalStreak + 1;
            next = next with
            {
                OpenOffer = null,
                LastExpiredOfferId = offer.OfferId,
                CooldownUntilDay = chapterDay + Chapter3JobTuning.CooldownDays
            };
            effects.Add(new Chapter3OfferExpiredEffect(offer, streak));
            next = CountRefusal(next, streak, effects);
        }

        if (next.OpenOffer is null
            && next.ActiveJob is null
            && (next.CooldownUntilDay is not { } cooldown || chapterDay > cooldown))
        {
            next = Offer(next, playerId, chapterDay, effects);
        }

        return new Chapter3JobTransition(next, effects);
    }

    /// <summary>
    /// Takes the open offer as the active job while it is still answerable. Acceptance breaks
    /// the refusal streak, which also withdraws an unsent cooperation visit.
    /// </summary>
    public static Chapter3JobTransition Accept(Chapter3JobBoard board, int offerId, int chapterDay)
    {
        if (board is null) throw new ArgumentNullException(nameof(board));
        var offer = board.OpenOffer;
        if (offer is null || offer.OfferId != offerId || board.ActiveJob is not null || chapterDay > offer.RespondByDay)
            return new Chapter3JobTransition(board, NoEffects);

        var job = new Chapter3ActiveJob(
            board.NextJobId,
            offer.OfferId,
            offer.JobType,
            offer.Reward,
            chapterDay,
            chapterDay + DeadlineDays(offer.JobType),
            ExtensionUsed: false)
        {
            StorageRun = offer.StorageRun,
            CashMovement = offer.CashMovement,
            Shutdown = offer.Shutdown
        };
        var next = board with
        {
            OpenOffer = null,
            ActiveJob = job,
            NextJobId = board.NextJobId + 1,
            RefusalStreak = 0,
            NellHintIssued = false,
            CooperationVisitIssued = false
        };
        return new Chapter3JobTransition(next, NoEffects);
    }

    /// <summary>
    /// Declines the open offer: it counts toward the refusal streak like an expiry and starts the
    /// cooldown, but records the decline rather than an expiry.
    /// </summary>
    public static Chapter3JobTransition Refuse(Chapter3JobBoard board, int offerId, int chapterDay)
    {
        if (board is null) throw new ArgumentNullException(nameof(board));
        if (board.OpenOffer is not { } offer || offer.OfferId != offerId)
            return new Chapter3JobTransition(board, NoEffects);

        var effects = new List<Chapter3JobEffect>();
        int streak = board.RefusalStreak + 1;
        var next = board with
        {
            OpenOffer = null,
            LastDeclinedOfferId = offerId,
            CooldownUntilDay = chapterDay + Chapter3JobTuning.CooldownDays
        };
        next = CountRefusal(next, streak, effects);
        return new Chapter3JobTransition(next, effects);
    }

    /// <summary>
    /// Closes the active job. A success counts toward trust and keeps a receipt for Nell; a
    /// failure asks the ledger for a reward-sized make-good. Either way the board cools down.
    /// </summary>
    public static Chapter3JobTransition Complete(Chapter3JobBoard board, int jobId, bool succeeded, int chapterDay)
    {
        if (board is null) throw new ArgumentNullException(nameof(board));
        if (board.ActiveJob is not { } job || job.JobId != jobId)
            return new Chapter3JobTransition(board, NoEffects);

        var effects = new List<Chapter3JobEffect>();
        if (!succeeded)
            return new Chapter3JobTransition(Fail(board, job, chapterDay, effects), effects);

        var next = board with
        {
            ActiveJob = null,
            SuccessfulJobs = board.SuccessfulJobs + 1,
            CooldownUntilDay = chapterDay + Chapter3JobTuning.CooldownDays,
            LastCompletedJob = new Chapter3JobCompletion(job.JobId, job.JobType, job.Reward)
            {
                CashMovement = job.CashMovement,
                Shutdown = job.Shutdown
            }
        };
        effects.Add(new Chapter3JobCompletedEffect(job.JobId, job.JobType, true));
        return new Chapter3JobTransition(next, effects);
    }

    /// <summary>
    /// Turns the open offer into Emergency Supply in place (QA and the forced-next flag). The
    /// product is left unnamed: the caller freezes one from the discovered products.
    /// </summary>
    public static Chapter3JobBoard ForceEmergencyOffer(Chapter3JobBoard board)
    {
        if (board is null) throw new ArgumentNullException(nameof(board));
        if (board.OpenOffer is not { } offer)
            return board;
        var emergency = new Chapter3JobOffer(
            offer.OfferId,
            Chapter3JobType.EmergencySupply,
            offer.Reward,
            offer.OfferedDay,
            offer.RespondByDay);
        return board with
        {
            OpenOffer = emergency,
            LastTypeOffered = Chapter3JobType.EmergencySupply,
            TypesSeen = WithSeen(board.TypesSeen, Chapter3JobType.EmergencySupply),
            LastEmergencySupplyOfferId = offer.OfferId
        };
    }

    /// <summary>
    /// An emergency offer that could not name a product becomes the paid offer the tick would
    /// otherwise have picked, judged against the board from before the tick so the emergency
    /// never counts as seen.
    /// </summary>
    public static Chapter3JobBoard FallbackEmergencyOffer(Chapter3JobBoard board, Chapter3JobBoard boardBeforeTick, string playerId)
    {
        if (board is null) throw new ArgumentNullException(nameof(board));
        if (boardBeforeTick is null) throw new ArgumentNullException(nameof(boardBeforeTick));
        if (board.OpenOffer is not { } offer || offer.JobType != Chapter3JobType.EmergencySupply)
            return board;
        var type = PickPaidType(boardBeforeTick, playerId, offer.OfferId);
        return board with
        {
            OpenOffer = new Chapter3JobOffer(offer.OfferId, type, offer.Reward, offer.OfferedDay, offer.RespondByDay),
            LastTypeOffered = type,
            TypesSeen = WithSeen(boardBeforeTick.TypesSeen, type),
            LastEmergencySupplyOfferId = boardBeforeTick.LastEmergencySupplyOfferId
        };
    }

    /// <summary>
    /// Names the product an emergency offer asks for: one of the discovered products, the same one
    /// for the same player and offer whatever the list order.
    /// </summary>
    public static Release1SmallCourtesyProductCandidate? SelectEmergencyProduct(
        IReadOnlyList<Release1SmallCourtesyProductCandidate> products,
        string playerId,
        int offerId)
    {
        if (products is null) return null;
        var discovered = products
            .Where(candidate => candidate is not null
                && candidate.IsDiscovered
                && !string.IsNullOrWhiteSpace(candidate.ProductId)
                && !string.IsNullOrWhiteSpace(candidate.ProductName))
            .OrderBy(candidate => candidate.ProductId, StringComparer.Ordinal)
            .ToArray();
        if (discovered.Length == 0) return null;
        return discovered[Roll($"emergency-product|{playerId}|{offerId}", discovered.Length)];
    }

    /// <summary>
    /// Buying time is earned trust: after enough successes, once per job, up to its deadline day.
    /// Emergency Supply runs on a twelve-hour clock, so days cannot be bought for it.
    /// </summary>
    public static bool CanExtendDeadline(Chapter3JobBoard board, int chapterDay)
        => board?.ActiveJob is { } job
            && !job.ExtensionUsed
            && job.JobType != Chapter3JobType.EmergencySupply
            && chapterDay <= job.DeadlineDay
            && board.SuccessfulJobs >= Chapter3JobTuning.ExtensionUnlockSuccesses;

    public static int ExtensionCost(int reward)
        => reward * Chapter3JobTuning.ExtensionCostPercent / 100;

    /// <summary>
    /// Moves the deadline by a day and prices it; the caller charges the cost and commits the
    /// board only once the money moved.
    /// </summary>
    public static Chapter3DeadlineExtensionResult TryExtendDeadline(Chapter3JobBoard board, int jobId, int chapterDay)
    {
        if (board is null) throw new ArgumentNullException(nameof(board));
        if (board.ActiveJob is not { } job || job.JobId != jobId || !CanExtendDeadline(board, chapterDay))
            return new Chapter3DeadlineExtensionResult(board, false, 0, NoEffects);
        int cost = ExtensionCost(job.Reward);
        int deadline = job.DeadlineDay + Chapter3JobTuning.ExtensionDays;
        var next = board with { ActiveJob = job with { DeadlineDay = deadline, ExtensionUsed = true } };
        return new Chapter3DeadlineExtensionResult(
            next,
            true,
            cost,
            new Chapter3JobEffect[] { new Chapter3DeadlineExtendedEffect(jobId, deadline, cost) });
    }

    public static bool IsWarehouseOfferEligible(int chapterDay, int successfulJobs, bool hasOpenMakeGood)
        => chapterDay >= Chapter3JobTuning.WarehouseEligibilityDay
            && successfulJobs >= Chapter3JobTuning.WarehouseEligibilitySuccesses
            && !hasOpenMakeGood;

    private static Chapter3JobBoard Fail(Chapter3JobBoard board, Chapter3ActiveJob job, int chapterDay, List<Chapter3JobEffect> effects)
    {
        effects.Add(new Chapter3JobCompletedEffect(job.JobId, job.JobType, false));
        effects.Add(new Chapter3MakeGoodRequiredEffect(job.JobId, job.JobType, job.Reward));
        return board with
        {
            ActiveJob = null,
            CooldownUntilDay = chapterDay + Chapter3JobTuning.CooldownDays
        };
    }

    private static bool IsReconciling(Chapter3ActiveJob job)
        => job.CashMovement?.Reconciling == true
            || job.Shutdown?.Reconciling == true
            || job.StorageRun?.Reconciling == true;

    /// <summary>
    /// Nell hints once at the third refusal in a row; Arthur is sent once at the fifth.
    /// </summary>
    private static Chapter3JobBoard CountRefusal(Chapter3JobBoard board, int streak, List<Chapter3JobEffect> effects)
    {
        var next = board with { RefusalStreak = streak };
        if (streak >= Chapter3JobTuning.NellHintStreak && !next.NellHintIssued)
        {
            next = next with { NellHintIssued = true };
            effects.Add(new Chapter3NellHintEffect(streak));
        }
        if (streak >= Chapter3JobTuning.CooperationVisitStreak && !next.CooperationVisitIssued)
        {
            next = next with { CooperationVisitIssued = true };
            effects.Add(new Chapter3ArthurCooperationVisitEffect(streak));
        }
        return next;
    }

    /// <summary>
    /// Emergency Supply comes at most once every few offers and then only on a one-in-three roll;
    /// otherwise a paid type. Storage, cash and shutdown terms are laid over fresh offers by the
    /// runtime, which can read the world.
    /// </summary>
    private static Chapter3JobBoard Offer(Chapter3JobBoard board, string playerId, int chapterDay, List<Chapter3JobEffect> effects)
    {
        int offerId = board.NextOfferId;
        bool emergency = offerId - (board.LastEmergencySupplyOfferId ?? 0) >= Chapter3JobTuning.EmergencySupplyMinOfferIdGap
            && Roll($"emergency|{playerId}|{offerId}", Chapter3JobTuning.EmergencySupplyChanceDenominator) == 0;
        var type = emergency ? Chapter3JobType.EmergencySupply : PickPaidType(board, playerId, offerId);
        int steps = (Chapter3JobTuning.MaxReward - Chapter3JobTuning.MinReward) / Chapter3JobTuning.RewardStep + 1;
        int reward = Chapter3JobTuning.MinReward + Chapter3JobTuning.RewardStep * Roll($"reward|{playerId}|{offerId}", steps);
        var offer = new Chapter3JobOffer(offerId, type, reward, chapterDay, chapterDay + Chapter3JobTuning.OfferResponseDays);
        effects.Add(new Chapter3OfferCreatedEffect(offer));
        return board with
        {
            OpenOffer = offer,
            NextOfferId = offerId + 1,
            LastTypeOffered = type,
            TypesSeen = WithSeen(board.TypesSeen, type),
            LastEmergencySupplyOfferId = emergency ? offerId : board.LastEmergencySupplyOfferId
        };
    }

    /// <summary>
    /// A paid type the player has not seen yet comes first; otherwise any paid type but the last
    /// one offered.
    /// </summary>
    private static Chapter3JobType PickPaidType(Chapter3JobBoard board, string playerId, int offerId)
    {
        var paid = Chapter3JobTuning.PaidJobTypes;
        var unseen = paid.Where(type => !board.TypesSeen.Contains(type)).ToArray();
        if (unseen.Length > 0)
            return unseen[0];
        var fresh = paid.Where(type => type != board.LastTypeOffered).ToArray();
        var pool = fresh.Length > 0 ? fresh : paid;
        return pool[Roll($"type|{playerId}|{offerId}", pool.Length)];
    }

    private static int DeadlineDays(Chapter3JobType type)
        => type == Chapter3JobType.TemporaryStorageSafehouse
            ? Chapter3JobTuning.CompletionDeadlineDays + 1
            : Chapter3JobTuning.CompletionDeadlineDays;

    private static IReadOnlyList<Chapter3JobType> WithSeen(IReadOnlyList<Chapter3JobType> seen, Chapter3JobType type)
        => seen.Contains(type) ? seen : seen.Append(type).ToArray();

    /// <summary>
    /// FNV-1a over the seed text: stable across runs and platforms, unlike string.GetHashCode.
    /// </summary>
    private static int Roll(string seed, int count)
    {
        uint hash = 2166136261;
        foreach (char c in seed)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return (int)(hash % (uint)count);
    }
}
