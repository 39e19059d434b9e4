/*
 * Builds the Chief's service from its readers and writers, then passes frame and save/load calls
 * on to it and, in native presentation mode only, to the shared native presentation. Chief actions
 * become story commands under one mission key. The composition holds the Chapter 3 law adapters it
 * receives so that Dispose can release the ones that are disposable.
 */
using OrganizedCrime.Chief;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Builds the Chief's service from the world, heat and the law readers, and runs it from the
/// mod's frame and save/load steps. Its native presentation also carries the sweep notices.
/// </summary>
public sealed class Release1ChiefComposition : IDisposable
{
    private const string ChiefMissionKey = "release1.chief-campbell";
    private readonly object?[] _owned;

    public Release1ChiefComposition(
        Release1StoryRuntimeService story,
        IChiefWorld world,
        LocalPressureChiefObserver? observer,
        Release1ChiefLedgerReader ledgerReader,
        Release1ChiefLedgerWiper ledgerWiper,
        Release1ChiefEpochReader epochReader,
        Release1PresentationMode mode,
        IRelease1NativePresentation? chiefNative,
        Action<string> log,
        Func<int> readSuccessfulJobs,
        IRelease1ProtectionCheckpointWorld? checkpointWorld,
        Func<int, int?> chapterDayForAbsoluteDay,
        Func<bool> currentHost,
        IChapter3PlayerExposureReader? wantedReader,
        IChapter3CurfewReader curfewReader,
        IChapter3WantedWriter? wantedWriter,
        IChapter3ForcedWantedDispatch forcedWantedDispatch,
        IChapter3PursuitHold pursuitHold)
    {
        // The story callback returns false when story is null, no command is created, or the story
        // runtime does not accept the command, so the service sees each of these as refused.
        Service = new Release1ChiefService(
            world, observer, ledgerReader, ledgerWiper, epochReader, log, readSuccessfulJobs, checkpointWorld,
            chapterDayForAbsoluteDay, currentHost, wantedReader, curfewReader, wantedWriter, forcedWantedDispatch, pursuitHold,
            (kind, receipt) => story?.CreateCommand(ChiefMissionKey, kind, receipt) is { } command && story.TryExecute(command).Accepted,
            mode == Release1PresentationMode.Native ? chiefNative : null);
        // Outside native mode both the service and this property get null, so the save and load
        // hooks below skip the presentation.
        SweepPresentation = mode == Release1PresentationMode.Native ? chiefNative : null;
        // The wanted reader and writer may be null; the as-cast in Dispose passes over nulls and
        // entries that are not IDisposable.
        _owned = new object?[] { wantedReader, curfewReader, wantedWriter, forcedWantedDispatch, pursuitHold };
    }

    public Release1ChiefService Service { get; }

    public IRelease1NativePresentation? SweepPresentation { get; }

    public void Update() => Service.Update();

    public void OnSaveStart()
    {
        Service.OnSaveStart();
        SweepPresentation?.OnSaveStart();
    }

    public void OnSaveComplete()
    {
    }

    public void OnPreLoad()
    {
        Service.OnPreLoad();
        SweepPresentation?.OnPreLoad();
    }

    /// <summary>The ledger is read on the next host frame, once the loaded save's host context is ready.</summary>
    public void OnLoadComplete()
    {
    }

    public void Dispose()
    {
        foreach (object? owned in _owned)
            (owned as IDisposable)?.Dispose();
    }
}
