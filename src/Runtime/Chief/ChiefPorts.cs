using OrganizedCrime.Model;
using OrganizedCrime.Runtime;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Chief;

/// <summary>
/// The world the Chief needs: the game clock and host context, the lockdown switch, and the
/// player's cash for his charges. The courtesy world implements it, so a charge goes through the
/// same fail-closed wallet reads and changes as every other Release 1 payment.
/// </summary>
public interface IChiefWorld : IGameTimeWorld, ILockdownWorld, IWalletWorld
{
}

/// <summary>Reads a player's heat for the Chief; a player with no heat reads as null.</summary>
public sealed class Release1ChiefLedgerReader
{
    private readonly Func<string, LocalPressureState?> _read;

    public Release1ChiefLedgerReader(Func<string, LocalPressureState?> read)
    {
        _read = read ?? throw new ArgumentNullException(nameof(read));
    }

    public LocalPressureTier? ReadTier(string playerId) => _read(playerId)?.Tier;
}

/// <summary>Clears a player's heat when the Chief has been paid to lose the file.</summary>
public sealed class Release1ChiefLedgerWiper
{
    private readonly Func<string, bool> _wipe;

    public Release1ChiefLedgerWiper(Func<string, bool> wipe)
    {
        _wipe = wipe ?? throw new ArgumentNullException(nameof(wipe));
    }

    public bool TryWipe(string playerId) => _wipe(playerId);
}

/// <summary>Reads the heat runtime's epochs; true only while heat is active.</summary>
public delegate bool Release1ChiefEpochRead(out Guid sessionEpoch, out long loadEpoch);

/// <summary>Gives the Chief the epochs his forced-wanted dispatch and queued events are tagged with.</summary>
public sealed class Release1ChiefEpochReader
{
    private readonly Release1ChiefEpochRead _read;

    public Release1ChiefEpochReader(Release1ChiefEpochRead read)
    {
        _read = read ?? throw new ArgumentNullException(nameof(read));
    }

    public bool TryRead(out Guid sessionEpoch, out long loadEpoch) => _read(out sessionEpoch, out loadEpoch);
}
