/*
 * Declares asynchronous builders for the Swiss Post shipping view models (menu, order shipping,
 * shipping label, return label and invoice) plus an address check for labels.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.SwissPostShipping.API;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Shipping;
using Nop.Core;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Factories;

public interface ISwissPostShippingFactory
{
    Task<SwissPostMenuModel> PrepareMenuModelAsync(Order order, Shipment shipment);

    Task<OrderShippingModel> PrepareOrderShippingModelAsync(int orderId);

    /// <summary>
    /// Takes an existing model together with order and shipment ids and returns the prepared model.
    /// </summary>
    Task<ShippingLabelModel> PrepareShippingLabelModelAsync(ShippingLabelModel model, int orderId, int shipmentId);

    Task<ReturnLabelModel> PrepareReturnLabelModelAsync(ReturnLabelModel model, int shipmentId);

    /// <summary>
    /// Takes the order, sender and recipient address ids and a return-label flag, and returns a
    /// yes-or-no answer.
    /// </summary>
    Task<bool> IsLabelAddressAllowedAsync(Order order, int addressFromId, int addressToId, bool returnLabel);

    Task<InvoiceModel> PrepareInvoiceModelAsync(IList<string> files, bool isReturn);
}
