/*
 * Reads the native cartel's status through its network singleton and converts it to the model's
 * cartel status. It reports Pending while the singleton is absent, Ready for a recognized value,
 * and Faulted for an unrecognized value or any exception.
 */
using MelonLoader;
using Il2Cpp;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.DevUtilities;
using OrganizedCrime.Model;
using UnityEngine;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Read-only adapter for the native S1 cartel status singleton.
/// </summary>
public sealed class S1CartelStatusSource : IRelease1CartelStatusSource
{
    public Release1CartelStatusReadStatus TryRead(out Release1CartelStatus status)
    {
        // Status is set before any exit, so the early Pending returns also hand back Unknown.
        status = Release1CartelStatus.Unknown;
        try
        {
            if (!NetworkSingleton<global::Il2CppScheduleOne.Cartel.Cartel>.InstanceExists)
            {
                return Release1CartelStatusReadStatus.Pending;
            }

            var cartel = NetworkSingleton<global::Il2CppScheduleOne.Cartel.Cartel>.Instance;
            if (cartel == null)
            {
                return Release1CartelStatusReadStatus.Pending;
            }

            return TryMap(cartel.Status, out status)
                ? Release1CartelStatusReadStatus.Ready
                : Release1CartelStatusReadStatus.Faulted;
        }
        catch
        {
            // An exception thrown while touching the native object is reported as Faulted, and
            // status is reset to Unknown.
            status = Release1CartelStatus.Unknown;
            return Release1CartelStatusReadStatus.Faulted;
        }
    }

    internal static bool TryMap(global::Il2Cpp.ECartelStatus nativeStatus, out Release1CartelStatus status)
    {
        status = nativeStatus switch
        {
            global::Il2Cpp.ECartelStatus.Unknown => Release1CartelStatus.Unknown,
            global::Il2Cpp.ECartelStatus.Hostile => Release1CartelStatus.Hostile,
            global::Il2Cpp.ECartelStatus.Truced => Release1CartelStatus.Truced,
            global::Il2Cpp.ECartelStatus.Defeated => Release1CartelStatus.Defeated,
            _ => Release1CartelStatus.Unknown
        };

        // Returns true only for the four named members. An out-of-range native value still yields
        // Unknown in status but returns false, so TryRead reports Faulted rather than a genuine
        // Unknown.
        return nativeStatus is global::Il2Cpp.ECartelStatus.Unknown or
            global::Il2Cpp.ECartelStatus.Hostile or
            global::Il2Cpp.ECartelStatus.Truced or
            global::Il2Cpp.ECartelStatus.Defeated;
    }
}
