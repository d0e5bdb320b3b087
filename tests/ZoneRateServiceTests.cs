/*
 * Each test wires SwissPostZoneRateService to in-memory repositories, an in-memory cache and the
 * rate and zone cache event consumers, seeds Switzerland and Germany, and then checks zone
 * resolution, rate lookup, cache clearing and default seeding. The fields are set once per test by
 * the constructor, so every test starts from empty zone and rate tables.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services.Caching;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Caching;
using Nop.Services.Directory;
using Nop.Services.InMemory;
using Xunit;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Tests;

/// <summary>The zone and rate rules of SwissPostZoneRateService over the stand-in repositories and cache.</summary>
public class ZoneRateServiceTests
{
    private readonly ISwissPostZoneRateService _service;
    private readonly IRepository<Country> _countries;
    private readonly int _ch, _de;

    public ZoneRateServiceTests()
    {
        var services = new ServiceCollection()
            .AddSingleton(typeof(IRepository<>), typeof(MemoryRepository<>))
            .AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>()
            .AddSingleton<ICountryService, InMemoryCountryService>()
            .AddSingleton<CacheEventConsumer<SwissPostRate>, SwissPostRateEventConsumer>()
            .AddSingleton<CacheEventConsumer<SwissPostZone>, SwissPostZoneEventConsumer>()
            .AddSingleton<ISwissPostZoneRateService, SwissPostZoneRateService>()
            .BuildServiceProvider();
        // The provider is made current in EngineContext before any data is inserted or the service
        // is resolved.
        EngineContext.Replace(new ServiceProviderEngine(services));
        _countries = services.GetRequiredService<IRepository<Country>>();
        // A constructor cannot await, so the insert is blocked on; the repository assigns the ids,
        // which the next lines read back by ISO code.
        _countries.InsertAsync(new List<Country> { new() { Name = "Switzerland", TwoLetterIsoCode = "CH" }, new() { Name = "Germany", TwoLetterIsoCode = "DE" } }).Wait();
        _ch = _countries.Table.Single(c => c.TwoLetterIsoCode == "CH").Id;
        _de = _countries.Table.Single(c => c.TwoLetterIsoCode == "DE").Id;
        _service = services.GetRequiredService<ISwissPostZoneRateService>();
    }

    [Fact]
    public async Task ResolveZone_ZipRangeBeforeCountryWildcardBeforeAnyCountry()
    {
        await _service.InsertZoneAsync(new SwissPostZone { Zone = 1, Name = "CH", CountryId = _ch });
        await _service.InsertZoneAsync(new SwissPostZone { Zone = 2, Name = "Zurich", CountryId = _ch, ZipFrom = "8000", ZipTo = "8099" });
        await _service.InsertZoneAsync(new SwissPostZone { Zone = 9, Name = "World", CountryId = 0 });

        // The postcode "CH-8001" still lands in the 8000 to 8099 range, so the zone 2 range wins
        // over zone 1 for the whole country.
        Assert.Equal(2, await _service.ResolveZoneAsync(_ch, "CH-8001"));
        Assert.Equal(1, await _service.ResolveZoneAsync(_ch, "3000"));
        // Germany has no zone of its own, so the CountryId 0 zone 9 is used; a lookup with country
        // 0 itself gets null, not zone 9.
        Assert.Equal(9, await _service.ResolveZoneAsync(_de, "10115"));
        Assert.Null(await _service.ResolveZoneAsync(0, "3000"));
    }

    [Fact]
    public async Task FindRate_LightestCoveringBand_ThenPerKgAboveHeaviestBand()
    {
        // Rates are inserted out of weight order, so the lookup cannot rely on insertion order.
        await _service.InsertRateAsync(new SwissPostRate { Product = "PRI", Zone = 1, Weight = 10, Price = 13.70m });
        await _service.InsertRateAsync(new SwissPostRate { Product = "PRI", Zone = 1, Weight = 2, Price = 10.50m });
        await _service.InsertRateAsync(new SwissPostRate { Product = "PRI", Zone = 1, Weight = 0, Price = 1.50m, IsPerKg = true });

        // The product code matches in any case; 2.5 kg is above the 2 kg band, so the lightest
        // band that covers it is 10 kg at 13.70.
        var band = await _service.FindRateAsync("pri", 1, 2.5m);
        Assert.Equal(13.70m, _service.CalculatePrice(band, 2.5m));

        // At 12.2 kg, which is past the heaviest 10 kg band, the per-kg rate applies, and its
        // price counts whole kilograms rounded up: 12.2 becomes 13, so 1.50 × 13.
        var perKg = await _service.FindRateAsync("PRI", 1, 12.2m);
        Assert.True(perKg.IsPerKg);
        Assert.Equal(1.50m * 13, _service.CalculatePrice(perKg, 12.2m));
        Assert.Equal(1.50m, _service.CalculatePrice(perKg, 0.2m));
        Assert.Equal(10, (await _service.GetHeaviestBandAsync("PRI", 1)).Weight);
        Assert.Null(await _service.FindRateAsync("ECO", 1, 1));
    }

    [Fact]
    public async Task CachedListsAreClearedWhenARateOrZoneChanges()
    {
        // Each insert or delete below must clear the cached list, or the counts read after it
        // would stay at their earlier values.
        var rate = new SwissPostRate { Product = "PRI", Zone = 1, Weight = 2, Price = 10 };
        await _service.InsertRateAsync(rate);
        Assert.Single(await _service.GetAllRatesAsync());

        await _service.InsertRateAsync(new SwissPostRate { Product = "PRI", Zone = 1, Weight = 5, Price = 12 });
        Assert.Equal(2, (await _service.GetAllRatesAsync()).Count);

        await _service.DeleteRateAsync(rate);
        Assert.Single(await _service.GetAllRatesAsync());

        await _service.InsertZoneAsync(new SwissPostZone { Zone = 1, Name = "CH", CountryId = _ch });
        // Zone names are looked up by zone number.
        Assert.Equal("CH", (await _service.GetZoneNamesAsync())[1]);
        await _service.InsertZoneAsync(new SwissPostZone { Zone = 2, Name = "DE", CountryId = _de });
        Assert.Equal(2, (await _service.GetZoneNamesAsync()).Count);
    }

    [Fact]
    public async Task InstallDefaults_SeedsOnceAndLeavesOutUnknownCountries()
    {
        // The second call returns false, so the defaults are seeded only once.
        Assert.True(await _service.InstallDefaultsAsync());
        Assert.False(await _service.InstallDefaultsAsync());

        var zones = await _service.GetAllZonesAsync();
        // The defaults leave out zones whose country is missing from the repository, rather than
        // storing them as country 0; Germany still resolves to zone 2.
        Assert.DoesNotContain(zones, zone => zone.Zone == 2 && zone.CountryId == 0);
        Assert.Equal(1, await _service.ResolveZoneAsync(_ch, "8001"));
        Assert.Equal(2, await _service.ResolveZoneAsync(_de, "10115"));
        Assert.NotNull(await _service.FindRateAsync(SwissPostShippingDefaults.ProductEconomy, 1, 1));
    }
}
