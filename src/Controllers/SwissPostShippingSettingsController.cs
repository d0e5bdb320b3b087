/*
 * Builds the admin configuration page for the Swiss Post shipping plugin in nopCommerce. The
 * constructor stores injected services and setting objects, and Configure reads the stored
 * SwissPostShippingSettings, fills blank or out-of-range values from SwissPostShippingDefaults,
 * and adds select lists, per-language texts, blank new-rate and new-zone forms and the rate pivot
 * table. It then sets warning flags from plugin activation, store currency, origin address and
 * estimate-shipping settings before rendering the Razor view. Private helpers wrap notifications,
 * logging, resource lookup, URL and code formatting, and select-list building. Loading the page
 * can also write settings, since Configure installs locale resources and may register the plugin
 * as an active widget.
 */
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
using Microsoft.AspNetCore.Mvc.Filters;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

public partial class SwissPostShippingSettingsController : BaseAdminController
{
    #region Fields
    /// <summary>
    /// Prepended to every short resource name by GetResourceKey, so callers pass only the suffix
    /// such as "SelectEmailAccount".
    /// </summary>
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
    /// <summary>
    /// Source of the license status, store URL and trial period end shown on the page.
    /// </summary>
    private readonly TestDataPlugin _testDataPlugin;
    /// <summary>
    /// Copied from the settings once at construction, so a later change to showDebugInfo is not
    /// seen by this controller instance.
    /// </summary>
    private readonly bool _showDebugInfo;
    /// <summary>
    /// Written through LogInformationAsync, which keeps logging failures away from the caller.
    /// </summary>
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
        // Reads the flag from the injected settings object rather than from the stored-setting
        // service, so it reflects the state at the time the controller is built.
        _showDebugInfo = settings.showDebugInfo;
        _logger = zendatraLogger;
    }
    #endregion

    #region Utilities
    /// <summary>
    /// Error notifications persist to the next request by default, so they survive the redirect
    /// made by RedirectToConfigure.
    /// </summary>
    private void NotifyError(string message, bool persistForTheNextRequest = true)
    {
        _notificationService.ErrorNotification(message, persistForTheNextRequest);
    }

    /// <summary>
    /// Same persistence default as NotifyError, so a success message shows after a redirect back to
    /// Configure.
    /// </summary>
    private void NotifySuccess(string message, bool persistForTheNextRequest = true)
    {
        _notificationService.SuccessNotification(message, persistForTheNextRequest);
    }

    /// <summary>
    /// Logs an information message and swallows any exception from the logger, so a logging failure
    /// never aborts the admin action that called it.
    /// </summary>
    private async Task LogInformationAsync(string message)
    {
        try
        {
            await _logger.InformationAsync(message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Looks up the prefixed resource and falls back to the bare key when the result is null, empty
    /// or whitespace; for example "SelectEmailAccount" with no translation is shown literally as
    /// "SelectEmailAccount".
    /// </summary>
    private async Task<string> GetResourceOrKeyAsync(string key)
    {
        var localized = await _localizationService.GetResourceAsync(GetResourceKey(key));
        return string.IsNullOrWhiteSpace(localized) ? key : localized;
    }

    private static string GetResourceKey(string name)
    {
        return ResourcePrefix + name;
    }

    /// <summary>
    /// Normalizes a stored country-code list by parsing it with the zone-rate service's parser and
    /// rejoining the parts with the plugin's separator, so the output depends on what the parser
    /// keeps.
    /// </summary>
    private static string FormatCountryCodes(string value)
    {
        return string.Join(SwissPostShippingDefaults.CountryCodeSeparator, SwissPostZoneRateService.ParseCountryCodes(value));
    }

    /// <summary>
    /// Same parse-and-join pattern for pickup services, using the display separator; Configure
    /// calls it with null to produce the default text when no services are stored.
    /// </summary>
    private static string FormatPickupServices(string value)
    {
        return string.Join(SwissPostShippingDefaults.PickupServiceSeparatorDisplay, SwissPostShippingDefaults.ParsePickupServices(value));
    }

    /// <summary>
    /// Falls back to defaultUrl when url is null or blank, otherwise trims it; with appendSuffix
    /// the trailing-slash constant is added only if the value does not already end with it (ordinal
    /// match), so repeated calls never double it.
    /// </summary>
    private static string NormalizeUrl(string url, string defaultUrl, bool appendSuffix)
    {
        var value = string.IsNullOrWhiteSpace(url) ? defaultUrl : url.Trim();
        if (appendSuffix && !value.EndsWith(SwissPostShippingDefaults.UrlTrailingSlash, StringComparison.Ordinal))
        {
            value += SwissPostShippingDefaults.UrlTrailingSlash;
        }

        return value;
    }

    /// <summary>
    /// Targets the Configure action in the Admin area explicitly, so the redirect works when it is
    /// issued from a request routed outside that area.
    /// </summary>
    private IActionResult RedirectToConfigure()
    {
        return RedirectToAction("Configure", "SwissPostShippingSettings", new { area = "Admin" });
    }

    /// <summary>
    /// Returns "id - name" only when the id is in the dictionary with a non-blank name; for example
    /// 7 with "Zone A" gives "7 - Zone A", while a missing or blank name gives "7", formatted with
    /// invariant culture.
    /// </summary>
    private static string FormatIdWithName(int id, IDictionary<int, string> names)
    {
        return names.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name) ? $"{id} - {name}" : id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds one option per product, with text "Value (Key)" and Key as the value; selection is a
    /// case-insensitive key match, and a null selected value is compared as an empty string.
    /// </summary>
    private static IList<SelectListItem> GetAvailableProducts(string selected)
    {
        return SwissPostProducts.AllProducts.Select(item => new SelectListItem(item.Value + " (" + item.Key + ")", item.Key, item.Key.Equals(selected ?? string.Empty, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>
    /// Same option layout as GetAvailableProducts but over the carrier-service list; Configure uses
    /// this one for the default label product.
    /// </summary>
    private static IList<SelectListItem> GetAvailableCarrierServices(string selected)
    {
        return SwissPostProducts.CarrierServices.Select(item => new SelectListItem(item.Value + " (" + item.Key + ")", item.Key, item.Key.Equals(selected ?? string.Empty, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>
    /// Forwards to NotifyImportAsync, reordering the arguments so the success resource and its
    /// format arguments come before the failure resource, the import subject and the file name.
    /// </summary>
    private async Task HandleImportResultAsync(string what, string fileName, SwissPostImportResult result, string successResource, string failedResource, params object[] successArgs)
    {
        await NotifyImportAsync(result, successResource, successArgs, failedResource, what, fileName);
    }

    /// <summary>
    /// Thin wrapper that takes the currently selected enum value as an int, matching how Configure
    /// stores enum settings on the model.
    /// </summary>
    private async Task<IList<SelectListItem>> GetEnumSelectListAsync<TEnum>(int selected) where TEnum : struct, Enum
    {
        return await GetEnumSelectionAsync<TEnum>(selected);
    }
    #endregion

    #region Methods
    /// <summary>
    /// Requires the shipping-settings management permission. Each call installs locale resources
    /// and may rewrite widget settings before building the model, so the page both reads and writes
    /// configuration.
    /// </summary>
    [CheckPermission("Configuration.ManageShippingSettings", CheckPermissionAttribute.CheckPermissionResultType.Default)]
    public async Task<IActionResult> Configure()
    {
        await InstallLocaleResources.InstallAsync();

        // Registers the plugin as an active widget when missing, then drops the all-settings
        // dictionary cache so later reads see the saved list instead of a cached copy.
        if (!_widgetSettings.ActiveWidgetSystemNames.Contains(PluginLog.SystemName))
        {
            _widgetSettings.ActiveWidgetSystemNames.Add(PluginLog.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
        }

        // Copies stored settings onto the view model, substituting defaults where the stored value
        // is unusable. A null or non-positive RequestTimeout takes the default because a null
        // comparison with 0 is false; PackingPackageVolume at or below 0 becomes 125000; an
        // undefined LabelResolution falls back to Dpi300; blank token, API and pickup-points paths
        // use their defaults; the default product is normalized to a label product code.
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
            LabelResolution = (int)(!Enum.IsDefined(_settings.LabelResolution) ? LabelResolution.Dpi300 : _settings.LabelResolution),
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

        // Each enum list marks the option whose value equals the int already placed on the model,
        // so these lines must run after the model initializer.
        client.PackingTypeValues = await GetEnumSelectListAsync<PackingType>(client.PackingType);
        client.LabelLayoutValues = await GetEnumSelectListAsync<LabelLayoutType>(client.LabelLayout);
        client.LabelFormatValues = await GetEnumSelectListAsync<LabelFormatType>(client.LabelFormat);
        client.LabelResolutionValues = await GetEnumSelectListAsync<LabelResolution>(client.LabelResolution);
        client.AvailableProducts = GetAvailableCarrierServices(client.DefaultProduct);
        // Delivery instruction options are matched case-insensitively against the stored default
        // instruction, which the initializer already turned from null into an empty string.
        client.AvailableDeliveryInstructions = SwissPostShippingDefaults.DeliveryInstructions.Select(item => new SelectListItem(item.Value, item.Key, item.Key.Equals(client.DefaultDeliveryInstruction ?? string.Empty, StringComparison.OrdinalIgnoreCase))).ToList();
        // A placeholder option with value "0" comes first and is selected when no return-label
        // account is set, since 0 means none chosen.
        client.AvailableEmailAccounts.Add(new SelectListItem(await GetResourceOrKeyAsync("SelectEmailAccount"), "0", client.ReturnLabelEmailAccountId == 0));
        foreach (var acc in await _emailAccountService.GetAllEmailAccountsAsync())
        {
            // Account ids use invariant culture so the option values match the "0" placeholder
            // format and post back as plain integers.
            client.AvailableEmailAccounts.Add(new SelectListItem(acc.DisplayName + " (" + acc.Email + ")", acc.Id.ToString(CultureInfo.InvariantCulture), acc.Id == client.ReturnLabelEmailAccountId));
        }

        // Fills one locale entry per language with the localized setting value for store 0, giving
        // the per-language editors for each service name and description.
        await AddLocalesAsync(_languageService, client.Locales, (locale, languageId) =>
        {
            locale.EconomyName = _localizationService.GetLocalizedSettingAsync(_settings, x => x.EconomyName, languageId, 0, false, false).Result;
            locale.PriorityName = _localizationService.GetLocalizedSettingAsync(_settings, x => x.PriorityName, languageId, 0, false, false).Result;
            locale.InternationalName = _localizationService.GetLocalizedSettingAsync(_settings, x => x.InternationalName, languageId, 0, false, false).Result;
            locale.EconomyDescription = _localizationService.GetLocalizedSettingAsync(_settings, x => x.EconomyDescription, languageId, 0, false, false).Result;
            locale.PriorityDescription = _localizationService.GetLocalizedSettingAsync(_settings, x => x.PriorityDescription, languageId, 0, false, false).Result;
            locale.InternationalDescription = _localizationService.GetLocalizedSettingAsync(_settings, x => x.InternationalDescription, languageId, 0, false, false).Result;
        });

        // The blank new-rate form starts on the economy product, and its product list is built
        // with that product preselected.
        client.NewRate.Product = SwissPostShippingDefaults.ProductEconomy;
        client.NewRate.AvailableProducts = GetAvailableProducts(client.NewRate.Product);
        client.NewRate.AvailableZones = await GetAvailableZonesAsync(0);
        // Preselects the default country for the new-zone form by its two-letter ISO code; if no
        // such country exists the id stays 0.
        client.NewZone.CountryId = (await _countryService.GetCountryByTwoLetterIsoCodeAsync(SwissPostShippingDefaults.DefaultCountryCode))?.Id ?? 0;
        await PrepareModelsAsync(client.NewZone);

        client.RatePivots = await CreateRatePivotListModelAsync();
        // The currency code comes from the pivot model, and a case-insensitive mismatch with the
        // Swiss currency code raises the primary-currency warning on the page.
        client.PrimaryStoreCurrencyCode = client.RatePivots.PrimaryStoreCurrencyCode;
        client.ErrorPrimaryCurrencyNotChf = !string.Equals(client.PrimaryStoreCurrencyCode, SwissPostShippingDefaults.SwissCurrencyCode, StringComparison.OrdinalIgnoreCase);

        var shippingMethod = await _shippingPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);
        // Activation is read from the shipping plugin manager, and the pickup-points warning is
        // raised only when pickup points are enabled while the shipping method itself is inactive.
        client.Enabled = _shippingPluginManager.IsPluginActive(shippingMethod);
        client.ErrorPickupPointsPluginDisabled = _settings.PickupPointsEnabled && !client.Enabled;
        client.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
        client.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
        client.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();
        // An origin address id of 0 counts as no address; otherwise the address must exist and
        // have a postal code, street line and city, or the origin-address warning is shown.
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

        // The city-name warning only applies when shipping estimation is enabled on the cart or
        // product page; in that case it is set when city name entry is disabled, otherwise the
        // flag is left at its default.
        if (_shippingSettings.EstimateShippingCartPageEnabled || _shippingSettings.EstimateShippingProductPageEnabled)
        {
            client.ErrorEstimateShippingCity = !_shippingSettings.EstimateShippingCityNameEnabled;
        }

        // Uses the full view path under the plugin folder, so the view is found without depending
        // on the controller name or area view locations.
        return View("~/Plugins/MelveVo.Plugin.Shipping.SwissPostShipping/Views/SwissPostShippingSettings/Configure.cshtml", client);
    }
    #endregion

}
