/*
 * Wires the chapter 3 runtime service into OcCompositionRoot in stages. BuildCore creates the day
 * clock, the service, the Arthur, beat-probe and beating worlds, the officer roster and the
 * overnight line; the other Build methods then attach the wallet, projector, HQ presence, demand,
 * chief links, checkpoints, sweeps, raids and patrols to that same service. Each stage stores what
 * it builds on the service and on the root, and appends a step tag to the engine's optional
 * composition trace. Many dependencies are lambdas that read root fields such as Story,
 * WarehouseRuntime, Production and LocalPressure only when called, so those modules can be built
 * later.
 */
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Chapter3;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime.Composition;

internal static class Chapter3Module
{
    public static Chapter3CoreOutputs BuildCore(
        OcCompositionRoot root, IOcEngineAdapters engine, SyndicateHqHostContextAdapter hqContext, Release1StoryRuntimeService story,
        Action<string> warn, Action<string> log
    )
    {
        // Prefixing wrappers handed to engine factories and the service, so every message they
        // emit carries the mod tag without each caller adding it.
        Action<string> probeWarn = message => warn("[Organized Crime] " + message);
        Action<string> probeLog = message => log("[Organized Crime] " + message);
        IChapter3DayClock dayClock = engine.CreateDayClock(probeWarn);
        // The clock goes on the root before the service is built, so other modules reading
        // root.DayClock get the same instance the service uses.
        root.DayClock = dayClock;
        var chapter3 = new Chapter3RuntimeService(
            hqContext,
            OcCompositionRoot.CreateChapter3StateRepository,
            new Chapter3StoryGate(() => root.Story?.State),
            dayClock,
            probeLog,
            new Chapter3WarehouseOwnership(() => root.WarehouseRuntime?.OwnershipUnlocked == true));
        root.Chapter3 = chapter3;
        engine.CompositionTrace?.Add("step:Chapter3.Service");
        // Static QA hook; it holds whichever service was built most recently.
        Chapter3QaAccess.Service = chapter3;
        engine.CompositionTrace?.Add("step:Chapter3.QaAccess");
        // The factory result is nullable, and the same value, null included, is stored on both
        // root and service.
        IChapter3ArthurWorld? arthur = engine.CreateArthurRuntime(probeWarn, engine.IsHost);
        root.Arthur = arthur;
        chapter3.ArthurWorld = arthur;
        // A failed response patch only produces a warning; composition continues.
        if (!engine.ApplyArthurResponse(probeWarn))
            warn("[Organized Crime] Arthur's native reaction suppression is incomplete; he may react like a native NPC.");
        // Arthur timing uses Unity's real seconds since startup, which are unaffected by time
        // scaling.
        chapter3.ArthurClock = static () => UnityEngine.Time.realtimeSinceStartup;
        IChapter3BeatProbeWorld? beatProbe = engine.CreateBeatProbeWorld(probeWarn, engine.IsHost);
        chapter3.BeatProbeWorld = beatProbe;
        IChapter3BeatingWorld? beating = engine.CreateBeatingWorld(probeWarn, engine.IsHost);
        chapter3.BeatingWorld = beating;
        // The roster is stored on root, where LawModule.BuildLaw reads its officer pools.
        var roster = new OcOfficerRosterService(engine.CreateOfficerWorld(probeWarn), null, probeLog);
        engine.CompositionTrace?.Add("step:Chapter3.Roster");
        root.OfficerRoster = roster;
        chapter3.OfficerRoster = roster;
        // The overnight line may be null; root keeps it as an IDisposable.
        IDisposable? overnight = engine.CreateOvernightLine(chapter3, probeLog);
        root.OvernightLine = overnight;
        return new Chapter3CoreOutputs(dayClock, arthur, chapter3, roster, overnight);
    }

    public static void BuildWallet(IOcEngineAdapters engine, Chapter3RuntimeService service, IChapter3World world)
    {
        // Wallet and dead drop share one world; shutdown wiring happens only when that world also
        // implements IProductionActivityWorld.
        service.Wallet = new Chapter3Wallet(world);
        service.DeadDropWorld = world;
        if (world is IProductionActivityWorld productionActivity)
            service.WireShutdownWorld(productionActivity);
        engine.CompositionTrace?.Add("step:Chapter3.Wallet");
    }

    public static Chapter3PresentationProjector? BuildProjector(
        OcCompositionRoot root, IOcEngineAdapters engine,
        IRelease1NativePresentation? native, Chapter3RuntimeService chapter3Service, Action<string> log
    )
    {
        // Only a native presentation gets a projector; otherwise the method logs and returns null.
        if (native is not null)
        {
            Action<string> probeLog = message => log("[Organized Crime] " + message);
            var projector = new Chapter3PresentationProjector(
                chapter3Service,
                () => chapter3Service.GetPresentationPlan(root.Production?.Projector?.LastPlan?.Decision is not null),
                native,
                new Chapter3PresentationCommandRouter(chapter3Service),
                probeLog,
                () => root.Production?.Projector?.LastPlan?.Decision is not null);
            engine.CompositionTrace?.Add("step:Chapter3.Projector");
            return projector;
        }
        log("[Organized Crime] Chapter 3 has no fallback presenter; Nell's messages stay pending while the presentation mode is ImguiFallback.");
        return null;
    }

    public static void BuildPresence(IOcEngineAdapters engine, OcCompositionRoot root, Chapter3RuntimeService service, SyndicateHqRuntimeService hqRuntime)
    {
        // Phase is read through root.Chapter3 rather than the service argument, so presence
        // follows whatever service root holds at call time.
        service.HqPresence = new Chapter3SyndicateHqPresence(
            () => root.Chapter3.Phase == Chapter3RuntimePhase.Active,
            () => hqRuntime.IsInside);
        engine.CompositionTrace?.Add("step:Chapter3.HqPresence");
        // Exit helper for the beating flow: it reports whether the player is inside the HQ and
        // asks the HQ runtime to exit.
        service.BeatingHq = new Chapter3SyndicateHqExit(() => hqRuntime.IsInside, () => hqRuntime.TryExit());
        engine.CompositionTrace?.Add("step:Chapter3.BeatingHq");
    }

    public static void BuildDemand(
        OcCompositionRoot root, IOcEngineAdapters engine, Chapter3RuntimeService service,
        ISyndicateHqStorageRuntime holdRoomStorage, Func<SyndicateHqDoorObserver?> getObserver,
        IRelease1PayphoneCue banner, Action<string> warn
    )
    {
        Action<string> probeWarn = message => warn("[Organized Crime] " + message);
        service.WireStorageRoom(
            () => holdRoomStorage.ReadHoldRoom(),
            () =>
            {
                // Yields a world point only when an observer exists, it has a fingerprint, and
                // that position is finite; otherwise null. The demand world below uses the same
                // projection.
                SyndicateHqDoorFingerprint? fp = getObserver()?.CurrentFingerprint;
                return fp is { Position.IsFinite: true }
                    ? new Release1WorldPoint(fp.Position.X, fp.Position.Y, fp.Position.Z)
                    : null;
            });
        service.WireCashWorld(new Chapter3CashStorageWorld(holdRoomStorage));
        service.DemandWorld = engine.CreateDemandWorld(
            holdRoomStorage,
            () =>
            {
                SyndicateHqDoorFingerprint? f = getObserver()?.CurrentFingerprint;
                return f is { Position.IsFinite: true } hq ? new Release1WorldPoint(hq.Position.X, hq.Position.Y, hq.Position.Z) : null;
            },
            engine.IsHost,
            probeWarn);
        service.VisitConditions = engine.CreateVisitConditions(probeWarn);
        service.ArthurPhone = engine.CreateArthurPhone(banner, engine.IsHost, probeWarn);
    }

    public static void BuildChiefLinks(IOcEngineAdapters engine, Chapter3RuntimeService service, Release1ChiefService chiefService)
    {
        // Method group, so the snapshot is read fresh from the chief service on each call.
        service.ProtectionSnapshot = chiefService.ReadProtectionSnapshot;
        service.ChiefProtectionQa = chiefService;
        service.ChiefForcedWantedQa = chiefService;
        engine.CompositionTrace?.Add("step:Chapter3.ChiefLinks");
    }

    public static Chapter3CheckpointService BuildCheckpoints(
        OcCompositionRoot root, Chapter3RuntimeService service, Release1ChiefService chiefService,
        IProductionActivityMissionWorld world, OcOfficerRosterService roster, IOcEngineAdapters engine,
        Action<string> warn, Action<string> log
    )
    {
        Action<string> probeWarn = message => warn("[Organized Crime] " + message);
        Action<string> probeLog = message => log("[Organized Crime] " + message);
        IChapter3CheckpointWorld checkpointWorld = engine.CreateCheckpointWorld(probeWarn, probeLog);
        var checkpoints = new Chapter3CheckpointService(service, chiefService, world, checkpointWorld, roster, probeLog);
        root.Checkpoints = checkpoints;
        service.Checkpoints = checkpoints;
        engine.CompositionTrace?.Add("step:Chapter3.Checkpoints");
        service.WireSweeps(
            () => engine.IsHost()
                ? new Chapter3SweepInput(
                    true,
                    world.TryReadCanonicalTotalMinutes(out double now) != default ? null : now,
                    chiefService.ReadTier(),
                    chiefService.ReadSweepProtection())
                : new Chapter3SweepInput(false, null, null, null),
            root.Chief?.SweepPresentation);
        // One exposure reader is created here and reused for every raid input read.
        var raidExposure = new S1ApiChapter3PlayerExposureReader(probeWarn);
        service.WireRaids(
            () => engine.IsHost()
                ? new Chapter3RaidInput(
                    true,
                    world.TryReadCanonicalTotalMinutes(out double now) != default ? null : now,
                    chiefService.ReadTier(),
                    chiefService.ReadSweepProtection(),
                    raidExposure.TryRead(out Chapter3PlayerExposure? exposure)
                        && exposure is { Arrested: not null, PursuitLevel: not null }
                        ? exposure.Arrested.Value || exposure.PursuitLevel.Value == Chapter3PursuitLevels.Arresting
                        : null)
                : new Chapter3RaidInput(false, null, null, null, null),
            id => root.LocalPressure?.Service.TryApplyRaidCooling(id) == true,
            id =>
            {
                // Three-valued confirmation: null when pressure is not active, chapter 3 has no
                // state, or the player has no pressure state; otherwise whether the last applied
                // raid-cooling id equals id.
                LocalPressureRuntimeService? pressure = root.LocalPressure?.Service;
                if (pressure is { Phase: LocalPressureRuntimePhase.Active }
                    && service.State is { } state
                    && pressure.TryGetState(state.PlayerId, out LocalPressureState ps))
                    return ps.LastAppliedRaidCoolingId == id;
                return null;
            });
        var patrols = new Chapter3PatrolService(
            roster, () => ReadPatrolInput(service, chiefService, world, checkpointWorld, engine), probeLog, probeWarn);
        root.Patrols = patrols;
        // Returns a single placeholder line while LocalPressure is not wired.
        service.WirePressureStatus(() => root.LocalPressure?.Service.QaStatus()
            ?? new[] { "heat runtime: not wired." });
        service.WirePatrols(
            patrols,
            tier => root.LocalPressure?.Service.QaSetTier(tier)
                ?? new Chapter3QaResult(false, "heat refused: runtime not wired."),
            chiefService.QaSetLockdown);
        return checkpoints;
    }

    private static Chapter3PatrolInput ReadPatrolInput(
        Chapter3RuntimeService service, Release1ChiefService chief,
        IProductionActivityMissionWorld world, IChapter3CheckpointWorld positions, IOcEngineAdapters engine
    )
    {
        // Non-hosts get an inactive input with zero intercept patrols and no minutes, tier,
        // position or profile.
        if (!engine.IsHost())
            return new Chapter3PatrolInput(
                false, false, null, null, false, false, null, 0, null);
        bool active = service.Phase == Chapter3RuntimePhase.Active && service.State is not null;
        double? now = world.TryReadCanonicalTotalMinutes(out double minute) != default ? null : minute;
        LocalPressureTier? tier = chief.ReadTier();
        bool protected_ = chief.IsProtected();
        bool lockdown = chief.ReadLockdownEngaged();
        // Protection zeroes intercepts; otherwise Watched gives 2, Critical gives 6, and any other
        // tier or null gives 0.
        int interceptPatrols = protected_ ? 0 : tier switch { LocalPressureTier.Watched => 2, LocalPressureTier.Critical => 6, _ => 0 };
        OcOfficerPosition? playerPosition = null;
        Chapter3State? chapter3State = service.State;
        Chapter3PatrolProfile? sweepProfile = Chapter3SweepFeature.Profile(chapter3State, now, chief.ReadSweepProtection());
        // The sweep target is used while a sweep profile exists; otherwise the current checkpoint
        // target property is used.
        string? targetCode = sweepProfile is not null ? chapter3State?.Sweep?.TargetCode : service.ReadCheckpointTarget().PropertyCode;
        // A position is looked up only when a target code exists and the read returns its default
        // result; matching uses exact ordinal codes, skips null entries, and no match leaves the
        // position null.
        if (targetCode is not null && positions.TryReadOwnedPropertyPositions(out IReadOnlyList<Chapter3OwnedPropertyPosition>? owned) == default)
        {
            Chapter3OwnedPropertyPosition? match = owned.FirstOrDefault(p => p is not null
                && string.Equals(p.PropertyCode, targetCode, StringComparison.Ordinal));
            if (match is not null) playerPosition = new OcOfficerPosition(match.X, match.Y, match.Z);
        }
        return new Chapter3PatrolInput(
            true, active, now, tier, protected_, lockdown, playerPosition, interceptPatrols, sweepProfile);
    }

    public static void ApplyCheckpointSwapPatch(IOcEngineAdapters engine, Action<string> warn)
    {
        Action<string> probeWarn = message => warn("[Organized Crime] " + message);
        // A failed patch only warns; composition continues.
        if (!engine.ApplyCheckpointSwap(probeWarn))
            warn("[Organized Crime] OC checkpoint staffing patch is incomplete; cloned officers cannot take checkpoint duty.");
    }
}
