/*
 * Holds the default zone rules and rate rows as plain records and turns them into zone and rate
 * entities at installation. Country codes are resolved to the store's country ids by a function
 * the caller supplies. Rules whose country cannot be resolved are dropped, while rates are always
 * created in full.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Data;

/// <summary>
/// The default zones and rates installed with the plug-in (CHF, kg bands).
/// </summary>
public static class SwissPostSeedData
{
    /// <summary>
    /// A null CountryCode makes a rule that applies to any country; null ZIP bounds mean the rule
    /// has no ZIP range.
    /// </summary>
    public record ZoneRule(int Zone, string Name, string Description, string CountryCode, string ZipFrom, string ZipTo, int DisplayOrder);

    public record RateRow(string Product, int Zone, decimal Weight, decimal Price, bool IsPerKg = false);

    /// <summary>
    /// Several rules share one zone number: zone 1 covers CH and LI, zone 2 covers four countries,
    /// and zone 3, with no country, covers everything else.
    /// </summary>
    public static IReadOnlyList<ZoneRule> Zones { get; } =
    [
        new(1, "Switzerland", "Domestic parcels", "CH", null, null, 0),
        new(1, "Switzerland", "Domestic parcels", "LI", null, null, 1),
        new(2, "Neighbouring countries", "DE, FR, AT, IT", "DE", null, null, 0),
        new(2, "Neighbouring countries", "DE, FR, AT, IT", "FR", null, null, 1),
        new(2, "Neighbouring countries", "DE, FR, AT, IT", "AT", null, null, 2),
        new(2, "Neighbouring countries", "DE, FR, AT, IT", "IT", null, null, 3),
        new(3, "Rest of the world", "Every other country", null, null, null, 0)
    ];

    /// <summary>
    /// The last row has IsPerKg set, so its 6.50 counts per started kg rather than as the price of
    /// a band up to its weight.
    /// </summary>
    public static IReadOnlyList<RateRow> Rates { get; } =
    [
        new(SwissPostShippingDefaults.ProductEconomy, 1, 2m, 8.50m),
        new(SwissPostShippingDefaults.ProductEconomy, 1, 10m, 10.70m),
        new(SwissPostShippingDefaults.ProductEconomy, 1, 30m, 23.00m),
        new(SwissPostShippingDefaults.ProductPriority, 1, 2m, 10.50m),
        new(SwissPostShippingDefaults.ProductPriority, 1, 10m, 13.70m),
        new(SwissPostShippingDefaults.ProductPriority, 1, 30m, 29.00m),
        new(SwissPostShippingDefaults.ProductInternational, 2, 2m, 37.00m),
        new(SwissPostShippingDefaults.ProductInternational, 2, 10m, 58.00m),
        new(SwissPostShippingDefaults.ProductInternational, 2, 30m, 95.00m),
        new(SwissPostShippingDefaults.ProductInternational, 3, 2m, 45.00m),
        new(SwissPostShippingDefaults.ProductInternational, 3, 10m, 80.00m),
        new(SwissPostShippingDefaults.ProductInternational, 3, 0m, 6.50m, true)
    ];

    /// <summary>
    /// Creates the zone rules; a rule for a country the store doesn't have is left out (CountryId 0 would mean any country).
    /// </summary>
    public static IList<SwissPostZone> CreateZones(Func<string, int> countryIdOf)
        => Zones
            .Select(rule => (rule, countryId: string.IsNullOrEmpty(rule.CountryCode) ? 0 : countryIdOf(rule.CountryCode)))
            .Where(pair => string.IsNullOrEmpty(pair.rule.CountryCode) || pair.countryId > 0)
            .Select(pair => new SwissPostZone
            {
                Zone = pair.rule.Zone,
                Name = pair.rule.Name,
                Description = pair.rule.Description,
                CountryId = pair.countryId,
                ZipFrom = pair.rule.ZipFrom,
                ZipTo = pair.rule.ZipTo,
                DisplayOrder = pair.rule.DisplayOrder
            })
            .ToList();

    /// <summary>
    /// Maps each row one to one with no filtering, so rates can exist for a zone whose rules were
    /// all left out by CreateZones.
    /// </summary>
    public static IList<SwissPostRate> CreateRates()
        => Rates.Select(row => new SwissPostRate
        {
            Product = row.Product,
            Zone = row.Zone,
            Weight = row.Weight,
            Price = row.Price,
            IsPerKg = row.IsPerKg
        }).ToList();
}
