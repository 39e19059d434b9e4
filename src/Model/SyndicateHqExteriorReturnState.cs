/*
 * Immutable record pairing two optional positions with a session Guid, a long load epoch and a
 * player id.
 */
using System;

namespace OrganizedCrime.Model;

public sealed record SyndicateHqExteriorReturnState(
    SyndicateHqVector3? CapturedPosition,
    SyndicateHqVector3? AccessPointPosition,
    Guid SessionEpoch,
    long LoadEpoch,
    string CanonicalPlayerId);
