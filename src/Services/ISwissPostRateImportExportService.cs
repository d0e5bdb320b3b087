/*
 * Imports rate tables from a named stream, with an option to replace, and exports rates as bytes.
 */
namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

public interface ISwissPostRateImportExportService
{
    Task<SwissPostImportResult> ImportRatesAsync(Stream stream, string fileName, bool replace);
    Task<byte[]> ExportRatesAsync();
}
