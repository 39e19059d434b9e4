/*
 * Drives the Chief's demand, lockdown, protection and ledger rules through in-memory phone, world
 * and law objects, then checks the same service against the patched game singletons. Each
 * ChiefTests case builds the service, moves the clock with At, injects heat-tier changes through
 * the observer and asserts on the service record, the phone thread and the world's cash and
 * lockdown flags. ChiefWorldTests boots a save once per test, composes the Chief over the Release
 * 1 courtesy world and resets static gate state on dispose so later tests start uncovered.
 */
using OrganizedCrime.Chief;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Tests;

public class ChiefTests : IDisposable
{
    /// <summary>
    /// Minutes in one game day; test times are written as whole days plus minutes, so 7 * Day + 60
    /// is one hour into day 7.
    /// </summary>
    private const double Day = 1440d;
    /// <summary>
    /// Each test gets its own temp folder as the save folder, so ledger files written by one test
    /// never reach another; Dispose deletes it recursively.
    /// </summary>
    private readonly string _save = Directory.CreateTempSubdirectory("oc-chief-").FullName;
    private readonly World _world = new();
    private readonly Law _law = new();
    private readonly LocalPressureChiefObserver _observer = new();
    /// <summary>
    /// Tiers keyed by player id feed the ledger reader in Build; an id with no entry yields a null
    /// pressure state.
    /// </summary>
    private readonly Dictionary<string, LocalPressureTier> _heat = new();
    /// <summary>
    /// Every player id the wiper is asked to clear, in call order, so a test can assert the file
    /// was wiped exactly once for "host".
    /// </summary>
    private readonly List<string> _wiped = new();
    private readonly Phone _phone = new();
    private readonly List<string> _log = new();
    /// <summary>
    /// Count of successful jobs read through readSuccessfulJobs; protection is refused until this
    /// reaches 3.
    /// </summary>
    private int _jobs;

    /// <summary>
    /// The world reports this folder in its host context, which is where the Chief reads and writes
    /// its ledger.
    /// </summary>
    public ChiefTests() => _world.Folder = _save;

    public void Dispose() => Directory.Delete(_save, true);

    /// <summary>The Chief as Release1Module.BuildChief composes him, with no story (so no receipts) and a fake phone.</summary>
    private Release1ChiefService Build()
    {
        // Resets the observer to the same session and load epoch (Guid.Empty, 1) that the epoch
        // reader and the Heat helper use, so published transitions count for the current epoch.
        _observer.ResetForEpoch(Guid.Empty, 1);
        // The single Law object serves as checkpoint world, wanted reader, curfew reader, wanted
        // writer, forced dispatch and pursuit hold, so every law-side effect lands in its public
        // fields.
        var chief = new Release1ChiefComposition(
            null!,
            _world,
            _observer,
            new Release1ChiefLedgerReader(id => _heat.TryGetValue(id, out var t) ? LocalPressureState.Empty(id) with { Heat = LocalPressureRules.FloorOf(t) } : null),
            new Release1ChiefLedgerWiper(id => { _wiped.Add(id); return true; }),
            new Release1ChiefEpochReader((out Guid s, out long l) => { s = Guid.Empty; l = 1; return true; }),
            Release1PresentationMode.Native,
            _phone,
            _log.Add,
            readSuccessfulJobs: () => _jobs,
            checkpointWorld: _law,
            chapterDayForAbsoluteDay: day => day,
            currentHost: () => true,
            wantedReader: _law,
            curfewReader: _law,
            wantedWriter: _law,
            forcedWantedDispatch: _law,
            pursuitHold: _law);
        // One composition update runs before any test sets the clock, so the service the test
        // receives has already done a pass at minute 0.
        chief.Update();
        return chief.Service;
    }

    /// <summary>
    /// Publishes a tier change for player "host" in epoch (Guid.Empty, 1); the Chief only reacts on
    /// its next Update, which is why each call is followed by At.
    /// </summary>
    private void Heat(LocalPressureTier from, LocalPressureTier to) =>
        _observer.Publish(new LocalPressureTierTransitionNotification("host", from, to, Guid.Empty, 1));

    /// <summary>
    /// Moves the world clock first, then updates, so the service sees the new minute on that same
    /// pass.
    /// </summary>
    private void At(Release1ChiefService service, double minutes)
    {
        _world.Minutes = minutes;
        service.Update();
    }

    [Fact]
    public void DemandRoundsRiseByOneLateFeeADayAndPayingSettlesAndWipesTheFile()
    {
        // The demand opens at day 7 as round 1 at $25000; the later passes on days 8 to 10 raise
        // it to round 3 with two late fees, priced at $35000.
        var chief = Build();
        At(chief, 7 * Day);
        Assert.Equal((Release1ChiefState.DemandOpen, 1), (chief.Record!.State, chief.Record.DemandRound));
        At(chief, 7 * Day + 60);
        At(chief, 8 * Day);
        At(chief, 9 * Day);
        At(chief, 10 * Day);
        Assert.Equal((3, 2), (chief.Record.DemandRound, chief.Record.LateFeesCharged));

        // $20000 is below the $35000 round-3 demand, so payment is refused as Unaffordable and the
        // state stays open.
        _world.Cash = 20000;
        Assert.Equal(Release1ChiefPaymentStatus.Unaffordable, chief.TryPayDemand(out _));
        Assert.Equal(Release1ChiefState.DemandOpen, chief.Record.State);
        // The player pays from the Chief's phone decision.
        _world.Cash = 40000;
        Assert.Equal(new[] { "Pay $35000", "Decline" }, _phone.Decision!.Options.Select(o => o.Label));
        // Choosing "Pay $35000" from $40000 leaves $5000, settles the debt and wipes the host's
        // pressure file once.
        _phone.Decision.Options[0].OnChosen();
        Assert.Equal((Release1ChiefState.Settled, 5000f), (chief.Record.State, _world.Cash));
        Assert.Equal(new[] { "host" }, _wiped);
        Assert.Contains(_phone.Messages, m => m.StartsWith("collection is due: $25000"));
    }

    [Fact]
    public void ADeclinedDemandReopensHigherAtTheNextCollection()
    {
        var chief = Build();
        At(chief, 7 * Day);
        // Declining at day 7 leaves the demand closed until the next collection a week later.
        Assert.Equal(Release1ChiefPaymentStatus.Declined, chief.TryDecline(out _));
        At(chief, 14 * Day);
        // Reopened at round 2, then that day's late fee (the first since day 7) makes it 3.
        Assert.Equal((Release1ChiefState.DemandOpen, 3, 1), (chief.Record!.State, chief.Record.DemandRound, chief.Record.LateFeesCharged));
        // Round 3 is already priced at the ladder's cap, so further rounds cannot raise the
        // demand.
        Assert.Equal(Release1ChiefDemandLadder.Cap, Release1ChiefDemandLadder.For(chief.Record.DemandRound));
    }

    [Fact]
    public void HeatRisingOnAnUnpaidDebtLocksDownUntilPaidOrCooled()
    {
        var chief = Build();
        At(chief, 7 * Day);
        // A rise to Watched on an unpaid debt sends one warning line but does not lock down; only
        // the rise to Critical does.
        Heat(LocalPressureTier.Noticed, LocalPressureTier.Watched);
        At(chief, 7 * Day + 1);
        Assert.Equal((1, false), (chief.Record!.WatchLinesSent, chief.Record.LockdownEngaged));
        Heat(LocalPressureTier.Watched, LocalPressureTier.Critical);
        At(chief, 7 * Day + 2);
        Assert.True(chief.ReadLockdownEngaged() && _world.Lockdown);
        // The engage time is recorded in world minutes, here 7 * 1440 + 2 = 10082.
        Assert.Equal(7 * Day + 2, chief.Record.LockdownEngagedAtMinutes);
        // A second rise while locked down keeps the first stamp, so the lockdown's age runs on.
        Heat(LocalPressureTier.Watched, LocalPressureTier.Critical);
        At(chief, 7 * Day + 3);
        Assert.Equal(7 * Day + 2, chief.Record.LockdownEngagedAtMinutes);

        // Falling back to Noticed counts as cooling, which releases the lockdown and bumps
        // CooledLifts rather than PaidLifts.
        Heat(LocalPressureTier.Watched, LocalPressureTier.Noticed);
        At(chief, 7 * Day + 4);
        Assert.False(chief.ReadLockdownEngaged() || _world.Lockdown);
        Assert.Equal(1, chief.Record.CooledLifts);

        // Forces the lockdown back on through the QA hook so the paid path can be checked
        // separately from the cooled one.
        Assert.True(chief.QaSetLockdown(true).Ok);
        // Exactly the round-1 demand of $25000, enough to pay and lift the lockdown through the
        // paid path.
        _world.Cash = 25000;
        chief.TryPayDemand(out _);
        Assert.Equal((1, false), (chief.Record.PaidLifts, _world.Lockdown));
    }

    [Fact]
    public void ADeclinedDebtIsStillPaidFromThePhoneAndLiftsTheLockdown()
    {
        var chief = Build();
        At(chief, 7 * Day);
        // Holds the thread's decision and clears it, as a tap on the game's phone would, before
        // choosing Decline.
        var tapped = _phone.Decision!;
        _phone.Decision = null;
        tapped.Options[1].OnChosen();
        Heat(LocalPressureTier.Watched, LocalPressureTier.Critical);
        At(chief, 7 * Day + 1);
        Assert.True(_world.Lockdown);
        // Once declined, the re-offered decision carries only the pay option; the Decline reply is
        // not offered again.
        Assert.Equal(new[] { "Pay $25000" }, _phone.Decision!.Options.Select(o => o.Label));

        _world.Cash = 25000;
        _phone.Decision.Options[0].OnChosen();
        Assert.Equal((Release1ChiefState.Settled, false), (chief.Record!.State, _world.Lockdown));
    }

    [Fact]
    public void TheOpenDemandIsOfferedAgainAfterHisNextLineAndAfterAnUnpaidTap()
    {
        var chief = Build();
        At(chief, 7 * Day);
        Heat(LocalPressureTier.Noticed, LocalPressureTier.Watched);
        At(chief, 7 * Day + 1);
        // The warning line goes out as a plain message, which clears the replies, yet the demand
        // decision reappears on the same pass.
        Assert.StartsWith("people are starting to talk", _phone.Messages[^1]);
        Assert.Equal("chief-demand-r1", _phone.Decision?.Id);

        // The tap takes the replies off the thread; with too little cash the demand stays open.
        var tapped = _phone.Decision!;
        _phone.Decision = null;
        // Tapping Pay with no cash leaves the demand open, and the next update puts the same
        // decision back on the thread.
        tapped.Options[0].OnChosen();
        At(chief, 7 * Day + 2);
        Assert.Equal("chief-demand-r1", _phone.Decision?.Id);
    }

    [Fact]
    public void ProtectionIsOfferedAfterThreeJobsBanksToFourteenDaysWarnsAndLapses()
    {
        var chief = Build();
        _world.Cash = 100000;
        // With no jobs done yet the offer is refused even though cash is plentiful.
        Assert.Equal(Release1ChiefPaymentStatus.Refused, chief.TryBuyProtection(out _));
        _jobs = 3;
        At(chief, 2 * Day);
        // Each purchase costs $30000; two from day 2 cover up to day 16 and take cash from $100000
        // to $40000, and the third is refused because the bank holds fourteen days.
        Assert.Equal(Release1ChiefPaymentStatus.Paid, chief.TryBuyProtection(out _));
        Assert.Equal(Release1ChiefPaymentStatus.Paid, chief.TryBuyProtection(out _));
        Assert.Equal(Release1ChiefPaymentStatus.Refused, chief.TryBuyProtection(out _));
        Assert.Equal(new Release1ChiefProtectionSnapshot(true, 16, true), chief.ReadProtectionSnapshot());
        // While covered, every checkpoint is disabled, so the mask drops from 0b1011 to 0.
        Assert.Equal((40000f, 0), (_world.Cash, _law.CheckpointMask));

        // A pass the day before cover ends records the warning for day 16, so it is sent only once
        // per cover period.
        At(chief, 15 * Day);
        Assert.Equal(16, chief.Record!.ProtectionWarnedForUntilDay);
        At(chief, 16 * Day);
        Assert.False(chief.IsProtected());
        // At day 16 cover lapses, one notice is counted and the mask saved at purchase is put
        // back.
        Assert.Equal((1, 0b1011), (chief.Record.ProtectionLapseNotices, _law.CheckpointMask));
    }

    [Fact]
    public void TheLedgerIsSavedBesideTheSaveAndReadBack()
    {
        var chief = Build();
        At(chief, 7 * Day);
        chief.TryDecline(out _);
        // Saving writes the ledger into the save folder; the pre-load hook then drops the
        // in-memory record to mimic loading.
        chief.OnSaveStart();
        chief.OnPreLoad();
        Assert.Null(chief.Record);
        // The next update reads the ledger file back, restoring the declined state and the count
        // of decline replies already sent.
        chief.Update();
        Assert.Equal((Release1ChiefState.Declined, 1), (chief.Record!.State, chief.Record.DeclineRepliesSent));
    }

    [Fact]
    public void ARefusedLedgerIsReportedOnceALoad()
    {
        Directory.CreateDirectory(Path.Combine(_save, "OrganizedCrime"));
        // A ledger file with invalid JSON in the folder the Chief reads from, so loading it must
        // fail.
        File.WriteAllText(Path.Combine(_save, "OrganizedCrime", "chief-campbell.json"), "{ not json");
        var chief = Build();
        // Two updates run after the bad file is seen (one in Build, one here), yet the failure is
        // logged a single time and no record is loaded.
        At(chief, 1);
        Assert.Null(chief.Record);
        Assert.Single(_log, line => line.Contains("could not be read"));
    }

    /// <summary>
    /// Records outgoing messages and holds at most one decision, the way a single phone thread
    /// shows one set of replies.
    /// </summary>
    internal sealed class Phone : IRelease1NativePresentation
    {
        public readonly List<string> Messages = new();
        public Release1LabeledDecision? Decision;

        public void OnPreLoad() { }
        public void OnSaveStart() { }
        public Release1NativePresentationStatus TryEnsureContact() => Release1NativePresentationStatus.Succeeded;
        // As on the game's phone, a plain message leaves no replies under it.
        public Release1NativePresentationStatus TrySendMessage(string text) { Messages.Add(text); Decision = null; return Release1NativePresentationStatus.Succeeded; }
        public Release1NativePresentationStatus TryClearDecision() { Decision = null; return Release1NativePresentationStatus.Succeeded; }
        public Release1NativePresentationStatus TrySetLabeledDecision(Release1LabeledDecision decision) { Decision = decision; return Release1NativePresentationStatus.Succeeded; }
        public Release1NativePresentationStatus TryReadDecision(out Release1ObservedDecision? decision)
        {
            // Reports back the decision's id and option labels only, which is all the Chief needs
            // to see whether its decision is still on the thread.
            decision = Decision is null ? null : new Release1ObservedDecision(Decision.Id, Decision.Options.Select(option => option.Label).ToArray());
            return Release1NativePresentationStatus.Succeeded;
        }
        /// <summary>
        /// The quest calls report Missing, so nothing in these tests goes through quest
        /// presentation.
        /// </summary>
        public Release1NativePresentationStatus TryReadQuest(string questId, out Release1ObservedQuest? quest) { quest = null; return Release1NativePresentationStatus.Missing; }
        public Release1NativePresentationStatus TryEndQuest(string questId) => Release1NativePresentationStatus.Missing;
        public Release1NativePresentationStatus TryApplyQuest(Release1DesiredQuest quest) => Release1NativePresentationStatus.Missing;
    }

    /// <summary>
    /// Clock, host context, lockdown flag and wallet kept as plain public fields; every read
    /// succeeds and every change is applied.
    /// </summary>
    internal sealed class World : IChiefWorld
    {
        public double Minutes;
        public float Cash;
        public bool Lockdown;
        public string? Folder;

        public Release1SmallCourtesyWorldReadStatus TryReadCanonicalTotalMinutes(out double totalMinutes)
        {
            totalMinutes = Minutes;
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }

        public Release1SmallCourtesyWorldReadStatus TryReadContext(out Release1StoryHostContextSnapshot context)
        {
            // The host id "host" matches the id the tests publish heat for and expect to be wiped.
            context = new Release1StoryHostContextSnapshot(Guid.Empty, 1, "host", Folder!);
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }

        public Release1SmallCourtesyWorldMutationStatus TryEngageLockdown(out string reason) => Set(true, out reason);

        public Release1SmallCourtesyWorldMutationStatus TryReleaseLockdown(out string reason) => Set(false, out reason);

        public Release1SmallCourtesyWorldReadStatus TryReadCashBalance(out float balance)
        {
            balance = Cash;
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }

        /// <summary>
        /// Debits arrive as negative amounts; the debit is rejected when its size exceeds the
        /// maximum, so -30000 with a maximum of 25000 is rejected and -25000 is applied.
        /// </summary>
        public Release1SmallCourtesyWorldMutationStatus TryDebitCashBalance(float signedAmount, int maximum) =>
            -signedAmount > maximum ? Release1SmallCourtesyWorldMutationStatus.Rejected : TryChangeCashBalance(signedAmount);

        public Release1SmallCourtesyWorldMutationStatus TryChangeCashBalance(float amount)
        {
            Cash += amount;
            return Release1SmallCourtesyWorldMutationStatus.Applied;
        }

        private Release1SmallCourtesyWorldMutationStatus Set(bool on, out string reason)
        {
            Lockdown = on;
            reason = string.Empty;
            return Release1SmallCourtesyWorldMutationStatus.Applied;
        }
    }

    internal sealed class Law : IRelease1ProtectionCheckpointWorld, IChapter3PlayerExposureReader, IChapter3CurfewReader,
        IChapter3WantedWriter, IChapter3ForcedWantedDispatch, IChapter3PursuitHold
    {
        /// <summary>
        /// Starting checkpoint mask; protection saves it, zeroes it while covered and restores it
        /// on lapse.
        /// </summary>
        public int CheckpointMask = 0b1011;
        public bool Curfew;
        public int Pursuit;
        public float TimeSinceSighted;

        public bool TryDisableAllCheckpoints() { CheckpointMask = 0; return true; }
        public bool TryReadEnabled(out int mask) { mask = CheckpointMask; return true; }
        public bool TryRestoreEnabled(int mask) { CheckpointMask = mask; return true; }
        public bool TryRead(out Chapter3PlayerExposure exposure) { exposure = new(true, true, Pursuit, false, ""); return true; }
        public bool TryReadActive(out bool active) { active = Curfew; return true; }
        /// <summary>
        /// Always reports pursuit level 2 back and resets time since sighted, as setting the player
        /// to arresting would.
        /// </summary>
        public bool TrySetArresting(out int readBackLevel) { Pursuit = readBackLevel = 2; TimeSinceSighted = 0; return true; }

        public bool TryDispatch(string playerId, Guid sessionEpoch, long loadEpoch, string correlationId, out NativeLawResponseResult result)
        {
            result = new NativeLawResponseResult(NativeLawResponseResultState.Dispatched, correlationId, "sent");
            return true;
        }

        /// <summary>
        /// Search time is fixed at 30 seconds, so any hold margin is computed against 30.
        /// </summary>
        public bool TryRead(out int pursuitLevel, out float timeSinceSighted, out float searchTime)
        {
            (pursuitLevel, timeSinceSighted, searchTime) = (Pursuit, TimeSinceSighted, 30f);
            return true;
        }

        public bool TryWriteTimeSinceSighted(float value) { TimeSinceSighted = value; return true; }
    }
}

/// <summary>
/// The Chief on the game stand-in with the Release 1 courtesy world as his IChiefWorld (clock, host
/// context, lockdown, wallet), and the patched game methods called as the game calls them.
/// </summary>
[Collection("World")]
public sealed class ChiefWorldTests : IDisposable
{
    /// <summary>
    /// Root folder for the booted save tree, deleted with everything under it on dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("oc-chief-world-").FullName;
    private readonly List<string> _log = new();
    private readonly HarmonyLib.Harmony _harmony = new("oc.tests.chief");
    private readonly S1ApiRelease1SmallCourtesyWorld _world;
    private readonly Il2CppScheduleOne.Law.CheckpointManager _checkpoints;
    private readonly Il2CppScheduleOne.Law.LawManager _law;

    public ChiefWorldTests()
    {
        // The Saves/<id>/SaveGame_1 layout is what the load manager and host context expect when
        // resolving the save folder.
        string save = Path.Combine(_root, "Saves", "76561190000000002", "SaveGame_1");
        Directory.CreateDirectory(save);
        var context = new SyndicateHqHostContextAdapter();
        context.BeginLoad();
        // The load must be raised as complete before the courtesy world is built on the host
        // context.
        Il2CppScheduleOne.Persistence.LoadManager.Boot().LoadGame(save);
        S1API.Lifecycle.GameLifecycle.RaiseLoadComplete();
        _world = new S1ApiRelease1SmallCourtesyWorld(
            context, new SyndicateHqNativeStorageRuntime(new SyndicateHqNativeStorageBoundary(), _log.Add, _log.Add), _log.Add, _harmony);
        _checkpoints = Il2CppScheduleOne.Law.CheckpointManager.Instance;
        _law = Il2CppScheduleOne.Law.LawManager.Instance;
        // Starting cash, so one $30000 protection purchase leaves exactly $70000.
        Il2CppScheduleOne.Money.MoneyManager.Instance.cashBalance = 100000;
    }

    public void Dispose()
    {
        // The gate state and lockdown patch are static, so they are reset here or their delegates
        // and counters would carry into the next test.
        Release1ProtectionGateState.Reset();
        Release1LockdownGatePatch.Reset();
        Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance?.ExitToMenu();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Writes the game clock directly; time is hours and minutes packed as one number, so 759 is
    /// 07:59 and 2100 is 21:00.
    /// </summary>
    private static void At(int day, int time)
    {
        var clock = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.TimeManager>.Instance;
        clock.ElapsedDays = day;
        clock.CurrentTime = time;
    }

    private bool Up(Il2CppScheduleOne.Law.CheckpointManager.ECheckpointLocation location) =>
        _checkpoints.GetCheckpoint(location).ActivationState == Il2CppScheduleOne.Police.RoadCheckpoint.ECheckpointState.Enabled;

    /// <summary>
    /// Composes the Chief with no phone (IMGUI fallback), no stored ledger, a wiper that always
    /// succeeds and three jobs done, so protection can be bought at once.
    /// </summary>
    private Release1ChiefComposition Compose(
        LocalPressureChiefObserver? observer, Release1ChiefEpochReader epochs, IChapter3PlayerExposureReader exposure,
        IChapter3CurfewReader curfew, IChapter3WantedWriter wanted, IChapter3ForcedWantedDispatch dispatch, IChapter3PursuitHold hold) =>
        new(null!, _world, observer, new Release1ChiefLedgerReader(_ => null), new Release1ChiefLedgerWiper(_ => true), epochs,
            Release1PresentationMode.ImguiFallback, null, _log.Add, () => 3, new S1ApiRelease1ProtectionCheckpointWorld(),
            day => day, () => true, exposure, curfew, wanted, dispatch, hold);

    [Fact]
    public void WhileCoveredCallsAreDroppedPatrolsSkipByTheirCoinAndCheckpointsStayDown()
    {
        var highway = Il2CppScheduleOne.Law.CheckpointManager.ECheckpointLocation.HighwayCheckpoint;
        var law = new ChiefTests.Law();
        var chief = Compose(null, new Release1ChiefEpochReader((out Guid s, out long l) => { s = Guid.Empty; l = 1; return true; }),
            law, law, law, law, law).Service;
        // The law schedule's 08:00 shifts man the four checkpoints the cover records.
        At(3, 759);
        // Stepping from 07:59 to 08:00 lets the law schedule's shift enable the checkpoints before
        // the purchase records them.
        Il2CppScheduleOne.GameTime.TimeManager.Instance.AddMinutes(1);
        chief.Update();
        Assert.Equal(Release1ChiefPaymentStatus.Paid, chief.TryBuyProtection(out _));
        Assert.Equal(70000f, Il2CppScheduleOne.Money.MoneyManager.Instance.cashBalance);
        // All four checkpoints were up at purchase, so the saved mask is 0xF, and the highway
        // checkpoint is now down.
        Assert.Equal((0xF, false), (chief.Record!.CheckpointMaskBeforeCover, Up(highway)));

        // As Release1Module.BuildProtectionGates configures and applies them.
        Release1ProtectionGateState.IsCovered = chief.IsProtected;
        Release1ProtectionGateState.IsHost = () => true;
        Release1ProtectionGateState.Today = () => 3;
        Assert.True(Release1ProtectionGatePatch.Apply(_harmony));
        _law.PoliceCalled(Il2CppScheduleOne.PlayerScripts.Player.Local, new Il2CppScheduleOne.Law.Crime());
        // Enabling the highway checkpoint while covered is blocked, and the police call just made
        // is dropped.
        _checkpoints.SetCheckpointEnabled(highway, true, 1);
        var patrols = _law.Schedule.OfType<Il2CppScheduleOne.Law.PatrolInstance>().ToArray();
        foreach (var patrol in patrols)
            patrol.StartPatrol();
        var counters = Release1ProtectionGateState.Snapshot();
        Assert.False(Up(highway));
        Assert.Equal((1L, 1L), (counters.CallsDropped, counters.CheckpointsBlocked));
        // Each patrol either runs or is skipped by its own coin toss, so only the total is fixed.
        Assert.Equal(patrols.Length, counters.FootPatrolsSkipped + counters.FootPatrolsRun);

        // After the QA lapse the highway checkpoint is restored, and a new police call is no
        // longer dropped, so the count stays at 1.
        Assert.True(chief.QaProtectionLapse().Ok);
        Assert.True(Up(highway));
        _law.PoliceCalled(Il2CppScheduleOne.PlayerScripts.Player.Local, new Il2CppScheduleOne.Law.Crime());
        Assert.Equal(1L, Release1ProtectionGateState.Snapshot().CallsDropped);
    }

    [Fact]
    public void ForcedWantedSetsArrestingSendsTwoOfficersByCarAndHoldsThePursuit()
    {
        // Builds the native law response with heat kept in memory, giving real session and load
        // epochs for the Chief's epoch reader.
        using var law = new NativeLawResponseModComposition(
            new LocalPressureHostLifecycleAdapter(_log.Add), _ => new InMemoryHeat(), _log.Add, _log.Add, _log.Add);
        S1API.Lifecycle.GameLifecycle.RaiseLoadComplete();
        var heat = law.LocalPressureRuntime.Service;
        heat.PumpReadiness();
        // The law readers and the dispatch as Release1Module.BuildChief hands them over.
        using var composition = Compose(
            law.ChiefObserver,
            new Release1ChiefEpochReader((out Guid s, out long l) => { s = heat.SessionEpoch; l = heat.LoadEpoch; return heat.Phase == LocalPressureRuntimePhase.Active; }),
            new S1ApiChapter3PlayerExposureReader(_log.Add), new S1ApiChapter3CurfewReader(_log.Add), new S1ApiChapter3WantedWriter(_log.Add),
            new Chapter3ForcedWantedDispatch(law.HostAdapter!, law.LawResponseAdapter, _log.Add), new S1ApiChapter3PursuitHold(_log.Add));
        var chief = composition.Service;
        var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
        // With no current property the player counts as outdoors, which the forced-wanted snapshot
        // later asserts.
        player.CurrentProperty = null;
        var station = Il2CppScheduleOne.Map.PoliceStation.GetClosestPoliceStation(player.transform.position);
        (int officers, int cars) = (station.OfficerPool.Count, station.deployedVehicleCount);

        At(7, 800);
        composition.Update();
        // The lockdown must be engaged before forced wanted can fire at 21:00 on day 8.
        chief.QaSetLockdown(true);
        At(8, 940);
        composition.Update();
        At(8, 2100);
        composition.Update();

        Assert.Equal(Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.Arresting, player.CrimeData.CurrentPursuitLevel);
        Assert.Equal((officers - 2, cars + 1, 1), (station.OfficerPool.Count, station.deployedVehicleCount, chief.Record!.ForcedWantedDispatches));
        // A sighting age past the hold point, so the next pass pulls it back to search time minus
        // the hold margin and the pursuit cannot end.
        player.CrimeData.TimeSinceSighted = 55f;
        At(8, 2101);
        composition.Update();
        Assert.Equal(player.CrimeData.SearchTime - Release1ChiefLedger.ForcedWantedHoldMarginSeconds, player.CrimeData.TimeSinceSighted);
        Assert.True(chief.QaForcedWantedSnapshot() is { Held: true, Warned: true, Fires: 1, Outdoors: true });
    }

    [Fact]
    public void TheChiefsLockdownKeepsCheckpointsUpThroughTheCourtesyWorldUntilLifted()
    {
        var docks = Il2CppScheduleOne.Law.CheckpointManager.ECheckpointLocation.Docks;
        // The docks checkpoint is up before the Chief engages lockdown.
        _checkpoints.SetCheckpointEnabled(docks, true, 1);
        var law = new ChiefTests.Law();
        var chief = Compose(null, new Release1ChiefEpochReader((out Guid s, out long l) => { s = Guid.Empty; l = 1; return true; }),
            law, law, law, law, law).Service;
        At(7, 800);
        chief.Update();
        Assert.True(chief.QaSetLockdown(true).Ok);
        // While locked down, the game's attempt to disable the checkpoint is refused and the
        // lockdown flag stays set.
        _checkpoints.SetCheckpointEnabled(docks, false, 0);
        // MelonEngineAdapters.IsLockdownActive (the End key's direction) reads this flag.
        Assert.True(Up(docks) && Release1LockdownGatePatch.LockdownActive);
        Assert.True(chief.QaSetLockdown(false).Ok);
        // Once the lockdown is lifted, the same disable goes through.
        _checkpoints.SetCheckpointEnabled(docks, false, 0);
        Assert.False(Up(docks) || Release1LockdownGatePatch.LockdownActive);
    }

    /// <summary>
    /// Heat store that loads as empty and acknowledges every update without keeping it, so no heat
    /// persists between tests.
    /// </summary>
    private sealed class InMemoryHeat : ILocalPressureStateRepository
    {
        public OrganizedCrime.Persistence.LocalPressureStoreLoadResult Load() =>
            new(true, OrganizedCrime.Persistence.LocalPressureStoreLoadStatus.Empty, Array.Empty<LocalPressureState>(),
                OrganizedCrime.Persistence.LocalPressureCodecFailureReason.None, "empty");

        public OrganizedCrime.Persistence.LocalPressureStoreUpdateResult Update(OrganizedCrime.Persistence.LocalPressurePlayerRecord record) =>
            new(true, OrganizedCrime.Persistence.LocalPressureStoreUpdateStatus.Updated, OrganizedCrime.Persistence.LocalPressureCodecFailureReason.None, "ok");
    }
}
