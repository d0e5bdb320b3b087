/*
 * Carries one rate row for admin editing and listing: product, zone, weight and price, with a
 * display-text twin for each selection field and option lists for the product and zone dropdowns.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models;

public partial record SwissPostRateModel : BaseNopEntityModel
{
    #region Ctor

    public SwissPostRateModel()
    {
        // Both option lists start empty rather than null, so views can enumerate them before any
        // options are added.
        AvailableZones = new List<SelectListItem>();
        AvailableProducts = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Rates.Fields.Product")]
    public string Product { get; set; }

    public IList<SelectListItem> AvailableProducts { get; set; }

    /// <summary>
    /// Shares the Product resource key, so the display-name column and the edit field get the same
    /// label.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Rates.Fields.Product")]
    public string ProductName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Rates.Fields.Zone")]
    public int Zone { get; set; }

    public IList<SelectListItem> AvailableZones { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Rates.Fields.Zone")]
    public string ZoneName { get; set; }

    /// <summary>
    /// Model validation rejects weights outside 0 to 100000 inclusive, so 100000.5 fails.
    /// </summary>
    [Range(0, 100000)]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Rates.Fields.Weight")]
    public decimal Weight { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Rates.Fields.Weight")]
    public string WeightText { get; set; }

    [Range(0, 1000000)]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Rates.Fields.Price")]
    public decimal Price { get; set; }

    #endregion
}
