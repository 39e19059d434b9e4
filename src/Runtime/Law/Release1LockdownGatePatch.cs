using HarmonyLib;
using Il2CppScheduleOne.Law;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The Chief's lockdown on the game: while it is engaged the game's road checkpoints cannot be
/// stood down. The courtesy world engages and releases it; the patch is applied on the first
/// engage and stays, doing nothing while no lockdown is active.
/// </summary>
internal static class Release1LockdownGatePatch
{
    private static bool _patched;

    public static bool LockdownActive { get; private set; }

    public static bool Engage(Harmony harmony, Action<string> log)
    {
        if (!_patched)
        {
            try
            {
                var original = AccessTools.Method(
                    typeof(CheckpointManager),
                    "SetCheckpointEnabled",
                    [typeof(CheckpointManager.ECheckpointLocation), typeof(bool), typeof(int)]);
                if (original == null)
                {
                    log("Lockdown gate missed CheckpointManager.SetCheckpointEnabled; the lockdown is not engaged.");
                    return false;
                }

                harmony.Patch(original, prefix: new HarmonyMethod(typeof(Release1LockdownGatePatch), nameof(SetCheckpointEnabledPrefix)));
                _patched = true;
            }
            catch (Exception error)
            {
                log($"Lockdown gate failed: {error.GetType().Name}: {error.Message}");
                return false;
            }
        }

        LockdownActive = true;
        return true;
    }

    public static void Release() => LockdownActive = false;

    public static void Reset() => LockdownActive = false;

    private static bool SetCheckpointEnabledPrefix(bool __1) => !LockdownActive || __1;
}
