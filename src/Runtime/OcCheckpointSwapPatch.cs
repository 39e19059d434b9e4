using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Police;

namespace OrganizedCrime.Runtime;

// Checkpoint-authority swap. CheckpointBehaviour.Activate/Resume run the native checkpoint duty against
// CheckpointManager.WesternCheckpoint. For a mapped OC clone whose behaviour is assigned to the clone location,
// the prefix temporarily exchanges WesternCheckpoint for the clone's OC checkpoint, the original body runs, and
// the postfix and finalizer restore the original reference. Any exception leaves native behaviour running.
internal static class OcCheckpointSwapPatch
{
    private static bool _patched;
    private static System.Action<string>? _log;
    private static bool _restoreWarned; // field could not be restored — warn once

    public static bool Apply(Harmony harmony, System.Action<string>? log = null)
    {
        var ok = true;
        _log = log ?? (static (string _) => { });
        // The logger is replaced before this guard, so a repeat call still swaps the logger
        // without patching again.
        if (_patched) return true; // Harmony patches are global; a second call must not double-patch
        // Non-short-circuit & so Resume is still attempted when Activate fails; _patched is set
        // only if both succeed.
        ok &= TryPatch(harmony, nameof(CheckpointBehaviour.Activate))
           &  TryPatch(harmony, nameof(CheckpointBehaviour.Resume));
        if (ok) _patched = true;
        return ok;
    }

    private static bool TryPatch(Harmony harmony, string methodName)
    {
        try
        {
            // Declared parameterless methods only.
            var original = AccessTools.DeclaredMethod(typeof(CheckpointBehaviour), methodName, System.Type.EmptyTypes);
            if (original is null)
            {
                _log?.Invoke($"OC checkpoint swap missed CheckpointBehaviour.{methodName}; cloned officers cannot take checkpoint duty.");
                return false;
            }
            var prefix = AccessTools.Method(typeof(OcCheckpointSwapPatch), nameof(SwapPrefix));
            var postfix = AccessTools.Method(typeof(OcCheckpointSwapPatch), nameof(SwapPostfix));
            var finalizer = AccessTools.Method(typeof(OcCheckpointSwapPatch), nameof(SwapFinalizer));
            if (prefix is null || postfix is null || finalizer is null)
            {
                _log?.Invoke($"OC checkpoint swap missed its own {methodName} hook.");
                return false;
            }
            // Harmony argument order is prefix, postfix, transpiler, finalizer; the null is the
            // unused transpiler.
            harmony.Patch(original, new HarmonyMethod(prefix), new HarmonyMethod(postfix), null, new HarmonyMethod(finalizer));
            return true;
        }
        catch (System.Exception e)
        {
            _log?.Invoke($"OC checkpoint swap failed on CheckpointBehaviour.{methodName}: {e.GetType().Name}.");
            return false;
        }
    }

    // Runs BEFORE the native Activate/Resume body. Every miss leaves __state as None and returns true, so the
    // native code runs untouched.
    private static bool SwapPrefix(CheckpointBehaviour __instance, out OcCheckpointSwap __state)
    {
        __state = OcCheckpointSwap.None;
        try
        {
            // The C# check catches a null reference; the cast check uses Unity's equality, which
            // also reports destroyed objects as null.
            if (__instance is null || (UnityEngine.Object)__instance == (UnityEngine.Object)null) return true;
            var npc = __instance.Npc;
            if (npc is null || (UnityEngine.Object)npc == (UnityEngine.Object)null) return true;
            if (!NetworkSingleton<CheckpointManager>.InstanceExists) return true;
            var manager = NetworkSingleton<CheckpointManager>.Instance;
            if (manager is null || (UnityEngine.Object)manager == (UnityEngine.Object)null) return true;
            // The NPC's native pointer is the key, so it must match the value passed to MapClone
            // at bind time.
            __state = OcCheckpointSwapState.BeginSwap(((Il2CppObjectBase)npc).Pointer.ToInt64(), __instance.AssignedCheckpoint,
                () => manager.WesternCheckpoint, v => manager.WesternCheckpoint = (RoadCheckpoint)v!);
            return true;
        }
        catch
        {
            __state = OcCheckpointSwap.None;
            return true; // SKIP discipline: never fail the seam or its callers
        }
    }

    /// <summary>
    /// On a normal return both postfix and finalizer run, so Original is written twice; the second
    /// write repeats the same value.
    /// </summary>
    private static void SwapPostfix(OcCheckpointSwap __state) => Restore(__state);

    // Runs even if the original body throws, so the manager field is always put back.
    private static void SwapFinalizer(OcCheckpointSwap __state) => Restore(__state);

    private static void Restore(OcCheckpointSwap swap)
    {
        try
        {
            if (swap is null || !swap.Swapped) return; // not-swapped paths must not touch the manager singleton
            if (!NetworkSingleton<CheckpointManager>.InstanceExists) return;
            var manager = NetworkSingleton<CheckpointManager>.Instance;
            if (manager is null || (UnityEngine.Object)manager == (UnityEngine.Object)null) return;
            if (OcCheckpointSwapState.EndSwap(swap, v => manager.WesternCheckpoint = (RoadCheckpoint)v!)) return;
            // Warns once per process; the flag is never reset.
            if (_restoreWarned) return;
            _restoreWarned = true;
            _log?.Invoke("OC checkpoint swap: the manager field could not be restored; native checkpoint staffing may misbehave until reload.");
        }
        catch { /* restore may range over a half-destroyed manager; never fault */ }
    }
}
