using System;
using System.Diagnostics;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Owner timing receipts: each lifecycle event and step runs through Measure, and any that takes at
/// least the threshold is reported, so a slow save or load can be traced to its step. A threshold
/// of 0 (the preference default) turns the receipts off.
/// </summary>
public sealed class OrganizedCrimeTimingReceipts
{
    private readonly Action<string> _sink;

    public OrganizedCrimeTimingReceipts(Action<string> sink, int thresholdMs)
    {
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        ThresholdMs = Math.Max(0, thresholdMs);
    }

    /// <summary>
    /// What every service holds until the composition root builds the configured receipts.
    /// </summary>
    public static OrganizedCrimeTimingReceipts Disabled { get; } = new(_ => { }, 0);

    public bool IsEnabled => ThresholdMs > 0;

    public int ThresholdMs { get; }

    /// <summary>
    /// Runs the body and lets its exception go on; the phase is reported even when the body threw,
    /// since a slow failure is worth seeing too.
    /// </summary>
    public void Measure(string phase, Action body)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (!IsEnabled)
        {
            body();
            return;
        }

        var watch = Stopwatch.StartNew();
        try
        {
            body();
        }
        finally
        {
            watch.Stop();
            if (watch.ElapsedMilliseconds >= ThresholdMs)
                _sink($"[Organized Crime] Timing receipt: {phase} took {watch.ElapsedMilliseconds} ms.");
        }
    }
}
