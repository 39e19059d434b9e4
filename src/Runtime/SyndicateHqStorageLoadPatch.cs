using System;
using HarmonyLib;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;

namespace OrganizedCrime.Runtime;

/// <summary>
/// A prefix on the game's world-storage load. HQ closet records are taken out of the vanilla load
/// (the closets do not exist yet, so the game would drop them) and applied after loading, once
/// the HQ closets are spawned. The patched method is static state, so one runtime is served at a
/// time and Reset detaches it.
/// </summary>
internal static class SyndicateHqStorageLoadPatch
{
    private static SyndicateHqNativeStorageRuntime? _runtime;
    private static SyndicateHqStorageLoadContextAdapter? _context;
    private static Action<string>? _log;
    private static Action<string>? _receipt;
    private static int _captured;

    /// <summary>
    /// Returns false when the exact vanilla method is missing or the runtime is not the native
    /// storage; the HQ closets then stay inert.
    /// </summary>
    public static bool Apply(
        Harmony harmony,
        ISyndicateHqStorageRuntime runtime,
        SyndicateHqStorageLoadContextAdapter context,
        Action<string> log,
        Action<string> receiptLog)
    {
        try
        {
            var target = AccessTools.DeclaredMethod(
                typeof(WorldStorageEntityLoader),
                nameof(WorldStorageEntityLoader.Load),
                new[] { typeof(WorldStorageEntityData) });
            if (target is null || runtime is not SyndicateHqNativeStorageRuntime native || context is null)
            {
                return false;
            }

            _runtime = native;
            _context = context;
            _log = log;
            _receipt = receiptLog;
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(SyndicateHqStorageLoadPatch), nameof(Prefix)));
            return true;
        }
        catch (Exception error)
        {
            log?.Invoke("HQ storage load patch failed: " + error.Message);
            Reset();
            return false;
        }
    }

    public static void BeginLoadCycle()
    {
        _captured = 0;
        _runtime?.BeginLoadCycle();
    }

    public static void CompleteAfterVanillaLoad()
    {
        if (_runtime is null || _context is null)
        {
            return;
        }

        _receipt?.Invoke($"HQ storage load cycle captured {_captured} closet record(s).");
        _runtime.CompleteLoad(_context.IsCanonicalHost(), _context.ActiveSaveFolder());
    }

    public static void Reset()
    {
        _runtime = null;
        _context = null;
        _log = null;
        _receipt = null;
        _captured = 0;
    }

    /// <summary>
    /// Skips the vanilla load only for a record this runtime took; any failure lets it run.
    /// </summary>
    private static bool Prefix(WorldStorageEntityData data)
    {
        try
        {
            if (_runtime is not null && _runtime.TryCapture(data, _context?.ActiveSaveFolder()))
            {
                _captured++;
                return false;
            }
        }
        catch (Exception error)
        {
            _log?.Invoke("HQ storage record capture failed: " + error.Message);
        }

        return true;
    }
}
