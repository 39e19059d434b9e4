using System;

namespace OrganizedCrime.Core.Scheduling;

/// <summary>
/// Deduplicates repeated samples from the same game-clock instant. A newly
/// loaded state supplies a fresh revision even when its clock has the same
/// absolute minute.
/// </summary>
public sealed class GameHourGate
{
    private long _lastRevision = -1;
    private double? _lastGameMinute;

    public bool TryPass(double? totalMinutes, long revision)
    {
        // An unknown clock always passes and drops the remembered minute, so the next known sample
        // passes too.
        if (totalMinutes is not { } t)
        {
            _lastGameMinute = null;
            _lastRevision = revision;
            return true;
        }

        // Flooring makes 600.2 and 600.9 the same minute, so only the first of them passes.
        var m = Math.Floor(t);
        if (_lastGameMinute == m && _lastRevision == revision) return false;
        _lastGameMinute = m;
        _lastRevision = revision;
        return true;
    }

    public void Clear() => _lastGameMinute = null;
}

/// <summary>
/// A strictly monotonic interval gate. Pause, scene gaps, and slow frames
/// defer the next due time; they never accumulate make-up passes.
/// </summary>
public sealed class IntervalGate
{
    private readonly float _intervalSeconds;
    private float _nextPassAt;

    public IntervalGate(float intervalSeconds)
    {
        if (!float.IsFinite(intervalSeconds) || intervalSeconds <= 0f)
            throw new ArgumentOutOfRangeException(
                nameof(intervalSeconds), "The interval must be a finite positive number of seconds.");

        _intervalSeconds = intervalSeconds;
        // Zero lets the first non-negative time pass at once.
        _nextPassAt = 0f;
    }

    public bool TryPass(float nowSeconds)
    {
        if (nowSeconds < _nextPassAt) return false;

        // The due time counts from this call, not the missed one, so a late call yields a single
        // pass.
        _nextPassAt = nowSeconds + _intervalSeconds;
        return true;
    }

    public void Reset() => _nextPassAt = 0f;

    /// <summary>Prime before the first pass without an initialisation flag;
    /// MonoBehaviour initialisation order is not primary-scene load order.</summary>
    public void Reset(float nowSeconds) => _nextPassAt = nowSeconds;
}
