/*
 * Immutable records that pair an occurrence's identifying fields with an accepted flag, a reject
 * reason and a correlation id.
 */
namespace OrganizedCrime.Model;

public sealed record CustodyEntryOccurrence(
    string PlayerId,
    Guid SessionEpoch,
    long LoadEpoch,
    string Region,
    string PropertyCode);

public sealed record CustodyEntryResult(
    bool Accepted,
    CustodyEntryRejectReason RejectReason,
    string CorrelationId,
    CustodyEntryOccurrence Occurrence);
