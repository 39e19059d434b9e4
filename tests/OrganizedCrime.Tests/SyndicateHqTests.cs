using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime;
using UnityEngine;

namespace OrganizedCrime.Tests;

/// <summary>
/// The HQ built as HqModule builds it (storage, load patch, observer, interior, runtime,
/// composition) on the game stand-in's world, with the lifecycle steps run in LifecycleTables'
/// order.
/// </summary>
[Collection("World")]
public sealed class SyndicateHqTests : IDisposable
{
    private const string Door = "OC_SyndicateHQ_Door";
    private readonly string _root = Directory.CreateTempSubdirectory("oc-hq-").FullName;
    private readonly string _save;
    private readonly List<string> _log = new();
    private readonly HarmonyLib.Harmony _harmony = new("oc.tests.hq");
    private readonly Unlock _unlock = new();
    private readonly SyndicateHqNativeStorageRuntime _storage;
    private readonly SyndicateHqDoorObserver _observer;
    private readonly SyndicateHqRuntimeService _runtime;
    private readonly SyndicateHqRuntimeComposition _hq;

    public SyndicateHqTests()
    {
        _save = Path.Combine(_root, "Saves", "76561190000000002", "SaveGame_1");
        Directory.CreateDirectory(_save);
        _storage = new SyndicateHqNativeStorageRuntime(new SyndicateHqNativeStorageBoundary(), _log.Add, _log.Add);
        Assert.True(SyndicateHqStorageLoadPatch.Apply(_harmony, _storage, new SyndicateHqStorageLoadContextAdapter(), _log.Add, _log.Add));
        var context = new SyndicateHqHostContextAdapter();
        SyndicateHqRuntimeService? runtime = null;
        _observer = new SyndicateHqDoorObserver((fingerprint, generation) => runtime?.HandleDoorInteraction(fingerprint, generation), _log.Add);
        var interior = new SyndicateHqInteriorRuntime(_log.Add, _storage);
        runtime = new SyndicateHqRuntimeService(context, _unlock, _observer, interior, new SyndicateHqNativePlayerTransport(_log.Add), _log.Add);
        _runtime = runtime;
        _hq = new SyndicateHqRuntimeComposition(runtime, context.BeginLoad);
        Load();
    }

    public void Dispose()
    {
        _storage.MarkTeardown();
        _hq.TryDispose();
        SyndicateHqStorageLoadPatch.Reset();
        _storage.Dispose();
        _harmony.UnpatchAll("oc.tests.hq");
        Singleton<LoadManager>.Instance?.ExitToMenu();
        Directory.Delete(_root, true);
    }

    private void Load()
    {
        SyndicateHqStorageLoadPatch.BeginLoadCycle();
        _hq.OnPreLoad();
        LoadManager.Boot().LoadGame(_save);
        var prepared = _hq.PrepareLoadComplete();
        SyndicateHqStorageLoadPatch.CompleteAfterVanillaLoad();
        if (prepared)
        {
            _hq.OnLoadComplete();
        }
    }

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
        _unlock.Open = true;
        var outside = new Vector3(90.5f, 1f, -30.5f);
        PlayerSingleton<PlayerMovement>.Instance.Teleport(outside, false);

        Assert.True(WorldScene.Interact(Door));
        Frame();
        Assert.Equal(SyndicateHqEntryState.EnterPrompt, _runtime.State);
        Assert.Contains("[E] Enter    [Esc] Leave", GUI.Drawn);

        Frame(KeyCode.E);
        Assert.True(_runtime.IsInside);
        Assert.NotNull(GameObject.Find(SyndicateHqInteriorDefinition.RootName));
        Assert.Equal(-79.9f, PlayerAt.y, 3);

        // Walk to the exit door: the exit prompt shows, and E goes back out.
        var exit = SyndicateHqInteriorDefinition.RootPosition;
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
        var before = PlayerAt;
        WorldScene.Interact(Door);
        Frame(KeyCode.E);
        Assert.Equal(SyndicateHqEntryState.LockedPrompt, _runtime.State);
        Assert.Contains("The family has not opened this door to you.", GUI.Drawn);
        Assert.Equal(before, PlayerAt);
    }

    [Fact]
    public void ClosetContentsComeBackThroughTheLoadPatch()
    {
        var locker = SyndicateHqStorageContract.Definitions[1];
        var room = _storage.ReadHoldRoom();
        Assert.Equal(Release1HoldRoomReadiness.Ready, room.Readiness);
        Assert.Equal(SyndicateHqStorageContract.Definitions.Count, room.Closets.Count);
        var closet = WorldStorageEntity.All.Single(entity => entity.GUID == locker.Guid);
        closet.InsertItem(Registry.GetItem("cash").GetDefaultInstance(1));
        Assert.Equal(Release1SmallCourtesyWorldMutationStatus.Applied,
            _storage.TryChangeClosetSlotCashBalance(locker.Guid.ToString("D"), 0, 250f));

        Singleton<SaveManager>.Instance.Save();
        Load();

        Assert.Contains("HQ storage load cycle captured 1 closet record(s).", _log);
        Assert.Equal(Release1SmallCourtesyWorldReadStatus.Ready,
            _storage.TryReadClosetSlotCashBalance(locker.Guid.ToString("D"), 0, out var balance));
        Assert.Equal(251f, balance);
        Assert.Equal("cash", _storage.ReadHoldRoom().Closets[1].Slots[0].ProductId);
    }

    [Fact]
    public void StorageStaysInertWithoutTheExactLoadMethod()
    {
        var inert = new SyndicateHqNativeStorageRuntime(new SyndicateHqNativeStorageBoundary(), _log.Add, _log.Add);
        Assert.False(SyndicateHqStorageLoadPatch.Apply(_harmony, new Chapter3Only(), new SyndicateHqStorageLoadContextAdapter(), _log.Add, _log.Add));
        Assert.Equal(Release1HoldRoomReadiness.NotReady, inert.ReadHoldRoom().Readiness);
        Assert.Equal(Release1SmallCourtesyWorldMutationStatus.Unavailable,
            inert.TrySetClosetSlotLocked(SyndicateHqStorageContract.Definitions[0].Guid.ToString("D"), 0, true));
    }

    [Fact]
    public void TheDoorFingerprintIsWhereTheNightclubDoorStands()
    {
        var fingerprint = _observer.CurrentFingerprint!;
        Assert.Equal(new SyndicateHqVector3(90f, 1f, -31.8f), fingerprint.Position);
        Assert.Equal("Nightclub", fingerprint.ShellPath);
        Assert.True(_observer.IsCurrent(fingerprint, _observer.Generation));
    }

    [Fact]
    public void TeardownLeavesNoListenerOnTheDoor()
    {
        _unlock.Open = true;
        Assert.Equal(1, _observer.SubscriptionCount);
        Assert.True(_hq.TryDispose());
        Assert.Equal(0, _observer.SubscriptionCount);
        WorldScene.Interact(Door);
        Frame(KeyCode.E);
        Assert.Equal(SyndicateHqEntryState.Disposed, _runtime.State);
        Assert.Null(GameObject.Find(SyndicateHqInteriorDefinition.RootName));
    }

    /// <summary>The story's unlock, as Release 1 reports it.</summary>
    private sealed class Unlock : ISyndicateHqUnlockAuthority
    {
        public bool Open { get; set; }

        public bool IsUnlocked(out string reason)
        {
            reason = Open ? string.Empty : "The family has not opened this door to you.";
            return Open;
        }
    }

    /// <summary>A hold-room storage that is not the native one, so the load patch has nothing to serve.</summary>
    private sealed class Chapter3Only : ISyndicateHqStorageRuntime
    {
        public Release1HoldRoomSnapshot ReadHoldRoom() => new(Release1HoldRoomReadiness.NotReady, []);
        public Release1SmallCourtesyWorldMutationStatus TrySetClosetSlotLocked(string closetGuid, int slotIndex, bool locked) => default;
        public Release1SmallCourtesyWorldMutationStatus TryChangeClosetSlotQuantity(string closetGuid, int slotIndex, int amount) => default;
        public Release1SmallCourtesyWorldMutationStatus TrySetClosetStorageName(string closetGuid, string name) => default;
        public Release1SmallCourtesyWorldReadStatus TryReadClosetSlotCashBalance(string closetGuid, int slotIndex, out float balance) { balance = 0; return default; }
        public Release1SmallCourtesyWorldMutationStatus TryChangeClosetSlotCashBalance(string closetGuid, int slotIndex, float amount) => default;
        public void BindInteriorRoot(Transform? root) { }
    }
}
