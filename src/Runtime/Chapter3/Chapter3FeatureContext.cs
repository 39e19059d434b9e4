/*
 * Holds the shared services, world adapters, feature objects and mutable runtime state that the
 * chapter 3 features read and write, alongside small helpers that turn world reads, wallet calls
 * and ownership checks into plain results. Each helper copies a property into a local, returns a
 * neutral result (false, zero or Unavailable) when that service is missing, and catches
 * exceptions, so a failing adapter cannot push an exception up into the caller. The helpers whose
 * names end in Locked take no lock here; they rely on whatever the caller already holds. The
 * static Format and Describe methods map job, make-good, weekly-cut and visit values to log text
 * and fall back to the runtime type name for any case they do not list.
 */
using System;
using System.Collections.Generic;
using OrganizedCrime.Core.Diagnostics;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime.Chapter3
{
    /// <summary>
    /// Every member is a settable property, so wiring and resets happen by direct assignment, and
    /// nothing here checks that the properties are filled in.
    /// </summary>
    internal sealed class Chapter3FeatureContext
    {
        public IRelease1StoryHostContext Context { get; set; }
        public IChapter3Repository Repository { get; set; }
        public Func<string, IChapter3Repository> RepositoryFactory { get; set; }
        public IChapter3StoryGate StoryGate { get; set; }
        public IChapter3DayClock Clock { get; set; }
        public IChapter3WarehouseOwnership Ownership { get; set; }
        public Action<string> Log { get; set; }
        public IChapter3Wallet Wallet { get; set; }
        public IChapter3DeliveryWorld DeadDropWorld { get; set; }
        internal Func<Release1HoldRoomSnapshot> StorageRoomReader { get; set; }
        internal Func<Release1WorldPoint> StorageRoomMarker { get; set; }
        internal Chapter3StorageFeature Storage { get; set; }
        internal IHoldRoomWorld CashWorld { get; set; }
        internal Chapter3CashFeature Cash { get; set; }
        internal IProductionActivityWorld ShutdownWorld { get; set; }
        internal Chapter3ShutdownFeature Shutdown { get; set; }
        public IChapter3WarehouseAcquisition WarehouseAcquisition { get; set; }
        public IChapter3WarehouseCapacity WarehouseCapacity { get; set; }
        public IFishWarehouseStaffReturnBannerSender StaffReturnBannerSender { get; set; }
        public Func<Release1ChiefProtectionSnapshot> ProtectionSnapshot { get; set; }
        public IRelease1ChiefProtectionQa ChiefProtectionQa { get; set; }
        public OcOfficerRosterService OfficerRoster { get; set; }
        public IRelease1ChiefForcedWantedQa ChiefForcedWantedQa { get; set; }
        /// <summary>
        /// The default counts seconds since system start: Environment.TickCount64 is in
        /// milliseconds, so a reading of 90,500 becomes 90.5f.
        /// </summary>
        public Func<float> ArthurClock { get; set; } = static () => Environment.TickCount64 / 1000f;
        public string BoundDropGuid { get; set; }
        public IRelease1SmallCourtesyDropSubscription DropSubscription { get; set; }
        /// <summary>
        /// A value of -1 means no slot is locked. Any real index is zero or greater.
        /// </summary>
        public int LockedSlotIndex { get; set; } = -1;
        public string LockedDropGuid { get; set; }
        public OnceLog LoggedDeliveryHolds { get; set; }
        public int? UnfrozenQuestLoggedJobId { get; set; }
        public Chapter3DeliveryFeature.Chapter3PendingRemoval PendingRemoval { get; set; }
        public IChapter3ProductionDemandWorld DemandWorld { get; set; }
        public IReadOnlyList<Chapter3DemandStationSnapshot> DemandStationBaseline { get; set; }
        public string DemandHoldKey { get; set; }
        /// <summary>
        /// Uses the same -1 sentinel as LockedSlotIndex, kept separately for the demand hold.
        /// </summary>
        public int DemandLockedSlotIndex { get; set; } = -1;
        public bool DemandLockerNameReceiptLogged { get; set; }
        public bool ForceNextEmergencyOffer { get; set; }
        public Chapter3State State { get; set; }
        public Chapter3State SaveSnapshot { get; set; }
        public Chapter3RuntimePhase Phase { get; set; }
        public bool Disposed { get; set; }
        public string QuarantinedRawContents { get; set; }
        public int? LastOvernightLineElapsedDay { get; set; }
        public bool LoadBuildArmed { get; set; }
        public bool UnsettledBuildNotified { get; set; }
        public IChapter3ArthurWorld ArthurWorld { get; set; }
        public IChapter3HqPresence HqPresence { get; set; }
        public Chapter3ArthurVisitPump ArthurPump { get; set; }
        /// <summary>
        /// Starting at negative infinity means any finite clock reading minus this value is
        /// positive infinity, so the first elapsed-time comparison always counts as long ago.
        /// </summary>
        public float LastVisitTickAt { get; set; } = float.NegativeInfinity;
        public IChapter3ArthurVisitConditions VisitConditions { get; set; }
        public IChapter3BeatProbeWorld BeatProbeWorld { get; set; }
        public Chapter3BeatInvincibleProbe BeatInvincible { get; set; }
        public IChapter3BeatingWorld BeatingWorld { get; set; }
        public IChapter3BeatingHq BeatingHq { get; set; }
        public Chapter3ArthurBeating Beating { get; set; }
        public IChapter3ArthurPhone ArthurPhone { get; set; }
        public Chapter3ArthurFeature.Chapter3ArthurVisitProgress VisitProgress { get; set; }
        public string LastVisitStartFailure { get; set; }
        // Reads the canonical elapsed-minute clock once. Missing or non-finite or negative
        // readings report falsy - callers fail closed.
        internal bool TryReadCanonicalMinutesLocked(out double totalMinutes)
        {
            // The out value is zeroed before any return, so a false result always comes with 0.
            totalMinutes = 0;
            // A single read into a local keeps the null check and the call on the same instance,
            // even if the property is reassigned in between.
            IChapter3DeliveryWorld world = DeadDropWorld;
            if (world is null)
            {
                return false;
            }

            try
            {
                // Three separate rejections: a status other than Ready, NaN or infinity, and
                // negative values. For example, a Ready reading of -1.0 still returns false and
                // leaves totalMinutes at 0.
                if (world.TryReadCanonicalTotalMinutes(out double reading) != Release1SmallCourtesyWorldReadStatus.Ready
                    || !double.IsFinite(reading)
                    || reading < 0)
                {
                    return false;
                }

                totalMinutes = reading;
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal bool PresentationCommandReady(out int chapterDay)
        {
            chapterDay = 0;
            // Presentation commands need all three: the context is not disposed, the phase is
            // Active, and a state is loaded.
            if (Disposed || Phase != Chapter3RuntimePhase.Active || State is null)
            {
                return false;
            }

            // Converts the last processed elapsed day into a chapter day. A null result means that
            // elapsed day maps to no chapter day, so the command is not ready.
            int? day = State.ChapterDayAt(State.LastProcessedElapsedDay);
            if (!day.HasValue)
            {
                return false;
            }

            chapterDay = day.Value;
            return true;
        }

        /// <summary>
        /// A missing wallet and a throwing wallet both give Unavailable, so callers cannot tell
        /// them apart from the result. Only a throw is logged.
        /// </summary>
        internal Chapter3WalletDebit DebitLocked(int amount)
        {
            IChapter3Wallet wallet = Wallet;
            if (wallet is null)
            {
                return Chapter3WalletDebit.Unavailable;
            }

            try
            {
                // The result of TryDebit is passed through unchanged, so any insufficient-funds
                // outcome is decided by the wallet itself.
                return wallet.TryDebit(amount);
            }
            catch (Exception failure)
            {
                Log($"Chapter 3 wallet debit faulted: {failure.GetType().Name}");
                return Chapter3WalletDebit.Unavailable;
            }
        }

        /// <summary>
        /// Same as the single-argument overload, except that maximum is handed to the wallet's
        /// two-argument TryDebit.
        /// </summary>
        internal Chapter3WalletDebit DebitLocked(int amount, int maximum)
        {
            IChapter3Wallet wallet = Wallet;
            if (wallet is null)
            {
                return Chapter3WalletDebit.Unavailable;
            }

            try
            {
                return wallet.TryDebit(amount, maximum);
            }
            catch (Exception failure)
            {
                // Non-message category: an implementation exception may carry secret text and must never reach public logs.
                Log($"Chapter 3 wallet debit faulted: {failure.GetType().Name}");
                return Chapter3WalletDebit.Unavailable;
            }
        }

        /// <summary>
        /// Mirrors DebitLocked for credits: a missing wallet or an exception gives
        /// Chapter3WalletCredit.Unavailable.
        /// </summary>
        internal Chapter3WalletCredit CreditLocked(int amount)
        {
            IChapter3Wallet wallet = Wallet;
            if (wallet is null)
            {
                return Chapter3WalletCredit.Unavailable;
            }

            try
            {
                return wallet.TryCredit(amount);
            }
            catch (Exception failure)
            {
                // Only the exception type name goes to the log, following the same rule as the
                // debit path.
                Log($"Chapter 3 wallet credit faulted: {failure.GetType().Name}");
                return Chapter3WalletCredit.Unavailable;
            }
        }

        /// <summary>
        /// Passes maximum through to the wallet's two-argument TryCredit. The null and exception
        /// handling is the same as the single-argument overload.
        /// </summary>
        internal Chapter3WalletCredit CreditLocked(int amount, int maximum)
        {
            IChapter3Wallet wallet = Wallet;
            if (wallet is null)
            {
                return Chapter3WalletCredit.Unavailable;
            }

            try
            {
                return wallet.TryCredit(amount, maximum);
            }
            catch (Exception failure)
            {
                Log($"Chapter 3 wallet credit faulted: {failure.GetType().Name}");
                return Chapter3WalletCredit.Unavailable;
            }
        }

        // Fail-closed ownership read.
        internal bool ReadOwnership()
        {
            // With no ownership service, the warehouse counts as unowned.
            if (Ownership is null)
            {
                return false;
            }

            try
            {
                return Ownership.IsOwned();
            }
            catch (Exception failure)
            {
                // This path reports through the static OrganizedCrimeLog.Warning rather than the
                // Log delegate, and still returns unowned.
                OrganizedCrimeLog.Warning($"Chapter 3 warehouse ownership read faulted; treating the warehouse as unowned: {failure.Message}");
                return false;
            }
        }

        // Whole weeks of chapter-elapsed days.
        internal static int WeekIndexAt(int elapsedDays)
        {
            // Integer division truncates toward zero. Days 0 to 6 are week 0, day 7 is week 1 and
            // day 13 is still week 1.
            return elapsedDays / 7;
        }

        internal static string FormatEffect(Chapter3JobEffect effect)
        {
            // Patterns are tried in order against the runtime type, and any effect type not listed
            // prints its type name.
            return effect switch
            {
                Chapter3OfferCreatedEffect created => FormatOfferCreated(created.Offer),
                Chapter3OfferExpiredEffect expired => $"Chapter 3 offer expired: {expired.Offer.JobType}; refusal streak {expired.RefusalStreak}",
                Chapter3NellHintEffect hint => $"Chapter 3 refusal streak {hint.RefusalStreak}: Nell hint",
                Chapter3ArthurCooperationVisitEffect arthur => $"Chapter 3 refusal streak {arthur.RefusalStreak}: Arthur cooperation visit",
                Chapter3JobCompletedEffect completed => completed.Succeeded
                    ? $"Chapter 3 job {completed.JobId} completed: {completed.JobType}"
                    : $"Chapter 3 job {completed.JobId} failed: {completed.JobType}",
                Chapter3MakeGoodRequiredEffect required => $"Chapter 3 make-good required: job {required.JobId} {required.JobType}, reference amount ${required.ReferenceAmount:N0}",
                Chapter3DeadlineExtendedEffect extended => $"Chapter 3 deadline extended: job {extended.JobId}, new deadline day {extended.NewDeadlineDay}, cost ${extended.Cost:N0}",
                _ => $"Chapter 3 job effect: {effect.GetType().Name}",
            };
        }

        internal static string FormatOfferCreated(Chapter3JobOffer offer)
        {
            // Emergency-supply offers show a brick count worked out from the reward by
            // Chapter3JobTuning.BricksForReward, and label the dollar figure as nominal. A null
            // ProductName prints as "the product".
            return offer.JobType == Chapter3JobType.EmergencySupply
                ? $"Chapter 3 offer: {offer.JobType}, {Chapter3JobTuning.BricksForReward(offer.Reward)} bricks of {offer.ProductName ?? "the product"} (nominal ${offer.Reward:N0}), respond by day {offer.RespondByDay}"
                : $"Chapter 3 offer: {offer.JobType}, reward ${offer.Reward:N0}, respond by day {offer.RespondByDay}";
        }

        internal static string FormatLedgerEffect(Chapter3MakeGoodEffect effect)
        {
            // The make-good source is turned into words by Chapter3MakeGoods.DescribeSource.
            // Warning and beating effects print only the make-good id.
            return effect switch
            {
                Chapter3MakeGoodOpenedEffect opened => $"Chapter 3 make-good opened: {Chapter3MakeGoods.DescribeSource(opened.MakeGood.Source)}, ${opened.MakeGood.Amount:N0}, due day {opened.MakeGood.DueDay}",
                Chapter3MakeGoodOverdueEffect overdue => $"Chapter 3 make-good {overdue.MakeGood.Id} overdue: ${overdue.MakeGood.Amount:N0} unpaid past day {overdue.MakeGood.DueDay}",
                Chapter3WarningDueEffect warning => $"Chapter 3 make-good {warning.MakeGood.Id}: Arthur warning due",
                Chapter3BeatingDueEffect beating => $"Chapter 3 make-good {beating.MakeGood.Id}: Arthur beating due",
                Chapter3MakeGoodPaidEffect paid => $"Chapter 3 make-good {paid.MakeGood.Id} paid: ${paid.MakeGood.Amount:N0}",
                _ => $"Chapter 3 make-good effect: {effect.GetType().Name}",
            };
        }

        internal static string FormatCutEffect(Chapter3WeeklyCutEffect effect)
        {
            // The due and missed lines both print GraceUntilDay. The paid line prints only the
            // week and the amount.
            return effect switch
            {
                Chapter3WeeklyCutDueEffect due => $"Chapter 3 weekly cut due: week {due.Cut.WeekIndex}, ${due.Cut.Amount:N0}, grace until day {due.Cut.GraceUntilDay}",
                Chapter3WeeklyCutPaidEffect paid => $"Chapter 3 weekly cut paid: week {paid.Cut.WeekIndex}, ${paid.Cut.Amount:N0}",
                Chapter3WeeklyCutMissedEffect missed => $"Chapter 3 weekly cut missed: week {missed.Cut.WeekIndex}, ${missed.Cut.Amount:N0} unpaid past day {missed.Cut.GraceUntilDay}",
                _ => $"Chapter 3 weekly cut effect: {effect.GetType().Name}",
            };
        }

        internal static string DescribeVisitKind(Chapter3ArthurVisitKind kind)
        {
            // Any kind other than Beating or Cooperation, including an undefined enum value, is
            // described as "warning".
            return kind switch
            {
                Chapter3ArthurVisitKind.Beating => "beating",
                Chapter3ArthurVisitKind.Cooperation => "cooperation",
                _ => "warning",
            };
        }

    }
}
