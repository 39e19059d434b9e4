using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>The cartel's standing as the shared world reports it.</summary>
public enum Release1CartelStatus
{
    Unknown,
    Hostile,
    Truced,
    Defeated
}

/// <summary>Pending while the cartel is not loaded yet; Faulted for an unreadable status.</summary>
public enum Release1CartelStatusReadStatus
{
    Ready,
    Pending,
    Faulted
}

/// <summary>
/// Ready carries a snapshot; Pending and NotAuthoritative are retried later; Faulted means a read
/// threw or returned a value that cannot be trusted.
/// </summary>
public enum Release1PostBenziesUnlockReadStatus
{
    Ready,
    Pending,
    NotAuthoritative,
    Faulted
}

/// <summary>
/// Whether Release 1 may begin for this player: the Benzies cartel is no longer hostile, because it
/// was truced with or defeated.
/// </summary>
public sealed record Release1PostBenziesUnlockSnapshot(
    string PlayerId,
    Release1CartelStatus CartelStatus,
    bool Unlocked);

/// <summary>
/// Reads the post-Benzies unlock from the host context and the cartel status. Only the
/// authoritative host reads it, so a client never opens the story on its own.
/// </summary>
public sealed class Release1PostBenziesUnlockReader : IRelease1PostBenziesUnlockReader
{
    private readonly IRelease1StoryHostContext _context;
    private readonly IRelease1CartelStatusSource _cartel;

    public Release1PostBenziesUnlockReader(IRelease1StoryHostContext context, IRelease1CartelStatusSource cartel)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _cartel = cartel ?? throw new ArgumentNullException(nameof(cartel));
    }

    public Release1PostBenziesUnlockReadStatus TryRead(out Release1PostBenziesUnlockSnapshot snapshot)
    {
        snapshot = null!;
        try
        {
            var context = _context.TryRead(out var host);
            if (context == Release1StoryHostContextReadStatus.Pending) return Release1PostBenziesUnlockReadStatus.Pending;
            if (context == Release1StoryHostContextReadStatus.NotAuthoritative) return Release1PostBenziesUnlockReadStatus.NotAuthoritative;
            if (context != Release1StoryHostContextReadStatus.Ready || host is null) return Release1PostBenziesUnlockReadStatus.Faulted;
            var cartel = _cartel.TryRead(out var status);
            if (cartel == Release1CartelStatusReadStatus.Pending) return Release1PostBenziesUnlockReadStatus.Pending;
            if (cartel != Release1CartelStatusReadStatus.Ready) return Release1PostBenziesUnlockReadStatus.Faulted;
            snapshot = new Release1PostBenziesUnlockSnapshot(
                host.PlayerId,
                status,
                status is Release1CartelStatus.Truced or Release1CartelStatus.Defeated);
            return Release1PostBenziesUnlockReadStatus.Ready;
        }
        catch
        {
            snapshot = null!;
            return Release1PostBenziesUnlockReadStatus.Faulted;
        }
    }
}
