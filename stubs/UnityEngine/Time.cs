// Stand-in for UnityEngine.Time (CoreModule): frame time.
// Host's side: the host program calls Time.Advance(seconds) once per frame it runs; that moves the
// clocks, starts the frame for Input and GUI (keys marked with Input.PressNextFrame read as pressed in it)
// and sends the scripts' Update.
namespace UnityEngine;

/// <summary>Frame and real time, moved only by the host.</summary>
public static class Time
{
    /// <summary>Seconds the current frame took.</summary>
    public static float deltaTime { get; private set; }

    /// <summary>Seconds since the program started, summed over the frames run.</summary>
    public static float realtimeSinceStartup { get; private set; }

    /// <summary>Host: starts a new frame that lasted <paramref name="seconds"/>; the scripts' Update runs in it.</summary>
    public static void Advance(float seconds)
    {
        deltaTime = seconds;
        realtimeSinceStartup += seconds;
        Input.BeginFrame();
        GUI.BeginFrame();
        ScriptMessages.UpdateAll();
    }
}
