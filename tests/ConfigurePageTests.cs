/*
 * Drives the admin settings controller over HTTP, mostly with the client from AdminAsync. It
 * covers the configure form, zone and rate editing, CSV import and export, the debug log file, and
 * the licence actions. Results are checked through admin notifications, rendered pages, the JSON
 * data of the grid endpoints, or services resolved in a host scope. Settings builds a full
 * configure form in which chosen fields replace the defaults. ListAsync reads the data array that
 * a grid endpoint returns. Each test starts its own host, and its steps build on the settings,
 * zones and rates left by the earlier steps.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Shipping;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Xunit;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Tests;

/// <summary>The admin configure page of SwissPostShippingSettingsController, run through the example host.</summary>
public class ConfigurePageTests
{
    /// <summary>
    /// Route prefix of the plug-in's admin controller. Each action name is appended to it.
    /// </summary>
    private const string Url = "/Admin/SwissPostShippingSettings/";

    /// <summary>
    /// Default values for a valid configure post. PackingType 2 and LabelLayout 1 are saved as
    /// PackByVolume and A7, as the first test asserts.
    /// </summary>
    private static (string, string)[] Settings(string clientSecret, params (string Key, string Value)[] more)
    {
        (string Key, string Value)[] fields =
        [
            ("Enabled", "true"), ("ClientId", "demo-client"), ("ClientSecret", clientSecret), ("FrankingLicense", "60000001"),
            ("EnableEconomy", "true"), ("EconomyName", "Economy parcel"), ("PriorityName", "Priority parcel"), ("PackingType", "2"),
            ("PackingPackageVolume", "125000"), ("RequestTimeout", "30"), ("PickupPointsMaxNumber", "5"), ("Locales[0].LanguageId", "1"),
            ("Locales[0].EconomyName", "Economy (EN)"), ("LabelLayout", "1")
        ];
        // A default field is dropped when `more` has the same key, and the `more` pairs are
        // appended. For example, ("Enabled", "false") replaces Enabled=true instead of posting
        // both values.
        return fields.Where(f => more.All(m => m.Key != f.Key)).Concat(more).Select(f => (f.Key, f.Value)).ToArray();
    }

    [Fact]
    public async Task Configure_SavesSettingsAndLocales_EnablesTheMethod_AndTestsTheCredentials()
    {
        await using var host = await HostFixture.StartAsync();
        var admin = await host.AdminAsync();
        // Uses the seeded TokenUrl, so the credential check posts to the host's configured token
        // endpoint.
        var tokenUrl = await host.InScopeAsync(async s => (await s.GetRequiredService<ISettingService>().LoadSettingAsync<SwissPostShippingSettings>()).TokenUrl);

        var page = await admin.GetStringAsync(Url + "Configure");
        Assert.Contains("value=\"" + tokenUrl + "\"", page);
        // The configure page shows the licence status, which is Unregistered because
        // TestDataPlugin always reports that.
        Assert.Contains("Unregistered", page);

        // The API base URL is built from the token URL by replacing /OAuthServer/token with
        // /api/v1.
        var response = await admin.PostFormAsync(Url + "Configure", Settings("demo-secret", ("TokenUrl", tokenUrl), ("ApiBaseUrl", tokenUrl.Replace("/OAuthServer/token", "/api/v1"))));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("success: Swiss Post credentials validated (client demo-client, franking licence 60000001).", HostExtensions.Notifications(await response.Content.ReadAsStringAsync()));

        await host.InScopeAsync(async s =>
        {
            var settingService = s.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<SwissPostShippingSettings>();
            Assert.Equal(("Economy parcel", Domain.PackingType.PackByVolume, Domain.LabelLayoutType.A7), (settings.EconomyName, settings.PackingType, settings.LabelLayout));
            // Saving with Enabled=true adds the plug-in to the active rate computation methods.
            Assert.Contains(PluginLog.SystemName, (await settingService.LoadSettingAsync<ShippingSettings>()).ActiveShippingRateComputationMethodSystemNames);
            // Locales[0] holds a separate EconomyName for language 1, which is stored as a
            // localized setting next to the plain value.
            Assert.Equal("Economy (EN)", await s.GetRequiredService<ILocalizationService>().GetLocalizedSettingAsync(settings, x => x.EconomyName, 1, 0, false, false));
            return true;
        });

        // A wrong secret fails the credential check. Enabled=false removes the method from the
        // active list.
        response = await admin.PostFormAsync(Url + "Configure", Settings("wrong-secret", ("TokenUrl", tokenUrl), ("Enabled", "false")));
        var notifications = HostExtensions.Notifications(await response.Content.ReadAsStringAsync());
        Assert.Contains(notifications, n => n.StartsWith("error: The Swiss Post credentials could not be validated") && n.Contains("Client authentication failed"));
        await host.InScopeAsync(async s =>
        {
            Assert.DoesNotContain(PluginLog.SystemName, (await s.GetRequiredService<ISettingService>().LoadSettingAsync<ShippingSettings>()).ActiveShippingRateComputationMethodSystemNames);
            return true;
        });

        // The non-numeric RequestTimeout fails model binding, so the page is shown again with the
        // message. EconomyName is not saved either, as the next line checks.
        var refused = await admin.PostFormAsync(Url + "Configure", Settings("demo-secret", ("TokenUrl", tokenUrl), ("RequestTimeout", "abc"), ("EconomyName", "Not saved")));
        Assert.Contains("The value 'abc' is not valid for Request timeout.", WebUtility.HtmlDecode(await refused.Content.ReadAsStringAsync()));
        Assert.Equal("Economy parcel", await host.InScopeAsync(async s => (await s.GetRequiredService<ISettingService>().LoadSettingAsync<SwissPostShippingSettings>()).EconomyName));

        await host.InScopeAsync(async s =>
        {
            var settingService = s.GetRequiredService<ISettingService>();
            var shippingSettings = await settingService.LoadSettingAsync<ShippingSettings>();
            // Clearing the shipping origin address shows that the credential check still succeeds
            // without one.
            shippingSettings.ShippingOriginAddressId = 0;
            await settingService.SaveSettingAsync(shippingSettings);
            return true;
        });
        response = await admin.PostFormAsync(Url + "Configure", Settings("demo-secret", ("TokenUrl", tokenUrl), ("ApiBaseUrl", tokenUrl.Replace("/OAuthServer/token", "/api/v1"))));
        Assert.Contains("success: Swiss Post credentials validated (client demo-client, franking licence 60000001).", HostExtensions.Notifications(await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task Zones_AddEditDelete_AndTheirValidationErrors()
    {
        await using var host = await HostFixture.StartAsync();
        var admin = await host.AdminAsync();

        // Every field is invalid, ZipFrom 9000 being after ZipTo 1000. All four errors are
        // reported together, in this order.
        await admin.PostFormAsync(Url + "ZoneAdd", ("NewZone.Zone", "0"), ("NewZone.Name", ""), ("NewZone.CountryId", "999"), ("NewZone.ZipFrom", "9000"), ("NewZone.ZipTo", "1000"));
        Assert.Equal(
        [
            "error: The zone number must be greater than zero.", "error: The zone name is required.", "error: The country does not exist.",
            "error: The ZIP range is invalid (at most 20 characters, \"from\" not after \"to\")."
        ], await admin.NotificationsAsync());

        // Country 1 is Switzerland, as the assertion below shows.
        await admin.PostFormAsync(Url + "ZoneAdd", ("NewZone.Zone", "4"), ("NewZone.Name", "Bern city"), ("NewZone.CountryId", "1"), ("NewZone.ZipFrom", "3000"), ("NewZone.ZipTo", "3030"));
        var zones = await ZoneListAsync(admin);
        var added = zones.Single(z => z.GetProperty("zone").GetInt32() == 4);
        Assert.Equal(("Bern city", "Switzerland", "3000"), (added.GetProperty("name").GetString(), added.GetProperty("countryName").GetString(), added.GetProperty("zipFrom").GetString()));
        var id = added.GetProperty("id").GetInt32();

        Assert.Contains("name=\"ZipTo\"", await admin.GetStringAsync(Url + "ZoneEdit/" + id));
        // Swapping the range to 3030–3000 shows the edit page again with the range error.
        var bad = await admin.PostFormAsync(Url + "ZoneEdit", ("Id", id.ToString()), ("Zone", "4"), ("Name", "Bern city"), ("CountryId", "1"), ("ZipFrom", "3030"), ("ZipTo", "3000"));
        Assert.Contains("The ZIP range is invalid", WebUtility.HtmlDecode(await bad.Content.ReadAsStringAsync()));
        // save-continue redirects back to the same zone's edit page instead of the list.
        var saved = await admin.PostFormAsync(Url + "ZoneEdit", ("Id", id.ToString()), ("Zone", "4"), ("Name", "Bern"), ("CountryId", "1"), ("ZipFrom", "3000"), ("ZipTo", "3099"), ("save-continue", ""));
        Assert.EndsWith("/ZoneEdit/" + id, saved.Headers.Location!.OriginalString);
        // ZIP 3095 lies inside the edited 3000–3099 range, so it now resolves to zone 4. Under the
        // first 3000–3030 range it would not have.
        Assert.Equal(4, await host.InScopeAsync(s => s.GetRequiredService<ISwissPostZoneRateService>().ResolveZoneAsync(1, "3095")));

        await admin.PostFormAsync(Url + "ZoneDelete", ("id", id.ToString()));
        Assert.DoesNotContain(await ZoneListAsync(admin), z => z.GetProperty("id").GetInt32() == id);
    }

    private static async Task<List<JsonElement>> ZoneListAsync(HttpClient admin)
        => (await ListAsync(admin, "ZoneList")).EnumerateArray().ToList();

    private static async Task<JsonElement> ListAsync(HttpClient admin, string action)
    {
        // draw=1 is the grid request parameter. The rows are read from the data property.
        var response = await admin.PostFormAsync(Url + action, ("draw", "1"));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("data");
    }

    [Fact]
    public async Task Rates_AddEditDelete_DuplicateRefused_AndTheRateTable()
    {
        await using var host = await HostFixture.StartAsync();
        var admin = await host.AdminAsync();

        // ECO in zone 1 at 2 kg is already seeded, so adding it again is refused.
        await admin.PostFormAsync(Url + "RateAdd", ("NewRate.Product", "ECO"), ("NewRate.Zone", "1"), ("NewRate.Weight", "2"), ("NewRate.Price", "9"));
        Assert.Equal(["error: A rate for Economy (SICURA) in zone 1 with this weight already exists."], await admin.NotificationsAsync());
        await admin.PostFormAsync(Url + "RateAdd", ("NewRate.Product", "ECO"), ("NewRate.Zone", "9"), ("NewRate.Weight", "2"), ("NewRate.Price", "9"));
        Assert.Equal(["error: Zone 9 does not exist."], await admin.NotificationsAsync());

        await admin.PostFormAsync(Url + "RateAdd", ("NewRate.Product", "ECO"), ("NewRate.Zone", "1"), ("NewRate.Weight", "5"), ("NewRate.Price", "9.40"));
        // The row just added is the ECO rate with weight 5.
        var rate = (await ListAsync(admin, "RateList")).EnumerateArray().Single(r => r.GetProperty("weight").GetDecimal() == 5);
        Assert.Equal(("Economy (SICURA) (ECO)", "1 - Switzerland"), (rate.GetProperty("productName").GetString(), rate.GetProperty("zoneName").GetString()));
        var id = rate.GetProperty("id").GetInt32().ToString();

        var pivot = await admin.GetStringAsync(Url + "RatePivot");
        Assert.Contains("<td>5 kg</td>", pivot);
        Assert.Contains("9.40 CHF", pivot);

        // Moving the rate to 10 kg collides with an existing ECO zone-1 rate at that weight, so
        // the edit is refused.
        var duplicate = await admin.PostFormAsync(Url + "RateEdit", ("Id", id), ("Product", "ECO"), ("Zone", "1"), ("Weight", "10"), ("Price", "1"));
        Assert.Contains("already exists", await duplicate.Content.ReadAsStringAsync());
        await admin.PostFormAsync(Url + "RateEdit", ("Id", id), ("Product", "ECO"), ("Zone", "1"), ("Weight", "6"), ("Price", "9.90"));
        // With the rate moved to 6 kg, a 5.5 kg lookup picks that band at 9.90.
        Assert.Equal(9.90m, (await host.InScopeAsync(s => s.GetRequiredService<ISwissPostZoneRateService>().FindRateAsync("ECO", 1, 5.5m))).Price);

        await admin.PostFormAsync(Url + "RateDelete", ("id", id));
        // After the delete, 5.5 kg falls to a seeded ECO band priced 10.70.
        Assert.Equal(10.70m, (await host.InScopeAsync(s => s.GetRequiredService<ISwissPostZoneRateService>().FindRateAsync("ECO", 1, 5.5m))).Price);
    }

    [Fact]
    public async Task ImportExport_RoundTripKeepsPerKgRates_AndABadFileChangesNothing()
    {
        await using var host = await HostFixture.StartAsync();
        var admin = await host.AdminAsync();

        var exported = await admin.GetByteArrayAsync(Url + "ExportRates");
        var csv = Encoding.UTF8.GetString(exported);
        // A `*` in the weight column marks a per-kg rate. Here INT in zone 3 costs 6.5 per kg.
        Assert.Contains("INT;3;*;6.5", csv);

        Assert.Equal(["success: 12 rate(s) imported."], await ImportAsync(admin, exported, replace: true));
        // Re-importing the export with replace gives the same bytes back, and the per-kg flag
        // survives.
        Assert.Equal(exported, await admin.GetByteArrayAsync(Url + "ExportRates"));
        Assert.True((await host.InScopeAsync(s => s.GetRequiredService<ISwissPostZoneRateService>().FindRateAsync("INT", 3, 40))).IsPerKg);

        // Zone 99 is unknown and the third row has an invalid price. Both are reported in one
        // notification, and the valid PRI row is not imported either.
        var notifications = await ImportAsync(admin, Encoding.UTF8.GetBytes("product;zone;weight;price\nECO;99;2;5\nPRI;1;2;abc\nPRI;1;50;3\n"), replace: true);
        Assert.Single(notifications);
        Assert.Contains("Unknown zone(s) in worksheets: 99", notifications[0]);
        Assert.Contains("Row 3: invalid price 'abc'", notifications[0]);
        // The unchanged export shows that a bad file changes nothing.
        Assert.Equal(exported, await admin.GetByteArrayAsync(Url + "ExportRates"));

        // A `sep=` first line sets the separator, here a tab. Without replace, the new row is
        // added and the existing rates stay.
        Assert.Equal(["success: 1 rate(s) imported."], await ImportAsync(admin, Encoding.UTF8.GetBytes("sep=\t\nproduct\tzone\tweight\tprice\nPRI\t1\t50\t3\n"), replace: false));
        Assert.Contains("PRI;1;50;3", Encoding.UTF8.GetString(await admin.GetByteArrayAsync(Url + "ExportRates")));
        Assert.Contains("INT;3;*;6.5", Encoding.UTF8.GetString(await admin.GetByteArrayAsync(Url + "ExportRates")));
    }

    private static async Task<List<string>> ImportAsync(HttpClient admin, byte[] file, bool replace)
    {
        // The form field names importratesfile and replaceRates are those the ImportRates action
        // reads. replaceRates is sent only when replacing.
        var form = new MultipartFormDataContent { { new ByteArrayContent(file), "importratesfile", "rates.csv" } };
        if (replace)
            form.Add(new StringContent("true"), "replaceRates");
        await admin.PostAsync(Url + "ImportRates", form);
        return await admin.NotificationsAsync();
    }

    [Fact]
    public async Task LogFile_CollectsDebugMessages_DownloadAndClear()
    {
        await using var host = await HostFixture.StartAsync();
        var admin = await host.AdminAsync();
        await admin.PostAsync(Url + "ClearLogFile", null);
        // An empty log file comes back as the JSON literal null.
        Assert.Equal("null", await (await admin.GetAsync(Url + "GetLogFile")).Content.ReadAsStringAsync());

        var tokenUrl = await host.InScopeAsync(async s => (await s.GetRequiredService<ISettingService>().LoadSettingAsync<SwissPostShippingSettings>()).TokenUrl);
        // showDebugInfo makes the credential check write its request and its result to the log
        // file.
        await admin.PostFormAsync(Url + "Configure", Settings("demo-secret", ("showDebugInfo", "true"), ("TokenUrl", tokenUrl)));
        await admin.PostFormAsync(Url + "Configure", Settings("demo-secret", ("showDebugInfo", "true"), ("TokenUrl", tokenUrl)));
        var log = await admin.GetStringAsync(Url + "GetLogFile");
        Assert.Contains("Request: POST", log);
        Assert.Contains("Credentials valid", log);

        await admin.PostAsync(Url + "ClearLogFile", null);
        Assert.Equal("null", await (await admin.GetAsync(Url + "GetLogFile")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Licence_TrialRenewalRefused_AndTheSystemWarningShowsTheLicenceMessage()
    {
        await using var host = await HostFixture.StartAsync();
        var admin = await host.AdminAsync();

        // The refusal text is the one TestDataPlugin.RenewTrialPeriodAsync records.
        await admin.PostAsync(Url + "ExtendTrial", null);
        Assert.Equal(["error: The licence server refused to renew the trial period."], await admin.NotificationsAsync());

        var warnings = await admin.GetStringAsync("/Admin/Common/SystemWarning");
        // The system warning page shows the licence message that TestDataPlugin returns.
        Assert.Contains($"{PluginLog.SystemName} has a problem with licensing. No licence is registered for this store", warnings);
        // A client without the admin sign-in gets 403 from the configure page.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await host.ClientAsync()).GetAsync(Url + "Configure")).StatusCode);
    }
}
