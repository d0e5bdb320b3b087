using System.Linq.Expressions;
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Factories;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Shipping;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers
{
    public partial class SwissPostShippingSettingsController : BaseAdminController
    {
        [HttpPost]
        [AdminAntiForgery]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SHIPPING_METHODS)]
        public async Task<IActionResult> Configure(ConfigureModel model)
        {
            if (!ModelState.IsValid)
            {
                return await Configure();
            }

            if (model.Enabled)
            {
                if (!shippingSettings.ActiveShippingRateComputationMethodSystemNames.Contains(PluginLog.SystemName))
                    shippingSettings.ActiveShippingRateComputationMethodSystemNames.Add(PluginLog.SystemName);
            }
            else if (shippingSettings.ActiveShippingRateComputationMethodSystemNames.Contains(PluginLog.SystemName))
                shippingSettings.ActiveShippingRateComputationMethodSystemNames.Remove(PluginLog.SystemName);

            await settingService.SaveSettingAsync(shippingSettings);

            swissPostShippingSettings.ClientId = (model.ClientId ?? "").Trim();
            swissPostShippingSettings.ClientSecret = (model.ClientSecret ?? "").Trim();
            swissPostShippingSettings.FrankingLicense = (model.FrankingLicense ?? "").Trim();
            swissPostShippingSettings.PrintPreview = model.PrintPreview;
            swissPostShippingSettings.RequestTimeout = model.RequestTimeout;
            swissPostShippingSettings.TokenUrl = NormalizeUrlSetting(model.TokenUrl, SwissPostShippingDefaults.DefaultTokenUrl, false);
            swissPostShippingSettings.ApiBaseUrl = NormalizeUrlSetting(model.ApiBaseUrl, SwissPostShippingDefaults.DefaultApiBaseUrl, true);

            swissPostShippingSettings.EnableEconomy = model.EnableEconomy;
            swissPostShippingSettings.EnablePriority = model.EnablePriority;
            swissPostShippingSettings.EnableInternational = model.EnableInternational;
            swissPostShippingSettings.EconomyName = string.IsNullOrWhiteSpace(model.EconomyName) ? SwissPostShippingDefaults.DefaultEconomyName : model.EconomyName.Trim();
            swissPostShippingSettings.PriorityName = string.IsNullOrWhiteSpace(model.PriorityName) ? SwissPostShippingDefaults.DefaultPriorityName : model.PriorityName.Trim();
            swissPostShippingSettings.InternationalName = string.IsNullOrWhiteSpace(model.InternationalName) ? SwissPostShippingDefaults.DefaultInternationalName : model.InternationalName.Trim();
            swissPostShippingSettings.EconomyDescription = (model.EconomyDescription ?? string.Empty).Trim();
            swissPostShippingSettings.PriorityDescription = (model.PriorityDescription ?? string.Empty).Trim();
            swissPostShippingSettings.InternationalDescription = (model.InternationalDescription ?? string.Empty).Trim();
            swissPostShippingSettings.EconomyTransitDays = Math.Max(model.EconomyTransitDays, 0);
            swissPostShippingSettings.PriorityTransitDays = Math.Max(model.PriorityTransitDays, 0);
            swissPostShippingSettings.InternationalTransitDays = Math.Max(model.InternationalTransitDays, 0);
            swissPostShippingSettings.AdditionalHandlingCharge = model.AdditionalHandlingCharge;
            swissPostShippingSettings.AdditionalHandlingChargePercentage = model.AdditionalHandlingChargePercentage;
            swissPostShippingSettings.RoundToFiveRappen = model.RoundToFiveRappen;
            swissPostShippingSettings.BulkyGoodsSurchargeDomestic = Math.Max(model.BulkyGoodsSurchargeDomestic, 0);
            swissPostShippingSettings.BulkyGoodsSurchargeInternational = Math.Max(model.BulkyGoodsSurchargeInternational, 0);
            swissPostShippingSettings.PackingType = (PackingType)model.PackingType;
            swissPostShippingSettings.PackingPackageVolume = model.PackingPackageVolume;
            swissPostShippingSettings.MinimumPackageWeight = Math.Max(model.MinimumPackageWeight, 0);
            swissPostShippingSettings.LabelLayout = Enum.IsDefined(typeof(LabelLayoutType), model.LabelLayout) ? (LabelLayoutType)model.LabelLayout : LabelLayoutType.A6;
            swissPostShippingSettings.LabelFormat = Enum.IsDefined(typeof(LabelFormatType), model.LabelFormat) ? (LabelFormatType)model.LabelFormat : LabelFormatType.PDF;
            swissPostShippingSettings.LabelResolution = Enum.IsDefined(typeof(LabelResolution), model.LabelResolution) ? (LabelResolution)model.LabelResolution : LabelResolution.Dpi300;
            swissPostShippingSettings.MarkShipmentAsShipped = model.MarkShipmentAsShipped;
            swissPostShippingSettings.DefaultProduct = SwissPostProducts.NormalizeLabelProduct(model.DefaultProduct);
            swissPostShippingSettings.DefaultSignature = model.DefaultSignature;
            swissPostShippingSettings.DefaultSaturdayDelivery = model.DefaultSaturdayDelivery;
            swissPostShippingSettings.DefaultAssurance = model.DefaultAssurance;
            swissPostShippingSettings.DefaultFragile = model.DefaultFragile;
            swissPostShippingSettings.DefaultManualProcessing = model.DefaultManualProcessing;
            swissPostShippingSettings.DefaultPersonalDelivery = model.DefaultPersonalDelivery;
            swissPostShippingSettings.DefaultDeliveryInstruction = SwissPostShippingDefaults.DeliveryInstructions.ContainsKey(model.DefaultDeliveryInstruction ?? string.Empty)
                ? model.DefaultDeliveryInstruction ?? string.Empty
                : string.Empty;
            swissPostShippingSettings.NotifyRecipientByEmail = model.NotifyRecipientByEmail;
            swissPostShippingSettings.GasFrankingLicense = (model.GasFrankingLicense ?? "").Trim();
            swissPostShippingSettings.SendReturnLabelByEmail = model.SendReturnLabelByEmail;
            swissPostShippingSettings.ReturnLabelEmailAccountId = Math.Max(model.ReturnLabelEmailAccountId, 0);

            swissPostShippingSettings.PickupPointsEnabled = model.PickupPointsEnabled;
            swissPostShippingSettings.PickupPointServices = NormalizePickupPointServices(model.PickupPointServices);
            swissPostShippingSettings.PickupPointsMaxNumber = model.PickupPointsMaxNumber <= 0 ? SwissPostShippingDefaults.DefaultPickupPointsNumber : Math.Min(model.PickupPointsMaxNumber, SwissPostShippingDefaults.MaxPickupPointsNumber);
            swissPostShippingSettings.PickupPointFee = model.PickupPointFee < decimal.Zero ? decimal.Zero : model.PickupPointFee;
            swissPostShippingSettings.PickupPointFeeOverride = model.PickupPointFeeOverride;
            swissPostShippingSettings.PickupPointCountries = NormalizePickupPointCountries(model.PickupPointCountries);
            swissPostShippingSettings.PickupPointAllowSearch = model.PickupPointAllowSearch;
            swissPostShippingSettings.PickupPointAutoSelectNearest = model.PickupPointAutoSelectNearest;

            swissPostShippingSettings.PickPostPointsPath = string.IsNullOrWhiteSpace(model.PickPostPointsPath) ? SwissPostShippingDefaults.DefaultPickPostPointsPath : model.PickPostPointsPath.Trim().Trim('/');
            swissPostShippingSettings.ConvertNonWesternChars = model.ConvertNonWesternChars;
            swissPostShippingSettings.showDebugInfo = model.showDebugInfo;
            swissPostShippingSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            await settingService.SaveSettingAsync(swissPostShippingSettings);

            await memoryCache.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            foreach (var item in model.Locales)
            {
                await localizationService.SaveLocalizedSettingAsync(swissPostShippingSettings, x => x.EconomyName, item.LanguageId, (item.EconomyName ?? string.Empty).Trim());
                await localizationService.SaveLocalizedSettingAsync(swissPostShippingSettings, x => x.PriorityName, item.LanguageId, (item.PriorityName ?? string.Empty).Trim());
                await localizationService.SaveLocalizedSettingAsync(swissPostShippingSettings, x => x.InternationalName, item.LanguageId, (item.InternationalName ?? string.Empty).Trim());
                await localizationService.SaveLocalizedSettingAsync(swissPostShippingSettings, x => x.EconomyDescription, item.LanguageId, (item.EconomyDescription ?? string.Empty).Trim());
                await localizationService.SaveLocalizedSettingAsync(swissPostShippingSettings, x => x.PriorityDescription, item.LanguageId, (item.PriorityDescription ?? string.Empty).Trim());
                await localizationService.SaveLocalizedSettingAsync(swissPostShippingSettings, x => x.InternationalDescription, item.LanguageId, (item.InternationalDescription ?? string.Empty).Trim());
            }

            string refreshHelper = await localizationService.GetResourceAsync("Plugins.Misc.SwissPostShipping.RefreshHelper");
            NotifySuccess(refreshHelper);

            await TestCredentialsAsync(model);

            return await Configure();
        }

        private ShippingSettings shippingSettings => _shippingSettings;
        private ISettingService settingService => _settingService;
        private SwissPostShippingSettings swissPostShippingSettings => _settings;
        private IStaticCacheManager memoryCache => _staticCacheManager;
        private ILocalizationService localizationService => _localizationService;

        private static string NormalizeUrlSetting(string url, string defaultUrl, bool appendSuffix) => NormalizeUrl(url, defaultUrl, appendSuffix);
        private static string NormalizePickupPointServices(string value) => FormatPickupServices(value);
        private static string NormalizePickupPointCountries(string value) => FormatCountryCodes(value);

        private async Task<IList<SelectListItem>> GetEnumSelectionAsync<TEnum>(int selected) where TEnum : struct, Enum
        {
            List<SelectListItem> result = [];
            foreach (TEnum value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            {
                string label = await localizationService.GetLocalizedEnumAsync(value);
                result.Add(new SelectListItem(label, Convert.ToInt32(value).ToString(System.Globalization.CultureInfo.InvariantCulture), Convert.ToInt32(value) == selected));
            }

            return result;
        }
    }
}
