/*
 * Runs Chapter 3 over a loaded game save with the warehouse service, the capacity applier, the
 * courtesy wallet world and the overnight sleep line, and drives it as a player would. Time moves
 * through the game clock, through PassDays or AddMinutes, and the day clock turns those changes
 * into day ticks. The service's poll methods settle jobs that hinge on minutes. Deliveries are
 * made by editing dead-drop slots and closing the drop, and sleep is driven through the
 * SleepController. The _owned flag and the warehouse's own unlock together make up the ownership
 * gate.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime;
using OrganizedCrime.Runtime.Release1.World;
using GameClock = Il2CppScheduleOne.GameTime.TimeManager;

namespace OrganizedCrime.Tests;

/// <summary>
/// Chapter 3 built as Chapter3Module.BuildCore builds it (host context, sidecar repository, story
/// gate, S1API day clock, overnight line; Arthur has his own tests) and by Chapter3Module.BuildWallet (the
/// Release 1 courtesy world as wallet, dead-drop and shutdown world), with the warehouse
/// acquisition and capacity WarehouseModule hands over, on the game stand-in's loaded save.
/// </summary>
[Collection("World")]
public sealed class Chapter3RuntimeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("oc-ch3-").FullName;
    private readonly string _save;
    private readonly List<string> _log = new();
    private readonly HarmonyLib.Harmony _harmony = new("oc.tests.ch3");
    private readonly Chapter3DayClockAdapter _clock;
    private readonly Chapter3RuntimeService _service;
    private readonly Chapter3OvernightLineAdapter _overnight;
    /// <summary>
    /// Ownership is reported when this is set or when the warehouse service has unlocked ownership;
    /// the weekly cut test sets it.
    /// </summary>
    private bool _owned;
    private readonly FishWarehouseRuntimeService _warehouse;
    private readonly RuntimePropertyHost _capacityHost;

    public Chapter3RuntimeTests()
    {
        _save = Path.Combine(_root, "Saves", "76561190000000003", "SaveGame_1");
        Directory.CreateDirectory(_save);
        var context = new SyndicateHqHostContextAdapter();
        _clock = new Chapter3DayClockAdapter(_log.Add);
        var host = new RuntimePropertyHost();
        // The same host serves as property host, readiness source, employee-home placer and
        // capacity host.
        _warehouse = new FishWarehouseRuntimeService(host, RuntimePropertyReadiness.IsFishWarehouseReady, host.TryPlaceEmployeeHome, _log.Add, host);
        _capacityHost = host;
        _service = Chapter3TestSetup.Service(context, _clock, _log.Add, () => _owned || _warehouse.OwnershipUnlocked);
        _service.WarehouseAcquisition = new Chapter3WarehouseAcquisition(_warehouse, () => true);
        _service.WarehouseCapacity = new Chapter3WarehouseCapacityApplier(_capacityHost);
        var world = new S1ApiRelease1SmallCourtesyWorld(
            context, new SyndicateHqNativeStorageRuntime(new SyndicateHqNativeStorageBoundary(), _log.Add, _log.Add), _log.Add, _harmony);
        OrganizedCrime.Runtime.Composition.Chapter3Module.BuildWallet(new OrganizedCrime.Runtime.Composition.MelonEngineAdapters(_harmony, _log.Add), _service, world);
        _overnight = new Chapter3OvernightLineAdapter(_service, _log.Add);
        Load(context);
    }

    public void Dispose()
    {
        _warehouse.PrepareForLoad();
        _overnight.Dispose();
        _service.Dispose();
        _clock.Dispose();
        _harmony.UnpatchAll("oc.tests.ch3");
        Singleton<LoadManager>.Instance?.ExitToMenu();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// Opens the context's load, then raises the S1API pre-load event and the service's pre-load
    /// before the save loads; load-complete is raised before the service's own completion, which
    /// must not reject.
    /// </summary>
    private void Load(SyndicateHqHostContextAdapter context)
    {
        context.BeginLoad();
        S1API.Lifecycle.GameLifecycle.RaisePreLoad();
        _service.OnPreLoad();
        LoadManager.Boot().LoadGame(_save);
        S1API.Lifecycle.GameLifecycle.RaiseLoadComplete();
        Assert.Equal(Chapter3RuntimeRejectReason.None, _service.OnLoadComplete().RejectReason);
    }

    /// <summary>
    /// Reads and writes the game cash balance directly, so tests can set an exact starting amount.
    /// </summary>
    private static float Cash
    {
        get => Il2CppScheduleOne.Money.MoneyManager.Instance.cashBalance;
        set => Il2CppScheduleOne.Money.MoneyManager.Instance.cashBalance = value;
    }

    private static Il2CppScheduleOne.Storage.WorldStorageEntity Drop(string guid)
        => Il2CppScheduleOne.Economy.DeadDrop.DeadDrops.ToArray().Single(d => d.GUID.ToString("D") == guid).Storage;

    /// <summary>
    /// Overwrites slot 0 of the drop with one stack of the product in brick packaging, its quantity
    /// equal to the brick count.
    /// </summary>
    private static void Put(string drop, string productId, int bricks)
        => Drop(drop).ItemSlots[0].SetStoredItem(new Il2CppScheduleOne.Product.ProductItemInstance(
            Il2CppScheduleOne.Registry.GetItem(productId), bricks, Il2CppScheduleOne.ItemFramework.EQuality.Standard,
            (Il2CppScheduleOne.Product.Packaging.PackagingDefinition)Il2CppScheduleOne.Registry.GetItem("brick")));

    /// <summary>
    /// Counts the units across every slot of the drop.
    /// </summary>
    private static int Bricks(string drop) => Drop(drop).ItemSlots.ToArray().Sum(slot => slot.Quantity);

    /// <summary>
    /// One day is 1440 minutes, so PassDays(3) advances 4320.
    /// </summary>
    private static void PassDays(int days) => GameClock.Instance.AddMinutes(days * 1440);

    private Chapter3State State => _service.State;

    /// <summary>
    /// Expects the chapter's first offer to be a dead drop and returns the job made by accepting
    /// it.
    /// </summary>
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
        // After declining, two days pass with no offer and the third day brings the next id.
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
        // The brick count comes from the reward through BricksForReward, and the product and
        // packaging are fixed to cocaine in bricks.
        Assert.Equal(Chapter3JobTuning.BricksForReward(job.Reward), delivery.BrickCount);
        Assert.Equal("cocaine", delivery.ProductId);
        Assert.Equal("brick", delivery.PackagingId);
        var cash = Cash;

        // Closing the drop holding the wrong product leaves the same job active.
        Put(delivery.DropGuid, "meth", delivery.BrickCount);
        Drop(delivery.DropGuid).Close();
        Assert.Same(job, State.JobBoard.ActiveJob);

        Drop(delivery.DropGuid).ItemSlots[0].ClearStoredInstance();
        // The slot is cleared first so the right product replaces the wrong stack rather than
        // joining it.
        Put(delivery.DropGuid, "cocaine", delivery.BrickCount);
        Drop(delivery.DropGuid).Close();

        Assert.Null(State.JobBoard.ActiveJob);
        Assert.Equal(1, State.JobBoard.SuccessfulJobs);
        Assert.Equal(cash + job.Reward, Cash);
        // The completed delivery takes the bricks, leaving the drop empty.
        Assert.Equal(0, Bricks(delivery.DropGuid));
    }

    [Fact]
    public void RecoveredPackagesPayAtTheHandoffAndAnExpiredEmergencySupplyOpensAMakeGood()
    {
        Assert.True(_service.TryQaStartNow());
        // Declining the start offer and passing three days makes the next offer a package
        // recovery.
        Assert.True(_service.TryDeclineOffer().Applied);
        PassDays(3);
        Assert.Equal(Chapter3JobType.PackageRecovery, State.JobBoard.OpenOffer!.JobType);
        Assert.True(_service.TryAcceptOffer().Applied);
        var job = State.JobBoard.ActiveJob!;
        var route = job.Recovery!;
        Assert.Equal(route.BrickCount, Bricks(route.Pickup.Guid));
        var cash = Cash;

        // The route's bricks are staged at StagedSlotIndex of the pickup; moving that instance to
        // slot 0 of the handoff and closing it completes and pays the job.
        var staged = Drop(route.Pickup.Guid).ItemSlots[route.StagedSlotIndex];
        var bricks = staged.ItemInstance;
        staged.ClearStoredInstance();
        Drop(route.Pickup.Guid).Close();
        Drop(route.Handoff.Guid).ItemSlots[0].SetStoredItem(bricks);
        Drop(route.Handoff.Guid).Close();
        Assert.Null(State.JobBoard.ActiveJob);
        Assert.Equal(cash + job.Reward, Cash);

        PassDays(3);
        Assert.True(_service.QaOfferEmergency().Ok);
        Assert.Equal(Chapter3JobType.EmergencySupply, State.JobBoard.OpenOffer!.JobType);
        Assert.True(_service.TryAcceptOffer().Applied);
        // An accepted emergency supply has 720 minutes left; advancing exactly that and polling
        // fails it into a make-good.
        Assert.Equal(720, _service.QaEmergencyMinutesLeft());
        GameClock.Instance.AddMinutes(720);
        _service.PollEmergencyExpiry();

        Assert.Null(State.JobBoard.ActiveJob);
        Assert.IsType<Chapter3FailedJobSource>(Assert.Single(State.Ledger.Entries).Source);
        // The failure opens a ledger entry but does not change the cash balance.
        Assert.Equal(cash + job.Reward, Cash);
    }

    [Fact]
    public void NellsOfferAndButtonsReachThePhoneAndHerAcceptButtonAcceptsTheJob()
    {
        var native = new S1ApiRelease1NativePresentation(Release1QuestPersistencePolicy.SessionOnly, _log.Add);
        var projector = new Chapter3PresentationProjector(_service, () => _service.GetPresentationPlan(false), native,
            new Chapter3PresentationCommandRouter(_service), _log.Add, () => false);
        Assert.True(_service.TryQaStartNow());
        // One pass of Reconcile sends the offer message and its response buttons to the contact's
        // thread.
        projector.Reconcile();

        var nell = S1API.Entities.NPC.All.OfType<Release1FamilyContactNpc>().Single();
        Assert.Contains(nell.Messages, message => message.StartsWith("Got work if you want it"));
        // A plain message takes the buttons off the thread; the next pass offers them again.
        native.TrySendMessage(Chapter3NellCopy.ArthurWarningFollowupText);
        projector.Reconcile();
        // Triggering the Accept response runs the same accept path as the service, so a job
        // becomes active.
        nell.Responses.Single(response => response.Text.StartsWith("Accept")).OnTriggered!();

        Assert.NotNull(State.JobBoard.ActiveJob);
        Assert.True(native.TryReadQuest(Chapter3QuestCopy.QuestKey, out var quest) == Release1NativePresentationStatus.Succeeded
            && quest!.EntryStates.Contains(Release1DesiredEntryState.Active));
    }

    [Fact]
    public void TheFamilyWorkQuestIsEndedAndBegunAfreshWhenItsRowsShrink()
    {
        var native = new S1ApiRelease1NativePresentation(Release1QuestPersistencePolicy.SessionOnly, _log.Add);
        // Builds a quest with the given number of rows, each active.
        Release1DesiredQuest Rows(int count) => new(Chapter3QuestCopy.QuestKey, "Family Work",
            Enumerable.Range(1, count).Select(row => new Release1DesiredEntry($"Row {row}", Release1DesiredEntryState.Active)).ToArray());
        Assert.Equal(Release1NativePresentationStatus.Succeeded, native.TryApplyQuest(Rows(3)));

        // Shrinking from 3 rows to 1 must still succeed and read back one active row.
        Assert.Equal(Release1NativePresentationStatus.Succeeded, native.TryApplyQuest(Rows(1)));
        native.TryReadQuest(Chapter3QuestCopy.QuestKey, out var quest);
        Assert.Equal(Release1DesiredEntryState.Active, Assert.Single(quest!.EntryStates));
    }

    /// <summary>
    /// Adds a cooking cauldron to the motel so a queued shutdown offer targets that property, then
    /// accepts it. It checks that quiet time starts only after the cooking stops and a minute has
    /// passed.
    /// </summary>
    private Chapter3ActiveJob AcceptShutdown(out Il2CppScheduleOne.ObjectScripts.Cauldron cauldron)
    {
        var motel = Il2CppScheduleOne.Property.Property.OwnedProperties.ToArray().Single(p => p.PropertyCode == "motelroom");
        cauldron = new UnityEngine.GameObject("Cauldron").AddComponent<Il2CppScheduleOne.ObjectScripts.Cauldron>();
        cauldron.isCooking = true;
        motel.BuildableItems.Add(cauldron);
        Assert.True(_service.TryQaStartNow());
        Assert.True(_service.TryDeclineOffer().Applied);
        // The start offer must be declined before the QA shutdown offer can be queued; the next
        // poll publishes it.
        Assert.Contains("queued", Chapter3QaCommand.Execute(_service, new[] { "offer", "shutdown" }, qaEnabled: true).Single());
        _service.PollEmergencyExpiry();
        Assert.Equal("motelroom", State.JobBoard.OpenOffer!.Shutdown!.PropertyCode);
        Assert.True(_service.TryAcceptOffer().Applied);
        // A poll while the cauldron still cooks leaves QuietSince unset.
        _service.PollEmergencyExpiry();
        Assert.Null(State.JobBoard.ActiveJob!.Shutdown!.QuietSince);
        cauldron.isCooking = false;
        GameClock.Instance.AddMinutes(1);
        _service.PollEmergencyExpiry();
        Assert.NotNull(State.JobBoard.ActiveJob!.Shutdown!.QuietSince);
        return State.JobBoard.ActiveJob;
    }

    [Fact]
    public void AShutdownPaysOnceTheCookingStopsForTwelveQuietHours()
    {
        var cash = Cash;
        var job = AcceptShutdown(out _);

        // Twelve quiet hours are 720 minutes; two polls then complete and pay the job.
        GameClock.Instance.AddMinutes(720);
        _service.PollEmergencyExpiry();
        _service.PollEmergencyExpiry();

        Assert.Null(State.JobBoard.ActiveJob);
        Assert.NotNull(State.JobBoard.LastCompletedJob!.Shutdown);
        Assert.Equal(cash + job.Reward, Cash);
    }

    [Fact]
    public void CookingAgainForAnHourInTheQuietWindowFailsTheShutdownIntoAMakeGood()
    {
        var job = AcceptShutdown(out var cauldron);

        // Cooking resumes inside the quiet window; the poll after 10 minutes sees it, and the poll
        // 60 minutes later fails the job.
        cauldron.isCooking = true;
        GameClock.Instance.AddMinutes(10);
        _service.PollEmergencyExpiry();
        GameClock.Instance.AddMinutes(60);
        _service.PollEmergencyExpiry();

        Assert.Null(State.JobBoard.ActiveJob);
        // The make-good opened by the failure is for the reward.
        Assert.Equal(job.Reward, Assert.Single(State.Ledger.Entries).Amount);
    }

    [Fact]
    public void ALateDeliveryFailsAndOpensAMakeGoodThatSurvivesASaveAndLoad()
    {
        var job = AcceptDeadDrop();
        // The accepted job's deadline passes within three days, which fails it and opens a
        // make-good for the reward.
        PassDays(3);

        Assert.Null(State.JobBoard.ActiveJob);
        var debt = Assert.Single(State.Ledger.Entries);
        Assert.Equal(job.Reward, debt.Amount);

        // A save followed by a pre-load and load completion must restore a state equal to the one
        // before.
        _service.OnSaveStart();
        _service.OnSaveComplete();
        var saved = State;
        _service.OnPreLoad();
        Assert.Equal(Chapter3RuntimeRejectReason.None, _service.OnLoadComplete().RejectReason);
        Assert.Equal(saved, State);
    }

    [Fact]
    public void SleepingTheNightBeforeADeadlineShowsNellsOvernightLine()
    {
        AcceptDeadDrop();
        var sleep = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.SleepController>.Instance;
        // The first sleep after accepting adds no sleep event; the next sleep carries exactly one
        // SleepMessage with the fixed line.
        sleep.StartSleep();
        Assert.Empty(sleep.SleepEvents.ToArray());
        sleep.EndSleep();

        sleep.StartSleep();
        var line = Assert.IsType<Il2CppScheduleOne.UI.SleepMessage.SleepMessage>(Assert.Single(sleep.SleepEvents.ToArray()));
        Assert.Equal("The family's job is still waiting on you.", line.Text);
    }

    [Fact]
    public void FiveSuccessesFromDay18OpenTheWarehouseOfferBoughtFor300kBuiltAtSleepAndGrownByTier()
    {
        Assert.True(_service.TryQaStartNow());
        // Each day it accepts and completes a dead-drop offer through QA, declines any other
        // offer, then passes a day, until the eligibility count of successes is reached.
        while (State.JobBoard.SuccessfulJobs < Chapter3JobTuning.WarehouseEligibilitySuccesses)
        {
            if (State.JobBoard.OpenOffer is { JobType: Chapter3JobType.DeadDrop })
            {
                Assert.True(_service.TryAcceptOffer().Applied);
                Assert.True(_service.QaDeliverActiveJob().Ok);
            }
            else if (State.JobBoard.OpenOffer is not null)
            {
                Assert.True(_service.TryDeclineOffer().Applied);
            }
            PassDays(1);
        }
        // One more day opens the warehouse offer, on a day no earlier than the eligibility day.
        PassDays(1);
        Assert.InRange(State.WarehouseOffer!.OpenedDay, Chapter3JobTuning.WarehouseEligibilityDay, int.MaxValue);

        // Exactly the 300,000 price is set, so a paid purchase leaves 0.
        Cash = 300_000f;
        _warehouse.Update();
        Assert.Equal(Chapter3MoneyOutcome.Applied, _service.TryBuyWarehouse().Outcome);
        Assert.Equal(0f, Cash);
        // Paying does not grant ownership; the build happens during the sleep's build phase.
        Assert.False(_warehouse.OwnershipUnlocked);
        var sleep = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.SleepController>.Instance;
        sleep.StartSleep();
        sleep.BeginBuildPhase();
        // The pending build runs only when the delegate reports that the controller's phase is
        // Build.
        _service.PollPendingWarehouseBuild(() => sleep.CurrentPhase == Il2CppScheduleOne.GameTime.SleepController.EPhase.Build);
        sleep.EndSleep();

        Assert.True(_warehouse.OwnershipUnlocked);
        Assert.Equal(Chapter3WarehouseCapacityTiers.Tier1Capacity, _service.ReadWarehouseTierCapacity());

        // A completed order opens tier 2, bought with Nell's button.
        Assert.Equal(Chapter3MoneyOutcome.NotPayable, _service.TryBuyWarehouseCapacity().Outcome);
        Assert.True(_service.QaCapacityUnlock().Ok);
        Cash = Chapter3PaymentTuning.CapacityPriceForTier(2);
        Assert.Equal(Chapter3MoneyOutcome.Applied, _service.TryBuyWarehouseCapacity().Outcome);
        Assert.Equal((2, 16, 0f), (State.WarehouseCapacityTier, _service.ReadWarehouseTierCapacity(), Cash));
    }

    [Fact]
    public void WeeklyCutIsBilledPaidWithNellsButtonOrMissedIntoAMakeGoodThatEscalates()
    {
        // Ownership is forced on, which lets the weekly cut be billed.
        _owned = true;
        Cash = 100_000f;
        Assert.True(_service.TryQaStartNow());
        PassDays(7);
        var cut = Assert.Single(State.Cuts.Entries);
        Assert.Equal((Chapter3WeeklyCutTuning.CutAmount, Chapter3WeeklyCutStatus.Due), (cut.Amount, cut.Status));

        Assert.Equal(Chapter3MoneyOutcome.Applied, _service.TryPayCut(cut.WeekIndex).Outcome);
        Assert.Equal(Chapter3WeeklyCutStatus.Paid, State.Cuts.Entries.Single().Status);
        // Paying drops the balance from 100,000 to 70,000, so the cut is 30,000.
        Assert.Equal(70_000f, Cash);

        // Letting the next cut pass its grace period marks it missed, and the make-good is 125
        // percent of the cut: 30,000 * 125 / 100 = 37,500.
        PassDays(7 + Chapter3WeeklyCutTuning.GraceDays + 1);
        Assert.Equal(Chapter3WeeklyCutStatus.Missed, State.Cuts.Entries.Last().Status);
        var debt = Assert.Single(State.Ledger.Entries);
        Assert.Equal(Chapter3WeeklyCutTuning.CutAmount * 125 / 100, debt.Amount);
        // The debt escalates to WarningDue after its due days; once a warning is recorded, the
        // beating stage follows after WarningToBeatingDays.
        PassDays(Chapter3MakeGoodTuning.DueDays + 1);
        Assert.Equal(Chapter3MakeGoodStage.WarningDue, State.Ledger.Entries.Single().Stage);
        Assert.True(_service.QaRecordWarning(debt.Id).Ok);
        PassDays(Chapter3MakeGoodTuning.WarningToBeatingDays);
        Assert.Equal(Chapter3MakeGoodStage.BeatingDue, State.Ledger.Entries.Single().Stage);
    }

    [Fact]
    public void EveryOcCh3SubCommandAnswers()
    {
        Assert.True(_service.TryQaStartNow());
        var commands = new[]
        {
            "status", "offer emergency", "accept", "deliver", "fail", "pay #1", "warn 1", "paycut 1", "weekpass",
            "offer shutdown", "offer cash", "offer storage", "warehouse", "warehouse spawns", "warehouse spawn here exterior",
            "demand now", "demand eligible", "demand eligible ogkush", "demand fresh", "demand fresh 3", "demand expire",
            "capacity", "capacity unlock", "capacity set 2", "capacity here", "notice show", "notice hide",
            "protection offer", "protection lapse", "protection status", "lockdown on", "lockdown off", "lockdown age 2",
            "wanted status", "officers status", "officers spawn 2", "officers clear", "checkpoint status",
            "checkpoint spot here a", "checkpoint test a", "checkpoint clear", "checkpoint pick", "heat Critical",
            "patrol foot here", "patrol vehicle here", "patrol stop", "patrol status", "patrol auto on", "patrol auto off",
            "sweep start", "sweep end", "sweep skipcap", "sweep status", "raid preview", "raid now", "raid skipcap",
            "raid status", "shutdown hold 5", "shutdown expire", "shutdown status", "storage hold done", "storage expire",
            "storage status", "cash status", "cash expire", "arthur status", "arthur hq auto", "beat probe snapshot",
        };

        // Each command is split on spaces into its words; every reply must be non-empty and must
        // not start with the unknown-subcommand message.
        foreach (var command in commands)
        {
            var reply = Chapter3QaCommand.Execute(_service, command.Split(' '), qaEnabled: true);
            Assert.NotEmpty(reply);
            Assert.DoesNotContain("Unknown oc_ch3", reply[0]);
        }
        var status = Chapter3QaCommand.Execute(_service, new[] { "status" }, qaEnabled: true);
        // The earlier fail command left make-good #1, which status now lists.
        Assert.Contains(status, line => line.StartsWith("make-good #1"));
        Assert.Contains("Unknown oc_ch3 subcommand: 'dance'.", Chapter3QaCommand.Execute(_service, new[] { "dance" }, qaEnabled: true)[0]);
        // With QA disabled every command gets the single refusal line.
        Assert.Equal("Chapter 3 QA commands are disabled: OwnerQaKeys is off.", Chapter3QaCommand.Execute(_service, new[] { "status" }, false).Single());
    }

    [Fact]
    public void OwnerQaCommandTypedInTheGameConsoleAcceptsAndReportsStatus()
    {
        var previous = Directory.GetCurrentDirectory();
        var replies = new List<string>();
        try
        {
            // Relative paths point into the temporary root, so the preferences file written here
            // with OwnerQaKeys on is the one the owner registration reads.
            Directory.SetCurrentDirectory(_root);
            Directory.CreateDirectory("UserData");
            File.WriteAllLines(Path.Combine("UserData", "MelonPreferences.cfg"), new[] { "[OrganizedCrime]", "OwnerQaKeys = true" });
            // Static hooks are set for the console command and reset in finally, so later tests in
            // the collection do not see this service or this reply sink.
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

        // The replies show offer 1 accepted and job #1 reported by status.
        Assert.Contains(replies, line => line.Contains("accepted offer 1"));
        Assert.Contains(replies, line => line.StartsWith("job: #1"));
    }
}

/// <summary>
/// What the Chapter 3 test classes build alike: the service as Chapter3Module.BuildCore builds it
/// (the composition root's sidecar repository, a story gate with no story, the day clock), and the
/// HQ runtime behind its door observer as HqModule.BuildRuntime joins them.
/// </summary>
internal static class Chapter3TestSetup
{
    public static Chapter3RuntimeService Service(SyndicateHqHostContextAdapter context, Chapter3DayClockAdapter clock, Action<string> log, Func<bool> owned)
        => new(context, OrganizedCrime.Runtime.Composition.OcCompositionRoot.CreateChapter3StateRepository, new Chapter3StoryGate(() => null!), clock, log, new Chapter3WarehouseOwnership(owned));

    public static (SyndicateHqRuntimeService Runtime, SyndicateHqDoorObserver Door, SyndicateHqRuntimeComposition Composition) Hq(
        SyndicateHqHostContextAdapter context, ISyndicateHqUnlockAuthority unlock, SyndicateHqNativeStorageRuntime storage, Action<string> log)
    {
        // The runtime is declared before the door observer because the observer's callback must
        // reach a runtime built after it; the null-conditional call drops any interaction made
        // before assignment.
        SyndicateHqRuntimeService? runtime = null;
        var door = new SyndicateHqDoorObserver((fingerprint, generation) => runtime?.HandleDoorInteraction(fingerprint, generation), log);
        runtime = new SyndicateHqRuntimeService(context, unlock, door, new SyndicateHqInteriorRuntime(log, storage), new SyndicateHqNativePlayerTransport(log), log);
        // The composition is given the context's BeginLoad as its load-begin action.
        return (runtime, door, new SyndicateHqRuntimeComposition(runtime, context.BeginLoad));
    }
}
