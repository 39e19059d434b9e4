/*
 * Immutable outcome record whose constructor rejects a blank correlation id or reason; State and
 * Diagnostics are stored as given.
 */
namespace OrganizedCrime.Runtime;

/// <summary>Outcome of a native law response, with its correlation id and reason.</summary>
public sealed record NativeLawResponseResult(
    NativeLawResponseResultState State, string CorrelationId, string Reason, NativeLawResponseDiagnostics Diagnostics = null)
    : System.IEquatable<NativeLawResponseResult>
{
    public string CorrelationId { get; } = Required(CorrelationId, nameof(CorrelationId));

    public string Reason { get; } = Required(Reason, nameof(Reason));

    /// <summary>
    /// Returns the value unchanged if it has any non-whitespace character; null, empty or
    /// whitespace-only input throws ArgumentException naming the property.
    /// </summary>
    private static string Required(string value, string name)
    {
        if (!string.IsNullOrWhiteSpace(value))
            return value;

        throw new System.ArgumentException("Value is required.", name);
    }
}
