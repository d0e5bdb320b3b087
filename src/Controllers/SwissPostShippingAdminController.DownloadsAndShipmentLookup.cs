/*
 * Serves stored label files and works out which shipment a label action should target. Download
 * and Invoice map a file name onto the return or shipping labels folder chosen by isReturn;
 * Invoice streams a single file and hands any other count to the factory's invoice view. The three
 * shipment resolvers share one pattern and return a (flag, id) tuple: a positive posted id passes
 * through unchanged, and otherwise the order's shipments are filtered for a single candidate. The
 * flag is true only when no single candidate exists and the user has to choose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers
{
    public partial class SwissPostShippingAdminController : Nop.Web.Areas.Admin.Controllers.BaseAdminController
    {
        [CheckPermission(Nop.Services.Security.StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
        public async Task<IActionResult> Download(string file, bool isReturn)
        {
            if (await AccessDeniedAsync())
                return AccessDeniedView();

            // The value must equal the name GetFileName returns for it, so input that the provider
            // reduces to another name, such as one with directory parts, is rejected as not found.
            var safeName = _fileProvider.GetFileName(file ?? string.Empty);
            if (string.IsNullOrWhiteSpace(safeName) || safeName != file)
            {
                ShowWarningMessage($"The label file {file} was not found.", true);
                return RedirectToAction("List", "Order", new { area = AreaNames.ADMIN });
            }

            // The folder is chosen by isReturn, and only the checked bare name is appended to it.
            var folder = isReturn ? _swissPostClient.GetReturnLabelsFolder() : _swissPostClient.GetShippingLabelsFolder();
            var filename = _fileProvider.Combine(folder, safeName);

            try
            {
                var bytes = await _fileProvider.ReadAllBytesAsync(filename);
                return File(bytes, GetContentType(filename), safeName);
            }
            catch (Exception ex)
            {
                await _zendatraLogger.ErrorAsync($"Download failed (file: {file}, isReturn: {isReturn}): {ex.Message}", null);
                ShowWarningMessage($"The label file {file} was not found.", true);
                return RedirectToAction("List", "Order", new { area = AreaNames.ADMIN });
            }
        }

        [CheckPermission(Nop.Services.Security.StandardPermission.Orders.ORDERS_CREATE_EDIT_DELETE)]
        public async Task<IActionResult> Invoice(IList<string> filenames, bool isReturn)
        {
            // Only the name GetFileName returns is joined to the label folder here; a blank result
            // is reported as not found.
            if (filenames.Count == 1)
            {
                var filename = filenames.First();
                var name = _fileProvider.GetFileName(filename ?? string.Empty);
                if (string.IsNullOrWhiteSpace(name))
                {
                    ShowWarningMessage($"The label file {filename} was not found.", true);
                    return RedirectToAction("List", "Order", new { area = AreaNames.ADMIN });
                }

                var folder = isReturn ? _swissPostClient.GetReturnLabelsFolder() : _swissPostClient.GetShippingLabelsFolder();
                var path = _fileProvider.Combine(folder, name);
                // Read exceptions are not caught here; the label actions that call Invoice wrap
                // the call in their own try blocks.
                var bytes = await _fileProvider.ReadAllBytesAsync(path);
                return File(bytes, GetContentType(path), name);
            }

            // Zero or several names go to the factory's invoice model and view instead of a direct
            // download.
            var model = await _factory.PrepareInvoiceModelAsync(filenames, isReturn);
            return View(GetViewPath("Invoice"), model);
        }

        internal static decimal ParseDecimal(string value)
        {
            // Commas become dots before an invariant parse, so "12,5" gives 12.5, while "1,234.5"
            // turns into "1.234.5", fails to parse and, like null or "abc", gives 0.
            return !decimal.TryParse((value ?? string.Empty).Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var number) ? decimal.Zero : number;
        }

        /// <summary>
        /// The result is (false, id) for a single shipment that has a tracking number and no
        /// delivery date. An unknown order or one without shipments gives (false, 0). Zero or
        /// several such shipments give (true, 0): two labeled, undelivered shipments make
        /// DiscardLabel send the user to the label page.
        /// </summary>
        private async Task<(bool, int)> GetTrackedShipmentIdAsync(int orderId, int shipmentId)
        {
            if (shipmentId > 0)
                return (false, shipmentId);

            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null)
                return (false, 0);

            var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
            if (!shipments.Any())
                return (false, 0);

            var tracked = shipments.Where(shipment => !string.IsNullOrWhiteSpace(shipment.TrackingNumber) && !shipment.DeliveryDateUtc.HasValue).ToList();
            if (tracked.Count == 1)
                return (false, tracked.First().Id);

            return (true, 0);
        }

        /// <summary>
        /// This applies the same pattern to delivered shipments, meaning those with a delivery
        /// date; exactly one match yields its id.
        /// </summary>
        private async Task<(bool, int)> GetDeliveredShipmentIdAsync(int orderId, int shipmentId)
        {
            if (shipmentId > 0)
                return (false, shipmentId);

            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null)
                return (false, 0);

            var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
            if (!shipments.Any())
                return (false, 0);

            var delivered = shipments.Where(shipment => shipment.DeliveryDateUtc.HasValue).ToList();
            if (delivered.Count == 1)
                return (false, delivered.First().Id);

            return (true, 0);
        }

        /// <summary>
        /// Open shipments have neither a tracking number nor a delivery date. With nothing left to
        /// add and exactly one open shipment, its id is returned. With items left, the result is
        /// (false, 0) when useUnshippedItems is set or no shipment is open. Every other case, such
        /// as nothing left to add with zero or two open shipments, gives (true, 0).
        /// </summary>
        private async Task<(bool, int)> GetLabelShipmentIdAsync(int orderId, int shipmentId, bool useUnshippedItems)
        {
            if (shipmentId > 0)
                return (false, shipmentId);

            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null)
                return (false, 0);

            var shipments = await _shipmentService.GetShipmentsByOrderIdAsync(order.Id);
            if (!shipments.Any())
                return (false, 0);

            var hasItemsToAdd = await _orderService.HasItemsToAddToShipmentAsync(order);
            var open = shipments.Where(shipment => string.IsNullOrWhiteSpace(shipment.TrackingNumber) && !shipment.DeliveryDateUtc.HasValue).ToList();
            if (!hasItemsToAdd && open.Count == 1)
                return (false, open.First().Id);

            if (hasItemsToAdd)
            {
                if (useUnshippedItems)
                    return (false, 0);

                if (!open.Any())
                    return (false, 0);
            }

            return (true, 0);
        }

        /// <summary>
        /// A thin wrapper over the localization service so the actions can fetch a resource string
        /// in one call.
        /// </summary>
        private async Task<string> GetLocaleResourceAsync(string key)
        {
            return await _localizationService.GetResourceAsync(key);
        }
    }
}
