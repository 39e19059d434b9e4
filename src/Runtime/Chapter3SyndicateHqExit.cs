using System;

namespace OrganizedCrime.Runtime;

// The best-effort exit from the Syndicate HQ that a beating has to take before the player can be moved:
// the world's own exit, or nothing. A refused or failed exit changes nothing and reports why.
public sealed class Chapter3SyndicateHqExit : IChapter3BeatingHq
{
    private readonly Func<bool> _playerInsideHq;
    private readonly Func<bool> _tryExit;

    // playerInsideHq reports whether the player is inside the HQ; tryExit runs the world's exit and reports
    // whether it went through. Neither may be null.
    public Chapter3SyndicateHqExit(Func<bool> playerInsideHq, Func<bool> tryExit)
    {
        _playerInsideHq = playerInsideHq ?? throw new ArgumentNullException(nameof(playerInsideHq));
        _tryExit = tryExit ?? throw new ArgumentNullException(nameof(tryExit));
    }

    public bool PlayerInsideHq
    {
        get
        {
            // A throwing check counts as outside, so a broken check never blocks the beating.
            try
            {
                return _playerInsideHq();
            }
            catch
            {
                return false;
            }
        }
    }

    public bool TryExit(out string reason)
    {
        // This reason is always replaced below; each outcome sets its own.
        reason = "the HQ exit did not run.";

        try
        {
            if (_tryExit())
            {
                reason = "left the HQ through its own exit.";
                return true;
            }

            reason = "the HQ service refused the exit.";
            return false;
        }
        catch (Exception exception)
        {
            // Only the exception's type name is kept in the reason, not its message.
            reason = "the HQ exit threw " + exception.GetType().Name + ".";
            return false;
        }
    }
}
