/*
 * Contract for shipping zones and weight-based rates. It adds, changes, deletes and renames zones
 * by id. It finds the zone for a country and an optional postcode, and looks up rates by product,
 * zone and weight.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

public interface ISwissPostZoneRateService
{
    Task<IList<SwissPostZone>> GetAllZonesAsync();
    Task<IDictionary<int, string>> GetZoneNamesAsync();
    Task<SwissPostZone?> GetZoneByIdAsync(int zoneId);
    Task InsertZoneAsync(SwissPostZone zone);
    Task UpdateZoneAsync(SwissPostZone zone);
    Task DeleteZoneAsync(SwissPostZone zone);
    Task RenameZoneAsync(int zone, string name);
    /// <summary>
    /// The result is nullable, so callers must handle the case where no zone is found.
    /// </summary>
    Task<int?> ResolveZoneAsync(int countryId, string? zipPostalCode);
    Task<IList<SwissPostRate>> GetAllRatesAsync();
    Task<SwissPostRate?> GetRateByIdAsync(int rateId);
    Task<SwissPostRate?> GetRateAsync(string product, int zone, decimal weight);
    Task InsertRateAsync(SwissPostRate rate);
    Task UpdateRateAsync(SwissPostRate rate);
    Task DeleteRateAsync(SwissPostRate rate);
    Task ReplaceRatesAsync(IList<SwissPostRate> rates, bool deleteExisting);
    Task<SwissPostRate?> FindRateAsync(string product, int zone, decimal weight);
    /// <summary>
    /// Returns the heaviest weight band for a product and zone, or null.
    /// </summary>
    Task<SwissPostRate?> GetHeaviestBandAsync(string product, int zone);
    /// <summary>
    /// Synchronous; it needs a rate that has already been found, plus the weight.
    /// </summary>
    decimal CalculatePrice(SwissPostRate rate, decimal weight);
    Task<bool> InstallDefaultsAsync();
}
