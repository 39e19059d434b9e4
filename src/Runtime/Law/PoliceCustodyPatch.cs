using HarmonyLib;
using Il2CppScheduleOne.PlayerScripts;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Hooks the game's Player.Arrest, where a player is taken into custody. The prefix notes whether
/// the player was already arrested, so a second call during the same custody reaches the gate as
/// ExistingCustody instead of as new evidence.
/// </summary>
internal static class PoliceCustodyPatch
{
    private static PoliceCustodyEvidenceBridge? _bridge;
    private static Action<string>? _log;
    private static bool _patched;

    public static bool Apply(Harmony harmony, PoliceCustodyEvidenceBridge bridge, Action<string> log)
    {
        _bridge = bridge;
        _log = log;
        if (_patched)
            return true;
        try
        {
            var original = AccessTools.Method(typeof(Player), nameof(Player.Arrest), Type.EmptyTypes);
            if (original == null)
            {
                log("Police custody patch missed Player.Arrest; arrests will not raise heat.");
                return false;
            }

            harmony.Patch(
                original,
                prefix: new HarmonyMethod(typeof(PoliceCustodyPatch), nameof(ArrestPrefix)),
                postfix: new HarmonyMethod(typeof(PoliceCustodyPatch), nameof(ArrestPostfix)));
            _patched = true;
            return true;
        }
        catch (Exception error)
        {
            log($"Police custody patch failed: {error.GetType().Name}: {error.Message}");
            return false;
        }
    }

    /// <summary>The patch stays on the method; without a bridge it does nothing.</summary>
    public static void Reset()
    {
        _bridge = null;
        _log = null;
    }

    private static void ArrestPrefix(Player __instance, out bool __state)
    {
        __state = false;
        try { __state = __instance.IsArrested; } catch { }
    }

    private static void ArrestPostfix(Player __instance, bool __state)
    {
        try
        {
            _bridge?.OnPlayerTakenIntoCustody(__instance.PlayerCode?.Trim(), string.Empty, __state);
        }
        catch (Exception error)
        {
            _log?.Invoke($"Police custody evidence failed closed: {error.GetType().Name}.");
        }
    }
}
