/*
 * Holds one player's Chapter 3 progress as an immutable record and advances it one day tick at a
 * time. CreateInitial builds an unstarted state. ProcessDayTick turns a day counter into a new
 * state: it starts the chapter once the envelope condition holds, then hands the chapter day to
 * Chapter3JobScheduler, which returns the updated job board and its effects. Each state that
 * ProcessDayTick advances carries a Revision one higher than its source. The constructor swaps
 * missing sub-objects for empty ones and runs Validate, which checks ranges and that the raid,
 * sweep and cooldown fields agree. Custom Equals and GetHashCode compare the two lists by content.
 */
namespace OrganizedCrime.Model;

public sealed record Chapter3State
{
    /// <summary>
    /// Takes the record's values by position, and every parameter after Revision is optional. The
    /// two internal raid fields are not parameters and start null, so they can only be set
    /// afterwards through init, such as a with expression inside this assembly.
    /// </summary>
    public Chapter3State(
        string PlayerId,
        Chapter3Phase Phase,
        int? StartElapsedDay,
        int LastProcessedElapsedDay,
        long Revision,
        Chapter3JobBoard? JobBoard = null,
        Chapter3MakeGoodLedger? Ledger = null,
        Chapter3WeeklyCuts? Cuts = null,
        IReadOnlyList<Chapter3PresentationReceipt>? PresentationReceipts = null,
        int PaymentShortfallCount = 0,
        Chapter3WarehouseOffer? WarehouseOffer = null,
        Chapter3ArthurVisitKind ArthurVisitPending = Chapter3ArthurVisitKind.None,
        int ArthurVisitMissedEvenings = 0,
        int ArthurVisitLastAttemptedDay = -1,
        bool ArthurCooperationDelivered = false,
        int ArthurWarningFollowups = 0,
        int ArthurRanOffs = 0,
        int ArthurBeatings = 0,
        Chapter3ProductionDemand? ActiveDemand = null,
        IReadOnlyList<string>? MadeProductIds = null,
        int LastDemandWeek = -1,
        int NextDemandId = 1,
        Chapter3DemandOutcome? LastDemandOutcome = null,
        int WarehouseCapacityTier = 1,
        int DemandsCompleted = 0,
        string? CheckpointTargetCode = null,
        int? CheckpointTargetDay = null,
        Chapter3Sweep? Sweep = null,
        double? LastSweepStartMinutes = null)
    {
        this.PlayerId = PlayerId;
        this.Phase = Phase;
        this.StartElapsedDay = StartElapsedDay;
        this.LastProcessedElapsedDay = LastProcessedElapsedDay;
        this.Revision = Revision;
        // Null job board, ledger, cuts and lists become their Empty values here, so they are
        // non-null after construction; Validate's null checks cover instances whose init setters
        // were later given null.
        this.JobBoard = JobBoard ?? Chapter3JobBoard.Empty;
        this.Ledger = Ledger ?? Chapter3MakeGoodLedger.Empty;
        this.Cuts = Cuts ?? Chapter3WeeklyCuts.Empty;
        this.PresentationReceipts = PresentationReceipts ?? Array.Empty<Chapter3PresentationReceipt>();
        this.PaymentShortfallCount = PaymentShortfallCount;
        this.WarehouseOffer = WarehouseOffer;
        this.ArthurVisitPending = ArthurVisitPending;
        this.ArthurVisitMissedEvenings = ArthurVisitMissedEvenings;
        this.ArthurVisitLastAttemptedDay = ArthurVisitLastAttemptedDay;
        this.ArthurCooperationDelivered = ArthurCooperationDelivered;
        this.ArthurWarningFollowups = ArthurWarningFollowups;
        this.ArthurRanOffs = ArthurRanOffs;
        this.ArthurBeatings = ArthurBeatings;
        this.ActiveDemand = ActiveDemand;
        this.MadeProductIds = MadeProductIds ?? Array.Empty<string>();
        this.LastDemandWeek = LastDemandWeek;
        this.NextDemandId = NextDemandId;
        this.LastDemandOutcome = LastDemandOutcome;
        this.WarehouseCapacityTier = WarehouseCapacityTier;
        this.DemandsCompleted = DemandsCompleted;
        this.CheckpointTargetCode = CheckpointTargetCode;
        this.CheckpointTargetDay = CheckpointTargetDay;
        this.Sweep = Sweep;
        this.LastSweepStartMinutes = LastSweepStartMinutes;
        // Validate throws ArgumentException on the first broken rule, so an invalid combination
        // never yields an instance through this constructor. A with expression copies through the
        // record's copy constructor and does not pass through here, so it is not validated unless
        // Validate is called.
        Validate();
    }

    /// <summary>
    /// Replaces the record's generated equality so the two lists compare by SequenceEqual content
    /// rather than by reference; every other member, including the internal Raid and
    /// LastRaidSuccessMinutes, uses its own == operator. Two states holding the same receipts in
    /// the same order in different list instances are equal.
    /// </summary>
    public bool Equals(Chapter3State? other) =>
        other is not null &&
        PlayerId == other.PlayerId &&
        Phase == other.Phase &&
        StartElapsedDay == other.StartElapsedDay &&
        LastProcessedElapsedDay == other.LastProcessedElapsedDay &&
        Revision == other.Revision &&
        JobBoard == other.JobBoard &&
        Ledger == other.Ledger &&
        Cuts == other.Cuts &&
        PresentationReceipts.SequenceEqual(other.PresentationReceipts) &&
        PaymentShortfallCount == other.PaymentShortfallCount &&
        WarehouseOffer == other.WarehouseOffer &&
        ArthurVisitPending == other.ArthurVisitPending &&
        ArthurVisitMissedEvenings == other.ArthurVisitMissedEvenings &&
        ArthurVisitLastAttemptedDay == other.ArthurVisitLastAttemptedDay &&
        ArthurCooperationDelivered == other.ArthurCooperationDelivered &&
        ArthurWarningFollowups == other.ArthurWarningFollowups &&
        ArthurRanOffs == other.ArthurRanOffs &&
        ArthurBeatings == other.ArthurBeatings &&
        ActiveDemand == other.ActiveDemand &&
        MadeProductIds.SequenceEqual(other.MadeProductIds) &&
        LastDemandWeek == other.LastDemandWeek &&
        NextDemandId == other.NextDemandId &&
        LastDemandOutcome == other.LastDemandOutcome &&
        WarehouseCapacityTier == other.WarehouseCapacityTier &&
        DemandsCompleted == other.DemandsCompleted &&
        CheckpointTargetCode == other.CheckpointTargetCode &&
        CheckpointTargetDay == other.CheckpointTargetDay &&
        Sweep == other.Sweep &&
        LastSweepStartMinutes == other.LastSweepStartMinutes &&
        Raid == other.Raid &&
        LastRaidSuccessMinutes == other.LastRaidSuccessMinutes;

    /// <summary>
    /// Adds each list element instead of the list object, matching the content comparison in Equals
    /// so equal states hash alike; an empty list contributes nothing.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(PlayerId);
        hash.Add(Phase);
        hash.Add(StartElapsedDay);
        hash.Add(LastProcessedElapsedDay);
        hash.Add(Revision);
        hash.Add(JobBoard);
        hash.Add(Ledger);
        hash.Add(Cuts);
        foreach (var receipt in PresentationReceipts)
            hash.Add(receipt);
        hash.Add(PaymentShortfallCount);
        hash.Add(WarehouseOffer);
        hash.Add(ArthurVisitPending);
        hash.Add(ArthurVisitMissedEvenings);
        hash.Add(ArthurVisitLastAttemptedDay);
        hash.Add(ArthurCooperationDelivered);
        hash.Add(ArthurWarningFollowups);
        hash.Add(ArthurRanOffs);
        hash.Add(ArthurBeatings);
        hash.Add(ActiveDemand);
        foreach (var productId in MadeProductIds)
            hash.Add(productId);
        hash.Add(LastDemandWeek);
        hash.Add(NextDemandId);
        hash.Add(LastDemandOutcome);
        hash.Add(WarehouseCapacityTier);
        hash.Add(DemandsCompleted);
        hash.Add(CheckpointTargetCode);
        hash.Add(CheckpointTargetDay);
        hash.Add(Sweep);
        hash.Add(LastSweepStartMinutes);
        hash.Add(Raid);
        hash.Add(LastRaidSuccessMinutes);
        return hash.ToHashCode();
    }

    public string PlayerId { get; init; }

    public Chapter3Phase Phase { get; init; }

    public int? StartElapsedDay { get; init; }

    /// <summary>
    /// -1 means no day has been processed yet, the value CreateInitial uses; ProcessDayTick ignores
    /// any elapsed day at or below this.
    /// </summary>
    public int LastProcessedElapsedDay { get; init; }

    /// <summary>
    /// Incremented by one on each day tick that gets past the already-processed check in
    /// ProcessDayTick.
    /// </summary>
    public long Revision { get; init; }

    public Chapter3JobBoard JobBoard { get; init; }

    public Chapter3MakeGoodLedger Ledger { get; init; }

    public Chapter3WeeklyCuts Cuts { get; init; }

    public IReadOnlyList<Chapter3PresentationReceipt> PresentationReceipts { get; init; }

    public int PaymentShortfallCount { get; init; }

    public Chapter3WarehouseOffer? WarehouseOffer { get; init; }

    public Chapter3ArthurVisitKind ArthurVisitPending { get; init; }

    public int ArthurVisitMissedEvenings { get; init; }

    public int ArthurVisitLastAttemptedDay { get; init; }

    public bool ArthurCooperationDelivered { get; init; }

    public int ArthurWarningFollowups { get; init; }

    public int ArthurRanOffs { get; init; }

    public int ArthurBeatings { get; init; }

    public Chapter3ProductionDemand? ActiveDemand { get; init; }

    public IReadOnlyList<string> MadeProductIds { get; init; }

    /// <summary>
    /// The constructor default of -1 is the lowest value Validate allows.
    /// </summary>
    public int LastDemandWeek { get; init; }

    /// <summary>
    /// Starts at 1, and Validate rejects anything lower.
    /// </summary>
    public int NextDemandId { get; init; }

    public Chapter3DemandOutcome? LastDemandOutcome { get; init; }

    /// <summary>
    /// Defaults to tier 1; Validate accepts only values that
    /// Chapter3WarehouseCapacityTiers.IsValidTier allows.
    /// </summary>
    public int WarehouseCapacityTier { get; init; }

    public int DemandsCompleted { get; init; }

    public string? CheckpointTargetCode { get; init; }

    public int? CheckpointTargetDay { get; init; }

    public Chapter3Sweep? Sweep { get; init; }

    public double? LastSweepStartMinutes { get; init; }

    /// <summary>
    /// Not settable through the constructor. When Raid has seized units (ActualUnits above zero),
    /// Validate requires LastRaidSuccessMinutes to equal Raid.StartMinutes.
    /// </summary>
    internal Chapter3RaidJournal? Raid { get; init; }

    internal double? LastRaidSuccessMinutes { get; init; }

    /// <summary>
    /// Builds an unstarted state with no start day and revision 0, with every optional field at its
    /// default. LastProcessedElapsedDay is -1, so elapsed day 0 is the first tick processed.
    /// </summary>
    public static Chapter3State CreateInitial(string playerId) => new(
        playerId,
        Chapter3Phase.NotStarted,
        null,
        -1,
        0);

    /// <summary>
    /// Returns a new state and leaves the input untouched; the bool in the result is true only on
    /// the tick that starts the chapter.
    /// </summary>
    public static Chapter3DayTickResult ProcessDayTick(
        Chapter3State state,
        int elapsedDays,
        bool envelopeSatisfied)
    {
        if (state == null)
            throw new ArgumentNullException(nameof(state));

        // Replayed and out-of-order ticks return the same state unchanged with no effects. The
        // reported chapter day is that of the last processed day, or null if the chapter is not
        // active. Example: after day 12 has been processed, calls with 12 or 9 change nothing.
        if (elapsedDays <= state.LastProcessedElapsedDay)
            return new Chapter3DayTickResult(
                state,
                false,
                state.ChapterDayAt(state.LastProcessedElapsedDay),
                Array.Empty<Chapter3JobEffect>());

        // Starting is checked only in NotStarted. The start day is the tick's own elapsed day, so
        // that tick is chapter day 0 and the scheduler runs its day-0 step. Example: an envelope
        // satisfied at elapsed day 10 makes day 10 chapter day 0.
        if (state.Phase == Chapter3Phase.NotStarted && envelopeSatisfied)
        {
            var started = state with
            {
                Phase = Chapter3Phase.Active,
                StartElapsedDay = elapsedDays,
                LastProcessedElapsedDay = elapsedDays,
                Revision = state.Revision + 1
            };
            var startTransition = Chapter3JobScheduler.OnDayTick(
                started.JobBoard,
                started.PlayerId,
                0);
            // The scheduler returns a new board rather than changing this one, so the board must
            // be written back into the state before returning.
            started = started with { JobBoard = startTransition.Board };

            return new Chapter3DayTickResult(
                started,
                true,
                0,
                startTransition.Effects);
        }

        // Any tick past the last processed day, started or not, records the day and bumps
        // Revision, so a NotStarted state whose envelope is still unsatisfied still advances its
        // counters.
        var elapsed = state with
        {
            LastProcessedElapsedDay = elapsedDays,
            Revision = state.Revision + 1
        };

        int? chapterDay = elapsed.ChapterDayAt(elapsedDays);
        // Null here means the chapter is not Active or has no start day, so the job scheduler is
        // not run and no effects are produced.
        if (chapterDay is null)
            return new Chapter3DayTickResult(
                elapsed,
                false,
                null,
                Array.Empty<Chapter3JobEffect>());

        // Example: a chapter started at elapsed day 10 and ticked at 13 gives the scheduler
        // chapter day 3. A gap of several days becomes one call with the latest chapter day; the
        // days in between are not run one by one.
        var transition = Chapter3JobScheduler.OnDayTick(
            elapsed.JobBoard,
            elapsed.PlayerId,
            chapterDay.Value);
        elapsed = elapsed with { JobBoard = transition.Board };

        return new Chapter3DayTickResult(
            elapsed,
            false,
            chapterDay,
            transition.Effects);
    }

    /// <summary>
    /// Counts days since the start day, with the start itself as 0; the result is null unless
    /// Active with a start day.
    /// </summary>
    public int? ChapterDayAt(int elapsedDays) =>
        Phase == Chapter3Phase.Active && StartElapsedDay is { } start
            ? elapsedDays - start
            : null;

    /// <summary>
    /// Uses the last processed day, not the current clock, so the chapter day it checks lags until
    /// the next tick is processed. An existing offer rules out a new one before the scheduler is
    /// consulted.
    /// </summary>
    public bool IsWarehouseOfferEligible()
    {
        if (Phase != Chapter3Phase.Active || StartElapsedDay is null)
            return false;
        if (WarehouseOffer != null)
            return false;

        return Chapter3JobScheduler.IsWarehouseOfferEligible(
            LastProcessedElapsedDay - StartElapsedDay.Value,
            JobBoard.SuccessfulJobs,
            Ledger.HasOpenMakeGood);
    }

    /// <summary>
    /// Checks run in order and the first failure throws ArgumentException, so only one problem is
    /// reported at a time; nested objects validate themselves through their own Validate.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(PlayerId))
            throw new ArgumentException("Chapter 3 player id was empty.", nameof(PlayerId));
        // Together these tie Phase to StartElapsedDay: Active needs a start day and NotStarted
        // forbids one, while other Phase values are not constrained here.
        if (Phase == Chapter3Phase.Active && StartElapsedDay is null)
            throw new ArgumentException(
                "An active Chapter 3 requires a start elapsed day.",
                nameof(StartElapsedDay));
        if (Phase == Chapter3Phase.NotStarted && StartElapsedDay is not null)
            throw new ArgumentException(
                "An unstarted Chapter 3 must not have a start elapsed day.",
                nameof(StartElapsedDay));
        if (StartElapsedDay is < 0)
            throw new ArgumentException(
                "Chapter 3 start elapsed day was negative.",
                nameof(StartElapsedDay));
        // -1 is allowed as the nothing-processed marker used by CreateInitial.
        if (LastProcessedElapsedDay < -1)
            throw new ArgumentException(
                "Chapter 3 last processed elapsed day was invalid.",
                nameof(LastProcessedElapsedDay));
        // The null-forgiving operator is safe at this point because the Active check above has
        // already thrown if an Active state had no start day.
        if (Phase == Chapter3Phase.Active &&
            LastProcessedElapsedDay < StartElapsedDay!.Value)
            throw new ArgumentException(
                "Chapter 3 cannot have processed a day before it started.",
                nameof(LastProcessedElapsedDay));
        if (JobBoard == null)
            throw new ArgumentException("Chapter 3 job board was missing.", nameof(JobBoard));
        JobBoard.Validate();
        if (Ledger == null)
            throw new ArgumentException("Chapter 3 make-good ledger was missing.", nameof(Ledger));
        Ledger.Validate();
        if (Cuts == null)
            throw new ArgumentException("Chapter 3 weekly cuts were missing.", nameof(Cuts));
        Cuts.Validate();
        if (PresentationReceipts == null)
            throw new ArgumentException(
                "Chapter 3 presentation receipts were missing.",
                nameof(PresentationReceipts));
        // Each receipt needs a non-blank correlation id and a non-negative revision; duplicate
        // receipts are not checked.
        foreach (var receipt in PresentationReceipts)
        {
            if (receipt == null || string.IsNullOrWhiteSpace(receipt.CorrelationId))
                throw new ArgumentException(
                    "Chapter 3 presentation receipt was invalid.",
                    nameof(PresentationReceipts));
            if (receipt.Revision < 0)
                throw new ArgumentException(
                    "Chapter 3 presentation receipt revision was negative.",
                    nameof(PresentationReceipts));
        }
        if (PaymentShortfallCount < 0)
            throw new ArgumentException(
                "Chapter 3 shortfall counter was negative.",
                nameof(PaymentShortfallCount));
        WarehouseOffer?.Validate();
        if (!Enum.IsDefined(ArthurVisitPending))
            throw new ArgumentException(
                "Chapter 3 Arthur visit pending kind was invalid.",
                nameof(ArthurVisitPending));
        if (ArthurVisitMissedEvenings < 0)
            throw new ArgumentException(
                "Chapter 3 Arthur visit missed evenings were negative.",
                nameof(ArthurVisitMissedEvenings));
        if (ArthurVisitLastAttemptedDay < -1)
            throw new ArgumentException(
                "Chapter 3 Arthur visit last attempted day was invalid.",
                nameof(ArthurVisitLastAttemptedDay));
        if (ArthurWarningFollowups < 0)
            throw new ArgumentException(
                "Chapter 3 Arthur warning follow-ups were negative.",
                nameof(ArthurWarningFollowups));
        if (ArthurRanOffs < 0)
            throw new ArgumentException(
                "Chapter 3 Arthur ran-offs were negative.",
                nameof(ArthurRanOffs));
        if (Revision < 0)
            throw new ArgumentException("Chapter 3 revision was negative.", nameof(Revision));
        ActiveDemand?.Validate();
        if (MadeProductIds == null)
            throw new ArgumentException(
                "Chapter 3 made products were missing.",
                nameof(MadeProductIds));
        // Ordinal comparison treats ids that differ only in case as distinct, so "a" and "A" both
        // pass while a repeated "a" throws.
        var madeProducts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var productId in MadeProductIds)
        {
            if (string.IsNullOrWhiteSpace(productId) || !madeProducts.Add(productId))
                throw new ArgumentException(
                    "Chapter 3 made products held an invalid or duplicate id.",
                    nameof(MadeProductIds));
        }
        if (LastDemandWeek < -1)
            throw new ArgumentException(
                "Chapter 3 last demand week was invalid.",
                nameof(LastDemandWeek));
        if (NextDemandId < 1)
            throw new ArgumentException(
                "Chapter 3 next demand id was invalid.",
                nameof(NextDemandId));
        LastDemandOutcome?.Validate();
        if (!Chapter3WarehouseCapacityTiers.IsValidTier(WarehouseCapacityTier))
            throw new ArgumentException(
                "Chapter 3 warehouse capacity tier was invalid.",
                nameof(WarehouseCapacityTier));
        if (DemandsCompleted < 0)
            throw new ArgumentException(
                "Chapter 3 completed demand count was negative.",
                nameof(DemandsCompleted));
        Raid?.Validate();
        // The raid and sweep minute values are both checked with Chapter3Sweep.ValidMinutes, so
        // the same rule applies to each.
        if (LastRaidSuccessMinutes is { } raidSuccess &&
            !Chapter3Sweep.ValidMinutes(raidSuccess))
            throw new ArgumentException(
                "Chapter 3 last raid success minutes were invalid.",
                nameof(LastRaidSuccessMinutes));
        if (Raid is { ActualUnits: > 0 } &&
            LastRaidSuccessMinutes != Raid.StartMinutes)
            throw new ArgumentException(
                "Chapter 3 raid seizure and cooldown disagree.",
                nameof(LastRaidSuccessMinutes));
        // When present, a notice receipt must match the correlation Raid derives from this state's
        // PlayerId, so a raid journal copied from another player's state fails here.
        if (Raid?.NoticeReceipt is { } raidReceipt &&
            raidReceipt != Raid.NoticeCorrelation(PlayerId))
            throw new ArgumentException(
                "Chapter 3 raid notice had a foreign correlation.",
                nameof(Raid));
        Sweep?.Validate();
        if (LastSweepStartMinutes is { } start &&
            !Chapter3Sweep.ValidMinutes(start))
            throw new ArgumentException(
                "Chapter 3 last sweep start was invalid.",
                nameof(LastSweepStartMinutes));
        // While a sweep is active its start must equal LastSweepStartMinutes. A null
        // LastSweepStartMinutes alongside an active sweep also fails, since null differs from any
        // value. This exception carries no parameter name.
        if (Sweep?.ActiveStartMinutes is { } activeStart &&
            LastSweepStartMinutes != activeStart)
            throw new ArgumentException(
                "Chapter 3 active sweep and cooldown disagree.");
        // Null means no checkpoint target, but an empty or whitespace code is rejected.
        if (CheckpointTargetCode != null &&
            string.IsNullOrWhiteSpace(CheckpointTargetCode))
            throw new ArgumentException(
                "Chapter 3 checkpoint target code was blank.",
                nameof(CheckpointTargetCode));
        // The pattern matches only a value below zero, so a null target day passes.
        if (CheckpointTargetDay is < 0)
            throw new ArgumentException(
                "Chapter 3 checkpoint target day was negative.",
                nameof(CheckpointTargetDay));
    }
}
