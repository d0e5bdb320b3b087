/*
 * Checks the rate and zone forms before they are stored and returns a list of error entries that
 * is empty when the input is acceptable. Both methods also normalize the model in place, so
 * callers should save the model they passed in rather than the raw input.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

/// <summary>
/// Controller for Swiss Post shipping settings page
/// </summary>
public partial class SwissPostShippingSettingsController : BaseAdminController
{
    /// <summary>
    /// Errors here are localized texts. A rate whose Id equals excludeRateId does not count as a
    /// duplicate, so an edited rate can keep its own product, zone and weight.
    /// </summary>
    private async Task<IList<string>> ValidateRateAsync(SwissPostRateModel model, int excludeRateId)
    {
        var errors = new List<string>();

        var product = SwissPostProducts.NormalizeProduct(model.Product);
        if (product == null)
            errors.Add(await _localizationService.GetResourceAsync("Admin.Plugins.MelveVo.SwissPostShipping.Rates.Product.Invalid"));
        else
            model.Product = product;

        var zoneNames = await _zoneRateService.GetZoneNamesAsync();
        if (model.Zone <= 0 || !zoneNames.ContainsKey(model.Zone))
            errors.Add(string.Format(await _localizationService.GetResourceAsync("Admin.Plugins.MelveVo.SwissPostShipping.Rates.Zone.Invalid"), model.Zone));

        // Negative weight or price is clamped to zero before the duplicate lookup, so a weight of
        // -1 is checked as 0.
        model.Weight = Math.Max(model.Weight, decimal.Zero);
        model.Price = Math.Max(model.Price, decimal.Zero);

        if (product != null)
        {
            var existing = await _zoneRateService.GetRateAsync(product, model.Zone, model.Weight);
            if (existing != null && existing.Id != excludeRateId)
                errors.Add(string.Format(await _localizationService.GetResourceAsync("Admin.Plugins.MelveVo.SwissPostShipping.Rates.Duplicate"),
                    SwissPostProducts.GetDisplayName(product), model.Zone));
        }

        return errors;
    }

    /// <summary>
    /// Unlike the rate errors, the entries here are resource keys, not resolved text. Name and
    /// description are cut to 100 and 200 characters instead of being rejected.
    /// </summary>
    private async Task<IList<string>> ValidateZoneAsync(SwissPostZoneModel model)
    {
        var errors = new List<string>();

        if (model.Zone <= 0)
            errors.Add("Admin.Plugins.MelveVo.SwissPostShipping.Zones.Zone.Invalid");

        model.Name = (model.Name ?? string.Empty).Trim();
        if (model.Name.Length == 0 && model.Zone > 0)
        {
            // Default to the known name of the zone
            var zoneNames = await _zoneRateService.GetZoneNamesAsync();
            if (zoneNames.TryGetValue(model.Zone, out var zoneName))
                model.Name = zoneName;
        }
        if (model.Name.Length == 0)
            errors.Add("Admin.Plugins.MelveVo.SwissPostShipping.Zones.Name.Invalid");
        if (model.Name.Length > 100)
            model.Name = model.Name[..100];

        model.Description = (model.Description ?? string.Empty).Trim();
        if (model.Description.Length > 200)
            model.Description = model.Description[..200];

        // CountryId 0 means any country and is accepted; negative ids, and ids with no stored
        // country, are errors.
        var countryInvalid = model.CountryId < 0 || (model.CountryId > 0 && await _countryService.GetCountryByIdAsync(model.CountryId) == null);
        if (countryInvalid)
            errors.Add("Admin.Plugins.MelveVo.SwissPostShipping.Zones.Country.Invalid");

        model.ZipFrom = (model.ZipFrom ?? string.Empty).Trim().ToUpperInvariant();
        model.ZipTo = (model.ZipTo ?? string.Empty).Trim().ToUpperInvariant();
        // An empty bound copies the other one, so ZipFrom "8000" with an empty ZipTo becomes the
        // single-code range 8000 to 8000. When both are empty, both stay empty.
        if (model.ZipFrom.Length == 0)
            model.ZipFrom = model.ZipTo;
        else if (model.ZipTo.Length == 0)
            model.ZipTo = model.ZipFrom;

        // Order is checked on the normalized codes through the zone service's comparison, so a
        // range whose start sorts after its end is rejected.
        if (model.ZipFrom.Length > 20 || model.ZipTo.Length > 20
            || SwissPostZoneRateService.CompareZip(
                SwissPostZoneRateService.NormalizeZip(model.ZipFrom), SwissPostZoneRateService.NormalizeZip(model.ZipTo)) > 0)
        {
            errors.Add("Admin.Plugins.MelveVo.SwissPostShipping.Zones.Zip.Invalid");
        }

        return errors;
    }
}
