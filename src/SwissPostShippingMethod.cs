/*
 * Connects Swiss Post shipping to nopCommerce as a shipping rate provider, a widget host and a
 * misc plugin. A rate request is checked here for items, a shipping address and a known
 * destination country. It then gets an origin country filled in and goes to the shared Swiss Post
 * client, which the shipment tracker also uses for tracking events. Widget zones send the admin
 * header to a buttons component and every other zone to a pickup point component. Install writes
 * locale resources, default settings for store 0, widget activation and zone rates; uninstall
 * removes resources, widget activation and settings.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Components;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Infrastructure;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Tracking;
using Nop.Web.Framework.Infrastructure;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.SwissPostShipping
{
    /// <summary>
    /// One instance serves rate calculation, tracking and widget rendering, and every service it
    /// uses arrives through the constructor.
    /// </summary>
    public class SwissPostShippingMethod : BasePlugin, IMiscPlugin, IWidgetPlugin, IShippingRateComputationMethod
    {
        private readonly ISettingService _settingService;
        private readonly ICountryService _countryService;
        private readonly ISwissPostZoneRateService _zoneRateService;
        private readonly ISwissPostClient _swissPostClient;
        private readonly IWebHelper _webHelper;

        public SwissPostShippingMethod(
            ISettingService settingService,
            ICountryService countryService,
            ISwissPostZoneRateService zoneRateService,
            ISwissPostClient swissPostClient,
            IWebHelper webHelper)
        {
            _settingService = settingService;
            _countryService = countryService;
            _zoneRateService = zoneRateService;
            _swissPostClient = swissPostClient;
            _webHelper = webHelper;
        }

        public override string GetConfigurationPageUrl()
        {
            // The relative admin path is appended directly, so the resulting URL is only well
            // formed when the store location ends with a slash.
            return _webHelper.GetStoreLocation() + "Admin/SwissPostShippingSettings/Configure";
        }

        public Task<IList<string>> GetWidgetZonesAsync()
        {
            // Returns eight zones; two of them are given as literal names rather than framework
            // constants.
            return Task.FromResult<IList<string>>([
                AdminWidgetZones.HeaderAfter,
                PublicWidgetZones.CheckoutShippingMethodBottom,
                PublicWidgetZones.OpCheckoutShippingMethodBottom,
                "productdetails_bottom",
                "categorydetails_bottom",
                PublicWidgetZones.OrderSummaryShippingAddress,
                PublicWidgetZones.OrderDetailsShippingAddress,
                AdminWidgetZones.OrderShippingAddressDetailsBottom,
            ]);
        }

        public Type GetWidgetViewComponent(string widgetZone)
        {
            // Matching ignores case, so any casing of the admin header zone gets the buttons
            // component; every other zone, including one not listed above, falls through to the
            // pickup point component.
            if (AdminWidgetZones.HeaderAfter.Equals(widgetZone, StringComparison.InvariantCultureIgnoreCase))
                return typeof(SwissPostShippingButtonsViewComponent);

            return typeof(SwissPostPickupPointViewComponent);
        }

        /// <summary>
        /// Kept out of the admin widget list; InstallAsync adds the plugin to the active widgets
        /// itself.
        /// </summary>
        public bool HideInWidgetList => true;

        public async Task<GetShippingOptionResponse> GetShippingOptionsAsync(GetShippingOptionRequest getShippingOptionRequest)
        {
            ArgumentNullException.ThrowIfNull(getShippingOptionRequest);

            var response = new GetShippingOptionResponse();

            // Null and empty item lists both fail here: for a null list the null-conditional Any()
            // yields null, and null != true holds.
            if (getShippingOptionRequest.Items?.Any() != true)
            {
                // Each failed check returns the response with a single error and no options, so
                // the client is only reached by requests that pass every check.
                response.AddError("There are no items to ship");
                return response;
            }

            // Check for missing shipping address
            if (getShippingOptionRequest.ShippingAddress is null)
            {
                response.AddError("The shipping address is missing");
                return response;
            }

            // Check for missing shipping country
            if (!getShippingOptionRequest.ShippingAddress.CountryId.HasValue)
            {
                response.AddError("The shipping country is missing");
                return response;
            }

            // If country can not be found, bail out
            var country = await _countryService.GetCountryByIdAsync(getShippingOptionRequest.ShippingAddress.CountryId.Value);
            // An id that resolves to no country gets the same message as a missing id; the loaded
            // country is used only for this check.
            if (country is null)
            {
                response.AddError("The shipping country is missing");
                return response;
            }

            // If origin country is not set, use the first country in the list
            getShippingOptionRequest.CountryFrom ??= (await _countryService.GetAllCountriesAsync()).FirstOrDefault();

            // The previous line changes the caller's request object: a null origin becomes the
            // first country from GetAllCountriesAsync, and stays null when that list is empty; the
            // client receives the completed request.
            return await _swissPostClient.GetShippingOptionsAsync(getShippingOptionRequest);
        }

        public Task<decimal?> GetFixedRateAsync(GetShippingOptionRequest getShippingOptionRequest)
        {
            ArgumentNullException.ThrowIfNull(getShippingOptionRequest);

            // Returns null for every request, meaning no fixed rate, so rates come only from
            // GetShippingOptionsAsync.
            return Task.FromResult<decimal?>(null);
        }

        public Task<IShipmentTracker> GetShipmentTrackerAsync()
        {
            // Builds a new tracker on each call; it shares the same client instance used for rates
            // and holds no other state.
            return Task.FromResult<IShipmentTracker>(new SwissPostShippingShipmentTracker(_swissPostClient));
        }

        public override async Task InstallAsync()
        {
            await Logger.InstallLocaleResources.InstallAsync();

            // Defaults are saved for store 0: Economy and Priority on with 2 and 1 transit days,
            // International off with 0, bulky surcharges 10.00 domestic and 15.00 international,
            // credentials, licenses and serial number empty.
            await _settingService.SaveSettingAsync(new SwissPostShippingSettings
            {
                ClientId = string.Empty,
                ClientSecret = string.Empty,
                FrankingLicense = string.Empty,
                GasFrankingLicense = string.Empty,
                TokenUrl = SwissPostShippingDefaults.DefaultTokenUrl,
                ApiBaseUrl = SwissPostShippingDefaults.DefaultApiBaseUrl,
                PickPostPointsPath = SwissPostShippingDefaults.DefaultPickPostPointsPath,
                PrintPreview = true,
                RequestTimeout = SwissPostShippingDefaults.RequestTimeout,
                EnableEconomy = true,
                EnablePriority = true,
                EnableInternational = false,
                EconomyName = SwissPostShippingDefaults.DefaultEconomyName,
                PriorityName = SwissPostShippingDefaults.DefaultPriorityName,
                InternationalName = SwissPostShippingDefaults.DefaultInternationalName,
                EconomyDescription = string.Empty,
                PriorityDescription = string.Empty,
                InternationalDescription = string.Empty,
                EconomyTransitDays = 2,
                PriorityTransitDays = 1,
                InternationalTransitDays = 0,
                AdditionalHandlingCharge = decimal.Zero,
                AdditionalHandlingChargePercentage = false,
                RoundToFiveRappen = true,
                BulkyGoodsSurchargeDomestic = 10.00m,
                BulkyGoodsSurchargeInternational = 15.00m,
                PackingType = PackingType.PackByDimensions,
                PackingPackageVolume = 125000,
                MinimumPackageWeight = 0.1m,
                LabelLayout = LabelLayoutType.A6,
                LabelFormat = LabelFormatType.PDF,
                LabelResolution = LabelResolution.Dpi300,
                MarkShipmentAsShipped = true,
                DefaultProduct = SwissPostShippingDefaults.ProductEconomy,
                DefaultSignature = false,
                DefaultSaturdayDelivery = false,
                DefaultAssurance = false,
                DefaultFragile = false,
                DefaultManualProcessing = false,
                DefaultPersonalDelivery = false,
                DefaultDeliveryInstruction = string.Empty,
                NotifyRecipientByEmail = false,
                SendReturnLabelByEmail = false,
                ReturnLabelEmailAccountId = 0,
                PickupPointsEnabled = false,
                PickupPointServices = SwissPostShippingDefaults.PickupServicePickPost + "," + SwissPostShippingDefaults.PickupServiceMyPost24,
                PickupPointsMaxNumber = SwissPostShippingDefaults.DefaultPickupPointsNumber,
                PickupPointCountries = SwissPostShippingDefaults.DefaultCountryCode,
                PickupPointAllowSearch = true,
                PickupPointAutoSelectNearest = true,
                PickupPointFee = decimal.Zero,
                PickupPointFeeOverride = false,
                ConvertNonWesternChars = false,
                SerialNumber = string.Empty,
                showDebugInfo = false,
                Version = PluginLog.ReleaseVersion,
            }, storeId: 0);

            // WidgetSettings is resolved from the engine rather than injected; the system name is
            // added only when absent, so repeating the install adds no duplicate, and the setting
            // is saved only when the list changed.
            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSettings, storeId: 0);
            }

            // Zone rates are seeded after settings and widget activation, and base.InstallAsync
            // runs last.
            await _zoneRateService.InstallDefaultsAsync();

            await base.InstallAsync();
        }

        public override async Task UninstallAsync()
        {
            // Removes the locale resources by the SwissPostShipping name, the counterpart of the
            // resource install step.
            await Logger.InstallLocaleResources.UnInstallAsync("SwissPostShipping");

            var widgetSettings = EngineContext.Current.Resolve<WidgetSettings>();
            // Saves only when the plugin was listed, so uninstalling an inactive widget writes no
            // widget setting.
            if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSettings, storeId: 0);
            }

            // Deletes the stored SwissPostShippingSettings values, including the defaults written
            // at install.
            await _settingService.DeleteSettingAsync<SwissPostShippingSettings>();

            await base.UninstallAsync();
        }

        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            // Only reinstalls locale resources; stored settings, widget activation and zone rates
            // are left as they are.
            await Logger.InstallLocaleResources.InstallAsync();
        }
    }
}
