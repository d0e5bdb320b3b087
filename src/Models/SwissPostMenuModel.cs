using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models;

/// <summary>
/// Represents a model for SwissPost menu
/// </summary>
public record SwissPostMenuModel : BaseNopModel
{
    #region Properties

    /// <summary>
    /// Get or set the order identifier
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Get or set the shipment identifier
    /// </summary>
    public int ShipmentId { get; set; }

    /// <summary>
    /// Get or set the allow reprint shipping label value
    /// </summary>
    public bool AllowReprintShippingLabel { get; set; }

    /// <summary>
    /// Get or set the allow reprint return label value
    /// </summary>
    public bool AllowReprintReturnLabel { get; set; }

    /// <summary>
    /// Get or set the allow discard label value
    /// </summary>
    public bool AllowDiscardLabel { get; set; }

    /// <summary>
    /// Get or set the allow return label value
    /// </summary>
    public bool AllowReturnLabel { get; set; }

    /// <summary>
    /// Get or set the allow creating label value
    /// </summary>
    public bool AllowCreatingLabel { get; set; }

    #endregion
}
