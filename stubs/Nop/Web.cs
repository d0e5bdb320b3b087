// Stand-in for nopCommerce's web framework and admin/public web parts (Nop.Web.*): base controllers and components, the
// filter attributes with the behaviour the plug-in's actions rely on, the model records, widget zones and route contract.
// Not nopCommerce's code; written from the plug-in's call sites.
using System.ComponentModel;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Models
{
    public abstract record BaseNopModel
    {
        public Dictionary<string, string> CustomProperties { get; set; } = [];
    }

    public record BaseNopEntityModel : BaseNopModel
    {
        public virtual int Id { get; set; }
    }

    public abstract record BaseSearchModel : BaseNopModel
    {
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 15;
        public int Start { get; set; }
        public int Length { get; set; } = 15;
        public string Draw { get; set; }
        public string AvailablePageSizes { get; set; }

        /// <summary>
        /// Called without arguments, this sets a fixed page size of 15 and a fixed list of sizes. A
        /// null list also falls back to that fixed list. nopCommerce's parameterless overload reads
        /// both from the admin-area grid settings instead.
        /// </summary>
        public void SetGridPageSize(int pageSize = 15, string availablePageSizes = null)
        {
            Page = 1;
            PageSize = Length = pageSize;
            AvailablePageSizes = availablePageSizes ?? "7, 15, 20, 50, 100";
        }
    }

    public abstract record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public string Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }

    public interface ILocalizedModel<TLocalizedModel>
    {
        IList<TLocalizedModel> Locales { get; set; }
    }

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent { }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class AdminWidgetZones
    {
        public static string HeaderAfter => "admin_header_after";
        public static string OrderShippingAddressDetailsBottom => "admin_order_shipping_address_details_bottom";
    }

    public static class PublicWidgetZones
    {
        public static string CheckoutShippingMethodBottom => "checkout_shipping_method_bottom";
        public static string OpCheckoutShippingMethodBottom => "op_checkout_shipping_method_bottom";
        public static string OrderSummaryShippingAddress => "order_summary_shipping_address";
        public static string OrderDetailsShippingAddress => "orderdetails_shipping_address";
    }
}

namespace Nop.Web.Framework.Mvc
{
    public class NullJsonResult : JsonResult
    {
        public NullJsonResult() : base(null) { }
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>The display name is the key's locale resource in the working language (the key when it has none).</summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public string ResourceKey { get; } = resourceKey;

        public override string DisplayName
            => Nop.Core.Infrastructure.EngineContext.Current?.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).Result ?? ResourceKey;
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Lets the action run only when the current customer has the permission.</summary>
    public class CheckPermissionAttribute(string permissionSystemName,
        CheckPermissionAttribute.CheckPermissionResultType resultType = CheckPermissionAttribute.CheckPermissionResultType.Default)
        : Attribute, IAsyncActionFilter
    {
        public enum CheckPermissionResultType { Default, Json, Html }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var permissions = context.HttpContext.RequestServices.GetRequiredService<IPermissionService>();
            if (await permissions.AuthorizeAsync(permissionSystemName))
            {
                await next();
                return;
            }
            context.Result = resultType == CheckPermissionResultType.Json
                ? new JsonResult(new { error = "Access denied" }) { StatusCode = 403 }
                : new ContentResult { StatusCode = 403, Content = "Access denied" };
        }
    }

    /// <summary>Admin area only for admin customers.</summary>
    public class AuthorizeAdminAttribute : Attribute, IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var customer = await context.HttpContext.RequestServices.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
            // Admin access here rests only on the customer's IsAdmin flag, and a refusal is a
            // plain 403 text result. nopCommerce's filter instead asks the permission service for
            // the admin-panel access permission.
            if (customer?.IsAdmin == true)
                await next();
            else
                context.Result = new ContentResult { StatusCode = 403, Content = "Access denied" };
        }
    }

    /// <summary>Marker: the stand-in host checks no anti-forgery token.</summary>
    public class AdminAntiForgeryAttribute(bool ignore = false) : Attribute, IFilterMetadata
    {
        public bool IgnoreFilter { get; } = ignore;
    }

    /// <summary>Selects the action only when the posted form holds one of the named values (e.g. the pressed button).</summary>
    public class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
                return false;
            // Any form key that starts with one of the names selects the action, so the name
            // "save" also matches a key "save-continue". nopCommerce's attribute built from names
            // alone requires an exact key match by default.
            return submitButtonNames.Any(name => request.Form.Keys.Any(key => key.StartsWith(name, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>Sets the action parameter to whether the posted form holds the key (e.g. "save-continue" → continueEditing).</summary>
    public class ParameterBasedOnFormNameAttribute(string formKeyName, string actionParameterName) : Attribute, IActionFilter
    {
        public void OnActionExecuting(ActionExecutingContext context)
        {
            var request = context.HttpContext.Request;
            context.ActionArguments[actionParameterName] = request.HasFormContentType
                && request.Form.Keys.Any(key => key.Equals(formKeyName, StringComparison.OrdinalIgnoreCase));
        }

        public void OnActionExecuted(ActionExecutedContext context) { }
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// A refusal here is a 403 text response. nopCommerce's base controller instead redirects
        /// to the access-denied page of its security controller and passes along the requested URL.
        /// </summary>
        protected virtual IActionResult AccessDeniedView() => new ContentResult { StatusCode = 403, Content = "Access denied" };

        protected virtual Task<IActionResult> AccessDeniedJsonAsync()
            => Task.FromResult<IActionResult>(new JsonResult(new { error = "Access denied" }) { StatusCode = 403 });

        /// <summary>Adds one locale model per language, filled by <paramref name="configure"/>.</summary>
        protected virtual async Task AddLocalesAsync<TLocalizedModelLocal>(ILanguageService languageService,
            IList<TLocalizedModelLocal> locales, Action<TLocalizedModelLocal, int> configure)
            where TLocalizedModelLocal : ILocalizedLocaleModel, new()
        {
            foreach (var language in await languageService.GetAllLanguagesAsync(true))
            {
                var locale = new TLocalizedModelLocal { LanguageId = language.Id };
                configure?.Invoke(locale, locale.LanguageId);
                locales.Add(locale);
            }
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area(Nop.Web.Framework.AreaNames.ADMIN)]
    [Nop.Web.Framework.Mvc.Filters.AuthorizeAdmin]
    public abstract class BaseAdminController : Nop.Web.Framework.Controllers.BaseController { }
}

namespace Nop.Web.Controllers
{
    public abstract class BasePublicController : Nop.Web.Framework.Controllers.BaseController { }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public record AddressModel : BaseNopEntityModel
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public int? CountryId { get; set; }
        public string CountryName { get; set; }
        public int? StateProvinceId { get; set; }
        public string StateProvinceName { get; set; }
        public string County { get; set; }
        public string City { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string ZipPostalCode { get; set; }
        public string PhoneNumber { get; set; }
    }

    public enum SystemWarningLevel { Pass, Recommendation, CopyrightRemovalKey, Warning, Fail }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = [];
    }
}

namespace Nop.Web.Areas.Admin.Models.Orders
{
    public record ShipmentItemSearchModel : BaseSearchModel
    {
        public int ShipmentId { get; set; }
    }

    public record OrderShipmentSearchModel : BaseSearchModel
    {
        public int OrderId { get; set; }
        public ShipmentItemSearchModel ShipmentItemSearchModel { get; set; } = new();
    }

    public record ShipmentModel : BaseNopEntityModel
    {
        public int OrderId { get; set; }
        public string TrackingNumber { get; set; }
        public List<ShipmentItemModel> Items { get; set; } = [];
    }

    public record ShipmentItemModel : BaseNopEntityModel
    {
        public int OrderItemId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public int QuantityOrdered { get; set; }
        public int QuantityInThisShipment { get; set; }
        public int QuantityInAllShipments { get; set; }
        public int QuantityToAdd { get; set; }
        public List<WarehouseInfo> AvailableWarehouses { get; set; } = [];

        public record WarehouseInfo
        {
            public int WarehouseId { get; set; }
            public string WarehouseName { get; set; }
        }
    }

    public record ShipmentListItemModel : BaseNopEntityModel
    {
        public string TrackingNumber { get; set; }
        public string ShippedDate { get; set; }
        public string DeliveryDate { get; set; }
    }

    public record OrderShipmentListModel : BasePagedListModel<ShipmentListItemModel>;

    public record OrderModel : BaseNopEntityModel;
}

namespace Nop.Web.Areas.Admin.Factories
{
    public interface IOrderModelFactory
    {
        Task<ShipmentModel> PrepareShipmentModelAsync(ShipmentModel model, Shipment shipment, Order order, bool excludeProperties = false);
        Task<OrderShipmentListModel> PrepareOrderShipmentListModelAsync(OrderShipmentSearchModel searchModel, Order order);
    }

    public interface IAddressModelFactory
    {
        Task PrepareAddressModelAsync(AddressModel model, Address address);
    }
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    /// <summary>Copies the same-named, assignable properties (AutoMapper in nopCommerce).</summary>
    public static class MappingExtensions
    {
        public static TModel ToModel<TModel>(this BaseEntity entity) where TModel : new() => Copy(entity, new TModel());

        public static TModel ToModel<TEntity, TModel>(this TEntity entity, TModel model) where TEntity : BaseEntity => Copy(entity, model);

        private static TTarget Copy<TTarget>(object source, TTarget target)
        {
            foreach (var property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                var from = source.GetType().GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance);
                if (from == null || !from.CanRead)
                    continue;
                var targetType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var sourceType = Nullable.GetUnderlyingType(from.PropertyType) ?? from.PropertyType;
                if (targetType.IsAssignableFrom(sourceType))
                    property.SetValue(target, from.GetValue(source));
            }
            return target;
        }
    }
}

namespace Nop.Web.Models.Order
{
    public record OrderDetailsModel : BaseNopEntityModel;
}

namespace Nop.Web.Models.ShoppingCart
{
    public record ShoppingCartModel : BaseNopModel
    {
        public OrderReviewDataModel OrderReviewData { get; set; } = new();

        public record OrderReviewDataModel : BaseNopModel
        {
            public string ShippingMethod { get; set; }
        }
    }
}
