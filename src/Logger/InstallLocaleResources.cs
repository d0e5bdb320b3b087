/*
 * Reads the embedded LocaleResources.txt into a key-value map. The map is used to add the
 * plug-in's texts on install and to delete them on uninstall.
 */
using System.Reflection;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Logger;

/// <summary>
/// Installs the plug-in's locale resources (English) from the data file LocaleResources.txt ("key = value" per line).
/// </summary>
public static class InstallLocaleResources
{
    private const string ResourceFileName = "LocaleResources.txt";

    public static async Task InstallAsync()
    {
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(LoadResources());
    }

    public static async Task UnInstallAsync(string prefix)
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // Deletes the listed keys first and then every resource under the prefix, which also
        // removes keys under the prefix that the file does not list.
        await localizationService.DeleteLocaleResourcesAsync(LoadResources().Keys.ToList());
        await localizationService.DeleteLocaleResourcesAsync(prefix);
    }

    public static IDictionary<string, string> LoadResources()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Single throws when no embedded resource ends with the file name, or when more than one
        // does.
        var name = assembly.GetManifestResourceNames().Single(resource => resource.EndsWith(ResourceFileName, StringComparison.Ordinal));
        using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);

        var resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            var separator = line.IndexOf(" = ", StringComparison.Ordinal);
            // Comment lines, and lines with no " = " after at least one character, are skipped.
            // Only the first " = " splits a line, so "A.B = x = y" gives key "A.B" and value "x =
            // y". When a key repeats, ignoring case, the last value wins.
            if (line.StartsWith('#') || separator <= 0)
                continue;
            resources[line[..separator].Trim()] = line[(separator + 3)..].Trim();
        }

        return resources;
    }
}
