/*
 * Describes one weight row of the rate table, holding its cells and an IsPerKg flag.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models
{
    public record SwissPostRatePivotRowModel : BaseNopModel
    {
        /// <summary>
        /// Cells starts as an empty list rather than null.
        /// </summary>
        public SwissPostRatePivotRowModel()
        {
            Cells = [];
        }

        public decimal Weight { get; set; }

        public bool IsPerKg { get; set; }

        public IList<SwissPostRatePivotCellModel> Cells { get; set; }
    }
}
