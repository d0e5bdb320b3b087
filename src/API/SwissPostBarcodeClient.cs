/*
 * Posts a label request as JSON with the stored access token, then parses the reply as a raw token
 * so that errors and warnings at the root and under "item" are gathered before any typed mapping.
 * Any error aborts with a SwissPostApiException carrying status 200, the body and the non-blank
 * error codes. Otherwise the typed response is returned together with the non-blank formatted
 * warning texts.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.API;

/// <summary>
/// Client for the Barcode REST API, authenticated with an access token.
/// </summary>
public class SwissPostBarcodeClient : SwissPostApiClientBase
{
    /// <summary>
    /// Set at construction and sent with every request this instance makes.
    /// </summary>
    private readonly string _accessToken;

    public SwissPostBarcodeClient(HttpClient httpClient, SwissPostShippingSettings settings, string accessToken)
        : base(httpClient, settings)
    {
        _accessToken = accessToken;
    }

    public async Task<(SwissPostGenerateLabelResponse, IList<string>)> GenerateAddressLabelAsync(SwissPostGenerateLabelRequest label)
    {
        if (label == null)
            throw new ArgumentNullException(nameof(label));

        using var request = new HttpRequestMessage(HttpMethod.Post, GetBaseUrl() + SwissPostShippingDefaults.GenerateAddressLabelPath)
        {
            Content = CreateJsonContent(label)
        };

        var responseContent = await SendAsync(request, _accessToken, true, true);

        // A blank body is rejected as a failure and reported with status 200.
        if (string.IsNullOrWhiteSpace(responseContent))
            throw new SwissPostApiException("Swiss Post returned an empty label response.", 200, responseContent);

        JToken rootToken;
        try
        {
            rootToken = JToken.Parse(responseContent);
        }
        catch (JsonException)
        {
            throw new SwissPostApiException("Swiss Post returned an invalid label response.", 200, responseContent);
        }

        // Root messages come first, then item messages, and a missing "item" yields nothing
        // through the null-conditional. Example: root [A] and item [B] give [A, B].
        var errors = ReadMessages(rootToken["errors"])
            .Concat(ReadMessages(rootToken["item"]?["errors"]))
            .ToList();
        var warnings = ReadMessages(rootToken["warnings"])
            .Concat(ReadMessages(rootToken["item"]?["warnings"]))
            .Select(FormatMessage)
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToList();

        if (errors.Any())
        {
            throw new SwissPostApiException(
                string.Join("; ", errors.Select(FormatMessage)),
                200,
                responseContent,
                errors.Select(error => error.Item1).Where(code => !string.IsNullOrWhiteSpace(code)).ToList());
        }

        var response = rootToken.ToObject<SwissPostGenerateLabelResponse>();

        return (response, warnings);
    }
}
