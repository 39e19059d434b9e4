/*
 * Result record for an identity check, built by Reject with a caller's reason or by Accept with
 * the matched door and fixed text.
 */
namespace OrganizedCrime.Model;

public sealed record SyndicateHqIdentityCheckResult(
    bool Accepted,
    string Reason,
    SyndicateHqDoorFingerprint Door)
{
    public static SyndicateHqIdentityCheckResult Reject(string reason)
    {
        // Door is null on rejection, so read Door only when Accepted is true.
        return new SyndicateHqIdentityCheckResult(false, reason, null!);
    }

    public static SyndicateHqIdentityCheckResult Accept(SyndicateHqDoorFingerprint door)
    {
        return new SyndicateHqIdentityCheckResult(
            true,
            "Exact Nightclub shell and door fingerprint matched.",
            door);
    }
}
