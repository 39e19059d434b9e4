using OrganizedCrime.Core.Persistence;
using OrganizedCrime.Model;

namespace OrganizedCrime.Persistence;

/// <summary>
/// Pure-data wrapper that the repository reads/writes as JSON. The
/// schema-version field is inherited from <see cref="SidecarEnvelope"/>;
/// the State field carries the Chapter 3 state model. Kept separate from
/// the state type so a future schema migration can keep the envelope
/// shape stable while replacing the state model in place.
/// </summary>
public sealed record Chapter3SaveEnvelope(int SchemaVersion, Chapter3State State)
    : SidecarEnvelope(SchemaVersion)
{
    /// <summary>
    /// CreateEmpty yields schema version 20 with a null State despite the non-nullable type, so
    /// readers must null-check State before use.
    /// </summary>
    public static Chapter3SaveEnvelope CreateEmpty() =>
        new(Chapter3SaveCodec.CurrentSchemaVersion, State: null!);
}
