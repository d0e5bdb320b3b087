/*
 * Renders Swiss Post pickup point widgets for storefront and admin pages. InvokeAsync first drops
 * empty zones and a failed license check, then routes by widget zone to one of three paths: an
 * order-review summary, a public or admin order-details summary, or the checkout selection widget
 * for any other zone. The summary paths read the chosen point from the Swiss Post client and map
 * it to PickupPointSummaryModel. During checkout the point is looked up per customer and store,
 * and afterwards per order. The selection path builds PickupPointModel with endpoint URLs, one
 * option per carrier service product, a default postal code and any current selection. When a path
 * finds no data it returns empty content instead of a view.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Logger;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Models.Order;
using Nop.Web.Models.ShoppingCart;
using Nop.Web.Areas.Admin.Models.Orders;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Components
{
    /// <summary>
    /// Component for displaying Swiss Post pickup point selection and summary
    /// </summary>
    [ViewComponent(Name = "SwissPostShippingPickupPoint")]
    public class SwissPostPickupPointViewComponent : NopViewComponent
    {
        #region Fields

        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ICustomerService _customerService;
        private readonly ISwissPostClient _swissPostClient;
        private readonly IOrderService _orderService;
        private readonly SwissPostShippingSettings _settings;
        private readonly TestDataPlugin _testDataPlugin;
        /// <summary>
        /// Copied from the settings once, when the component is constructed; LogAsync checks this
        /// copy rather than reading the settings again.
        /// </summary>
        private readonly bool _showDebugInfo;
        private readonly ZENDATRALogger _logger;

        #endregion

        #region Ctor

        public SwissPostPickupPointViewComponent(
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ICustomerService customerService,
            ISwissPostClient swissPostClient,
            IOrderService orderService,
            SwissPostShippingSettings settings,
            TestDataPlugin testDataPlugin,
            ZENDATRALogger zendatraLogger)
        {
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _customerService = customerService;
            _swissPostClient = swissPostClient;
            _orderService = orderService;
            _settings = settings;
            _testDataPlugin = testDataPlugin;
            _showDebugInfo = settings.showDebugInfo;
            _logger = zendatraLogger;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Invoke view component
        /// </summary>
        /// <param name="widgetZone">Widget zone name</param>
        /// <param name="additionalData">Additional data</param>
        /// <returns>View component result</returns>
        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            // A null or empty zone renders nothing.
            if (string.IsNullOrEmpty(widgetZone))
                return Content("");

            // The license check runs before any zone routing, so a rejected license hides every
            // widget, including the admin one.
            if (!await CheckValidPluginAsync())
                return Content("");

            // All zone comparisons ignore case. The order-review path receives the raw additional
            // data so it can check the chosen shipping method.
            if (widgetZone.Equals(PublicWidgetZones.OrderSummaryShippingAddress, StringComparison.InvariantCultureIgnoreCase))
                return await InvokeOrderSummaryAsync(additionalData);
            // Public order details hide the point id, while the admin branch below passes true to
            // show it.
            if (widgetZone.Equals(PublicWidgetZones.OrderDetailsShippingAddress, StringComparison.InvariantCultureIgnoreCase))
                return await InvokeOrderDetailsAsync(GetOrderId(additionalData), GetWidgetViewName("Components.SwissPostPickupPointOrderDetails"), false);
            if (widgetZone.Equals(AdminWidgetZones.OrderShippingAddressDetailsBottom, StringComparison.InvariantCultureIgnoreCase))
                return await InvokeOrderDetailsAsync(GetAdminOrderId(additionalData), GetWidgetViewName("Components.SwissPostPickupPointAdminOrderDetails"), true);
            // Any zone not matched above falls through to the checkout selection widget.
            return await InvokeCheckoutPointSelectionAsync(widgetZone);
        }

        /// <summary>
        /// Invoke order summary
        /// </summary>
        /// <param name="additionalData">Additional data</param>
        /// <returns>View component result</returns>
        private async Task<IViewComponentResult> InvokeOrderSummaryAsync(object additionalData)
        {
            // The summary and selection paths honour PickupPointsEnabled, but
            // InvokeOrderDetailsAsync does not, so points stored on existing orders still show
            // when the setting is off.
            if (!_settings.PickupPointsEnabled)
                return Content("");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            // The pending selection is stored per customer and per store.
            var selectedPoint = await _swissPostClient.GetSelectedPickupPointAsync(customer, store.Id);

            if (selectedPoint == null)
                return Content("");

            // If the data is not an order review model, or its shipping method is blank, the
            // method check is skipped and any stored point is shown. The summary is hidden only
            // when the client reports that a non-blank method is not a pickup option.
            if (additionalData is ShoppingCartModel.OrderReviewDataModel orderReviewData &&
                !string.IsNullOrWhiteSpace(orderReviewData.ShippingMethod))
            {
                var isPickupOption = await _swissPostClient.IsPickupOptionAsync(orderReviewData.ShippingMethod);
                if (!isPickupOption)
                    return Content("");
            }

            var model = new PickupPointSummaryModel
            {
                PointId = selectedPoint.PpNumber,
                PointName = selectedPoint.Name,
                UserId = selectedPoint.UserId,
                Verified = selectedPoint.Verified,
                ShowPointId = false
            };

            return View(GetWidgetViewName("Components.SwissPostPickupPointSummary"), model);
        }

        /// <summary>
        /// Invoke order details
        /// </summary>
        /// <param name="orderId">Order identifier</param>
        /// <param name="viewName">View name</param>
        /// <param name="showPointId">Whether to show point ID</param>
        /// <returns>View component result</returns>
        private async Task<IViewComponentResult> InvokeOrderDetailsAsync(int orderId, string viewName, bool showPointId)
        {
            // Zero is the value GetOrderId and GetAdminOrderId return when no id could be found.
            if (orderId == 0)
                return Content("");

            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order == null)
                return Content("");

            // The point is read from the order rather than from the customer, so it reflects what
            // was saved with that order.
            var selectedPoint = await _swissPostClient.GetOrderPickupPointAsync(order);
            if (selectedPoint == null)
                return Content("");

            var model = new PickupPointSummaryModel
            {
                PointId = selectedPoint.PpNumber,
                PointName = selectedPoint.Name,
                UserId = selectedPoint.UserId,
                Verified = selectedPoint.Verified,
                ShowPointId = showPointId
            };

            return View(viewName, model);
        }

        /// <summary>
        /// Invoke checkout point selection
        /// </summary>
        /// <param name="widgetZone">Widget zone</param>
        /// <returns>View component result</returns>
        private async Task<IViewComponentResult> InvokeCheckoutPointSelectionAsync(string widgetZone)
        {
            if (!_settings.PickupPointsEnabled)
                return Content("");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var model = new PickupPointModel
            {
                Enabled = true,
                ListUrl = _webHelper.GetStoreLocation() + "SwissPostShipping/Pickup/List",
                SaveUrl = _webHelper.GetStoreLocation() + "SwissPostShipping/Pickup/Save",
                ClearUrl = _webHelper.GetStoreLocation() + "SwissPostShipping/Pickup/Clear",
                AutoSelectNearest = _settings.PickupPointAutoSelectNearest,
                AllowSearch = _settings.PickupPointAllowSearch
            };

            // Adds one option per key in CarrierServices. Its value is the option name, a double
            // underscore, then the plugin system name; for example, a product whose option name is
            // A gives "A__" followed by PluginLog.SystemName.
            foreach (var carrierServiceProduct in SwissPostProducts.CarrierServices.Keys)
            {
                var pickupOptions = model.PickupPointOptions;
                var pickupPointOptionModel = new PickupPointOptionModel();
                var pickupPointOption = pickupPointOptionModel;
                var pickupOptionName = await _swissPostClient.GetPickupOptionNameAsync(carrierServiceProduct);
                pickupPointOption.Value = $"{pickupOptionName}__{PluginLog.SystemName}";
                pickupOptions.Add(pickupPointOptionModel);
            }

            var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
            // A missing address or postal code gives an empty string; otherwise the postal code is
            // trimmed, so " 8000 " becomes "8000".
            model.DefaultPostalCode = shippingAddress?.ZipPostalCode?.Trim() ?? string.Empty;

            // This is the same per-customer, per-store lookup the review summary uses. The
            // selection view receives the point's Id, whereas the summary models carry PpNumber.
            var selectedPoint = await _swissPostClient.GetSelectedPickupPointAsync(customer, store.Id);
            if (selectedPoint != null)
            {
                model.HasSelectedPoint = true;
                model.SelectedPointId = selectedPoint.Id;
                model.SelectedPointName = selectedPoint.Name;
                model.SelectedUserId = selectedPoint.UserId;
            }

            // Written only when debug info is on and a logger exists.
            await LogAsync($"InvokeAsync Success in PickupPoint for zone {widgetZone}: PickupPointOptions.Count={model.PickupPointOptions.Count}, HasSelectedPoint={model.HasSelectedPoint}, SelectedPointId={model.SelectedPointId}, DefaultPostalCode={model.DefaultPostalCode}");
            return View(GetWidgetViewName("Components.SwissPostPickupPoint"), model);
        }

        /// <summary>
        /// Check valid plugin
        /// </summary>
        /// <returns>True if the plugin is valid</returns>
        private async Task<bool> CheckValidPluginAsync()
        {
            try
            {
                // Every status except Expired and TrialExpired counts as valid.
                var isValid = await _testDataPlugin.GetLicenseStatusAsync() is not (LicenseStatus.Expired or LicenseStatus.TrialExpired);
                return isValid;
            }
            catch
            {
                // Any exception from the status lookup is treated as invalid, so the widgets are
                // hidden and the page still renders.
                return false;
            }
        }

        /// <summary>
        /// Get order identifier
        /// </summary>
        /// <param name="additionalData">Additional data</param>
        /// <returns>Order identifier</returns>
        private static int GetOrderId(object additionalData)
        {
            // Any data other than an OrderDetailsModel yields 0, which InvokeOrderDetailsAsync
            // treats as no order.
            return additionalData is OrderDetailsModel model ? model.Id : 0;
        }

        /// <summary>
        /// Get admin order identifier
        /// </summary>
        /// <param name="additionalData">Additional data</param>
        /// <returns>Order identifier</returns>
        private int GetAdminOrderId(object additionalData)
        {
            // The id on the admin order model wins when it is positive; otherwise the id is taken
            // from the route.
            if (additionalData is OrderModel orderModel && orderModel.Id > 0)
                return orderModel.Id;

            var controllerName = (string)RouteData.Values["controller"];
            var actionName = (string)RouteData.Values["action"];

            // Only the Order controller's Edit action is trusted to carry an order id in its
            // route; every other page yields 0.
            if (!"Order".Equals(controllerName, StringComparison.InvariantCultureIgnoreCase) ||
                !"Edit".Equals(actionName, StringComparison.InvariantCultureIgnoreCase))
                return 0;

            var idRouteValue = RouteData.Values["id"];
            // The route id may arrive as an int or as a string. For example, 42 or "42" both give
            // 42, while "abc" or a missing id gives 0.
            return idRouteValue switch
            {
                int intValue => intValue,
                _ when int.TryParse(RouteData.Values["id"] as string, out var parsedValue) => parsedValue,
                _ => 0
            };
        }

        /// <summary>
        /// Log message when debug is enabled
        /// </summary>
        /// <param name="message">Message</param>
        /// <returns>Task</returns>
        private async Task LogAsync(string message)
        {
            // Both the debug flag and a non-null logger are required, so with debug off, logging
            // costs nothing beyond the check.
            if (_showDebugInfo && _logger != null)
            {
                await _logger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Get widget view name
        /// </summary>
        /// <param name="viewPath">View path</param>
        /// <returns>Widget view name</returns>
        private static string GetWidgetViewName(string viewPath)
        {
            // Builds an absolute plugin view path; for example, "Components.SwissPostPickupPoint"
            // becomes
            // ~/Plugins/MelveVo.Plugin.Shipping.SwissPostShipping/Views/Components.SwissPostPickupPoint.cshtml.
            return $"~/Plugins/MelveVo.Plugin.Shipping.SwissPostShipping/Views/{viewPath}.cshtml";
        }

        #endregion
    }
}
