using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Decides whether a custody entry counts as evidence. It refuses an entry with no player, one
/// that arrives while no heat is active, one tagged with another epoch or player than the active
/// one, and a second entry while the player is still in custody; an accepted entry gets a
/// correlation id unique within its session and load.
/// </summary>
public sealed class CustodyEntryGate
{
    private readonly Dictionary<string, int> _entries = new(StringComparer.Ordinal);

    public CustodyEntryResult Evaluate(
        CustodyEntryOccurrence occurrence, LocalPressureActiveEvidenceSnapshot? active, bool existingCustody)
    {
        ArgumentNullException.ThrowIfNull(occurrence);
        CustodyEntryRejectReason reject =
            string.IsNullOrWhiteSpace(occurrence.PlayerId) ? CustodyEntryRejectReason.MissingIdentity
            : active is not { } snapshot ? CustodyEntryRejectReason.ConfirmationMissing
            : occurrence.SessionEpoch != snapshot.SessionEpoch || occurrence.LoadEpoch != snapshot.LoadEpoch ? CustodyEntryRejectReason.StaleEpoch
            : !string.Equals(occurrence.PlayerId, snapshot.PlayerId, StringComparison.Ordinal) ? CustodyEntryRejectReason.PlayerMismatch
            : existingCustody ? CustodyEntryRejectReason.ExistingCustody
            : CustodyEntryRejectReason.None;
        if (reject != CustodyEntryRejectReason.None)
            return new CustodyEntryResult(false, reject, string.Empty, occurrence);
        string key = $"{occurrence.PlayerId}-{occurrence.SessionEpoch:N}-e{occurrence.LoadEpoch}";
        int entry = _entries.TryGetValue(key, out int count) ? count + 1 : 1;
        _entries[key] = entry;
        return new CustodyEntryResult(true, CustodyEntryRejectReason.None, $"custody-{key}-n{entry}", occurrence);
    }
}

/// <summary>
/// Carries a custody entry from the game patch to heat: the gate judges it, then the writer
/// applies it as Arrest evidence. A writer that refuses a repeated correlation shows up as
/// AlreadyCommitted.
/// </summary>
public sealed class PoliceCustodyEvidenceBridge : IDisposable
{
    private readonly CustodyEntryGate _gate;
    private readonly ILocalPressureCustodyEvidenceWriter _writer;
    private readonly Action<string> _warn;
    private bool _disposed;

    public PoliceCustodyEvidenceBridge(CustodyEntryGate gate, ILocalPressureCustodyEvidenceWriter writer, Action<string> warn)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
    }

    /// <summary>The patch's entry point: tags the entry with the active epochs and passes it on.</summary>
    public CustodyEntryResult? OnPlayerTakenIntoCustody(string? playerId, string propertyCode, bool existingCustody)
    {
        if (_disposed)
            return null;
        bool active = _writer.TryGetActiveEvidenceSnapshot(out var snapshot);
        return OnCustodyEntered(
            new CustodyEntryOccurrence(playerId ?? string.Empty, snapshot.SessionEpoch, snapshot.LoadEpoch, string.Empty, propertyCode ?? string.Empty),
            existingCustody,
            active ? snapshot : null);
    }

    public CustodyEntryResult? OnCustodyEntered(
        CustodyEntryOccurrence occurrence, bool existingCustody, LocalPressureActiveEvidenceSnapshot? active)
    {
        if (_disposed)
            return null;
        CustodyEntryResult result = _gate.Evaluate(occurrence, active, existingCustody);
        if (result.Accepted)
        {
            var write = _writer.TryApplyCustodyEvidence(
                new CustodyEntryEvidence(occurrence.PlayerId, result.CorrelationId, occurrence.Region, occurrence.PropertyCode),
                occurrence.SessionEpoch,
                occurrence.LoadEpoch);
            if (!write.Accepted)
            {
                result = result with
                {
                    Accepted = false,
                    RejectReason = write.RejectReason switch
                    {
                        LocalPressureEvidenceWriteRejectReason.DuplicateCorrelation => CustodyEntryRejectReason.AlreadyCommitted,
                        LocalPressureEvidenceWriteRejectReason.NotActive => CustodyEntryRejectReason.ConfirmationMissing,
                        LocalPressureEvidenceWriteRejectReason.MissingPlayer => CustodyEntryRejectReason.MissingIdentity,
                        _ => CustodyEntryRejectReason.StaleEpoch,
                    },
                };
            }
        }

        if (!result.Accepted)
            _warn($"Custody entry for '{occurrence.PlayerId}' refused: {result.RejectReason}.");
        return result;
    }

    public void Dispose() => _disposed = true;
}
