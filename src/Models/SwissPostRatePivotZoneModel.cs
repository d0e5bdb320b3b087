/*
 * Pairs a zone number with its display name for the rate table.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models
{
    public record SwissPostRatePivotZoneModel : BaseNopModel
    {
        public int Zone { get; set; }

        public string Name { get; set; }
    }
}
