/*
 * Implements IOcEngineAdapters on top of the live game, MelonLoader Harmony and S1API. It reads
 * stored preferences and live game state; reads that can throw fall back to a null or false
 * result. It builds the concrete world objects handed to the composition root and applies Harmony
 * patches through the one shared Harmony instance. It also clears the static state those patches
 * keep and adds or removes handlers on the S1API GameLifecycle events. The only state it holds is
 * the three constructor fields; everything else lives in the patches and services it calls.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime.Chapter3;
using OrganizedCrime.Runtime.Platform;
using OrganizedCrime.Runtime.Release1.Phone;
using UnityEngine;

namespace OrganizedCrime.Runtime.Composition;

/// <summary>
/// The composition root receives this as its engine and calls every member through the
/// IOcEngineAdapters interface.
/// </summary>
internal sealed class MelonEngineAdapters : IOcEngineAdapters
{
    /// <summary>
    /// This one instance applies every Apply* patch and is passed into the small-courtesy world, so
    /// all their patches register under it.
    /// </summary>
    private readonly Harmony _harmony;
    private readonly Action<string> _warn;
    /// <summary>
    /// Optional; when supplied, ReadOwnerQaKeys passes it the same preference value it returns.
    /// </summary>
    private readonly Action<bool>? _configureDiagnostics;

    public MelonEngineAdapters(
        Harmony harmony,
        Action<string> warn,
        Action<bool>? configureDiagnostics = null)
    {
        _harmony = harmony ?? throw new ArgumentNullException(nameof(harmony));
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
        _configureDiagnostics = configureDiagnostics;
    }

    /// <summary>
    /// Always null here, so the root's trace?.Add calls do nothing when this adapter is in use.
    /// </summary>
    public IList<string>? CompositionTrace => null;

    /// <summary>
    /// Reads the stored preference, hands it to the diagnostics callback if one was given, then
    /// returns the same value.
    /// </summary>
    public bool ReadOwnerQaKeys()
    {
        var enabled = OwnerQaKeysPreference.Read();
        _configureDiagnostics?.Invoke(enabled);
        return enabled;
    }

    public void RegisterOwnerQaConsoleCommand()
    {
        // Exceptions are not caught here; the root's Build wraps this call and turns a failure
        // into a warning.
        Chapter3QaConsoleCommand.TryRegisterForOwner(
            message => OrganizedCrimeLog.Diagnostic(message));
    }

    public int ReadTimingThresholdMs()
    {
        return TimingReceiptThresholdPreference.Read();
    }

    public Release1PresentationMode ReadPresentationMode()
    {
        return Release1PresentationModePreference.Read();
    }

    public Release1QuestPersistencePolicy ReadQuestPolicy()
    {
        return Release1QuestPersistencePolicyPreference.Read();
    }

    public bool IsHost()
    {
        return FishNetHostGate.IsHostNow();
    }

    /// <summary>
    /// Unity's frame time in seconds for the current frame.
    /// </summary>
    public float DeltaTime() => Time.deltaTime;

    public string? ActiveSaveFolder()
    {
        // The singleton Instance may be null (for example with no game loaded), which yields null
        // through ?.; an exception is also turned into null after a warning, so callers must treat
        // null as "no active save".
        try
        {
            return Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>
                .Instance?.LoadedGameFolderPath;
        }
        catch (Exception error)
        {
            _warn("[Organized Crime] Could not resolve the active save folder: " + error.Message);
            return null;
        }
    }

    public bool IsPlayerTyping()
    {
        // Any exception reading the input state counts as "not typing".
        try
        {
            return Il2CppScheduleOne.GameInput.IsTyping;
        }
        catch
        {
            return false;
        }
    }

    public bool ReadSleepBuildPhase()
    {
        try
        {
            // True only when the SleepController singleton exists and its current phase is Build;
            // a missing controller or a thrown exception gives false.
            return Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.SleepController>.Instance is not null &&
                Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.SleepController>.Instance.CurrentPhase ==
                Il2CppScheduleOne.GameTime.SleepController.EPhase.Build;
        }
        catch
        {
            return false;
        }
    }

    public bool IsFishWarehouseReady()
    {
        return RuntimePropertyReadiness.IsFishWarehouseReady();
    }

    public bool IsKeyDown(KeyCode key)
    {
        // Input.GetKeyDown is true only in the frame the key went down, not while it is held.
        return Input.GetKeyDown(key);
    }

    public bool IsLockdownActive()
    {
        // Reads a static flag owned by the lockdown gate patch; ResetLockdownGate calls that
        // patch's Reset.
        return Release1LockdownGatePatch.LockdownActive;
    }

    public IChapter3DayClock CreateDayClock(Action<string> warn)
    {
        return new Chapter3DayClockAdapter(warn);
    }

    /// <summary>
    /// The cast assumes the clock came from CreateDayClock; an IChapter3DayClock that is not
    /// IDisposable would throw InvalidCastException.
    /// </summary>
    public void DisposeDayClock(IChapter3DayClock clock)
    {
        ((IDisposable)clock).Dispose();
    }

    public IChapter3ArthurWorld CreateArthurRuntime(Action<string> warn, Func<bool> hasAuthority)
    {
        return new S1ApiChapter3ArthurRuntime(warn, hasAuthority);
    }

    /// <summary>
    /// The cast to the concrete type means only worlds made by CreateArthurRuntime can be passed
    /// here; any other implementation throws InvalidCastException.
    /// </summary>
    public void DisposeArthurRuntime(IChapter3ArthurWorld world)
    {
        ((S1ApiChapter3ArthurRuntime)world).Dispose();
    }

    public IChapter3BeatProbeWorld CreateBeatProbeWorld(Action<string> warn, Func<bool> isHost)
    {
        return new S1ApiChapter3BeatProbeWorld(warn, isHost);
    }

    public IChapter3BeatingWorld CreateBeatingWorld(Action<string> warn, Func<bool> isHost)
    {
        return new S1ApiChapter3BeatingWorld(warn, isHost);
    }

    public IOcOfficerWorld CreateOfficerWorld(Action<string> warn)
    {
        return new Il2CppOcOfficerWorld(warn);
    }

    public IDisposable CreateOvernightLine(
        Chapter3RuntimeService service,
        Action<string> log)
    {
        return new Chapter3OvernightLineAdapter(service, log);
    }

    public IChapter3ProductionDemandWorld CreateDemandWorld(
        ISyndicateHqStorageRuntime holdRoomStorage,
        Func<Release1WorldPoint?> hqDoor,
        Func<bool> isHost,
        Action<string> log)
    {
        return new S1ApiChapter3ProductionDemandWorld(
            holdRoomStorage,
            hqDoor,
            isHost,
            log);
    }

    public IChapter3ArthurVisitConditions CreateVisitConditions(Action<string> warn)
    {
        return new S1ApiChapter3ArthurVisitConditions(warn);
    }

    public IChapter3ArthurPhone CreateArthurPhone(
        IRelease1PayphoneCue cue,
        Func<bool> isAuthoritativeHost,
        Action<string> warn)
    {
        return new S1ApiChapter3ArthurPhone(cue, isAuthoritativeHost, warn);
    }

    public IChapter3CheckpointWorld CreateCheckpointWorld(
        Action<string> warn,
        Action<string> log)
    {
        return new Il2CppChapter3CheckpointWorld(warn, log);
    }

    public IRelease1NativePresentation CreateRelease1Native(
        Release1QuestPersistencePolicy policy,
        Action<string> warn)
    {
        return new S1ApiRelease1NativePresentation(policy, warn);
    }

    /// <summary>
    /// Uses the same presentation type as CreateRelease1Native but with the chief's key, a factory
    /// for the chief NPC and a type test that recognises it.
    /// </summary>
    public IRelease1NativePresentation CreateChiefNative(
        Release1QuestPersistencePolicy policy,
        Action<string> warn)
    {
        return new S1ApiRelease1NativePresentation(
            policy,
            "oc_release1_chief_campbell",
            () => new Release1ChiefCampbellNpc(),
            npc => npc is Release1ChiefCampbellNpc,
            warn);
    }

    public IRelease1SmallCourtesyWorld CreateSmallCourtesyWorld(
        IRelease1StoryHostContext hostContext,
        ISyndicateHqStorageRuntime holdRoomStorage)
    {
        // The third argument is passed as null; the shared Harmony instance goes last.
        return new S1ApiRelease1SmallCourtesyWorld(
            hostContext,
            holdRoomStorage,
            null,
            _harmony);
    }

    public IRelease1PhoneCallQueue CreatePhoneCallQueue()
    {
        return new S1ApiRelease1PhoneCallQueue();
    }

    public IRelease1CartelStatusSource CreateCartelStatusSource()
    {
        return new S1CartelStatusSource();
    }

    public IRelease1ProtectionCheckpointWorld CreateProtectionCheckpointWorld(Action<string> log)
    {
        return new S1ApiRelease1ProtectionCheckpointWorld(log);
    }

    public IChapter3PlayerExposureReader CreateExposureReader(Action<string> warn)
    {
        return new S1ApiChapter3PlayerExposureReader(warn);
    }

    public IChapter3CurfewReader CreateCurfewReader(Action<string> warn)
    {
        return new S1ApiChapter3CurfewReader(warn);
    }

    public IChapter3WantedWriter CreateWantedWriter(Action<string> warn)
    {
        return new S1ApiChapter3WantedWriter(warn);
    }

    public IChapter3PursuitHold CreatePursuitHold(Action<string> warn)
    {
        return new S1ApiChapter3PursuitHold(warn);
    }

    public IFishWarehousePropertyHost CreatePropertyHost()
    {
        return new RuntimePropertyHost();
    }

    public ILocalPressureRuntimeHostAdapter CreateLawHostAdapter(Action<string> log)
    {
        return new LocalPressureHostLifecycleAdapter(log);
    }

    public bool ApplyArthurResponse(Action<string> log)
    {
        // Returns whatever the patch's Apply reports; the root decides what a false result means.
        return Chapter3ArthurResponsePatch.Apply(_harmony, log);
    }

    public bool ApplyHqStorageLoad(
        ISyndicateHqStorageRuntime runtime,
        SyndicateHqStorageLoadContextAdapter context,
        Action<string> log,
        Action<string> receiptLog)
    {
        return SyndicateHqStorageLoadPatch.Apply(_harmony, runtime, context, log, receiptLog);
    }

    public void ApplyWarehouseCanvas()
    {
        FishWarehouseManagementCanvasPatch.Apply(_harmony);
    }

    public void ApplyWarehouseGrid()
    {
        FishWarehouseNativeGridPlacementPatches.Apply(_harmony);
    }

    public void ApplyWarehouseDock()
    {
        FishWarehouseDockOccupantRefreshPatch.Apply(_harmony);
    }

    public void ApplyWarehouseDeliveryRestore(Func<bool> isReady, Action<string> log)
    {
        FishWarehouseDeliveryRestorePatch.Apply(_harmony, isReady, log);
    }

    public void ApplyWarehouseLoadCapture(
        Func<bool> isAuthoritativeHost,
        Func<string?> activeSaveFolder,
        FishWarehousePropertyCaptureService captureService,
        Action<string> log)
    {
        FishWarehousePropertyLoadCapturePatch.Apply(
            _harmony,
            isAuthoritativeHost,
            activeSaveFolder,
            captureService,
            log);
    }

    public void ApplyWarehouseWriteGuard(Func<bool> isAuthoritativeHost, Func<bool> isDegraded)
    {
        FishWarehouseNativePropertyWriteGuardPatch.Apply(
            _harmony,
            isAuthoritativeHost,
            isDegraded);
    }

    public void ApplyCustody(
        PoliceCustodyEvidenceBridge bridge,
        Action<string> log)
    {
        PoliceCustodyPatch.Apply(_harmony, bridge, log);
    }

    public bool ApplyProtectionGate(Action<string> log)
    {
        return Release1ProtectionGatePatch.Apply(_harmony, log);
    }

    public bool ApplyCheckpointSwap(Action<string> log)
    {
        return OcCheckpointSwapPatch.Apply(_harmony, log);
    }

    public void BeginHqLoadCycle()
    {
        // Calls BeginLoadCycle on the HQ storage load patch; CompleteHqLoad calls that patch's
        // CompleteAfterVanillaLoad.
        SyndicateHqStorageLoadPatch.BeginLoadCycle();
    }

    public void CompleteHqLoad()
    {
        SyndicateHqStorageLoadPatch.CompleteAfterVanillaLoad();
    }

    public void ConfigureProtectionGate(
        Func<bool> isCovered,
        Func<bool> isHost,
        Func<int?> today)
    {
        // These delegates are kept in static state; ResetProtectionGate calls its Reset.
        Release1ProtectionGateState.IsCovered = isCovered;
        Release1ProtectionGateState.IsHost = isHost;
        Release1ProtectionGateState.Today = today;
    }

    public void ResetLockdownGate()
    {
        Release1LockdownGatePatch.Reset();
    }

    public void ResetProtectionGate()
    {
        Release1ProtectionGateState.Reset();
    }

    public void ResetHqStorageLoad()
    {
        SyndicateHqStorageLoadPatch.Reset();
    }

    public void ResetCustody()
    {
        PoliceCustodyPatch.Reset();
    }

    public void ClearWarehouseManagementTarget()
    {
        // Passing null clears the canvas patch's target property.
        FishWarehouseManagementCanvasPatch.SetTargetProperty(null);
    }

    public void ResetWarehouseDeliveryRestore()
    {
        FishWarehouseDeliveryRestorePatch.Reset();
    }

    public void ShowHeldWarehouseDeliveriesToSave(bool saving)
    {
        FishWarehouseDeliveryRestorePatch.ShowHeldToSave(saving);
    }

    public void ResetWarehouseLoadCapture()
    {
        FishWarehousePropertyLoadCapturePatch.Reset();
    }

    public void ResetWarehouseWriteGuard()
    {
        FishWarehouseNativePropertyWriteGuardPatch.Reset();
    }

    public void SubscribeSaveComplete(Action handler)
    {
        // Each Subscribe adds a handler to a static S1API event. A handler stays attached until an
        // Unsubscribe with an equal delegate; method groups on the same target and method compare
        // equal.
        S1API.Lifecycle.GameLifecycle.OnSaveComplete += handler;
    }

    public void SubscribeSaveStart(Action handler)
    {
        S1API.Lifecycle.GameLifecycle.OnSaveStart += handler;
    }

    public void SubscribePreLoad(Action handler)
    {
        S1API.Lifecycle.GameLifecycle.OnPreLoad += handler;
    }

    public void SubscribeLoadComplete(Action handler)
    {
        S1API.Lifecycle.GameLifecycle.OnLoadComplete += handler;
    }

    public void SubscribePreSceneChange(Action handler)
    {
        S1API.Lifecycle.GameLifecycle.OnPreSceneChange += handler;
    }

    public void UnsubscribeSaveComplete(Action handler)
    {
        // Removing a handler that is not attached does nothing; if the same handler was added
        // twice, one removal leaves one copy attached.
        S1API.Lifecycle.GameLifecycle.OnSaveComplete -= handler;
    }

    public void UnsubscribeSaveStart(Action handler)
    {
        S1API.Lifecycle.GameLifecycle.OnSaveStart -= handler;
    }

    public void UnsubscribePreLoad(Action handler)
    {
        S1API.Lifecycle.GameLifecycle.OnPreLoad -= handler;
    }

    public void UnsubscribeLoadComplete(Action handler)
    {
        S1API.Lifecycle.GameLifecycle.OnLoadComplete -= handler;
    }

    public void UnsubscribePreSceneChange(Action handler)
    {
        S1API.Lifecycle.GameLifecycle.OnPreSceneChange -= handler;
    }
}
