/*
 * Computes one rate entry per Swiss Post product for a destination. GetShippingRatesAsync resolves
 * the destination country and ZIP to a delivery zone, sums the package weights and asks
 * CalculateRateAsync for a price for each product in SwissPostProducts.AllProducts. With
 * ShowAllRates set, disabled or unpriced products stay in the list with a zero rate and HasRate
 * false; otherwise they are dropped. An empty result carries an error that says whether the zone
 * or the rates were missing.
 */
using System.Globalization;
using System.Text;
using Nop.Services.Directory;
using Nop.Web.Framework.Components;
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

/// <summary>
/// SwissPost API service
/// </summary>
public partial class SwissPostClient : ISwissPostClient
{
    #region Methods

    /// <summary>
    /// Gets the shipping rate
    /// </summary>
    /// <param name="shippingRateRequest">Shipping rate request</param>
    /// <returns>Represents a response of getting shipping rate</returns>
    public virtual async Task<GetShippingRateResponse> GetShippingRatesAsync(GetShippingRateRequest shippingRateRequest)
    {
        // A null request is rejected at once; a null ShippingAddress, by contrast, is tolerated
        // below.
        if (shippingRateRequest == null)
            throw new ArgumentNullException(nameof(shippingRateRequest));

        var result = new GetShippingRateResponse();

        // Resolve country ISO and zip from shipping address
        var country = shippingRateRequest.ShippingAddress is not null
            ? await _countryService.GetCountryByAddressAsync(shippingRateRequest.ShippingAddress)
            : null;

        // Without a country no zone can be resolved, so every product ends up unpriced.
        var countryIso = country?.TwoLetterIsoCode ?? string.Empty;
        var zip = shippingRateRequest.ShippingAddress?.ZipPostalCode;

        // Resolve the delivery zone of the destination
        var destinationDeliveryZone = country is not null
            ? await _zoneRateService.ResolveZoneAsync(country.Id, zip)
            : null;

        // Use the cart items; if there are none, use a single package of 0.1 kg
        var items = shippingRateRequest.Items.Any()
            ? shippingRateRequest.Items
            : new List<NopShipmentPackage>
            {
                new NopShipmentPackage { Weight = 0.1M }
            };

        // Used only in messages; packages of 0.5 and 1.2 kg give 1.7.
        var totalWeightKg = items.Sum(item => item.Weight);

        foreach (var productCode in SwissPostProducts.AllProducts.Keys)
        {
            // A disabled product is still listed when ShowAllRates is set.
            if (!IsModuleEnabled(productCode) && !shippingRateRequest.ShowAllRates)
                continue;

            // Starts unpriced, so a missing zone leads straight to the skip or zero-rate path
            // below.
            var (rawRate, isBulky) = (null as decimal?, false);

            if (destinationDeliveryZone.HasValue)
                (rawRate, isBulky) = await CalculateRateAsync(items, productCode, destinationDeliveryZone.Value);

            // Products that CalculateRateAsync cannot price are skipped unless ShowAllRates is
            // set.
            if (!rawRate.HasValue && !shippingRateRequest.ShowAllRates)
                continue;

            // A transit value of zero or less is stored as null rather than as text.
            var transitDays = GetTransitDays(productCode);

            result.ShippingRates.Add(new ShippingRate
            {
                Rate = rawRate ?? 0,
                Name = await GetOptionNameAsync(productCode, null),
                Description = await GetOptionDescriptionAsync(productCode, null),
                TransitDays = transitDays > 0 ? transitDays.ToString(CultureInfo.InvariantCulture) : null,
                ProductCode = productCode,
                HasRate = rawRate.HasValue,
                IsBulky = isBulky
            });
        }

        // The list is empty only when every product was skipped. The message tells a missing zone
        // apart from a zone with no matching rates.
        if (!result.ShippingRates.Any())
        {
            result.AddError(destinationDeliveryZone.HasValue
                ? $"No rates available for zone {destinationDeliveryZone} ({countryIso}, zip {zip}), weight {SwissPostShippingDefaults.FormatNumber(totalWeightKg)} kg, {items.Count} package(s)."
                : $"No DeliveryZone found for country {countryIso}, zip {zip} — please check your zone assignments.");
        }

        // Each product's rate, HasRate and IsBulky flags are logged after the zone and weight
        // summary.
        if (showDebugInfo)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"OPC-Rate: country {countryIso}, zip {zip}, zone {destinationDeliveryZone?.ToString() ?? string.Empty}, weight {SwissPostShippingDefaults.FormatNumber(totalWeightKg)} kg, packages {items.Count}");
            foreach (var rate in result.ShippingRates)
                sb.AppendLine($"  ProductCode={rate.ProductCode}, Name={rate.Name}, Rate={rate.Rate}, HasRate={rate.HasRate}, IsBulky={rate.IsBulky}");
            await LogMessageAsync(sb.ToString());
        }

        return result;
    }

    #endregion
}
