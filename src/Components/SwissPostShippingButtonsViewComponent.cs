/*
 * Renders the plugin's shipping-label button panel on the admin order edit and shipment details
 * pages. InvokeAsync first filters on the route's controller and action. It then hides the panel
 * for users with a current vendor and for an expired or trial-expired license, and resolves the
 * order either straight from the route id or through the shipment. OrderBelongsToSwissPostAsync
 * requires that an address record can be loaded for the order, and the factory then builds the
 * menu model. Every early exit returns empty content, so the widget zone renders nothing unless
 * the model allows at least one label action.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Factories;
using MelveVo.Plugin.Shipping.SwissPostShipping.Logger;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Web.Framework.Components;
using System;
using System.Linq;
using System.Threading.Tasks;
#pragma warning disable ASP0023

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Components
{
    [ViewComponent(Name = "SwissPostShippingButtons")]
    public class SwissPostShippingButtonsViewComponent : NopViewComponent
    {
        private readonly ISwissPostShippingFactory _spsFactory;
        private readonly IAddressService _addressService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IOrderService _orderService;
        private readonly IShipmentService _shipmentService;
        private readonly IWorkContext _workContext;
        private readonly SwissPostShippingSettings _settings;
        private readonly TestDataPlugin _testDataPlugin;
        /// <summary>
        /// Read once from settings.showDebugInfo when the component is constructed, so a later
        /// settings change does not affect this instance.
        /// </summary>
        private readonly bool _isDebug;
        private readonly ZENDATRALogger _logger;
        public SwissPostShippingButtonsViewComponent
    (
    ISwissPostShippingFactory factory,
    IAddressService addressService,
    IGenericAttributeService genericAttributeService,
    IOrderService orderService,
    IShipmentService shipmentService,
    IWorkContext workContext,
    SwissPostShippingSettings settings,
    TestDataPlugin testData, ZENDATRALogger fnsLogger)
        {
            _spsFactory = factory;
            _addressService = addressService;
            _genericAttributeService = genericAttributeService;
            _orderService = orderService;
            _shipmentService = shipmentService;
            _workContext = workContext;
            _settings = settings;
            _testDataPlugin = testData;
            _isDebug = settings.showDebugInfo;
            _logger = fnsLogger;
        }
        private async Task LogAsync(string message)
        {
            // Logging does nothing unless debug info is enabled and a logger was injected, so
            // callers can log without their own checks.
            if (!_isDebug || _logger == null)
                return;

            await _logger.LogMessageAsync(message);
        }
        /// <summary>
        /// Returns 0 for a blank key, a missing key, a non-numeric string or any exception, so a
        /// bad route id never throws from here.
        /// </summary>
        private int SafeIntFromRouteData(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return 0;
            try
            {
                if (!RouteData.Values.ContainsKey(key))
                    return 0;

                var raw = RouteData.Values[key];

                if (raw is int number)
                    return number;

                // Values that are neither int nor string, for example a long, make the as-cast
                // yield null and TryParse fail, giving 0. For example, "42" gives 42 and "abc"
                // gives 0.
                return (int.TryParse(RouteData.Values[key] as string, out int value)) ? value : 0;
            }
            catch
            {
                return 0;
            }
        }
        private static string ToSubPublicViewPath(string viewName)
        {
            // Builds an app-relative view path: "Components/SwissPostShippingButtons" becomes the
            // plugin's Views/Components/SwissPostShippingButtons.cshtml.
            return "~/Plugins/MelveVo.Plugin.Shipping.SwissPostShipping/Views/" + viewName + ".cshtml";
        }
        #region Methods
        /// <summary>
        /// Returns true only when an address record can be loaded. Pickup orders must also carry a
        /// pickup point id attribute, and they use the billing address when no shipping address id
        /// is set.
        /// </summary>
        private async Task<bool> OrderBelongsToSwissPostAsync(Order order)
        {


            if (order == null)
                return false;

            // A null ShippingAddressId is mapped to 0, so one sentinel covers both the null and
            // the zero case.
            int shippingAddressId = order.ShippingAddressId ?? 0;

            // Pickup in Store: a pickup point must be set
            if (order.PickupInStore)
            {
                //Get PickupPointId from order attributes
                var pickupPointId = await _genericAttributeService
                    .GetAttributeAsync<string>(
                        order,
                        SwissPostShippingDefaults.GenericAttributePickupPointId
                    );

                if (string.IsNullOrWhiteSpace(pickupPointId))
                    return false;

                // Fall back to the billing address when there is no shipping address
                if (shippingAddressId == 0)
                {
                    shippingAddressId = order.BillingAddressId;
                }
            }

            // Non-pickup orders with no shipping address stop here, as do pickup orders whose
            // billing address id is also 0.
            if (shippingAddressId == 0)
                return false;

            var address = await _addressService.GetAddressByIdAsync(shippingAddressId);

            if (address == null)
                return false;

            return true;
        }

        #endregion

        #region Methodes
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            // A missing key yields null, which the check below catches; a non-string route value
            // would make this cast throw.
            var controller = (string)RouteData.Values["controller"];
            var action = (string)RouteData.Values["action"];
            if (string.IsNullOrEmpty(controller) || string.IsNullOrEmpty(action))
            {
                return Content("");
            }

            // Case-insensitive, so "order" and "ORDER" routes match as well.
            if (!controller.Equals("Order", StringComparison.InvariantCultureIgnoreCase))
            {
                return Content("");
            }

            if (!action.Equals("Edit", StringComparison.InvariantCultureIgnoreCase) &&
                !action.Equals("ShipmentDetails", StringComparison.InvariantCultureIgnoreCase))
            {
                return Content("");
            }
            var vendor = await _workContext.GetCurrentVendorAsync();

            // Only users with no current vendor get past this point.
            if (vendor != null)
            {
                return Content("");
            }

            LicenseStatus status;
            // Any failure while reading the license status hides the panel instead of breaking the
            // page.
            try
            {
                status = await _testDataPlugin.GetLicenseStatusAsync();
            }
            catch
            {
                return Content("");
            }
            // Any other status continues to rendering.
            if (status == LicenseStatus.Expired || status == LicenseStatus.TrialExpired)
            {
                await LogAsync($"License status expired {status}");
                return Content("");
            }
            SwissPostMenuModel menuModel;
            if (action.Equals("ShipmentDetails", StringComparison.InvariantCultureIgnoreCase))
            {
                // On ShipmentDetails the route id is a shipment id; on Edit it is an order id.
                var shipmentId = SafeIntFromRouteData("id");

                var shipment = await _shipmentService.GetShipmentByIdAsync(shipmentId);

                if (shipment == null)
                {
                    return Content("");
                }
                var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);

                if (!await OrderBelongsToSwissPostAsync(order))
                {
                    return Content("");
                }

                var shipmentItems = await _shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id);

                // A shipment with no items gets no panel.
                if (!shipmentItems.Any())
                {
                    return Content("");
                }

                // The factory receives exactly one of order or shipment, with the other set to
                // null, depending on which page is being rendered.
                menuModel = await _spsFactory.PrepareMenuModelAsync(null, shipment);
            }
            else
            {

                var OrderId = SafeIntFromRouteData("id");
                var order = await _orderService.GetOrderByIdAsync(OrderId);

                if (order == null || !await OrderBelongsToSwissPostAsync(order))
                {
                    return Content("");
                }
                menuModel = await _spsFactory.PrepareMenuModelAsync(order, null);
            }

            // The panel is shown only if at least one of the five Allow flags is true; a null
            // model is treated the same as all flags being false.
            if (menuModel == null || (!menuModel.AllowReprintShippingLabel && !menuModel.AllowDiscardLabel && !menuModel.AllowCreatingLabel && !menuModel.AllowReturnLabel && !menuModel.AllowReprintReturnLabel))
            {
                return Content("");
            }

            return View(ToSubPublicViewPath("Components/SwissPostShippingButtons"), menuModel);
        }


        #endregion
    }
}
