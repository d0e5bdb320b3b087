/*
 * Blocks some checkout actions when the customer chose a Swiss Post pickup shipping option but has
 * no valid pickup point for the country of their shipping address. The running action is matched
 * against a fixed endpoint table, and services come from the request scope. The selected shipping
 * option is read from the customer's generic attributes, and ISwissPostClient decides whether it
 * is a pickup option and whether the stored point fits the country. On failure the filter clears a
 * stored point and answers with JSON or with a warning and a redirect, while an exception during
 * the check is logged and the action runs.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Infrastructure;

public class PickupPointRequiredFilter : IAsyncActionFilter
{
    #region Inner Types

    /// <summary>
    /// Describes one guarded action and how a blocked request is answered: as JSON when ApiResponse
    /// is true, otherwise by a redirect to the redirect controller and action.
    /// </summary>
    private class EndpointDefinition
    {
        public string ControllerName { get; set; }
        public string ActionName { get; set; }
        public bool ApiResponse { get; set; }
        public string RedirectControllerName { get; set; }
        public string RedirectActionName { get; set; }
    }

    #endregion

    #region Private Fields

    /// <summary>
    /// The standard billing step sends the customer back to the shipping-address step, and both
    /// one-page checkout variants send the customer back to their own Index page.
    /// </summary>
    private static readonly EndpointDefinition[] EndpointDefinitions =
    [
        new EndpointDefinition
        {
            ControllerName = "Checkout",
            ActionName = "BillingAddress",
            RedirectControllerName = "Checkout",
            RedirectActionName = "ShippingAddress"
        },
        new EndpointDefinition
        {
            ControllerName = "Checkout",
            ActionName = "SelectShippingOption",
            ApiResponse = true
        },
        new EndpointDefinition
        {
            ControllerName = "OnePageCheckout",
            ActionName = "SaveShippingMethod",
            RedirectControllerName = "OnePageCheckout",
            RedirectActionName = "Index"
        },
        new EndpointDefinition
        {
            ControllerName = "OpcCheckout",
            ActionName = "SaveShippingMethod",
            RedirectControllerName = "OpcCheckout",
            RedirectActionName = "Index"
        }
    ];

    /// <summary>
    /// Returns the first entry whose controller name matches and whose routed action name or C#
    /// method name matches, all ignoring case, so renamed actions still match; non-controller
    /// actions and unmatched ones yield null.
    /// </summary>
    private static EndpointDefinition GetEndpointDefinition(ActionExecutingContext context)
    {
        if (context.ActionDescriptor is not ControllerActionDescriptor descriptor)
        {
            return null;
        }

        var methodName = descriptor.MethodInfo?.Name;
        foreach (var endpoint in EndpointDefinitions)
        {
            if (string.Equals(descriptor.ControllerName, endpoint.ControllerName, StringComparison.OrdinalIgnoreCase)
                && (string.Equals(descriptor.ActionName, endpoint.ActionName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(methodName, endpoint.ActionName, StringComparison.OrdinalIgnoreCase)))
            {
                return endpoint;
            }
        }

        return null;
    }

    #endregion

    #region Methods

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var endpoint = GetEndpointDefinition(context);
        if (endpoint is null)
        {
            await next();
            return;
        }

        var services = context.HttpContext.RequestServices;
        string message = null;

        try
        {
            var settings = services.GetRequiredService<SwissPostShippingSettings>();
            if (!settings.PickupPointsEnabled)
            {
                await next();
                return;
            }

            var workContext = services.GetRequiredService<IWorkContext>();
            var storeContext = services.GetRequiredService<IStoreContext>();
            var genericAttributeService = services.GetRequiredService<Nop.Services.Common.IGenericAttributeService>();
            var customer = await workContext.GetCurrentCustomerAsync();
            var store = await storeContext.GetCurrentStoreAsync();
            if (customer is null || store is null)
            {
                await next();
                return;
            }

            var shippingOption = await genericAttributeService.GetAttributeAsync<Nop.Core.Domain.Shipping.ShippingOption>(
                customer,
                Nop.Core.Domain.Customers.NopCustomerDefaults.SelectedShippingOptionAttribute,
                store.Id);
            // Only options from this plugin, compared by system name ignoring case, are checked;
            // no stored option or another carrier lets the action run.
            if (shippingOption is null
                || !PluginLog.SystemName.Equals(shippingOption.ShippingRateComputationMethodSystemName, StringComparison.InvariantCultureIgnoreCase))
            {
                await next();
                return;
            }

            var swissPostClient = services.GetRequiredService<ISwissPostClient>();
            if (!await swissPostClient.IsPickupOptionAsync(shippingOption.Name))
            {
                await next();
                return;
            }

            var selectedPoint = await swissPostClient.GetSelectedPickupPointAsync(customer, store.Id);
            var customerService = services.GetRequiredService<ICustomerService>();
            var countryService = services.GetRequiredService<ICountryService>();
            var shippingAddress = await customerService.GetCustomerShippingAddressAsync(customer);
            // Null when the customer has no shipping address or the country lookup finds nothing,
            // and IsSelectedPointValidFor then receives null.
            var countryCodeIso2 = shippingAddress is not null
                ? (await countryService.GetCountryByAddressAsync(shippingAddress))?.TwoLetterIsoCode
                : null;
            // The request goes ahead only when the client accepts the stored point for that
            // country and the point carries a non-blank UserId.
            if (swissPostClient.IsSelectedPointValidFor(selectedPoint, countryCodeIso2)
                && !string.IsNullOrWhiteSpace(selectedPoint?.UserId))
            {
                await next();
                return;
            }

            // A stored point that failed the check is cleared by saving null, so the customer has
            // to pick one again.
            if (selectedPoint is not null)
            {
                await swissPostClient.SaveSelectedPickupPointAsync(customer, null, store.Id);
            }

            var localization = services.GetRequiredService<ILocalizationService>();
            message = await localization.GetResourceAsync("MelveVo.SwissPostShipping.Checkout.SelectPickupPoint");
        }
        catch (Exception ex)
        {
            // Wrapped on its own so that a failure in the logger is swallowed and the action still
            // runs.
            try
            {
                var logger = services.GetRequiredService<ILogger>();
                await logger.ErrorAsync($"{PluginLog.SystemName}: unable to validate Swiss Post pickup point.", ex);
            }
            catch
            {
                // Logging must never prevent checkout completion.
            }

            await next();
            return;
        }

        // Setting context.Result without calling next stops the action; API endpoints get a JSON
        // body with error set to 1 and the localized message.
        if (endpoint.ApiResponse)
        {
            context.Result = new JsonResult(new { error = 1, message });
            return;
        }

        services.GetRequiredService<INotificationService>().WarningNotification(message);
        // Other endpoints show the message as a warning notification and redirect to the entry's
        // redirect action, with no route values added.
        context.Result = new RedirectToActionResult(endpoint.RedirectActionName, endpoint.RedirectControllerName, null);
    }

    #endregion
}
