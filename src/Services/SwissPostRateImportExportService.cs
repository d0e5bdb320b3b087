/*
 * Imports and exports Swiss Post shipping rates as semicolon-delimited text with product, zone,
 * weight and price columns. On import, FileImportHelper parses the file and the columns are found
 * by header name. Each row is then validated, with its product and zone resolved to canonical
 * values, and either every row is accepted or nothing is saved. Accepted rows go through the zone
 * rate service, which receives either only the imported rates or a merge with the stored ones.
 * Export reads the stored rates from the same service and writes them in the same column order
 * that import looks for.
 */
using MelveVo.Plugin.Shipping.SwissPostShipping.Core;
using System.Globalization;
using MelveVo.Plugin.Shipping.SwissPostShipping.Helpers;
using MelveVo.Plugin.Shipping.SwissPostShipping.Domain;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Services;

public class SwissPostRateImportExportService : ISwissPostRateImportExportService
{
    /// <summary>
    /// Export writes these names as its first line, and a failed import quotes them as the required
    /// columns.
    /// </summary>
    public static readonly string[] RatesHeader =
    {
        "product",
        "zone",
        "weight",
        "price"
    };

    /// <summary>
    /// The cap only stops row processing; the unknown-zone summary and the empty-file check can
    /// still add errors after the loop breaks.
    /// </summary>
    private const int MaxReportedErrors = 30;

    private readonly ISwissPostZoneRateService _zoneRateService;

    public SwissPostRateImportExportService(
        ISwissPostZoneRateService zoneRateService)
    {
        _zoneRateService = zoneRateService;
    }

    /// <summary>
    /// When replace is false, stored rates with a different product, zone and weight key are kept
    /// alongside the imported ones.
    /// </summary>
    public virtual async Task<SwissPostImportResult> ImportRatesAsync(Stream stream, string fileName, bool replace)
    {
        var imported = new SwissPostImportResult();

        // A file that cannot be read ends the import with a single error and leaves Count unset.
        if (!FileImportHelper.TryReadDelimitedFile(stream, fileName, out var worksheet, out var readErrorMessage))
        {
            imported.Errors.Add(readErrorMessage!);
            return imported;
        }

        var productColumn = worksheet!.FindColumnIndex("product");
        var zoneColumn = worksheet.FindColumnIndex("zone");
        var weightColumn = worksheet.FindColumnIndex("weight");
        var priceColumn = worksheet.FindColumnIndex("price");

        // A missing column aborts the import before any row is read; the message lists the headers
        // actually found, then the required ones.
        if (productColumn < 0 || zoneColumn < 0 || weightColumn < 0 || priceColumn < 0)
        {
            imported.Errors.Add($"Worksheet {fileName} must contain columns: {string.Join(", ", worksheet.HeaderColumns.Where(header => !string.IsNullOrWhiteSpace(header)))}. Required columns: {string.Join(", ", RatesHeader)}.");
            return imported;
        }

        // The lookup is fetched once and used both to resolve zone names and to confirm that
        // numeric IDs exist.
        var zoneNamesLookup = await _zoneRateService.GetZoneNamesAsync();
        var importedRates = new List<ImportedRate>();
        var unknownZones = new List<string>();

        foreach (var row in worksheet.DataRows)
        {
            if (imported.Errors.Count >= MaxReportedErrors)
                break;

            var rowPrefix = $"Row {row.lineNumber}";

            if (!worksheet.TryReadField(row, productColumn, out var productText))
            {
                imported.Errors.Add($"{rowPrefix}: missing product value.");
                continue;
            }

            var product = NormalizeProduct(productText);
            if (product == null)
            {
                imported.Errors.Add($"{rowPrefix}: product '{productText}' is not supported.");
                continue;
            }

            if (!worksheet.TryReadField(row, zoneColumn, out var zoneText))
            {
                imported.Errors.Add($"{rowPrefix}: missing zone value.");
                continue;
            }

            // Numeric IDs resolve without the lookup, so ContainsKey rejects IDs that are not
            // configured. Unknown zones are gathered case-insensitively into one summary rather
            // than added per row, so they do not count toward the error cap.
            if (!TryResolveZone(zoneText, zoneNamesLookup, out var zone) || !zoneNamesLookup.ContainsKey(zone))
            {
                if (!unknownZones.Contains(zoneText!, StringComparer.OrdinalIgnoreCase))
                    unknownZones.Add(zoneText!);

                continue;
            }

            // A blank weight cell leaves weight 0 and not per-kg, while "*" gives weight 0 and
            // per-kg; both share the key weight 0, so the duplicate check treats them as the same
            // rate.
            var weight = 0m;
            var isPerKg = false;
            if (worksheet.TryReadField(row, weightColumn, out var weightText))
            {
                var isWildcardWeight = weightText.Trim() == "*";
                var parsedWeight = 0m;
                if (!isWildcardWeight && !decimal.TryParse(weightText, NumberStyles.Number, CultureInfo.InvariantCulture, out parsedWeight))
                {
                    imported.Errors.Add($"{rowPrefix}: invalid weight '{weightText}'.");
                    continue;
                }

                weight = isWildcardWeight ? 0m : parsedWeight;
                isPerKg = isWildcardWeight;
            }

            if (!worksheet.TryReadField(row, priceColumn, out var priceText))
            {
                imported.Errors.Add($"{rowPrefix}: missing price value.");
                continue;
            }

            // Parsing uses the invariant culture, so "12.50" is 12.50, and the comma is a
            // thousands separator, so "12,50" parses as 1250.
            if (!decimal.TryParse(priceText, NumberStyles.Number, CultureInfo.InvariantCulture, out var price) || price < 0m)
            {
                imported.Errors.Add($"{rowPrefix}: invalid price '{priceText}'.");
                continue;
            }

            // Products are already canonical, so an exact comparison suffices here. The first row
            // with a given key is kept and later ones are reported.
            var duplicate = importedRates.FirstOrDefault(rate =>
                rate.Product == product
                && rate.Zone == zone
                && rate.Weight == weight);

            if (duplicate != null)
            {
                imported.Errors.Add($"{rowPrefix}: duplicate rate for product {product}, zone {zone}, weight {(weight > 0m ? SwissPostShippingDefaults.FormatNumber(weight) + " kg" : "*")} (also defined in row {duplicate.RowNumber}).");
                continue;
            }

            importedRates.Add(new ImportedRate
            {
                RowNumber = row.lineNumber,
                Product = product,
                Zone = zone,
                Weight = weight,
                Price = price,
                IsPerKg = isPerKg
            });
        }

        // The zone summary is placed first so it heads the error list.
        if (unknownZones.Any())
        {
            var expectedZones = zoneNamesLookup.Any()
                ? string.Join("; ", zoneNamesLookup.Select(pair => $"{pair.Key}={pair.Value}"))
                : "(no zones are configured – create one in admin zone settings first)";

            imported.Errors.Insert(0, $"Unknown zone(s) in worksheets: {string.Join(", ", unknownZones)}. Expected zone ID/slug/name: {expectedZones}.");
        }

        // The empty-file error is added only when there are no other errors.
        if (!importedRates.Any() && imported.Success)
        {
            imported.Errors.Add($"Worksheet {fileName} does not contain any supported rate rows.");
        }

        // Any error at all means nothing is saved.
        if (!imported.Success)
            return imported;

        var rates = importedRates
            .OrderBy(rate => rate.RowNumber)
            .Select(rate => new SwissPostRate
            {
                Product = rate.Product,
                Zone = rate.Zone,
                Weight = rate.Weight,
                Price = rate.Price,
                IsPerKg = rate.IsPerKg
            })
            .ToList();

        // Stored rates whose product (case-insensitive), zone and weight match an imported rate
        // are dropped, so imported prices win; the remaining stored rates come before the imported
        // ones.
        if (!replace)
        {
            var existingRates = (await _zoneRateService.GetAllRatesAsync())
                .Where(rate => !rates.Any(imported => string.Equals(imported.Product, rate.Product, StringComparison.OrdinalIgnoreCase)
                                                      && imported.Zone == rate.Zone
                                                      && imported.Weight == rate.Weight))
                .Select(rate => new SwissPostRate
                {
                    Product = rate.Product,
                    Zone = rate.Zone,
                    Weight = rate.Weight,
                    Price = rate.Price,
                    IsPerKg = rate.IsPerKg
                })
                .ToList();

            rates = existingRates.Concat(rates).ToList();
        }

        await _zoneRateService.ReplaceRatesAsync(rates, true);

        // Count is the number of rows accepted from the file, not the size of the merged set.
        imported.Count = importedRates.Count;

        return imported;
    }

    /// <summary>
    /// Each rate becomes one semicolon-joined line after the header. The product is trimmed and
    /// upper-cased, and per-kg rates write "*" in place of their weight.
    /// </summary>
    public virtual async Task<byte[]> ExportRatesAsync()
    {
        var rates = await _zoneRateService.GetAllRatesAsync();
        var workbook = new List<string>
        {
            string.Join(";", RatesHeader)
        };

        foreach (var rate in rates)
        {
            workbook.Add(string.Join(";", new[]
            {
                (rate.Product ?? string.Empty).Trim().ToUpperInvariant(),
                rate.Zone.ToString(),
                rate.IsPerKg ? "*" : SwissPostShippingDefaults.FormatNumber(rate.Weight),
                SwissPostShippingDefaults.FormatNumber(rate.Price)
            }));
        }

        return FileImportHelper.EncodeAsUtf8Bytes(workbook);
    }

    // ── lookup helpers ─────────────────────────────────────────────────────

    /// <summary>
    /// Resolves a worksheet's Zone cell to its numeric ID.
    /// Accepts the numeric ID (optionally with a " – Name" suffix) or the zone name.
    /// </summary>
    private static bool TryResolveZone(string? value, IDictionary<int, string> zoneNames, out int zone)
    {
        // Zone is set to 0 whenever resolution fails.
        zone = 0;

        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length == 0)
            return false;

        // A plain integer is accepted only if it is positive, so "0" or "-3" fails outright and is
        // never tried as a name.
        if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out zone))
            return zone > 0;

        // This is the "ID – Name" form with an en dash and spaces, e.g. "3 – Europe" gives 3; a
        // plain hyphen does not match and falls through to the name search.
        var separator = normalized.IndexOf(" – ", StringComparison.Ordinal);
        if (separator > 0 && int.TryParse(normalized[..separator], NumberStyles.Integer, CultureInfo.InvariantCulture, out zone))
            return zone > 0;

        // Names are compared case-insensitively, and the first matching entry wins.
        foreach (var pair in zoneNames)
        {
            if (string.Equals(pair.Value, normalized, StringComparison.OrdinalIgnoreCase))
            {
                zone = pair.Key;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves a worksheet's Product cell to its canonical product id. Accepts any value the
    /// product catalogue normalizes, the display name, or the display name followed by the id.
    /// </summary>
    private static string? NormalizeProduct(string? value)
    {
        // Null input becomes an empty string before it is passed to the catalogue.
        var trimmed = (value ?? string.Empty).Trim();

        var normalized = SwissPostProducts.NormalizeProduct(trimmed);
        if (normalized != null)
            return normalized;

        // As a fallback, the display name is matched alone or in the "Name (id)" form,
        // case-insensitively.
        foreach (var pair in SwissPostProducts.AllProducts)
        {
            if (string.Equals(pair.Value, trimmed, StringComparison.OrdinalIgnoreCase)
                || string.Equals($"{pair.Value} ({pair.Key})", trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Key;
            }
        }

        return null;
    }

    /// <summary>
    /// Holds a validated row together with its source line number, which is used in duplicate
    /// messages and for ordering before the rows are turned into SwissPostRate objects.
    /// </summary>
    private class ImportedRate
    {
        public int RowNumber { get; set; }

        public string Product { get; set; } = null!;

        public int Zone { get; set; }

        public decimal Weight { get; set; }

        public decimal Price { get; set; }

        public bool IsPerKg { get; set; }
    }
}
