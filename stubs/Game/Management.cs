// Stand-in for the game's Il2CppScheduleOne.Management: the management clipboard, which opens on
// the property the player is in.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Management;

/// <summary>The clipboard the player opens to manage the employees of the property he stands in.</summary>
public class ManagementClipboard : Singleton<ManagementClipboard>
{
    public bool IsOpen;
    public Property.Property CurrentProperty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open()
    {
        IsOpen = true;
        CurrentProperty = PlayerScripts.Player.Local != null ? PlayerScripts.Player.Local.CurrentProperty : null;
    }
}
