using System.Security.Cryptography;
using System.Text;

namespace OrganizedCrime.Model;

/// <summary>
/// One story step asked of the runtime. The session and load epochs tie it to the load it was
/// made in, so a command from a dead session is refused; the receipt makes a replay idempotent.
/// Only a mission completion carries a timing, and only a primary acceptance carries terms.
/// </summary>
public sealed record Release1StoryCommand(
    Guid SessionEpoch,
    long LoadEpoch,
    string PlayerId,
    string MissionKey,
    int Attempt,
    Release1TransitionKind TransitionKind,
    string ReceiptId,
    string CorrelationId,
    string? TermsVersion)
{
    public Release1CompletionTiming? CompletionTiming { get; init; }
}

/// <summary>
/// The correlation id of a story step, derived only from what the step is, so the same step asked
/// twice gets the same id and a replay can be recognized.
/// </summary>
public readonly record struct Release1LogicalCorrelation(string Value)
{
    public static Release1LogicalCorrelation Create(
        string playerId,
        string missionKey,
        int attempt,
        Release1TransitionKind kind,
        string receiptId)
    {
        var text = string.Join(
            "|",
            playerId,
            missionKey,
            attempt.ToString(System.Globalization.CultureInfo.InvariantCulture),
            kind.ToString(),
            receiptId);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return new Release1LogicalCorrelation("r1-" + Convert.ToHexString(hash, 0, 16).ToLowerInvariant());
    }
}
