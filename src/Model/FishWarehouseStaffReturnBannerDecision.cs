/*
 * Turns repeated employee-replay observations into display commands for one loading banner. Each
 * Observe call returns an op and optional text. While replay is Pending and at least one captured
 * employee is supported, the banner is shown once and then re-shown only when its count text
 * changes. The first non-Pending result seen while navigation is ready latches the model as done,
 * returning Hide if the banner was shown. After that every call returns None until Reset.
 */
namespace OrganizedCrime.Model;

public sealed record FishWarehouseStaffReturnBannerDecision(
    FishWarehouseStaffReturnBannerOp Op,
    string? Text);

/// <summary>
/// Plain, stateful display model that encapsulates the once-shown and
/// text-changed gates. Callers pass the navigation-ready flag and latest
/// replay result; the model returns the display operation (None, Show with
/// text, or Hide) and tracks shown/done/last-text state internally.
/// Reset() clears that state.
/// </summary>
public sealed class FishWarehouseStaffReturnBanner
{
    public const string TextPrefix = "Organized Crime: warehouse employees loading";

    private bool _shown;
    private bool _done;
    private string? _lastText;

    public FishWarehouseStaffReturnBannerDecision Observe(
        bool navigationReady,
        FishWarehouseEmployeeReplayResult result)
    {
        if (result is null) throw new System.ArgumentNullException(nameof(result));

        // Once done, later results are ignored, even a fresh Pending one.
        if (_done)
        {
            return new FishWarehouseStaffReturnBannerDecision(FishWarehouseStaffReturnBannerOp.None, null);
        }

        // Results arriving before navigation is ready are skipped without touching state, so done
        // cannot latch early.
        if (!navigationReady)
        {
            return new FishWarehouseStaffReturnBannerDecision(FishWarehouseStaffReturnBannerOp.None, null);
        }

        if (result.State == FishWarehouseEmployeeReplayState.Pending)
        {
            // With no supported employees nothing is shown, so a "(0/0)" banner never appears.
            if (result.SupportedCapturedEmployeeCount < 1)
            {
                return new FishWarehouseStaffReturnBannerDecision(FishWarehouseStaffReturnBannerOp.None, null);
            }

            var text = FormatText(
                result.ReplayedEmployeeCount,
                result.SupportedCapturedEmployeeCount);

            if (!_shown)
            {
                _shown = true;
                _lastText = text;
                return new FishWarehouseStaffReturnBannerDecision(FishWarehouseStaffReturnBannerOp.Show, text);
            }

            // Example: "(1/3)" then "(2/3)" gives a second Show; a repeated "(2/3)" gives None.
            if (!string.Equals(text, _lastText, System.StringComparison.Ordinal))
            {
                _lastText = text;
                return new FishWarehouseStaffReturnBannerDecision(FishWarehouseStaffReturnBannerOp.Show, text);
            }

            return new FishWarehouseStaffReturnBannerDecision(FishWarehouseStaffReturnBannerOp.None, null);
        }

        _done = true;

        if (!_shown)
        {
            return new FishWarehouseStaffReturnBannerDecision(FishWarehouseStaffReturnBannerOp.None, null);
        }

        return new FishWarehouseStaffReturnBannerDecision(FishWarehouseStaffReturnBannerOp.Hide, null);
    }

    public void Reset()
    {
        _shown = false;
        _done = false;
        _lastText = null;
    }

    public static string FormatText(int replayedCount, int supportedCount)
    {
        // FormatText(2, 5) yields the prefix followed by " (2/5)".
        return $"{TextPrefix} ({replayedCount}/{supportedCount})";
    }
}
