using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Helpers
{
    /// <summary>
    /// Holds the contents of a parsed delimited file:
    ///   - HeaderColumns: trimmed column names taken from the file's header row
    ///   - DataRows: each data row split into its cells, in the order the header defines
    /// Lookups match columns by name (not position), so header renames and reordering in
    /// the source system are absorbed without code changes.
    /// </summary>
    internal sealed class DelimitedFileContent
    {
        // Index columns by normalized header name (name-keyed lookups, not positional).
        private readonly Dictionary<string, int> _columnIndexByName = new Dictionary<string, int>(StringComparer.Ordinal);
        public DelimitedFileContent(
            string label,
            string[] headerColumns,
            IReadOnlyList<DelimitedRowData> dataRows,
            char delimiter)
        {
            Label = label;
            HeaderColumns = headerColumns;
            DataRows = dataRows;
            Delimiter = delimiter;

            // Index every column once, keyed by its normalized header name.
            for (var i = 0; i < headerColumns.Length; i++)
            {
                var key = NormalizeColumnName(headerColumns[i]);
                if (key.Length > 0 && !_columnIndexByName.ContainsKey(key))
                    _columnIndexByName[key] = i;
            }
        }
        /// <summary>Filename only, used in import error/log messages.</summary>
        public string Label { get; }
        /// <summary>Trimmed header column names, in file order.</summary>
        public string[] HeaderColumns { get; }
        /// <summary>Data rows (header excluded), each a list of cell values in header order.</summary>
        public IReadOnlyList<DelimitedRowData> DataRows { get; }
        /// <summary>
        /// The single actual delimiter (&#39;,&#39;, &#39;;&#39;, or tab), confirmed by the parser, exposed for the round trip writer.
        /// </summary>
        public char Delimiter { get; }
        public static string NormalizeColumnName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;

            return new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }
        /// <summary>
        /// Finds the index of the column that matches any of the supplied names. Names are
        /// compared via NormalizeColumnName, so "Beleg-Nr.", "Belegnr", and
        /// "beleg nr" all resolve identically. Pass multiple aliases to support a column that
        /// was renamed across system versions; the first alias that matches any column wins.
        /// Returns -1 if none of the supplied aliases match any column's header.
        /// </summary>
        public int FindColumnIndex(params string[] acceptedHeaderNames)
        {
            foreach (var headerName in acceptedHeaderNames)
            {
                if (_columnIndexByName.TryGetValue(NormalizeColumnName(headerName), out var index))
                    return index;
            }

            return -1;
        }
        /// <summary>
        /// Reads a single trimmed cell by column index for one data row. Returns false if the
        /// index is outside the row (outputValue is null) or if the trimmed cell is empty.
        /// </summary>
        public bool TryReadField(
            DelimitedRowData row,
            int columnIndex,
            out string outputValue)
        {
            outputValue = null;

            if (columnIndex < 0 || columnIndex >= row.cells.Length)
                return false;

            outputValue = (row.cells[columnIndex] ?? string.Empty).Trim();
            return outputValue.Length > 0;
        }
    }
    /// <summary>
    /// Internal bundle pairing the cells of a data row with its 1-based absolute line number in
    /// the file, so parse errors can point at the exact line the user needs to fix.
    /// </summary>
    internal sealed class DelimitedRowData
    {
        public DelimitedRowData(string[] cells, int lineNumber)
        {
            this.cells = cells;
            this.lineNumber = lineNumber;
        }
        public string[] cells { get; }
        public int lineNumber { get; }
    }
    /// <summary>
    /// Format-neutral parsing and CSV-style escaping for delimited order import files.
    /// Intended for new importing of any order management to use, these makes
    /// the underlying parse and write logic source-agnostic.
    /// </summary>
    internal static class FileImportHelper
    {
        /// <summary>Fallback delimiter if one cannot be inferred from the header line.</summary>
        public const char DefaultDelimiter = ';';

        /// <summary>
        /// Reads a file from a stream into a buffer and parses it. Attempts strict
        /// UTF-8 first (accepts both BOM'd and BOM-less files); if the data is not valid
        /// UTF-8, falls back to Latin-1 so files written in other encodings (common for
        /// variations produced by differing vendor systems) still parse cleanly.
        /// </summary>
        public static bool TryReadDelimitedFile(
            Stream fileStream,
            string label,
            out DelimitedFileContent outputContent,
            out string errorMessage)
        {
            outputContent = null;
            errorMessage = null;

            byte[] buffer;
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    fileStream.CopyTo(memoryStream);
                    buffer = memoryStream.ToArray();
                }
            }
            catch (Exception exception)
            {
                errorMessage = DefaultFormat.fileErrorPrefix + label + DefaultFormat.readErrorFragment + exception.Message;
                return false;
            }

            string text;
            try
            {
                text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(buffer);
            }
            catch (DecoderFallbackException)
            {
                text = Encoding.Latin1.GetString(buffer);
            }

            using (var textReader = new StringReader(text))
            {
                return TryReadDelimitedContent(textReader, label, out outputContent, out errorMessage);
            }
        }

        /// <summary>
        /// Parses a delimited file from a TextReader into a header and data rows. An optional
        /// delimiter directive line before the header fixes the delimiter; otherwise it is
        /// inferred from the header line by InferDelimiterFromHeaderLine. Header cells are
        /// trimmed; data rows are kept as parsed, padded to the header width, and rows whose
        /// cells are all blank are dropped. Blank and comment lines are skipped, but each data
        /// row retains the absolute line number it was read from for accurate error reporting.
        /// </summary>
        public static bool TryReadDelimitedContent(
            TextReader textReader,
            string label,
            out DelimitedFileContent outputContent,
            out string errorMessage)
        {
            outputContent = null;
            errorMessage = null;

            string[] headerColumns = null;
            char delimiter = DefaultDelimiter;
            char? configuredDelimiter = null;
            var dataRows = new List<DelimitedRowData>();
            var lineNumber = 0;
            string line;
            while ((line = textReader.ReadLine()) != null)
            {
                lineNumber++;
                if (lineNumber == 1)
                    line = StripBom(line);

                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith(DefaultFormat.commentPrefix))
                    continue;

                if (headerColumns == null)
                {
                    var trimmedHeaderLine = line.Trim(' ');
                    if (trimmedHeaderLine.Length == 5
                        && trimmedHeaderLine.StartsWith(BaseStructureDefault.XDelimitSelection, StringComparison.OrdinalIgnoreCase))
                    {
                        configuredDelimiter = trimmedHeaderLine[4];
                    }
                    else
                    {
                        delimiter = configuredDelimiter
                            ?? InferDelimiterFromHeaderLine(line);
                        if (!TryParseDelimitedLine(line, delimiter, out var splitHeaderColumns))
                        {
                            errorMessage = DefaultFormat.fileErrorPrefix + label + DefaultFormat.headerParseErrorFragment + lineNumber + DefaultFormat.headerOpenQuoteErrorFragment;
                            return false;
                        }

                        for (var i = 0; i < splitHeaderColumns.Length; i++)
                            splitHeaderColumns[i] = splitHeaderColumns[i].Trim();
                        headerColumns = splitHeaderColumns;
                    }
                    continue;
                }

                if (!TryParseDelimitedLine(line, delimiter, out var cells))
                {
                    errorMessage = DefaultFormat.fileErrorPrefix + label + DefaultFormat.headerParseErrorFragment + lineNumber + DefaultFormat.dataParseErrorFragment;
                    return false;
                }

                if (cells.Length > headerColumns.Length)
                {
                    errorMessage = DefaultFormat.fileErrorPrefix + label + DefaultFormat.headerParseErrorFragment + lineNumber + DefaultFormat.lineCountErrorFragment + cells.Length + DefaultFormat.lineCountErrorFragment1 + headerColumns.Length + DefaultFormat.lineCountErrorFragment2 + delimiter + DefaultFormat.lineCountErrorFragment3;
                    return false;
                }
                if (cells.Length < headerColumns.Length)
                    cells = cells.Concat(Enumerable.Repeat(string.Empty, headerColumns.Length - cells.Length)).ToArray();

                if (cells.All(string.IsNullOrWhiteSpace))
                    continue;

                dataRows.Add(new DelimitedRowData(cells, lineNumber));
            }

            if (headerColumns == null)
            {
                errorMessage = DefaultFormat.fileErrorPrefix + label + DefaultFormat.emptyFileErrorFragment;
                return false;
            }

            outputContent = new DelimitedFileContent(label, headerColumns, dataRows, delimiter);
            return true;
        }

        /// <summary>
        /// Infers the file's single delimiter character from its header line by counting
        /// semicolons, commas and tabs. A tab wins only if it occurs more often than both
        /// other candidates; otherwise a comma wins if it occurs more often than a semicolon,
        /// and in every other case (including no delimiter at all) the semicolon is used.
        /// </summary>
        public static char InferDelimiterFromHeaderLine(string headerLine)
        {
            var semicolonCount = headerLine.Count(character => character == ';');
            var commaCount = headerLine.Count(character => character == ',');
            var tabCount = headerLine.Count(character => character == '\t');

            if (tabCount > semicolonCount && tabCount > commaCount)
                return '\t';

            if (commaCount > semicolonCount)
                return ',';

            return ';';
        }

        /// <summary>
        /// Splits a header or data line, honoring quoted fields (including embedded delimiters
        /// and doubled quote escapes). Cell values are not trimmed.
        /// Returns false only for structurally irrecoverable input (a quote never closed),
        /// so the caller can surface a specific diagnostic rather than silently reinterpret
        /// the rest of the line.
        /// </summary>
        private static bool TryParseDelimitedLine(
            string line,
            char delimiter,
            out string[] columns)
        {
            columns = null;
            var parsedColumns = new List<string>();
            var buffer = new StringBuilder();
            var inQuotes = false;

            for (var i = 0; i < line.Length; i++)
            {
                var character = line[i];
                if (inQuotes)
                {
                    if (character != '"')
                    {
                        buffer.Append(character);
                    }
                    else if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        buffer.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    if (character == '"' && buffer.Length == 0)
                    {
                        inQuotes = true;
                    }
                    else if (character == delimiter)
                    {
                        parsedColumns.Add(buffer.ToString());
                        buffer.Clear();
                    }
                    else
                    {
                        buffer.Append(character);
                    }
                }
            }

            if (inQuotes)
            {
                return false;
            }

            parsedColumns.Add(buffer.ToString());
            columns = parsedColumns.ToArray();
            return true;
        }
        /// <summary>
        /// Quotes a single value CSV-style for writing: if it contains the delimiter, a comma,
        /// a semicolon, a double-quote, or a line break, wraps it in double quotes and doubles
        /// any embedded quotes; otherwise returns it unchanged.
        /// </summary>
        public static string CsvEscapeField(
            string value,
            char delimiter = ';')
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            if (value.IndexOfAny(new[] { delimiter, ',', ';', '"', '\r', '\n' }) < 0)
                return value;

            return DefaultFormat.quote + value.Replace(DefaultFormat.quote, DefaultFormat.doubleQuote) + DefaultFormat.quote;
        }

        /// <summary>Escapes the field values and joins them into one delimited line.</summary>
        public static string CsvEscapeLine(
            IEnumerable<string> fields,
            char delimiter = ';') => string.Join(delimiter.ToString(), fields.Select(field => CsvEscapeField(field, delimiter)));

        /// <summary>
        /// Joins the lines with a trailing line separator and encodes them as UTF-8, suitable
        /// for returning from a download action as a file. A UTF-8 byte-order mark is prepended.
        /// </summary>
        public static byte[] EncodeAsUtf8Bytes(IEnumerable<string> lines)
        {
            var joined = string.Join(DefaultFormat.newlineSeparator, lines) + DefaultFormat.newlineSeparator;
            var preamble = Encoding.UTF8.GetPreamble();
            var payload = Encoding.UTF8.GetBytes(joined);
            var result = new byte[preamble.Length + payload.Length];
            Buffer.BlockCopy(preamble, 0, result, 0, preamble.Length);
            Buffer.BlockCopy(payload, 0, result, preamble.Length, payload.Length);

            return result;
        }
        private static string StripBom(string line)
        {
            if (line.Length > 0 && line[0] == '\uFEFF')
                return line.Substring(1);
            return line;
        }
    }
}

namespace MelveVo.Plugin.Shipping.SwissPostShipping.Helpers
{
    /// <summary>Texts and tokens of the delimited-file reader and writer.</summary>
    internal static class DefaultFormat
    {
        public const string fileErrorPrefix = "File ";
        public const string readErrorFragment = ": the file could not be read. ";
        public const string commentPrefix = "#";
        public const string headerParseErrorFragment = ", line ";
        public const string headerOpenQuoteErrorFragment = ": the header has a quote that is never closed.";
        public const string dataParseErrorFragment = ": the row has a quote that is never closed.";
        public const string lineCountErrorFragment = ": the row has ";
        public const string lineCountErrorFragment1 = " cells, but the header has ";
        public const string lineCountErrorFragment2 = " (delimiter '";
        public const string lineCountErrorFragment3 = "').";
        public const string emptyFileErrorFragment = ": the file has no header row.";
        public const string quote = "\"";
        public const string doubleQuote = "\"\"";
        public const string newlineSeparator = "\r\n";
    }

    /// <summary>Structure tokens of a delimited file.</summary>
    internal static class BaseStructureDefault
    {
        /// <summary>The delimiter directive line ("sep=;"): these four characters, then the delimiter.</summary>
        public const string XDelimitSelection = "sep=";
    }
}
