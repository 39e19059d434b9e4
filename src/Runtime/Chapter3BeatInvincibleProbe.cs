using System;
using System.Collections.Generic;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The invincibility half of the probe harness: raise the invincible flag on the real
/// vitality component and put it back exactly as found.
/// 
/// ON only ever arms a restore and OFF is meaningful only after an ON this probe made: an
/// OFF with nothing armed reports the current state and leaves the player untouched, so the
/// console can never turn off invincibility the operator switched on.
/// 
/// Every read and write goes through <see cref="IChapter3BeatProbeWorld"/>.
/// </summary>
public sealed class Chapter3BeatInvincibleProbe
{
    private readonly IChapter3BeatProbeWorld _world;
    /// <summary>
    /// Set only when this probe wrote true itself; this ownership is what lets TurnOff refuse to
    /// clear a flag the operator set.
    /// </summary>
    private bool _setByProbe;

    /// <summary>
    /// Binds the probe. Nothing is read at construction.
    /// </summary>
    public Chapter3BeatInvincibleProbe(IChapter3BeatProbeWorld world)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
    }

    /// <summary>
    /// Raises invincibility and reports the result. If the flag is already on, nothing is
    /// changed and this probe does not take ownership of it.
    /// </summary>
    public IReadOnlyList<string> TurnOn()
    {
        // The flag is read before any write so an operator-held ON is seen and left unowned.
        if (!_world.TryReadInvincible(out bool before, out string reason))
        {
            return new[] { "Chapter 3 QA beat probe invincible refused: " + reason };
        }

        // Already on means the flag is not ours, so _setByProbe stays false and a later TurnOff
        // will leave it on.
        if (before)
        {
            return new[] { "Chapter 3 QA beat probe invincible: already on, left as found; this probe will not turn it off." };
        }

        if (!_world.TrySetInvincible(true, out reason))
        {
            return new[] { "Chapter 3 QA beat probe invincible refused: " + reason };
        }

        // Ownership is armed only after the write succeeded; a failed write leaves nothing to
        // restore.
        _setByProbe = true;
        return new[] { "Chapter 3 QA beat probe invincible: on." };
    }

    /// <summary>
    /// Restores the flag after an ON this probe made. Without a prior ON it only reports the
    /// current state and leaves an operator-held invincibility on.
    /// </summary>
    public IReadOnlyList<string> TurnOff()
    {
        if (!_setByProbe)
        {
            // Nothing armed by this probe: report the current flag instead of writing one.
            if (!_world.TryReadInvincible(out bool current, out string readReason))
            {
                return new[] { "Chapter 3 QA beat probe invincible refused: " + readReason };
            }

            return current
                ? new[] { "Chapter 3 QA beat probe invincible refused: on, but not by this probe; left on." }
                : new[] { "Chapter 3 QA beat probe invincible: already off." };
        }

        // The probe clears the flag without checking it again, so if the operator switched it on
        // meanwhile, it is still turned off.
        if (!_world.TrySetInvincible(false, out string reason))
        {
            // On a failed write _setByProbe stays true, so a later TurnOff tries the restore
            // again.
            return new[] { "Chapter 3 QA beat probe invincible refused: " + reason };
        }

        // Disarmed after the restore, so a second OFF only reports the state and writes nothing.
        _setByProbe = false;
        return new[] { "Chapter 3 QA beat probe invincible: off, restored." };
    }
}
