/*
 * Adapts a game Property so that Fish Warehouse code can set its employee capacity, spawn point
 * and idle points. The constructor records the property's current spawn and idle points and
 * creates a staging GameObject under the property. Each point made by CreatePoint becomes a child
 * of that staging object. Teardown restores the recorded points and destroys the staging object,
 * after which CreatePoint throws. Reads wrapped in try/catch return fallback values such as 0, -1,
 * false or "?" instead of throwing.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Property;

namespace OrganizedCrime.Runtime;

/// <summary>
/// IL2CPP adapter for the property's employee capacity and point arrays.
/// </summary>
public sealed class FishWarehousePropertyInfrastructureTarget
    : IFishWarehouseEmployeeInfrastructureTarget<UnityEngine.Transform>
{
    private readonly Property _property;
    private readonly UnityEngine.Transform? _originalSpawnPoint;
    private readonly Il2CppReferenceArray<UnityEngine.Transform>? _originalIdlePoints;
    private UnityEngine.GameObject? _staging;

    public FishWarehousePropertyInfrastructureTarget(Property property)
    {
        _property = property ?? throw new ArgumentNullException(nameof(property));
        // These are captured before any Set call, so Teardown can put back the exact references
        // the property started with.
        _originalSpawnPoint = property.NPCSpawnPoint;
        _originalIdlePoints = property.EmployeeIdlePoints;
        _staging = new UnityEngine.GameObject("OC_FishWarehouse_EmployeeInfrastructure");
        // Passing false keeps the staging object's zero local position, so it sits at the
        // property's origin.
        _staging.transform.SetParent(property.transform, false);
    }

    public int EmployeeCapacity
    {
        get => _property.EmployeeCapacity;
        set => _property.EmployeeCapacity = value;
    }
    public int HeldEmployeeCount
    {
        get
        {
            try { return _property.Employees?.Count ?? 0; }
            catch { return 0; }
        }
    }

    public UnityEngine.Transform CreatePoint(string name, float x, float y, float z)
    {
        var staging = _staging ?? throw new InvalidOperationException(
            "Fish Warehouse employee infrastructure staging is gone.");
        var point = new UnityEngine.GameObject(name).transform;
        point.SetParent(staging.transform, false);
        // The coordinates are local to the staging object, so (1, 0, 2) places the point 1 unit
        // along x and 2 units along z from the property's origin.
        point.localPosition = new UnityEngine.Vector3(x, y, z);
        point.localRotation = UnityEngine.Quaternion.identity;
        return point;
    }

    public void SetSpawnPoint(UnityEngine.Transform spawn) => _property.NPCSpawnPoint = spawn;
    public bool SpawnPointRetained(UnityEngine.Transform spawn)
    {
        // This compares references, so it reports whether the property still holds this exact
        // transform rather than one that has since replaced it.
        try { return _property.NPCSpawnPoint == spawn; }
        catch { return false; }
    }
    public void SetIdlePoints(System.Collections.Generic.IReadOnlyList<UnityEngine.Transform> points)
    {
        if (points == null) throw new ArgumentNullException(nameof(points));
        // The list is copied element by element into a new IL2CPP array of the same length,
        // because the property field takes that array type.
        var array = new Il2CppReferenceArray<UnityEngine.Transform>(points.Count);
        for (var i = 0; i < points.Count; i++) array[i] = points[i];
        _property.EmployeeIdlePoints = array;
    }
    public int ReadIdlePointCount()
    {
        // A result of -1 marks a missing or unreadable array, which keeps it apart from an empty
        // array that gives 0.
        try { return _property.EmployeeIdlePoints?.Length ?? -1; }
        catch { return -1; }
    }
    public string PointName(UnityEngine.Transform? point)
    {
        try { return point is null ? "?" : point.name; }
        catch { return "?"; }
    }
    public void Teardown()
    {
        // Destroying the staging object also removes every point created under it, and nulling it
        // makes a second call a no-op. The property first gets its own points back, so it keeps no
        // reference to the destroyed ones.
        if (_staging is not null)
        {
            _property.NPCSpawnPoint = _originalSpawnPoint;
            _property.EmployeeIdlePoints = _originalIdlePoints;
            UnityEngine.Object.DestroyImmediate(_staging);
        }

        _staging = null;
    }
}
