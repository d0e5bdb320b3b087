using System.Collections.Generic;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models
{
    /// <summary>
    /// Represents a pickup point option model
    /// </summary>
    public record PickupPointOptionModel : BaseNopModel
    {
        #region Properties

        /// <summary>
        /// Gets or sets the value
        /// </summary>
        public string Value { get; set; }

        #endregion
    }

    /// <summary>
    /// Represents a pickup point model for SwissPost
    /// </summary>
    public record PickupPointModel : BaseNopModel
    {
        #region Ctor

        public PickupPointModel()
        {
            PickupPointOptions = new List<PickupPointOptionModel>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether pickup point service is enabled
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the pickup point options
        /// </summary>
        public IList<PickupPointOptionModel> PickupPointOptions { get; set; }

        /// <summary>
        /// Gets or sets the list URL
        /// </summary>
        public string ListUrl { get; set; }

        /// <summary>
        /// Gets or sets the save URL
        /// </summary>
        public string SaveUrl { get; set; }

        /// <summary>
        /// Gets or sets the clear URL
        /// </summary>
        public string ClearUrl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether nearest should be auto-selected
        /// </summary>
        public bool AutoSelectNearest { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether search is allowed
        /// </summary>
        public bool AllowSearch { get; set; }

        /// <summary>
        /// Gets or sets the default postal code
        /// </summary>
        public string DefaultPostalCode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a pickup point is selected
        /// </summary>
        public bool HasSelectedPoint { get; set; }

        /// <summary>
        /// Gets or sets the selected pickup point ID
        /// </summary>
        public string SelectedPointId { get; set; }

        /// <summary>
        /// Gets or sets the selected pickup point name
        /// </summary>
        public string SelectedPointName { get; set; }

        /// <summary>
        /// Gets or sets the selected SwissPost user ID
        /// </summary>
        public string SelectedUserId { get; set; }

        #endregion
    }
}
