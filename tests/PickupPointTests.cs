/*
 * Drives the pickup-point feature through a checkout session that is not signed in. StartAsync
 * enables pickup points for CH with at most three results and postcode search, then activates the
 * plug-in. ShopperAsync opens the shipping-method page and takes its anti-forgery token, and
 * CallAsync posts forms with that token and parses the JSON reply. SelectionAsync reads the point
 * saved for the shopper. The tests cover listing, searching, saving and clearing a point, the
 * settings that restrict search, the per-minute limit, the rule that a pickup option needs a
 * point, and how placing an order takes or clears the point.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Tests;

/// <summary>Pickup points at checkout: selector, search, choice, the required-point filter and the order.</summary>
public class PickupPointTests
{
    /// <summary>
    /// The plug-in's Economy option name. EconomyPickup is the same name filled into the resource
    /// "{0} to a pickup point".
    /// </summary>
    private const string Economy = "Economy parcel to pickup point";
    private const string EconomyPickup = "Economy parcel to pickup point to a pickup point";

    /// <summary>
    /// Defaults are set before change runs, so a test's action can override any of them before the
    /// single save.
    /// </summary>
    private static async Task<HostFixture> StartAsync(Action<SwissPostShippingSettings> change = null)
    {
        var host = await HostFixture.StartAsync();
        await host.InScopeAsync(async s =>
        {
            var settingService = s.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<SwissPostShippingSettings>();
            (settings.PickupPointsEnabled, settings.PickupPointCountries, settings.PickupPointsMaxNumber, settings.PickupPointAllowSearch) = (true, "CH", 3, true);
            change?.Invoke(settings);
            await settingService.SaveSettingAsync(settings);
            var shippingSettings = await settingService.LoadSettingAsync<ShippingSettings>();
            shippingSettings.ActiveShippingRateComputationMethodSystemNames.Add(PluginLog.SystemName);
            await settingService.SaveSettingAsync(shippingSettings);
            return true;
        });
        return host;
    }

    private static async Task<(HttpClient Client, string Token, string Page)> ShopperAsync(HostFixture host)
    {
        var client = await host.ClientAsync();
        var page = await client.GetStringAsync("/Checkout/ShippingMethod");
        // The token is the value of the hidden __RequestVerificationToken field; Groups[1] is
        // empty when the page lacks that field.
        return (client, Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value, page);
    }

    private static async Task<JsonElement> CallAsync(HttpClient client, string token, string url, params (string, string)[] fields)
    {
        // The token goes first, then the caller's fields. The reply must be JSON, or Parse throws.
        var response = await client.PostFormAsync(url, [("__RequestVerificationToken", token), .. fields]);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    /// <summary>
    /// The shopper is taken as the first customer who is not an admin. The result is null when that
    /// customer has no saved point.
    /// </summary>
    private static Task<SwissPostSelectedPickupPoint> SelectionAsync(HostFixture host) => host.InScopeAsync(async s =>
        await s.GetRequiredService<ISwissPostClient>().GetSelectedPickupPointAsync(s.GetRequiredService<IRepository<Customer>>().Table.First(c => !c.IsAdmin), 1));

    [Fact]
    public async Task Search_ListsThePointsNearTheAddressOrATypedPostcode_AndChooseAndClear()
    {
        await using var host = await StartAsync();
        var (shopper, token, page) = await ShopperAsync(host);
        Assert.Contains("id=\"swisspost-pickup\"", page);
        Assert.Contains(EconomyPickup, page);

        var near = await CallAsync(shopper, token, "/SwissPostShipping/Pickup/List");
        var points = near.GetProperty("points").EnumerateArray().ToList();
        // Three points, because StartAsync caps results at three. The search postcode 3011 comes
        // from the shopper's address.
        Assert.Equal(3, points.Count);
        Assert.Equal(["PICKPOST-301101", "MYPOST24-730011", "PICKPOST-300001"], points.Select(p => p.GetProperty("id").GetString()));
        Assert.Equal("3011", near.GetProperty("postalCode").GetString());

        // While search is allowed, a typed postcode replaces the address one. 7000 finds nothing,
        // and the reply carries a message instead.
        var zurich = await CallAsync(shopper, token, "/SwissPostShipping/Pickup/List", ("postalCode", "8005"));
        Assert.StartsWith("Post Zürich Hardbrücke", zurich.GetProperty("points")[0].GetProperty("text").GetString());
        var none = await CallAsync(shopper, token, "/SwissPostShipping/Pickup/List", ("postalCode", "7000"));
        Assert.Empty(none.GetProperty("points").EnumerateArray());
        Assert.Equal("Pickup points none found", none.GetProperty("message").GetString());

        var saved = await CallAsync(shopper, token, "/SwissPostShipping/Pickup/Save", ("id", "MYPOST24-730011"));
        Assert.True(saved.GetProperty("success").GetBoolean());
        var selection = await SelectionAsync(host);
        // The id is split at the hyphen: MYPOST24-730011 gives service MYPOST24 and number 730011,
        // and the saved point starts unverified.
        Assert.Equal(("730011", "MYPOST24", "CH", "false"), (selection.PpNumber, selection.Service, selection.CountryCode, selection.Verified));
        // UserId starts with M24 for a MYPOST24 point and with PP for a PICKPOST point, as the
        // later save shows.
        Assert.StartsWith("M24", selection.UserId);
        Assert.Contains("My Post 24 Bern Bärenplatz", WebUtility.HtmlDecode(await shopper.GetStringAsync("/Checkout/ShippingMethod")));

        // Saving the same id again leaves the point unverified; saving another id replaces it.
        await CallAsync(shopper, token, "/SwissPostShipping/Pickup/Save", ("id", "MYPOST24-730011"));
        Assert.Equal("false", (await SelectionAsync(host)).Verified);
        await CallAsync(shopper, token, "/SwissPostShipping/Pickup/Save", ("id", "PICKPOST-301101"));
        Assert.StartsWith("PP", (await SelectionAsync(host)).UserId);

        Assert.True((await CallAsync(shopper, token, "/SwissPostShipping/Pickup/Clear")).GetProperty("success").GetBoolean());
        Assert.Null(await SelectionAsync(host));
    }

    [Fact]
    public async Task Search_PostcodeOnlyWhenAllowed_CountryNotAllowed_NoAddress_AndTheRateLimit()
    {
        // With search off, the postcode field is not rendered, and a typed postcode is ignored in
        // favour of the address postcode 3011.
        await using var host = await StartAsync(s => (s.PickupPointAllowSearch, s.PickupPointCountries) = (false, "CH"));
        var (shopper, token, page) = await ShopperAsync(host);
        Assert.DoesNotContain("id=\"swisspost-pickup-postcode\"", page);
        var ignored = await CallAsync(shopper, token, "/SwissPostShipping/Pickup/List", ("postalCode", "8005"));
        Assert.Equal("3011", ignored.GetProperty("postalCode").GetString());

        await host.InScopeAsync(async s =>
        {
            var settingService = s.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<SwissPostShippingSettings>();
            // With LI as the only allowed country, the shopper's CH address yields no points.
            settings.PickupPointCountries = "LI";
            await settingService.SaveSettingAsync(settings);
            return true;
        });
        Assert.Empty((await CallAsync(shopper, token, "/SwissPostShipping/Pickup/List")).GetProperty("points").EnumerateArray());

        // The admin session has no shipping address, so its searches are answered with a
        // missing-address message until the limit is reached.
        var admin = await host.AdminAsync();
        var adminToken = Regex.Match(await admin.GetStringAsync("/Checkout/ShippingMethod"), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var messages = new List<string>();
        // One call more than PickupPointSearchesPerMinute: the first reply is about the address,
        // and the last is refused by the rate limit.
        for (var i = 0; i < SwissPostShippingDefaults.PickupPointSearchesPerMinute + 1; i++)
            messages.Add((await CallAsync(admin, adminToken, "/SwissPostShipping/Pickup/List")).GetProperty("message").GetString());
        Assert.Equal("Pickup points missing address", messages[0]);
        Assert.Equal("Pickup points too many searches", messages[^1]);
    }

    [Fact]
    public async Task Checkout_APickupOptionNeedsAPoint_AndTheOrderTakesIt()
    {
        await using var host = await StartAsync();
        var (shopper, token, _) = await ShopperAsync(host);
        var option = ("shippingoption", $"{EconomyPickup}___{PluginLog.SystemName}");

        // The first post of the pickup option answers success. The repeated post, with still no
        // point saved, is refused with error 1 and a message.
        Assert.True((await CallAsync(shopper, token, "/Checkout/SelectShippingOption", option)).GetProperty("success").GetBoolean());
        var blocked = await CallAsync(shopper, token, "/Checkout/SelectShippingOption", option);
        Assert.Equal((1, "Please choose a pickup point for the selected Swiss Post option."), (blocked.GetProperty("error").GetInt32(), blocked.GetProperty("message").GetString()));

        await CallAsync(shopper, token, "/SwissPostShipping/Pickup/Save", ("id", "PICKPOST-301101"));
        // Once a point is saved, the same option passes and redirects to the confirm page, which
        // names the point.
        var passed = await CallAsync(shopper, token, "/Checkout/SelectShippingOption", option);
        Assert.Equal("/Checkout/Confirm", passed.GetProperty("redirect").GetString());
        Assert.Contains("Post Bern Bahnhof", await shopper.GetStringAsync("/Checkout/Confirm"));

        var placed = await shopper.PostAsync("/Checkout/Confirm", null);
        var orderUrl = placed.Headers.Location!.OriginalString;
        // Placing the order clears the saved point, while the order page shows the point with its
        // address.
        Assert.Null(await SelectionAsync(host));
        Assert.Contains("Pickup point: <b>Post Bern Bahnhof, Bahnhofplatz 10, 3011 Bern</b>", await shopper.GetStringAsync(orderUrl));

        var orderId = orderUrl.Split('/').Last();
        var adminPage = await (await host.AdminAsync()).GetStringAsync("/Admin/Order/Edit/" + orderId);
        // The admin page adds the point number, 301101 from PICKPOST-301101.
        Assert.Contains("Swiss Post pickup point: <b>Post Bern Bahnhof, Bahnhofplatz 10, 3011 Bern</b> <span> (301101)</span>", adminPage);
        var notes = await host.InScopeAsync(s => Task.FromResult(s.GetRequiredService<IRepository<OrderNote>>().Table.Where(n => n.OrderId == int.Parse(orderId)).ToList()));
        // The user part is taken from the first note after its last "user ", so the test fixes
        // only the rest of the text; the note must be visible to the customer.
        Assert.Contains(notes, n => n.DisplayToCustomer && n.Note == "Pickup point: Post Bern Bahnhof, Bahnhofplatz 10, 3011 Bern (SwissPost), user " + notes[0].Note.Split("user ").Last());
    }

    [Fact]
    public async Task OrderPlaced_WithAHomeDeliveryOption_OnlyClearsThePoint()
    {
        await using var host = await StartAsync();
        var (shopper, token, _) = await ShopperAsync(host);
        await CallAsync(shopper, token, "/SwissPostShipping/Pickup/Save", ("id", "PICKPOST-301101"));
        var option = ("shippingoption", $"{Economy}___{PluginLog.SystemName}");
        // The option is posted twice, as in the pickup test; the second reply carries the
        // redirect.
        await CallAsync(shopper, token, "/Checkout/SelectShippingOption", option);
        Assert.Equal("/Checkout/Confirm", (await CallAsync(shopper, token, "/Checkout/SelectShippingOption", option)).GetProperty("redirect").GetString());

        // A point saved before choosing a home-delivery option is not copied onto the order, but
        // it is still cleared when the order is placed.
        var placed = await shopper.PostAsync("/Checkout/Confirm", null);
        Assert.Equal(HttpStatusCode.Redirect, placed.StatusCode);
        Assert.Null(await SelectionAsync(host));
        Assert.DoesNotContain("Pickup point", await shopper.GetStringAsync(placed.Headers.Location!.OriginalString));
    }
}
