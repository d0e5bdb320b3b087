/*
 * Turns cart items into parcels, prices them against zone rate tables, writes returned label
 * images to disk and fetches cached pickup points. CalculatePackagesAsync picks a packing strategy
 * and then clamps each parcel's weight. CalculateRateAsync sums a price per parcel, using the
 * heaviest band plus a surcharge for bulky parcels. SaveLabelsAsync takes the base64 label strings
 * returned for one ident code and writes one file per non-blank label. Pickup point queries are
 * cached under a key built from the query, the hashed client id and the hashed street.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.API;
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Shipping.Tracking;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using XmlReader = System.Xml.XmlReader;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

public partial class SwissPostClient : ISwissPostClient
{
    #region Rates



    public async Task<IList<NopShipmentPackage>> CalculatePackagesAsync(
        IList<GetShippingOptionRequest.PackageItem> packageItems,
        Customer customer,
        PackingType packingType,
        string checkoutAttributesXml = null)
    {
        // Any packing type other than the two named ones packs the whole order as one shipment.
        var packages = packingType switch
        {
            PackingType.PackByVolume => await GetPackageAsync(packageItems, customer, checkoutAttributesXml),
            PackingType.PackByOneItemPerPackage => await GetShipmentPackagesByOnePackageItemPerPackageAsync(packageItems, customer, checkoutAttributesXml),
            _ => await GetShipmentPackageByWholeOrderAsync(packageItems, customer, checkoutAttributesXml)
        };

        // Clamping happens after packing, so the output of every strategy passes through the same
        // weight limits in ClampParcelWeightKg.
        foreach (var package in packages)
            package.Weight = ClampParcelWeightKg(package.Weight);

        if (showDebugInfo)
        {
            var summary = new StringBuilder();
            summary.AppendLine("Calculated shipment packages:");
            summary.AppendLine($"- Source items: {packageItems.Count}, packages: {packages.Count}");

            foreach (var package in packages)
            {
                summary.AppendLine(
                    $"  package {package.Width}x{package.Length}x{package.Height} cm, {package.Weight} kg, bulky={SwissPostShippingDefaults.IsBulky(package.Length, package.Width, package.Height)}");
            }

            await LogMessageAsync(summary.ToString());
        }

        // ToList hands callers a new list, separate from the one the strategy returned.
        return packages.ToList();
    }



    /// <summary>
    /// Sums one price per parcel for the product and zone. The returned flag turns true once any
    /// bulky parcel is seen. For example, two normal parcels priced 9.00 and 12.00 give (21.00,
    /// false).
    /// </summary>
    public async Task<(decimal? Price, bool HeaviestBand)> CalculateRateAsync(
        IList<NopShipmentPackage> packages,
        string productCode,
        int zone)
    {
        var total = 0m;
        var heaviestBand = false;
        foreach (var package in packages)
        {
            if (SwissPostShippingDefaults.IsBulky(package.Length, package.Width, package.Height))
            {
                heaviestBand = true;
                var heaviestBandLimit = await _zoneRateService.GetHeaviestBandAsync(productCode, zone);
                // A bulky parcel costs the flat heaviest-band price only when a band exists and
                // the parcel's weight is within that band's limit. Otherwise it falls back to the
                // regular weight-based rate.
                if (heaviestBandLimit != null && package.Weight <= heaviestBandLimit.Weight)
                {
                    total += heaviestBandLimit.Price;
                }
                else
                {
                    var heaviestBandRate = await _zoneRateService.FindRateAsync(productCode, zone, package.Weight);

                    if (heaviestBandRate == null)
                    {
                        // A missing rate for any parcel voids the whole quote. A null price is
                        // returned instead of a partial total, along with the flag as it stood at
                        // that point.
                        return (null, heaviestBand);
                    }

                    total += _zoneRateService.CalculatePrice(heaviestBandRate, package.Weight);
                }

                // The bulky surcharge is added on top of the band or rate price, and it differs
                // between domestic and international product codes.
                var surcharge = SwissPostProducts.IsDomestic(productCode)
                    ? _swissPostShippingSettings.BulkyGoodsSurchargeDomestic
                    : _swissPostShippingSettings.BulkyGoodsSurchargeInternational;
                total += surcharge;
            }
            else
            {
                var rate = await _zoneRateService.FindRateAsync(productCode, zone, package.Weight);
                if (rate == null)
                {
                    return (null, heaviestBand);
                }

                total += _zoneRateService.CalculatePrice(rate, package.Weight);
            }
        }

        return (total, heaviestBand);
    }



    #endregion Rates



    #region Labels



    /// <summary>
    /// Throws before any file is written when every label is blank or the ident code fails
    /// validation. Otherwise it writes each non-blank label as
    /// &lt;identCode&gt;_&lt;typeCode&gt;.&lt;ext&gt;, and later labels get a 1-based counter. For
    /// example, typeCode "label" gives X_label, X_label2, X_label3.
    /// </summary>
    public async Task<IList<string>> SaveLabelsAsync(string identCode, IList<string> labels, string folder, string typeCode)
    {
        if (labels == null || !labels.Any(label => !string.IsNullOrWhiteSpace(label)))
        {
            throw new NopException("SwissPost returned empty label content");
        }

        if (!SwissPostShippingDefaults.IsValidTrackingNumber(identCode))
        {
            throw new NopException($"SwissPost returned an invalid tracking identifier: {identCode}");
        }

        var extension = SwissPostShippingDefaults.GetLabelExtension(_swissPostShippingSettings.LabelFormat);
        var savedPaths = new List<string>();

        // The index counts only non-blank labels, because blank ones are filtered out before the
        // loop.
        var labelIndex = 0;
        foreach (var label in labels.Where(label => !string.IsNullOrWhiteSpace(label)))
        {
            var base64 = label.Trim();
            var embeddedPrefix = "base64,";
            var embeddedPrefixIndex = base64.IndexOf(embeddedPrefix, StringComparison.OrdinalIgnoreCase);
            // Strips a data-URI header such as "data:...;base64," so that only the payload reaches
            // FromBase64String. A string without that header is decoded as it is, and text that is
            // not valid base64 throws FormatException.
            if (base64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && embeddedPrefixIndex > 0)
            {
                base64 = base64[(embeddedPrefixIndex + embeddedPrefix.Length)..];
            }

            var labelBytes = Convert.FromBase64String(base64);
            var typeCodeSuffix = labelIndex == 0 ? typeCode : $"{typeCode}{labelIndex + 1}";
            var path = _fileProvider.Combine(folder, $"{identCode.Trim()}_{typeCodeSuffix}.{extension}");
            await _fileProvider.WriteAllBytesAsync(path, labelBytes);
            savedPaths.Add(path);
            labelIndex++;
        }

        return savedPaths;
    }

    #endregion Labels

    #region Pickup points

    public async Task<IList<SwissPostPickupPoint>> GetPickupPointsAsync(
        string countryCode,
        string postalCode,
        string city,
        string street,
        string service,
        int maxResults)
    {
        // The hashed client id keeps cached results apart per configured account. Country, postal
        // code and city are upper-cased, so case variants share one entry. The street is hashed
        // rather than stored as it is.
        var cacheKey = new CacheKey(
            string.Join(
                ":",
                SwissPostShippingDefaults.PickupPointsCacheKeyPrefix,
                GetHash(_swissPostShippingSettings.ClientId),
                (countryCode ?? string.Empty).ToUpperInvariant(),
                (postalCode ?? string.Empty).ToUpperInvariant(),
                (city ?? string.Empty).ToUpperInvariant(),
                GetHash(street),
                service,
                maxResults.ToString(CultureInfo.InvariantCulture)))
        {
            CacheTime = SwissPostShippingDefaults.PickupPointCacheMinutes
        };

        return await StaticCacheManager.GetAsync(cacheKey, async () => await GetPickupPointsInternalAsync(
            countryCode,
            postalCode,
            city,
            street,
            service,
            maxResults));
    }
    private async Task<IList<SwissPostPickupPoint>> GetPickupPointsInternalAsync(
        string countryCode,
        string postalCode,
        string city,
        string street,
        string service,
        int maxResults)
    {
        var request = BuildLocationPointsRequest(countryCode, postalCode, city, street, service);
        // The PickPost client is built inside the callback, so it uses the access token supplied
        // by GetTrackingAccessTokenResultAsync. ConvertPoints then maps the response using the
        // service and maxResults.
        var points = await GetTrackingAccessTokenResultAsync(_swissPostShippingSettings,
            token => new SwissPostPickPostClient(CreateHttpClient(), _swissPostShippingSettings, token).GetPointsAsync(request));

        return ConvertPoints(points, service, maxResults);
    }
    #endregion Pickup points
}
