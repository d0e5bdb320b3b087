using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models;

/// <summary>
/// Represents an configure localized model
/// </summary>
public record ConfigureLocalizedModel : ILocalizedLocaleModel
{
    #region Properties

    /// <summary>
    /// Get or set the language identifier
    /// </summary>
    public int LanguageId { get; set; }

    /// <summary>
    /// Set or Get the shipment name for Economy service
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.EconomyName")]
    public string EconomyName { get; set; }

    /// <summary>
    /// Set or Get the shipment name for Priority service
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PriorityName")]
    public string PriorityName { get; set; }

    /// <summary>
    /// Set or Get the shipment name for International service
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.InternationalName")]
    public string InternationalName { get; set; }

    /// <summary>
    /// Set or Get the shipment description for Economy service
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.EconomyDescription")]
    public string EconomyDescription { get; set; }

    /// <summary>
    /// Set or Get the shipment description for Priority service
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PriorityDescription")]
    public string PriorityDescription { get; set; }

    /// <summary>
    /// Set or Get the shipment description for International service
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.InternationalDescription")]
    public string InternationalDescription { get; set; }

    #endregion
}
