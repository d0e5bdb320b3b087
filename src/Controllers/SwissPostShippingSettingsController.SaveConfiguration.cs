/*
 * Saves the posted configuration form. It adds or removes the plugin among the active shipping
 * rate computation methods, copies each posted field into _settings with trimming, clamping and
 * fallbacks to defaults, saves the settings and removes the all-settings cache entry. It then
 * saves localized names and descriptions per language, tests the credentials and rebuilds the page
 * through the parameterless Configure. A generic helper turns an enum's values into a localized
 * select list.
 */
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
            // When the model is invalid nothing is saved, and the page is built by the
            // parameterless Configure action.
            if (!ModelState.IsValid)
            {
                return await Configure();
            }

            if (model.Enabled)
            {
                // The Contains checks keep the system name from being added twice or removed when
                // absent. The shipping settings are saved before the plugin's own settings.
                if (!_shippingSettings.ActiveShippingRateComputationMethodSystemNames.Contains(PluginLog.SystemName))
                    _shippingSettings.ActiveShippingRateComputationMethodSystemNames.Add(PluginLog.SystemName);
            }
            else if (_shippingSettings.ActiveShippingRateComputationMethodSystemNames.Contains(PluginLog.SystemName))
                _shippingSettings.ActiveShippingRateComputationMethodSystemNames.Remove(PluginLog.SystemName);

            await _settingService.SaveSettingAsync(_shippingSettings);

            // Null text fields become empty strings, and values are trimmed.
            _settings.ClientId = (model.ClientId ?? "").Trim();
            _settings.ClientSecret = (model.ClientSecret ?? "").Trim();
            _settings.FrankingLicense = (model.FrankingLicense ?? "").Trim();
            _settings.PrintPreview = model.PrintPreview;
            _settings.RequestTimeout = model.RequestTimeout;
            // NormalizeUrl gets the matching default URL; the last flag is false for the token URL
            // and true for the API base URL.
            _settings.TokenUrl = NormalizeUrl(model.TokenUrl, SwissPostShippingDefaults.DefaultTokenUrl, false);
            _settings.ApiBaseUrl = NormalizeUrl(model.ApiBaseUrl, SwissPostShippingDefaults.DefaultApiBaseUrl, true);

            _settings.EnableEconomy = model.EnableEconomy;
            _settings.EnablePriority = model.EnablePriority;
            _settings.EnableInternational = model.EnableInternational;
            // Blank or whitespace names fall back to the default names; other names are trimmed.
            _settings.EconomyName = string.IsNullOrWhiteSpace(model.EconomyName) ? SwissPostShippingDefaults.DefaultEconomyName : model.EconomyName.Trim();
            _settings.PriorityName = string.IsNullOrWhiteSpace(model.PriorityName) ? SwissPostShippingDefaults.DefaultPriorityName : model.PriorityName.Trim();
            _settings.InternationalName = string.IsNullOrWhiteSpace(model.InternationalName) ? SwissPostShippingDefaults.DefaultInternationalName : model.InternationalName.Trim();
            _settings.EconomyDescription = (model.EconomyDescription ?? string.Empty).Trim();
            _settings.PriorityDescription = (model.PriorityDescription ?? string.Empty).Trim();
            _settings.InternationalDescription = (model.InternationalDescription ?? string.Empty).Trim();
            // Negative transit days are clamped to 0, so -3 becomes 0.
            _settings.EconomyTransitDays = Math.Max(model.EconomyTransitDays, 0);
            _settings.PriorityTransitDays = Math.Max(model.PriorityTransitDays, 0);
            _settings.InternationalTransitDays = Math.Max(model.InternationalTransitDays, 0);
            _settings.AdditionalHandlingCharge = model.AdditionalHandlingCharge;
            _settings.AdditionalHandlingChargePercentage = model.AdditionalHandlingChargePercentage;
            _settings.RoundToFiveRappen = model.RoundToFiveRappen;
            _settings.BulkyGoodsSurchargeDomestic = Math.Max(model.BulkyGoodsSurchargeDomestic, 0);
            _settings.BulkyGoodsSurchargeInternational = Math.Max(model.BulkyGoodsSurchargeInternational, 0);
            _settings.PackingType = (PackingType)model.PackingType;
            _settings.PackingPackageVolume = model.PackingPackageVolume;
            _settings.MinimumPackageWeight = Math.Max(model.MinimumPackageWeight, 0);
            // Integers not defined in the enum fall back to A6, PDF and Dpi300 respectively.
            _settings.LabelLayout = Enum.IsDefined(typeof(LabelLayoutType), model.LabelLayout) ? (LabelLayoutType)model.LabelLayout : LabelLayoutType.A6;
            _settings.LabelFormat = Enum.IsDefined(typeof(LabelFormatType), model.LabelFormat) ? (LabelFormatType)model.LabelFormat : LabelFormatType.PDF;
            _settings.LabelResolution = Enum.IsDefined(typeof(LabelResolution), model.LabelResolution) ? (LabelResolution)model.LabelResolution : LabelResolution.Dpi300;
            _settings.MarkShipmentAsShipped = model.MarkShipmentAsShipped;
            _settings.DefaultProduct = SwissPostProducts.NormalizeLabelProduct(model.DefaultProduct);
            _settings.DefaultSignature = model.DefaultSignature;
            _settings.DefaultSaturdayDelivery = model.DefaultSaturdayDelivery;
            _settings.DefaultAssurance = model.DefaultAssurance;
            _settings.DefaultFragile = model.DefaultFragile;
            _settings.DefaultManualProcessing = model.DefaultManualProcessing;
            _settings.DefaultPersonalDelivery = model.DefaultPersonalDelivery;
            // The delivery instruction is kept only when it is a key of DeliveryInstructions;
            // anything else, including null, is stored as an empty string.
            _settings.DefaultDeliveryInstruction = SwissPostShippingDefaults.DeliveryInstructions.ContainsKey(model.DefaultDeliveryInstruction ?? string.Empty)
                ? model.DefaultDeliveryInstruction ?? string.Empty
                : string.Empty;
            _settings.NotifyRecipientByEmail = model.NotifyRecipientByEmail;
            _settings.GasFrankingLicense = (model.GasFrankingLicense ?? "").Trim();
            _settings.SendReturnLabelByEmail = model.SendReturnLabelByEmail;
            // A negative email account id is clamped to 0.
            _settings.ReturnLabelEmailAccountId = Math.Max(model.ReturnLabelEmailAccountId, 0);

            _settings.PickupPointsEnabled = model.PickupPointsEnabled;
            _settings.PickupPointServices = FormatPickupServices(model.PickupPointServices);
            // Zero or a negative number gives the default count, and values above
            // MaxPickupPointsNumber are reduced to it.
            _settings.PickupPointsMaxNumber = model.PickupPointsMaxNumber <= 0 ? SwissPostShippingDefaults.DefaultPickupPointsNumber : Math.Min(model.PickupPointsMaxNumber, SwissPostShippingDefaults.MaxPickupPointsNumber);
            // A negative pickup point fee is stored as 0.
            _settings.PickupPointFee = model.PickupPointFee < decimal.Zero ? decimal.Zero : model.PickupPointFee;
            _settings.PickupPointFeeOverride = model.PickupPointFeeOverride;
            _settings.PickupPointCountries = FormatCountryCodes(model.PickupPointCountries);
            _settings.PickupPointAllowSearch = model.PickupPointAllowSearch;
            _settings.PickupPointAutoSelectNearest = model.PickupPointAutoSelectNearest;

            // Whitespace is trimmed first, then slashes, so " /pick/post/ " becomes "pick/post". A
            // blank value uses the default path.
            _settings.PickPostPointsPath = string.IsNullOrWhiteSpace(model.PickPostPointsPath) ? SwissPostShippingDefaults.DefaultPickPostPointsPath : model.PickPostPointsPath.Trim().Trim('/');
            _settings.ConvertNonWesternChars = model.ConvertNonWesternChars;
            _settings.showDebugInfo = model.showDebugInfo;
            _settings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            await _settingService.SaveSettingAsync(_settings);

            // The cached dictionary of all settings is removed, so later setting reads are built
            // again from the saved values.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Localized values are saved for each posted language, with a null value saved as an
            // empty string.
            foreach (var item in model.Locales)
            {
                await _localizationService.SaveLocalizedSettingAsync(_settings, x => x.EconomyName, item.LanguageId, (item.EconomyName ?? string.Empty).Trim());
                await _localizationService.SaveLocalizedSettingAsync(_settings, x => x.PriorityName, item.LanguageId, (item.PriorityName ?? string.Empty).Trim());
                await _localizationService.SaveLocalizedSettingAsync(_settings, x => x.InternationalName, item.LanguageId, (item.InternationalName ?? string.Empty).Trim());
                await _localizationService.SaveLocalizedSettingAsync(_settings, x => x.EconomyDescription, item.LanguageId, (item.EconomyDescription ?? string.Empty).Trim());
                await _localizationService.SaveLocalizedSettingAsync(_settings, x => x.PriorityDescription, item.LanguageId, (item.PriorityDescription ?? string.Empty).Trim());
                await _localizationService.SaveLocalizedSettingAsync(_settings, x => x.InternationalDescription, item.LanguageId, (item.InternationalDescription ?? string.Empty).Trim());
            }

            string refreshHelper = await _localizationService.GetResourceAsync("Plugins.Misc.SwissPostShipping.RefreshHelper");
            NotifySuccess(refreshHelper);

            // Credentials are tested only after everything has been saved, just before the page is
            // rebuilt.
            await TestCredentialsAsync(model);

            return await Configure();
        }

        /// <summary>
        /// Builds one item per value in the order Enum.GetValues returns them. Each item's text is
        /// localized, its value is the integer as an invariant string, and it is selected when that
        /// integer equals selected; for example, value 2 with selected 2 gives a selected item "2".
        /// </summary>
        private async Task<IList<SelectListItem>> GetEnumSelectionAsync<TEnum>(int selected) where TEnum : struct, Enum
        {
            List<SelectListItem> result = [];
            foreach (TEnum value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            {
                string label = await _localizationService.GetLocalizedEnumAsync(value);
                result.Add(new SelectListItem(label, Convert.ToInt32(value).ToString(System.Globalization.CultureInfo.InvariantCulture), Convert.ToInt32(value) == selected));
            }

            return result;
        }
    }
}
