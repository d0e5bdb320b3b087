/*
 * Carries the Swiss Post shipping plugin's settings between the admin configuration form and its
 * handler, as a plain bindable object with no logic beyond its constructor. Each editable option
 * is a property that MVC model binding fills from posted form fields, and its label is looked up
 * from the resource key in its NopResourceDisplayName attribute. The Range attributes are checked
 * during model validation before the handler reads the values. Lists of SelectListItem supply the
 * dropdown choices, while a separate scalar property holds the chosen value. Several boolean Error
 * flags and the license fields carry no label and describe the store's state.
 */
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Models;

#region ConfigureModel

/// <summary>
/// Being a record, two instances compare equal only when every property matches, and the list
/// properties are compared by reference, not by their contents.
/// </summary>
public record ConfigureModel : BaseNopModel, ISettingsModel, ILocalizedModel<ConfigureLocalizedModel>
{
    /// <summary>
    /// Every list and nested model starts as an empty instance, so a view can enumerate or render
    /// any of them without a null check. Binding can then fill nested fields such as NewRate or
    /// RatePivots into objects that already exist.
    /// </summary>
    public ConfigureModel()
    {
        PackingTypeValues = new List<SelectListItem>();
        LabelLayoutValues = new List<SelectListItem>();
        LabelFormatValues = new List<SelectListItem>();
        LabelResolutionValues = new List<SelectListItem>();
        AvailableProducts = new List<SelectListItem>();
        AvailableDeliveryInstructions = new List<SelectListItem>();
        AvailableEmailAccounts = new List<SelectListItem>();
        NewRate = new SwissPostRateModel();
        NewZone = new SwissPostZoneModel();
        RatePivots = new SwissPostRatePivotListModel();
        Locales = new List<ConfigureLocalizedModel>();
    }

    /// <summary>
    /// ISettingsModel requires this property. It has no label and holds the store scope the form
    /// edits, not a plugin option.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Enabled")]
    public bool Enabled { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ClientId")]
    public string ClientId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ClientSecret")]
    public string ClientSecret { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.FrankingLicense")]
    public string FrankingLicense { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PrintPreview")]
    public bool PrintPreview { get; set; }

    /// <summary>
    /// Range bounds are inclusive, so 5 and 600 pass. A posted 4 or 601 makes ModelState invalid
    /// and leaves the value out of range.
    /// </summary>
    [Range(5, 600)]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.RequestTimeout")]
    public int RequestTimeout { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.TokenUrl")]
    public string TokenUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ApiBaseUrl")]
    public string ApiBaseUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.EnableEconomy")]
    public bool EnableEconomy { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.EnablePriority")]
    public bool EnablePriority { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.EnableInternational")]
    public bool EnableInternational { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.EconomyName")]
    public string EconomyName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PriorityName")]
    public string PriorityName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.InternationalName")]
    public string InternationalName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.EconomyDescription")]
    public string EconomyDescription { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PriorityDescription")]
    public string PriorityDescription { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.InternationalDescription")]
    public string InternationalDescription { get; set; }

    /// <summary>
    /// ILocalizedModel requires this list. It holds one ConfigureLocalizedModel per language and is
    /// empty until filled.
    /// </summary>
    public IList<ConfigureLocalizedModel> Locales { get; set; }

    /// <summary>
    /// Each transit-day field is validated on its own within 0 to 365. A value of 0 is accepted,
    /// and none of the three fields is checked against another.
    /// </summary>
    [Range(0, 365)]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.EconomyTransitDays")]
    public int EconomyTransitDays { get; set; }

    [Range(0, 365)]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PriorityTransitDays")]
    public int PriorityTransitDays { get; set; }

    [Range(0, 365)]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.InternationalTransitDays")]
    public int InternationalTransitDays { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.AdditionalHandlingCharge")]
    public decimal AdditionalHandlingCharge { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.AdditionalHandlingChargePercentage")]
    public bool AdditionalHandlingChargePercentage { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.RoundToFiveRappen")]
    public bool RoundToFiveRappen { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.BulkyGoodsSurchargeDomestic")]
    public decimal BulkyGoodsSurchargeDomestic { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.BulkyGoodsSurchargeInternational")]
    public decimal BulkyGoodsSurchargeInternational { get; set; }

    /// <summary>
    /// The chosen packing type is stored as an int, and PackingTypeValues lists the choices. The
    /// label attribute is on the list, not on the int, so a maintainer changing the view must keep
    /// this pairing in mind.
    /// </summary>
    public int PackingType { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PackingType")]
    public IList<SelectListItem> PackingTypeValues { get; set; }

    /// <summary>
    /// The lower bound of 1 rejects a zero or negative volume, so a bound value can never be 0.
    /// </summary>
    [Range(1, 100000000)]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PackingPackageVolume")]
    public int PackingPackageVolume { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.MinimumPackageWeight")]
    public decimal MinimumPackageWeight { get; set; }

    /// <summary>
    /// Layout, format and resolution follow the same pattern as PackingType: an int holds the
    /// selection and the matching Values list holds the dropdown options and their label.
    /// </summary>
    public int LabelLayout { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.LabelLayout")]
    public IList<SelectListItem> LabelLayoutValues { get; set; }

    public int LabelFormat { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.LabelFormat")]
    public IList<SelectListItem> LabelFormatValues { get; set; }

    public int LabelResolution { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.LabelResolution")]
    public IList<SelectListItem> LabelResolutionValues { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.MarkShipmentAsShipped")]
    public bool MarkShipmentAsShipped { get; set; }

    /// <summary>
    /// The selection is a string, so it matches the Value of an entry in AvailableProducts
    /// directly, with no numeric conversion.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.DefaultProduct")]
    public string DefaultProduct { get; set; }
    public IList<SelectListItem> AvailableProducts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.DefaultSignature")]
    public bool DefaultSignature { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.DefaultSaturdayDelivery")]
    public bool DefaultSaturdayDelivery { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.DefaultAssurance")]
    public bool DefaultAssurance { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.DefaultFragile")]
    public bool DefaultFragile { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.DefaultManualProcessing")]
    public bool DefaultManualProcessing { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.DefaultPersonalDelivery")]
    public bool DefaultPersonalDelivery { get; set; }

    /// <summary>
    /// Like DefaultProduct, the selected instruction is kept as a string and matched against the
    /// Value of an AvailableDeliveryInstructions entry.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.DefaultDeliveryInstruction")]
    public string DefaultDeliveryInstruction { get; set; }
    public IList<SelectListItem> AvailableDeliveryInstructions { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.NotifyRecipientByEmail")]
    public bool NotifyRecipientByEmail { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.GasFrankingLicense")]
    public string GasFrankingLicense { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.SendReturnLabelByEmail")]
    public bool SendReturnLabelByEmail { get; set; }

    /// <summary>
    /// SelectListItem values are strings, so the posted option is converted to this int by binding.
    /// An option whose value is not a number fails that conversion.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ReturnLabelEmailAccountId")]
    public int ReturnLabelEmailAccountId { get; set; }
    public IList<SelectListItem> AvailableEmailAccounts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PickupPointsEnabled")]
    public bool PickupPointsEnabled { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PickupPointServices")]
    public string PickupPointServices { get; set; }

    /// <summary>
    /// The inclusive range allows between 1 and 30 pickup points. For example, 0 and 31 are both
    /// rejected during validation.
    /// </summary>
    [Range(1, 30)]
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PickupPointsMaxNumber")]
    public int PickupPointsMaxNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PickupPointFee")]
    public decimal PickupPointFee { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PickupPointFeeOverride")]
    public bool PickupPointFeeOverride { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PickupPointCountries")]
    public string PickupPointCountries { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PickupPointAllowSearch")]
    public bool PickupPointAllowSearch { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PickupPointAutoSelectNearest")]
    public bool PickupPointAutoSelectNearest { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.PickPostPointsPath")]
    public string PickPostPointsPath { get; set; }

    /// <summary>
    /// This flag has no label and is not one of the editable options. It describes a condition
    /// shown on the form.
    /// </summary>
    public bool ErrorPickupPointsPluginDisabled { get; set; }

    #region Rates
    /// <summary>
    /// The three rate-related objects are created in the constructor, so their sub-fields bind
    /// under prefixes such as NewRate and NewZone even when the form posts only part of them.
    /// </summary>
    public SwissPostRateModel NewRate { get; set; }

    public SwissPostZoneModel NewZone { get; set; }

    public SwissPostRatePivotListModel RatePivots { get; set; }

    /// <summary>
    /// The currency code sits beside the rate models and has no label or validation attribute.
    /// </summary>
    public string PrimaryStoreCurrencyCode { get; set; }
    #endregion

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.ConvertNonWesternChars")]
    public bool ConvertNonWesternChars { get; set; }

    /// <summary>
    /// The property name starts in lower case, and the resource key uses the same casing. Renaming
    /// one without the other breaks the label lookup.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Shipping.SwissPostShipping.StoreUrl")]
    public string StoreUrl { get; set; }

    /// <summary>
    /// These three flags, like ErrorPickupPointsPluginDisabled, have no labels and carry no
    /// validation attributes. Binding leaves each at false unless a matching form field is posted.
    /// </summary>
    public bool ErrorShippingOriginAddress { get; set; }

    public bool ErrorEstimateShippingCity { get; set; }

    public bool ErrorPrimaryCurrencyNotChf { get; set; }

    public LicenseStatus LicenseStatus { get; set; }

    /// <summary>
    /// The trial period end is held as text, not as a date, so any formatting must happen before it
    /// is assigned, and binding does no date parsing here.
    /// </summary>
    public string TrialPeriodEnd { get; set; }
}
#endregion
