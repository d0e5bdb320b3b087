using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models;

/// <summary>
///     Represents a list model
/// </summary>
public partial record SwissPostRateListModel : BasePagedListModel<SwissPostRateModel>
{
}
