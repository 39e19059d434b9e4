/*
 * Builds the release-one story, presentation, world, production and chief pieces from the engine
 * adapters, and wires Chief Campbell's protection gates into native policing. Callers pass the
 * shared `OcCompositionRoot`, whose `Production` and `Timing` link the pieces together, so
 * `BuildProduction` publishes its result on the root. Several methods take a `warn` callback, and
 * each message they send through it gets the "[Organized Crime] " prefix. When the engine exposes
 * a composition trace, the story, production and chief builders each add a step marker to it.
 */
using System;
using OrganizedCrime.Chief;
using OrganizedCrime.Core.Time;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.World;
using OrganizedCrime.Runtime.Release1;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime.Composition;

internal static class Release1Module
{
    public static Release1StoryRuntimeService BuildStory(
        IOcEngineAdapters engine,
        SyndicateHqHostContextAdapter hqContext)
    {
        var story = new Release1StoryRuntimeService(
            hqContext,
            OcCompositionRoot.CreateRelease1StoryRepository);
        engine.CompositionTrace?.Add("step:Release1.Story");
        return story;
    }

    public static Release1PresentationMode BuildPresentationMode(IOcEngineAdapters engine)
    {
        return engine.ReadPresentationMode();
    }

    /// <summary>
    /// Returns null unless the mode is `Native`, so production and chief must accept a missing
    /// native presentation in the other modes.
    /// </summary>
    public static IRelease1NativePresentation? BuildRelease1Native(
        IOcEngineAdapters engine,
        Release1PresentationMode mode,
        Action<string> warn)
    {
        if (mode != Release1PresentationMode.Native)
        {
            return null;
        }

        return engine.CreateRelease1Native(
            engine.ReadQuestPolicy(),
            message => warn("[Organized Crime] " + message));
    }

    public static IRelease1SmallCourtesyWorld BuildWorld(
        IOcEngineAdapters engine,
        IRelease1StoryHostContext hqContext,
        ISyndicateHqStorageRuntime holdRoomStorage)
    {
        return engine.CreateSmallCourtesyWorld(hqContext, holdRoomStorage);
    }

    public static Release1ProductionComposition BuildProduction(
        OcCompositionRoot root,
        IOcEngineAdapters engine,
        Release1StoryRuntimeService story,
        IRelease1StoryHostContext hqContext,
        IRelease1ProductionWorld world,
        Release1PresentationMode mode,
        IRelease1NativePresentation? native,
        Func<SyndicateHqDoorObserver?> getObserver,
        Action<string> warn)
    {
        // Wraps `warn` once here so that every message from the production composition carries the
        // mod prefix.
        Action<string> log = message => warn("[Organized Crime] " + message);
        var production = new Release1ProductionComposition(
            story,
            new Release1PostBenziesUnlockReader(hqContext, engine.CreateCartelStatusSource()),
            engine.CreatePhoneCallQueue(),
            world,
            log,
            presentationMode: mode,
            nativePresentation: native,
            envelopeAnchorProvider: () =>
            {
                // Evaluated on each request, so the current door observer and fingerprint are read
                // then. A missing observer, a missing fingerprint or a non-finite position yields
                // no anchor.
                SyndicateHqDoorFingerprint? fingerprint = getObserver()?.CurrentFingerprint;
                if (fingerprint is null || !fingerprint.Position.IsFinite)
                {
                    return null;
                }

                return new Release1WorldPoint(fingerprint.Position.X, fingerprint.Position.Y, fingerprint.Position.Z);
            },
            decisionOwnedElsewhere: () => root.Chapter3Projector?.LastPlan?.Decision is not null);
        root.Production = production;
        engine.CompositionTrace?.Add("step:Release1.Production");
        // Copies whatever `root.Timing` holds right now into the story, the production and two of
        // its services. A later reassignment of `root.Timing` does not reach these four.
        story.Timing = root.Timing;
        production.Timing = root.Timing;
        production.KeepTheLightsOff.Service.Timing = root.Timing;
        production.TheEnvelope.Service.Timing = root.Timing;

        return production;
    }

    public static Release1ChiefComposition BuildChief(
        OcCompositionRoot root,
        IOcEngineAdapters engine,
        Release1StoryRuntimeService story,
        IChiefWorld world,
        NativeLawResponseModComposition law,
        LocalPressureRuntimeComposition localPressure,
        Release1PresentationMode mode,
        Action<string> warn)
    {
        void LogChief(string message) => warn("[Organized Crime] " + message);
        // A chief-specific native presentation is created only in `Native` mode. Otherwise it is
        // null, like the production one.
        IRelease1NativePresentation? chiefNative = mode == Release1PresentationMode.Native
            ? engine.CreateChiefNative(engine.ReadQuestPolicy(), LogChief)
            : null;
        // The ledger reader, wiper and epoch reader all drive the same service
        // instance, so they cannot disagree on its state.
        LocalPressureRuntimeService localPressureService = localPressure.Service;
        Release1ChiefComposition chief = new(
            story,
            world,
            law.ChiefObserver,
            new Release1ChiefLedgerReader(playerId =>
            {
                // A failed lookup is reported as null rather than as a default state.
                return localPressureService.TryGetState(playerId, out LocalPressureState? result)
                    ? result
                    : null;
            }),
            new Release1ChiefLedgerWiper(
                playerId => localPressureService.TryApplyRecordWipe(
                    playerId,
                    localPressureService.SessionEpoch,
                    localPressureService.LoadEpoch)),
            new Release1ChiefEpochReader((out Guid sessionEpoch, out long loadEpoch) =>
            {
                // Both epochs are written even when the phase is not `Active`, but the result is
                // true only for `Active`.
                sessionEpoch = localPressureService.SessionEpoch;
                loadEpoch = localPressureService.LoadEpoch;
                return localPressureService.Phase == LocalPressureRuntimePhase.Active;
            }),
            mode,
            chiefNative,
            LogChief,
            readSuccessfulJobs: () => root.Chapter3?.State?.JobBoard.SuccessfulJobs ?? 0,
            checkpointWorld: engine.CreateProtectionCheckpointWorld(LogChief),
            chapterDayForAbsoluteDay: absoluteDay =>
                root.Chapter3?.State?.ChapterDayAt(absoluteDay),
            currentHost: engine.IsHost,
            wantedReader: engine.CreateExposureReader(LogChief),
            curfewReader: engine.CreateCurfewReader(LogChief),
            wantedWriter: engine.CreateWantedWriter(LogChief),
            forcedWantedDispatch: new Chapter3ForcedWantedDispatch(
                law.HostAdapter,
                law.LawResponseAdapter,
                LogChief),
            pursuitHold: engine.CreatePursuitHold(LogChief));
        engine.CompositionTrace?.Add("step:Release1.Chief");
        return chief;
    }

    public static void BuildProtectionGates(
        IOcEngineAdapters engine,
        IGameTimeWorld world,
        Release1ChiefService chiefService,
        Action<string> warn)
    {
        // Any exception counts as false, so a failing chief check reads as unprotected and a
        // failing host check reads as not host.
        Func<bool> isProtected = () => { try { return chiefService.IsProtected(); } catch { return false; } };
        Func<bool> isHost = () => { try { return engine.IsHost(); } catch { return false; } };
        // Null means the day is unknown. That covers a clock that is not `Ready`, a negative day
        // and any exception.
        Func<int?> readCanonicalDay = () =>
        {
            try
            {
                if (world.TryReadCanonicalTotalMinutes(out double totalMinutes) != Release1SmallCourtesyWorldReadStatus.Ready)
                {
                    return null;
                }

                // Floors whole days. For example, a total of 2.5 times `MinutesPerDay` gives day
                // 2, and a small negative total floors to -1, which returns null.
                int day = (int)Math.Floor(totalMinutes / GameClock.MinutesPerDay);
                return day >= 0 ? (int?)day : null;
            }
            catch
            {
                return null;
            }
        };

        engine.ConfigureProtectionGate(isProtected, isHost, readCanonicalDay);
        // A false result means not every gate was applied. A single summary warning follows any
        // messages the engine reported itself.
        if (!engine.ApplyProtectionGate(message => warn("[Organized Crime] " + message)))
        {
            warn("[Organized Crime] Chief Campbell's protection gates are incomplete; some native policing stays ungated while covered.");
        }
    }

}
