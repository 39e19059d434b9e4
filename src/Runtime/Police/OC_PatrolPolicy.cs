using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Runtime.Police;

internal static class OcPatrolCarReservation
{
    // Leasing always keeps at least one free native car in reserve.
    internal static bool CanLease(int nativeFreeCars)
    {
        // With 2 free cars a lease is allowed and leaves 1; with 1 or 0 it is refused.
        return nativeFreeCars > 1;
    }
}

internal static class OcPatrolRouteSelector
{
    // Nearest route by its closest waypoint; routes without waypoints or with
    // non-finite ones are skipped, ties go to the ordinal-smallest key.
    internal static OcPatrolRoute Closest(
        IEnumerable<OcPatrolRoute> routes,
        OcOfficerPosition target)
    {
        // A non-finite target would make every distance NaN and no route could win, so null is
        // returned early.
        if (!target.IsFinite)
        {
            return null;
        }

        OcPatrolRoute best = null;
        var bestDistance = double.PositiveInfinity;
        foreach (var route in routes)
        {
            // One non-finite waypoint discards the whole route, since its minimum distance could
            // be NaN.
            if (route.Waypoints.Count == 0 || route.Waypoints.Any(p => !p.IsFinite))
            {
                continue;
            }

            var distance = route.Waypoints.Min(p => p.DistanceTo(target));
            // && binds tighter than ||, so the key comparison applies only to an exact distance
            // tie.
            if (distance < bestDistance || distance == bestDistance &&
                (best == null || StringComparer.Ordinal.Compare(route.Key, best.Key) < 0))
            {
                best = route;
                bestDistance = distance;
            }
        }

        // Null when routes is empty or every route was skipped.
        return best;
    }
}

internal static class OcPatrolCheckpointTransition
{
    // Leaving checkpoint duty succeeds only when the unbind reports the
    // checkpoint disabled and the officer is no longer assigned.
    internal static OcOfficerWorldStatus TryUnbind(
        Func<string> unbind,
        Func<bool> stillAssigned,
        out string detail)
    {
        try
        {
            var result = unbind();
            // The prefix test is ordinal and case-sensitive; stillAssigned runs only after the
            // text matches.
            if (!result.StartsWith("checkpoint disabled", StringComparison.Ordinal) || stillAssigned())
            {
                detail = "checkpoint cleanup pending: " + result + "; patrol not ready";
                return OcOfficerWorldStatus.NotReady;
            }

            detail = result;
            return OcOfficerWorldStatus.Ok;
        }
        catch (Exception ex)
        {
            detail = "checkpoint cleanup pending (" + ex.GetType().Name + "); patrol not ready";
            return OcOfficerWorldStatus.NotReady;
        }
    }
}

internal static class OcPatrolDeploymentRecovery
{
    // Returns every deployed vehicle that was not present before; failures
    // on single vehicles are skipped.
    internal static void ReturnNew<T>(
        IEnumerable<T> deployed,
        ISet<long> before,
        Func<T, long> pointer,
        Action<T> returnVehicle)
    {
        // ToArray snapshots the sequence so returning a vehicle cannot alter the collection being
        // enumerated.
        foreach (var vehicle in deployed.ToArray())
        {
            try
            {
                // A vehicle whose pointer throws is skipped, not returned.
                if (!before.Contains(pointer(vehicle)))
                {
                    returnVehicle(vehicle);
                }
            }
            catch
            {
                // Continue with the remaining vehicles.
            }
        }
    }
}
