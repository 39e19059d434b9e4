using OrganizedCrime.Model;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime;

/// <summary>TierDefault lets the tier choose the response; VehicleTwoOfficerV1 asks for one car with two officers.</summary>
public enum NativeLawResponseProfile
{
    TierDefault,
    VehicleTwoOfficerV1
}

public enum NativeLawResponseResultState
{
    Dispatched,
    Refused,
    Failed
}

/// <summary>How many native officers were eligible and how many were sent.</summary>
public sealed record NativeLawResponseDiagnostics(int EligibleOfficers, int OfficersSent);

/// <summary>
/// One request for native police at a player, tagged with the epochs it was made in so a request
/// from before a reload is refused.
/// </summary>
public sealed record NativeLawResponseRequest(
    Guid SessionEpoch,
    long LoadEpoch,
    string PlayerId,
    object SourcePlayer,
    string CorrelationId,
    LocalPressureTier Tier,
    object? SourceMarker,
    object? NativeDeliveryBracket,
    NativeLawResponseProfile Profile);

/// <summary>
/// Sends native police when a player's heat rises to Critical: one request per rise, at the sole
/// supported player, through the law-response adapter, unless the Chief covers that player.
/// </summary>
public sealed class NativeLawResponseController : ILocalPressureTierTransitionSink
{
    private readonly ILocalPressureRuntimeHostAdapter? _host;
    private readonly INativeLawResponseAdapter _adapter;
    private readonly Action<string> _log;
    private Guid _sessionEpoch;
    private long _loadEpoch;
    private int _requests;

    public NativeLawResponseController(ILocalPressureRuntimeHostAdapter? host, INativeLawResponseAdapter adapter, Action<string> log)
    {
        _host = host;
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public NativeLawResponseResult? LastResult { get; private set; }

    public void Publish(LocalPressureTierTransitionNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        if (notification.To != LocalPressureTier.Critical || notification.From == LocalPressureTier.Critical ||
            notification.SessionEpoch != _sessionEpoch || notification.LoadEpoch != _loadEpoch || _host is null)
            return;
        if (_host.TryReadSupportedPlayers(out var players) != LocalPressureReadStatus.Succeeded || players.Count != 1 ||
            players[0].PlayerId != notification.PlayerId || players[0].SourcePlayer is null)
            return;
        // The Chief's cover holds the response back, as his gate drops the game's police calls.
        if (Release1ProtectionGateState.ShouldDropPoliceCall(players[0].IsLocalPlayer))
        {
            _log($"Law response at {notification.PlayerId}: held back while Chief Campbell covers the player.");
            return;
        }

        _requests++;
        LastResult = _adapter.TryRequest(new NativeLawResponseRequest(
            notification.SessionEpoch,
            notification.LoadEpoch,
            notification.PlayerId,
            players[0].SourcePlayer!,
            $"law-response-{notification.PlayerId}-e{notification.LoadEpoch}-n{_requests}",
            LocalPressureTier.Critical,
            SourceMarker: null,
            NativeDeliveryBracket: null,
            NativeLawResponseProfile.TierDefault));
        _log($"Law response at {notification.PlayerId}: {LastResult.State} ({LastResult.Reason}).");
    }

    public void ResetForEpoch(Guid sessionEpoch, long loadEpoch)
    {
        _sessionEpoch = sessionEpoch;
        _loadEpoch = loadEpoch;
    }
}

/// <summary>
/// Turns tier changes into the Chief's observed events: a rise to Watched, a rise to Critical, or
/// a fall below Watched. Events wait here until the Chief drains them on its next update; a new
/// epoch drops what is queued, since it belongs to a save no longer loaded.
/// </summary>
public sealed class LocalPressureChiefObserver : ILocalPressureTierTransitionSink
{
    private readonly Queue<Release1ChiefQueuedEvent> _queue = new();
    private Guid _sessionEpoch;
    private long _loadEpoch;

    public void Publish(LocalPressureTierTransitionNotification notification)
    {
        ArgumentNullException.ThrowIfNull(notification);
        if (notification.SessionEpoch != _sessionEpoch || notification.LoadEpoch != _loadEpoch)
            return;
        Release1ChiefObservedEvent? kind =
            notification.To > notification.From && notification.To == LocalPressureTier.Critical ? Release1ChiefObservedEvent.RoseToCritical
            : notification.To > notification.From && notification.To == LocalPressureTier.Watched ? Release1ChiefObservedEvent.RoseToWatched
            : notification.To < notification.From && notification.To < LocalPressureTier.Watched && notification.From >= LocalPressureTier.Watched
                ? Release1ChiefObservedEvent.CooledBelowWatched
            : null;
        if (kind is { } observed)
            _queue.Enqueue(new Release1ChiefQueuedEvent(observed, notification.PlayerId, notification.SessionEpoch, notification.LoadEpoch));
    }

    public void ResetForEpoch(Guid sessionEpoch, long loadEpoch)
    {
        _sessionEpoch = sessionEpoch;
        _loadEpoch = loadEpoch;
        _queue.Clear();
    }

    public bool TryDequeue(out Release1ChiefQueuedEvent queued) => _queue.TryDequeue(out queued!);
}
