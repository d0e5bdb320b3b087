/*
 * Builds the checkout shipping options from Swiss Post rates. GetShippingOptionsAsync first asks
 * _vsn for the license status and returns an empty response when that lookup fails or the status
 * is expired. Otherwise it prepares measure values, reads the customer's checkout attributes,
 * packs the cart items with PrepareNopPackagesAsync and passes the packages to
 * GetShippingRatesAsync. Each returned rate becomes an option, and a domestic product also gets a
 * pickup option when the destination passes the pickup checks. Rates go through
 * ConvertFromSwissPostAsync, and a summary is logged when showDebugInfo is set.
 */
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using Microsoft.Extensions.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services
{
    /// <summary>
    /// Represents Swiss Post client
    /// </summary>
    public partial class SwissPostClient : ISwissPostClient
    {
        #region ISwissPostClient implementation

        /// <summary>
        /// Gets available shipping options
        /// </summary>
        /// <param name="shippingOptionRequest">A request for getting shipping options</param>
        /// <returns>Represents a response of getting shipping options</returns>
        public async Task<GetShippingOptionResponse> GetShippingOptionsAsync(GetShippingOptionRequest shippingOptionRequest)
        {
            // Returned as is on the early exits, so the caller then gets neither options nor
            // errors.
            var response = new GetShippingOptionResponse();

            // This default is never read: the call below either overwrites it or throws, and the
            // catch returns.
            var licenseStatus = LicenseStatus.Unregistered;

            try
            {
                licenseStatus = await _vsn.GetLicenseStatusAsync();
            }
            catch (Exception exception)
            {
                // Logging has its own try so that a failing logger cannot turn a failed license
                // lookup into an exception during checkout.
                try
                {
                    await _zendatraLogger.ErrorAsync(exception.Message, exception);
                }
                catch
                {
                }
                return response;
            }

            // Only these two statuses stop quoting; Unregistered and every other status still go
            // on to request rates.
            if (licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
            {
                await LogMessageAsync($"Swiss Post shipping option quote skipped because license status is {licenseStatus}.");
                return response;
            }

            var country = await _countryService.GetCountryByAddressAsync(shippingOptionRequest.ShippingAddress);
            // Empty when the address has no resolvable country, which later trips the pickup check
            // for a missing country.
            var countryIsoCode = country?.TwoLetterIsoCode ?? string.Empty;

            // Called before the packages are built and rated below.
            await PrepareMeasureValuesAsync();

            // Without a customer no checkout attributes can be read, so an empty string is passed
            // to the packing step.
            var optionsOverride = shippingOptionRequest.Customer == null
                ? string.Empty
                : await _genericAttributeService
                    .GetAttributeAsync<string>(shippingOptionRequest.Customer, NopCustomerDefaults.CheckoutAttributes, shippingOptionRequest.StoreId);

            // The packages take the place of the raw cart items in the rate request, and all other
            // request fields are copied unchanged.
            var packages = await PrepareNopPackagesAsync(_swissPostShippingSettings.PackingType,
                shippingOptionRequest.Items, shippingOptionRequest.Customer, optionsOverride);

            var rateRequest = new GetShippingRateRequest
            {
                Customer = shippingOptionRequest.Customer,
                ShippingAddress = shippingOptionRequest.ShippingAddress,
                WarehouseFrom = shippingOptionRequest.WarehouseFrom,
                CountryFrom = shippingOptionRequest.CountryFrom,
                StateProvinceFrom = shippingOptionRequest.StateProvinceFrom,
                ZipPostalCodeFrom = shippingOptionRequest.ZipPostalCodeFrom,
                CountyFrom = shippingOptionRequest.CountyFrom,
                CityFrom = shippingOptionRequest.CityFrom,
                AddressFrom = shippingOptionRequest.AddressFrom,
                StoreId = shippingOptionRequest.StoreId,
                Items = packages
            };

            // A null message means pickup is still allowed; pickup being disabled in settings is
            // the first reason checked.
            var pickupRestrictionMessage = _swissPostShippingSettings.PickupPointsEnabled
                ? null
                : "Swiss Post shipping pickup options skipped because pickup option is disabled.";
            // Only the first failing check sets the message. For example, with pickup enabled and
            // a blank ZIP, the ZIP message is kept and the country checks are never evaluated.
            if (pickupRestrictionMessage == null && string.IsNullOrWhiteSpace(shippingOptionRequest.ShippingAddress?.ZipPostalCode))
                pickupRestrictionMessage = "Swiss Post shipping pickup options skipped because destination ZIP/postal code is missing.";
            else if (pickupRestrictionMessage == null && string.IsNullOrWhiteSpace(countryIsoCode))
                pickupRestrictionMessage = "Swiss Post shipping pickup options skipped because destination country is missing.";
            else if (pickupRestrictionMessage == null && !SwissPostZoneRateService.IsCountryAllowed(
                         _swissPostShippingSettings.PickupPointCountries, countryIsoCode))
                pickupRestrictionMessage =
                    $"Swiss Post shipping pickup options skipped because destination country '{countryIsoCode}' is not in pickup countries '{_swissPostShippingSettings.PickupPointCountries}'.";

            // Computed once and applied to every rate in the loop below.
            var isPickupDestinationEligible = pickupRestrictionMessage == null;

            var rateResponse = await GetShippingRatesAsync(rateRequest);
            if (rateResponse.Success)
            {
                foreach (var rate in rateResponse.ShippingRates)
                {
                    // TransitDays arrives as a string: "3" gives 3, while an empty or non-numeric
                    // value such as "2-3" leaves it null instead of failing.
                    int? transitDays = null;
                    if (!string.IsNullOrWhiteSpace(rate.TransitDays) && int.TryParse(rate.TransitDays, out var parsedTransitDays))
                        transitDays = parsedTransitDays;

                    response.ShippingOptions.Add(new ShippingOption
                    {
                        Name = rate.Name,
                        Rate = await ConvertFromSwissPostAsync(rate.Rate),
                        Description = rate.Description,
                        TransitDays = transitDays
                    });

                    // Each eligible domestic rate yields a second option right after the standard
                    // one, so a domestic product can appear twice in the list.
                    if (!isPickupDestinationEligible || !SwissPostProducts.IsDomestic(rate.ProductCode))
                        continue;

                    // With PickupPointFeeOverride set, the fixed PickupPointFee replaces the
                    // carrier rate for the pickup option; otherwise the pickup option costs the
                    // same as the standard option.
                    response.ShippingOptions.Add(new ShippingOption
                    {
                        Name = await GetPickupOptionNameAsync(rate.ProductCode),
                        Rate = await ConvertFromSwissPostAsync(_swissPostShippingSettings.PickupPointFeeOverride
                            ? _swissPostShippingSettings.PickupPointFee
                            : rate.Rate),
                        Description = rate.Description,
                        TransitDays = transitDays
                    });
                }
            }
            else
            {
                // Rate errors are copied only when the rate lookup reports failure.
                foreach (var error in rateResponse.Errors)
                {
                    response.AddError(error);
                }
            }

            //clear errors if shipping options are available
            if (response.ShippingOptions.Any())
                response.Errors.Clear();

            // The debug report lists the requested items, any remaining errors, the pickup
            // decision with its reason and every option returned.
            if (showDebugInfo)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Swiss Post shipping options request:");
                foreach (var item in shippingOptionRequest.Items)
                {
                    // When item.Product is null the product name is left blank.
                    sb.AppendLine($"ProductId={item.ShoppingCartItem.ProductId}, ProductName={item.Product?.Name}, Qty={item.GetQuantity()}");
                }
                foreach (var error in response.Errors)
                {
                    sb.AppendLine($"Error={error}");
                }
                sb.AppendLine($"Pickup destination eligible={isPickupDestinationEligible}{(isPickupDestinationEligible ? string.Empty : $", reason={pickupRestrictionMessage}")}");
                sb.AppendLine($"Shipping options returned={response.ShippingOptions.Count}");
                foreach (var option in response.ShippingOptions)
                {
                    sb.AppendLine($"Option={option.Name}, Rate={option.Rate}");
                }
                await LogMessageAsync(sb.ToString());
            }

            return response;
        }

        #endregion
    }
}
