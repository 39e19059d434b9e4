/*
 * Declares data-only records for local pressure tracking: per-player samples, active evidence
 * snapshots, custody entry evidence and evidence write results, all compared by value.
 */
using System;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Callers that omit the last two arguments get a sample with no source player that counts as
/// connected.
/// </summary>
public readonly record struct LocalPressurePlayerSample(
    string PlayerId,
    bool IsHostOwned,
    bool IsLocalPlayer,
    string PlayerCode,
    string Region,
    string PropertyCode,
    object? SourcePlayer = null,
    bool HasConnection = true);

public readonly record struct LocalPressureActiveEvidenceSnapshot(
    Guid SessionEpoch,
    long LoadEpoch,
    string PlayerId,
    object? SupportedPlayer);

public sealed record CustodyEntryEvidence(
    string PlayerId,
    string CorrelationId,
    string Region,
    string PropertyCode);

public sealed record LocalPressureEvidenceWriteResult(
    bool Accepted,
    LocalPressureEvidenceWriteRejectReason RejectReason,
    LocalPressureState State,
    string Message);
