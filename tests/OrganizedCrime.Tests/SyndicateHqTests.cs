/*
 * These integration tests build the Syndicate HQ through HqModule inside a temporary save tree.
 * Every log line and receipt is collected into one list so that tests can assert exact messages.
 * The constructor runs one full load cycle. Door tests then interact with the door and step
 * frames, checking the entry state, the drawn GUI text and the player's position. Storage tests
 * put items into closets and check them through reads, locks and a save-and-reload. The remaining
 * tests feed the door into Chapter 3's demand world and check that teardown removes the door
 * listener.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime;
using OrganizedCrime.Runtime.Release1.Missions;
using UnityEngine;

namespace OrganizedCrime.Tests;

/// <summary>
/// The HQ built through HqModule (storage, load patch, observer, interior, runtime with the
/// story's unlock, composition) on the game stand-in's world, with the lifecycle steps run in
/// LifecycleTables' order.
/// </summary>
[Collection("World")]
public sealed class SyndicateHqTests : IDisposable
{
    /// <summary>
    /// The world object name that WorldScene.Interact targets for the HQ entrance.
    /// </summary>
    private const string Door = "OC_SyndicateHQ_Door";
    private readonly string _root = Directory.CreateTempSubdirectory("oc-hq-").FullName;
    private readonly string _save;
    /// <summary>
    /// Receives receipts, engine messages and runtime messages alike, so assertions match the exact
    /// strings.
    /// </summary>
    private readonly List<string> _log = new();
    /// <summary>
    /// The Harmony id matches the UnpatchAll in Dispose, so only this fixture's patches are
    /// removed.
    /// </summary>
    private readonly HarmonyLib.Harmony _harmony = new("oc.tests.hq");
    private readonly OrganizedCrime.Runtime.Composition.MelonEngineAdapters _engine;
    private readonly OrganizedCrime.Runtime.Composition.OcCompositionRoot _oc;
    private readonly SyndicateHqHostContextAdapter _context = new();
    private readonly Release1StoryRuntimeService _story;
    private readonly SyndicateHqNativeStorageRuntime _storage;
    private readonly SyndicateHqDoorObserver _observer;
    private readonly SyndicateHqRuntimeService _runtime;
    private readonly SyndicateHqRuntimeComposition _hq;

    public SyndicateHqTests()
    {
        // The save folder is nested two levels under Saves; this is the path later handed to
        // LoadGame.
        _save = Path.Combine(_root, "Saves", "76561190000000002", "SaveGame_1");
        Directory.CreateDirectory(_save);
        // Dispose resets this to a no-op so later code does not append to this fixture's list.
        OrganizedCrimeLog.Receipt = _log.Add;
        _engine = new OrganizedCrime.Runtime.Composition.MelonEngineAdapters(_harmony, _log.Add);
        // The same context adapter goes to the story and the HQ runtime, so all of them read one
        // host context.
        _oc = new OrganizedCrime.Runtime.Composition.OcCompositionRoot(_engine, _log.Add, _log.Add) { HqContext = _context };
        _storage = OrganizedCrime.Runtime.Composition.HqModule.BuildStorage(_oc, _engine, _log.Add);
        // The load patch is applied before the first Load, so closet records restored by the game
        // pass through it.
        OrganizedCrime.Runtime.Composition.HqModule.ApplyStorageLoadPatch(_engine, _storage, _log.Add);
        _story = new Release1StoryRuntimeService(_context, OrganizedCrime.Runtime.Composition.OcCompositionRoot.CreateRelease1StoryRepository);
        var hq = OrganizedCrime.Runtime.Composition.HqModule.BuildRuntime(_oc, _engine, _context, _story, _storage, _log.Add);
        (_observer, _runtime, _hq) = (hq.Observer, hq.Runtime, hq.Composition);
        // Every test starts from one completed load.
        Load();
    }

    /// <summary>
    /// Teardown runs roughly in reverse of construction: storage is marked as tearing down, then
    /// the composition, the engine's HQ load state, the storage and the story are disposed. Harmony
    /// patches are removed, the world returns to the menu if a LoadManager exists, and the
    /// temporary tree is deleted.
    /// </summary>
    public void Dispose()
    {
        OrganizedCrimeLog.Receipt = _ => { };
        _storage.MarkTeardown();
        _hq.TryDispose();
        _engine.ResetHqStorageLoad();
        _storage.Dispose();
        _story.Dispose();
        _harmony.UnpatchAll("oc.tests.hq");
        Singleton<LoadManager>.Instance?.ExitToMenu();
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// The HQ and story pre-load hooks run before the game loads the save. HQ load completion runs
    /// only if PrepareLoadComplete returned true, and only after the story and the engine have
    /// finished their load steps. The closet test calls this a second time to reload after saving.
    /// </summary>
    private void Load()
    {
        _engine.BeginHqLoadCycle();
        _hq.OnPreLoad();
        _story.OnPreLoad();
        LoadManager.Boot().LoadGame(_save);
        var prepared = _hq.PrepareLoadComplete();
        _story.OnLoadComplete();
        _engine.CompleteHqLoad();
        if (prepared)
        {
            _hq.OnLoadComplete();
        }
    }

    /// <summary>The story up to Room With No Name's offer, which opens the HQ door.</summary>
    private void OpenTheDoor()
    {
        // Recognition comes first, then two missions run to completion, and only then is Room With
        // No Name offered.
        Release1StoryOwnerQaRecognitionHarness.TryRecognize(_context, _story);
        Walk(Release1MissionDescriptors.SmallCourtesy, (key, attempt, correlation) =>
            new Release1SmallCourtesyAssignment(key, attempt, Release1SmallCourtesyAssignmentMode.Primary, correlation, "ogkush", "brick", 1, "drop", "Drop"));
        Walk(Release1MissionDescriptors.WrongAddress, (key, attempt, correlation) =>
            new Release1WrongAddressAssignment(key, attempt, Release1WrongAddressAssignmentMode.Primary, correlation, "ogkush", "brick", "a", "A", "b", "B"));
        Assert.True(_story.TryExecute(_story.CreateCommand("release1.room-with-no-name", Release1TransitionKind.MissionOffered, "rwnn-offer")!).Accepted);
    }

    /// <summary>
    /// Offers, accepts and completes one mission, failing the test if any step is refused. The
    /// assignment is built from the accept command's attempt and correlation id, so the two stay
    /// matched. Completion is sent with Late timing.
    /// </summary>
    private void Walk<TAssignment, TMode>(
        Release1MissionDescriptor<TAssignment, TMode> descriptor, Func<string, int, string, TAssignment> assignment)
    {
        Assert.True(_story.TryExecute(_story.CreateCommand(descriptor.MissionKey, Release1TransitionKind.MissionOffered, descriptor.MissionKey + "-offer")!).Accepted);
        var accept = _story.CreateCommand(descriptor.MissionKey, Release1TransitionKind.MissionAccepted, descriptor.MissionKey + "-accept", descriptor.TermsVersion)!;
        Assert.True(_story.TryAccept(descriptor, accept, assignment(descriptor.MissionKey, accept.Attempt, accept.CorrelationId)).Accepted);
        var done = _story.CreateCommand(descriptor.MissionKey, Release1TransitionKind.MissionCompleted, descriptor.MissionKey + "-done")!;
        Assert.True(_story.TryExecute(done with { CompletionTiming = Release1CompletionTiming.Late }).Accepted);
    }

    /// <summary>
    /// A key is queued for the next frame, time moves 0.1 seconds, and Update runs before OnGUI so
    /// GUI.Drawn reflects the state after the update.
    /// </summary>
    private void Frame(KeyCode key = KeyCode.None)
    {
        if (key != KeyCode.None)
        {
            Input.PressNextFrame(key);
        }

        Time.Advance(0.1f);
        _hq.Update();
        _hq.OnGUI();
    }

    private static Vector3 PlayerAt => Player.Local.transform.position;

    [Fact]
    public void TheUnlockedDoorTakesThePlayerInAndBackToWhereHeStood()
    {
        OpenTheDoor();
        // Entry remembers this spot, and leaving must return the player to exactly it.
        var outside = new Vector3(90.5f, 1f, -30.5f);
        PlayerSingleton<PlayerMovement>.Instance.Teleport(outside, false);

        Assert.True(WorldScene.Interact(Door));
        Frame();
        Assert.Equal(SyndicateHqEntryState.EnterPrompt, _runtime.State);
        Assert.Contains("[E] Enter    [Esc] Leave", GUI.Drawn);

        // Pressing E at the enter prompt moves the player into the interior, whose root object now
        // exists.
        Frame(KeyCode.E);
        Assert.True(_runtime.IsInside);
        Assert.NotNull(GameObject.Find(SyndicateHqInteriorDefinition.RootName));
        Assert.Equal(-79.9f, PlayerAt.y, 3);

        // Walk to the exit door: the exit prompt shows, and E goes back out.
        var exit = SyndicateHqInteriorDefinition.RootPosition;
        // Placing the player 0.1 above and 4 along z from the interior root puts them where the
        // exit prompt shows.
        PlayerSingleton<PlayerMovement>.Instance.Teleport(new Vector3(exit.X, exit.Y + 0.1f, exit.Z + 4f), false);
        Frame();
        Assert.Contains("[E] Leave the HQ", GUI.Drawn);
        Frame(KeyCode.E);
        Assert.Equal(SyndicateHqEntryState.AwaitingDoor, _runtime.State);
        Assert.Equal(outside, PlayerAt);
    }

    [Fact]
    public void TheDoorIsLockedBeforeTheStoryOpensIt()
    {
        // Without OpenTheDoor the story has not unlocked the door, so E shows the locked prompt
        // and the player stays put.
        var before = PlayerAt;
        WorldScene.Interact(Door);
        Frame(KeyCode.E);
        Assert.Equal(SyndicateHqEntryState.LockedPrompt, _runtime.State);
        Assert.Contains("[Esc] Close", GUI.Drawn);
        Assert.Equal(before, PlayerAt);
    }

    [Fact]
    public void ClosetContentsComeBackThroughTheLoadPatch()
    {
        // Index 1 is the closet used throughout, and hold-room index 1 must be that same closet.
        var locker = SyndicateHqStorageContract.Definitions[1];
        var room = _storage.ReadHoldRoom();
        Assert.Equal(Release1HoldRoomReadiness.Ready, room.Readiness);
        Assert.Equal(SyndicateHqStorageContract.Definitions.Count, room.Closets.Count);
        var closet = WorldStorageEntity.All.Single(entity => entity.GUID == locker.Guid);
        // One cash item is inserted, then its balance is raised by 250, so 1 + 250 gives the 251
        // read back after reload.
        closet.InsertItem(Registry.GetItem("cash").GetDefaultInstance(1));
        Assert.Equal(Release1SmallCourtesyWorldMutationStatus.Applied,
            _storage.TryChangeClosetSlotCashBalance(locker.Guid.ToString("D"), 0, 250f));

        Singleton<SaveManager>.Instance.Save();
        Load();

        // Only this closet holds anything, so the load patch captures one record.
        Assert.Contains("HQ storage load cycle captured 1 closet record(s).", _log);
        Assert.Equal(Release1SmallCourtesyWorldReadStatus.Ready,
            _storage.TryReadClosetSlotCashBalance(locker.Guid.ToString("D"), 0, out var balance));
        Assert.Equal(251f, balance);
        Assert.Equal("cash", _storage.ReadHoldRoom().Closets[1].Slots[0].ProductId);
    }

    [Fact]
    public void RaidsReadAndLockTheHoldRoomSlotsTheStoryFills()
    {
        var guid = SyndicateHqStorageContract.Definitions[0].Guid;
        var closet = WorldStorageEntity.All.Single(entity => entity.GUID == guid);
        // Three standard-quality ogkush in brick packaging go into slot 0 of the first closet.
        closet.InsertItem(new Il2CppScheduleOne.Product.ProductItemInstance(
            Registry.GetItem("ogkush"), 3, EQuality.Standard, Registry.GetItem("brick") as Il2CppScheduleOne.Product.Packaging.PackagingDefinition));

        Assert.True(((OrganizedCrime.Runtime.Chapter3.IChapter3RaidHqSlotReader)_storage).TryReadRaidSlot(guid.ToString("D"), 0, out var read));
        // The fingerprint starts with the product and packaging ids, matching the hold-room slot
        // read below.
        Assert.Equal((3, "ogkush|brick|20|value=38"), (read!.Quantity, read.Fingerprint));
        var slot = _storage.ReadHoldRoom().Closets[0].Slots[0];
        Assert.Equal(("ogkush", "brick", true), (slot.ProductId, slot.PackagingId, slot.IsPackaged));
        Assert.Equal(Release1SmallCourtesyWorldMutationStatus.Applied, _storage.TrySetClosetSlotLocked(guid.ToString("D"), 0, true));
        Assert.True(closet.ItemSlots[0].IsRemovalLocked);
        // With the slot locked and holding 3, taking 4 is rejected.
        Assert.Equal(Release1SmallCourtesyWorldMutationStatus.Rejected, _storage.TryChangeClosetSlotQuantity(guid.ToString("D"), 0, -4));
    }

    [Fact]
    public void StorageStaysInertWithoutTheExactLoadMethod()
    {
        // Built directly from a boundary rather than through HqModule, so the load patch never
        // serves it.
        var inert = new SyndicateHqNativeStorageRuntime(new SyndicateHqNativeStorageBoundary(), _log.Add, _log.Add);
        // Patching with a storage that is not the native runtime logs that HQ storage stays inert.
        OrganizedCrime.Runtime.Composition.HqModule.ApplyStorageLoadPatch(_engine, new Chapter3Only(), _log.Add);
        Assert.Contains("[Organized Crime] Native Syndicate HQ storage will remain inert because its exact vanilla load prefix was unavailable.", _log);
        // Inert storage reports NotReady and answers mutations with Unavailable.
        Assert.Equal(Release1HoldRoomReadiness.NotReady, inert.ReadHoldRoom().Readiness);
        Assert.Equal(Release1SmallCourtesyWorldMutationStatus.Unavailable,
            inert.TrySetClosetSlotLocked(SyndicateHqStorageContract.Definitions[0].Guid.ToString("D"), 0, true));
    }

    [Fact]
    public void TheNightclubDoorsPositionReachesChapter3sDemandWorld()
    {
        var clock = new Chapter3DayClockAdapter(_log.Add);
        // The story gate returns null and the warehouse is not owned; only the demand world's door
        // reading is checked.
        using var chapter3 = new Chapter3RuntimeService(_context, OrganizedCrime.Runtime.Composition.OcCompositionRoot.CreateChapter3StateRepository,
            new Chapter3StoryGate(() => null!), clock, _log.Add, new Chapter3WarehouseOwnership(() => false));
        // The observer is passed as a delegate, so the demand world reads the door position from
        // the HQ built in the constructor.
        OrganizedCrime.Runtime.Composition.Chapter3Module.BuildDemand(
            _oc, _engine, chapter3, _storage, () => _observer, new Release1PayphoneBanner(), _log.Add);

        Assert.True(chapter3.DemandWorld.TryReadHqDoor(out var x, out var y, out var z));
        Assert.Equal((90f, 1f, -31.8f), (x, y, z));
        Assert.Equal("Nightclub", _observer.CurrentFingerprint!.ShellPath);
        // The clock is not in a using block, so it is disposed by hand.
        clock.Dispose();
    }

    [Fact]
    public void TeardownLeavesNoListenerOnTheDoor()
    {
        // The composition holds exactly one door subscription until it is disposed.
        Assert.Equal(1, _observer.SubscriptionCount);
        Assert.True(_hq.TryDispose());
        Assert.Equal(0, _observer.SubscriptionCount);
        // After disposal, interacting with the door and pressing E leaves the runtime Disposed,
        // and no interior is built.
        WorldScene.Interact(Door);
        Frame(KeyCode.E);
        Assert.Equal(SyndicateHqEntryState.Disposed, _runtime.State);
        Assert.Null(GameObject.Find(SyndicateHqInteriorDefinition.RootName));
    }

    /// <summary>A hold-room storage that is not the native one, so the load patch has nothing to serve.</summary>
    private sealed class Chapter3Only : ISyndicateHqStorageRuntime
    {
        /// <summary>
        /// Every member returns NotReady, default statuses or zero, so nothing in it looks like
        /// native storage.
        /// </summary>
        public Release1HoldRoomSnapshot ReadHoldRoom() => new(Release1HoldRoomReadiness.NotReady, []);
        public Release1SmallCourtesyWorldMutationStatus TrySetClosetSlotLocked(string closetGuid, int slotIndex, bool locked) => default;
        public Release1SmallCourtesyWorldMutationStatus TryChangeClosetSlotQuantity(string closetGuid, int slotIndex, int amount) => default;
        public Release1SmallCourtesyWorldMutationStatus TrySetClosetStorageName(string closetGuid, string name) => default;
        public Release1SmallCourtesyWorldReadStatus TryReadClosetSlotCashBalance(string closetGuid, int slotIndex, out float balance) { balance = 0; return default; }
        public Release1SmallCourtesyWorldMutationStatus TryChangeClosetSlotCashBalance(string closetGuid, int slotIndex, float amount) => default;
        public void BindInteriorRoot(Transform? root) { }
    }
}
