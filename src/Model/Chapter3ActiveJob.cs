/*
 * Immutable record of an accepted job: ids, type, reward, day window, extension flag and optional
 * type-specific details.
 */
namespace OrganizedCrime.Model;

public sealed record Chapter3ActiveJob(
    int JobId,
    int OfferId,
    Chapter3JobType JobType,
    int Reward,
    int AcceptedDay,
    int DeadlineDay,
    bool ExtensionUsed,
    Chapter3DeadDropDelivery? Delivery = null,
    Chapter3PackageRecovery? Recovery = null,
    double? AcceptedGameMinutes = null,
    double? ExpiresGameMinutes = null)
{
    /// <summary>
    /// Outside the positional constructor; set these with an initializer or a with expression.
    /// </summary>
    internal Chapter3StorageRun? StorageRun { get; init; }
    internal Chapter3CashMovement? CashMovement { get; init; }
    internal Chapter3Shutdown? Shutdown { get; init; }
}
