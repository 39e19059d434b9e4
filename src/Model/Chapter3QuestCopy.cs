/*
 * Supplies the Chapter 3 quest's fixed keys and text, per-job cash waypoint scope strings, and
 * quest-line templates that swap blank names for generic wording. Its two overloads report whether
 * a delivery or recovery has finite coordinates that can be placed on the map. Each member is a
 * pure function of its arguments, so no call order or shared state is involved.
 */
using System.Diagnostics.CodeAnalysis;

namespace OrganizedCrime.Model;

/// <summary>
/// Runtime copy for the Chapter 3 quest, mail, email links and timed POI
/// towers.
/// </summary>
public static class Chapter3QuestCopy
{
    public const string QuestKey = "chapter3.job";
    public const string QuestTitle = "Family Work";
    public const string QuestDescription = "Jobs for the family, through Nell.";

    /// <summary>
    /// Money waypoint scopes, single source for the deposit and payment
    /// towers of a job.
    /// </summary>
    internal static string CashDepositScope(int jobId) => $"chapter3.cash:{jobId}:deposit";
    /// <summary>
    /// Deposit and payment scopes differ only in their suffix, so job 7 yields
    /// "chapter3.cash:7:deposit" and "chapter3.cash:7:payment", one pair per job id.
    /// </summary>
    internal static string CashPaymentScope(int jobId) => $"chapter3.cash:{jobId}:payment";

    /// <summary>
    /// NotNullWhen(true) lets callers use the delivery without a further null check after a true
    /// result. NaN or infinity on any axis gives false.
    /// </summary>
    public static bool HasMappablePosition([NotNullWhen(true)] Chapter3DeadDropDelivery? delivery) =>
        delivery is not null
        && double.IsFinite(delivery.DropX)
        && double.IsFinite(delivery.DropY)
        && double.IsFinite(delivery.DropZ);

    /// <summary>
    /// A recovery is mappable only when both its pickup and its handoff points are finite on every
    /// axis.
    /// </summary>
    public static bool HasMappablePosition([NotNullWhen(true)] Chapter3PackageRecovery? recovery) =>
        recovery is not null
        && double.IsFinite(recovery.Pickup.X)
        && double.IsFinite(recovery.Pickup.Y)
        && double.IsFinite(recovery.Pickup.Z)
        && double.IsFinite(recovery.Handoff.X)
        && double.IsFinite(recovery.Handoff.Y)
        && double.IsFinite(recovery.Handoff.Z);

    public static string DeadDropEntryText(int brickCount, string? productName, string? dropName)
    {
        // Null, empty or whitespace names fall back to generic words, so DeadDropEntryText(5,
        // null, " ") gives "Drop 5 bricks of your best product at the drop".
        var product = string.IsNullOrWhiteSpace(productName) ? "your best product" : productName;
        var drop = string.IsNullOrWhiteSpace(dropName) ? "the drop" : dropName;
        return $"Drop {brickCount} bricks of {product} at {drop}";
    }

    public static string RecoveryPickupEntryText(string? pickupName)
    {
        var pickup = string.IsNullOrWhiteSpace(pickupName) ? "the drop" : pickupName;
        return $"Pick up the package at {pickup}";
    }

    public static string DemandEntryTitle(int quantity, string? productName)
    {
        var product = string.IsNullOrWhiteSpace(productName) ? "product" : productName;
        return $"Family demand: {quantity} {product}";
    }

    public static string DemandMadeLine(int freshCount, int quantity) =>
        $"Made in the warehouse: {freshCount}/{quantity}";

    public static string DemandHandedLine(int delivered, int quantity) =>
        $"Hand over at the HQ family locker (back of the row nearest Arthur's desk): {delivered}/{quantity}";

    /// <summary>
    /// N0 formats the price with group separators and no decimals under the current culture, so
    /// 25000 becomes $25,000 in English cultures.
    /// </summary>
    public static string WarehouseCapacityOfferLine(int capacity, int price) =>
        $"Warehouse expansion: {capacity} staff for ${price:N0} (reply to Nell)";

    public static string ProtectionLine(int chapterDay) =>
        $"Campbell's protection: until day {chapterDay}";

    public static string RecoveryHandoffEntryText(string? handoffName)
    {
        var handoff = string.IsNullOrWhiteSpace(handoffName) ? "the drop" : handoffName;
        return $"Bring it to {handoff}";
    }
}
