using MelveVo.Plugin.Shipping.SwissPostShipping.API;
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Extensions;
using MelveVo.Plugin.Shipping.SwissPostShipping.Logger;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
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
using Nop.Services.Shipping;
using Nop.Services.Stores;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

/// <summary>
/// Represents the Swiss Post shipping service
/// </summary>
public partial class SwissPostClient : ISwissPostClient
{
    #region Fields

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISwissPostZoneRateService _zoneRateService;
    private readonly ISwissPostTrackingClient _trackingClient;
    private readonly IProductService _productService;
    private readonly IOrderService _orderService;
    private readonly IShipmentService _shipmentService;
    private readonly IStoreService _storeService;
    private readonly ICustomerService _customerService;
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly ICurrencyService _currencyService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IShippingService _shippingService;
    private readonly IMeasureService _measureService;
    private readonly ISettingService _settingService;
    private readonly IQueuedEmailService _queuedEmailService;
    private readonly IEmailAccountService _emailAccountService;
    private readonly EmailAccountSettings _emailAccountSettings;
    private readonly CurrencySettings _currencySettings;
    private readonly IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> _checkoutAttributeParser;
    private readonly INopFileProvider _fileProvider;
    private readonly ILogger _logger;
    private readonly SwissPostShippingSettings _swissPostShippingSettings;
    private IStaticCacheManager _staticCacheManager;
    private IWorkContext _workContext;
    private MeasureDimension _measureDimension;
    private MeasureWeight _measureWeight;
    private Currency _baseCurrency;
    private readonly TestDataPlugin _vsn;
    private readonly bool showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;
    #endregion

    #region Properties

    private IStaticCacheManager StaticCacheManager =>
        _staticCacheManager ??= EngineContext.Current.Resolve<IStaticCacheManager>();

    private IWorkContext WorkContext =>
        _workContext ??= EngineContext.Current.Resolve<IWorkContext>();

    private static decimal MaxParcelWeightKg => SwissPostShippingDefaults.MaxParcelWeightKg;

    #endregion

    #region Ctor

    public SwissPostClient(IHttpClientFactory httpClientFactory,
        ISwissPostZoneRateService zoneRateService,
        ISwissPostTrackingClient trackingClient,
        IProductService productService,
        IOrderService orderService,
        IShipmentService shipmentService,
        IStoreService storeService,
        ICustomerService customerService,
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        IGenericAttributeService genericAttributeService,
        IOrderProcessingService orderProcessingService,
        IShippingService shippingService,
        IMeasureService measureService,
        ISettingService settingService,
        IQueuedEmailService queuedEmailService,
        IEmailAccountService emailAccountService,
        EmailAccountSettings emailAccountSettings,
        CurrencySettings currencySettings,
        IAttributeParser<CheckoutAttribute, CheckoutAttributeValue> checkoutAttributeParser,
        INopFileProvider fileProvider,
        ILogger logger,
        SwissPostShippingSettings settings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
    {
        _httpClientFactory = httpClientFactory;
        _zoneRateService = zoneRateService;
        _trackingClient = trackingClient;
        _productService = productService;
        _orderService = orderService;
        _shipmentService = shipmentService;
        _storeService = storeService;
        _customerService = customerService;
        _addressService = addressService;
        _countryService = countryService;
        _currencyService = currencyService;
        _languageService = languageService;
        _localizationService = localizationService;
        _genericAttributeService = genericAttributeService;
        _orderProcessingService = orderProcessingService;
        _shippingService = shippingService;
        _measureService = measureService;
        _settingService = settingService;
        _queuedEmailService = queuedEmailService;
        _emailAccountService = emailAccountService;
        _emailAccountSettings = emailAccountSettings;
        _currencySettings = currencySettings;
        _checkoutAttributeParser = checkoutAttributeParser;
        _fileProvider = fileProvider;
        _logger = logger;
        _swissPostShippingSettings = settings;
        _vsn = vsn;
        showDebugInfo = settings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utilities

    private async Task ErrorAsync(string message)
    {
        await _logger.ErrorAsync("Swiss Post: " + message);
    }

    private HttpClient CreateHttpClient()
    {
        return _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
    }

    /// <summary>
    /// Gets the OAuth scope for the tracking API:
    /// Barcode, or Barcode and PickPost when pickup points are enabled.
    /// </summary>
    private static string GetTrackingScope(SwissPostShippingSettings settings)
    {
        if (!settings.PickupPointsEnabled)
            return SwissPostShippingDefaults.ScopeBarcode;

        return SwissPostShippingDefaults.ScopeBarcode + " " + SwissPostShippingDefaults.ScopePickPost;
    }

    /// <summary>
    /// Obtains an access token for the tracking API and invokes <paramref name="action"/> with it.
    /// </summary>
    private async Task<T> GetTrackingAccessTokenResultAsync<T>(SwissPostShippingSettings settings,
        Func<string, Task<T>> action)
    {
        var accessToken = await _trackingClient
            .ObtainAccessTokenAsync(settings.ApiUserName, settings.ApiPassword, settings.CustomerSystemId,
                GetTrackingScope(settings))
            .ConfigureAwait(false);

        return await action(accessToken).ConfigureAwait(false);
    }

    private static string TruncateField(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var trimmed = value.Trim();
        return trimmed.Length > maxLength ? trimmed[..maxLength] : trimmed;
    }

    private static string NormalizeOptionalField(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private string ConvertNonWestern(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value.ConvertNonWesternChars(_swissPostShippingSettings.ConvertNonWesternChars);
    }

    /// <summary>
    /// Strips non-word characters, preserves a leading "(" and limits the length to 20 characters.
    /// </summary>
    private static string NormalizeName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var trimmed = value.Trim();
        var stripped = Regex.Replace(trimmed, "[^\\w*]", "");

        if (trimmed.StartsWith("("))
            stripped = "(" + stripped;

        return stripped.Length > 20 ? stripped[..20] : stripped;
    }

    private static string FirstStreetLine(string street)
    {
        if (string.IsNullOrWhiteSpace(street))
            return string.Empty;

        return street.Split(new[] { "\n" }, StringSplitOptions.None)[0].Trim();
    }

    private async Task<Currency> GetPrimaryStoreCurrencyAsync()
    {
        if (_baseCurrency is not null)
            return _baseCurrency;

        var currencyId = _currencySettings.PrimaryStoreCurrencyId;
        if (currencyId > 0)
            _baseCurrency = await _currencyService.GetCurrencyByIdAsync(currencyId);

        if (_baseCurrency is null || !_baseCurrency.Published)
        {
            var currencies = await _currencyService.GetAllCurrenciesAsync(false);
            _baseCurrency = currencies.FirstOrDefault(c => c.Published) ??
                            currencies.FirstOrDefault() ??
                            await _currencyService.GetCurrencyByIdAsync(1);
        }

        return _baseCurrency;
    }

    #endregion

    #region Swiss Post Methods

    /// <summary>
    /// Prepare the measure weight, dimension values and primary store currency
    /// </summary>
    public async Task PrepareMeasureValuesAsync()
    {
        var primaryCurrency = await WorkContext.GetWorkingCurrencyAsync();
        var measureSettings = await _settingService.LoadSettingAsync<MeasureSettings>();

        var measureWeightSystemKeyword = (await _measureService.GetMeasureWeightByIdAsync(
            measureSettings.BaseWeightId))?.SystemKeyword;

        var measureDimensionSystemKeyword = (await _measureService.GetMeasureDimensionByIdAsync(
            measureSettings.BaseDimensionId))?.SystemKeyword;

        _measureWeight = await _measureService.GetMeasureWeightBySystemKeywordAsync(measureWeightSystemKeyword) ??
                         throw new SwissPostModuleException(await _localizationService.GetResourceAsync(
                             SwissPostShippingDefaults.UnknownMeasureWeightResourceKey));

        _measureDimension = await _measureService.GetMeasureDimensionBySystemKeywordAsync(measureDimensionSystemKeyword) ??
                            throw new SwissPostModuleException(await _localizationService.GetResourceAsync(
                                SwissPostShippingDefaults.UnknownMeasureDimensionResourceKey));

        _baseCurrency = await GetPrimaryStoreCurrencyAsync() ?? primaryCurrency;
    }

    /// <summary>
    /// Gets values of product measure weight, dimension and default currency
    /// </summary>
    /// <param name="storeId">Shop identifier</param>
    public async Task<(MeasureWeight MeasureWeight, MeasureDimension MeasureDimension, Currency BaseCurrency)>
        GetMeasureValuesAsync(int storeId)
    {
        await PrepareMeasureValuesAsync();

        return (_measureWeight, _measureDimension, _baseCurrency);
    }

    /// <summary>
    /// Gets packaged items dimensions/weights
    /// </summary>
    /// <param name="items">Items for which to get the dimensions</param>
    private async Task<(decimal totalWeight, decimal totalLength, decimal totalWidth)> GetPackageInformationAsync(
        IList<GetShippingOptionRequest.PackageItem> items)
    {
        var totalWeight = decimal.Zero;
        decimal? packageWidth = null;
        decimal? packageLength = null;

        foreach (var item in items)
        {
            var (itemWidth, itemLength, _) = await GetProductDimensionsAsync(item.ShoppingCartItem, item.Product);

            totalWeight += item.Product.Weight * item.GetQuantity();

            packageWidth ??= itemWidth;
            packageLength ??= itemLength;

            packageWidth = Math.Max(packageWidth.Value, itemWidth);
            packageLength = Math.Max(packageLength.Value, itemLength);
        }

        return (totalWeight, packageLength ?? decimal.Zero, packageWidth ?? decimal.Zero);
    }

    /// <summary>
    /// Gets extended dimensions of a product
    /// </summary>
    /// <param name="item">The shopping item</param>
    /// <param name="product">The product</param>
    private async Task<(decimal width, decimal length, decimal height)> GetProductDimensionsAsync(ShoppingCartItem item,
        Product product)
    {
        decimal width, length, height;

        if (product.IsShipEnabled && !product.IsFreeShipping)
        {
            height = product.Height;
            width = product.Width;
            length = product.Length;

            if (height > decimal.Zero && width == decimal.Zero && length == decimal.Zero && item.Quantity > 1)
                height *= item.Quantity;

            return (width, length, height);
        }

        width = _swissPostShippingSettings.PackingPackageWidth;
        height = _swissPostShippingSettings.PackingPackageHeight;
        length = _swissPostShippingSettings.PackingPackageLength;

        return (width, length, height);
    }

    private decimal ClampParcelWeightKg(decimal weightKg)
    {
        if (_swissPostShippingSettings.MinimumPackageWeight > decimal.Zero && weightKg < _swissPostShippingSettings.MinimumPackageWeight)
            return _swissPostShippingSettings.MinimumPackageWeight;

        return weightKg;
    }

    private static NopShipmentPackage CreateNopPackage(decimal widthCm, decimal lengthCm, decimal heightCm,
        decimal weightKg)
    {
        return new NopShipmentPackage
        {
            Width = widthCm,
            Length = lengthCm,
            Height = heightCm,
            Weight = weightKg
        };
    }

    private static IList<NopShipmentPackage> CreateUnpackedPackages(int quantity,
        decimal widthCm, decimal lengthCm, decimal heightCm, decimal weightKg)
    {
        var result = new List<NopShipmentPackage>();

        for (var i = 0; i < quantity; i++)
            result.Add(CreateNopPackage(widthCm, lengthCm, heightCm, weightKg));

        return result;
    }

    /// <summary>
    /// Prepares the packages for a list of cart items according to the packing settings
    /// </summary>
    /// <param name="packingType">Packing type</param>
    /// <param name="packageItems">Package items</param>
    /// <param name="customer">Customer</param>
    /// <param name="checkoutAttributesXml">Checkout attributes</param>
    /// <returns>Packages</returns>
    public async Task<IList<NopShipmentPackage>> PrepareNopPackagesAsync(PackingType packingType,
        IList<GetShippingOptionRequest.PackageItem> packageItems, Customer customer, string checkoutAttributesXml)
    {
        if (_swissPostShippingSettings.PassDimensions)
            return await GetPassDimensionsPackagesAsync(packageItems, customer, checkoutAttributesXml);

        if (_swissPostShippingSettings.UsePackageWeightPacking)
            return await GetFromConfigPackagesAsync(packageItems, customer, checkoutAttributesXml);

        return await GetPerItemPackagesAsync(packageItems, customer, checkoutAttributesXml);
    }

    /// <summary>
    /// PassDimensions packing: each line is [Quantity]x[Weight] in one package.
    /// </summary>
    private async Task<IList<NopShipmentPackage>> GetPassDimensionsPackagesAsync(
        IList<GetShippingOptionRequest.PackageItem> packageItems, Customer customer, string checkoutAttributesXml)
    {
        var result = new List<NopShipmentPackage>();

        foreach (var item in packageItems)
        {
            var package = await CreatePackageForPassDimensionsAsync(item, customer);

            if (package is null)
            {
                if (showDebugInfo)
                    await ErrorAsync(string.Format(
                        SwissPostShippingDefaults.WarningPackageMissingDimensionsFormat,
                        item.Product?.Name ?? "?"));

                continue;
            }

            result.Add(package);
        }

        if (result.Count == 0 && showDebugInfo)
            await ErrorAsync(SwissPostShippingDefaults.WarningNoPackagesCreated);

        return result;
    }

    /// <summary>
    /// Package-weight packing: one parcel with the total weight,
    /// dimensions from the configured packaging.
    /// </summary>
    private async Task<IList<NopShipmentPackage>> GetFromConfigPackagesAsync(
        IList<GetShippingOptionRequest.PackageItem> packageItems, Customer customer, string checkoutAttributesXml)
    {
        var result = new List<NopShipmentPackage>();
        var packedPackageCount = 0;
        var totalWeightKg = 0M;

        foreach (var item in packageItems)
        {
            var product = item.Product;
            if (product.Height <= 0 || product.Width <= 0 || product.Length <= 0)
                continue;

            if (!product.UseMultipleWarehouses)
            {
                packedPackageCount += item.GetQuantity();
                totalWeightKg += ClampParcelWeightKg(product.Weight * item.GetQuantity());
                continue;
            }

            var warehouseId = await GetDispatchWarehouseIdAsync(item.ShoppingCartItem);
            var stockByWarehouse = await GetStockByWarehouseAsync(product);
            if (stockByWarehouse.Count == 0)
            {
                packedPackageCount += item.GetQuantity();
                totalWeightKg += ClampParcelWeightKg(product.Weight * item.GetQuantity());
                continue;
            }

            var availableStock = stockByWarehouse.TryGetValue(warehouseId, out var mapped)
                ? mapped
                : stockByWarehouse.Values.Sum();
            var fromHere = Math.Min(item.GetQuantity(), Math.Max(availableStock, 0));

            if (showDebugInfo)
                await ErrorAsync(
                    $"Multiple warehouses: item {item.ShoppingCartItem?.Id}, warehouse {warehouseId}, " +
                    $"stock here {fromHere}, not supply here {item.GetQuantity() - fromHere}");

            if (fromHere > 0)
            {
                packedPackageCount += fromHere;
                totalWeightKg += ClampParcelWeightKg(product.Weight * fromHere);
            }

            var remaining = item.GetQuantity() - fromHere;
            if (remaining <= 0)
                continue;

            var scanWarehouseId = warehouseId;
            foreach (var pair in stockByWarehouse.OrderByDescending(pair => pair.Value))
            {
                if (remaining <= 0)
                    break;

                var availableHere = pair.Value;
                if (availableHere <= 0 || pair.Key == scanWarehouseId)
                    continue;

                var take = Math.Min(remaining, availableHere);
                packedPackageCount += take;
                totalWeightKg += ClampParcelWeightKg(product.Weight * take);
                remaining -= take;

                if (showDebugInfo)
                    await ErrorAsync($"Multiple warehouses: {take} packed from stock in warehouse {pair.Key}");
            }

            if (remaining > 0)
            {
                packedPackageCount += remaining;
                totalWeightKg += ClampParcelWeightKg(product.Weight * remaining);
            }
        }

        if (packedPackageCount == 0)
            return result;

        var heightCm = _swissPostShippingSettings.PackingPackageHeight;
        var lengthCm = _swissPostShippingSettings.PackingPackageLength;
        var widthCm = _swissPostShippingSettings.PackingPackageWidth;

        if (heightCm <= 0 || lengthCm <= 0 || widthCm <= 0)
        {
            if (showDebugInfo)
                await ErrorAsync(SwissPostShippingDefaults.WarningPackageMissingDimensions);

            return result;
        }

        if (totalWeightKg <= 0)
        {
            var configWeightKg = ConvertPackageWeightToKg(_swissPostShippingSettings.PackageWeight);
            totalWeightKg = configWeightKg > 0 ? configWeightKg : SwissPostShippingDefaults.FallbackMinimumPackageWeightKg;
        }

        result.Add(CreateNopPackage(widthCm, lengthCm, heightCm, ClampParcelWeightKg(totalWeightKg)));

        return result;
    }

    private decimal ConvertPackageWeightToKg(decimal configuredWeight)
    {
        if (configuredWeight <= 0)
            return 0;

        var primaryWeightKeyword = _measureWeight?.SystemKeyword;
        var useLbsToKg = string.IsNullOrWhiteSpace(primaryWeightKeyword) ||
                         primaryWeightKeyword.Equals("lb", StringComparison.OrdinalIgnoreCase) ||
                         primaryWeightKeyword.Equals("lbs", StringComparison.OrdinalIgnoreCase) ||
                         primaryWeightKeyword.Equals("pound", StringComparison.OrdinalIgnoreCase);

        return useLbsToKg ? configuredWeight * SwissPostShippingDefaults.LbsToKg : configuredWeight;
    }

    /// <summary>
    /// One package per cart line.
    /// </summary>
    private async Task<IList<NopShipmentPackage>> GetPerItemPackagesAsync(
        IList<GetShippingOptionRequest.PackageItem> packageItems, Customer customer, string checkoutAttributesXml)
    {
        var result = new List<NopShipmentPackage>();

        foreach (var item in packageItems)
        {
            var product = item.Product;

            if (product.Height <= 0 || product.Width <= 0 || product.Length <= 0 ||
                product.Weight <= 0)
            {
                if (showDebugInfo)
                    await ErrorAsync(string.Format(
                        SwissPostShippingDefaults.WarningPackageMissingDimensionsFormat,
                        product.Name));

                continue;
            }

            if (!product.UseMultipleWarehouses)
            {
                result.Add(CreateNopPackage(product.Width, product.Length, product.Height,
                    ClampParcelWeightKg(product.Weight)));
                continue;
            }

            var warehouseId = await GetDispatchWarehouseIdAsync(item.ShoppingCartItem);
            var stockByWarehouse = await GetStockByWarehouseAsync(product);

            if (stockByWarehouse.Count == 0)
            {
                result.Add(CreateNopPackage(product.Width, product.Length, product.Height,
                    ClampParcelWeightKg(product.Weight)));
                continue;
            }

            var availableStock = stockByWarehouse.TryGetValue(warehouseId, out var mappedStock)
                ? mappedStock
                : stockByWarehouse.Values.Sum();
            var fromHere = Math.Min(item.GetQuantity(), Math.Max(availableStock, 0));

            if (showDebugInfo)
                await ErrorAsync(
                    $"Multiple warehouses: item {item.ShoppingCartItem.Id}, warehouse {warehouseId}, " +
                    $"stock here {fromHere}, not supply here {item.GetQuantity() - fromHere}");

            var packagesFromStock = CreateUnpackedPackages(fromHere, product.Width, product.Length, product.Height,
                ClampParcelWeightKg(product.Weight));
            result.AddRange(packagesFromStock);

            if (showDebugInfo)
                await ErrorAsync($"Multiple warehouses: {result.Count} packages created from stock");

            var remainingUnits = item.GetQuantity() - fromHere;
            if (remainingUnits <= 0)
                continue;

            foreach (var stockPair in stockByWarehouse.OrderByDescending(pair => pair.Value))
            {
                if (remainingUnits <= 0)
                    break;

                var availableHere = stockPair.Value;
                if (availableHere <= 0 || stockPair.Key == warehouseId)
                    continue;

                var takeHere = Math.Min(remainingUnits, availableHere);
                result.AddRange(CreateUnpackedPackages(takeHere, product.Width, product.Length, product.Height,
                    ClampParcelWeightKg(product.Weight)));
                remainingUnits -= takeHere;

                if (showDebugInfo)
                    await ErrorAsync($"Multiple warehouses: {takeHere} packages created from stock in other warehouse {stockPair.Key}");
            }

            if (remainingUnits > 0)
            {
                result.AddRange(CreateUnpackedPackages(remainingUnits, product.Width, product.Length, product.Height,
                    ClampParcelWeightKg(product.Weight)));

                if (showDebugInfo)
                    await ErrorAsync($"Multiple warehouses: {remainingUnits} packages created from not supplied stock");
            }
        }

        if (result.Count == 0 && showDebugInfo)
            await ErrorAsync(SwissPostShippingDefaults.WarningNoPackagesCreated);

        return result;
    }

    private async Task<NopShipmentPackage> CreatePackageForPassDimensionsAsync(GetShippingOptionRequest.PackageItem item, Customer customer)
    {
        var getDimensions = await GetProductDimensionsAsync(item.ShoppingCartItem, item.Product);

        if (getDimensions.Item1 <= 0 || getDimensions.Item2 <= 0 || getDimensions.Item3 <= 0)
            return null;

        var product = item.Product;
        var quantity = item.GetQuantity();
        var weightPerUnitKg = ClampParcelWeightKg(await ConvertWeightToKgAsync(product.Weight));
        var lineWeightKg = ClampParcelWeightKg(weightPerUnitKg * quantity);

        return CreateNopPackage(getDimensions.Item1, getDimensions.Item2, getDimensions.Item3, lineWeightKg);
    }

    private async Task<int> GetDispatchWarehouseIdAsync(ShoppingCartItem shoppingCartItem)
    {
        if (shoppingCartItem is null)
            return 0;

        var product = await _productService.GetProductByIdAsync(shoppingCartItem.ProductId);
        return product?.WarehouseId ?? 0;
    }

    private async Task<Dictionary<int, int>> GetStockByWarehouseAsync(Product product)
    {
        var result = new Dictionary<int, int>();
        try
        {
            var attribute = SwissPostShippingDefaults.ProductMultipleWarehousesStockByProductAttribute;
            var stockByProduct = await _genericAttributeService.GetAttributeAsync<Dictionary<int, Dictionary<int, int>>>(product, attribute, default);
            if (stockByProduct is not null && stockByProduct.TryGetValue(product.Id, out var mapping))
                result = new Dictionary<int, int>(mapping);
        }
        catch (Exception exc)
        {
            await ErrorAsync(
                $"Multiple warehouses stock lookup failed for product {product?.Id}. " +
                $"Treating as empty stock mapping. {exc.Message}");
            return new Dictionary<int, int>();
        }

        return result;
    }

    private async Task<decimal> ConvertWeightToKgAsync(decimal weight)
    {
        var weightKeyword = _measureWeight?.SystemKeyword;
        var kgWeight = await _measureService.GetMeasureWeightBySystemKeywordAsync(
            SwissPostShippingDefaults.MeasureWeightSystemKeywordKg);

        if (string.IsNullOrWhiteSpace(weightKeyword) || kgWeight is null ||
            weightKeyword.Equals(SwissPostShippingDefaults.MeasureWeightSystemKeywordKg, StringComparison.OrdinalIgnoreCase))
            return weight;

        return await _measureService.ConvertWeightAsync(weight, _measureWeight, kgWeight);
    }

    /// <summary>
    /// Add the additional handling charge when configured.
    /// </summary>
    /// <param name="originalRate">original Swiss Post rate</param>
    /// <returns>The rate including the additional handling charge</returns>
    private decimal AdditionalHandlingCharge(decimal originalRate)
    {
        if (_swissPostShippingSettings.AdditionalHandlingCharge == decimal.Zero)
            return originalRate;

        if (!_swissPostShippingSettings.AdditionalHandlingChargePercentage)
            return originalRate + _swissPostShippingSettings.AdditionalHandlingCharge;

        return originalRate * (100 + _swissPostShippingSettings.AdditionalHandlingCharge) / 100;
    }

    private async Task<decimal> ConvertRateAsync(decimal rate)
    {
        if (_baseCurrency is null)
            _baseCurrency = await GetPrimaryStoreCurrencyAsync() ?? await WorkContext.GetWorkingCurrencyAsync();

        rate = _currencyService.ConvertCurrency(rate, _baseCurrency.Rate);
        return Math.Round(rate, 2);
    }

    /// <summary>
    /// Checks whether the module is enabled for the option.
    /// </summary>
    /// <param name="productCode">Service identifier</param>
    /// <returns>True if the module is enabled, otherwise False</returns>
    private bool IsModuleEnabled(string productCode)
    {
        if (productCode == SwissPostShippingDefaults.ProductEconomy)
            return _swissPostShippingSettings.EnableEconomy;

        if (productCode == SwissPostShippingDefaults.ProductPriority)
            return _swissPostShippingSettings.EnablePriority;

        return productCode == SwissPostShippingDefaults.ProductInternational && _swissPostShippingSettings.EnableInternational;
    }

    /// <summary>
    /// Gets the configured transit days of the service.
    /// </summary>
    /// <param name="productCode">Service identifier.</param>
    private int GetTransitDays(string productCode)
    {
        if (productCode == SwissPostShippingDefaults.ProductEconomy)
            return _swissPostShippingSettings.EconomyTransitDays;

        if (productCode == SwissPostShippingDefaults.ProductPriority)
            return _swissPostShippingSettings.PriorityTransitDays;

        return productCode == SwissPostShippingDefaults.ProductInternational
            ? _swissPostShippingSettings.InternationalTransitDays
            : 0;
    }

    /// <summary>
    /// Gets the grid rate of the packages, falling back to the letter rate.
    /// </summary>
    private async Task<(decimal? Rate, bool IsLetter)> ResolveGridRateAsync(string productCode, int zone,
        IList<NopShipmentPackage> packages)
    {
        var letter = new LetterRate(_swissPostShippingSettings, packages, productCode, zone);
        var gridRate = await _zoneRateService.GetRateFromGridAsync(productCode, zone, packages);

        // a zero grid rate never loses to the letter fallback
        if (gridRate.Any())
            return (gridRate.Sum(), false);

        if (letter.Matches)
            return (letter.Rate, true);

        return (null, false);
    }

    /// <summary>
    /// Calculates the available shipping rates
    /// </summary>
    /// <param name="shippingRateRequest">request</param>
    private async Task<GetShippingRateResponse> GetShippingRatesInternalAsync(GetShippingRateRequest shippingRateRequest)
    {
        _zendatraLogger.LogMessage(shippingRateRequest, "GetShippingRatesAsync - started", "GetShippingRatesAsync");

        var customer = await _customerService.GetCustomerByIdAsync(shippingRateRequest.CustomerId);
        var zipPostalCode = shippingRateRequest.ShippingAddress.ZipPostalCode.Trim();

        var countryFrom = await _countryService.GetCountryByIdAsync(shippingRateRequest.CountryFrom);
        var countryTo = await _countryService.GetCountryByIdAsync(shippingRateRequest.ShippingAddress.CountryId ?? 0);

        var service = countryTo.TwoLetterIsoCode.ToUpper();

        if (string.IsNullOrEmpty(service) || string.IsNullOrEmpty(countryFrom.Name))
        {
            return new GetShippingRateResponse
            {
                Errors = ["Weight/dimension units are not recognized"]
            };
        }

        var options = new List<ShippingOption>();

        var packSettings = _swissPostShippingSettings.PackingType;
        if (packSettings != PackingType.PackByOneItemPerPackage)
        {
            // packages with shipping dimensions
            var packages = new List<NopShipmentPackage>();

            foreach (var item in shippingRateRequest.Items)
            {
                var nopPackages = await PrepareNopPackagesAsync(packSettings, new List<GetShippingOptionRequest.PackageItem> { item }, customer,
                    shippingRateRequest.CheckoutAttributesXml);

                packages.AddRange(nopPackages);
            }
            if (packages.Count == 0)
            {
                return new GetShippingRateResponse
                {
                    Errors = ["No shipping rates were found, please check Data, Dimensions and Weight"]
                };
            }

            foreach (var item in shippingRateRequest.Items)
            {
                var nopPackages = await PrepareNopPackagesAsync(packSettings, new List<GetShippingOptionRequest.PackageItem> { item }, customer,
                    shippingRateRequest.CheckoutAttributesXml);

                foreach (var package in nopPackages)
                {
                    var totalWeight = await _shippingService.GetShoppingCartItemWeightAsync(item.ShoppingCartItem) * item.GetQuantity();
                    // Test data
                    if (_vsn.showWeight && !_vsn.useRealShipping)
                        totalWeight = _vsn.setWeight;

                    if (service == SwissPostShippingDefaults.CountryCodeDomestic)
                    {
                        // domestic: destination zone from the postal code
                        var domesticZone = await _zoneRateService.MakeZoneByZipAsync(zipPostalCode);

                        if (_swissPostShippingSettings.PackingPackageVolume == 0)
                        {
                            options.Add(await CalculateRateAsync(SwissPostShippingDefaults.ProductEconomy, domesticZone, packages));
                            options.Add(await CalculateRateAsync(SwissPostShippingDefaults.ProductPriority, domesticZone, packages));

                            if (_swissPostShippingSettings.IsPackageTooHeavyAutoLetter)
                            {
                                var letterRate = new LetterRate(_swissPostShippingSettings, packages,
                                    SwissPostShippingDefaults.ProductPriority, domesticZone);
                                if (letterRate.Matches)
                                {
                                    options.Add(new()
                                    {
                                        Rate = letterRate.Rate,
                                        Name = letterRate.ProductName,
                                        TransitDays = GetTransitDays(SwissPostShippingDefaults.ProductPriority)
                                    });
                                }
                            }
                        }
                        else
                        {
                            var maxPackageDimension = Math.Max(package.Height, Math.Max(package.Width, package.Length));

                            if (maxPackageDimension <= _swissPostShippingSettings.PackingPackageVolume)
                            {
                                options.Add(await CalculateRateAsync(SwissPostShippingDefaults.ProductEconomy, domesticZone,
                                    new List<NopShipmentPackage> { package }));
                                options.Add(await CalculateRateAsync(SwissPostShippingDefaults.ProductPriority, domesticZone,
                                    new List<NopShipmentPackage> { package }));

                                if (_swissPostShippingSettings.IsPackageTooHeavyAutoLetter)
                                {
                                    var letterRate = new LetterRate(_swissPostShippingSettings,
                                        new List<NopShipmentPackage> { package },
                                        SwissPostShippingDefaults.ProductPriority, domesticZone);
                                    if (letterRate.Matches)
                                    {
                                        options.Add(new()
                                        {
                                            Rate = letterRate.Rate,
                                            Name = letterRate.ProductName,
                                            TransitDays = GetTransitDays(SwissPostShippingDefaults.ProductPriority)
                                        });
                                    }
                                }
                            }
                            else
                            {
                                var tooHeavyWeightResponse = await CalculateTooHeavyWeightAsync(_swissPostShippingSettings.PackingPackageWidth,
                                    _swissPostShippingSettings.PackingPackageLength,
                                    _swissPostShippingSettings.PackingPackageHeight, totalWeight, domesticZone,
                                    _swissPostShippingSettings.PackageWeight, shippingRateRequest.StoreId);

                                options.Add(tooHeavyWeightResponse);
                            }
                        }
                    }
                    else
                    {
                        decimal originalRate;
                        var zone = await _zoneRateService.MakeZoneAsync(countryFrom?.Name, countryTo?.Name);

                        if (zone == 0)
                        {
                            if (_swissPostShippingSettings.PackingPackageVolume == 0)
                            {
                                options.Add(await CalculateRateAsync(SwissPostShippingDefaults.ProductInternational, zone, packages));
                            }
                            else
                            {
                                var maxPackageDimension = Math.Max(package.Height, Math.Max(package.Width, package.Length));

                                if (maxPackageDimension <= _swissPostShippingSettings.PackingPackageVolume)
                                {
                                    options.Add(await CalculateRateAsync(SwissPostShippingDefaults.ProductInternational, zone,
                                        new List<NopShipmentPackage> { package }));
                                }
                                else
                                {
                                    var tooHeavyWeightResponse = await CalculateTooHeavyWeightAsync(
                                        _swissPostShippingSettings.PackingPackageWidth,
                                        _swissPostShippingSettings.PackingPackageLength,
                                        _swissPostShippingSettings.PackingPackageHeight, totalWeight, zone,
                                        _swissPostShippingSettings.PackageWeight, shippingRateRequest.StoreId);

                                    options.Add(tooHeavyWeightResponse);
                                }
                            }

                            continue;
                        }

                        originalRate = (await ResolveGridRateAsync(SwissPostShippingDefaults.ProductInternational, zone, packages)).Rate ?? decimal.Zero;

                        if (originalRate <= 0)
                        {
                            if (service != SwissPostShippingDefaults.ProductPriority)
                            {
                                if (showDebugInfo)
                                    await ErrorAsync(string.Format(
                                        SwissPostShippingDefaults.InfoNoRateForServiceFormat,
                                        service, zone));
                                continue;
                            }

                            if (showDebugInfo)
                                await ErrorAsync(SwissPostShippingDefaults.InfoPriorityFallbackToLetter);

                            var letterRate = new LetterRate(_swissPostShippingSettings, packages, service, zone);
                            if (!letterRate.Matches)
                            {
                                if (showDebugInfo)
                                    await ErrorAsync(string.Format(
                                        SwissPostShippingDefaults.WarningNoLetterRateForCountryFormat,
                                        zone));
                                continue;
                            }

                            originalRate = letterRate.Rate;
                        }

                        options.Add(new()
                        {
                            Rate = await ConvertRateAsync(AdditionalHandlingCharge(originalRate)),
                            Name = await GetOptionNameAsync(SwissPostShippingDefaults.ProductInternational),
                            TransitDays = GetTransitDays(SwissPostShippingDefaults.ProductInternational)
                        });
                    }
                }
            }
        }
        else
        {
            if (service == SwissPostShippingDefaults.CountryCodeDomestic)
            {
                var (measureWeight, measureDimension, _) =
                    await GetMeasureValuesAsync(shippingRateRequest.StoreId);

                var domesticZone = await _zoneRateService.MakeZoneByZipAsync(zipPostalCode);

                foreach (var item in shippingRateRequest.Items)
                {
                    var product = item.Product;

                    product.Length = _swissPostShippingSettings.PackingPackageLength;
                    product.Width = _swissPostShippingSettings.PackingPackageWidth;
                    product.Height = _swissPostShippingSettings.PackingPackageHeight;

                    var nopPackages = await PrepareNopPackagesAsync(packSettings, new List<GetShippingOptionRequest.PackageItem> { item }, customer,
                        shippingRateRequest.CheckoutAttributesXml);

                    if (product.IsShipEnabled && product.IsFreeShipping)
                    {
                        options.Add(await CalculateRateAsync(SwissPostShippingDefaults.ProductEconomy, domesticZone, nopPackages));
                        options.Add(await CalculateRateAsync(SwissPostShippingDefaults.ProductPriority, domesticZone, nopPackages));

                        if (_swissPostShippingSettings.IsPackageTooHeavyAutoLetter)
                        {
                            var letterRate = new LetterRate(_swissPostShippingSettings, nopPackages,
                                SwissPostShippingDefaults.ProductPriority, domesticZone);
                            if (letterRate.Matches)
                            {
                                options.Add(new()
                                {
                                    Rate = letterRate.Rate,
                                    Name = letterRate.ProductName,
                                    TransitDays = GetTransitDays(SwissPostShippingDefaults.ProductPriority)
                                });
                            }
                        }

                        continue;
                    }

                    var maxDimen = product.Height;
                    if (product.Width > maxDimen)
                        maxDimen = product.Width;
                    if (product.Length > maxDimen)
                        maxDimen = product.Length;

                    if (_swissPostShippingSettings.PackingPackageVolume > 0 && maxDimen > _swissPostShippingSettings.PackingPackageVolume)
                    {
                        var totalWeight = await _shippingService.GetShoppingCartItemWeightAsync(item.ShoppingCartItem) * item.GetQuantity();

                        var tooHeavyWeightResponse = await CalculateTooHeavyWeightAsync(
                            _swissPostShippingSettings.PackingPackageWidth,
                            _swissPostShippingSettings.PackingPackageLength,
                            _swissPostShippingSettings.PackingPackageHeight, totalWeight, domesticZone,
                            _swissPostShippingSettings.PackageWeight, shippingRateRequest.StoreId);

                        options.Add(tooHeavyWeightResponse);
                        continue;
                    }

                    var itemPackages = nopPackages;

                    if (showDebugInfo)
                    {
                        var length = _swissPostShippingSettings.PackingPackageLength;
                        var width = _swissPostShippingSettings.PackingPackageWidth;
                        var height = _swissPostShippingSettings.PackingPackageHeight;
                        await ErrorAsync(string.Format(SwissPostShippingDefaults.InfoBoxDimensionsFormat,
                            product.Length, product.Width, product.Height, length, width, height));
                    }

                    options.Add(await CalculateRateAsync(SwissPostShippingDefaults.ProductEconomy, domesticZone, itemPackages));
                    options.Add(await CalculateRateAsync(SwissPostShippingDefaults.ProductPriority, domesticZone, itemPackages));

                    if (_swissPostShippingSettings.IsPackageTooHeavyAutoLetter)
                    {
                        var letterRate = new LetterRate(_swissPostShippingSettings, itemPackages,
                            SwissPostShippingDefaults.ProductPriority, domesticZone);
                        if (letterRate.Matches)
                        {
                            options.Add(new()
                            {
                                Rate = letterRate.Rate,
                                Name = letterRate.ProductName,
                                TransitDays = GetTransitDays(SwissPostShippingDefaults.ProductPriority)
                            });
                        }
                    }
                }
            }
            else
            {
                foreach (var item in shippingRateRequest.Items)
                {
                    var product = item.Product;

                    product.Length = _swissPostShippingSettings.PackingPackageLength;
                    product.Width = _swissPostShippingSettings.PackingPackageWidth;
                    product.Height = _swissPostShippingSettings.PackingPackageHeight;

                    var nopPackages = await PrepareNopPackagesAsync(packSettings, new List<GetShippingOptionRequest.PackageItem> { item }, customer,
                        shippingRateRequest.CheckoutAttributesXml);

                    if (product.IsShipEnabled && product.IsFreeShipping)
                    {
                        decimal originalRate;
                        var zone = await _zoneRateService.MakeZoneAsync(countryFrom.Name, countryTo.Name);

                        if (zone == 0)
                        {
                            options.Add(await CalculateRateAsync(SwissPostShippingDefaults.ProductInternational, zone, nopPackages));
                            continue;
                        }

                        originalRate = (await ResolveGridRateAsync(SwissPostShippingDefaults.ProductInternational, zone, nopPackages)).Rate ?? decimal.Zero;

                        if (originalRate <= 0)
                        {
                            var priorityLetterRate = new LetterRate(_swissPostShippingSettings, nopPackages,
                                SwissPostShippingDefaults.ProductPriority, zone).Rate;
                            originalRate = priorityLetterRate > 0
                                ? priorityLetterRate
                                : _swissPostShippingSettings.DefaultPersonalTariffValue;
                        }

                        options.Add(new()
                        {
                            Rate = await ConvertRateAsync(AdditionalHandlingCharge(originalRate)),
                            Name = await GetOptionNameAsync(SwissPostShippingDefaults.ProductInternational),
                            TransitDays = GetTransitDays(SwissPostShippingDefaults.ProductInternational)
                        });
                        continue;
                    }

                    var maxDimen = product.Height;
                    if (product.Width > maxDimen)
                        maxDimen = product.Width;
                    if (product.Length > maxDimen)
                        maxDimen = product.Length;

                    if (_swissPostShippingSettings.PackingPackageVolume > 0 && maxDimen > _swissPostShippingSettings.PackingPackageVolume)
                    {
                        var totalWeight = await _shippingService.GetShoppingCartItemWeightAsync(item.ShoppingCartItem) * item.GetQuantity();

                        var zone = await _zoneRateService.MakeZoneAsync(countryFrom.Name, countryTo.Name);

                        var tooHeavyWeightResponse = await CalculateTooHeavyWeightAsync(_swissPostShippingSettings.PackingPackageWidth,
                            _swissPostShippingSettings.PackingPackageLength,
                            _swissPostShippingSettings.PackingPackageHeight, totalWeight, zone, _swissPostShippingSettings.PackageWeight,
                            shippingRateRequest.StoreId);

                        options.Add(tooHeavyWeightResponse);
                        continue;
                    }

                    int length;
                    int width;
                    int height;
                    var itemPackages = nopPackages;
                    var zone2 = await _zoneRateService.MakeZoneAsync(countryFrom.Name, countryTo.Name);
                    length = _swissPostShippingSettings.PackingPackageLength;
                    width = _swissPostShippingSettings.PackingPackageWidth;
                    height = _swissPostShippingSettings.PackingPackageHeight;

                    if (showDebugInfo)
                    {
                        await ErrorAsync(string.Format(SwissPostShippingDefaults.InfoBoxDimensionsFormat,
                            product.Length, product.Width, product.Height, length, width, height));
                    }

                    if (zone2 != 0)
                    {
                        var originalRate = (await ResolveGridRateAsync(SwissPostShippingDefaults.ProductInternational, zone2, itemPackages)).Rate ?? decimal.Zero;

                        if (originalRate <= 0)
                        {
                            if (showDebugInfo)
                            {
                                await ErrorAsync(string.Format(SwissPostShippingDefaults.WarningNoInternationalProductFormat, service, zone2));
                                await ErrorAsync(SwissPostShippingDefaults.InfoEmailNotSent);
                            }
                            continue;
                        }

                        options.Add(new()
                        {
                            Rate = await ConvertRateAsync(AdditionalHandlingCharge(originalRate)),
                            Name = await GetOptionNameAsync(SwissPostShippingDefaults.ProductInternational),
                            TransitDays = GetTransitDays(SwissPostShippingDefaults.ProductInternational)
                        });
                    }
                    else
                    {
                        options.Add(await CalculateRateAsync(SwissPostShippingDefaults.ProductEconomy, zone2, itemPackages));
                        options.Add(await CalculateRateAsync(SwissPostShippingDefaults.ProductPriority, zone2, itemPackages));

                        if (_swissPostShippingSettings.IsPackageTooHeavyAutoLetter)
                        {
                            var letterRate = new LetterRate(_swissPostShippingSettings, itemPackages,
                                SwissPostShippingDefaults.ProductPriority, zone2);
                            if (letterRate.Matches)
                            {
                                options.Add(new()
                                {
                                    Rate = letterRate.Rate,
                                    Name = letterRate.ProductName,
                                    TransitDays = GetTransitDays(SwissPostShippingDefaults.ProductPriority)
                                });
                            }
                        }
                    }
                }
            }
        }

        if (options.Count == 0 && showDebugInfo)
            await ErrorAsync(SwissPostShippingDefaults.WarningNoRates);

        var shippingOptions = options.Where(o => o != null).ToList();
        if (shippingOptions.Count > 0)
            return new GetShippingRateResponse { ShippingOptions = shippingOptions };

        return new GetShippingRateResponse
        {
            Errors = ["No shipping rates were found, please check Data, Dimensions and Weight"]
        };
    }

    /// <summary>
    /// Gets available shipping rates
    /// </summary>
    /// <param name="shippingRateRequest">request</param>
    public virtual async Task<GetShippingRateResponse> GetShippingRatesAsync(GetShippingRateRequest shippingRateRequest)
    {
        return await GetShippingRatesInternalAsync(shippingRateRequest);
    }

    /// <summary>
    /// Calculates the rate of a service for the packages
    /// </summary>
    /// <param name="productCode">Service identifier</param>
    /// <param name="zone">Zone</param>
    /// <param name="packages">Packages</param>
    private async Task<ShippingOption> CalculateRateAsync(string productCode, int zone,
        IList<NopShipmentPackage> packages)
    {
        decimal? originalRate;
        var isLetter = false;

        if (!_zoneRateService.Rates.Any())
            await _zoneRateService.LoadRatesAsync();

        var letterRate = new LetterRate(_swissPostShippingSettings, packages, productCode, zone);

        try
        {
            var gridRate = await _zoneRateService.GetRateFromGridAsync(productCode, zone, packages);

            if (gridRate.Any())
            {
                originalRate = gridRate.Sum();
            }
            else if (letterRate.Matches)
            {
                originalRate = letterRate.Rate;
                isLetter = true;
            }
            else
            {
                return null;
            }
        }
        catch (Exception exc)
        {
            await ErrorAsync("Error GetRateFromGridAsync: " + exc.Message + " to zone: " +
                             zone);
            return null;
        }

        var name = await GetOptionNameAsync(productCode, (await WorkContext.GetWorkingLanguageAsync()).Id);

        return new()
        {
            Rate = await ConvertRateAsync(AdditionalHandlingCharge(originalRate.Value)),
            Name = name + (isLetter ? " Letter" : ""),
            TransitDays = GetTransitDays(productCode)
        };
    }

    /// <summary>
    /// Calculates the rate for the packages exceeding the maximum allowed size.
    /// </summary>
    /// <param name="width">Package width</param>
    /// <param name="length">Package length</param>
    /// <param name="height">Package Height</param>
    /// <param name="weight">Weight</param>
    /// <param name="zone">Zone</param>
    /// <param name="basePackageWeight">Base package weight</param>
    /// <param name="storeId">Store identifier</param>
    /// <returns>Shipping option</returns>
    private async Task<ShippingOption> CalculateTooHeavyWeightAsync(int width, int length, int height,
        decimal weight,
        int zone, decimal basePackageWeight, int storeId)
    {
        width = Math.Max(width, 1);
        length = Math.Max(length, 1);
        height = Math.Max(height, 1);

        var girth = (height + (width * 2)) + (length * 2);
        var averageGirthPerPackage = girth / 2;

        var percentage = averageGirthPerPackage / (_swissPostShippingSettings.PackingPackageVolume * 4M);
        var weightPerPackage = weight / (percentage * 2);

        var customer = await WorkContext.GetCurrentCustomerAsync();
        var selectedShippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
            NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
        var package = CreateNopPackage(_swissPostShippingSettings.PackingPackageWidth,
            _swissPostShippingSettings.PackingPackageLength,
            _swissPostShippingSettings.PackingPackageHeight,
            ClampParcelWeightKg(weightPerPackage == decimal.Zero ? basePackageWeight : weightPerPackage));

        var expandedPackages = new List<NopShipmentPackage>();

        for (var i = 0; i < Math.Max(1, percentage * 2); i++)
            expandedPackages.Add(package);

        var serviceCode = await GetProductOfOptionAsync(selectedShippingOption?.Name) ?? "";
        if (serviceCode != SwissPostShippingDefaults.ProductEconomy &&
            serviceCode != SwissPostShippingDefaults.ProductPriority &&
            serviceCode != SwissPostShippingDefaults.ProductInternational)
        {
            serviceCode = SwissPostShippingDefaults.ProductPriority;

            if (showDebugInfo)
                await ErrorAsync($"Shipping service is{(serviceCode == SwissPostShippingDefaults.ProductEconomy ? "" : " not")} Economy and{(serviceCode == SwissPostShippingDefaults.ProductInternational ? "" : " not")} International");
        }

        var originalRate = await _zoneRateService.GetRateFromGridAsync(serviceCode, zone, expandedPackages);

        if (originalRate.All(rate => rate == 0))
        {
            var deliveryTypeSetting = serviceCode == SwissPostShippingDefaults.ProductPriority
                ? _settingService.SettingExists(_swissPostShippingSettings,
                    settings => settings.PriorityTransitDays, storeId)
                : _settingService.SettingExists(_swissPostShippingSettings,
                    settings => settings.EconomyTransitDays, storeId);

            if (deliveryTypeSetting)
            {
                var transitDays = serviceCode == SwissPostShippingDefaults.ProductPriority
                    ? _swissPostShippingSettings.PriorityTransitDays
                    : _swissPostShippingSettings.EconomyTransitDays;
                return new()
                {
                    Rate = await ConvertRateAsync(AdditionalHandlingCharge(transitDays)),
                    Name = serviceCode == SwissPostShippingDefaults.ProductPriority
                        ? await GetOptionNameAsync(SwissPostShippingDefaults.ProductPriority)
                        : await GetOptionNameAsync(SwissPostShippingDefaults.ProductEconomy) + SwissPostShippingDefaults.ShippingOptionLetterSuffix,
                    TransitDays = serviceCode == SwissPostShippingDefaults.ProductPriority
                        ? _swissPostShippingSettings.PriorityTransitDays
                        : _swissPostShippingSettings.EconomyTransitDays
                };
            }
            else
            {
                return new()
                {
                    Rate = await ConvertRateAsync(AdditionalHandlingCharge(_swissPostShippingSettings.DefaultPersonalTariffValue)),
                    Name = serviceCode == SwissPostShippingDefaults.ProductPriority
                        ? await GetOptionNameAsync(SwissPostShippingDefaults.ProductPriority) + SwissPostShippingDefaults.ShippingOptionLetterSuffix
                        : await GetOptionNameAsync(SwissPostShippingDefaults.ProductEconomy) + SwissPostShippingDefaults.ShippingOptionLetterSuffix
                };
            }
        }

        return new()
        {
            Rate = await ConvertRateAsync(AdditionalHandlingCharge(originalRate.Sum())),
            Name = serviceCode == SwissPostShippingDefaults.ProductPriority
                ? await GetOptionNameAsync(SwissPostShippingDefaults.ProductPriority)
                : await GetOptionNameAsync(SwissPostShippingDefaults.ProductEconomy),
        };
    }

    /// <summary>
    /// Gets available shipping options
    /// </summary>
    /// <param name="shippingOptionRequest">request</param>
    public virtual async Task<GetShippingOptionResponse> GetShippingOptionsAsync(GetShippingOptionRequest shippingOptionRequest)
    {
        var zipPostalCode = shippingOptionRequest.ShippingAddress.ZipPostalCode.Trim();

        //ensure that we don't pass the following parameters to the NopPackage (just set some dummy values)
        foreach (var item in shippingOptionRequest.Items)
        {
            item.ShoppingCartItem.Quantity = 1;
            item.Product.Weight = 1;
            item.Product.Height = 1;
            item.Product.Width = 1;
        }
        var getShippingRateRequest = new GetShippingRateRequest
        {
            CheckoutAttributesXml = shippingOptionRequest.CheckoutAttributesXml,
            CountryFrom = shippingOptionRequest.CountryFrom?.Id ?? 0,
            CustomerId = shippingOptionRequest.Customer.Id,
            Items = shippingOptionRequest.Items,
            ShippingAddress = shippingOptionRequest.ShippingAddress,
            StoreId = shippingOptionRequest.StoreId,
            WarehouseFrom = shippingOptionRequest.WarehouseFrom
        };

        var shippingRateResult = await GetShippingRatesAsync(getShippingRateRequest);

        if (shippingRateResult.ShippingOptions is null || shippingRateResult.ShippingOptions.Count == 0)
            return new GetShippingOptionResponse { Errors = ["No shipping options"] };

        var name = await _localizationService.GetResourceAsync(
            SwissPostShippingDefaults.ForwardableOptionNameResourceKey);
        var description = await _localizationService.GetResourceAsync(
            SwissPostShippingDefaults.ForwardableOptionDescriptionResourceKey);

        if (!_swissPostShippingSettings.PickupPointsEnabled)
        {
            return new GetShippingOptionResponse
            {
                ShippingOptions =
                [
                    new()
                    {
                        Name = name,
                        Description = description,
                        Rate = _swissPostShippingSettings.OptionPostModifierTotal,
                        TransitDays = 0
                    }
                ]
            };
        }

        if (_swissPostShippingSettings.SortShippingOptionsByRateOrAlphabeticalName != (int)SortShippingOptionsBy.RateAndAlphabetic &&
            shippingRateResult.ShippingOptions.Count > 1)
        {
            shippingRateResult.ShippingOptions = _swissPostShippingSettings.SortShippingOptionsByRateOrAlphabeticalName == 0
                ? [.. shippingRateResult.ShippingOptions.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)]
                : [.. shippingRateResult.ShippingOptions.OrderBy(x => x.Rate).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)];
        }

        var pickupDomestic = shippingOptionRequest.ShippingAddress.CountryId is not null and not 0 &&
                             (await _countryService.GetCountryByIdAsync(shippingOptionRequest.ShippingAddress.CountryId.Value))
                                 .TwoLetterIsoCode.Equals(SwissPostShippingDefaults.CountryCodeDomestic, StringComparison.OrdinalIgnoreCase);
        var pickupInternational = _swissPostShippingSettings.EnableInternational;

        var pickupAllowedProducts = (pickupDomestic, pickupInternational) switch
        {
            (true, true) => SwissPostShippingDefaults.ProductCodesPickupAll,
            (true, false) => SwissPostShippingDefaults.ProductCodesPickupDomestic,
            (false, true) => SwissPostShippingDefaults.ProductCodesPickupInternational,
            _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        };

        var options = new List<ShippingOption>();

        var singleOption = shippingRateResult.ShippingOptions.Count == 1;

        if (!singleOption && _swissPostShippingSettings.OptionsForwardable)
        {
            options.Add(new()
            {
                Name = name,
                Description = description,
                Rate = _swissPostShippingSettings.OptionPostModifierTotal,
                TransitDays = 0
            });
        }

        foreach (var rateResponse in shippingRateResult.ShippingOptions)
        {
            rateResponse.Rate = rateResponse.Rate * _swissPostShippingSettings.OptionPostModifier +
                                _swissPostShippingSettings.OptionPostModifierAmount;

            var productCode = await GetProductOfOptionAsync(rateResponse.Name);

            if (productCode is null || !pickupAllowedProducts.Contains(productCode))
            {
                options.Add(rateResponse);
                continue;
            }

            var pickupOptionName = await GetPickupOptionNameAsync(productCode);

            if (singleOption && _swissPostShippingSettings.OptionsForwardable)
            {
                options.Add(new()
                {
                    Name = name,
                    Description = description,
                    Rate = _swissPostShippingSettings.OptionPostModifierTotal,
                    TransitDays = 0
                });
            }

            options.Add(rateResponse);

            rateResponse.Name = pickupOptionName;

            var displayKeys = new List<string>();

            if (_swissPostShippingSettings.OptionsPickupPointPersonal)
                displayKeys.Add(SwissPostShippingDefaults.PickupPointTypePersonal);
            if (_swissPostShippingSettings.OptionsPickupPointLetterbox)
                displayKeys.Add(SwissPostShippingDefaults.PickupPointTypeLetterbox);
            if (_swissPostShippingSettings.OptionsPickupPointPostFiliale)
                displayKeys.Add(SwissPostShippingDefaults.PickupPointTypePostFiliale);
            if (_swissPostShippingSettings.OptionsPickupPointPartnerFiliale)
                displayKeys.Add(SwissPostShippingDefaults.PickupPointTypePartnerFiliale);
            if (_swissPostShippingSettings.OptionsPickupPointRetailerFiliale)
                displayKeys.Add(SwissPostShippingDefaults.PickupPointTypeRetailerFiliale);
            if (_swissPostShippingSettings.OptionsPickupPointPostomat)
                displayKeys.Add(SwissPostShippingDefaults.PickupPointTypePostomat);

            await _genericAttributeService.SaveAttributeAsync(shippingOptionRequest.Customer, SwissPostShippingDefaults.GenericAttributePickupPointTypeDisplayList,
                SwissPostShippingDefaults.PickupDisplayKeysSerializationSeparator + " " + string.Join(SwissPostShippingDefaults.PickupDisplayKeysSerializationSeparator + " ", displayKeys),
                shippingOptionRequest.StoreId);
        }

        if (options.Count == 0)
            return new GetShippingOptionResponse { Errors = ["No shipping options"] };

        return new GetShippingOptionResponse { ShippingOptions = options };
    }

    private async Task<string> GetOptionResourceAsync(System.Linq.Expressions.Expression<Func<SwissPostShippingSettings, string>> keySelector,
        int? languageId)
    {
        var resourceKey = SwissPostShippingDefaults.GetShippingOptionNameResourceKey(((
            System.Linq.Expressions.MemberExpression)keySelector.Body).Member.Name);
        if (!languageId.HasValue)
            return await _localizationService.GetResourceAsync(resourceKey);

        return await _localizationService.GetResourceAsync(resourceKey, languageId.Value,
            false, "", false);
    }

    /// <summary>
    /// Gets localized name of public Swiss Post option
    /// </summary>
    /// <param name="productCode">Service identifier</param>
    /// <param name="languageId"></param>
    public virtual async Task<string> GetOptionNameAsync(string productCode, int? languageId = null)
    {
        if (productCode == SwissPostShippingDefaults.ProductEconomy)
            return await GetOptionResourceAsync(settings => settings.EconomyShippingOptionName, languageId);
        if (productCode == SwissPostShippingDefaults.ProductPriority)
            return await GetOptionResourceAsync(settings => settings.PriorityShippingOptionName, languageId);
        return productCode == SwissPostShippingDefaults.ProductInternational ?
            await GetOptionResourceAsync(settings => settings.InternationalShippingOptionName, languageId) : null;
    }

    /// <summary>
    /// Gets localized description of public Swiss Post option
    /// </summary>
    /// <param name="productCode">Service identifier</param>
    /// <param name="languageId"></param>
    public virtual async Task<string> GetOptionDescriptionAsync(string productCode, int? languageId = null)
    {
        if (productCode == SwissPostShippingDefaults.ProductEconomy)
            return await GetOptionResourceAsync(settings => settings.EconomyShippingOptionDescription, languageId);
        if (productCode == SwissPostShippingDefaults.ProductPriority)
            return await GetOptionResourceAsync(settings => settings.PriorityShippingOptionDescription, languageId);
        return productCode == SwissPostShippingDefaults.ProductInternational ?
            await GetOptionResourceAsync(settings => settings.InternationalShippingOptionDescription, languageId) : null;
    }

    /// <summary>
    /// Gets localized name of a pickup point option.
    /// Uses the configured format, falling back to the default format.
    /// </summary>
    public virtual async Task<string> GetPickupOptionNameAsync(string productCode, int? languageId = null)
    {
        var fallbackFormat = SwissPostShippingDefaults.DefaultPickupOptionNameFormat;

        string optionFormat;
        try
        {
            optionFormat = languageId.HasValue
                ? await _localizationService.GetResourceAsync(SwissPostShippingDefaults.PickupOptionNameResourceKey,
                    languageId.Value, false, fallbackFormat, false)
                : await _localizationService.GetResourceAsync(SwissPostShippingDefaults.PickupOptionNameResourceKey);
        }
        catch
        {
            optionFormat = fallbackFormat;
        }

        if (string.IsNullOrWhiteSpace(optionFormat) ||
            !optionFormat.Contains(SwissPostShippingDefaults.PickupOptionTokenThree, StringComparison.Ordinal))
        {
            optionFormat = fallbackFormat;
        }

        var optionName = await GetOptionNameAsync(productCode, languageId);
        return string.Format(optionFormat, optionName).Trim();
    }

    /// <summary>
    /// Language identifiers to look up option names (working language + default).
    /// </summary>
    private async Task<IList<int?>> GetPickupOptionLanguageIdsAsync()
    {
        var languageIds = new List<int?>();

        try
        {
            var workingLanguage = await WorkContext.GetWorkingLanguageAsync();
            if (workingLanguage?.Id > 0)
                languageIds.Add(workingLanguage.Id);
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync(ZENDATRALogger.LogTextBuilder(exc.Message, "GetPickupOptionLanguageIdsAsync", "SwissPostClient"), exc);
        }

        var defaultLanguage = await _languageService.GetDefaultLanguageAsync();
        if (defaultLanguage?.Id > 0 && !languageIds.Contains(defaultLanguage.Id))
            languageIds.Add(defaultLanguage.Id);

        return languageIds;
    }

    private static bool IsPickupOptionNameMatch(string shippingOptionName, string pickupOptionName)
    {
        if (string.IsNullOrWhiteSpace(pickupOptionName))
            return false;

        return shippingOptionName.Equals(pickupOptionName, StringComparison.OrdinalIgnoreCase) ||
               shippingOptionName.StartsWith(pickupOptionName + " ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true when the shipping option was built as a pickup option by this plugin.
    /// </summary>
    public virtual async Task<bool> IsPickupOptionAsync(string shippingOptionName)
    {
        var name = (shippingOptionName ?? string.Empty).Trim();
        if (name.Length == 0)
            return false;

        var languages = await GetPickupOptionLanguageIdsAsync();

        foreach (var languageId in languages)
        {
            foreach (var productCode in SwissPostProducts.CarrierServices.Keys)
            {
                var pickupName = await GetPickupOptionNameAsync(productCode, languageId);
                if (IsPickupOptionNameMatch(name, pickupName))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves Swiss Post product code from a storefront shipping option display name
    /// (pickup option names or option names).
    /// </summary>
    public virtual async Task<string> GetProductOfOptionAsync(string shippingOptionName)
    {
        var name = (shippingOptionName ?? string.Empty).Trim();
        if (name.Length == 0)
            return null;

        var languages = await GetPickupOptionLanguageIdsAsync();

        foreach (var languageId in languages)
        {
            foreach (var productCode in SwissPostProducts.CarrierServices.Keys)
            {
                var pickupName = await GetPickupOptionNameAsync(productCode, languageId);
                if (IsPickupOptionNameMatch(name, pickupName))
                    return productCode;
            }

            foreach (var productCode in SwissPostProducts.AllProducts.Keys)
            {
                var apiName = await GetOptionNameAsync(productCode, languageId);
                if (name.Equals(apiName, StringComparison.OrdinalIgnoreCase))
                    return productCode;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets the selected pickup point from a shopping cart item or order item generic attributes.
    /// </summary>
    /// <typeparam name="TEntity">Shopping cart item or order item</typeparam>
    /// <param name="entity">Entity to read from</param>
    /// <param name="storeId">Store identifier</param>
    public virtual async Task<SwissPostSelectedPickupPoint> GetSelectedPickupPointAsync<TEntity>(TEntity entity,
        int storeId = 0) where TEntity : BaseEntity
    {
        if (entity is null)
            return null;

        var pickupPointInfo = await _genericAttributeService.GetAttributeAsync<string>(entity,
            SwissPostShippingDefaults.GenericAttributeSelectedPickupPoint, storeId);

        return SwissPostSelectedPickupPoint.Deserialize(pickupPointInfo);
    }

    /// <summary>
    /// Saves the selected pickup point to a shopping cart item or order item generic attributes.
    /// </summary>
    /// <typeparam name="TEntity">Shopping cart item or order item</typeparam>
    /// <param name="entity">Entity to save to</param>
    /// <param name="point">Selected pickup point; null clears the attribute</param>
    /// <param name="storeId">Store identifier</param>
    public virtual async Task SaveSelectedPickupPointAsync<TEntity>(TEntity entity,
        SwissPostSelectedPickupPoint point, int storeId = 0) where TEntity : BaseEntity
    {
        if (entity is null)
            return;

        await _genericAttributeService.SaveAttributeAsync(entity,
            SwissPostShippingDefaults.GenericAttributeSelectedPickupPoint,
            point?.Serialize(),
            storeId);
    }

    #endregion
}
