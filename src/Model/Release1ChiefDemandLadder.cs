namespace OrganizedCrime.Model;

/// <summary>Round-based demand ladder: twenty-five, then thirty, then capped at thirty-five thousand dollars.</summary>
public static class Release1ChiefDemandLadder
{
    public const int Cap = 35000;

    /// <summary>
    /// Rounds at or below 1 pay 25000; every round from 3 on pays Cap.
    /// </summary>
    public static int For(int round) => round switch
    {
        <= 1 => 25000,
        2 => 30000,
        _ => Cap,
    };
}
