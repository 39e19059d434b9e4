namespace OrganizedCrime.Model;

/// <summary>
/// One player's heat. Tier is derived from Heat, so a stored tier can never disagree with the
/// points; CommittedCorrelations lets a repeated piece of evidence be refused instead of counted
/// twice.
/// </summary>
public sealed record LocalPressureState(
    string PlayerId,
    int Heat,
    double? LastEvidenceAtMinutes,
    double? DecayAnchorMinutes,
    long Revision,
    IReadOnlyList<string> CommittedCorrelations,
    string? LastAppliedRaidCoolingId)
{
    public LocalPressureTier Tier => LocalPressureRules.TierFor(Heat);

    public static LocalPressureState Empty(string playerId) =>
        new(playerId, 0, null, null, 0, Array.Empty<string>(), null);

    /// <summary>Records compare their lists by content, so a reloaded state equals the saved one.</summary>
    public bool Equals(LocalPressureState? other) =>
        other is not null &&
        PlayerId == other.PlayerId &&
        Heat == other.Heat &&
        Nullable.Equals(LastEvidenceAtMinutes, other.LastEvidenceAtMinutes) &&
        Nullable.Equals(DecayAnchorMinutes, other.DecayAnchorMinutes) &&
        Revision == other.Revision &&
        CommittedCorrelations.SequenceEqual(other.CommittedCorrelations) &&
        LastAppliedRaidCoolingId == other.LastAppliedRaidCoolingId;

    public override int GetHashCode() => HashCode.Combine(PlayerId, Heat, Revision);
}

/// <summary>
/// Pure heat rules: points per evidence reason, tier thresholds and decay. Heat is capped at
/// <see cref="MaxHeat"/> and decays one point per <see cref="DecayMinutesPerPoint"/> game minutes
/// once <see cref="QuietGraceMinutes"/> have passed since the last evidence.
/// </summary>
public static class LocalPressureRules
{
    public const int MaxHeat = 100;
    public const int NoticedAt = 25;
    public const int WatchedAt = 50;
    public const int CriticalAt = 75;
    public const double QuietGraceMinutes = 120d;
    public const double DecayMinutesPerPoint = 60d;
    /// <summary>Only this many correlation ids are kept; older ones can no longer repeat.</summary>
    public const int CorrelationMemory = 64;

    public static LocalPressureTier TierFor(int heat) => heat switch
    {
        >= CriticalAt => LocalPressureTier.Critical,
        >= WatchedAt => LocalPressureTier.Watched,
        >= NoticedAt => LocalPressureTier.Noticed,
        _ => LocalPressureTier.Quiet,
    };

    /// <summary>The lowest heat that reads as <paramref name="tier"/>.</summary>
    public static int FloorOf(LocalPressureTier tier) => tier switch
    {
        LocalPressureTier.Critical => CriticalAt,
        LocalPressureTier.Watched => WatchedAt,
        LocalPressureTier.Noticed => NoticedAt,
        _ => 0,
    };

    /// <summary>An arrest weighs most; a witnessed crime or curfew breach least.</summary>
    public static int PointsFor(LocalPressureReasonCode reason) => reason switch
    {
        LocalPressureReasonCode.WitnessedCrime => 10,
        LocalPressureReasonCode.ContrabandDiscovered => 20,
        LocalPressureReasonCode.Arrest => 30,
        LocalPressureReasonCode.ResistanceOrViolence => 25,
        LocalPressureReasonCode.PursuitEscalation => 15,
        LocalPressureReasonCode.EvadedPursuit => 20,
        LocalPressureReasonCode.VerifiedCurfewOrExposure => 10,
        _ => 0,
    };

    /// <summary>Adds the reason's points at <paramref name="nowMinutes"/> and remembers the correlation.</summary>
    public static LocalPressureState AddEvidence(
        LocalPressureState state, LocalPressureReasonCode reason, string correlationId, double? nowMinutes)
    {
        ArgumentNullException.ThrowIfNull(state);
        var correlations = state.CommittedCorrelations.Append(correlationId)
            .TakeLast(CorrelationMemory).ToArray();
        return state with
        {
            Heat = Math.Min(MaxHeat, state.Heat + PointsFor(reason)),
            LastEvidenceAtMinutes = nowMinutes ?? state.LastEvidenceAtMinutes,
            DecayAnchorMinutes = nowMinutes ?? state.DecayAnchorMinutes,
            CommittedCorrelations = correlations,
            Revision = state.Revision + 1,
        };
    }

    /// <summary>
    /// Takes whole points of decay earned since the anchor. The anchor only moves by the minutes
    /// actually spent, so a part-point carries over to the next call.
    /// </summary>
    public static LocalPressureState Decay(
        LocalPressureState state, double nowMinutes, bool inPursuit, out LocalPressureDecayPauseReason pause)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.Heat <= 0)
        {
            pause = LocalPressureDecayPauseReason.NoHeat;
            return state;
        }

        if (inPursuit)
        {
            pause = LocalPressureDecayPauseReason.ActivePursuit;
            return state;
        }

        double anchor = state.DecayAnchorMinutes ?? nowMinutes;
        if (!double.IsFinite(nowMinutes) || nowMinutes < anchor)
        {
            // A loaded older save or a clock jump back must not earn decay from the future.
            pause = LocalPressureDecayPauseReason.TimeRewound;
            return state;
        }

        if (state.LastEvidenceAtMinutes is double last && nowMinutes - last < QuietGraceMinutes)
        {
            pause = LocalPressureDecayPauseReason.QuietGrace;
            return state;
        }

        double start = state.LastEvidenceAtMinutes is double evidence
            ? Math.Max(anchor, evidence + QuietGraceMinutes)
            : anchor;
        double elapsed = nowMinutes - start;
        if (elapsed <= 0d)
        {
            pause = LocalPressureDecayPauseReason.NoElapsedTime;
            return state.DecayAnchorMinutes is null ? state with { DecayAnchorMinutes = nowMinutes } : state;
        }

        int points = (int)Math.Floor(elapsed / DecayMinutesPerPoint);
        if (points == 0)
        {
            pause = LocalPressureDecayPauseReason.NoWholePointAccrued;
            return state;
        }

        pause = LocalPressureDecayPauseReason.None;
        int taken = Math.Min(points, state.Heat);
        return state with
        {
            Heat = state.Heat - taken,
            DecayAnchorMinutes = start + points * DecayMinutesPerPoint,
            Revision = state.Revision + 1,
        };
    }
}
