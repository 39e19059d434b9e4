using Il2CppScheduleOne.Police;
using OrganizedCrime.Runtime.Platform;

namespace OrganizedCrime.Runtime.Police;

internal sealed partial class OcOfficerDutyBinder
{
    internal const string CheckpointLine = "Checkpoint. Stop and wait to be searched.";
    private const float CheckpointLineSeconds = 5f;

    /// <summary>
    /// Gives a clone on checkpoint duty the checkpoint line, and takes it away again when the duty
    /// ends. Success text starts with "dialogue set"; anything else tells why it was not applied.
    /// </summary>
    internal static string SetCheckpointDialogue(PoliceOfficer officer, bool on)
    {
        try
        {
            var handler = officer.DialogueHandler;
            if (!UnityLife.IsAlive(handler)) return "dialogue handler missing";
            if (on)
                handler.ShowWorldspaceDialogue(CheckpointLine, CheckpointLineSeconds);
            else if (handler.WorldspaceText == CheckpointLine)
                handler.ShowWorldspaceDialogue(string.Empty, 0f);
            return on ? "dialogue set (checkpoint)" : "dialogue set (ordinary)";
        }
        catch (System.Exception ex)
        {
            return "dialogue failed (" + ex.GetType().Name + ")";
        }
    }
}
