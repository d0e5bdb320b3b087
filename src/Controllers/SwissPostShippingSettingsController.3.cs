using MelveVo.Plugin.Shipping.SwissPostShipping;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Helpers;
using MelveVo.Plugin.Shipping.SwissPostShipping.Models;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Directory;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System.Globalization;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Controllers
{
    [AutoValidateAntiforgeryToken]
    public partial class SwissPostShippingSettingsController : BaseAdminController
    {
        #region Action methods - configure
        public async Task<IActionResult> Configure()
        {
            var model = new ConfigureModel
            {
                UseSandbox = _swissPostShippingSettings.UseSandbox,
                BaseServer = _swissPostShippingSettings.BaseServer,
                BaseServerCopa = _swissPostShippingSettings.BaseServerCopa,
                BaseServerLabel = _swissPostShippingSettings.BaseServerLabel,
                Username = _swissPostShippingSettings.Username,
                Password = _swissPostShippingSettings.Password,
                CopaClientId = _swissPostShippingSettings.CopaClientId,
                CopaClientSecret = _swissPostShippingSettings.CopaClientSecret,
                AccountNumber = _swissPostShippingSettings.AccountNumber,
                FranchiseNumber = _swissPostShippingSettings.FranchiseNumber,
                CustomerSystem = _swissPostShippingSettings.CustomerSystem,
                WsTimeoutSec = _swissPostShippingSettings.WsTimeoutSec,
                CreateShipment = _swissPostShippingSettings.CreateShipment,
                PrintLabel = _swissPostShippingSettings.PrintLabel,
                PrintLabelAfterCheckout = _swissPostShippingSettings.PrintLabelAfterCheckout,
                LabelFormat = _swissPostShippingSettings.LabelFormat,
                DefaultLabelPrinter = _swissPostShippingSettings.DefaultLabelPrinter,
                DefaultPackageWidth = _swissPostShippingSettings.DefaultPackageWidth,
                DefaultPackageHeight = _swissPostShippingSettings.DefaultPackageHeight,
                DefaultPackageDepth = _swissPostShippingSettings.DefaultPackageDepth,
                DefaultPackageWeight = _swissPostShippingSettings.DefaultPackageWeight,
                DefaultPackageValue = _swissPostShippingSettings.DefaultPackageValue,
                EnableSaturday = _swissPostShippingSettings.EnableSaturday,
                DefaultDeliveryInstruction = _swissPostShippingSettings.DefaultDeliveryInstruction,
                PreventNonServicePointDelivery = _swissPostShippingSettings.PreventNonServicePointDelivery,
                Fees = _swissPostShippingSettings.Fees,
                PerWeightFees = _swissPostShippingSettings.PerWeightFees,
                EmailScanReportTo = _swissPostShippingSettings.EmailScanReportTo,
                MergeScanReportsToOne = _swissPostShippingSettings.MergeScanReportsToOne,
                ThermalLabelPrinter = _swissPostShippingSettings.ThermalLabelPrinter,
                DocInfoDescription = _swissPostShippingSettings.DocInfoDescription,
                CompanyName = _swissPostShippingSettings.CompanyName,
                CompanyStreet = _swissPostShippingSettings.CompanyStreet,
                CompanyHouseNr = _swissPostShippingSettings.CompanyHouseNr,
                CompanyAddressLine3 = _swissPostShippingSettings.CompanyAddressLine3,
                CompanyZipCode = _swissPostShippingSettings.CompanyZipCode,
                CompanyCity = _swissPostShippingSettings.CompanyCity,
                CompanyCountryId = _swissPostShippingSettings.CompanyCountryId,
                CompanyPhoneNumber = _swissPostShippingSettings.CompanyPhoneNumber,
                CompanyEmail = _swissPostShippingSettings.CompanyEmail,
                CompanyContactName = _swissPostShippingSettings.CompanyContactName,
            };

            #region Delivery instruction helpers (strongly-typed)

            var countries = await _countryService.GetAllCountriesAsync();
            model.AvailableCountryCodes = countries
                .OrderBy(z => z.Name)
                .Select(c => new SelectListItem(
                    c.Name, // show name in dropdown
                    c.TwoLetterIsoCode, // submit alpha-2 code
                    c.TwoLetterIsoCode.Equals(
                        _swissPostShippingSettings.ShipKotrCountryCode,
                        StringComparison.OrdinalIgnoreCase)))
                .ToList();

            var instructions = SwissPostConstants.DeliveryInstructionsEnUs;

            model.AvailableDeliveryInstructions = instructions
                .Select(kv => new SelectListItem(
                    kv.Value,   // show text (selectionCode)
                    kv.Key,     // submit selectionCode (e.g., "MAIN")
                    kv.Key.Equals(model.DefaultDeliveryInstruction, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            #endregion

            #region System settings

            //label format
            model.AvailableLabelFormats = new List<SelectListItem>
            {
                new()
                {
                    Text = "A4 PNG",
                    Value = ((int)PrintFormat.A4PDF).ToString()
                },
                new()
                {
                    Text = "A7 PNG",
                    Value = ((int)PrintFormat.A7PDF).ToString()
                },
                new()
                {
                    Text = "A6 PNG",
                    Value = ((int)PrintFormat.A6PDF).ToString(),
                    //Effective January 1, 2026, printing requirements for labels will transition to the BZPL format (also known as BZTech). The previous LINK IDs were removed along with the BZPL front-end; the technical requirements for using the new format remain the same
                    Disabled = true
                },
                new()
                {
                    Text = "A6 BZPL",
                    Value = ((int)PrintFormat.A6BZPL).ToString()
                }
            };

            //SwissPost zone of origin
            // Map ISO2 → zone (may be 0 if unknown)
            var isoToZone = CountryZoneHelper.GetIso2ToZoneMapFromAssembly();

            // Find the zone of store country; could be null if not found or 0
            int? zoneFound = !string.IsNullOrWhiteSpace(_swissPostShippingSettings.ShipKotrCountryCode) &&
                              isoToZone.TryGetValue(_swissPostShippingSettings.ShipKotrCountryCode, out var z) && z > 0
                ? z
                : (int?)null;

            // If nothing found, default to 4 and persist once
            if (zoneFound is null || zoneFound <= 0)
            {
                zoneFound = 4;
                _swissPostShippingSettings.ZoneOfOrigin = zoneFound.Value;
                await _settingService.SaveSettingAsync(_swissPostShippingSettings);

                _notificationService.WarningNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.SwissPostShipping.System.Common.DefaultZone"));
            }

            // Build choices from relevant zones
            var (minOrigin, maxOrigin) = CountryZoneHelper.GetRelevantZoneRangeFromZoneValues(isoToZone.Values);
            var originChoices = CountryZoneHelper.BuildZoneChoicesFromRange(
                minOrigin, maxOrigin,
                async zone => zone switch
                {
                    1 => await _localizationService.GetResourceAsync("Plugins.MelveVo.SwissPostShipping.System.Common.Zone1"),
                    2 => await _localizationService.GetResourceAsync("Plugins.MelveVo.SwissPostShipping.System.Common.Zone2"),
                    3 => await _localizationService.GetResourceAsync("Plugins.MelveVo.SwissPostShipping.System.Common.Zone3"),
                    4 => await _localizationService.GetResourceAsync("Plugins.MelveVo.SwissPostShipping.System.Common.Zone4"),
                    _ => zone.ToString(CultureInfo.InvariantCulture)
                });

            // Ensure selected exists in list
            if (originChoices.All(i => i.Value != zoneFound.Value.ToString(CultureInfo.InvariantCulture)))
                originChoices.Add(new SelectListItem(zoneFound.Value.ToString(CultureInfo.InvariantCulture),
                    zoneFound.Value.ToString(CultureInfo.InvariantCulture), selected: true));

            model.AvailableZoneOfOrigin = originChoices;


            #endregion

            //billing postalCode
            model.BillingPostalCode = _swissPostShippingSettings.BillingPostalCode;

            //shipping postalCode
            model.ShippingPostalCode = _swissPostShippingSettings.ShippingPostalCode;

            //localization
            await AddLocalesAsync(_localizationService, model.Locales, async (locale, languageId) =>
            {
                locale.EconomyName = await _localizationService.GetLocalizedSettingAsync(_swissPostShippingSettings, x => x.EconomyName, languageId, 0, false, false);
                locale.PriorityName = await _localizationService.GetLocalizedSettingAsync(_swissPostShippingSettings, x => x.PriorityName, languageId, 0, false, false);
                locale.InternationalName = await _localizationService.GetLocalizedSettingAsync(_swissPostShippingSettings, x => x.InternationalName, languageId, 0, false, false);
                locale.EconomyDescription = await _localizationService.GetLocalizedSettingAsync(_swissPostShippingSettings, x => x.EconomyDescription, languageId, 0, false, false);
                locale.PriorityDescription = await _localizationService.GetLocalizedSettingAsync(_swissPostShippingSettings, x => x.PriorityDescription, languageId, 0, false, false);
                locale.InternationalDescription = await _localizationService.GetLocalizedSettingAsync(_swissPostShippingSettings, x => x.InternationalDescription, languageId, 0, false, false);
            });

            return View("~/Plugins/MelveVo.Plugin.Shipping.SwissPostShipping/Views/SwissPostShippingSettings/Configure.cshtml", model);
        }
        #endregion
    }
}
