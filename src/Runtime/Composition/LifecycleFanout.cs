/*
 * Drives save, load, scene-change, per-frame update and GUI callbacks through the entries of a
 * LifecycleTables instance. The save, pre-load, load-complete and pre-scene-change handlers each
 * wrap the whole event in one timing measurement and time each step inside it under the step's own
 * name, in table order. Update calls the slots in a fixed order. The emergency poll and the
 * host-only demand and patrol polls are throttled to about once per second by counters kept either
 * on the composition lifetime or on this instance.
 */
using System;

namespace OrganizedCrime.Runtime.Composition;

/// <summary>
/// Runs LifecycleTables for save, load, scene-change, update and GUI events.
/// Per-tick cadence counters live here when no composition lifetime is supplied.
/// </summary>
internal sealed class LifecycleFanout
{
    private readonly LifecycleTables _tables;
    private readonly IOcEngineAdapters _engine;
    private readonly Func<OrganizedCrimeTimingReceipts> _timing;
    private readonly OcCompositionLifetime _lifetime;
    /// <summary>
    /// Fallback cadence counters in seconds, used only when no lifetime was supplied; see Update.
    /// </summary>
    private float _chapter3EmergencyPollSeconds;
    private float _chapter3DemandPollSeconds;

    /// <summary>
    /// root.Timing is read through a delegate, so each handler uses the receipts the root holds
    /// when the handler runs, not the value at construction.
    /// </summary>
    public LifecycleFanout(OcCompositionRoot root)
        : this(LifecycleTables.ForRoot(root), root.Engine, () => root.Timing, root.Lifetime)
    {
    }

    public LifecycleFanout(
        LifecycleTables tables,
        IOcEngineAdapters engine,
        Func<OrganizedCrimeTimingReceipts> timing,
        OcCompositionLifetime lifetime = null)
    {
        // Tables, engine and timing source are required; the lifetime may be null, which switches
        // Update to the counters on this instance.
        _tables = tables ?? throw new ArgumentNullException(nameof(tables));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _timing = timing ?? throw new ArgumentNullException(nameof(timing));
        _lifetime = lifetime;
    }

    public void HandleSaveComplete()
    {
        var timing = _timing();
        timing.Measure("save-complete", () =>
        {
            // The whole save-complete list goes to RunIfAuthoritativeHost with the engine's host
            // flag, so that service decides whether any save-complete step runs; save-start has no
            // such check.
            FishWarehousePersistenceReplayService.RunIfAuthoritativeHost(_engine.IsHost(), () =>
            {
                foreach (var step in _tables.SaveComplete)
                {
                    timing.Measure(step.Name, step.Run);
                }
            });
        });
    }

    public void HandleSaveStart()
    {
        // Delimit deferred warning summaries per save cycle.
        OrganizedCrimeLog.FlushWarningSummaries();
        // The flush above runs before the measured block, so its cost is not counted in the
        // save-start timing.
        var timing = _timing();
        timing.Measure("save-start", () =>
        {
            foreach (var step in _tables.SaveStart)
            {
                timing.Measure(step.Name, step.Run);
            }
        });
    }

    public void HandlePreLoad()
    {
        var timing = _timing();
        timing.Measure("pre-load", () =>
        {
            foreach (var step in _tables.PreLoad)
            {
                // Untimed steps run directly with no measurement entry; in the default tables only
                // the HQ storage load-cycle start is untimed.
                if (step.Kind == LifecycleStepKind.Untimed)
                {
                    step.Run();
                }
                else
                {
                    timing.Measure(step.Name, step.Run);
                }
            }
        });
    }

    public void HandleLoadComplete()
    {
        var timing = _timing();
        timing.Measure("load-complete", () =>
        {
            // Defaults to true so the HQ step runs when no prepare gate is configured; a gate
            // returning false skips only the HQ step, while the main and fish steps still run.
            var hqLoadPrepared = true;
            if (_tables.LoadCompletePrepare is { } prepare)
            {
                timing.Measure(prepare.Name, () => hqLoadPrepared = prepare.Run());
            }

            foreach (var step in _tables.LoadCompleteMain)
            {
                timing.Measure(step.Name, step.Run);
            }

            if (hqLoadPrepared && _tables.LoadCompleteHq is { } hq)
            {
                timing.Measure(hq.Name, hq.Run);
            }

            // The fish step goes through the same host check as save-complete.
            if (_tables.LoadCompleteFish is { } fish)
            {
                FishWarehousePersistenceReplayService.RunIfAuthoritativeHost(_engine.IsHost(), () =>
                {
                    timing.Measure(fish.Name, fish.Run);
                });
            }
        });

        // The tail runs after the measured block, so it is not timed, and it runs even when the HQ
        // step was skipped.
        _tables.LoadCompleteTail?.Invoke();
    }

    public void HandlePreSceneChange()
    {
        var timing = _timing();
        timing.Measure("pre-scene-change", () =>
        {
            foreach (var step in _tables.PreSceneChange)
            {
                timing.Measure(step.Name, step.Run);
            }
        });
    }

    public void Update()
    {
        var slots = _tables.Update;
        slots.HqUpdate?.Invoke();
        slots.ProductionUpdate?.Invoke();
        slots.ProjectorReconcile?.Invoke();
        slots.ArthurPoll?.Invoke();
        // Counters add frame time and reset to zero once they reach one second, dropping the
        // excess: with 0.4-second frames the counter goes 0.4, 0.8, 1.2, fires and restarts from
        // 0, so it fires every third frame rather than every 2.5 frames. A supplied lifetime's
        // counter is used instead of the field.
        if (_lifetime != null)
        {
            _lifetime.EmergencyPollSeconds += _engine.DeltaTime();
            if (_lifetime.EmergencyPollSeconds >= 1f)
            {
                _lifetime.EmergencyPollSeconds = 0f;
                slots.EmergencyPoll?.Invoke();
            }
        }
        else
        {
            _chapter3EmergencyPollSeconds += _engine.DeltaTime();
            if (_chapter3EmergencyPollSeconds >= 1f)
            {
                _chapter3EmergencyPollSeconds = 0f;
                slots.EmergencyPoll?.Invoke();
            }
        }
        slots.ChiefUpdate?.Invoke();
        slots.ReadinessPump?.Invoke();

        // The warehouse, replay, build, demand, patrol, roster and checkpoint slots run only on
        // the host, and the demand counter advances only on host frames.
        if (_engine.IsHost())
        {
            slots.WarehouseUpdate?.Invoke();
            slots.ReplayUpdate?.Invoke();
            slots.WarehouseBuildPoll?.Invoke();
            if (_lifetime != null)
            {
                _lifetime.DemandPollSeconds += _engine.DeltaTime();
                if (_lifetime.DemandPollSeconds >= 1f)
                {
                    _lifetime.DemandPollSeconds = 0f;
                    slots.DemandPoll?.Invoke();
                    slots.PatrolPoll?.Invoke();
                }
            }
            else
            {
                _chapter3DemandPollSeconds += _engine.DeltaTime();
                if (_chapter3DemandPollSeconds >= 1f)
                {
                    _chapter3DemandPollSeconds = 0f;
                    slots.DemandPoll?.Invoke();
                    slots.PatrolPoll?.Invoke();
                }
            }

            slots.RosterUpdate?.Invoke();
            slots.CheckpointsUpdate?.Invoke();
        }

        slots.EnsureUi?.Invoke();
        slots.QaPoll?.Invoke();
    }

    /// <summary>
    /// Only the two GUI slots run here, HQ before production.
    /// </summary>
    public void OnGUI()
    {
        _tables.Update.HqGui?.Invoke();
        _tables.Update.ProductionGui?.Invoke();
    }
}

/// <summary>
/// Named optional callbacks for Update and OnGUI; the fanout skips a slot left null.
/// </summary>
internal sealed class LifecycleSlots
{
    public Action HqUpdate { get; set; }
    public Action ProductionUpdate { get; set; }
    public Action ProjectorReconcile { get; set; }
    public Action ArthurPoll { get; set; }
    public Action EmergencyPoll { get; set; }
    public Action ChiefUpdate { get; set; }
    public Action ReadinessPump { get; set; }
    public Action WarehouseUpdate { get; set; }
    public Action ReplayUpdate { get; set; }
    public Action WarehouseBuildPoll { get; set; }
    public Action DemandPoll { get; set; }
    public Action PatrolPoll { get; set; }
    public Action RosterUpdate { get; set; }
    public Action CheckpointsUpdate { get; set; }
    public Action EnsureUi { get; set; }
    public Action QaPoll { get; set; }
    public Action HqGui { get; set; }
    public Action ProductionGui { get; set; }
}
