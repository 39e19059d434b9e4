/*
 * Declares the effect records that chapter 3 job transitions can emit, the constants that tune job
 * rewards, deadlines, refusal streaks and extensions, and two result records that pair an updated
 * board with its effects. PaidJobTypes is derived from RunnableJobTypes, so it keeps that array's
 * order.
 */
namespace OrganizedCrime.Model;

public sealed record Chapter3OfferExpiredEffect(
    Chapter3JobOffer Offer,
    int RefusalStreak) : Chapter3JobEffect;

public sealed record Chapter3NellHintEffect(int RefusalStreak) : Chapter3JobEffect;

public sealed record Chapter3ArthurCooperationVisitEffect(
    int RefusalStreak) : Chapter3JobEffect;

public sealed record Chapter3MakeGoodRequiredEffect(
    int JobId,
    Chapter3JobType JobType,
    int ReferenceAmount) : Chapter3JobEffect;

public sealed record Chapter3JobCompletedEffect(
    int JobId,
    Chapter3JobType JobType,
    bool Succeeded) : Chapter3JobEffect;

public sealed record Chapter3DeadlineExtendedEffect(
    int JobId,
    int NewDeadlineDay,
    int Cost) : Chapter3JobEffect;

public static class Chapter3JobTuning
{
    public const int MinReward = 15000;
    public const int MaxReward = 20000;
    public const int RewardStep = 500;
    public const int OfferResponseDays = 1;
    public const int CooldownDays = 2;
    public const int CompletionDeadlineDays = 2;
    public const int NellHintStreak = 3;
    public const int CooperationVisitStreak = 5;
    public const int ExtensionUnlockSuccesses = 3;
    public const int ExtensionDays = 1;
    public const int ExtensionCostPercent = 25;
    public const int WarehouseEligibilityDay = 18;
    public const int WarehouseEligibilitySuccesses = 5;
    public const double EmergencySupplyWindowMinutes = 720;
    public const int EmergencySupplyMinOfferIdGap = 4;
    public const int EmergencySupplyChanceDenominator = 3;

    public static readonly Chapter3JobType[] RunnableJobTypes =
    [
        Chapter3JobType.DeadDrop,
        Chapter3JobType.PackageRecovery,
        Chapter3JobType.EmergencySupply,
        Chapter3JobType.TemporaryStorageSafehouse
    ];

    /// <summary>
    /// Static field initializers run in textual order, so RunnableJobTypes must stay declared above
    /// this field, or it would still be null here and the filter would throw. Filtering out the two
    /// excluded types leaves DeadDrop and PackageRecovery.
    /// </summary>
    public static readonly Chapter3JobType[] PaidJobTypes =
        RunnableJobTypes
            .Where(type =>
                type != Chapter3JobType.EmergencySupply &&
                type != Chapter3JobType.TemporaryStorageSafehouse)
            .ToArray();

    public const int SmallBrickCount = 2;
    public const int LargeBrickCount = 3;
    public const int LargeBrickMinReward = 17500;

    /// <summary>
    /// The threshold is inclusive: a reward of 17500 or 20000 gives 3 bricks, while 17000 or 15000
    /// gives 2.
    /// </summary>
    public static int BricksForReward(int reward) =>
        reward >= LargeBrickMinReward ? LargeBrickCount : SmallBrickCount;
}

/// <summary>
/// Bundles the board produced by a transition with the effects raised along the way.
/// </summary>
public sealed record Chapter3JobTransition(
    Chapter3JobBoard Board,
    IReadOnlyList<Chapter3JobEffect> Effects);

public sealed record Chapter3DeadlineExtensionResult(
    Chapter3JobBoard Board,
    bool Extended,
    int Cost,
    IReadOnlyList<Chapter3JobEffect> Effects);
