using System.Globalization;
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using MelveVo.Plugin.Shipping.SwissPostShipping.Logger;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Shipping;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

public partial class SwissPostShippingSettingsController : BaseAdminController
{
    #region Fields
    private const string ResourcePrefix = "Admin.MelveVo.Plugin.Shipping.SwissPostShipping.";

    private readonly ISwissPostZoneRateService _zoneRateService;
    private readonly ISwissPostRateImportExportService _importExportService;
    private readonly ISwissPostClient _swissPostClient;
    private readonly ICountryService _countryService;
    private readonly IAddressService _addressService;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IShippingPluginManager _shippingPluginManager;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly ILanguageService _languageService;
    private readonly ICurrencyService _currencyService;
    private readonly IEmailAccountService _emailAccountService;
    private readonly IStoreContext _storeContext;
    private readonly INopFileProvider _fileProvider;
    private readonly ShippingSettings _shippingSettings;
    private readonly WidgetSettings _widgetSettings;
    private readonly CurrencySettings _currencySettings;
    private readonly SwissPostShippingSettings _settings;
    private readonly TestDataPlugin _testDataPlugin;
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _logger;
    #endregion

    #region Ctor
    public SwissPostShippingSettingsController(ISwissPostZoneRateService zoneRateService,
        ISwissPostRateImportExportService importExportService,
        ISwissPostClient swissPostClient,
        ICountryService countryService,
        IAddressService addressService,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IShippingPluginManager shippingPluginManager,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ILanguageService languageService,
        ICurrencyService currencyService,
        IEmailAccountService emailAccountService,
        IStoreContext storeContext,
        INopFileProvider fileProvider,
        ShippingSettings shippingSettings,
        WidgetSettings widgetSettings,
        CurrencySettings currencySettings,
        SwissPostShippingSettings settings,
        TestDataPlugin vsn,
        ZENDATRALogger zendatraLogger)
    {
        _zoneRateService = zoneRateService;
        _importExportService = importExportService;
        _swissPostClient = swissPostClient;
        _countryService = countryService;
        _addressService = addressService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _shippingPluginManager = shippingPluginManager;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _languageService = languageService;
        _currencyService = currencyService;
        _emailAccountService = emailAccountService;
        _storeContext = storeContext;
        _fileProvider = fileProvider;
        _shippingSettings = shippingSettings;
        _widgetSettings = widgetSettings;
        _currencySettings = currencySettings;
        _settings = settings;
        _testDataPlugin = vsn;
        _showDebugInfo = settings.showDebugInfo;
        _logger = zendatraLogger;
    }
    #endregion

    #region Utilities
    private void NotifyError(string message, bool persistForTheNextRequest = true)
    {
        _notificationService.ErrorNotification(message, persistForTheNextRequest, 0);
    }

    private void NotifySuccess(string message, bool persistForTheNextRequest = true)
    {
        _notificationService.SuccessNotification(message, persistForTheNextRequest, 0);
    }

    private async Task LogInformationAsync(string message)
    {
        try
        {
            await _logger.Information(message);
        }
        catch
        {
        }
    }

    private async Task<string> GetResourceOrKeyAsync(string key)
    {
        var localized = await _localizationService.GetResourceAsync(GetResourceKey(key));
        return string.IsNullOrWhiteSpace(localized) ? key : localized;
    }

    private static string GetResourceKey(string name)
    {
        return ResourcePrefix + name;
    }

    private async Task CheckRuntimeSchemaAsync()
    {
        var tableExists = SwissPostCustomerShippingInfoService.TableExists();
        var fieldsExist = SwissPostCustomerShippingInfoService.FieldsExist();

        if (!tableExists || !fieldsExist)
        {
            NotifyError(
                await _localizationService.GetResourceAsync(GetResourceKey("RuntimeSchemaMissing")),
                false);
            return;
        }

        NotifySuccess(
            await _localizationService.GetResourceAsync(GetResourceKey("RuntimeSchemaReady")),
            false);
    }

    private static string FormatCountryCodes(string value)
    {
        return string.Join(SwissPostShippingDefaults.CountryCodeSeparator, SwissPostZoneRateService.ParseCountryCodes(value));
    }

    private static string FormatPickupServices(string value)
    {
        return string.Join(SwissPostShippingDefaults.PickupServiceSeparatorDisplay, SwissPostShippingDefaults.ParsePickupServices(value));
    }

    private static string NormalizeUrl(string url, string defaultUrl, bool appendSuffix)
    {
        var value = string.IsNullOrWhiteSpace(url) ? defaultUrl : url.Trim();
        if (appendSuffix && !value.EndsWith(SwissPostShippingDefaults.UrlTrimEnd, StringComparison.Ordinal))
        {
            value += SwissPostShippingDefaults.UrlTrimEnd;
        }

        return value;
    }

    private IActionResult RedirectToConfigure()
    {
        return RedirectToAction("Configure", "SwissPostShippingSettings", new { area = "Admin" });
    }

    private static string FormatIdWithName(int id, IDictionary<int, string> names)
    {
        return names.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name) ? $"{id} - {name}" : id.ToString(CultureInfo.InvariantCulture);
    }

    private static IList<SelectListItem> GetAvailableProducts(string selected)
    {
        return SwissPostProducts.AllProducts.Select(item => new SelectListItem(item.Value + " (" + item.Key + ")", item.Key, item.Key.Equals(selected ?? string.Empty, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    private static IList<SelectListItem> GetAvailableCarrierServices(string selected)
    {
        return SwissPostProducts.CarrierServices.Select(item => new SelectListItem(item.Value + " (" + item.Key + ")", item.Key, item.Key.Equals(selected ?? string.Empty, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    private async Task<IList<SelectListItem>> GetAvailableStoresAsync(int selected)
    {
        var currentStore = await _storeContext.GetCurrentStoreAsync();
        var items = new List<SelectListItem>
        {
            new SelectListItem(await GetResourceOrKeyAsync("AllStores"), "0", selected == 0)
        };

        foreach (var store in await _zoneRateService.GetStoresForAssignmentAsync(currentStore.Id))
        {
            items.Add(new SelectListItem(store.Item2 + " (" + store.Item1 + ")", store.Item3.Id.ToString(CultureInfo.InvariantCulture), store.Item3.Id == selected));
        }

        return items;
    }

    private async Task<IList<SelectListItem>> GetAvailableZonesAsync(int selected)
    {
        var items = new List<SelectListItem>();
        foreach (var zone in await _zoneRateService.GetZonesAsync(new SwissPostZoneSearchModel
        {
            Page = 1,
            PageSize = SwissPostShippingDefaults.ManualZonePageSize
        }))
        {
            items.Add(new SelectListItem(zone.Name, zone.Id.ToString(CultureInfo.InvariantCulture), zone.Id == selected));
        }

        return items;
    }

    private async Task<string> GetRateGroupTitleAsync(SwissPostRate rate, IList<SwissPostRate> rates)
    {
        var zone = rate.ZoneId.HasValue ? await _zoneRateService.GetZoneByIdAsync(rate.ZoneId.Value) : null;
        var store = await _zoneRateService.GetStoreByIdAsync(rate.StoreId);
        if (!rate.ZoneId.HasValue)
        {
            return store == null ? await GetResourceOrKeyAsync("NoStoreAssignment") : store.Name + " (" + store.Code + ")";
        }

        if (zone == null || !rate.StoreId.HasValue)
        {
            return null;
        }

        var duplicateRegionScope = rates.Where(item => item.ZoneId == rate.ZoneId.Value && item.StoreId == rate.StoreId && item.ProductCode.Equals(rate.ProductCode, StringComparison.OrdinalIgnoreCase)).Select(item => item.RegionScope).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        var regions = RegionScope.ParseRegions(rate.RegionScope);
        var suffix = duplicateRegionScope && regions.Count > 0 ? " / " + string.Join(", ", regions) : string.Empty;
        return zone.Name + " / " + rate.ProductCode + " / " + rate.FromWeightGrams + "-" + rate.ToWeightGrams + " g" + suffix;
    }

    private async Task<SwissPostRatePivotListModel> PrepareRatePivotsAsync()
    {
        var pivots = await _zoneRateService.GetAllRateAndZonePivotsAsync();
        var regionValuesMap = SwissPostShippingDefaults.GetDeliveryRegions().GroupBy(item => Convert.ToString(item.Value, CultureInfo.InvariantCulture)).Select(item => item.First()).ToDictionary(item => Convert.ToString(item.Value, CultureInfo.InvariantCulture), item => item.Text, StringComparer.OrdinalIgnoreCase);
        var stores = await _zoneRateService.GetStoresForAssignmentAsync();
        var storeMetaMap = stores.ToDictionary(item => item.Item3.Id, item => new { item.Item2, Code = item.Item1 });
        var model = new SwissPostRatePivotListModel();
        var touchedStoreIds = new HashSet<int>();

        foreach (var rate in pivots.rates.OrderBy(item => item.StoreId ?? 0).ThenBy(item => item.OriginCountryCode, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.ProductCode, StringComparer.OrdinalIgnoreCase).ThenBy(item => RegionScope.ToSortableValue(item.RegionScope), StringComparer.OrdinalIgnoreCase).ThenBy(item => item.FromWeightGrams ?? -1).ToList())
        {
            var storeId = rate.StoreId ?? 0;
            if (!storeMetaMap.TryGetValue(storeId, out var storeMeta))
            {
                continue;
            }

            touchedStoreIds.Add(storeId);
            model.RateGroups.Add(new SwissPostRatePivotGroup
            {
                Id = "store-" + storeId + "-zone-" + (rate.ZoneId ?? 0) + "-product-" + rate.ProductCode + "-region-" + RegionScope.Normalize(rate.RegionScope),
                GroupType = "rates",
                Title = await GetRateGroupTitleAsync(rate, pivots.rates),
                ContextSummary = storeMeta.Item2 + " (" + storeMeta.Code + ")",
                AddRowValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["StoreId"] = storeId.ToString(CultureInfo.InvariantCulture),
                    ["ZoneId"] = (rate.ZoneId ?? 0).ToString(CultureInfo.InvariantCulture),
                    ["ProductCode"] = rate.ProductCode,
                    ["RegionScope"] = RegionScope.Normalize(rate.RegionScope),
                    ["OriginCountryCode"] = rate.OriginCountryCode
                },
                Rows = new List<SwissPostRatePivotRow>
                {
                    new SwissPostRatePivotRow
                    {
                        Id = rate.Id.ToString(CultureInfo.InvariantCulture),
                        RateId = rate.Id,
                        StoreId = rate.StoreId,
                        ZoneId = rate.ZoneId,
                        ProductCode = SwissPostProducts.Normalize(rate.ProductCode),
                        RegionScope = RegionScope.Normalize(rate.RegionScope),
                        OriginCountryCode = rate.OriginCountryCode,
                        FromWeightGrams = rate.FromWeightGrams ?? 0,
                        ToWeightGrams = rate.ToWeightGrams ?? 0,
                        BasePrice = rate.BasePrice,
                        AdditionalHandlingCharge = rate.AdditionalHandlingCharge,
                        AdditionalHandlingChargePercentage = rate.AdditionalHandlingChargePercentage,
                        IsActive = rate.IsActive,
                        Reason = string.Empty
                    }
                }
            });
        }

        foreach (var storeId in stores.Select(item => item.Item3.Id).OrderBy(item => storeMetaMap[item].Item2).Where(item => !touchedStoreIds.Contains(item)))
        {
            var zoneResult = await _zoneRateService.GetZonesAsync(new SwissPostZoneSearchModel
            {
                StoreId = storeId,
                Page = 1,
                PageSize = int.MaxValue
            });
            foreach (var zone in zoneResult.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
            {
                var metaMap = storeMetaMap[storeId];
                model.ZoneGroups.Add(new SwissPostRatePivotGroup
                {
                    Id = "store-" + storeId + "-zone-" + zone.Id,
                    GroupType = "zones",
                    Title = zone.Name,
                    ContextSummary = metaMap.Item2 + " (" + metaMap.Code + ")",
                    AddRowValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["StoreId"] = storeId.ToString(CultureInfo.InvariantCulture),
                        ["ZoneId"] = zone.Id.ToString(CultureInfo.InvariantCulture),
                        ["CountryId"] = zone.CountryId?.ToString(CultureInfo.InvariantCulture) ?? "0",
                        ["State"] = zone.State ?? string.Empty,
                        ["CountryCodesText"] = zone.CountryCodesText ?? string.Empty
                    }
                });
            }
        }

        foreach (var group in SwissPostProducts.AllProducts.Select(item => item.Key).Where(item => !SwissPostProducts.CarrierServices.ContainsKey(item)))
        {
            model.ProductGroups.Add(new SwissPostRatePivotGroup
            {
                Id = "product-" + group,
                GroupType = "products",
                Title = SwissPostProducts.GetConfigurationName(group) + " (" + group + ")",
                AddRowValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [SwissPostShippingDefaults.LocalizationDeliveryRegionDomestic] = SwissPostShippingDefaults.DeliveryRegionDomestic,
                    ["ProductCode"] = group,
                    ["Multiply"] = SwissPostShippingDefaults.DefaultProductMultiplyLikeString,
                    ["Add"] = SwissPostShippingDefaults.DefaultAdditionalCharge.ToString("0.00", CultureInfo.InvariantCulture),
                    ["Percentage"] = SwissPostShippingDefaults.DefaultChargePercentage.ToString("0.00", CultureInfo.InvariantCulture),
                    ["MinPrice"] = SwissPostShippingDefaults.DefaultMinimumPrice.ToString("0.00", CultureInfo.InvariantCulture),
                    ["MaxPrice"] = SwissPostShippingDefaults.DefaultMaximumPrice.ToString("0.00", CultureInfo.InvariantCulture)
                }
            });
        }

        return model;
    }

    private async Task<IList<string>> ValidateRateAsync(SwissPostRateModel client, int excludeRateId)
    {
        var reasons = new List<string>();
        var zone = client.ZoneId > 0 ? await _zoneRateService.GetZoneByIdAsync(client.ZoneId) : null;
        if (zone == null)
        {
            return reasons;
        }

        var currentStore = await _storeContext.GetCurrentStoreAsync();
        var currentStorePlusAll = await _zoneRateService.GetEffectiveStoreIdsAsync(currentStore.Id);
        if (!currentStorePlusAll.Contains(zone.StoreId ?? 0))
        {
            reasons.Add("Die Zone ist im aktuellen Store-Scope nicht sichtbar oder nicht zuweisbar.");
        }

        if (string.IsNullOrWhiteSpace(client.ProductCode))
        {
            reasons.Add(await GetResourceOrKeyAsync("ProductRequired"));
        }

        if (!SwissPostProducts.AllProducts.ContainsKey(client.ProductCode))
        {
            reasons.Add(await GetResourceOrKeyAsync("ProductNotValid"));
        }

        if (!decimal.TryParse(client.CartBasePrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var _) && !decimal.TryParse(client.CartBasePrice, out var _))
        {
            reasons.Add(await GetResourceOrKeyAsync("BasePriceInvalid"));
        }

        var normalizedRegions = RegionScope.FormatRegionsForDisplay(client.RegionScope).Split(new[] { SwissPostShippingDefaults.PickupServiceSeparator }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (!SwissPostProducts.IsRegionScopeRelevant(client.ProductCode) && normalizedRegions.Any(item => !RegionScope.Normalize(item).Equals(SwissPostShippingDefaults.DefaultRegionScope, StringComparison.OrdinalIgnoreCase)))
        {
            reasons.Add(await GetResourceOrKeyAsync("RegionScopeNotValidForProduct"));
        }

        var table = await _zoneRateService.GetRateTableAsync(zone.StoreId ?? 0, client.OriginCountryCode, client.ProductCode, client.Weight);
        if (!table.Any() && !_zoneRateService.IsValidWeight(client.Weight))
        {
            reasons.Add(await GetResourceOrKeyAsync("WeightInvalid"));
        }

        var existingRules = (await _zoneRateService.GetRatesAsync(new SwissPostRateSearchModel
        {
            StoreId = zone.StoreId ?? 0,
            ZoneId = zone.Id,
            SearchCountry = client.OriginCountryCode,
            SearchRegion = RegionScope.FormatRegionsForDisplay(client.RegionScope),
            Page = 1,
            PageSize = int.MaxValue
        })).Where(rate => rate.Id != excludeRateId).OrderBy(rate => rate.ProductCode, StringComparer.OrdinalIgnoreCase).ThenBy(rate => rate.FromWeightGrams ?? int.MinValue).ToList();
        var matches = existingRules.Where(rate => rate.FromWeightGrams is <= 1000 and >= 1)
            .Where(rate => string.Equals(rate.ProductCode, client.ProductCode, StringComparison.OrdinalIgnoreCase))
            .Where(rate => _zoneRateService.RegionScopesOverlap(rate.RegionScope, RegionScope.FormatRegionsForDisplay(client.RegionScope)))
            .ToList();
        if (matches.Count > 1)
        {
            reasons.Add(await GetResourceOrKeyAsync("OverlappingProductWeight"));
        }
        return reasons;
    }

    private async Task<IList<string>> ValidateZoneAsync(SwissPostZoneModel client)
    {
        var reasons = new List<string>();
        var normalized = SwissPostZoneRateService.ParseCountryCodes(client.CountryCodesText);
        if (client.StoreId <= 0)
        {
            reasons.Add(await GetResourceOrKeyAsync("StoreRequired"));
        }

        if (normalized.Count == 0)
        {
            reasons.Add(await GetResourceOrKeyAsync("CountryCodesRequired"));
        }

        if (client.CountryId == 0)
        {
            reasons.Add(await GetResourceOrKeyAsync("CountryRequired"));
        }

        var currentStore = await _storeContext.GetCurrentStoreAsync();
        var currentStorePlusAll = await _zoneRateService.GetEffectiveStoreIdsAsync(currentStore.Id);
        if (!currentStorePlusAll.Contains(client.StoreId))
        {
            reasons.Add("Die Zone ist im aktuellen Store-Scope nicht sichtbar oder nicht zuweisbar.");
        }

        foreach (var zone in await _zoneRateService.GetZonesAsync(new SwissPostZoneSearchModel
        {
            Page = 1,
            PageSize = int.MaxValue
        }))
        {
            if (zone.Id == client.Id || zone.CountryId != client.CountryId)
            {
                continue;
            }

            var scopeMatches = client.StoreId == zone.StoreId || client.StoreId == (await _zoneRateService.GetAllAssignableStoreAsync())?.Id || zone.StoreId == (await _zoneRateService.GetAllAssignableStoreAsync())?.Id;
            if (!scopeMatches)
            {
                continue;
            }

            if (!string.Equals(client.State ?? string.Empty, zone.State ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (normalized.Intersect(SwissPostZoneRateService.ParseCountryCodes(zone.CountryCodesText), StringComparer.OrdinalIgnoreCase).Any())
            {
                reasons.Add(await GetResourceOrKeyAsync("DuplicateZone"));
            }
        }

        return reasons;
    }

    private async Task PrepareZoneModelAsync(SwissPostZoneModel client)
    {
        client.AvailableStores = await GetAvailableStoresAsync(client.StoreId);
    }

    private async Task HandleImportResultAsync(string what, string fileName, SwissPostImportResult result, string successResource, string failedResource, params object[] successArgs)
    {
        if (result.Success)
        {
            await LogInformationAsync($"{what} File: {fileName}; Rows: {result.ProcessedRows}");
            NotifySuccess(string.Format(await _localizationService.GetResourceAsync(GetResourceKey(successResource)), fileName));
        }
        else
        {
            await LogInformationAsync($"{what} failed. File: {fileName}; Message: {result.Message}");
            var args = successArgs?.ToList() ?? new List<object>();
            args.Add(result.Message);
            NotifyError(string.Format(await _localizationService.GetResourceAsync(GetResourceKey(failedResource)), args.ToArray()));
        }
    }

    private async Task<IList<SelectListItem>> GetEnumSelectListAsync<TEnum>(int selected) where TEnum : struct, Enum
    {
        var list = await EnumExtensions.ToSelectListAsync(typeof(TEnum), _localizationService, "", selected);
        if (typeof(TEnum) != typeof(PackingType))
        {
            return list;
        }

        foreach (var item in list)
        {
            if (int.TryParse(item.Value, out var value) && value == (int)PackingType.FOX)
            {
                item.Disabled = true;
            }
        }

        return list;
    }
    #endregion

    #region Methods
    [CheckPermission("Configuration.ManageShippingSettings", CheckPermissionAttribute.CheckPermissionResultType.Default)]
    public async Task<IActionResult> Configure()
    {
        await MelveVo.Plugin.Shipping.SwissPostShipping.Logger.InstallLocaleResources.UpdateAsync();

        if (!_widgetSettings.ActiveWidgetSystemNames.Contains(PluginLog.SystemName))
        {
            _widgetSettings.ActiveWidgetSystemNames.Add(PluginLog.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        }

        var client = new ConfigureModel
        {
            ClientId = _settings.ClientId,
            ClientSecret = _settings.ClientSecret,
            FrankingLicense = _settings.FrankingLicense,
            PrintPreview = _settings.PrintPreview,
            RequestTimeout = _settings.RequestTimeout > 0 ? _settings.RequestTimeout.Value : SwissPostShippingDefaults.RequestTimeout,
            TokenUrl = string.IsNullOrWhiteSpace(_settings.TokenUrl) ? SwissPostShippingDefaults.DefaultTokenUrl : _settings.TokenUrl,
            ApiBaseUrl = string.IsNullOrWhiteSpace(_settings.ApiBaseUrl) ? SwissPostShippingDefaults.DefaultApiBaseUrl : _settings.ApiBaseUrl,
            EnableEconomy = _settings.EnableEconomy,
            EnablePriority = _settings.EnablePriority,
            EnableInternational = _settings.EnableInternational,
            EconomyName = _settings.EconomyName,
            PriorityName = _settings.PriorityName,
            InternationalName = _settings.InternationalName,
            EconomyDescription = _settings.EconomyDescription,
            PriorityDescription = _settings.PriorityDescription,
            InternationalDescription = _settings.InternationalDescription,
            EconomyTransitDays = _settings.EconomyTransitDays,
            PriorityTransitDays = _settings.PriorityTransitDays,
            InternationalTransitDays = _settings.InternationalTransitDays,
            AdditionalHandlingCharge = _settings.AdditionalHandlingCharge,
            AdditionalHandlingChargePercentage = _settings.AdditionalHandlingChargePercentage,
            RoundToFiveRappen = _settings.RoundToFiveRappen,
            BulkyGoodsSurchargeDomestic = _settings.BulkyGoodsSurchargeDomestic,
            BulkyGoodsSurchargeInternational = _settings.BulkyGoodsSurchargeInternational,
            PackingType = (int)_settings.PackingType,
            PackingPackageVolume = _settings.PackingPackageVolume > 0 ? _settings.PackingPackageVolume : 125000,
            MinimumPackageWeight = _settings.MinimumPackageWeight,
            LabelLayout = (int)_settings.LabelLayout,
            LabelFormat = (int)_settings.LabelFormat,
            LabelResolution = (int)(_settings.LabelResolution == LabelResolution.Unknown ? LabelResolution.Dpi300 : _settings.LabelResolution),
            MarkShipmentAsShipped = _settings.MarkShipmentAsShipped,
            DefaultProduct = SwissPostProducts.NormalizeLabelProduct(_settings.DefaultProduct),
            DefaultSignature = _settings.DefaultSignature,
            DefaultSaturdayDelivery = _settings.DefaultSaturdayDelivery,
            DefaultAssurance = _settings.DefaultAssurance,
            DefaultFragile = _settings.DefaultFragile,
            DefaultManualProcessing = _settings.DefaultManualProcessing,
            DefaultPersonalDelivery = _settings.DefaultPersonalDelivery,
            DefaultDeliveryInstruction = _settings.DefaultDeliveryInstruction ?? string.Empty,
            NotifyRecipientByEmail = _settings.NotifyRecipientByEmail,
            GasFrankingLicense = _settings.GasFrankingLicense,
            SendReturnLabelByEmail = _settings.SendReturnLabelByEmail,
            ReturnLabelEmailAccountId = _settings.ReturnLabelEmailAccountId,
            PickupPointsEnabled = _settings.PickupPointsEnabled,
            PickupPointServices = string.IsNullOrWhiteSpace(_settings.PickupPointServices) ? FormatPickupServices(null) : _settings.PickupPointServices,
            PickupPointsMaxNumber = _settings.PickupPointsMaxNumber > 0 ? _settings.PickupPointsMaxNumber : SwissPostShippingDefaults.DefaultPickupPointsNumber,
            PickupPointFee = _settings.PickupPointFee,
            PickupPointFeeOverride = _settings.PickupPointFeeOverride,
            PickupPointCountries = _settings.PickupPointCountries,
            PickupPointAllowSearch = _settings.PickupPointAllowSearch,
            PickupPointAutoSelectNearest = _settings.PickupPointAutoSelectNearest,
            PickPostPointsPath = string.IsNullOrWhiteSpace(_settings.PickPostPointsPath) ? SwissPostShippingDefaults.DefaultPickPostPointsPath : _settings.PickPostPointsPath,
            ConvertNonWesternChars = _settings.ConvertNonWesternChars,
            SerialNumber = _settings.SerialNumber,
            showDebugInfo = _settings.showDebugInfo
        };

        client.PackingTypeValues = await GetEnumSelectListAsync<PackingType>(client.PackingType);
        client.LabelLayoutValues = await GetEnumSelectListAsync<LabelLayoutType>(client.LabelLayout);
        client.LabelFormatValues = await GetEnumSelectListAsync<LabelFormatType>(client.LabelFormat);
        client.LabelResolutionValues = await GetEnumSelectListAsync<LabelResolution>(client.LabelResolution);
        client.AvailableProducts = GetAvailableCarrierServices(client.DefaultProduct);
        client.AvailableDeliveryInstructions = SwissPostShippingDefaults.DeliveryInstructions.Select(item => new SelectListItem(item.Value, item.Key, item.Key.Equals(client.DefaultDeliveryInstruction ?? string.Empty, StringComparison.OrdinalIgnoreCase))).ToList();
        client.AvailableEmailAccounts.Add(new SelectListItem(await GetResourceOrKeyAsync("SelectEmailAccount"), "0", client.ReturnLabelEmailAccountId == 0));
        foreach (var acc in await _emailAccountService.GetAllEmailAccountsAsync())
        {
            client.AvailableEmailAccounts.Add(new SelectListItem(acc.DisplayName + " (" + acc.Email + ")", acc.Id.ToString(CultureInfo.InvariantCulture), acc.Id == client.ReturnLabelEmailAccountId));
        }

        await AddLocalesAsync(_languageService, client.Locales, (locale, languageId) =>
        {
            locale.EconomyName = _localizationService.GetLocalizedSettingAsync(_settings, x => x.EconomyName, languageId, 0, false, false).Result;
            locale.PriorityName = _localizationService.GetLocalizedSettingAsync(_settings, x => x.PriorityName, languageId, 0, false, false).Result;
            locale.InternationalName = _localizationService.GetLocalizedSettingAsync(_settings, x => x.InternationalName, languageId, 0, false, false).Result;
            locale.EconomyDescription = _localizationService.GetLocalizedSettingAsync(_settings, x => x.EconomyDescription, languageId, 0, false, false).Result;
            locale.PriorityDescription = _localizationService.GetLocalizedSettingAsync(_settings, x => x.PriorityDescription, languageId, 0, false, false).Result;
            locale.InternationalDescription = _localizationService.GetLocalizedSettingAsync(_settings, x => x.InternationalDescription, languageId, 0, false, false).Result;
            locale.PickupPointServices = _localizationService.GetLocalizedSettingAsync(_settings, x => x.PickupPointServices, languageId, 0, false, false).Result;
        });

        client.NewRate.Product = SwissPostShippingDefaults.ProductEconomy;
        client.NewRate.AvailableProducts = GetAvailableProducts(client.NewRate.Product);
        client.NewRate.AvailableZones = await GetAvailableStoresAsync(0);
        client.NewZone.CountryId = (await _countryService.GetCountryByTwoLetterIsoCodeAsync(SwissPostShippingDefaults.DefaultCountryCode))?.Id ?? 0;
        await PrepareZoneModelAsync(client.NewZone);

        client.RatePivots = await PrepareRatePivotsAsync();
        client.PrimaryStoreCurrencyCode = client.RatePivots.PrimaryStoreCurrencyCode;
        client.ErrorPrimaryCurrencyNotChf = !string.Equals(client.PrimaryStoreCurrencyCode, SwissPostShippingDefaults.SwissCurrencyCode, StringComparison.OrdinalIgnoreCase);

        var psm = await _shippingPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);
        client.Enabled = _shippingPluginManager.IsPluginActive(psm);
        client.ErrorPickupPointsPluginDisabled = _settings.PickupPointsEnabled && !client.Enabled;
        client.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
        client.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
        client.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();
        await CheckRuntimeSchemaAsync();
        if (_shippingSettings.ShippingOriginAddressId == 0)
        {
            client.ErrorShippingOriginAddress = true;
        }
        else
        {
            var address = await _addressService.GetAddressByIdAsync(_shippingSettings.ShippingOriginAddressId);
            if (address == null || string.IsNullOrWhiteSpace(address.ZipPostalCode) || string.IsNullOrWhiteSpace(address.Address1) || string.IsNullOrWhiteSpace(address.City))
            {
                client.ErrorShippingOriginAddress = true;
            }
        }

        if (_shippingSettings.EstimateShippingCartPageEnabled || _shippingSettings.EstimateShippingProductPageEnabled)
        {
            client.ErrorEstimateShippingCity = !_shippingSettings.EstimateShippingCityNameEnabled;
        }

        return View(GetResourceKey("Configure"), client);
    }
    #endregion

}
