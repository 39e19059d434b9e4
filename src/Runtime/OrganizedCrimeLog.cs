using System;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The mod-wide log hooks. The mod and the composition root point them at the logging policy at
/// start; until then, and in tests or partial hosts, each does nothing, so a caller never has to
/// check for null.
/// </summary>
public static class OrganizedCrimeLog
{
    /// <summary>
    /// Failures and anything the owner should see. A delegate, so callers can pass it on as a
    /// default log sink.
    /// </summary>
    public static Action<string> Warning { get; set; } = _ => { };

    /// <summary>
    /// One-line receipts of work done (stores written, officers spawned).
    /// </summary>
    public static Action<string> Receipt { get; set; } = _ => { };

    /// <summary>
    /// Where diagnostics go when set; the policy behind it shows them only with OwnerQaKeys on.
    /// </summary>
    public static Action<string>? DiagnosticSink { get; set; }

    /// <summary>
    /// Writes the counts of collapsed repeated warnings; run at save start and teardown.
    /// </summary>
    public static Action FlushWarningSummaries { get; set; } = () => { };

    /// <summary>
    /// The answer to an owner console command, written as plain information.
    /// </summary>
    public static Action<string> CommandResponse { get; set; } = _ => { };

    /// <summary>
    /// Routine QA-only detail. It goes to the diagnostic sink when one is set, otherwise to the
    /// caller's own log, otherwise nowhere.
    /// </summary>
    public static void Diagnostic(string message, Action<string>? fallback = null)
    {
        (DiagnosticSink ?? fallback)?.Invoke(message);
    }
}
