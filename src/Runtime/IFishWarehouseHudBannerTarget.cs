namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// The concrete HUD banner slot. <see cref="FishWarehouseStaffReturnBannerSender"/>
    /// owns the decision about whether to write; this interface is only the seam that keeps that logic
    /// testable, with <see cref="IsVisible"/> as a default so a fake overrides only what it needs.
    /// </summary>
    public interface IFishWarehouseHudBannerTarget
    {
        bool IsAvailable();

        string ReadText();

        void ShowText(string text);

        void HideText();

        /// <summary>
        /// By default, null or empty text counts as hidden. A target whose hidden slot keeps its
        /// text should override this.
        /// </summary>
        bool IsVisible()
        {
            return !string.IsNullOrEmpty(ReadText());
        }
    }
}
