namespace OrganizedCrime.Model;

/// <summary>
/// The terms of one Room With No Name attempt, frozen when it is accepted: the product and
/// packaging, the legacy drop the consignment is collected from, the Syndicate drop it goes to,
/// and how long it must sit in the HQ hold room.
/// </summary>
public sealed record Release1RoomWithNoNameAssignment(
    string MissionKey,
    int Attempt,
    Release1RoomWithNoNameAssignmentMode Mode,
    string AuthorizationCorrelationId,
    string ProductId,
    string ProductName,
    string PackagingId,
    string PackagingName,
    int Quantity,
    string LegacyDropGuid,
    string LegacyDropName,
    string LegacyDropDescription,
    double LegacyX,
    double LegacyY,
    double LegacyZ,
    string SyndicateDropGuid,
    string SyndicateDropName,
    string SyndicateDropDescription,
    double SyndicateX,
    double SyndicateY,
    double SyndicateZ,
    string HoldRoomId,
    int HoldHours,
    int DeadlineGameMinutes,
    double RewardMultiplier)
{
    /// <summary>
    /// Throws ArgumentException for terms a saved story must never carry.
    /// </summary>
    public void Validate()
    {
        Release1AssignmentRules.RequireHeader(MissionKey, "release1.room-with-no-name", Attempt, AuthorizationCorrelationId);
        Release1AssignmentRules.RequireGoods(ProductId, ProductName, PackagingId, PackagingName, Quantity);
        Release1AssignmentRules.RequireDrop(LegacyDropGuid, LegacyDropName, LegacyDropDescription, LegacyX, LegacyY, LegacyZ);
        Release1AssignmentRules.RequireDrop(SyndicateDropGuid, SyndicateDropName, SyndicateDropDescription, SyndicateX, SyndicateY, SyndicateZ);
        if (string.Equals(LegacyDropGuid, SyndicateDropGuid, StringComparison.Ordinal))
            throw new ArgumentException("Room With No Name needs two different drops.");
        if (string.IsNullOrWhiteSpace(HoldRoomId) || HoldHours <= 0 || DeadlineGameMinutes <= 0
            || !double.IsFinite(RewardMultiplier) || RewardMultiplier <= 0d)
            throw new ArgumentException("Room With No Name hold terms were invalid.");
    }
}

/// <summary>
/// The terms of one Short Notice attempt: the product, the drop and, except for a recovery, the
/// game-minute deadline.
/// </summary>
public sealed record Release1ShortNoticeAssignment(
    string MissionKey,
    int Attempt,
    Release1ShortNoticeAssignmentMode Mode,
    string AuthorizationCorrelationId,
    string ProductId,
    string ProductName,
    string PackagingId,
    string PackagingName,
    int Quantity,
    string DropGuid,
    string DropName,
    string DropDescription,
    double X,
    double Y,
    double Z,
    double? DeadlineGameMinutes,
    double RewardMultiplier,
    Release1ShortNoticeValueConvention ValueConvention)
{
    /// <summary>
    /// A make-good asks for more than the first attempt; a recovery asks for the original amount
    /// again.
    /// </summary>
    public static int QuantityFor(Release1ShortNoticeAssignmentMode mode) => mode switch
    {
        Release1ShortNoticeAssignmentMode.Primary => 10,
        Release1ShortNoticeAssignmentMode.MakeGood => 15,
        Release1ShortNoticeAssignmentMode.Recovery => 10,
        _ => throw new ArgumentException("Unknown Short Notice mode.")
    };

    public void Validate()
    {
        Release1AssignmentRules.RequireHeader(MissionKey, "release1.short-notice", Attempt, AuthorizationCorrelationId);
        Release1AssignmentRules.RequireGoods(ProductId, ProductName, PackagingId, PackagingName, Quantity);
        Release1AssignmentRules.RequireDrop(DropGuid, DropName, DropDescription, X, Y, Z);
        if (Quantity != QuantityFor(Mode))
            throw new ArgumentException("Short Notice quantity did not match its mode.");
        // Only a recovery runs without a deadline.
        if ((Mode == Release1ShortNoticeAssignmentMode.Recovery) != (DeadlineGameMinutes is null)
            || DeadlineGameMinutes is double d && (!double.IsFinite(d) || d <= 0d))
            throw new ArgumentException("Short Notice deadline did not match its mode.");
        if (!double.IsFinite(RewardMultiplier) || RewardMultiplier <= 0d || !Enum.IsDefined(ValueConvention))
            throw new ArgumentException("Short Notice reward terms were invalid.");
    }
}

/// <summary>
/// Checks shared by every mission assignment.
/// </summary>
internal static class Release1AssignmentRules
{
    internal static void RequireHeader(string missionKey, string expectedKey, int attempt, string correlationId)
    {
        if (!string.Equals(missionKey, expectedKey, StringComparison.Ordinal) || attempt < 1
            || string.IsNullOrWhiteSpace(correlationId))
            throw new ArgumentException($"Assignment for {expectedKey} had an invalid key, attempt or correlation.");
    }

    internal static void RequireGoods(string productId, string productName, string packagingId, string packagingName, int quantity)
    {
        if (string.IsNullOrWhiteSpace(productId) || string.IsNullOrWhiteSpace(productName)
            || string.IsNullOrWhiteSpace(packagingId) || string.IsNullOrWhiteSpace(packagingName) || quantity < 1)
            throw new ArgumentException("Assignment goods were incomplete.");
    }

    internal static void RequireDrop(string guid, string name, string description, double x, double y, double z)
    {
        if (string.IsNullOrWhiteSpace(guid) || string.IsNullOrWhiteSpace(name) || description is null
            || !double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
            throw new ArgumentException("Assignment drop was incomplete.");
    }
}
