// Stand-in for UnityEngine.Physics, RaycastHit, QueryTriggerInteraction, Collider and BoxCollider
// (PhysicsModule). Rays are tested against the world bounds of the live, enabled colliders on active
// game objects; with no colliders nothing is hit.
namespace UnityEngine;

/// <summary>Ray casts against the colliders that exist.</summary>
public static class Physics
{
    public const int AllLayers = -1;

    /// <summary>Every collider the ray meets within reach, triggers included.</summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) =>
        Cast(origin, direction, maxDistance, includeTriggers: true).ToArray();

    /// <summary>The nearest collider the ray meets within reach.</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var hits = Cast(origin, direction, maxDistance, queryTriggerInteraction != QueryTriggerInteraction.Ignore);
        hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
        return hits.Count > 0;
    }

    private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, bool includeTriggers)
    {
        var hits = new List<RaycastHit>();
        if (direction.sqrMagnitude < 1e-12f) return hits;
        direction.Normalize();
        foreach (var collider in Object.FindObjectsOfType<Collider>(false))
        {
            if (!collider.enabled || (collider.isTrigger && !includeTriggers)) continue;
            if (!collider.bounds.IntersectRay(origin, direction, maxDistance, out var distance, out var normal)) continue;
            hits.Add(new RaycastHit
            {
                collider = collider,
                distance = distance,
                point = origin + direction * distance,
                normal = normal,
            });
        }
        return hits;
    }
}

/// <summary>What a ray met.</summary>
public struct RaycastHit
{
    public Collider collider { get; internal set; }
    public Vector3 point { get; internal set; }
    public Vector3 normal { get; internal set; }
    public float distance { get; internal set; }
}

/// <summary>Whether casts see trigger colliders.</summary>
public enum QueryTriggerInteraction
{
    UseGlobal = 0,
    Ignore = 1,
    Collide = 2,
}

/// <summary>A solid or trigger volume; this base is a point at its transform.</summary>
public class Collider : Component
{
    public bool enabled { get; set; } = true;

    public bool isTrigger { get; set; }

    /// <summary>World-space box around the collider.</summary>
    public virtual Bounds bounds => new(transform.position, Vector3.zero);
}

/// <summary>A box volume in the transform's local space.</summary>
public class BoxCollider : Collider
{
    public Vector3 center { get; set; } = Vector3.zero;

    public Vector3 size { get; set; } = Vector3.one;

    public override Bounds bounds => Bounds.ToWorld(transform, center, size);
}
