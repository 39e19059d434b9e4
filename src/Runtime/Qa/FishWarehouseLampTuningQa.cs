// Fish-warehouse lamp QA tuning.
//
// The in-game terminal commands for walking the room's fixed-lamp layout: add a
// lamp above the player, remove the most recent one, nudge lamp height,
// intensity, and yaw, and log the layout. Each is a thin adapter: it reads the
// player's live position where needed (added lamps are derived from it, in the
// room's local frame) and hands the change to the host's room lighting.
//
// The host seam (the shared _property/_lighting/LightingActive context) lives
// in RuntimePropertyHost; this component owns the command bodies and the small
// player-coordinate adapters they share.
using System;
using MelonLoader;
using OrganizedCrime.Model;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using OrganizedCrime.Runtime.Platform;
using UnityEngine;

namespace OrganizedCrime.Runtime.Qa;

internal sealed class FishWarehouseLampTuningQa
{
    /// <summary>
    /// Shared room context: each command reads LightingActive, _property and _lighting from it at
    /// call time, so a room that loads or unloads between commands is seen by the next command.
    /// </summary>
    private readonly RuntimePropertyHost host;

    internal FishWarehouseLampTuningQa(RuntimePropertyHost host)
    {
        this.host = host;
    }

    /// <summary>
    /// Returns true only when a lamp was built; every refusal, including a thrown exception, is
    /// logged and reported as false. It needs both the property transform, for the local frame, and
    /// the lighting, for the lamp list.
    /// </summary>
    public bool TryAddLampAbovePlayer()
    {
        if (!host.LightingActive || host._property is null || host._lighting is null)
        {
            RuntimePropertyHost.Log("OC-109 lamp add refused: the room lighting is not active");
            return false;
        }

        // Any exception from the player, transform or lighting calls is turned into a logged
        // refusal instead of escaping to the caller.
        try
        {
            // Add a lamp above the local player's current position, expressed in
            // the room's local frame. The added lamp takes the most recent lamp's
            // intensity (or the default when the layout is empty).
            if (!PlayerSingleton<PlayerMovement>.InstanceExists)
            {
                RuntimePropertyHost.Log("OC-109 lamp add refused: the local player movement was unavailable");
                return false;
            }

            var player = PlayerSingleton<PlayerMovement>.Instance;
            // The singleton can still report an instance whose underlying object is gone, so
            // liveness is checked separately before its transform is read.
            if (!UnityLife.IsAlive(player))
            {
                RuntimePropertyHost.Log("OC-109 lamp add refused: the local player movement was unavailable");
                return false;
            }

            // Converting the world position into the property's local frame makes the stored lamp
            // coordinates relative to the room, matching the frame the bounds below are given in.
            Vector3 local = host._property.transform.InverseTransformPoint(player.transform.position);
            float rawX = SnapLighting(local.x);
            float rawZ = SnapLighting(local.z);
            // Snapping happens before clamping, so a clamped value sits exactly on the bound even
            // if the bound is not on the snap grid: a snapped local x of 12.0 becomes 10.6.
            float x = ClampLighting(rawX, -10.6f, 10.6f);
            float z = ClampLighting(rawZ, -6.65f, 6.65f);
            float intensity;
            // The count check guards the index into the layout; the last layout entry is treated
            // as the most recent lamp.
            if (host._lighting.LampCount != 0)
            {
                var layout = host._lighting.CurrentLayout;
                intensity = layout[layout.Count - 1].Intensity;
            }
            else
            {
                intensity = FishWarehouseLightingDefinition.DefaultIntensity;
            }

            // New lamps always start at the default height and range with yaw 0; only position and
            // intensity come from the player and the existing layout.
            var lamp = new FishWarehouseLightingLamp(x, z, FishWarehouseLightingDefinition.DefaultHeight, 0, intensity, FishWarehouseLightingDefinition.DefaultRange);
            // The id comes from the lighting, not from this class, and is only logged.
            if (!host._lighting.TryAddLamp(lamp, out int lampId))
            {
                RuntimePropertyHost.Log("OC-109 lamp add refused: the lamp could not be built");
                return false;
            }

            // HeightY is read back from the lamp rather than the default, so the log shows the
            // value the lamp actually holds.
            RuntimePropertyHost.Log(FormattableString.Invariant($"OC-109 added lamp {lampId} x={x:0.00} z={z:0.00} y={lamp.HeightY:0.00} yaw=0 intensity={intensity:0.00} (lamps={host._lighting.LampCount})"));
            return true;
        }
        catch (Exception exception)
        {
            RuntimePropertyHost.Log("OC-109 lamp add refused: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Removes from the end of the layout, so repeated calls undo adds in reverse order.
    /// </summary>
    public bool TryRemoveMostRecentLamp()
    {
        if (!host.LightingActive || host._lighting is null)
        {
            RuntimePropertyHost.Log("OC-109 lamp remove refused: the room lighting is not active");
            return false;
        }

        try
        {
            if (!host._lighting.TryRemoveMostRecent(out int lampId))
            {
                RuntimePropertyHost.Log("OC-109 lamp remove refused: there is no lamp to remove");
                return false;
            }

            RuntimePropertyHost.Log(FormattableString.Invariant($"OC-109 removed lamp {lampId} (lamps={host._lighting.LampCount})"));
            return true;
        }
        catch (Exception exception)
        {
            RuntimePropertyHost.Log("OC-109 lamp remove refused: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// The delta is signed and applied by the lighting, which reports the resulting height; the log
    /// labels the lamp by LampCount - 1, the same index TryLogLampLayout gives the last entry.
    /// </summary>
    public bool TryAdjustMostRecentLampHeight(float delta)
    {
        if (!host.LightingActive || host._lighting is null)
        {
            RuntimePropertyHost.Log("OC-109 lamp height refused: the room lighting is not active");
            return false;
        }

        try
        {
            if (!host._lighting.TryAdjustMostRecentHeight(delta, out float height))
            {
                RuntimePropertyHost.Log("OC-109 lamp height refused: there is no lamp to adjust");
                return false;
            }

            RuntimePropertyHost.Log(FormattableString.Invariant($"OC-109 lamp {host._lighting.LampCount - 1} height {height:0.00}"));
            return true;
        }
        catch (Exception exception)
        {
            RuntimePropertyHost.Log("OC-109 lamp height refused: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Unlike height and yaw, this changes every lamp, and the log shows the single intensity value
    /// the lighting returns.
    /// </summary>
    public bool TryAdjustAllLampIntensity(float delta)
    {
        if (!host.LightingActive || host._lighting is null)
        {
            RuntimePropertyHost.Log("OC-109 lamp intensity refused: the room lighting is not active");
            return false;
        }

        try
        {
            if (!host._lighting.TryAdjustAllIntensity(delta, out float intensity))
            {
                RuntimePropertyHost.Log("OC-109 lamp intensity refused: there is no lamp to adjust");
                return false;
            }

            RuntimePropertyHost.Log(FormattableString.Invariant($"OC-109 lamp intensity {intensity:0.00} on {host._lighting.LampCount} lamps"));
            return true;
        }
        catch (Exception exception)
        {
            RuntimePropertyHost.Log("OC-109 lamp intensity refused: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// No angle is passed in: the lighting decides the next yaw and returns it as an integer for
    /// the log.
    /// </summary>
    public bool TryToggleMostRecentLampYaw()
    {
        if (!host.LightingActive || host._lighting is null)
        {
            RuntimePropertyHost.Log("OC-109 lamp yaw refused: the room lighting is not active");
            return false;
        }

        try
        {
            if (!host._lighting.TryToggleMostRecentYaw(out int yaw))
            {
                RuntimePropertyHost.Log("OC-109 lamp yaw refused: there is no lamp to rotate");
                return false;
            }

            RuntimePropertyHost.Log(FormattableString.Invariant($"OC-109 lamp {host._lighting.LampCount - 1} yaw {yaw}"));
            return true;
        }
        catch (Exception exception)
        {
            RuntimePropertyHost.Log("OC-109 lamp yaw refused: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Writes a count line, then one line per lamp numbered by its position in the layout, the same
    /// numbering the height and yaw commands use.
    /// </summary>
    public bool TryLogLampLayout()
    {
        if (!host.LightingActive || host._lighting is null)
        {
            RuntimePropertyHost.Log("OC-109 lamp layout refused: the room lighting is not active");
            return false;
        }

        try
        {
            var layout = host._lighting.CurrentLayout;
            RuntimePropertyHost.Log(FormattableString.Invariant($"OC-109 lamps={layout.Count}"));
            for (int index = 0; index < layout.Count; index++)
            {
                var lamp = layout[index];
                RuntimePropertyHost.Log(FormattableString.Invariant($"OC-109 lamp {index} x={lamp.X:0.00} z={lamp.Z:0.00} y={lamp.HeightY:0.00} yaw={lamp.Yaw} intensity={lamp.Intensity:0.00}"));
            }

            return true;
        }
        catch (Exception exception)
        {
            RuntimePropertyHost.Log("OC-109 lamp layout refused: " + exception.Message);
            return false;
        }
    }

    // Shared adapters for the player-coordinate commands: snap to a quarter
    // step and clamp into the room's bounds.
    private static float SnapLighting(float value)
    {
        // Rounds to the nearest multiple of SnapStep. MathF.Round defaults to rounding halves to
        // even, so a value exactly 0.5 steps from zero snaps to 0, while 1.5 steps snaps to 2.
        return MathF.Round(value / FishWarehouseLightingDefinition.SnapStep) * FishWarehouseLightingDefinition.SnapStep;
    }

    private static float ClampLighting(float value, float minimum, float maximum)
    {
        // Max then Min clamps into the range; this relies on minimum not exceeding maximum, which
        // holds for both pairs of room bounds passed above.
        return MathF.Min(MathF.Max(value, minimum), maximum);
    }
}
