/*
 * Maps a token endpoint reply in snake_case, with success and error fields in one type so that a
 * failed reply parses too.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.API;

public class SwissPostTokenResponse
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("token_type")]
    public string TokenType { get; set; }

    /// <summary>
    /// Nullable, so a missing lifetime stays null.
    /// </summary>
    [JsonProperty("expires_in")]
    public int? ExpiresIn { get; set; }

    [JsonProperty("scope")]
    public string Scope { get; set; }

    [JsonProperty("error")]
    public string Error { get; set; }

    [JsonProperty("error_description")]
    public string ErrorDescription { get; set; }
}
