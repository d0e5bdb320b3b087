/*
 * Registers the plug-in's services, a default named HTTP client and a global MVC filter with the
 * dependency container when nopCommerce starts.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.API;
using MelveVo.Plugin.Shipping.SwissPostShipping.Factories;
using MelveVo.Plugin.Shipping.SwissPostShipping.Logger;
using MelveVo.Plugin.Shipping.SwissPostShipping.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Http;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Infrastructure;

/// <summary>
/// Registers the plug-in's services
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Scoped lifetime gives one instance of each service per request.
        services.AddScoped<ISwissPostZoneRateService, SwissPostZoneRateService>();
        services.AddScoped<ISwissPostRateImportExportService, SwissPostRateImportExportService>();
        services.AddScoped<ISwissPostShippingFactory, SwissPostShippingFactory>();
        services.AddScoped<ISwissPostClient, SwissPostClient>();
        services.AddScoped<ISwissPostTrackingClient, SwissPostTrackingClient>();
        services.AddScoped<ZENDATRALogger>();
        services.AddScoped<TestDataPlugin>();
        services.AddHttpClient(NopHttpDefaults.DefaultHttpClient);
        // Added to the global filter list, so the pickup-point filter runs on every MVC action,
        // not just on the plug-in's own actions.
        services.Configure<MvcOptions>(options => options.Filters.Add<PickupPointRequiredFilter>());
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Sets where this startup runs among the others, since nopCommerce orders startups by this
    /// value.
    /// </summary>
    public int Order => 3000;
}
