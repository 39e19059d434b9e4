using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime;
using OrganizedCrime.Runtime.Release1.World;
using GameClock = Il2CppScheduleOne.GameTime.TimeManager;

namespace OrganizedCrime.Tests;

/// <summary>
/// Chapter 3 built as Chapter3Module.BuildCore and BuildWallet build it (host context, sidecar
/// repository, story gate, S1API day clock, wallet and dead-drop world), on the game stand-in's
/// loaded save. The dead-drop world is a small in-memory port, as the Release 1 courtesy world is
/// not in the build yet.
/// </summary>
[Collection("World")]
public sealed class Chapter3RuntimeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("oc-ch3-").FullName;
    private readonly string _save;
    private readonly List<string> _log = new();
    private readonly Drops _world = new();
    private readonly Chapter3DayClockAdapter _clock;
    private readonly Chapter3RuntimeService _service;
    private bool _owned;

    public Chapter3RuntimeTests()
    {
        _save = Path.Combine(_root, "Saves", "76561190000000003", "SaveGame_1");
        Directory.CreateDirectory(_save);
        var context = new SyndicateHqHostContextAdapter();
        _clock = new Chapter3DayClockAdapter(_log.Add);
        _service = new Chapter3RuntimeService(
            context,
            folder => Chapter3SavePath.TryCreate(folder, out var path, out var failed)
                ? new Chapter3StateStoreRepository(new Chapter3StateStore(path!))
                : throw new InvalidOperationException(failed.Message),
            new Chapter3StoryGate(() => null!),
            _clock,
            _log.Add,
            new Chapter3WarehouseOwnership(() => _owned));
        _service.Wallet = new Chapter3Wallet(_world);
        _service.DeadDropWorld = _world;
        Load(context);
    }

    public void Dispose()
    {
        _service.Dispose();
        _clock.Dispose();
        Singleton<LoadManager>.Instance?.ExitToMenu();
        Directory.Delete(_root, true);
    }

    private void Load(SyndicateHqHostContextAdapter context)
    {
        context.BeginLoad();
        S1API.Lifecycle.GameLifecycle.RaisePreLoad();
        _service.OnPreLoad();
        LoadManager.Boot().LoadGame(_save);
        S1API.Lifecycle.GameLifecycle.RaiseLoadComplete();
        Assert.Equal(Chapter3RuntimeRejectReason.None, _service.OnLoadComplete().RejectReason);
    }

    private static void PassDays(int days) => GameClock.Instance.AddMinutes(days * 1440);

    private Chapter3State State => _service.State;

    private Chapter3ActiveJob AcceptDeadDrop()
    {
        Assert.True(_service.TryQaStartNow());
        Assert.Equal(Chapter3JobType.DeadDrop, State.JobBoard.OpenOffer!.JobType);
        Assert.True(_service.TryAcceptOffer().Applied);
        return State.JobBoard.ActiveJob!;
    }

    [Fact]
    public void MinusKeyStartStartsTheChapterAndADayPassOffersTheNextJob()
    {
        Assert.Equal(Chapter3Phase.NotStarted, State.Phase);
        Assert.True(_service.TryQaStartNow());
        Assert.Equal(Chapter3Phase.Active, State.Phase);
        var first = State.JobBoard.OpenOffer!;
        Assert.True(_service.TryDeclineOffer().Applied);
        PassDays(2);
        Assert.Null(State.JobBoard.OpenOffer);
        PassDays(1);

        Assert.Equal(first.OfferId + 1, State.JobBoard.OpenOffer!.OfferId);
        Assert.Contains(_log, line => line.StartsWith("Chapter 3 started"));
    }

    [Fact]
    public void AcceptFreezesTheDropAndTheRightBricksCompleteAndPay()
    {
        var job = AcceptDeadDrop();
        var delivery = job.Delivery!;
        Assert.Equal(Chapter3JobTuning.BricksForReward(job.Reward), delivery.BrickCount);
        Assert.Equal("og-kush", delivery.ProductId);
        Assert.Equal("brick", delivery.PackagingId);

        _world.Put(delivery.DropGuid, "green-crack", "brick", delivery.BrickCount);
        _world.Close(delivery.DropGuid);
        Assert.Same(job, State.JobBoard.ActiveJob);

        _world.Clear(delivery.DropGuid);
        _world.Put(delivery.DropGuid, "og-kush", "brick", delivery.BrickCount);
        _world.Close(delivery.DropGuid);

        Assert.Null(State.JobBoard.ActiveJob);
        Assert.Equal(1, State.JobBoard.SuccessfulJobs);
        Assert.Equal(1000f + job.Reward, _world.Cash);
        Assert.Equal(0, _world.Bricks(delivery.DropGuid));
    }

    [Fact]
    public void ALateDeliveryFailsAndOpensAMakeGoodThatSurvivesASaveAndLoad()
    {
        var job = AcceptDeadDrop();
        PassDays(3);

        Assert.Null(State.JobBoard.ActiveJob);
        var debt = Assert.Single(State.Ledger.Entries);
        Assert.Equal(job.Reward, debt.Amount);

        _service.OnSaveStart();
        _service.OnSaveComplete();
        var saved = State;
        _service.OnPreLoad();
        Assert.Equal(Chapter3RuntimeRejectReason.None, _service.OnLoadComplete().RejectReason);
        Assert.Equal(saved, State);
    }

    [Fact]
    public void WeeklyCutIsBilledPaidWithNellsButtonOrMissedIntoAMakeGoodThatEscalates()
    {
        _owned = true;
        _world.Cash = 100_000f;
        Assert.True(_service.TryQaStartNow());
        PassDays(7);
        var cut = Assert.Single(State.Cuts.Entries);
        Assert.Equal((Chapter3WeeklyCutTuning.CutAmount, Chapter3WeeklyCutStatus.Due), (cut.Amount, cut.Status));

        Assert.Equal(Chapter3MoneyOutcome.Applied, _service.TryPayCut(cut.WeekIndex).Outcome);
        Assert.Equal(Chapter3WeeklyCutStatus.Paid, State.Cuts.Entries.Single().Status);
        Assert.Equal(70_000f, _world.Cash);

        PassDays(7 + Chapter3WeeklyCutTuning.GraceDays + 1);
        Assert.Equal(Chapter3WeeklyCutStatus.Missed, State.Cuts.Entries.Last().Status);
        var debt = Assert.Single(State.Ledger.Entries);
        Assert.Equal(Chapter3WeeklyCutTuning.CutAmount * 125 / 100, debt.Amount);
        PassDays(Chapter3MakeGoodTuning.DueDays + 1);
        Assert.Equal(Chapter3MakeGoodStage.WarningDue, State.Ledger.Entries.Single().Stage);
        Assert.True(_service.QaRecordWarning(debt.Id).Ok);
        PassDays(Chapter3MakeGoodTuning.WarningToBeatingDays);
        Assert.Equal(Chapter3MakeGoodStage.BeatingDue, State.Ledger.Entries.Single().Stage);
    }

    [Fact]
    public void OwnerQaCommandTypedInTheGameConsoleAcceptsAndReportsStatus()
    {
        var previous = Directory.GetCurrentDirectory();
        var replies = new List<string>();
        try
        {
            Directory.SetCurrentDirectory(_root);
            Directory.CreateDirectory("UserData");
            File.WriteAllLines(Path.Combine("UserData", "MelonPreferences.cfg"), new[] { "[OrganizedCrime]", "OwnerQaKeys = true" });
            Chapter3QaAccess.Service = _service;
            OrganizedCrimeLog.CommandResponse = replies.Add;
            Chapter3QaConsoleCommand.TryRegisterForOwner(_log.Add);
            Assert.True(_service.TryQaStartNow());

            S1API.Console.CustomConsoleRegistry.Execute("oc_ch3 accept");
            S1API.Console.CustomConsoleRegistry.Execute("oc_ch3 status");
        }
        finally
        {
            OrganizedCrimeLog.CommandResponse = _ => { };
            Chapter3QaAccess.Service = null;
            Directory.SetCurrentDirectory(previous);
        }

        Assert.Contains(replies, line => line.Contains("accepted offer 1"));
        Assert.Contains(replies, line => line.StartsWith("job: #1"));
    }

    /// <summary>The wallet and the dead drops: five slots a drop, cash on hand, the close hook.</summary>
    private sealed class Drops : IChapter3World
    {
        private readonly Dictionary<string, Release1SmallCourtesySlotSnapshot[]> _drops = new()
        {
            ["drop-a"] = Empty(), ["drop-b"] = Empty(), ["drop-c"] = Empty(),
        };
        private readonly Dictionary<string, Action<string>> _closed = new();

        public float Cash = 1000f;

        private static Release1SmallCourtesySlotSnapshot[] Empty()
            => Enumerable.Range(0, 5).Select(i => new Release1SmallCourtesySlotSnapshot(i, null, null, 0, false)).ToArray();

        public void Put(string drop, string product, string packaging, int quantity)
            => _drops[drop][0] = new(0, product, packaging, quantity, true);

        public void Clear(string drop) => _drops[drop] = Empty();

        public int Bricks(string drop) => _drops[drop].Sum(s => s.Quantity);

        public void Close(string drop) => _closed[drop](drop);

        public Release1SmallCourtesyWorldReadStatus TryReadCashBalance(out float balance) { balance = Cash; return Release1SmallCourtesyWorldReadStatus.Ready; }
        public Release1SmallCourtesyWorldMutationStatus TryDebitCashBalance(float signedAmount, int maximum) { Cash += signedAmount; return Release1SmallCourtesyWorldMutationStatus.Applied; }
        public Release1SmallCourtesyWorldMutationStatus TryChangeCashBalance(float amount) { Cash += amount; return Release1SmallCourtesyWorldMutationStatus.Applied; }

        public Release1SmallCourtesyWorldReadStatus TryReadCanonicalTotalMinutes(out double totalMinutes)
        {
            var clock = GameClock.Instance;
            totalMinutes = clock.ElapsedDays * 1440d + S1API.GameTime.TimeManager.GetMinutesFrom24HourTime(clock.CurrentTime);
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }

        public Release1SmallCourtesyWorldReadStatus TryReadContext(out Release1StoryHostContextSnapshot context) { context = default!; return Release1SmallCourtesyWorldReadStatus.Unavailable; }

        public Release1SmallCourtesyWorldReadStatus TryReadDeadDrops(out IReadOnlyList<Release1SmallCourtesyDropCandidate> drops)
        {
            drops = _drops.Select(d => new Release1SmallCourtesyDropCandidate(d.Key, d.Key, "", 1, 2, 3, d.Value.All(s => s.Quantity == 0))).ToArray();
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }

        public Release1SmallCourtesyWorldReadStatus TryReadPackaging(Release1SmallCourtesyPackageKind kind, out Release1SmallCourtesyPackagingCandidate packaging)
        { packaging = new("brick", "Brick"); return Release1SmallCourtesyWorldReadStatus.Ready; }

        public Release1SmallCourtesyWorldReadStatus TryReadProducts(out IReadOnlyList<Release1SmallCourtesyProductCandidate> products)
        {
            products = new Release1SmallCourtesyProductCandidate[] { new("og-kush", "OG Kush", 60, true), new("green-crack", "Green Crack", 40, true) };
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }

        public Release1SmallCourtesyWorldMutationStatus TryReadDeadDropSlots(string deadDropGuid, out IReadOnlyList<Release1SmallCourtesySlotSnapshot> slots)
        { slots = _drops[deadDropGuid].ToArray(); return Release1SmallCourtesyWorldMutationStatus.Applied; }

        public Release1SmallCourtesyWorldMutationStatus TryInsertPackagedProduct(string deadDropGuid, int slotIndex, string productId, string packagingId, int quantity, out string message)
        { _drops[deadDropGuid][slotIndex] = new(slotIndex, productId, packagingId, quantity, true); message = ""; return Release1SmallCourtesyWorldMutationStatus.Applied; }

        public Release1SmallCourtesyWorldMutationStatus TryChangeSlotQuantity(string deadDropGuid, int slotIndex, int delta)
        {
            var slot = _drops[deadDropGuid][slotIndex];
            var left = slot.Quantity + delta;
            _drops[deadDropGuid][slotIndex] = left == 0 ? new(slotIndex, null, null, 0, false) : slot with { Quantity = left };
            return Release1SmallCourtesyWorldMutationStatus.Applied;
        }

        public Release1SmallCourtesyWorldMutationStatus TrySetSlotLocked(string deadDropGuid, int slotIndex, bool locked) => Release1SmallCourtesyWorldMutationStatus.Applied;

        public Release1SmallCourtesyWorldMutationStatus TrySubscribeDeadDropClosed(string deadDropGuid, Action<string> onClosed, out IRelease1SmallCourtesyDropSubscription subscription)
        {
            _closed[deadDropGuid] = onClosed;
            subscription = new Subscription(deadDropGuid);
            return Release1SmallCourtesyWorldMutationStatus.Applied;
        }

        private sealed record Subscription(string DeadDropGuid) : IRelease1SmallCourtesyDropSubscription
        {
            public void Dispose() { }
        }
    }
}
