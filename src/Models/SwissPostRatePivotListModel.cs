/*
 * Bundles rate pivot models with the primary store currency code; the constructor makes Pivots an
 * empty list, not null.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models;

public partial record SwissPostRatePivotListModel : BaseNopModel
{
    #region Ctor

    public SwissPostRatePivotListModel()
    {
        Pivots = new List<SwissPostRatePivotModel>();
    }

    #endregion

    #region Properties

    public IList<SwissPostRatePivotModel> Pivots { get; set; }

    public string PrimaryStoreCurrencyCode { get; set; }

    #endregion
}
