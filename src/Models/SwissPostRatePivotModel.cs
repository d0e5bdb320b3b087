/*
 * Lays out a product's rates as a table, with zone columns in Zones, weight rows in Rows, and a
 * MaxWeight value.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models
{
    public record SwissPostRatePivotModel : BaseNopModel
    {
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them directly.
        /// </summary>
        public SwissPostRatePivotModel()
        {
            Zones = [];
            Rows = [];
        }

        public string Product { get; set; }

        public string ProductName { get; set; }

        public IList<SwissPostRatePivotZoneModel> Zones { get; set; }

        public IList<SwissPostRatePivotRowModel> Rows { get; set; }

        public decimal MaxWeight { get; set; }
    }
}
