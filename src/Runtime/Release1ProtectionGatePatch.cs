/*
 * Installs Harmony prefixes on police-related game methods (police calls, civilian call targets,
 * foot and vehicle patrols, sentries and checkpoint enabling), and each prefix asks
 * Release1ProtectionGateState whether the native method may run. Apply sends every target through
 * TryPatch and ANDs the results, so _patched is set only when all nine patches succeed. Each
 * prefix returns true to let the original run and false to skip it. Any exception inside a prefix
 * falls back to true, so the game method runs. Players are compared by native pointer, routes are
 * keyed by RouteName, and the day comes from the state's Today delegate.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.PlayerScripts;

namespace OrganizedCrime.Runtime;

internal static class Release1ProtectionGatePatch
{
    /// <summary>
    /// Set only after one Apply call patched every target; once set, later Apply calls return true
    /// without touching harmony.
    /// </summary>
    private static bool _patched;

    public static bool Apply(Harmony harmony, Action<string>? log = null)
    {
        var patched = true;
        // With no log supplied, messages go to a no-op delegate.
        var write = log ?? (static _ => { });
        if (_patched)
        {
            return true;
        }
        // Using &= instead of short-circuiting runs every TryPatch even after one fails, so each
        // miss is logged, and patched ends false if any failed.
        patched &= TryPatch(
            harmony,
            write,
            typeof(LawManager),
            "PoliceCalled",
            [typeof(Player), typeof(Il2CppScheduleOne.Law.Crime)],
            nameof(PoliceCalledPrefix));
        patched &= TryPatch(
            harmony,
            write,
            typeof(CallPoliceBehaviour),
            "IsTargetValid",
            [],
            nameof(CallPoliceTargetPrefix));
        patched &= TryPatch(
            harmony,
            write,
            typeof(PatrolInstance),
            "StartPatrol",
            [],
            nameof(FootPatrolStartPrefix));
        patched &= TryPatch(
            harmony,
            write,
            typeof(LawManager),
            "StartFootpatrol",
            [typeof(FootPatrolRoute), typeof(int)],
            nameof(StartFootpatrolPrefix));
        patched &= TryPatch(
            harmony,
            write,
            typeof(VehiclePatrolInstance),
            "StartPatrol",
            [],
            nameof(VehiclePatrolStartPrefix));
        patched &= TryPatch(
            harmony,
            write,
            typeof(LawManager),
            "StartVehiclePatrol",
            [typeof(VehiclePatrolRoute)],
            nameof(StartVehiclePatrolPrefix));
        patched &= TryPatch(
            harmony,
            write,
            typeof(SentryInstance),
            "StartEntry",
            [],
            nameof(SentryStartPrefix));
        patched &= TryPatch(
            harmony,
            write,
            typeof(CheckpointInstance),
            "EnableCheckpoint",
            [],
            nameof(EnableCheckpointPrefix));
        patched &= TryPatch(
            harmony,
            write,
            typeof(CheckpointManager),
            "SetCheckpointEnabled",
            [typeof(CheckpointManager.ECheckpointLocation), typeof(bool), typeof(int)],
            nameof(SetCheckpointEnabledPrefix));
        if (patched)
        {
            _patched = true;
        }
        return patched;
    }

    /// <summary>
    /// Resolves the original by type, name and exact parameter types, then resolves the named
    /// prefix on this class, then patches. A missing original, a missing prefix or any thrown
    /// exception is logged and returns false; for exceptions only the exception's type name is
    /// written.
    /// </summary>
    private static bool TryPatch(
        Harmony harmony,
        Action<string> log,
        Type targetType,
        string methodName,
        Type[] argumentTypes,
        string prefixName)
    {
        try
        {
            var original = AccessTools.Method(targetType, methodName, argumentTypes);
            if (original == null)
            {
                log(
                    $"Chief protection gate missed {targetType.Name}.{methodName}; " +
                    "that native behaviour stays ungated while covered.");
                return false;
            }
            var prefix = AccessTools.Method(typeof(Release1ProtectionGatePatch), prefixName);
            if (prefix == null)
            {
                log($"Chief protection gate missed its own {prefixName}.");
                return false;
            }
            harmony.Patch(original, prefix: new HarmonyMethod(prefix));
            return true;
        }
        catch (Exception error)
        {
            log(
                $"Chief protection gate failed on {targetType.Name}.{methodName}: " +
                $"{error.GetType().Name}.");
            return false;
        }
    }

    /// <summary>
    /// __0 is Harmony's positional binding for the first argument, the reported Player; returning
    /// false skips LawManager.PoliceCalled.
    /// </summary>
    private static bool PoliceCalledPrefix(Player __0)
    {
        try
        {
            return !Release1ProtectionGateState.ShouldDropPoliceCall(ReportedPlayerIsLocal(__0));
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// When the target must be voided, __result is forced to false and the original is skipped, so
    /// IsTargetValid reports an invalid target. A null instance or target reads as not local and
    /// lets the original run.
    /// </summary>
    private static bool CallPoliceTargetPrefix(CallPoliceBehaviour __instance, ref bool __result)
    {
        try
        {
            if (!Release1ProtectionGateState.ShouldVoidCivilianCallTarget(
                    ReportedPlayerIsLocal(__instance?.Target)))
            {
                return true;
            }
            __result = false;
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Returning false stops this PatrolInstance from starting; a null route key or a missing day
    /// never causes a skip.
    /// </summary>
    private static bool FootPatrolStartPrefix(PatrolInstance __instance)
    {
        try
        {
            return !Release1ProtectionGateState.ShouldSkipFootPatrolInstance(
                RouteKey(__instance?.Route),
                Today());
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// A skipped StartFootpatrol hands back null as its PatrolGroup, so the caller receives no
    /// group.
    /// </summary>
    private static bool StartFootpatrolPrefix(FootPatrolRoute __0, ref PatrolGroup __result)
    {
        try
        {
            if (!Release1ProtectionGateState.ShouldSkipFootPatrol(RouteKey(__0), Today()))
            {
                return true;
            }
            __result = null!;
            return false;
        }
        catch
        {
            return true;
        }
    }

    private static bool VehiclePatrolStartPrefix(VehiclePatrolInstance __instance)
    {
        try
        {
            return !Release1ProtectionGateState.ShouldSkipVehiclePatrolInstance(
                RouteKey(__instance?.Route),
                Today());
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// As with foot patrols, a skipped StartVehiclePatrol returns a null PoliceOfficer to the
    /// caller.
    /// </summary>
    private static bool StartVehiclePatrolPrefix(
        VehiclePatrolRoute __0,
        ref Il2CppScheduleOne.Police.PoliceOfficer __result)
    {
        try
        {
            if (!Release1ProtectionGateState.ShouldSkipVehiclePatrol(RouteKey(__0), Today()))
            {
                return true;
            }
            __result = null!;
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Reads no arguments; the skip depends only on whether the gate is active.
    /// </summary>
    private static bool SentryStartPrefix()
    {
        try
        {
            return !Release1ProtectionGateState.ShouldSkipSentry();
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// EnableCheckpoint only ever enables, so true is passed; the SetCheckpointEnabled prefix below
    /// passes its real flag, so disabling is never blocked.
    /// </summary>
    private static bool EnableCheckpointPrefix()
    {
        try
        {
            return !Release1ProtectionGateState.ShouldBlockCheckpointEnable(true);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// __1 binds the second argument, the enabled flag.
    /// </summary>
    private static bool SetCheckpointEnabledPrefix(bool __1)
    {
        try
        {
            return !Release1ProtectionGateState.ShouldBlockCheckpointEnable(__1);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Compares the underlying native Pointer values of the reported and local players; a missing
    /// player or any exception counts as not local.
    /// </summary>
    private static bool ReportedPlayerIsLocal(Player? reported)
    {
        try
        {
            var local = Player.Local;
            return reported is not null
                && local is not null
                && reported.Pointer == local.Pointer;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only FootPatrolRoute and VehiclePatrolRoute are recognised. An empty RouteName, any other
    /// type, null or an exception all give null, which the state treats as do-not-skip.
    /// </summary>
    private static string? RouteKey(object? route)
    {
        try
        {
            return route switch
            {
                FootPatrolRoute foot => string.IsNullOrEmpty(foot.RouteName) ?
                    null :
                    foot.RouteName,
                VehiclePatrolRoute vehicle => string.IsNullOrEmpty(vehicle.RouteName) ?
                    null :
                    vehicle.RouteName,
                _ => null,
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null when no Today delegate is set or when it throws.
    /// </summary>
    private static int? Today()
    {
        try
        {
            return Release1ProtectionGateState.Today?.Invoke();
        }
        catch
        {
            return null;
        }
    }
}
