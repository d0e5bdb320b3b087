/*
 * Shared base for Swiss Post API clients. The constructor checks its dependencies and sets the
 * HttpClient timeout. SendAsync adds the standard headers and an optional bearer token. When debug
 * is on, it logs the request and response, sanitized or with bodies omitted. On a non-success
 * status it throws SwissPostApiException, with a message and codes that ParseError takes from the
 * error body using ReadMessages and FormatMessage.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.SwissPostShipping.Logger;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.API
{
    /// <summary>
    /// Provides common HTTP communication, connection settings and debug logging for Swiss Post API clients.
    /// </summary>
    public abstract class SwissPostApiClientBase
    {
        protected readonly HttpClient _httpClient;
        protected readonly SwissPostShippingSettings _settings;
        /// <summary>
        /// Null properties are written as JSON null rather than dropped, and numbers and dates are
        /// formatted with invariant culture whatever the server locale is.
        /// </summary>
        protected static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Include,
            Culture = System.Globalization.CultureInfo.InvariantCulture
        };

        protected SwissPostApiClientBase(HttpClient httpClient, SwissPostShippingSettings settings)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // RequestTimeout is nullable, so a null, zero or negative value fails the comparison
            // and the default is used; a setting of 30 gives a 30-second timeout. HttpClient only
            // accepts a Timeout change before its first request, so the client must not have sent
            // anything yet.
            _httpClient.Timeout = TimeSpan.FromSeconds(_settings.RequestTimeout > 0
                ? _settings.RequestTimeout.Value
                : SwissPostShippingDefaults.RequestTimeout);
        }

        protected async Task LogDebugAsync(string message)
        {
            // Returning early avoids creating a logger for every call when debug output is off.
            if (!_settings.showDebugInfo)
                return;

            var logger = new ZENDATRALogger(_settings.showDebugInfo);
            await logger.LogMessageAsync(message);
        }

        protected string GetBaseUrl()
        {
            var baseUrl = string.IsNullOrWhiteSpace(_settings.ApiBaseUrl)
                ? SwissPostShippingDefaults.DefaultApiBaseUrl
                : _settings.ApiBaseUrl.Trim();

            // A trailing slash is added so relative request paths are appended rather than
            // replacing the last segment; for example, ".../v1" becomes ".../v1/".
            return baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
        }

        protected StringContent CreateJsonContent(object body)
            => new StringContent(JsonConvert.SerializeObject(body, _jsonSettings), Encoding.UTF8, "application/json");

        /// <summary>
        /// The request must be new and unsent, because headers are added to it here. A null or
        /// empty token sends no Authorization header. Passing false for either log flag replaces
        /// that body with a placeholder, even in sanitized form.
        /// </summary>
        protected async Task<string> SendAsync(HttpRequestMessage request, string accessToken = null,
            bool logRequestBody = true, bool logResponseBody = true)
        {
            request.Headers.TryAddWithoutValidation("User-Agent", SwissPostShippingDefaults.UserAgent);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (!string.IsNullOrEmpty(accessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            if (_settings.showDebugInfo)
            {
                var logBuilder = new StringBuilder();
                logBuilder.AppendLine($"Request: {request.Method} {request.RequestUri}");
                if (request.Content != null)
                    logBuilder.AppendLine($"Body: {(logRequestBody ? SwissPostLogSanitizer.Sanitize(await request.Content.ReadAsStringAsync()) : "[body omitted]")}");
                await LogDebugAsync(logBuilder.ToString());
            }

            // The response is disposed when the method exits, which is after its body has been
            // read into a string.
            using var response = await _httpClient.SendAsync(request);
            // A missing body becomes an empty string, so ParseError falls back to the status text.
            var responseBody = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync();

            if (_settings.showDebugInfo)
            {
                await LogDebugAsync($"Response: {(int)response.StatusCode} {response.StatusCode}{Environment.NewLine}Body: {(logResponseBody ? SwissPostLogSanitizer.Sanitize(responseBody) : "[body omitted]")}");
            }

            if (!response.IsSuccessStatusCode)
            {
                // The fallback has the form "404 Not Found", built from the numeric status code
                // and the reason phrase.
                var (message, codes) = ParseError(responseBody, $"{(int)response.StatusCode} {response.ReasonPhrase}");
                throw new SwissPostApiException(message, (int)response.StatusCode, responseBody, codes);
            }

            return responseBody;
        }

        /// <summary>
        /// A non-array token yields an empty list. A string element gives an entry with an empty
        /// code. An object element gives its code plus the first non-null of text, message or
        /// description. Elements with neither code nor text, and elements of any other type, are
        /// skipped.
        /// </summary>
        protected static IList<(string Code, string Text)> ReadMessages(JToken token)
        {
            var result = new List<(string Code, string Text)>();

            if (!(token is JArray messages))
                return result;

            foreach (var message in messages)
            {
                if (message.Type == JTokenType.String)
                {
                    var plainText = (string)message;
                    if (!string.IsNullOrWhiteSpace(plainText))
                        result.Add((string.Empty, plainText.Trim()));

                    continue;
                }

                if (!(message is JObject item))
                    continue;

                // A JSON null code stays null instead of becoming text. A numeric code such as
                // 1234 becomes "1234".
                var code = item["code"]?.Type == JTokenType.Null ? null : item["code"]?.ToString();
                var text = (string)item["text"] ?? (string)item["message"] ?? (string)item["description"];
                if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(text))
                    continue;

                result.Add((code?.Trim() ?? string.Empty, text?.Trim() ?? string.Empty));
            }

            return result;
        }

        /// <summary>
        /// ("E1","Bad") gives "E1: Bad", ("","Bad") gives "Bad", and ("E1","") gives "E1".
        /// </summary>
        protected static string FormatMessage((string Code, string Text) message)
        {
            if (string.IsNullOrWhiteSpace(message.Code))
                return message.Text;

            return string.IsNullOrWhiteSpace(message.Text) ? message.Code : $"{message.Code}: {message.Text}";
        }

        /// <summary>
        /// Shapes are tried in this order: an empty body, a JSON string root, an array root, then
        /// an object. For an object, errors plus violations.errors come first, then description,
        /// message, error_description or error, then title with detail, and finally the fallback.
        /// Codes are collected only from message lists.
        /// </summary>
        protected static (string Message, IList<string> Codes) ParseError(string responseBody, string fallback)
        {
            var codes = new List<string>();

            try
            {
                if (string.IsNullOrWhiteSpace(responseBody))
                    return (fallback, codes);

                var token = JToken.Parse(responseBody);

                if (token is JValue root && root.Type == JTokenType.String)
                    return (string.IsNullOrWhiteSpace((string)root) ? fallback : (string)root, codes);

                if (token is JArray rootMessages)
                {
                    var messages = ReadMessages(rootMessages);
                    codes.AddRange(messages.Select(message => message.Code).Where(code => !string.IsNullOrWhiteSpace(code)));
                    // Messages are joined with " | ", so two errors give "E1: Bad | E2: Missing".
                    return (messages.Any() ? string.Join(" | ", messages.Select(FormatMessage)) : fallback, codes);
                }

                if (!(token is JObject obj))
                    return (fallback, codes);

                var allMessages = ReadMessages(obj["errors"]).Concat(ReadMessages(obj["violations"]?["errors"])).ToList();
                if (allMessages.Any())
                {
                    codes.AddRange(allMessages.Select(message => message.Code).Where(code => !string.IsNullOrWhiteSpace(code)));
                    return (string.Join(" | ", allMessages.Select(FormatMessage)), codes);
                }

                var title = (string)obj["title"];
                var detail = (string)obj["detail"];
                // The first non-null of these four fields wins, even if it is blank; a blank value
                // then falls through to detail and title.
                var topLevel = (string)obj["description"] ?? (string)obj["message"] ?? (string)obj["error_description"] ?? (string)obj["error"];

                if (!string.IsNullOrWhiteSpace(topLevel))
                    return (topLevel.Trim(), codes);
                if (!string.IsNullOrWhiteSpace(detail))
                    return (string.IsNullOrWhiteSpace(title) ? detail.Trim() : $"{title}: {detail.Trim()}", codes);
                if (!string.IsNullOrWhiteSpace(title))
                    return (title.Trim(), codes);

                return (fallback, codes);
            }
            catch
            {
                // Any exception lands here, including a body that is not JSON. Short plain text is
                // returned trimmed. Text over 300 characters, or starting with "<" as HTML or XML
                // pages do, is replaced by the fallback.
                var trimmed = responseBody.Trim();
                return (trimmed.Length > 300 || trimmed.StartsWith("<") ? fallback : trimmed, codes);
            }
        }
    }

    /// <summary>
    /// Represents an error returned by a Swiss Post API.
    /// </summary>
    public class SwissPostApiException : Exception
    {
        public SwissPostApiException(string message, int statusCode, string responseBody, IList<string> codes = null)
            : base(message)
        {
            StatusCode = statusCode;
            ResponseBody = responseBody;
            // Codes is never null, so callers can enumerate it without a check.
            Codes = codes ?? new List<string>();
        }

        public int StatusCode { get; }

        public string ResponseBody { get; }

        public IList<string> Codes { get; }

        /// <summary>
        /// Gets a value indicating whether the error is an authentication error.
        /// </summary>
        public bool IsAuthenticationError => StatusCode == 401;

        /// <summary>
        /// These flags only compare the HTTP status stored at construction.
        /// </summary>
        public bool IsForbidden => StatusCode == 403;

        public bool IsNotFound => StatusCode == 404;
    }
}
