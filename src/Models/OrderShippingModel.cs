using System.Collections.Generic;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models;

/// <summary>
/// Represents an order shipping model
/// </summary>
public record OrderShippingModel : BaseNopModel
{
    #region Ctor

    public OrderShippingModel()
    {
        UnshippedItems = new List<ShipmentItemModel>();
        OrderShipmentSearchModel = new OrderShipmentSearchModel();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Get or set the order identifier
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Get or set the list of unshipped items
    /// </summary>
    public IList<ShipmentItemModel> UnshippedItems { get; set; }

    /// <summary>
    /// Get or set the shipments search model
    /// </summary>
    public OrderShipmentSearchModel OrderShipmentSearchModel { get; set; }

    /// <summary>
    /// Get or set the return labels value
    /// </summary>
    public bool AllowReturnLabels { get; set; }

    #endregion
}
