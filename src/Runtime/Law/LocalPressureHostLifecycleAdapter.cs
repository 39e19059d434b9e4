using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using GamePlayer = Il2CppScheduleOne.PlayerScripts.Player;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Rules for who the host is. A save lives in a folder named after its owner's player code, so
/// the host's identity is the name of the save folder's parent; a blank or all-zero code is a
/// placeholder the game shows before the player is known.
/// </summary>
public static class LocalPressureHostLifecyclePolicies
{
    public static bool TryGetCanonicalHostIdentity(string? loadedFolder, out string hostIdentity)
    {
        hostIdentity = string.Empty;
        if (string.IsNullOrWhiteSpace(loadedFolder))
            return false;
        string? parent = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(loadedFolder.Trim())));
        if (IsPlaceholderPlayerCode(parent))
            return false;
        hostIdentity = parent!.Trim();
        return true;
    }

    public static bool IsPlaceholderPlayerCode(string? code) =>
        string.IsNullOrWhiteSpace(code) || code.Trim().All(c => c == '0');
}

/// <summary>
/// The live host for heat: counts the game's loads and saves from S1API's lifecycle events, reads
/// the loaded folder, the clock and the local pursuit, and lists the one supported player (the
/// host, once its code matches the save). Reads that throw fail closed.
/// </summary>
public sealed class LocalPressureHostLifecycleAdapter : ILocalPressureRuntimeHostAdapter, IDisposable
{
    private readonly Action<string> _log;
    private long _loads;
    private long _saves;

    public LocalPressureHostLifecycleAdapter(Action<string> log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        S1API.Lifecycle.GameLifecycle.OnLoadComplete += OnLoadComplete;
        S1API.Lifecycle.GameLifecycle.OnSaveStart += OnSaveStart;
    }

    public LocalPressureReadStatus TryReadLifecycle(out LocalPressureHostLifecycleSnapshot snapshot)
    {
        snapshot = default;
        try
        {
            string? folder = _loads == 0 ? null : Singleton<LoadManager>.Instance?.LoadedGameFolderPath;
            // With no save loaded there is no clock to read: the answer is that no folder is loaded.
            if (folder is null)
            {
                snapshot = new LocalPressureHostLifecycleSnapshot(null, _loads, _saves, null, false);
                return LocalPressureReadStatus.Succeeded;
            }

            var crime = S1API.Entities.Player.Local?.CrimeData;
            double minutes = S1API.GameTime.TimeManager.ElapsedDays * 1440d +
                S1API.GameTime.TimeManager.GetMinutesFrom24HourTime(S1API.GameTime.TimeManager.CurrentTime);
            snapshot = new LocalPressureHostLifecycleSnapshot(
                folder, _loads, _saves, minutes, crime is not null && crime.CurrentPursuitLevel != S1API.Law.PursuitLevel.None);
            return LocalPressureReadStatus.Succeeded;
        }
        catch (Exception error)
        {
            _log($"Heat host read failed closed: {error.GetType().Name}.");
            return LocalPressureReadStatus.Failed;
        }
    }

    public LocalPressureReadStatus TryReadSupportedPlayers(out IReadOnlyList<LocalPressurePlayerSample> players)
    {
        players = Array.Empty<LocalPressurePlayerSample>();
        try
        {
            if (!LocalPressureHostLifecyclePolicies.TryGetCanonicalHostIdentity(
                    Singleton<LoadManager>.Instance?.LoadedGameFolderPath, out string host))
                return LocalPressureReadStatus.Pending;
            var list = new List<LocalPressurePlayerSample>();
            foreach (GamePlayer player in GamePlayer.PlayerList)
            {
                string? code = player?.PlayerCode?.Trim();
                if (player is null || LocalPressureHostLifecyclePolicies.IsPlaceholderPlayerCode(code))
                    continue;
                list.Add(new LocalPressurePlayerSample(
                    code!, string.Equals(code, host, StringComparison.Ordinal), player.IsLocalPlayer, code!, string.Empty, string.Empty, player,
                    player.Connection is not null));
            }

            // Only the host is supported; any other player makes the census ambiguous.
            players = list;
            return list.Count == 1 && list[0].IsHostOwned ? LocalPressureReadStatus.Succeeded : LocalPressureReadStatus.Pending;
        }
        catch (Exception error)
        {
            _log($"Heat player read failed closed: {error.GetType().Name}.");
            return LocalPressureReadStatus.Failed;
        }
    }

    public void Dispose()
    {
        S1API.Lifecycle.GameLifecycle.OnLoadComplete -= OnLoadComplete;
        S1API.Lifecycle.GameLifecycle.OnSaveStart -= OnSaveStart;
    }

    private void OnLoadComplete() => _loads++;

    /// <summary>Raised after a save starts is counted, so heat can be written before the save completes.</summary>
    public event Action? SaveStarted;

    private void OnSaveStart()
    {
        _saves++;
        SaveStarted?.Invoke();
    }
}
