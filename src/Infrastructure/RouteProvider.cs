/*
 * Maps three fixed public URLs under SwissPostShipping/Pickup to the SwissPostShippingPublic
 * controller, for listing pickup points, saving the selected point and clearing it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Infrastructure;

public class RouteProvider : IRouteProvider
{
    #region Methods

    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // Each pattern is a fixed path with no parameters, so the controller and action come only
        // from the defaults, and the route name is what URL generation refers to.
        endpointRouteBuilder.MapControllerRoute(
            name: "MelveVo.SwissPostShipping.PublicPickupPointsList",
            pattern: "SwissPostShipping/Pickup/List",
            defaults: new { controller = "SwissPostShippingPublic", action = "PickupPoints" });

        endpointRouteBuilder.MapControllerRoute(
            name: "MelveVo.SwissPostShipping.PublicShowPickupPointOnMap",
            pattern: "SwissPostShipping/Pickup/Save",
            defaults: new { controller = "SwissPostShippingPublic", action = "SavePickupPoint" });

        endpointRouteBuilder.MapControllerRoute(
            name: "MelveVo.SwissPostShipping.PublicShowPickupPointOnMapModal",
            pattern: "SwissPostShipping/Pickup/Clear",
            defaults: new { controller = "SwissPostShippingPublic", action = "ClearPickupPoint" });
    }

    #endregion

    #region Properties

    public int Priority => 0;

    #endregion
}
