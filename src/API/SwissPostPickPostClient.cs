/*
 * Calls the Pick&Post points and user endpoints with a bearer token fixed when the client is
 * built. GetPointsAsync first sends the search as a GET with a JSON body. When the server answers
 * 400, 405 or 415, it repeats the search as a GET with the fields in the query string, and
 * ParsePoints then accepts several response shapes. CreateUserAsync posts a JSON body and turns a
 * 403 into an error that explains the required setup.
 */
using System.Net.Http;
using Nop.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.API;

/// <summary>
/// Pick&amp;Post: Points-API (Filialsuche) und User-API (Sendungsvormerkung).
/// </summary>
public class SwissPostPickPostClient : SwissPostApiClientBase
{
    private readonly string _accessToken;

    public SwissPostPickPostClient(HttpClient httpClient, SwissPostShippingSettings settings, string accessToken)
        : base(httpClient, settings)
    {
        _accessToken = accessToken;
    }

    /// <summary>
    /// Uses the configured points path with leading slashes removed, or the default path, and
    /// appends it to the base URL and Pick&amp;Post path; e.g. "/points" becomes "points".
    /// </summary>
    private string PointsUrl()
    {
        string cleanPath = string.IsNullOrWhiteSpace(_settings.PickPostPointsPath)
            ? SwissPostShippingDefaults.DefaultPickPostPointsPath
            : _settings.PickPostPointsPath.Trim().TrimStart('/');
        return GetBaseUrl() + SwissPostShippingDefaults.PickPostPath + cleanPath;
    }

    /// <summary>
    /// Parameters follow the order of the calls below and blank values are skipped, so Zip 8000 and
    /// City Bern alone give "?Address.Zip.Zip=8000&amp;Address.Zip.City=Bern", and no values give
    /// the bare URL.
    /// </summary>
    private string PointsUrlWithQuery(SwissPostPickPostPointsRequest body)
    {
        var parameters = new List<string>();
        AddIfNotEmpty(parameters, "Address.Zip.Zip", body.Address?.Zip?.Zip);
        AddIfNotEmpty(parameters, "Address.Zip.City", body.Address?.Zip?.City);
        AddIfNotEmpty(parameters, "Address.Zip.CountryCode", body.Address?.Zip?.CountryCode);
        AddIfNotEmpty(parameters, "Address.House.Street", body.Address?.House?.Street);
        AddIfNotEmpty(parameters, "Address.House.HouseNumber", body.Address?.House?.HouseNumber);
        AddIfNotEmpty(parameters, "Service", body.Service);

        string url = PointsUrl();
        return parameters.Count > 0 ? url + "?" + string.Join("&", parameters) : url;
    }

    private static void AddIfNotEmpty(List<string> parameters, string name, string? value)
    {
        // Values are trimmed and percent-escaped as UTF-8, e.g. "Zürich" becomes "Z%C3%BCrich".
        if (!string.IsNullOrWhiteSpace(value))
            parameters.Add(name + "=" + Uri.EscapeDataString(value.Trim()));
    }

    /// <summary>
    /// Checks the reply in this order: a bare array, an object with an Items array, a single point
    /// object recognised by PostPointId, then the first array-valued property. Blank input or any
    /// other shape gives an empty list, and invalid JSON makes JToken.Parse throw.
    /// </summary>
    private static IList<SwissPostPoint> ParsePoints(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return new List<SwissPostPoint>();

        JToken root = JToken.Parse(body);
        if (root is JArray arr)
            return arr.ToObject<List<SwissPostPoint>>() ?? new List<SwissPostPoint>();

        if (root is JObject obj)
        {
            var items = obj["Items"] as JArray;
            if (items != null)
                return items.ToObject<List<SwissPostPoint>>() ?? new List<SwissPostPoint>();

            if (obj["PostPointId"] != null)
                return new List<SwissPostPoint> { obj.ToObject<SwissPostPoint>()! };

            foreach (var prop in obj.Properties())
            {
                if (prop.Value is JArray fallbackArr)
                    return fallbackArr.ToObject<List<SwissPostPoint>>() ?? new List<SwissPostPoint>();
            }
        }

        return new List<SwissPostPoint>();
    }

    public async Task<IList<SwissPostPoint>> GetPointsAsync(SwissPostPickPostPointsRequest body)
    {
        if (body == null)
            throw new ArgumentNullException(nameof(body));

        string responseBody;
        try
        {
            // This request is disposed when the try block ends, before the fallback builds its
            // own; an HttpRequestMessage cannot be sent twice.
            using var request = new HttpRequestMessage(HttpMethod.Get, PointsUrl())
            {
                Content = CreateJsonContent(body)
            };
            responseBody = await SendAsync(request, _accessToken);
        }
        catch (SwissPostApiException ex) when (ex.StatusCode == 400 || ex.StatusCode == 405 || ex.StatusCode == 415)
        {
            // GET mit Body abgelehnt: Fallback auf GET ohne Body, Parameter in der Query.
            await LogDebugAsync($"Swiss Post: Pick&Post GET-Body wird abgelehnt (HTTP {ex.StatusCode}), wechsle auf Query-Parameter.");
            using var request = new HttpRequestMessage(HttpMethod.Get, PointsUrlWithQuery(body));
            // Failures of the retry, including another 400, propagate to the caller.
            responseBody = await SendAsync(request, _accessToken);
        }

        return ParsePoints(responseBody);
    }

    public async Task<SwissPostPickPostUserResponse?> CreateUserAsync(SwissPostPickPostUserRequest body)
    {
        if (body == null)
            throw new ArgumentNullException(nameof(body));

        string url = GetBaseUrl() + SwissPostShippingDefaults.PickPostPath + "api/pickandpost/user";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = CreateJsonContent(body)
        };

        string responseBody;
        try
        {
            responseBody = await SendAsync(request, _accessToken);
        }
        catch (SwissPostApiException ex) when (ex.IsForbidden)
        {
            // Only 403 is rewrapped, with setup steps naming the Pick&Post scope; status, body and
            // codes are kept.
            throw new SwissPostApiException(
                "Swiss Post: Sendungsvormerkung (Pick&Post User-API) verweigert. "
                    + "Bitte Sendungen im My-Post-24-Kundenpanel unter Schnittstellen > Sendungsvormerkung > API-Verwaltung einrichten sowie das Scope '" + SwissPostShippingDefaults.ScopePickPost + "' im Client hinterlegen. " + ex.Message,
                ex.StatusCode,
                ex.ResponseBody,
                ex.Codes);
        }

        // An empty success body yields null instead of a deserialization attempt.
        if (string.IsNullOrWhiteSpace(responseBody))
            return null;

        return JsonConvert.DeserializeObject<SwissPostPickPostUserResponse>(responseBody);
    }
}
