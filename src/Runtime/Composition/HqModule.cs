/*
 * Builds the Syndicate HQ pieces: native hold-room storage over a storage boundary, the engine
 * patch that hooks storage loading, and a runtime made of door observer, interior, unlock
 * authority and player transport. The boundary, observer and interior all share root.Timing. Door
 * interactions flow from the observer into the runtime service, which is created after the
 * observer. Each step appends a tag to the engine's optional composition trace.
 */
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Chapter3;

namespace OrganizedCrime.Runtime.Composition;

internal sealed record HqRuntimeOutputs(
    SyndicateHqDoorObserver Observer,
    SyndicateHqRuntimeService Runtime,
    SyndicateHqRuntimeComposition Composition);

internal static class HqModule
{
    public static SyndicateHqNativeStorageRuntime BuildStorage(
        OcCompositionRoot root, IOcEngineAdapters engine, Action<string> warn)
    {
        Action<string> storageWarn = message => warn("[Organized Crime] " + message);
        var storageBoundary = new SyndicateHqNativeStorageBoundary();
        // Timing is set on the boundary before the storage runtime wraps it.
        storageBoundary.Timing = root.Timing;
        engine.CompositionTrace?.Add("step:Hq.Boundary");
        var holdRoomStorage = new SyndicateHqNativeStorageRuntime(
            storageBoundary, storageWarn,
            OrganizedCrimeLog.Receipt);
        engine.CompositionTrace?.Add("step:Hq.Storage");
        return holdRoomStorage;
    }

    public static void ApplyStorageLoadPatch(
        IOcEngineAdapters engine, ISyndicateHqStorageRuntime holdRoomStorage, Action<string> warn)
    {
        Action<string> storageWarn = message => warn("[Organized Crime] " + message);
        // A failed patch leaves storage inert and only warns.
        if (!engine.ApplyHqStorageLoad(
                holdRoomStorage, new SyndicateHqStorageLoadContextAdapter(),
                storageWarn, OrganizedCrimeLog.Receipt))
            warn("[Organized Crime] Native Syndicate HQ storage will remain inert because its exact vanilla load prefix was unavailable.");
    }

    public static HqRuntimeOutputs BuildRuntime(
        OcCompositionRoot root, IOcEngineAdapters engine, IRelease1StoryHostContext hqContext,
        Release1StoryRuntimeService story, ISyndicateHqStorageRuntime holdRoomStorage,
        Action<string> warn, Action<SyndicateHqDoorObserver>? publishObserver = null
    )
    {
        Action<string> probeWarn = message => warn("[Organized Crime] " + message);
        // Declared first so the observer callback can capture the variable; interactions arriving
        // before the runtime is assigned below are dropped by the null-conditional call.
        SyndicateHqRuntimeService? hqRuntime = null;
        var hqDoorObserver = new SyndicateHqDoorObserver(
            (fingerprint, generation) => hqRuntime?.HandleDoorInteraction(fingerprint, generation),
            probeWarn)
        { Timing = root.Timing };
        engine.CompositionTrace?.Add("step:Hq.Observer");
        // Callers receive the observer before the interior and runtime exist.
        publishObserver?.Invoke(hqDoorObserver);
        var hqInterior = new SyndicateHqInteriorRuntime(probeWarn, holdRoomStorage) { Timing = root.Timing };
        engine.CompositionTrace?.Add("step:Hq.Interior");
        hqRuntime = new SyndicateHqRuntimeService(hqContext,
            new Release1StorySyndicateHqUnlockAuthority(hqContext, story), hqDoorObserver, hqInterior,
            new SyndicateHqNativePlayerTransport(probeWarn), probeWarn);
        engine.CompositionTrace?.Add("step:Hq.Runtime");
        var hqRuntimeComposition = new SyndicateHqRuntimeComposition(
            hqRuntime,
            () => root.HqContext?.BeginLoad());
        engine.CompositionTrace?.Add("step:Hq.Composition");
        return new HqRuntimeOutputs(hqDoorObserver, hqRuntime, hqRuntimeComposition);
    }
}
