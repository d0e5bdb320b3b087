/*
 * Builds dropdown data for the zone and rate forms from the zone names the zone service knows. It
 * also turns an import result into admin notices and log entries.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

public partial class SwissPostShippingSettingsController : BaseAdminController
{
    #region Methods

    #region Configure

    private async Task<IList<SelectListItem>> GetAvailableZonesAsync(int selected)
    {
        var zoneNames = await _zoneRateService.GetZoneNamesAsync();
        var values = zoneNames.Keys.ToList();
        // A selected zone with no known name is still listed, so the form keeps showing the stored
        // value. Such an entry shows just the number, while a named one shows text such as "2.0 -
        // Neighbouring countries".
        if (selected > 0 && !values.Contains(selected))
            values.Add(selected);

        var items = values
            .OrderBy(zone => zone)
            .Select(zone => new SelectListItem
            {
                Value = zone.ToString(),
                Text = zoneNames.TryGetValue(zone, out var name)
                    ? $"{zone}.0 - {name}"
                    : zone.ToString(),
                Selected = zone == selected
            })
            .ToList();

        return items;
    }

    private async Task PrepareModelsAsync(SwissPostZoneModel model)
    {
        model.AvailableCountries = await PrepareSelectListsAsync(model.CountryId);

        var zoneNames = await _zoneRateService.GetZoneNamesAsync();
        // Names shared by several zone rules appear once, ignoring case, and blank names are left
        // out.
        model.AvailableZoneNames = zoneNames.Values
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private async Task NotifyImportAsync(
        SwissPostImportResult result,
        string successResource,
        object[] successArgs,
        string failedResource,
        string what,
        string fileName
    )
    {
        // On success, the notice text is filled from successArgs, while the log line takes its
        // count from result.Count.
        if (result.Success)
        {
            var format = await _localizationService.GetResourceAsync(successResource);
            NotifySuccess(string.Format(format, successArgs), true);
            await LogInformationAsync($"{what} imported from '{fileName}': {result.Count}");
            return;
        }

        // At most ten errors are shown, each HTML-encoded; with 13 errors the notice lists ten and
        // then "And 3 more.". The log line below gets every error, unencoded.
        var errors = result.Errors.Take(10).Select(System.Net.WebUtility.HtmlEncode).ToList();
        if (result.Errors.Count > 10)
            errors.Add($"And {result.Errors.Count - 10} more.");
        var notice = await _localizationService.GetResourceAsync(failedResource);
        NotifyError(System.Net.WebUtility.HtmlEncode(notice) + ", " + string.Join(", ", errors), false);
        await LogInformationAsync($"{what} import from '{fileName}' failed: " + string.Join(", ", result.Errors));
    }

    #endregion

    #endregion
}
