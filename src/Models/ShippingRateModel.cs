using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models
{
    /// <summary>
    /// Represents a shipping rate model for SwissPost
    /// </summary>
    public record ShippingRateModel : BaseNopModel
    {
        #region Properties

        /// <summary>
        /// Gets or sets the shipping method name
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingRate.Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the shipping method description
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingRate.Description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the rate
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingRate.Rate")]
        public decimal Rate { get; set; }

        /// <summary>
        /// Gets or sets the transit days
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ShippingRate.TransitDays")]
        public string TransitDays { get; set; }

        /// <summary>
        /// Gets or sets the product code
        /// </summary>
        public string ProductCode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether rate is available
        /// </summary>
        public bool HasRate { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether package is bulky
        /// </summary>
        public bool IsBulky { get; set; }

        #endregion
    }
}
