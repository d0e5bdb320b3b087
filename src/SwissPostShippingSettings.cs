/*
 * Holds every configurable value of the Swiss Post shipping plugin as one settings object that
 * nopCommerce persists through ISettings. SwissPostShippingMethod.InstallAsync writes its defaults
 * for store 0, and UninstallAsync deletes it. The groups cover API access, service options,
 * packing, labels, per-shipment defaults and pickup points.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Shipping.SwissPostShipping
{
    public class SwissPostShippingSettings : ISettings
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string FrankingLicense { get; set; }
        public string GasFrankingLicense { get; set; }
        public string TokenUrl { get; set; }
        public string ApiBaseUrl { get; set; }
        public string PickPostPointsPath { get; set; }
        public bool PrintPreview { get; set; }
        /// <summary>
        /// Nullable, unlike the other numeric settings; install sets it from
        /// SwissPostShippingDefaults.RequestTimeout.
        /// </summary>
        public int? RequestTimeout { get; set; }

        public bool EnableEconomy { get; set; }
        public bool EnablePriority { get; set; }
        public bool EnableInternational { get; set; }
        /// <summary>
        /// The three display names default from SwissPostShippingDefaults, while the three
        /// descriptions start empty.
        /// </summary>
        public string EconomyName { get; set; }
        public string PriorityName { get; set; }
        public string InternationalName { get; set; }
        public string EconomyDescription { get; set; }
        public string PriorityDescription { get; set; }
        public string InternationalDescription { get; set; }
        /// <summary>
        /// Installed as 2 for Economy, 1 for Priority and 0 for International.
        /// </summary>
        public int EconomyTransitDays { get; set; }
        public int PriorityTransitDays { get; set; }
        public int InternationalTransitDays { get; set; }
        public decimal AdditionalHandlingCharge { get; set; }
        /// <summary>
        /// Flag paired with AdditionalHandlingCharge; install sets it false with a charge of zero.
        /// </summary>
        public bool AdditionalHandlingChargePercentage { get; set; }
        public bool RoundToFiveRappen { get; set; }
        /// <summary>
        /// Installed as 10.00 domestic and 15.00 international.
        /// </summary>
        public decimal BulkyGoodsSurchargeDomestic { get; set; }
        public decimal BulkyGoodsSurchargeInternational { get; set; }

        public PackingType PackingType { get; set; }
        /// <summary>
        /// Installed as 125000 together with PackingType.PackByDimensions; MinimumPackageWeight
        /// starts at 0.1.
        /// </summary>
        public int PackingPackageVolume { get; set; }
        public decimal MinimumPackageWeight { get; set; }

        /// <summary>
        /// Installed as A6 layout, PDF format and 300 dpi.
        /// </summary>
        public LabelLayoutType LabelLayout { get; set; }
        public LabelFormatType LabelFormat { get; set; }
        public LabelResolution LabelResolution { get; set; }
        public bool MarkShipmentAsShipped { get; set; }

        /// <summary>
        /// Installed as SwissPostShippingDefaults.ProductEconomy; the Default flags below all start
        /// false and the delivery instruction starts empty.
        /// </summary>
        public string DefaultProduct { get; set; }
        public bool DefaultSignature { get; set; }
        public bool DefaultSaturdayDelivery { get; set; }
        public bool DefaultAssurance { get; set; }
        public bool DefaultFragile { get; set; }
        public bool DefaultManualProcessing { get; set; }
        public bool DefaultPersonalDelivery { get; set; }
        public string DefaultDeliveryInstruction { get; set; }
        public bool NotifyRecipientByEmail { get; set; }
        public bool SendReturnLabelByEmail { get; set; }
        public int ReturnLabelEmailAccountId { get; set; }

        public bool PickupPointsEnabled { get; set; }
        /// <summary>
        /// Stored as one comma-separated string; the install default joins the PickPost and
        /// MyPost24 service constants with a comma.
        /// </summary>
        public string PickupPointServices { get; set; }
        public int PickupPointsMaxNumber { get; set; }
        /// <summary>
        /// Installed as SwissPostShippingDefaults.DefaultCountryCode.
        /// </summary>
        public string PickupPointCountries { get; set; }
        public bool PickupPointAllowSearch { get; set; }
        public bool PickupPointAutoSelectNearest { get; set; }
        public decimal PickupPointFee { get; set; }
        public bool PickupPointFeeOverride { get; set; }

        public bool ConvertNonWesternChars { get; set; }
        /// <summary>
        /// The name stays in lower camel case as it stands; install sets it false.
        /// </summary>
        public bool showDebugInfo { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// Set to PluginLog.ReleaseVersion at install.
        /// </summary>
        public int Version { get; set; }
    }
}
