/*
 * Checks that starting the example host installs the plug-in with its settings, widget activation,
 * locale resources and zone rates. It also checks that UninstallAsync removes those settings and
 * resources again.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Logger;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Xunit;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Tests;

public class InstallTests
{
    [Fact]
    public async Task HostStart_InstallsThePlugin_AndUninstallRemovesSettingsAndResources()
    {
        await using var host = await HostFixture.StartAsync();

        await host.InScopeAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<SwissPostShippingSettings>();
            Assert.True(settings.EnableEconomy);
            Assert.Equal(SwissPostShippingDefaults.DefaultEconomyName, settings.EconomyName);
            // Only the suffix is compared, because the part before it carries the port chosen at
            // start.
            Assert.EndsWith("/OAuthServer/token", settings.TokenUrl);
            Assert.Contains(PluginLog.SystemName, (await settingService.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);

            var localization = services.GetRequiredService<ILocalizationService>();
            Assert.Equal("{0} to a pickup point", await localization.GetResourceAsync(SwissPostShippingDefaults.PickupOptionNameResourceKey));

            var zoneRates = services.GetRequiredService<ISwissPostZoneRateService>();
            Assert.NotEmpty(await zoneRates.GetAllZonesAsync());
            Assert.NotEmpty(await zoneRates.GetAllRatesAsync());

            var plugin = services.GetRequiredService<SwissPostShippingMethod>();
            // UninstallAsync runs on an instance taken from the container, so that instance is
            // first given a descriptor carrying the plug-in's system name.
            plugin.PluginDescriptor = new Nop.Services.Plugins.PluginDescriptor { SystemName = PluginLog.SystemName };
            await plugin.UninstallAsync();

            Assert.Null((await settingService.LoadSettingAsync<SwissPostShippingSettings>()).TokenUrl);
            // A missing resource comes back as its own key, so equality with the key shows the
            // resource was removed.
            Assert.Equal(SwissPostShippingDefaults.PickupOptionNameResourceKey, await localization.GetResourceAsync(SwissPostShippingDefaults.PickupOptionNameResourceKey));
            // Only the first 20 keys are checked. The lambda is synchronous, so each lookup blocks
            // on Result.
            Assert.All(InstallLocaleResources.LoadResources().Keys.Take(20), key =>
                Assert.Equal(key, localization.GetResourceAsync(key).Result));
            return true;
        });
    }
}
