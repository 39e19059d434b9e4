/*
 * Sends mod log messages to an information sink or a warning sink. Every message has leading
 * "[Organized Crime]" prefixes removed. Any message containing a failure term is raised to a
 * warning. While diagnostics are off, one repeating raid-entrance warning is throttled with
 * per-message counters, and FlushWarningSummaries reports the repeats not yet summarised.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
namespace OrganizedCrime.Runtime;

internal sealed class OcLoggingPolicy
{
    private const string Prefix = "[Organized Crime]";
    /// <summary>
    /// Terms match as case-insensitive substrings, so "Errors" or "is missing" also counts as a
    /// failure.
    /// </summary>
    private static readonly string[] FailureTerms =
    {
        "skipped", "unreadable", "quarantin", "blocked", "partial", "exception", "error", "invalid", "missing",
        "failed", "faulted", "threw", "could not", "refused", "rejected", "unavailable", "incomplete",
        "not fully cleaned", "remains partial", "did not pass", "timed out", "warning:", "ClockRewound",
        "was not written", "was not loaded", "was not primed", "was not persisted", "template fault"
    };
    private const string AggregatedWarningStart = "Chapter 3 raid entrance unavailable for ";
    private const string AggregatedWarningEnd = "; occupancy blocked, retrying every 30 seconds.";
    private readonly Action<string> _information;
    private readonly Action<string> _warning;
    private readonly ConcurrentDictionary<string, int> _warningCounts = new(StringComparer.Ordinal);

    internal OcLoggingPolicy(Action<string> information, Action<string> warning)
    {
        _information = information ?? throw new ArgumentNullException(nameof(information));
        _warning = warning ?? throw new ArgumentNullException(nameof(warning));
    }

    internal bool DiagnosticsEnabled { get; set; }
    /// <summary>
    /// Loops so stacked prefixes are all removed, e.g. "[Organized Crime] [Organized Crime] x"
    /// becomes "x".
    /// </summary>
    internal static string WithoutPrefix(string message)
    {
        while (message.StartsWith(Prefix, StringComparison.Ordinal)) message = message[Prefix.Length..].TrimStart();
        return message;
    }
    internal void Startup(string version)
    {
        _information($"v{version} ready; diagnostics={(DiagnosticsEnabled ? "on" : "off")} (OwnerQaKeys).");
    }
    internal void CommandResponse(string message)
    {
        _information(WithoutPrefix(message));
    }
    internal void Information(string message)
    {
        Write(message, warning: false);
    }
    internal void Warning(string message)
    {
        Write(message, warning: true);
    }
    internal void Diagnostic(string message)
    {
        if (DiagnosticsEnabled) _information(WithoutPrefix(message));
    }
    private void Write(string message, bool warning)
    {
        message = WithoutPrefix(message);
        if (warning || IsFailure(message)) { WriteWarning(message); return; }
        _information(message);
    }
    private void WriteWarning(string message)
    {
        // Only a message with both the exact start and the exact end is throttled. Each distinct
        // middle gets its own counter.
        if (!DiagnosticsEnabled
            && message.StartsWith(AggregatedWarningStart, StringComparison.Ordinal)
            && message.EndsWith(AggregatedWarningEnd, StringComparison.Ordinal))
        {
            var count = _warningCounts.AddOrUpdate(message, 1, (_, previous) => previous + 1);
            // Trace: count 1 is written, counts 2 to 9 are silent, count 10 reports 9 repeats, and
            // count 20 reports 10.
            if (count == 1) _warning(message); // immediate first occurrence
            else if (count % 10 == 0) Summary(message, count == 10 ? 9 : 10); // 9 at the tenth, then 10 per ten
            return;
        }
        _warning(message);
    }
    // Emits the repeats not yet summarised for each bucket and removes it.
    internal void FlushWarningSummaries()
    {
        // TryRemove claims each bucket once, even if another thread flushes at the same time.
        foreach (var item in _warningCounts)
            if (_warningCounts.TryRemove(item.Key, out var count))
            {
                // The remainder has not been summarised yet. Count 7 gives 6 repeats, since the
                // first was written. Count 23 gives 3, and count 10 gives 0.
                var repeated = count < 10 ? count - 1 : count % 10;
                if (repeated > 0) Summary(item.Key, repeated);
            }
    }
    private void Summary(string message, int repeated) => _warning($"Warning repeated {repeated} times: {message}");
    private static bool IsFailure(string message) => FailureTerms.Any(term => message.Contains(term, StringComparison.OrdinalIgnoreCase));
}
