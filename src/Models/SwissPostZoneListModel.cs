using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models
{
    /// <summary>
    /// Represents a SwissPost zone list model
    /// </summary>
    public record SwissPostZoneListModel : BasePagedListModel<SwissPostZoneModel>
    {
    }

    /// <summary>
    /// Represents a SwissPost zone search model
    /// </summary>
    public record SwissPostZoneSearchModel : BaseSearchModel
    {
    }
}
