/*
 * Runs the Swiss Post rate method inside a host that each test starts for itself. ConfigureAsync
 * edits the plug-in settings and adds the method to the active rate computation methods.
 * QuoteAsync builds a GetShippingOptionRequest from a country code, a ZIP and a cart of seeded
 * product IDs, then calls GetShippingOptionsAsync in a service scope. Rates turns the response
 * into a map from option name to rate. Settings changed mid-test stay in force for every later
 * quote in that test, so the order of the steps matters.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Shipping;
using Xunit;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Tests;

/// <summary>Swiss Post shipping options and rates at checkout (SwissPostShippingMethod.GetShippingOptionsAsync).</summary>
public class CheckoutRatesTests
{
    /// <summary>
    /// Product IDs from the seeded catalogue. QuoteAsync looks each one up with First, so an ID
    /// that isn't seeded throws instead of quoting.
    /// </summary>
    private const int Coffee = 1, TeaSet = 2, Bench = 3;

    /// <summary>
    /// Saves the changed plug-in settings and puts the plug-in's system name in the active list if
    /// it is missing. Without that, the shipping settings would not name the method as active.
    /// </summary>
    private static Task ConfigureAsync(HostFixture host, Action<SwissPostShippingSettings> change) => host.InScopeAsync(async s =>
    {
        var settingService = s.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<SwissPostShippingSettings>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
        var shippingSettings = await settingService.LoadSettingAsync<ShippingSettings>();
        if (!shippingSettings.ActiveShippingRateComputationMethodSystemNames.Contains(PluginLog.SystemName))
            shippingSettings.ActiveShippingRateComputationMethodSystemNames.Add(PluginLog.SystemName);
        await settingService.SaveSettingAsync(shippingSettings);
        // The lambda returns a value only because every InScopeAsync call in these tests does.
        return true;
    });

    private static Task<GetShippingOptionResponse> QuoteAsync(HostFixture host, string country, string zip, params (int Product, int Quantity)[] cart)
        => host.InScopeAsync(async s =>
        {
            // Passing null as the country gives no address at all. A code with no matching country
            // gives an address whose CountryId is null, which the method reports as a missing
            // country.
            var countries = s.GetRequiredService<IRepository<Country>>().Table.ToList();
            var products = s.GetRequiredService<IRepository<Product>>();
            var request = new GetShippingOptionRequest
            {
                Customer = s.GetRequiredService<IRepository<Customer>>().Table.First(c => !c.IsAdmin),
                StoreId = 1,
                ShippingAddress = country == null ? null : new Address { CountryId = countries.FirstOrDefault(c => c.TwoLetterIsoCode == country)?.Id, ZipPostalCode = zip, City = "Town" },
                Items = cart.Select(line => new GetShippingOptionRequest.PackageItem(
                    new ShoppingCartItem { ProductId = line.Product, Quantity = line.Quantity }, products.Table.First(p => p.Id == line.Product))).ToList()
            };
            return await s.GetRequiredService<SwissPostShippingMethod>().GetShippingOptionsAsync(request);
        });

    /// <summary>
    /// ToDictionary throws on a duplicate name, so this also checks that option names are unique.
    /// </summary>
    private static Dictionary<string, decimal> Rates(GetShippingOptionResponse response) => response.ShippingOptions.ToDictionary(o => o.Name, o => o.Rate);

    [Fact]
    public async Task Checkout_ListsTheOptionsOfTheShoppersCart_FromTheZoneAndRateTables()
    {
        await using var host = await HostFixture.StartAsync();
        await ConfigureAsync(host, s => { s.EnableInternational = true; s.EconomyDescription = "2 days"; });

        // Reads the rendered checkout page. The regex pairs each option-name with the option-rate
        // that follows it.
        var page = await (await host.ClientAsync()).GetStringAsync("/Checkout/ShippingMethod");
        var options = Regex.Matches(page, "option-name\">([^<]*)</b> \\(<span class=\"option-rate\">([^<]*)<").Select(m => (m.Groups[1].Value, m.Groups[2].Value));
        Assert.Equal([("Economy parcel to pickup point", "10.70"), ("Priority parcel to pickup point", "13.70")], options);
        Assert.Contains("2 days", page);

        var germany = await QuoteAsync(host, "DE", "10115", (Coffee, 2), (TeaSet, 1));
        // Germany gets only the international Priority option, because Economy is not offered
        // there.
        Assert.Equal(new Dictionary<string, decimal> { ["international Priority parcel to pickup point"] = 58.00m }, Rates(germany));
    }

    [Fact]
    public async Task Packing_EachPackingTypeMakesItsPackages_WithTheMinimumWeight()
    {
        await using var host = await HostFixture.StartAsync();
        await ConfigureAsync(host, s => s.PackingType = Domain.PackingType.PackByDimensions);
        // PackByDimensions puts two coffees and a tea set into one package at 10.70.
        Assert.Equal(10.70m, Rates(await QuoteAsync(host, "CH", "3011", (Coffee, 2), (TeaSet, 1)))["Economy parcel to pickup point"]);

        await ConfigureAsync(host, s => s.PackingType = Domain.PackingType.PackByOneItemPerPackage);
        // One item per package gives three packages: each coffee at 8.50 and the tea set at 10.70.
        Assert.Equal(8.50m + 8.50m + 10.70m, Rates(await QuoteAsync(host, "CH", "3011", (Coffee, 2), (TeaSet, 1)))["Economy parcel to pickup point"]);

        await ConfigureAsync(host, s => { s.PackingType = Domain.PackingType.PackByVolume; s.PackingPackageVolume = 8000; });
        // An 8000 package volume splits the same cart into three packages, each at 8.50.
        Assert.Equal(3 * 8.50m, Rates(await QuoteAsync(host, "CH", "3011", (Coffee, 2), (TeaSet, 1)))["Economy parcel to pickup point"]);

        await ConfigureAsync(host, s => { s.PackingType = Domain.PackingType.PackByDimensions; s.MinimumPackageWeight = 2.5m; });
        // A lone coffee costs 8.50 as its own package above, but the 2.5 minimum weight lifts it
        // to the 10.70 rate.
        Assert.Equal(10.70m, Rates(await QuoteAsync(host, "CH", "3011", (Coffee, 1)))["Economy parcel to pickup point"]);
    }

    [Fact]
    public async Task Price_BandPerKgAndBulky_ThenHandlingChargeRoundingAndConversion()
    {
        await using var host = await HostFixture.StartAsync();
        await ConfigureAsync(host, s => { s.EnableInternational = true; s.RoundToFiveRappen = false; });
        // Spain is inserted because QuoteAsync needs a country row to resolve "ES".
        await host.InScopeAsync(async s => { await s.GetRequiredService<IRepository<Country>>().InsertAsync(new Country { Name = "Spain", TwoLetterIsoCode = "ES" }); return true; });
        // Ten coffees fit a weight band priced 80.00. Eleven go past it, so the per-kg price of
        // 6.50 is charged 11 times.
        Assert.Equal(80.00m, Rates(await QuoteAsync(host, "ES", "28001", (Coffee, 10)))["international Priority parcel to pickup point"]);
        Assert.Equal(6.50m * 11, Rates(await QuoteAsync(host, "ES", "28001", (Coffee, 11)))["international Priority parcel to pickup point"]);
        // Fourteen coffees add 15 to the per-kg price, and two benches add 10 to each 23.00
        // package. These are the bulky surcharges the test name refers to.
        Assert.Equal(6.50m * 14 + 15m, Rates(await QuoteAsync(host, "ES", "28001", (Coffee, 14)))["international Priority parcel to pickup point"]);
        Assert.Equal(2 * (23.00m + 10m), Rates(await QuoteAsync(host, "CH", "3011", (Bench, 2)))["Economy parcel to pickup point"]);

        await ConfigureAsync(host, s => s.AdditionalHandlingCharge = 1.23m);
        Assert.Equal(10.70m + 1.23m, Rates(await QuoteAsync(host, "CH", "3011", (TeaSet, 1)))["Economy parcel to pickup point"]);
        await ConfigureAsync(host, s => { s.AdditionalHandlingCharge = 10; s.AdditionalHandlingChargePercentage = true; });
        Assert.Equal(11.77m, Rates(await QuoteAsync(host, "CH", "3011", (TeaSet, 1)))["Economy parcel to pickup point"]);
        await ConfigureAsync(host, s => s.RoundToFiveRappen = true);
        // The same 11.77 rounded to five rappen becomes 11.75.
        Assert.Equal(11.75m, Rates(await QuoteAsync(host, "CH", "3011", (TeaSet, 1)))["Economy parcel to pickup point"]);
    }

    [Fact]
    public async Task PickupOptions_OnlyWhenEnabledAndTheCountryIsAllowed_WithTheirFee()
    {
        await using var host = await HostFixture.StartAsync();
        // With pickup points disabled, the cart gets only the two home-delivery options.
        Assert.Equal(2, (await QuoteAsync(host, "CH", "3011", (Coffee, 1))).ShippingOptions.Count);

        await ConfigureAsync(host, s => { s.PickupPointsEnabled = true; s.PickupPointCountries = "CH"; s.PickupPointFeeOverride = true; s.PickupPointFee = 4m; });
        var rates = Rates(await QuoteAsync(host, "CH", "3011", (Coffee, 1)));
        // Enabling pickup points for CH doubles the options. The pickup Economy option costs the
        // flat overridden fee of 4, while Priority keeps its own rate of 10.50.
        Assert.Equal(4, rates.Count);
        Assert.Equal(4m, rates["Economy parcel to pickup point to a pickup point"]);
        Assert.Equal(10.50m, rates["Priority parcel to pickup point"]);
        // LI is not in PickupPointCountries, so it gets only the two home-delivery options.
        Assert.Equal(2, (await QuoteAsync(host, "LI", "9490", (Coffee, 1))).ShippingOptions.Count);
    }

    [Fact]
    public async Task Request_WithoutItemsAddressOrCountry_IsRefused()
    {
        await using var host = await HostFixture.StartAsync();
        // An empty cart, no address and an unknown country each give a single error with its own
        // text.
        Assert.Equal(["There are no items to ship"], (await QuoteAsync(host, "CH", "3011")).Errors);
        Assert.Equal(["The shipping address is missing"], (await QuoteAsync(host, null, null, (Coffee, 1))).Errors);
        Assert.Equal(["The shipping country is missing"], (await QuoteAsync(host, "XX", "3011", (Coffee, 1))).Errors);
    }
}
