using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime;

namespace OrganizedCrime.Tests;

public class FishWarehouseTests : IDisposable
{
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
        Persistence(() => new FishWarehouseSaveState(true), _ => { }).HandleSaveComplete();
        Assert.True(File.Exists(Path.Combine(_save, "OrganizedCrime", FishWarehouseSaveStore.FileName)));

        FishWarehouseSaveState? applied = null;
        var loaded = Persistence(FishWarehouseSaveState.UnownedState, state => applied = state);
        loaded.HandleLoadComplete();
        Assert.True(applied?.Owned);
        Assert.Equal(applied, loaded.CurrentState);
    }

    [Fact]
    public void SavingMidReplayKeepsTheLoadedOwnership()
    {
        Persistence(() => new FishWarehouseSaveState(true), _ => { }).HandleSaveComplete();
        var snapshots = new FishWarehousePropertySnapshotStore();
        var lifecycle = new FishWarehouseReplayLifecycle(_ => new FishWarehouseCaptureRecoveryPrerequisites(true, true, true, true));
        var persistence = Persistence(FishWarehouseSaveState.UnownedState, _ => { }, snapshots, lifecycle);
        persistence.HandleLoadComplete();
        snapshots.Retain([], []);
        Assert.True(lifecycle.TryAdvance(FishWarehouseReplayPhase.Captured));
        Assert.False(lifecycle.TryAdvance(FishWarehouseReplayPhase.ObjectsReplayed));

        persistence.HandleSaveComplete();

        Assert.True(persistence.RequiresSnapshotProtection);
        Assert.True(new FishWarehouseSaveStore().TryRead(_save, out var written, out _));
        Assert.Equal(new FishWarehouseSaveState(true) { ReplayCheckpoint = FishWarehouseReplayPhase.Captured }, written);
    }

    [Fact]
    public void UnreadableSidecarLeavesNoStateToActOn()
    {
        Directory.CreateDirectory(Path.Combine(_save, "OrganizedCrime"));
        File.WriteAllText(Path.Combine(_save, "OrganizedCrime", FishWarehouseSaveStore.FileName), "{ not json");
        var applied = false;
        var persistence = Persistence(FishWarehouseSaveState.UnownedState, _ => applied = true);
        persistence.HandleLoadComplete();
        Assert.Null(persistence.CurrentState);
        Assert.False(applied);
    }
}
