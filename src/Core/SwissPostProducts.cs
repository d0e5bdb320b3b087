using System;
using System.Collections.Generic;
using System.Linq;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Core;

/// <summary>
/// Defines internal Swiss Post product codes and service mappings.
/// </summary>
public static class SwissPostProducts
{
    /// <summary>
    /// Gets all supported product codes and their default names.
    /// </summary>
    /// <returns>Product code and display name mapping.</returns>
    public static Dictionary<string, string> AllProducts =>
        new()
        {
            [SwissPostShippingDefaults.ProductEconomy] = "Economy (SICURA)",
            [SwissPostShippingDefaults.ProductPriority] = "PRIORITY",
            [SwissPostShippingDefaults.ProductInternational] = "PRIORITY|ECONOMY"
        };

    /// <summary>
    /// Gets supported checkout courier services.
    /// </summary>
    /// <returns>Carrier service key and suffix mapping.</returns>
    public static Dictionary<string, string> CarrierServices =>
        new()
        {
            [SwissPostShippingDefaults.ProductEconomy] = "EPA",
            [SwissPostShippingDefaults.ProductPriority] = "PUP"
        };

    /// <summary>
    /// Gets supported return label service mappings.
    /// </summary>
    /// <returns>Return service key and carrier service mapping.</returns>
    public static Dictionary<string, string> ReturnServices =>
        new()
        {
            [SwissPostShippingDefaults.ProductEconomy] = "ECO",
            [SwissPostShippingDefaults.ProductPriority] = "PPP"
        };

    /// <summary>
    /// Normalizes a method identifier to a supported product code.
    /// </summary>
    /// <param name="productCode">Raw method identifier.</param>
    /// <returns>A supported product code or <c>null</c>.</returns>
    public static string NormalizeProduct(string productCode)
    {
        var normalized = (productCode ?? string.Empty).Trim().ToUpperInvariant();
        return AllProducts.ContainsKey(normalized) ? normalized : null;
    }

    /// <summary>
    /// Normalizes a method identifier to a shipping label product code.
    /// </summary>
    /// <param name="productCode">Raw method identifier.</param>
    /// <returns>A label product code.</returns>
    public static string NormalizeLabelProduct(string productCode)
    {
        return (productCode ?? string.Empty).Trim().ToUpperInvariant() == SwissPostShippingDefaults.ProductPriority
            ? SwissPostShippingDefaults.ProductPriority
            : SwissPostShippingDefaults.ProductEconomy;
    }

    /// <summary>
    /// Determines whether a product code belongs to the domestic network.
    /// </summary>
    /// <param name="productCode">Raw method identifier.</param>
    /// <returns><c>true</c> when the product is domestic; otherwise, <c>false</c>.</returns>
    public static bool IsDomestic(string productCode)
    {
        return CarrierServices.ContainsKey((productCode ?? string.Empty).Trim().ToUpperInvariant());
    }

    /// <summary>
    /// Gets a friendly display label for a product code.
    /// </summary>
    /// <param name="productCode">Raw method identifier.</param>
    /// <returns>A display name or the normalized code.</returns>
    public static string GetDisplayName(string productCode)
    {
        var normalized = (productCode ?? string.Empty).Trim().ToUpperInvariant();
        return AllProducts.TryGetValue(normalized, out var name) ? name : normalized;
    }

    /// <summary>
    /// Builds the Swiss Post PRZL list from customer and order options.
    /// </summary>
    /// <param name="productCode">Shipping method identifier.</param>
    /// <param name="isBulky">Whether the package is large-volume.</param>
    /// <param name="signature">Whether signature is requested.</param>
    /// <param name="saturday">Whether Saturday delivery is requested.</param>
    /// <param name="assurance">Whether money assurance is requested.</param>
    /// <param name="fragile">Whether the contents are breakable.</param>
    /// <param name="manualProcessing">Whether manual processing is requested.</param>
    /// <param name="personalDelivery">Whether personal delivery is requested.</param>
    /// <param name="deliveryInstruction">Dropping instruction code.</param>
    /// <returns>Ordered unique PRZL codes.</returns>
    public static IList<string> BuildPrzl(
        string productCode,
        bool isBulky,
        bool signature,
        bool saturday,
        bool assurance,
        bool fragile,
        bool manualProcessing,
        bool personalDelivery,
        string deliveryInstruction)
    {
        var codes = new List<string> { NormalizeLabelProduct(productCode) };

        if (isBulky)
            codes.Add(SwissPostShippingDefaults.ServiceBulky);
        if (signature)
            codes.Add(SwissPostShippingDefaults.ServiceSignature);
        if (saturday)
            codes.Add(SwissPostShippingDefaults.ServiceSaturday);
        if (assurance)
            codes.Add(SwissPostShippingDefaults.ServiceAssurance);
        if (fragile)
            codes.Add(SwissPostShippingDefaults.ServiceFragile);
        if (manualProcessing)
            codes.Add(SwissPostShippingDefaults.ServiceManualProcessing);
        if (personalDelivery)
            codes.Add(SwissPostShippingDefaults.ServicePersonalDelivery);

        var normalizedInstruction = (deliveryInstruction ?? string.Empty).Trim().ToUpperInvariant();
        if (normalizedInstruction.Length > 0 &&
            SwissPostShippingDefaults.DeliveryInstructions.ContainsKey(normalizedInstruction))
        {
            codes.Add(normalizedInstruction);
        }

        return codes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Builds PRZL codes for a return label.
    /// </summary>
    /// <param name="productCode">Return method identifier.</param>
    /// <param name="isBulky">Whether the package is large-volume.</param>
    /// <returns>PRZL codes for the return label.</returns>
    public static IList<string> BuildReturnPrzl(string productCode, bool isBulky)
    {
        var codes = new List<string>
        {
            SwissPostShippingDefaults.ServiceGas,
            NormalizeLabelProduct(productCode)
        };

        if (isBulky)
            codes.Add(SwissPostShippingDefaults.ServiceBulky);

        return codes;
    }
}
