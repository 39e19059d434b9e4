using System;
using System.Collections.Generic;

namespace OrganizedCrime.Runtime.Police;

/// <summary>
/// Native is kept untyped so only the IOcPatrolNative implementation interprets it; Waypoints may
/// be empty, which route selection skips.
/// </summary>
internal sealed record OcPatrolRoute(string Key, object Native, IReadOnlyList<OcOfficerPosition> Waypoints);

internal sealed record OcPatrolSnapshot(
    OcOfficerCloneRef Officer,
    OcPatrolDuty Duty,
    string Route,
    bool CarLeased,
    string State);

/// <summary>
/// Group and car handles are opaque objects; the same values returned by CreateFootGroup and
/// LeaseVehicle are passed back to Stop and ReturnVehicle.
/// </summary>
internal interface IOcPatrolNative
{
    bool IsHost { get; }
    IReadOnlyList<OcPatrolRoute> ReadRoutes(OcPatrolDuty duty);
    object CreateFootGroup(OcPatrolRoute route);
    /// <summary>
    /// LeaseVehicle may return null when no car can be spared, and callers must treat that as no
    /// lease.
    /// </summary>
    object LeaseVehicle(OcOfficerPosition target);
    void StartFoot(OcOfficerCloneRef clone, object group);
    void StartVehicle(OcOfficerCloneRef clone, OcPatrolRoute route, object car);
    void Stop(OcOfficerCloneRef clone, OcPatrolDuty duty, object group, object car);
    void ReturnVehicle(object car);

    // Default: the clone holds no checkpoint duty, so patrol may proceed.
    OcOfficerWorldStatus PrepareForPatrol(OcOfficerCloneRef clone, out string detail)
    {
        detail = "no checkpoint duty";
        return OcOfficerWorldStatus.Ok;
    }

    // Cleanup before destructive teardown; defaults to ReturnVehicle.
    void ReturnVehicleOnClear(object car)
    {
        ReturnVehicle(car);
    }
}

internal interface IOcPatrolWorld
{
    OcOfficerWorldStatus TryBindPatrol(
        OcOfficerCloneRef clone,
        OcPatrolDuty duty,
        OcOfficerPosition target,
        out string detail);
    OcOfficerWorldStatus TryUnbindPatrol(OcOfficerCloneRef clone, out string detail);
    IReadOnlyList<OcPatrolSnapshot> PatrolSnapshot();

    // Live cycle state of a patrolling clone; not available by default.
    OcOfficerWorldStatus TryReadPatrolState(OcOfficerCloneRef clone, out OcPatrolCloneState state)
    {
        // Both flags false together with NotReady tells callers the state was not read, not that
        // the clone is idle.
        state = new OcPatrolCloneState(false, false);
        return OcOfficerWorldStatus.NotReady;
    }

    // Best-effort purge of every patrol binding.
    void ClearPatrols()
    {
        // The outer catch covers PatrolSnapshot itself; the inner catch lets one failing unbind
        // not stop the rest.
        try
        {
            foreach (var snapshot in PatrolSnapshot())
            {
                try
                {
                    // Unbind status and detail are ignored, so a binding that reports NotReady
                    // stays in place.
                    TryUnbindPatrol(snapshot.Officer, out _);
                }
                catch
                {
                    // Continue with the remaining bindings.
                }
            }
        }
        catch
        {
            // A failed snapshot leaves the bindings in place.
        }
    }

    IReadOnlyList<string> PatrolPoolStatus()
    {
        // Default implementations report an empty pool and zero groups for worlds without pooling.
        return Array.Empty<string>();
    }

    int PatrolGroupCount()
    {
        return 0;
    }
}

/// <summary>
/// Live state of a patrolling clone: Unavailable when knocked out or dead, Busy when some other
/// behaviour (pursuit, combat) has taken over from the patrol.
/// </summary>
internal sealed record OcPatrolCloneState(bool Unavailable, bool Busy);
