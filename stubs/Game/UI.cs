// Stand-in for the game's Il2CppScheduleOne.UI: the black screen overlay, the hospital bill screen and
// the HUD's top banner line.
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.UI;

/// <summary>A full-screen black overlay, shown or hidden.</summary>
public class BlackOverlay : Singleton<BlackOverlay>
{
    public bool isShown;

    public void Open(float fadeTime = 0.5f) => isShown = true;

    public void Close(float fadeTime = 0.5f) => isShown = false;
}

/// <summary>The bill shown after the player wakes in hospital (or in custody when arrested).</summary>
public class HospitalBillScreen : Singleton<HospitalBillScreen>
{
    public bool isOpen;
    public bool arrested;

    public void Open() => isOpen = true;
}

/// <summary>The on-screen HUD; its banner shows one line of text at the top of the screen.</summary>
public class HUD : Singleton<HUD>
{
    public string bannerText = string.Empty;
    public bool bannerVisible;

    public void ShowBanner(string text)
    {
        bannerText = text ?? string.Empty;
        bannerVisible = true;
    }

    public void HideBanner() => bannerVisible = false;
}
