using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime;
using OrganizedCrime.Runtime.Police;

namespace OrganizedCrime.Integrations.S1;

/// <summary>
/// Sends the game's own police at a player from the closest station. The pool guard keeps OC
/// clones out: they are never counted as eligible, and a dispatch with one still in the pool is
/// refused rather than sending it.
/// </summary>
public sealed class NativePoliceDispatchAdapter : INativeLawResponseAdapter
{
    private readonly OcNativeDispatchPoolGuard _guard = new();
    private readonly Action<string> _log;

    public NativePoliceDispatchAdapter(Action<string> log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>The roster's pools tell which officers are OC clones; null leaves every officer native.</summary>
    internal void ConfigureOfficerPools(IOcOfficerPoolRecoveryWorld? pools) => _guard.Configure(pools);

    public NativeLawResponseResult TryRequest(NativeLawResponseRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        string correlation = string.IsNullOrWhiteSpace(request.CorrelationId) ? "law-response-unknown" : request.CorrelationId;
        if (request.SourcePlayer is not Player player || player == null)
            return new(NativeLawResponseResultState.Refused, correlation, "the target is not a game player.");
        int wanted = request.Profile == NativeLawResponseProfile.VehicleTwoOfficerV1 ? 2
            : request.Tier == LocalPressureTier.Critical ? 3 : 1;
        try
        {
            PoliceStation? station = PoliceStation.GetClosestPoliceStation(player.transform.position);
            if (station == null)
                return new(NativeLawResponseResultState.Refused, correlation, "no police station.");
            var pool = station.OfficerPool;
            IReadOnlyList<string> eligible = _guard.ReadEligible(pool.Count, i => pool[i], o => o.Pointer, o => o.name);
            if (eligible.Count < wanted)
                return new(NativeLawResponseResultState.Refused, correlation, $"{eligible.Count} native officer(s) free, {wanted} needed.",
                    new NativeLawResponseDiagnostics(eligible.Count, 0));
            _guard.Dispatch(() => pool.Count, i => pool[i], o => o.Pointer,
                () => station.Dispatch(wanted, player, request.Profile == NativeLawResponseProfile.VehicleTwoOfficerV1));
            _log($"Native law response {correlation}: {wanted} officer(s) sent from {station.name}.");
            return new(NativeLawResponseResultState.Dispatched, correlation, $"{wanted} officer(s) sent.",
                new NativeLawResponseDiagnostics(eligible.Count, wanted));
        }
        catch (Exception error)
        {
            return new(NativeLawResponseResultState.Failed, correlation, $"dispatch failed closed: {error.GetType().Name}: {error.Message}");
        }
    }
}
