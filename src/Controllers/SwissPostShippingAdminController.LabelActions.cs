/*
 * Runs label actions after creation. These actions reprint shipping or return labels, discard
 * labels with the carrier, and open or recalculate the return-label form. Both reprint actions
 * collect label file paths from the shipments in context, meaning one posted shipment or every
 * shipment of the order, and pass them to Invoice with the matching folder flag. DiscardLabel
 * answers with JSON carrying success, message and a redirect url, and cancels each comma-separated
 * tracking number on its own. The return-label GET needs the franking license setting and a single
 * delivered shipment before the factory prepares the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Factories;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

public partial class SwissPostShippingAdminController : BaseAdminController
{
    #region Methods

	[HttpPost]
	[CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
	public async Task<IActionResult> RePrintShippingLabel(int orderId, int shipmentId)
	{
		if (await AccessDeniedAsync())
			return AccessDeniedView();

		// A nonzero shipmentId restricts the reprint to that shipment; otherwise every shipment of
		// the order is used.
		var shipments = await GetCurrentContextShipmentsAsync(shipmentId, orderId);
		if (!shipments.Any())
		{
			ShowErrorMessage("Расходная накладная не найдена");
			
			return RedirectToShippingLabel(orderId, shipmentId);
		}

		var filenames = new List<string>();
		foreach (var shipment in shipments)
		{
			// Shipments without a tracking number are skipped silently.
			if (string.IsNullOrWhiteSpace(shipment.TrackingNumber))
				continue;

			var files = _swissPostClient.GetShippingLabelFilePath(shipment.TrackingNumber.Trim());
			// A missing file is reported per tracking number and the loop continues; the empty
			// list then adds nothing.
			if (!files.Any())
			{
				ShowErrorMessage(string.Format(await GetLocaleResourceAsync("Плагины.Доставка.SwissPostShipping.Этикетка.ФайлыНеСуществуют"), shipment.TrackingNumber.Trim()));
			}
			
			filenames.AddRange(files);
		}

		// With no files found, the user goes back to the label page carrying the messages queued
		// above.
		if (!filenames.Any())
			return RedirectToShippingLabel(orderId, shipmentId);
		
		try
		{
			// Passing false selects the shipping labels folder: one file is downloaded directly,
			// several open the invoice view.
			return await Invoice(filenames, false);
		}
		catch (Exception ex)
		{
			ShowErrorMessage("Невозможно отобразить этикетки" + ex.Message);
			
			return RedirectToShippingLabel(orderId, shipmentId);
		}
	}
	
	[HttpPost]
	[CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
	public async Task<IActionResult> DiscardLabel(int orderId, int shipmentId)
	{
		string errorMessage;

		// Every exit of this action returns JSON with success, message and url instead of a view.
		if (await AccessDeniedAsync())
		{
			errorMessage = await _localizationService.GetResourceAsync("Plugins.Shipping.SwissPostShipping.Logs.NotAuthenticated");
			
			return Json(new { success = false, message = errorMessage, url = Url.Action("Edit", "Order", new { area = "Admin" }) });
		}

		// Order id 0 is rejected before any lookup, even when a shipment id was posted.
		if (orderId == 0)
		{
			errorMessage = string.Format(await GetLocaleResourceAsync("Plugins.Shipping.SwissPostShipping.DiscardLabel.OrderNotFound"), orderId, shipmentId);
			ShowErrorMessage(errorMessage);

			return Json(new { success = false, message = errorMessage, url = Url.Action("Edit", "Order", new { area = "Admin" }) });
		}

		// When the order has zero or several labeled, undelivered shipments, the client is sent to
		// the ShippingLabel page with an empty message so the user can pick one.
		var (needNewTracking, newShipmentId) = await GetTrackedShipmentIdAsync(orderId, shipmentId);
		if (needNewTracking)
			return Json(new { success = false, message = "", url = Url.Action("ShippingLabel", "SwissPostShippingAdmin", new { area = "Admin", orderId = orderId }) });
		
		// A positive posted id comes back unchanged; otherwise this is the single tracked shipment
		// found, or 0.
		shipmentId = newShipmentId;
		Shipment shipment = null;
		if (shipmentId != 0)
			shipment = await _shipmentService.GetShipmentByIdAsync(shipmentId);
		
		if (shipment == null)
		{
			errorMessage = string.Format(await GetLocaleResourceAsync("Plugins.Shipping.SwissPostShipping.PrePrintLabel.ShipmentNotFound"), shipmentId);
			ShowErrorMessage(errorMessage);

			return Json(new { success = false, message = errorMessage, url = Url.Action("Edit", "Order", new { area = "Admin", Id = orderId }) });
		}

		var trackingNumberStr = shipment.TrackingNumber?.Trim();
		if (string.IsNullOrWhiteSpace(trackingNumberStr))
		{
			errorMessage = await GetLocaleResourceAsync("Плагины.Доставка.SwissPostShipping.DiscardLabel.TrakingNumberNotFound");
			ShowErrorMessage(errorMessage);
			
			return Json(new { success = false, message = errorMessage, url = Url.Action("Edit", "Order", new { area = "Admin", Id = orderId }) });
		}

		// delivery date is not null then the order is already closed
		if (shipment.DeliveryDateUtc.HasValue)
		{
			errorMessage = await GetLocaleResourceAsync("Плагины.Доставка.SwissPostShipping.DiscardLabel.Closed");
			ShowErrorMessage(errorMessage);

			return Json(new { success = false, message = errorMessage, url = Url.Action("Edit", "Order", new { area = "Admin", Id = orderId }) });
		}

		// Each failing response overwrites this value, so only the errors of the last failing
		// tracking number are returned. The result is success whenever the text stays blank.
		errorMessage = "";
		// The stored value can hold several numbers, so "T1, T2" becomes ["T1", "T2"] and empty
		// pieces are dropped.
		var trackingNumbers = trackingNumberStr.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToList();
		// The loop runs over a copy because successful numbers are removed from trackingNumbers
		// inside it, and removing from the list being enumerated would throw.
		foreach (var oneTrackingNum in trackingNumbers.ToList())
		{
			GetDiscardLabelResponse discardResponse = await _swissPostClient.DiscardLabelAsync(shipment, oneTrackingNum);

			if (discardResponse.Success)
			{
				// After each success the remaining numbers are saved at once. With "T1,T2",
				// discarding only T1 leaves "T2" stored, so a later failure keeps just the numbers
				// still active.
				trackingNumbers.Remove(oneTrackingNum);
				shipment.TrackingNumber = trackingNumbers.Any() ? string.Join(',', trackingNumbers) : "";
				await _shipmentService.UpdateShipmentAsync(shipment);

				await _orderService.InsertOrderNoteAsync(new OrderNote
				{
					OrderId = shipment.OrderId,
					Note = string.Format(await GetLocaleResourceAsync("Плагины.Доставка.SwissPostShipping.DiscardLabel.Успешно"), oneTrackingNum),
					DisplayToCustomer = false,
					CreatedOnUtc = DateTime.UtcNow
				});

				ShowSuccessMessage(string.Format(await GetLocaleResourceAsync("Плагины.Доставка.SwissPostShipping.DiscardLabel.Успешно"), oneTrackingNum));
				continue;
			}

			// A failed number stays in the list and on the shipment, and each of its errors is
			// flashed with the number.
			foreach (var error in discardResponse.Errors)
			{
				ShowErrorMessage(string.Format(await GetLocaleResourceAsync("Плагины.Доставка.SwissPostShipping.DiscardLabel.Ошибка"), oneTrackingNum, error));
			}

			errorMessage = string.Join("; ", discardResponse.Errors);
		}

		// The shipment is deleted through the client only after all of its tracking numbers were
		// discarded.
		if (string.IsNullOrWhiteSpace(shipment.TrackingNumber))
		{
			await _swissPostClient.DeleteShipmentAsync(shipment);
		}

		return Json(new { success = string.IsNullOrWhiteSpace(errorMessage), message = errorMessage, url = Url.Action("Edit", "Order", new { area = "Admin", Id = orderId }) });
	}

	[CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
	public async Task<IActionResult> ReturnLabel(int orderId, int shipmentId)
	{
		if (await AccessDeniedAsync())
			return AccessDeniedView();

		// No return label can be prepared until the GasFrankingLicense setting is filled.
		if (string.IsNullOrWhiteSpace(_swissPostShippingSettings.GasFrankingLicense))
		{
			ShowErrorMessage(await GetLocaleResourceAsync("Плагины.Доставка.SwissPostShipping.ReturnLabel.GasFrankingLicenseNeedFill"));

			return RedirectToShippingLabel(orderId, shipmentId);
		}

		// Zero or several delivered shipments lead to a redirect that carries only the order id.
		var (needNewTracking, newShipmentId) = await GetDeliveredShipmentIdAsync(orderId, shipmentId);
		if (needNewTracking)
			return RedirectToAction("ReturnLabel", new { orderId });

		// When exactly one delivered shipment was resolved, the request is redirected with its id
		// so the URL names the shipment.
		if (shipmentId == 0 && newShipmentId > 0)
			return RedirectToAction("ReturnLabel", new { orderId = orderId, shipmentId = newShipmentId });

		// This is reached when no id was posted and none was resolved, for example for an unknown
		// order or one without shipments.
		if (shipmentId == 0)
		{
			ShowErrorMessage(string.Format(await GetLocaleResourceAsync("Плагины.Доставка.SwissPostShipping.Logs.ShipmentNotFound"), shipmentId));
			
			return RedirectToAction("Edit", "Order", new { area = "Admin", id = orderId });
		}

		var model = await _factory.PrepareReturnLabelModelAsync(null, shipmentId);
		if (model == null)
		{
			ShowErrorMessage(string.Format(await GetLocaleResourceAsync("Плагины.Доставка.SwissPostShipping.Logs.ShipmentNotFound"), shipmentId));

			return RedirectToAction("Edit", "Order", new { area = "Admin", id = orderId });
		}
		
		// Errors from preparation are flashed and the user goes back to the order edit page
		// instead of the form.
		if (model.Errors.Any())
		{
			foreach (var error in model.Errors)
			{
				ShowErrorMessage(error);
			}

			return RedirectToAction("Edit", "Order", new { area = "Admin", id = orderId });
		}

		return View(GetViewPath("ReturnLabel"), model);
	}

	/// <summary>
	/// This handler shares the ReturnLabel POST route and is chosen by FormValueRequired when the
	/// btnUpdateRates button is submitted; the posted packages are parsed and kept for preparation.
	/// </summary>
	[HttpPost, ActionName("ReturnLabel")]
	[CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
	[FormValueRequired("btnUpdateRates")]
	public async Task<IActionResult> ReturnLabelUpdateRates(ReturnLabelModel model)
	{
		if (await AccessDeniedAsync())
			return AccessDeniedView();

		if (model.ShipmentId == 0)
		{
			return RedirectToAction("ReturnLabel", new { orderId = model?.OrderId ?? 0 });
		}

		ParsePackages(model);
		model = await _factory.PrepareReturnLabelModelAsync(model, model.ShipmentId);
		if (model == null)
		{
			return RedirectToAction("ReturnLabel", new { orderId = model?.OrderId ?? 0 });
		}

		return View(GetViewPath("ReturnLabel"), model);
	}

	/// <summary>
	/// This handler is chosen when the recalculate button is posted; unlike the update-rates
	/// handler, it clears the posted packages before the factory prepares the model.
	/// </summary>
	[HttpPost, ActionName("ReturnLabel")]
	[CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
	[FormValueRequired("recalculate")]
	public async Task<IActionResult> ReturnLabelRecalculate(ReturnLabelModel model)
	{
		if (await AccessDeniedAsync())
			return AccessDeniedView();

		if (model.ShipmentId == 0)
		{
			return RedirectToAction("ReturnLabel", new { orderId = model?.OrderId ?? 0 });
		}

		model.Packages.Clear();
		model = await _factory.PrepareReturnLabelModelAsync(model, model.ShipmentId);
		if (model == null)
		{
			return RedirectToAction("ReturnLabel", new { orderId = model?.OrderId ?? 0 });
		}

		return View(GetViewPath("ReturnLabel"), model);
	}

    [CheckPermission(StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
    [HttpPost]
    public async Task<IActionResult> RePrintReturnLabel(int orderId, int shipmentId)
    {
        if (await AccessDeniedAsync())
            return AccessDeniedView();

        var shipments = await GetCurrentContextShipmentsAsync(shipmentId, orderId);
        if (!shipments.Any())
        {
            ShowErrorMessage(await GetLocaleResourceAsync("Плагины.Доставка.SwissPostShipping.ReturnLabel.NotFound"));
            return RedirectToShippingLabel(orderId, shipmentId);
        }
        
        var filenames = new List<string>();
        foreach (var shipment in shipments)
        {
            // The return label's tracking number is read from a generic attribute on the shipment,
            // not from its TrackingNumber field.
            var trackingNumber = await _genericAttributeService.GetAttributeAsync<string>(shipment, SwissPostShippingDefaults.GenericAttributeReturnLabel);
            
            if (string.IsNullOrWhiteSpace(trackingNumber))
                continue;

            var files = _swissPostClient.GetReturnLabelFilePath(trackingNumber);
            // A missing return-label file is reported with its tracking number and that shipment
            // is skipped.
            if (!files.Any())
            {
                ShowErrorMessage(string.Format(
                    await GetLocaleResourceAsync("Плагины.Доставка.SwissPostShipping.ReturnLabel.FilesNotFound"),
                    trackingNumber));
                continue;
            }
            
            filenames.AddRange(files);
        }

        if (!filenames.Any())
            return RedirectToShippingLabel(orderId, shipmentId);

        try
        {
            // Passing true makes Invoice read from the return labels folder.
            return await Invoice(filenames, true);
        }
        catch (Exception ex)
        {
            ShowErrorMessage("Невозможно отобразить отправления" + ex.Message);
            return RedirectToShippingLabel(orderId, shipmentId);
        }
    }

	#endregion
    
}
