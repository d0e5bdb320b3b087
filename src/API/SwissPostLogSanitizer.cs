/*
 * Produces a log copy of a JSON body by walking every object and array, replacing the values of
 * listed property names with "***" and returning compact JSON. Blank input passes through
 * unchanged.
 */
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.API;

/// <summary>
/// Prepares API payloads for log storage. Values of sensitive JSON properties are
/// masked; a body that is a bare string or not valid JSON is replaced entirely.
/// </summary>
public static class SwissPostLogSanitizer
{
    public const string Redacted = "***";

    /// <summary>
    /// Matched ignoring case, so "Email" is masked too.
    /// </summary>
    private static readonly HashSet<string> s_sensitiveJsonPropertyNames = new(StringComparer.OrdinalIgnoreCase)

    {
        "name1",
        "name2",
        "street",
        "houseNo",
        "houseNumber",
        "zip",
        "city",
        "countryCode",
        "phone",
        "mobile",
        "mobileNumber",
        "email",
        "firstName",
        "lastName",
        "gender",
        "domicilePostOffice",
        "language",
        "przl",
        "notifyMode",
        "timePpStart",
    };

    public static string Sanitize(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return body;

        try
        {
            var token = JToken.Parse(body);
            if (token.Type == JTokenType.String)
                return Redacted;

            MaskDeep(token);

            // Re-serialized without indentation, so the original layout is not kept.
            return token.ToString(Newtonsoft.Json.Formatting.None);
        }
        catch
        {
            return Redacted;
        }
    }

    private static void MaskDeep(JToken token)
    {
        if (token is JObject jsonObject)
        {
            // Iterates a snapshot so that replacing values does not disturb the enumeration.
            foreach (var property in jsonObject.Properties().ToList())
            {
                // A listed name with an object value is searched instead of masked, so the
                // PickPost "zip" object keeps its shape while its inner zip, city and countryCode
                // are masked. Arrays are masked whole, so "przl": ["a"] becomes "***", and JSON
                // nulls stay null.
                if (s_sensitiveJsonPropertyNames.Contains(property.Name) && property.Value.Type != JTokenType.Object)
                {
                    if (property.Value.Type != JTokenType.Null)
                        property.Value = Redacted;
                }
                else
                {
                    MaskDeep(property.Value);
                }
            }
        }
        else if (token is JArray array)
        {
            foreach (var child in array)
                MaskDeep(child);
        }
    }
}
