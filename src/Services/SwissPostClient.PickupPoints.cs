/*
 * Stores a chosen pick-up point on an order as separate generic attributes and rebuilds it from
 * them. It also checks a chosen point against the shipping country and looks up nearby pick-up
 * points for each configured service. GetPickupPointListAsync runs one lookup per service and
 * interleaves the lists into one deduplicated list. The static helpers shape the request and turn
 * API points into store points, parsing coordinates and summarising opening hours.
 * RegisterPickPostUserAsync builds a user request from the address and customer and returns the
 * user ID and verified flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.SwissPostShipping.API;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

/// <summary>
/// MyPOST/PickPost service client implementation.
/// </summary>
public partial class SwissPostClient : ISwissPostClient
{
    /// <summary>
    /// Gets selected pick-up point saved on order.
    /// </summary>
    /// <param name="order">Order.</param>
    /// <returns>Selected pick-up point.</returns>
    public virtual async Task<SwissPostSelectedPickupPoint> GetOrderPickupPointAsync(Order order)
    {
        // A null order yields no selection rather than an exception.
        if (order == null)
            return null;

        // A missing or blank point number means nothing is selected. SaveOrderPickupPointAsync
        // writes an empty string for a null point, so a cleared selection reads back as null here.
        var id = (await _genericAttributeService.GetAttributeAsync<string>(order, SwissPostShippingDefaults.GenericAttributePickupPointId))?.Trim();
        if (string.IsNullOrWhiteSpace(id))
            return null;

        // The service may be null or empty. The composite Id then begins with a dash, e.g. number
        // 123 with no service gives "-123", while service S gives "S-123".
        var service = (await _genericAttributeService.GetAttributeAsync<string>(order, SwissPostShippingDefaults.GenericAttributePickupPointService))?.Trim();

        // Each field is read as its own attribute and trimmed. Fields that were never saved stay
        // null.
        return new SwissPostSelectedPickupPoint
        {
            Id = $"{service}-{id}",
            PpNumber = id,
            Service = service,
            Name = (await _genericAttributeService.GetAttributeAsync<string>(order, SwissPostShippingDefaults.GenericAttributePickupPointName))?.Trim(),
            Zip = (await _genericAttributeService.GetAttributeAsync<string>(order, SwissPostShippingDefaults.GenericAttributePickupPointZip))?.Trim(),
            City = (await _genericAttributeService.GetAttributeAsync<string>(order, SwissPostShippingDefaults.GenericAttributePickupPointCity))?.Trim(),
            UserId = (await _genericAttributeService.GetAttributeAsync<string>(order, SwissPostShippingDefaults.GenericAttributePickupUserId))?.Trim(),
            Verified = (await _genericAttributeService.GetAttributeAsync<string>(order, SwissPostShippingDefaults.GenericAttributePickupUserVerified))?.Trim()
        };
    }

    /// <summary>
    /// Saves selected pick-up point on order.
    /// </summary>
    /// <param name="order">Order.</param>
    /// <param name="point">Selected pick-up point.</param>
    /// <returns>Task.</returns>
    public virtual async Task SaveOrderPickupPointAsync(Order order, SwissPostSelectedPickupPoint point)
    {
        // A null order is ignored, but a null point is not. It overwrites every attribute with an
        // empty string, which clears the selection.
        if (order == null)
            return;

        // Only the raw point number is stored, trimmed and never null. The composite Id is rebuilt
        // from the service and number on read.
        await _genericAttributeService.SaveAttributeAsync(order, SwissPostShippingDefaults.GenericAttributePickupPointId, point?.PpNumber?.Trim() ?? string.Empty);
        await _genericAttributeService.SaveAttributeAsync(order, SwissPostShippingDefaults.GenericAttributePickupPointName, point?.Name?.Trim() ?? string.Empty);
        await _genericAttributeService.SaveAttributeAsync(order, SwissPostShippingDefaults.GenericAttributePickupPointService, point?.Service?.Trim() ?? string.Empty);
        await _genericAttributeService.SaveAttributeAsync(order, SwissPostShippingDefaults.GenericAttributePickupPointZip, point?.Zip?.Trim() ?? string.Empty);
        await _genericAttributeService.SaveAttributeAsync(order, SwissPostShippingDefaults.GenericAttributePickupPointCity, point?.City?.Trim() ?? string.Empty);
        await _genericAttributeService.SaveAttributeAsync(order, SwissPostShippingDefaults.GenericAttributePickupUserId, point?.UserId?.Trim() ?? string.Empty);
        await _genericAttributeService.SaveAttributeAsync(order, SwissPostShippingDefaults.GenericAttributePickupUserVerified, point?.Verified?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Checks whether selected pick-up point is still valid for current shipping destination.
    /// </summary>
    /// <param name="point">Selected pick-up point.</param>
    /// <param name="shippingCountryCode">Current shipping country code.</param>
    /// <returns>True if selected point is valid.</returns>
    public virtual bool IsSelectedPointValidFor(SwissPostSelectedPickupPoint point, string shippingCountryCode)
    {
        // The point must first pass its own IsValid check before the country is compared.
        if (point == null || !point.IsValid)
            return false;

        // The country is compared only when both sides are non-blank, so a missing code on either
        // side counts as a match. The comparison trims and ignores case, so "ch " matches "CH".
        if (!string.IsNullOrWhiteSpace(shippingCountryCode) &&
            !string.IsNullOrWhiteSpace(point.CountryCode) &&
            !string.Equals(shippingCountryCode.Trim(), point.CountryCode.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    private static string NormalizeService(string service, string fallback)
    {
        // Drops every character that is not a letter or digit and upper-cases the rest, e.g. "
        // ab-1 " becomes "AB1". Only an exact match with one of the two service constants is kept;
        // anything else returns the caller's fallback.
        var normalized = new string((service ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (normalized == SwissPostShippingDefaults.PickupServiceMyPost24)
            return SwissPostShippingDefaults.PickupServiceMyPost24;

        if (normalized == SwissPostShippingDefaults.PickupServicePickPost)
            return SwissPostShippingDefaults.PickupServicePickPost;

        return fallback;
    }

    private static decimal? ParseDecimal(string value)
    {
        // Parses with the invariant culture and Float style, so "46.95" gives 46.95. "46,95",
        // blank or null input gives null instead of throwing.
        return decimal.TryParse((value ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }

    private static string FormatOpeningHours(IDictionary<string, SwissPostCalendarDay> calendar)
    {
        // A null or empty calendar gives an empty string, not null.
        if (calendar == null || !calendar.Any())
            return string.Empty;

        var result = new List<string>();
        // Keys not in yyyy-MM-dd form are dropped. The rest are sorted by date, and at most the
        // first seven dates are used.
        var days = calendar
            .Select(pair => new
            {
                Date = DateTime.TryParseExact(pair.Key, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                    ? (DateTime?)date
                    : null,
                Day = pair.Value
            })
            .Where(day => day.Date.HasValue)
            .OrderBy(day => day.Date)
            .Take(7);

        foreach (var day in days)
        {
            // Intervals with a blank From are skipped, while To is passed on as it is. A day whose
            // Day value is null gives null here and is skipped below.
            var intervals = day.Day?.OpeningIntervals
                ?.Where(interval => !string.IsNullOrWhiteSpace(interval?.From))
                .Select(interval => $"{NormalizeOpeningTime(interval.From)}-{NormalizeOpeningTime(interval.To)}")
                .ToList();
            // Days with no usable interval are left out. The result reads like "Mon: a-b, c-d;
            // Tue: e-f", with invariant three-letter day names.
            if (intervals != null && intervals.Any())
                result.Add($"{day.Date.Value.ToString("ddd", CultureInfo.InvariantCulture)}: {string.Join(", ", intervals)}");
        }

        return string.Join("; ", result);
    }

    private static string GetHash(string value)
    {
        // Blank input returns the literal "empty" and is not hashed.
        if (string.IsNullOrWhiteSpace(value))
            return "empty";

        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value.Trim()));
        // Keeps only the first four bytes of the MD5 of the trimmed UTF-8 text, giving eight
        // lowercase hex characters. " x" and "x" therefore give the same tag.
        return BitConverter.ToString(hash, 0, 4).Replace("-", string.Empty).ToLowerInvariant();
    }

    private static SwissPostPickPostPointsRequest BuildLocationPointsRequest(
        string countryCode,
        string postalCode,
        string city,
        string street,
        string service)
    {
        // Splits the street line into street and house number. A null part becomes an empty string
        // so the request never carries null for them.
        var (parsedStreet, houseNumber) = SwissPostShippingDefaults.SplitStreet(street);

        // The country code is upper-cased. Notification, user details and verification are left
        // null because a location lookup needs only the address and service.
        return new SwissPostPickPostPointsRequest
        {
            Address = new SwissPostPickPostAddress
            {
                House = new SwissPostPickPostHouse
                {
                    Street = parsedStreet ?? string.Empty,
                    HouseNumber = houseNumber ?? string.Empty
                },
                Zip = new SwissPostPickPostZip
                {
                    Zip = (postalCode ?? string.Empty).Trim(),
                    City = (city ?? string.Empty).Trim(),
                    CountryCode = (countryCode ?? string.Empty).Trim().ToUpperInvariant()
                }
            },
            Service = service,
            Notification = null,
            UserDetails = null,
            Verified = null
        };
    }

    private static IList<SwissPostPickupPoint> ConvertPoints(IList<SwissPostPoint> points, string service, int maxResults)
    {
        var result = new List<SwissPostPickupPoint>();
        // The limit is applied before blank numbers are filtered out. With a limit of 5 and one of
        // the first five lacking a number, only four points are returned.
        foreach (var point in (points ?? new List<SwissPostPoint>()).Take(maxResults))
        {
            if (string.IsNullOrWhiteSpace(point?.PpNumber))
                continue;

            // The delivery address is preferred. Each of street, zip and city falls back to the
            // plain address when missing from it.
            var address = point.Delivery ?? point.Address;
            // A service reported by the point overrides the requested one only when it normalises
            // to a known service.
            result.Add(new SwissPostPickupPoint
            {
                PpNumber = point.PpNumber.Trim(),
                Service = NormalizeService(point.Service, service),
                Name = point.Name,
                Street = address?.Street ?? point.Address?.Street,
                Zip = address?.Zip ?? point.Address?.Zip,
                City = address?.City ?? point.Address?.City,
                Hint = point.Hint,
                Latitude = ParseDecimal(point.GeographicPosition?.Latitude),
                Longitude = ParseDecimal(point.GeographicPosition?.Longitude),
                OpeningHours = FormatOpeningHours(point.Calendar)
            });
        }

        return result;
    }

    /// <summary>
    /// Gets pick-up points near customer destination using location lookup from P.o.Net API 1.5.
    /// </summary>
    /// <param name="countryCode">Destination country code.</param>
    /// <param name="postalCode">Destination postal code.</param>
    /// <param name="city">Destination city.</param>
    /// <param name="street">Destination street.</param>
    /// <returns>Pick-up points.</returns>
    public virtual async Task<IList<SwissPostPickupPoint>> GetPickupPointListAsync(string countryCode, string postalCode, string city, string street = null)
    {
        // Every early exit returns this empty list rather than null.
        var result = new List<SwissPostPickupPoint>();
        if (!_swissPostShippingSettings.PickupPointsEnabled)
            return result;

        countryCode = (countryCode ?? string.Empty).Trim().ToUpperInvariant();
        postalCode = (postalCode ?? string.Empty).Trim();
        city = (city ?? string.Empty).Trim();

        // The country must be non-blank and listed in the configured pick-up countries.
        if (!countryCode.Any() || !SwissPostZoneRateService.IsCountryAllowed(_swissPostShippingSettings.PickupPointCountries, countryCode))
            return result;

        if (!postalCode.Any())
            return result;

        // A positive setting is capped by MaxPickupPointsNumber; zero or a negative value falls
        // back to the default. For example, a setting of 50 with a cap of 20 gives 20.
        var maxResults = _swissPostShippingSettings.PickupPointsMaxNumber > 0
            ? Math.Min(_swissPostShippingSettings.PickupPointsMaxNumber, SwissPostShippingDefaults.MaxPickupPointsNumber)
            : SwissPostShippingDefaults.DefaultPickupPointsNumber;
        var pointsByService = new List<IList<SwissPostPickupPoint>>();
        // Services are queried one after another, each for up to maxResults points, and the lists
        // keep the configured service order.
        foreach (var service in SwissPostShippingDefaults.ParsePickupServices(_swissPostShippingSettings.PickupPointServices))
            pointsByService.Add(await GetPickupPointsAsync(countryCode, postalCode, city, street, service, maxResults));

        var seenPointIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Takes the index-th point of each service in turn, so nearby points of every service come
        // first. For example, A=[a1,a2], B=[b1,b2,b3] and a limit of 4 give a1,b1,a2,b2. An Id
        // already seen, ignoring case, is skipped and does not count toward the limit.
        for (var index = 0; result.Count < maxResults && pointsByService.Any(list => list.Count > index); index++)
        {
            foreach (var service in pointsByService)
            {
                if (index >= service.Count || result.Count >= maxResults)
                    continue;

                if (seenPointIds.Add(service[index].Id))
                    result.Add(service[index]);
            }
        }

        await LogMessageAsync($"MyPOST/PickPost: location lookup for {countryCode}, ZIP {postalCode}, city {city}, points returned: {result.Count}");

        return result;
    }

    public virtual async Task<(string Id, string Verified)> RegisterPickPostUserAsync(Customer customer, Address address, string service)
    {
        // Only the address is required; the customer may be null, and its fields are used only as
        // fallbacks.
        if (address == null)
            throw new ArgumentNullException(nameof(address));

        var country = await _countryService.GetCountryByAddressAsync(address);
        var (street, houseNumber) = SwissPostShippingDefaults.SplitStreet(address.Address1);
        // "M" maps to MR and "F" to MRS; any other value sends no gender.
        var gender = (customer?.Gender ?? string.Empty).Trim().ToUpperInvariant();
        // The address email wins when non-blank; otherwise the customer email is used, which may
        // also be null.
        var email = string.IsNullOrWhiteSpace(address.Email) ? customer?.Email : address.Email;

        var body = new SwissPostPickPostUserRequest
        {
            UserDetails = new SwissPostPickPostUserDetails
            {
                Gender = gender == "M" ? "MR" : gender == "F" ? "MRS" : null,
                FirstName = TruncateField(string.IsNullOrWhiteSpace(address.FirstName) ? customer?.FirstName : address.FirstName, 35),
                LastName = TruncateField(string.IsNullOrWhiteSpace(address.LastName) ? customer?.LastName : address.LastName, 35),
                Language = SwissPostShippingDefaults.GetLabelLanguage(await GetShopLanguageCodeAsync())
            },
            Address = new SwissPostPickPostAddress
            {
                House = new SwissPostPickPostHouse
                {
                    Street = street,
                    HouseNumber = houseNumber
                },
                Zip = new SwissPostPickPostZip
                {
                    Zip = (address.ZipPostalCode ?? string.Empty).Trim(),
                    City = (address.City ?? string.Empty).Trim(),
                    CountryCode = (country?.TwoLetterIsoCode ?? string.Empty).ToUpperInvariant()
                }
            },
            Notification = new SwissPostPickPostNotification
            {
                NotifyMode = "EMAIL",
                Email = NormalizeOptionalField(email)
            },
            Service = string.Equals(service, SwissPostShippingDefaults.PickupServiceMyPost24, StringComparison.OrdinalIgnoreCase)
                ? SwissPostShippingDefaults.PickupServiceMyPost24
                : SwissPostShippingDefaults.PickupServicePickPost
        };

        // Sends the request through the token helper with a new HTTP client. A response without a
        // user ID is treated as a failure and raises NopException.
        var answer = await GetTrackingAccessTokenResultAsync(_swissPostShippingSettings, token => new SwissPostPickPostClient(CreateHttpClient(), _swissPostShippingSettings, token).CreateUserAsync(body));
        if (string.IsNullOrWhiteSpace(answer?.Id))
            throw new NopException("P.o.Net API 1.5 did not return MyPOST/PickPost user ID.");

        await LogMessageAsync($"MyPOST/PickPost: registered user {customer?.Id} for service {body.Service}, userId {answer.Id}, verified {answer.Verified}");

        // Both values are returned trimmed, and Verified may be null.
        return (answer.Id.Trim(), answer.Verified?.Trim());
    }
}
