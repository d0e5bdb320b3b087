// Example host (stand-in for nopCommerce's host program): builds the web application, loads and installs the plug-in and
// points its settings at the Swiss Post stand-in server.
using MelveVo.Plugin.Shipping.SwissPostShipping;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace ExampleHost;

public static class ExampleHostApp
{
    public static WebApplication Build(string[] args, Action<WebApplicationBuilder> configure = null)
    {
        var root = AppContext.BaseDirectory;
        var builder = WebApplication.CreateBuilder(args);
        var settingsFile = new Microsoft.Extensions.Configuration.Json.JsonConfigurationSource
            { Path = Path.Combine(root, "appsettings.json"), Optional = true };
        settingsFile.ResolveFileProvider();
        builder.Configuration.Sources.Insert(0, settingsFile);
        configure?.Invoke(builder);
        builder.Services.AddNopStandIn(root);
        var mvc = builder.Services.AddControllersWithViews();
        PluginLoader.LoadPlugins(builder.Services, mvc, builder.Configuration, root);

        var app = builder.Build();
        EngineContext.Replace(new ServiceProviderEngine(app.Services));
        app.UseRouting();
        PluginLoader.MapPluginRoutes(app);
        app.MapControllerRoute("areas", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");

        StartShopAsync(app.Services, app.Configuration).GetAwaiter().GetResult();
        return app;
    }

    /// <summary>Seeds the demo shop, installs the plug-ins and points the plug-in at the Swiss Post stand-in.</summary>
    private static async Task StartShopAsync(IServiceProvider root, IConfiguration configuration)
    {
        using var scope = root.CreateScope();
        EngineContext.Replace(new ServiceProviderEngine(scope.ServiceProvider));
        try
        {
            await DemoData.SeedAsync(scope.ServiceProvider);
            await PluginLoader.InstallPluginsAsync(scope.ServiceProvider);

            var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<SwissPostShippingSettings>();
            var standIn = configuration.GetSection("SwissPostStandIn");
            settings.TokenUrl = standIn["TokenUrl"];
            settings.ApiBaseUrl = standIn["ApiBaseUrl"];
            settings.ClientId = standIn["ClientId"];
            settings.ClientSecret = standIn["ClientSecret"];
            settings.FrankingLicense = standIn["FrankingLicense"];
            settings.GasFrankingLicense = standIn["GasFrankingLicense"];
            await settingService.SaveSettingAsync(settings);
        }
        finally
        {
            EngineContext.Replace(new ServiceProviderEngine(root));
        }
    }
}
