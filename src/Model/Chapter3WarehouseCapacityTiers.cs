namespace OrganizedCrime.Model;

/// <summary>
/// Pure Chapter 3 warehouse capacity tier model: slot capacity and unlock
/// threshold per tier.
/// </summary>
public static class Chapter3WarehouseCapacityTiers{
 /// <summary>Smallest supported capacity tier (identity tier: 12 usable slots).</summary>
 public const int MinTier=1;
 /// <summary>Largest supported capacity tier.</summary>
 public const int MaxTier=3;
 /// <summary>Slot capacity of tier 1.</summary>
 public const int Tier1Capacity=12;
 /// <summary>
 /// Slot capacity for a tier (1..3). Tier 1 == 12.
 /// </summary>
 public static int CapacityForTier(int tier)=>tier switch{
  MinTier=>Tier1Capacity,
  2=>16,
  MaxTier=>20,
  _=>throw new System.ArgumentOutOfRangeException(nameof(tier),$"Chapter 3 warehouse capacity tier was unknown: {tier}.")
 };
 /// <summary>Completed-demand threshold for tier availability (tier 1 is always available; tier 2 at 1 demand; tier 3 at 3).</summary>
 public static int UnlockThresholdForTier(int tier)=>tier switch{
  MinTier=>0,
  2=>1,
  MaxTier=>3,
  _=>throw new System.ArgumentOutOfRangeException(nameof(tier),$"Chapter 3 warehouse capacity tier was unknown: {tier}.")
 };
 /// <summary>
 /// Callers check with this before CapacityForTier and UnlockThresholdForTier, which throw outside
 /// 1..3.
 /// </summary>
 public static bool IsValidTier(int tier)=>tier is >=MinTier and <=MaxTier;
 /// <summary>
 /// The tier a player may *purchase* from the current ladder tier once the
 /// next unlock threshold is met, or <c>null</c> when nothing is on offer:
 /// the story purchase has not been made (<paramref name="storyPurchased"/> false), the
 /// ladder is already at <see cref="MaxTier"/>, or the demand count has not
 /// reached the next threshold yet.
 /// </summary>
 public static int? OpenOfferTier(bool storyPurchased,int tier,int demandsCompleted)=>!storyPurchased||!IsValidTier(tier)||tier>=MaxTier||demandsCompleted<0?null:UnlockThresholdForTier(tier+1) is var threshold&&demandsCompleted>=threshold?tier+1:null;
}
