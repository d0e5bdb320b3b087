/*
 * Describes the pickup points returned by a search and the one a customer picked. The chosen point
 * is stored as a JSON string and read back.
 */
using System.Globalization;
using System.Text.Json;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Domain;

/// <summary>
/// A pickup point (PickPost or My Post 24) as returned by the pickup-point search.
/// </summary>
public class SwissPostPickupPoint
{
    /// <summary>
    /// Joins the two parts, so Service "PickPost" with PpNumber "123" gives "PickPost-123".
    /// </summary>
    public string Id => $"{Service}-{PpNumber}";
    public string PpNumber { get; set; }
    public string Service { get; set; }
    public string Name { get; set; }
    public string Street { get; set; }
    public string Zip { get; set; }
    public string City { get; set; }
    public string Hint { get; set; }
    public decimal? Latitude { get; set; }
    public decimal? Longitude { get; set; }
    public string OpeningHours { get; set; }
    public decimal? DistanceKm { get; set; }

    /// <summary>
    /// Blank parts are skipped, and the zip-and-city part is trimmed, so a point with no street and
    /// no zip shows as "Name, City".
    /// </summary>
    public string GetDisplayName()
        => string.Join(", ", new[] { Name, Street, $"{Zip} {City}".Trim() }.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>
    /// Uses one decimal in invariant culture, so 3.14 gives "3.1 km"; the result is empty when no
    /// distance is known.
    /// </summary>
    public string GetDistanceText()
        => DistanceKm.HasValue ? DistanceKm.Value.ToString("0.0", CultureInfo.InvariantCulture) + " km" : string.Empty;
}

/// <summary>
/// The pickup point a customer chose, kept on the customer (serialized) until the order takes it.
/// </summary>
public class SwissPostSelectedPickupPoint
{
    public string Id { get; set; }
    public string PpNumber { get; set; }
    public string Service { get; set; }
    public string Name { get; set; }
    public string Street { get; set; }
    public string Zip { get; set; }
    public string City { get; set; }
    public string CountryCode { get; set; }
    public string UserId { get; set; }
    public string Verified { get; set; }
    public DateTime SelectedOnUtc { get; set; }

    /// <summary>
    /// Only PpNumber and Service are required; Id and the address fields may be blank.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(PpNumber) && !string.IsNullOrWhiteSpace(Service);

    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Blank input and malformed JSON both return null, so callers treat a missing and a broken
    /// stored value alike.
    /// </summary>
    public static SwissPostSelectedPickupPoint Deserialize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        try
        {
            return JsonSerializer.Deserialize<SwissPostSelectedPickupPoint>(value);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
