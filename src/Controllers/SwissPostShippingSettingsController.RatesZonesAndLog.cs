/*
 * Admin actions behind the plugin settings page. They clear and download the log file, list, add,
 * edit and delete rates and zones, import and export rates as CSV, renew the trial, and build the
 * cells of one pivot row. The grid endpoints return every record in one JSON answer with totals
 * equal to the row count. The add, delete, import and trial actions answer with an empty JSON
 * result and report through notifications; the edit pages use ModelState and redirects back to
 * Configure.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Logger;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Nop.Core;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Core.Infrastructure;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

/// <summary>
/// SwissPost Shipping settings inside the nopCommerce admin plugin settings page.
/// </summary>
public partial class SwissPostShippingSettingsController : BaseAdminController
{
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public IActionResult ClearLogFile()
    {
        _logger.ClearLogFile();

        return EmptyResponse();
    }

    private IActionResult EmptyResponse() => new NullJsonResult();

    /// <summary>
    /// Names starting with "~/" are used as given. Any other name is expanded; for example
    /// "RateEdit" becomes
    /// "~/Plugins/MelveVo.Plugin.Shipping.SwissPostShipping/Views/SwissPostRateEdit.cshtml".
    /// </summary>
    private static string GetViewName(string viewName)
        => viewName.StartsWith("~/", StringComparison.Ordinal) ? viewName : $"~/Plugins/MelveVo.Plugin.Shipping.SwissPostShipping/Views/SwissPost{viewName}.cshtml";

    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public async Task<IActionResult> GetLogFile()
    {
        // When the logger returns null, an empty JSON result is sent. Otherwise the bytes are sent
        // as an octet stream named after the file name of the log file path.
        var content = await _logger.ReadAllBytesAsync();
        if (content != null)
        {
            return File(content, MimeTypes.ApplicationOctetStream, _fileProvider.GetFileName(_logger.GetLogFilePath()));
        }

        return EmptyResponse();
    }

    #region Rates

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public virtual async Task<IActionResult> RateList(SwissPostRateSearchModel searchModel)
    {
        // Rates and zone names are loaded once. Each row then gets the product display name with
        // the trimmed upper-case code in parentheses, the zone formatted with its name, and the
        // weight text from GetMessageAboutFreeShippingAsync, which receives the full rate list.
        var rates = await _zoneRateService.GetAllRatesAsync();
        var zoneNames = await _zoneRateService.GetZoneNamesAsync();

        var data = new List<SwissPostRateModel>();
        foreach (var rate in rates)
        {
            var rateModel = rate.ToModel<SwissPostRateModel>();
            rateModel.ProductName = SwissPostProducts.GetDisplayName(rate.Product) + " (" + (rate.Product ?? string.Empty).Trim().ToUpperInvariant() + ")";
            rateModel.ZoneName = FormatIdWithName(rate.Zone, zoneNames);
            rateModel.WeightText = await GetMessageAboutFreeShippingAsync(rate, rates);
            data.Add(rateModel);
        }

        // No paging or filtering is applied. Both totals equal the row count, and the grid's Draw
        // counter is echoed back.
        var model = new SwissPostRateListModel
        {
            Data = data,
            Draw = searchModel.Draw,
            RecordsTotal = data.Count,
            RecordsFiltered = data.Count
        };

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public virtual async Task<IActionResult> RatePivot()
    {
        var viewName = GetViewName("~/Plugins/MelveVo.Plugin.Shipping.SwissPostShipping/Views/SwissPostRateList.cshtml");
        var pivot = await CreateRatePivotListModelAsync();
        return PartialView(viewName, pivot);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public virtual async Task<IActionResult> RateAdd(ConfigureModel model)
    {
        // A missing NewRate is validated as an empty model, with id 0 standing for a new rate. If
        // validation fails, each message is sent as an error notification and nothing is inserted.
        var rateModel = model.NewRate ?? new SwissPostRateModel();
        var validationErrors = await ValidateRateAsync(rateModel, 0);
        if (validationErrors.Any())
        {
            foreach (var message in validationErrors)
                NotifyError(message);

            return EmptyResponse();
        }

        // Product is stored as posted. The list, pivot and edit views trim and upper-case it only
        // when displaying it.
        await _zoneRateService.InsertRateAsync(new SwissPostRate
        {
            Product = rateModel.Product,
            Zone = rateModel.Zone,
            Weight = rateModel.Weight,
            Price = rateModel.Price
        });

        NotifySuccess(await _localizationService.GetResourceAsync("ZENDATRA.SwissPostShipping.Rates.SavedSuccessfully"));
        return EmptyResponse();
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public virtual async Task<IActionResult> RateDelete(int id)
    {
        // An unknown id is ignored, and the answer is an empty JSON result either way.
        var rate = await _zoneRateService.GetRateByIdAsync(id);
        if (rate != null)
            await _zoneRateService.DeleteRateAsync(rate);

        return new NullJsonResult();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public virtual async Task<IActionResult> RateEdit(int id)
    {
        var rate = await _zoneRateService.GetRateByIdAsync(id);
        if (rate == null)
            return RedirectToAction("Configure");

        var model = rate.ToModel<SwissPostRateModel>();
        // The stored product is trimmed and upper-cased before the product select list is built
        // from it, matching the form used in the list and pivot.
        model.Product = (model.Product ?? string.Empty).Trim().ToUpperInvariant();
        model.AvailableProducts = GetAvailableProducts(model.Product);
        model.AvailableZones = await GetAvailableZonesAsync(rate.Zone);

        return View(GetViewName("~/Plugins/MelveVo.Plugin.Shipping.SwissPostShipping/Views/SwissPostRateEdit.cshtml"), model);
    }

    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public virtual async Task<IActionResult> RateEdit(SwissPostRateModel model, bool continueEditing)
    {
        var rate = await _zoneRateService.GetRateByIdAsync(model.Id);
        if (rate == null)
            return RedirectToAction("Configure");

        // Validation is given the rate's own id, whereas RateAdd passes 0. Validation messages are
        // added to ModelState unlocalized.
        var validationErrors = await ValidateRateAsync(model, rate.Id);
        foreach (var message in validationErrors)
            ModelState.AddModelError(string.Empty, message);

        // Select lists are rebuilt from the posted product and zone before the edit view is shown
        // again.
        if (!ModelState.IsValid)
        {
            model.AvailableProducts = GetAvailableProducts(model.Product);
            model.AvailableZones = await GetAvailableZonesAsync(model.Zone);
            return View(GetViewName("RateEdit"), model);
        }

        rate.Product = model.Product;
        rate.Zone = model.Zone;
        rate.Weight = model.Weight;
        rate.Price = model.Price;
        await _zoneRateService.UpdateRateAsync(rate);

        NotifySuccess(await _localizationService.GetResourceAsync("ZENDATRA.SwissPostShipping.Rates.SavedSuccessfully"));
        // continueEditing is true when the form was posted with the save-continue button; the user
        // then stays on this rate's edit page.
        return continueEditing
            ? RedirectToAction("RateEdit", new { id = rate.Id })
            : RedirectToAction("Configure");
    }

    #endregion

    #region Zones

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public virtual async Task<IActionResult> ZoneList(SwissPostZoneSearchModel searchModel)
    {
        var zones = await _zoneRateService.GetAllZonesAsync();

        // Countries, including hidden ones, are put in an id-to-name dictionary. A zone with
        // CountryId 0 shows the localized any-country text, and an id missing from the dictionary
        // shows the number itself.
        var countries = (await _countryService.GetAllCountriesAsync(showHidden: true))
            .ToDictionary(country => country.Id, country => country.Name);

        var anyCountry = await _localizationService.GetResourceAsync("ZENDATRA.SwissPostShipping.Zones.AnyCountry");

        var data = zones
            .Select(zone =>
            {
                var zoneModel = zone.ToModel<SwissPostZoneModel>();
                zoneModel.CountryName = zone.CountryId == 0
                    ? anyCountry
                    : countries.TryGetValue(zone.CountryId, out var name) ? name : zone.CountryId.ToString(CultureInfo.InvariantCulture);
                return zoneModel;
            })
            .ToList();

        var model = new SwissPostZoneListModel
        {
            Data = data,
            Draw = searchModel.Draw,
            RecordsTotal = data.Count,
            RecordsFiltered = data.Count
        };

        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public virtual async Task<IActionResult> ZoneAdd(ConfigureModel model)
    {
        var zoneModel = model.NewZone ?? new SwissPostZoneModel();
        // Zone validation returns resource keys, which are localized here, unlike rate validation
        // messages, which are shown as returned.
        var validationErrors = await ValidateZoneAsync(zoneModel);
        if (validationErrors.Any())
        {
            foreach (var message in validationErrors)
                NotifyError(await _localizationService.GetResourceAsync(message));

            return EmptyResponse();
        }

        await _zoneRateService.InsertZoneAsync(new SwissPostZone
        {
            Zone = zoneModel.Zone,
            Name = zoneModel.Name,
            Description = zoneModel.Description,
            CountryId = zoneModel.CountryId,
            ZipFrom = zoneModel.ZipFrom,
            ZipTo = zoneModel.ZipTo,
            DisplayOrder = zoneModel.DisplayOrder
        });
        // The rename runs after the insert, with the zone number and the name just saved.
        await _zoneRateService.RenameZoneAsync(zoneModel.Zone, zoneModel.Name);

        NotifySuccess(await _localizationService.GetResourceAsync("ZENDATRA.SwissPostShipping.Zones.SavedSuccessfully"));
        return EmptyResponse();
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public virtual async Task<IActionResult> ZoneDelete(int id)
    {
        var zone = await _zoneRateService.GetZoneByIdAsync(id);
        if (zone != null)
            await _zoneRateService.DeleteZoneAsync(zone);

        return new NullJsonResult();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public virtual async Task<IActionResult> ZoneEdit(int id)
    {
        var zone = await _zoneRateService.GetZoneByIdAsync(id);
        if (zone == null)
            return RedirectToAction("Configure");

        var model = zone.ToModel<SwissPostZoneModel>();
        await PrepareModelsAsync(model);

        return View(GetViewName("~/Plugins/MelveVo.Plugin.Shipping.SwissPostShipping/Views/SwissPostZoneEdit.cshtml"), model);
    }

    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public virtual async Task<IActionResult> ZoneEdit(SwissPostZoneModel model, bool continueEditing)
    {
        var zone = await _zoneRateService.GetZoneByIdAsync(model.Id);
        if (zone == null)
            return RedirectToAction("Configure");

        foreach (var message in await ValidateZoneAsync(model))
            ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync(message));

        if (!ModelState.IsValid)
        {
            await PrepareModelsAsync(model);
            return View(GetViewName("ZoneEdit"), model);
        }

        zone.Zone = model.Zone;
        zone.Name = model.Name;
        zone.Description = model.Description;
        zone.CountryId = model.CountryId;
        zone.ZipFrom = model.ZipFrom;
        zone.ZipTo = model.ZipTo;
        zone.DisplayOrder = model.DisplayOrder;
        await _zoneRateService.UpdateZoneAsync(zone);
        // As in ZoneAdd, the rename follows the save and uses the zone's updated number and name.
        await _zoneRateService.RenameZoneAsync(zone.Zone, zone.Name);

        var msg = await _localizationService.GetResourceAsync("ZENDATRA.SwissPostShipping.Zones.UpdateSuccess");
        NotifySuccess(msg);

        return continueEditing
            ? RedirectToAction("ZoneEdit", new { id = zone.Id })
            : RedirectToAction("Configure");
    }

    #endregion

    #region Import / Export

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public virtual async Task<IActionResult> ImportRates(bool replaceRates, IFormFile importratesfile)
    {
        try
        {
            // A null or empty upload only produces an error notification.
            if (importratesfile == null || importratesfile.Length == 0)
            {
                NotifyError(await _localizationService.GetResourceAsync("ZENDATRA.SwissPostShipping.Rates.File.Missing"));
                return EmptyResponse();
            }

            SwissPostImportResult result;
            // The upload stream is disposed as soon as the import service returns, before the
            // result is reported.
            await using (var stream = importratesfile.OpenReadStream())
            {
                result = await _importExportService.ImportRatesAsync(stream, importratesfile.FileName, replaceRates);
            }

            // The result is reported against the importratesfile field, with the success and
            // partial-import resource keys and the imported count.
            await HandleImportResultAsync("importratesfile", importratesfile.FileName, result,
                "ZENDATRA.SwissPostShipping.Rates.Import.Success",
                "ZENDATRA.SwissPostShipping.Rates.Import.Partial",
                result.Count);
        }
        catch (Exception exc)
        {
            // Any exception from reading or importing becomes an error notification, and the
            // answer is still an empty JSON result.
            await _notificationService.ErrorNotificationAsync(exc);
        }

        return EmptyResponse();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public virtual async Task<IActionResult> ExportRates()
    {
        // All rates are returned as a text/csv download named swisspost-rates.csv.
        var content = await _importExportService.ExportRatesAsync();
        return File(content, MimeTypes.TextCsv, "swisspost-rates.csv");
    }

    #endregion

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_SETTINGS)]
    public async Task<IActionResult> ExtendTrial()
    {
        // A false result from RenewTrialPeriodAsync counts as the trial being over. Debug text is
        // then logged and any errors are shown; otherwise a fixed success message is shown.
        var trialIsOver = !await _testDataPlugin.RenewTrialPeriodAsync();

        if (trialIsOver)
        {
            await LogInformationAsync(_testDataPlugin.GetDebug());

            if (_testDataPlugin.HasErrors())
            {
                foreach (var errorMessage in _testDataPlugin.GetErrors())
                    NotifyError(errorMessage);
            }
        }
        else
        {
            NotifySuccess("Trial period renewed successfully.");
        }

        return EmptyResponse();
    }

    /// <summary>
    /// Builds one cell per zone in the given column order. A per-kg row takes the first per-kg rate
    /// of the zone whatever its weight, while a fixed row needs an exact weight match. A missing
    /// rate gives RateId 0 and a null Price; for example, zones [1, 2] with a 2 kg rate only in
    /// zone 1 give one filled cell and one empty cell.
    /// </summary>
    private static SwissPostRatePivotRowModel BuildPivotRow(decimal weight, bool perKg, IList<SwissPostRate> productRates, IList<int> zones)
    {
        var row = new SwissPostRatePivotRowModel
        {
            Weight = weight,
            IsPerKg = perKg
        };

        foreach (var zone in zones)
        {
            var rate = productRates.FirstOrDefault(r => r.Zone == zone && (perKg ? r.IsPerKg : r.Weight == weight));
            row.Cells.Add(new SwissPostRatePivotCellModel
            {
                RateId = rate?.Id ?? 0,
                Price = rate?.Price
            });
        }

        return row;
    }
}
