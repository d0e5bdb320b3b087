using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Infrastructure;

public class RouteProvider : IRouteProvider
{
    #region Methods

    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(
            name: "MelveVo.SwissPostShipping.PublicPickupPointsList",
            pattern: "Plugins/SwissPostShipping/PublicPickupPointsList",
            defaults: new { controller = "PublicSwissPostShipping", action = "PublicPickupPointsList" });

        endpointRouteBuilder.MapControllerRoute(
            name: "MelveVo.SwissPostShipping.PublicShowPickupPointOnMap",
            pattern: "Plugins/SwissPostShipping/PublicShowPickupPointOnMap",
            defaults: new { controller = "PublicSwissPostShipping", action = "PublicShowPickupPointOnMap" });

        endpointRouteBuilder.MapControllerRoute(
            name: "MelveVo.SwissPostShipping.PublicShowPickupPointOnMapModal",
            pattern: "Plugins/SwissPostShipping/PublicShowPickupPointOnMapModal/{id:int}",
            defaults: new { controller = "PublicSwissPostShipping", action = "PublicShowPickupPointOnMapModal" });
    }

    #endregion

    #region Properties

    public int Priority => 0;

    #endregion
}
