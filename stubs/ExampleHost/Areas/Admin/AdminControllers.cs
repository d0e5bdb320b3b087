// Example host (stand-in for nopCommerce's admin pages): the order and shipment pages with the plug-in's widget zones (the shipment
// set as delivered, its tracking link), and the system warnings page.
using ExampleHost.Controllers;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;

namespace ExampleHost.Areas.Admin;

public class OrderController(IOrderService orderService, IShipmentService shipmentService, Nop.Data.IRepository<Nop.Core.Domain.Orders.Order> orders,
    IShippingPluginManager pluginManager) : BaseAdminController
{
    public IActionResult List() => View(orders.Table.OrderByDescending(o => o.Id).ToList());

    public async Task<IActionResult> Edit(int id)
    {
        var order = await orderService.GetOrderByIdAsync(id);
        if (order == null)
            return NotFound();
        ViewBag.Shipments = await shipmentService.GetShipmentsByOrderIdAsync(id);
        return View(order);
    }

    public async Task<IActionResult> ShipmentDetails(int id)
    {
        var shipment = await shipmentService.GetShipmentByIdAsync(id);
        if (shipment == null)
            return NotFound();
        ViewBag.TrackingUrl = await pluginManager.GetTrackingUrlAsync(await orderService.GetOrderByIdAsync(shipment.OrderId), shipment);
        return View(shipment);
    }

    /// <summary>Sets the shipment delivered; the order is delivered when all its shipments are.</summary>
    [HttpPost]
    public async Task<IActionResult> SetAsDelivered(int id)
    {
        var shipment = await shipmentService.GetShipmentByIdAsync(id);
        if (shipment == null)
            return NotFound();
        if (!shipment.ShippedDateUtc.HasValue)
            return BadRequest("This shipment is not shipped yet.");
        // Unlike nopCommerce's order processing, this sets the date directly, so there is no order
        // note, no customer notice and no shipment-delivered event for plug-in consumers.
        shipment.DeliveryDateUtc = DateTime.UtcNow;
        await shipmentService.UpdateShipmentAsync(shipment);
        var order = await orderService.GetOrderByIdAsync(shipment.OrderId);
        if ((await shipmentService.GetShipmentsByOrderIdAsync(order.Id)).All(s => s.DeliveryDateUtc.HasValue))
        {
            order.ShippingStatus = Nop.Core.Domain.Shipping.ShippingStatus.Delivered;
            await orderService.UpdateOrderAsync(order);
        }
        return RedirectToAction(nameof(ShipmentDetails), new { id });
    }
}

public class CommonController(EventPublisher eventPublisher) : BaseAdminController
{
    public async Task<IActionResult> SystemWarning()
    {
        // Only plug-in warnings appear, unlike nopCommerce, which adds its own system checks
        // before publishing.
        var warnings = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(warnings);
        return View(warnings.SystemWarnings);
    }
}
