using System.Security.Cryptography;
using System.Text;

namespace OrganizedCrime.Model;

/// <summary>
/// Picks empty dead drops for a job. The pick depends only on the set of empty drops and the
/// correlation id, never on list order, so a retried or reloaded job picks the same drops again.
/// </summary>
public static class Release1DeadDropSelection
{
    /// <summary>
    /// False when no drop is empty. Throws ArgumentException for a missing correlation id or a
    /// null candidate.
    /// </summary>
    public static bool TryChooseSingle(
        IReadOnlyList<Release1SmallCourtesyDropCandidate> drops,
        string? correlationId,
        out Release1SmallCourtesyDropCandidate? drop)
    {
        drop = null;
        var empty = EmptyDrops(drops, correlationId);
        if (empty.Length == 0)
            return false;
        drop = empty[Index(correlationId!, "single", empty.Length)];
        return true;
    }

    /// <summary>
    /// Two distinct empty drops: the first (pickup, legacy) and the second (handoff, syndicate).
    /// </summary>
    public static bool TryChoosePair(
        IReadOnlyList<Release1SmallCourtesyDropCandidate> drops,
        string? correlationId,
        out Release1SmallCourtesyDropCandidate? first,
        out Release1SmallCourtesyDropCandidate? second)
    {
        first = null;
        second = null;
        var empty = EmptyDrops(drops, correlationId);
        if (empty.Length < 2)
            return false;
        int a = Index(correlationId!, "first", empty.Length);
        // The second index is drawn from the remaining drops so the two never coincide.
        int b = Index(correlationId!, "second", empty.Length - 1);
        if (b >= a)
            b++;
        first = empty[a];
        second = empty[b];
        return true;
    }

    private static Release1SmallCourtesyDropCandidate[] EmptyDrops(
        IReadOnlyList<Release1SmallCourtesyDropCandidate> drops,
        string? correlationId)
    {
        ArgumentNullException.ThrowIfNull(drops);
        if (string.IsNullOrWhiteSpace(correlationId))
            throw new ArgumentException("A drop choice needs a correlation id.");
        if (drops.Any(d => d is null))
            throw new ArgumentException("Drop candidates cannot be null.");
        // Duplicated guids keep only their first entry, so a drop listed twice is not twice as
        // likely and can never be chosen as both halves of a pair.
        return drops
            .Where(d => d.IsEmpty)
            .GroupBy(d => d.Guid, StringComparer.Ordinal)
            .Select(g => g.First())
            .OrderBy(d => d.Guid, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// SHA-256 rather than string.GetHashCode, which is randomized per process.
    /// </summary>
    private static int Index(string correlationId, string salt, int count)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(correlationId + "|" + salt));
        return (int)(BitConverter.ToUInt32(hash, 0) % (uint)count);
    }
}
