/*
 * Runs the host-side Chapter 3 raid. Each poll either advances a raid stored in the shared context
 * state or decides whether a new raid may start. To start, a raid must pass readiness, safety,
 * weekly-cap, ambiguity, census, restoration and away-from-site checks, in that order. It then
 * freezes a journal of planned slot takes, each with a per-container fingerprint total. Take
 * handles one locked slot at a time: it marks the slot Pending before removing stock and judges
 * the outcome only from a re-read container total, so a lost result is resolved on a later poll.
 * Journal changes go through Set, which bumps the state revision, and refusals are kept for Status
 * and reported only when their category changes.
 */
using System.Globalization;
using OrganizedCrime.Core.Time;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Chapter3;

/// <summary>
/// Fields hold only transient bookkeeping. The raid journal, the last success minute and the
/// revision live in the shared context state, so ResetTransient can clear fields without losing a
/// raid.
/// </summary>
internal sealed class Chapter3RaidFeature
{
    /// <summary>
    /// Refusal kinds. Refuse reports a message only when its kind differs from the last one
    /// reported, so a retrying poll does not repeat the same warning.
    /// </summary>
    private enum RefusalCategory
    {
        Suspended, Host, Clock, UnknownSite, Census, InProgress, Cooling,
        Expired, Window, Ambiguous, Sweep, Protection, Arrest, Cap, NoPlan,
        Restoration, Occupancy
    }

    private readonly Chapter3FeatureContext _ctx;
    private readonly IChapter3RaidWorld _world;
    private readonly IChapter3RaidSeizureWorld _seizure;
    private readonly Func<Chapter3RaidInput> _input;
    /// <summary>
    /// Called with a raid id; a true answer marks that raid's cooling as applied.
    /// </summary>
    private readonly Func<string, bool> _cooling;
    /// <summary>
    /// Asked about a raid already marked as cooled; only an explicit false makes Finish apply
    /// cooling again.
    /// </summary>
    private readonly Func<string, bool?>? _coolingApplied;
    private readonly Action<string> _report;
    private readonly Action<string> _seizureReport;
    /// <summary>
    /// Reasons already reported for the raid named by _seizureWarningRaid. ReportSeizure clears the
    /// set when the raid id changes.
    /// </summary>
    private readonly HashSet<string> _seizureWarnings = new(StringComparer.Ordinal);
    private string? _seizureWarningRaid;
    /// <summary>
    /// Tracks how long the player has been away from a site. ReadSite feeds it on every
    /// observation, and Take resets it when a pre-removal check fails.
    /// </summary>
    private readonly Chapter3RaidAwayTracker _away = new();
    /// <summary>
    /// Latest refusal text shown by Status. It is cleared when a raid starts or a queue request is
    /// accepted.
    /// </summary>
    private string? _lastRefusal;
    private RefusalCategory? _refusalKey;
    /// <summary>
    /// Evening for which _refusalKey is valid; automatic attempts reset the key when the evening
    /// changes.
    /// </summary>
    private long? _refusalEvening;
    /// <summary>
    /// True while the current attempt comes from Queue or a queued raid; Refuse copies it into
    /// _lastRefusalWasQa.
    /// </summary>
    private bool _attemptIsQa;
    private bool _lastRefusalWasQa;
    /// <summary>
    /// A QA raid waiting to start. A null code lets the planner pick the site, and the third value
    /// is both the start limit and the raid's deadline.
    /// </summary>
    private (string Code, bool ForceAway, double Evening)? _queued;
    /// <summary>
    /// Site chosen for this evening's automatic attempt, reused on later polls so the away timer
    /// keeps watching the same site.
    /// </summary>
    private string? _target;
    /// <summary>
    /// Day number last seen by PollLocked; a change clears _abandoned and _target.
    /// </summary>
    private long? _evening;
    /// <summary>
    /// Set by Abandon to stop automatic attempts until the day number changes.
    /// </summary>
    private bool _abandoned;
    /// <summary>
    /// Armed by SkipCap to bypass the cap and ambiguity holds. It stays armed until a slot is
    /// confirmed, Suspend or ResetTransient.
    /// </summary>
    private bool _skipCap;
    private bool _suspended;
    /// <summary>
    /// Id of a raid started with forceAway; Take ignores the away check for that raid only.
    /// </summary>
    private string? _forcedRaid;

    /// <summary>
    /// Span of both the weekly success cap and the ambiguous hold, in game minutes.
    /// </summary>
    internal const double WeekMinutes = 10_080d;
    /// <summary>
    /// Minute-of-day bounds of the automatic window: the start is inclusive and the end exclusive.
    /// </summary>
    internal const double WindowStart = 1_080d;
    internal const double WindowEnd = 1_380d;

    /// <summary>
    /// Both report sinks default to the organized-crime warning log. With a null coolingApplied,
    /// Finish treats cooling already marked as applied as settled.
    /// </summary>
    internal Chapter3RaidFeature(
        Chapter3FeatureContext context,
        IChapter3RaidWorld world,
        IChapter3RaidSeizureWorld seizure,
        Func<Chapter3RaidInput> input,
        Func<string, bool> cooling,
        Func<string, bool?>? coolingApplied = null,
        Action<string>? report = null,
        Action<string>? seizureReport = null)
    {
        _ctx = context;
        _world = world;
        _seizure = seizure;
        _input = input;
        _cooling = cooling;
        _coolingApplied = coolingApplied;
        _report = report ?? OrganizedCrimeLog.Warning;
        _seizureReport = seizureReport ?? OrganizedCrimeLog.Warning;
    }

    /// <summary>
    /// Any exception from the input source yields a non-host input with no data, which makes Ready
    /// false for that call.
    /// </summary>
    private Chapter3RaidInput ReadInput()
    {
        try { return _input(); }
        catch { return new Chapter3RaidInput(IsHost: false, null, null, null, null); }
    }

    /// <summary>
    /// Every later step requires this: not suspended, context not disposed, runtime and state phase
    /// both Active, and this side is the host.
    /// </summary>
    private bool Ready(Chapter3RaidInput input) =>
        !_suspended && !_ctx.Disposed && _ctx.Phase == Chapter3RuntimePhase.Active &&
        _ctx.State?.Phase == Chapter3Phase.Active && input.IsHost;

    /// <summary>
    /// Drops the queued raid with a QA refusal so the requester sees why, and also drops the
    /// forced-away marker and the cap skip. A raid already in state stays there and continues once
    /// Resume lifts the flag.
    /// </summary>
    internal void Suspend()
    {
        if (_queued is not null)
        {
            _attemptIsQa = true;
            Refuse("raid suspended for save/load", RefusalCategory.Suspended);
        }
        _suspended = true;
        // Resetting the tracker means the player must again be seen away for the full period after
        // the suspension.
        _away.Reset();
        _queued = null;
        _forcedRaid = null;
        _skipCap = false;
    }

    /// <summary>
    /// Only lifts the flag; the queue, cap skip and away timer stay as Suspend cleared them.
    /// </summary>
    internal void Resume() => _suspended = false;

    /// <summary>
    /// Clears every transient field, including refusal dedupe, but leaves the raid journal and the
    /// last success time in context state untouched.
    /// </summary>
    internal void ResetTransient()
    {
        _seizureWarningRaid = null;
        _seizureWarnings.Clear();
        _suspended = false;
        _away.Reset();
        _queued = null;
        _target = null;
        _evening = null;
        _abandoned = false;
        _skipCap = false;
        _forcedRaid = null;
        _lastRefusal = null;
        _refusalKey = null;
        _refusalEvening = null;
        _attemptIsQa = false;
        _lastRefusalWasQa = false;
    }

    internal Chapter3QaResult Queue(string? code, bool forceAway)
    {
        // Clearing the key makes every QA request report its refusal, even if the same category
        // was just reported.
        _refusalKey = null;
        _attemptIsQa = true;
        var input = ReadInput();
        if (!Ready(input))
            return QueueRefusal("active host Chapter 3 required",
                RefusalCategory.Host);
        // The pattern binds now only when minutes are present, so one refusal covers both a
        // missing and an invalid clock.
        if (input.Minutes is not { } now ||
            !Chapter3Sweep.ValidMinutes(now))
            return QueueRefusal("clock unavailable", RefusalCategory.Clock);
        if (code is not null)
        {
            IReadOnlyList<Chapter3RaidSite> sites;
            try
            {
                // Reads the census with the state's exclusions; any throw in this block ends in
                // the census refusal below.
                sites = _world.Read(Chapter3RaidExclusions.From(_ctx.State));
                // Unique census truth
                // precedes an unknown manual code so corruption is not advice.
                if (sites.Select(s => s.Code).Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count() != sites.Count)
                    return QueueRefusal("site census unavailable",
                        RefusalCategory.Census);
                var selected = sites.SingleOrDefault(s =>
                    s.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
                // An unknown site replies with the bare reason plus the sorted known codes instead
                // of the "raid refused:" text, though it is still recorded and reported through
                // Refuse.
                if (selected is null)
                    return QueueRefusal($"unknown site '{code}' (known: {
                        string.Join(", ", sites.Select(s => s.Code)
                            .OrderBy(s => s, StringComparer.Ordinal))})",
                        RefusalCategory.UnknownSite, preserveResponse: true);
                // Replaces the requested spelling with the census spelling, since ReadSite and
                // TryReadTotal compare codes ordinally.
                code = selected.Code;
            }
            catch
            {
                return QueueRefusal("site census unavailable",
                    RefusalCategory.Census);
            }
        }
        _lastRefusal = null;
        // Inside the window, the raid must start before that day's window end; outside it, the
        // raid gets a span the length of the window from now. Example: at minute-of-day 1200 the
        // deadline is the day's start plus 1380, and at minute-of-day 600 it is now plus 300.
        var minute = now % GameClock.MinutesPerDay;
        _queued = (code, forceAway, minute >= WindowStart && minute < WindowEnd
            ? Math.Floor(now / GameClock.MinutesPerDay) * GameClock.MinutesPerDay + WindowEnd
            : now + WindowEnd - WindowStart);
        // The queued path in PollLocked skips the window and tier tests, which is the bypass this
        // reply names.
        return new Chapter3QaResult(true, "raid now queued; QA: tier gate bypassed (current tier " + (input.Tier?.ToString() ?? "unknown") + "); protection, sweep, arrest, restoration and cap checks still apply.");
    }

    internal Chapter3QaResult SkipCap()
    {
        if (!Ready(ReadInput()))
            return new Chapter3QaResult(false,
                "raid refused: active host Chapter 3 required.");
        // Confirm disarms this at the first confirmed slot, so only one success ignores the cap.
        _skipCap = true;
        return new Chapter3QaResult(true,
            "raid cap skip armed for one successful raid.");
    }

    /// <summary>
    /// One host poll of Raid Day. A raid in progress seizes its planned slots one by one, ends at
    /// its deadline and then applies cooling. Otherwise a queued QA raid, or an automatic raid on a
    /// Critical evening between 18:00 and 23:00, picks the richest site, waits until the player has
    /// been away from it for ten minutes (unless forced), and freezes a plan of a quarter of its
    /// stock. At most one successful raid a week.
    /// </summary>
    internal void PollLocked()
    {
        var input = ReadInput();
        // Returns silently: no refusal is recorded when the host is not ready or the clock is
        // missing.
        if (!Ready(input) || input.Minutes is not { } now || !Chapter3Sweep.ValidMinutes(now))
            return;
        var raid = _ctx.State!.Raid;
        if (raid is { Completed: false })
        {
            // Checks already-confirmed slots for stock that did not drop before any further take.
            ReportConfirmedPreStock(raid);
            // Stops once a take completes the raid, for example by marking a slot ambiguous, so
            // later slots are left alone.
            for (var i = 0; i < raid.Slots.Count && !_ctx.State.Raid!.Completed; i++)
            {
                if (_ctx.State.Raid.Slots[i].State is Chapter3RaidRemovalState.Planned or Chapter3RaidRemovalState.Pending)
                    Take(i);
            }
            // When only Confirmed or Ambiguous slots are left, nothing remains to take.
            if (!_ctx.State.Raid!.Completed &&
                _ctx.State.Raid.Slots.All(s => s.State is not (Chapter3RaidRemovalState.Planned or Chapter3RaidRemovalState.Pending)))
                Set(_ctx.State.Raid with { Completed = true });
            // A raid whose time has run out is completed with whatever was confirmed.
            if (!_ctx.State.Raid!.Completed)
                EndIfExpired(now);
            if (_ctx.State.Raid!.Completed)
            {
                _target = null;
                _forcedRaid = null;
                // Cooling is tried on the poll the raid ends. The return below means no new raid
                // starts on that same poll.
                Finish();
            }
            return;
        }
        // Cooling of a finished raid is retried until the heat runtime confirms it.
        if (raid is { Completed: true })
            Finish();

        // Day number and minute-of-day both come from the game clock's day length.
        long evening = (long)Math.Floor(now / GameClock.MinutesPerDay);
        var minute = now % GameClock.MinutesPerDay;
        if (_evening != evening)
        {
            _evening = evening;
            _abandoned = false;
            _target = null;
        }
        string? code;
        bool forceAway;
        double deadline;
        if (_queued is { } queued)
        {
            _attemptIsQa = true;
            // Once the queued limit has passed, the queue is dropped and the expiry is reported.
            if (now >= queued.Evening)
            {
                _queued = null;
                _target = null;
                Refuse("queued raid expired before it could start", RefusalCategory.Expired);
                return;
            }
            (code, forceAway, deadline) = queued;
        }
        else
        {
            _attemptIsQa = false;
            // A fresh key each evening means every automatic refusal category is reported at most
            // once per evening, unless categories alternate.
            if (_refusalEvening != evening)
            {
                _refusalEvening = evening;
                _refusalKey = null;
            }
            // Automatic raids wait silently outside the window, below Critical, or once the
            // evening was given up.
            if (_abandoned || minute < WindowStart || minute >= WindowEnd ||
                input.Tier != LocalPressureTier.Critical)
                return;
            (code, forceAway, deadline) = (_target, false, evening * 1_440d + WindowEnd);
        }

        // Safety refusals neither abandon nor drop the queue, so the attempt retries on each poll
        // until conditions clear or time runs out.
        if (SafetyRefusal(input, now) is { } unsafeNow)
        {
            Refuse(unsafeNow.Reason, unsafeNow.Category);
            return;
        }
        // The cap counts from LastRaidSuccessMinutes, which Confirm sets to the raid's start. For
        // example, a success at minute 5000 blocks new raids until minute 15080. Cap and hold
        // refusals abandon the evening or drop the queue.
        if (!_skipCap && _ctx.State.LastRaidSuccessMinutes is { } success && now < success + WeekMinutes)
        {
            Abandon(_queued is not null);
            Refuse($"weekly cap; next raid after minute {Number(success + WeekMinutes)}", RefusalCategory.Cap);
            return;
        }
        // A raid with any ambiguous slot blocks new raids for a week from its start, unless the
        // cap skip is armed.
        if (!_skipCap && raid is { } last && now < last.StartMinutes + WeekMinutes &&
            last.Slots.Any(s => s.State == Chapter3RaidRemovalState.Ambiguous))
        {
            Abandon(_queued is not null);
            Refuse($"raid {last.Id} is held ambiguous", RefusalCategory.Ambiguous);
            return;
        }

        Chapter3RaidSite? site;
        try
        {
            if (code is null)
            {
                var sites = _world.Read(Chapter3RaidExclusions.From(_ctx.State));
                if (sites.Select(s => s.Code).Distinct(StringComparer.Ordinal).Count() != sites.Count)
                {
                    Refuse("site census unavailable", RefusalCategory.Census);
                    return;
                }
                // Pick gives null when no site qualifies, which abandons the attempt.
                code = Chapter3RaidPlanner.Pick(sites)?.Code;
                if (code is null)
                {
                    Abandon(_queued is not null);
                    Refuse("no site holds raidable stock", RefusalCategory.NoPlan);
                    return;
                }
            }
            // The target is stored before the remaining checks, so restoration and occupancy
            // refusals keep waiting on the same site.
            _target = code;
            if (!_seizure.IsRestored(code))
            {
                Refuse("storage restoration incomplete", RefusalCategory.Restoration);
                return;
            }
            // Reading the site also advances the away timer, so this call must run on every poll
            // for the wait to progress.
            site = ReadSite(code, now, out var clear);
            if (site is null)
            {
                Refuse($"site {code} unavailable", RefusalCategory.UnknownSite);
                return;
            }
            // Occupancy and restoration refusals do not abandon, so later polls try again.
            if (!clear && !forceAway)
            {
                Refuse($"waiting for the player to stay away from {site.Name}", RefusalCategory.Occupancy);
                return;
            }
        }
        catch
        {
            Refuse("site census unavailable", RefusalCategory.Census);
            return;
        }

        // Unknown stock is treated like an empty plan and abandons the attempt.
        var plan = site.StockKnown ? Chapter3RaidPlanner.Plan(site) : null;
        if (plan is null)
        {
            Abandon(_queued is not null);
            Refuse($"nothing to seize at {site.Name}", RefusalCategory.NoPlan);
            return;
        }
        // The id joins the next revision number with the round-trip text of the start minute.
        var id = $"raid-{_ctx.State.Revision + 1L}-{now.ToString("R", CultureInfo.InvariantCulture)}";
        var slots = new List<Chapter3RaidRemoval>();
        // Any unreadable total refuses the whole start, and no journal is written.
        foreach (var take in plan.Takes)
        {
            // The container total per fingerprint is frozen with the plan, so a later read-back
            // can tell this raid's removal from stock the player moved.
            if (!TryReadTotal(site.Code, take, out var total))
            {
                Refuse($"stock of {site.Name} unreadable", RefusalCategory.Census);
                return;
            }
            slots.Add(new Chapter3RaidRemoval(take) { PreFingerprintTotal = total });
        }
        var journal = new Chapter3RaidJournal(id, site.Code, site.Name, now, deadline,
            plan.TotalUnits, plan.Budget, slots);
        // An ArgumentException from Validate is taken to mean the stock changed between planning
        // and the total reads.
        try { journal.Validate(); }
        catch (ArgumentException)
        {
            Refuse($"stock of {site.Name} changed while planning", RefusalCategory.Census);
            return;
        }
        // Clearing refusal state means the next failure is reported even if its category matches
        // the last one.
        _queued = null;
        _lastRefusal = null;
        _refusalKey = null;
        if (forceAway) _forcedRaid = id;
        // The journal becomes the shared raid state. Seizing begins on the next poll, which finds
        // the raid not completed.
        Set(journal);
        _ctx.Log($"Chapter 3 raid {id} started at {site.Name}: {plan.PlannedUnits} of {plan.TotalUnits} units planned.");
    }

    /// <summary>
    /// A refusal that cannot clear this evening ends the evening's automatic attempt; a queued QA
    /// raid is dropped instead.
    /// </summary>
    private void Abandon(bool queued)
    {
        // The target is cleared in both cases, so the next attempt picks a site again.
        if (queued) _queued = null;
        else _abandoned = true;
        _target = null;
    }

    /// <summary>
    /// Formats with up to two decimals in the invariant culture; for example, 15080.5 prints as
    /// 15080.5.
    /// </summary>
    private static string Number(double minutes) =>
        minutes.ToString("0.##", CultureInfo.InvariantCulture);

    // Restored maps expose only
    // complete logical stock totals, so physical slot prestate is not claimed.
    private void ReportConfirmedPreStock(Chapter3RaidJournal? raid)
    {
        if (raid is null ||
            !raid.Slots.Any(s => s.State == Chapter3RaidRemovalState.Confirmed))
            return;
        // Skipped until storage restoration finishes, and also when that check throws.
        try { if (!_seizure.IsRestored(raid.SiteCode)) return; }
        catch { return; }
        foreach (var slot in raid.Slots.Where(s =>
            s.State == Chapter3RaidRemovalState.Confirmed))
        {
            // Confirmed-before total read
            // stays context-local and container-scoped; no custody is re-taken.
            if (slot.PreFingerprintTotal is not { } pre ||
                !TryReadTotal(raid.SiteCode, slot.Take, out var current))
                continue;
            var confirmed = ConfirmedPackages(raid, slot.Take);
            // The expected total subtracts every confirmed take on this container and fingerprint.
            // Example: pre 40 with 10 confirmed packages expects 30, so a current 40 is reported
            // while 30 or any other value is not.
            var expected = pre - confirmed;
            if (current == pre && current != expected)
                ReportSeizure(raid, slot.Take, "confirmed raid stock still at pre-quantity",
                    $"container pre={pre}; expected container post={expected}; container actual={current}; leaving stock untouched, no re-take");
        }
    }

    private void ReportSeizure(Chapter3RaidJournal raid,
        Chapter3RaidTake take, string reason, string action)
    {
        // A new raid id restarts the dedupe, so each reason is reported once per raid.
        if (_seizureWarningRaid != raid.Id)
        {
            _seizureWarningRaid = raid.Id;
            _seizureWarnings.Clear();
        }
        if (!_seizureWarnings.Add(reason)) return;
        try
        {
            // Exceptions from the report sink are swallowed, so reporting cannot interrupt a
            // seizure.
            _seizureReport(
                $"{reason}; raid={raid.Id}; site={raid.SiteCode}; " +
                $"storage={take.Identity.StorageGuid:D}; slot={take.Identity.SlotIndex}; " +
                $"pre={take.PreQuantity}; expected post={take.PreQuantity - take.Packages}; {action}.");
        }
        catch { }
    }

    private void Refuse(string reason, RefusalCategory category)
    {
        // The text and QA flag always update, so Status shows the newest refusal even when its
        // report is suppressed.
        _lastRefusal = $"raid refused: {reason}.";
        _lastRefusalWasQa = _attemptIsQa;
        if (_refusalKey == category) return;
        _refusalKey = category;
        try { _report(_lastRefusal); } catch { }
    }

    private Chapter3QaResult QueueRefusal(string reason, RefusalCategory category,
        bool preserveResponse = false)
    {
        Refuse(reason, category);
        // Unless preserveResponse is set, the reply reuses the prefixed text that Refuse built.
        return new Chapter3QaResult(false,
            preserveResponse ? reason : _lastRefusal!);
    }

    private (string Reason, RefusalCategory Category)? SafetyRefusal(
        Chapter3RaidInput input, double now)
    {
        // Checks run in the order sweep, protection, arrest, and only the first match is returned.
        // The sweep end is shown as minutes, day number and hour:minute of day.
        if (_ctx.State?.Sweep is { ActiveStartMinutes: { } sweepStart, ActiveEndMinutes: { } sweepEnd } &&
            now >= sweepStart && now < sweepEnd)
            return ($"sweep active; end minutes={Number(sweepEnd)} (day {Math.Floor(sweepEnd / GameClock.MinutesPerDay)}, {(int)(sweepEnd % GameClock.MinutesPerDay) / 60:00}:{(int)(sweepEnd % 60):00})", RefusalCategory.Sweep);
        // A null flag means unknown and refuses just as an active one does.
        if (input.Protected != false)
            return (input.Protected == true
                ? "protection active"
                : "protection unknown", RefusalCategory.Protection);
        if (input.ArrestTransition != false)
            return (input.ArrestTransition == true
                ? "arrest transition active"
                : "arrest transition unknown", RefusalCategory.Arrest);
        return null;
    }

    /// <summary>
    /// Boolean form of SafetyRefusal for Take, which needs no message.
    /// </summary>
    private bool Safe(Chapter3RaidInput input, double now) =>
        input.Protected == false &&
        input.ArrestTransition == false &&
        (_ctx.State?.Sweep is not { ActiveStartMinutes: { } sweepStart, ActiveEndMinutes: { } sweepEnd } ||
        now < sweepStart || now >= sweepEnd);

    private Chapter3RaidSite? ReadSite(string code, double now,
        out bool clear)
    {
        // Matches the code exactly; SingleOrDefault throws if two sites share it.
        var selected = _world.Read(Chapter3RaidExclusions.From(_ctx.State))
            .SingleOrDefault(s => s.Code == code);
        // A missing site is fed to the away tracker as Unknown presence.
        clear = _away.Observe(code, now,
            selected?.Presence ?? Chapter3RaidPresence.Unknown).CanRaid;
        return selected;
    }

    private bool TryRead(Chapter3RaidJournal raid, Chapter3RaidTake take,
        out Chapter3RaidSlotRead? read)
    {
        read = null;
        try
        {
            // A read that succeeds with a negative quantity counts as a failure, and so does any
            // exception.
            return _seizure.TryReadSlot(
                raid.SiteCode, take.Identity, out read) && read.Quantity >= 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// A slot is still in its pre state only when both quantity and fingerprint match the planned
    /// take.
    /// </summary>
    private static bool IsPre(Chapter3RaidTake take,
        Chapter3RaidSlotRead read) =>
        read.Quantity == take.PreQuantity &&
        read.Fingerprint == take.Fingerprint;

    // A confirmed receipt has
    // only native logical post-total evidence; this never grants package origin.
    private static long ConfirmedPackages(
        Chapter3RaidJournal raid, Chapter3RaidTake take) =>
        raid.Slots.Where(s => s.State == Chapter3RaidRemovalState.Confirmed &&
            s.Take.Identity.StorageGuid == take.Identity.StorageGuid &&
            s.Take.Fingerprint == take.Fingerprint).Sum(s => s.Take.Packages);

    /// <summary>
    /// Gives the total expected right before this slot's take: the frozen total less packages
    /// already confirmed on the same container and fingerprint. For example, frozen 50 with 10
    /// confirmed gives 40.
    /// </summary>
    private static long PendingPreTotal(
        Chapter3RaidJournal raid, Chapter3RaidRemoval slot) =>
        slot.PreFingerprintTotal!.Value - ConfirmedPackages(raid, slot.Take);

    private bool TryReadTotal(string code, Chapter3RaidTake take,
        out long total)
    {
        total = 0;
        try
        {
            // Scan the native inventory
            // by exact identity and the generated fingerprint; the take slot
            // alone is not enough to see innocent moves into other slots.
            if (_seizure is IChapter3RaidStorageReader reader)
                return reader.TryReadStorageQuantity(
                    code, take.Identity.StorageGuid, take.Fingerprint,
                    out total) && total >= 0;
            // Without a storage reader, the total comes from the census, read with empty
            // exclusions rather than the state's.
            var site = _world.Read(new Chapter3RaidExclusions()).SingleOrDefault(
                s => s.Code == code);
            if (site is not { StockKnown: true }) return false;
            // The identity set fails the read when the census lists the same slot twice.
            var seen = new HashSet<Chapter3RaidSlotIdentity>();
            foreach (var slot in site.Slots.Where(s =>
                         s.Identity.StorageGuid == take.Identity.StorageGuid))
            {
                // Fails the whole total if any slot in the container is duplicated, unreadable or
                // negative, or holds stock without a fingerprint.
                if (!seen.Add(slot.Identity) ||
                    !_seizure.TryReadSlot(code, slot.Identity, out var read) ||
                    read.Quantity < 0 ||
                    read.Quantity > 0 && string.IsNullOrWhiteSpace(read.Fingerprint))
                    return false;
                // The checked sum turns overflow into an exception, which the catch below returns
                // as a failed read.
                if (read.Fingerprint == take.Fingerprint)
                    total = checked(total + read.Quantity);
            }
            // A container with no slots in the census yields no total.
            return seen.Count > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Seizes one slot: lock, verify, mark Pending, remove, then confirm from the container total.
    /// Each early return leaves the slot state as it is for the next poll, and the lock is released
    /// in finally.
    /// </summary>
    private void Take(int index)
    {
        var raid = _ctx.State!.Raid!;
        var take = raid.Slots[index].Take;
        var locked = false;
        try
        {
            locked = _seizure.TryLock(raid.SiteCode, take.Identity);
            if (!locked) return;
            // Lock failures leave exactly the current terminal/pending marker.
            // A retry re-reads current fingerprint, quantity and context truth.
            if (!TryRead(raid, take, out var read)) return;
            if (!TryReadTotal(raid.SiteCode, take, out var before)) return;
            // A Pending slot may already have been taken without a confirmed read-back, so the
            // total decides. Example: pre 40 and 5 packages gives 35 to confirm, 40 to retry, and
            // 38 to mark ambiguous.
            if (raid.Slots[index].State == Chapter3RaidRemovalState.Pending)
            {
                var slot = raid.Slots[index];
                // Without a frozen total there is nothing to compare against, so the slot is held
                // as ambiguous.
                if (slot.PreFingerprintTotal is null)
                {
                    Ambiguous(index);
                    return;
                }
                var pre = PendingPreTotal(raid, slot);
                if (before == pre - take.Packages) { Confirm(index); return; }
                if (before != pre) { Ambiguous(index); return; }
            }
            // A slot whose quantity or fingerprint moved since planning is not touched.
            if (!IsPre(take, read!)) { Ambiguous(index); return; }
            var input = ReadInput();
            // Conditions are read again just before removal. Any failure resets the away timer, so
            // the player must again be away for the full period.
            if (!Ready(input) || input.Minutes is not { } now ||
                !Chapter3Sweep.ValidMinutes(now) ||
                now < raid.StartMinutes || now >= raid.DeadlineMinutes ||
                !Safe(input, now) || !_seizure.IsRestored(raid.SiteCode))
            { _away.Reset(); return; }
            var site = ReadSite(raid.SiteCode, now, out var clear);
            // The slot must still be listed at the site, and the player must be away unless this
            // raid was forced.
            if (site is not { StockKnown: true } ||
                (!clear && _forcedRaid != raid.Id) ||
                !site.Slots.Any(s => s.Identity == take.Identity))
                return;
            // The total and then the slot are read again after these checks, so the decision rests
            // on the latest stock.
            if (!TryReadTotal(raid.SiteCode, take, out before)) return;
            if (raid.Slots[index].State == Chapter3RaidRemovalState.Pending)
            {
                var pre = PendingPreTotal(raid, raid.Slots[index]);
                if (before == pre - take.Packages) { Confirm(index); return; }
                if (before != pre) { Ambiguous(index); return; }
            }
            if (!TryRead(raid, take, out read)) return;
            if (!IsPre(take, read!))
            { Ambiguous(index); return; }
            // Pending is stored before removal, so if the take's outcome is lost, the next poll
            // resolves it from totals.
            ChangeSlot(index, Chapter3RaidRemovalState.Pending);
            // Take exceptions are ignored; only the read-back below decides the result.
            try { _seizure.Take(raid.SiteCode, take.Identity, take.Packages); }
            catch { }
            // TryTake's return is not
            // proof, and a present empty slot has no fresh fingerprint yet.
            if (!TryReadTotal(raid.SiteCode, take, out var after))
            { ReportSeizure(raid, take,
                "raid native read-back unavailable", "holding pending receipt");
              return; }
            // Example: before 30 with 5 packages gives 25 to confirm, 30 to stay pending and
            // retry, and 27 to mark ambiguous.
            if (after == before - take.Packages) Confirm(index);
            else if (after != before)
            { ReportSeizure(raid, take,
                "raid native read-back divergent", "holding ambiguous receipt");
              Ambiguous(index); }
            else ReportSeizure(raid, take, "raid native read-back still at pre-quantity",
                    "holding pending receipt");
        }
        finally
        {
            // Unlocks only a slot this call locked, and ignores unlock errors.
            if (locked) { try { _seizure.Unlock(raid.SiteCode, take.Identity); } catch { } }
        }
    }

    private void ChangeSlot(int index, Chapter3RaidRemovalState state)
    {
        var raid = _ctx.State!.Raid!;
        // Builds a new slot array with one state changed; Set then bumps the revision.
        Set(raid with { Slots = raid.Slots.Select((s, i) => i == index ? s with { State = state } : s).ToArray() });
    }

    private void Confirm(int index)
    {
        ChangeSlot(index, Chapter3RaidRemovalState.Confirmed);
        var raid = _ctx.State!.Raid!;
        // The success time is the raid's start rather than the confirm time, so the weekly cap
        // runs from the start. This write bumps the revision once more.
        _ctx.State = _ctx.State with
        {
            LastRaidSuccessMinutes = raid.StartMinutes,
            Revision = _ctx.State.Revision + 1
        };
        _skipCap = false;
        // Completes early only when every slot is confirmed; otherwise PollLocked completes the
        // raid once no Planned or Pending slots remain.
        if (raid.Slots.All(s => s.State == Chapter3RaidRemovalState.Confirmed))
            Set(raid with { Completed = true });
    }

    private void Ambiguous(int index)
    {
        // One ambiguous slot completes the whole raid, and PollLocked then holds new raids for a
        // week from its start.
        ChangeSlot(index, Chapter3RaidRemovalState.Ambiguous);
        Set(_ctx.State!.Raid! with { Completed = true });
    }

    private void EndIfExpired(double now)
    {
        var raid = _ctx.State!.Raid!;
        // Also completes a raid whose start lies after now.
        if (now < raid.StartMinutes || now >= raid.DeadlineMinutes)
            Set(raid with { Completed = true });
    }

    private void Finish()
    {
        var raid = _ctx.State!.Raid;
        // A raid that confirmed no units gets no cooling.
        if (raid is null || raid.ActualUnits == 0)
            return;
        try
        {
            // When cooling is already marked as applied, nothing happens unless the callback
            // answers exactly false. A missing callback or a null answer keeps the flag.
            if (raid.CoolingApplied)
            {
                // False means the
                // attempted upward red-tier mutation was absent/rejected; true
                // means the same directive exists. Missing truth fails closed.
                if (_coolingApplied?.Invoke(raid.Id) is not false)
                    return;
                raid = raid with { CoolingApplied = false };
                Set(raid);
            }
            // A false answer or an exception leaves CoolingApplied false, so the next poll calls
            // _cooling again.
            if (_cooling(raid.Id))
            {
                Set(raid with { CoolingApplied = true });
            }
        }
        catch { }
    }

    private void Set(Chapter3RaidJournal raid)
    {
        // Every journal write increments the revision.
        _ctx.State = _ctx.State! with { Raid = raid, Revision = _ctx.State.Revision + 1 };
    }

    internal IReadOnlyList<string> Status()
    {
        var input = ReadInput();
        if (!input.IsHost) return ["raid status: host only."];
        var raid = _ctx.State?.Raid;
        // Remaining cooldown in minutes, clamped at zero, or "unknown/none" when there is no
        // recorded success or no clock.
        var available = _ctx.State?.LastRaidSuccessMinutes is { } success &&
            input.Minutes is { } current
            ? Math.Max(0, success + WeekMinutes - current).ToString(
                CultureInfo.InvariantCulture)
            : "unknown/none";
        var lines = new List<string>
        {
            $"raid: suspended={_suspended}; waiting site={_target}; abandoned evening={_abandoned}; cooldown minutes={available}; cap skip={_skipCap}."
        };
        if (_lastRefusal is not null) lines.Add(_lastRefusal);
        if (raid is null) { lines.Add("raid state=none."); return lines; }
        // Ambiguous takes priority over completed in the shown state, since an ambiguous raid is
        // also completed.
        lines.Add($"raid {raid.Id}: state={(raid.Slots.Any(s => s.State == Chapter3RaidRemovalState.Ambiguous) ? "ambiguous hold" : raid.Completed ? "completed" : "seizing")}; site={raid.SiteCode} ({raid.SiteName}); total={raid.TotalUnits}; budget={raid.Budget}; planned={raid.PlannedUnits}; confirmed={raid.ActualUnits}; cooling applied={raid.CoolingApplied}; notice sent={raid.NoticeReceipt is not null}.");
        lines.AddRange(raid.Slots.Select(s =>
            $"storage={s.Take.Identity.StorageGuid:D}; slot={s.Take.Identity.SlotIndex}; fingerprint={s.Take.Fingerprint}; pre={s.Take.PreQuantity}; post={s.PostQuantity}; packages={s.Take.Packages}; units={s.Take.Units}; state={s.State}."));
        return lines;
    }
}
