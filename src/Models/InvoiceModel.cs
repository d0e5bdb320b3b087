using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models;

/// <summary>
/// Represents an invoice model
/// </summary>
public record InvoiceModel : BaseNopModel
{
    #region Properties

    /// <summary>
    /// Get or set the is return label value
    /// </summary>
    public bool IsReturnLabel { get; set; }

    /// <summary>
    /// Get or set the tracking number value
    /// </summary>
    public string TrackingNumber { get; set; }

    /// <summary>
    /// Get or set the list of created files
    /// </summary>
    public IList<string> Files { get; set; }

    /// <summary>
    /// Get or set the list of warning messages
    /// </summary>
    public IList<string> Warnings { get; set; }

    #endregion

    #region Ctor

    public InvoiceModel()
    {
        Warnings = new List<string>();
        Files = new List<string>();
    }

    #endregion
}
