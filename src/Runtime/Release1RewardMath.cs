/*
 * Quotes a reward as delivered value times a multiplier (1.25 by default), rounded to whole
 * dollars with halves going up, e.g. 10 × 1.25 = 12.5 → 13. NaN, infinity, negative values, a
 * non-positive multiplier or overflow give null.
 */
using System;

namespace OrganizedCrime.Runtime;

public static class Release1RewardMath
{
    private static readonly decimal DefaultRewardMultiplier = 1.25m;

    public static float? QuoteWholeDollars(float deliveredValue)
    {
        return QuoteWholeDollars(deliveredValue, DefaultRewardMultiplier);
    }

    public static float? QuoteWholeDollars(float deliveredValue, decimal multiplier)
    {
        if (!float.IsFinite(deliveredValue) || deliveredValue < 0f || multiplier <= 0m)
        {
            return null;
        }
        try
        {
            // Converting an out-of-range float to decimal, or an oversized product, throws
            // OverflowException, which is caught below.
            return (float)Math.Round(
                (decimal)deliveredValue * multiplier,
                0,
                MidpointRounding.AwayFromZero);
        }
        catch (OverflowException)
        {
            return null;
        }
    }
}
