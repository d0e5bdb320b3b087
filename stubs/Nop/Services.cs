// Stand-in for nopCommerce's service layer (Nop.Services.*): the service interfaces the plug-in calls and the host contracts
// it implements. Not nopCommerce's code; written from the plug-in's call sites. In-memory implementations: InMemoryServices.cs.
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Shipping.Tracking;

namespace Nop.Services.Attributes
{
    public interface IAttributeParser<TAttribute, TAttributeValue>
    {
        IAsyncEnumerable<(TAttribute attribute, IAsyncEnumerable<TAttributeValue> values)> ParseAttributeValues(string attributesXml);
    }
}

namespace Nop.Services.Caching
{
    /// <summary>Base of the consumers that clear cache entries when an entity is inserted, updated or deleted.</summary>
    public abstract class CacheEventConsumer<TEntity> where TEntity : BaseEntity
    {
        protected IStaticCacheManager StaticCacheManager => EngineContext.Current.Resolve<IStaticCacheManager>();

        public Task HandleEntityChangedAsync(TEntity entity) => ClearCacheAsync(entity);

        /// <summary>
        /// The default here clears nothing; nopCommerce's base class also removes the entity's own
        /// cache entries before calling any override.
        /// </summary>
        protected virtual Task ClearCacheAsync(TEntity entity) => Task.CompletedTask;

        protected Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
            => StaticCacheManager.RemoveByPrefixAsync(prefix, prefixParameters);

        protected Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
            => StaticCacheManager.RemoveAsync(cacheKey, cacheKeyParameters);
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task ReverseBookedInventoryAsync(Product product, ShipmentItem shipmentItem, string message = "");
        Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId);
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Nop.Services.Plugins.IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
            where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        bool SettingExists<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task ClearCacheAsync();
    }

    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", "Nop.setting.");
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Address> GetCustomerShippingAddressAsync(Customer customer);
        Task<string> GetCustomerFullNameAsync(Customer customer);
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false);
        Task<Country> GetCountryByIdAsync(int countryId);
        Task<Country> GetCountryByAddressAsync(Address address);
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
    }

    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0);
        decimal ConvertCurrency(decimal amount, decimal exchangeRate);
    }

    public interface IMeasureService
    {
        Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId);
        Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword);
        Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId);
        Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword);
        Task InsertMeasureDimensionAsync(MeasureDimension measure);
        Task<decimal> ConvertWeightAsync(decimal value, MeasureWeight sourceMeasureWeight, MeasureWeight targetMeasureWeight, bool round = true);
        Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal value, MeasureWeight targetMeasureWeight);
        Task<decimal> ConvertFromPrimaryMeasureDimensionAsync(decimal value, MeasureDimension targetMeasureDimension);
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByAddressAsync(Address address);
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "",
            bool returnEmptyIfNotFound = false);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task<TPropType> GetLocalizedSettingAsync<TSettings, TPropType>(TSettings settings, Expression<Func<TSettings, TPropType>> keySelector,
            int languageId, int storeId, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new();
        Task SaveLocalizedSettingAsync<TSettings, TPropType>(TSettings settings, Expression<Func<TSettings, TPropType>> keySelector,
            int languageId, TPropType value) where TSettings : ISettings, new();
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
    }

    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
        Task<Language> GetDefaultLanguageAsync();
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null);
        Task WarningAsync(string message, Exception exception = null);
        Task InformationAsync(string message, Exception exception = null);
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void ErrorNotification(string message, bool encode = true);
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        Task ErrorNotificationAsync(Exception exception, bool logException = true);
    }

    public interface IEmailAccountService
    {
        Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);
        Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
    }

    public interface IQueuedEmailService
    {
        Task InsertQueuedEmailAsync(QueuedEmail queuedEmail);
    }
}

namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<OrderItem> GetOrderItemByIdAsync(int orderItemId);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0);
        Task<bool> HasItemsToAddToShipmentAsync(Order order);
        Task<bool> HasItemsToShipAsync(Order order);
        Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task UpdateOrderAsync(Order order);
    }

    public interface IOrderProcessingService
    {
        Task ShipAsync(Shipment shipment, bool notifyCustomer);
        Task ReadyForPickupAsync(Shipment shipment, bool notifyCustomer);
    }
}

namespace Nop.Services.Plugins
{
    public class PluginDescriptor
    {
        public string Group { get; set; }
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public string FileName { get; set; }
        public int DisplayOrder { get; set; }
        public List<string> SupportedVersions { get; set; } = [];
        public bool Installed { get; set; }
    }

    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        PluginDescriptor PluginDescriptor { get; set; }
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public interface IMiscPlugin : IPlugin { }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Orders
        {
            public const string ORDERS_VIEW = "Orders.OrdersView";
            public const string ORDERS_CREATE_EDIT_DELETE = "Orders.OrdersCreateEditDelete";
            public const string SHIPMENTS_GET = "Orders.ShipmentsGet";
        }

        public static class Configuration
        {
            public const string MANAGE_SHIPPING_SETTINGS = "Configuration.ManageShippingSettings";
            public const string MANAGE_SHIPPING_METHODS = "Configuration.ManageShippingMethods";
        }
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }
}

namespace Nop.Services.Shipping
{
    using Nop.Core.Domain.Catalog;

    public class GetShippingOptionRequest
    {
        public Customer Customer { get; set; }
        public IList<PackageItem> Items { get; set; } = [];
        public Address ShippingAddress { get; set; }
        public Warehouse WarehouseFrom { get; set; }
        public Country CountryFrom { get; set; }
        public StateProvince StateProvinceFrom { get; set; }
        public string ZipPostalCodeFrom { get; set; }
        public string CountyFrom { get; set; }
        public string CityFrom { get; set; }
        public string AddressFrom { get; set; }
        public int StoreId { get; set; }
        public string CheckoutAttributesXml { get; set; }

        public class PackageItem
        {
            public PackageItem(ShoppingCartItem sci, Product product, int? qty = null)
            {
                ShoppingCartItem = sci;
                Product = product;
                OverriddenQuantity = qty;
            }

            public ShoppingCartItem ShoppingCartItem { get; set; }
            public Product Product { get; set; }
            public int? OverriddenQuantity { get; set; }

            public int GetQuantity() => OverriddenQuantity ?? ShoppingCartItem.Quantity;
        }
    }

    public class GetShippingOptionResponse
    {
        public IList<ShippingOption> ShippingOptions { get; set; } = [];
        public IList<string> Errors { get; set; } = [];
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }

    public interface IShippingRateComputationMethod : Nop.Services.Plugins.IPlugin
    {
        Task<GetShippingOptionResponse> GetShippingOptionsAsync(GetShippingOptionRequest getShippingOptionRequest);
        Task<decimal?> GetFixedRateAsync(GetShippingOptionRequest getShippingOptionRequest);
        Task<IShipmentTracker> GetShipmentTrackerAsync();
    }

    public interface IShipmentService
    {
        Task<Shipment> GetShipmentByIdAsync(int shipmentId);
        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, bool? readyForPickup = null,
            bool? delivered = null, int vendorId = 0);
        Task<IPagedList<Shipment>> GetAllShipmentsAsync(int vendorId = 0, int warehouseId = 0, int shippingCountryId = 0,
            int shippingStateId = 0, string shippingCounty = null, string shippingCity = null, string trackingNumber = null,
            bool loadNotShipped = false, bool loadNotReadyForPickup = false, bool loadNotDelivered = false, int orderId = 0,
            DateTime? createdFromUtc = null, DateTime? createdToUtc = null, int pageIndex = 0, int pageSize = int.MaxValue);
        Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId);
        Task InsertShipmentAsync(Shipment shipment);
        Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
        Task UpdateShipmentAsync(Shipment shipment);
        Task DeleteShipmentAsync(Shipment shipment);
    }

    public interface IShippingService
    {
        Task<decimal> GetShoppingCartItemWeightAsync(ShoppingCartItem shoppingCartItem, bool ignoreFreeShippedItems = false);
        Task<decimal> GetTotalWeightAsync(GetShippingOptionRequest request, bool includeCheckoutAttributes = true,
            bool ignoreFreeShippedItems = false);
        Task<(decimal width, decimal length, decimal height)> GetDimensionsAsync(IList<GetShippingOptionRequest.PackageItem> packageItems,
            bool ignoreFreeShippedItems = false);
    }

    public interface IWarehouseService
    {
        Task<IList<Warehouse>> GetAllWarehousesAsync(string name = null);
    }

    public interface IShippingPluginManager
    {
        Task<IShippingRateComputationMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
        bool IsPluginActive(IShippingRateComputationMethod shippingRateComputationMethod);
    }
}

namespace Nop.Services.Shipping.Tracking
{
    public interface IShipmentTracker
    {
        Task<string> GetUrlAsync(string trackingNumber, Shipment shipment = null);
        Task<IList<ShipmentStatusEvent>> GetShipmentEventsAsync(string trackingNumber, Shipment shipment = null);
    }

    public class ShipmentStatusEvent
    {
        public string EventName { get; set; }
        public string Location { get; set; }
        public string CountryCode { get; set; }
        public DateTime? Date { get; set; }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }
}
