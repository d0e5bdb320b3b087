/*
 * Turns shopping cart lines into Swiss Post parcel records and maps storefront shipping option
 * names back to Swiss Post product codes. Parcel preparation makes one package per line, or, for
 * products stocked in several warehouses, one package per unit, spread over the stock map kept in
 * a generic attribute. Measure weight, measure dimension and base currency are held in instance
 * fields: PrepareMeasureValuesAsync fills them, and the weight and rate helpers read them, so that
 * call should come first. Name matching rebuilds localized option and pickup option names for the
 * working and default languages. The chosen pickup point is saved as a serialized generic
 * attribute.
 */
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
    /// <summary>
    /// Filled on first access through the StaticCacheManager property rather than by constructor
    /// injection.
    /// </summary>
    private IStaticCacheManager _staticCacheManager;
    private IWorkContext _workContext;
    /// <summary>
    /// This field, _measureWeight and _baseCurrency are cached per instance. They stay null until
    /// PrepareMeasureValuesAsync, GetPrimaryStoreCurrencyAsync or ConvertRateAsync sets them.
    /// </summary>
    private MeasureDimension _measureDimension;
    private MeasureWeight _measureWeight;
    private Currency _baseCurrency;
    private readonly TestDataPlugin _vsn;
    /// <summary>
    /// Copied from the settings once at construction, so it gates every debug trace for the
    /// lifetime of this instance.
    /// </summary>
    private readonly bool showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;
    #endregion

    #region Properties

    /// <summary>
    /// Resolved from the engine container the first time it is used, then kept in the backing
    /// field.
    /// </summary>
    private IStaticCacheManager StaticCacheManager =>
        _staticCacheManager ??= EngineContext.Current.Resolve<IStaticCacheManager>();

    private IWorkContext WorkContext =>
        _workContext ??= EngineContext.Current.Resolve<IWorkContext>();

    private static decimal MaxParcelWeightKg => SwissPostShippingDefaults.MaxParcelWeightKg;

    #endregion

    #region Ctor

    /// <summary>
    /// Only stores the dependencies and copies the debug flag; no lookups run until a method is
    /// called.
    /// </summary>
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

    /// <summary>
    /// Adds the "Swiss Post: " prefix and writes at error level. The debug traces gated by
    /// showDebugInfo also go through here, so they show up as errors in the log.
    /// </summary>
    private async Task ErrorAsync(string message)
    {
        await _logger.ErrorAsync("Swiss Post: " + message);
    }

    /// <summary>
    /// Uses the factory's named default client, so handler pooling is left to IHttpClientFactory.
    /// </summary>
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
        // Scopes are joined by a single space, as OAuth expects. With pickup points off, only the
        // barcode scope is requested.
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
        // A new OAuth client and token request are made on every call. Any exception from the
        // token request reaches the caller before the action runs.
        var accessToken = await new SwissPostOAuthClient(CreateHttpClient(), settings, GetTrackingScope(settings))
            .GetAccessTokenAsync()
            .ConfigureAwait(false);

        return await action(accessToken).ConfigureAwait(false);
    }

    private static string TruncateField(string value, int maxLength)
    {
        // Blank or null input becomes an empty string, never null.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var trimmed = value.Trim();
        // The length limit is applied after trimming. For example, "  Bahnhofstrasse " with
        // maxLength 5 becomes "Bahnh".
        return trimmed.Length > maxLength ? trimmed[..maxLength] : trimmed;
    }

    private static string NormalizeOptionalField(string value)
    {
        // Unlike TruncateField, blank input becomes null here, so an optional field can be left
        // out entirely.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private string ConvertNonWestern(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // The settings flag is passed through, and the extension decides whether any characters
        // are replaced.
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
        // Removes every character that is not a .NET word character (letters, digits, underscore,
        // including Unicode letters) or an asterisk.
        var stripped = Regex.Replace(trimmed, "[^\\w*]", "");

        // The opening parenthesis is put back after stripping. For example, "(Müller-Meier)"
        // becomes "(MüllerMeier", because the closing parenthesis and the hyphen are removed.
        if (trimmed.StartsWith("("))
            stripped = "(" + stripped;

        // The 20-character cut happens after the "(" is added, so the parenthesis counts toward
        // the limit.
        return stripped.Length > 20 ? stripped[..20] : stripped;
    }

    private static string FirstStreetLine(string street)
    {
        if (string.IsNullOrWhiteSpace(street))
            return string.Empty;

        // Keeps only the text before the first line feed. Trim also removes a trailing carriage
        // return, so "Hauptgasse 1\r\nHof" gives "Hauptgasse 1".
        return street.Split(new[] { "\n" }, StringSplitOptions.None)[0].Trim();
    }

    private async Task<Currency> GetPrimaryStoreCurrencyAsync()
    {
        // Once a currency is found it is reused for the lifetime of the instance, so changes to
        // the setting are not picked up afterwards.
        if (_baseCurrency is not null)
            return _baseCurrency;

        var currencyId = _currencySettings.PrimaryStoreCurrencyId;
        // An id of zero or less skips the direct lookup and goes straight to the fallback below.
        if (currencyId > 0)
            _baseCurrency = await _currencyService.GetCurrencyByIdAsync(currencyId);

        // A missing or unpublished currency is replaced by the first published one, then by any
        // currency, and last by id 1. The result can still be null if all of these fail.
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
        // The working currency is read first so it can serve as the last fallback for
        // _baseCurrency.
        var primaryCurrency = await WorkContext.GetWorkingCurrencyAsync();
        var measureSettings = await _settingService.LoadSettingAsync<MeasureSettings>();

        // The base weight is looked up by id and then again by its system keyword. If the first
        // lookup finds nothing, the keyword is null.
        var measureWeightSystemKeyword = (await _measureService.GetMeasureWeightByIdAsync(
            measureSettings.BaseWeightId))?.SystemKeyword;

        var measureDimensionSystemKeyword = (await _measureService.GetMeasureDimensionByIdAsync(
            measureSettings.BaseDimensionId))?.SystemKeyword;

        // A null result from the keyword lookup throws a NopException with a localized message,
        // which stops the rest of the preparation.
        _measureWeight = await _measureService.GetMeasureWeightBySystemKeywordAsync(measureWeightSystemKeyword) ??
                         throw new NopException(await _localizationService.GetResourceAsync(
                             SwissPostShippingDefaults.UnknownMeasureWeightResourceKey));

        _measureDimension = await _measureService.GetMeasureDimensionBySystemKeywordAsync(measureDimensionSystemKeyword) ??
                            throw new NopException(await _localizationService.GetResourceAsync(
                                SwissPostShippingDefaults.UnknownMeasureDimensionResourceKey));

        // GetPrimaryStoreCurrencyAsync returns the cached currency when one is already set, so the
        // working currency is only used when no store currency can be found.
        _baseCurrency = await GetPrimaryStoreCurrencyAsync() ?? primaryCurrency;
    }

    /// <summary>
    /// Gets values of product measure weight, dimension and default currency
    /// </summary>
    /// <param name="storeId">Shop identifier</param>
    public async Task<(MeasureWeight MeasureWeight, MeasureDimension MeasureDimension, Currency BaseCurrency)>
        GetMeasureValuesAsync(int storeId)
    {
        // Runs the measure lookups again on every call before returning the three cached values.
        await PrepareMeasureValuesAsync();

        return (_measureWeight, _measureDimension, _baseCurrency);
    }

    private decimal ClampParcelWeightKg(decimal weightKg)
    {
        // Only raises light parcels; there is no upper cap here. With a minimum of 0.5, a 0.2 kg
        // parcel becomes 0.5 and a 1.3 kg parcel stays 1.3. A minimum of zero or less turns the
        // clamp off.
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

    /// <summary>
    /// Makes one identical package per unit. A quantity of zero or less gives an empty list.
    /// </summary>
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
        // Hands the packing type and checkout attributes to CalculatePackagesAsync, which produces
        // the final package list.
        return await CalculatePackagesAsync(packageItems, customer, packingType, checkoutAttributesXml);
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

            // A product missing any dimension or its weight adds no package at all. The only trace
            // is a debug warning.
            if (product.Height <= 0 || product.Width <= 0 || product.Length <= 0 ||
                product.Weight <= 0)
            {
                if (showDebugInfo)
                    await ErrorAsync(string.Format(
                        SwissPostShippingDefaults.WarningPackageMissingDimensionsFormat,
                        product.Name));

                continue;
            }

            // A product with a single warehouse adds exactly one package for the whole cart line,
            // whatever the quantity.
            if (!product.UseMultipleWarehouses)
            {
                result.Add(CreateNopPackage(product.Width, product.Length, product.Height,
                    ClampParcelWeightKg(product.Weight)));
                continue;
            }

            // The dispatch warehouse is the product's own WarehouseId, reloaded by the cart item's
            // product id.
            var warehouseId = await GetDispatchWarehouseIdAsync(item.ShoppingCartItem);
            var stockByWarehouse = await GetStockByWarehouseAsync(product);

            // When there is no stock map, the product is treated like a single-warehouse product:
            // one package for the line.
            if (stockByWarehouse.Count == 0)
            {
                result.Add(CreateNopPackage(product.Width, product.Length, product.Height,
                    ClampParcelWeightKg(product.Weight)));
                continue;
            }

            // If the dispatch warehouse is not in the map, the total stock across all warehouses
            // counts as available here.
            var availableStock = stockByWarehouse.TryGetValue(warehouseId, out var mappedStock)
                ? mappedStock
                : stockByWarehouse.Values.Sum();
            // Negative stock counts as zero, and the result is capped at the ordered quantity. For
            // example, ordering 5 with 3 in stock at the dispatch warehouse gives fromHere = 3.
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

            // Continuing the example, 5 - 3 leaves 2 units to be placed in other warehouses.
            var remainingUnits = item.GetQuantity() - fromHere;
            if (remainingUnits <= 0)
                continue;

            // Other warehouses are used from the largest stock down, skipping the dispatch
            // warehouse and any with no stock. With stock {dispatch 1: 3, 2: 1, 3: 4}, warehouse 3
            // is visited first and supplies both remaining units.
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

            // Units that no warehouse can supply still get packages, so on this path the package
            // count always equals the ordered quantity.
            if (remainingUnits > 0)
            {
                result.AddRange(CreateUnpackedPackages(remainingUnits, product.Width, product.Length, product.Height,
                    ClampParcelWeightKg(product.Weight)));

                if (showDebugInfo)
                    await ErrorAsync($"Multiple warehouses: {remainingUnits} packages created from not supplied stock");
            }
        }

        // The warning is logged once, after all lines, and only in debug mode.
        if (result.Count == 0 && showDebugInfo)
            await ErrorAsync(SwissPostShippingDefaults.WarningNoPackagesCreated);

        return result;
    }

    /// <summary>
    /// A null cart item, a missing product or a product with no warehouse all give 0.
    /// </summary>
    private async Task<int> GetDispatchWarehouseIdAsync(ShoppingCartItem shoppingCartItem)
    {
        if (shoppingCartItem is null)
            return 0;

        var product = await _productService.GetProductByIdAsync(shoppingCartItem.ProductId);
        return product?.WarehouseId ?? 0;
    }

    /// <summary>
    /// The attribute holds a map from product id to a map of warehouse id to stock. Only this
    /// product's entry is copied into a new dictionary.
    /// </summary>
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
            // Any failure is logged and treated as no stock map. The caller then falls back to one
            // package for the line.
            await ErrorAsync(
                $"Multiple warehouses stock lookup failed for product {product?.Id}. " +
                $"Treating as empty stock mapping. {exc.Message}");
            return new Dictionary<int, int>();
        }

        return result;
    }

    /// <summary>
    /// Converts from the shop's base weight unit to kilograms.
    /// </summary>
    private async Task<decimal> ConvertWeightToKgAsync(decimal weight)
    {
        var weightKeyword = _measureWeight?.SystemKeyword;
        var kgWeight = await _measureService.GetMeasureWeightBySystemKeywordAsync(
            SwissPostShippingDefaults.MeasureWeightSystemKeywordKg);

        // The weight is returned unchanged when the base unit is unknown
        // (PrepareMeasureValuesAsync has not run), when no kilogram measure exists, or when the
        // base unit is already kilograms, compared without regard to case.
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
        // A charge of exactly zero leaves the rate as it is. A negative setting would lower the
        // rate.
        if (_swissPostShippingSettings.AdditionalHandlingCharge == decimal.Zero)
            return originalRate;

        // Fixed mode adds the amount: a rate of 10 with a charge of 2 gives 12.
        if (!_swissPostShippingSettings.AdditionalHandlingChargePercentage)
            return originalRate + _swissPostShippingSettings.AdditionalHandlingCharge;

        // Percentage mode scales the rate: a rate of 10 with 15 gives 10 * 115 / 100 = 11.5.
        return originalRate * (100 + _swissPostShippingSettings.AdditionalHandlingCharge) / 100;
    }

    private async Task<decimal> ConvertRateAsync(decimal rate)
    {
        // If the currency cache is empty, it is filled here, falling back to the working currency.
        if (_baseCurrency is null)
            _baseCurrency = await GetPrimaryStoreCurrencyAsync() ?? await WorkContext.GetWorkingCurrencyAsync();

        // The rate is multiplied by the base currency's exchange rate and then rounded to two
        // decimals. Math.Round rounds halves to even, so 12.345 becomes 12.34.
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
        // Any product code other than the three known ones counts as disabled.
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
        // Unknown product codes get zero transit days.
        if (productCode == SwissPostShippingDefaults.ProductEconomy)
            return _swissPostShippingSettings.EconomyTransitDays;

        if (productCode == SwissPostShippingDefaults.ProductPriority)
            return _swissPostShippingSettings.PriorityTransitDays;

        return productCode == SwissPostShippingDefaults.ProductInternational
            ? _swissPostShippingSettings.InternationalTransitDays
            : 0;
    }

    /// <summary>
    /// The expression picks which settings property to localize. GetLocalizedSettingValueAsync
    /// resolves it for the given language, or for the current context when the language is null.
    /// </summary>
    private async Task<string> GetOptionResourceAsync(System.Linq.Expressions.Expression<Func<SwissPostShippingSettings, string>> keySelector,
        int? languageId)
    {
        return await GetLocalizedSettingValueAsync(keySelector, languageId);
    }

    /// <summary>
    /// Gets localized name of public Swiss Post option
    /// </summary>
    /// <param name="productCode">Service identifier</param>
    /// <param name="languageId"></param>
    public virtual async Task<string> GetOptionNameAsync(string productCode, int? languageId = null)
    {
        // Returns null for an unknown product code. GetPickupOptionNameAsync and
        // GetProductOfOptionAsync both rely on this.
        if (productCode == SwissPostShippingDefaults.ProductEconomy)
            return await GetOptionResourceAsync(settings => settings.EconomyName, languageId);
        if (productCode == SwissPostShippingDefaults.ProductPriority)
            return await GetOptionResourceAsync(settings => settings.PriorityName, languageId);
        return productCode == SwissPostShippingDefaults.ProductInternational ?
            await GetOptionResourceAsync(settings => settings.InternationalName, languageId) : null;
    }

    /// <summary>
    /// Gets localized description of public Swiss Post option
    /// </summary>
    /// <param name="productCode">Service identifier</param>
    /// <param name="languageId"></param>
    public virtual async Task<string> GetOptionDescriptionAsync(string productCode, int? languageId = null)
    {
        // Works like GetOptionNameAsync but reads the description properties, also returning null
        // for unknown codes.
        if (productCode == SwissPostShippingDefaults.ProductEconomy)
            return await GetOptionResourceAsync(settings => settings.EconomyDescription, languageId);
        if (productCode == SwissPostShippingDefaults.ProductPriority)
            return await GetOptionResourceAsync(settings => settings.PriorityDescription, languageId);
        return productCode == SwissPostShippingDefaults.ProductInternational ?
            await GetOptionResourceAsync(settings => settings.InternationalDescription, languageId) : null;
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
            // With a language id, the resource is read for that language with the default format
            // as fallback. Without one, the localization service's default language handling
            // applies.
            optionFormat = languageId.HasValue
                ? await _localizationService.GetResourceAsync(SwissPostShippingDefaults.PickupOptionNameResourceKey,
                    languageId.Value, false, fallbackFormat, false)
                : await _localizationService.GetResourceAsync(SwissPostShippingDefaults.PickupOptionNameResourceKey);
        }
        catch
        {
            // Any lookup exception falls back to the built-in format rather than failing option
            // naming.
            optionFormat = fallbackFormat;
        }

        // A blank format, or one without the placeholder token, is replaced. This ensures the
        // option name is actually inserted.
        if (string.IsNullOrWhiteSpace(optionFormat) ||
            !optionFormat.Contains(SwissPostShippingDefaults.PickupOptionFormatToken, StringComparison.Ordinal))
        {
            optionFormat = fallbackFormat;
        }

        var optionName = await GetOptionNameAsync(productCode, languageId);
        // A null option name (unknown code) is formatted as empty, and Trim then removes the
        // spacing left around it.
        return string.Format(optionFormat, optionName).Trim();
    }

    /// <summary>
    /// Language identifiers to look up option names (working language + default).
    /// </summary>
    private async Task<IList<int?>> GetPickupOptionLanguageIdsAsync()
    {
        // The order matters: the working language comes first and the default language second,
        // without duplicates, and callers stop at the first match.
        var languageIds = new List<int?>();

        try
        {
            var workingLanguage = await WorkContext.GetWorkingLanguageAsync();
            if (workingLanguage?.Id > 0)
                languageIds.Add(workingLanguage.Id);
        }
        catch (Exception exc)
        {
            // If the working language cannot be read, the error is logged and the lookup goes on
            // with the default language only.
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

        // A match is either the whole name or the name followed by a space, ignoring case. "Pickup
        // Economy" matches "pickup economy" and "Pickup Economy Bern", but not "Pickup EconomyX".
        return shippingOptionName.Equals(pickupOptionName, StringComparison.OrdinalIgnoreCase) ||
               shippingOptionName.StartsWith(pickupOptionName + " ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true when the shipping option was built as a pickup option by this plugin.
    /// </summary>
    public virtual async Task<bool> IsPickupOptionAsync(string shippingOptionName)
    {
        // A null or blank name is never a pickup option.
        var name = (shippingOptionName ?? string.Empty).Trim();
        if (name.Length == 0)
            return false;

        // Every language is tried against every carrier service, building each pickup name from
        // localized resources as it goes. The loop returns at the first match.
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
        // For each language, pickup names are checked before plain option names. Pickup names
        // allow the space-separated suffix, while plain names must match exactly, ignoring case.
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

            // This pass covers all products, not just carrier services. A name that matches
            // nothing in any language gives null.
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
        // A null entity gives null. Otherwise the result depends on how
        // SwissPostSelectedPickupPoint.Deserialize handles the stored string, including a missing
        // one.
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

        // The store id must match the one later passed to GetSelectedPickupPointAsync, because
        // generic attributes are kept per store.
        await _genericAttributeService.SaveAttributeAsync(entity,
            SwissPostShippingDefaults.GenericAttributeSelectedPickupPoint,
            point?.Serialize(),
            storeId);
    }

    #endregion
}
