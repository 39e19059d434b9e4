/*
 * Runs the Chief's ledger on the host each frame. It loads the save's record once, drains observed
 * events, asks the pure rules in Release1ChiefLedger for decisions, stores each next record and
 * carries out its action: phone lines, the lockdown, checkpoints and the forced wanted level.
 * Record is always replaced and never changed in place; a new reference marks it dirty, and
 * OnSaveStart writes it. OnPreLoad must run between saves to release the lockdown and clear
 * per-save state. Payments first enter a paying state, then charge the wallet, then settle or
 * abandon. Lines wait in an outbox until Present can send them along with the one current
 * decision.
 */
using OrganizedCrime.Chief;
using OrganizedCrime.Core.Time;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>Outcome of a payment to, or a refusal of, the Chief.</summary>
public enum Release1ChiefPaymentStatus
{
    Paid,
    Declined,
    NothingDue,
    Refused,
    Unaffordable,
    WalletFailed,
    /// <summary>
    /// Returned while the ledger is not loaded, or, for a payment, while the clock cannot be read.
    /// </summary>
    NotReady
}

/// <summary>
/// Drives Chief Campbell's ledger on the host: it opens a demand each chapter week, charges one
/// late fee a day while unpaid, engages the lockdown when heat rises on an unpaid debt and lifts
/// it on payment or when heat cools, offers and sells protection, and at night under an old
/// unpaid lockdown makes the player wanted. Every rule is in <see cref="Release1ChiefLedger"/>;
/// this class reads the world, applies the ledger's decision and carries out its action.
/// </summary>
public sealed class Release1ChiefService : IRelease1ChiefProtectionQa, IRelease1ChiefForcedWantedQa
{
    private readonly IChiefWorld _world;
    private readonly LocalPressureChiefObserver? _observer;
    private readonly Release1ChiefLedgerReader _reader;
    private readonly Release1ChiefLedgerWiper _wiper;
    private readonly Release1ChiefEpochReader _epochs;
    private readonly Action<string> _log;
    private readonly Func<int> _readSuccessfulJobs;
    private readonly IRelease1ProtectionCheckpointWorld? _checkpoints;
    private readonly Func<int, int?> _chapterDay;
    private readonly Func<bool> _currentHost;
    private readonly IChapter3PlayerExposureReader? _exposure;
    private readonly IChapter3CurfewReader _curfew;
    private readonly IChapter3WantedWriter? _wanted;
    private readonly IChapter3ForcedWantedDispatch _dispatch;
    private readonly IChapter3PursuitHold _pursuit;
    private readonly Func<Release1TransitionKind, string, bool>? _recordReceipt;
    private readonly IRelease1NativePresentation? _native;
    /// <summary>
    /// Lines waiting for the phone, in the order spoken. Present removes each one only after the
    /// phone has taken it.
    /// </summary>
    private readonly Queue<string> _outbox = new();
    /// <summary>
    /// Id of the decision now on the phone. It is null when none is shown or when the player has
    /// taken it off.
    /// </summary>
    private string? _shownDecision;
    private string? _playerId;
    private string? _saveFolder;
    /// <summary>
    /// Set whenever Apply stores a new record reference; cleared only by a successful save, so a
    /// failed save is tried again at the next one.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Whether this frame held the forced pursuit. It is only reported in the forced-wanted
    /// snapshot.
    /// </summary>
    private bool _held;
    /// <summary>
    /// Set when the ledger cannot be read. It stops every rule until OnPreLoad clears it.
    /// </summary>
    private bool _refused;
    /// <summary>
    /// The last pursuit timings read while a forced pursuit was held; they are kept for the
    /// snapshot.
    /// </summary>
    private float? _timeSinceSighted;
    private float? _searchTime;

    internal Release1ChiefService(
        IChiefWorld world,
        LocalPressureChiefObserver? observer,
        Release1ChiefLedgerReader reader,
        Release1ChiefLedgerWiper wiper,
        Release1ChiefEpochReader epochs,
        Action<string> log,
        Func<int> readSuccessfulJobs,
        IRelease1ProtectionCheckpointWorld? checkpointWorld,
        Func<int, int?> chapterDayForAbsoluteDay,
        Func<bool> currentHost,
        IChapter3PlayerExposureReader? wantedReader,
        IChapter3CurfewReader curfewReader,
        IChapter3WantedWriter? wantedWriter,
        IChapter3ForcedWantedDispatch forcedWantedDispatch,
        IChapter3PursuitHold pursuitHold,
        Func<Release1TransitionKind, string, bool>? recordReceipt = null,
        IRelease1NativePresentation? native = null)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _observer = observer;
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _wiper = wiper ?? throw new ArgumentNullException(nameof(wiper));
        _epochs = epochs ?? throw new ArgumentNullException(nameof(epochs));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // Missing callbacks default to no jobs, no chapter day and not host, which leaves the
        // Chief idle.
        _readSuccessfulJobs = readSuccessfulJobs ?? (() => 0);
        _checkpoints = checkpointWorld;
        _chapterDay = chapterDayForAbsoluteDay ?? (_ => null);
        _currentHost = currentHost ?? (() => false);
        _exposure = wantedReader;
        _curfew = curfewReader;
        _wanted = wantedWriter;
        _dispatch = forcedWantedDispatch;
        _pursuit = pursuitHold;
        _recordReceipt = recordReceipt;
        _native = native;
    }

    /// <summary>Null until a save's ledger is loaded on the host.</summary>
    public Release1ChiefRecord? Record { get; private set; }

    /// <summary>
    /// False when there is no record or no usable clock.
    /// </summary>
    public bool IsProtected() =>
        Record is { } record && TryReadNow(out double now) && Release1ChiefLedger.IsProtected(record, Today(now));

    public LocalPressureTier? ReadTier() => _playerId is null ? null : _reader.ReadTier(_playerId);

    /// <summary>Null while the ledger or the clock is unknown, so a sweep never takes "unknown" as unprotected.</summary>
    public bool? ReadSweepProtection() => Record is null || !TryReadNow(out _) ? null : IsProtected();

    public bool ReadLockdownEngaged() => Record?.LockdownEngaged ?? false;

    public Release1ChiefProtectionSnapshot ReadProtectionSnapshot() =>
        new(Record?.ProtectionOffered ?? false, Record?.ProtectedUntilDay, IsProtected());

    internal void OnPreLoad()
    {
        // The game's lockdown gate is process-wide: a lockdown belongs to the save it was engaged in.
        if (Record is { LockdownEngaged: true })
            _world.TryReleaseLockdown(out _);
        // Clearing the record makes the next host Update load the new save's ledger.
        Record = null;
        _playerId = null;
        _saveFolder = null;
        _dirty = false;
        _refused = false;
        // The phone is reset with the load, so lines and the decision are sent afresh for the next save.
        _outbox.Clear();
        _shownDecision = null;
    }

    /// <summary>
    /// Writes only a loaded, dirty record. When the store is missing or refuses the write, _dirty
    /// stays set so the next save tries again.
    /// </summary>
    internal void OnSaveStart()
    {
        if (Record is null || !_dirty || _playerId is null)
            return;
        var store = Release1ChiefStateStore.TryCreate(_saveFolder);
        if (store is not null && store.TrySave(_playerId, Record, out string message))
            _dirty = false;
        else
            _log("Chief Campbell's ledger was not saved: " + (store is null ? "no save folder." : "the store refused it."));
    }

    /// <summary>One host frame: load the ledger if needed, then run every rule once.</summary>
    internal void Update()
    {
        // Clients and frames without a finite clock do nothing. The order below matters: events
        // first, then time-based rules, then the phone.
        if (!_currentHost() || !TryReadNow(out double now))
            return;
        // A refused ledger is read once per load: he stays away until the next one.
        if (Record is null && (_refused || !TryLoadRecord()))
            return;
        int today = Today(now);
        // Runs every frame while the lockdown is engaged; the ledger decides whether the stamp
        // changes.
        if (Record!.LockdownEngaged)
            Apply(Release1ChiefLedger.StampLockdownEngaged(Record, now));
        // Queued heat events are drained before the time rules, so a lockdown engaged or lifted by
        // them is seen in this same frame.
        while (_observer is not null && _observer.TryDequeue(out var queued))
            Observe(queued.Kind);
        // A demand opens once per chapter week. With the last collection on chapter day 10 and
        // today on day 14, 14/7 = 2 > 10/7 = 1, so it is due; on day 13 with the last on day 7 it
        // is 1 against 1, so it is not. No collection yet counts as 0, so the first is due on
        // chapter day 7.
        if (_chapterDay(today) is int chapterDay && chapterDay >= 7 && chapterDay / 7 > (Record.LastCollectionDay ?? 0) / 7)
        {
            Apply(Release1ChiefLedger.Observe(Record with { LastCollectionDay = chapterDay }, Release1ChiefObservedEvent.CollectionDue));
            _dirty = true;
        }

        // The late fee runs before the protection rules, so a demand that is still unpaid after it
        // keeps protection refused.
        Apply(Release1ChiefLedger.ChargeLateFee(Record, today));
        if (_readSuccessfulJobs() >= Release1ChiefProtection.OfferSuccessfulJobs)
            Apply(Release1ChiefLedger.OfferProtection(Record));
        Apply(Release1ChiefLedger.WarnProtectionEnding(Record, today));
        Apply(Release1ChiefLedger.NoticeProtectionLapse(Record, today));
        // Checkpoints follow the lapse notice, so they come back in the same frame that the cover
        // ends.
        KeepCheckpointsForCover(today);
        Apply(Release1ChiefLedger.WarnForcedWanted(Record, now));
        RunForcedWanted(now);
        // The phone goes last, so this frame's lines and decision reach it now.
        Present(today);
    }

    /// <summary>Pays the open demand at its round's price; a payment that fails goes back to the open demand.</summary>
    public Release1ChiefPaymentStatus TryPayDemand(out string reason)
    {
        if (Record is null || !TryReadNow(out double now))
            return Refuse(Release1ChiefPaymentStatus.NotReady, "the Chief's ledger is not loaded.", out reason);
        if (!Release1ChiefLedger.IsUnpaid(Record))
            return Refuse(Release1ChiefPaymentStatus.NothingDue, "nothing is owed.", out reason);
        // The price comes from the round before any state changes, and the same price is charged
        // and reported.
        int price = Release1ChiefDemandLadder.For(Record.DemandRound);
        // The paying state and its revision bump come before the wallet is touched. The effect id
        // then uses the new revision, so each attempt is distinct: round 2 at revision 8 pays
        // under id (2, 9).
        Apply(Record with { State = Release1ChiefState.Paying, Revision = Record.Revision + 1 }, Release1ChiefAction.None);
        (int round, long revision) = (Record.DemandRound, Record.Revision);
        var charged = TryCharge(price, Release1ChiefEffect.EffectId(round, revision), out reason);
        // Unaffordable, unreadable or refused wallets all return the ledger to the open demand and
        // report their own status.
        if (charged != Release1ChiefPaymentStatus.Paid)
        {
            Apply(Release1ChiefLedger.AbandonUnappliedPayment(Record));
            return charged;
        }

        Apply(Release1ChiefLedger.Settle(Record));
        RecordReceipt(Release1TransitionKind.ChiefPaymentAccepted, Release1ChiefEffect.NativeReceiptId(round, revision));
        // After settling, the wiper is called for the player; a record without a player id skips
        // it.
        if (_playerId is not null)
            _wiper.TryWipe(_playerId);
        reason = $"paid ${price}.";
        return Release1ChiefPaymentStatus.Paid;
    }

    /// <summary>
    /// Needs no clock. The ledger's action alone tells a real decline from a call with nothing
    /// open.
    /// </summary>
    public Release1ChiefPaymentStatus TryDecline(out string reason)
    {
        if (Record is null)
            return Refuse(Release1ChiefPaymentStatus.NotReady, "the Chief's ledger is not loaded.", out reason);
        var decision = Release1ChiefLedger.Decline(Record);
        Apply(decision);
        reason = decision.Action == Release1ChiefAction.ReplyDeclined ? "declined." : "no open demand to decline.";
        return decision.Action == Release1ChiefAction.ReplyDeclined ? Release1ChiefPaymentStatus.Declined : Release1ChiefPaymentStatus.NothingDue;
    }

    /// <summary>Buys a week of cover; refused while a demand is unpaid, before the offer, or past the banked limit.</summary>
    public Release1ChiefPaymentStatus TryBuyProtection(out string reason)
    {
        if (Record is null || !TryReadNow(out double now))
            return Refuse(Release1ChiefPaymentStatus.NotReady, "the Chief's ledger is not loaded.", out reason);
        int today = Today(now);
        if (Release1ChiefLedger.IsUnpaid(Record))
        {
            Apply(Release1ChiefLedger.RefuseProtectionWhileUnpaid(Record));
            return Refuse(Release1ChiefPaymentStatus.Refused, "settle the demand first.", out reason);
        }

        // Also refused while a demand or protection payment is already under way, so two purchases
        // cannot overlap.
        if (!Record.ProtectionOffered || Record.State is Release1ChiefState.Paying or Release1ChiefState.PayingProtection)
            return Refuse(Release1ChiefPaymentStatus.Refused, "protection is not on offer.", out reason);
        // Cover is sold only in whole purchases: banked room smaller than one purchase refuses the
        // sale.
        if (Release1ChiefLedger.ProtectionRoom(Record, today) < Release1ChiefProtection.CoverDaysPerPurchase)
            return Refuse(Release1ChiefPaymentStatus.Refused, $"cover is banked to the {Release1ChiefProtection.MaxBankedDays}-day limit.", out reason);
        Apply(Record with { State = Release1ChiefState.PayingProtection, Revision = Record.Revision + 1 }, Release1ChiefAction.None);
        (int purchase, long revision) = (Record.ProtectionPurchases + 1, Record.Revision);
        var charged = TryCharge(
            Release1ChiefProtection.ProtectionWeeklyPrice,
            Release1ChiefProtection.EffectId(purchase, revision),
            out reason);
        if (charged == Release1ChiefPaymentStatus.Paid)
        {
            RecordReceipt(Release1TransitionKind.ChiefProtectionAccepted, Release1ChiefProtection.NativeReceiptId(purchase, revision));
            // The count is raised before the ledger applies the purchase, and the reason below
            // reads the extended cover day from the new record.
            Apply(Release1ChiefLedger.ApplyProtectionPurchase(Record with { ProtectionPurchases = Record.ProtectionPurchases + 1 }, today));
            reason = $"covered until day {Record.ProtectedUntilDay}.";
        }

        // Paid or not, the purchase step ends; the ledger puts the state back where it was.
        Apply(Release1ChiefLedger.AbandonUnappliedProtectionPayment(Record));
        // Checkpoints are updated at once, so new cover takes them down before the next frame.
        KeepCheckpointsForCover(today);
        return charged;
    }

    /// <summary>
    /// Succeeds whenever a record exists; the message tells a new offer from a repeat.
    /// </summary>
    public Chapter3QaResult QaProtectionOffer()
    {
        if (Record is null)
            return new(false, "protection offer refused: no Chief record.");
        var decision = Release1ChiefLedger.OfferProtection(Record);
        Apply(decision);
        return new(true, decision.Action == Release1ChiefAction.OfferProtection ? "protection offered." : "protection was already offered.");
    }

    public Chapter3QaResult QaProtectionLapse()
    {
        if (Record is null || !TryReadNow(out double now))
            return new(false, "protection lapse refused: no Chief record or clock.");
        if (Record.ProtectedUntilDay is null)
            return new(false, "protection lapse refused: not covered.");
        int today = Today(now);
        // Brings the cover end forward to today at the latest (cover until day 20 on day 15
        // becomes 15), then lets the normal lapse rule and the checkpoint restore run.
        Apply(Release1ChiefLedger.NoticeProtectionLapse(Record with { ProtectedUntilDay = Math.Min(today, Record.ProtectedUntilDay.Value) }, today));
        KeepCheckpointsForCover(today);
        return new(true, "protection lapsed.");
    }

    public Release1ChiefProtectionSnapshot QaProtectionSnapshot() => ReadProtectionSnapshot();

    /// <summary>Backdates the lockdown's engage stamp so the forced-wanted age can be reached at once.</summary>
    public Chapter3QaResult QaLockdownAge(double hours)
    {
        if (Record is not { LockdownEngaged: true } || !TryReadNow(out double now) || !double.IsFinite(hours) || hours < 0)
            return new(false, "lockdown age refused: no engaged lockdown, no clock, or a bad age.");
        // Example: at 600 minutes with hours = 2, the stamp becomes 600 - 120 = 480.
        Apply(Record with { LockdownEngagedAtMinutes = now - hours * 60d, Revision = Record.Revision + 1 }, Release1ChiefAction.None);
        return new(true, $"lockdown aged to {hours:0.##} h.");
    }

    /// <summary>
    /// Fields read as null where the clock, curfew or exposure cannot be read. The lockdown age is
    /// in hours since the engage stamp.
    /// </summary>
    public Release1ChiefForcedWantedSnapshot QaForcedWantedSnapshot()
    {
        bool clock = TryReadNow(out double now);
        Chapter3ForcedWantedTrigger trigger = ReadTrigger(now);
        Release1ChiefRecord? record = Record;
        return new Release1ChiefForcedWantedSnapshot(
            record is not null,
            record?.LockdownEngaged ?? false,
            clock && record?.LockdownEngagedAtMinutes is double at ? (now - at) / 60d : null,
            record is not null && Release1ChiefLedger.IsForcedWantedWarned(record),
            _curfew.TryReadActive(out bool curfew) ? curfew : null,
            trigger.PursuitLevel is null ? null : trigger.Outdoors,
            IsProtected(),
            trigger.PursuitLevel,
            record?.LastForcedWantedNight,
            record?.ForcedWantedFires ?? 0,
            record?.ForcedWantedDispatches ?? 0,
            record?.ForcedWantedDispatchRefusals ?? 0,
            record is not null && clock && Release1ChiefLedger.IsForcedWantedArmed(record, now, IsProtected()),
            _held,
            _timeSinceSighted,
            _searchTime,
            trigger.Arrested);
    }

    /// <summary>Engages or lifts the lockdown by hand, through the world as a heat rise or cool would.</summary>
    public Chapter3QaResult QaSetLockdown(bool on)
    {
        // Engaging goes straight to the world, without an announcement. Lifting goes through the
        // cooling rule, so the reply is successful only if the engaged flag really changed.
        if (Record is null)
            return new(false, "lockdown refused: no Chief record.");
        if (on == Record.LockdownEngaged)
            return new(true, $"lockdown already {(on ? "on" : "off")}.");
        if (on)
            EngageLockdown();
        else
            Apply(Release1ChiefLedger.CoolBelowWatched(Record));
        return new(Record.LockdownEngaged == on, $"lockdown {(Record.LockdownEngaged ? "on" : "off")}.");
    }

    /// <summary>
    /// A context that is not ready returns false without setting _refused, so the load is tried
    /// again next frame. Only a missing or refusing store blocks the save.
    /// </summary>
    private bool TryLoadRecord()
    {
        if (_world.TryReadContext(out var context) != Release1SmallCourtesyWorldReadStatus.Ready || context is null)
            return false;
        var store = Release1ChiefStateStore.TryCreate(context.ActiveSaveFolder);
        if (store is null || !store.TryLoad(context.PlayerId, out var loaded, out string message))
        {
            _log("Chief Campbell's ledger could not be read; he stays away this session.");
            _refused = true;
            return false;
        }

        _playerId = context.PlayerId;
        _saveFolder = context.ActiveSaveFolder;
        // A save with no ledger starts a fresh Adopted record and is marked dirty, so the first
        // save writes it.
        Record = loaded ?? new Release1ChiefRecord { State = Release1ChiefState.Adopted };
        _dirty = loaded is null;
        // A lockdown saved as engaged is put back on the game, which starts every load without one.
        if (Record.LockdownEngaged && _world.TryEngageLockdown(out string reason) != Release1SmallCourtesyWorldMutationStatus.Applied)
            _log($"Chief Campbell's saved lockdown was not re-engaged: {reason}");
        return true;
    }

    private void Observe(Release1ChiefObservedEvent kind)
    {
        // Cooling has its own ledger rule; every other event goes through Observe.
        if (kind == Release1ChiefObservedEvent.CooledBelowWatched)
            Apply(Release1ChiefLedger.CoolBelowWatched(Record!));
        else
            Apply(Release1ChiefLedger.Observe(Record!, kind));
    }

    private void Apply(Release1ChiefDecision decision) => Apply(decision.Next, decision.Action);

    /// <summary>Keeps the new record and carries out its action in the world.</summary>
    private void Apply(Release1ChiefRecord next, Release1ChiefAction action)
    {
        if (!ReferenceEquals(next, Record))
            _dirty = true;
        Record = next;
        switch (action)
        {
            case Release1ChiefAction.None:
                return;
            case Release1ChiefAction.AnnounceLockdown:
                // The line is spoken before the world is asked, so the announcement is queued even
                // when the engage is refused.
                Say("you were warned. Town is locked down until I'm paid.");
                EngageLockdown();
                return;
            case Release1ChiefAction.LiftPaid:
            case Release1ChiefAction.LiftCooled:
                // The world release is tried for both lift actions, and a refusal is not tried
                // again here.
                string detail = _world.TryReleaseLockdown(out string why) == Release1SmallCourtesyWorldMutationStatus.Applied ? "" : $" ({why})";
                Say(action == Release1ChiefAction.LiftPaid ? "pleasure doing business. The lockdown is over." : "things have quieted down. I'm lifting the lockdown." + detail);
                return;
            case Release1ChiefAction.OpenDemand:
                Say($"collection is due: ${Release1ChiefDemandLadder.For(next.DemandRound)}.");
                return;
            case Release1ChiefAction.ChargeLateFee:
                Say($"you're late. It's ${Release1ChiefDemandLadder.For(next.DemandRound)} now.");
                return;
            case Release1ChiefAction.RecordWatchLine:
                Say("people are starting to talk about you. Pay up before it gets worse.");
                return;
            case Release1ChiefAction.ReplyDeclined:
                Say("that's a mistake. The price only goes up.");
                return;
            case Release1ChiefAction.OfferProtection:
                Say($"you've been busy. For ${Release1ChiefProtection.ProtectionWeeklyPrice} a week my people look the other way.");
                return;
            case Release1ChiefAction.RefuseProtection:
                Say("settle what you owe first, then we talk protection.");
                return;
            case Release1ChiefAction.ApplyProtection:
                Say($"you're covered until day {next.ProtectedUntilDay}.");
                return;
            case Release1ChiefAction.WarnProtectionEnding:
                Say("your cover runs out tomorrow.");
                return;
            case Release1ChiefAction.NoticeProtectionLapse:
                Say("your cover has run out.");
                return;
            case Release1ChiefAction.WarnForcedWanted:
                Say("still nothing? Be off the streets at night, or my officers will find you.");
                return;
            case Release1ChiefAction.FireForcedWanted:
                Say("I warned you. They're coming.");
                return;
            default:
                return;
        }
    }

    private void EngageLockdown()
    {
        // The record is captured before the world call, and a refused engage is only logged,
        // leaving the record as it was.
        Release1ChiefRecord record = Record!;
        var status = _world.TryEngageLockdown(out string reason);
        if (status != Release1SmallCourtesyWorldMutationStatus.Applied)
        {
            _log($"Chief Campbell's lockdown was not engaged: {status} {reason}");
            return;
        }

        // A lockdown announced again while engaged keeps its first stamp, and with it its age.
        Apply(record with { LockdownEngaged = true, Revision = record.Revision + 1 }, Release1ChiefAction.None);
        // The stamp is set only when the clock can be read; otherwise the lockdown is marked
        // engaged without an age.
        if (TryReadNow(out double now))
            Apply(Release1ChiefLedger.StampLockdownEngaged(Record!, now));
    }

    /// <summary>While covered the game's checkpoints stay down; when cover ends they are put back as they were.</summary>
    private void KeepCheckpointsForCover(int today)
    {
        if (_checkpoints is null || Record is null)
            return;
        bool covered = Release1ChiefLedger.IsProtected(Record, today);
        // The enabled mask is saved once, when cover starts, and only if it was read and every
        // checkpoint was disabled. A saved mask stops this from running again.
        if (covered && Record.CheckpointMaskBeforeCover is null && _checkpoints.TryReadEnabled(out int mask) && _checkpoints.TryDisableAllCheckpoints())
            Apply(Record with { CheckpointMaskBeforeCover = mask, Revision = Record.Revision + 1 }, Release1ChiefAction.None);
        else if (!covered && Record.CheckpointMaskBeforeCover is int saved && _checkpoints.TryRestoreEnabled(saved))
            Apply(Record with { CheckpointMaskBeforeCover = null, Revision = Record.Revision + 1 }, Release1ChiefAction.None);
    }

    private void RunForcedWanted(double now)
    {
        Release1ChiefRecord record = Record!;
        // The night key allows the forced wanted level to fire at most once a night.
        int night = Release1ChiefLedger.ForcedWantedNightKey(now);
        if (record.LastForcedWantedNight != night &&
            Release1ChiefLedger.ShouldFireForcedWanted(record, now, ReadTrigger(now), IsProtected()) && _playerId is not null)
        {
            // A dispatch counts only if the wanted level was set, the session epochs were read,
            // and the dispatch came back Dispatched. The fire is recorded either way, with that
            // outcome.
            bool set = _wanted?.TrySetArresting(out _) == true;
            bool dispatched = set && _epochs.TryRead(out Guid session, out long load) &&
                _dispatch.TryDispatch(_playerId, session, load, $"chief-forced-wanted-n{night}", out var result) &&
                result?.State == NativeLawResponseResultState.Dispatched;
            Apply(Release1ChiefLedger.RecordForcedWantedFire(record, night, dispatched));
        }

        // The pursuit is held for the night it was forced: searching never runs out while the lockdown lasts.
        _held = false;
        if (Record!.LockdownEngaged && Record.LastForcedWantedNight == night &&
            _pursuit.TryRead(out int level, out float sighted, out float search) && level > 0)
        {
            _timeSinceSighted = sighted;
            _searchTime = search;
            // Nothing is written when the clamp leaves the value alone; otherwise the hold depends
            // on the write succeeding.
            float clamped = Release1ChiefLedger.ClampTimeSinceSighted(sighted, search);
            _held = clamped == sighted || _pursuit.TryWriteTimeSinceSighted(clamped);
        }
    }

    private Chapter3ForcedWantedTrigger ReadTrigger(double now)
    {
        Chapter3PlayerExposure? exposure = null;
        // Without an exposure reader or a successful read, the player counts as not outdoors, with
        // unknown pursuit and arrest. An unreadable curfew counts as inactive.
        bool read = _exposure?.TryRead(out exposure) == true;
        return new Chapter3ForcedWantedTrigger(
            _currentHost(),
            _curfew.TryReadActive(out bool curfew) && curfew,
            read && exposure!.Outdoors,
            read ? exposure!.PursuitLevel : null,
            Release1ChiefLedger.ForcedWantedNightKey(now),
            read ? exposure!.Arrested : null);
    }

    private Release1ChiefPaymentStatus TryCharge(int price, string effectId, out string reason)
    {
        // The wallet is checked, then debited; the effect id is kept only after the debit has been
        // applied.
        if (_world.TryReadCashBalance(out float cash) != Release1SmallCourtesyWorldReadStatus.Ready)
            return Refuse(Release1ChiefPaymentStatus.WalletFailed, "the wallet could not be read.", out reason);
        if (cash < price)
            return Refuse(Release1ChiefPaymentStatus.Unaffordable, $"${price} needed, ${cash:0} on hand.", out reason);
        if (_world.TryDebitCashBalance(-price, price) != Release1SmallCourtesyWorldMutationStatus.Applied)
            return Refuse(Release1ChiefPaymentStatus.WalletFailed, "the wallet refused the charge.", out reason);
        // Set directly rather than through Apply, so no action runs. The caller's next Apply
        // stores the record as usual.
        Record = Record! with { NativeEffectIds = Record.NativeEffectIds.Append(effectId).ToArray() };
        reason = $"charged ${price}.";
        return Release1ChiefPaymentStatus.Paid;
    }

    /// <summary>The story keeps each accepted payment's receipt; the ledger remembers which it accepted.</summary>
    private void RecordReceipt(Release1TransitionKind kind, string receiptId)
    {
        // With no callback, or one that returns false, the receipt is not recorded in the ledger.
        if (_recordReceipt?.Invoke(kind, receiptId) == true)
            Record = Record! with { AcceptedLogicalCorrelations = Record.AcceptedLogicalCorrelations.Append(receiptId).ToArray() };
    }

    /// <summary>
    /// The clock counts only when it reads as a finite number of minutes that is not negative.
    /// </summary>
    private bool TryReadNow(out double now) =>
        _world.TryReadCanonicalTotalMinutes(out now) == Release1SmallCourtesyWorldReadStatus.Ready && double.IsFinite(now) && now >= 0;

    /// <summary>
    /// Floor division: any minute count short of the next day boundary stays on the current day, so
    /// two and a half days of minutes is day 2.
    /// </summary>
    private static int Today(double now) => (int)Math.Floor(now / GameClock.MinutesPerDay);

    private void Say(string line)
    {
        _outbox.Enqueue(line);
        _log("Chief Campbell: " + line);
    }

    /// <summary>
    /// Sends the Chief's pending lines from his phone contact and keeps one decision on offer: pay
    /// or decline an open demand, or buy a week of cover once offered and affordable to bank.
    /// A line or decision the phone is not ready for is tried again next frame.
    /// </summary>
    private void Present(int today)
    {
        if (_native is null || _native.TryEnsureContact() != Release1NativePresentationStatus.Succeeded)
            return;
        // Lines are sent in order and stop at the first one the phone refuses, so order is kept
        // and the rest wait for the next frame.
        while (_outbox.Count > 0 && _native.TrySendMessage(Release1PlayerCopy.Normalize(_outbox.Peek())) == Release1NativePresentationStatus.Succeeded)
            _outbox.Dequeue();
        // A later line or a tap takes his replies off the thread: a decision still open (one he refused,
        // say, unpaid for) is offered again.
        if (_shownDecision is not null && _native.TryReadDecision(out var offered) == Release1NativePresentationStatus.Succeeded && offered is null)
            _shownDecision = null;
        Release1LabeledDecision? desired = DesiredDecision(today);
        // Decisions are compared by Id. The ids include the round, the declined state or the cover
        // end, so any change of these sends a new decision.
        if (desired?.Id == _shownDecision)
            return;
        // No wanted decision clears the phone. _shownDecision changes only on success, so a
        // failure is tried again next frame.
        var status = desired is null ? _native.TryClearDecision() : _native.TrySetLabeledDecision(desired);
        if (status == Release1NativePresentationStatus.Succeeded)
            _shownDecision = desired?.Id;
    }

    private Release1LabeledDecision? DesiredDecision(int today)
    {
        Release1ChiefRecord record = Record!;
        // A declined debt is still owed: it can be paid, but declined only while the demand is open.
        if (Release1ChiefLedger.IsUnpaid(record))
        {
            // A demand in round 3 shows as "chief-demand-r3" with both options while open, and as
            // "chief-demand-r3-declined" with only Pay after a decline.
            int price = Release1ChiefDemandLadder.For(record.DemandRound);
            bool open = record.State == Release1ChiefState.DemandOpen;
            var pay = new Release1LabeledDecisionOption($"Pay ${price}", () => TryPayDemand(out _));
            return new Release1LabeledDecision(
                open ? $"chief-demand-r{record.DemandRound}" : $"chief-demand-r{record.DemandRound}-declined",
                $"Chief Campbell wants ${price}.",
                open ? new[] { pay, new Release1LabeledDecisionOption("Decline", () => TryDecline(out _)) } : new[] { pay });
        }

        if (record.ProtectionOffered && !Release1ChiefLedger.IsUnpaid(record) &&
            Release1ChiefLedger.ProtectionRoom(record, today) >= Release1ChiefProtection.CoverDaysPerPurchase)
        {
            // The id follows the cover end, so after a purchase the offer is sent again for the
            // next week, or is withdrawn when the banked room is too small.
            return new Release1LabeledDecision(
                $"chief-protection-{record.ProtectedUntilDay?.ToString() ?? "none"}",
                "Chief Campbell offers a week of looking the other way.",
                new[] { new Release1LabeledDecisionOption($"Buy a week (${Release1ChiefProtection.ProtectionWeeklyPrice})", () => TryBuyProtection(out _)) });
        }

        return null;
    }

    /// <summary>
    /// Lets a guard set the caller's reason and return its status in one statement.
    /// </summary>
    private static Release1ChiefPaymentStatus Refuse(Release1ChiefPaymentStatus status, string text, out string reason)
    {
        reason = text;
        return status;
    }
}
