/*
 * Helpers for the settings controller. They build the weight text shown for each rate, look up
 * prefixed localized resources, write log messages only in debug mode and log the licence message.
 * They also build a country select list that starts with an entry for value 0, and the pivot model
 * that lays rates out per product as weight rows against zone columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

/// <summary>
/// Represents a SwissPostShipping settings controller
/// </summary>
public partial class SwissPostShippingSettingsController : BaseAdminController
{
    private async Task<string> GetMessageAboutFreeShippingAsync (SwissPostRate rate, IList<SwissPostRate> rates)
    {
        // For a rate that is not per kg, the localized text is formatted with that rate's own
        // weight through FormatNumber.
        if (!rate.IsPerKg)
            return string.Format (await GetResourceAsync(e.a("src/MelveVo.Plugin.Shipping.SwissPostShipping/Controllers/SwissPostShippingSettingsController.cs", 15299)), SwissPostShippingDefaults.FormatNumber (rate.Weight));

        // For a per-kg rate, the weight shown is the largest Weight among all per-kg rates in the
        // given list; the filter is by IsPerKg only. DefaultIfEmpty keeps Max from throwing on an
        // empty set and yields 0.
        var productRates = rates.Where (r => r.IsPerKg);
        var kgFreeFrom = productRates.Select (r => r.Weight).DefaultIfEmpty ().Max ();
        return string.Format (await GetResourceAsync(e.a("src/MelveVo.Plugin.Shipping.SwissPostShipping/Controllers/SwissPostShippingSettingsController.cs", 15579)), SwissPostShippingDefaults.FormatNumber (kgFreeFrom));
    }

    private async Task<string> GetResourceAsync (string key)
    {
        // The value returned by e.a is concatenated with the given key, and the combined string is
        // looked up as a localized resource.
        return await _localizationService.GetResourceAsync(e.a("src/MelveVo.Plugin.Shipping.SwissPostShipping/Controllers/SwissPostShippingSettingsController.cs", 62947) + key);
    }

    private async Task LogActivityAsync (string message)
    {
        // Nothing is written unless _showDebugInfo is set.
        if (!_showDebugInfo)
            return;

        await _logger.LogMessageAsync (message);
    }

    private async Task LogLicenceAsync ()
    {
        // The licence text is logged only when it is not null or empty.
        var text = await _testDataPlugin.GetMessageAboutLicenceAsync ();
        if (!string.IsNullOrEmpty (text))
            await LogInformationAsync (text);
    }

    /// <summary>
    /// The first item is selected when selected is 0. Countries follow, including hidden ones
    /// (language 0, showHidden true), each with its Id as the value, and the item whose Id equals
    /// selected is marked selected.
    /// </summary>
    private async Task<IList<SelectListItem>> PrepareSelectListsAsync (int selected)
    {
        return new List<SelectListItem> {
        new ()
        {
            Text = await GetResourceAsync(e.a("__tmp/5122569d8862.cs", 4096)),
            Value = e.a("src/MelveVo.Plugin.Shipping.SwissPostShipping/Controllers/SwissPostShippingSettingsController.cs", 16122),
            Selected = selected == 0
        }
    }.Concat ((await _countryService.GetAllCountriesAsync (0, true)).Select (country => new SelectListItem {
        Value = country.Id.ToString (),
        Selected = country.Id == selected,
        Text = country.Name
    })).ToList ();
    }

    private async Task<SwissPostRatePivotListModel> CreateRatePivotListModelAsync ()
    {
        var rates = await _zoneRateService.GetAllRatesAsync ();
        var zoneNames = await _zoneRateService.GetZoneNamesAsync ();
        var model = new SwissPostRatePivotListModel {
            PrimaryStoreCurrencyCode = (await _currencyService.GetCurrencyByIdAsync (_currencySettings.PrimaryStoreCurrencyId))?.CurrencyCode
        };

        // The product codes are the known product keys followed by every rate's Product, trimmed
        // and upper-cased, with blanks dropped and duplicates removed. For example, rates with "
        // eco" and "ECO" both give "ECO". Codes without any matching rate are skipped below.
        foreach (var productCode in SwissPostProducts.AllProducts.Keys.Concat (rates.Select (rate => (rate.Product ?? string.Empty).Trim ().ToUpperInvariant ())).Where (code => code.Length > 0).Distinct ().ToList ()) {
            // Rates match the code after trimming and with case ignored, so stored values need no
            // normalizing.
            var productRates = rates.Where (rate => string.Equals ((rate.Product ?? string.Empty).Trim (), productCode, StringComparison.OrdinalIgnoreCase)).ToList ();
            if (!productRates.Any ())
                continue;

            var productModel = new SwissPostRatePivotModel {
                Product = productCode,
                ProductName = $"{SwissPostProducts.GetDisplayName (productCode)} ({productCode})"
            };
            // Each distinct zone of the product becomes a column, sorted ascending. Its name comes
            // from zoneNames, or is empty when the zone has no entry there.
            var zones = productRates.Select (rate => rate.Zone).Distinct ().OrderBy (zone => zone).ToList ();
            foreach (var zone in zones)
                productModel.Zones.Add (new SwissPostRatePivotZoneModel {
                    Zone = zone,
                    Name = zoneNames.TryGetValue (zone, out var name) ? name : string.Empty
                });

            // Each distinct fixed weight becomes a row, sorted ascending. MaxWeight is the largest
            // of these, or 0 when the product has only per-kg rates.
            var regularWeights = productRates.Where (rate => !rate.IsPerKg).Select (rate => rate.Weight).Distinct ().OrderBy (weight => weight).ToList ();
            productModel.MaxWeight = regularWeights.LastOrDefault ();
            foreach (var weight in regularWeights)
                productModel.Rows.Add (BuildPivotRow (weight, false, productRates, zones));

            // When any per-kg rate exists, one per-kg row with weight 0 is appended after all
            // fixed-weight rows.
            if (productRates.Any (rate => rate.IsPerKg))
                productModel.Rows.Add (BuildPivotRow (decimal.Zero, true, productRates, zones));

            model.Pivots.Add (productModel);
        }

        return model;
    }
}
