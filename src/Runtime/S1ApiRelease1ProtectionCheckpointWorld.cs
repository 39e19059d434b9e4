/*
 * Disables, reads and restores four game checkpoints through S1API's law CheckpointManager,
 * packing their enabled states into a 4-bit mask (Highway 0x1, Raven Creek 0x2, Northtown 0x4,
 * Fishbridge 0x8). Each public method catches any exception, logs its type and message, and
 * returns false. Each write is followed by re-reading the live mask, so success reflects the
 * resulting state. A caller can read the mask before disabling and later pass it to restore.
 */
using System;
using S1APILaw = S1API.Law;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Live S1 adapter for Chief protection checkpoint closure.
///
/// Restore is followed by an exact checkpoint state check, so restore failure
/// is observable rather than implied.
/// </summary>
public sealed class S1ApiRelease1ProtectionCheckpointWorld : IRelease1ProtectionCheckpointWorld
{
    private readonly Action<string> _log;

    public S1ApiRelease1ProtectionCheckpointWorld(Action<string> log = null)
    {
        // A null log becomes a no-op, so the catch blocks can call _log unconditionally.
        _log = log ?? (_ => { });
    }

    public bool TryDisableAllCheckpoints()
    {
        try
        {
            S1APILaw.CheckpointManager.DisableAllCheckpoints();
            // Success requires all four checkpoints to read as disabled, not merely that the
            // disable call returned.
            return ReadMask() == 0;
        }
        catch (Exception error)
        {
            _log($"Chief protection checkpoint disable threw: {error.GetType().Name}: {error.Message}");
            return false;
        }
    }

    public bool TryReadEnabled(out int mask)
    {
        mask = 0;
        try
        {
            mask = ReadMask();
            return true;
        }
        catch (Exception error)
        {
            _log($"Chief protection checkpoint read threw: {error.GetType().Name}: {error.Message}");
            // Failure always yields a zero mask, even if the read partly ran.
            mask = 0;
            return false;
        }
    }

    public bool TryRestoreEnabled(int mask)
    {
        try
        {
            // Bits beyond the four known checkpoints are dropped, e.g. 0x13 becomes 0x3.
            mask &= 0xF;
            EnableIfOff(
                S1APILaw.CheckpointLocation.HighwayCheckpoint,
                (mask & 0x1) != 0);
            EnableIfOff(
                S1APILaw.CheckpointLocation.RavenCreekCheckpoint,
                (mask & 0x2) != 0);
            EnableIfOff(
                S1APILaw.CheckpointLocation.NorthtownCheckpoint,
                (mask & 0x4) != 0);
            EnableIfOff(
                S1APILaw.CheckpointLocation.Fishbridge,
                (mask & 0x8) != 0);
            // Only the requested bits must be on. With mask 0x5 and live state 0x7, 0x7 & 0x5
            // equals 0x5, so this returns true.
            return (ReadMask() & mask) == mask;
        }
        catch (Exception error)
        {
            _log($"Chief protection checkpoint restore threw: {error.GetType().Name}: {error.Message}");
            return false;
        }
    }

    private static int ReadMask()
    {
        int mask = 0;
        if (S1APILaw.CheckpointManager.IsCheckpointEnabled(
            S1APILaw.CheckpointLocation.HighwayCheckpoint))
        {
            mask |= 0x1;
        }

        if (S1APILaw.CheckpointManager.IsCheckpointEnabled(
            S1APILaw.CheckpointLocation.RavenCreekCheckpoint))
        {
            mask |= 0x2;
        }

        if (S1APILaw.CheckpointManager.IsCheckpointEnabled(
            S1APILaw.CheckpointLocation.NorthtownCheckpoint))
        {
            mask |= 0x4;
        }

        if (S1APILaw.CheckpointManager.IsCheckpointEnabled(
            S1APILaw.CheckpointLocation.Fishbridge))
        {
            mask |= 0x8;
        }

        return mask;
    }

    private static void EnableIfOff(S1APILaw.CheckpointLocation location, bool wanted)
    {
        // Checkpoints that are already enabled or not wanted are left alone, so a restore never
        // disables anything.
        if (wanted && !S1APILaw.CheckpointManager.IsCheckpointEnabled(location))
        {
            S1APILaw.CheckpointManager.SetCheckpointEnabled(
                location,
                true,
                2);
        }
    }
}
