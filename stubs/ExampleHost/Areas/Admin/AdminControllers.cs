// Example host (stand-in for nopCommerce's admin pages): the order and shipment pages with the plug-in's widget zones, and the
// system warnings page.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;

namespace ExampleHost.Areas.Admin;

public class OrderController(IOrderService orderService, IShipmentService shipmentService, Nop.Data.IRepository<Nop.Core.Domain.Orders.Order> orders) : BaseAdminController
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
        return shipment == null ? NotFound() : View(shipment);
    }
}

public class CommonController(EventPublisher eventPublisher) : BaseAdminController
{
    public async Task<IActionResult> SystemWarning()
    {
        var warnings = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(warnings);
        return View(warnings.SystemWarnings);
    }
}
