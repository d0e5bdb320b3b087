/*
 * Carries one pickup point's id, name, user id and verification text, with a flag for showing the
 * id.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models;

public partial record PickupPointSummaryModel : BaseNopModel
{
    public string PointId { get; set; }

    public string PointName { get; set; }

    public string UserId { get; set; }

    public string Verified { get; set; }

    public bool ShowPointId { get; set; }
}
