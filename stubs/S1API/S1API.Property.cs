// Stand-in for S1API's property namespace (S1API.Property): the player's properties, as wrappers
// over the game's Property components (Il2CppScheduleOne.Property.Property).
using System.Collections.Generic;
using UnityEngine;
using GameProperty = Il2CppScheduleOne.Property.Property;

namespace S1API.Property;

/// <summary>The properties the player owns.</summary>
public static class PropertyManager
{
    /// <summary>The owned properties, in the game's order.</summary>
    public static List<PropertyWrapper> GetOwnedProperties()
    {
        var owned = new List<PropertyWrapper>();
        var native = GameProperty.OwnedProperties;
        if (native == null)
        {
            return owned;
        }

        foreach (var property in native)
        {
            if (property != null)
            {
                owned.Add(new PropertyWrapper(property));
            }
        }

        return owned;
    }
}

/// <summary>A property: the game's Property component, wrapped.</summary>
public class PropertyWrapper
{
    private readonly GameProperty _property;

    internal PropertyWrapper(GameProperty property)
    {
        _property = property;
    }

    public string PropertyCode => _property.PropertyCode;

    /// <summary>Where the player appears outside the property.</summary>
    public Vector3 ExteriorSpawnPosition => _property.SpawnPoint.position;

    /// <summary>The heading (degrees about the vertical) the player faces at the exterior spawn.</summary>
    public float DefaultRotation => _property.SpawnPoint.rotation.eulerAngles.y;

    /// <summary>A wrapper of the game property, or null when there is none.</summary>
    internal static PropertyWrapper? Wrap(GameProperty? property) =>
        property == null ? null : new PropertyWrapper(property);
}
