/*
 * Gets OAuth 2.0 access tokens with the client-credentials grant and caches one token per process
 * in static fields. GetAccessTokenAsync checks the credentials and returns the cached token while
 * its key and refresh time still match. Otherwise it posts a form to the token endpoint under a
 * semaphore, parses the JSON reply and stores the token, key and refresh time. InvalidateToken
 * clears this cache for every instance.
 */
using System;
using System.Net.Http;
using Nop.Core;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.API;

/// <summary>
/// Implementiert OAuth 2.0 «Client Credentials Flow» via POST an den Token-Endpunkt.
/// Token wird im Prozess (static) gecacht und rechtzeitig aktualisiert.
/// </summary>
public class SwissPostOAuthClient : SwissPostApiClientBase
{
    /// <summary>
    /// One-slot semaphore shared by all instances, so only one token request runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim _tokenLock = new(1, 1);
    private static string? _cachedToken;
    private static string? _cachedKey;
    private static DateTime _cachedExpiresAt = DateTime.MinValue;
    private readonly string _scopeString;

    public SwissPostOAuthClient(HttpClient httpClient, SwissPostShippingSettings settings, string scopes)
        : base(httpClient, settings)
    {
        // A blank scopes argument falls back to the barcode scope; the resulting string is sent
        // and is part of the cache key.
        _scopeString = string.IsNullOrWhiteSpace(scopes)
            ? SwissPostShippingDefaults.ScopeBarcode
            : scopes.Trim();
    }

    private string CacheKey()
    {
        // Only the first 16 hex characters of the secret's SHA-256 enter the key, so a changed
        // client ID, secret or scope misses the cache; the untrimmed settings values are hashed
        // here.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(_settings.ClientSecret ?? string.Empty)))[..16];
        return $"{_settings.ClientId}|{hash}|{_scopeString}";
    }

    private string TokenEndpoint()
    {
        if (!string.IsNullOrWhiteSpace(_settings.TokenUrl))
            return _settings.TokenUrl!.Trim();

        return SwissPostShippingDefaults.DefaultTokenUrl;
    }

    public async Task<string> GetAccessTokenAsync()
    {
        if (string.IsNullOrWhiteSpace(_settings.ClientId))
            throw new NopException("Swiss Post: Client ID fehlt.");
        if (string.IsNullOrWhiteSpace(_settings.ClientSecret))
            throw new NopException("Swiss Post: Client Secret fehlt.");

        var key = CacheKey();
        if (_cachedToken != null && _cachedKey == key && DateTime.UtcNow < _cachedExpiresAt)
            return _cachedToken;

        await _tokenLock.WaitAsync();
        try
        {
            // Repeated inside the lock because another caller may have stored a fresh token while
            // this one waited.
            if (_cachedToken != null && _cachedKey == key && DateTime.UtcNow < _cachedExpiresAt)
                return _cachedToken;

            using var request = new HttpRequestMessage(HttpMethod.Post, TokenEndpoint())
            {
                Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type", "client_credentials"),
                    new KeyValuePair<string, string>("client_id", _settings.ClientId.Trim()),
                    new KeyValuePair<string, string>("client_secret", _settings.ClientSecret.Trim()),
                    new KeyValuePair<string, string>("scope", _scopeString)
                })
            };

            string responseBody;
            try
            {
                // No bearer token is sent for the token request itself, and logRequestBody is
                // false because the form carries the client secret.
                responseBody = await SendAsync(request, accessToken: null, logRequestBody: false);
            }
            catch (SwissPostApiException ex) when (ex.StatusCode == 400 || ex.StatusCode == 401)
            {
                // Only 400 and 401 get the rejection prefix, with status, body and codes kept;
                // other failures pass through unchanged.
                throw new SwissPostApiException(
                    "Swiss Post: Token-Anforderung abgelehnt – " + ex.Message,
                    ex.StatusCode,
                    ex.ResponseBody,
                    ex.Codes);
            }

            SwissPostTokenResponse? token;
            try
            {
                token = JsonConvert.DeserializeObject<SwissPostTokenResponse>(responseBody);
            }
            catch (JsonException)
            {
                // Unparsable JSON is treated like a reply without a token and ends in the
                // exception below.
                token = null;
            }

            if (string.IsNullOrWhiteSpace(token?.AccessToken))
            {
                throw new NopException(
                    string.IsNullOrWhiteSpace(token?.ErrorDescription)
                        ? "Swiss Post: Kein Access-Token in der Antwort."
                        : "Swiss Post: Token-Anforderung abgelehnt – " + token!.ErrorDescription);
            }

            // A missing or non-positive expires_in counts as 300 seconds; the refresh time
            // subtracts the margin but stays at least 10 seconds, e.g. expires_in 20 with a margin
            // of 10 or more refreshes after 10 seconds.
            int expiresIn = token.ExpiresIn.GetValueOrDefault() > 0 ? token.ExpiresIn!.Value : 300;
            int refreshIn = Math.Max(expiresIn - SwissPostShippingDefaults.TokenExpiryMarginSeconds, 10);
            _cachedToken = token.AccessToken;
            _cachedKey = key;
            _cachedExpiresAt = DateTime.UtcNow.AddSeconds(refreshIn);
            await LogDebugAsync($"Swiss Post: Access-Token abgerufen (Client {_settings.ClientId}, Scopes {_scopeString}, gültig ~{expiresIn}s).");
            return _cachedToken;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// The next GetAccessTokenAsync call after this requests a new token.
    /// </summary>
    public static void InvalidateToken()
    {
        _cachedToken = null;
        _cachedKey = null;
        _cachedExpiresAt = DateTime.MinValue;
    }
}
