/*
 * Fills an embedded Excel template with a taxpayer header and a table of rows, and returns the
 * finished workbook as bytes. Write resolves the requested column names into cached, compiled
 * property readers through ColumnCache, then copies the template into memory and adds three new
 * cell styles with AddStyle. It writes the header cells with Set, replaces every row from 8 down
 * with a header row and one row per item built by CreateCell, and freezes the panes. Populate
 * decides for each cell whether it is stored as a number or as inline text.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ObleNo.Application.Cfdi;
using SpreadsheetSheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using SpreadsheetRow = DocumentFormat.OpenXml.Spreadsheet.Row;
using SpreadsheetCell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using Spreadsheet = DocumentFormat.OpenXml.Spreadsheet;

namespace ObleNo.LocalServices;

public sealed class UuidReportWriter : IUuidReportWriter, IGridReportWriter
{
    /// <summary>
    /// Passes cancelled-CFDI rows to the generic overload, keeping "Busqueda" as the default title.
    /// </summary>
    public byte[] Write(
        IReadOnlyList<CalnoTia.VisorCFDI.oVisorCfdiCancelados> rows,
        IReadOnlyList<string> columns,
        ObleNo.Application.Access.Taxpayer taxpayer,
        DateTime date,
        CancellationToken ct,
        string title = "Busqueda") =>
        Write<CalnoTia.VisorCFDI.oVisorCfdiCancelados>(rows, columns, taxpayer, date, ct, title);

    public byte[] Write<T>(
        IReadOnlyList<T> rows,
        IReadOnlyList<string> columns,
        ObleNo.Application.Access.Taxpayer taxpayer,
        DateTime date,
        CancellationToken ct,
        string title)
    {
        // Rows handed over as object are read through the runtime type of the first row.
        var accessors = ColumnCache<T>.Resolve(columns,
            typeof(T) == typeof(object) && rows.Count > 0 ? rows[0]!.GetType() : typeof(T));
        // An empty column list reaches this check with an empty accessor array, because Resolve
        // throws earlier only for a name it cannot find.
        if (accessors.Length == 0)
        {
            throw new ArgumentException("Se requiere una columna.");
        }
        // The embedded template is copied into a writable MemoryStream, so the resource stream is
        // only read and the copy is opened for editing.
        using var template = typeof(UuidReportWriter).Assembly
            .GetManifestResourceStream("ObleNo.LocalServices.Reporte.xlsx")!;
        using var output = new MemoryStream();
        template.CopyTo(output);
        // The document has to be disposed before output.ToArray runs, because disposing it writes
        // the edited parts back into the stream.
        using (var document = SpreadsheetDocument.Open(output, true))
        {
            var workbookPart = document.WorkbookPart!;
            // Single throws if the template has no sheet named "Reporte" or has more than one.
            var sheet = workbookPart.Workbook.Sheets!.Elements<SpreadsheetSheet>()
                .Single(x => x.Name == "Reporte");
            var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id!);
            var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>()!;
            var stylesheet = workbookPart.WorkbookStylesPart!.Stylesheet!;
            // Each call appends three new fonts, fills and cell formats to the stylesheet and gets
            // back the cell-format index of each.
            var headerStyle = AddStyle(stylesheet, true, "FFFFFFFF", "FF2C3F55", 14, false);
            var tableStyle = AddStyle(stylesheet, false, "FF000000", "FFDBE7F0", 10, false);
            var moneyStyle = AddStyle(stylesheet, false, "FF000000", "FFDBE7F0", 10, true);

            Set(sheetData, "B1", taxpayer.Name);
            Set(sheetData, "B2", taxpayer.Rfc);
            Set(sheetData, "A5", taxpayer.Rfc + " " + title);
            // The "g" format uses the current culture's short date and short time pattern.
            Set(sheetData, "G1", date.ToString("g"));
            // ToArray takes a snapshot of the rows first, so rows can be removed without changing
            // the sequence being enumerated; everything from row 8 down is cleared before the
            // table is rebuilt.
            foreach (var row in sheetData.Elements<SpreadsheetRow>().Where(r => r.RowIndex!.Value >= 8).ToArray())
            {
                row.Remove();
            }

            var header = new SpreadsheetRow { RowIndex = 8 };
            for (var column = 0; column < accessors.Length; column++)
            {
                header.Append(CreateCell(Address(column, 8), accessors[column].Name, headerStyle));
            }
            sheetData.Append(header);
            for (var index = 0; index < rows.Count; index++)
            {
                // Cancellation is checked once per row; throwing here leaves the using blocks and
                // no bytes are returned.
                ct.ThrowIfCancellationRequested();
                // The header sits on row 8, so data starts on row 9: index 0 goes to row 9 and
                // index 5 to row 14.
                var rowNumber = index + 9;
                var row = new SpreadsheetRow { RowIndex = (uint)rowNumber };
                for (var column = 0; column < accessors.Length; column++)
                {
                    var accessor = accessors[column];
                    row.Append(CreateCell(
                        Address(column, rowNumber),
                        accessor.Get(rows[index]),
                        accessor.Money ? moneyStyle : tableStyle,
                        accessor.ForceText));
                }
                sheetData.Append(row);
            }

            // The template's stored dimension no longer matches the rebuilt table, so it is
            // removed rather than left stale.
            worksheetPart.Worksheet.GetFirstChild<SheetDimension>()?.Remove();
            var sheetView = worksheetPart.Worksheet.GetFirstChild<SheetViews>()?.GetFirstChild<SheetView>();
            if (sheetView is not null)
            {
                sheetView.RemoveAllChildren<Pane>();
                sheetView.RemoveAllChildren<Selection>();
                // Rows 1 to 8, the template header block plus the column header row, are frozen,
                // and scrolling starts at A9.
                sheetView.PrependChild(new Pane
                {
                    VerticalSplit = 8,
                    TopLeftCell = "A9",
                    ActivePane = PaneValues.BottomLeft,
                    State = PaneStateValues.Frozen
                });
            }
            stylesheet.Save();
            worksheetPart.Worksheet.Save();
        }
        return output.ToArray();
    }

    /// <summary>
    /// Name is the property name and becomes the header text; Money picks the currency style and
    /// ForceText stops number conversion.
    /// </summary>
    private sealed record ColumnAccessor<T>(
        string Name,
        Func<T, object?> Get,
        bool Money,
        bool ForceText);

    private static class ColumnCache<T>
    {
        /// <summary>
        /// One cache exists for each T, keyed by row type and column list, so every later call with
        /// the same combination reuses the compiled lambdas.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ColumnAccessor<T>[]> Cache =
            new(StringComparer.Ordinal);

        public static ColumnAccessor<T>[] Resolve(IReadOnlyList<string> columns, Type rowType)
        {
            // The control characters U+001E and U+001F separate the type name from the joined
            // column names, so the key for "Rfc","Total" on a given type differs from the key for
            // one column named "RfcTotal".
            return Cache.GetOrAdd(rowType.FullName + '\u001E' + string.Join('\u001F', columns),
                _ => columns.Select(name => Create(name, rowType)).ToArray());
        }

        private static ColumnAccessor<T> Create(string name, Type rowType)
        {
            // GetProperty matches the exact, case-sensitive name of a public property; an unknown
            // name throws inside the GetOrAdd factory, so nothing is cached for that key.
            var property = rowType.GetProperty(name)
                ?? throw new ArgumentException("Columna no reconocida: " + name + ".");
            var parameter = Expression.Parameter(typeof(T), "row");
            // The parameter is cast to rowType before the property is read, which lets T be
            // object, and the result is boxed to object so every column shares one delegate type.
            var accessor = Expression.Lambda<Func<T, object?>>(
                Expression.Convert(Expression.Property(Expression.Convert(parameter, rowType), property),
                    typeof(object)),
                parameter).Compile();
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            var forceText = TextualTaxColumns.Contains(name);
            // decimal, double and float columns, including their nullable forms, get the currency
            // style unless the name is in TextualTaxColumns.
            var money = !forceText && type is not null
                && (type == typeof(decimal) || type == typeof(double) || type == typeof(float));
            return new ColumnAccessor<T>(name, accessor, money, forceText);
        }
    }

    /// <summary>
    /// Values in these columns are written as text even when they look numeric, so a value such as
    /// "002" keeps its leading zeros.
    /// </summary>
    private static readonly HashSet<string> TextualTaxColumns = new(StringComparer.Ordinal)
    {
        "ImpuestoRetencion", "ImpuestoTraslado", "TasaOCuotaRetencion", "TasaOCuotaTrasladado",
        "TasaLocalRetencion", "TasaLocalTraslado", "TipoFactorRetencion", "TipoFactorTrasladado"
    };

    /// <summary>
    /// Turns a 0-based column and a row into an A1-style reference with bijective base-26 letters:
    /// column 27 becomes 28, which gives 'B', then 1, which gives 'A', so the result is "AB9" for
    /// row 9.
    /// </summary>
    private static string Address(int column, int row)
    {
        var letters = "";
        column++;
        while (column > 0)
        {
            letters = (char)('A' + (column - 1) % 26) + letters;
            column = (column - 1) / 26;
        }
        return letters + row;
    }

    private static void Set(SheetData data, string address, object? value, uint? style = null)
    {
        // The row number is made of the digits in the address, so "G1" gives row 1; a missing row
        // or cell is created and appended.
        var rowNumber = uint.Parse(new string(address.Where(char.IsDigit).ToArray()), CultureInfo.InvariantCulture);
        var row = data.Elements<SpreadsheetRow>().FirstOrDefault(r => r.RowIndex?.Value == rowNumber);
        if (row is null)
        {
            row = new SpreadsheetRow { RowIndex = rowNumber };
            data.Append(row);
        }
        var cell = row.Elements<SpreadsheetCell>().FirstOrDefault(c => c.CellReference?.Value == address);
        if (cell is null)
        {
            cell = new SpreadsheetCell { CellReference = address };
            row.Append(cell);
        }
        // This clears the old value, but StyleIndex is an attribute, so a template cell keeps its
        // own style when Set passes no style.
        cell.RemoveAllChildren();
        Populate(cell, value, style);
    }

    private static SpreadsheetCell CreateCell(string address, object? value, uint style, bool forceText = false)
    {
        var cell = new SpreadsheetCell { CellReference = address };
        Populate(cell, value, style, forceText);
        return cell;
    }

    private static void Populate(SpreadsheetCell cell, object? value, uint? style, bool forceText = false)
    {
        if (style.HasValue)
        {
            cell.StyleIndex = style.Value;
        }
        // Numeric-looking strings become real numbers unless forceText is set, so "0012" is stored
        // as 12 and "12.50" as 12.50.
        if (!forceText && value is string text && TryNumber(text, out var number))
        {
            value = number;
        }
        if (!forceText && IsNumber(value))
        {
            cell.DataType = CellValues.Number;
            // The invariant culture always writes a period as the decimal separator, which is the
            // form the file expects.
            cell.CellValue = new CellValue(Convert.ToString(value, CultureInfo.InvariantCulture)!);
        }
        else
        {
            cell.DataType = CellValues.InlineString;
            // Null is written as an empty string, and Preserve keeps leading and trailing spaces.
            cell.InlineString = new InlineString(new Text(value?.ToString() ?? "")
            {
                Space = SpaceProcessingModeValues.Preserve
            });
        }
    }

    private static bool IsNumber(object? value) => value is byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal;

    /// <summary>
    /// Tries long first and then decimal with NumberStyles.Any under the invariant culture, so
    /// "1,234.5" becomes the decimal 1234.5.
    /// </summary>
    private static bool TryNumber(string text, out object value)
    {
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
        {
            value = integer;
            return true;
        }
        if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out var decimalValue))
        {
            value = decimalValue;
            return true;
        }
        value = "";
        return false;
    }

    internal static uint AddStyle(
        Spreadsheet.Stylesheet styles,
        bool bold,
        string foreground,
        string background,
        double size,
        bool money = false)
    {
        var font = new Spreadsheet.Font(
            new Spreadsheet.FontSize { Val = size },
            new Spreadsheet.Color { Rgb = foreground },
            new Spreadsheet.FontName { Val = "Calibri" });
        if (bold)
        {
            font.PrependChild(new Spreadsheet.Bold());
        }
        // The count taken before the append is the 0-based index of the new font; fills and cell
        // formats follow the same pattern.
        var fontIndex = (uint)styles.Fonts!.ChildElements.Count;
        styles.Fonts.Append(font);
        styles.Fonts.Count = (uint)styles.Fonts.ChildElements.Count;
        var fillIndex = (uint)styles.Fills!.ChildElements.Count;
        styles.Fills.Append(new Spreadsheet.Fill(new Spreadsheet.PatternFill(
            new Spreadsheet.ForegroundColor { Rgb = background },
            new Spreadsheet.BackgroundColor { Indexed = 64 })
            { PatternType = Spreadsheet.PatternValues.Solid }));
        styles.Fills.Count = (uint)styles.Fills.ChildElements.Count;
        var numberFormat = 0u;
        if (money)
        {
            var numberingFormats = styles.NumberingFormats;
            if (numberingFormats is null)
            {
                numberingFormats = new Spreadsheet.NumberingFormats();
                styles.PrependChild(numberingFormats);
            }
            // Number format IDs below 164 are built in, so the new ID is one above the highest
            // custom ID and at least 164: if 164 and 165 exist, 166 is used, and if there are
            // none, 164 is used.
            numberFormat = Math.Max(164u, numberingFormats.Elements<NumberingFormat>()
                .Select(x => x.NumberFormatId!.Value).DefaultIfEmpty(163u).Max() + 1);
            numberingFormats.Append(new NumberingFormat
            {
                NumberFormatId = numberFormat,
                FormatCode = "$#,##0.00;[Red]-$#,##0.00"
            });
            numberingFormats.Count = (uint)numberingFormats.ChildElements.Count;
        }
        // The returned index points to the new cell format and is used as a cell's StyleIndex.
        var index = (uint)styles.CellFormats!.ChildElements.Count;
        styles.CellFormats.Append(new Spreadsheet.CellFormat(new Spreadsheet.Alignment
        {
            Vertical = VerticalAlignmentValues.Center,
            WrapText = false
        })
        {
            FontId = fontIndex,
            FillId = fillIndex,
            BorderId = 0,
            NumberFormatId = numberFormat,
            ApplyFont = true,
            ApplyFill = true,
            ApplyNumberFormat = money,
            ApplyAlignment = true
        });
        styles.CellFormats.Count = (uint)styles.CellFormats.ChildElements.Count;
        return index;
    }
}
