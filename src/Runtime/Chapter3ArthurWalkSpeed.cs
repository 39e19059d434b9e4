namespace OrganizedCrime.Runtime;

/// <summary>
/// Decides what his movement speed should be while a walk is running and returns it to native when it is not.
/// Kept off the main-thread adapter so the arithmetic and the reporting are checked without a game frame: the adapter
/// reads the control and passes it here, and the speed it sets is read back rather than assumed.
/// </summary>
public static class Chapter3ArthurWalkSpeed
{
    /// <summary>
    /// Applies the walk speed and returns the line to report, or an empty string when there is nothing to
    /// report.
    /// </summary>
    public static string BeginWalk(IChapter3ArthurSpeedControl control, bool isSpawned)
    {
        if (!isSpawned || control == null)
        {
            return string.Empty;
        }

        // Removed first so the baseline is read from the native speed rather than a boost still held from the last
        // walk.
        control.TryRemoveBoost();

        // Speeds are read only after the boost is removed; an unusable walk speed leaves him at
        // native speed with the boost already gone.
        if (!control.TryReadSpeeds(out var walkSpeed, out var currentSpeed) || !IsUsableBaseline(walkSpeed))
        {
            return "walk speed left native: no usable baseline.";
        }

        // A 35% boost over the native walk speed: a native 2.0 m/s becomes 2.7 m/s.
        var boosted = walkSpeed * OrganizedCrime.Model.Chapter3ArthurTuning.VisitWalkSpeedFactor;
        if (!control.TryAddBoost(boosted, out var confirmed))
        {
            return "walk speed left native: the boost refused.";
        }

        // Reports the speed the control confirmed, not the computed one, so a clamped boost shows
        // as it was applied.
        return $"Arthur walk speed: {currentSpeed:0.00} -> {confirmed:0.00} m/s (x{OrganizedCrime.Model.Chapter3ArthurTuning.VisitWalkSpeedFactor:0.00}).";
    }

    /// <summary>
    /// Ends the boost at whichever state the walk ended in. Never attempted unless the actor is actually
    /// spawned.
    /// </summary>
    public static void EndWalk(IChapter3ArthurSpeedControl control, bool isSpawned)
    {
        if (!isSpawned || control == null)
        {
            return;
        }

        // Removing the boost is attempted whether or not BeginWalk applied one.
        control.TryRemoveBoost();
    }

    /// <summary>
    /// The line the come walk is measured by: distance over the time it took.
    /// </summary>
    public static string DescribeArrival(float distanceMetres, float elapsedSeconds)
    {
        // Written as a negated comparison so NaN, zero and negative times all take this branch and
        // never divide.
        if (!(elapsedSeconds > 0f))
        {
            return $"come walk covered {distanceMetres:0.0} m in no measurable time.";
        }

        var speed = distanceMetres / elapsedSeconds;
        return $"come walk averaged {speed:0.00} m/s over {distanceMetres:0.0} m in {elapsedSeconds:0.0} s.";
    }

    /// <summary>
    /// Finite and positive: a read that faulted, ran zero or went negative is refused rather than boosted from.
    /// </summary>
    private static bool IsUsableBaseline(float baseline)
        => float.IsFinite(baseline) && baseline > 0f;
}
