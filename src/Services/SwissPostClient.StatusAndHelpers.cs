/*
 * Holds the status, weight, token and measure helpers that the other parts of SwissPostClient use.
 * GetShippingStatusAsync derives an order's shipping status from its shipments and remaining
 * items. GetShippingOptionAsync turns package items into a rounded weight in the _measureWeight
 * unit. SafeRequestAsync gets an OAuth token, runs the supplied API call with it and retries once
 * with a fresh token after an unauthorized response. GetMeasureSettingsAsync fills the
 * _measureWeight, _measureDimension and _baseCurrency fields read by conversions elsewhere in the
 * class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.SwissPostShipping.API;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Tracking;
using System.Net;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services
{
    public partial class SwissPostClient : ISwissPostClient
    {
        public async Task<ShippingStatus> GetShippingStatusAsync(Order order)
        {
            // Orders that need no shipping keep that status whatever their shipments.
            if (order.ShippingStatus == ShippingStatus.ShippingNotRequired)
                return order.ShippingStatus;

            // Pickup-in-store orders report not yet shipped here regardless of their shipments.
            if (order.PickupInStore)
                return ShippingStatus.NotYetShipped;

            var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
            // Shipments without a shipped date do not count; at least one shipped shipment is
            // needed to go further.
            if (!shipments.Any(shipment => shipment.ShippedDateUtc != null))
                return ShippingStatus.NotYetShipped;

            // The order counts as Shipped only when no items remain to be added to a shipment and
            // none remain to ship; either check alone yields PartiallyShipped.
            if (await _orderService.HasItemsToAddToShipmentAsync(order))
                return ShippingStatus.PartiallyShipped;

            return await _orderService.HasItemsToShipAsync(order)
                ? ShippingStatus.PartiallyShipped
                : ShippingStatus.Shipped;
        }

        private async Task<decimal> GetShippingOptionAsync(IList<GetShippingOptionRequest.PackageItem> packageItems,
            Customer customer, string checkoutAttributesXml = null)
        {
            var request = new GetShippingOptionRequest
            {
                Customer = customer,
                Items = packageItems
            };

            // Checkout attributes are left out of the base weight and free-shipping items are
            // ignored; the sticker estimate from the attributes XML is added separately.
            var weight = await _shippingService.GetTotalWeightAsync(request, includeCheckoutAttributes: false, ignoreFreeShippedItems: true);
            var attributeWeight = await GetEstimatedStickersWeightAsync(checkoutAttributesXml);
            var totalWeightInGrams = weight + attributeWeight;
            var convertedWeight = await _measureService.ConvertFromPrimaryMeasureWeightAsync(totalWeightInGrams, _measureWeight);
            // Example: 1.234 becomes 13 / 10 = 1.3, and 0.02 becomes 0.1.
            var roundedWeight = Math.Ceiling(convertedWeight * 10) / 10; // Round up to the nearest tenth

            // Also raises a zero or negative total to 0.1.
            return Math.Max(roundedWeight, 0.1M); // Ensure minimum weight is 0.1
        }

        public async Task<decimal> GetProductWeightAsync(ShoppingCartItem item, Product product, Customer customer)
        {
            // Weighs one unit of the item without checkout attributes, so the result is the
            // per-unit weight with the same rounding and 0.1 minimum.
            var newPackageItem = await GetShippingOptionAsync(new[] { new GetShippingOptionRequest.PackageItem(item, product, 1) }, customer);

            return newPackageItem;
        }

        private async Task<string> GetShopLanguageCodeAsync()
        {
            try
            {
                // Returns null both when no working language is found and when the lookup throws.
                return (await WorkContext.GetWorkingLanguageAsync())?.LanguageCulture;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The OAuth client is built for each call from the settings passed in, not from the stored
        /// ones.
        /// </summary>
        public async Task<T> SafeRequestAsync<T>(SwissPostShippingSettings settings, Func<string, Task<T>> action)
        {
            //create a client for authentication requests
            var authenticationClient = new SwissPostOAuthClient(CreateHttpClient(), settings, GetTrackingScope(settings));

            //get token
            var token = await authenticationClient.GetAccessTokenAsync();
            try
            {
                //try to send the API request
                return await action(token);
            }
            catch (WebException webException)
            {
                //throw an exception if no response from the server

                var response = (HttpWebResponse)webException.Response;
                // Only WebException is handled here; other exceptions from the action, and any
                // failure during the retry, propagate unchanged.
                if (response == null)
                    throw new NopException(webException.Message);

                //if the response isn't unauthorized throw an exception
                if (response.StatusCode != HttpStatusCode.Unauthorized)
                    throw new NopException(string.Format(ERROR_API + "An error occurred while sending the request: {0} ({1})", response.StatusDescription, response.StatusCode), webException);

                //otherwise, try to get a new token again
                SwissPostOAuthClient.InvalidateToken();
                // InvalidateToken is a static call and is not tied to this client instance. A new
                // token is then fetched and the action is retried exactly once.
                token = await authenticationClient.GetAccessTokenAsync();
                return await action(token);
            }
        }

        #region Utilities

        /// <summary>
        /// Prefix placed in front of exception messages raised by this client.
        /// </summary>
        private const string ERROR_API = "Swiss Post API: ";
        private const string DIMENSION_CM_SYSTEM_KEYWORD = "cm";
        private const string DIMENSION_INCHES_SYSTEM_KEYWORD = "inches";

        private async Task LogMessageAsync(string message)
        {
            // Messages are dropped unless showDebugInfo is set, so callers can log without
            // checking the flag.
            if (showDebugInfo)
                await _zendatraLogger.LogMessageAsync(message);
        }

        private async Task CreateOrUpdateShippedPickedUpOrderAsync(Order order, Shipment shipment, bool notifyCustomer)
        {
            // A null order is treated like a non-pickup order and goes to the ship branch.
            if (order?.PickupInStore ?? false)
            {
                // Each branch acts only while its matching date is unset, so repeated calls do not
                // mark a shipment twice.
                if (shipment.ReadyForPickupDateUtc == null)
                {
                    await _orderProcessingService.ReadyForPickupAsync(shipment, notifyCustomer);
                }
            }
            else
            {
                if (shipment.ShippedDateUtc == null)
                {
                    await _orderProcessingService.ShipAsync(shipment, notifyCustomer);
                }
            }
        }

        /// <summary>
        /// Sets the measure fields that GetShippingOptionAsync and ConvertDimensionAsync read, so
        /// it has to run before those conversions.
        /// </summary>
        private async Task GetMeasureSettingsAsync()
        {
            //get the weight measure (we use it to convert the package weight to the required weight)
            _measureWeight = await _measureService.GetMeasureWeightBySystemKeywordAsync(SwissPostShippingDefaults.MeasureWeightSystemKeywordKg)
                ?? throw new NopException(ERROR_API + "Measure weight could not be loaded");

            // Centimetres are preferred; inches are used only when no cm dimension exists.
            _measureDimension = await _measureService.GetMeasureDimensionBySystemKeywordAsync(DIMENSION_CM_SYSTEM_KEYWORD)
                ?? await _measureService.GetMeasureDimensionBySystemKeywordAsync(DIMENSION_INCHES_SYSTEM_KEYWORD);

            // When neither dimension exists, an inches dimension is inserted and read back. Its
            // ratio is the cm ratio times 2.54, or 1 when the cm lookup returns null.
            if (_measureDimension == null)
            {
                var measureService = _measureService;
                var newHeight = new MeasureDimension
                {
                    Name = "Inch height",
                    SystemKeyword = DIMENSION_INCHES_SYSTEM_KEYWORD,
                    Ratio = (await _measureService.GetMeasureDimensionBySystemKeywordAsync(DIMENSION_CM_SYSTEM_KEYWORD))?.Ratio * 2.54M ?? 1,
                    DisplayOrder = 1
                };

                await measureService.InsertMeasureDimensionAsync(newHeight);
                _measureDimension = await _measureService.GetMeasureDimensionBySystemKeywordAsync(DIMENSION_INCHES_SYSTEM_KEYWORD);
            }

            // Still null after the insert means the dimension could not be created or reloaded.
            if (_measureDimension == null)
                throw new NopException(ERROR_API + "Measure Height 'cm' could not be loaded");

            // The primary store currency is loaded here as well, so this single call prepares all
            // the conversion state.
            _baseCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        }

        #endregion
    }
}
