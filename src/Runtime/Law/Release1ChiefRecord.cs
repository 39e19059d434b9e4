using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>The one thing the Chief's driver must do after a ledger step.</summary>
public enum Release1ChiefAction
{
    None,
    OpenDemand,
    AnnounceLockdown,
    RecordWatchLine,
    ChargeLateFee,
    ReplyDeclined,
    LiftPaid,
    LiftCooled,
    OfferProtection,
    RefuseProtection,
    ApplyProtection,
    WarnProtectionEnding,
    NoticeProtectionLapse,
    WarnForcedWanted,
    FireForcedWanted
}

/// <summary>
/// The Chief's ledger for one save: the demand cycle, the lockdown and its forced-wanted nights,
/// bought protection and the counters that let each notice go out once. Revision rises with
/// every change, so a save can tell a newer record from an older one.
/// </summary>
public sealed record Release1ChiefRecord
{
    public Release1ChiefState State { get; init; }
    public long Revision { get; init; }
    public int DemandRound { get; init; }
    public int? LastCollectionDay { get; init; }
    public int? LastShortfallNoticed { get; init; }
    public int? LastLateFeeChargedDay { get; init; }
    public int LateFeesCharged { get; init; }
    public int DeclineRepliesSent { get; init; }
    public int LockdownAnnouncements { get; init; }
    public int WatchLinesSent { get; init; }
    public bool LockdownEngaged { get; init; }
    public double? LockdownEngagedAtMinutes { get; init; }
    public int PaidLifts { get; init; }
    public int CooledLifts { get; init; }
    public int ForcedWantedWarnings { get; init; }
    public double? ForcedWantedWarnedAtMinutes { get; init; }
    public int? LastForcedWantedNight { get; init; }
    public int ForcedWantedFires { get; init; }
    public int ForcedWantedDispatches { get; init; }
    public int ForcedWantedDispatchRefusals { get; init; }
    public bool ProtectionOffered { get; init; }
    public int ProtectionPurchases { get; init; }
    public int? ProtectedUntilDay { get; init; }
    public int? ProtectionWarnedForUntilDay { get; init; }
    public int ProtectionSettleFirstRefusals { get; init; }
    public int ProtectionLapseNotices { get; init; }
    public int? CheckpointMaskBeforeCover { get; init; }
    public IReadOnlyList<string> AcceptedLogicalCorrelations { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> NativeEffectIds { get; init; } = Array.Empty<string>();
}
