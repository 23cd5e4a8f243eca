/*
 * Builds a one-sheet xlsx workbook in memory from an ExcelSheetDataDto and returns its bytes. A
 * single row index, passed by ref, runs through AddAdditional, AddHeaders and AddValues, so each
 * block starts below the previous one. Every cell reference joins a GenerateNextColumnName letter
 * with that index. The bytes are read only after the document has been disposed and the package
 * has been written.
 */
using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using WelveLia.Shared.Interfaces;

namespace WelveLia.Export.Excel;

public sealed class ExcelFromTemplateExport : IExport
{
    public async Task<byte[]> GetExportFileByteArray(object data)
    {
        if (data is not ExcelSheetDataDto sheetDataDto)
        {
            throw new ArgumentException($"'{nameof(data)}' is not {nameof(ExcelSheetDataDto)}", nameof(data));
        }

        await using var compressedStream = new MemoryStream();
        using (var document = SpreadsheetDocument.Create(compressedStream, SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();

            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            var sheetData = new SheetData();
            worksheetPart.Worksheet = new Worksheet(sheetData);

            var sheets = document.WorkbookPart.Workbook.AppendChild(new Sheets());
            var sheet = new Sheet
            {
                Id = document.WorkbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1,
                Name = sheetDataDto.Name
            };

            // Rows are 1-based; each helper leaves nextRowIndex at the first free row.
            uint nextRowIndex = 1;
            if (sheetDataDto.AdditionalMarks is not null)
            {
                AddAdditional(ref nextRowIndex, sheetData, sheetDataDto.AdditionalMarks);
                // Leaves one blank row before the headers: with two marks, rows 1–2 hold them, row
                // 3 stays empty and the headers go to row 4.
                nextRowIndex++;
            }
            
            AddHeaders(ref nextRowIndex, sheetData, sheetDataDto.Headers);

            // Column n takes header n's type; this lazy sequence is re-evaluated on each query
            // inside AddValues.
            var valueTypes = sheetDataDto.Headers.Select(h => h.ValueType);
            AddValues(ref nextRowIndex, sheetData, valueTypes, sheetDataDto.Values);

            sheets.Append(sheet);
            workbookPart.Workbook.Save();
            document.Save();
        }

        // Disposing the document has written the package into the stream, which is still open
        // here.
        return compressedStream.ToArray();
    }

    private static void AddHeaders(ref uint nextRowIndex, SheetData sheetData, IReadOnlyCollection<ExcelSheetTableHeaderDto> headers)
    {
        // With no headers, no row is written and the index does not advance.
        if (!headers.Any())
        {
            return;
        }

        var currentRow = new Row { RowIndex = nextRowIndex };

        var columnIndex = 1;
        foreach (var header in headers)
        {
            var cell = new Cell
            {
                CellReference = $"{GenerateNextColumnName(columnIndex)}{nextRowIndex}",
                CellValue = new CellValue(header.Title),
                DataType = CellValues.String
            };

            currentRow.Append(cell);
            columnIndex++;
        }

        sheetData.Append(currentRow);
        nextRowIndex += 1;
    }

    private static void AddValues(ref uint nextRowIndex, SheetData sheetData, IEnumerable<CellValues> valueTypes, IReadOnlyCollection<ICollection<object>> values)
    {
        if (!values.Any())
        {
            return;
        }

        foreach (var rowValues in values)
        {
            var currentRow = new Row { RowIndex = nextRowIndex };

            var columnIndex = 1;
            foreach (var value in rowValues)
            {
                // String columns use the value's own ToString; the others use the invariant
                // culture, so 1.5 is written with a dot rather than a comma.
                var cell = new Cell
                {
                    CellReference = $"{GenerateNextColumnName(columnIndex)}{nextRowIndex}",
                    CellValue = new CellValue(value == null ? null
                        : valueTypes.ElementAtOrDefault(columnIndex - 1) == CellValues.String ? value.ToString()
                        : Convert.ToString(value, CultureInfo.InvariantCulture))
                };

                var valueIndex = columnIndex - 1;
                // Values past the last header get no DataType.
                if (valueTypes.Count() > valueIndex)
                {
                    cell.DataType = valueTypes.ElementAt(valueIndex);
                }
                
                currentRow.Append(cell);
                columnIndex++;
            }

            sheetData.Append(currentRow);
            nextRowIndex += 1;
        }
    }

    private static void AddAdditional(ref uint nextRowIndex, SheetData sheetData, IReadOnlyDictionary<string, string> additionalMarks)
    {
        // One row per pair: the key goes in column A and the value in B, both as string cells, in
        // dictionary enumeration order.
        foreach (var (key, value) in additionalMarks)
        {
            var currentRow = new Row { RowIndex = nextRowIndex };
            var cellOne = new Cell
            {
                CellReference = $"{GenerateNextColumnName(1)}{nextRowIndex}",
                CellValue = new CellValue(key),
                DataType = CellValues.String
            };

            var cellTwo = new Cell
            {
                CellReference = $"{GenerateNextColumnName(2)}{nextRowIndex}",
                CellValue = new CellValue(value),
                DataType = CellValues.String
            };

            currentRow.Append(cellOne, cellTwo);
            sheetData.Append(currentRow);
            nextRowIndex += 1;
        }
    }

    private static string GenerateNextColumnName(int columnNumber)
    {
        var dividend = columnNumber;
        var columnName = new StringBuilder(string.Empty);

        // Bijective base-26: subtracting one first makes 1 map to A and 26 to Z. For 28, modulo 1
        // gives B and the dividend becomes 1; modulo 0 then gives A, so the result is AB. An input
        // of 0 or below yields an empty string.
        while (dividend > 0)
        {
            var modulo = (dividend - 1) % 26;
            columnName.Insert(0, Convert.ToChar(65 + modulo));
            dividend = ((dividend - modulo) / 26);
        }

        return columnName.ToString();
    }
}
