/*
 * Holds one rate's id and a nullable price, which may be absent.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models
{
    public record SwissPostRatePivotCellModel : BaseNopModel
    {
        public int RateId { get; set; }

        public decimal? Price { get; set; }
    }
}
