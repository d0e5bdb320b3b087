// Example host (stand-in for nopCommerce's plug-in manager): loads the plug-ins under Plugins/ the way nopCommerce does:
// the descriptor from plugin.json, the assembly as an MVC application part, the plug-in's startup (INopStartup), its settings,
// event consumers and route providers; installs the plug-in.
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.Extensions.FileProviders;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Services.Caching;
using Nop.Services.Events;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;

namespace ExampleHost;

public record LoadedPlugin(PluginDescriptor Descriptor, Assembly Assembly, Type PluginType);

public static class PluginLoader
{
    public static List<LoadedPlugin> Plugins { get; } = [];

    public static void LoadPlugins(IServiceCollection services, IMvcBuilder mvc, IConfiguration configuration, string root)
    {
        Plugins.Clear();
        mvc.AddRazorRuntimeCompilation(options => options.FileProviders.Add(new PhysicalFileProvider(root)));
        foreach (var file in Directory.GetFiles(Path.Combine(root, "Plugins"), "plugin.json", SearchOption.AllDirectories))
        {
            var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(file))!;
            var assembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName));
            mvc.AddApplicationPart(assembly);
            var types = assembly.GetTypes().Where(type => type is { IsClass: true, IsAbstract: false }).ToList();

            foreach (var startup in types.Where(typeof(INopStartup).IsAssignableFrom).Select(type => (INopStartup)Activator.CreateInstance(type)!).OrderBy(s => s.Order))
                startup.ConfigureServices(services, configuration);
            foreach (var settings in types.Where(typeof(ISettings).IsAssignableFrom))
                HostServices.AddSettings(services, settings);
            foreach (var type in types)
            {
                foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                    services.AddScoped(consumer, type);
                if (type.BaseType is { IsGenericType: true } baseType && baseType.GetGenericTypeDefinition() == typeof(CacheEventConsumer<>))
                    services.AddTransient(baseType, type);
            }

            var pluginType = types.Single(typeof(IPlugin).IsAssignableFrom);
            services.AddScoped(pluginType);
            Plugins.Add(new LoadedPlugin(descriptor, assembly, pluginType));
        }
    }

    public static IPlugin Resolve(IServiceProvider services, LoadedPlugin plugin)
    {
        var instance = (IPlugin)services.GetRequiredService(plugin.PluginType);
        instance.PluginDescriptor = plugin.Descriptor;
        return instance;
    }

    public static void MapPluginRoutes(WebApplication app)
    {
        foreach (var provider in Plugins.SelectMany(plugin => plugin.Assembly.GetTypes())
                     .Where(type => typeof(IRouteProvider).IsAssignableFrom(type) && !type.IsAbstract)
                     .Select(type => (IRouteProvider)Activator.CreateInstance(type)!)
                     .OrderByDescending(provider => provider.Priority))
            provider.RegisterRoutes(app);

        // Configure runs in the order the types are found and is not sorted by Order, whereas
        // nopCommerce sorts its startups by Order for both ConfigureServices and Configure.
        foreach (var startup in Plugins.SelectMany(plugin => plugin.Assembly.GetTypes())
                     .Where(type => typeof(INopStartup).IsAssignableFrom(type) && !type.IsAbstract)
                     .Select(type => (INopStartup)Activator.CreateInstance(type)!))
            startup.Configure(app);
    }

    public static async Task InstallPluginsAsync(IServiceProvider services)
    {
        foreach (var plugin in Plugins.Where(plugin => !plugin.Descriptor.Installed))
        {
            await Resolve(services, plugin).InstallAsync();
            // The flag is set only in memory and is not written back anywhere, unlike nopCommerce,
            // which records installed plug-ins in a file under App_Data.
            plugin.Descriptor.Installed = true;
        }
    }
}
