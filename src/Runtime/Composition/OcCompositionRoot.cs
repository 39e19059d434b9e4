/*
 * Builds and takes down the mod's runtime object graph through an IOcEngineAdapters engine. Build
 * first installs prefixed log sinks and reads preferences. It then calls the module builders in a
 * fixed order, passing this root so they can store their results in its settable properties, which
 * later steps and deferred closures read. Teardown resets the engine's patch gates, disposes or
 * resets the services, clears the properties and removes the lifecycle handlers that Build added.
 * OcCompositionLifetime holds polling timers and one-shot flags that can be supplied from outside,
 * so they can outlive a root. The static factories create save-folder repositories.
 */
using System;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime.Chapter3;
using OrganizedCrime.Runtime.Platform;

namespace OrganizedCrime.Runtime.Composition;

/// <summary>
/// Mutable values that a caller can pass to several roots in turn; when none is passed, each root
/// creates its own.
/// </summary>
internal sealed class OcCompositionLifetime
{
    /// <summary>
    /// Both poll timers start at zero.
    /// </summary>
    public float EmergencyPollSeconds { get; set; }
    public float DemandPollSeconds { get; set; }

    /// <summary>
    /// The three dump flags start true and are not read or written anywhere in this class.
    /// </summary>
    public bool TheEnvelopeCashGateDumpNext { get; set; } = true;

    public bool TheEnvelopeClosetCashGateDumpNext { get; set; } = true;

    public bool KeepTheLightsOffProductionGateDumpNext { get; set; } = true;
}

internal sealed class OcCompositionRoot
{
    /// <summary>
    /// Stays Disabled until Build replaces it using the engine's timing threshold preference.
    /// </summary>
    public OrganizedCrimeTimingReceipts Timing { get; private set; } =
        OrganizedCrimeTimingReceipts.Disabled;

    public OcCompositionRoot(
        IOcEngineAdapters engine,
        Action<string> log,
        Action<string> warn,
        OcCompositionLifetime? lifetime = null)
    {
        Engine = engine ?? throw new ArgumentNullException(nameof(engine));
        Log = log ?? throw new ArgumentNullException(nameof(log));
        Warn = warn ?? throw new ArgumentNullException(nameof(warn));
        Lifetime = lifetime ?? new OcCompositionLifetime();
        // LifecycleFanout and OwnerQaKeys both receive this root, so they can reach properties
        // that Build fills in later.
        Lifecycle = new LifecycleFanout(this);
        QaKeys = new OwnerQaKeys(this);
    }

    public IOcEngineAdapters Engine { get; }
    public Action<string> Log { get; }
    public Action<string> Warn { get; }
    public LifecycleFanout Lifecycle { get; }
    public OwnerQaKeys QaKeys { get; }
    public OcCompositionLifetime Lifetime { get; }
    /// <summary>
    /// Set only in Build, from engine.ReadOwnerQaKeys.
    /// </summary>
    public bool OwnerQaKeysEnabled { get; private set; }

    /// <summary>
    /// These slots start null. Build and the module builders that receive this root fill them in,
    /// and Teardown clears each one.
    /// </summary>
    public SyndicateHqHostContextAdapter? HqContext { get; set; }
    public Release1StoryRuntimeService? Story { get; set; }
    public IChapter3DayClock? DayClock { get; set; }
    public Chapter3RuntimeService? Chapter3 { get; set; }
    public IChapter3ArthurWorld? Arthur { get; set; }
    public OcOfficerRosterService? OfficerRoster { get; set; }

    public IDisposable? OvernightLine { get; set; }
    public IRelease1SmallCourtesyWorld? CourtesyWorld { get; set; }
    public Release1ProductionComposition? Production { get; set; }
    public Chapter3PresentationProjector? Chapter3Projector { get; set; }
    public SyndicateHqNativeStorageRuntime? HqStorage { get; set; }
    public SyndicateHqRuntimeComposition? Hq { get; set; }
    public IFishWarehousePropertyHost? PropertyHost { get; set; }
    public FishWarehouseRuntimeService? WarehouseRuntime { get; set; }
    public FishWarehousePersistenceService? WarehousePersistence { get; set; }
    public FishWarehousePropertyCaptureService? WarehouseCapture { get; set; }
    public FishWarehousePersistenceReplayService? WarehouseReplay { get; set; }
    public NativeLawResponseModComposition? Law { get; set; }
    public NativeLawResponseController? LawController { get; set; }
    public LocalPressureRuntimeComposition? LocalPressure { get; set; }
    public PoliceCustodyEvidenceBridge? CustodyBridge { get; set; }
    public Release1ChiefComposition? Chief { get; set; }
    public Chapter3CheckpointService? Checkpoints { get; set; }
    internal Chapter3PatrolService? Patrols { get; set; }
    /// <summary>
    /// Both sinks add the "[Organized Crime] " prefix; they differ only in whether the message goes
    /// to the warn or the log delegate.
    /// </summary>
    private static Action<string> CreateWarningSink(Action<string> warn)
    {
        return message => warn("[Organized Crime] " + message);
    }

    private static Action<string> CreateReceiptSink(Action<string> log)
    {
        return message => log("[Organized Crime] " + message);
    }

    public void Build()
    {
        var engine = Engine;
        var log = Log;
        var warn = Warn;
        // The sinks are installed before anything else, so every later warning or receipt in Build
        // carries the prefix.
        OrganizedCrimeLog.Warning = CreateWarningSink(warn);
        OrganizedCrimeLog.Receipt = CreateReceiptSink(log);
        OwnerQaKeysEnabled = engine.ReadOwnerQaKeys();
        OrganizedCrimeLog.Diagnostic(
            "[Organized Crime] production runtime shell loaded.",
            Log);
        // The threshold comes from the preference; the threshold line below is logged only when
        // the resulting receipts report themselves enabled.
        Timing = new OrganizedCrimeTimingReceipts(
            message => OrganizedCrimeLog.Diagnostic(message, Log),
            engine.ReadTimingThresholdMs());
        if (Timing.IsEnabled)
        {
            OrganizedCrimeLog.Diagnostic(
                $"[Organized Crime] Timing receipts report any phase at or above {Timing.ThresholdMs} ms.",
                Log);
        }
        if (OwnerQaKeysEnabled)
        {
            // A failed registration becomes a warning. The inner catch also swallows a failing
            // warning sink, so Build always goes on to the remaining steps.
            try
            {
                engine.RegisterOwnerQaConsoleCommand();
            }
            catch
            {
                try
                {
                    OrganizedCrimeLog.Warning(
                        "Chapter 3 QA command could not be registered on this S1API version.");
                }
                catch
                {
                }
            }

            OrganizedCrimeLog.Diagnostic(
                "[Organized Crime] Owner QA keys are enabled by preference; F8 recognition and fish warehouse developer keys are live.",
                Log);
        }
        // The one HQ host context, shared by the story, chapter 3 core, courtesy world and HQ
        // runtime.
        var hqContext = new SyndicateHqHostContextAdapter();
        HqContext = hqContext;
        engine.CompositionTrace?.Add("step:Root.HqContext");
        var story = Release1Module.BuildStory(engine, hqContext);
        Story = story;
        var coreOutputs = Chapter3Module.BuildCore(
            this,
            engine,
            hqContext,
            story,
            warn,
            log);
        var service = coreOutputs.Service;
        var presentationMode = Release1Module.BuildPresentationMode(engine);
        var release1Native = Release1Module.BuildRelease1Native(engine, presentationMode, warn);
        var holdRoomStorage = HqModule.BuildStorage(this, engine, warn);
        HqStorage = holdRoomStorage;
        var courtesyWorld = Release1Module.BuildWorld(engine, hqContext, holdRoomStorage);
        CourtesyWorld = courtesyWorld;
        // Starts null and is captured by the closures passed to BuildProduction, BuildDemand and
        // the raid world. BuildRuntime's callback assigns it later, and each closure reads the
        // observer current at call time, not the null held at build time.
        SyndicateHqDoorObserver? hqObserver = null;
        Release1ProductionComposition production = Release1Module.BuildProduction(
            this,
            engine,
            story,
            hqContext,
            courtesyWorld,
            presentationMode,
            release1Native,
            () => hqObserver,
            warn);
        Chapter3Module.BuildWallet(engine, service, courtesyWorld);
        Chapter3Projector = Chapter3Module.BuildProjector(
            this,
            engine,
            release1Native,
            service,
            log);
        // The storage load patch is applied before BuildRuntime runs.
        HqModule.ApplyStorageLoadPatch(engine, holdRoomStorage, warn);
        var hqOutputs = HqModule.BuildRuntime(
            this,
            engine,
            hqContext,
            story,
            holdRoomStorage,
            warn,
            observer => hqObserver = observer);
        var hq = hqOutputs.Composition;
        Hq = hq;
        Chapter3Module.BuildPresence(engine, this, service, hqOutputs.Runtime);
        Chapter3Module.BuildDemand(
            this,
            engine,
            service,
            holdRoomStorage,
            () => hqObserver,
            production.Banner,
            warn);
        service.WireRaidWorld(new Il2CppChapter3RaidWorld(
            holdRoomStorage,
            engine.IsHost,
            () =>
            {
                // HQ door point for the raid world. If no observer exists yet, fingerprint is
                // null, so "IsFinite == true" fails and null is returned; a non-finite position
                // also yields null.
                var fingerprint = hqObserver?.CurrentFingerprint;
                return fingerprint?.Position.IsFinite == true
                    ? new Release1WorldPoint(
                        fingerprint.Position.X,
                        fingerprint.Position.Y,
                        fingerprint.Position.Z)
                    : null;
            },
            hqOutputs.Runtime)
        {
            // True only when warehouse state exists, replay exists and reports no snapshot
            // protection (a null replay fails), and either the warehouse is not owned or the
            // property host can restore deliveries. Example: state.Owned false and protection
            // false gives true even with no PropertyHost. These properties are read at call time,
            // after WarehouseModule.Build below has set them.
            RestorationReady = () =>
            {
                var state = WarehousePersistence?.CurrentState;
                return state is not null
                    && WarehouseReplay?.RequiresSnapshotProtection == false
                    && (!state.Owned || PropertyHost?.CanRestoreDeliveries == true);
            },
        });
        WarehouseModule.Build(this, engine, service, log, warn);
        // Method groups on the one Lifecycle instance are used here so that Teardown's Unsubscribe
        // calls, which use the same ones, remove them.
        engine.SubscribeSaveComplete(Lifecycle.HandleSaveComplete);
        engine.SubscribeSaveStart(Lifecycle.HandleSaveStart);
        engine.SubscribePreLoad(Lifecycle.HandlePreLoad);
        engine.SubscribeLoadComplete(Lifecycle.HandleLoadComplete);
        engine.SubscribePreSceneChange(Lifecycle.HandlePreSceneChange);
        var law = LawModule.BuildLaw(this, engine, warn, log);
        // LocalPressure is read here, after BuildLaw has received this root.
        var custodyBridge = LawModule.BuildCustodyBridge(engine, LocalPressure, warn);
        CustodyBridge = custodyBridge;
        LawModule.ApplyCustodyPatch(engine, custodyBridge, warn);
        // The chief depends on law and local pressure, and its service is then linked into chapter
        // 3 and the checkpoints.
        var chief = Release1Module.BuildChief(
            this,
            engine,
            story,
            courtesyWorld,
            law,
            LocalPressure,
            presentationMode,
            warn);
        Chief = chief;
        var chiefService = chief.Service;
        Chapter3Module.BuildChiefLinks(engine, service, chiefService);
        Chapter3Module.BuildCheckpoints(
            this,
            service,
            chiefService,
            courtesyWorld,
            coreOutputs.Roster,
            engine,
            warn,
            log);
        Release1Module.BuildProtectionGates(engine, courtesyWorld, chiefService, warn);
        // The protection gates and the checkpoint swap patch are the last steps.
        Chapter3Module.ApplyCheckpointSwapPatch(engine, warn);
    }

    /// <summary>
    /// Each disposed object's property is set to null, so a second Teardown skips it through ?. or
    /// the null checks. Trace entries are written only when the engine exposes CompositionTrace.
    /// </summary>
    public void Teardown()
    {
        var engine = Engine;
        var trace = engine.CompositionTrace;
        // The lockdown and protection gates are reset before any service they might consult is
        // disposed.
        engine.ResetLockdownGate();
        engine.ResetProtectionGate();
        HqStorage?.MarkTeardown();
        trace?.Add("teardown:Hq.MarkTeardown");
        // If HQ cleanup is still pending, a warning is written, but the reference is dropped
        // anyway.
        if (Hq is not null && !Hq.TryDispose())
        {
            Warn("[Organized Crime] Syndicate HQ deinitialization remains pending until exact listener cleanup succeeds.");
        }

        trace?.Add("teardown:Hq.TryDispose");
        Hq = null;
        // The HQ storage load patch is reset before the storage it was given is disposed.
        engine.ResetHqStorageLoad();
        HqStorage?.Dispose();
        trace?.Add("teardown:HqStorage.Dispose");
        HqStorage = null;
        Production?.Dispose();
        trace?.Add("teardown:Production.Dispose");
        Production = null;
        Chief?.Dispose();
        trace?.Add("teardown:Chief.Dispose");
        Chief = null;
        // The courtesy world is dropped here without being disposed.
        CourtesyWorld = null;
        Story?.Dispose();
        trace?.Add("teardown:Story.Dispose");
        Story = null;
        Chapter3Projector?.Dispose();
        trace?.Add("teardown:Projector.Dispose");
        Chapter3Projector = null;
        // Patrols reports through a diagnostic log line, not the trace, and only when it existed.
        Patrols?.Dispose();
        if (Patrols is not null)
        {
            OrganizedCrimeLog.Diagnostic("[Organized Crime] teardown:Patrols.Dispose", Log);
        }
        Patrols = null;
        Checkpoints?.Dispose();
        trace?.Add("teardown:Checkpoints.Dispose");
        Checkpoints = null;
        OfficerRoster?.Dispose();
        trace?.Add("teardown:Roster.Dispose");
        OfficerRoster = null;
        if (Arthur is not null)
        {
            // Disposed through the engine because the interface is not IDisposable;
            // MelonEngineAdapters requires the concrete type it created.
            engine.DisposeArthurRuntime(Arthur);
        }

        Arthur = null;
        // The static QA access is cleared before the chapter 3 service is disposed.
        Chapter3QaAccess.Service = null;
        trace?.Add("teardown:QaAccess.Clear");
        // "this." is needed because Chapter3 is also a namespace segment imported above.
        this.Chapter3?.Dispose();
        trace?.Add("teardown:Chapter3.Dispose");
        this.Chapter3 = null;
        OvernightLine?.Dispose();
        trace?.Add("teardown:Overnight.Dispose");
        OvernightLine = null;
        if (DayClock is not null)
        {
            engine.DisposeDayClock(DayClock);
        }

        DayClock = null;
        HqContext = null;
        // The custody patch is reset before the bridge it was given is disposed.
        engine.ResetCustody();
        CustodyBridge?.Dispose();
        trace?.Add("teardown:Custody.Dispose");
        CustodyBridge = null;
        Law?.Dispose();
        trace?.Add("teardown:Law.Dispose");
        Law = null;
        // The law controller and local pressure are dropped without being disposed.
        LawController = null;
        LocalPressure = null;
        engine.ClearWarehouseManagementTarget();
        engine.ResetWarehouseDeliveryRestore();
        engine.ResetWarehouseLoadCapture();
        engine.ResetWarehouseWriteGuard();
        engine.UnsubscribeSaveComplete(Lifecycle.HandleSaveComplete);
        engine.UnsubscribeSaveStart(Lifecycle.HandleSaveStart);
        engine.UnsubscribePreLoad(Lifecycle.HandlePreLoad);
        engine.UnsubscribeLoadComplete(Lifecycle.HandleLoadComplete);
        engine.UnsubscribePreSceneChange(Lifecycle.HandlePreSceneChange);
        WarehouseReplay = null;
        WarehousePersistence = null;
        // The capture service is reset rather than disposed before being dropped.
        WarehouseCapture?.Reset();
        trace?.Add("teardown:Capture.Reset");
        WarehouseCapture = null;
        WarehouseRuntime = null;
        PropertyHost = null;
    }

    public void ApplyLoadedWarehouseState(FishWarehouseSaveState? state)
    {
        // Does nothing before Build or after Teardown, because WarehouseRuntime is null then.
        WarehouseRuntime?.ApplyLoadedSaveState(state);
    }

    public static ILocalPressureStateRepository? CreateLocalPressureRepository(
        string? activeSaveFolder)
    {
        // An unusable save folder gives a null repository here, unlike the two factories below,
        // which throw.
        if (!LocalPressureSavePath.TryCreate(
            activeSaveFolder,
            out var path,
            out _))
        {
            return null;
        }

        // path is non-null because TryCreate succeeded.
        return new LocalPressureStateStoreRepository(new LocalPressureStateStore(path!));
    }

    public static IRelease1StoryRepository CreateRelease1StoryRepository(
        string? activeSaveFolder)
    {
        // A failed path becomes an InvalidOperationException carrying the path result's message.
        if (!Release1StorySavePath.TryCreate(
            activeSaveFolder,
            out var path,
            out var result))
        {
            throw new InvalidOperationException(result.Message);
        }

        return new Release1StoryStateStoreRepository(new Release1StoryStateStore(path!));
    }

    public static IChapter3Repository CreateChapter3StateRepository(
        string? activeSaveFolder)
    {
        // Same rule as the story repository: an unusable folder throws instead of returning null.
        if (!Chapter3SavePath.TryCreate(
            activeSaveFolder,
            out var path,
            out var result))
        {
            throw new InvalidOperationException(result.Message);
        }

        return new Chapter3StateStoreRepository(new Chapter3StateStore(path!));
    }
}
