/*
 * Shows and hides a banner through a HUD target, using two flags to track whether the visible text
 * is its own. TryShow writes when the slot is hidden or empty, or when it already holds text with
 * the fixed prefix. TryHideOwn hides only such text. Finding other text after a successful show
 * sets the lost flag, which stops all further writes until Reset clears both flags. Every target
 * call runs inside a catch that turns failures into a false result.
 */
using System;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// Sends the staff return banner through the HUD banner slot exposed by
    /// <see cref="IFishWarehouseHudBannerTarget"/>.
    /// </summary>
    /// <remarks>
    /// The sender owns one decision bit: whether the current banner text is ours. A banner we did not
    /// put there is never overwritten and never hidden; once a foreign banner has replaced ours, the
    /// sender stops updating until it is reset.
    /// </remarks>
    public sealed class FishWarehouseStaffReturnBannerSender : IFishWarehouseStaffReturnBannerSender
    {
        private readonly IFishWarehouseHudBannerTarget _target;
        private readonly Action<string> _log;
        private bool _shown;
        /// <summary>
        /// While set, TryShow returns false and TryHideOwn returns true without touching the
        /// target.
        /// </summary>
        private bool _lost;

        public FishWarehouseStaffReturnBannerSender(IFishWarehouseHudBannerTarget target, Action<string> log = null)
        {
            _target = target ?? throw new ArgumentNullException(nameof(target));
            _log = log ?? (_ => { });
        }

        public bool TryShow(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));
            try
            {
                if (_lost)
                {
                    return false;
                }

                if (!_target.IsAvailable())
                {
                    return false;
                }

                string current = _target.ReadText() ?? string.Empty;
                // For example, if the slot is visible with another banner's text and _shown is
                // false, this returns false without setting _lost, so a later call can still write
                // once that text clears.
                if (!_target.IsVisible() || current.Length == 0 || IsOwnText(current))
                {
                    _target.ShowText(text);
                    _shown = true;
                    return true;
                }

                if (_shown)
                {
                    _shown = false;
                    _lost = true;
                    _log("Fish Warehouse staff return banner: a foreign banner replaced ours mid-load; stopped updating and will not hide it.");
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        public bool TryHideOwn()
        {
            try
            {
                // Having nothing of ours to hide counts as success.
                if (_lost || !_shown)
                {
                    return true;
                }

                if (!_target.IsAvailable())
                {
                    return false;
                }

                // A hidden slot means our banner is already gone, so only the flag needs clearing.
                if (!_target.IsVisible())
                {
                    _shown = false;
                    return true;
                }

                string current = _target.ReadText() ?? string.Empty;
                if (!IsOwnText(current))
                {
                    _shown = false;
                    _lost = true;
                    _log("Fish Warehouse staff return banner: a foreign banner replaced ours mid-load; stopped updating and will not hide it.");
                    return false;
                }

                _target.HideText();
                _shown = false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Reset()
        {
            try
            {
                // Only text still carrying our prefix is hidden, and target failures are ignored
                // so that both flags are always cleared below.
                if (_shown && !_lost && _target.IsAvailable())
                {
                    string current = _target.ReadText() ?? string.Empty;
                    if (IsOwnText(current))
                    {
                        _target.HideText();
                    }
                }
            }
            catch
            {
            }

            _shown = false;
            _lost = false;
        }

        private static bool IsOwnText(string current)
        {
            // Ownership is an ordinal prefix match, so shown text must start with this prefix or
            // later calls will treat it as foreign.
            return current.StartsWith("Organized Crime: warehouse employees loading", StringComparison.Ordinal);
        }
    }
}
