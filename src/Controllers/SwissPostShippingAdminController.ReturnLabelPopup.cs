/*
 * Handles the posted return-label popup for one shipment. It checks the shipment, its order, the
 * chosen address pair and the shipment's tracking and delivery state, then builds a
 * GetReturnLabelRequest and sends it through _swissPostClient. Failures before the request is
 * built end in a redirect with a persisted error notification; later failures re-render the popup
 * through ReturnLabelViewAsync with an error list. On success it writes an internal order note
 * describing the label and packages and shows warnings and any email notice. It then either
 * returns the saved label files through Invoice or redirects to the shipping label page when the
 * shipment's generic attribute yields no file paths.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Factories;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Tracking;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using System.Text;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

public partial class SwissPostShippingAdminController : BaseAdminController
{
    #region Code

    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    [AutoValidateAntiforgeryToken]
    public async Task<IActionResult> ReturnLabelPopup(ReturnLabelModel model)
    {
        // The attribute already demands order edit rights, so the caller needs shipment view
        // rights as well; without them the access-denied view is returned.
        if (!await _permissionService.AuthorizeAsync(StandardPermission.Orders.SHIPMENTS_GET))
            return AccessDeniedView();

        // A ShipmentId of 0 means the form carried no shipment. The message is formatted with that
        // 0, and the user is sent back to the admin shipments list.
        if (model.ShipmentId == 0)
        {
            var redirectError = await _localizationService.GetResourceAsync("Plugins.SwissPostShipping.ReturnLabelRedirectError");
            // The true argument keeps the notification for the next request, so it is still shown
            // after the redirect.
            _notificationService.ErrorNotification(string.Format(redirectError, model.ShipmentId), true);

            return RedirectToAction("Shipments", "Order", new { area = AreaNames.ADMIN });
        }

        Shipment? shipment = await _shipmentService.GetShipmentByIdAsync(model.ShipmentId);
        if (shipment is null)
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.SwissPostShipping.ShipmentNotFound"), true);

            return RedirectToAction("Shipments", "Order", new { area = AreaNames.ADMIN });
        }

        Order? order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
        if (order is null)
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.SwissPostShipping.OrderNotFound"), true);

            return RedirectToAction("Shipments", "Order", new { area = AreaNames.ADMIN });
        }
        // The order id is copied onto the model so that a re-rendered popup and the later redirect
        // to the shipping label page refer to this order.
        model.OrderId = order.Id;

        // returnLabel: true has the factory judge the from and to address ids for a return label.
        // A refusal returns to the shipping label page instead of the shipments list.
        if (!await _factory.IsLabelAddressAllowedAsync(order, model.AddressFromId, model.AddressToId, returnLabel: true))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.SwissPostShipping.TransactionNotAllowed"), true);

            return RedirectToShippingLabel(shipment.OrderId, model.ShipmentId);
        }

        // A return label is only requested for a shipment that already has a non-blank tracking
        // number and a delivery date.
        if (string.IsNullOrWhiteSpace(shipment.TrackingNumber) || shipment.DeliveryDateUtc is null)
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.SwissPostShipping.TransactionNotAllowed2"), true);

            return RedirectToShippingLabel(shipment.OrderId, model.ShipmentId);
        }

        // Packages are parsed into model.Packages here, so the order note written after a
        // successful request can list them.
        ParsePackages(model);

        // Without a GAS franking license no request is sent, and the popup is shown again with
        // that single error.
        if (string.IsNullOrWhiteSpace(_swissPostShippingSettings.GasFrankingLicense))
        {
            var errors = new List<string>();
            var errorText = await _localizationService.GetResourceAsync("Plugins.SwissPostShipping.InvalidFrankingLicense");
            errors.Add(errorText);

            return await ReturnLabelViewAsync(model, errors);
        }

        // It is better to create a separate request to have possibility to customize all request parameters
        var srcAddress = await _addressService.GetAddressByIdAsync(model.AddressFromId);
        // Both addresses are loaded by the ids that IsLabelAddressAllowedAsync accepted above.
        var destAddress = await _addressService.GetAddressByIdAsync(model.AddressToId);

        var swissPostShippingRequest = new GetReturnLabelRequest
        {
            Order = order,
            Shipment = shipment,
            AddressFrom = srcAddress,
            AddressTo = destAddress,
            SendLabelByEmail = model.SendLabelByEmail,
        };

        // Common label settings from the model are applied first. The following lines then
        // override the delivery options, so a return label never carries Saturday delivery,
        // assurance, signature, fragile, personal delivery, manual processing or a delivery
        // instruction, whatever the form sent.
        ApplyCommonLabelSettings(swissPostShippingRequest, model);
        swissPostShippingRequest.SaturdayDelivery = swissPostShippingRequest.Assurance = swissPostShippingRequest.Signature = false;
        swissPostShippingRequest.Fragile = swissPostShippingRequest.PersonalDelivery = swissPostShippingRequest.ManualProcessing = false;
        swissPostShippingRequest.DeliveryInstruction = string.Empty;


        // Recipient notification is also forced off for return labels.
        swissPostShippingRequest.NotifyRecipient = false;
        GetReturnLabelResponse? swissPostShippingResponse;

        try
        {
            swissPostShippingResponse = await _swissPostClient.GetReturnLabelAsync(swissPostShippingRequest);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged. The user sees the localized ReturnLabelError
            // text formatted with that same message.
            await _zendatraLogger.ErrorAsync($"{PluginLog.SystemName}: error on get the return label: {ex.Message}", null);

            var errors = new List<string>();
            var errorText = await _localizationService.GetResourceAsync("Plugins.SwissPostShipping.ReturnLabelError");
            errors.Add(string.Format(errorText, ex.Message));

            return await ReturnLabelViewAsync(model, errors);
        }

        // On an unsuccessful response, its warnings become persisted warning notifications and its
        // own error list is shown in the popup.
        if (!swissPostShippingResponse.Success)
        {
            foreach (var warning in swissPostShippingResponse.Warnings)
                _notificationService.WarningNotification(warning, true);

            return await ReturnLabelViewAsync(model, swissPostShippingResponse.Errors);
        }

        // Tracking numbers are joined with commas, for example "123,456". The product code is
        // shown through its display name, and a specimen sentence is added only when IsSpecimen is
        // set.
        var noteText = new StringBuilder($"The label with the tracking number(s) {string.Join(',', swissPostShippingResponse.TrackingNumbers)} has been created for this order. Product: {SwissPostProducts.GetDisplayName(swissPostShippingRequest.ProductCode)}. {(swissPostShippingResponse.IsSpecimen ? ". The return label is specimen!" : string.Empty)}.");
        noteText.AppendLine();
        if (!string.IsNullOrWhiteSpace(swissPostShippingResponse.EmailedTo))
        {
            noteText.AppendLine($"The label has also been emailed to {swissPostShippingResponse.EmailedTo}.");
        }

        noteText.AppendLine("Packages:");
        foreach (var package in model.Packages)
        {
            noteText.AppendLine($"Weight: {package.Weight}, Length: {package.Length}, Width: {package.Width}, Height: {package.Height}");
        }

        // The note is stored with DisplayToCustomer false. It is written before the tracking
        // number check below, so a note exists even when the response has no tracking numbers.
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = noteText.ToString(),
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow,
        });

        // A successful response with zero tracking numbers is still reported as an error in the
        // popup.
        if (!swissPostShippingResponse.TrackingNumbers.Any())
        {
            var errors = new List<string>();
            var errorText = await _localizationService.GetResourceAsync("Plugins.SwissPostShipping.NoTrackingNumbers");
            errors.Add(errorText);

            return await ReturnLabelViewAsync(model, errors);
        }

        foreach (var warning in swissPostShippingResponse.Warnings)
            _notificationService.WarningNotification(warning, true);

        if (!string.IsNullOrWhiteSpace(swissPostShippingResponse.EmailedTo))
        {
            var successText = await _localizationService.GetResourceAsync("Plugins.SwissPostShipping.ReturnLabelCreatedSendByEmail");
            _notificationService.SuccessNotification(string.Format(successText, swissPostShippingResponse.EmailedTo), true);
        }

        // The shipment's return-label generic attribute holds the keys that the client turns into
        // label file paths. An empty list means the label was created but no saved file is
        // available.
        var attributeKeys = await _genericAttributeService.GetAttributeAsync<string>(shipment, SwissPostShippingDefaults.GenericAttributeReturnLabel);
        IList<string> labelPaths = _swissPostClient.GetReturnLabelFilePath(attributeKeys);

        if (!labelPaths.Any())
        {
            var successText = await _localizationService.GetResourceAsync("Plugins.SwissPostShipping.ReturnLabelCreatedNotSaved");
            _notificationService.SuccessNotification(successText, true);

            return RedirectToShippingLabel(model.OrderId, model.ShipmentId);
        }

        try
        {
            // Invoice is called with the file paths and true to send the labels back. If it
            // throws, the error is persisted and the user goes to the ReturnLabel action for the
            // same order and shipment.
            return await Invoice(labelPaths, true);
        }
        catch (Exception exc)
        {
            _notificationService.ErrorNotification($"During printing a return label, an error occured: {exc.Message}", true);

            return RedirectToAction("ReturnLabel", new { orderId = shipment.OrderId, shipmentId = model.ShipmentId });
        }
    }


    #endregion
}
