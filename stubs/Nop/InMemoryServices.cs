// Stand-in for nopCommerce's service implementations: plain in-memory behaviour over the stand-in repositories
// (settings per type for store 0, generic attributes, localization, directory, orders, shipments, e-mails, ...).
// Not nopCommerce's code; written from what the plug-in's calls need.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Nop.Core;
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
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace Nop.Services.InMemory
{
    internal static class Json
    {
        public static string Write<T>(T value) => JsonSerializer.Serialize(value);
        public static T Read<T>(string json) => JsonSerializer.Deserialize<T>(json);
        public static string PropertyName<T, TProp>(Expression<Func<T, TProp>> selector)
            => ((MemberExpression)(selector.Body is UnaryExpression u ? u.Operand : selector.Body)).Member.Name;
    }

    /// <summary>Settings per settings type (store 0), stored as JSON so each load is a fresh copy.</summary>
    public class InMemorySettingService : ISettingService
    {
        private readonly ConcurrentDictionary<Type, string> _settings = new();

        /// <summary>
        /// Ignores storeId, so every store shares one copy per settings type, whereas nopCommerce
        /// keeps settings per store and falls back to the shared ones; a type never saved gives a
        /// fresh instance with its property defaults.
        /// </summary>
        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
            => Task.FromResult(_settings.TryGetValue(typeof(T), out var json) ? Json.Read<T>(json) : new T());

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            _settings[typeof(T)] = Json.Write(settings);
            return Task.CompletedTask;
        }

        public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0,
            bool clearCache = true) where T : ISettings, new()
        {
            var stored = await LoadSettingAsync<T>(storeId);
            var property = typeof(T).GetProperty(Json.PropertyName(keySelector))!;
            property.SetValue(stored, property.GetValue(settings));
            await SaveSettingAsync(stored, storeId);
        }

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            _settings.TryRemove(typeof(T), out _);
            return Task.CompletedTask;
        }

        public bool SettingExists<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
            where T : ISettings, new()
            => _settings.TryGetValue(typeof(T), out var json)
               && JsonDocument.Parse(json).RootElement.TryGetProperty(Json.PropertyName(keySelector), out _);

        /// <summary>
        /// Does nothing, since this stub caches nothing; nopCommerce clears its cached settings
        /// here.
        /// </summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }

    /// <summary>Generic attributes by entity type, id, key and store.</summary>
    public class InMemoryGenericAttributeService : IGenericAttributeService
    {
        private readonly ConcurrentDictionary<(string, int, string, int), string> _values = new();

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            if (entity == null || !_values.TryGetValue((entity.GetType().Name, entity.Id, key.ToLowerInvariant(), storeId), out var value))
                return Task.FromResult(defaultValue);
            if (typeof(TPropType) == typeof(string))
                return Task.FromResult((TPropType)(object)value);
            return Task.FromResult(Json.Read<TPropType>(value));
        }

        /// <summary>
        /// Values other than strings are held as JSON text here, while nopCommerce converts them to
        /// and from strings through type converters, so stored text can differ in format (for
        /// dates, for instance).
        /// </summary>
        public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var id = (entity.GetType().Name, entity.Id, key.ToLowerInvariant(), storeId);
            if (value == null || value is string { Length: 0 })
                _values.TryRemove(id, out _);
            else
                _values[id] = value is string text ? text : Json.Write(value);
            return Task.CompletedTask;
        }
    }

    public class InMemoryLocalizationService(IRepository<LocaleStringResource> resources, IRepository<LocalizedProperty> localizedProperties,
        ILanguageService languageService, IWorkContext workContext) : ILocalizationService
    {
        private LocalizedProperty FindLocalizedSetting(Type settingsType, string name, int languageId)
            => localizedProperties.Table.FirstOrDefault(p => p.LocaleKeyGroup == settingsType.Name && p.LocaleKey == name && p.LanguageId == languageId);

        public async Task<string> GetResourceAsync(string resourceKey)
            => await GetResourceAsync(resourceKey, (await workContext.GetWorkingLanguageAsync())?.Id ?? 0);

        /// <summary>
        /// logIfNotFound is ignored, so a missing resource is never logged here, unlike
        /// nopCommerce, which logs a warning when the flag is set.
        /// </summary>
        public async Task<string> GetResourceAsync(string resourceKey, int languageId, bool logIfNotFound = true, string defaultValue = "",
            bool returnEmptyIfNotFound = false)
        {
            var key = (resourceKey ?? string.Empty).Trim().ToLowerInvariant();
            var all = resources.Table.Where(r => r.ResourceName == key).ToList();
            var found = all.FirstOrDefault(r => r.LanguageId == languageId)
                ?? all.FirstOrDefault(r => r.LanguageId == (languageService.GetDefaultLanguageAsync().Result?.Id ?? 0));
            if (found != null)
                return found.ResourceValue;
            if (!string.IsNullOrEmpty(defaultValue))
                return defaultValue;
            return returnEmptyIfNotFound ? string.Empty : resourceKey;
        }

        /// <summary>
        /// A null languageId becomes 0 here, which finds no resource of its own and so falls to the
        /// default language, whereas nopCommerce uses the current working language.
        /// </summary>
        public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
        {
            var key = $"Enums.{typeof(TEnum)}.{enumValue}";
            var text = await GetResourceAsync(key, languageId ?? 0, returnEmptyIfNotFound: true);
            return string.IsNullOrEmpty(text) ? enumValue.ToString() : text;
        }

        public Task<TPropType> GetLocalizedSettingAsync<TSettings, TPropType>(TSettings settings,
            Expression<Func<TSettings, TPropType>> keySelector, int languageId, int storeId, bool returnDefaultValue = true,
            bool ensureTwoPublishedLanguages = true) where TSettings : ISettings, new()
        {
            var stored = FindLocalizedSetting(typeof(TSettings), Json.PropertyName(keySelector), languageId);
            if (stored != null)
                return Task.FromResult(Json.Read<TPropType>(stored.LocaleValue));
            return Task.FromResult(returnDefaultValue ? keySelector.Compile()(settings) : default);
        }

        public async Task SaveLocalizedSettingAsync<TSettings, TPropType>(TSettings settings, Expression<Func<TSettings, TPropType>> keySelector,
            int languageId, TPropType value) where TSettings : ISettings, new()
        {
            var name = Json.PropertyName(keySelector);
            var stored = FindLocalizedSetting(typeof(TSettings), name, languageId);
            if (stored != null)
                await localizedProperties.DeleteAsync(stored);
            if (value != null && value is not string { Length: 0 })
                await localizedProperties.InsertAsync(new LocalizedProperty
                    { LocaleKeyGroup = typeof(TSettings).Name, LocaleKey = name, LanguageId = languageId, LocaleValue = Json.Write(value) });
        }

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> values, int? languageId = null)
        {
            foreach (var language in await languageService.GetAllLanguagesAsync(true))
            {
                if (languageId.HasValue && language.Id != languageId)
                    continue;
                foreach (var (name, value) in values)
                {
                    var key = name.Trim().ToLowerInvariant();
                    var existing = resources.Table.FirstOrDefault(r => r.LanguageId == language.Id && r.ResourceName == key);
                    if (existing == null)
                        await resources.InsertAsync(new LocaleStringResource { LanguageId = language.Id, ResourceName = key, ResourceValue = value });
                    else
                    {
                        existing.ResourceValue = value;
                        await resources.UpdateAsync(existing);
                    }
                }
            }
        }

        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
        {
            var names = resourceNames.Select(name => name.Trim().ToLowerInvariant()).ToHashSet();
            await resources.DeleteAsync(resources.Table
                .Where(r => names.Contains(r.ResourceName) && (!languageId.HasValue || r.LanguageId == languageId)).ToList());
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            var prefix = resourceNamePrefix.Trim().ToLowerInvariant();
            await resources.DeleteAsync(resources.Table
                .Where(r => r.ResourceName.StartsWith(prefix) && (!languageId.HasValue || r.LanguageId == languageId)).ToList());
        }
    }

    public class InMemoryLanguageService(IRepository<Language> languages) : ILanguageService
    {
        /// <summary>
        /// storeId is ignored here, so languages are not limited to those mapped to a store as
        /// nopCommerce limits them.
        /// </summary>
        public Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
            => Task.FromResult<IList<Language>>(languages.Table.Where(l => showHidden || l.Published).OrderBy(l => l.DisplayOrder).ToList());

        public Task<Language> GetDefaultLanguageAsync()
            => Task.FromResult(languages.Table.OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).FirstOrDefault());
    }

    public class InMemoryCountryService(IRepository<Country> countries) : ICountryService
    {
        public Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false)
            => Task.FromResult<IList<Country>>(countries.Table.Where(c => showHidden || c.Published)
                .OrderBy(c => c.DisplayOrder).ThenBy(c => c.Name).ToList());

        public Task<Country> GetCountryByIdAsync(int countryId) => countries.GetByIdAsync(countryId);

        public Task<Country> GetCountryByAddressAsync(Address address)
            => address?.CountryId is int id ? countries.GetByIdAsync(id) : Task.FromResult<Country>(null);

        public Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
            => Task.FromResult(countries.Table.FirstOrDefault(c =>
                string.Equals(c.TwoLetterIsoCode, twoLetterIsoCode, StringComparison.OrdinalIgnoreCase)));
    }

    public class InMemoryStateProvinceService(IRepository<StateProvince> states) : IStateProvinceService
    {
        public Task<StateProvince> GetStateProvinceByAddressAsync(Address address)
            => address?.StateProvinceId is int id ? states.GetByIdAsync(id) : Task.FromResult<StateProvince>(null);
    }

    public class InMemoryCurrencyService(IRepository<Currency> currencies) : ICurrencyService
    {
        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => currencies.GetByIdAsync(currencyId);

        public Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0)
            => Task.FromResult<IList<Currency>>(currencies.Table.Where(c => showHidden || c.Published).ToList());

        public decimal ConvertCurrency(decimal amount, decimal exchangeRate) => amount * exchangeRate;
    }

    /// <summary>Weights and dimensions by their ratio to the primary measure (the one with ratio 1).</summary>
    public class InMemoryMeasureService(IRepository<MeasureWeight> weights, IRepository<MeasureDimension> dimensions,
        ISettingService settingService) : IMeasureService
    {
        public Task<MeasureWeight> GetMeasureWeightByIdAsync(int measureWeightId) => weights.GetByIdAsync(measureWeightId);

        public Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword)
            => Task.FromResult(weights.Table.FirstOrDefault(w => string.Equals(w.SystemKeyword, systemKeyword, StringComparison.OrdinalIgnoreCase)));

        public Task<MeasureDimension> GetMeasureDimensionByIdAsync(int measureDimensionId) => dimensions.GetByIdAsync(measureDimensionId);

        public Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword)
            => Task.FromResult(dimensions.Table.FirstOrDefault(d => string.Equals(d.SystemKeyword, systemKeyword, StringComparison.OrdinalIgnoreCase)));

        public Task InsertMeasureDimensionAsync(MeasureDimension measure) => dimensions.InsertAsync(measure);

        public Task<decimal> ConvertWeightAsync(decimal value, MeasureWeight sourceMeasureWeight, MeasureWeight targetMeasureWeight, bool round = true)
        {
            var result = value / sourceMeasureWeight.Ratio * targetMeasureWeight.Ratio;
            return Task.FromResult(round ? Math.Round(result, 2) : result);
        }

        public async Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal value, MeasureWeight targetMeasureWeight)
            => value * targetMeasureWeight.Ratio;

        public async Task<decimal> ConvertFromPrimaryMeasureDimensionAsync(decimal value, MeasureDimension targetMeasureDimension)
            => value * targetMeasureDimension.Ratio;
    }

    public class InMemoryAddressService(IRepository<Address> addresses) : IAddressService
    {
        public Task<Address> GetAddressByIdAsync(int addressId) => addresses.GetByIdAsync(addressId);
    }

    public class InMemoryCustomerService(IRepository<Customer> customers, IRepository<Address> addresses) : ICustomerService
    {
        public Task<Customer> GetCustomerByIdAsync(int customerId) => customers.GetByIdAsync(customerId);

        public Task<Address> GetCustomerShippingAddressAsync(Customer customer)
            => customer?.ShippingAddressId is int id ? addresses.GetByIdAsync(id) : Task.FromResult<Address>(null);

        public Task<string> GetCustomerFullNameAsync(Customer customer)
            => Task.FromResult($"{customer?.FirstName} {customer?.LastName}".Trim());
    }

    public class InMemoryStoreService(IRepository<Store> stores) : IStoreService
    {
        public Task<Store> GetStoreByIdAsync(int storeId) => stores.GetByIdAsync(storeId);
    }

    public class InMemoryProductService(IRepository<Product> products, IRepository<ProductWarehouseInventory> inventories)
        : IProductService
    {
        public Task<Product> GetProductByIdAsync(int productId) => products.GetByIdAsync(productId);

        public async Task ReverseBookedInventoryAsync(Product product, ShipmentItem shipmentItem, string message = "")
        {
            if (product.ManageInventoryMethod != ManageInventoryMethod.ManageStock)
                return;
            product.StockQuantity += shipmentItem.Quantity;
            await products.UpdateAsync(product);
        }

        public Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId)
            => Task.FromResult<IList<ProductWarehouseInventory>>(inventories.Table.Where(i => i.ProductId == productId).ToList());
    }

    public class InMemoryOrderService(IRepository<Order> orders, IRepository<OrderItem> orderItems, IRepository<OrderNote> notes,
        IRepository<Shipment> shipments, IRepository<ShipmentItem> shipmentItems, IRepository<Product> products) : IOrderService
    {
        public Task<Order> GetOrderByIdAsync(int orderId) => orders.GetByIdAsync(orderId);
        public Task<OrderItem> GetOrderItemByIdAsync(int orderItemId) => orderItems.GetByIdAsync(orderItemId);

        /// <summary>
        /// Only isShipEnabled filters here; isNotReturnable and vendorId are ignored, unlike
        /// nopCommerce, which filters by them too.
        /// </summary>
        public Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0)
            => Task.FromResult<IList<OrderItem>>(orderItems.Table.Where(i => i.OrderId == orderId).ToList()
                .Where(i => isShipEnabled == null || (products.Table.FirstOrDefault(p => p.Id == i.ProductId)?.IsShipEnabled ?? false) == isShipEnabled)
                .ToList());

        public async Task<bool> HasItemsToAddToShipmentAsync(Order order)
        {
            foreach (var item in await GetOrderItemsAsync(order.Id, isShipEnabled: true))
                if (await GetTotalNumberOfItemsCanBeAddedToShipmentAsync(item) > 0)
                    return true;
            return false;
        }

        public async Task<bool> HasItemsToShipAsync(Order order)
        {
            var shipmentIds = shipments.Table.Where(s => s.OrderId == order.Id && !s.ShippedDateUtc.HasValue).Select(s => s.Id).ToHashSet();
            return shipmentItems.Table.Any(i => shipmentIds.Contains(i.ShipmentId));
        }

        public Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem)
        {
            var shipmentIds = shipments.Table.Where(s => s.OrderId == orderItem.OrderId).Select(s => s.Id).ToHashSet();
            var inShipments = shipmentItems.Table.Where(i => i.OrderItemId == orderItem.Id && shipmentIds.Contains(i.ShipmentId)).Sum(i => i.Quantity);
            return Task.FromResult(Math.Max(orderItem.Quantity - inShipments, 0));
        }

        public Task InsertOrderNoteAsync(OrderNote orderNote) => notes.InsertAsync(orderNote);
        public Task UpdateOrderAsync(Order order) => orders.UpdateAsync(order);
    }

    public class InMemoryOrderProcessingService(IRepository<Shipment> shipments, IRepository<Order> orders, IOrderService orderService)
        : IOrderProcessingService
    {
        /// <summary>
        /// notifyCustomer is ignored and no order note is added, whereas nopCommerce notes the
        /// shipment on the order and e-mails the customer when asked; an already shipped shipment
        /// keeps its date here instead of raising an error.
        /// </summary>
        public async Task ShipAsync(Shipment shipment, bool notifyCustomer)
        {
            shipment.ShippedDateUtc ??= DateTime.UtcNow;
            await shipments.UpdateAsync(shipment);
            var order = await orders.GetByIdAsync(shipment.OrderId);
            order.ShippingStatus = await orderService.HasItemsToAddToShipmentAsync(order) || await orderService.HasItemsToShipAsync(order)
                ? ShippingStatus.PartiallyShipped
                : ShippingStatus.Shipped;
            await orders.UpdateAsync(order);
        }

        /// <summary>
        /// notifyCustomer is ignored here, so no customer notification is sent as nopCommerce sends
        /// when asked.
        /// </summary>
        public async Task ReadyForPickupAsync(Shipment shipment, bool notifyCustomer)
        {
            shipment.ReadyForPickupDateUtc ??= DateTime.UtcNow;
            await shipments.UpdateAsync(shipment);
        }
    }

    public class InMemoryShipmentService(IRepository<Shipment> shipments, IRepository<ShipmentItem> shipmentItems) : IShipmentService
    {
        public Task<Shipment> GetShipmentByIdAsync(int shipmentId) => shipments.GetByIdAsync(shipmentId);

        /// <summary>
        /// readyForPickup and vendorId are ignored here; nopCommerce filters by them as well.
        /// </summary>
        public Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, bool? readyForPickup = null,
            bool? delivered = null, int vendorId = 0)
            => Task.FromResult<IList<Shipment>>(shipments.Table.Where(s => s.OrderId == orderId
                && (shipped == null || s.ShippedDateUtc.HasValue == shipped)
                && (delivered == null || s.DeliveryDateUtc.HasValue == delivered)).ToList());

        /// <summary>
        /// Only orderId, trackingNumber (exact match), loadNotShipped and loadNotDelivered filter
        /// here; vendor, warehouse, country, state, county, city, ready-for-pickup and date filters
        /// are ignored, unlike nopCommerce.
        /// </summary>
        public Task<IPagedList<Shipment>> GetAllShipmentsAsync(int vendorId = 0, int warehouseId = 0, int shippingCountryId = 0,
            int shippingStateId = 0, string shippingCounty = null, string shippingCity = null, string trackingNumber = null,
            bool loadNotShipped = false, bool loadNotReadyForPickup = false, bool loadNotDelivered = false, int orderId = 0,
            DateTime? createdFromUtc = null, DateTime? createdToUtc = null, int pageIndex = 0, int pageSize = int.MaxValue)
            => Task.FromResult<IPagedList<Shipment>>(new PagedList<Shipment>(shipments.Table.Where(s =>
                (orderId == 0 || s.OrderId == orderId)
                && (trackingNumber == null || s.TrackingNumber == trackingNumber)
                && (!loadNotShipped || !s.ShippedDateUtc.HasValue)
                && (!loadNotDelivered || !s.DeliveryDateUtc.HasValue)), pageIndex, pageSize));

        public Task<IList<ShipmentItem>> GetShipmentItemsByShipmentIdAsync(int shipmentId)
            => Task.FromResult<IList<ShipmentItem>>(shipmentItems.Table.Where(i => i.ShipmentId == shipmentId).ToList());

        public Task InsertShipmentAsync(Shipment shipment) => shipments.InsertAsync(shipment);
        public Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => shipmentItems.InsertAsync(shipmentItem);
        public Task UpdateShipmentAsync(Shipment shipment) => shipments.UpdateAsync(shipment);

        public async Task DeleteShipmentAsync(Shipment shipment)
        {
            await shipmentItems.DeleteAsync(shipmentItems.Table.Where(i => i.ShipmentId == shipment.Id).ToList());
            await shipments.DeleteAsync(shipment);
        }
    }

    public class InMemoryShippingService(IProductService productService, IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> parser)
        : IShippingService
    {
        /// <summary>
        /// Uses the product's weight alone; nopCommerce also adds the weight adjustments of the
        /// item's product attributes.
        /// </summary>
        public async Task<decimal> GetShoppingCartItemWeightAsync(ShoppingCartItem shoppingCartItem, bool ignoreFreeShippedItems = false)
        {
            var product = await productService.GetProductByIdAsync(shoppingCartItem.ProductId);
            return product == null || (ignoreFreeShippedItems && product.IsFreeShipping) ? 0 : product.Weight;
        }

        public async Task<decimal> GetTotalWeightAsync(GetShippingOptionRequest request, bool includeCheckoutAttributes = true,
            bool ignoreFreeShippedItems = false)
        {
            decimal total = 0;
            foreach (var item in request.Items)
                total += await GetShoppingCartItemWeightAsync(item.ShoppingCartItem, ignoreFreeShippedItems) * item.GetQuantity();
            if (includeCheckoutAttributes && !string.IsNullOrEmpty(request.CheckoutAttributesXml))
                await foreach (var (_, values) in parser.ParseAttributeValues(request.CheckoutAttributesXml))
                    await foreach (var value in values)
                        total += value.WeightAdjustment;
            return total;
        }

        public Task<(decimal width, decimal length, decimal height)> GetDimensionsAsync(IList<GetShippingOptionRequest.PackageItem> packageItems,
            bool ignoreFreeShippedItems = false)
        {
            var items = packageItems.Where(i => !(ignoreFreeShippedItems && i.Product.IsFreeShipping)).ToList();
            if (!items.Any())
                return Task.FromResult((0m, 0m, 0m));
            return Task.FromResult((items.Max(i => i.Product.Width), items.Max(i => i.Product.Length),
                items.Sum(i => i.Product.Height * i.GetQuantity())));
        }
    }

    /// <summary>Checkout attributes XML: &lt;Attributes&gt;&lt;CheckoutAttribute ID="1"&gt;&lt;CheckoutAttributeValue&gt;&lt;Value&gt;2&lt;/Value&gt;...</summary>
    public class InMemoryCheckoutAttributeParser(IRepository<CheckoutAttribute> attributes, IRepository<CheckoutAttributeValue> values)
        : IAttributeParser<CheckoutAttribute, CheckoutAttributeValue>
    {
        public async IAsyncEnumerable<(CheckoutAttribute attribute, IAsyncEnumerable<CheckoutAttributeValue> values)> ParseAttributeValues(
            string attributesXml)
        {
            if (string.IsNullOrWhiteSpace(attributesXml))
                yield break;
            foreach (var node in XDocument.Parse(attributesXml).Root!.Elements("CheckoutAttribute"))
            {
                var attribute = await attributes.GetByIdAsync(int.Parse(node.Attribute("ID")!.Value));
                if (attribute == null)
                    continue;
                var ids = node.Elements("CheckoutAttributeValue").Select(v => int.TryParse(v.Element("Value")?.Value, out var id) ? id : 0).ToList();
                yield return (attribute, values.Table.Where(v => ids.Contains(v.Id)).ToAsyncEnumerable());
            }
        }
    }

    public class InMemoryWarehouseService(IRepository<Warehouse> warehouses) : IWarehouseService
    {
        public Task<IList<Warehouse>> GetAllWarehousesAsync(string name = null)
            => Task.FromResult<IList<Warehouse>>(warehouses.Table.Where(w => name == null || w.Name.Contains(name)).ToList());
    }

    public class InMemoryEmailAccountService(IRepository<EmailAccount> accounts) : IEmailAccountService
    {
        public Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) => accounts.GetByIdAsync(emailAccountId);
        public Task<IList<EmailAccount>> GetAllEmailAccountsAsync() => Task.FromResult<IList<EmailAccount>>(accounts.Table.ToList());
    }

    public class InMemoryQueuedEmailService(IRepository<QueuedEmail> emails) : IQueuedEmailService
    {
        public Task InsertQueuedEmailAsync(QueuedEmail queuedEmail) => emails.InsertAsync(queuedEmail);
    }

    /// <summary>Log entries kept in memory (the host shows them on no page).</summary>
    public class InMemoryLogger : ILogger
    {
        public ConcurrentQueue<(string Level, string Message, Exception Exception)> Entries { get; } = new();

        public Task ErrorAsync(string message, Exception exception = null) => Add("Error", message, exception);
        public Task WarningAsync(string message, Exception exception = null) => Add("Warning", message, exception);
        public Task InformationAsync(string message, Exception exception = null) => Add("Information", message, exception);

        private Task Add(string level, string message, Exception exception)
        {
            Entries.Enqueue((level, message, exception));
            return Task.CompletedTask;
        }
    }

    /// <summary>Notifications kept until a page shows them (TempData in nopCommerce); held as HTML.</summary>
    public class InMemoryNotificationService : INotificationService
    {
        public List<(string Type, string Message)> Messages { get; } = [];

        public void ErrorNotification(string message, bool encode = true) => Add("error", message, encode);
        public void SuccessNotification(string message, bool encode = true) => Add("success", message, encode);
        public void WarningNotification(string message, bool encode = true) => Add("warning", message, encode);

        private void Add(string type, string message, bool encode)
            => Messages.Add((type, encode ? System.Net.WebUtility.HtmlEncode(message) : message));

        /// <summary>
        /// logException is ignored, so the exception is not written to the log as nopCommerce
        /// writes it when the flag is set.
        /// </summary>
        public Task ErrorNotificationAsync(Exception exception, bool logException = true)
        {
            ErrorNotification(exception.Message);
            return Task.CompletedTask;
        }
    }

    /// <summary>Grants every permission to an admin customer, none to others.</summary>
    public class InMemoryPermissionService(IWorkContext workContext) : IPermissionService
    {
        public async Task<bool> AuthorizeAsync(string permissionSystemName)
            => (await workContext.GetCurrentCustomerAsync())?.IsAdmin == true;
    }
}
