/*
 * When an order is placed and its shipping rate method matches this plugin's system name, this
 * code takes the customer's selected Swiss Post pickup point and resets that selection. It then
 * attaches the point to the order with two notes, or adds a private note saying the point was
 * removed. HandleEventAsync drives the whole flow. Its private helpers find the shipping country
 * code, write debug messages only when settings allow, and add the removal note. Any exception is
 * caught and logged so that it never reaches the order placement flow.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.SwissPostShipping.Logger;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;


namespace MelveVo.Plugin.Shipping.SwissPostShipping.Infrastructure
{
    public class OrderPlacedEventConsumer : IConsumer<OrderPlacedEvent>
    {
        #region Fields

        private readonly IAddressService _addressService;
        private readonly ICountryService _countryService;
        private readonly Nop.Services.Customers.ICustomerService _customerService;
        private readonly IOrderService _orderService;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger _logger;
        private readonly ISwissPostClient _swissPostClient;
        private readonly SwissPostShippingSettings _settings;
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        public OrderPlacedEventConsumer(IAddressService addressService,
            ICountryService countryService,
            Nop.Services.Customers.ICustomerService customerService,
            IOrderService orderService,
            ILocalizationService localizationService,
            ILogger logger,
            ISwissPostClient swissPostClient,
            SwissPostShippingSettings settings,
            ZENDATRALogger zendatraLogger)
        {
            _addressService = addressService;
            _countryService = countryService;
            _customerService = customerService;
            _orderService = orderService;
            _localizationService = localizationService;
            _logger = logger;
            _swissPostClient = swissPostClient;
            _settings = settings;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Does nothing unless showDebugInfo is set and a ZENDATRA logger was injected, so debug
        /// messages cost nothing when disabled.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (!_settings.showDebugInfo || _zendatraLogger == null)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Returns null when the order has no shipping address id, the address is not found, or no
        /// country is resolved. That null is passed as-is to the pickup point validity check.
        /// </summary>
        private async Task<string?> GetShippingCountryCodeAsync(Order order)
        {
            if (order.ShippingAddressId is not int shippingAddressId)
                return null;

            var address = await _addressService.GetAddressByIdAsync(shippingAddressId);
            if (address == null)
                return null;

            var country = await _countryService.GetCountryByAddressAsync(address);
            return country?.TwoLetterIsoCode;
        }

        /// <summary>
        /// Records the removal in two places, a note hidden from the customer and a warning log
        /// entry. It does not change any stored pickup point data itself.
        /// </summary>
        private async Task InvalidatePickupPointsAsync(Order order)
        {
            var detachNote = $"SwissPost pickup point removed from order: shipping method '{order.ShippingMethod}'.";

            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = detachNote,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });

            await _logger.WarningAsync($"{PluginLog.SystemName}: Order {order.CustomOrderNumber}: {detachNote}");
        }

        #endregion

        #region Methods

        public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
        {
            var order = eventMessage?.Order;
            // Orders shipped by any other rate computation method are skipped. The name comparison
            // ignores case.
            if (order == null || !PluginLog.SystemName.Equals(order.ShippingRateComputationMethodSystemName, StringComparison.InvariantCultureIgnoreCase))
                return;

            try
            {
                var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
                if (customer == null)
                    return;

                // The point is read before the customer's selection is reset below, so this local
                // copy is the only one used from here on.
                var point = await _swissPostClient.GetSelectedPickupPointAsync(customer, order.StoreId);
                var isPickupOption = await _swissPostClient.IsPickupOptionAsync(order.ShippingMethod);

                // The reset happens before any check. The customer's stored selection is therefore
                // emptied even when the point is later rejected or the method is not a pickup
                // method.
                if (point != null)
                    await _swissPostClient.SaveSelectedPickupPointAsync(customer, null, order.StoreId);

                // For a non-pickup shipping method, no order note is written and only a debug
                // message is logged.
                if (!isPickupOption)
                {
                    if (point != null)
                        await LogDebugAsync($"SwissPost pickup point for order {order.Id}: shipping method '{order.ShippingMethod}' is not SwissPost pickup, point '{point.Id}' cleared.");

                    return;
                }

                var orderCountryCode = await GetShippingCountryCodeAsync(order);
                // The point may still be null here. When the check fails, the removal note is
                // written whether or not a point existed.
                if (!_swissPostClient.IsSelectedPointValidFor(point, orderCountryCode))
                {
                    if (point != null)
                        await LogDebugAsync($"SwissPost pickup point for order {order.Id}: shipping method '{order.ShippingMethod}', point '{point.Id}' belongs to '{point.CountryCode}' and was cleared.");

                    await InvalidatePickupPointsAsync(order);
                    return;
                }

                await _swissPostClient.SaveOrderPickupPointAsync(order, point);

                // Only the MyPost24 service constant gets its own label; every other service is
                // shown as "SwissPost".
                var serviceName = point.Service == SwissPostShippingDefaults.PickupServiceMyPost24
                    ? "MyPost24"
                    : "SwissPost";

                // The localized format receives the point name as {0}, the service label as {1}
                // and the user id as {2}.
                var orderEmailPointName = string.Format(await _localizationService.GetResourceAsync("Plugins.Shipping.SwissPostShipping.OrderEmailPointName"),
                    point.Name,
                    serviceName,
                    point.UserId);

                // This note is visible to the customer, while the next note holds internal details
                // and stays hidden.
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = orderEmailPointName,
                    DisplayToCustomer = true,
                    CreatedOnUtc = DateTime.UtcNow
                });

                // A blank or whitespace Verified value is shown as "unknown" instead of being left
                // empty.
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = order.Id,
                    Note = $"SwissPost service {point.Service}, PP number {point.PpNumber}, user id {point.UserId}, verified {(string.IsNullOrWhiteSpace(point.Verified) ? "unknown" : point.Verified)}.",
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });

                await LogDebugAsync($"SwissPost pickup point for order {order.Id} stored: id '{point.Id}', name '{point.Name}', user id {point.UserId}");
            }
            catch (Exception ex)
            {
                // Silent failure: do not propagate to the customer-facing flow.
                try
                {
                    // The order is known to be non-null here because the null check returns before
                    // the try block. A failure inside this logging call is swallowed by the
                    // surrounding catch.
                    await _logger.ErrorAsync($"{PluginLog.SystemName}: Could not store pickup point for order {order.Id}.", ex);
                }
                catch
                {
                    // ignored - logging must never break order placement
                }
            }
        }

        #endregion
    }
}
