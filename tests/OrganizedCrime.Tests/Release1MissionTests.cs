/*
 * Runs the Release 1 missions end to end on a loaded save. Each test builds the story, world and
 * production through Release1Module over one shared engine adapter set and one HQ storage. It then
 * steps frames that run the production's Update and OnGUI passes. Between frames, tests change the
 * cartel status, discovered products, game clock, drop slots or hold-room closets, and assert the
 * resulting mission states, queued calls, drawn banner and cash. Load must keep its order: the
 * host begins the load, the story and production pre-load, the game loads, then the story and
 * production complete the load. A save is OnSaveStart followed by OnSaveComplete, and a later Load
 * reads it back.
 */
using Il2CppScheduleOne.Calling;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Persistence;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime;
using OrganizedCrime.Runtime.Release1.Phone;
using UnityEngine;

namespace OrganizedCrime.Tests;

/// <summary>
/// The Release 1 story, world and production as Release1Module builds them with the real engine
/// adapters (unlock reader over the cartel, S1API call queue, the courtesy world over the HQ
/// storage HqModule builds) on the game stand-in's loaded save, in the IMGUI fallback mode unless
/// a test asks for the native phone.
/// </summary>
[Collection("World")]
public sealed class Release1MissionTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root, and Dispose deletes it recursively after the
    /// game has left the save.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("oc-missions-").FullName;
    private readonly string _save;
    private readonly List<string> _log = new();
    /// <summary>
    /// _harmony is handed to the world adapters that tests build. _hqPatch carries the engine's
    /// patches and the storage load patch, so Dispose can unpatch them together by this id.
    /// </summary>
    private readonly HarmonyLib.Harmony _harmony = new("oc.tests.release1");
    private readonly HarmonyLib.Harmony _hqPatch = new("oc.tests.release1.hq");
    private readonly SyndicateHqHostContextAdapter _host = new();
    private readonly OrganizedCrime.Runtime.Composition.MelonEngineAdapters _engine;
    private readonly OrganizedCrime.Runtime.Composition.OcCompositionRoot _composition;
    private readonly SyndicateHqNativeStorageRuntime _storage;
    /// <summary>
    /// Both are assigned by Load, and a second Load in the same test replaces them with freshly
    /// built instances over the same save folder.
    /// </summary>
    private Release1StoryRuntimeService _story = null!;
    private Release1ProductionComposition _production = null!;

    public Release1MissionTests()
    {
        // The save folder nests a player folder under Saves, and it is created up front so
        // LoadGame finds a directory to load.
        _save = Path.Combine(_root, "Saves", "76561190000000004", "SaveGame_1");
        Directory.CreateDirectory(_save);
        // The engine patches through its own Harmony id, which Dispose unpatches with the storage load patch.
        _engine = new OrganizedCrime.Runtime.Composition.MelonEngineAdapters(_hqPatch, _log.Add);
        // The same host adapter is passed to every builder, so the story, world, production and
        // storage all read one load context.
        _composition = new OrganizedCrime.Runtime.Composition.OcCompositionRoot(_engine, _log.Add, _log.Add) { HqContext = _host };
        // The storage is built once per test and shared by every world that Load builds, so HQ
        // state carries across reloads within a test.
        _storage = OrganizedCrime.Runtime.Composition.HqModule.BuildStorage(_composition, _engine, _log.Add);
    }

    public void Dispose()
    {
        // Production is disposed first. The null-conditional covers an instance that never reached
        // Load.
        _production?.Dispose();
        // Teardown is marked on the storage before the HQ load is reset and the storage disposed.
        // Only after that is the HQ Harmony id unpatched.
        _storage.MarkTeardown();
        _engine.ResetHqStorageLoad();
        _storage.Dispose();
        _hqPatch.UnpatchAll("oc.tests.release1.hq");
        // The lockdown gate patches the game once per process, so it is reset but not unpatched.
        Release1LockdownGatePatch.Reset();
        // Leaving to the menu ends the loaded game, so the next test in the World collection
        // starts with no save loaded. The instance is null if nothing was booted.
        Singleton<LoadManager>.Instance?.ExitToMenu();
        Directory.Delete(_root, true);
    }

    /// <summary>Loads the save, optionally over a story file written first.</summary>
    private void Load(Release1StoryState? story = null, IRelease1NativePresentation? native = null, bool holdRoom = false)
    {
        // A given story is written to the sidecar before any runtime is built, so the story's
        // OnLoadComplete reads it as the saved state. A failed write fails the test with the
        // store's message.
        if (story is not null)
        {
            Release1StorySavePath.TryCreate(_save, out var path, out _);
            Assert.True(new Release1StoryStateStore(path!).TryUpdate(story, out var written), written.Message);
        }

        // A fresh story, world and production are built on every Load. The presentation mode
        // follows the native argument: null gives ImguiFallback, anything else gives Native.
        _story = OrganizedCrime.Runtime.Composition.Release1Module.BuildStory(_engine, _host);
        var world = OrganizedCrime.Runtime.Composition.Release1Module.BuildWorld(_engine, _host, _storage);
        _production = OrganizedCrime.Runtime.Composition.Release1Module.BuildProduction(
            _composition, _engine, _story, _host, world,
            native is null ? Release1PresentationMode.ImguiFallback : Release1PresentationMode.Native,
            native, () => null, _log.Add);
        // The host's load begins before either pre-load hook, and native presentation pre-loads
        // last. All three precede LoadGame.
        _host.BeginLoad();
        _story.OnPreLoad();
        _production.OnPreLoad();
        native?.OnPreLoad();
        // With holdRoom, an HQ load cycle is open across the game load and completed after it. The
        // interior is then built, so the hold-room closets exist for Room With No Name and The
        // Envelope.
        if (holdRoom) _engine.BeginHqLoadCycle();
        LoadManager.Boot().LoadGame(_save);
        if (holdRoom)
        {
            _engine.CompleteHqLoad();
            Assert.True(new SyndicateHqInteriorRuntime(_log.Add, _storage).TryEnsureBuilt(out var reason), reason);
        }
        // The story's load must be accepted before production completes its own load, since
        // production works from the loaded story.
        Assert.Equal(Release1StoryRuntimeRejectReason.None, _story.OnLoadComplete().RejectReason);
        _production.OnLoadComplete();
    }

    /// <summary>
    /// One frame does four things: it queues any key for the next frame, advances time by 0.1 s,
    /// then runs Update and OnGUI. Tests press Y to accept and N to put off the offer shown in
    /// fallback mode.
    /// </summary>
    private void Frame(KeyCode key = KeyCode.None)
    {
        if (key != KeyCode.None) Input.PressNextFrame(key);
        Time.Advance(0.1f);
        _production.Update();
        _production.OnGUI();
    }

    /// <summary>
    /// Builds a recognized story at revision 1 whose first count missions are Satisfied and the
    /// rest keep their initial state. For example, Satisfied(3) satisfies missions 0 to 2, so
    /// mission 3 is the next one offered.
    /// </summary>
    private static Release1StoryState Satisfied(int count)
    {
        var initial = Release1StoryState.CreateInitial("76561190000000004");
        return initial with
        {
            Revision = 1,
            Recognized = true,
            Missions = initial.Missions.Select((mission, index) => index < count ? mission with { State = Release1MissionState.Satisfied } : mission).ToArray()
        };
    }

    [Fact]
    public void TheFirstMissionIsOfferedByPhoneOnceTheCartelIsBeatenAcceptedAtTheCardAndPaidAtTheDrop()
    {
        Load();
        // While the cartel status is unchanged, the first frame leaves the story unrecognized.
        Frame();
        Assert.False(_story.State!.Recognized);

        // A truced cartel meets the unlock, so the next frame recognizes the story, offers mission
        // 0 and queues the caller's call, whose banner is drawn.
        Il2CppScheduleOne.Cartel.Cartel.Instance.Status = Il2Cpp.ECartelStatus.Truced;
        Frame();
        Assert.Equal(Release1MissionState.Offered, _story.State!.Missions[0].State);
        Assert.Equal("Unknown Number", Assert.Single(Singleton<CallManager>.Instance.QueuedCalls).CallerName);
        Assert.Contains(Release1PayphoneBanner.Text, GUI.Drawn);

        Il2CppScheduleOne.Product.ProductManager.DiscoveredProducts.Add(
            (Il2CppScheduleOne.Product.ProductDefinition)Il2CppScheduleOne.Registry.GetItem("ogkush"));
        Frame(KeyCode.Y);
        Assert.Equal(Release1MissionState.Active, _story.State!.Missions[0].State);
        // Acceptance stores exactly one Small Courtesy assignment, and the test reads its drop,
        // product, packaging and quantity from it.
        var ask = Assert.Single(_story.State.SmallCourtesyAssignments);
        Frame();
        Assert.DoesNotContain(Release1PayphoneBanner.Text, GUI.Drawn);
        // The next offer waits for Small Courtesy to be satisfied.
        Assert.Equal(Release1MissionState.Locked, _story.State.Missions[1].State);

        // The player leaves the brick in the drop; the family takes it and pays for it.
        var world = new S1ApiRelease1SmallCourtesyWorld(_host, _storage, null, _harmony);
        world.TryReadCashBalance(out var before);
        // The full assignment quantity goes into slot 0 of the assigned drop. The next frame sees
        // it, satisfies the mission and credits cash above the balance read before.
        world.TryInsertPackagedProduct(ask.DropGuid, 0, ask.ProductId, ask.PackagingId, ask.Quantity, out _);
        Frame();
        Assert.Equal(Release1MissionState.Satisfied, _story.State!.Missions[0].State);
        world.TryReadCashBalance(out var after);
        Assert.True(after > before);
    }

    [Fact]
    public void ADeferredOfferRingsAgainAfterALoad()
    {
        // With mission 0 satisfied, the first frame offers mission 1 and N defers it. Save start
        // and complete then write the deferral to the sidecar.
        Load(Satisfied(1));
        Frame();
        Frame(KeyCode.N);
        Assert.Equal(Release1MissionState.Deferred, _story.State!.Missions[1].State);
        _story.OnSaveStart();
        _story.OnSaveComplete();

        // Load without a story argument reads the sidecar just saved. The deferred mission comes
        // back offered at attempt 2, with its call queued again.
        Load();
        Assert.Equal((Release1MissionState.Offered, 2), (_story.State!.Missions[1].State, _story.State.Missions[1].Attempt));
        Assert.Equal("Unknown Number", Assert.Single(Singleton<CallManager>.Instance.QueuedCalls).CallerName);
        Frame();
        Assert.Contains(Release1PayphoneBanner.Text, GUI.Drawn);
    }

    [Fact]
    public void KeepTheLightsOffIsKeptWhenNoCookRunsForSeventyTwoHours()
    {
        // Satisfied(4) makes mission 4 the waiting offer, and Y accepts it.
        Load(Satisfied(4));
        Frame();
        Frame(KeyCode.Y);
        Assert.Equal(Release1MissionState.Active, _story.State!.Missions[4].State);

        Frame();
        // The frame after acceptance opens one progress record. Its clear time is set because no
        // cook is running on any owned property.
        var opened = Assert.Single(_story.State!.KeepTheLightsOffProgress);
        Assert.NotNull(opened.ClearConfirmedAtGameMinutes);

        // 72 × 60 = 4320 game minutes pass with no cook, so the next frame satisfies the mission
        // on time.
        NetworkSingleton<TimeManager>.Instance.AddMinutes(72 * 60);
        Frame();
        Assert.Equal((Release1MissionState.Satisfied, Release1MissionOutcome.OnTime), (_story.State!.Missions[4].State, _story.State.Missions[4].Outcome));
        // The Envelope is offered next.
        Frame();
        Assert.Equal(Release1MissionState.Offered, _story.State!.Missions[5].State);
    }

    [Fact]
    public void TheStagingKeysStageAPackageDumpItAndShortIt()
    {
        Load();
        var world = new S1ApiRelease1SmallCourtesyWorld(_host, _storage, null, _harmony);
        Il2CppScheduleOne.Product.ProductManager.DiscoveredProducts.Add(
            (Il2CppScheduleOne.Product.ProductDefinition)Il2CppScheduleOne.Registry.GetItem("ogkush"));

        // The harnesses run straight against the world adapter, without the story runtime.
        var staged = Release1WrongAddressStagingHarness.TryStage(world);
        Assert.Equal(Release1HarnessStatus.Succeeded, staged.Status);
        var dumped = Release1WrongAddressStagingHarness.TryDump(world).Lines;
        // The dump lines include the staged package's packaging and quantity, shown here as one
        // brick.
        Assert.Contains(dumped, line => line.Contains("packaging brick quantity 1", StringComparison.Ordinal));
        // One unit is too few to take two from, so the quantity proof refuses.
        Assert.Equal(Release1HarnessStatus.Refused, Release1ShortNoticeQuantityHarness.TryDecrementByTwo(world).Status);
    }

    [Fact]
    public void TheDumpKeysReadTheWorld()
    {
        Load();
        var world = new S1ApiRelease1SmallCourtesyWorld(_host, _storage, null, _harmony);

        // Each dump harness starts its output with a fixed prefix line, which is what these checks
        // rely on.
        Assert.StartsWith("registered npcs: ", Release1NpcRegistryDumpHarness.TryDump().Lines[0]);
        Assert.StartsWith("owned properties: ", Release1KeepTheLightsOffProductionGateHarness.TryDumpProductionActivity(world).Lines[0]);
        Assert.Equal(Release1HarnessStatus.Succeeded, Release1RoomWithNoNameHoldRoomHarness.TryDump(world).Status);
    }

    [Fact]
    public void AnOfferComesAsTheContactsMessageAndIsAcceptedByItsReply()
    {
        // The native presentation is built in Native mode. The null-forgiving operator asserts
        // that this mode returns one.
        var native = OrganizedCrime.Runtime.Composition.Release1Module.BuildRelease1Native(_engine, Release1PresentationMode.Native, _log.Add)!;
        // Satisfied(5) makes The Envelope, mission 5, the waiting offer.
        Load(Satisfied(5), native);
        Frame();

        // In native mode, the offer is the family contact's message, and its responses carry the
        // choices. Triggering the first one, Accept, accepts the mission without a key press.
        var contact = S1API.Entities.NPC.All.OfType<Release1FamilyContactNpc>().Single();
        Assert.Equal(new[] { "Accept", "Not now" }, contact.Responses.Select(response => response.Text));
        contact.Responses[0].OnTriggered!();
        Assert.Equal(Release1MissionState.Active, _story.State!.Missions[5].State);

        // The Envelope's quest marks the job in the quest log while it is open.
        Frame();
        // The quest is read back through the native presentation by the mission service's quest
        // id. It is expected to hold a single entry in the Active state.
        Assert.True(native.TryReadQuest(Release1TheEnvelopeMissionService.QuestId, out var quest) == Release1NativePresentationStatus.Succeeded
            && quest!.EntryStates.SequenceEqual(new[] { Release1DesiredEntryState.Active }));
    }

    [Fact]
    public void WrongAddressStagesThePackageAndIsSatisfiedWhenThePlayerMovesItToTheRightDrop()
    {
        Load(Satisfied(1));
        Il2CppScheduleOne.Product.ProductManager.DiscoveredProducts.Add(
            (Il2CppScheduleOne.Product.ProductDefinition)Il2CppScheduleOne.Registry.GetItem("ogkush"));
        Frame();
        Frame(KeyCode.Y);
        // Accepting Wrong Address stores one route, which holds both the wrong and the right drop.
        var route = Assert.Single(_story.State!.WrongAddressAssignments);
        Frame();
        // The frame after acceptance queues a call whose stages name the right drop.
        Assert.Contains(Singleton<CallManager>.Instance.QueuedCalls, call => call.Stages.Any(stage => stage.Contains(route.RightDropName, StringComparison.Ordinal)));

        // The player carries the package from the wrong drop to the right one; it is staged once
        // an attempt, so neither the carry nor a load puts a second one in the wrong drop.
        var world = new S1ApiRelease1SmallCourtesyWorld(_host, _storage, null, _harmony);
        // Taking the one unit out of slot 0 of the wrong drop stands for the player picking the
        // package up.
        Assert.Equal(Release1SmallCourtesyWorldMutationStatus.Applied, world.TryChangeSlotQuantity(route.WrongDropGuid, 0, -1));
        Frame();
        _story.OnSaveStart();
        _story.OnSaveComplete();
        // After the save and reload, the wrong drop must still be empty, which shows the package
        // is not staged again on load.
        Load();
        Frame();
        world.TryReadDeadDropSlots(route.WrongDropGuid, out var wrong);
        Assert.All(wrong, slot => Assert.Equal(0, slot.Quantity));
        // The unit is placed in the right drop. The next frame satisfies mission 1, and the family
        // empties that drop.
        Assert.Equal(Release1SmallCourtesyWorldMutationStatus.Applied, world.TryInsertPackagedProduct(route.RightDropGuid, 0, route.ProductId, route.PackagingId, 1, out _));
        Frame();

        Assert.Equal(Release1MissionState.Satisfied, _story.State!.Missions[1].State);
        world.TryReadDeadDropSlots(route.RightDropGuid, out var slots);
        Assert.All(slots, slot => Assert.Equal(0, slot.Quantity));
    }

    [Fact]
    public void ShortNoticeIsPaidWhenTheDropHoldsTheWholeStack()
    {
        // Satisfied(3) makes Short Notice, mission 3, the offer accepted by Y.
        Load(Satisfied(3));
        Il2CppScheduleOne.Product.ProductManager.DiscoveredProducts.Add(
            (Il2CppScheduleOne.Product.ProductDefinition)Il2CppScheduleOne.Registry.GetItem("ogkush"));
        Frame();
        Frame(KeyCode.Y);
        var order = Assert.Single(_story.State!.ShortNoticeAssignments);
        var world = new S1ApiRelease1SmallCourtesyWorld(_host, _storage, null, _harmony);
        world.TryReadCashBalance(out var before);

        // Two stacks of five are noted as spread and not yet accepted.
        world.TryInsertPackagedProduct(order.DropGuid, 0, order.ProductId, order.PackagingId, order.Quantity / 2, out _);
        world.TryInsertPackagedProduct(order.DropGuid, 1, order.ProductId, order.PackagingId, order.Quantity / 2, out _);
        Frame();
        Assert.True(Assert.Single(_story.State!.ShortNoticeProgress).SpreadNoticed);

        // Moving slot 1's half into slot 0 leaves the whole quantity in one stack, so the next
        // frame pays the order on time.
        world.TryChangeSlotQuantity(order.DropGuid, 1, -order.Quantity / 2);
        world.TryChangeSlotQuantity(order.DropGuid, 0, order.Quantity / 2);
        Frame();
        Assert.Equal((Release1MissionState.Satisfied, Release1MissionOutcome.OnTime), (_story.State!.Missions[3].State, _story.State.Missions[3].Outcome));
        world.TryReadCashBalance(out var after);
        Assert.True(after > before);
    }

    [Fact]
    public void ShortNoticeStockedPastItsDeadlineIsLate()
    {
        Load(Satisfied(3));
        Frame();
        Frame(KeyCode.Y);
        Frame();
        var order = Assert.Single(_story.State!.ShortNoticeAssignments);
        // The order is due twelve game hours, or 720 minutes, after acceptance. Advancing 721
        // minutes puts the stocking one minute past due, so it is satisfied as Late.
        NetworkSingleton<TimeManager>.Instance.AddMinutes(721);
        new S1ApiRelease1SmallCourtesyWorld(_host, _storage, null, _harmony)
            .TryInsertPackagedProduct(order.DropGuid, 0, order.ProductId, order.PackagingId, order.Quantity, out _);
        Frame();
        Assert.Equal((Release1MissionState.Satisfied, Release1MissionOutcome.Late), (_story.State!.Missions[3].State, _story.State.Missions[3].Outcome));
    }

    [Fact]
    public void TheProjectorsPlanHoldsTheWaitingOfferThenTheAcceptedTermsAsQuestRows()
    {
        Load(Satisfied(3));
        Frame();
        // While the offer waits, the projector's plan holds a decision titled with the mission
        // name and no quest.
        var offer = _production.Projector.LastPlan!.Decision!;
        Assert.Equal("Short Notice", offer.Prompt);
        Assert.Equal(new[] { "Accept", "Not now" }, offer.Options.Select(option => option.Label));
        Assert.Null(_production.Projector.LastPlan.Quest);

        Frame(KeyCode.Y);
        // After acceptance, the decision is gone and the quest holds two rows: the order's terms
        // and its due time.
        Frame();
        var plan = _production.Projector.LastPlan!;
        Assert.Null(plan.Decision);
        // The priciest known product; accepted at 07:00 on the first day, it is due twelve game hours later.
        var order = Assert.Single(_story.State!.ShortNoticeAssignments);
        // The day and time come from acceptance at 07:00 on day 0 plus twelve hours. The product
        // and quantity come from the assignment.
        Assert.Equal(
            new[] { $"Leave 10 bricks of Cocaine in one stack at {order.DropName}", "Due by day 0, 19:00" },
            plan.Quest!.Entries.Select(entry => entry.Text));
    }

    [Fact]
    public void RoomWithNoNameIsStagedHeldInTheHqAndPaidAtTheSyndicateDrop()
    {
        // The storage load patch is applied before Load, so the held HQ load cycle runs through
        // it.
        OrganizedCrime.Runtime.Composition.HqModule.ApplyStorageLoadPatch(_engine, _storage, _log.Add);
        Load(Satisfied(2), holdRoom: true);
        Il2CppScheduleOne.Product.ProductManager.DiscoveredProducts.Add(
            (Il2CppScheduleOne.Product.ProductDefinition)Il2CppScheduleOne.Registry.GetItem("ogkush"));
        Frame();
        Frame(KeyCode.Y);
        var job = Assert.Single(_story.State!.RoomWithNoNameAssignments);
        var world = new S1ApiRelease1SmallCourtesyWorld(_host, _storage, null, _harmony);
        Frame();
        // The frame after acceptance stages the consignment in the job's legacy drop.
        Assert.True(Assert.Single(_story.State!.RoomWithNoNameProgress).Staged);

        // The player takes the consignment and stows it in closet A.
        world.TryChangeSlotQuantity(job.LegacyDropGuid, 0, -job.Quantity);
        Frame();
        // Closet A is the first storage definition, found among the world storage entities by its
        // GUID.
        var closet = Il2CppScheduleOne.Storage.WorldStorageEntity.All.First(entity => entity.GUID == SyndicateHqStorageContract.Definitions[0].Guid);
        closet.ItemSlots[0].SetStoredItem(new Il2CppScheduleOne.Product.ProductItemInstance(
            Il2CppScheduleOne.Registry.GetItem(job.ProductId), job.Quantity, Il2CppScheduleOne.ItemFramework.EQuality.Standard,
            (Il2CppScheduleOne.Product.Packaging.PackagingDefinition)Il2CppScheduleOne.Registry.GetItem(job.PackagingId)));
        Frame();
        // Advancing HoldHours × 60 game minutes while the stack sits in the closet meets the hold.
        // The record then shows custody, stowed and hold satisfied together.
        NetworkSingleton<TimeManager>.Instance.AddMinutes(job.HoldHours * 60);
        Frame();
        Assert.True(_story.State!.RoomWithNoNameProgress.Single() is { Custody: true, Stowed: true, HoldSatisfied: true });

        // Then on to the Syndicate drop.
        closet.ItemSlots[0].ClearStoredInstance();
        world.TryInsertPackagedProduct(job.SyndicateDropGuid, 0, job.ProductId, job.PackagingId, job.Quantity, out _);
        Frame();
        Assert.Equal(Release1MissionState.Satisfied, _story.State!.Missions[2].State);
    }

    [Fact]
    public void TheEnvelopeIsCollectedOnceTheHoldRoomHoldsItsCash()
    {
        OrganizedCrime.Runtime.Composition.HqModule.ApplyStorageLoadPatch(_engine, _storage, _log.Add);
        Load(Satisfied(5), holdRoom: true);
        Frame();
        Frame(KeyCode.Y);
        var closet = SyndicateHqStorageContract.Definitions[0].Guid;
        // One cash item goes into closet A, and its slot balance is then raised by Amount − 1000.
        // With the item's $1, the slot holds Amount − 999, still short, so the mission stays
        // Active.
        Il2CppScheduleOne.Storage.WorldStorageEntity.All.First(entity => entity.GUID == closet)
            .InsertItem(Il2CppScheduleOne.Registry.GetItem("cash").GetDefaultInstance(1));
        _storage.TryChangeClosetSlotCashBalance(closet.ToString("D"), 0, Release1TheEnvelopeMissionService.Amount - 1000);
        Frame();
        Assert.Equal(Release1MissionState.Active, _story.State!.Missions[5].State);

        // Another 1500 brings the slot to Amount + 501. The envelope takes Amount and leaves 501.
        _storage.TryChangeClosetSlotCashBalance(closet.ToString("D"), 0, 1500);
        Frame();
        Assert.Equal(Release1MissionState.Satisfied, _story.State!.Missions[5].State);
        _storage.TryReadClosetSlotCashBalance(closet.ToString("D"), 0, out var left);
        // A fresh cash item holds $1, so $5,501 lay there and $501 stays.
        Assert.Equal(501f, left);
        // Chief Campbell's account opens once The Envelope is settled.
        Frame();
        Assert.Equal(Release1MissionState.Offered, _story.State!.Missions[6].State);
    }

    [Fact]
    public void ACookLeftRunningPastTheGraceFailsKeepTheLightsOffAndAMakeGoodIsOffered()
    {
        Load(Satisfied(4));
        Frame();
        Frame(KeyCode.Y);
        Frame();
        // The player owns the motel room. A cooking cauldron added to its buildables makes the
        // next frame record a breach time.
        var motel = Il2CppScheduleOne.Property.Property.OwnedProperties.ToArray().Single(property => property.PropertyCode == "motelroom");
        var cauldron = new GameObject("Cauldron").AddComponent<Il2CppScheduleOne.ObjectScripts.Cauldron>();
        cauldron.isCooking = true;
        motel.BuildableItems.Add(cauldron);
        Frame();
        Assert.NotNull(Assert.Single(_story.State!.KeepTheLightsOffProgress).BreachSincePassGameMinutes);

        // After the grace passes, the first frame fails the mission and the second offers the
        // make-good at attempt 2. Two calls are then queued.
        NetworkSingleton<TimeManager>.Instance.AddMinutes((int)Release1QuietWindow.BreachGraceGameMinutes);
        Frame();
        Frame();
        var mission = _story.State!.Missions[4];
        Assert.Equal((Release1MissionState.MakeGoodOffered, Release1MissionOutcome.RequiredFailure, 2), (mission.State, mission.Outcome, mission.Attempt));
        Assert.Equal(2, Singleton<CallManager>.Instance.QueuedCalls.Count);

        // "Not now" puts the make-good off at its attempt; the next load offers it again.
        Frame(KeyCode.N);
        Frame();
        Assert.Equal((Release1MissionState.MakeGoodOffered, 2), (_story.State!.Missions[4].State, _story.State.Missions[4].Attempt));
        Assert.DoesNotContain(Release1PayphoneBanner.Text, GUI.Drawn);
        _story.OnSaveStart();
        _story.OnSaveComplete();
        // Reloading from the saved sidecar offers the make-good again, so its banner returns.
        Load();
        Frame();
        Assert.Contains(Release1PayphoneBanner.Text, GUI.Drawn);

        // Answering the make-good ends its call, so the payphone banner goes.
        Frame(KeyCode.Y);
        Frame();
        Assert.Equal((Release1MissionState.MakeGoodActive, 2), (_story.State!.Missions[4].State, _story.State.Missions[4].Attempt));
        Assert.DoesNotContain(Release1PayphoneBanner.Text, GUI.Drawn);
    }
}
