/*
 * Resolves per-product display texts from localized plug-in settings and works out the parcels for
 * volume-based packing. Item dimensions come from the shipping service and pass through
 * ConvertDimensionAsync. The order weight is converted to kilograms, and the parcel count is
 * whichever is larger of what volume and weight demand. Title and name lookups fall back to the
 * raw setting when localization throws, and names fall back further to built-in defaults.
 */
using System.Linq.Expressions;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

/// <summary>
/// Represents a Swiss Post client
/// </summary>
public partial class SwissPostClient : ISwissPostClient
{
    #region Methods

    private async Task<(decimal, decimal, decimal)> GetItemDimensionsAsync(
        ShoppingCartItem item,
        Product product)
    {
        // Measures a single unit by passing a one-element package list with quantity 1.
        return await GetPackageDimensionsAsync([new(item, product, 1)]);
    }

    private async Task<string?> GetLocalizedSettingValueAsync(
        Expression<Func<SwissPostShippingSettings, string>> keySelector,
        int? languageId)
    {
        try
        {
            int currentLanguageId = languageId ??
                (await WorkContext.GetWorkingLanguageAsync()).Id;
            // Uses the caller's language, or the current working language when none is given. The
            // last argument, 0, is passed as the store id.
            return await _localizationService.GetLocalizedSettingAsync(
                _swissPostShippingSettings,
                keySelector,
                currentLanguageId,
                0);
        }
        catch
        {
            // Any exception while resolving the language or the localized value falls back to
            // reading the property straight from the settings object.
            return keySelector.Compile().Invoke(_swissPostShippingSettings);
        }
    }

    /// <returns>A task that contains the title</returns>
    public async Task<string?> GetCustomTitleAsync(
        string productCode,
        int? languageId)
    {
        // Priority and International codes have their own settings. Any other code, null included,
        // reads the Economy description.
        string? value = productCode switch
        {
            SwissPostShippingDefaults.ProductPriority =>
                await GetLocalizedSettingValueAsync(a => a.PriorityDescription, languageId),
            SwissPostShippingDefaults.ProductInternational =>
                await GetLocalizedSettingValueAsync(a => a.InternationalDescription, languageId),
            _ =>
                await GetLocalizedSettingValueAsync(a => a.EconomyDescription, languageId)
        };
        // A blank title is returned as null rather than as an empty string.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <returns>A task that contains the title</returns>
    public async Task<string> GetProductNameAsync(
        string productCode,
        int? languageId)
    {
        string? value = productCode switch
        {
            SwissPostShippingDefaults.ProductPriority =>
                await GetLocalizedSettingValueAsync(a => a.PriorityName, languageId),
            SwissPostShippingDefaults.ProductInternational =>
                await GetLocalizedSettingValueAsync(a => a.InternationalName, languageId),
            _ =>
                await GetLocalizedSettingValueAsync(a => a.EconomyName, languageId)
        };
        // A blank localized name falls back to the built-in default name for the same product
        // group.
        return string.IsNullOrWhiteSpace(value)
            ? productCode switch
            {
                SwissPostShippingDefaults.ProductPriority =>
                    SwissPostShippingDefaults.DefaultPriorityName,
                SwissPostShippingDefaults.ProductInternational =>
                    SwissPostShippingDefaults.DefaultInternationalName,
                _ => SwissPostShippingDefaults.DefaultEconomyName
            }
            : value.Trim();
    }

    /// <returns>A task that contains the packages</returns>
    public async Task<IList<NopShipmentPackage>> GetPackageAsync(
        IList<GetShippingOptionRequest.PackageItem> packageItems,
        Customer customer,
        string checkoutAttributesXml)
    {
        int packagesByVolume = 1;
        decimal width;
        decimal length;
        decimal height;
        // A single item with quantity one keeps its own dimensions and needs one package by
        // volume.
        if (packageItems.Count == 1 && packageItems.FirstOrDefault()?.GetQuantity() == 1)
        {
            var packageItem = packageItems.First();
            (width, length, height) = await GetItemDimensionsAsync(packageItem.ShoppingCartItem, packageItem.Product);
        }
        else
        {
            int size = 0;
            var totalVolume = decimal.Zero;
            foreach (var packageItem in packageItems)
            {
                var (itemWidth, itemLength, itemHeight) = await GetItemDimensionsAsync(packageItem.ShoppingCartItem, packageItem.Product);
                totalVolume += packageItem.GetQuantity() * itemWidth * itemLength * itemHeight;
            }
            if (totalVolume > decimal.Zero)
            {
                var packageVolume = _swissPostShippingSettings.PackingPackageVolume > 0
                    ? _swissPostShippingSettings.PackingPackageVolume
                    : 125000;
                // The configured volume, or 125000 when unset, is reduced to the largest whole
                // cube that fits. 125000 gives side 50 and stays 125000, while 100000 gives side
                // 46 and a usable 97336.
                size = Convert.ToInt32(Math.Floor(
                    Math.Pow(Convert.ToDouble(packageVolume), 1.0 / 3.0)));
                packageVolume = size * size * size;
                // For example, a total volume of 300000 with 125000 per package gives Ceiling(2.4)
                // = 3 packages.
                packagesByVolume = Convert.ToInt32(Math.Ceiling(totalVolume / packageVolume));
            }
            // With no measurable volume the size stays 0, so the packages get 1x1x1 dimensions and
            // the count comes from weight alone.
            height = length = width = Math.Max(size, 1);
        }
        decimal weight = await ConvertWeightToKgAsync(await GetShippingOptionAsync(packageItems, customer, checkoutAttributesXml));
        // A weight of 2.5 times MaxParcelWeightKg gives Ceiling(2.5) = 3 packages. Weights up to
        // the limit give 1.
        int packagesByWeight = weight > MaxParcelWeightKg ? Convert.ToInt32(Math.Ceiling(weight / MaxParcelWeightKg)) : 1;
        int packageCount = Math.Max(Math.Max(packagesByVolume, packagesByWeight), 1);
        return CreateUnpackedPackages(
            packageCount,
            width,
            length,
            height,
            Math.Max(Math.Ceiling(weight / packageCount * 10m) / 10m,
                1m / 10));
    }

    /// <returns>A task that contains the dimensions</returns>
    private async Task<(decimal, decimal, decimal)> GetPackageDimensionsAsync(
        IList<GetShippingOptionRequest.PackageItem> items)
    {
        var (width, length, height) = await _shippingService.GetDimensionsAsync(items, true);
        var convertedWidth = await ConvertDimensionAsync(width);
        var convertedLength = await ConvertDimensionAsync(length);
        var convertedHeight = await ConvertDimensionAsync(height);
        return (convertedWidth, convertedLength, convertedHeight);
    }

    #endregion
}
