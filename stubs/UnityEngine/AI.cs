// Stand-in for UnityEngine.AI (AIModule): the navigation mesh, agents and off-mesh links. The stand-in
// world is all walkable: sampling returns the given point.
namespace UnityEngine.AI;

/// <summary>Navigation mesh queries.</summary>
public static class NavMesh
{
    public const int AllAreas = -1;

    /// <summary>Every point is on the stand-in navmesh, so the sample is the point itself.</summary>
    public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
    {
        hit = new NavMeshHit { position = sourcePosition };
        return true;
    }
}

/// <summary>Result of a navmesh query.</summary>
public struct NavMeshHit
{
    public Vector3 position { get; set; }
}

/// <summary>Moves a character over the navmesh; here its speed and link state.</summary>
public class NavMeshAgent : Behaviour
{
    public float speed { get; set; } = 3.5f;

    /// <summary>An enabled agent on an active object stands on the all-walkable stand-in navmesh.</summary>
    public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;

    /// <summary>True while the agent crosses an off-mesh link (set by whoever moves it onto one).</summary>
    public bool isOnOffMeshLink => currentOffMeshLinkData.offMeshLink is not null;

    public OffMeshLinkData currentOffMeshLinkData { get; set; }
}

/// <summary>The off-mesh link an agent is crossing.</summary>
public struct OffMeshLinkData
{
    public OffMeshLink offMeshLink { get; set; }
}

/// <summary>A hand-placed navmesh link.</summary>
public class OffMeshLink : Behaviour
{
}
