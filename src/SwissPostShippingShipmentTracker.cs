/*
 * Supplies shipment tracking for nopCommerce, taking tracking URLs from a static helper in
 * SwissPostShippingDefaults and status events from the Swiss Post client.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Nop.Core.Domain.Shipping;
using Nop.Services.Shipping.Tracking;

namespace MelveVo.Plugin.Shipping.SwissPostShipping
{
    public class SwissPostShippingShipmentTracker : IShipmentTracker
    {
        private readonly ISwissPostClient _swissPostClient;

        public SwissPostShippingShipmentTracker(ISwissPostClient swissPostClient)
        {
            _swissPostClient = swissPostClient;
        }

        public virtual Task<string> GetUrlAsync(string trackingNumber, Shipment shipment = null)
        {
            // Builds the URL from the tracking number alone; the shipment argument is ignored.
            return Task.FromResult(SwissPostShippingDefaults.GetTrackingUrl(trackingNumber));
        }

        public virtual async Task<IList<ShipmentStatusEvent>> GetShipmentEventsAsync(string trackingNumber, Shipment shipment = null)
        {
            // A null or empty tracking number returns an empty list without calling the client.
            if (string.IsNullOrEmpty(trackingNumber))
                return [];

            return await _swissPostClient.GetShipmentEventsAsync(trackingNumber);
        }
    }
}
