namespace OrganizedCrime.Model;

/// <summary>
/// Station progress as elapsed work, the same measure the other stations report directly. A
/// cauldron only tells its total and remaining cook time, so its elapsed time is derived here.
/// </summary>
public static class Release1ProductionStationProgress
{
    /// <summary>
    /// Elapsed cook time, never negative; 0 when the cauldron is not cooking. For example a cook
    /// of 360 with 120 remaining gives 240.
    /// </summary>
    public static int CauldronProgress(int cookTime, int remainingCookTime, bool cooking)
        => cooking ? Math.Max(0, cookTime - Math.Max(0, remainingCookTime)) : 0;
}
