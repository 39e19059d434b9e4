using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The game HUD's banner line. A hidden banner keeps its last text, so visibility is read from the
/// HUD's own flag rather than from the text.
/// </summary>
public sealed class FishWarehouseHudBannerTarget : IFishWarehouseHudBannerTarget
{
    private static HUD? Hud => Singleton<HUD>.Instance;

    public bool IsAvailable() => Hud != null;

    public string ReadText() => Hud?.bannerText ?? string.Empty;

    public void ShowText(string text) => Hud?.ShowBanner(text);

    public void HideText() => Hud?.HideBanner();

    public bool IsVisible() => Hud?.bannerVisible == true;
}
