/*
 * Covers shipment tracking, label folders and file lookup, address checks, and the create, return
 * and discard label operations. GetShippingLabelAsync and GetReturnLabelAsync prepare measure
 * values and call GenerateLabelsAsync with the matching folder. They copy its warnings and ident
 * codes into the response and store the codes on the shipment before reporting any error. Label
 * files are found by the <identCode>_* naming that SaveLabelsAsync uses, and several tracking
 * numbers travel as one comma-separated string.
 */
using Newtonsoft.Json;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Tracking;
using Nop.Services.Stores;
using MelveVo.Plugin.Shipping.SwissPostShipping.API;
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Helpers;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

/// <summary>
/// Represents plugin client implementation
/// </summary>
public partial class SwissPostClient : ISwissPostClient
{
    public virtual async Task<IList<ShipmentStatusEvent>> GetShipmentEventsAsync(string trackingNumber)
    {
        if (string.IsNullOrWhiteSpace(trackingNumber))
            return [];

        try
        {
            var shipmentEvents = new List<ShipmentStatusEvent>();
            // Codes are split on commas and trimmed, which matches the ", " joined form stored on
            // the shipment. The events of all codes are merged into one list.
            foreach (var code in trackingNumber.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(code => code.Trim()))
            {
                shipmentEvents.AddRange(await _trackingClient.GetEventsAsync(code));
            }

            return shipmentEvents;
        }
        catch (Exception exception)
        {
            // A failure for any code discards the events already fetched and returns an empty
            // list.
            await ErrorAsync($"{PluginLog.SystemName}: Get shipment events for {trackingNumber} failed: {exception.Message}");
            return [];
        }
    }

    public string GetShippingLabelsFolder()
    {
        // Maps the configured relative path and creates the folder when it is missing, so callers
        // receive an existing folder.
        var folder = _fileProvider.MapPath(SwissPostShippingDefaults.ShippingLabelsPath);
        if (!_fileProvider.DirectoryExists(folder))
            _fileProvider.CreateDirectory(folder);

        return folder;
    }

    public string GetReturnLabelsFolder()
    {
        var folder = _fileProvider.MapPath(SwissPostShippingDefaults.ReturnLabelsPath);
        if (!_fileProvider.DirectoryExists(folder))
            _fileProvider.CreateDirectory(folder);

        return folder;
    }

    private IList<string> GetLabelFilePath(string folder, string trackingNumbers)
    {
        var files = new List<string>();
        var codes = (trackingNumbers ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(code => code.Trim());

        foreach (var identCode in codes)
        {
            // Codes that fail the tracking-number check are skipped and never become part of a
            // file search pattern.
            if (!SwissPostShippingDefaults.IsValidTrackingNumber(identCode))
                continue;

            // Matches every file named with the code and an underscore, such as <code>_label.pdf
            // and <code>_label2.pdf.
            files.AddRange(_fileProvider.EnumerateFiles(folder, $"{identCode}_*.*", true));
        }

        // Removes duplicates, ignoring case, for codes listed more than once.
        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public IList<string> GetShippingLabelFilePath(string trackingNumbers)
        => GetLabelFilePath(GetShippingLabelsFolder(), trackingNumbers);

    public IList<string> GetReturnLabelFilePath(string trackingNumbers)
        => GetLabelFilePath(GetReturnLabelsFolder(), trackingNumbers);

    private void DeleteLabelFiles(string folder, string trackingNumbers)
    {
        foreach (var file in GetLabelFilePath(folder, trackingNumbers))
        {
            try
            {
                // A file that cannot be deleted is skipped, so the remaining files are still
                // removed.
                _fileProvider.DeleteFile(file);
            }
            catch
            {
            }
        }
    }

    private SwissPostLabelDefinition GetLabelDefinition(SwissPostShippingSettings settings)
    {
        // Only the recipient address is printed. Layout, format and resolution are translated from
        // the plug-in settings into API codes.
        return new SwissPostLabelDefinition
        {
            LabelLayout = SwissPostShippingDefaults.GetLabelLayoutCode(settings.LabelLayout),
            PrintAddresses = SwissPostShippingDefaults.PrintAddressesOnlyRecipient,
            ImageFileType = SwissPostShippingDefaults.GetLabelFormatCode(settings.LabelFormat),
            ImageResolution = SwissPostShippingDefaults.GetLabelResolutionValue(settings.LabelResolution),
            PrintPreview = settings.PrintPreview
        };
    }

    /// <summary>
    /// Returns one message per blank field, in the order name, country, zip, city, street. An empty
    /// list means all five fields are filled.
    /// </summary>
    private static IList<string> ValidateCommonAddresses(string label, string name1, string country, string zip, string city, string street)
    {
        var warnings = new List<string>();

        if (string.IsNullOrWhiteSpace(name1))
            warnings.Add($"Missing required {label} field: Name1");

        if (string.IsNullOrWhiteSpace(country))
            warnings.Add($"Missing required {label} field: Country");

        if (string.IsNullOrWhiteSpace(zip))
            warnings.Add($"Missing required {label} field: Zip");

        if (string.IsNullOrWhiteSpace(city))
            warnings.Add($"Missing required {label} field: City");

        if (string.IsNullOrWhiteSpace(street))
            warnings.Add($"Missing required {label} field: Street");

        return warnings;
    }

    public virtual async Task<GetShippingLabelResponse> GetShippingLabelAsync(GetShippingLabelRequest createLabelRequest)
    {
        await PrepareMeasureValuesAsync();

        var response = new GetShippingLabelResponse { IsSpecimen = _swissPostShippingSettings.PrintPreview };
        var order = createLabelRequest.Order;
        var shipment = createLabelRequest.Shipment;

        try
        {
            var (identCodes, warnings, error) = await GenerateLabelsAsync(createLabelRequest, false, GetShippingLabelsFolder());

            foreach (var warning in warnings)
                response.AddWarning(warning);

            // Codes from packages labelled before a failure are still recorded on the shipment, so
            // a partial run keeps its tracking numbers.
            if (identCodes.Any())
            {
                foreach (var identCode in identCodes)
                {
                    response.TrackingNumbers.Add(identCode);
                }

                // The codes are joined with ", ", which GetShipmentEventsAsync and the label file
                // lookup split again.
                shipment.TrackingNumber = string.Join(", ", identCodes);
                await _shipmentService.UpdateShipmentAsync(shipment);
                await _genericAttributeService.SaveAttributeAsync(shipment, SwissPostShippingDefaults.GenericAttributeShipmentProduct,
                    SwissPostProducts.NormalizeLabelProduct(createLabelRequest.ProductCode));
                // The shipment is stored as bulky when the request flag is set or any item's
                // dimensions are bulky.
                await _genericAttributeService.SaveAttributeAsync(shipment, SwissPostShippingDefaults.GenericAttributeShipmentBulky,
                    createLabelRequest.IsBulky || createLabelRequest.Items.Any(p => SwissPostShippingDefaults.IsBulky(p.Length, p.Width, p.Height)));
            }

            if (!string.IsNullOrWhiteSpace(error))
            {
                response.AddError(error);
                return response;
            }

            // Marking as shipped runs only when no error was returned. If it fails, the failure is
            // logged and the response does not become an error.
            if (_swissPostShippingSettings.MarkShipmentAsShipped)
            {
                try
                {
                    await CreateOrUpdateShippedPickedUpOrderAsync(order, shipment, notifyCustomer: true);
                }
                catch (Exception exc)
                {
                    await ErrorAsync($"{PluginLog.SystemName}: Mark shipment as shipped failed: {exc.Message}");
                    await _logger.ErrorAsync($"{PluginLog.SystemName} mark shipment as shipped", exc);
                }
            }

            await ErrorAsync($"{PluginLog.SystemName}: Created shipping labels {string.Join(", ", identCodes)}, print preview mode: {_swissPostShippingSettings.PrintPreview}");
        }
        catch (Exception exception)
        {
            // Any unexpected exception becomes one HTML-encoded error on the response instead of
            // propagating to the caller.
            await ErrorAsync($"{PluginLog.SystemName}: Create shipping label failed: {exception.Message}{Environment.NewLine}{exception.StackTrace}");
            await _logger.ErrorAsync($"{PluginLog.SystemName} create shipping label", exception);
            response.AddError("Partner shipping error. " + System.Net.WebUtility.HtmlEncode(exception.Message));
        }

        return response;
    }

    public virtual async Task<GetReturnLabelResponse> GetReturnLabelAsync(GetReturnLabelRequest createLabelRequest)
    {
        await PrepareMeasureValuesAsync();

        var response = new GetReturnLabelResponse { IsSpecimen = _swissPostShippingSettings.PrintPreview };
        var shipment = createLabelRequest.Shipment;

        try
        {
            var (identCodes, warnings, error) = await GenerateLabelsAsync(createLabelRequest, true, GetReturnLabelsFolder());

            foreach (var warning in warnings)
                response.AddWarning(warning);

            if (identCodes.Any())
            {
                foreach (var identCode in identCodes)
                {
                    response.TrackingNumbers.Add(identCode);
                }

                // Return codes go into a generic attribute of the shipment, and the shipment's own
                // tracking number is left as it was.
                await _genericAttributeService.SaveAttributeAsync(shipment, SwissPostShippingDefaults.GenericAttributeReturnLabel, string.Join(", ", identCodes));
            }

            if (!string.IsNullOrWhiteSpace(error))
            {
                response.AddError(error);
                return response;
            }

            if (createLabelRequest.SendLabelByEmail)
            {
                try
                {
                    // An e-mail failure becomes a warning, and the return labels already created
                    // stay in the response.
                    response.EmailedTo = await SendReturnLabelEmailAsync(createLabelRequest.Order, createLabelRequest.AddressFrom, identCodes);
                }
                catch (Exception exc)
                {
                    await ErrorAsync($"{PluginLog.SystemName}: Email return label failed: {exc.Message}");
                    response.AddWarning(System.Net.WebUtility.HtmlEncode(exc.Message));
                }
            }

            await ErrorAsync($"{PluginLog.SystemName}: Created return labels {string.Join(", ", identCodes)}, emailed to {response.EmailedTo}");
        }
        catch (Exception exception)
        {
            await ErrorAsync($"{PluginLog.SystemName}: Create return label failed: {exception.Message}{Environment.NewLine}{exception.StackTrace}");
            await _logger.ErrorAsync($"{PluginLog.SystemName} create return label", exception);
            response.AddError("Partner shipping error. " + System.Net.WebUtility.HtmlEncode(exception.Message));
        }

        return response;
    }

    public virtual async Task<GetDiscardLabelResponse> DiscardLabelAsync(Shipment shipment, string trackingNumber)
    {
        var response = new GetDiscardLabelResponse();

        // A blank tracking number is answered with an error before any file is touched.
        if (string.IsNullOrWhiteSpace(trackingNumber))
        {
            response.AddError("Missing tracking number.");
            return response;
        }

        try
        {
            // Only label files in the shipping labels folder are deleted. The shipment record
            // itself is not changed here.
            DeleteLabelFiles(GetShippingLabelsFolder(), trackingNumber);
            await ErrorAsync($"{PluginLog.SystemName}: Discarded label for shipment {shipment?.Id}, tracking number: {trackingNumber}");
        }
        catch (Exception exception)
        {
            await ErrorAsync($"{PluginLog.SystemName}: Discard label failed: {exception.Message}");
            response.AddError(System.Net.WebUtility.HtmlEncode(exception.Message));
        }

        return response;
    }

    private static SwissPostLabelRecipient GetOwnerAddress => new()
    {
        Name1 = "Example Shop LLC",
        Street = "Sample Street",
        HouseNo = "1",
        Zip = "1000",
        City = "Sampletown",
        Country = "GE"
    };
}
