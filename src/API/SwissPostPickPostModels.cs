/*
 * Define the JSON shapes for the PickPost calls. A user request combines personal details, a
 * nested house and zip address, a notification choice and a service, and it is answered with an id
 * and a verified value. A points request reuses those parts and is answered with a list of points
 * that carry an address, a delivery address, a position and a calendar of opening intervals.
 * Properties without NullValueHandling.Ignore are written as explicit nulls when unset.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.API;

public class SwissPostPickPostUserDetails
{
    [JsonProperty("gender", NullValueHandling = NullValueHandling.Ignore)]
    public string Gender { get; set; }

    [JsonProperty("firstName")]
    public string FirstName { get; set; }

    [JsonProperty("lastName")]
    public string LastName { get; set; }

    [JsonProperty("language")]
    public string Language { get; set; }
}

public class SwissPostPickPostHouse
{
    [JsonProperty("street")]
    public string Street { get; set; }

    [JsonProperty("houseNumber")]
    public string HouseNumber { get; set; }
}

public class SwissPostPickPostZip
{
    [JsonProperty("zip")]
    public string Zip { get; set; }

    [JsonProperty("city")]
    public string City { get; set; }

    [JsonProperty("countryCode")]
    public string CountryCode { get; set; }
}

/// <summary>
/// Street data and postal data sit in two nested objects, so "zip" here is an object whose own
/// "zip" holds the postal code.
/// </summary>
public class SwissPostPickPostAddress
{
    [JsonProperty("house")]
    public SwissPostPickPostHouse House { get; set; }

    [JsonProperty("zip")]
    public SwissPostPickPostZip Zip { get; set; }
}

/// <summary>
/// Email and mobile number are omitted when null, while notifyMode is always written.
/// </summary>
public class SwissPostPickPostNotification
{
    [JsonProperty("notifyMode")]
    public string NotifyMode { get; set; }

    [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
    public string Email { get; set; }

    [JsonProperty("mobileNumber", NullValueHandling = NullValueHandling.Ignore)]
    public string MobileNumber { get; set; }
}

public class SwissPostPickPostUserRequest
{
    [JsonProperty("userDetails")]
    public SwissPostPickPostUserDetails UserDetails { get; set; }

    [JsonProperty("address")]
    public SwissPostPickPostAddress Address { get; set; }

    [JsonProperty("notification")]
    public SwissPostPickPostNotification Notification { get; set; }

    [JsonProperty("service")]
    public string Service { get; set; }
}

/// <summary>
/// Verified arrives as a string, the same type as Verified on the points request.
/// </summary>
public class SwissPostPickPostUserResponse
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("verified")]
    public string Verified { get; set; }
}

public class SwissPostPickPostPointsRequest
{
    [JsonProperty("address")]
    public SwissPostPickPostAddress Address { get; set; }

    [JsonProperty("notification")]
    public SwissPostPickPostNotification Notification { get; set; }

    [JsonProperty("service")]
    public string Service { get; set; }

    [JsonProperty("userDetails")]
    public SwissPostPickPostUserDetails UserDetails { get; set; }

    /// <summary>
    /// Unlike the user request, this carries a verified value next to the reused address,
    /// notification and details.
    /// </summary>
    [JsonProperty("verified")]
    public string Verified { get; set; }
}

public class SwissPostPointAddress
{
    [JsonProperty("street")]
    public string Street { get; set; }

    [JsonProperty("zip")]
    public string Zip { get; set; }

    [JsonProperty("city")]
    public string City { get; set; }
}

/// <summary>
/// Coordinates are strings, so callers must parse them before any numeric use.
/// </summary>
public class SwissPostGeographicPosition
{
    [JsonProperty("latitude")]
    public string Latitude { get; set; }

    [JsonProperty("longitude")]
    public string Longitude { get; set; }
}

/// <summary>
/// Interval bounds are plain strings, and their format is not checked here.
/// </summary>
public class SwissPostOpeningInterval
{
    [JsonProperty("from")]
    public string From { get; set; }

    [JsonProperty("to")]
    public string To { get; set; }
}

public class SwissPostCalendarDay
{
    [JsonProperty("openingIntervals")]
    public IList<SwissPostOpeningInterval> OpeningIntervals { get; set; }
}

/// <summary>
/// Address and Delivery share one type that holds only street, zip and city, with no country.
/// </summary>
public class SwissPostPoint
{
    [JsonProperty("ppNumber")]
    public string PpNumber { get; set; }

    [JsonProperty("service")]
    public string Service { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("address")]
    public SwissPostPointAddress Address { get; set; }

    [JsonProperty("webLink")]
    public string WebLink { get; set; }

    [JsonProperty("hint")]
    public string Hint { get; set; }

    [JsonProperty("delivery")]
    public SwissPostPointAddress Delivery { get; set; }

    [JsonProperty("geographicPosition")]
    public SwissPostGeographicPosition GeographicPosition { get; set; }

    /// <summary>
    /// Keyed by a string from the reply; each entry lists the opening intervals for that key, and
    /// null means none were sent.
    /// </summary>
    [JsonProperty("calendar")]
    public IDictionary<string, SwissPostCalendarDay> Calendar { get; set; }
}

public class SwissPostPointsResponse
{
    [JsonProperty("points")]
    public IList<SwissPostPoint> Points { get; set; }
}
