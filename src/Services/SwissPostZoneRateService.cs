using System.Globalization;
using MelveVo.Plugin.Shipping.SwissPostShipping.Data;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Data;
using Nop.Services.Directory;
using System.Transactions;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

/// <summary>
/// SwissPost zone/rate service implementation
/// </summary>
public class SwissPostZoneRateService : ISwissPostZoneRateService
{
    #region Fields

    private readonly IRepository<SwissPostRate> _rateRepository;
    private readonly IRepository<SwissPostZone> _zoneRepository;
    private readonly ICountryService _countryService;
    private readonly IStaticCacheManager _staticCacheManager;

    #endregion

    #region Ctor

    public SwissPostZoneRateService(
        IRepository<SwissPostRate> rateRepository,
        IRepository<SwissPostZone> zoneRepository,
        ICountryService countryService,
        IStaticCacheManager staticCacheManager)
    {
        _rateRepository = rateRepository;
        _zoneRepository = zoneRepository;
        _countryService = countryService;
        _staticCacheManager = staticCacheManager;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Parses a comma-separated two-letter ISO country code list, keeping unique entries only.
    /// </summary>
    /// <param name="countryCodes">Raw value stored on a shipping method (e.g. "CH,LI")</param>
    /// <returns>Unique upper-case two-letter country codes (empty list = no country restriction)</returns>
    public static IList<string> ParseCountryCodes(string countryCodes)
    {
        return (countryCodes ?? string.Empty)
            .Split([',', ';', ' ', ':'], StringSplitOptions.RemoveEmptyEntries)
            .Select(code => code.Trim().ToUpperInvariant())
            .Where(code => code.Length == 2)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Checks whether a destination country is allowed by a method's country restriction
    /// </summary>
    /// <remarks>An empty allowed-country list means no restriction at all</remarks>
    public static bool IsCountryAllowed(string allowedCountries, string countryCode)
    {
        var allowed = ParseCountryCodes(allowedCountries);
        if (allowed.Count == 0)
            return true;

        return !string.IsNullOrWhiteSpace(countryCode) &&
               allowed.Contains(countryCode.Trim().ToUpperInvariant());
    }

    /// <summary>
    /// Normalizes a ZIP/postal code: trims, removes spaces and hyphens, upper-cases
    /// </summary>
    /// <remarks>
    /// A leading country prefix followed only by digits (e.g. "CH-8001") is removed as well.
    /// </remarks>
    public static string NormalizeZip(string zip)
    {
        if (string.IsNullOrWhiteSpace(zip))
            return string.Empty;

        var builder = new System.Text.StringBuilder(zip.Length);
        foreach (var c in zip)
        {
            if (char.IsWhiteSpace(c) || c == '-')
                continue;
            builder.Append(char.ToUpperInvariant(c));
        }

        var normalized = builder.ToString();
        foreach (var prefix in new[] { "GB", "UK", "CH" })
        {
            if (normalized.Length > prefix.Length &&
                normalized.StartsWith(prefix, StringComparison.Ordinal) &&
                normalized.Substring(prefix.Length).All(char.IsDigit))
            {
                return normalized.Substring(prefix.Length);
            }
        }

        return normalized;
    }

    /// <summary>
    /// Compares two normalized ZIP codes — numerically when both are plain numbers, otherwise ordinally
    /// </summary>
    public static int CompareZip(string a, string b)
    {
        if (long.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out var numA) &&
            long.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out var numB))
        {
            return numA.CompareTo(numB);
        }

        return string.CompareOrdinal(a, b);
    }

    /// <summary>
    /// Returns a value indicating whether a zone rule has a ZIP range
    /// </summary>
    public static bool HasZipRange(SwissPostZone rule)
    {
        return NormalizeZip(rule.ZipFrom).Length > 0 || NormalizeZip(rule.ZipTo).Length > 0;
    }

    /// <summary>
    /// Determines whether a normalized ZIP code falls within a zone rule's ZIP range (inclusive, numeric-aware)
    /// </summary>
    /// <remarks>
    /// A rule with empty bounds is a country-wide wildcard and matches every zip. A missing bound
    /// takes the value of the other one; codes and bounds are compared on their common prefix length.
    /// </remarks>
    private static bool IsZipMatch(SwissPostZone rule, string zip)
    {
        var from = NormalizeZip(rule.ZipFrom);
        var to = NormalizeZip(rule.ZipTo);
        if (from.Length == 0 && to.Length == 0)
            return true;

        if (zip.Length == 0)
            return false;

        var lengthOverrule = Math.Min(zip.Length, Math.Max(from.Length, to.Length));
        var zipOverrule = zip.Length > lengthOverrule
            ? zip.Substring(0, lengthOverrule)
            : zip;

        if (from.Length == 0)
            from = to;
        else if (to.Length == 0)
            to = from;

        if (from.Length > lengthOverrule)
            from = from.Substring(0, lengthOverrule);
        if (to.Length > lengthOverrule)
            to = to.Substring(0, lengthOverrule);

        return CompareZip(zipOverrule, from) >= 0 && CompareZip(zipOverrule, to) <= 0;
    }

    /// <summary>
    /// Gets the sort weight of a rate — per-kg rates sort after all weight bands
    /// </summary>
    private static decimal GetEffectiveWeight(SwissPostRate rate)
    {
        return rate.IsPerKg ? decimal.MaxValue : rate.Weight;
    }

    /// <summary>
    /// Normalizes a shipping product code for comparison and lookup
    /// </summary>
    private static string NormalizeProduct(string product)
    {
        return (product ?? string.Empty).Trim().ToUpperInvariant();
    }

    #endregion

    #region Zones

    /// <summary>
    /// Gets all zone rules (cached)
    /// </summary>
    public virtual async Task<IList<SwissPostZone>> GetAllZonesAsync()
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.SwissPostZone_All_CacheKey);

        return await _staticCacheManager.GetAsync(key, async () =>
        {
            var query = _zoneRepository.Table.OrderBy(rule => rule.Zone);

            return await query.ThenBy(rule => rule.DisplayOrder)
                .ThenBy(rule => rule.Id)
                .ToListAsync();
        });
    }

    /// <summary>
    /// Gets a map of zone number to the stored display name (first non-empty name wins)
    /// </summary>
    public virtual async Task<IDictionary<int, string>> GetZoneNamesAsync()
    {
        var names = new SortedDictionary<int, string>();
        var rules = await GetAllZonesAsync();

        foreach (var rule in rules)
        {
            var name = (rule.Name ?? string.Empty).Trim();
            if (!names.TryGetValue(rule.Zone, out var current) || (current.Length == 0 && name.Length > 0))
                names[rule.Zone] = name;
        }

        return names;
    }

    /// <summary>
    /// Gets a zone rule by identifier
    /// </summary>
    public virtual async Task<SwissPostZone> GetZoneByIdAsync(int zoneId)
    {
        if (zoneId == 0)
            return null;

        return await _zoneRepository.GetByIdAsync(zoneId);
    }

    /// <summary>
    /// Inserts a zone rule
    /// </summary>
    public virtual async Task InsertZoneAsync(SwissPostZone zone)
    {
        if (zone == null)
            throw new ArgumentNullException(nameof(zone));

        await _zoneRepository.InsertAsync(zone);
    }

    /// <summary>
    /// Updates a zone rule
    /// </summary>
    public virtual async Task UpdateZoneAsync(SwissPostZone zone)
    {
        if (zone == null)
            throw new ArgumentNullException(nameof(zone));

        await _zoneRepository.UpdateAsync(zone);
    }

    /// <summary>
    /// Deletes a zone rule
    /// </summary>
    public virtual async Task DeleteZoneAsync(SwissPostZone zone)
    {
        if (zone == null)
            throw new ArgumentNullException(nameof(zone));

        await _zoneRepository.DeleteAsync(zone);
    }

    /// <summary>
    /// Renames every zone rule row of a zone number
    /// </summary>
    /// <param name="zone">Zone number</param>
    /// <param name="name">New zone name (trimmed; empty clears the name)</param>
    public virtual async Task RenameZoneAsync(int zone, string name)
    {
        name = (name ?? string.Empty).Trim();

        var rules = (await GetAllZonesAsync())
            .Where(rule => rule.Zone == zone && !string.Equals((rule.Name ?? string.Empty).Trim(), name, StringComparison.Ordinal))
            .ToList();

        if (rules.Count == 0)
            return;

        foreach (var rule in rules)
            rule.Name = name;

        await _zoneRepository.UpdateAsync(rules);
    }

    /// <summary>
    /// Resolves the zone number for a destination country and ZIP code
    /// </summary>
    public virtual async Task<int?> ResolveZoneAsync(int countryId, string zipPostalCode)
    {
        if (countryId <= 0)
            return null;

        var zip = NormalizeZip(zipPostalCode);
        var rules = await GetAllZonesAsync();

        foreach (var group in new[] { countryId, 0 })
        {
            foreach (var rule in rules.Where(rule => rule.CountryId == group)
                .OrderBy(rule => HasZipRange(rule) ? 0 : 1)
                .ThenBy(rule => rule.DisplayOrder)
                .ThenBy(rule => rule.Id))
            {
                if (IsZipMatch(rule, zip))
                    return rule.Zone;
            }
        }

        return null;
    }

    #endregion

    #region Rates

    /// <summary>
    /// Gets all rates (cached)
    /// </summary>
    public virtual async Task<IList<SwissPostRate>> GetAllRatesAsync()
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.SwissPostRate_All_CacheKey);

        return await _staticCacheManager.GetAsync(key, async () =>
        {
            var rates = await _rateRepository.Table.ToListAsync();
            var productOrder = new[]
            {
                SwissPostShippingDefaults.ProductEconomy,
                SwissPostShippingDefaults.ProductPriority,
                SwissPostShippingDefaults.ProductInternational
            };

            return rates.OrderBy(rate =>
                {
                    var index = Array.IndexOf(productOrder, NormalizeProduct(rate.Product));
                    return index >= 0 ? index : int.MaxValue;
                })
                .ThenBy(rate => rate.Product)
                .ThenBy(rate => rate.Zone)
                .ThenBy(GetEffectiveWeight)
                .ThenBy(rate => rate.Id)
                .ToList();
        });
    }

    /// <summary>
    /// Gets a rate by identifier
    /// </summary>
    public virtual async Task<SwissPostRate> GetRateByIdAsync(int rateId)
    {
        if (rateId == 0)
            return null;

        return await _rateRepository.GetByIdAsync(rateId);
    }

    /// <summary>
    /// Gets an exact rate (product + zone + weight)
    /// </summary>
    public virtual async Task<SwissPostRate> GetRateAsync(string product, int zone, decimal weight)
    {
        if (weight < 0)
            weight = 0;

        var code = NormalizeProduct(product);

        return (await GetAllRatesAsync()).FirstOrDefault(rate =>
            NormalizeProduct(rate.Product) == code && rate.Zone == zone && rate.Weight == weight);
    }

    /// <summary>
    /// Inserts a rate
    /// </summary>
    public virtual async Task InsertRateAsync(SwissPostRate rate)
    {
        if (rate == null)
            throw new ArgumentNullException(nameof(rate));

        await _rateRepository.InsertAsync(rate);
    }

    /// <summary>
    /// Updates a rate
    /// </summary>
    public virtual async Task UpdateRateAsync(SwissPostRate rate)
    {
        if (rate == null)
            throw new ArgumentNullException(nameof(rate));

        await _rateRepository.UpdateAsync(rate);
    }

    /// <summary>
    /// Deletes a rate
    /// </summary>
    public virtual async Task DeleteRateAsync(SwissPostRate rate)
    {
        if (rate == null)
            throw new ArgumentNullException(nameof(rate));

        await _rateRepository.DeleteAsync(rate);
    }

    /// <summary>
    /// Replaces all rates atomically (transaction: wipe + bulk insert), then clears the rate cache
    /// </summary>
    public virtual async Task ReplaceRatesAsync(IList<SwissPostRate> rates, bool deleteExisting)
    {
        rates ??= new List<SwissPostRate>();

        using (var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
        {
            if (deleteExisting)
            {
                var existing = await _rateRepository.Table.ToListAsync();
                if (existing.Any())
                    await _rateRepository.DeleteAsync(existing, false);
            }

            if (rates.Any())
                await _rateRepository.InsertAsync(rates, false);

            transaction.Complete();
        }

        await _staticCacheManager.RemoveByPrefixAsync(ModelCacheEventConsumer.SwissPostRate_Pattern_PrefixCacheKey);
    }

    /// <summary>
    /// Finds the matching rate for a product, zone and weight
    /// </summary>
    /// <remarks>
    /// Picks the lightest non per-kg band that covers the weight; per-kg rates are the fallback
    /// for parcels above the heaviest band.
    /// </remarks>
    public virtual async Task<SwissPostRate> FindRateAsync(string product, int zone, decimal weight)
    {
        if (weight < 0)
            weight = 0;

        var code = NormalizeProduct(product);
        var rates = (await GetAllRatesAsync())
            .Where(rate => NormalizeProduct(rate.Product) == code && rate.Zone == zone)
            .ToList();

        var exact = rates
            .Where(rate => !rate.IsPerKg && weight <= rate.Weight)
            .OrderBy(rate => rate.Weight)
            .ThenBy(rate => rate.Id)
            .FirstOrDefault();

        if (exact != null)
            return exact;

        return rates
            .Where(rate => rate.IsPerKg)
            .OrderBy(rate => rate.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Gets the heaviest non-per-kg weight band for a product and zone
    /// </summary>
    public virtual async Task<SwissPostRate> GetHeaviestBandAsync(string product, int zone)
    {
        var code = NormalizeProduct(product);

        return (await GetAllRatesAsync())
            .Where(rate => NormalizeProduct(rate.Product) == code && rate.Zone == zone && !rate.IsPerKg)
            .OrderByDescending(rate => rate.Weight)
            .ThenBy(rate => rate.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Calculates the shipping fee for a rate and weight
    /// </summary>
    /// <remarks>
    /// Per-kg rates round a partial kilogram up to the whole kilogram, with at least one kilogram billed.
    /// </remarks>
    public virtual decimal CalculatePrice(SwissPostRate rate, decimal weight)
    {
        if (rate == null)
            throw new ArgumentNullException(nameof(rate));

        if (!rate.IsPerKg)
            return rate.Price;

        return rate.Price * Math.Max(Math.Ceiling(weight), decimal.One);
    }

    #endregion

    #region Install

    /// <summary>
    /// Installs the bundled Swiss Post zones and rates when both tables are empty
    /// </summary>
    /// <returns>True if defaults were installed; false if data already existed</returns>
    public virtual async Task<bool> InstallDefaultsAsync()
    {
        var anyData = await _zoneRepository.Table.AnyAsync();
        if (!anyData)
            anyData = await _rateRepository.Table.AnyAsync();

        if (anyData)
            return false;

        // Zone rules reference countries via CountryId (ISO code stored on the rule) — resolve the ids
        var countryIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var isoCode in SwissPostSeedData.Zones.Select(rule => rule.CountryCode).Where(code => !string.IsNullOrEmpty(code)).Distinct(StringComparer.OrdinalIgnoreCase))
            countryIds[isoCode] = (await _countryService.GetCountryByTwoLetterIsoCodeAsync(isoCode))?.Id ?? 0;

        var zones = SwissPostSeedData.CreateZones(isoCode => countryIds.TryGetValue(isoCode, out var id) ? id : 0);
        if (zones.Any())
            await _zoneRepository.InsertAsync(zones, false);

        await _rateRepository.InsertAsync(SwissPostSeedData.CreateRates(), false);

        await _staticCacheManager.RemoveByPrefixAsync(ModelCacheEventConsumer.SwissPostZone_Pattern_PrefixCacheKey);
        await _staticCacheManager.RemoveByPrefixAsync(ModelCacheEventConsumer.SwissPostRate_Pattern_PrefixCacheKey);

        return true;
    }

    #endregion
}
