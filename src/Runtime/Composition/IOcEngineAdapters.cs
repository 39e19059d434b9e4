/*
 * Collects every call the composition code makes into the game host behind one interface. It
 * covers reading settings, querying host, input, time and save state, factories that build world
 * objects from warning or log callbacks and authority predicates, Apply and Reset pairs, and
 * subscriptions to save, load and scene-change events. Keeping these calls behind the interface
 * lets the composition logic run against a substitute implementation. LifecycleStepKind marks
 * whether a lifecycle step is timed.
 */
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Police;
using OrganizedCrime.Runtime.Release1.Missions;
using OrganizedCrime.Runtime.Release1.World;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OrganizedCrime.Runtime.Composition;

internal interface IOcEngineAdapters {
    /// <summary>
    /// Exposed as a mutable IList, so callers can append trace entries as well as read them.
    /// </summary>
    IList<string> CompositionTrace { get; }
    bool ReadOwnerQaKeys();
    void RegisterOwnerQaConsoleCommand();
    int ReadTimingThresholdMs();
    Release1PresentationMode ReadPresentationMode();
    Release1QuestPersistencePolicy ReadQuestPolicy();
    bool IsHost();
    float DeltaTime();
    /// <summary>
    /// Nullable, so callers must handle the case where no save folder is reported.
    /// </summary>
    string? ActiveSaveFolder();
    bool IsPlayerTyping();
    bool ReadSleepBuildPhase();
    bool IsFishWarehouseReady();
    bool IsKeyDown(KeyCode key);
    bool IsLockdownActive();
    /// <summary>
    /// Each returns null when nothing is built, and the matching Dispose method accepts null, so a
    /// failed create can be passed straight back.
    /// </summary>
    IChapter3DayClock? CreateDayClock(Action<string>? warn);
    void DisposeDayClock(IChapter3DayClock? clock);
    /// <summary>
    /// Authority and host checks are passed as delegates, so they are evaluated each time the world
    /// asks rather than fixed at creation.
    /// </summary>
    IChapter3ArthurWorld? CreateArthurRuntime(Action<string>? warn, Func<bool>? hasAuthority);
    void DisposeArthurRuntime(IChapter3ArthurWorld? world);
    IChapter3BeatProbeWorld? CreateBeatProbeWorld(Action<string>? warn, Func<bool>? isHost);
    IChapter3BeatingWorld? CreateBeatingWorld(Action<string>? warn, Func<bool>? isHost);
    IOcOfficerWorld? CreateOfficerWorld(Action<string>? warn);
    /// <summary>
    /// Returns a plain IDisposable, so the caller owns the result and must dispose it.
    /// </summary>
    IDisposable? CreateOvernightLine(Chapter3RuntimeService service, Action<string>? log);
    IChapter3ProductionDemandWorld? CreateDemandWorld(ISyndicateHqStorageRuntime? holdRoomStorage, Func<Release1WorldPoint>? hqDoor, Func<bool>? isHost, Action<string>? log);
    IChapter3ArthurVisitConditions? CreateVisitConditions(Action<string>? warn);
    IChapter3ArthurPhone? CreateArthurPhone(IRelease1PayphoneCue? cue, Func<bool>? isAuthoritativeHost, Action<string>? warn);
    IChapter3CheckpointWorld? CreateCheckpointWorld(Action<string>? warn, Action<string>? log);
    IRelease1NativePresentation? CreateRelease1Native(Release1QuestPersistencePolicy policy, Action<string>? warn);
    IRelease1NativePresentation? CreateChiefNative(Release1QuestPersistencePolicy policy, Action<string>? warn);
    IRelease1SmallCourtesyWorld? CreateSmallCourtesyWorld(IRelease1StoryHostContext hostContext, ISyndicateHqStorageRuntime? holdRoomStorage);
    /// <summary>
    /// This factory and the two curfew and pursuit ones below return non-nullable values, so
    /// callers need not null-check them.
    /// </summary>
    IRelease1PhoneCallQueue CreatePhoneCallQueue();
    IRelease1CartelStatusSource CreateCartelStatusSource();
    IRelease1ProtectionCheckpointWorld? CreateProtectionCheckpointWorld(Action<string>? log);
    IChapter3PlayerExposureReader? CreateExposureReader(Action<string>? warn);
    IChapter3CurfewReader CreateCurfewReader(Action<string>? warn);
    IChapter3WantedWriter? CreateWantedWriter(Action<string>? warn);
    IChapter3PursuitHold CreatePursuitHold(Action<string>? warn);
    IFishWarehousePropertyHost? CreatePropertyHost();
    ILocalPressureRuntimeHostAdapter? CreateLawHostAdapter(Action<string>? log);
    /// <summary>
    /// Apply methods that return bool report whether they took effect; the void ones give the
    /// caller no result.
    /// </summary>
    bool ApplyArthurResponse(Action<string>? log);
    bool ApplyHqStorageLoad(ISyndicateHqStorageRuntime? runtime, SyndicateHqStorageLoadContextAdapter? context, Action<string>? log, Action<string>? receiptLog);
    void ApplyWarehouseCanvas();
    void ApplyWarehouseGrid();
    void ApplyWarehouseDock();
    void ApplyWarehouseDeliveryRestore(Func<bool>? isReady, Action<string>? log);
    /// <summary>
    /// Both the host check and the save folder are delegates, read when the capture runs rather
    /// than at apply time.
    /// </summary>
    void ApplyWarehouseLoadCapture(Func<bool>? isAuthoritativeHost, Func<string?>? activeSaveFolder, FishWarehousePropertyCaptureService? captureService, Action<string>? log);
    void ApplyWarehouseWriteGuard(Func<bool>? isAuthoritativeHost, Func<bool>? isDegraded);
    void ApplyCustody(PoliceCustodyEvidenceBridge? bridge, Action<string>? log);
    bool ApplyProtectionGate(Action<string>? log);
    bool ApplyCheckpointSwap(Action<string>? log);
    void BeginHqLoadCycle();
    void CompleteHqLoad();
    /// <summary>
    /// The day is a nullable int delegate, so the gate must cope with a day that cannot be read.
    /// </summary>
    void ConfigureProtectionGate(Func<bool>? isCovered, Func<bool>? isHost, Func<int?>? today);
    /// <summary>
    /// Reset methods pair with the Configure and Apply methods above, one reset for each gate, load
    /// or warehouse feature.
    /// </summary>
    void ResetLockdownGate();
    void ResetProtectionGate();
    void ResetHqStorageLoad();
    void ResetCustody();
    void ClearWarehouseManagementTarget();
    void ResetWarehouseDeliveryRestore();
    /// <summary>True at save start puts held warehouse deliveries where the game's save sees them; false at save complete holds them again.</summary>
    void ShowHeldWarehouseDeliveriesToSave(bool saving);
    void ResetWarehouseLoadCapture();
    void ResetWarehouseWriteGuard();
    /// <summary>
    /// Each Subscribe has a matching Unsubscribe, so a caller keeps the handler it registered in
    /// order to remove it later.
    /// </summary>
    void SubscribeSaveComplete(Action handler);
    void SubscribeSaveStart(Action handler);
    void SubscribePreLoad(Action handler);
    void SubscribeLoadComplete(Action handler);
    void SubscribePreSceneChange(Action handler);
    void UnsubscribeSaveComplete(Action handler);
    void UnsubscribeSaveStart(Action handler);
    void UnsubscribePreLoad(Action handler);
    void UnsubscribeLoadComplete(Action handler);
    void UnsubscribePreSceneChange(Action handler);
}

/// <summary>
/// Timed is 0, so it is the value of default(LifecycleStepKind).
/// </summary>
internal enum LifecycleStepKind {
    Timed = 0,
    Untimed = 1
}
