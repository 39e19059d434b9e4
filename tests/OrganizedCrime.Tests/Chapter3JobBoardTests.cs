/*
 * Checks the job board's pure state rules with no game world: each scheduler call takes a board
 * and a day and returns a new board plus its effects. Started begins the chapter with a day tick
 * at 5 and envelopeSatisfied true, and Day runs later ticks through the same entry point. Other
 * tests call the scheduler directly with short player strings. The assertions pin offer
 * determinism, expiry and cooldown days, the refusal-streak effects, the extension cost and the
 * spacing of emergency-supply offers.
 */
using OrganizedCrime.Model;

namespace OrganizedCrime.Tests;

/// <summary>
/// The job board's rules as the chapter's day tick drives them (Chapter3State.ProcessDayTick →
/// Chapter3JobScheduler).
/// </summary>
public class Chapter3JobBoardTests
{
    /// <summary>
    /// Fails unless the first tick reports the chapter started.
    /// </summary>
    private static Chapter3State Started(string player = "76561198000000001")
    {
        var tick = Chapter3State.ProcessDayTick(Chapter3State.CreateInitial(player), 5, envelopeSatisfied: true);
        Assert.True(tick.Started);
        return tick.State;
    }

    /// <summary>
    /// The elapsed value is the absolute day count passed to the tick, not a step size.
    /// </summary>
    private static Chapter3State Day(Chapter3State state, int elapsed, out IReadOnlyList<Chapter3JobEffect> effects)
    {
        var tick = Chapter3State.ProcessDayTick(state, elapsed, envelopeSatisfied: true);
        effects = tick.Effects;
        return tick.State;
    }

    [Fact]
    public void ChapterStartOffersAJobToAnswerByTomorrow()
    {
        var offer = Started().JobBoard.OpenOffer;

        Assert.NotNull(offer);
        Assert.Equal(1, offer.OfferId);
        Assert.Equal(1, offer.RespondByDay);
        Assert.InRange(offer.Reward, Chapter3JobTuning.MinReward, Chapter3JobTuning.MaxReward);
        Assert.Equal(0, offer.Reward % Chapter3JobTuning.RewardStep);
        Assert.Contains(offer.JobType, Chapter3JobTuning.PaidJobTypes);
        // Offers follow from the player and offer id alone, so a reload replays the same offer.
        Assert.Equal(offer, Started().JobBoard.OpenOffer);
    }

    [Fact]
    public void AnUnansweredOfferExpiresAndTheBoardCoolsDownBeforeTheNextOffer()
    {
        // The day-7 tick lets offer 1 expire unanswered, and the refusal streak becomes 1.
        var state = Day(Started(), 7, out var effects);

        var expired = Assert.Single(effects.OfType<Chapter3OfferExpiredEffect>());
        Assert.Equal(1, expired.RefusalStreak);
        Assert.Null(state.JobBoard.OpenOffer);
        Assert.Equal(1, state.JobBoard.LastExpiredOfferId);
        // Day 9 falls in the cooldown and creates nothing; offer 2 appears on day 10.
        state = Day(state, 9, out effects);
        Assert.Empty(effects);
        state = Day(state, 10, out effects);
        Assert.Equal(2, Assert.Single(effects.OfType<Chapter3OfferCreatedEffect>()).Offer.OfferId);
    }

    [Fact]
    public void ALateJobFailsAndAsksForARewardSizedMakeGood()
    {
        var state = Started();
        var offer = state.JobBoard.OpenOffer!;
        // Accepting returns a new board; a second accept of the same offer returns that same board
        // instance, so repeated accepts change nothing.
        var accepted = Chapter3JobScheduler.Accept(state.JobBoard, offer.OfferId, 0);
        Assert.NotSame(state.JobBoard, accepted.Board);
        Assert.Same(accepted.Board, Chapter3JobScheduler.Accept(accepted.Board, offer.OfferId, 0).Board);
        Assert.Equal(2, accepted.Board.ActiveJob!.DeadlineDay);
        // With no successful jobs yet, the deadline cannot be extended.
        Assert.False(Chapter3JobScheduler.CanExtendDeadline(accepted.Board, 0));

        // Day 7 passes without effects; day 8 fails the job, asks for a make-good the size of the
        // reward and sets the cooldown to day 5.
        state = Day(state with { JobBoard = accepted.Board }, 7, out var effects);
        Assert.Empty(effects);
        state = Day(state, 8, out effects);

        Assert.False(Assert.Single(effects.OfType<Chapter3JobCompletedEffect>()).Succeeded);
        Assert.Equal(offer.Reward, Assert.Single(effects.OfType<Chapter3MakeGoodRequiredEffect>()).ReferenceAmount);
        Assert.Null(state.JobBoard.ActiveJob);
        Assert.Equal(5, state.JobBoard.CooldownUntilDay);
    }

    [Fact]
    public void RefusalsBringNellsHintThenArthursCooperationVisitOnce()
    {
        var board = Started().JobBoard;
        var effects = new List<Chapter3JobEffect>();
        // Refuses each new offer every three days until the cooperation visit is issued, stopping
        // at day 30 at the latest.
        for (var day = 0; day < 30 && !board.CooperationVisitIssued; day += 3)
        {
            var refused = Chapter3JobScheduler.Refuse(board, board.OpenOffer!.OfferId, day);
            effects.AddRange(refused.Effects);
            board = Chapter3JobScheduler.OnDayTick(refused.Board, "p", day + 3).Board;
        }

        // The hint fires once at a streak of 3 and the visit once at 5; accepting then resets the
        // streak and clears the visit flag.
        Assert.Equal(3, Assert.Single(effects.OfType<Chapter3NellHintEffect>()).RefusalStreak);
        Assert.Equal(5, Assert.Single(effects.OfType<Chapter3ArthurCooperationVisitEffect>()).RefusalStreak);
        var accepted = Chapter3JobScheduler.Accept(board, board.OpenOffer!.OfferId, 15).Board;
        Assert.Equal(0, accepted.RefusalStreak);
        Assert.False(accepted.CooperationVisitIssued);
    }

    [Fact]
    public void SuccessesUnlockBuyingTimeAndTheWarehouseOffer()
    {
        var board = Chapter3JobBoard.Empty;
        // Accepts and completes one job every three days until three have succeeded.
        for (var day = 0; board.SuccessfulJobs < 3; day += 3)
        {
            board = Chapter3JobScheduler.OnDayTick(board, "p", day).Board;
            board = Chapter3JobScheduler.Accept(board, board.OpenOffer!.OfferId, day).Board;
            var done = Chapter3JobScheduler.Complete(board, board.ActiveJob!.JobId, true, day);
            Assert.True(Assert.Single(done.Effects.OfType<Chapter3JobCompletedEffect>()).Succeeded);
            Assert.Equal(board.ActiveJob.JobId, done.Board.LastCompletedJob!.JobId);
            board = done.Board;
        }
        board = Chapter3JobScheduler.OnDayTick(board, "p", 9).Board;
        board = Chapter3JobScheduler.Accept(board, board.OpenOffer!.OfferId, 9).Board;
        var job = board.ActiveJob!;

        var extension = Chapter3JobScheduler.TryExtendDeadline(board, job.JobId, 9);
        Assert.True(extension.Extended);
        // The extension costs a quarter of the reward by integer division, for example 15000 / 4 =
        // 3750; a second extension of the same job is refused.
        Assert.Equal(job.Reward / 4, extension.Cost);
        Assert.Equal(job.DeadlineDay + 1, extension.Board.ActiveJob!.DeadlineDay);
        Assert.False(Chapter3JobScheduler.TryExtendDeadline(extension.Board, job.JobId, 9).Extended);
        // Eligibility needs day 18 or later with 5 successes; day 17 is too early, and true in the
        // third argument refuses it.
        Assert.True(Chapter3JobScheduler.IsWarehouseOfferEligible(18, 5, false));
        Assert.False(Chapter3JobScheduler.IsWarehouseOfferEligible(17, 5, false));
        Assert.False(Chapter3JobScheduler.IsWarehouseOfferEligible(18, 5, true));
    }

    [Fact]
    public void EmergencySupplyComesAtMostOnceEveryFourOffers()
    {
        var board = Chapter3JobBoard.Empty;
        var emergencies = new List<int>();
        // Refuses every offer until offer ids pass 60, recording which ones were emergency supply.
        for (var day = 0; board.NextOfferId <= 60; day += 3)
        {
            board = Chapter3JobScheduler.OnDayTick(board, "76561198000000001", day).Board;
            if (board.OpenOffer!.JobType == Chapter3JobType.EmergencySupply)
                emergencies.Add(board.OpenOffer.OfferId);
            board = Chapter3JobScheduler.Refuse(board, board.OpenOffer.OfferId, day).Board;
        }

        Assert.NotEmpty(emergencies);
        // The first emergency id and every gap between consecutive ones are at least the tuning's
        // minimum.
        Assert.True(emergencies[0] >= Chapter3JobTuning.EmergencySupplyMinOfferIdGap);
        Assert.All(emergencies.Zip(emergencies.Skip(1)), pair =>
            Assert.True(pair.Second - pair.First >= Chapter3JobTuning.EmergencySupplyMinOfferIdGap));
        // Forcing an emergency and then falling back must end on a paid job type and keep the
        // board's last emergency id unchanged.
        var fallback = Chapter3JobScheduler.FallbackEmergencyOffer(
            Chapter3JobScheduler.ForceEmergencyOffer(board with { OpenOffer = new Chapter3JobOffer(61, Chapter3JobType.DeadDrop, 15000, 0, 1) }),
            board, "p");
        Assert.Contains(fallback.OpenOffer!.JobType, Chapter3JobTuning.PaidJobTypes);
        Assert.Equal(board.LastEmergencySupplyOfferId, fallback.LastEmergencySupplyOfferId);
    }
}
