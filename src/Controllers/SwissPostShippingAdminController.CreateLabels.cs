/*
 * Handles the posted shipping-label form. It checks the inputs, works out the order and shipment,
 * and creates a shipment through the Swiss Post client when none was posted. It then requests a
 * label, writes an order note and hands the label files to Invoice. Each rejection either
 * redirects with a flashed message or re-renders the form through ShippingLabelViewAsync with an
 * error list. The checks run in a fixed order: ids, pickup selection, carrier service, address
 * permission and domestic destination. Only after all of them pass does shipment creation run, so
 * a failed form check never leaves a new shipment behind.
 */
using System.Net.Http;
using System.Text;
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

public partial class SwissPostShippingAdminController : BaseAdminController
{
    #region Methods

    [HttpPost]
    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    public async Task<IActionResult> Shipments(ShippingLabelModel model)
    {
        // This runtime check repeats the permission attribute; a denied user gets the
        // access-denied view before any lookup runs.
        if (await AccessDeniedAsync())
            return AccessDeniedView();

        // At least one id is needed; with both at zero there is nothing to label, so the user goes
        // back to the order list.
        if (model.OrderId == 0 && model.ShipmentId == 0)
        {
            var url = await GetLocaleResourceAsync("Admin.Orders.Shipments");
            ShowErrorMessage(string.Format(url, model.OrderId, model.ShipmentId), true);
            return RedirectToAction("List", "Order", new { area = AreaNames.ADMIN });
        }

        var order = await _orderService.GetOrderByIdAsync(model.OrderId);
        // A posted shipment decides the order: OrderId 5 with ShipmentId 9 belonging to order 7
        // makes order 7 the one labeled.
        var shipment = model.ShipmentId != 0 ? await _shipmentService.GetShipmentByIdAsync(model.ShipmentId) : null;
        if (shipment is not null)
            order = await _orderService.GetOrderByIdAsync(shipment.OrderId);

        // Pickup-in-store orders cannot get a label until a pickup point id has been posted.
        if (order is not null && order.PickupInStore && string.IsNullOrWhiteSpace(model.PickupPointId))
        {
            ShowErrorMessage("Plugins.Shipping.FNSSwissPost.PickupPointNotSelected", true);
            return RedirectToShippingLabel(model.OrderId, model.ShipmentId);
        }

        // The carrier service is trimmed and upper-cased before the lookup, so " x " is checked as
        // "X"; a null value becomes an empty string.
        var carrierService = (model.CarrierService ?? string.Empty).Trim().ToUpperInvariant();
        if (!SwissPostProducts.CarrierServices.ContainsKey(carrierService))
        {
            // Every path that re-renders the form runs ParsePackages on the model first, so the
            // view gets the packages as parsed rather than as raw form input.
            ParsePackages(model);
            return await ShippingLabelViewAsync(model, new List<string>
            {
                await GetLocaleResourceAsync("Plugins.Shipping.FNSSwissPost.CarrierServiceNotSupported")
            });
        }

        // The factory check runs only when an order was found; a null order skips it and is
        // rejected later.
        if (order is not null && !await _factory.IsLabelAddressAllowedAsync(
                order,
                model.AddressFromId,
                model.AddressToId,
                false))
        {
            ShowErrorMessage("Plugins.Shipping.FNSSwissPost.LabelAddressNotAllowed", true);
            return RedirectToShippingLabel(model.OrderId, model.ShipmentId);
        }

        // Only domestic parcels are permitted. Block foreign destinations early.
        var addressFrom = await _addressService.GetAddressByIdAsync(model.AddressFromId);

        // Only the destination drives the domestic check, and a missing destination address skips
        // it entirely.
        var addressTo = await _addressService.GetAddressByIdAsync(model.AddressToId);
        var destinationCountry = await _countryService.GetCountryByAddressAsync(addressTo);
        if (addressTo is not null && !SwissPostShippingDefaults.IsDomesticCountry(destinationCountry?.TwoLetterIsoCode))
        {
            ParsePackages(model);
            return await ShippingLabelViewAsync(model, new List<string>
            {
                await GetLocaleResourceAsync("Plugins.Shipping.FNSSwissPost.ExportLabelsNotSupported")
            });
        }

        // With no posted shipment id, a new shipment is created for the order; a failure is logged
        // and shown on the form with the exception text.
        if (model.ShipmentId == 0 && order is not null)
        {
            try
            {
                shipment = await _swissPostClient.CreateShipmentsAsync(order);
            }
            catch (Exception ex)
            {
                await _zendatraLogger.ErrorAsync($"Plugins.Shipping.FNSSwissPost.CouldNotCreateShipment {ex.Message}", null);
                ParsePackages(model);
                return await ShippingLabelViewAsync(model, new List<string>
                {
                    string.Format(await GetLocaleResourceAsync("Plugins.Shipping.FNSSwissPost.CreateShipmentFailed"), ex.Message)
                });
            }
        }

        if (order is null || shipment is null)
        {
            ShowErrorMessage("Plugins.Shipping.FNSSwissPost.ShipmentNotFound", true);
            return RedirectToAction("List", "Order", new { area = AreaNames.ADMIN });
        }

        // A tracking number or a delivery date means a label was already produced, so a second one
        // is refused.
        if (!string.IsNullOrWhiteSpace(shipment.TrackingNumber) || shipment.DeliveryDateUtc.HasValue)
        {
            ShowErrorMessage("Plugins.Shipping.FNSSwissPost.ShipmentAlreadyShipped", true);
            return RedirectToShippingLabel(model.OrderId, model.ShipmentId);
        }

        // The model now points at the real shipment, including one just created, so later
        // redirects and form rebuilds target it.
        model.ShipmentId = shipment.Id;
        ParsePackages(model);
        var shipmentRequest = new GetShippingLabelRequest
        {
            Order = order,
            Shipment = shipment,
            AddressFrom = addressFrom,
            AddressTo = addressTo
        };
        ApplyCommonLabelSettings(shipmentRequest, model);

        // A lookup happens only for a non-blank pickup id, so this block runs exactly when an id
        // was posted, and a non-blank id that resolves to nothing shows PickupPointInfoMissing.
        var pickupPoint = !string.IsNullOrWhiteSpace(model.PickupPointId)
            ? await ResolvePickupPointAsync(order, addressTo, model.PickupPointId)
            : null;
        if (!string.IsNullOrWhiteSpace(model.PickupPointId) || pickupPoint is not null)
        {
            if (pickupPoint is null)
            {
                return await ShippingLabelViewAsync(model, new List<string>
                {
                    await _localizationService.GetResourceAsync("Plugins.Shipping.FNSSwissPost.PickupPointInfoMissing")
                });
            }

            // A posted user id wins and is trimmed, so " 42 " becomes "42"; when none is posted,
            // the pickup point's stored UserId is used.
            var userId = string.IsNullOrWhiteSpace(model.PickupUserId) ? pickupPoint.UserId : model.PickupUserId.Trim();
            if (string.IsNullOrWhiteSpace(userId))
            {
                return await ShippingLabelViewAsync(model, new List<string>
                {
                    await GetLocaleResourceAsync("Plugins.Shipping.FNSSwissPost.UserIdMissing")
                });
            }

            pickupPoint.UserId = userId;

            shipmentRequest.PickupPointId = pickupPoint.PpNumber;
            shipmentRequest.PickupService = pickupPoint.Service;
            shipmentRequest.PickupZip = pickupPoint.Zip;
            shipmentRequest.PickupCity = pickupPoint.City;
            shipmentRequest.PickupUserId = userId;
        }

        GetShippingLabelResponse response;
        try
        {
            response = await _swissPostClient.GetShippingLabelAsync(shipmentRequest);
        }
        catch (Exception ex)
        {
            await _zendatraLogger.ErrorAsync($"Plugins.Shipping.FNSSwissPost.ShippingLabelError {ex.Message}", null);
            return await ShippingLabelViewAsync(model, new List<string>
            {
                string.Format(await GetLocaleResourceAsync("Plugins.Shipping.FNSSwissPost.CreateShipmentFailed"), ex.Message)
            });
        }

        // On failure, warnings are flashed as messages and the response's errors are shown on the
        // re-rendered form.
        if (!response.Success)
        {
            foreach (var warning in response.Warnings)
                ShowWarningMessage(warning, true);

            return await ShippingLabelViewAsync(model, response.Errors);
        }

        // The pickup point is saved only after a successful label response; pickupPoint may be
        // null here when no pickup id was posted.
        await _swissPostClient.SaveOrderPickupPointAsync(order, pickupPoint);

        var existsMessages = new StringBuilder();
        existsMessages.AppendLine($"Shipping label created: {string.Join(", ", response.TrackingNumbers)}. Product: {SwissPostProducts.GetDisplayName(shipmentRequest.ProductCode)}{(response.IsSpecimen ? " (Specimen)" : string.Empty)}");

        // The order note lists the attributes BuildPrzl returns for the request's product and
        // option flags.
        var attributes = SwissPostProducts.BuildPrzl(shipmentRequest.ProductCode, shipmentRequest.IsBulky, shipmentRequest.Signature, 
            shipmentRequest.SaturdayDelivery, shipmentRequest.Assurance, shipmentRequest.Fragile, shipmentRequest.ManualProcessing,
            shipmentRequest.PersonalDelivery, shipmentRequest.DeliveryInstruction);

        existsMessages.AppendLine($"Details: {string.Join(", ", attributes)}");
        if (pickupPoint is not null)
        {
            existsMessages.AppendLine($"Pickup point: {pickupPoint.Name} ({pickupPoint.Service}) / {pickupPoint.PpNumber} / {pickupPoint.UserId}");
        }
        existsMessages.AppendLine("Packages:");
        foreach (var package in model.Packages)
            existsMessages.AppendLine($"- {package.Weight} kg, {package.Length}/{package.Width}/{package.Height}");

        // The note is inserted before the tracking-number check below, so a successful response
        // without tracking numbers still leaves a note.
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = shipmentRequest.Order.Id,
            Note = existsMessages.ToString(),
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });

        if (!response.TrackingNumbers.Any())
        {
            return await ShippingLabelViewAsync(model, new List<string>
            {
                await GetLocaleResourceAsync("Plugins.Shipping.FNSSwissPost.TrackingNumberMissing")
            });
        }

        foreach (var errorMessage in response.Warnings)
            ShowWarningMessage(errorMessage, true);

        shipment = await _shipmentService.GetShipmentByIdAsync(shipment.Id);
        // Several paths can come back. Invoice streams a single file directly and shows an invoice
        // view for more than one.
        var labelFilePath = _swissPostClient.GetShippingLabelFilePath(shipment.TrackingNumber);
        if (!labelFilePath.Any())
        {
            ShowErrorMessage("Plugins.Shipping.FNSSwissPost.ShipmentFileAccess", true);
            return RedirectToShippingLabel(model.OrderId, model.ShipmentId);
        }

        // Invoice lets file-read errors propagate, so they are caught here and turned into a
        // flashed message plus a redirect.
        try
        {
            return await Invoice(labelFilePath, false);
        }
        catch (Exception ex)
        {
            ShowErrorMessage($"Plugins.Shipping.FNSSwissPost.ShipmentFileError {ex.Message}", true);
            return RedirectToShippingLabel(model.OrderId, model.ShipmentId);
        }
    }
    #endregion
}
