/*
 * Implements the spawn target for a game Property. It remembers the Property's existing spawn
 * points, creates a staging object under the Property, and builds each new spawn point as a child
 * of that staging object in the Property's local frame. The setters overwrite the Property's spawn
 * fields, and SpawnsRetained checks them by reference. Teardown puts the remembered points back
 * and destroys the staging object along with every point created under it. After that,
 * CreateSpawnPoint throws.
 */
using System;
using Il2CppScheduleOne.Property;
using UnityEngine;

namespace OrganizedCrime.Runtime;

public sealed class FishWarehousePropertySpawnTarget : IFishWarehousePlayerSpawnTarget<Transform>
{
    /// <summary>
    /// The ray starts 3 units above the point and is 10 units long, so it finds ground down to 7
    /// units below the point; a hit point gets 0.1 added to its height.
    /// </summary>
    private const float GroundRayStartAbovePoint = 3f;
    private const float GroundRayDistance = 10f;
    private const float GroundRestAboveHit = 0.1f;

    private readonly Property _property;
    private readonly Transform? _originalExterior;
    private readonly Transform? _originalInterior;
    private GameObject? _staging;

    public FishWarehousePropertySpawnTarget(Property property)
    {
        _property = property ?? throw new ArgumentNullException(nameof(property));
        // Captured at construction so Teardown can restore them.
        _originalExterior = property.SpawnPoint;
        _originalInterior = property.InteriorSpawnPoint;
        _staging = new GameObject("OC_FishWarehouse_PlayerSpawns");
        // With worldPositionStays false the staging object sits at the Property's origin, so spawn
        // coordinates are relative to the Property.
        _staging.transform.SetParent(property.transform, false);
    }

    public Transform CreateSpawnPoint(
        string name,
        float x,
        float y,
        float z,
        float yawDegrees)
    {
        var staging = _staging
                      ?? throw new InvalidOperationException(
                          "Fish Warehouse player spawn staging is gone.");
        var spawn = new GameObject(name).transform;
        spawn.SetParent(staging.transform, false);
        spawn.localPosition = new Vector3(x, y, z);
        // Only yaw is applied, so a spawn stays upright and a yawDegrees of 90 turns it a quarter
        // turn about the vertical axis.
        spawn.localRotation = Quaternion.Euler(0f, yawDegrees, 0f);
        return spawn;
    }

    public bool TryGroundExterior(Transform point)
    {
        try
        {
            if (!Physics.Raycast(
                    point.position + (Vector3.up * GroundRayStartAbovePoint),
                    Vector3.down,
                    out var hit,
                    GroundRayDistance,
                    Physics.AllLayers,
                    QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            // Sets world position, for example a hit at height 2 puts the point at 2.1.
            point.position = hit.point + (Vector3.up * GroundRestAboveHit);
            return true;
        }
        catch
        {
            // Any exception is treated as no ground, so the caller keeps the room-frame height.
            return false;
        }
    }

    public void SetExteriorSpawn(Transform spawn)
    {
        _property.SpawnPoint = spawn;
    }

    public void SetInteriorSpawn(Transform spawn)
    {
        _property.InteriorSpawnPoint = spawn;
    }

    public bool SpawnsRetained(Transform exterior, Transform interior)
    {
        try
        {
            return _property.SpawnPoint == exterior
                   && _property.InteriorSpawnPoint == interior;
        }
        catch
        {
            return false;
        }
    }

    public void Teardown()
    {
        // Without staging there is nothing to undo, so repeated calls leave the Property
        // untouched.
        if (_staging is not null)
        {
            // The Property gets its own spawn points back, so it keeps no reference to the
            // destroyed ones.
            _property.SpawnPoint = _originalExterior;
            _property.InteriorSpawnPoint = _originalInterior;
            // DestroyImmediate removes the staging object and its child spawn points at once
            // rather than at frame end.
            UnityEngine.Object.DestroyImmediate(_staging);
        }

        _staging = null;
    }
}
