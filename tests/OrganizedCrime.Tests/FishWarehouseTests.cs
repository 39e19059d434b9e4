/*
 * Tests the fish warehouse in two groups. FishWarehouseTests drives
 * FishWarehousePersistenceService alone against a temporary save folder: a save writes a sidecar
 * file under OrganizedCrime, a load reads it back into the applied callback and CurrentState, and
 * an unreadable sidecar gives no state. FishWarehouseWorldTests builds the whole warehouse with
 * WarehouseModule.Build on the game classes and loads a save in its constructor, so every test
 * starts from a finished load. Its Load, Save and Frame helpers run the steps in the host's order,
 * and Dispose resets the warehouse's engine hooks, removes its Harmony patches and deletes the
 * temporary folder.
 */
using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime;

namespace OrganizedCrime.Tests;

public class FishWarehouseTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it afterwards.
    /// </summary>
    private readonly string _save = Directory.CreateTempSubdirectory("oc-warehouse-").FullName;
    private readonly List<string> _log = new();

    public void Dispose() => Directory.Delete(_save, true);

    /// <summary>The persistence service as WarehouseModule joins it (snapshot store, replay lifecycle).</summary>
    private FishWarehousePersistenceService Persistence(
        Func<FishWarehouseSaveState> capture, Action<FishWarehouseSaveState?> applied,
        FishWarehousePropertySnapshotStore? snapshots = null, FishWarehouseReplayLifecycle? lifecycle = null) =>
        new(new FishWarehouseSaveStore(), () => _save, capture, applied, _log.Add,
            snapshots ?? new FishWarehousePropertySnapshotStore(),
            lifecycle ?? new FishWarehouseReplayLifecycle(_ => new FishWarehouseCaptureRecoveryPrerequisites(false, false, false, false)));

    [Fact]
    public void SaveWritesTheSidecarAndLoadAppliesIt()
    {
        // The capture callback reports an owned warehouse, so the save writes Owned = true into
        // the sidecar.
        Persistence(() => new FishWarehouseSaveState(true), _ => { }).HandleSaveComplete();
        Assert.True(File.Exists(Path.Combine(_save, "OrganizedCrime", FishWarehouseSaveStore.FileName)));

        FishWarehouseSaveState? applied = null;
        // A second service whose capture reports unowned, so an owned result can only come from
        // the file that was written.
        var loaded = Persistence(FishWarehouseSaveState.UnownedState, state => applied = state);
        loaded.HandleLoadComplete();
        Assert.True(applied?.Owned);
        Assert.Equal(applied, loaded.CurrentState);
    }

    [Fact]
    public void SavingMidReplayKeepsTheLoadedOwnership()
    {
        // Writes an owned sidecar first, for the load below to read.
        Persistence(() => new FishWarehouseSaveState(true), _ => { }).HandleSaveComplete();
        var snapshots = new FishWarehousePropertySnapshotStore();
        // Every prerequisite is true here, unlike the helper's default where all four are false.
        var lifecycle = new FishWarehouseReplayLifecycle(_ => new FishWarehouseCaptureRecoveryPrerequisites(true, true, true, true));
        var persistence = Persistence(FishWarehouseSaveState.UnownedState, _ => { }, snapshots, lifecycle);
        persistence.HandleLoadComplete();
        // Retains empty snapshot sets. The lifecycle then reaches Captured, but the step to
        // ObjectsReplayed is refused, so the save below runs while the replay is held at Captured.
        snapshots.Retain([], []);
        Assert.True(lifecycle.TryAdvance(FishWarehouseReplayPhase.Captured));
        Assert.False(lifecycle.TryAdvance(FishWarehouseReplayPhase.ObjectsReplayed));

        // The capture callback says unowned. The assertions expect the sidecar to keep the loaded
        // Owned = true and to record Captured as its checkpoint.
        persistence.HandleSaveComplete();

        Assert.True(persistence.RequiresSnapshotProtection);
        Assert.True(new FishWarehouseSaveStore().TryRead(_save, out var written, out _));
        Assert.Equal(new FishWarehouseSaveState(true) { ReplayCheckpoint = FishWarehouseReplayPhase.Captured }, written);
    }

    [Fact]
    public void UnreadableSidecarLeavesNoStateToActOn()
    {
        Directory.CreateDirectory(Path.Combine(_save, "OrganizedCrime"));
        // Text that is not valid JSON, at the path the service reads.
        File.WriteAllText(Path.Combine(_save, "OrganizedCrime", FishWarehouseSaveStore.FileName), "{ not json");
        var applied = false;
        var persistence = Persistence(FishWarehouseSaveState.UnownedState, _ => applied = true);
        persistence.HandleLoadComplete();
        // Neither CurrentState nor the applied callback receives anything from a file that does
        // not parse.
        Assert.Null(persistence.CurrentState);
        Assert.False(applied);
    }
}

/// <summary>
/// The warehouse built through WarehouseModule (patches, property host, runtime service, sidecar
/// persistence, capture, replay operations and service, and what it hands Chapter 3) on the game
/// stand-in, with the lifecycle steps run in LifecycleTables' order on the host.
/// </summary>
[Collection("World")]
public sealed class FishWarehouseWorldTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("oc-fish-").FullName;
    private readonly string _save;
    private readonly List<string> _log = new();
    private readonly HarmonyLib.Harmony _harmony = new("oc.tests.fish");
    private readonly OrganizedCrime.Runtime.Composition.MelonEngineAdapters _engine;
    private readonly OrganizedCrime.Runtime.Composition.OcCompositionRoot _oc;
    private readonly Chapter3DayClockAdapter _clock;
    private readonly Chapter3RuntimeService _chapter3;

    public FishWarehouseWorldTests()
    {
        OrganizedCrimeLog.Receipt = _log.Add;
        // The save folder sits inside _root, so deleting _root in Dispose also removes the save.
        _save = Path.Combine(_root, "Saves", "76561190000000003", "SaveGame_1");
        Directory.CreateDirectory(_save);
        _engine = new OrganizedCrime.Runtime.Composition.MelonEngineAdapters(_harmony, _log.Add);
        _oc = new OrganizedCrime.Runtime.Composition.OcCompositionRoot(_engine, _log.Add, _log.Add);
        _clock = new Chapter3DayClockAdapter(_log.Add);
        // The ownership check reads _oc.WarehouseRuntime each time it is called, so it can be
        // built before WarehouseModule.Build; while that is null it gives false.
        _chapter3 = new Chapter3RuntimeService(
            new SyndicateHqHostContextAdapter(),
            OrganizedCrime.Runtime.Composition.OcCompositionRoot.CreateChapter3StateRepository,
            new Chapter3StoryGate(() => null!),
            _clock,
            _log.Add,
            new Chapter3WarehouseOwnership(() => _oc.WarehouseRuntime?.OwnershipUnlocked == true));
        // Must run before Load, because Load and the properties below read the warehouse services
        // from _oc.
        OrganizedCrime.Runtime.Composition.WarehouseModule.Build(_oc, _engine, _chapter3, _log.Add, _log.Add);
        Load();
    }

    private FishWarehouseRuntimeService Runtime => _oc.WarehouseRuntime!;

    /// <summary>
    /// The cast exposes CanRestoreDeliveries and the worldspace UI container call that the tests
    /// use.
    /// </summary>
    private RuntimePropertyHost Host => (RuntimePropertyHost)_oc.PropertyHost!;

    private FishWarehousePropertyCaptureService Capture => _oc.WarehouseCapture!;

    private FishWarehousePersistenceReplayService Replay => _oc.WarehouseReplay!;

    /// <summary>The warehouse part of OcCompositionRoot.Teardown.</summary>
    public void Dispose()
    {
        OrganizedCrimeLog.Receipt = _ => { };
        // Releases the warehouse. The test of a loaded owned save shows this leaves the native
        // property unowned and the state Unavailable.
        Runtime.PrepareForLoad();
        _engine.ClearWarehouseManagementTarget();
        _engine.ResetWarehouseDeliveryRestore();
        _engine.ResetWarehouseLoadCapture();
        _engine.ResetWarehouseWriteGuard();
        Capture.Reset();
        _chapter3.Dispose();
        _clock.Dispose();
        // Removes only the patches made under this test's Harmony id.
        _harmony.UnpatchAll("oc.tests.fish");
        Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance?.ExitToMenu();
        Directory.Delete(_root, true);
    }

    /// <summary>pre-load/fish-warehouse, the game's load, load-complete/fish-warehouse on the host, one frame.</summary>
    private void Load()
    {
        // The replay service is prepared before the game loads the save, and its load-complete
        // step runs only after LoadGame returns.
        Replay.PrepareForLoad();
        Il2CppScheduleOne.Persistence.LoadManager.Boot().LoadGame(_save);
        FishWarehousePersistenceReplayService.RunIfAuthoritativeHost(_engine.IsHost(), Replay.HandleLoadComplete);
        // One frame after every load, so the runtime and replay updates have run once before a
        // test asserts.
        Frame();
    }

    /// <summary>The game's save, then save-complete/fish-warehouse on the host.</summary>
    private void Save()
    {
        // The game writes its own files first, and only then does the warehouse handle
        // save-complete.
        Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance.Save();
        FishWarehousePersistenceReplayService.RunIfAuthoritativeHost(_engine.IsHost(), () => _oc.WarehousePersistence!.HandleSaveComplete());
    }

    /// <summary>WarehouseUpdate then ReplayUpdate, as the host's frame runs them.</summary>
    private void Frame()
    {
        // The runtime updates before the replay in each frame, as on the host.
        Runtime.Update();
        Replay.Update();
    }

    private static Il2CppScheduleOne.Property.Property Native =>
        RuntimePropertyDefinition.FishWarehouse.FindNative()!;

    /// <summary>
    /// Positions are local to the warehouse and are turned into world space with its transform, so
    /// the test spots follow wherever the warehouse is placed.
    /// </summary>
    private static void StandAt(float x, float y, float z) =>
        Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerMovement>.Instance
            .Teleport(Native.transform.TransformPoint(new UnityEngine.Vector3(x, y, z)), false);

    [Fact]
    public void TheStoryPurchaseBuildsTheOwnedWarehouse()
    {
        Assert.True(_chapter3.WarehouseAcquisition.CanAcquire());
        Assert.True(_chapter3.WarehouseAcquisition.TryAcquire());
        Assert.True(_chapter3.WarehouseAcquisition.IsOwnershipSettled());

        Assert.True(Runtime.OwnershipUnlocked);
        Assert.True(Native.IsOwned);
        Assert.Contains(Native, Il2CppScheduleOne.Property.Property.OwnedProperties);
        Assert.Equal(new FishWarehouseSaveState(true), Runtime.CaptureSaveState());
        Assert.True(Host.CanRestoreDeliveries);
        // Acquisition also lights the warehouse and fits the garage jambs, and the expected counts
        // appear in the log.
        Assert.Contains(_log, line => line.StartsWith("OC-109 warehouse lighting enabled: lamps=4", StringComparison.Ordinal));
        Assert.Contains(_log, line => line.StartsWith("OC-110 garage jambs: count=3", StringComparison.Ordinal));
    }

    [Fact]
    public void AWarehouseTheGameSellsDuringPlayIsTakenOverAsOwned()
    {
        Assert.False(_chapter3.WarehouseAcquisition.IsOwned());
        // The game sets ownership itself, outside the story path, and one frame is enough for the
        // runtime to take it over.
        Native.SetOwned();
        Frame();

        Assert.True(_chapter3.WarehouseAcquisition.IsOwned());
        Assert.True(Host.CanRestoreDeliveries);
    }

    [Fact]
    public void ALoadedOwnedSaveRebuildsTheWarehouseAndAPreloadReleasesIt()
    {
        Runtime.ApplyLoadedSaveState(new FishWarehouseSaveState(true));
        Assert.True(Runtime.OwnershipUnlocked);
        Assert.Equal(RuntimePropertyLifecycleState.Spawned, Runtime.State);

        // PrepareForLoad reports true when it has released an owned warehouse.
        Assert.True(Runtime.PrepareForLoad());
        Assert.False(Native.IsOwned);
        Assert.Equal(RuntimePropertyLifecycleState.Unavailable, Runtime.State);
    }

    [Fact]
    public void TheLampKeysTuneTheLampsAndLogThem()
    {
        Runtime.TryAcquireForStory();
        // A spot inside the warehouse, from which every lamp action below is accepted.
        StandAt(-3f, 0f, 1f);

        Assert.True(Runtime.TryLightingAddLamp());
        Assert.True(Runtime.TryLightingRaiseLamp());
        Assert.True(Runtime.TryLightingDimLamps());
        Assert.True(Runtime.TryLightingToggleLampYaw());
        Assert.True(Runtime.TryLightingLogLayout());
        Assert.True(Runtime.TryLightingRemoveLamp());

        Assert.Contains("OC-109 lamp 4 height 4.75", _log);
        Assert.Contains(_log, line => line.StartsWith("OC-109 removed lamp", StringComparison.Ordinal));
    }

    [Fact]
    public void PlayerSpawnsAreSetAndMoveOnlyToTheirSideOfTheWall()
    {
        Runtime.TryAcquireForStory();
        Assert.True(_chapter3.WarehouseCapacity.TryReadPlayerSpawns(out var spawns));
        // Rounded to two decimals so that float positions compare exactly as a tuple.
        Assert.Equal((1.2, 9.9, true), (Math.Round(spawns.ExteriorX, 2), Math.Round(spawns.ExteriorZ, 2), spawns.ExteriorRetained));
        Assert.Equal((-8.4, 4.8, true), (Math.Round(spawns.InteriorX, 2), Math.Round(spawns.InteriorZ, 2), spawns.InteriorRetained));

        // Local (-2, 0, 2) counts as inside: the exterior spawn is refused with a message, but the
        // interior spawn moves there. The assertion expects the spawn to read back as (-2, 2), the
        // same local frame StandAt uses.
        StandAt(-2f, 0f, 2f);
        Assert.False(_chapter3.WarehouseCapacity.TryMovePlayerSpawnToPlayer(true, out var refused));
        Assert.Contains("stand outside", refused);
        Assert.True(_chapter3.WarehouseCapacity.TryMovePlayerSpawnToPlayer(false, out _));
        _chapter3.WarehouseCapacity.TryReadPlayerSpawns(out spawns);
        Assert.Equal((-2.0, 2.0), (Math.Round(spawns.InteriorX, 2), Math.Round(spawns.InteriorZ, 2)));
    }

    [Fact]
    public void CapacityFollowsTheChapter3TierAndBoundsTheHomes()
    {
        Runtime.TryAcquireForStory();
        var capacity = _chapter3.WarehouseCapacity;
        // After the story purchase the warehouse reports 12 live and 20 idle places.
        Assert.True(capacity.TryReadLive(out var live, out var idle));
        Assert.Equal((12, 20), (live, idle));
        // 20 is refused at this tier but 2 is accepted, and that limit of 2 then allows two
        // employee homes and refuses a third.
        Assert.False(capacity.TryApplyCapacity(20));
        Assert.True(capacity.TryApplyCapacity(2));

        Assert.True(Runtime.TryPlaceEmployeeHome());
        Assert.True(Runtime.TryPlaceEmployeeHome());
        Assert.False(Runtime.TryPlaceEmployeeHome());

        // The top tier, held by an active Chapter 3 as Chapter3Module hands it to the root, seats 20.
        _oc.Chapter3 = _chapter3;
        Assert.Equal(Chapter3RuntimeRejectReason.None, _chapter3.OnLoadComplete().RejectReason);
        Assert.True(_chapter3.TryQaStartNow());
        Assert.True(_chapter3.QaCapacitySet(3).Ok);
        Assert.True(capacity.TryReadLive(out live, out _));
        Assert.Equal(20, live);
    }

    [Fact]
    public void TheDeveloperLifecycleNeedsUnlockingAndNeverGrantsOwnership()
    {
        // The developer toggle does nothing until it is unlocked.
        Assert.False(Runtime.ToggleDeveloperLifecycle());
        Assert.True(Runtime.TryUnlockDeveloperLifecycle());

        // Toggling spawns the warehouse without granting ownership, and toggling again makes it
        // Unavailable. The native spawn and idle points still carry the names listed below.
        Assert.True(Runtime.ToggleDeveloperLifecycle());
        Assert.Equal(RuntimePropertyLifecycleState.Spawned, Runtime.State);
        Assert.False(Runtime.OwnershipUnlocked);
        Assert.True(Runtime.ToggleDeveloperLifecycle());
        Assert.Equal(RuntimePropertyLifecycleState.Unavailable, Runtime.State);
        Assert.Equal(("SpawnPoint", "InteriorSpawnPoint", "NPCSpawnPoint", "IdlePoint1"),
            (Native.SpawnPoint.name, Native.InteriorSpawnPoint.name, Native.NPCSpawnPoint.name, Native.EmployeeIdlePoints[0].name));
    }

    /// <summary>
    /// The game's own record for the warehouse, stored under Properties and named by its property
    /// code.
    /// </summary>
    private string NativeRecord => Path.Combine(_save, "Properties", RuntimePropertyDefinition.FishWarehouse.PropertyCode + ".json");

    /// <summary>An owned warehouse with a bed, one employee of each kind and a delivery on its way, saved.</summary>
    private void SaveStaffedWarehouse()
    {
        Runtime.TryAcquireForStory();
        // Placing a home gives the bed that becomes BuildableItems[0].
        Assert.True(Runtime.TryPlaceEmployeeHome());
        var bed = Native.BuildableItems[0];
        var kinds = new[] { "BotanistData", "ChemistData", "CleanerData", "PackagerData" };
        for (var i = 0; i < kinds.Length; i++)
        {
            // The four IDs differ only in their last digit, and only the first employee is given
            // the bed.
            var employee = Il2CppScheduleOne.Employees.Employee.Spawn(Native, kinds[i], $"00000000-0000-0000-0000-00000000000{i}", "Staff" + i);
            employee.Bed = i == 0 ? (Il2CppScheduleOne.ObjectScripts.BedItem)bed : null!;
        }

        // A delivery addressed to the warehouse, so the saved game holds one in transit.
        Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.Instance.Deliveries.Add(
            new Il2CppScheduleOne.Delivery.DeliveryInstance { DeliveryID = "d1", DestinationCode = RuntimePropertyDefinition.FishWarehouse.PropertyCode });
        Save();
    }

    /// <summary>
    /// Runs up to 20 frames and stops once Complete has been recorded. After each frame it reads
    /// the sidecar, asserts that it is readable and records each new checkpoint. On an empty list
    /// LastOrDefault gives the enum's default, so a first checkpoint equal to that value is not
    /// recorded.
    /// </summary>
    private List<FishWarehouseReplayPhase> RunReplay()
    {
        var phases = new List<FishWarehouseReplayPhase>();
        for (var frame = 0; frame < 20 && !phases.Contains(FishWarehouseReplayPhase.Complete); frame++)
        {
            Frame();
            Assert.True(new FishWarehouseSaveStore().TryRead(_save, out var state, out _));
            if (phases.LastOrDefault() != state.ReplayCheckpoint)
            {
                phases.Add(state.ReplayCheckpoint);
            }
        }

        return phases;
    }

    [Fact]
    public void ALoadedWarehouseIsCapturedAndReplayedThroughEveryPhase()
    {
        SaveStaffedWarehouse();
        Load();

        // Right after the load, capture is finished and the warehouse's delivery has been taken
        // out of the live list until replay releases it.
        Assert.Equal(FishWarehousePropertyCaptureState.Captured, Capture.State);
        Assert.Empty(Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.Instance.Deliveries);
        Assert.Equal(
            new[] { FishWarehouseReplayPhase.ObjectsReplayed, FishWarehouseReplayPhase.NavigationReady, FishWarehouseReplayPhase.EmployeesReplayed,
                FishWarehouseReplayPhase.DeliveriesReleased, FishWarehouseReplayPhase.Complete },
            RunReplay().SkipWhile(phase => phase < FishWarehouseReplayPhase.ObjectsReplayed));

        // Each saved employee kind comes back, the bed is a single item, and the first employee is
        // linked to that same bed object.
        Assert.Equal(new[] { "Botanist", "Chemist", "Cleaner", "Packager" },
            Native.Employees.ToArray().Select(npc => npc.GetType().Name));
        Assert.Equal("bed", Native.BuildableItems.ToArray().Single().ItemID);
        Assert.Same(Native.BuildableItems[0], ((Il2CppScheduleOne.Employees.Employee)Native.Employees[0]).Bed);
        Assert.Equal("d1", Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.Instance.Deliveries.Single().DeliveryID);
        // Once the replay completes, the snapshot no longer needs protecting.
        Assert.False(Replay.RequiresSnapshotProtection);
    }

    [Fact]
    public void DeliveriesHeldForTheReplayAreKeptByASaveDuringTheHoldAndArriveAfterTheNextLoad()
    {
        SaveStaffedWarehouse();
        Load();
        var deliveries = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.Instance.Deliveries;
        // A full save with its start and complete steps, run while the delivery is held. The
        // delivery is written to Deliveries.json even though the live list is empty.
        _oc.Lifecycle.HandleSaveStart();
        Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.SaveManager>.Instance.Save();
        _oc.Lifecycle.HandleSaveComplete();
        Assert.Contains("\"d1\"", File.ReadAllText(Path.Combine(_save, "Deliveries.json")));
        Assert.Empty(deliveries);

        // After the next load and replay, the saved delivery is back in the live list.
        Load();
        RunReplay();
        Assert.Equal("d1", Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.Instance.Deliveries.Single().DeliveryID);
    }

    [Fact]
    public void TheStaffReturnBannerCountsEmployeesInAndGoesAway()
    {
        SaveStaffedWarehouse();
        Load();
        var hud = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.HUD>.Instance;
        var shown = new List<string>();
        // Collects each distinct banner text over 20 frames. The expected texts are 1/4, 2/4 and
        // 3/4 in that order, with the banner hidden by the end.
        for (var frame = 0; frame < 20; frame++)
        {
            Frame();
            if (hud.bannerVisible && !shown.Contains(hud.bannerText))
            {
                shown.Add(hud.bannerText);
            }
        }

        Assert.Equal(new[] { 1, 2, 3 }.Select(n => $"Organized Crime: warehouse employees loading ({n}/4)"), shown);
        Assert.False(hud.bannerVisible);
    }

    [Fact]
    public void ADegradedCaptureKeepsTheNativeRecordFromBeingOverwritten()
    {
        SaveStaffedWarehouse();
        // Replaces the native record with one whose only object is empty before loading. Capture
        // then ends Protected and degraded.
        File.WriteAllText(NativeRecord, "{\"PropertyCode\":\"oc_fishwarehouse\",\"Objects\":[{}]}");
        Load();
        Assert.Equal(FishWarehousePropertyCaptureState.Protected, Capture.State);
        Assert.True(Capture.IsDegraded);

        Save();

        // The save leaves the native record exactly as loaded, and a protected copy is written
        // beside the sidecar.
        Assert.Equal("{\"PropertyCode\":\"oc_fishwarehouse\",\"Objects\":[{}]}", File.ReadAllText(NativeRecord));
        Assert.True(File.Exists(Path.Combine(_save, "OrganizedCrime", FishWarehousePropertyCaptureService.ProtectedCopyFileName)));
    }

    [Fact]
    public void AVanWithCargoKeepsItsPlaceAtTheWarehouseDock()
    {
        Runtime.TryAcquireForStory();
        var dock = Native.LoadingDocks[0];
        var van = new UnityEngine.GameObject("Van").AddComponent<Il2CppScheduleOne.Vehicles.LandVehicle>();
        van.Storage = van.gameObject.AddComponent<Il2CppScheduleOne.Storage.StorageEntity>();
        van.Storage.SetSlotCount(2);
        // The van stands 20 units from the dock along x. While its storage is empty, the refresh
        // clears it from the dock.
        van.transform.position = dock.transform.position + new UnityEngine.Vector3(20f, 0f, 0f);
        dock.DynamicOccupant = van;

        Il2CppScheduleOne.Property.LoadingDock.RefreshAll();
        Assert.Null(dock.DynamicOccupant);

        // The same van at the same distance keeps its place once it carries an item.
        van.Storage.InsertItem(Il2CppScheduleOne.Registry.GetItem("cash").GetDefaultInstance(1));
        dock.DynamicOccupant = van;
        Il2CppScheduleOne.Property.LoadingDock.RefreshAll();
        Assert.Same(van, dock.DynamicOccupant);
    }

    [Fact]
    public void TheClipboardOpensOnTheWarehouseAndGetsItsUiContainer()
    {
        Runtime.TryAcquireForStory();
        // A spot inside the warehouse, so the opened clipboard takes the warehouse as its current
        // property.
        StandAt(-13f, 0f, -3f);
        var clipboard = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Management.ManagementClipboard>.Instance;
        clipboard.Open();
        Assert.Same(Native, clipboard.CurrentProperty);

        Host.EnsureManagementWorldspaceUiContainerForOpenCanvas();
        Assert.NotNull(Native.WorldspaceUIContainer);
    }
}
