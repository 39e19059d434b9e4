/*
 * Takes over an existing warehouse property found in the scene and attaches the mod's player
 * spawns, employee points, loading dock, lighting and garage jambs to it, then marks it owned.
 * TryUnload reverses the same steps and resets every field. TrySpawn stores _property first and
 * marks ownership last, so IsSpawned turns true only after every attach step has succeeded, and
 * any exception is unwound through TryUnload. Employee capacity passes through ClampCapacity
 * wherever it is set. The remaining public methods are owner-run tools that move idle points and
 * spawns to the player, place beds on the build grid, and pass lamp adjustments to the lamp
 * helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Qa;
using UnityEngine;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Takes over the map's native Fish Warehouse property for the player, and owns the pieces the
/// mod hangs on it: player spawns, employee spawn and idle points, capacity, the loading dock, the
/// lighting and the garage jambs. The lamp QA bodies live in
/// FishWarehouseLampTuningQa and share the _property/_lighting context held here.
/// </summary>
public sealed class RuntimePropertyHost : IFishWarehousePropertyHost
{
    /// <summary>
    /// Home row in property local space: bed n goes at x = HomeRowStartX + HomeSpacing × n and z =
    /// HomeRowZ, so the third bed (n = 2) lands at x = -14.6 + 2.6 = -12.0.
    /// </summary>
    private const float HomeRowZ = 5.6f;
    private const float HomeRowStartX = -14.6f;
    private const float HomeSpacing = 1.3f;

    /// <summary>
    /// Assigned before any attach step, so a failed TrySpawn still lets TryUnload detach from this
    /// property; cleared only in TryUnload's finally block.
    /// </summary>
    internal Il2CppScheduleOne.Property.Property? _property;
    internal FishWarehouseLightingHost? _lighting;
    private FishWarehouseGarageJambHost? _jambs;
    private readonly FishWarehouseLampTuningQa _lampQa;
    private FishWarehousePlayerSpawnHost<Transform>? _spawns;
    private FishWarehousePropertyInfrastructureTarget? _infrastructure;
    /// <summary>
    /// Idle point transforms made on spawn; their count caps capacity in ClampCapacity, and they
    /// are the block that TryMoveIdlePointsToPlayer moves.
    /// </summary>
    private readonly List<Transform> _idlePoints = new();
    /// <summary>
    /// Beds placed by TryPlaceEmployeeHome; destroyed entries are pruned before counting, and all
    /// are removed on unload.
    /// </summary>
    private readonly List<BedItem> _homes = new();
    /// <summary>
    /// Optional; with none set, tier capacity falls back to tier 1 and pending employees count as
    /// zero.
    /// </summary>
    private IFishWarehouseEmployeeCapacitySource? _capacitySource;

    public RuntimePropertyHost()
    {
        _lampQa = new FishWarehouseLampTuningQa(this);
    }

    /// <summary>
    /// Owner-facing OC lines (lamp QA, capacity and spawn reports) go out as receipts.
    /// </summary>
    internal static void Log(string message) => OrganizedCrimeLog.Receipt(message);

    public bool LightingActive => _lighting?.IsActive == true;

    /// <summary>
    /// Ownership is the spawn marker: TrySpawn sets it last and TryUnload clears it, so a
    /// half-attached property never reads as spawned.
    /// </summary>
    public bool IsSpawned => _property != null && _property.IsOwned;

    public Il2CppScheduleOne.Property.Property? NativeProperty => IsSpawned ? _property : null;

    public bool CanRestoreDeliveries => IsSpawned && IsEmployeeInfrastructureReady;

    /// <summary>
    /// The &amp;&amp; order reads _infrastructure first, which is only non-null while _property is
    /// set, so the null-forgiving read is reached only with a property. The spawn point made at
    /// spawn must also still be retained.
    /// </summary>
    public bool IsEmployeeInfrastructureReady =>
        _infrastructure is not null && _idlePoints.Count > 0 && _infrastructure.SpawnPointRetained(_property!.NPCSpawnPoint);

    /// <summary>
    /// Write-only; ClampCapacity reads the source on every call, so a source set after spawn counts
    /// from the next TrySetEmployeeCapacity.
    /// </summary>
    public IFishWarehouseEmployeeCapacitySource? EmployeeCapacitySource
    {
        set => _capacitySource = value;
    }

    public bool TrySpawn(out string reason)
    {
        reason = string.Empty;
        // Repeat calls return true without attaching anything again.
        if (IsSpawned)
        {
            return true;
        }

        var definition = RuntimePropertyDefinition.FishWarehouse;
        var property = definition.FindNative();
        if (property == null)
        {
            reason = "the native Fish Warehouse property is not in the scene.";
            return false;
        }

        try
        {
            _property = property;

            _spawns = new FishWarehousePlayerSpawnHost<Transform>();
            if (!_spawns.TryAttach(new FishWarehousePropertySpawnTarget(property), Log))
            {
                throw new InvalidOperationException("the player spawns could not be attached.");
            }

            // Employee infrastructure and the dock come first, and the management canvas is
            // pointed at this property before it is marked owned.
            AttachEmployeeInfrastructure(property, definition);
            AttachDock(property, definition.Dock);
            FishWarehouseManagementCanvasPatch.SetTargetProperty(property);
            _lighting = new FishWarehouseLightingHost();
            _lighting.TryActivate(property.transform, FishWarehouseLightingDefinition.Default, Log);
            _jambs = new FishWarehouseGarageJambHost();
            _jambs.TryActivate(property.transform, FishWarehouseInteriorClosureDefinition.GarageOpening, null!, Log);
            // SetOwned runs last, so ownership only follows a complete attach.
            property.SetOwned();
            return true;
        }
        catch (Exception error)
        {
            reason = error.Message;
            // Everything attached so far is unwound by TryUnload; its own reason is discarded, so
            // the caller gets the original error.
            TryUnload(out _);
            return false;
        }
    }

    private void AttachEmployeeInfrastructure(Il2CppScheduleOne.Property.Property property, RuntimePropertyDefinition definition)
    {
        var infrastructure = new FishWarehousePropertyInfrastructureTarget(property);
        _infrastructure = infrastructure;
        var spawn = infrastructure.CreatePoint("OC_FishWarehouse_EmployeeSpawn", definition.NpcSpawnLocal.X, definition.NpcSpawnLocal.Y, definition.NpcSpawnLocal.Z);
        infrastructure.SetSpawnPoint(spawn);
        var index = 0;
        foreach (var point in FishWarehouseEmployeeInfrastructureDefinition.IdlePoints)
        {
            // Names get a two-digit number in definition order, for example
            // OC_FishWarehouse_Idle_00, then _01.
            _idlePoints.Add(infrastructure.CreatePoint($"OC_FishWarehouse_Idle_{index++:00}", point.X, point.Y, point.Z));
        }

        infrastructure.SetIdlePoints(_idlePoints);
        // Capacity is set only after the idle points exist, because ClampCapacity caps it at their
        // count; with no points yet the ceiling would be 0.
        infrastructure.EmployeeCapacity = ClampCapacity(ReadTierCapacity());
    }

    private void AttachDock(Il2CppScheduleOne.Property.Property property, FishWarehouseDockDefinition definition)
    {
        var holder = new GameObject(definition.Name);
        // SetParent with false keeps the local values set next, so the dock is placed and turned
        // relative to the property.
        holder.transform.SetParent(property.transform, false);
        holder.transform.localPosition = new Vector3(definition.CenterX, 0f, definition.CenterZ);
        holder.transform.localRotation = Quaternion.Euler(0f, definition.YawDegrees, 0f);
        _dock = holder.AddComponent<Il2CppScheduleOne.Property.LoadingDock>();
        _dock.ParentProperty = property;
        // The dock is both parented and registered in the property's dock list; TryUnload removes
        // it from the list before destroying it.
        property.LoadingDocks.Add(_dock);
    }

    private Il2CppScheduleOne.Property.LoadingDock? _dock;

    public bool TryUnload(out string reason)
    {
        reason = string.Empty;
        try
        {
            // The canvas target is cleared first, before any attached part is torn down.
            FishWarehouseManagementCanvasPatch.SetTargetProperty(null);
            if (_dock != null)
            {
                _property?.LoadingDocks.Remove(_dock);
                UnityEngine.Object.Destroy(_dock.gameObject);
            }

            _lighting?.Dispose();
            _jambs?.Dispose();
            _spawns?.Dispose();
            _infrastructure?.Teardown();
            foreach (var home in _homes)
            {
                // Unity's overloaded null comparison skips beds already destroyed.
                if (home != null)
                {
                    _property?.BuildableItems.Remove(home);
                    UnityEngine.Object.Destroy(home.gameObject);
                }
            }

            var property = _property;
            if (property != null)
            {
                // Ownership is withdrawn both on the property and in the static list of owned
                // properties.
                property.IsOwned = false;
                Il2CppScheduleOne.Property.Property.OwnedProperties.Remove(property);
            }

            return true;
        }
        catch (Exception error)
        {
            reason = error.Message;
            return false;
        }
        finally
        {
            // The finally block resets every field whether teardown succeeded or threw, so the
            // next TrySpawn starts from nothing. A failure shows only in reason and the return
            // value.
            _lighting = null;
            _jambs = null;
            _spawns = null;
            _infrastructure = null;
            _idlePoints.Clear();
            _homes.Clear();
            _dock = null;
            if (_managementContainer != null)
            {
                UnityEngine.Object.Destroy(_managementContainer);
            }

            _managementContainer = null;
            _property = null;
        }
    }

    /// <summary>
    /// Falls back to the tier 1 capacity when no source is set.
    /// </summary>
    private int ReadTierCapacity() => _capacitySource?.ReadTierCapacity() ?? Chapter3WarehouseCapacityTiers.Tier1Capacity;

    /// <summary>
    /// Capacity never drops below the employees still waiting to come back, never exceeds the
    /// idle points they stand on, and follows the Chapter 3 tier otherwise.
    /// </summary>
    private int ClampCapacity(int requested)
    {
        // Worked example: tier 4, six idle points, five pending, request 2. The ceiling is min(4,
        // 6) = 4, the clamped request min(2, 4) = 2, and the result max(5, 2) = 5, so the pending
        // count wins over the ceiling.
        var pending = _capacitySource?.ReadPendingEmployeeCount() ?? 0;
        var ceiling = Math.Min(ReadTierCapacity(), _idlePoints.Count);
        return Math.Max(pending, Math.Min(requested, ceiling));
    }

    public bool TrySetEmployeeCapacity(int capacity)
    {
        // Negative requests and a missing infrastructure are refused with nothing changed.
        if (_infrastructure is null || capacity < 0)
        {
            return false;
        }

        var applied = ClampCapacity(capacity);
        _infrastructure.EmployeeCapacity = applied;
        Log($"Fish Warehouse employee capacity set: requested={capacity} applied={applied} held={_infrastructure.HeldEmployeeCount}.");
        // The clamped value is stored even when it differs, and the return is true only if the
        // request survived unchanged. Requesting 10 with a ceiling of 4 and nothing pending stores
        // 4 and returns false.
        return applied == capacity;
    }

    public bool TryReadEmployeeCapacity(out int capacity, out int idlePointCount)
    {
        capacity = 0;
        idlePointCount = 0;
        if (_infrastructure is null)
        {
            return false;
        }

        capacity = _infrastructure.EmployeeCapacity;
        idlePointCount = _infrastructure.ReadIdlePointCount();
        // Success rests on the reported idle point count being non-negative; capacity is read as
        // stored, not clamped again.
        return idlePointCount >= 0;
    }

    /// <summary>
    /// Moves the whole idle block, keeping its shape, so its centre stands where the player does.
    /// </summary>
    public bool TryMoveIdlePointsToPlayer(out string report)
    {
        if (_property == null || _idlePoints.Count == 0 || !TryReadPlayerLocal(out var player))
        {
            report = "Fish Warehouse idle points were not moved: the warehouse or the player is not available.";
            return false;
        }

        // Bounds are checked in property local coordinates, as TryReadPlayerLocal returns them.
        if (!FishWarehousePropertyBoundsDefinition.Contains(player.x, player.y, player.z))
        {
            report = "Fish Warehouse idle points were not moved: stand inside the warehouse.";
            return false;
        }

        // Only x and z move, and each point keeps its height. Example: points at x,z (0, 0) and
        // (2, 4) have centre (1, 2); a player at (5, 1) gives shift (4, -1), moving them to (4,
        // -1) and (6, 3).
        var centre = new Vector3(_idlePoints.Average(point => point.localPosition.x), 0f, _idlePoints.Average(point => point.localPosition.z));
        var shift = new Vector3(player.x - centre.x, 0f, player.z - centre.z);
        foreach (var point in _idlePoints)
        {
            point.localPosition += shift;
        }

        report = FormattableString.Invariant($"Fish Warehouse idle points moved: count={_idlePoints.Count} centre=({player.x:0.00}, {player.z:0.00}).");
        Log(report);
        return true;
    }

    public bool TryReadPlayerSpawns(out FishWarehousePlayerSpawnQaSnapshot snapshot)
    {
        snapshot = new FishWarehousePlayerSpawnQaSnapshot(0f, 0f, 0f, false, false, 0f, 0f, 0f, false, false);
        if (_property == null)
        {
            return false;
        }

        var exterior = _property.SpawnPoint;
        var interior = _property.InteriorSpawnPoint;
        // A missing spawn reads as zero with its present flag false. The created flags tell
        // whether the property's current spawn is the one the spawn host made.
        var e = exterior != null ? exterior.localPosition : Vector3.zero;
        var i = interior != null ? interior.localPosition : Vector3.zero;
        snapshot = new FishWarehousePlayerSpawnQaSnapshot(
            e.x, e.y, e.z, exterior != null, exterior != null && exterior == _spawns?.CreatedExterior,
            i.x, i.y, i.z, interior != null, interior != null && interior == _spawns?.CreatedInterior);
        return true;
    }

    /// <summary>
    /// The interior spawn must stay inside the room and the exterior one outside it, as the spawn
    /// layout requires.
    /// </summary>
    public bool TryMovePlayerSpawnToPlayer(bool exterior, out string report)
    {
        var which = exterior ? "exterior" : "interior";
        // Only spawns the spawn host created can be moved; if it created none, the call is
        // refused.
        var spawn = exterior ? _spawns?.CreatedExterior : _spawns?.CreatedInterior;
        if (_property == null || spawn == null || !TryReadPlayerLocal(out var player))
        {
            report = $"Fish Warehouse {which} spawn was not moved: the warehouse or the player is not available.";
            return false;
        }

        // Refused when the inside test equals exterior: an exterior spawn asked for from inside,
        // or an interior one from outside.
        if (FishWarehousePropertyBoundsDefinition.Contains(player.x, player.y, player.z) == exterior)
        {
            report = $"Fish Warehouse {which} spawn was not moved: stand {(exterior ? "outside" : "inside")} the warehouse.";
            return false;
        }

        // The full local position, height included, is copied.
        spawn.localPosition = player;
        report = FormattableString.Invariant($"Fish Warehouse {which} spawn moved to ({player.x:0.00}, {player.y:0.00}, {player.z:0.00}).");
        Log(report);
        return true;
    }

    /// <summary>
    /// Places one employee bed through the game's build grid in the home row by the west wall, up
    /// to the employee capacity.
    /// </summary>
    public bool TryPlaceEmployeeHome()
    {
        if (_property == null || _infrastructure is null)
        {
            Log("Fish Warehouse employee home refused: the warehouse is not built.");
            return false;
        }

        // Unity's null comparison drops beds destroyed since placement, freeing their slots before
        // the capacity check.
        _homes.RemoveAll(home => home == null);
        if (_homes.Count >= _infrastructure.EmployeeCapacity)
        {
            Log($"Fish Warehouse employee home refused: {_homes.Count} home(s) already fill capacity {_infrastructure.EmployeeCapacity}.");
            return false;
        }

        // The row position is computed in property space and converted to world space for the
        // grid; each bed goes one spacing further along x than the one before.
        var spot = _property.transform.TransformPoint(new Vector3(HomeRowStartX + (HomeSpacing * _homes.Count), 0f, HomeRowZ));
        // Whatever the grid returns that is not a BedItem, null included, counts as refused.
        if (Il2CppScheduleOne.EntityFramework.GridPlacement.TryPlace(_property, "bed", spot) is not BedItem bed)
        {
            Log("Fish Warehouse employee home refused: the build grid did not take the bed.");
            return false;
        }

        _homes.Add(bed);
        Log($"Fish Warehouse employee home placed: homes={_homes.Count}.");
        return true;
    }

    /// <summary>
    /// The management clipboard hangs its world-space UI for a property under that property's
    /// container; the runtime warehouse has none of its own, so one is made when the clipboard is
    /// open on it.
    /// </summary>
    public void EnsureManagementWorldspaceUiContainerForOpenCanvas()
    {
        var clipboard = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Management.ManagementClipboard>.Instance;
        // Acts only while the clipboard is open on this very property and the property has no
        // container yet, so repeat calls create nothing more.
        if (_property == null || clipboard == null || !clipboard.IsOpen || clipboard.CurrentProperty != _property
            || _property.WorldspaceUIContainer != null)
        {
            return;
        }

        // Held in _managementContainer so that TryUnload destroys it.
        _managementContainer = new GameObject(ManagementContainerName);
        _managementContainer.transform.SetParent(_property.transform, false);
        _property.WorldspaceUIContainer = _managementContainer.transform;
    }

    private GameObject? _managementContainer;

    internal const string ManagementContainerName = "WorldspaceUIContainer";

    private bool TryReadPlayerLocal(out Vector3 local)
    {
        local = Vector3.zero;
        var player = Player.Local;
        if (player == null || _property == null)
        {
            return false;
        }

        // Converted to property local space, the space that the bounds checks and the spawn and
        // idle positions use.
        local = _property.transform.InverseTransformPoint(player.transform.position);
        return true;
    }

    /// <summary>
    /// The lamp tools delegate to the lamp helper unchanged.
    /// </summary>
    public bool TryAddLampAbovePlayer() => _lampQa.TryAddLampAbovePlayer();

    public bool TryRemoveMostRecentLamp() => _lampQa.TryRemoveMostRecentLamp();

    public bool TryAdjustMostRecentLampHeight(float delta) => _lampQa.TryAdjustMostRecentLampHeight(delta);

    public bool TryAdjustAllLampIntensity(float delta) => _lampQa.TryAdjustAllLampIntensity(delta);

    public bool TryToggleMostRecentLampYaw() => _lampQa.TryToggleMostRecentLampYaw();

    public bool TryLogLampLayout() => _lampQa.TryLogLampLayout();
}
