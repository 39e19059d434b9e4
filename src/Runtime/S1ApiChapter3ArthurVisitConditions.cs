using System;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The visit conditions behind <see cref="IChapter3ArthurVisitConditions"/>. Each read asks
/// the player exposure reader whether the player is on foot, outdoors and clear of pursuit; the
/// visit is clear only when all three hold.
/// </summary>
public sealed class S1ApiChapter3ArthurVisitConditions : IChapter3ArthurVisitConditions
{
    private readonly Action<string> _warn;
    private readonly IChapter3PlayerExposureReader _exposure;
    private bool _disposed;

    /// <param name="warn">The owner's single named-exception boundary.</param>
    /// <param name="exposure">Optional exposure seam; defaults to the real S1API reader.</param>
    public S1ApiChapter3ArthurVisitConditions(Action<string> warn, IChapter3PlayerExposureReader? exposure = null)
    {
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
        _exposure = exposure ?? new S1ApiChapter3PlayerExposureReader(warn);
    }

    /// <remarks>
    /// This accessor fails closed by design: an unreadable player or exposure read folds into a
    /// blocked evaluation.
    /// </remarks>
    public bool TryRead(out Chapter3ArthurVisitConditions conditions)
    {
        // Starts blocked with all three signals false, so every early return reports a blocked
        // visit.
        conditions = Chapter3ArthurVisitConditions.Blocked(false, false, false, "the visit conditions were unreadable.");
        if (_disposed)
        {
            return false;
        }

        try
        {
            if (_exposure.TryRead(out Chapter3PlayerExposure exposure) == false)
            {
                // Keeps the reader's own detail, so the log says why exposure was unreadable.
                conditions = Chapter3ArthurVisitConditions.Blocked(false, false, false, exposure.Detail);
                return false;
            }

            // A null pursuit level, when crime data is missing, is not equal to 0. Unknown pursuit
            // therefore counts as not clear.
            bool pursuitClear = exposure.PursuitLevel == 0;
            // All three must hold. Blocked results carry the individual signals, so the caller can
            // see which one failed.
            conditions = exposure.OnFoot && exposure.Outdoors && pursuitClear
                ? Chapter3ArthurVisitConditions.Clear("on foot, outdoors, clear of pursuit")
                : Chapter3ArthurVisitConditions.Blocked(exposure.OnFoot, exposure.Outdoors, pursuitClear, exposure.Detail);
            return true;
        }
        catch (Exception exception)
        {
            _warn($"Chapter 3 Arthur visit conditions failed closed: {exception.GetType().Name}.");
            conditions = Chapter3ArthurVisitConditions.Blocked(false, false, false, "the visit conditions threw.");
            return false;
        }
    }

    /// <summary>
    /// After this, every read returns false with the blocked default.
    /// </summary>
    public void Dispose() => _disposed = true;
}
