/*
 * Holds the shared state and decisions for the protection gate: delegates IsCovered, IsHost and
 * Today, plus counters of police actions dropped, skipped, run or blocked. Every Should method
 * requires Active, meaning both IsCovered and IsHost return true. Patrol decisions also use
 * SkipCoin, a hash of route name and day, so the same route on the same day always gets the same
 * answer. Counters change and are read under the Gate lock; Snapshot copies them into an immutable
 * record, and Reset clears both counters and delegates.
 */
using System;

namespace OrganizedCrime.Runtime;

public sealed record Release1ProtectionGateCounters(
    long CallsDropped,
    long FootPatrolsSkipped,
    long FootPatrolsRun,
    long VehiclePatrolsSkipped,
    long VehiclePatrolsRun,
    long SentriesSkipped,
    long CheckpointsBlocked);

public static class Release1ProtectionGateState
{
    /// <summary>
    /// Guards counter increments, Reset and Snapshot; the delegate properties are read without it.
    /// </summary>
    private static readonly object Gate = new();

    public static Func<bool>? IsCovered { get; set; }

    public static Func<bool>? IsHost { get; set; }

    public static Func<int?>? Today { get; set; }

    public static long CallsDropped { get; private set; }

    public static long FootPatrolsSkipped { get; private set; }

    public static long FootPatrolsRun { get; private set; }

    public static long VehiclePatrolsSkipped { get; private set; }

    public static long VehiclePatrolsRun { get; private set; }

    public static long SentriesSkipped { get; private set; }

    public static long CheckpointsBlocked { get; private set; }

    /// <summary>
    /// Clearing the delegates leaves the gate inactive until IsCovered and IsHost are set again.
    /// </summary>
    public static void Reset()
    {
        lock (Gate)
        {
            IsCovered = null;
            IsHost = null;
            Today = null;
            CallsDropped = 0;
            FootPatrolsSkipped = 0;
            FootPatrolsRun = 0;
            VehiclePatrolsSkipped = 0;
            VehiclePatrolsRun = 0;
            SentriesSkipped = 0;
            CheckpointsBlocked = 0;
        }
    }

    public static Release1ProtectionGateCounters Snapshot()
    {
        lock (Gate)
        {
            return new Release1ProtectionGateCounters(
                CallsDropped,
                FootPatrolsSkipped,
                FootPatrolsRun,
                VehiclePatrolsSkipped,
                VehiclePatrolsRun,
                SentriesSkipped,
                CheckpointsBlocked);
        }
    }

    /// <summary>
    /// Only calls reporting the local player are dropped, and each drop is counted.
    /// </summary>
    public static bool ShouldDropPoliceCall(bool reportedPlayerIsLocal)
    {
        if (!reportedPlayerIsLocal)
        {
            return false;
        }
        if (!Active())
        {
            return false;
        }
        lock (Gate)
        {
            CallsDropped++;
        }
        return true;
    }

    /// <summary>
    /// Unlike police calls, voided targets are not counted.
    /// </summary>
    public static bool ShouldVoidCivilianCallTarget(bool targetIsLocal)
    {
        return targetIsLocal && Active();
    }

    /// <summary>
    /// This instance-level check counts only skips; runs are counted by ShouldSkipFootPatrol on the
    /// LawManager path.
    /// </summary>
    public static bool ShouldSkipFootPatrolInstance(string? routeKey, int? day)
    {
        if (!Active())
        {
            return false;
        }
        if (routeKey is null || day is null)
        {
            return false;
        }
        if (!SkipCoin(routeKey, day.Value))
        {
            return false;
        }
        lock (Gate)
        {
            FootPatrolsSkipped++;
        }
        return true;
    }

    /// <summary>
    /// While active, a missing key or day, or a coin that says run, counts a run; while inactive,
    /// nothing is counted.
    /// </summary>
    public static bool ShouldSkipFootPatrol(string? routeKey, int? day)
    {
        if (!Active())
        {
            return false;
        }
        if (routeKey is null || day is null)
        {
            lock (Gate)
            {
                FootPatrolsRun++;
            }
            return false;
        }
        if (!SkipCoin(routeKey, day.Value))
        {
            lock (Gate)
            {
                FootPatrolsRun++;
            }
            return false;
        }
        lock (Gate)
        {
            FootPatrolsSkipped++;
        }
        return true;
    }

    public static bool ShouldSkipVehiclePatrolInstance(string? routeKey, int? day)
    {
        if (!Active())
        {
            return false;
        }
        if (routeKey is null || day is null)
        {
            return false;
        }
        if (!SkipCoin(routeKey, day.Value))
        {
            return false;
        }
        lock (Gate)
        {
            VehiclePatrolsSkipped++;
        }
        return true;
    }

    public static bool ShouldSkipVehiclePatrol(string? routeKey, int? day)
    {
        if (!Active())
        {
            return false;
        }
        if (routeKey is null || day is null)
        {
            lock (Gate)
            {
                VehiclePatrolsRun++;
            }
            return false;
        }
        if (!SkipCoin(routeKey, day.Value))
        {
            lock (Gate)
            {
                VehiclePatrolsRun++;
            }
            return false;
        }
        lock (Gate)
        {
            VehiclePatrolsSkipped++;
        }
        return true;
    }

    /// <summary>
    /// While active, every sentry start is skipped and counted.
    /// </summary>
    public static bool ShouldSkipSentry()
    {
        if (!Active())
        {
            return false;
        }
        lock (Gate)
        {
            SentriesSkipped++;
        }
        return true;
    }

    /// <summary>
    /// A call that disables a checkpoint always passes.
    /// </summary>
    public static bool ShouldBlockCheckpointEnable(bool enabling)
    {
        if (!enabling)
        {
            return false;
        }
        if (!Active())
        {
            return false;
        }
        lock (Gate)
        {
            CheckpointsBlocked++;
        }
        return true;
    }

    /// <summary>
    /// Both delegates must be set and return true; an unset or throwing delegate makes the gate
    /// inactive.
    /// </summary>
    private static bool Active()
    {
        try
        {
            return IsCovered?.Invoke() == true && IsHost?.Invoke() == true;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// 32-bit FNV-1a over the UTF-16 chars of key, a colon and the invariant-culture day, e.g. key
    /// "A" and day 3 hash "A:3"; the lowest bit being 1 means skip.
    /// </summary>
    internal static bool SkipCoin(string key, int day)
    {
        var hash = 2166136261u;
        var material = key + ":" + day.ToString(System.Globalization.CultureInfo.InvariantCulture);
        for (var index = 0; index < material.Length; index++)
        {
            hash ^= material[index];
            hash *= 16777619u;
        }
        return (hash & 1) == 1;
    }
}
