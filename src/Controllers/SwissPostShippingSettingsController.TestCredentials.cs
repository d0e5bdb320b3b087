/*
 * Checks Swiss Post credentials from the settings form against the live API before keeping them. A
 * temporary settings object is built from the form and used to request a test label. Only if that
 * call returns are the client id, secret and franking license copied into the controller's
 * settings and saved, and the setting caches cleared. With pickup points enabled, a pickup-point
 * search near the shipper address follows, and its result only adds a success or warning notice.
 * Each outcome is reported through admin notifications and logged.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.SwissPostShipping.API;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers;

public partial class SwissPostShippingSettingsController : BaseAdminController
{
    /// <summary>
    /// Tests the saved credentials: a fresh token and a test label, and with pickup points on, a pickup-point search.
    /// </summary>
    private async Task TestCredentialsAsync(ConfigureModel model)
    {
        // The test runs on this unsaved object, so the form's values are tried without touching
        // stored settings. A blank points path takes the default, and slashes are stripped from
        // both ends, so "/api/points/" becomes "api/points". Label enum values not defined in
        // their enum fall back to the zero value, or to Dpi300 for resolution.
        var settings = new SwissPostShippingSettings
        {
            ClientId             = (model.ClientId     ?? string.Empty).Trim(),
            ClientSecret         = (model.ClientSecret ?? string.Empty).Trim(),
            FrankingLicense      = (model.FrankingLicense ?? string.Empty).Trim(),
            TokenUrl             = NormalizeUrl(model.TokenUrl,  SwissPostShippingDefaults.DefaultTokenUrl, false),
            ApiBaseUrl           = NormalizeUrl(model.ApiBaseUrl, SwissPostShippingDefaults.DefaultApiBaseUrl, true),
            PickPostPointsPath   = string.IsNullOrWhiteSpace(model.PickPostPointsPath)
                                    ? SwissPostShippingDefaults.DefaultPickPostPointsPath
                                    : model.PickPostPointsPath.Trim().Trim('/'),
            RequestTimeout       = model.RequestTimeout,
            PickupPointsEnabled  = model.PickupPointsEnabled,
            LabelLayout          = Enum.IsDefined(typeof(LabelLayoutType), model.LabelLayout)  ? (LabelLayoutType)model.LabelLayout  : default,
            LabelFormat          = Enum.IsDefined(typeof(LabelFormatType), model.LabelFormat)  ? (LabelFormatType)model.LabelFormat  : default,
            LabelResolution      = Enum.IsDefined(typeof(LabelResolution), model.LabelResolution) ? (LabelResolution)model.LabelResolution : LabelResolution.Dpi300,
            PrintPreview         = true,
            showDebugInfo        = _settings.showDebugInfo
        };

        // Resolve shipper address + company info
        var shippingOrigin = _shippingSettings.ShippingOriginAddressId > 0
            ? await _addressService.GetAddressByIdAsync(_shippingSettings.ShippingOriginAddressId)
            : null;

        var currentStore = await _storeContext.GetCurrentStoreAsync();
        // ?? only replaces null, so an empty company name is passed as the empty string rather
        // than the store name; with no store, both values are null.
        var companyName  = currentStore?.CompanyName ?? currentStore?.Name;

        // Validate: generate a test label to prove credentials work end-to-end
        try
        {
            // Cleared first so the test request has to obtain a token with the new client id and
            // secret instead of reusing an earlier one.
            SwissPostOAuthClient.InvalidateToken();
            var testSusaNr = await _swissPostClient.TestLabelAsync(settings, shippingOrigin, companyName);
            // Reached only when the test label call returned; any exception jumps to the outer
            // catch, and the stored credentials stay as they were. Only these three values are
            // kept, while the URLs, timeout and label options from the form serve the test alone.
            _settings.ClientId         = settings.ClientId;
            _settings.ClientSecret     = settings.ClientSecret;
            _settings.FrankingLicense  = settings.FrankingLicense;

            await _settingService.SaveSettingAsync(_settings, x => x.ClientId);
            await _settingService.SaveSettingAsync(_settings, x => x.ClientSecret);
            await _settingService.SaveSettingAsync(_settings, x => x.FrankingLicense);
            // Both caches are cleared after saving so that cached setting values stop serving the
            // old credentials.
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            NotifySuccess(string.Format(
                await _localizationService.GetResourceAsync(SwissPostShippingDefaults.Locales.Label_CredentialsValidated),
                settings.ClientId, settings.FrankingLicense), true);

            await LogInformationAsync($"Credentials validated — Client SUSA: {settings.ClientId}, SUSAnr (test label): {testSusaNr}. Settings saved.");

            if (settings.PickupPointsEnabled)
            {
                // Without a shipping origin address, or with a blank ZIP or city, fixed fallback
                // values are searched instead.
                var zip  = string.IsNullOrWhiteSpace(shippingOrigin?.ZipPostalCode) ? "8005"    : shippingOrigin.ZipPostalCode.Trim();
                var city = string.IsNullOrWhiteSpace(shippingOrigin?.City)          ? "Zürich" : shippingOrigin.City.Trim();
                // Has its own catch so a pickup-point failure only yields a warning; reaching the
                // outer catch would report the just-saved credentials as failed.
                try
                {
                    var count = await _swissPostClient.TestPickupPointsAsync(settings, zip, city);
                    // A search returning zero points gives a warning, not an error.
                    if (count > 0)
                    {
                        NotifySuccess(string.Format(
                            await _localizationService.GetResourceAsync(SwissPostShippingDefaults.Locales.Label_PickupPointsValidated),
                            count, zip, city), true);
                    }
                    else
                    {
                        _notificationService.WarningNotification(string.Format(
                            await _localizationService.GetResourceAsync(SwissPostShippingDefaults.Locales.Label_PickupPointsNone),
                            zip, city), true);
                    }
                }
                catch (Exception ppEx)
                {
                    await LogInformationAsync(string.Concat("Pickup points test failed: ", ppEx.Message));
                    _notificationService.WarningNotification(string.Concat(
                        string.Format(
                            await _localizationService.GetResourceAsync(SwissPostShippingDefaults.Locales.Label_PickupPointsNone),
                            zip, city),
                        " — ",
                        ppEx.Message), true);
                }
            }
        }
        catch (Exception testEx)
        {
            // Covers the token, label and saving steps, and shows the exception's message inside
            // the localized failure text.
            await LogInformationAsync(string.Concat("Credentials validation failed: ", testEx.Message));
            NotifyError(string.Format(
                await _localizationService.GetResourceAsync(SwissPostShippingDefaults.Locales.Label_CredentialsValidationFailed),
                testEx.Message), true);
        }
    }
}
