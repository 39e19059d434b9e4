using System;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Decides when the Fish Warehouse property exists: once the world is ready, when the story buys
/// it, when a loaded save says it is owned or the game sells it to the player, or (with the owner
/// QA developer lifecycle unlocked) on the toggle key. Every move goes through RuntimePropertyLifecycle's edge table.
/// </summary>
public sealed class FishWarehouseRuntimeService
{
    private readonly IFishWarehousePropertyHost _host;
    private readonly Func<bool> _isReady;
    private readonly Func<bool> _tryPlaceEmployeeHome;
    private readonly Action<string> _log;
    private readonly IFishWarehouseLightingOwnerQa _lightingQa;
    private bool _spawnOwnedWhenReady;
    private bool _developerLifecycleUnlocked;

    public FishWarehouseRuntimeService(
        IFishWarehousePropertyHost host,
        Func<bool> isReady,
        Func<bool> tryPlaceEmployeeHome,
        Action<string> log,
        IFishWarehouseLightingOwnerQa lightingQa)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _isReady = isReady ?? throw new ArgumentNullException(nameof(isReady));
        _tryPlaceEmployeeHome = tryPlaceEmployeeHome ?? throw new ArgumentNullException(nameof(tryPlaceEmployeeHome));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _lightingQa = lightingQa ?? throw new ArgumentNullException(nameof(lightingQa));
    }

    public RuntimePropertyLifecycleState State { get; private set; } = RuntimePropertyLifecycleState.Unavailable;

    /// <summary>
    /// The player owns the warehouse: bought in the story or loaded as owned.
    /// </summary>
    public bool OwnershipUnlocked { get; private set; }

    public bool CanAcquireForStory => !OwnershipUnlocked && State == RuntimePropertyLifecycleState.Ready;

    public bool IsRuntimeReady => State == RuntimePropertyLifecycleState.Spawned && _host.IsSpawned;

    public void Update()
    {
        if (State == RuntimePropertyLifecycleState.Unavailable && ReadReady())
        {
            Move(RuntimePropertyLifecycleState.Ready);
        }

        // A warehouse the game itself sold the player is taken over as owned, as a load takes over
        // one saved as owned, so the story never sells it again.
        if (State == RuntimePropertyLifecycleState.Ready && !_spawnOwnedWhenReady
            && RuntimePropertyDefinition.FishWarehouse.FindNative()?.IsOwned == true)
        {
            _log("Fish Warehouse is owned in the game; taking it over as owned.");
            _spawnOwnedWhenReady = true;
        }

        if (State == RuntimePropertyLifecycleState.Ready && _spawnOwnedWhenReady)
        {
            _spawnOwnedWhenReady = false;
            if (TrySpawn())
            {
                OwnershipUnlocked = true;
            }
        }
    }

    public bool TryAcquireForStory()
    {
        if (OwnershipUnlocked)
        {
            return true;
        }

        if (!CanAcquireForStory || !TrySpawn())
        {
            return false;
        }

        OwnershipUnlocked = true;
        _log("Fish Warehouse acquired for the story.");
        return true;
    }

    public FishWarehouseSaveState CaptureSaveState() => new(OwnershipUnlocked);

    /// <summary>
    /// A loaded owned state builds the property as soon as the world is ready (or owns the one
    /// already built); an unowned or missing one leaves the warehouse to be bought.
    /// </summary>
    public void ApplyLoadedSaveState(FishWarehouseSaveState? state)
    {
        var owned = state?.Owned == true;
        OwnershipUnlocked = owned && State == RuntimePropertyLifecycleState.Spawned;
        _spawnOwnedWhenReady = owned && !OwnershipUnlocked;
        Update();
    }

    /// <summary>
    /// The next load replaces the world, so the property is unloaded and the machine starts over
    /// from Unavailable. False when the native property could not be unloaded cleanly.
    /// </summary>
    public bool PrepareForLoad()
    {
        var clean = true;
        if (State == RuntimePropertyLifecycleState.Spawned)
        {
            clean = TryUnload();
        }
        else if (_host.IsSpawned)
        {
            clean = _host.TryUnload(out _);
        }

        State = RuntimePropertyLifecycleState.Unavailable;
        OwnershipUnlocked = false;
        _spawnOwnedWhenReady = false;
        return clean;
    }

    /// <summary>
    /// Owner QA: O unlocks the developer lifecycle so the toggle key may build and unload the
    /// property outside the story. It never grants ownership.
    /// </summary>
    public bool TryUnlockDeveloperLifecycle()
    {
        _developerLifecycleUnlocked = true;
        _log("Fish Warehouse developer lifecycle unlocked.");
        return true;
    }

    public bool ToggleDeveloperLifecycle()
    {
        if (!_developerLifecycleUnlocked)
        {
            _log("Fish Warehouse developer lifecycle is locked; press O first.");
            return false;
        }

        if (OwnershipUnlocked)
        {
            _log("Fish Warehouse developer lifecycle refused: the warehouse is owned.");
            return false;
        }

        Update();
        return State switch
        {
            RuntimePropertyLifecycleState.Ready => TrySpawn(),
            RuntimePropertyLifecycleState.Spawned => TryUnload(),
            _ => false,
        };
    }

    public bool TryPlaceEmployeeHome() => IsRuntimeReady && _tryPlaceEmployeeHome();

    public bool TryLightingAddLamp() => _lightingQa.TryAddLampAbovePlayer();

    public bool TryLightingRemoveLamp() => _lightingQa.TryRemoveMostRecentLamp();

    public bool TryLightingRaiseLamp() => _lightingQa.TryAdjustMostRecentLampHeight(FishWarehouseLightingDefinition.HeightStep);

    public bool TryLightingLowerLamp() => _lightingQa.TryAdjustMostRecentLampHeight(-FishWarehouseLightingDefinition.HeightStep);

    public bool TryLightingDimLamps() => _lightingQa.TryAdjustAllLampIntensity(-FishWarehouseLightingDefinition.IntensityStep);

    public bool TryLightingBrightenLamps() => _lightingQa.TryAdjustAllLampIntensity(FishWarehouseLightingDefinition.IntensityStep);

    public bool TryLightingToggleLampYaw() => _lightingQa.TryToggleMostRecentLampYaw();

    public bool TryLightingLogLayout() => _lightingQa.TryLogLampLayout();

    private bool ReadReady()
    {
        try
        {
            return _isReady();
        }
        catch
        {
            return false;
        }
    }

    private bool TrySpawn()
    {
        if (!Move(RuntimePropertyLifecycleState.Starting))
        {
            return false;
        }

        if (!_host.TrySpawn(out var reason))
        {
            Move(RuntimePropertyLifecycleState.Failed);
            _log("Fish Warehouse property could not be built: " + reason);
            return false;
        }

        return Move(RuntimePropertyLifecycleState.Spawned);
    }

    private bool TryUnload()
    {
        if (!Move(RuntimePropertyLifecycleState.Unloading))
        {
            return false;
        }

        if (!_host.TryUnload(out var reason))
        {
            Move(RuntimePropertyLifecycleState.Failed);
            _log("Fish Warehouse property could not be unloaded: " + reason);
            return false;
        }

        return Move(RuntimePropertyLifecycleState.Unavailable);
    }

    private bool Move(RuntimePropertyLifecycleState to)
    {
        if (!RuntimePropertyLifecycle.CanTransition(State, to))
        {
            return false;
        }

        State = to;
        return true;
    }
}
