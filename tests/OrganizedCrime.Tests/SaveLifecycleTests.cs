/*
 * These tests drive a SaveLifecycle through its hooks against a real Chapter3StateStore that
 * writes into a fresh temporary save folder. The constructor points every hook at a test field:
 * phase, live state, save snapshot, context status and a preserved flag. Each test can therefore
 * set inputs, call OnPreLoad, OnLoadComplete, OnSaveStart and OnSaveComplete in a host's order,
 * then assert the outcome, the phase and the bytes on disk. Dispose deletes the folder.
 */
using OrganizedCrime.Core.Lifecycle;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Tests;

public sealed class SaveLifecycleTests : IDisposable
{
    /// <summary>
    /// The hooks never name Detached, so it is the phase a new fixture starts in, being the enum's
    /// default value.
    /// </summary>
    public enum Phase { Detached, AwaitingLoad, Active, Saving, Quarantined }

    private sealed record Result(SaveLifecycleOutcome Outcome, string? Message);

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty save folder and
    /// sidecar.
    /// </summary>
    private readonly string _save = Directory.CreateTempSubdirectory("oc-save-").FullName;
    private readonly SaveLifecycle<Phase, Result, Chapter3SaveEnvelope> _lifecycle;
    private Phase _phase;
    private Chapter3StateStore? _store;
    private Chapter3State? _state;
    private Chapter3State? _snapshot;
    /// <summary>
    /// Ready unless a theory case overrides it before calling into the lifecycle.
    /// </summary>
    private Release1StoryHostContextReadStatus _context = Release1StoryHostContextReadStatus.Ready;
    private bool _preserved;

    /// <summary>A host wired the way the Chapter 3 runtime wires the lifecycle to its sidecar store.</summary>
    public SaveLifecycleTests()
    {
        // Load reports whether the envelope holds a state and its player id, which is what turns
        // another player's sidecar into IdentityMismatch. Activate falls back to
        // Chapter3State.CreateInitial for the context's player when no state was saved. SaveUpdate
        // writes the snapshot taken at save start, not the live _state.
        _lifecycle = new(new SaveLifecycleHooks<Phase, Result, Chapter3SaveEnvelope>
        {
            AwaitingLoadPhase = Phase.AwaitingLoad,
            ActivePhase = Phase.Active,
            SavingPhase = Phase.Saving,
            QuarantinedPhase = Phase.Quarantined,
            GetPhase = () => _phase,
            SetPhase = phase => _phase = phase,
            IsDisposed = () => false,
            BuildResult = (outcome, message) => new Result(outcome, message),
            MapContextStatus = status => new Result(SaveLifecycleOutcome.ContextFaulted, status.ToString()),
            ReadContext = () => new SaveLifecycleContextRead(_context,
                new Release1StoryHostContextSnapshot(Guid.NewGuid(), 1, "host-1", _save)),
            CreateRepository = folder =>
            {
                // The store exists only once the lifecycle asks for a repository, which is why a
                // host that is not ready leaves _store null.
                Assert.True(Chapter3SavePath.TryCreate(folder, out var path, out _));
                _store = new Chapter3StateStore(path!);
            },
            GetBoundSaveFolder = () => new SaveLifecycleBoundFolder(_store is not null, _store?.SavePath.ActiveSaveFolder),
            SameSaveFolder = (bound, active) => Path.GetFullPath(bound) == Path.GetFullPath(active),
            Load = () => _store!.TryLoad(out var load)
                ? SaveLifecycleLoadAttempt<Chapter3SaveEnvelope>.Loaded(load.Envelope!.State is not null, load.Envelope.State?.PlayerId, load.Envelope)
                : SaveLifecycleLoadAttempt<Chapter3SaveEnvelope>.Failed(load.Message),
            Activate = (envelope, context) => _state = envelope.State ?? Chapter3State.CreateInitial(context.PlayerId),
            AfterLoad = () => null!,
            ClearForLoad = () => _state = null,
            PreserveQuarantined = () => { _preserved = true; return new Result(SaveLifecycleOutcome.SaveInactive, "preserved"); },
            CaptureSaveSnapshot = () => _snapshot = _state,
            ClearSaveSnapshot = () => _snapshot = null,
            SaveUpdate = () => _store!.TryUpdate(_snapshot!, out var update)
                ? SaveLifecycleSaveAttempt.Ok()
                : SaveLifecycleSaveAttempt.Failed(update.Message),
        });
    }

    /// <summary>
    /// The recursive delete also removes the OrganizedCrime subfolder the store creates.
    /// </summary>
    public void Dispose() => Directory.Delete(_save, true);

    /// <summary>
    /// The store's sidecar location, used to write a corrupt file directly and to compare bytes
    /// before and after quarantine.
    /// </summary>
    private string SidecarFile => Path.Combine(_save, "OrganizedCrime", "chapter3.json");

    /// <summary>
    /// Writes through a separate store instance, so the lifecycle's store sees the file as written
    /// by someone else.
    /// </summary>
    private void WriteSidecar(Chapter3State state)
    {
        Assert.True(Chapter3SavePath.TryCreate(_save, out var path, out _));
        Assert.True(new Chapter3StateStore(path!).TryUpdate(state, out _));
    }

    [Fact]
    public void AReadyHostLoadsTheSidecarAndSavesChangesBack()
    {
        var saved = PersistenceTests.StartedState();
        WriteSidecar(saved);

        // Before any load the phase is Detached, so a save start is reported inactive.
        Assert.Equal(SaveLifecycleOutcome.SaveInactive, _lifecycle.OnSaveStart().Outcome);
        Assert.Equal(SaveLifecycleOutcome.PreLoadOk, _lifecycle.OnPreLoad().Outcome);
        Assert.Equal(SaveLifecycleOutcome.LoadOk, _lifecycle.OnLoadComplete().Outcome);
        Assert.Equal(Phase.Active, _phase);
        Assert.Equal(saved, _state);
        // A second load completion is reported as a repeat and does not reload.
        Assert.Equal(SaveLifecycleOutcome.LoadRepeat, _lifecycle.OnLoadComplete().Outcome);

        _state = _state! with { Revision = _state.Revision + 1 };
        // A save completion with no save start in front of it does nothing.
        Assert.Equal(SaveLifecycleOutcome.SaveCompleteNoop, _lifecycle.OnSaveComplete().Outcome);
        Assert.Equal(SaveLifecycleOutcome.SaveStartOk, _lifecycle.OnSaveStart().Outcome);
        Assert.Equal(SaveLifecycleOutcome.SaveCompleteOk, _lifecycle.OnSaveComplete().Outcome);
        Assert.Equal(Phase.Active, _phase);
        // Rereading from disk shows that the bumped revision reached the sidecar.
        Assert.True(_store!.TryLoad(out var reread));
        Assert.Equal(saved.Revision + 1, reread.Envelope!.State.Revision);
    }

    /// <summary>
    /// Pending and not-authoritative contexts leave the lifecycle Detached so a later call can
    /// retry, while an unsupported multiplayer context quarantines it.
    /// </summary>
    [Theory]
    [InlineData(Release1StoryHostContextReadStatus.Pending, SaveLifecycleOutcome.ContextPending, Phase.Detached)]
    [InlineData(Release1StoryHostContextReadStatus.NotAuthoritative, SaveLifecycleOutcome.NotAuthoritative, Phase.Detached)]
    [InlineData(Release1StoryHostContextReadStatus.UnsupportedMultiplayer, SaveLifecycleOutcome.ContextFaulted, Phase.Quarantined)]
    public void AHostContextThatIsNotReadyWaitsOrQuarantines(
        Release1StoryHostContextReadStatus context, SaveLifecycleOutcome outcome, Phase phase)
    {
        _context = context;
        Assert.Equal(outcome, _lifecycle.OnLoadComplete().Outcome);
        Assert.Equal(phase, _phase);
        // No repository is created for a context that is not ready.
        Assert.Null(_store);
    }

    [Theory]
    [InlineData(true, SaveLifecycleOutcome.IdentityMismatch)]
    [InlineData(false, SaveLifecycleOutcome.LoadFailed)]
    public void AnotherPlayersOrAnUnreadableSidecarIsQuarantinedAndLeftAsItIs(
        bool foreignPlayer, SaveLifecycleOutcome outcome)
    {
        if (foreignPlayer)
            WriteSidecar(PersistenceTests.StartedState("someone-else"));
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SidecarFile)!);
            File.WriteAllText(SidecarFile, "{ not json");
        }
        // The bytes captured here must survive quarantine unchanged.
        var before = File.ReadAllText(SidecarFile);

        Assert.Equal(outcome, _lifecycle.OnLoadComplete().Outcome);
        Assert.Equal(Phase.Quarantined, _phase);
        Assert.Null(_state);

        // In quarantine, a save start goes to PreserveQuarantined instead of saving.
        Assert.Equal("preserved", _lifecycle.OnSaveStart().Message);
        Assert.True(_preserved);
        Assert.Equal(before, File.ReadAllText(SidecarFile));
    }

    [Fact]
    public void ASaveTheStoreRefusesQuarantinesTheRuntime()
    {
        var saved = PersistenceTests.StartedState();
        WriteSidecar(saved);
        _lifecycle.OnLoadComplete();
        // Someone else wrote a newer revision meanwhile, so this save is stale.
        WriteSidecar(saved with { Revision = saved.Revision + 5 });

        // The save start still succeeds; the store refuses the update only when the snapshot is
        // written.
        Assert.Equal(SaveLifecycleOutcome.SaveStartOk, _lifecycle.OnSaveStart().Outcome);
        var result = _lifecycle.OnSaveComplete();

        Assert.Equal(SaveLifecycleOutcome.SaveFailed, result.Outcome);
        Assert.Equal(Phase.Quarantined, _phase);
        // The snapshot is cleared even though the write failed.
        Assert.Null(_snapshot);
    }
}
