using System.Net;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Tests;

/// <summary>Browser-like calls on the example host.</summary>
public static class HostExtensions
{
    public static Task<HttpResponseMessage> PostFormAsync(this HttpClient client, string url, params (string Key, string Value)[] fields)
        => client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))));

    /// <summary>The notifications the next page shows (and clears), as plain text.</summary>
    public static async Task<List<string>> NotificationsAsync(this HttpClient client) => Notifications(await client.GetStringAsync("/"));

    /// <summary>The notifications a page shows, as plain text.</summary>
    public static List<string> Notifications(string page)
    {
        return Regex.Matches(page, "class=\"notification (\\w+)\">(.*?)</div>", RegexOptions.Singleline)
            .Select(m => $"{m.Groups[1].Value}: {WebUtility.HtmlDecode(m.Groups[2].Value)}").ToList();
    }
}
