using System;
using System.Globalization;
using System.Linq;

/// <summary>
/// Shared invariant decimal and integer parsing.
/// </summary>
internal static class InvariantNumberParser
{
    private const NumberStyles DecimalStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
    private const NumberStyles IntegerStyles = NumberStyles.Integer;

    /// <summary>
    /// Normalize raw text before numeric parsing.
    /// Edge case: empty or null input returns an empty string.
    /// </summary>
    public static string Normalize(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value.Replace(e.a("\u0005DC$#rFê", 59074), string.Empty, StringComparison.OrdinalIgnoreCase).Replace(e.a("\u0019wrîØ\u008eÝ", 59265), string.Empty).Replace(e.a("\u0086ô9¥\u009d¬M\u0012", 62168), string.Empty).Replace(e.a("2»¨¿ Â<³", 61648), string.Empty).Replace(e.a("ÚY\u009b«\u008füN\b$", 60069), string.Empty).Replace(e.a("±>²\u0019Â\\ú", 63071), string.Empty).Replace(e.a("\u001c*Ó®=[\u0084", 62049), string.Empty).Replace(e.a("qÇ76öÑ¥\u009f", 61568), string.Empty).Trim();
    }

    /// <summary>
    /// Parse decimal values using invariant culture while allowing formatted text.
    /// Assumption: a single comma is treated as a decimal separator.
    /// Edge case: multiple commas or periods, or a mix of both, are rejected as ambiguous.
    /// </summary>
    public static bool TryParseDecimal(string value, out decimal result)
    {
        result = default(decimal);
        string normalized = Normalize(value);
        if (normalized.Length == 0)
        {
            return false;
        }
        int commaCount = normalized.Count((char c) => c == ',');
        int periodCount = normalized.Count((char c) => c == '.');
        if (commaCount > 0 && periodCount > 0 || commaCount > 1 || periodCount > 1)
        {
            return false;
        }
        if (commaCount == 1)
        {
            normalized = normalized.Replace(',', '.');
        }
        return decimal.TryParse(normalized, DecimalStyles, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Parse integer values using the shared normalization rules.
    /// Edge case: empty or malformed text returns false.
    /// </summary>
    public static bool TryParseInt(string value, out int result)
    {
        result = 0;
        string normalized = Normalize(value);
        return normalized.Length > 0 && int.TryParse(normalized, IntegerStyles, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Parse dimensional constraints that may carry a minimum marker.
    /// Assumption: leading or trailing &gt;, +, = markers and spaces are not part of the numeric value.
    /// Edge case: malformed or negative values return false.
    /// </summary>
    public static bool TryParseDimension(string value, out decimal result, out bool isMinimum)
    {
        result = default(decimal);
        isMinimum = false;
        string normalized = Normalize(value).ToUpperInvariant().Replace(e.a("\u00177e \u001de\u0011", 61418), string.Empty)
            .Trim();
        if (normalized.Length == 0)
        {
            return false;
        }
        if (normalized.StartsWith(e.a("/î«\u008d\u0004ûk{;<", 63704)) || normalized.StartsWith(e.a("&õK0IÇ/eî", 57609)) || normalized.EndsWith(e.a("&õK0IÇ/eî", 57609)))
        {
            isMinimum = true;
            normalized = normalized.Trim(new char[4] { '>', '+', '=', ' ' });
        }
        return TryParseDecimal(normalized, out result) && result >= decimal.Zero;
    }

    /// <summary>
    /// Format a decimal value using invariant culture for API requests.
    /// Edge case: the caller controls rounding before formatting.
    /// </summary>
    public static string FormatDecimal(decimal value)
    {
        return value.ToString(e.a("m#C\u0019\u0004@-¼x", 58261), CultureInfo.InvariantCulture);
    }
}
