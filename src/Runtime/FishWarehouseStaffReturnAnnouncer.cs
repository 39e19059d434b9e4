using System;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime
{
    /// <summary>
    /// Bridges the pure <see cref="FishWarehouseStaffReturnBanner"/> decision to a single concrete
    /// banner. Each call to <see cref="Observe"/> forwards only decided transitions to the banner
    /// sender and swallows sender failures, so the banner is never a functional dependency of staff
    /// return.
    /// </summary>
    public sealed class FishWarehouseStaffReturnAnnouncer
    {
        private readonly IFishWarehouseStaffReturnBannerSender _sender;
        private readonly Action<string> _log;
        private readonly FishWarehouseStaffReturnBanner _banner = new FishWarehouseStaffReturnBanner();

        public FishWarehouseStaffReturnAnnouncer(IFishWarehouseStaffReturnBannerSender sender, Action<string> log = null)
        {
            _sender = sender ?? throw new ArgumentNullException(nameof(sender));
            _log = log ?? (_ => { });
        }

        public void Observe(bool navigationReady, FishWarehouseEmployeeReplayResult result)
        {
            FishWarehouseStaffReturnBannerDecision decision = _banner.Observe(navigationReady, result);
            // None decisions return before the sender is touched, so no call and no log happen
            // on those observations.
            if (decision.Op == FishWarehouseStaffReturnBannerOp.None)
            {
                return;
            }

            try
            {
                bool sent = decision.Op == FishWarehouseStaffReturnBannerOp.Show
                    ? _sender.TryShow(decision.Text)
                    : _sender.TryHideOwn();
                // False means the sender declined; it is logged and never retried here.
                if (!sent)
                {
                    _log("Fish Warehouse staff return banner declined: the banner sender was unavailable.");
                }
            }
            catch (Exception ex)
            {
                // Sender exceptions stop here, so a failing banner can never interrupt staff
                // return.
                _log("Fish Warehouse staff return banner failed safely: " + ex.Message);
            }
        }

        public void Reset()
        {
            // The decision state is cleared first, so it resets even when the sender reset throws.
            _banner.Reset();
            try
            {
                _sender.Reset();
            }
            catch (Exception ex)
            {
                _log("Fish Warehouse staff return banner reset failed safely: " + ex.Message);
            }
        }
    }
}
