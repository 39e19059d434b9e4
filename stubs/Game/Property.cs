// Stand-in for the game's Il2CppScheduleOne.Property: properties the player can own (with their
// bounds, spawn points, employees and placed items) and businesses.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.NPCs;
using UnityEngine;

namespace Il2CppScheduleOne.Property;

/// <summary>
/// A property. Every awake property is in <see cref="Properties"/>; owned ones are also in
/// <see cref="OwnedProperties"/>.
/// </summary>
public class Property : MonoBehaviour
{
    public static Il2CppSystem.Collections.Generic.List<Property> Properties { get; set; } = new();
    public static Il2CppSystem.Collections.Generic.List<Property> OwnedProperties { get; set; } = new();

    public string PropertyCode = string.Empty;
    public string PropertyName = string.Empty;
    public float Price;
    public bool IsOwned;
    public Il2CppSystem.Collections.Generic.List<BuildableItem> BuildableItems = new();
    public Il2CppReferenceArray<BoxCollider> propertyBoundsColliders = new(0);
    public GameObject BoundingBox;
    public Transform SpawnPoint;
    public Transform InteriorSpawnPoint;
    public Transform NPCSpawnPoint;
    public int EmployeeCapacity;
    public Il2CppSystem.Collections.Generic.List<NPC> Employees = new();
    public Il2CppReferenceArray<Transform> EmployeeIdlePoints = new(0);
    public Il2CppSystem.Collections.Generic.List<LoadingDock> LoadingDocks = new();

    /// <summary>Where the management clipboard hangs its world-space UI for this property.</summary>
    public Transform WorldspaceUIContainer;

    protected virtual void Awake()
    {
        if (!Properties.Contains(this)) Properties.Add(this);
    }

    protected virtual void OnDestroy()
    {
        Properties.Remove(this);
        OwnedProperties.Remove(this);
    }

    /// <summary>The property's saved record (placed objects and employees) as JSON.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public virtual string GetSaveString() =>
        System.Text.Json.JsonSerializer.Serialize(Persistence.Datas.PropertyData.From(this));

    /// <summary>The player now owns this property.</summary>
    public virtual void SetOwned()
    {
        IsOwned = true;
        if (!OwnedProperties.Contains(this)) OwnedProperties.Add(this);
    }

    /// <summary>True when one of the property's bound boxes holds the point.</summary>
    public bool DoBoundsContainPoint(Vector3 point)
    {
        if (propertyBoundsColliders == null) return false;
        foreach (var collider in propertyBoundsColliders)
        {
            if (collider == null) continue;
            var bounds = collider.bounds;
            var min = bounds.min;
            var max = bounds.max;
            if (point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y
                && point.z >= min.z && point.z <= max.z)
                return true;
        }
        return false;
    }
}

/// <summary>A business: a property that launders money. Owned ones are in <see cref="OwnedBusinesses"/>.</summary>
public class Business : Property
{
    public static Il2CppSystem.Collections.Generic.List<Business> OwnedBusinesses { get; set; } = new();

    protected override void OnDestroy()
    {
        OwnedBusinesses.Remove(this);
        base.OnDestroy();
    }

    public override void SetOwned()
    {
        IsOwned = true;
        if (!OwnedBusinesses.Contains(this)) OwnedBusinesses.Add(this);
    }
}

/// <summary>
/// A loading dock where delivery vans park; the dynamic occupant is the van parked there now.
/// Every awake dock is in <see cref="All"/>, and the game refreshes them each minute.
/// </summary>
public class LoadingDock : MonoBehaviour
{
    public static Il2CppSystem.Collections.Generic.List<LoadingDock> All { get; set; } = new();

    public const float ParkingRadius = 4f;

    public Property ParentProperty;
    public Vehicles.LandVehicle DynamicOccupant;

    private void Awake()
    {
        if (!All.Contains(this)) All.Add(this);
    }

    private void OnDestroy() => All.Remove(this);

    /// <summary>Forgets a van that is no longer parked within the dock's radius.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RefreshOccupant()
    {
        if (DynamicOccupant != null && Vector3.Distance(DynamicOccupant.transform.position, transform.position) > ParkingRadius)
            DynamicOccupant = null;
    }

    public static void RefreshAll()
    {
        foreach (var dock in All.ToArray()) if (dock != null) dock.RefreshOccupant();
    }
}
