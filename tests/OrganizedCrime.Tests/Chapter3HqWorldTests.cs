/*
 * Runs Chapter 3 against a loaded game world whose HQ is backed by the native storage runtime, so
 * raids, sweeps, cash runs, storage runs and weekly demands act on real item slots. The
 * constructor applies the HQ storage load patch first, wires every world and raid input into the
 * service, then loads the save in a fixed order before starting the chapter. Each test then acts
 * through QA commands, scheduler calls and direct slot edits, and drives the service with its poll
 * methods. The assertions check both the service state and the counts left in the world. The
 * _protected flag and the _cooled list are shared with the raid input and cooling delegates, so
 * tests steer those inputs by changing the fields.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime;
using OrganizedCrime.Runtime.Chapter3;

namespace OrganizedCrime.Tests;

/// <summary>
/// Chapter 3 over the HQ as OcCompositionRoot and Chapter3Module wire it: the HQ storage restored
/// through its load patch, the courtesy world as wallet, the family locker as cash world, the Il2Cpp
/// raid world over the owned properties and the HQ, and the raid and sweep inputs and heat cooling,
/// on the game stand-in's loaded save (the motel room's rack holds ten baggies of OG Kush).
/// </summary>
[Collection("World")]
public sealed class Chapter3HqWorldTests : IDisposable
{
    /// <summary>
    /// Every save file lives under this temporary root, and Dispose deletes the whole tree.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("oc-raid-").FullName;
    /// <summary>
    /// Every runtime part logs into this list, and some assertions print its last lines as their
    /// failure message.
    /// </summary>
    private readonly List<string> _log = new();
    /// <summary>
    /// Holds each raid id the cooling delegate was given; the third delegate of WireRaids reports a
    /// raid as cooled only when its id is in this list.
    /// </summary>
    private readonly List<string> _cooled = new();
    /// <summary>
    /// The id must match the one passed to UnpatchAll in Dispose, or patches would outlive the
    /// test.
    /// </summary>
    private readonly HarmonyLib.Harmony _harmony = new("oc.tests.raid");
    private readonly SyndicateHqNativeStorageRuntime _storage;
    private readonly SyndicateHqRuntimeComposition _hq;
    private readonly Chapter3DayClockAdapter _clock;
    private readonly Chapter3RuntimeService _service;
    /// <summary>
    /// Read each time the raid input delegate runs, so setting it before a raid is queued makes
    /// that raid's input report protection.
    /// </summary>
    private bool _protected;

    public Chapter3HqWorldTests()
    {
        // LoadGame is pointed at this folder, so it must exist before the load.
        var save = Path.Combine(_root, "Saves", "76561190000000004", "SaveGame_1");
        Directory.CreateDirectory(save);
        _storage = new SyndicateHqNativeStorageRuntime(new SyndicateHqNativeStorageBoundary(), _log.Add, _log.Add);
        // The patch must be in place before LoadGame runs so that the HQ storage is restored
        // during the vanilla load; if it fails to apply, the constructor fails at once.
        Assert.True(SyndicateHqStorageLoadPatch.Apply(_harmony, _storage, new SyndicateHqStorageLoadContextAdapter(), _log.Add, _log.Add));
        var context = new SyndicateHqHostContextAdapter();
        (var runtime, var observer, _hq) = Chapter3TestSetup.Hq(context, new Shut(), _storage, _log.Add);
        _clock = new Chapter3DayClockAdapter(_log.Add);
        // The ownership delegate always returns true, so any warehouse ownership check passes in
        // these tests.
        _service = Chapter3TestSetup.Service(context, _clock, _log.Add, () => true);
        var world = new S1ApiRelease1SmallCourtesyWorld(context, _storage, _log.Add, _harmony);
        OrganizedCrime.Runtime.Composition.Chapter3Module.BuildWallet(new OrganizedCrime.Runtime.Composition.MelonEngineAdapters(_harmony, _log.Add), _service, world);
        _service.WireStorageRoom(() => _storage.ReadHoldRoom(), () => null!);
        _service.WireCashWorld(new Chapter3CashStorageWorld(_storage));
        // The demand world's position comes from the door observer's current fingerprint, and is
        // used only when that position is finite.
        _service.DemandWorld = new S1ApiChapter3ProductionDemandWorld(_storage,
            () => observer.CurrentFingerprint is { Position.IsFinite: true } door
                ? new Release1WorldPoint(door.Position.X, door.Position.Y, door.Position.Z)
                : null!,
            () => true, _log.Add);
        // Raids run over the owned properties and the HQ runtime, with a world point at the origin
        // and restoration always reported ready.
        _service.WireRaidWorld(new Il2CppChapter3RaidWorld(_storage, () => true, () => new Release1WorldPoint(0f, 0f, 0f), runtime, _log.Add)
        {
            RestorationReady = () => true,
        });
        // A fresh input is built on every raid check: the current absolute game minute, Critical
        // pressure and the current _protected value. Cooling always succeeds and records the raid
        // id.
        _service.WireRaids(
            () => new Chapter3RaidInput(true, Minutes, LocalPressureTier.Critical, _protected, false),
            id => { _cooled.Add(id); return true; },
            id => _cooled.Contains(id));

        // The patch's load cycle opens before the pre-load hooks, and CompleteAfterVanillaLoad
        // runs only after LoadGame has returned; the HQ's load completion runs only when
        // PrepareLoadComplete accepted.
        SyndicateHqStorageLoadPatch.BeginLoadCycle();
        _hq.OnPreLoad();
        _service.OnPreLoad();
        LoadManager.Boot().LoadGame(save);
        var prepared = _hq.PrepareLoadComplete();
        SyndicateHqStorageLoadPatch.CompleteAfterVanillaLoad();
        if (prepared) _hq.OnLoadComplete();
        // The S1API load-complete event is raised before the service's own load completion, which
        // must report no rejection for the test to continue.
        S1API.Lifecycle.GameLifecycle.RaiseLoadComplete();
        Assert.Equal(Chapter3RuntimeRejectReason.None, _service.OnLoadComplete().RejectReason);
        // Every test starts with the chapter active and its first offer open.
        Assert.True(_service.TryQaStartNow());
    }

    /// <summary>
    /// Runs teardown in this order: the service and clock are disposed first, then storage is
    /// marked for teardown before the HQ is disposed and the patch is reset. After that the storage
    /// is disposed, this fixture's patches are removed, the game exits to menu if a LoadManager
    /// exists, and the temporary tree is deleted.
    /// </summary>
    public void Dispose()
    {
        _service.Dispose();
        _clock.Dispose();
        _storage.MarkTeardown();
        _hq.TryDispose();
        SyndicateHqStorageLoadPatch.Reset();
        _storage.Dispose();
        _harmony.UnpatchAll("oc.tests.raid");
        Singleton<LoadManager>.Instance?.ExitToMenu();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Gives an absolute game minute: elapsed days times 1440 plus the minute of the 24-hour clock,
    /// so day 1 at 0600 gives 1440 + 360 = 1800.
    /// </summary>
    private static double Minutes
    {
        get
        {
            var clock = Il2CppScheduleOne.GameTime.TimeManager.Instance;
            return clock.ElapsedDays * 1440d + S1API.GameTime.TimeManager.GetMinutesFrom24HourTime(clock.CurrentTime);
        }
    }

    /// <summary>
    /// Sums the quantity of every slot in every placeable storage of the motel room. Single throws
    /// unless exactly one owned property has that code.
    /// </summary>
    private static int Baggies => Il2CppScheduleOne.Property.Property.OwnedProperties.ToArray()
        .Single(p => p.PropertyCode == "motelroom").BuildableItems.ToArray()
        .Select(item => item.TryCast<Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity>())
        .Where(storage => storage != null)
        .Sum(storage => storage!.StorageEntity.ItemSlots.ToArray().Sum(slot => slot.Quantity));

    /// <summary>
    /// Runs a QA subcommand with QA enabled and returns its reply lines.
    /// </summary>
    private IReadOnlyList<string> Qa(params string[] words) => Chapter3QaCommand.Execute(_service, words, qaEnabled: true);

    /// <summary>
    /// Queues a motel raid, checks the seizure and the cooling, then checks that the weekly cap
    /// blocks a second raid.
    /// </summary>
    [Fact]
    public void AQueuedRaidSeizesAQuarterOfTheRichestSiteCoolsAndLeavesANotice()
    {
        Assert.Contains("motelroom", string.Join("\n", Qa("raid", "preview")));

        Assert.Contains("queued", Qa("raid", "now", "motelroom", "force-away").Single());
        // The first poll only plans the queued raid (see the ambiguous-stock test); the second
        // carries out the seizure.
        _service.PollProductionDemand();
        _service.PollProductionDemand();

        var raid = _service.State.Raid!;
        Assert.True(raid.Completed);
        // The rack holds 10 units, and a quarter of 10 rounds down to a budget of 2, so 2 baggies
        // are taken and 8 remain.
        Assert.Equal((10L, 2L, 2L), (raid.TotalUnits, raid.Budget, raid.ActualUnits));
        Assert.Equal(8, Baggies);
        // Cooling ran exactly once, and for this raid.
        Assert.Equal(raid.Id, Assert.Single(_cooled));
        Assert.Equal(raid.StartMinutes, _service.State.LastRaidSuccessMinutes);
        Assert.Contains(_service.GetPresentationPlan(false).Messages, message => message.Text == raid.NoticeText);

        // A week's cap holds the next raid off.
        Assert.Contains("queued", Qa("raid", "now", "motelroom", "force-away").Single());
        // A single poll is enough to reach the cap check; the stock is left untouched.
        _service.PollProductionDemand();
        Assert.Contains("weekly cap", string.Join("\n", Qa("raid", "status")));
        Assert.Equal(8, Baggies);
    }

    /// <summary>
    /// Checks that a raid on the HQ reads closet A through the HQ storage and takes a quarter of
    /// what it holds.
    /// </summary>
    [Fact]
    public void AnHqRaidSeizesWithTheHqValueFingerprint()
    {
        // Eight meth baggies put into the first HQ closet become the only stock the HQ raid can
        // plan on.
        ClosetA.InsertItem(new Il2CppScheduleOne.Product.ProductItemInstance(Il2CppScheduleOne.Registry.GetItem("meth"), 8,
            Il2CppScheduleOne.ItemFramework.EQuality.Standard, (Il2CppScheduleOne.Product.Packaging.PackagingDefinition)Il2CppScheduleOne.Registry.GetItem("baggie")));
        Assert.Contains("queued", Qa("raid", "now", "oc_syndicatehq", "force-away").Single());
        _service.PollProductionDemand();
        _service.PollProductionDemand();

        var raid = _service.State.Raid!;
        Assert.True(raid.Completed);
        Assert.Equal("meth|baggie|1|value=70", Assert.Single(raid.Slots).Take.Fingerprint);
        // A quarter of 8 is 2, so 6 stay in the closet's first slot.
        Assert.Equal((2L, 6), (raid.ActualUnits, ClosetA.ItemSlots[0].Quantity));
    }

    /// <summary>
    /// Checks that a raid finding stock changed since its plan takes nothing and runs no cooling.
    /// </summary>
    [Fact]
    public void StockMovedAfterThePlanMakesTheRaidAmbiguousAndNothingIsSeized()
    {
        Qa("raid", "now", "motelroom", "force-away");
        // After one poll the raid is planned but not yet carried out.
        _service.PollProductionDemand();
        Assert.False(_service.State.Raid!.Completed);
        var rack = Il2CppScheduleOne.Property.Property.OwnedProperties.ToArray().Single(p => p.PropertyCode == "motelroom")
            .BuildableItems.ToArray().Select(item => item.TryCast<Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity>()).First(s => s != null)!;
        // Taking one unit from the first rack slot makes the stock differ from the planned take
        // before the seizure poll.
        rack.StorageEntity.ItemSlots[0].ChangeQuantity(-1);

        _service.PollProductionDemand();

        var raid = _service.State.Raid!;
        Assert.True(raid.Completed);
        Assert.Contains(raid.Slots, slot => slot.State == Chapter3RaidRemovalState.Ambiguous);
        // Nothing is seized, so the 9 units left after the manual change stay on the rack.
        Assert.Equal((0L, 9), (raid.ActualUnits, Baggies));
        Assert.Empty(_cooled);
    }

    /// <summary>
    /// Checks that active protection refuses a queued raid before any raid state is made.
    /// </summary>
    [Fact]
    public void ProtectionRefusesARaidAndNothingIsTaken()
    {
        // The raid input delegate reads this field, so the next raid check sees protection active.
        _protected = true;
        Qa("raid", "now", "motelroom", "force-away");
        _service.PollProductionDemand();

        Assert.Null(_service.State.Raid);
        Assert.Contains("raid refused: protection active.", Qa("raid", "status"));
        // All 10 baggies are still on the rack.
        Assert.Equal(10, Baggies);
    }

    /// <summary>
    /// Checks that a sweep at Critical heat is planned for the next morning, starts at its planned
    /// minute and blocks raids while it runs.
    /// </summary>
    [Fact]
    public void ASweepAtCriticalHeatStartsTheNextMorningAndHoldsRaidsOff()
    {
        // Sweeps get the same current minute and Critical pressure as the raids.
        _service.WireSweeps(() => new Chapter3SweepInput(true, Minutes, LocalPressureTier.Critical, false), null!);
        // A sweep needs a checkpoint target, here the motel room at index 0.
        Assert.True(_service.TryWriteCheckpointTarget(new Chapter3CheckpointTarget("motelroom", 0)));
        _service.PollProductionDemand();
        var sweep = _service.State.Sweep!;
        // The sweep is planned for minute 1800, which is day 1 at 0600 by the Minutes sum, and has
        // not started yet.
        Assert.Equal((1800d, (double?)null), (sweep.PlannedStartMinutes, sweep.ActiveStartMinutes));

        // Advancing 23 hours carries the clock past the planned start, so the next poll activates
        // the sweep and records the planned minute, not the poll's minute.
        Il2CppScheduleOne.GameTime.TimeManager.Instance.AddMinutes(23 * 60);
        _service.PollProductionDemand();
        Assert.Equal(1800d, _service.State.Sweep!.ActiveStartMinutes);
        Assert.Contains("sweep", string.Join("\n", Qa("sweep", "status")));

        // A raid queued while the sweep runs is refused and no raid state is made.
        Qa("raid", "now", "motelroom", "force-away");
        _service.PollProductionDemand();
        Assert.Null(_service.State.Raid);
        Assert.Contains(Qa("raid", "status"), line => line.StartsWith("raid refused: sweep active"));
    }

    /// <summary>
    /// Checks that a cash run pays back the stacks and the reward once all of its stacks are in the
    /// family locker.
    /// </summary>
    [Fact]
    public void ACashMovementPaysBackTheAdvanceAndTheRewardOnceTheStacksAreInTheFamilyLocker()
    {
        // The day's offer pays above 17,000: an advance of ten stacks, one a slot of J.
        Assert.StartsWith("cash QA queued", Qa("offer", "cash").Single());
        // The queued QA offer becomes the open offer on the next poll.
        _service.PollEmergencyExpiry();
        var run = _service.State.JobBoard.OpenOffer!.CashMovement!;
        Assert.Equal(10, run.Stacks);
        Assert.True(_service.TryAcceptOffer().Applied);
        var job = _service.State.JobBoard.ActiveJob!;
        var money = Il2CppScheduleOne.Money.MoneyManager.Instance;
        // The balance is set to exactly the advance, so the final sum measures only what the run
        // pays out.
        money.cashBalance = run.Advance;

        // The family locker is found by comparing each world storage GUID, in "D" format, with the
        // constant.
        var locker = Il2CppScheduleOne.Storage.WorldStorageEntity.All.ToArray().Single(e => e.GUID.ToString("D") == Chapter3CashMovement.FamilyLockerGuid);
        // Each pass moves 1000 from the balance into the locker as a cash item, so after ten
        // stacks the balance is down by 10,000.
        for (var stack = 0; stack < run.Stacks; stack++)
        {
            money.cashBalance -= 1000f;
            locker.InsertItem(new Il2CppScheduleOne.ItemFramework.CashInstance(Il2CppScheduleOne.Registry.GetItem("cash"), 1000f));
        }
        // Two polls are needed: the stacks are counted on one poll and the job is settled on the
        // next.
        _service.PollEmergencyExpiry();
        _service.PollEmergencyExpiry();

        Assert.Null(_service.State.JobBoard.ActiveJob);
        Assert.Equal(job.JobId, _service.State.JobBoard.LastCompletedJob!.JobId);
        // Ending at advance plus reward means the run gave back the 10,000 moved into the locker
        // and added the reward.
        Assert.Equal(run.Advance + job.Reward, money.cashBalance);
        // The run empties the locker of cash, so the sum of the cash balances in its slots comes
        // to zero.
        Assert.Equal(0f, locker.ItemSlots.ToArray().Sum(slot => (slot.ItemInstance as Il2CppScheduleOne.ItemFramework.CashInstance)?.Balance ?? 0f));
    }

    /// <summary>
    /// Checks that an accepted cash run left past its deadline fails and opens a make-good.
    /// </summary>
    [Fact]
    public void ACashMovementLeftPastItsDeadlineFailsIntoAMakeGood()
    {
        // The open start offer must be declined before a cash offer can be queued and published.
        Assert.True(_service.TryDeclineOffer().Applied);
        Qa("offer", "cash");
        _service.PollEmergencyExpiry();
        Assert.True(_service.TryAcceptOffer().Applied);
        // No poll follows; advancing three days is enough to end the job and open the make-good.
        Il2CppScheduleOne.GameTime.TimeManager.Instance.AddMinutes(3 * 1440);

        Assert.Null(_service.State.JobBoard.ActiveJob);
        Assert.IsType<Chapter3FailedJobSource>(Assert.Single(_service.State.Ledger.Entries).Source);
    }

    /// <summary>
    /// Closet A is the world storage whose GUID matches the first HQ storage definition.
    /// </summary>
    private static Il2CppScheduleOne.Storage.WorldStorageEntity ClosetA => Il2CppScheduleOne.Storage.WorldStorageEntity.All.ToArray()
        .Single(e => e.GUID == SyndicateHqStorageContract.Definitions[0].Guid);

    /// <summary>A storage run accepted, its bricks taken from the pickup and stowed in closet A.</summary>
    private Chapter3ActiveJob StowStorageRun(out Il2CppScheduleOne.ItemFramework.ItemInstance bricks)
    {
        Assert.Contains("queued", Qa("offer", "storage").Single());
        _service.PollEmergencyExpiry();
        Assert.True(_service.TryAcceptOffer().Applied);
        var route = _service.State.JobBoard.ActiveJob!.StorageRun!.Route;
        // The run's bricks sit in the pickup drop at the route's staged slot index.
        var pickup = Drop(route.Pickup.Guid).ItemSlots[route.StagedSlotIndex];
        bricks = pickup.ItemInstance;
        // Clearing the pickup slot before inserting the same instance in the closet moves the
        // bricks rather than duplicating them.
        pickup.ClearStoredInstance();
        ClosetA.InsertItem(bricks);
        // Two polls are needed before the run records where the bricks were stowed.
        _service.PollEmergencyExpiry();
        _service.PollEmergencyExpiry();
        Assert.NotNull(_service.State.JobBoard.ActiveJob!.StorageRun!.StowedAt);
        return _service.State.JobBoard.ActiveJob;
    }

    /// <summary>
    /// Checks that a storage run held in the HQ closet for its whole window pays its reward at the
    /// handoff.
    /// </summary>
    [Fact]
    public void AStorageRunHeldInAnHqClosetForItsWindowPaysAtTheHandoff()
    {
        var money = Il2CppScheduleOne.Money.MoneyManager.Instance;
        // The balance is read before the run starts, so the final check counts only the reward.
        var cash = money.cashBalance;
        var job = StowStorageRun(out var bricks);

        // Advancing exactly the hold minutes lets the next poll release the run.
        Il2CppScheduleOne.GameTime.TimeManager.Instance.AddMinutes((int)job.StorageRun!.HoldMinutes);
        _service.PollEmergencyExpiry();
        Assert.True(_service.State.JobBoard.ActiveJob!.StorageRun!.Released);
        ClosetA.ItemSlots[0].ClearStoredInstance();
        Drop(job.StorageRun.Route.Handoff.Guid).ItemSlots[0].SetStoredItem(bricks);
        // Closing the handoff drop settles the job without a poll.
        Drop(job.StorageRun.Route.Handoff.Guid).Close();

        Assert.Null(_service.State.JobBoard.ActiveJob);
        Assert.Equal(cash + job.Reward, money.cashBalance);
    }

    /// <summary>
    /// Checks that a stack taken out of the HQ for an hour fails the storage run into a make-good.
    /// </summary>
    [Fact]
    public void AStackTakenOutOfTheHqForAnHourFailsTheStorageRunIntoAMakeGood()
    {
        var job = StowStorageRun(out _);

        // Emptying the closet slot removes the stowed stack from the HQ.
        ClosetA.ItemSlots[0].ClearStoredInstance();
        // The first poll, 10 minutes later, sees the stack missing; the poll 60 minutes after that
        // finds it still gone and fails the run.
        Il2CppScheduleOne.GameTime.TimeManager.Instance.AddMinutes(10);
        _service.PollEmergencyExpiry();
        Il2CppScheduleOne.GameTime.TimeManager.Instance.AddMinutes(60);
        _service.PollEmergencyExpiry();

        Assert.Null(_service.State.JobBoard.ActiveJob);
        // The make-good opened by the failure is for the run's reward.
        Assert.Equal(job.Reward, Assert.Single(_service.State.Ledger.Entries).Amount);
    }

    /// <summary>
    /// Finds the dead drop whose GUID string, in "D" format, matches, and returns its storage;
    /// Single throws if no drop or several drops match.
    /// </summary>
    private static Il2CppScheduleOne.Storage.WorldStorageEntity Drop(string guid)
        => Il2CppScheduleOne.Economy.DeadDrop.DeadDrops.ToArray().Single(d => d.GUID.ToString("D") == guid).Storage;

    /// <summary>
    /// Checks that a weekly demand is filled from product placed in the family locker.
    /// </summary>
    [Fact]
    public void AWeeklyDemandIsFilledFromTheFamilyLocker()
    {
        Assert.True(Qa("demand", "eligible", "ogkush").Single().Length > 0);
        // On failure, the message shows the last three log lines.
        Assert.True(_service.QaDemandNow().Ok, string.Join("\n", _log.TakeLast(3)));
        var demand = _service.State.ActiveDemand!;
        Assert.Equal("ogkush", demand.ProductId);
        // Only units made in the warehouse count; QA credits what its stations would have made.
        Assert.True(_service.QaDemandFreshAdd(demand.Quantity).Ok);

        var locker = Il2CppScheduleOne.Storage.WorldStorageEntity.All.ToArray().Single(e => e.GUID.ToString("D") == Chapter3CashMovement.FamilyLockerGuid);
        // The demanded quantity goes into the family locker as one stack with no packaging.
        locker.InsertItem(new Il2CppScheduleOne.Product.ProductItemInstance(Il2CppScheduleOne.Registry.GetItem("ogkush"), demand.Quantity,
            Il2CppScheduleOne.ItemFramework.EQuality.Standard, null!));
        // Two polls are needed before the filled demand is settled and counted.
        _service.PollProductionDemand();
        _service.PollProductionDemand();

        Assert.True(_service.State.ActiveDemand is null, string.Join("\n", _log.TakeLast(4)));
        Assert.Equal(1, _service.State.DemandsCompleted);
    }

    /// <summary>
    /// Checks that a demand forced to expire adds a missed-demand entry to the ledger.
    /// </summary>
    [Fact]
    public void AnExpiredDemandBillsItsShortfall()
    {
        Qa("demand", "eligible", "ogkush");
        Assert.True(_service.QaDemandNow().Ok);
        Assert.True(_service.QaDemandExpire().Ok);

        Assert.Null(_service.State.ActiveDemand);
        Assert.IsType<Chapter3MissedDemandSource>(Assert.Single(_service.State.Ledger.Entries).Source);
    }

    /// <summary>
    /// Keeps the HQ door locked with a fixed reason, so the HQ is reached only through its storage
    /// and the raid world.
    /// </summary>
    private sealed class Shut : ISyndicateHqUnlockAuthority
    {
        public bool IsUnlocked(out string reason)
        {
            reason = "The family has not opened this door to you.";
            return false;
        }
    }
}
