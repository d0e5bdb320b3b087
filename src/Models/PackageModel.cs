using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models
{
    /// <summary>
    /// Represents a package model for SwissPost shipping
    /// </summary>
    public record PackageModel : BaseNopModel
    {
        #region Properties

        /// <summary>
        /// Gets or sets the weight
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PackageModel.Weight")]
        public decimal Weight { get; set; }

        /// <summary>
        /// Gets or sets the height
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PackageModel.Height")]
        public decimal Height { get; set; }

        /// <summary>
        /// Gets or sets the length
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PackageModel.Length")]
        public decimal Length { get; set; }

        /// <summary>
        /// Gets or sets the width
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PackageModel.Width")]
        public decimal Width { get; set; }

        #endregion
    }
}
