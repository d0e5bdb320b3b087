/*
 * Builds and submits one SwissPost address-label request per package of a shipment or return,
 * saves each returned label and collects the ident codes. Checks run first: a configured franking
 * license, both addresses, the required address fields, a pickup user for pickup-point deliveries
 * and a domestic recipient for outbound labels. Any failed check is returned as one message
 * without calling the API. The loop stops at the first failing package and returns the codes
 * already created together with the error. Warnings and color-print notices come back in the
 * second list.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.API;
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

public partial class SwissPostClient : ISwissPostClient
{
    public async Task<(IList<string> BarcodeCodes, IList<string> PackageLabelFiles, string ErrorMessage)> GenerateLabelsAsync(
        GetCommonLabelRequest request, bool isReturn, string folder)
    {
        var barcodeCodes = new List<string>();
        var packageLabelFiles = new List<string>();
        var order = request.Order;
        var store = await _storeService.GetStoreByIdAsync(order.StoreId);
        var sender = store?.CompanyName ?? store?.Name;
        // Returns use the gas franking license. A null, blank or whitespace-only license counts as
        // not configured.
        var frankingLicense = (isReturn ? _swissPostShippingSettings.GasFrankingLicense : _swissPostShippingSettings.FrankingLicense)?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(frankingLicense))
            return (barcodeCodes, packageLabelFiles, isReturn ? "SwissPost gas franking license is not configured." : "SwissPost franking license is not configured.");
        if (request.AddressFrom == null || request.AddressTo == null)
            return (barcodeCodes, packageLabelFiles, "Missing sender or recipient address.");

        var senderAddress = request.AddressFrom;
        // For a return the sender becomes the store's shipping origin address, or
        // request.AddressTo when no origin address is found.
        if (isReturn)
        {
            var shippingSettings = await _settingService.LoadSettingAsync<ShippingSettings>(order.StoreId);
            senderAddress = (await _addressService.GetAddressByIdAsync(shippingSettings.ShippingOriginAddressId)) ?? request.AddressTo;
        }

        var customer = await BuildLabelCustomerAsync(senderAddress, sender);
        var recipient = await BuildRecipientAsync(request.AddressTo, isReturn, request);
        var missingFields = ValidateCommonAddresses("sender", customer.Name1, customer.Country, customer.Zip, customer.City, customer.Street)
            .Concat(ValidateCommonAddresses("recipient", recipient.Name1, recipient.Country, recipient.Zip, recipient.City, recipient.Street))
            .ToList();
        // A pickup-point delivery without a pickup user id is reported as a missing field, and so
        // is a non-domestic recipient on an outbound label.
        if (!isReturn && !string.IsNullOrWhiteSpace(request.PickupPointId) && string.IsNullOrWhiteSpace(request.PickupUserId))
            missingFields.Add("PickupUserId");
        if (!isReturn && !SwissPostShippingDefaults.IsDomesticCountry(recipient.Country))
            missingFields.Add($"recipient country {recipient.Country} (international cross-border shipping is not supported)");
        if (missingFields.Any())
            return (barcodeCodes, packageLabelFiles, string.Join(", ", missingFields));

        var notificationLanguage = SwissPostShippingDefaults.GetLabelLanguage(await GetShopLanguageCodeAsync());
        var labelDefinition = GetLabelDefinition(_swissPostShippingSettings);
        // An empty item list still yields one 0.1 kg package, so at least one label is requested.
        var items = request.Items.Any() ? request.Items : new List<NopShipmentPackage> { new() { Weight = 0.1M } };
        var totalPackages = items.Count;
        // A request reference replaces the order number. With several packages each one gets a
        // suffix: reference 1042 with three packages gives free texts "1042 1/3", "1042 2/3" and
        // "1042 3/3", each cut to 34 characters.
        var baseReference = string.IsNullOrWhiteSpace(request.Reference) ? order.CustomOrderNumber : request.Reference.Trim();

        for (var i = 0; i < totalPackages; i++)
        {
            var package = items[i];
            // The request-level bulky flag marks every package as bulky. Otherwise each package's
            // own dimensions decide.
            var isBulky = request.IsBulky || SwissPostShippingDefaults.IsBulky(package.Length, package.Width, package.Height);
            var przl = isReturn
                ? SwissPostProducts.BuildReturnPrzl(request.ProductCode, isBulky)
                : SwissPostProducts.BuildPrzl(request.ProductCode, isBulky, request.Signature, request.SaturdayDelivery,
                    request.Assurance, request.Fragile, request.ManualProcessing, request.PersonalDelivery, request.DeliveryInstruction);

            var item = new SwissPostLabelItem
            {
                ItemId = TruncateField($"{order.CustomOrderNumber}-{request.Shipment?.Id ?? 0}-{i + 1}", 35),
                Recipient = recipient,
                Attributes = new SwissPostLabelAttributes
                {
                    Przl = przl,
                    Weight = SwissPostShippingDefaults.ToGrams(package.Weight),
                    FreeText = NormalizeOptionalField(TruncateField(ConvertNonWestern(totalPackages > 1 ? $"{baseReference} {i + 1}/{totalPackages}" : baseReference), 34))
                }
            };
            // The e-mail delivery notification is added only to outbound labels, and only when the
            // request asks for it and the recipient has an e-mail address.
            if (!isReturn && request.NotifyRecipient && !string.IsNullOrWhiteSpace(recipient.Email))
            {
                item.Notification = new List<SwissPostLabelNotification>
                {
                    new()
                    {
                        Type = "EMAIL",
                        Service = SwissPostShippingDefaults.NotificationServiceDeliveryInfo,
                        Language = notificationLanguage,
                        Communication = new SwissPostLabelCommunication { Email = recipient.Email }
                    }
                };
            }

            var generateLabelRequest = new SwissPostGenerateLabelRequest
            {
                Language = notificationLanguage,
                FrankingLicense = frankingLicense,
                PpFranking = false,
                Customer = customer,
                CustomerSystem = null,
                LabelDefinition = labelDefinition,
                Item = item
            };

            try
            {
                var (response, warnings) = await GetTrackingAccessTokenResultAsync(_swissPostShippingSettings, accessToken => new SwissPostBarcodeClient(CreateHttpClient(), _swissPostShippingSettings, accessToken).GenerateAddressLabelAsync(generateLabelRequest));
                var barcodeCode = response?.Item?.IdentCode?.Trim();
                if (string.IsNullOrWhiteSpace(barcodeCode))
                    throw new NopException("SwissPost did not return a label IdentCode.");

                // The files are written before the code is recorded. If the save fails, the catch
                // block runs and this package's code is left out of the returned list.
                await SaveLabelsAsync(barcodeCode, response!.Item!.Label, folder, isReturn ? "return" : "label");
                barcodeCodes.Add(barcodeCode);

                // With several packages, each warning is prefixed with its package position so it
                // can be traced back.
                foreach (var warning in warnings!)
                    packageLabelFiles.Add(totalPackages > 1 ? $"Package {i + 1}/{totalPackages}: {warning}" : warning);
                if (response!.LabelDefinition?.ColorPrintRequired == true)
                    packageLabelFiles.Add($"Label {barcodeCode} must be printed in color.");
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message;
                await ErrorAsync($"Failed to generate the SwissPost label {i + 1}/{totalPackages}: {errorMessage}");
                // A SwissPostApiException goes only to the plug-in log. Any other exception is
                // also written to the nopCommerce log together with the exception object.
                if (ex is not SwissPostApiException)
                    await _logger.ErrorAsync($"{PluginLog.SystemName}: failed to generate label {i + 1}/{totalPackages} for order {order.CustomOrderNumber}.", ex);
                var message = totalPackages > 1 ? $"Package {i + 1}/{totalPackages}: {errorMessage}" : errorMessage;
                // Codes of packages labelled earlier are appended to the message, because their
                // labels exist even though this transport failed.
                if (barcodeCodes.Any())
                    message = $"{message} Successfully generated package barcodes for this transport: {string.Join(", ", barcodeCodes)}.";
                return (barcodeCodes, packageLabelFiles, message);
            }
        }
        // The print-preview notice is added only after every package succeeded.
        if (_swissPostShippingSettings.PrintPreview)
            packageLabelFiles.Add("Print preview is enabled.");

        return (barcodeCodes, packageLabelFiles, null);
    }
}
