using Il2CppFishNet;
using Il2CppFishNet.Managing.Server;
using OrganizedCrime.Core.Hosting;
using System;

namespace OrganizedCrime.Runtime.Platform;

// Host gate backed by the live FishNet server manager.
public sealed class FishNetHostGate : IHostGate
{
    public bool IsHost => IsHostNow();

    public static bool IsHostNow()
    {
        try
        {
            var manager = InstanceFinder.ServerManager;
            // Exceptions from the Il2Cpp lookup count as not host rather than propagating to
            // callers.
            return manager is not null && manager.OneServerStarted();
        }
        catch
        {
            return false;
        }
    }

    // Host check through DoubleRead; any failure counts as not host.
    public static bool IsHostNowDoubleRead()
    {
        return DoubleRead(
            () => InstanceFinder.ServerManager,
            manager => manager.OneServerStarted());
    }

    // Reads the manager twice: it must be non-null on the first read and
    // started on the second; every exception returns false.
    internal static bool DoubleRead<TManager>(
        Func<TManager> readManager,
        Func<TManager, bool> readStarted)
        where TManager : class
    {
        try
        {
            // readManager runs twice, so a manager replaced between reads is checked as the second
            // instance.
            return readManager() != null && readStarted(readManager());
        }
        catch
        {
            return false;
        }
    }

    public static bool IsStarted(ServerManager manager)
    {
        // Throws on a null manager; use IsStartedOrFalse when null is possible.
        return manager.OneServerStarted();
    }

    // Null-tolerant form of IsStarted.
    public static bool IsStartedOrFalse(ServerManager manager)
    {
        return manager is not null && manager.OneServerStarted();
    }
}
