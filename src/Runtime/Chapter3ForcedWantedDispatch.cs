/*
 * Asks the native law-response adapter for a forced Wanted response against the single local
 * player. TryDispatch reads the supported players from the host adapter. It then builds a
 * Critical-tier request with the VehicleTwoOfficerV1 profile and hands back whatever the adapter
 * returns. After Dispose it refuses every call.
 */
using System;
using System.Collections.Generic;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

public sealed record Chapter3ForcedWantedTrigger(
    bool IsHost,
    bool CurfewActive,
    bool Outdoors,
    int? PursuitLevel,
    int Night,
    bool? Arrested);

public sealed class Chapter3ForcedWantedDispatch : IChapter3ForcedWantedDispatch
{
    private readonly ILocalPressureRuntimeHostAdapter _host;
    private readonly INativeLawResponseAdapter _adapter;
    private readonly Action<string> _warn;
    private bool _disposed;

    public Chapter3ForcedWantedDispatch(
        ILocalPressureRuntimeHostAdapter host, INativeLawResponseAdapter adapter, Action<string> warn)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
    }

    public bool TryDispatch(
        string playerId,
        Guid sessionEpoch,
        long loadEpoch,
        string correlationId,
        out NativeLawResponseResult? result)
    {
        result = null;
        if (_disposed)
        {
            return false;
        }

        try
        {
            // Dispatch needs exactly one supported player: zero players, two or more, or a read
            // that did not succeed all return false with no request made.
            if (_host.TryReadSupportedPlayers(out IReadOnlyList<LocalPressurePlayerSample> players) !=
                LocalPressureReadStatus.Succeeded ||
                players.Count != 1)
            {
                return false;
            }

            object? sourcePlayer = players[0].SourcePlayer;
            if (sourcePlayer is null)
            {
                return false;
            }

            NativeLawResponseRequest request = new(
                sessionEpoch,
                loadEpoch,
                playerId,
                sourcePlayer,
                correlationId,
                LocalPressureTier.Critical,
                SourceMarker: null,
                NativeDeliveryBracket: null,
                NativeLawResponseProfile.VehicleTwoOfficerV1);

            result = _adapter.TryRequest(request);
            // True means only that the adapter was asked; whether the response took hold is
            // carried in result.
            return true;
        }
        catch (Exception exception)
        {
            // Only the exception type is logged, not its message, and result is reset so callers
            // never see a partial value.
            _warn("Chapter 3 forced-Wanted dispatch failed closed: " + exception.GetType().Name + ".");
            result = null;
            return false;
        }
    }

    public void Dispose() => _disposed = true;
}
