/*
 * Resolves a pickup point id for an order, tells whether the signed-in admin is tied to a vendor,
 * writes log messages behind a flag and gathers shipments by shipment id or order id. Each helper
 * works through the controller's service fields and returns a value, so calls need no fixed order.
 * Pickup resolution tries the order's stored pickup point before fetching the carrier's list for
 * the recipient address.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Data;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Factories;
using MelveVo.Plugin.Shipping.SwissPostShipping.Helpers;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

public partial class SwissPostShippingAdminController : BaseAdminController
{
    #region Test PickupPoint with Address 
    /// <summary>
    /// Returns null for a blank id or an id absent from the fetched list.
    /// </summary>
    protected virtual async Task<SwissPostSelectedPickupPoint> ResolvePickupPointAsync(
        Order order,
        Address recipientAddress,
        string pointId
    )
    {
        if (string.IsNullOrWhiteSpace(pointId))
            return null;

        var currentPickup = await _swissPostClient.GetOrderPickupPointAsync(order);

        // Ids are compared trimmed and case-insensitively, so stored "AB12" matches " ab12 " and
        // the stored point returns unchanged, keeping its original SelectedOnUtc and skipping the
        // list lookup.
        if (currentPickup != null && string.Equals(currentPickup.Id, pointId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return currentPickup;
        }

        var country = await _countryService.GetCountryByAddressAsync(recipientAddress);

        // A null address or unmatched country passes nulls for the country code, zip, city and
        // street into the lookup.
        var points = await _swissPostClient.GetPickupPointListAsync(country?.TwoLetterIsoCode, recipientAddress?.ZipPostalCode, recipientAddress?.City, recipientAddress?.Address1);

        var pickupPoint = points
            .FirstOrDefault(x => string.Equals(x.Id, pointId.Trim(), StringComparison.OrdinalIgnoreCase));

        if (pickupPoint == null)
            return null;

        // UserId and Verified come from the previously stored pickup even when a different point
        // is chosen; with no stored pickup they stay null.
        return new SwissPostSelectedPickupPoint
        {
            Id = pickupPoint.Id,
            PpNumber = pickupPoint.PpNumber,
            Service = pickupPoint.Service,
            Name = pickupPoint.GetDisplayName(),
            Street = pickupPoint.Street,
            Zip = pickupPoint.Zip,
            City = pickupPoint.City,
            CountryCode = country?.TwoLetterIsoCode,
            UserId = currentPickup?.UserId,
            Verified = currentPickup?.Verified,
            SelectedOnUtc = DateTime.UtcNow
        };
    }

    #endregion
    #region Vendor security

    // ======================================================
    // Vendor protection helpers
    // ======================================================

    /// <summary>
    /// Checks whether current admin is restricted vendor.
    /// </summary>

    protected async Task<bool> IsCurrentRestrictedAdminAsync()
    {
        // Any vendor bound to the current admin counts as restricted; an admin without a vendor
        // gets false.
        var currentVendor = await _workContext.GetCurrentVendorAsync();
        return currentVendor != null;
    }
    #endregion
    #region Logging
    protected async Task LogIfEnabledAsync(string message)
    {
        // With the flag off or no logger, the message is dropped without error.
        if (_showDebugInfo && _zendatraLogger != null)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }
    #endregion Logging

    #region Shipment hot action helpers

    private async Task<IList<Shipment>> GetCurrentContextShipmentsAsync(
        int shipmentId,
        int orderId)
    {
        var result = new List<Shipment>();

        // A nonzero shipment id wins over orderId and yields at most one shipment, or an empty
        // list if it is not found.
        if (shipmentId != 0)
        {
            var currentShipment = await _shipmentService.GetShipmentByIdAsync(shipmentId);
            if (currentShipment != null)
                result.Add(currentShipment);

            return result;
        }

        // Both ids zero, or an unknown order, give an empty list.
        if (orderId != 0)
        {
            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null)
                return result;

            // A page size of int.MaxValue brings back all of the order's shipments in one page.
            var shipmentItems = await _shipmentService.GetAllShipmentsAsync(
                orderId: order.Id,
                pageSize: int.MaxValue);

            result.AddRange(shipmentItems);
        }

        return result;
    }

    #endregion Shipment hot action helpers

}
