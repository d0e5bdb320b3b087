using System.Globalization;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;

namespace MelveVo.Plugin.Shipping.SwissPostShipping;

/// <summary>
/// Represents plugin constants required for the Swiss Post Shipping plugin
/// </summary>
public class SwissPostShippingDefaults
{
    #region API Endpoints

    /// <summary>
    /// OAuth 2.0 access-token endpoint (client_credentials)
    /// </summary>
    public static string DefaultTokenUrl => "https://dmzuat.post.ch/OAuthServer/token";

    /// <summary>
    /// Base API gateway URL
    /// </summary>
    public static string DefaultApiBaseUrl => "https://dmzuat.post.ch/PCaaS/DataIntegrationService/v8";

    /// <summary>
    /// Parcel Pickup service access-point search path
    /// </summary>
    public static string DefaultPickPostPointsPath => "/PostLocationService.svc/GetPickPostPointsWithinRadius";

    /// <summary>
    /// Barcode service label-generation path
    /// </summary>
    public static string GenerateAddressLabelPath => "/barcode/v2/GenerateAddressLabel";

    /// <summary>
    /// Parcel Pickup service management path (in-progress pickups, notification dispatch)
    /// </summary>
    public static string PickPostPath => "/PickPostServices.svc/ActionOnPickPostEvents";

    #endregion

    #region OAuth Constants

    /// <summary>
    /// Scope required by the address-label (Barcode service) API
    /// </summary>
    public static string ScopeBarcode => "PCC_STD_SEND_CMP_V2";

    /// <summary>
    /// Scope required by the Parcel Pickup API
    /// </summary>
    public static string ScopePickPost => "PICKPOST_PLUGIN";

    #endregion

    #region Common

    /// <summary>
    /// The number of seconds the API calls wait for a response before timing out
    /// </summary>
    public static int RequestTimeout => 30;

    /// <summary>
    /// User-Agent header sent with API calls, identifying the plugin
    /// </summary>
    public static string UserAgent => "nopCommerce-SwissPostShipping-Plugin/1.0 (compatible; MelveVo)";

    /// <summary>
    /// The number of seconds an access token is cached before the expiry granted by the authorization server
    /// </summary>
    public static int TokenExpiryMarginSeconds => 30;

    /// <summary>
    /// Swiss Post tracking link; the parcel barcodes are joined by a percent sign
    /// </summary>
    public static string TrackingUrl => "https://service.post.ch/ekp-web/ui/entry/search/home/packetImmediately|hidden/packetvc/{0}";

    /// <summary>
    /// Currency code returned by the shipping rate calculation
    /// </summary>
    public static string SwissCurrencyCode => "CHF";

    #endregion

    #region Shipment Products

    /// <summary>
    /// Swiss Post product codes
    /// </summary>
    public const string ProductEconomy = "ECO";
    public const string ProductPriority = "PRI";
    public const string ProductInternational = "INT";

    #endregion

    #region Additional Services

    /// <summary>
    /// Franking service codes
    /// </summary>
    public static string ServiceGas => "GAS";
    public static string ServiceBulky => "BULKY";

    /// <summary>
    /// Additional service codes
    /// </summary>
    public static string ServiceSignature => "SIGNATURE";
    public static string ServiceSaturday => "SATURDAY";
    public static string ServiceAssurance => "ASSURANCE";
    public static string ServiceFragile => "FRAGILE";
    public static string ServiceManualProcessing => "HANDLING INSTRUCTIONS";
    public static string ServicePersonalDelivery => "DROP";

    /// <summary>
    /// Delivery instructions and their descriptions
    /// </summary>
    public static IDictionary<string, string> DeliveryInstructions => new Dictionary<string, string>
    {
        { "", "" },
        { "Weather-proof", "Place in a location protected from precipitation or dampness." },
        { "Garage", "Place in the garage, ensuring that it is protected from theft." },
        { "Neighbour", "Hand over to a named neighbour living at a specified address in the same building." },
        { "Other location", "Place in a location you specify." }
    };

    #endregion

    #region Pickup Post Points

    /// <summary>
    /// Parcel Pickup service codes
    /// </summary>
    public static string PickupServicePickPost => "PICKPOST";
    public static string PickupServiceMyPost24 => "MYPOST24";

    /// <summary>
    /// The Swiss Post notification service used to deliver the pickup information to the customer
    /// </summary>
    public static string NotificationServiceDeliveryInfo => "DELIVERY INFO";

    /// <summary>
    /// Locale resource key holding the name format of the checkout page
    /// </summary>
    public static string PickupOptionNameResourceKey => "MelveVo.Plugin.Shipping.SwissPost.PickupOptionName";

    /// <summary>
    /// Default name format of the checkout page
    /// </summary>
    public static string DefaultPickupOptionNameFormat => "My pickup options";

    /// <summary>
    /// Default names of the delivery options offering the selection of the pickup point
    /// </summary>
    public static string DefaultEconomyName => "Economy parcel to pickup point";
    public static string DefaultPriorityName => "Priority parcel to pickup point";
    public static string DefaultInternationalName => "international Priority parcel to pickup point";

    /// <summary>
    /// The maximum parcel weight in kilograms
    /// </summary>
    public static decimal MaxParcelWeightKg => 30;

    /// <summary>
    /// The minimum allowed weight of a parcel
    /// </summary>
    public static int MinParcelWeightGrams => 100;

    /// <summary>
    /// Only dimensions over 100 cm x 60 cm x 60 cm count as bulky
    /// </summary>
    public static decimal BulkyLengthCm => 100;
    public static decimal BulkyWidthCm => 60;

    /// <summary>
    /// Generic attribute keys in which the selected pickup point is stored
    /// </summary>
    public static string GenericAttributeReturnLabel => "SelectedShippingOption.ReturnLabel";
    public static string GenericAttributeShipmentProduct => "SelectedShippingOption.SwissPostProduct";
    public static string GenericAttributeShipmentBulky => "SelectedShippingOption.SwissPostBulky";
    public static string GenericAttributePickupPointId => "SelectedPickupPoint.Id";
    public static string GenericAttributePickupPointName => "SelectedPickupPoint.Name";
    public static string GenericAttributePickupPointService => "SelectedPickupPoint.SubType";
    public static string GenericAttributePickupPointZip => "SelectedPickupPoint.Zip";
    public static string GenericAttributePickupPointCity => "SelectedPickupPoint.City";
    public static string GenericAttributePickupUserId => "SelectedPickupPoint.UserId";
    public static string GenericAttributePickupUserVerified => "SelectedPickupPoint.UserVerified";
    public static string GenericAttributeSelectedPickupPoint => "SelectedPickupPoint";

    /// <summary>
    /// The maximum number of pickup point searches per minute (provider limit)
    /// </summary>
    public static int PickupPointSearchesPerMinute => 30;

    /// <summary>
    /// The number of minutes the pickup point search results are cached
    /// </summary>
    public static int PickupPointCacheMinutes => 10;

    /// <summary>
    /// The prefix of the pickup point cache keys
    /// </summary>
    public static string PickupPointsCacheKeyPrefix => "fns.swiss_post_shipping.pickup_points.";

    /// <summary>
    /// The maximum and default number of pickup points returned per search
    /// </summary>
    public static int MaxPickupPointsNumber => 30;
    public static int DefaultPickupPointsNumber => 10;

    #endregion

    #region Countries

    /// <summary>
    /// Countries the Parcel Pickup service operates in
    /// </summary>
    public static string[] DomesticCountries => new[] { "CH", "LI" };

    /// <summary>
    /// Determines whether the given two-letter ISO code belongs to a Parcel Pickup country
    /// </summary>
    public static bool IsDomesticCountry(string twoLetterIsoCode)
    {
        var code = (twoLetterIsoCode ?? string.Empty).Trim();

        return DomesticCountries.Any(country => country.Equals(code, StringComparison.OrdinalIgnoreCase));
    }

    #endregion

    #region Barcodes

    private static readonly Regex twentyDigitBarcode = new(@"^\d{20}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex internationalBarcode = new(@"^[A-Z]{2}[0-9]{9}[A-Z]{2}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Determines whether the given value is a human-readable parcel barcode: a domestic
    /// consignment number or an international service code
    /// </summary>
    public static bool IsValidTrackingNumber(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;

        var code = value.Trim();

        return twentyDigitBarcode.IsMatch(code) || internationalBarcode.IsMatch(code);
    }

    /// <summary>
    /// Formats a domestic consignment number in four blocks; other codes are left unchanged
    /// </summary>
    public static string FormatConsignmentNumber(string value)
    {
        var code = (value ?? string.Empty).Trim();

        if (!twentyDigitBarcode.IsMatch(code)) return code;

        return $"{code[..2]} {code[2..4]} {code[4..10]} {code[10..]}";
    }

    /// <summary>
    /// Builds the tracking page URL of the given parcel barcodes (comma/semicolon/space separated)
    /// </summary>
    public static string GetTrackingUrl(string trackingNumbers)
    {
        //the page supports a maximum of ten parcel barcodes
        var codes = (trackingNumbers ?? string.Empty)
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(FormatConsignmentNumber)
            .Where(code => code.Length > 0)
            .Take(10)
            .ToList();

        return string.Format(TrackingUrl, Uri.EscapeDataString(string.Join("%", codes)));
    }

    #endregion

    #region Label Generation

    /// <summary>
    /// Determines the file extension of the generated label
    /// </summary>
    public static string GetLabelExtension(LabelFormatType format)
    {
        return format switch
        {
            LabelFormatType.ZPL2 => "zpl",
            LabelFormatType.PNG => "png",
            _ => "pdf"
        };
    }

    /// <summary>
    /// Gets the label format code expected by the label-generation endpoint
    /// </summary>
    public static string GetLabelFormatCode(LabelFormatType format)
    {
        return format switch
        {
            LabelFormatType.ZPL2 => "ZPL2",
            LabelFormatType.PNG => "PNG",
            _ => "PDF"
        };
    }

    /// <summary>
    /// Gets the label layout code expected by the label-generation endpoint
    /// </summary>
    public static string GetLabelLayoutCode(LabelLayoutType layout)
    {
        return layout switch
        {
            LabelLayoutType.A7 => "A7",
            LabelLayoutType.A5 => "A5",
            _ => "A6"
        };
    }

    /// <summary>
    /// Gets the label resolution expected by the label-generation endpoint
    /// </summary>
    public static int GetLabelResolutionValue(LabelResolution resolution)
    {
        return resolution switch
        {
            LabelResolution.Dpi200 => 200,
            LabelResolution.Dpi600 => 600,
            _ => 300
        };
    }

    /// <summary>
    /// Determines the label language from the top-level language culture
    /// </summary>
    public static string GetLabelLanguage(string languageCulture)
    {
        var culture = (languageCulture ?? string.Empty).Trim();

        if (culture.Length >= 2)
        {
            culture = culture[..2].ToUpperInvariant();
        }

        return culture is "DE" or "FR" or "IT" ? culture : "EN";
    }

    #endregion

    #region Address Helpers

    /// <summary>
    /// Splits the street name and the house number at the end of the given address line, for example
    /// "Main Street 30a" becomes "Main Street" and "30a". Lines without a trailing house number
    /// are left as street name only
    /// </summary>
    public static (string Street, string HouseNumber) SplitStreet(string address1)
    {
        var line = (address1 ?? string.Empty).Trim();

        if (line.Length == 0) return (string.Empty, string.Empty);

        //locate the number block at the end of the line, a floor designation (a-z) may
        //directly follow the number
        var end = line.Length;

        if (char.IsAsciiLetter(line[end - 1])) end--;

        var block = end;

        while (end > 0 && char.IsDigit(line[end - 1])) end--;

        //no trailing number found, the street name only
        if (end == block) return (line, string.Empty);

        var start = end;

        while (end > 0 && (char.IsWhiteSpace(line[end - 1]) || line[end - 1] == ',')) end--;

        //a number without a separator before it is not split off
        if (end == start) return (line, string.Empty);

        return (line[..end].Trim().TrimEnd(','), line[start..]);
    }

    /// <summary>
    /// Determines whether the given address line is a post office box
    /// </summary>
    public static bool IsPostOfficeBox(string address1)
    {
        var line = (address1 ?? string.Empty).Trim();

        return line.StartsWith("P.O.", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("POB", StringComparison.OrdinalIgnoreCase)
            || line.StartsWith("PO Box", StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region Shipping Calculation Helpers

    /// <summary>
    /// Converts the given weight in kilograms into grams rounded up (at least the minimum allowed weight)
    /// </summary>
    public static int ToGrams(decimal weightKg)
    {
        var grams = Convert.ToInt32(Math.Ceiling(Math.Max(weightKg, 0) * 1000));

        return Math.Max(grams, MinParcelWeightGrams);
    }

    /// <summary>
    /// Determines whether the given parcel dimensions (in centimetres) count as bulky
    /// </summary>
    public static bool IsBulky(decimal length, decimal width, decimal height)
    {
        var sides = new[] { length, width, height }.OrderByDescending(side => side).ToArray();

        return sides[0] > BulkyLengthCm || sides[1] > BulkyWidthCm || sides[2] > BulkyWidthCm;
    }

    /// <summary>
    /// Rounds the given Swiss franc amount to multiples of five rappen
    /// </summary>
    public static decimal RoundToFiveRappen(decimal amount)
    {
        return Math.Round(amount * 20, MidpointRounding.AwayFromZero) / 20;
    }

    #endregion

    #region Pickup Point Helpers

    /// <summary>
    /// Parses the configured pickup point delivery options, for example "PICKPOST, MYPOST24"
    /// </summary>
    public static IList<string> ParsePickupServices(string services)
    {
        var codes = (services ?? string.Empty)
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(service => service.Trim().ToUpperInvariant())
            .Where(service => service == PickupServicePickPost || service == PickupServiceMyPost24)
            .Distinct()
            .ToList();

        return codes.Any() ? codes : new List<string> { PickupServicePickPost, PickupServiceMyPost24 };
    }

    /// <summary>
    /// Builds the second line of the delivery address, for example "Parcel shop 123456" or
    /// "Post Office 123456"
    /// </summary>
    public static string GetPickupName2(string service, string userId)
    {
        var prefix = string.Equals(service, PickupServiceMyPost24, StringComparison.OrdinalIgnoreCase)
            ? "Parcel shop"
            : "Post Office";

        return $"{prefix} {(userId ?? string.Empty).Trim()}".Trim();
    }

    /// <summary>
    /// Formats the given number the way the API expects, without a thousands separator, with a
    /// dot as the decimal separator and an integer part of at least one digit, for example
    /// "47.7" and not "47,7" or "47.70"
    /// </summary>
    public static string FormatNumber(decimal value)
    {
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    #endregion

    #region Plug-in Constants

    /// <summary>
    /// Prefix of the plug-in's admin locale resources
    /// </summary>
    public static string LocalesPrefix => "Admin.MelveVo.Plugin.Shipping.SwissPostShipping.";

    /// <summary>
    /// Locale resources of the credential test on the configuration page
    /// </summary>
    public static class Locales
    {
        public const string Label_CredentialsValidated = "Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Credentials.Validated";
        public const string Label_PickupPointsValidated = "Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Credentials.PickupPointsValidated";
        public const string Label_PickupPointsNone = "Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Credentials.PickupPointsNone";
        public const string Label_CredentialsValidationFailed = "Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Credentials.Failed";
    }

    /// <summary>
    /// Locale resources of the return label e-mail
    /// </summary>
    public static class ResourcePaths
    {
        public const string ReturnLabelEmailSubject = "Plugins.Shipping.SwissPostShipping.Messages.ReturnLabel.Subject";
        public const string ReturnLabelEmailBody = "Plugins.Shipping.SwissPostShipping.Messages.ReturnLabel.Body";
    }

    /// <summary>
    /// Locale resources of the measure checks
    /// </summary>
    public static string UnknownMeasureWeightResourceKey => "Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Errors.UnknownMeasureWeight";
    public static string UnknownMeasureDimensionResourceKey => "Admin.MelveVo.Plugin.Shipping.SwissPostShipping.Errors.UnknownMeasureDimension";

    /// <summary>
    /// Log messages of the packing
    /// </summary>
    public static string WarningPackageMissingDimensionsFormat => "Product '{0}' has no dimensions or weight: no package was made for it.";
    public static string WarningNoPackagesCreated => "No packages could be made from the cart.";

    /// <summary>
    /// System keyword of the kilogram weight measure
    /// </summary>
    public static string MeasureWeightSystemKeywordKg => "kg";

    /// <summary>
    /// Generic attribute of a product holding its stock per warehouse
    /// </summary>
    public static string ProductMultipleWarehousesStockByProductAttribute => "SwissPostShipping.StockByWarehouse";

    /// <summary>
    /// The placeholder of the option name in the pickup option name format
    /// </summary>
    public static string PickupOptionFormatToken => "{0}";

    /// <summary>
    /// Separators of the country and pickup service lists shown on the configuration page
    /// </summary>
    public static string CountryCodeSeparator => ",";
    public static string PickupServiceSeparatorDisplay => ", ";

    /// <summary>
    /// The end every API base URL has
    /// </summary>
    public static string UrlTrailingSlash => "/";

    /// <summary>
    /// Two-letter ISO code of the default (origin) country
    /// </summary>
    public static string DefaultCountryCode => "CH";
    public static string CountryCodeSwitzerland => "CH";

    /// <summary>
    /// Payment methods whose pending orders may be shipped
    /// </summary>
    public static string CashOnDeliveryPaymentName => "Payments.CashOnDelivery";
    public static string COCPaymentName => "Payments.CashOnCollection";
    public static string DirectDebit => "Payments.DirectDebit";

    /// <summary>
    /// Folders (virtual paths) of the label files
    /// </summary>
    public static string ShippingLabelsPath => "~/App_Data/SwissPostShipping/ShippingLabels";
    public static string ReturnLabelsPath => "~/App_Data/SwissPostShipping/ReturnLabels";

    /// <summary>
    /// The label prints the recipient's address only
    /// </summary>
    public static string PrintAddressesOnlyRecipient => "ONLY_RECIPIENT";

    #endregion
}
