/*
 * Builds the ordered step lists and update slots that LifecycleFanout runs, wiring each lifecycle
 * event to the matching hook on each component of a composition root. Each list entry pairs a
 * timing name with an action. Load completion is split into a bool-returning HQ prepare gate, a
 * main list, separate HQ and fish steps, and an untimed tail. Lambdas reach components through the
 * root when they run, and most component calls are null-conditional, so a component absent at that
 * moment is skipped.
 */
using System;
using System.Collections.Generic;

namespace OrganizedCrime.Runtime.Composition;

/// <summary>
/// A load-complete step whose bool result decides whether the HQ load-complete step runs.
/// </summary>
internal sealed record LifecycleGateStep(string Name, Func<bool> Run);

/// <summary>
/// The properties are init-only, so a table is fixed once an object initializer such as the one in
/// ForRoot has built it.
/// </summary>
internal sealed class LifecycleTables
{
    /// <summary>
    /// Lists default to empty arrays, so an event with no configured steps runs nothing; the single
    /// steps and the tail default to null, and the fanout skips them.
    /// </summary>
    public IReadOnlyList<LifecycleStep> SaveComplete { get; init; } = Array.Empty<LifecycleStep>();
    public IReadOnlyList<LifecycleStep> SaveStart { get; init; } = Array.Empty<LifecycleStep>();
    public IReadOnlyList<LifecycleStep> PreLoad { get; init; } = Array.Empty<LifecycleStep>();
    /// <summary>
    /// Runs first during load complete; a false result skips only LoadCompleteHq.
    /// </summary>
    public LifecycleGateStep LoadCompletePrepare { get; init; }
    public IReadOnlyList<LifecycleStep> LoadCompleteMain { get; init; } = Array.Empty<LifecycleStep>();
    public LifecycleStep LoadCompleteHq { get; init; }
    public LifecycleStep LoadCompleteFish { get; init; }
    /// <summary>
    /// Invoked after the timed load-complete block, not inside it.
    /// </summary>
    public Action LoadCompleteTail { get; init; }
    public IReadOnlyList<LifecycleStep> PreSceneChange { get; init; } = Array.Empty<LifecycleStep>();
    /// <summary>
    /// Defaults to an empty slot set whose null callbacks the fanout skips.
    /// </summary>
    public LifecycleSlots Update { get; init; } = new LifecycleSlots();

    public static LifecycleTables ForRoot(OcCompositionRoot root)
    {
        // A null root throws here rather than inside a later lifecycle callback.
        ArgumentNullException.ThrowIfNull(root);
        // Engine, log and warn are captured once. Components are read through root each time a
        // step runs, so a step uses whatever component the root holds at that moment.
        var engine = root.Engine;
        var log = root.Log;
        var warn = root.Warn;
        // Step order in each list is run order. Pre-load opens with the untimed BeginHqLoadCycle,
        // and the main load-complete list ends with CompleteHqLoad, which runs before the fanout's
        // HQ load-complete step. A missing HQ makes the prepare gate return true. QaPoll calls
        // QaKeys with no null check, so QaKeys must be set before Update runs. ReadinessPump
        // likewise needs Service to be set whenever LocalPressure is.
        return new LifecycleTables
        {
            SaveComplete =
            [
                new LifecycleStep("save-complete/story", () =>
                    Release1StoryLifecycleLogging.LogIfRejected("OnSaveComplete", root.Story?.OnSaveComplete())),
                new LifecycleStep("save-complete/chapter3", () =>
                    Chapter3LifecycleLogging.LogIfRejected("OnSaveComplete", root.Chapter3?.OnSaveComplete())),
                new LifecycleStep("save-complete/chapter3-projector", () =>
                    root.Chapter3Projector?.OnSaveComplete()),
                new LifecycleStep("save-complete/officers", () => root.OfficerRoster?.OnSaveComplete()),
                new LifecycleStep("save-complete/checkpoints", () =>
                {
                    // Checkpoints run before patrols inside one step, so both are timed together
                    // under the checkpoints name.
                    root.Checkpoints?.OnSaveComplete();
                    root.Patrols?.OnSaveComplete();
                }),
                new LifecycleStep("save-complete/production", () => root.Production?.OnSaveComplete()),
                new LifecycleStep("save-complete/chief", () => root.Chief?.OnSaveComplete()),
                new LifecycleStep("save-complete/hq", () => root.Hq?.OnSaveComplete()),
                new LifecycleStep("save-complete/fish-warehouse", () =>
                {
                    // Save start turns on showing held warehouse deliveries to the save, and save
                    // complete turns it off here before the persistence hook.
                    engine.ShowHeldWarehouseDeliveriesToSave(false);
                    root.WarehousePersistence?.HandleSaveComplete();
                })
            ],
            SaveStart =
            [
                new LifecycleStep("save-start/story", () =>
                    Release1StoryLifecycleLogging.LogIfRejected("OnSaveStart", root.Story?.OnSaveStart())),
                new LifecycleStep("save-start/chapter3", () =>
                    Chapter3LifecycleLogging.LogIfRejected("OnSaveStart", root.Chapter3?.OnSaveStart())),
                new LifecycleStep("save-start/chapter3-projector", () => root.Chapter3Projector?.OnSaveStart()),
                new LifecycleStep("save-start/officers", () =>
                {
                    // Patrols run before the officer roster, and both share the officers timing
                    // entry.
                    root.Patrols?.OnSaveStart();
                    root.OfficerRoster?.OnSaveStart();
                }),
                new LifecycleStep("save-start/checkpoints", () => root.Checkpoints?.OnSaveStart()),
                new LifecycleStep("save-start/production", () => root.Production?.OnSaveStart()),
                new LifecycleStep("save-start/chief", () => root.Chief?.OnSaveStart()),
                new LifecycleStep("save-start/hq", () => root.Hq?.OnSaveStart()),
                new LifecycleStep("save-start/fish-warehouse", () => engine.ShowHeldWarehouseDeliveriesToSave(true))
            ],
            PreLoad =
            [
                new LifecycleStep("pre-load/hq-storage-cycle", engine.BeginHqLoadCycle,
                    LifecycleStepKind.Untimed),
                new LifecycleStep("pre-load/hq", () => root.Hq?.OnPreLoad()),
                new LifecycleStep("pre-load/production", () => root.Production?.OnPreLoad()),
                new LifecycleStep("pre-load/chief", () => root.Chief?.OnPreLoad()),
                new LifecycleStep("pre-load/story", () =>
                    Release1StoryLifecycleLogging.LogIfRejected("OnPreLoad", root.Story?.OnPreLoad())),
                new LifecycleStep("pre-load/chapter3", () =>
                    Chapter3LifecycleLogging.LogIfRejected("OnPreLoad", root.Chapter3?.OnPreLoad())),
                new LifecycleStep("pre-load/chapter3-projector", () => root.Chapter3Projector?.OnPreLoad()),
                new LifecycleStep("pre-load/officers", () =>
                {
                    // The pre-load pair keeps the save-start order: patrols first, then the
                    // roster.
                    root.Patrols?.OnPreLoad();
                    root.OfficerRoster?.OnPreLoad();
                }),
                new LifecycleStep("pre-load/checkpoints", () => root.Checkpoints?.OnPreLoad()),
                new LifecycleStep("pre-load/fish-warehouse", () => root.WarehouseReplay?.PrepareForLoad())
            ],
            LoadCompletePrepare = new LifecycleGateStep(
                "load-complete/hq-prepare",
                () => root.Hq?.PrepareLoadComplete() ?? true),
            LoadCompleteMain =
            [
                new LifecycleStep("load-complete/story", () =>
                    Release1StoryLifecycleLogging.LogIfRejected("OnLoadComplete", root.Story?.OnLoadComplete())),
                new LifecycleStep("load-complete/chapter3", () =>
                    Chapter3LifecycleLogging.LogIfRejected("OnLoadComplete", root.Chapter3?.OnLoadComplete())),
                new LifecycleStep("load-complete/chapter3-projector", () => root.Chapter3Projector?.OnLoadComplete()),
                new LifecycleStep("load-complete/officers", () => root.OfficerRoster?.OnLoadComplete()),
                new LifecycleStep("load-complete/checkpoints", () =>
                {
                    // At load complete the order flips to checkpoints first, then patrols, under
                    // the checkpoints name.
                    root.Checkpoints?.OnLoadComplete();
                    root.Patrols?.OnLoadComplete();
                }),
                new LifecycleStep("load-complete/production", () => root.Production?.OnLoadComplete()),
                new LifecycleStep("load-complete/chief", () => root.Chief?.OnLoadComplete()),
                new LifecycleStep("load-complete/hq-storage", engine.CompleteHqLoad)
            ],
            LoadCompleteHq = new LifecycleStep("load-complete/hq", () => root.Hq?.OnLoadComplete()),
            LoadCompleteFish = new LifecycleStep("load-complete/fish-warehouse",
                () => root.WarehouseReplay?.HandleLoadComplete()),
            LoadCompleteTail = () =>
            {
                // Staging proof at load only — never when OwnerQaKeysEnabled is off.
                var courtesy = root.CourtesyWorld;
                // The tail does nothing unless QA keys are enabled and a courtesy world exists.
                if (root.OwnerQaKeysEnabled && courtesy != null)
                {
                    // An exception from the dump or the logging is caught and reported through
                    // warn with its message, so a failing dump does not propagate out of
                    // HandleLoadComplete.
                    try
                    {
                        foreach (var line in Release1WrongAddressStagingHarness.TryDump(courtesy).Lines)
                        {
                            // Only lines that start with "dead drops read: " or contain " quantity
                            // " are logged; ordinal matching keeps the test case-sensitive and
                            // culture-independent.
                            if (line.StartsWith("dead drops read: ", StringComparison.Ordinal) ||
                                line.Contains(" quantity ", StringComparison.Ordinal))
                            {
                                // Diagnostic lines go to the log captured from the root.
                                OrganizedCrimeLog.Diagnostic(
                                    $"[Organized Crime] OC-52 staging proof at load: {line}", log);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        warn($"[Organized Crime] OC-52 staging proof at load failed: {ex.Message}");
                    }
                }
            },
            PreSceneChange =
            [
                new LifecycleStep("pre-scene-change/production", () => root.Production?.OnPreSceneChange()),
                new LifecycleStep("pre-scene-change/hq", () => root.Hq?.OnPreSceneChange()),
                new LifecycleStep("pre-scene-change/chapter3-projector", () =>
                {
                    // Before a scene change, Chapter3 sweeps are suspended, then patrols run their
                    // pre-load hook, then the projector's scene-change hook, all under one timing
                    // name.
                    root.Chapter3?.SuspendSweeps();
                    root.Patrols?.OnPreLoad();
                    root.Chapter3Projector?.OnPreSceneChange();
                })
            ],
            Update = new LifecycleSlots
            {
                HqUpdate = () => root.Hq?.Update(),
                ProductionUpdate = () => root.Production?.Update(),
                ProjectorReconcile = () => root.Chapter3Projector?.Reconcile(),
                ArthurPoll = () => root.Chapter3?.PollArthurVisit(),
                EmergencyPoll = () => root.Chapter3?.PollEmergencyExpiry(),
                ChiefUpdate = () => root.Chief?.Update(),
                ReadinessPump = () => root.LocalPressure?.Service.PumpReadiness(),
                WarehouseUpdate = () => root.WarehouseRuntime?.Update(),
                ReplayUpdate = () => root.WarehouseReplay?.Update(),
                WarehouseBuildPoll = () => root.Chapter3?.PollPendingWarehouseBuild(engine.ReadSleepBuildPhase),
                DemandPoll = () => root.Chapter3?.PollProductionDemand(),
                PatrolPoll = () => root.Patrols?.Poll(),
                RosterUpdate = () => root.OfficerRoster?.Update(),
                CheckpointsUpdate = () => root.Checkpoints?.Update(),
                EnsureUi = () => root.PropertyHost?.EnsureManagementWorldspaceUiContainerForOpenCanvas(),
                QaPoll = () => root.QaKeys.Poll(),
                HqGui = () => root.Hq?.OnGUI(),
                ProductionGui = () => root.Production?.OnGUI()
            }
        };
    }
}
