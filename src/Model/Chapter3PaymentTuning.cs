/*
 * Holds chapter 3 payment and warehouse price constants. CapacityPriceForTier prices only tiers 2
 * and 3 and throws for any other tier, tier 1 included.
 */
namespace OrganizedCrime.Model;

public static class Chapter3PaymentTuning
{
    public const int MaximumPayment = 250_000;
    public const int WarehousePrice = 300_000;
    public const int WarehouseCapacityTier2Price = 50_000;
    public const int WarehouseCapacityTier3Price = 100_000;
    public static int CapacityPriceForTier(int tier) => tier switch
    {
        2 => WarehouseCapacityTier2Price,
        3 => WarehouseCapacityTier3Price,
        _ => throw new ArgumentOutOfRangeException(
            nameof(tier),
            $"Chapter 3 warehouse capacity tier has no price: {tier}."),
    };
}
