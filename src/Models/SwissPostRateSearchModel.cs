using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models;

/// <summary>
///     Represents a rate search model
/// </summary>
public partial record SwissPostRateSearchModel : BaseSearchModel
{
}
