using System;

namespace OrganizedCrime.Model;

/// <summary>
/// A correlation id and the game revision at the moment the receipt was made.
/// </summary>
public sealed record Chapter3PresentationReceipt(string CorrelationId, long Revision)
{
    /// <summary>Prefix of every correlation id this agreement hands out — <c>oc11-ch3/v1/…</c>.</summary>
    public const string Prefix = "oc11-ch3/v1/";

    /// <summary>Build the correlation id for a player and one of their agreements.</summary>
    public static string Correlation(string playerId, string scope) =>
        Prefix + playerId + "/" + scope;

    /// <summary>
    /// Parse a correlation id back into the player id and scope it was built from. Anything that was
    /// not produced with this agreement's prefix returns false.
    /// </summary>
    public static bool TryParse(string correlationId, out string playerId, out string scope)
    {
        // Outs are set to empty before any early return so a false result never leaves them
        // unassigned.
        playerId = string.Empty;
        scope = string.Empty;
        if (string.IsNullOrWhiteSpace(correlationId) ||
            !correlationId.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // Only the first slash after the prefix splits, so a scope may itself contain slashes,
        // while a player id never can.
        var remainder = correlationId.Substring(Prefix.Length);
        // remainder is "<playerId>/<scope>"
        var split = remainder.IndexOf('/');
        // Rejects an empty player id (slash at index 0), an empty scope (trailing slash) and a
        // missing slash (-1).
        if (split <= 0 || split == remainder.Length - 1)
        {
            return false;
        }

        playerId = remainder.Substring(0, split);
        scope = remainder.Substring(split + 1);
        return true;
    }
}
