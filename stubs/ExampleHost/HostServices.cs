// Example host (stand-in for nopCommerce's host program): the services nopCommerce registers, here with the in-memory
// stand-ins, and the host-side parts the plug-in calls (work context, store context, shipping plug-in manager, admin model
// factories, event publishing).
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.InMemory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Factories;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Areas.Admin.Models.Orders;

namespace ExampleHost;

public static class HostServices
{
    public const string CustomerCookie = "demo.customer";

    public static void AddNopStandIn(this IServiceCollection services, string contentRoot)
    {
        services.AddHttpContextAccessor();
        // Data lives in process memory and is shared by all requests, instead of in the database
        // nopCommerce uses.
        services.AddSingleton(typeof(IRepository<>), typeof(MemoryRepository<>));
        services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
        services.AddSingleton<ISettingService, InMemorySettingService>();
        services.AddSingleton<IGenericAttributeService, InMemoryGenericAttributeService>();
        services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRoot));
        services.AddSingleton<Nop.Services.Logging.ILogger, InMemoryLogger>();
        services.AddSingleton<INotificationService, InMemoryNotificationService>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<IWorkContext, WorkContext>();
        services.AddScoped<IStoreContext, StoreContext>();
        services.AddScoped<ILocalizationService, InMemoryLocalizationService>();
        services.AddScoped<ILanguageService, InMemoryLanguageService>();
        services.AddScoped<ICountryService, InMemoryCountryService>();
        services.AddScoped<IStateProvinceService, InMemoryStateProvinceService>();
        services.AddScoped<ICurrencyService, InMemoryCurrencyService>();
        services.AddScoped<IMeasureService, InMemoryMeasureService>();
        services.AddScoped<IAddressService, InMemoryAddressService>();
        services.AddScoped<ICustomerService, InMemoryCustomerService>();
        services.AddScoped<IStoreService, InMemoryStoreService>();
        services.AddScoped<IProductService, InMemoryProductService>();
        services.AddScoped<IOrderService, InMemoryOrderService>();
        services.AddScoped<IOrderProcessingService, InMemoryOrderProcessingService>();
        services.AddScoped<IShipmentService, InMemoryShipmentService>();
        services.AddScoped<IShippingService, InMemoryShippingService>();
        services.AddScoped<IWarehouseService, InMemoryWarehouseService>();
        services.AddScoped<IEmailAccountService, InMemoryEmailAccountService>();
        services.AddScoped<IQueuedEmailService, InMemoryQueuedEmailService>();
        services.AddScoped<IPermissionService, InMemoryPermissionService>();
        services.AddScoped<IAttributeParser<CheckoutAttribute, CheckoutAttributeValue>, InMemoryCheckoutAttributeParser>();
        services.AddScoped<IShippingPluginManager, ShippingPluginManager>();
        services.AddScoped<IOrderModelFactory, OrderModelFactory>();
        services.AddScoped<IAddressModelFactory, AddressModelFactory>();
        services.AddScoped<EventPublisher>();

        //settings are loaded per request, as nopCommerce does
        foreach (var type in new[] { typeof(ShippingSettings), typeof(WidgetSettings), typeof(CurrencySettings), typeof(MeasureSettings), typeof(EmailAccountSettings) })
            AddSettings(services, type);
    }

    public static void AddSettings(IServiceCollection services, Type settingsType)
    {
        var load = typeof(ISettingService).GetMethod(nameof(ISettingService.LoadSettingAsync))!.MakeGenericMethod(settingsType);
        services.AddScoped(settingsType, provider =>
        {
            // This always loads the settings for store 0, unlike nopCommerce, which loads them for
            // the current store.
            var task = (Task)load.Invoke(provider.GetRequiredService<ISettingService>(), [0])!;
            task.GetAwaiter().GetResult();
            return task.GetType().GetProperty("Result")!.GetValue(task)!;
        });
    }
}

/// <summary>The current customer is the one signed in (cookie), else the demo shopper.</summary>
public class WorkContext(IHttpContextAccessor accessor, IRepository<Customer> customers, ILanguageService languageService,
    IRepository<Currency> currencies, CurrencySettings currencySettings) : IWorkContext
{
    public Task<Customer> GetCurrentCustomerAsync()
    {
        // The customer comes from a plain id cookie, else the first non-admin customer, unlike
        // nopCommerce, which reads its authentication cookie and creates a guest customer.
        var cookie = accessor.HttpContext?.Request.Cookies[HostServices.CustomerCookie];
        var customer = int.TryParse(cookie, out var id) ? customers.Table.FirstOrDefault(c => c.Id == id) : null;
        return Task.FromResult(customer ?? customers.Table.FirstOrDefault(c => !c.IsAdmin));
    }

    /// <summary>
    /// This is always null, unlike nopCommerce, which gives the vendor of the current customer.
    /// </summary>
    public Task<Vendor> GetCurrentVendorAsync() => Task.FromResult<Vendor>(null);

    /// <summary>
    /// This is always the primary store currency, else the first one, without nopCommerce's
    /// per-customer currency choice.
    /// </summary>
    public Task<Currency> GetWorkingCurrencyAsync()
        => Task.FromResult(currencies.Table.FirstOrDefault(c => c.Id == currencySettings.PrimaryStoreCurrencyId) ?? currencies.Table.First());

    public Task<Language> GetWorkingLanguageAsync() => languageService.GetDefaultLanguageAsync();
}

public class StoreContext(IRepository<Store> stores) : IStoreContext
{
    /// <summary>
    /// This is always the first store, unlike nopCommerce, which matches the store to the request
    /// host.
    /// </summary>
    public Task<Store> GetCurrentStoreAsync() => Task.FromResult(stores.Table.First());
}

/// <summary>Loads the shipping rate methods of the loaded plug-ins; active ones are listed in the shipping settings.</summary>
public class ShippingPluginManager(IServiceProvider services, ShippingSettings shippingSettings) : IShippingPluginManager
{
    /// <summary>
    /// The customer and store id are ignored here, unlike nopCommerce, which also filters plug-ins
    /// by customer roles and store mappings.
    /// </summary>
    public Task<IShippingRateComputationMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0)
        => Task.FromResult(PluginLoader.Plugins
            .Where(plugin => plugin.Descriptor.SystemName.Equals(systemName, StringComparison.OrdinalIgnoreCase))
            .Select(plugin => PluginLoader.Resolve(services, plugin) as IShippingRateComputationMethod)
            .FirstOrDefault());

    public bool IsPluginActive(IShippingRateComputationMethod method)
        => method != null && shippingSettings.ActiveShippingRateComputationMethodSystemNames
            .Contains(method.PluginDescriptor.SystemName, StringComparer.OrdinalIgnoreCase);

    public async Task<IList<IShippingRateComputationMethod>> LoadActivePluginsAsync()
    {
        var result = new List<IShippingRateComputationMethod>();
        foreach (var name in shippingSettings.ActiveShippingRateComputationMethodSystemNames)
            if (await LoadPluginBySystemNameAsync(name) is { } method)
                result.Add(method);
        return result;
    }
}

/// <summary>The admin order shipment models the plug-in's label pages use.</summary>
public class OrderModelFactory(IOrderService orderService, IProductService productService, IShipmentService shipmentService,
    IWarehouseService warehouseService) : IOrderModelFactory
{
    public async Task<ShipmentModel> PrepareShipmentModelAsync(ShipmentModel model, Shipment shipment, Order order, bool excludeProperties = false)
    {
        model.OrderId = order.Id;
        model.Id = shipment?.Id ?? 0;
        model.TrackingNumber = shipment?.TrackingNumber;
        var warehouses = await warehouseService.GetAllWarehousesAsync();
        var shipmentItems = shipment == null ? [] : await shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id);
        foreach (var orderItem in await orderService.GetOrderItemsAsync(order.Id, isShipEnabled: true))
        {
            var canAdd = await orderService.GetTotalNumberOfItemsCanBeAddedToShipmentAsync(orderItem);
            var inShipment = shipmentItems.Where(item => item.OrderItemId == orderItem.Id).Sum(item => item.Quantity);
            if (shipment == null && canAdd <= 0 || shipment != null && inShipment <= 0)
                continue;
            var product = await productService.GetProductByIdAsync(orderItem.ProductId);
            model.Items.Add(new ShipmentItemModel
            {
                OrderItemId = orderItem.Id,
                ProductId = orderItem.ProductId,
                ProductName = product?.Name,
                QuantityOrdered = orderItem.Quantity,
                QuantityToAdd = canAdd,
                QuantityInThisShipment = shipment == null ? canAdd : inShipment,
                QuantityInAllShipments = orderItem.Quantity - canAdd,
                AvailableWarehouses = warehouses.Select(w => new ShipmentItemModel.WarehouseInfo { WarehouseId = w.Id, WarehouseName = w.Name }).ToList()
            });
        }
        return model;
    }

    public async Task<OrderShipmentListModel> PrepareOrderShipmentListModelAsync(OrderShipmentSearchModel searchModel, Order order)
    {
        var shipments = await shipmentService.GetShipmentsByOrderIdAsync(order.Id);
        var data = shipments.Select(s => new ShipmentListItemModel
        {
            Id = s.Id,
            TrackingNumber = s.TrackingNumber,
            ShippedDate = s.ShippedDateUtc?.ToString("u"),
            DeliveryDate = s.DeliveryDateUtc?.ToString("u")
        }).ToList();
        return new OrderShipmentListModel { Data = data, Draw = searchModel.Draw, RecordsTotal = data.Count, RecordsFiltered = data.Count };
    }
}

public class AddressModelFactory : IAddressModelFactory
{
    /// <summary>
    /// The body is empty and leaves the model as given, unlike nopCommerce, which fills in
    /// countries, states and address attributes.
    /// </summary>
    public Task PrepareAddressModelAsync(AddressModel model, Address address) => Task.CompletedTask;
}

/// <summary>Publishes an event to every consumer the loaded plug-ins registered.</summary>
public class EventPublisher(IServiceProvider services)
{
    public async Task PublishAsync<TEvent>(TEvent eventMessage)
    {
        // A throwing consumer stops the loop and the exception reaches the caller, unlike
        // nopCommerce, which logs it and goes on to the next consumer.
        foreach (var consumer in services.GetServices<IConsumer<TEvent>>())
            await consumer.HandleEventAsync(eventMessage);
    }
}
