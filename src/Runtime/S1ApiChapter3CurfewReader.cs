using System;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The curfew read behind <see cref="IChapter3CurfewReader"/>, through
/// <see cref="S1API.Law.CurfewManager"/>.<see cref="S1API.Law.CurfewManager.IsCurrentlyActive"/>.
/// Fail-closed: a terminal <c>false</c> with a logged line when the accessor throws.
/// </summary>
public sealed class S1ApiChapter3CurfewReader : IChapter3CurfewReader
{
    private readonly System.Action<string> _warn;
    private bool _disposed;

    /// <param name="warn">The owner's single named-exception boundary.</param>
    public S1ApiChapter3CurfewReader(System.Action<string> warn)
    {
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
    }

    public bool TryReadActive(out bool active)
    {
        // false doubles as the value on every failure path, so callers must check the return value
        // rather than trust the value of active.
        active = false;
        if (_disposed)
        {
            return false;
        }

        try
        {
            // A thrown read returns false and logs once. The value stays false and is not retried
            // here.
            active = global::S1API.Law.CurfewManager.IsCurrentlyActive;
            return true;
        }
        catch (Exception exception)
        {
            _warn($"Chapter 3 curfew read failed closed: {exception.GetType().Name}.");
            active = false;
            return false;
        }
    }

    public void Dispose() => _disposed = true;
}
